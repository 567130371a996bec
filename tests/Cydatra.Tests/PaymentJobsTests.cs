using System;
using Cydatra.App;
using Cydatra.Core;
using Xunit;

namespace Cydatra.Tests
{
    /// <summary>
    /// Plans and payment against the stand-in backend, through the program's own clients and
    /// policies; the stand-in leaves every payment pending, so nothing here gets paid.
    /// </summary>
    public class PaymentJobsTests
    {
        /// <summary>
        /// A fixed UTC instant keeps the policy tests independent of the clock.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

        private static BillingApi Billing(string deviceId)
        {
            return new BillingApi(AppSettings.ClientApiBaseUrl, deviceId, AppSettings.AppTag, 10000);
        }

        private static AccountState Trial(string deviceId)
        {
            return new TrialApi(AppSettings.ClientApiBaseUrl, deviceId, AppSettings.AppTag, null, 10000)
                .RequestTrial("test-pc", "Windows 10", AppSettings.AppVersion);
        }

        [Fact]
        public void PayIsAnsweredUnpaidAndTheWaitEndsUnpaid()
        {
            using (new StandIn())
            {
                string deviceId = Guid.NewGuid().ToString();
                var trialApi = new TrialApi(AppSettings.ClientApiBaseUrl, deviceId, AppSettings.AppTag, null, 10000);
                // The trial gives the token to pay with; the same TrialApi later reads /me.
                AccountState before = trialApi.RequestTrial("test-pc", "Windows 10", AppSettings.AppVersion);
                BillingApi billing = Billing(deviceId);

                PayResponse pay = billing.Pay(before.ClientToken, "personal_1m", false);
                Assert.False(string.IsNullOrEmpty(pay.PaymentId));
                Assert.False(string.IsNullOrEmpty(pay.ConfirmationUrl));
                PaymentStatus status = billing.GetPaymentStatus(before.ClientToken, pay.PaymentId);
                Assert.True(status.IsPending);
                Assert.False(status.IsSucceeded);

                // The account refresh after the payment: /me until settled or out of attempts.
                int attempt = 0;
                bool settled = false;
                // Each round compares the account before payment with the current /me; ShouldRetry
                // ends the loop after MaxAttempts if never settled.
                while (PaymentRefreshPolicy.ShouldRetry(attempt, settled))
                {
                    attempt++;
                    settled = PaymentRefreshPolicy.IsSettled(before, trialApi.GetMe(before.ClientToken));
                }
                // The payment stays pending, so the loop runs out with attempt equal to
                // MaxAttempts.
                Assert.False(settled);
                Assert.Equal(PaymentRefreshPolicy.MaxAttempts, attempt);
            }
        }

        [Fact]
        public void PaymentHistoryPageIsRead()
        {
            using (new StandIn())
            {
                string deviceId = Guid.NewGuid().ToString();
                AccountState account = Trial(deviceId);
                PayResponse pay = Billing(deviceId).Pay(account.ClientToken, "family_1m", false);

                PaymentsHistoryPage page = new TrialApi(AppSettings.ClientApiBaseUrl, deviceId, AppSettings.AppTag, null, 10000)
                    .GetPayments(account.ClientToken, null);

                PaymentHistoryEntry entry = Assert.Single(page.Payments);
                Assert.Equal(pay.PaymentId, entry.Id);
                // family_1m comes back at 399, the same full price used in the offer test.
                Assert.Equal(399, entry.AmountRub);
                Assert.False(page.HasMore);
            }
        }

        [Fact]
        public void PublicOfferIsClaimedAndAWrongTokenRefused()
        {
            using (new StandIn())
            {
                string deviceId = Guid.NewGuid().ToString();
                BillingApi billing = Billing(deviceId);
                // The offer is fetched by device id before any account exists.
                PublicOfferResponse offer = billing.GetPublicOfferResponse(deviceId, null, null);
                Assert.True(offer.IsOk);
                AccountState account = Trial(deviceId);

                // An unknown claim token yields Invalid instead of throwing, and the real token
                // still claims afterwards.
                Assert.Equal(OfferClaimResult.Invalid, billing.ClaimOffer(account.ClientToken, "not-a-claim-token"));
                Assert.Equal(OfferClaimResult.Ok, billing.ClaimOffer(account.ClientToken, offer.Offer.ClaimToken));
                OfferInfo claimed = billing.GetOffer(account.ClientToken);
                // The claimed offer is the one fetched without an account.
                Assert.Equal(offer.Offer.CampaignId, claimed.CampaignId);
            }
        }

        [Fact]
        public void OfferPriceAppliesOnlyToALiveOfferOnItsOwnPeriods()
        {
            // Live until one day after Now; personal 1m costs 139 instead of 199.
            var offer = new OfferInfo { CampaignId = "spring", PlanCode = "personal", ValidUntilUtc = Now.AddDays(1) };
            offer.Periods.Add(new OfferPeriod { PeriodCode = "1m", FullRub = 199, OfferRub = 139, PayCode = "personal_1m" });

            Assert.True(OfferPricePolicy.IsLive(offer, Now));
            // The offer price applies only while live, with the second argument true and the pay
            // code among the offer periods; otherwise the full price passed in comes back: 399,
            // 199, 49.
            Assert.Equal(139, OfferPricePolicy.PriceFor(offer, true, "personal_1m", "1m", 199));
            Assert.Equal(399, OfferPricePolicy.PriceFor(offer, true, "family_1m", "1m", 399));
            Assert.Equal(199, OfferPricePolicy.PriceFor(offer, false, "personal_1m", "1m", 199));
            Assert.Equal(49, OfferPricePolicy.PriceFor(offer, true, "traffic_20", "1m", 49));
            Assert.False(OfferPricePolicy.IsLive(offer, Now.AddDays(2)));
        }

        [Fact]
        public void ClaimTicketExpiresWithTheOfferAndIsNotOfferedToARefusedAccount()
        {
            // A ticket for an offer that ends one hour after Now.
            string ticket = OfferClaimTicketPolicy.Encode("spring", "tok", Now.AddHours(1), Now, null);
            string campaign;
            string token;

            Assert.True(OfferClaimTicketPolicy.TryDecode(ticket, Now, "100001", out campaign, out token));
            Assert.Equal("tok", token);
            // The ticket outlives the offer end by GraceMinutes: alive one minute before end plus
            // grace, dead at it.
            Assert.True(OfferClaimTicketPolicy.IsAlive(ticket, Now.AddHours(1).AddMinutes(OfferClaimTicketPolicy.GraceMinutes - 1)));
            Assert.False(OfferClaimTicketPolicy.IsAlive(ticket, Now.AddHours(1).AddMinutes(OfferClaimTicketPolicy.GraceMinutes)));
            // With no end time, a ticket dies MaxAgeDays after it was encoded.
            Assert.False(OfferClaimTicketPolicy.IsAlive(OfferClaimTicketPolicy.Encode("spring", "tok", null, Now, null),
                Now.AddDays(OfferClaimTicketPolicy.MaxAgeDays)));
            // An offer that has already ended gives no ticket: null.
            Assert.Null(OfferClaimTicketPolicy.Encode("spring", "tok", Now.AddHours(-1), Now, null));

            // A refusal is kept per account: 100001 no longer decodes the ticket, 100002 still
            // does.
            string denied = OfferClaimTicketPolicy.MarkDenied(ticket, "100001", Now);
            Assert.False(OfferClaimTicketPolicy.TryDecode(denied, Now, "100001", out campaign, out token));
            Assert.True(OfferClaimTicketPolicy.TryDecode(denied, Now, "100002", out campaign, out token));
        }

        [Fact]
        public void PromoScreenShowsOnlyALiveOfferNotYetPaid()
        {
            var offer = new OfferInfo { CampaignId = "stay", ValidUntilUtc = Now.AddDays(1) };

            // The promo shows only while the offer is live and the fourth argument is false.
            Assert.True(OfferPromoPolicy.ShouldShow(true, true, offer, false, null, Now));
            Assert.False(OfferPromoPolicy.ShouldShow(true, true, offer, true, null, Now));
            Assert.False(OfferPromoPolicy.ShouldShow(true, true, offer, false, null, Now.AddDays(2)));
            // Marks are kept in one string: MarkShown, then MarkPaid record campaign "stay" as
            // paid.
            string paid = OfferPromoPolicy.MarkPaid(OfferPromoPolicy.MarkShown(null, "stay", Now), "stay", Now);
            Assert.True(OfferPromoPolicy.WasPaid(paid, "stay"));
            Assert.False(OfferPromoPolicy.ShouldShow(true, true, offer, false, paid, Now.AddDays(30)));
        }
    }
}
