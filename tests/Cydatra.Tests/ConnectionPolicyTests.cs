using System.Collections.Generic;
using Cydatra.App;
using Cydatra.Core;
using Xunit;

namespace Cydatra.Tests
{
    public class ConnectionPolicyTests
    {
        private static VlessLink Node(string host)
        {
            // All nodes share UUID, port and parameters; only the host differs between them.
            return VlessLink.Parse("vless://0b3f9e8a-1c2d-4e5f-8a9b-112233445566@" + host
                + ":443?type=tcp&security=tls&sni=www.example.com");
        }

        [Fact]
        public void FailoverWalksUntriedNodesFromTheStartAndStops()
        {
            var nodes = new List<VlessLink> { Node("a.example"), Node("b.example"), Node("c.example") };
            var failover = new FailoverPolicy();

            // The saved key picks the start node instead of the first in the list.
            VlessLink active = FailoverPolicy.ChooseStart(nodes, FailoverPolicy.NodeKey(nodes[1]), false);
            Assert.Equal("b.example", active.Host);

            var walked = new List<string>();
            // NextUntried goes on past the end of the list to the nodes before the start and
            // returns null once all are tried: b, c, a.
            while (active != null)
            {
                walked.Add(active.Host);
                string key = FailoverPolicy.NodeKey(active);
                failover.MarkTried(key);
                active = failover.NextUntried(nodes, key);
            }

            Assert.Equal(new[] { "b.example", "c.example", "a.example" }, walked);
            Assert.Equal(3, failover.TriedCount);
            Assert.False(failover.HasUntried(nodes));
            // With nothing untried left, the stop reason is Circle.
            Assert.Equal(FailoverStopReasons.Circle, FailoverStopReasons.Of(failover.HasUntried(nodes)));

            // One refresh per circle; it only helps when it brings a node not tried yet.
            Assert.True(failover.ShouldRefreshSubscription(nodes));
            // d.example is new, so the refresh counts as useful.
            Assert.True(failover.RegisterRefresh(new List<VlessLink> { Node("a.example"), Node("d.example") }));
            Assert.True(failover.RefreshUsed);
            // After one refresh in a circle, no second one is asked for.
            Assert.False(failover.ShouldRefreshSubscription(nodes));
        }

        [Fact]
        public void NoInternetWaitReconnectsAtItsBoundEvenWhenTheProbeFails()
        {
            int bound = NoInternetRetryPolicy.ProbeBoundAttempts;

            // Without a successful probe, a reconnect waits until the attempt count reaches
            // ProbeBoundAttempts; a successful probe reconnects at once.
            Assert.False(NoInternetRetryPolicy.ShouldReconnect(false, bound - 1));
            Assert.True(NoInternetRetryPolicy.ShouldReconnect(false, bound));
            Assert.True(NoInternetRetryPolicy.ShouldReconnect(true, 1));

            Assert.Equal(NoInternetRetryPolicy.FirstDelayMs, NoInternetRetryPolicy.DelayMs(1));
            // The delay starts at FirstDelayMs and is capped at MaxDelayMs; attempt 50 is far past
            // the cap.
            Assert.Equal(NoInternetRetryPolicy.MaxDelayMs, NoInternetRetryPolicy.DelayMs(50));
        }
    }
}
