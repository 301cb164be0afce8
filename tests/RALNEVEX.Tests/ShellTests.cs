using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using RALNEVEX.BLEDevices;
using Xunit;

namespace RALNEVEX.Tests
{
    public class ShellTests
    {
        [Fact]
        public void TheStatusBlinksOnlyWhileItShouldAndStopsAfterDispose()
        {
            var status = new StatusHandler();
            var seen = new ConcurrentQueue<double>();
            status.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(StatusHandler.StatusOpacity)) seen.Enqueue(status.StatusOpacity); };

            // Two ticks pass without a change.
            Thread.Sleep(1600);
            Assert.Empty(seen);

            status.ShouldBlink = true;
            World.Until(() => seen.Contains(0.0) && seen.Contains(1.0), 5);

            status.ShouldBlink = false;
            World.Until(() => status.StatusOpacity == 1, 5);
            status.Dispose();
            status.ShouldBlink = true;
            seen.Clear();
            Thread.Sleep(1600);
            Assert.Empty(seen);
        }
    }
}
