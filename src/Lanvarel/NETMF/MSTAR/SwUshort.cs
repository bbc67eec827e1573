/*
 * Stores a 16-bit number high byte first, so packed structs hold it big-endian on any host;
 * implicit conversions read and write it as ushort.
 */
using System.Runtime.InteropServices;

namespace Lanvarel.NETMF.MSTAR
{
    /// <summary>
    /// 16-bit value stored byte-swapped, most significant byte first.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct SwUshort
    {
        byte _b1;
        byte _b0;

        public SwUshort(ushort value)
        {
            _b1 = (byte)(value >> 8);
            _b0 = (byte)value;
        }

        public static implicit operator ushort(SwUshort value)
        {
            // Bytes 01 02 give 0x0102, that is 258.
            return (ushort)(value._b1 << 8 | value._b0);
        }

        public static implicit operator SwUshort(ushort value)
        {
            return new SwUshort(value);
        }
    }
}
