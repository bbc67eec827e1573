/*
 * Tracks HID device arrival and removal and forwards each event to interested listeners. One
 * shared instance, made by CreateExplorer, holds the configured hardware ids. When the physical
 * device layer reports a change, the device's hardware ids are matched against these ids.
 * RaiseEvent then notifies each registered MStarIODevice whose Info equals a match, and each live
 * DeviceSyncronizedEventInvoker. Both listener lists hold weak references, so the explorer never
 * keeps a listener alive, and stale entries are pruned during raises and by a thread-pool sweep.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Lanvarel.MSTAR.HidLib;
using Lanvarel.MSTAR.Logger;
using Lanvarel.MSTAR.PhysicalDevice;

namespace Lanvarel.MSTAR.Explorer
{

    internal sealed class DeviceExplorer : IDisposable
    {
        /// <summary>
        /// Instance built by CreateExplorer, published once fully constructed. Every later caller
        /// shares it until it is disposed.
        /// </summary>
        private static volatile DeviceExplorer _sDeviceExplorer = null;
        /// <summary>
        /// Guards creation of the shared instance so that two first callers cannot build two
        /// explorers.
        /// </summary>
        private static readonly object CreateExplorerSyncRoot = new object();

        /// <summary>
        /// Weak references to devices registered through RegisterInstance. The list is static, so
        /// all instances share it, and LoadedServiceObjectsSyncRoot guards it.
        /// </summary>
        private static readonly List<WeakReference> CreatedObjects = new List<WeakReference>();

        private readonly object _ecrExplorerSyncRoot = null;
        /// <summary>
        /// Weak references to the invokers added by SetEventHandlers, guarded by
        /// _ecrExplorerSyncRoot.
        /// </summary>
        private readonly List<WeakReference> _ecrExplorers = null;
        private readonly PhysicalDeviceInfo _physicalDeviceInfo = null;
        /// <summary>
        /// SetEventHandlers signals this event so the cleanup callback runs at once instead of
        /// waiting for the timeout.
        /// </summary>
        private readonly AutoResetEvent _ecrExplorersEvent = null;
        private readonly RegisteredWaitHandle _ecrExplorersWait;
        private readonly string[] _hardwareIds;

        internal struct HardwareId
        {
            public string From;
            public string To;

            public HardwareId(string from, string to)
            {
                From = from;
                To = to;
            }
        }

        private static readonly object LoadedServiceObjectsSyncRoot = new object();


        /// <summary>
        /// Builds the device list with Refresh before subscribing to add and remove notifications.
        /// The cleanup callback, registered last, drops entries whose invoker has been collected.
        /// </summary>
        public DeviceExplorer(string[] hardwareIds)
        {
            SyncLogger.Info("Explorer", "Entering Explorer constructor.");

            _ecrExplorerSyncRoot = new object();
            _ecrExplorers = new List<WeakReference>();
            _ecrExplorersEvent = new AutoResetEvent(false);

            _physicalDeviceInfo = new PhysicalDeviceInfo();
            _hardwareIds = hardwareIds;

            Refresh();

            _physicalDeviceInfo.OnDeviceAddedHandler += OnDeviceAddedEventHandler;
            _physicalDeviceInfo.OnDeviceRemovedHandler += OnDeviceRemovedEventHandler;

            // Runs on a thread-pool thread, so it takes the same lock as RaiseEvent and
            // SetEventHandlers. Exceptions are logged rather than thrown.
            WaitOrTimerCallback methodTarget = delegate
            {
                try
                {
                    lock (_ecrExplorerSyncRoot)
                    {
                        for (int i = _ecrExplorers.Count - 1; i >= 0; i--)
                        {
                            if (!(_ecrExplorers[i].Target is DeviceSyncronizedEventInvoker))
                            {
                                _ecrExplorers.RemoveAt(i);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    SyncLogger.Warn("Explorer","Exception caught while cleaning up EcrExplorer cache.  " + exception);
                }
            };

            // executeOnlyOnce is false, so the callback repeats until Dispose unregisters the wait.
            // TimeSpan(0, 10, 0) is 10 minutes.
            _ecrExplorersWait = ThreadPool.RegisterWaitForSingleObject(_ecrExplorersEvent, methodTarget, null, new TimeSpan(0, 10, 0), false);

            SyncLogger.Info("Explorer","Leaving Explorer constructor.");
        }

        internal void OnDeviceAddedEventHandler(Object source, PhysicalDeviceChangedEventArgs e)
        {
            SyncLogger.Info("Explorer","Entering OnDeviceAddedEventHandler()");

            // Only hardware ids that match configured ones produce entries. An empty result makes
            // RaiseEvent return at once.
            var matchedServices = GetDevicesByHardwareIds(e.Device);

            SyncLogger.Info("Explorer",matchedServices.Count.ToString(CultureInfo.InvariantCulture) +
                                " matching service objects found.");

            RaiseEvent(matchedServices, true);

            SyncLogger.Info("Explorer","Leaving OnDeviceAddedEventHandler()");
        }

        internal void OnDeviceRemovedEventHandler(Object source, PhysicalDeviceChangedEventArgs e)
        {
            SyncLogger.Info("Explorer","Entering OnDeviceRemovedEventHandler()");

            var matchedServices = GetDevicesByHardwareIds(e.Device);

            SyncLogger.Info("Explorer",matchedServices.Count.ToString(CultureInfo.InvariantCulture) +
                                " matching service objects found.");

            RaiseEvent(matchedServices, false);

            SyncLogger.Info("Explorer","Leaving OnDeviceRemovedEventHandler()");
        }

        /// <summary>
        /// Copies both listener lists under their locks, pruning collected references, then fires
        /// the events with no lock held. This means handlers marshalled to another thread through a
        /// synchronizing object cannot block on these locks. Example: two matched devices and three
        /// live invokers give six Fire calls.
        /// </summary>
        internal void RaiseEvent(DeviceCollection devices, bool isDeviceAddedEvent)
        {
            if (devices.Count <= 0)
                return;

            var localLoadedServiceObjects = new List<MStarIODevice>();
            var localEcrExplorers = new List<DeviceSyncronizedEventInvoker>(_ecrExplorers.Count);
            List<DeviceSyncronizedEventInvoker> deadEcrExplorers = null;

            lock (_ecrExplorerSyncRoot)
            {
                if (_ecrExplorers.Count > 0)
                {
                    for (int i = _ecrExplorers.Count - 1; i >= 0; i--)
                    {
                        var ecrExplorerTarget = _ecrExplorers[i].Target as DeviceSyncronizedEventInvoker;
                        if (ecrExplorerTarget != null)
                        {
                            localEcrExplorers.Add(ecrExplorerTarget);
                        }
                        else
                        {
                            SyncLogger.Info("Explorer", "EcrExplorer object was GC'd - unhooking it.");
                            _ecrExplorers.RemoveAt(i);
                        }
                    }
                }
            }

            lock (LoadedServiceObjectsSyncRoot)
            {
                for (int i = CreatedObjects.Count - 1; i >= 0; i--)
                {
                    var target = CreatedObjects[i].Target as MStarIODevice;
                    if (target == null)
                    {
                        CreatedObjects.RemoveAt(i);
                    }
                    else
                    {
                        localLoadedServiceObjects.Add(target);
                    }
                }
            }

            // Each matched device is compared with each registered device's Info by IsEqualTo,
            // which checks hardware id and path ignoring case. Only equal devices get the event.
            foreach (DeviceInfo info in devices)
            {
                SyncLogger.Info("Explorer","Firing a " +
                    (isDeviceAddedEvent ? "DeviceAddedEvent" : "DeviceRemovedEvent"));

                var args = new DeviceChangedEventArgs(info);

                foreach (MStarIODevice sioTarget in localLoadedServiceObjects)
                {
                    if (info.IsEqualTo(sioTarget.Info))
                    {
                        if (isDeviceAddedEvent)
                        {
                            sioTarget.RaiseDeviceAddedEvent(args);
                        }
                        else
                        {
                            sioTarget.RaiseDeviceRemovedEvent(args);
                        }
                    }
                }

                foreach (DeviceSyncronizedEventInvoker ecrExplorerTarget in localEcrExplorers)
                {
                    bool hookedToEvents = isDeviceAddedEvent
                        ? ecrExplorerTarget.FireDeviceAddedEvent(args)
                        : ecrExplorerTarget.FireDeviceRemovedEvent(args);
                    // False means the handler's Control was disposed. The invoker is noted here
                    // and unhooked after the loop.
                    if (hookedToEvents == false)
                    {
                        if (deadEcrExplorers == null)
                        {
                            deadEcrExplorers = new List<DeviceSyncronizedEventInvoker>();
                        }
                        deadEcrExplorers.Add(ecrExplorerTarget);
                    }
                }
            }

            if (deadEcrExplorers == null)
                return;

            lock (_ecrExplorerSyncRoot)
            {
                // Walks backward so that RemoveAt keeps lower indexes valid, and stops once every
                // noted invoker has been removed. Collected references met on the way are removed
                // too.
                for (int i = _ecrExplorers.Count - 1; (i >= 0) && deadEcrExplorers.Count > 0; i--)
                {
                    var ecrExplorerTarget = _ecrExplorers[i].Target as DeviceSyncronizedEventInvoker;
                    if (ecrExplorerTarget == null || deadEcrExplorers.Contains(ecrExplorerTarget))
                    {
                        _ecrExplorers.RemoveAt(i);
                        if (ecrExplorerTarget != null)
                        {
                            deadEcrExplorers.Remove(ecrExplorerTarget);
                        }
                    }
                }
            }
        }

        public void Refresh()
        {
            // Rebuilds the physical device list, then forgets every registered device. Devices
            // created earlier get no more add or remove events unless they are registered again.
            _physicalDeviceInfo.BuildDeviceList(NativeMethods.HIDGuid);
            lock (LoadedServiceObjectsSyncRoot)
            {
                CreatedObjects.Clear();
            }
        }

        private DeviceCollection GetDevicesByHardwareIds(PhysicalDevice.PhysicalDevice phDevice)
        {
            SyncLogger.Info("Explorer","Entering GetDevicesByHardwareIds(). " +
                                       "Searching for SO's with the following hardware id's:");
            foreach (string hardwareId in phDevice.HardwareIds)
            {
                SyncLogger.Info("Explorer","   Id: " + hardwareId);
            }

            //Determine which service objects (if any) should be notified about the event based on hardware id.
            var matchedServices = new DeviceCollection();
            // Matches configured ids against the device's ids, ignoring case. Example: configured
            // "HID\A" and device ids {"hid\a", "HID\B"} give one entry, holding the device path
            // and the configured spelling "HID\A".
            foreach (string serviceObjectHardwareId in _hardwareIds)
            {
                foreach (string eventHardwareId in phDevice.HardwareIds)
                {
                    if (String.Compare(serviceObjectHardwareId, eventHardwareId,StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        matchedServices.Add(new MStarDeviceInfo(phDevice.DevicePath, serviceObjectHardwareId));
                    }
                }
            }

            return matchedServices;
        }

        /// <summary>
        /// Stores only a weak reference, so registration does not keep the device alive. Collected
        /// devices are pruned in RaiseEvent.
        /// </summary>
        internal static void RegisterInstance(MStarIODevice device)
        {
            var wr = new WeakReference(device);
            lock (LoadedServiceObjectsSyncRoot)
            {
                CreatedObjects.Add(wr);
            }
        }

        public void SetEventHandlers(object explorer)
        {
            lock (_ecrExplorerSyncRoot)
            {
                _ecrExplorers.Add(new WeakReference(explorer));
                // Setting the event wakes the registered wait, so a cleanup sweep runs now as well
                // as every ten minutes.
                _ecrExplorersEvent.Set();
            }
        }

        /// <summary>
        /// The hardwareIds argument is used only when no instance exists. Later calls return the
        /// shared explorer whatever ids they pass.
        /// </summary>
        public static DeviceExplorer CreateExplorer(string[] hardwareIds)
        {
            SyncLogger.Info("Explorer","In CreateExplorer.");
            lock (CreateExplorerSyncRoot)
            {
                return _sDeviceExplorer ?? (_sDeviceExplorer = new DeviceExplorer(hardwareIds));
            }
        }

        /// <summary>
        /// Tries the ids in order and stops at the first one with any installed device. Example: if
        /// the first id finds nothing and the second finds two devices, those two are returned and
        /// the third id is never queried.
        /// </summary>
        private DeviceCollection GetDevices(IEnumerable<string> hardwareIds)
        {
            SyncLogger.Info("Explorer","GetDevices");

            var devices = new DeviceCollection();
            foreach (string hardwareId in hardwareIds)
            {
                SyncLogger.Info("Explorer","Hardware id : " + hardwareId);

                bool hidFound = false;
                foreach (PhysicalDevice.PhysicalDevice phDevice in _physicalDeviceInfo.GetInstalledDevices(hardwareId, hardwareId))
                {
                    devices.Add(new MStarDeviceInfo(phDevice.DevicePath, hardwareId));
                    hidFound = true;
                }

                if (hidFound)
                    break;
            }

            SyncLogger.Info("Explorer","Leaving GetDevices().");

            return devices;
        }

        public DeviceCollection GetDevices()
        {
            return GetDevices(_hardwareIds);
        }

        /// <summary>
        /// Suppresses finalization after managed cleanup, since the finalizer would only repeat the
        /// _disposed check.
        /// </summary>
        public void Dispose()
	    {
	        Dispose(true);
		    GC.SuppressFinalize(this);
	    }
	    private bool _disposed = false;
	    /// <summary>
	    /// _disposed is set first so that the call on _sDeviceExplorer, when it is this instance,
	    /// returns at once; the field is then cleared, so CreateExplorer builds a new instance. The
	    /// finalizer path touches no managed objects.
	    /// </summary>
	    private void Dispose(bool disposing)
	    {
		    if (_disposed) return;
		    _disposed = true;
		    if (disposing) 
		    {
			    _sDeviceExplorer.Dispose();
			    _sDeviceExplorer = null;
				// Unregistering stops the periodic sweep before the event it waits on is closed.
				_ecrExplorersWait.Unregister(null);
				_ecrExplorersEvent.Close();
				_physicalDeviceInfo.Dispose();
		    }
	    }
				
	    ~DeviceExplorer()
	    {
		    Dispose(false);
	    }
    }

}
