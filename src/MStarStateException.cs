/*
 * Carries a device error state, and ErrorCode exposes its ErrCode as an unsigned 16-bit value in
 * the range 0 to 65535.
 */
using System;
using Lanvarel.NETMF.MSTAR;

namespace Lanvarel.MSTAR
{
    [Serializable]
    public class MStarStateException : Exception
    {
        readonly MStarConst.MSTARTK_ERROR_STATE _state;

        public int ErrorCode
        {
            get { return (ushort) _state.ErrCode; }
        }

        internal MStarStateException(MStarConst.MSTARTK_ERROR_STATE state)
        {
            _state = state;
        }
    }
}
