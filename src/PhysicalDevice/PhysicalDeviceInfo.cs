/*
 * Keeps a current list of the present interfaces of one device interface class, read through
 * SetupAPI and keyed by device path. BuildDeviceList fills it at once and arms a one-shot timer.
 * Each Rescan reads the list again, swaps it in under the writer lock and raises added and removed
 * events by path. It then re-arms the timer, so scans never overlap. GetInstalledDevices filters
 * the list by hardware id under the reader lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Lanvarel.MSTAR.HidLib;
using Lanvarel.MSTAR.Logger;

namespace Lanvarel.MSTAR.PhysicalDevice
{
    /// <summary>
    /// Lists the present device interfaces of a class through SetupAPI. BuildDeviceList reads the
    /// list and starts a timer that reads it again every second and raises the added and removed
    /// events for each path that came or went.
    /// </summary>
    internal class PhysicalDeviceInfo : IDisposable
    {
        /// <summary>
        /// The first three values go to SetupDiGetDeviceRegistryProperty unchanged as its property
        /// code.
        /// </summary>
        internal enum DeviceRegistryProperties : uint
        {
            SPDRP_DEVICEDESC = 0x00,
            SPDRP_HARDWAREID = 0x01,
            SPDRP_PHYSICAL_DEVICE_OBJECT_NAME = 0x0E,
            /// <summary>
            /// Not a registry property: read with SetupDiGetDeviceInstanceId.
            /// </summary>
            InstanceId = 0xFFFF,
        }

        private const int RescanPeriod = 1000;

        /// <summary>
        /// Used two ways: as a reader/writer lock around _devices, and as a Monitor object in the
        /// lock statements around _timer.
        /// </summary>
        private readonly IReaderWriterLock _lock = new ReaderWriterLockHelper();
        /// <summary>
        /// Replaced whole and never changed in place, so Rescan reads the old list without the
        /// lock.
        /// </summary>
        private List<PhysicalDevice> _devices = new List<PhysicalDevice>();
        private Guid _classGuid;
        private Timer _timer;

        public event EventHandler<PhysicalDeviceChangedEventArgs> OnDeviceAddedHandler;
        public event EventHandler<PhysicalDeviceChangedEventArgs> OnDeviceRemovedHandler;

        public void BuildDeviceList(Guid classGuid)
        {
            _classGuid = classGuid;
            // The first read raises no added events.
            SetDevices(ReadDevices(classGuid));
            lock (_lock)
            {
                // Only the first call starts the timer; a later call changes the class that the
                // running scans read.
                if (_timer == null)
                    _timer = new Timer(Rescan, null, RescanPeriod, Timeout.Infinite);
            }
        }

        /// <summary>
        /// The devices with a hardware id between from and to, ignoring case.
        /// </summary>
        public List<PhysicalDevice> GetInstalledDevices(string from, string to)
        {
            var res = new List<PhysicalDevice>();
            _lock.AcquireReaderLock();
            try
            {
                foreach (var device in _devices)
                {
                    // Both bounds are inclusive and compared ordinally, so an id that extends the
                    // upper bound sorts after it: with to "HID\VID_0483&PID_34FF", the id
                    // "HID\VID_0483&PID_34FF&REV_0100" is left out.
                    if (Array.Exists(device.HardwareIds, id => string.Compare(from, id, StringComparison.OrdinalIgnoreCase) <= 0 &&
                                                              string.Compare(id, to, StringComparison.OrdinalIgnoreCase) <= 0))
                        res.Add(device);
                }
            }
            finally
            {
                _lock.ReleaseReaderLock();
            }
            return res;
        }

        public static string GetDeviceProperty(string devicePath, DeviceRegistryProperties property)
        {
            string res = string.Empty;
            // Each call takes a fresh SetupAPI list; an unknown path gives an empty string, and
            // registry text keeps its NULs.
            EnumerateInterfaces(NativeMethods.HIDGuid, (set, path, devInfo) =>
            {
                if (string.Equals(path, devicePath, StringComparison.OrdinalIgnoreCase))
                    res = ReadProperty(set, ref devInfo, property);
            });
            return res;
        }

        private List<PhysicalDevice> SetDevices(List<PhysicalDevice> devices)
        {
            _lock.AcquireWriterLock();
            try
            {
                var old = _devices;
                _devices = devices;
                return old;
            }
            finally
            {
                _lock.ReleaseWriterLock();
            }
        }

        private void Rescan(object state)
        {
            var devices = ReadDevices(_classGuid);
            var old = SetDevices(devices);
            // Paths compare case-sensitively. With old A, B and new B, C, added is raised for C
            // and removed for A, after the swap, so handlers see the new list.
            foreach (var device in devices.Where(d => !old.Exists(o => o.DevicePath == d.DevicePath)))
                Raise(OnDeviceAddedHandler, device);
            foreach (var device in old.Where(o => !devices.Exists(d => d.DevicePath == o.DevicePath)))
                Raise(OnDeviceRemovedHandler, device);
            lock (_lock)
            {
                // A slow handler delays the next scan; after Dispose _timer is null and the scans
                // stop.
                _timer?.Change(RescanPeriod, Timeout.Infinite);
            }
        }

        /// <summary>
        /// A handler's exception is logged, so the other devices' events and the timer go on.
        /// </summary>
        private void Raise(EventHandler<PhysicalDeviceChangedEventArgs> handler, PhysicalDevice device)
        {
            try
            {
                // An exception from one subscriber skips the later subscribers for this device.
                handler?.Invoke(this, new PhysicalDeviceChangedEventArgs(device));
            }
            catch (Exception ex)
            {
                SyncLogger.Error("PhysicalDeviceInfo", "Exception in a device changed handler.", ex);
            }
        }

        private static List<PhysicalDevice> ReadDevices(Guid classGuid)
        {
            var res = new List<PhysicalDevice>();
            // The hardware id is the first entry of its NUL-separated list; an unreadable property
            // gives an empty string.
            EnumerateInterfaces(classGuid, (set, path, devInfo) => res.Add(new PhysicalDevice(path,
                ReadProperty(set, ref devInfo, DeviceRegistryProperties.SPDRP_HARDWAREID).Split('\0')[0],
                ReadProperty(set, ref devInfo, DeviceRegistryProperties.SPDRP_PHYSICAL_DEVICE_OBJECT_NAME).TrimEnd('\0'),
                ReadProperty(set, ref devInfo, DeviceRegistryProperties.SPDRP_DEVICEDESC).TrimEnd('\0'))));
            return res;
        }

        private delegate void InterfaceAction(IntPtr set, string path, NativeMethods.SP_DEVINFO_DATA devInfo);

        private static void EnumerateInterfaces(Guid classGuid, InterfaceAction action)
        {
            var set = NativeMethods.SetupDiGetClassDevs(ref classGuid, IntPtr.Zero, IntPtr.Zero,
                                                        NativeMethods.DIGCF_PRESENT | NativeMethods.DIGCF_DEVICEINTERFACE);
            try
            {
                var interfaceData = new NativeMethods.SP_DEVICE_INTERFACE_DATA();
                interfaceData.cbSize = Marshal.SizeOf(interfaceData);
                for (uint i = 0; NativeMethods.SetupDiEnumDeviceInterfaces(set, IntPtr.Zero, ref classGuid, i, ref interfaceData); i++)
                {
                    // cbSize gives the native fixed header, 8 bytes on 64-bit and 6 on 32-bit, not
                    // the managed struct's size, or the call fails.
                    var detail = new NativeMethods.SP_DEVICE_INTERFACE_DETAIL_DATA { cbSize = IntPtr.Size == 8 ? 8 : 6 };
                    var devInfo = new NativeMethods.SP_DEVINFO_DATA();
                    devInfo.cbSize = Marshal.SizeOf(devInfo);
                    uint required;
                    // An interface whose detail cannot be read, including one whose path is too
                    // long for the buffer, is skipped.
                    if (NativeMethods.SetupDiGetDeviceInterfaceDetail(set, ref interfaceData, ref detail, (uint)Marshal.SizeOf(detail),
                                                                      out required, ref devInfo))
                        action(set, detail.DevicePath, devInfo);
                }
            }
            finally
            {
                NativeMethods.SetupDiDestroyDeviceInfoList(set);
            }
        }

        /// <summary>
        /// The property's UTF-16 text with its terminating NULs, or "" when it cannot be read.
        /// </summary>
        private static string ReadProperty(IntPtr set, ref NativeMethods.SP_DEVINFO_DATA devInfo, DeviceRegistryProperties property)
        {
            if (property == DeviceRegistryProperties.InstanceId)
            {
                var sb = new StringBuilder(256);
                int length;
                // A failed call, such as one for an id over 256 characters, gives an empty string.
                return NativeMethods.SetupDiGetDeviceInstanceId(set, ref devInfo, sb, sb.Capacity, out length) ? sb.ToString() : string.Empty;
            }
            uint regType;
            uint size;
            // The first call only learns the size in bytes; the second reads into a buffer of that
            // size.
            NativeMethods.SetupDiGetDeviceRegistryProperty(set, ref devInfo, (uint)property, out regType, null, 0, out size);
            var buffer = new byte[size];
            return NativeMethods.SetupDiGetDeviceRegistryProperty(set, ref devInfo, (uint)property, out regType, buffer, size, out size)
                ? Encoding.Unicode.GetString(buffer, 0, (int)size)
                : string.Empty;
        }

        public void Dispose()
        {
            lock (_lock)
            {
                // A scan already running finishes and may raise events after Dispose returns.
                _timer?.Dispose();
                _timer = null;
            }
        }
    }
}
