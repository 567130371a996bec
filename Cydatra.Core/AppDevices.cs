namespace Cydatra.Core
{
    using System;
    using System.Collections.Generic;

    /// <summary>Одна строка списка «Подключённые устройства».</summary>
    public sealed class AppDeviceInfo
    {
        public string PublicId;
        public string AppBuild;
        public string OsName;
        public string OsVersion;

        /// <summary>Приложение на связи прямо сейчас.</summary>
        public bool AppOnline;

        /// <summary>null, если время не пришло или не разобралось.</summary>
        public DateTime? LastSeenAtUtc;
    }

    /// <summary>Список устройств и признак обрезки списка.</summary>
    public sealed class AppDevicesResult
    {
        public bool Truncated;
        /// <summary>
        /// Starts empty so readers can check Count without a null test; SectionVisible reads
        /// Devices.Count directly.
        /// </summary>
        public List<AppDeviceInfo> Devices = new List<AppDeviceInfo>();
    }

    /// <summary>Одна платёжная запись.</summary>
    public sealed class PaymentHistoryEntry
    {
        public string Id;

        /// <summary>Вид записи, как прислал сервер.</summary>
        public string Kind;

        /// <summary>Код статуса, как прислал сервер.</summary>
        public string Status;
        public string PlanTitle;
        public int? AmountRub;
        public int? DiscountRub;
        public int? RefundedAmountRub;

        /// <summary>true, пока возврат в процессе.</summary>
        public bool RefundPending;

        public DateTime? CreatedAtUtc;

        /// <summary>Момент оплаты; null, если не пришёл.</summary>
        public DateTime? PaidAtUtc;
    }

    /// <summary>Страница истории платежей.</summary>
    public sealed class PaymentsHistoryPage
    {
        public bool HasMore;

        /// <summary>Непрозрачный курсор следующей страницы.</summary>
        public string NextCursor;
        /// <summary>
        /// Starts empty so a page with no entries reads as zero payments rather than null.
        /// </summary>
        public List<PaymentHistoryEntry> Payments = new List<PaymentHistoryEntry>();
    }

    /// <summary>Одна VPN-привязка аккаунта: публичный номер, имя и время последней активности.</summary>
    public sealed class VpnDeviceInfo
    {
        public string PublicId;
        public string Title;

        /// <summary>null, если время не пришло или не разобралось.</summary>
        public DateTime? LastSeenAtUtc;
    }

    /// <summary>Список VPN-устройств и признак выключенной сервером секции.</summary>
    public sealed class VpnDevicesResult
    {
        /// <summary>
        /// Set by the server; hides the section even when devices are listed.
        /// </summary>
        public bool Disabled;
        public List<VpnDeviceInfo> Devices = new List<VpnDeviceInfo>();
    }

    /// <summary>Видна секция: отключение включено, сервер не объявил выключение, список не пуст.</summary>
    public static class VpnDevicesFeature
    {
        /// <summary>
        /// SectionVisible takes this flag as an argument rather than reading it, so callers choose
        /// which value to pass.
        /// </summary>
        public static readonly bool UnlinkEnabled = true;

        public static bool SectionVisible(bool unlinkEnabled, VpnDevicesResult result)
        {
            // A null result hides the section instead of throwing; an empty list hides it too.
            return unlinkEnabled && result != null && !result.Disabled && result.Devices.Count > 0;
        }
    }


    /// <summary>Доступность секции устройств аккаунта.</summary>
    public static class AccountDevicesGate
    {
        /// <summary>Секция доступна при наличии и почты, и сессии.</summary>
        public static bool SectionAvailable(bool hasEmail, bool hasSession)
        {
            return hasEmail && hasSession;
        }
    }
}
