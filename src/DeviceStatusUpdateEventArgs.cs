using Lanvarel.NETMF.MSTAR;

namespace Lanvarel.MSTAR
{
	/*
	 * DeviceStatusUpdateEventArgs.cs
	 * 
	 * This file implement event argument that being passed int the event.
	 * 
	 */
    public class DeviceStatusUpdateEventArgs : System.EventArgs
    {
        /// <summary>
        /// Readonly and set only in the constructor, so every handler sees the same status for one
        /// raised event.
        /// </summary>
        private readonly MStarConst.MSTARTK_UPOS_STATUS _status;

		/// <summary>
		/// Device status changed event
		/// </summary>
		/// <param name="status">New device status</param>
        public DeviceStatusUpdateEventArgs(MStarConst.MSTARTK_UPOS_STATUS status)
        {
            _status = status;
        }

		/// <summary>
		/// Device new status
		/// </summary>
		public MStarConst.MSTARTK_UPOS_STATUS Status
        {
            get
            {
                return _status;
            }
        }
    }
}
