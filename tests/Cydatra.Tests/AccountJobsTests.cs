/*
 * Runs the account calls through TrialApi, BillingApi, SubscriptionClient and ReferralApi inside a
 * StandIn that is disposed when each test ends, and checks the trial notice rules of
 * TrialNoticePolicy without any network. Every backend test makes fresh Guid device ids, so it
 * starts from a device the backend has not seen before. The notice tests build inputs through
 * Notice with one fixed UTC time and expiries offset from it. A null reason from LastDayReason or
 * EndedReason is the case the test names say the notice comes in; each non-null reason names why
 * it does not.
 */
using System;
using Cydatra.App;
using Cydatra.Core;
using Xunit;

namespace Cydatra.Tests
{
    /// <summary>
    /// The account jobs (trial, autorenew, devices, invites) through the program's own clients against
    /// the stand-in backend, and the trial notice rule they rest on.
    /// </summary>
    public class AccountJobsTests
    {
        /// <summary>
        /// A second trial request from the same device id answers AlreadyUsed but returns the same
        /// AccountId, so the repeat reaches the account the first request created rather than a new
        /// one.
        /// </summary>
        [Fact]
        public void ANewDeviceGetsItsTrialOnceOnly()
        {
            using (new StandIn())
            {
                TrialApi api = Api(Guid.NewGuid().ToString());
                AccountState first = api.RequestTrial("test-pc", "Windows 10", AppSettings.AppVersion);
                AccountState again = api.RequestTrial("test-pc", "Windows 10", AppSettings.AppVersion);

                Assert.Equal(TrialGrantAnswer.Granted, TrialGrantPolicy.Read(first));
                Assert.True(first.IsTrial);
                Assert.Equal(TrialNoticePolicy.StatusTrial, first.Status);
                // A range is checked, not an exact count, so this holds for any trial length from
                // one to seven days.
                Assert.InRange(first.DaysLeft, 1, 7);
                Assert.Equal(TrialGrantAnswer.AlreadyUsed, TrialGrantPolicy.Read(again));
                Assert.Equal(first.AccountId, again.AccountId);
            }
        }

        [Fact]
        public void AutorenewTogglesOnlyWithASavedCard()
        {
            using (var standIn = new StandIn())
            {
                string device = Guid.NewGuid().ToString();
                TrialApi api = Api(device);
                var billing = new BillingApi(AppSettings.ClientApiBaseUrl, device, AppSettings.AppTag, 10000);
                string token = api.RequestTrial("test-pc", "Windows 10", AppSettings.AppVersion).ClientToken;

                // With no card saved yet, turning autorenew on is refused with HTTP 409 instead of
                // being stored.
                var noCard = Assert.Throws<ApiException>(() => billing.SetAutoRenew(token, true));
                Assert.Equal(409, noCard.StatusCode);

                PayResponse payment = billing.Pay(token, "personal_1m", true);
                // Once this payment is marked paid through the /stub/pay route with a card's
                // last4, GetMe already reports AutoRenew as on before any SetAutoRenew call; after
                // that the toggle works both ways.
                standIn.Post("/stub/pay/" + payment.PaymentId + "/paid", "{\"last4\":\"4242\"}");
                Assert.True(api.GetMe(token).AutoRenew);
                billing.SetAutoRenew(token, false);
                Assert.False(api.GetMe(token).AutoRenew);
                billing.SetAutoRenew(token, true);
                Assert.True(api.GetMe(token).AutoRenew);
            }
        }

        [Fact]
        public void AVpnDeviceIsListedAndUnlinked()
        {
            using (new StandIn())
            {
                string device = Guid.NewGuid().ToString();
                TrialApi api = Api(device);
                AccountState account = api.RequestTrial("test-pc", "Windows 10", AppSettings.AppVersion);
                var sub = new SubscriptionClient(device, AppSettings.AppTag, 10000);

                // Fetching the subscription URL is what puts this device on the VPN device list,
                // so the list holds one entry before any unlink.
                sub.Fetch(account.SubUrl);
                VpnDevicesResult listed = api.GetVpnDevices(account.ClientToken);
                Assert.Single(listed.Devices);
                // Unlinking goes by the listed PublicId, not by the device id the clients were
                // built with.
                api.UnlinkVpnDevice(account.ClientToken, listed.Devices[0].PublicId);
                Assert.Empty(api.GetVpnDevices(account.ClientToken).Devices);

                // A new Fetch after unlinking lists the same device again; UnlinkAllVpnDevices
                // then empties the list in one call.
                sub.Fetch(account.SubUrl);
                Assert.Single(api.GetVpnDevices(account.ClientToken).Devices);
                api.UnlinkAllVpnDevices(account.ClientToken);
                Assert.Empty(api.GetVpnDevices(account.ClientToken).Devices);
            }
        }

        [Fact]
        public void AFriendsInviteCodeIsClaimedAndAWrongOneRefused()
        {
            using (new StandIn())
            {
                string inviterDevice = Guid.NewGuid().ToString();
                string friendDevice = Guid.NewGuid().ToString();
                string inviterToken = Api(inviterDevice).RequestTrial("pc-1", "Windows 10", AppSettings.AppVersion).ClientToken;
                string friendToken = Api(friendDevice).RequestTrial("pc-2", "Windows 10", AppSettings.AppVersion).ClientToken;
                var inviter = new ReferralApi(AppSettings.ClientApiBaseUrl, inviterDevice, AppSettings.AppTag, 10000);
                var friend = new ReferralApi(AppSettings.ClientApiBaseUrl, friendDevice, AppSettings.AppTag, 10000);

                ReferralState invite = inviter.Fetch(inviterToken);
                // The invite URL carries the code at its end.
                Assert.EndsWith(invite.Code, invite.Url);
                Assert.Equal(0, invite.Invited);

                // A well-formed but unknown code gives code_not_found, a malformed one gives
                // bad_code, and the inviter claiming its own code gives self_invite.
                ReferralClaimResult wrong = friend.Claim(friendToken, "ZZZZ2222");
                Assert.Equal(ReferralClaimKind.Rejected, wrong.Kind);
                Assert.Equal("code_not_found", wrong.Code);
                Assert.Equal("bad_code", friend.Claim(friendToken, "no!").Code);
                Assert.Equal("self_invite", inviter.Claim(inviterToken, invite.Code).Code);

                // The first valid claim raises the inviter's Invited count from 0 to 1; a second
                // claim by the same friend gives already_bound.
                Assert.True(friend.Claim(friendToken, invite.Code).IsOk);
                Assert.Equal(1, inviter.Fetch(inviterToken).Invited);
                Assert.Equal("already_bound", friend.Claim(friendToken, invite.Code).Code);
            }
        }

        [Fact]
        public void TheLastDayNoticeComesOnlyInTheTrialsLastDay()
        {
            DateTime now = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

            // Three days left gives ReasonDaysLeft; DaysLeft 1 with 30 hours to go still gives
            // ReasonWindow, so the notice also needs little enough time left; 10 hours passes with
            // null; an expiry an hour ago gives ReasonPassed.
            Assert.Equal(TrialNoticePolicy.ReasonDaysLeft, TrialNoticePolicy.LastDayReason(Notice(now, now.AddDays(3), 3)));
            Assert.Equal(TrialNoticePolicy.ReasonWindow, TrialNoticePolicy.LastDayReason(Notice(now, now.AddHours(30), 1)));
            Assert.Null(TrialNoticePolicy.LastDayReason(Notice(now, now.AddHours(10), 1)));
            Assert.Equal(TrialNoticePolicy.ReasonPassed, TrialNoticePolicy.LastDayReason(Notice(now, now.AddHours(-1), 0)));

            TrialNoticeInput shown = Notice(now, now.AddHours(10), 1);
            // The same 10-hour input that passed above is held back with ReasonShown once the
            // LastDay mark is set.
            shown.Marks = TrialNoticeMarks.LastDay;
            Assert.Equal(TrialNoticePolicy.ReasonShown, TrialNoticePolicy.LastDayReason(shown));
        }

        [Fact]
        public void TheEndedNoticeComesOnceTheTrialHasExpired()
        {
            DateTime now = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
            TrialNoticeInput running = Notice(now, now.AddDays(2), 2);
            TrialNoticeInput ended = Notice(now, now.AddHours(-1), 0);
            ended.Status = TrialNoticePolicy.StatusExpired;
            TrialNoticeInput paid = Notice(now, now.AddDays(30), 30);
            paid.Status = TrialNoticePolicy.StatusActive;
            // A paid account whose key comes from an earlier expiry than its own ExpireAtUtc still
            // gives ReasonNotEnded.
            paid.Key = TrialNoticePolicy.SecondsUtc(now.AddDays(2));

            Assert.Equal(TrialNoticePolicy.ReasonNotEnded, TrialNoticePolicy.EndedReason(running));
            // Only status expired with the Ended mark unset gives null; setting the mark turns it
            // into ReasonShown.
            Assert.Null(TrialNoticePolicy.EndedReason(ended));
            Assert.Equal(TrialNoticePolicy.ReasonNotEnded, TrialNoticePolicy.EndedReason(paid));
            ended.Marks = TrialNoticeMarks.Ended;
            Assert.Equal(TrialNoticePolicy.ReasonShown, TrialNoticePolicy.EndedReason(ended));
        }

        private static TrialApi Api(string device)
        {
            return new TrialApi(AppSettings.ClientApiBaseUrl, device, AppSettings.AppTag, null, 10000);
        }

        /// <summary>
        /// Key is derived from the expiry through SecondsUtc, so each expiry gets its own key;
        /// tests that need other values overwrite Status, Key or Marks afterwards.
        /// </summary>
        private static TrialNoticeInput Notice(DateTime now, DateTime expireAt, int daysLeft)
        {
            return new TrialNoticeInput
            {
                Status = TrialNoticePolicy.StatusTrial,
                DaysLeft = daysLeft,
                ExpireAtUtc = expireAt,
                NowUtc = now,
                Key = TrialNoticePolicy.SecondsUtc(expireAt),
                MsSinceLastBalloon = -1,
            };
        }
    }
}
