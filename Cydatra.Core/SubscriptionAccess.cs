/*
 * Turns the server's subscription-access JSON object into a typed record and formats that record
 * as one log line. Parse requires a non-empty access field, which it trims and lower-cases. It
 * maps reason to an enum through ParseReason, and the other fields fall back to defaults when
 * absent. IsDenied treats anything other than exactly "allowed" as denied. Summary and SummaryAt
 * both build the log string in one place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Cydatra.Core
{
    /// <summary>
    /// Ответ сервера о доступе по подписке.
    /// </summary>
    public sealed class SubscriptionAccess
    {
        public const string AccessAllowed = "allowed";
        public const string AccessDenied = "denied";

        /// <summary>
        /// Причина отказа: пробный доступ на устройстве отключён.
        /// </summary>
        public const string ReasonTrialDisabled = "trial_disabled";

        public const string StagePreconnect = "preconnect";
        public const string StageAllNodesFailed = "all_nodes_failed";

        public string Access;
        public string Reason;
        public SubscriptionAccessReason ReasonKind;
        public bool IsTrial;
        public string AccessUntil;
        /// <summary>
        /// -1 marks that no secondsLeft was given, and Parse uses the same default.
        /// </summary>
        public int SecondsLeft = -1;
        public int DeviceLimit;
        public int DevicesUsed;
        /// <summary>
        /// Null when the server omitted deviceKnown, in which case SummaryAt leaves out the
        /// device_known flag.
        /// </summary>
        public bool? DeviceKnown;
        public string PanelPath;
        public string CheckedAt;

        public bool IsDenied
        {
            // Parse lower-cases Access, so "ALLOWED" counts as allowed, while a null Access counts
            // as denied.
            get { return !String.Equals(Access, AccessAllowed, StringComparison.Ordinal); }
        }

        /// <summary>Разбирает тело ответа о доступе.</summary>
        public static SubscriptionAccess Parse(Dictionary<string, object> obj)
        {
            string access = Json.GetString(obj, "access");
            // A missing or empty access field throws rather than defaulting. Whitespace-only text
            // passes this check and becomes an empty Access after trimming.
            if (String.IsNullOrEmpty(access)) throw new FormatException("subscription: поле access отсутствует");

            // Reason is stored exactly as sent, and only ReasonKind is normalized.
            string reason = Json.GetString(obj, "reason");
            return new SubscriptionAccess
            {
                Access = access.Trim().ToLowerInvariant(),
                Reason = reason,
                ReasonKind = ParseReason(reason),
                IsTrial = Json.GetBool(obj, "isTrial", false),
                AccessUntil = Json.GetString(obj, "accessUntil"),
                SecondsLeft = Json.GetInt(obj, "secondsLeft", -1),
                DeviceLimit = Json.GetInt(obj, "deviceLimit", 0),
                DevicesUsed = Json.GetInt(obj, "devicesUsed", 0),
                DeviceKnown = Json.GetNullableBool(obj, "deviceKnown"),
                PanelPath = Json.GetString(obj, "panelPath"),
                CheckedAt = Json.GetString(obj, "checkedAt"),
            };
        }

        /// <summary>
        /// Значение reason из ответа. Пустое — None, неизвестное — Unknown.
        /// </summary>
        public static SubscriptionAccessReason ParseReason(string reason)
        {
            if (String.IsNullOrEmpty(reason)) return SubscriptionAccessReason.None;
            // Matching ignores case and surrounding spaces, so " Device_Limit " gives DeviceLimit.
            switch (reason.Trim().ToLowerInvariant())
            {
                case "trial_ended": return SubscriptionAccessReason.TrialEnded;
                case "subscription_ended": return SubscriptionAccessReason.SubscriptionEnded;
                case "suspended": return SubscriptionAccessReason.Suspended;
                case "device_limit": return SubscriptionAccessReason.DeviceLimit;
                case "unsupported_client": return SubscriptionAccessReason.UnsupportedClient;
                case "no_subscription": return SubscriptionAccessReason.NoSubscription;
                case ReasonTrialDisabled: return SubscriptionAccessReason.TrialDisabled;
                default: return SubscriptionAccessReason.Unknown;
            }
        }

        /// <summary>
        /// Одна строка для журнала. Об устройстве в ней только флаг.
        /// </summary>
        public string Summary
        {
            get { return SummaryAt(null); }
        }

        /// <remarks>
        /// Та же строка с пометкой стадии, если стадия указана.
        /// </remarks>
        public string SummaryAt(string stage)
        {
            // For stage "preconnect", access "denied", no reason, SecondsLeft -1, no trial, no
            // panel and DeviceKnown null, the result is "sub_access stage=preconnect access=denied
            // reason=- secondsLeft=-1 trial=0 panel=?".
            return "sub_access"
                + (String.IsNullOrEmpty(stage) ? String.Empty : " stage=" + stage)
                + " access=" + (Access ?? "?")
                + " reason=" + (String.IsNullOrEmpty(Reason) ? "-" : Reason)
                + " secondsLeft=" + SecondsLeft.ToString(CultureInfo.InvariantCulture)
                + " trial=" + (IsTrial ? "1" : "0")
                + " panel=" + (String.IsNullOrEmpty(PanelPath) ? "?" : PanelPath)
                + (DeviceKnown.HasValue ? " device_known=" + (DeviceKnown.Value ? "1" : "0") : String.Empty);
        }
    }
}
