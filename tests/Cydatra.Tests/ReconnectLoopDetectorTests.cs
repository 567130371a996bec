using System;
using Cydatra.Core;
using Xunit;

namespace Cydatra.Tests
{
    public class ReconnectLoopDetectorTests
    {
        private static readonly DateTime Start = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void ReportsLoopOnceThresholdIsReachedWithinWindow()
        {
            var detector = new ReconnectLoopDetector();

            // Uptime runs from a reconnect to the next loss: 60 s, then 120 s, an average of 90.
            Assert.Null(detector.RegisterAutoReconnect(Start));
            detector.OnConnectionLost(Start.AddSeconds(60));
            Assert.Null(detector.RegisterAutoReconnect(Start.AddSeconds(61)));
            detector.OnConnectionLost(Start.AddSeconds(181));
            // Before the reconnect that reaches the threshold, no loop is active.
            Assert.False(detector.LoopActive(Start.AddSeconds(181)));

            ReconnectLoopDetector.LoopReport report = detector.RegisterAutoReconnect(Start.AddSeconds(182));

            Assert.NotNull(report);
            Assert.Equal(ReconnectLoopDetector.LoopThreshold, report.Count);
            Assert.Equal(90, report.AvgUptimeS);
            Assert.True(detector.LoopActive(Start.AddSeconds(182)));
            Assert.True(detector.PreferDifferentNode);

            // Reported once per loop; after the switch to another node the remedy is spent.
            detector.NodeSwitched();
            // A failed attempt counts in the window, making 4, but gives no second report.
            Assert.Null(detector.RegisterFailedAttempt(Start.AddSeconds(200)));
            Assert.False(detector.PreferDifferentNode);
            Assert.Equal(4, detector.CountInWindow(Start.AddSeconds(200)));
        }

        [Fact]
        public void NoLoopWhenReconnectsAreSpreadBeyondWindow()
        {
            var detector = new ReconnectLoopDetector();
            // Spacing just over half the window keeps at most two events inside it, below the
            // threshold.
            TimeSpan apart = TimeSpan.FromSeconds(ReconnectLoopDetector.Window.TotalSeconds / 2 + 1);

            Assert.Null(detector.RegisterAutoReconnect(Start));
            Assert.Null(detector.RegisterAutoReconnect(Start + apart));
            Assert.Null(detector.RegisterAutoReconnect(Start + apart + apart));

            Assert.False(detector.LoopActive(Start + apart + apart));
            Assert.False(detector.PreferDifferentNode);
            Assert.Equal(2, detector.CountInWindow(Start + apart + apart));
        }
    }
}
