/*
 * Works out what the plan strip on the profile shows for the current account, session and sign-in
 * state. PlanStripPolicy.For first runs Base, which picks a PlanStripKind and sets the title,
 * subtitle, traffic bar, call to action, accent and click hint. It then runs WithFacts, which
 * fills the labelled facts from the Kind, TrafficEmpty and Fraction that Base left, so both must
 * run in that order on the same model. PlanStripModel carries the result and derives visibility,
 * tone and attention flags from its fields. PlanStripTexts holds the captions and small
 * formatters, reusing MyPlanTexts so the strip and «Мой тариф» show the same traffic numbers.
 */
using Cydatra.Core;
using System;

namespace Cydatra.App
{
    /// <summary>Подпись под секцией в профиле.</summary>
    internal static class ProfileSubscriptionTexts
    {
        public const string AutoRenewOffHint = "Продлевать нужно вручную";

        /// <summary>
        /// A missing account still offers renewal; otherwise only the exact statuses "active",
        /// "trial" and "expired" do, and any other status, null included, gives false.
        /// </summary>
        public static bool ShowsRenew(AccountState account)
        {
            if (account == null) return true;
            string status = account.Status;
            return string.Equals(status, "active", StringComparison.Ordinal)
                || string.Equals(status, "trial", StringComparison.Ordinal)
                || string.Equals(status, "expired", StringComparison.Ordinal);
        }
    }

    internal sealed class PlanStripModel
    {
        /// <summary>
        /// None hides the whole strip through Visible; the other kinds are chosen in
        /// PlanStripPolicy.Base.
        /// </summary>
        public PlanStripKind Kind;

        /// <summary>Row 1: tariff name / title of the state.</summary>
        public string Title;

        /// <summary>Row 2 of states that have one.</summary>
        public string Subtitle;

        /// <summary>null - no bar. 0 - empty. Otherwise the share left.</summary>
        public double? Fraction;

        /// <summary>
        /// Row 2 next to the bar: left of the package.
        /// The same absolute left-of-limit text as on «Мой тариф», so the two
        /// surfaces never disagree; the percent lives on the bar alone.
        /// </summary>
        public string TrafficLine;

        /// <summary>Keeps an empty bar on the screen even without a caption.</summary>
        public bool TrafficEmpty;

        public string CtaText;
        public PlanCtaKind CtaKind;
        public PlanCtaAction CtaAction;

        public PlanAccent Accent;

        /// <summary>
        /// The hint for a press on the card. Empty - the card has no click.
        /// </summary>
        public string DialHint;

        /// <summary>Labelled facts about tariff and standing - the right half on a wide card.</summary>
        public string Tariff;
        public string Status;
        /// <summary>Days left behind Status, recolours it further along the same ladder.</summary>
        public int? StatusDaysLeft;

        public bool StatusClosed;
        public bool StatusWarn;

        public string Devices;

        /// <summary>Fact colour: more devices bound than the plan allows.</summary>
        public bool DevicesOver;

        public string TrafficValue;

        public bool Visible { get { return Kind != PlanStripKind.None; } }
        public bool HasFacts { get { return !string.IsNullOrEmpty(Tariff) || !string.IsNullOrEmpty(Status)
            || !string.IsNullOrEmpty(Devices) || !string.IsNullOrEmpty(TrafficValue); } }

        /// <summary>
        /// The first rule that holds wins: closed, then warn, then a days ladder where one day or
        /// less is critical and two to seven days are a warning. A T3 trial with one day left reads
        /// Warning, not Critical, because WithFacts sets StatusWarn for it and that flag is checked
        /// before the days.
        /// </summary>
        public PlanAccent StatusTone
        {
            get
            {
                if (StatusClosed) return PlanAccent.Critical;
                if (StatusWarn) return PlanAccent.Warning;
                if (StatusDaysLeft.HasValue)
                {
                    if (StatusDaysLeft.Value <= 1) return PlanAccent.Critical;
                    if (StatusDaysLeft.Value <= 7) return PlanAccent.Warning;
                }
                return PlanAccent.None;
            }
        }

        /// <summary>
        /// A second row exists when there is either a subtitle or a traffic line; Base sets
        /// TrafficLine only on the active and trial path past the exhausted-traffic check.
        /// </summary>
        public bool HasSecondLine { get { return !string.IsNullOrEmpty(Subtitle) || !string.IsNullOrEmpty(TrafficLine); } }
        public bool ShowsBar { get { return Fraction.HasValue; } }

        /// <summary>
        /// The card paints an accent rim: a primary action, exhausted traffic
        /// or a suspended account.
        /// </summary>
        public bool NeedsAttention { get {
            // Base builds X1 and X2 for exhausted traffic and S1 for any status other than active,
            // trial or expired, so these draw the rim whatever their CTA.
            return CtaKind == PlanCtaKind.Primary
                || Kind == PlanStripKind.X1 || Kind == PlanStripKind.X2
                || Kind == PlanStripKind.S1; } }
    }

    internal static class PlanStripTexts
    {
        public const string TrialTitle = "Пробный период";
        public const string SubscriptionTitle = "Подписка";

        public const string Expired = "Подписка закончилась";
        public const string ExpiredSub = "Продление вернёт доступ сразу";
        public const string Suspended = "Доступ приостановлен";
        public const string SuspendedSub = "Напишите в поддержку";

        public const string TrialEnded = "Пробный период закончился";
        public const string TrialEndedSub = "Выберите тариф — доступ вернётся сразу";
        public const string NeedSubscription = "Нужна подписка";
        public const string Inactive = "Подписка не действует";
        public const string InactiveSub = "Продление вернёт доступ сразу";
        public const string SuspendedNote = "Поддержка разберётся, что случилось, — напишите нам";

        public const string ClientDefect = "Не удалось определить устройство";
        public const string ClientDefectNote = "Сервер не узнал этот компьютер — напишите нам, разберёмся";

        public const string SignedOut = "Вы вышли из аккаунта";
        public const string SignedOutSub = "Войдите, чтобы подключиться";
        public const string TrafficOutNoDate = "Лимит месяца исчерпан";
        public const string TrialTrafficOutNoDate = "Лимит исчерпан";

        public const string ChoosePlan = "Выбрать тариф";
        public const string ChooseShort = "Выбрать";
        public const string Renew = "Продлить";
        public const string AddTraffic = "Добавить гигабайты";
        public const string MyPlan = "Мой тариф";
        public const string WriteSupport = "Написать в поддержку";
        public const string SignIn = "Войти";
        public const string HaveAccount = "Уже покупали? Войти";
        public const string AndroidPromo = "Установить на Android";
        public const string FreeDevice = "Освободить устройство";

        public const string FactTariff = "Ваш тариф";
        public const string FactStatus = "Статус";
        public const string FactDevices = "Устройств";
        public const string FactTraffic = "Осталось трафика";

        public const string TariffPersonal = "Личный";
        public const string TariffFamily = "Семейный";
        public const string TariffTrial = "Пробный";
        public const string TariffNone = "Не выбран";

        public const string StatusEnded = "Закончился";
        public const string StatusNotStarted = "Не начат";
        public const string StatusNoAccess = "Нет доступа";
        public const string StatusSuspended = "Приостановлен";
        public const string StatusLessThanDay = "Меньше дня";

        public const string HintConnect = "Нажмите, чтобы подключиться";
        public const string HintEnable = "Нажмите, чтобы включить";
        public const string HintRenew = "Нажмите, чтобы продлить";
        public const string HintSignIn = "Нажмите, чтобы войти";

        /// <summary>
        /// Zero or less reads «Меньше дня». Counts ending in 1, except those ending in 11, take the
        /// singular verb: 21 gives «Остался 21 день», while 11 and 111 go through Plural with
        /// «Осталось».
        /// </summary>
        public static string DaysLeftStatus(int days)
        {
            if (days <= 0) return StatusLessThanDay;
            string n = days.ToString(System.Globalization.CultureInfo.InvariantCulture);
            int mod100 = days % 100;
            if (days % 10 == 1 && mod100 != 11) return "Остался " + n + " день";
            return "Осталось " + n + " " + PaymentForm.Plural(days, "день", "дня", "дней");
        }

        /// <summary>
        /// Within the limit this reads «2 из 3»; above it, 4 and 3 give «4 · в тарифе 3», so the
        /// count is not read as a share.
        /// </summary>
        public static string DevicesFact(int used, int limit)
        {
            string u = used.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string l = limit.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return used <= limit
                ? u + " из " + l
                : u + " · в тарифе " + l;
        }

        /// <summary>
        /// Same number formatting as MyPlanTexts, without the sentence around it.
        /// </summary>
        public static string TrafficFact(double leftGb, int limitGb)
        {
            return MyPlanTexts.FormatGbNumber(leftGb) + " из " + PaymentForm.FormatGb(limitGb);
        }

        /// <summary>
        /// Zero or less reads as the last day rather than as a count.
        /// </summary>
        public static string DaysText(int days)
        {
            if (days <= 0) return "последний день";
            return "ещё " + days.ToString(System.Globalization.CultureInfo.InvariantCulture) + " "
                + PaymentForm.Plural(days, "день", "дня", "дней");
        }

        /// <summary>
        /// The reset date is appended only when known; it is formatted as given, so callers pass
        /// local time, as LocalDate produces.
        /// </summary>
        public static string TrafficOut(DateTime? resetLocal)
        {
            if (!resetLocal.HasValue) return TrafficOutNoDate;
            return "Лимит месяца исчерпан · обновится " + PaymentForm.FormatDate(resetLocal.Value);
        }

        public static string TrialTrafficOut(DateTime? resetLocal)
        {
            if (!resetLocal.HasValue) return TrialTrafficOutNoDate;
            return "Лимит исчерпан · обновится " + PaymentForm.FormatDate(resetLocal.Value);
        }
    }

    internal static class PlanStripPolicy
    {
        /// <summary>
        /// Below this share the CTA becomes «Добавить гигабайты».
        /// </summary>
        public const double TrafficLowFraction = 0.1;

        /// <summary>
        /// True only strictly between 0 and 0.1: 0.05 is low and 0.1 is not. A value of 0 is
        /// exhausted traffic, which Base handles before this check, and null is never low.
        /// </summary>
        public static bool TrafficIsLow(double? fraction)
        {
            return fraction.HasValue && fraction.Value > 0 && fraction.Value < TrafficLowFraction;
        }

        /// <summary>
        /// Base must run before WithFacts because the facts switch on the Kind, Fraction and
        /// TrafficEmpty it sets. trialOffered defaults to true, and null is passed through to
        /// WithFacts.
        /// </summary>
        public static PlanStripModel For(AccountState account, string email, bool signedOut,
            int? cheapestPerMonthRub = null, bool hasSession = false, bool wasTrial = false,
            bool? trialOffered = true)
        {
            var model = Base(account, email, signedOut, cheapestPerMonthRub, hasSession, wasTrial);
            WithFacts(model, account, trialOffered);
            return model;
        }

        /// <summary>
        /// True only for S1, E1, E2, E3, X1, X2 and R2; every other kind, None and N0 included,
        /// gives false.
        /// </summary>
        public static bool ShowsCta(PlanStripKind kind)
        {
            switch (kind)
            {
                case PlanStripKind.S1:
                case PlanStripKind.E1:
                case PlanStripKind.E2:
                case PlanStripKind.E3:
                case PlanStripKind.X1:
                case PlanStripKind.X2:
                case PlanStripKind.R2:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The short gate label for states that close access. Null for the rest.
        /// </summary>
        public static string GateTitle(PlanStripModel model)
        {
            if (model == null) return null;
            switch (model.Kind)
            {
                // StatusClosed comes from WithFacts, which sets it for E3 only when the trial
                // lever is on; with the lever off, the fixed label is used instead of the title.
                case PlanStripKind.E3:
                    return model.StatusClosed ? model.Title : "Нужна подписка";
                case PlanStripKind.S1:
                case PlanStripKind.E1:
                case PlanStripKind.E2:
                    return model.Title;
                default:
                    return null;
            }
        }

        /// <summary>
        /// None and R2 get no facts, and N0 returns before the devices fact; every other kind falls
        /// through to it.
        /// </summary>
        private static void WithFacts(PlanStripModel model, AccountState account, bool? trialOffered)
        {
            switch (model.Kind)
            {
                case PlanStripKind.None:
                case PlanStripKind.R2:
                    return;
                case PlanStripKind.N0:
                    // A null trialOffered matches neither true nor false, which gives «Не выбран»
                    // with «Не начат».
                    model.Tariff = trialOffered == true ? "Пробный" : "Не выбран";
                    model.Status = trialOffered == false ? "Нет доступа" : "Не начат";
                    return;
                case PlanStripKind.S1:
                    model.Tariff = account == null ? null : TariffWord(account);
                    model.Status = "Приостановлен";
                    model.StatusClosed = true;
                    break;
                case PlanStripKind.E1:
                    model.Tariff = TariffWord(account);
                    model.Status = "Закончился";
                    model.StatusClosed = true;
                    break;
                case PlanStripKind.E2:
                    model.Tariff = "Пробный";
                    model.Status = "Закончился";
                    model.StatusClosed = true;
                    break;
                case PlanStripKind.E3:
                    // Repeats the lever test Base used for the E3 title, so the facts agree with
                    // the headline.
                    if (TrialGrantPolicy.LeverIsOff(account))
                    {
                        model.Tariff = "Не выбран";
                        model.Status = "Нет доступа";
                    }
                    else
                    {
                        model.Tariff = "Пробный";
                        model.Status = "Закончился";
                        model.StatusClosed = true;
                    }
                    break;
                default:
                    // Reached by the kinds Base builds only for a non-null trial or active account
                    // (T1–T3, A1–A3, X1, X2), so DaysLeft is read without a null check.
                    model.Tariff = TariffWord(account);
                    model.Status = PlanStripTexts.DaysLeftStatus(account.DaysLeft);
                    model.StatusDaysLeft = account.DaysLeft;
                    // && binds tighter than ||, so T3 always warns while A3 warns only with one
                    // day or less left.
                    model.StatusWarn = model.Kind == PlanStripKind.T3
                        || model.Kind == PlanStripKind.A3 && account.DaysLeft <= 1;
                    // A display of its own, not TrafficLine: the fact reads
                    // «X из Y» without the sentence around it.
                    if (model.TrafficEmpty) model.TrafficValue = "Лимит исчерпан";
                    else if (model.Fraction.HasValue)
                    {
                        // A Fraction from MainTrafficFraction implies a positive limit and known
                        // usage, so TrafficLimitGb has a value here.
                        double? left = MyPlanTexts.TrafficLeftGb(account);
                        model.TrafficValue = left.HasValue
                            ? PlanStripTexts.TrafficFact(left.Value, account.TrafficLimitGb.Value) : null;
                    }
                    break;
            }
            // The device fact needs a known, non-negative count and a positive limit; DevicesOver
            // then marks a count above the limit.
            if (account != null && account.DevicesUsed.HasValue && account.DevicesUsed.Value >= 0
                && account.DeviceLimit > 0)
            {
                model.Devices = PlanStripTexts.DevicesFact(account.DevicesUsed.Value, account.DeviceLimit);
                model.DevicesOver = account.DevicesUsed.Value > account.DeviceLimit;
            }
        }

        // Names the plan the way the user buys it: «Семейный» for everyone
        // of this family, whichever variant's title they remember.
        private static string TariffWord(AccountState account)
        {
            if (account == null) return null;
            // Trial status wins over the plan code, so a trial on any plan reads «Пробный»;
            // unknown families fall back to the plan title or «Подписка».
            if (string.Equals(account.Status, "trial", StringComparison.Ordinal)) return "Пробный";
            string family = PaymentForm.FamilyOf(account.PlanCode);
            if (string.Equals(family, "personal", StringComparison.Ordinal)) return "Личный";
            if (string.Equals(family, "family", StringComparison.Ordinal)) return "Семейный";
            return string.IsNullOrEmpty(account.PlanTitle) ? "Подписка" : account.PlanTitle;
        }

        /// <summary>
        /// The checks run in a fixed order and the first match returns: signed out, even with an
        /// account; no account; statuses other than trial and active; exhausted traffic; trial by
        /// days; then paid by days and traffic. Exhausted traffic comes before days, so a trial
        /// with no traffic and one day left becomes X2, not T3.
        /// </summary>
        private static PlanStripModel Base(AccountState account, string email, bool signedOut,
            int? cheapestPerMonthRub, bool hasSession, bool wasTrial)
        {
            var m = new PlanStripModel();

            if (signedOut)
            {
                m.Kind = PlanStripKind.R2;
                m.Title = PlanStripTexts.SignedOut;
                m.Subtitle = PlanStripTexts.SignedOutSub;
                Cta(m, PlanStripTexts.SignIn, PlanCtaKind.Tonal, PlanCtaAction.Auth);
                m.DialHint = PlanStripTexts.HintSignIn;
                return m;
            }

            // A genuinely new install - no saved session - reads as «to start
            // with a trial», not as a signed-out state.
            if (account == null)
            {
                if (hasSession)
                {
                    // The account did not load: the strip stays hidden.
                    m.Kind = PlanStripKind.None;
                    m.DialHint = PlanStripTexts.HintConnect;
                    return m;
                }
                m.Kind = PlanStripKind.N0;
                m.DialHint = PlanStripTexts.HintEnable;
                return m;
            }

            bool trial = string.Equals(account.Status, "trial", StringComparison.Ordinal);
            bool active = string.Equals(account.Status, "active", StringComparison.Ordinal);
            // "expired" leads to E3, E2 or E1; any other status, null included, lands on S1.
            if (!trial && !active)
            {
                if (string.Equals(account.Status, "expired", StringComparison.Ordinal))
                {
                    // A paid entry: with the trial lever off no trial is granted at all.
                    if (TrialGrantPolicy.IsPaidEntry(account))
                    {
                        // The lever changes only the wording; the kind, CTA, accent and empty
                        // click hint are the same either way.
                        bool closed = TrialGrantPolicy.LeverIsOff(account);
                        m.Kind = PlanStripKind.E3;
                        m.Title = closed ? "Пробный период не выдаётся" : PlanStripTexts.TrialEnded;
                        m.Subtitle = closed ? "Выберите тариф — доступ откроется сразу после оплаты." : PlanStripTexts.TrialEndedSub;
                        Cta(m, PlanStripTexts.ChoosePlan, PlanCtaKind.Primary, PlanCtaAction.Plans);
                        m.Accent = PlanAccent.Critical;
                        // An empty hint leaves the card without a click, so the CTA is the only
                        // way to act.
                        m.DialHint = string.Empty;
                        return m;
                    }
                    // A spent trial: the user has to choose a plan.
                    if (wasTrial)
                    {
                        m.Kind = PlanStripKind.E2;
                        m.Title = PlanStripTexts.TrialEnded;
                        m.Subtitle = PlanStripTexts.TrialEndedSub;
                        Cta(m, PlanStripTexts.ChoosePlan, PlanCtaKind.Primary, PlanCtaAction.Plans);
                        m.Accent = PlanAccent.Critical;
                        m.DialHint = string.Empty;
                        return m;
                    }
                    // An expired account that is neither a paid entry nor a former trial gets E1
                    // with a renewal CTA and the renew hint.
                    m.Kind = PlanStripKind.E1;
                    m.Title = PlanStripTexts.Expired;
                    m.Subtitle = PlanStripTexts.ExpiredSub;
                    Cta(m, PlanStripTexts.Renew, PlanCtaKind.Primary, PlanCtaAction.Renew);
                    m.Accent = PlanAccent.Critical;
                    m.DialHint = PlanStripTexts.HintRenew;
                    return m;
                }
                m.Kind = PlanStripKind.S1;
                m.Title = PlanStripTexts.Suspended;
                m.Subtitle = PlanStripTexts.SuspendedSub;
                Cta(m, PlanStripTexts.WriteSupport, PlanCtaKind.Tonal, PlanCtaAction.Support);
                m.DialHint = string.Empty;
                return m;
            }

            // Trials ignore PlanTitle; paid plans fall back to «Подписка» when the title is empty.
            string title = trial ? PlanStripTexts.TrialTitle
                : (string.IsNullOrEmpty(account.PlanTitle) ? PlanStripTexts.SubscriptionTitle : account.PlanTitle);
            int daysLeft = account.DaysLeft;
            // Used as the CTA text for trials; with no positive price it falls back to the plain
            // «Выбрать тариф».
            string price = cheapestPerMonthRub.HasValue && cheapestPerMonthRub.Value > 0
                ? "Тарифы от " + PaymentForm.FormatRub(cheapestPerMonthRub.Value) + " в месяц" : "Выбрать тариф";
            // The same share the main window reads (MyPlanTexts).
            double? fraction = MyPlanTexts.MainTrafficFraction(account);

            m.DialHint = PlanStripTexts.HintConnect;

            // Traffic exhausted: the bar stays on screen, empty.
            if (fraction.HasValue && fraction.Value <= 0)
            {
                // MainTrafficFraction clamps to 0, so this branch means usage at or above the
                // limit: limit 50 with 52,000,000,000 bytes used gives 1 − 1.04, clamped to 0. The
                // reset date, if parsed, is shown in local time.
                DateTime? resetOut = LocalDate(account.TrafficResetAt);
                m.Kind = trial ? PlanStripKind.X2 : PlanStripKind.X1;
                m.Title = title;
                m.Subtitle = trial ? PlanStripTexts.TrialTrafficOut(resetOut) : PlanStripTexts.TrafficOut(resetOut);
                m.Fraction = 0;
                // TrafficLine stays null here; TrafficEmpty keeps the bar on screen and later
                // makes WithFacts show the exhausted fact.
                m.TrafficEmpty = true;
                m.Accent = PlanAccent.Warning;
                if (trial) Cta(m, price, PlanCtaKind.Tonal, PlanCtaAction.Plans);
                else Cta(m, MyPlanTexts.AddTraffic, PlanCtaKind.Tonal, PlanCtaAction.Topup);
                return m;
            }

            // Null when there is no limit or usage is unknown, which hides the bar;
            // MainTrafficLine is then empty as well.
            m.Fraction = fraction;
            m.TrafficLine = MyPlanTexts.MainTrafficLine(account);

            if (trial)
            {
                // A trial on its last day or less gets a short primary CTA; longer trials split
                // into T1 or T2 only by whether an email is known.
                if (daysLeft <= 1)
                {
                    m.Kind = PlanStripKind.T3;
                    m.Title = title;
                    Cta(m, PlanStripTexts.ChooseShort, PlanCtaKind.Primary, PlanCtaAction.Plans);
                    m.Accent = PlanAccent.Warning;
                    return m;
                }
                m.Kind = string.IsNullOrEmpty(email) ? PlanStripKind.T1 : PlanStripKind.T2;
                m.Title = title;
                Cta(m, price, PlanCtaKind.Tonal, PlanCtaAction.Plans);
                return m;
            }

            // For paid plans with three days or less, auto-renew on gets only a link to «Мой
            // тариф». Otherwise the kind is A3 with Renew, made primary with a warning accent at
            // one day or less. Two days without auto-renew gives a tonal button and no accent.
            if (daysLeft <= 3)
            {
                // A null AutoRenew counts as off.
                if (account.AutoRenew == true)
                {
                    m.Kind = PlanStripKind.A2;
                    m.Title = title;
                    Cta(m, PlanStripTexts.MyPlan, PlanCtaKind.Link, PlanCtaAction.MyPlan);
                    return m;
                }
                m.Kind = PlanStripKind.A3;
                m.Title = title;
                Cta(m, PlanStripTexts.Renew, daysLeft <= 1 ? PlanCtaKind.Primary : PlanCtaKind.Tonal, PlanCtaAction.Renew);
                m.Accent = daysLeft <= 1 ? PlanAccent.Warning : PlanAccent.None;
                return m;
            }

            m.Kind = PlanStripKind.A1;
            m.Title = title;
            // Low traffic is checked only for A1, so a plan within three days of its end shows its
            // renewal or link CTA even with little traffic left.
            if (TrafficIsLow(fraction))
            {
                Cta(m, MyPlanTexts.AddTraffic, PlanCtaKind.Tonal, PlanCtaAction.Topup);
                m.Accent = PlanAccent.Warning;
                return m;
            }
            Cta(m, PlanStripTexts.MyPlan, PlanCtaKind.Link, PlanCtaAction.MyPlan);
            return m;
        }

        private static void Cta(PlanStripModel model, string text, PlanCtaKind kind, PlanCtaAction action)
        {
            model.CtaText = text;
            model.CtaKind = kind;
            model.CtaAction = action;
        }

        /// <summary>
        /// Null when the ISO text yields no value; otherwise the UTC value converted to local time.
        /// </summary>
        private static DateTime? LocalDate(string iso)
        {
            var utc = BillingApi.ParseIsoUtc(iso);
            return utc.HasValue ? utc.Value.ToLocalTime() : (DateTime?)null;
        }
    }
}
