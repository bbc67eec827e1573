/*
 * Concrete DeviceInfo whose path and hardware id are fixed at construction. DeviceExplorer creates
 * these, pairing a physical device path with the configured hardware id that matched.
 */
namespace Lanvarel.MSTAR.Explorer
{
    internal class MStarDeviceInfo : DeviceInfo
    {
        public MStarDeviceInfo(string hardwarePath, string hardwareId)
        {
            _hardwarePath = hardwarePath;
            _hardwareId = hardwareId;
        }

        private readonly string _hardwarePath;
        public override string HardwarePath
        {
            get { return _hardwarePath; }
        }

        private readonly string _hardwareId;
        public override string HardwareId
        {
            get { return _hardwareId; }
        }
    }
}
