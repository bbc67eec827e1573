/*
 * Describes a device by its path and reads its description, hardware IDs, instance ID and physical
 * object name from the device registry on first access. Each value is then cached in its field,
 * and embedded NUL characters are stripped from it. The four-argument constructor fills these
 * fields up front, so those getters never query the registry.
 */
using System;

// ReSharper disable CheckNamespace

namespace Lanvarel.MSTAR.PhysicalDevice
// ReSharper restore CheckNamespace
{
    internal class PhysicalDevice
    {
        string _description;
        readonly string _devicePath;
        string[] _hwIds;
        string _instanceId;
        string _physicaldeviceobjectname;

        public PhysicalDevice(string devicePath)
        {
            // The path-only constructor stores the path in upper case, using the invariant
            // culture. The other constructor keeps the path exactly as given.
            _devicePath = devicePath.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
        }

        public PhysicalDevice(string devicePath, string hardwareId, string name, string description)
        {
            _devicePath = devicePath;
            _hwIds = new[] { hardwareId };
            _physicaldeviceobjectname = name;
            _description = description;
            _instanceId = devicePath;
        }

        public string Description
        {
            get { return _description ?? (_description = PhysicalDeviceInfo.GetDeviceProperty(_devicePath, PhysicalDeviceInfo.DeviceRegistryProperties.SPDRP_DEVICEDESC).Replace("\0", "")); }
        }

        public string DevicePath
        {
            get { return _devicePath; }
        }

        public String[] HardwareIds
        {
            // The multi-string value loses its double-NUL terminator and is split on NULs. For
            // example, "A\0B\0\0" becomes "A\0B" and then the array {"A","B"}.
            get { return _hwIds ?? (_hwIds = PhysicalDeviceInfo.GetDeviceProperty(_devicePath, PhysicalDeviceInfo.DeviceRegistryProperties.SPDRP_HARDWAREID).Replace("\0\0", "").Split(new Char[] { '\0' })); }
        }

        public string InstanceId
        {
            get { return _instanceId ?? (_instanceId = PhysicalDeviceInfo.GetDeviceProperty(_devicePath, PhysicalDeviceInfo.DeviceRegistryProperties.InstanceId).Replace("\0", "")); }
        }

        public string PhysicalDeviceObjectName
        {
            get { return _physicaldeviceobjectname ?? (_physicaldeviceobjectname = PhysicalDeviceInfo.GetDeviceProperty(_devicePath, PhysicalDeviceInfo.DeviceRegistryProperties.SPDRP_PHYSICAL_DEVICE_OBJECT_NAME).Replace("\0", "")); }
        }
    }
}
