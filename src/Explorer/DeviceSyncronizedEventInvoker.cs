/*
 * Base for listeners that receive device added and removed events from the shared DeviceExplorer.
 * Construction calls Initialize, which obtains the explorer and registers this object by weak
 * reference. The explorer later calls the internal Fire methods, which run subscribed handlers
 * either directly or through an ISynchronizeInvoke. A false result from a Fire method tells the
 * explorer to unhook this object.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Lanvarel.MSTAR.Logger;

namespace Lanvarel.MSTAR.Explorer
{
    /// <summary>
    /// This class is intended as an abstract class that will be the base
    /// for all service object that will have "attachment" capabilities.
    /// </summary>
    public abstract class DeviceSyncronizedEventInvoker
    {
        private bool _initialized;
        /// <summary>
        /// Static, so every invoker shares one explorer reference; CreateExplorer returns the same
        /// instance to all of them.
        /// </summary>
        private static volatile DeviceExplorer _deviceExplorer;
        private MStarExplorer.DeviceChangedEventHandler OnDeviceAdded;
        private MStarExplorer.DeviceChangedEventHandler OnDeviceRemoved;
      
        private ISynchronizeInvoke _synchronizingObject;

        public event MStarExplorer.DeviceChangedEventHandler DeviceAddedEvent
        {
            add
            {
                OnDeviceAdded = (MStarExplorer.DeviceChangedEventHandler)Delegate.Combine(OnDeviceAdded, value);
            }

            remove
            {
                OnDeviceAdded = (MStarExplorer.DeviceChangedEventHandler)Delegate.Remove(OnDeviceAdded, value);
            }
        }

        public event MStarExplorer.DeviceChangedEventHandler DeviceRemovedEvent
        {
            add
            {
                OnDeviceRemoved = (MStarExplorer.DeviceChangedEventHandler)Delegate.Combine(OnDeviceRemoved, value);
            }

            remove
            {
                OnDeviceRemoved = (MStarExplorer.DeviceChangedEventHandler)Delegate.Remove(OnDeviceRemoved, value);
            }
        }

        protected DeviceSyncronizedEventInvoker(ISynchronizeInvoke synchronizingObject, string[] hardwareIds)
        {
            _synchronizingObject = synchronizingObject;
            Initialize(hardwareIds);
        }

        /// <summary>
        /// Read at each Fire call, so a change applies to the next event. Null means handlers run
        /// on the thread that raises the event.
        /// </summary>
        public ISynchronizeInvoke SynchronizingObject
        {
            get
            {
                return _synchronizingObject;
            }
            set
            {
                _synchronizingObject = value;
            }
        }

        /// <summary>
        /// Returns true when no handler is attached, so an invoker without subscribers stays
        /// registered.
        /// </summary>
        internal bool FireDeviceAddedEvent(DeviceChangedEventArgs e)
        {
            if (OnDeviceAdded != null)
            {
                object[] args = new object[] { this, e };
                return Invoke(OnDeviceAdded, args);
            }
            else
            {
                return true;
            }
        }

        internal bool FireDeviceRemovedEvent(DeviceChangedEventArgs e)
        {
            if (OnDeviceRemoved != null)
            {
                object[] args = new object[] { this, e };
                return Invoke(OnDeviceRemoved, args);
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// With no synchronizing object, the delegate is invoked by reflection on the current
        /// thread; otherwise ISynchronizeInvoke.Invoke marshals the call and waits for it. Returns
        /// false only when the call fails and the delegate's Target is a disposed Control; for a
        /// multicast delegate that Target is the last handler's. Any other exception is logged and
        /// rethrown to the explorer.
        /// </summary>
        private bool Invoke(Delegate method, object[] args)
        {
            try
            {
                if (_synchronizingObject == null)
                {
                    method.GetType().GetMethod("Invoke").Invoke(method, args);
                }
                else
                {
                    _synchronizingObject.Invoke(method, args);
                }

                return true;
            }
            catch (Exception ex)
            {
                if (method.Target is Control && (method.Target as Control).IsDisposed)
                {
                    SyncLogger.Warn("DeviceSyncronizedEventInvoker","Exception caught while attempting to raise an event on a Disposed object.  "
                        + "This typically is caused by an application bug.", true);

                    return false;
                }
                else
                {
                    SyncLogger.Error("DeviceSyncronizedEventInvoker","Exception in Invoke call.", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Runs once per object. The explorer keeps only a weak reference to this object, so the
        /// caller must hold the invoker for its events to keep arriving.
        /// </summary>
        protected void Initialize(string[] hardwareIds)
        {
            if (_initialized)
                return;

            SyncLogger.Info("DeviceSyncronizedEventInvoker", "Entering Initialize()");

            try
            {
                _deviceExplorer = DeviceExplorer.CreateExplorer(hardwareIds);
            }
            finally
            {
                SyncLogger.Info("DeviceSyncronizedEventInvoker", "Leaving Initialize()");
            }

            _deviceExplorer.SetEventHandlers(this);

            _initialized = true;
        }

        public DeviceCollection GetDevices()
        {
            SyncLogger.Info("DeviceSyncronizedEventInvoker", "GetDevices");

            try
            {
                return _deviceExplorer.GetDevices();
            }
            finally
            {
                SyncLogger.Info("DeviceSyncronizedEventInvoker", "Leaving GetDevices().");
            }
        }

        public void Refresh()
        {
            _deviceExplorer.Refresh();
        }
    }
}
