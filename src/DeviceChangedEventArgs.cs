using Lanvarel.NETMF.MSTAR;

namespace Lanvarel.MSTAR
{
	/*
	 * DeviceChangedEventArgs.cs
	 * 
	 * This file implements event argument that are being passed in the event.
	 * 
	 */
    namespace Explorer
    {
        public class DeviceChangedEventArgs : System.EventArgs
        {
            private readonly DeviceInfo _device;

            /// <summary>
            /// The device reference is kept as given, including null, and never replaced
            /// afterwards.
            /// </summary>
            public DeviceChangedEventArgs(DeviceInfo device)
            {
                _device = device;
            }

            /// <summary>
            /// Read-only, so handlers cannot swap which device the event refers to.
            /// </summary>
            public DeviceInfo Device
            {
                get
                {
                    return _device;
                }
            }
        }
    }
}
