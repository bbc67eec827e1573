/*
 * Represents one attached device on top of the internal HID wrapper, registering itself with
 * DeviceExplorer and forwarding the I/O and background-worker calls. Each semaphore release from
 * the internal device triggers a thread-pool callback. That callback takes the raise lock and
 * drains the input queue one report at a time, so only one thread decodes reports at once.
 * ProcessInputBuffer sorts each report by its ID and raises status, log, printer or debug events
 * through Invoke. Invoke runs handlers on the SynchronizingObject's thread when one is set.
 * Manual-reset events track device removal and idle state for callers that wait on them.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Threading;
using Lanvarel.MSTAR.Explorer;
using Lanvarel.MSTAR.Logger;
using Lanvarel.NETMF.MSTAR;
using Lanvarel.MSTAR.PhysicalDevice;

// ReSharper disable InconsistentNaming

// ReSharper disable CheckNamespace

namespace Lanvarel.MSTAR
// ReSharper restore CheckNamespace
{
    /// <summary>
    /// Represents attached device
    /// </summary>
    internal class MStarIODevice : IDisposable
    {
        readonly MStarDeviceInternal _internalDevice;
        readonly PhysicalDeviceInfo _physicalDeviceInfo = new PhysicalDeviceInfo();
        readonly DeviceInfo _info;
        ISynchronizeInvoke _synchronizingObject;
        bool _disposed;
        readonly EventWaitHandle _deviceRemovedEvent;
        readonly EventWaitHandle _deviceIdleEvent;
        readonly RegisteredWaitHandle _processInputWait;

        public MStarIODevice(DeviceInfo info)
        {
            _internalDevice = new MStarDeviceInternal();

            _info = info;

            // Both events are manual-reset, so once set they stay signalled for every waiter until
            // they are reset explicitly.
            _deviceRemovedEvent = new EventWaitHandle(false, EventResetMode.ManualReset);

            _deviceIdleEvent = new EventWaitHandle(false, EventResetMode.ManualReset);

            DeviceExplorer.RegisterInstance(this);

            WaitOrTimerCallback processWorker = delegate
                {
                    try
                    {
                        SyncLogger.Info("MStarDevice.MStarDevice", "Starting processing Input Report.");

                        bool lockTaken = false;
                        try
                        {
                            // The outer lock stops two pool callbacks, started by quick successive
                            // releases, from processing reports at the same time or out of order.
                            Monitor.Enter(_internalDevice.InputRaiseSyncObject, ref lockTaken);
                            while (true)
                            {
                                byte[] oInBuffer = null;

                                bool lockTaken2 = false;
                                try
                                {
                                    // The queue lock is held only for the dequeue, so
                                    // HandleDataReceived can keep adding reports while an earlier
                                    // one is being processed.
                                    Monitor.Enter(_internalDevice.InputQueueSyncObject, ref lockTaken2);
                                    if (_internalDevice.InputQueue.Count > 0)
                                        oInBuffer = _internalDevice.InputQueue.Dequeue();
                                }
                                finally
                                {
                                    if (lockTaken2)
                                        Monitor.Exit(_internalDevice.InputQueueSyncObject);
                                }

                                // A single callback may drain several reports, so the callbacks
                                // for later releases often find the queue empty and return here at
                                // once.
                                if (oInBuffer == null)
                                {
                                    SyncLogger.Info("MStarDevice.MStarDevice",
                                                    "No more Reports to process - exiting.");
                                    break;
                                }

                                ProcessInputBuffer(oInBuffer);
                            }
                        }
                        finally
                        {
                            if (lockTaken)
                                Monitor.Exit(_internalDevice.InputRaiseSyncObject);
                        }

                        SyncLogger.Info("MStarDevice.MStarDevice",
                                        "Finished processing Input Reports.");
                    }
                    catch (Exception ex)
                    {
                        SyncLogger.Warn("MStarDevice.MStarDevice",
                                        "Exception caught while processing Inpit Report. " + ex);
                    }
                };
            // A timeout of -1 waits forever, and executeOnlyOnce false keeps the callback
            // registered for every release until Dispose.
            _processInputWait = ThreadPool.RegisterWaitForSingleObject(_internalDevice.ProcessInputQueue, processWorker, null, -1, false);
        }

        internal DeviceInfo Info
        {
            get { return _info; }
        }

        /// <summary>
        /// Calls the delegate and returns true, or returns false when its target is a disposed
        /// Control. Any other exception is logged and rethrown.
        /// </summary>
        public bool Invoke(Delegate method, object[] args)
        {
            try
            {
                if (_synchronizingObject == null)
                    method.GetType().GetMethod("Invoke").Invoke(method, args);
                else
                {
                    // While the device is busy, the call is queued with BeginInvoke and not
                    // awaited. Otherwise Invoke blocks until the handler has run on the
                    // synchronizing thread.
                    if (!IsBusy)
                        _synchronizingObject.Invoke(method, args);
                    else
                        _synchronizingObject.BeginInvoke(method, args);
                }
                return true;
            }
            catch (Exception e)
            {
                // For a multicast delegate, Target refers only to the last handler, so the
                // disposed check looks at that one.
                var control = method.Target as Control;
                if ((control != null) && control.IsDisposed)
                {
                    SyncLogger.Warn("MStarDevice",
                                    "Exception caught while attempting to raise an event on a Disposed object.  This typically is caused by an application bug.", true);
                    return false;
                }

                SyncLogger.Error("MStarDevice", "Exception in Invoke call.", e);
                throw;
            }
        }

        internal void RaiseDeviceAddedEvent(DeviceChangedEventArgs dcea)
        {
            // Resetting the removal event makes new waits on it block again.
            _deviceRemovedEvent.Reset();
        }

        internal void RaiseDeviceRemovedEvent(DeviceChangedEventArgs dcea)
        {
            _deviceRemovedEvent.Set();
        }


        #region Overides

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

        public bool IsBusy
        {
            get
            {
                return _internalDevice.IsBusy;
            }
        }

        public bool IsClosed
        {
            get { return _internalDevice.IsClosed; }
        }

        public EventWaitHandle DeviceRemovedEvent
        {
            get
            {
                return _deviceRemovedEvent;
            }
        }

        public EventWaitHandle DeviceIdleEvent
        {
            get
            {
                return _deviceIdleEvent;
            }
        }

        public void Open(string strPath)
        {
            _internalDevice.Open(strPath);
        }


        //BackgroundWorker Events
        public event ProgressChangedEventHandler ProgressChanged
        {
            add
            {
                _internalDevice.ProgressChanged += value;
            }
            remove
            {
                _internalDevice.ProgressChanged -= value;
            }
        }

        public event RunWorkerCompletedEventHandler RunWorkerCompleted
        {
            add
            {
                _internalDevice.RunWorkerCompleted += value;
            }
            remove
            {
                _internalDevice.RunWorkerCompleted -= value;
            }
        }

        public event DoWorkEventHandler DoWork
        {
            add
            {
                _internalDevice.DoWork += value;
            }
            remove
            {
                _internalDevice.DoWork -= value;
            }
        }

        public void RunWorkerAsync()
        {
            _internalDevice.RunWorkerAsync();
        }

        public void RunWorkerAsync(object argument)
        {
            _internalDevice.RunWorkerAsync(argument);
        }
        #endregion

        #region Dispose Functionality
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            // Managed resources are released only on an explicit Dispose. The finalizer path just
            // marks the object disposed.
            if (disposing)
            {
                _physicalDeviceInfo.Dispose();
                _internalDevice.Dispose();
                // The thread-pool wait is unregistered before the semaphore it watches is closed.
                _processInputWait.Unregister(null);
                _internalDevice.ProcessInputQueue.Close();
                _deviceRemovedEvent.Close();
                _deviceIdleEvent.Close();
            }

            _disposed = true;
        }

        ~MStarIODevice()
        {
            Dispose(false);
        }
        #endregion

        #region Device I/O

        // Closes the device
        public void Close()
        {
            _internalDevice.Close();
        }

        public byte[] GetFeature()
        {
            return _internalDevice.GetFeature();
        }

        public void SetFeature(object req)
        {
            _internalDevice.SetFeature(req);
        }

        //Blocking read of device
        public void Read(out byte[] buffer)
        {
            _internalDevice.Read(out buffer);
        }

        //Blocking read of device
        public void Read(ref byte[] buffer, int length, int bCount, ref int nOffset, object o)
        {
            _internalDevice.Read(ref buffer, length, bCount, ref nOffset, o);
        }

        //Blocking read of device
        internal object Read(Type type)
        {
            return _internalDevice.Read(type);
        }

        //WriteFile output buffer to device. Synchronous write.
        public void Write(byte[] buffer)
        {
            _internalDevice.Write(buffer);
        }

        public T[] ReadArray<T>(int length, object o)
        {
            return _internalDevice.ReadArray<T>(length, o);
        }

        #endregion

        public event EventHandler<DeviceRawLogEventArgs> DeviceLogEvent;
        public event EventHandler<DeviceRawLogEventArgs> DeviceDbgEvent;
        public event EventHandler<PrinterStateEventArgs> PrinterStateEvent;
        public event EventHandler<DeviceStatusUpdateEventArgs> DeviceStatusUpdateEvent;

        internal bool FireEvent(Delegate eventDelegate, EventArgs e)
        {
            // A null delegate means no subscribers, and that counts as success.
            if (eventDelegate == null)
                return true;
            // Handlers receive this device as the sender.
            return Invoke(eventDelegate, new object[] { this, e });
        }

        internal bool FireDeviceStatusUpdateEvent(DeviceStatusUpdateEventArgs e)
        {
            return FireEvent(DeviceStatusUpdateEvent, e);
        }

        internal bool FireDeviceLogEvent(DeviceRawLogEventArgs e)
        {
            return FireEvent(DeviceLogEvent, e);
        }

        internal bool FirePrinterState(PrinterStateEventArgs e)
        {
            return FireEvent(PrinterStateEvent, e);
        }

        internal bool FireDeviceDbgEvent(DeviceRawLogEventArgs e)
        {
            return FireEvent(DeviceDbgEvent, e);
        }

        private void ProcessInputBuffer(byte[] inputBuffer)
        {
            // The buffer is first read as a generic Report to get its ID, then read again as the
            // structure that matches that ID.
            var genericreport = RawSerialiser.RawDeserializeEx<Report>(inputBuffer);
            // Report IDs not listed here are dropped without raising any event. The return values
            // of the Fire methods are ignored.
            switch ((MStarConst.MSTAR_TK_REPORT_ID)genericreport.ID)
            {
                case MStarConst.MSTAR_TK_REPORT_ID.STATUS:
                    {
                        var statusreport = RawSerialiser.RawDeserializeEx<MStarConst.MSTARTK_UPOS_STATUS_REPORT>(inputBuffer);
                        var status = statusreport.Status;
                        // A clear busy bit marks the device idle. The event is set before
                        // subscribers are notified, so they can see it.
                        if ((status.UPOSBits & MStarConst.MSTARTK_STATUS_BITS.bBusy) == 0)//Idle
                        {
                            _deviceIdleEvent.Set();
                        }
                        FireDeviceStatusUpdateEvent(new DeviceStatusUpdateEventArgs(status));
                        break;
                    }
                case MStarConst.MSTAR_TK_REPORT_ID.LOG:
                    {
                        var logreport = RawSerialiser.RawDeserializeEx<MStarConst.MSTARTK_LOG_REPORT>(inputBuffer);
                        FireDeviceLogEvent(new DeviceRawLogEventArgs(logreport.Log));
                        break;
                    }
                case MStarConst.MSTAR_TK_REPORT_ID.PRINTER_STATUS:
                    {
                        var reportprinterstatus = RawSerialiser.RawDeserializeEx<MStarConst.MSTARTK_PRINTER_STATUS_REPORT>(inputBuffer);
                        FirePrinterState(new PrinterStateEventArgs(reportprinterstatus.Status));
                        break;
                    }
                // Debug reports share the log report layout but go to DeviceDbgEvent.
                case MStarConst.MSTAR_TK_REPORT_ID.DBG:
                    {
                        var logreport = RawSerialiser.RawDeserializeEx<MStarConst.MSTARTK_LOG_REPORT>(inputBuffer);
                        FireDeviceDbgEvent(new DeviceRawLogEventArgs(logreport.Log));
                        break;
                    }
            }
        }
    }
}
