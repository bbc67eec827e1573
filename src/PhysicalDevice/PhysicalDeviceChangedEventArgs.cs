/*
 * Event data that carries the physical device affected by a change; the device is set once in the
 * constructor and can only be read afterwards.
 */
using System;

// ReSharper disable CheckNamespace

namespace Lanvarel.MSTAR.PhysicalDevice
// ReSharper restore CheckNamespace
{
    internal class PhysicalDeviceChangedEventArgs : EventArgs
    {
        readonly PhysicalDevice _device;

        public PhysicalDeviceChangedEventArgs(PhysicalDevice device)
        {
            _device = device;
        }

        public PhysicalDevice Device
        {
            get
            {
                return _device;
            }
        }
    }
}
