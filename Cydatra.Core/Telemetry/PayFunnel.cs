/*
 * Sends payment-funnel telemetry through a settable delegate, passing only a slug that fits a
 * lowercase path pattern and at most the first eight hex characters of the payment id. Step, Fail
 * and Result differ only in event type and default level, and all go through Send.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Cydatra.Core
{
    public static class PayFunnel
    {
        /// <summary>
        /// While this is null, every event is dropped without error.
        /// </summary>
        public static EventSink Sender;

        static readonly Regex SlugForm =
            new Regex(@"^[a-z0-9_]{1,40}(/[a-z0-9_]{1,40})?$", RegexOptions.Compiled);
        static readonly Regex Pid8Form =
            new Regex("^[0-9a-f]{8}$", RegexOptions.Compiled);

        public static void Step(string slug, string paymentId) => Send("pay_step", "info", slug, paymentId);
        public static void Fail(string slug, string paymentId, string level = "warning") => Send("pay_fail", level, slug, paymentId);
        public static void Result(string slug, string paymentId, string level = "info") => Send("pay_result", level, slug, paymentId);

        public static string Pid8(string paymentId)
        {
            // "AB12cd34-9f" gives "ab12cd34"; if those eight characters are not all hex after
            // lowercasing, the result is null and Send passes no data.
            if (string.IsNullOrEmpty(paymentId) || paymentId.Length < 8)
                return null;
            var head = paymentId.Substring(0, 8).ToLowerInvariant();
            return Pid8Form.IsMatch(head) ? head : null;
        }

        static void Send(string type, string level, string slug, string paymentId)
        {
            var sender = Sender;
            if (sender == null)
                return;
            var pid = Pid8(paymentId);
            Dictionary<string, string> data = null;
            if (pid != null)
            {
                data = new Dictionary<string, string>(1);
                data["pid8"] = pid;
            }
            // A slug that fails the pattern, such as one with uppercase letters or two slashes, is
            // sent as an empty message instead of being dropped.
            var s = !string.IsNullOrEmpty(slug) && SlugForm.IsMatch(slug) ? slug : "";
            // A throwing sink does not pass its exception to the caller.
            try { sender(type, level, s, data); }
            catch (Exception) { }
        }

        public delegate void EventSink(string type, string level, string message, Dictionary<string, string> data);
    }
}
