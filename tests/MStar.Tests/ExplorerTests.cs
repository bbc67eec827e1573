/*
 * Checks what MStarExplorer lists after Refresh: the entries from GetDevices, cast to DeviceInfo,
 * and which of its HardwareIds each one matched.
 */
using System.Linq;
using Lanvarel.MSTAR.Explorer;
using Lanvarel.MSTAR.HidLib;
using Xunit;

namespace MStar.Tests
{
    public class ExplorerTests
    {
        [Fact]
        public void GetDevicesListsThePluggedPrinter()
        {
            var explorer = new MStarExplorer();
            explorer.Refresh();

            // The printer plugged by default matches the second hardware id.
            var info = Assert.Single(explorer.GetDevices().Cast<DeviceInfo>());
            Assert.Equal(MStarStandIn.DefaultPath, info.HardwarePath);
            Assert.Equal(MStarExplorer.HardwareIds[1], info.HardwareId);
        }

        [Fact]
        public void GetDevicesListsOnlyTheFirstHardwareIdThatFindsAny()
        {
            var explorer = new MStarExplorer();
            // With a printer on the first hardware id plugged, only that printer is listed, and
            // the default one is not.
            var path = MStarStandIn.Plug(@"HID\VID_0483&PID_3405&REV_0100&MI_01");
            try
            {
                explorer.Refresh();

                var info = Assert.Single(explorer.GetDevices().Cast<DeviceInfo>());
                Assert.Equal(path, info.HardwarePath);
                Assert.Equal(MStarExplorer.HardwareIds[0], info.HardwareId);
            }
            finally
            {
                // Unplugging and refreshing in finally leaves the default list for later tests.
                MStarStandIn.Unplug(path);
                explorer.Refresh();
            }
        }
    }
}
