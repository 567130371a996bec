/*
 * Turns one gathered set of account, session, device and billing inputs into a flat Profile page
 * model of ready strings and flags. Build is the entry point. It derives the layout from the email
 * and the session, then calls the per-tile helpers: Subscription, ShowTraffic with TrafficReset,
 * and DevicesState with MachineOrder. It then copies the billing flags across. The helpers are
 * static and read only their arguments, so each one can be called alone. ProfileInputs carries
 * everything in, ProfileModel carries everything out, and ProfileSubscriptionTile holds the
 * subscription tile's lines.
 */
using System;
using System.Collections.Generic;
using Cydatra.Core;

namespace Cydatra.App
{
    /// <summary>One subscription tile, written as ready lines.</summary>
    internal sealed class ProfileSubscriptionTile
    {
        public bool Hero;
        public bool Clickable;
        public string ActionLabel; // "Продлить" or "Выбрать тариф"
        public string DaysNumber; // "5" — null when the tile is a single line
        public string DaysUnit; // "дней" with it, else null
        public string Line; // the quiet second line
        public string Big; // the whole answer, or the tile's only line
        public bool BigQuiet; // Big is still loading — not the Hero colour
        public string Note; // the dim third line
        public bool NoteIsError; // the note is a failed load — error ink
        public bool Retry;
        /// <summary>
        /// HasDays picks between the two tile shapes. When it is true, the tile shows DaysNumber,
        /// DaysUnit and Line. When it is false, Big carries the text. Subscription sets DaysNumber
        /// only when DaysLeft is above zero.
        /// </summary>
        public bool HasDays { get { return !string.IsNullOrEmpty(DaysNumber); } }
    }

    /// <summary>Everything the Profile tiles depend on, gathered once.</summary>
    internal sealed class ProfileInputs
    {
        public AccountState Account;
        public string Email;
        public bool HasSession;
        public bool Loading;
        public string LoadError;
        public bool BillingAvailable;
        public AppDevicesResult Devices;
        public bool DevicesLoading;
        public bool DevicesFailed;
        public bool SupportCopied;
        public string MachineName;
        public string OsName;
        /// <summary>
        /// Defaults to true, so an inputs object that never sets it gets the trial wording from
        /// NoAccountLine when there is no account. This includes the empty one Build uses in place
        /// of null.
        /// </summary>
        public bool TrialOffer = true;
        public string AutoRenewRow;
        /// <summary>
        /// Build treats default(DateTime) as unset and uses DateTime.Now instead.
        /// </summary>
        public DateTime NowLocal;
        /// <summary>
        /// The On* flags gate actions and sections in Build. OnRenew feeds the tile's Clickable,
        /// OnDevices the devices tile, OnPayments ShowPayments, OnBindEmail ShowSignIn, and
        /// OnAddDevice ShowAddDevice. OnSignOut goes in as the third argument of ShowSignOut.
        /// </summary>
        public bool OnRenew;
        public bool OnBindEmail;
        public bool OnSignOut;
        public bool OnDevices;
        public bool OnPayments;
        public bool OnAddDevice;
    }

    /// <summary>Every plural or per-account decision on the Profile page.</summary>
    internal sealed class ProfileModel
    {
        /// <summary>
        /// Build always overwrites this from LayoutFor.
        /// </summary>
        public ProfileLayout Layout = ProfileLayout.Guest;

        public string Email;
        public string Monogram;
        public bool ShowSignOut;

        public string SupportCode;
        public bool SupportCopied;

        public bool ShowSignIn;
        public string MachineName;
        public string OsName;

        /// <summary>Tile 1 — subscription.</summary>
        public ProfileSubscriptionTile Subscription = new ProfileSubscriptionTile();

        /// <summary>Tile 2 — traffic.</summary>
        public bool ShowTraffic;
        public string TrafficPrefix;
        public string TrafficNumber;
        public string TrafficSuffix;
        /// <summary>
        /// Stays null unless ShowTraffic passes and Build copies the hero model's value in.
        /// </summary>
        public double? TrafficFraction;
        public string TrafficReset;

        /// <summary>Tile 3 — devices.</summary>
        public bool ShowDevices;
        public ProfileDevicesState DevicesState;
        /// <summary>
        /// Starts empty rather than null. Build replaces it only in the List state, so it can be
        /// enumerated without a null check.
        /// </summary>
        public List<AppDeviceInfo> Machines = new List<AppDeviceInfo>();
        public int DevicesOnline;
        public bool ShowDeviceTable;
        public bool ShowAddDevice;

        /// <summary>Tile 4 — payment.</summary>
        public bool ShowBilling;
        public bool ShowPayments;
        public string AutoRenewRow = string.Empty;

        public DateTime NowLocal = DateTime.Now;

        /// <summary>
        /// True when either row is present, so the payment tile appears if billing or payment
        /// history is on.
        /// </summary>
        public bool ShowPayment { get { return ShowBilling || ShowPayments; } }
    }

    /// <summary>Every sentence of the new Profile page.</summary>
    internal static class ProfileTileTexts
    {
        internal const string EmailVerified = "Почта подтверждена";
        internal const string SignOut = "Выйти";

        internal const string SupportCaption = "Код поддержки";
        internal const string SupportHint = "Назовите его в поддержке — по нему мы найдём вашу подписку";
        internal const string Copy = "Скопировать";
        internal const string Copied = "Скопировано";
        internal const int CopiedForMs = 2000;

        internal const string SignInTitle = "Войдите или создайте аккаунт";
        internal const string SignInBody = "Подписка будет на всех ваших устройствах, и её легко вернуть после переустановки Windows";
        internal const string SignIn = "Войти";
        internal const string Register = "Создать аккаунт";

        internal const string SubscriptionCaption = "Подписка";
        internal const string Loading = "Проверяем аккаунт…";
        internal const string NoData = "Нет данных";
        internal const string NotActive = "Не оформлена";
        internal const string ActivePlan = "Активна";
        internal const string SuspendedNote = "Напишите в поддержку, если это неожиданно.";
        internal const string Retry = "Повторить";

        internal const string TrafficCaption = "Трафик";

        internal const string DevicesCaption = "Мои устройства";
        internal const string DevicesManage = "Управлять устройствами";
        internal const string DevicesLoading = "Загружаем…";
        internal const string DevicesFailed = "Не удалось загрузить список устройств";
        internal const string DevicesEmpty = "Пока нет данных об устройствах";
        internal const string Online = "В сети";
        internal const string Offline = "Не в сети";
        internal const string DeviceCaption = "Устройство";
        internal const string DeviceName = "Имя устройства";
        internal const string DeviceOs = "ОС";
        internal const string AddDevice = "Добавить устройство";

        internal const string PaymentCaption = "Оплата";
        internal const string Billing = "Оплата и карты";
        internal const string Payments = "История платежей";

        /// <summary>Smallest width the device rows read across, two to a row.</summary>
        internal const int PairFrom = 480;

        /// <summary>
        /// Needs both an email and a session for SignedIn. Either one alone yields Guest.
        /// </summary>
        internal static ProfileLayout LayoutFor(bool emailBound, bool hasSession)
        {
            return emailBound && hasSession ? ProfileLayout.SignedIn : ProfileLayout.Guest;
        }

        internal static bool ShowSignOut(bool emailBound, bool hasSession, bool subscribed)
        {
            return emailBound && hasSession && subscribed;
        }

        /// <summary>
        /// Checks its cases in a fixed order: loading, then load error, then no account, then trial
        /// or active, then paid entry, then expired. Any other status ends at the suspended
        /// wording. A load error wins over any account data passed with it. PaidEntry comes before
        /// Expired, so a paid-entry account with status expired gets the trial-ended or not-active
        /// wording. Clickable and ActionLabel are set before the first return, so every shape
        /// carries them.
        /// </summary>
        internal static ProfileSubscriptionTile Subscription(AccountState account,
            bool loading, string loadError, bool trialOffer, bool signedIn,
            bool renewSubscribed)
        {
            ProfileSubscriptionTile tile = new ProfileSubscriptionTile();
            // With no account the status is null, and string.Equals against null gives false, so
            // Active, Expired and Trial are all false.
            string status = account == null ? null : account.Status;
            bool Active = string.Equals(status, "active", StringComparison.Ordinal);
            bool Expired = string.Equals(status, "expired", StringComparison.Ordinal);
            bool Trial = string.Equals(status, "trial", StringComparison.Ordinal);
            bool PaidEntry = TrialGrantPolicy.IsPaidEntry(account);

            tile.Clickable = renewSubscribed && ProfileSubscriptionTexts.ShowsRenew(account);
            // The renew label goes only to active or expired accounts that are not paid entry.
            // Trial, paid-entry and any other status get the choose-plan label.
            tile.ActionLabel = (Active || Expired) && !PaidEntry ? "Продлить" : "Выбрать тариф";

            // Only Big and BigQuiet are set here, so the tile is one quiet line with no days and
            // no note.
            if (loading)
            {
                tile.Big = Loading;
                tile.BigQuiet = true;
                return tile;
            }
            // Any non-null loadError counts, an empty string included, and shows NoData with the
            // error as an error-ink note and a retry.
            if (loadError != null)
            {
                tile.Big = NoData;
                tile.Note = loadError;
                tile.NoteIsError = true;
                tile.Retry = true;
                return tile;
            }
            if (account == null)
            {
                tile.Big = NotActive;
                tile.Note = NoAccountLine(trialOffer);
                return tile;
            }

            // If the expiry does not parse, Date stays null and the wording drops the date part
            // instead of failing.
            DateTime? Expires = BillingApi.ParseIsoUtc(account.ExpireAt);
            string Date = Expires.HasValue ? PaymentForm.FormatDate(Expires.Value.ToLocalTime()) : null;

            if (Trial || Active)
            {
                // The hero colour is used only for signed-in users.
                tile.Hero = signedIn;
                string Title = Trial ? "Пробный период"
                    : string.IsNullOrEmpty(account.PlanTitle) ? ActivePlan : account.PlanTitle;
                // With a date, Rest reads as the title, then " · до " and the date. Without one,
                // it is the title alone.
                string Rest = Date == null ? Title : Title + " · до " + Date;
                // With DaysLeft = 5, DaysNumber becomes "5", DaysUnit comes from Plural with three
                // forms, and Rest goes to Line. With zero or fewer days, Rest becomes Big and
                // HasDays is false.
                if (account.DaysLeft > 0)
                {
                    // Invariant culture keeps the digits independent of the user's locale.
                    tile.DaysNumber = account.DaysLeft.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    tile.DaysUnit = PaymentForm.Plural(account.DaysLeft, "день", "дня", "дней");
                    tile.Line = Rest;
                }
                else
                {
                    tile.Big = Rest;
                }
                return tile;
            }
            if (PaidEntry)
            {
                // LeverIsOff chooses between the not-active wording and the trial-ended wording,
                // each with its own note.
                bool LeverOff = TrialGrantPolicy.LeverIsOff(account);
                tile.Big = LeverOff ? NotActive : "Пробный период закончился";
                tile.Note = LeverOff
                    ? "Выберите тариф — доступ откроется сразу после оплаты."
                    : "Выберите тариф — доступ вернётся сразу";
                return tile;
            }
            if (Expired)
            {
                tile.Big = Date == null ? "Подписка закончилась" : "Закончилась " + Date;
                return tile;
            }
            // Reached by any status other than trial, active or expired on an account that is not
            // paid entry, including a null status on an existing account.
            tile.Big = "Доступ приостановлен";
            tile.Note = SuspendedNote;
            return tile;
        }

        internal static string NoAccountLine(bool trialOffer)
        {
            return trialOffer ? "Подключитесь один раз — аккаунт и пробный период выдаст сервер."
                : "Выберите тариф — доступ откроется сразу после оплаты.";
        }

        /// <summary>
        /// Needs a loaded account with status trial or active and a positive limit. A null or zero
        /// TrafficLimitGb hides the tile.
        /// </summary>
        internal static bool ShowTraffic(AccountState account, bool loading, string loadError)
        {
            if (loading || loadError != null || account == null) { return false; }
            if (!string.Equals(account.Status, "trial", StringComparison.Ordinal)
                && !string.Equals(account.Status, "active", StringComparison.Ordinal)) { return false; }
            return account.TrafficLimitGb.HasValue && account.TrafficLimitGb.Value > 0;
        }

        /// <summary>
        /// In the current year, this drops everything from the last space of the FormatDate output
        /// onward. In any other year, it returns the full date. A string with no space, or with its
        /// only space at index 0, comes back whole.
        /// </summary>
        internal static string ShortDate(DateTime local, DateTime nowLocal)
        {
            if (local.Year == nowLocal.Year)
            {
                string Whole = PaymentForm.FormatDate(local);
                int At = Whole.LastIndexOf(' ');
                return At <= 0 ? Whole : Whole.Substring(0, At);
            }
            return PaymentForm.FormatDate(local);
        }

        /// <summary>
        /// An account with no parseable reset time gives an empty string, not null.
        /// </summary>
        internal static string TrafficReset(AccountState account, DateTime nowLocal)
        {
            DateTime? At = account == null ? null : BillingApi.ParseIsoUtc(account.TrafficResetAt);
            if (!At.HasValue) { return string.Empty; }
            return "Обновится " + ShortDate(At.Value.ToLocalTime(), nowLocal);
        }

        /// <summary>
        /// For example, (2, 5) gives "2 в сети из 5", with invariant digits.
        /// </summary>
        internal static string OnlineOf(int online, int total)
        {
            return online.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " в сети из " + total.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// When everything fits, this returns the manage label. With total 7 and shown 4, it gives
        /// "Показать все (7)".
        /// </summary>
        internal static string DevicesAllLabel(int total, int shown)
        {
            if (total <= shown) { return DevicesManage; }
            return "Показать все (" + total.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
        }

        internal static int PerRow(int width, int min, int gap)
        {
            // Counts how many cells of width min fit when each cell after the first also needs a
            // gap. For width 500, min 240 and gap 20: (500+20)/(240+20) = 2. For width 400:
            // 420/260 = 1. A min of zero or less returns 1 and skips the division. Math.Max keeps
            // the result at 1 or more for narrow widths.
            return min <= 0 ? 1 : Math.Max(1, (width + gap) / (min + gap));
        }

        internal static bool PairsRows(int innerDesignWidth)
        {
            // True from 480 upward, including 480 itself.
            return innerDesignWidth >= PairFrom;
        }

        /// <summary>
        /// Online comes first. Next is the last-seen date through ShortDate. A null device, or one
        /// with no last-seen time, reads Offline.
        /// </summary>
        internal static string MachineState(AppDeviceInfo device, DateTime nowLocal)
        {
            if (device != null && device.AppOnline) { return Online; }
            if (device != null && device.LastSeenAtUtc.HasValue)
            {
                return "Был в сети " + ShortDate(device.LastSeenAtUtc.Value.ToLocalTime(), nowLocal);
            }
            return Offline;
        }

        internal static string MachineTip(AppDeviceInfo device)
        {
            return DeviceTexts.SubLine(device);
        }

        /// <summary>The order the rows are drawn in — online first.</summary>
        internal static List<AppDeviceInfo> MachineOrder(IList<AppDeviceInfo> devices)
        {
            // Two passes keep the input order within the online group and within the offline
            // group. Null entries are dropped, and a null list gives an empty list.
            List<AppDeviceInfo> Ordered = new List<AppDeviceInfo>();
            if (devices == null) { return Ordered; }
            foreach (AppDeviceInfo Device in devices) { if (Device != null && Device.AppOnline) { Ordered.Add(Device); } }
            foreach (AppDeviceInfo Device in devices) { if (Device != null && !Device.AppOnline) { Ordered.Add(Device); } }
            return Ordered;
        }

        /// <summary>
        /// A loaded result wins over both flags. Failed is reported only when not loading and
        /// failed. Every other case, including neither flag set, reads as Loading.
        /// </summary>
        internal static ProfileDevicesState DevicesState(AppDevicesResult devices, bool loading, bool failed)
        {
            if (devices != null)
            {
                return devices.Devices.Count > 0 ? ProfileDevicesState.List : ProfileDevicesState.Empty;
            }
            return !loading && failed ? ProfileDevicesState.Failed : ProfileDevicesState.Loading;
        }

        /// <summary>
        /// Leading whitespace is trimmed, so " x@y" gives "X". A null or blank email gives an empty
        /// string.
        /// </summary>
        internal static string Monogram(string email)
        {
            string Text = (email ?? string.Empty).Trim();
            return Text.Length == 0 ? string.Empty : char.ToUpperInvariant(Text[0]).ToString();
        }

        internal static ProfileModel Build(ProfileInputs input)
        {
            // A null input becomes a fresh ProfileInputs with its defaults: Guest layout,
            // TrialOffer true, and the current time.
            ProfileInputs I = input ?? new ProfileInputs();
            ProfileModel Model = new ProfileModel();

            bool EmailBound = !string.IsNullOrEmpty(I.Email);
            Model.Layout = LayoutFor(EmailBound, I.HasSession);
            bool SignedIn = Model.Layout == ProfileLayout.SignedIn;
            Model.NowLocal = I.NowLocal == default(DateTime) ? DateTime.Now : I.NowLocal;

            Model.Email = EmailBound ? I.Email : null;
            Model.Monogram = Monogram(I.Email);
            Model.ShowSignOut = ShowSignOut(EmailBound, I.HasSession, I.OnSignOut);

            // An empty support code is turned into null. This keeps SupportCopied false when there
            // is nothing to copy.
            Model.SupportCode = I.Account == null || string.IsNullOrEmpty(I.Account.SupportCode)
                ? null : I.Account.SupportCode;
            Model.SupportCopied = I.SupportCopied && Model.SupportCode != null;

            // The sign-in block is offered only to guests.
            Model.ShowSignIn = !SignedIn && I.OnBindEmail;
            Model.MachineName = I.MachineName ?? string.Empty;
            Model.OsName = I.OsName ?? string.Empty;

            Model.Subscription = Subscription(I.Account, I.Loading, I.LoadError, I.TrialOffer, SignedIn, I.OnRenew);

            // The traffic fields are filled only when ShowTraffic passes. Even then, the hero
            // model's HasTraffic decides whether the tile shows.
            if (ShowTraffic(I.Account, I.Loading, I.LoadError))
            {
                MyPlanHeroModel Hero = MyPlanTexts.Hero(I.Account, false);
                Model.ShowTraffic = Hero.HasTraffic;
                Model.TrafficPrefix = Hero.TrafficPrefix;
                Model.TrafficNumber = Hero.TrafficNumber;
                Model.TrafficSuffix = Hero.TrafficSuffix;
                Model.TrafficFraction = Hero.TrafficFraction;
                Model.TrafficReset = TrafficReset(I.Account, Model.NowLocal);
            }

            // Needs all three conditions: signed in, the devices gate open, and the OnDevices
            // flag.
            Model.ShowDevices = SignedIn
                && AccountDevicesGate.SectionAvailable(EmailBound, I.HasSession) && I.OnDevices;
            Model.ShowDeviceTable = !Model.ShowDevices;
            Model.ShowAddDevice = I.OnAddDevice;
            if (Model.ShowDevices)
            {
                Model.DevicesState = DevicesState(I.Devices, I.DevicesLoading, I.DevicesFailed);
                // Machines and DevicesOnline are filled only in the List state. Other states keep
                // the empty list and a count of 0.
                if (Model.DevicesState == ProfileDevicesState.List)
                {
                    Model.Machines = MachineOrder(I.Devices.Devices);
                    // Counts over the ordered list, which MachineOrder has already stripped of
                    // null entries.
                    foreach (AppDeviceInfo Device in Model.Machines) { if (Device.AppOnline) { Model.DevicesOnline++; } }
                }
            }

            Model.ShowBilling = I.BillingAvailable;
            Model.ShowPayments = I.OnPayments;
            // A null auto-renew row becomes an empty string, matching the model's default.
            Model.AutoRenewRow = I.AutoRenewRow ?? string.Empty;
            return Model;
        }
    }
}
