#region

using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Lanvarel.MSTAR.Logger;
using Lanvarel.NETMF.MSTAR;

#endregion

namespace Lanvarel.MSTAR.HidLib
{
    /// <summary>
    /// Base for an HID device opened in overlapped mode; derived classes supply the report layouts
    /// and receive input through HandleDataReceived.
    /// </summary>
    internal abstract class HIDDevice : NativeMethods, IDisposable
    {
        #region Variables & Constructor

        private FileStream _file;
        protected SafeFileHandle _handle;
        protected BackgroundWorker Worker = new BackgroundWorker { WorkerReportsProgress = true};
        /// <summary>
        /// Guards _file so the read loop and CloseHandles never touch the stream at the same
        /// time.
        /// </summary>
        private readonly object _sync = new object();

        #endregion

        #region Public & Internal

        //Destructor 
        ~HIDDevice()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Protected & Private

        internal abstract Report GetFeatureReport();
        internal abstract Report GetOutputReport();
        internal abstract Report GetInputReport();

        /// <summary>
        ///   Method for properly dispose everything
        /// </summary>
        /// <param name="bDisposing"> boolean, false if called from finalize, true if called from dispose method </param>
        protected virtual void Dispose(bool bDisposing)
        {
            // The worker is a managed object and is disposed only on the Dispose path; during
            // finalization it may already be collected.
            if (bDisposing)
            {
                Worker.Dispose();
            }
            // Handles are closed on both paths, so a device that was never disposed still releases
            // its handle when finalized.
            CloseHandles();
        }

        /// <summary>
        ///   This method needs to be called to open the device and read device capabilities
        /// </summary>
        /// <param name="strPath"> Device System path </param>
        protected void Initialise(string strPath)
        {
            // FILE_FLAG_OVERLAPPED is required because the FileStream below is opened as
            // asynchronous; both must agree or BeginRead fails.
            _handle =
                new SafeFileHandle(
                    CreateFile(strPath,
                               GENERIC_WRITE | GENERIC_READ,
                               FILE_SHARE_READ | FILE_SHARE_WRITE,
                               IntPtr.Zero,
                               OPEN_EXISTING,
                               FILE_FLAG_OVERLAPPED,
                               IntPtr.Zero), true);

            if (_handle.IsInvalid)
                throw (new Win32Exception(Marshal.GetLastWin32Error()));

            // Any failure after the handle opens closes it and is swallowed, so callers must check
            // IsClosed rather than expect an exception.
            try
            {
                IntPtr ppData;
                if (!HidD_GetPreparsedData(_handle, out ppData))
                {
                    throw (new Win32Exception(Marshal.GetLastWin32Error()));
                }

                try
                {
                    HidCaps oCaps;

                    // The report lengths come from the device and include the report ID byte, so
                    // all buffers below are sized from them.
                    HidP_GetCaps(ppData, out oCaps);

                    FeatureReportLength = oCaps.FeatureReportByteLength;
                    InputReportLength = oCaps.InputReportByteLength;
                    OutputReportLength = oCaps.OutputReportByteLength;

                    // The stream buffer size matches one output report, so each Write is sent as
                    // one whole report.
                    _file = new FileStream(_handle, FileAccess.ReadWrite, OutputReportLength, true);

                    BeginAsyncRead();
                }
                finally
                {
                    // The preparsed data is freed whether or not reading the caps succeeded.
                    HidD_FreePreparsedData(ref ppData);
                }
            }
            catch
            {
                _handle.Close();
            }
        }
        /// <summary>
        /// Starts one pending read of exactly one input report; the buffer travels as AsyncState so
        /// the callback can hand it on.
        /// </summary>
        private void BeginAsyncRead()
        {
            var arrInBuff = new byte[InputReportLength];

            lock (_sync)
            {
                // After CloseHandles sets _file to null, no new read is started, which ends the
                // read loop.
                _file?.BeginRead(arrInBuff, 0, InputReportLength, ReadCompleted, arrInBuff);
            }
        }
        
        /// <summary>
        /// Runs on a thread pool thread for each completed read and restarts the next read, keeping
        /// exactly one read pending.
        /// </summary>
        protected void ReadCompleted(IAsyncResult iResult)
        {
            var readData = (byte[])iResult.AsyncState;

            lock (_sync)
            {
                try
                {
                    // After CloseHandles the read was cut off and its buffer holds no report.
                    if (_file == null)
                        return;
                    // EndRead throws here when the handle was closed or the device removed,
                    // which routes to the catch blocks below.
                    _file.EndRead(iResult);

                    try
                    {
                        HandleDataReceived(readData);
                    }
                    finally
                    {
                        // The next read is queued even if the handler throws, so one bad report
                        // does not stop input.
                        BeginAsyncRead();
                    }
                }
                catch (OperationCanceledException)
                {
                    // Operation was cancelled, its OK
                }
                catch (ObjectDisposedException)
                {
                    // Mono ends a read cut off by closing the handle this way
                }
                catch (IOException ex)
                {
                    // An I/O error usually means the device was removed; the default handler
                    // raises OnDeviceRemoved and disposes this instance.
                    HandleIOException(ex);
                }
            }
        }

        /// <summary>
        /// Writes a report to the device
        /// </summary>
        /// <param name="oOutRep">Device specific output report</param>
        internal void Write(byte[] oOutRep, int offset, int count)
        {
            _file.Write(oOutRep, offset, count);
        }

        /// <summary>
        /// Reads a report from the device
        /// </summary>
        /// <param name="buffer"></param>
        internal void  Read(out byte[] buffer)
        {
            var oR = GetInputReport();
            var typeSize = Marshal.SizeOf(oR);
            var arrFtrRep = RawSerialiser.RawSerializeEx(oR, FeatureReportLength);

            if (!HidD_GetFeature(_handle, arrFtrRep, arrFtrRep.Length))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            // The header is the marshalled size of the input report type, so with a 65-byte
            // feature report and a 1-byte header the caller gets 64 bytes.
            buffer= new byte[FeatureReportLength - typeSize];
            Array.Copy(arrFtrRep, typeSize, buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Sends feature report to the device
        /// </summary>
        /// <param name="oFtrRep">Device report structure</param>
        public void SetFeature(Object oFtrRep)
        {
            var arrFtrRep = RawSerialiser.RawSerializeEx(oFtrRep, FeatureReportLength);

            if (!HidD_SetFeature(_handle, arrFtrRep, arrFtrRep.Length))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
        /// <summary>
        /// Reads feature report from the device
        /// </summary>
        /// <returns></returns>
        public byte[] GetFeature()
        {
            var oR = GetFeatureReport();
            var arrFtrRep = RawSerialiser.RawSerializeEx(oR, FeatureReportLength);

            if (!HidD_GetFeature(_handle, arrFtrRep, arrFtrRep.Length))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            return arrFtrRep;
        }

        /// <summary>
        /// Sends output report to the device
        /// </summary>
        /// <param name="oOutRep">Device report structure</param>
        protected void  SetOutput(Object oOutRep)
        {
            // Serialized to the output report length and written as one output report.
            var arrFtrRep = RawSerialiser.RawSerializeEx(oOutRep, OutputReportLength);

            Write(arrFtrRep, 0, arrFtrRep.Length);
        }

        /// <summary>
        /// When overriden in a derived class, delegates raw input data handling
        /// </summary>
        /// <param name="oInRep">Device Specific Input report</param>
        protected virtual void HandleDataReceived(byte[] oInRep)
        {
            // Default implementation does nothing
        }

        /// <summary>
        /// When overriden in a derived class, handles the situation when the 
        /// Device was removed or any other I/O exception error has occurred 
        /// </summary>
        /// <param name="ex">IO Exception</param>
        protected virtual void HandleIOException(IOException ex)
        {
            //Bubble the event
            OnDeviceRemoved?.Invoke(this, new EventArgs());
            
            //Finished with this instance, close the handles
            Dispose();
        }
        
        /// <summary>
        /// Closes any open handles
        /// </summary>
        private void CloseHandles()
        {
            lock (_sync)
            {
                if (_file != null)
                {
                    _file.Close();
                    _file = null;
                }

                if (_handle == null)
                {
                    return;
                }

                if (_handle.IsClosed)
                {
                    return;
                }
                _handle.Close();
                _handle = null;
            }
        }

        //Event handler to bubble the OnDeviceRemoved 
        public event EventHandler OnDeviceRemoved;

        #endregion

        #region Properties

        [Browsable(false)]
        public int OutputReportLength { get; private set; }

        [Browsable(false)]
        public int InputReportLength { get; private set; }

        [Browsable(false)]
        public int FeatureReportLength { get; private set; }

        public bool IsClosed
        {
            // Also true when the open in Initialise failed and the handle was closed or is
            // invalid.
            get { return _handle == null || _handle.IsClosed || _handle.IsInvalid; }
        }
        [Browsable(false)]
        public bool IsBusy => Worker.IsBusy;

        #endregion
        
        #region Public
        public virtual void Close()
        {
            CloseHandles();
        }
        #endregion

        #region BackgroundWorker Methods

        /// <summary>
        /// These events forward to the single worker, so handlers added here stay attached across
        /// runs.
        /// </summary>
        public event ProgressChangedEventHandler ProgressChanged
        {
            add
            {
                Worker.ProgressChanged += value;
            }
            remove
            {
                Worker.ProgressChanged -= value;
            }
        }

        public event RunWorkerCompletedEventHandler RunWorkerCompleted
        {
            add
            {
                Worker.RunWorkerCompleted += value;
            }
            remove
            {
                Worker.RunWorkerCompleted -= value;
            }
        }

        public event DoWorkEventHandler DoWork
        {
            add
            {
                Worker.DoWork += value;
            }
            remove
            {
                Worker.DoWork -= value;
            }
        }

        /// <summary>
        /// A second start while busy is logged as a warning and ignored, because BackgroundWorker
        /// throws on a second RunWorkerAsync.
        /// </summary>
        public void RunWorkerAsync()
        {
            if (!Worker.IsBusy)
            {
                Worker.RunWorkerAsync();
            }else
            {
                SyncLogger.Warn("HidDevice.RunWorkerAsync", "Worker Is Busy Now");
            }
        }

        public void RunWorkerAsync(Object argument)
        {
            if (!Worker.IsBusy)
            {
                Worker.RunWorkerAsync(argument);
            }else
            {
                SyncLogger.Warn("HidDevice.RunWorkerAsync", "Worker Is Busy Now");
            }
        }

        #endregion

    }
}
