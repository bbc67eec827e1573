namespace Lanvarel.MSTAR
{
    /*
	 * DeviceLogEventArgs.cs
	 * 
	 * This file implement event argument that being passed int the event.
	 * 
	 */

    public class DeviceLogEventArgs : System.EventArgs {
        /// <summary>
        /// The line is stored as given, so a null argument is kept as null.
        /// </summary>
        public DeviceLogEventArgs(string line)
        {
            this.Line = line;
        }
    
		public string Line{get; private set;}
	}
	
    public class DeviceRawLogEventArgs : System.EventArgs {
    	/// <summary>
    	/// The array is kept by reference, so handlers see later changes to it.
    	/// </summary>
    	public DeviceRawLogEventArgs (byte[] line) {
    		this.Line = line;
    	}
    
		public byte[] Line{get; private set;}
	}
}
