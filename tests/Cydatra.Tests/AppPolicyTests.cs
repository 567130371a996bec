using Cydatra.App;
using Cydatra.Core;
using Xunit;

namespace Cydatra.Tests
{
    public class AppPolicyTests
    {
        /// <summary>
        /// The command is read from whichever argument is a link. Scheme and command ignore case,
        /// quotes, a trailing slash and the query. A bare scheme means Show, an unknown command
        /// Unknown, and no link or null means None.
        /// </summary>
        [Fact]
        public void UriSchemeReadsTheCommandOfACydatraLink()
        {
            Assert.Equal(UriCommand.Connect, UriScheme.ParseCommand(new[] { "--autostart", "cydatra://connect" }));
            Assert.Equal(UriCommand.Disconnect, UriScheme.ParseCommand(new[] { "\"CYDATRA://Disconnect/\"" }));
            Assert.Equal(UriCommand.PayReturn, UriScheme.ParseCommand(new[] { "cydatra://pay/return?id=42" }));
            Assert.Equal(UriCommand.Show, UriScheme.ParseCommand(new[] { "cydatra://" }));
            Assert.Equal(UriCommand.Unknown, UriScheme.ParseCommand(new[] { "cydatra://teleport" }));
            Assert.Equal(UriCommand.None, UriScheme.ParseCommand(new[] { "--autostart" }));
            Assert.Equal(UriCommand.None, UriScheme.ParseCommand(null));
        }

        [Fact]
        public void AnEndedTrialGetsTheTrialEndedCardThatLeadsToPlans()
        {
            SubscriptionAccess access = Denied("trial_ended", true);

            SubscriptionDeniedCard card = SubscriptionAccessPolicy.CardFor(access);

            Assert.Equal(SubscriptionDeniedCard.TrialEnded, card);
            Assert.True(SubscriptionAccessPolicy.NeedsSubscription(card));
            Assert.True(SubscriptionAccessPolicy.ChoosePlan(card));
            Assert.False(SubscriptionAccessPolicy.DeviceLimit(card));
        }

        /// <summary>
        /// A device limit never opens plans, even when OpensPlans is given true.
        /// </summary>
        [Fact]
        public void ADeviceLimitGetsTheDeviceCardNotThePlans()
        {
            SubscriptionAccess access = Denied("device_limit", false);

            SubscriptionDeniedCard card = SubscriptionAccessPolicy.CardFor(access);

            Assert.Equal(SubscriptionDeniedCard.DeviceLimit, card);
            Assert.True(SubscriptionAccessPolicy.DeviceLimit(card));
            Assert.False(SubscriptionAccessPolicy.NeedsSubscription(card));
            Assert.False(SubscriptionAccessPolicy.OpensPlans(card, true));
        }

        [Fact]
        public void GrantedAccessGetsNoCard()
        {
            var access = new SubscriptionAccess { Access = SubscriptionAccess.AccessAllowed };
            bool allowed;

            Assert.Equal(SubscriptionDeniedCard.None, SubscriptionAccessPolicy.PreconnectCard(access, out allowed));
            Assert.True(allowed);
        }

        [Fact]
        public void ServerSilenceMeansAnUnseenPageOnlyFromItsBound()
        {
            int bound = PaymentWaitPolicy.OpenSeenAnswers;

            // One answer short of OpenSeenAnswers is not yet silence.
            Assert.False(PaymentWaitPolicy.ServerMissedOpen(bound - 1, true, true, 0, null));
            Assert.True(PaymentWaitPolicy.ServerMissedOpen(bound, true, true, 0, null));
            // The server counted an opening, or the page did not go through its counting link.
            Assert.False(PaymentWaitPolicy.ServerMissedOpen(bound, true, true, 1, null));
            Assert.False(PaymentWaitPolicy.ServerMissedOpen(bound, false, true, 0, null));
        }

        /// <summary>
        /// ReasonKind comes from ParseReason, as when the reason string is read from an answer.
        /// </summary>
        private static SubscriptionAccess Denied(string reason, bool trial)
        {
            return new SubscriptionAccess
            {
                Access = SubscriptionAccess.AccessDenied,
                Reason = reason,
                ReasonKind = SubscriptionAccess.ParseReason(reason),
                IsTrial = trial,
            };
        }
    }
}
