/*
 * Tests TrafficRateMonitor: counts add up in TotalBytes and raise PropertyChanged for both rates.
 * With a true first argument the first count is left out of TotalRate. Once the first window has
 * passed, CurrentRate covers only that last window.
 */
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace DaldeLia.Tests
{
    public class TrafficRateMonitorTests
    {
        [Fact]
        public void CountTrafficAddsBytesAndRaisesBothRates()
        {
            var monitor = new TrafficRateMonitor(false, 10000);
            var changed = new List<string>();
            monitor.PropertyChanged += (sender, args) => changed.Add(args.PropertyName);

            monitor.CountTraffic(1000);
            monitor.CountTraffic(24);
            monitor.Stop();

            Assert.Equal(1024, monitor.TotalBytes);
            Assert.Contains(nameof(TrafficRateMonitor.CurrentRate), changed);
            Assert.Contains(nameof(TrafficRateMonitor.TotalRate), changed);
            Assert.True(monitor.TotalRate > 0);
            Assert.True(monitor.CurrentRate > 0);
        }

        [Fact]
        public void CountBeforeLeavesTheFirstCountOutOfTotalRate()
        {
            var monitor = new TrafficRateMonitor(true, 10000);

            monitor.CountTraffic(1000);

            Assert.Equal(0, monitor.TotalRate);
            Assert.Equal(1000, monitor.TotalBytes);
        }

        [Fact]
        public void CurrentRateAfterTheFirstWindowCountsOnlyTheLastWindow()
        {
            // Window of 1000 ms, 1500 ms of waiting, then 1000 bytes: the expected rate is about
            // 1000 bytes per second, not 1000 over 1.5 s (about 667), with slack for timing.
            var monitor = new TrafficRateMonitor(false, 1000);
            Thread.Sleep(1500);

            monitor.CountTraffic(1000);

            Assert.InRange(monitor.CurrentRate, 800, 1100);
        }
    }
}
