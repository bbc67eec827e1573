using System;
using System.Runtime.InteropServices;

namespace Lanvarel.NETMF.MSTAR
{
    /// <summary>
    /// Unsigned number of 8 decimal digits packed as BCD in 4 bytes, most significant first.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct BcdUint
    {
        byte _d3;
        byte _d2;
        byte _d1;
        byte _d0;

        /// <summary>
        /// Stores value x 10^dot rounded to a whole number, for example 12.345 with dot 2 as
        /// 00001235.
        /// </summary>
        public BcdUint(decimal value, int dot)
            : this((ulong)Math.Round(value * (decimal)Math.Pow(10, dot), MidpointRounding.AwayFromZero))
        {
        }

        public BcdUint(int value)
            : this((ulong)value)
        {
        }

        private BcdUint(ulong value)
        {
            _d0 = Pack(ref value);
            _d1 = Pack(ref value);
            _d2 = Pack(ref value);
            _d3 = Pack(ref value);
        }

        /// <summary>
        /// Takes the last two digits off value into one byte, the tens in the high nibble.
        /// </summary>
        private static byte Pack(ref ulong value)
        {
            var b = (byte)(value % 10 | value / 10 % 10 << 4);
            value /= 100;
            return b;
        }

        internal uint ToUInt32()
        {
            uint res = 0;
            foreach (byte b in new[] { _d3, _d2, _d1, _d0 })
                res = res * 100 + (uint)(b >> 4) * 10 + (uint)(b & 0x0F);
            return res;
        }
    }
}
