/*
 * Stores a 32-bit number high byte first, so packed structs hold it big-endian on any host;
 * implicit conversions let code treat it as uint or int.
 */
using System.Runtime.InteropServices;

namespace Lanvarel.NETMF.MSTAR
{
    /// <summary>
    /// 32-bit value stored byte-swapped, most significant byte first.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct SwUlong
    {
        byte _b3;
        byte _b2;
        byte _b1;
        byte _b0;

        public SwUlong(uint value)
        {
            _b3 = (byte)(value >> 24);
            _b2 = (byte)(value >> 16);
            _b1 = (byte)(value >> 8);
            _b0 = (byte)value;
        }

        public static implicit operator uint(SwUlong value)
        {
            // Bytes 12 34 56 78 give 0x12345678.
            return (uint)value._b3 << 24 | (uint)value._b2 << 16 | (uint)value._b1 << 8 | value._b0;
        }

        public static implicit operator int(SwUlong value)
        {
            return (int)(uint)value;
        }

        public static implicit operator SwUlong(uint value)
        {
            return new SwUlong(value);
        }

        public static implicit operator SwUlong(int value)
        {
            // Negative ints keep their bits: -1 is stored as FF FF FF FF.
            return new SwUlong((uint)value);
        }
    }
}
