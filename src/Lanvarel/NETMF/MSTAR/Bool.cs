/*
 * Converts bool to and from one byte so packed report structs keep a one-byte flag.
 */
using System.Runtime.InteropServices;

namespace Lanvarel.NETMF.MSTAR
{
    /// <summary>
    /// One-byte boolean: 1 for true, 0 for false.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct Bool
    {
        byte _value;

        public static implicit operator bool(Bool value)
        {
            // Any nonzero byte reads as true, not only 1.
            return value._value != 0;
        }

        public static implicit operator Bool(bool value)
        {
            return new Bool { _value = (byte)(value ? 1 : 0) };
        }
    }
}
