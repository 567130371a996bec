using System;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>
    /// Access by subscription: when the app asks the server (/v1/sub/access, which has a
    /// cooldown on the server side), which denial card an answer, a subscription stub or a
    /// cached account calls for, and what each card says and offers.
    /// </summary>
    internal static class SubscriptionAccessPolicy
    {
        /// <summary>Before a connect, the access is asked at most this often.</summary>
        public static readonly TimeSpan PrecheckCooldown = TimeSpan.FromSeconds(60);

        /// <summary>The automatic reconnect of a session that was just granted: no precheck.</summary>
        public const string ReconnectSource = "reconnect";

        /// <summary>
        /// These statuses are matched exactly, with ordinal case, unlike IsEnded, which ignores
        /// case and spaces. Both statuses lead to the Suspended card.
        /// </summary>
        private const string StatusSuspended = "suspended";
        private const string StatusDisabled = "disabled";

        /// <summary>
        /// After all nodes failed, ask only when the internet was seen (otherwise the network
        /// is to blame) and there is an account to ask about.
        /// </summary>
        public static bool ShouldCheck(bool internetSeen, bool hasToken)
        {
            return internetSeen && hasToken;
        }

        /// <summary>
        /// Ask before a connect: an account connect (not a manual key), not the automatic
        /// reconnect, and not within <see cref="PrecheckCooldown"/> of the last ask
        /// (a clock set back does not block).
        /// </summary>
        public static bool ShouldPrecheck(string effectiveSource, bool manualKey, bool hasToken,
            DateTime lastPrecheckUtc, DateTime nowUtc)
        {
            // A manual key has no account behind it. Without a token there is nothing to ask the
            // server about.
            if (manualKey || !hasToken)
            {
                return false;
            }
            // Only the exact lowercase "reconnect" skips the precheck. Any other source, including
            // a different case, is checked.
            if (string.Equals(effectiveSource, ReconnectSource, StringComparison.Ordinal))
            {
                return false;
            }
            // For example, with the last ask at 12:00:00, a connect at 12:00:59 skips the precheck
            // and one at 12:01:00 asks. A negative gap (clock set back) always asks.
            TimeSpan since = nowUtc - lastPrecheckUtc;
            return since < TimeSpan.Zero || since >= PrecheckCooldown;
        }

        /// <summary>
        /// The card of a precheck answer. <paramref name="preconnectAllowed"/> is true only for
        /// an answer that grants access; no answer (skipped or failed) decides nothing.
        /// </summary>
        public static SubscriptionDeniedCard PreconnectCard(SubscriptionAccess access, out bool preconnectAllowed)
        {
            // No answer gives false together with None. Callers must read that pair as "unknown",
            // not as granted and not as blocked.
            preconnectAllowed = access != null && !access.IsDenied;
            return access == null ? SubscriptionDeniedCard.None : CardFor(access);
        }

        /// <summary>The card of an access answer: None when access is granted.</summary>
        public static SubscriptionDeniedCard CardFor(SubscriptionAccess access)
        {
            // A null answer yields None, the same as a granted one.
            if (access == null || !access.IsDenied)
            {
                return SubscriptionDeniedCard.None;
            }
            switch (access.ReasonKind)
            {
                case SubscriptionAccessReason.TrialEnded:
                    return SubscriptionDeniedCard.TrialEnded;
                case SubscriptionAccessReason.SubscriptionEnded:
                    // A subscription that ended on a trial account shows the trial card. That card
                    // leads to choosing a plan rather than renewing.
                    return access.IsTrial ? SubscriptionDeniedCard.TrialEnded : SubscriptionDeniedCard.SubscriptionEnded;
                case SubscriptionAccessReason.Suspended:
                    return SubscriptionDeniedCard.Suspended;
                case SubscriptionAccessReason.DeviceLimit:
                    return SubscriptionDeniedCard.DeviceLimit;
                case SubscriptionAccessReason.UnsupportedClient:
                    return SubscriptionDeniedCard.UnsupportedClient;
                case SubscriptionAccessReason.TrialDisabled:
                    return SubscriptionDeniedCard.TrialDisabled;
                case SubscriptionAccessReason.NoSubscription:
                    return SubscriptionDeniedCard.Inactive;
                default:
                    // A denial without a known reason: an ended trial if it was one.
                    return access.IsTrial ? SubscriptionDeniedCard.TrialEnded : SubscriptionDeniedCard.Inactive;
            }
        }

        /// <summary>The card of a subscription stub (no links), from its x-sub-state and hwid marks.</summary>
        public static SubscriptionDeniedCard CardForStub(SubscriptionResult subscription)
        {
            if (subscription == null)
            {
                // A null stub gets a paying card (Inactive), never None, so a stub always blocks.
                return SubscriptionDeniedCard.Inactive;
            }
            // Order decides between marks. A stub that is both at its device limit and expired
            // shows DeviceLimit. Expired is checked last, just before Inactive.
            if (subscription.DeviceLimit || subscription.MaxDevicesReached)
            {
                return SubscriptionDeniedCard.DeviceLimit;
            }
            if (subscription.Suspended)
            {
                return SubscriptionDeniedCard.Suspended;
            }
            if (subscription.HwidNotSupported)
            {
                return SubscriptionDeniedCard.UnsupportedClient;
            }
            if (subscription.Expired)
            {
                return SubscriptionDeniedCard.SubscriptionEnded;
            }
            return SubscriptionDeniedCard.Inactive;
        }

        /// <summary>
        /// The card a cached account calls for on its own: a suspended account, or an account
        /// whose trial was refused (paid entry instead). None leaves it to the ended-subscription path.
        /// </summary>
        public static SubscriptionDeniedCard CardForAccount(AccountState account)
        {
            if (account == null)
            {
                return SubscriptionDeniedCard.None;
            }
            // A suspended or disabled status wins over any trial reason.
            if (string.Equals(account.Status, StatusSuspended, StringComparison.Ordinal)
                || string.Equals(account.Status, StatusDisabled, StringComparison.Ordinal))
            {
                return SubscriptionDeniedCard.Suspended;
            }
            // An active or trial status returns None before TrialReason is read. A stale trial
            // refusal on an account that has regained access therefore shows no card.
            if (ServerHealsPaywall(account.Status))
            {
                return SubscriptionDeniedCard.None;
            }
            if (string.Equals(account.TrialReason, SubscriptionAccess.ReasonTrialDisabled, StringComparison.Ordinal))
            {
                return SubscriptionDeniedCard.TrialDisabled;
            }
            return SubscriptionDeniedCard.None;
        }

        /// <summary>The server lifted the restriction: the account has access again (paid or trial).</summary>
        public static bool ServerHealsPaywall(string status)
        {
            // Exact ordinal match; a null status never heals.
            return string.Equals(status, TrialNoticePolicy.StatusActive, StringComparison.Ordinal)
                || string.Equals(status, TrialNoticePolicy.StatusTrial, StringComparison.Ordinal);
        }

        /// <summary>The card is cured by paying: the error card leads to the plans.</summary>
        public static bool NeedsSubscription(SubscriptionDeniedCard card)
        {
            // Each card falls into exactly one of three groups: NeedsSubscription, DeviceLimit or
            // Support. None falls into no group.
            switch (card)
            {
                case SubscriptionDeniedCard.TrialEnded:
                case SubscriptionDeniedCard.SubscriptionEnded:
                case SubscriptionDeniedCard.Inactive:
                case SubscriptionDeniedCard.TrialDisabled:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>The card is the device limit: its way out is freeing a device.</summary>
        public static bool DeviceLimit(SubscriptionDeniedCard card)
        {
            return card == SubscriptionDeniedCard.DeviceLimit;
        }

        /// <summary>Neither paying nor a device helps: the card offers support.</summary>
        public static bool Support(SubscriptionDeniedCard card)
        {
            return card == SubscriptionDeniedCard.Suspended || card == SubscriptionDeniedCard.UnsupportedClient;
        }

        /// <summary>
        /// A tariff is to be chosen (no plan to renew): after a trial, without a subscription,
        /// or when the trial is refused. An ended paid subscription is renewed instead.
        /// </summary>
        public static bool ChoosePlan(SubscriptionDeniedCard card)
        {
            // SubscriptionEnded is the one paying card left out here, because it offers renewal.
            return card == SubscriptionDeniedCard.TrialEnded
                || card == SubscriptionDeniedCard.Inactive
                || card == SubscriptionDeniedCard.TrialDisabled;
        }

        /// <summary>
        /// The money screen opens by itself only for a connect the user asked for and a card
        /// that paying cures; an automatic connect keeps to the error card.
        /// </summary>
        public static bool OpensPlans(SubscriptionDeniedCard card, bool byHand)
        {
            // For example, SubscriptionEnded with byHand false returns false, so only the error
            // card shows.
            return byHand && NeedsSubscription(card);
        }

        /// <summary>The paywall reason for the log; null for a card that is no paywall.</summary>
        public static string PaywallReason(SubscriptionDeniedCard card)
        {
            switch (card)
            {
                case SubscriptionDeniedCard.TrialEnded: return "trial_ended";
                case SubscriptionDeniedCard.SubscriptionEnded: return "subscription_ended";
                case SubscriptionDeniedCard.Inactive: return "no_subscription";
                // This reuses the server's own reason string, so log entries match the server's
                // wording.
                case SubscriptionDeniedCard.TrialDisabled: return SubscriptionAccess.ReasonTrialDisabled;
                default: return null;
            }
        }

        /// <summary>The card's headline; null for None.</summary>
        public static string Headline(SubscriptionDeniedCard card)
        {
            switch (card)
            {
                // The two ended cards share their titles with SubscriptionNoticePolicy, so both
                // places read the same.
                case SubscriptionDeniedCard.TrialEnded: return SubscriptionNoticePolicy.TrialEndedTitle;
                case SubscriptionDeniedCard.SubscriptionEnded: return SubscriptionNoticePolicy.EndedTitle;
                case SubscriptionDeniedCard.Inactive: return "Нет активной подписки";
                case SubscriptionDeniedCard.TrialDisabled: return "Пробный период недоступен";
                case SubscriptionDeniedCard.DeviceLimit: return "Не удалось подключиться";
                case SubscriptionDeniedCard.Suspended: return "Доступ приостановлен";
                case SubscriptionDeniedCard.UnsupportedClient: return "Нужна новая версия";
                default: return null;
            }
        }

        /// <summary>The card's sentence when the server sent none; empty for None.</summary>
        public static string Note(SubscriptionDeniedCard card)
        {
            // Returns an empty string, never null, unlike Headline.
            switch (card)
            {
                case SubscriptionDeniedCard.TrialEnded: return "Выберите тариф — доступ вернётся сразу";
                case SubscriptionDeniedCard.SubscriptionEnded: return "Продление вернёт доступ сразу";
                case SubscriptionDeniedCard.Inactive: return "Выберите тариф, чтобы подключиться";
                case SubscriptionDeniedCard.TrialDisabled: return "Пробный доступ на этом устройстве недоступен — выберите тариф";
                // Shared with SubscriptionClient, so the device-limit text matches wherever it
                // appears.
                case SubscriptionDeniedCard.DeviceLimit: return SubscriptionClient.DeviceLimitText;
                case SubscriptionDeniedCard.Suspended: return "Доступ к аккаунту приостановлен — напишите в поддержку, разберёмся";
                case SubscriptionDeniedCard.UnsupportedClient: return "Эта версия Cydatra больше не поддерживается — обновите приложение или напишите в поддержку";
                default: return string.Empty;
            }
        }
    }
}
