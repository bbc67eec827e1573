/*
 * Concrete explorer for this product. It passes its fixed list of three hardware ids to the base,
 * which connects to the shared device explorer, and it creates MStarDevice objects for listed
 * devices.
 */
using System.ComponentModel;
using Lanvarel.MSTAR.Logger;

namespace Lanvarel.MSTAR.Explorer
{
    /// <summary>
    /// This is the service object explorer class for this product.
    /// </summary>
    public class MStarExplorer : DeviceSyncronizedEventInvoker
    {

        /// <summary>
        /// Given to CreateExplorer on first use and searched in this order by GetDevices, which
        /// stops at the first id with installed devices.
        /// </summary>
        internal static string[] HardwareIds = {
             @"HID\Vid_0483&Pid_3405&Rev_0100&MI_01",
            @"HID\Vid_0483&Pid_3403&Rev_0100",
            @"HID\Vid_0483&Pid_3408&Rev_0100&MI_00"
        };

        /// <summary>
        /// Explorer Constructor.  Auto-populates the explorer.
        /// </summary>
        public MStarExplorer() : this(null)
        {
            SyncLogger.Info("MStarExplorer", "Entering MStarExplorer Constructor 1.");
        }

        /// <summary>
        /// Explorer Constructor.  Auto-populates the explorer.
        /// </summary>
        public MStarExplorer(ISynchronizeInvoke synchronizingObject) : base(synchronizingObject,HardwareIds)
        {
            SyncLogger.Info("MStarExplorer", "Entering MStarExplorer Constructor 2.");
        }

        public delegate void DeviceChangedEventHandler(object sender, DeviceChangedEventArgs e);


        public static string RegistryKey
        {
            get
            {
                return "SOFTWARE\\Lanvarel\\MStarTK";
            }
        }

        public MStarDevice CreateInstance(DeviceInfo info)
        {
            MStarDevice d;
            try
            {
                SyncLogger.Info("Explorer","Entering CreateInstance()");
                d = new MStarDevice(info);


            }
            finally
            {
                SyncLogger.Info("Explorer","Leaving CreateInstance()");
            }
            // The new device takes this explorer's synchronizing object at creation time.
            // Assigning a different one here later does not reach it.
            d.SynchronizingObject = SynchronizingObject;
            return d;
        }
    }

}
