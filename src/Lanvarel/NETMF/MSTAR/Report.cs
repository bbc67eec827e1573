using System.Runtime.InteropServices;

namespace Lanvarel.NETMF.MSTAR
{
    /// <summary>
    /// Base of every HID report: the report ID byte, followed on the wire by the fields of the
    /// derived class.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal class Report
    {
        public byte ID;

        public Report()
        {
        }

        public Report(byte id)
        {
            ID = id;
        }
    }
}
