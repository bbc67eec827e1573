/*
 * Checks the plug and unplug events of MStarExplorer. xUnit creates a new instance for each test,
 * so each test gets its own explorer and its own lists. The handlers add each event's DeviceInfo
 * under a lock. Plug and Unplug drive MStarStandIn, then poll up to 10 s for the event whose
 * HardwarePath matches the path they changed, so a test continues only after the explorer has seen
 * the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanvarel.MSTAR.Explorer;
using Lanvarel.MSTAR.HidLib;
using Xunit;

namespace MStar.Tests
{
    public class PlugTests
    {
        private readonly MStarExplorer _explorer = new MStarExplorer();
        private readonly List<DeviceInfo> _added = new List<DeviceInfo>();
        private readonly List<DeviceInfo> _removed = new List<DeviceInfo>();

        public PlugTests()
        {
            _explorer.DeviceAddedEvent += (s, e) => { lock (_added) _added.Add(e.Device); };
            _explorer.DeviceRemovedEvent += (s, e) => { lock (_removed) _removed.Add(e.Device); };
        }

        private DeviceInfo Plug()
        {
            var path = MStarStandIn.Plug(MStarStandIn.DefaultHardwareId);
            DeviceInfo info = null;
            // The condition stores the matching entry in info, so the method returns the
            // DeviceInfo that came with the event.
            TestPrinter.Until(() => { lock (_added) return (info = _added.FirstOrDefault(d => d.HardwarePath == path)) != null; }, "DeviceAddedEvent");
            return info;
        }

        private void Unplug(DeviceInfo info)
        {
            MStarStandIn.Unplug(info.HardwarePath);
            TestPrinter.Until(() => { lock (_removed) return _removed.Any(d => d.HardwarePath == info.HardwarePath); }, "DeviceRemovedEvent");
        }

        [Fact]
        public void PluggingRaisesDeviceAddedEvent()
        {
            var info = Plug();
            Unplug(info);

            // A printer plugged with the default hardware id is reported under the second entry of
            // HardwareIds.
            Assert.Equal(MStarExplorer.HardwareIds[1], info.HardwareId);
        }

        [Fact]
        public void UnpluggingRaisesDeviceRemovedEventWithTheHardwareId()
        {
            var info = Plug();
            Unplug(info);

            lock (_removed)
                Assert.Equal(MStarExplorer.HardwareIds[1], _removed.Single(d => d.HardwarePath == info.HardwarePath).HardwareId);
        }

        [Fact]
        public void RequestToAnUnpluggedPrinterIsCancelled()
        {
            var info = Plug();
            using (var device = _explorer.CreateInstance(info))
            {
                device.Start(info.HardwarePath);
                Unplug(info);

                // The device was started but the printer is now gone, so a request ends with
                // OperationCanceledException rather than waiting.
                Assert.Throws<OperationCanceledException>(() => device.GetPropertyNum(1));
            }
        }
    }
}
