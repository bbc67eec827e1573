/*
 * Base for device descriptions identified by hardware id and hardware path. Equality for event
 * routing is IsEqualTo, which combines the two into one cached string and compares ignoring case.
 */
using System;
using System.Text;

namespace Lanvarel.MSTAR.Explorer
{
    public abstract class DeviceInfo
    {
        public abstract string HardwareId { get; }
        public abstract string HardwarePath { get; }
        private string _hashstring = null;

        /// <summary>
        /// Built once on first use as "id;path". Later changes to the abstract properties would not
        /// be seen.
        /// </summary>
        private string GetHashString()
        {
            if (_hashstring == null)
            {
                StringBuilder sb = new StringBuilder(HardwareId);
                sb.Append(";");
                sb.Append(HardwarePath);
                _hashstring = sb.ToString();
            }

            return _hashstring;
        }

        internal bool IsEqualTo(DeviceInfo device)
        {
            return device != null &&
                   0 == string.Compare(device.GetHashString(), GetHashString(), StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("\r\nHardware Id: ");
            sb.Append(HardwareId);
            sb.Append("\r\nHardware Path: ");
            sb.Append(HardwarePath);

            return sb.ToString();
        }
    }
}
