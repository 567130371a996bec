namespace Cydatra.Core
{
    using System;
    using System.Threading;

    /// <summary>Читает ответ о триале: true — выдан, false — отказ, null — сервер не сказал.</summary>
    public static class TrialGrantPolicy
    {
        public static TrialGrantAnswer Read(bool? granted, string reason)
        {
            if (granted == null)
            {
                return TrialGrantAnswer.NotStated;
            }
            if (granted.Value)
            {
                return TrialGrantAnswer.Granted;
            }
            // Any refusal whose reason does not parse as TrialDisabled, including a null or
            // unknown reason, is read as AlreadyUsed.
            return SubscriptionAccess.ParseReason(reason) == SubscriptionAccessReason.TrialDisabled
                ? TrialGrantAnswer.Disabled
                : TrialGrantAnswer.AlreadyUsed;
        }

        /// <summary>То же по состоянию аккаунта; null — не сказано.</summary>
        public static TrialGrantAnswer Read(AccountState account)
        {
            return account == null ? TrialGrantAnswer.NotStated : Read(account.TrialGranted, account.TrialReason);
        }

        /// <summary>
        /// Подписки не было: сервер говорит expired с пустыми датой окончания и планом.
        /// </summary>
        public static bool NeverHadSubscription(AccountState account)
        {
            // Ordinal match, so "Expired" in another case does not count; null and empty dates or
            // plans both count as absent.
            return account != null
                && string.Equals(account.Status, "expired", StringComparison.Ordinal)
                && string.IsNullOrEmpty(account.ExpireAt)
                && string.IsNullOrEmpty(account.PlanCode);
        }

        /// <summary>
        /// Подписки не было, и триал не выдан.
        /// </summary>
        public static bool IsPaidEntry(AccountState account)
        {
            if (!NeverHadSubscription(account))
            {
                return false;
            }
            // Only Granted excludes entry, so NotStated also counts as paid entry.
            // NeverHadSubscription has already ruled out a null account.
            return Read(account) != TrialGrantAnswer.Granted;
        }

        /// <summary>
        /// Подписки не было, триал не выдан, и причина — не «триал уже использован».
        /// </summary>
        public static bool LeverIsOff(AccountState account)
        {
            if (!IsPaidEntry(account))
            {
                return false;
            }
            // Disabled and NotStated both pass here; only AlreadyUsed is excluded.
            return Read(account) != TrialGrantAnswer.AlreadyUsed;
        }

        /// <summary>Отказ в триале по причине «триал выключен».</summary>
        public static bool DeniedByLever(bool? granted, string reason)
        {
            // A null answer is never a lever refusal; only an explicit false qualifies.
            return granted == false
                && SubscriptionAccess.ParseReason(reason) == SubscriptionAccessReason.TrialDisabled;
        }

        public static bool DeniedByLever(AccountState account)
        {
            return account != null && DeniedByLever(account.TrialGranted, account.TrialReason);
        }

        /// <summary>
        /// Окно активации открывается, когда есть ссылка подписки, нет отказа «триал выключен»
        /// и аккаунт триальный (флаг isTrial или статус trial).
        /// </summary>
        public static bool OpensActivationWindow(AccountState account)
        {
            if (account == null || string.IsNullOrEmpty(account.SubUrl) || DeniedByLever(account))
            {
                return false;
            }
            return account.IsTrial || string.Equals(account.Status, "trial", StringComparison.Ordinal);
        }
    }

    /// <summary>Удерживает автоматические запросы триала после отказа «триал выключен»; ручные проходят всегда.</summary>
    public sealed class AutoTrialGate
    {
        /// <summary>
        /// 0 means not held, 1 means held; changed only through Interlocked so each transition is
        /// reported once.
        /// </summary>
        private int _leverRefused;

        /// <summary>Автоматические запросы удержаны.</summary>
        public bool AutomaticHeld => Volatile.Read(ref _leverRefused) != 0;

        /// <summary>Ручной запрос разрешён всегда; автоматический — только без удержания.</summary>
        public bool Allows(bool byHand)
        {
            return byHand || !AutomaticHeld;
        }

        /// <summary>Возвращает true, когда удержание только что включилось.</summary>
        public bool NoteLeverRefusal()
        {
            // When several refusals race, exactly one caller gets true, so a one-time reaction
            // fires once.
            return Interlocked.Exchange(ref _leverRefused, 1) == 0;
        }

        /// <summary>Возвращает true, когда удержание только что снялось.</summary>
        public bool NoteGranted()
        {
            // Returns false when nothing was held, so a grant without a prior refusal reports no
            // change.
            return Interlocked.Exchange(ref _leverRefused, 0) == 1;
        }
    }

    /// <summary>Запрос триала: вручную ли, отправлен ли, отказан ли выключателем.</summary>
    public sealed class TrialAsk
    {
        public bool ByHand;
        public bool Requested;
        public bool DeniedByLever;
    }
}
