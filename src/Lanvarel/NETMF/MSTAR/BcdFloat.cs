using System;
using System.Runtime.InteropServices;

namespace Lanvarel.NETMF.MSTAR
{
    /// <summary>
    /// Decimal number as one byte with the count of decimal places followed by the 8 BCD digits
    /// of the number without its point: 12.5 is 1 and 00000125.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct BcdFloat
    {
        byte _dot;
        BcdUint _digits;

        /// <summary>
        /// Keeps the decimal's own places, dropping the last ones while the digits do not fit in
        /// eight.
        /// </summary>
        public BcdFloat(decimal value)
        {
            int dot = decimal.GetBits(value)[3] >> 16 & 0xFF;
            while (dot > 0 && Math.Abs(value) * (decimal)Math.Pow(10, dot) > 99999999)
                dot--;
            _dot = (byte)dot;
            _digits = new BcdUint(value, dot);
        }

        public decimal ToDecimal()
        {
            return _digits.ToUInt32() / (decimal)Math.Pow(10, _dot);
        }
    }
}
