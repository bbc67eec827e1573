/*
 * Wraps a HID device and moves data in fixed-size reports: report ID 1 is used for feature, 2 for
 * output and 3 for input report headers. Larger objects or byte buffers are split into payload
 * chunks that follow the report header. Each chunk is fetched with HidD_GetFeature or sent with
 * the base Write, and progress is reported to the worker when a total is given. Incoming report
 * data from HandleDataReceived is queued under a lock, and a semaphore is released once per
 * report. That queue, the semaphore and both lock objects are exposed so the owning device object
 * can drain the queue on its own thread.
 */
using System.Collections.Generic;
using System.Threading;
using Lanvarel.MSTAR.HidLib;
using Lanvarel.NETMF.MSTAR;
using System.Runtime.InteropServices;
using System;
using System.ComponentModel;

namespace Lanvarel.MSTAR
{
    internal class MStarDeviceInternal : HIDDevice
    {
        readonly Semaphore _processInputQueue;

        readonly object _inputQueueSyncObject;
        readonly object _inputRaiseSyncObject;
        readonly Queue<byte[]> _inputQueue;

        public MStarDeviceInternal()
        {
            // The count starts at zero and may grow to Int32.MaxValue, so every release from
            // HandleDataReceived adds one pending report without hitting the semaphore's limit.
            _processInputQueue = new Semaphore(0, Int32.MaxValue);
            _inputQueueSyncObject = new object();
            _inputRaiseSyncObject = new object();
            _inputQueue = new Queue<byte[]>();
        }

        internal override Report GetFeatureReport()
        {
            return new Report((byte)1);
        }

        internal override Report GetOutputReport()
        {
            return new Report((byte)2);
        }

        internal override Report GetInputReport()
        {
            return new Report((byte)3);
        }

        protected override void HandleDataReceived(byte[] oInRep)
        {
            // The enqueue is locked because the consumer dequeues from another thread. Release
            // comes after the lock is freed, so a woken consumer can take the queue lock at once.
            lock (_inputQueueSyncObject)
            {
                _inputQueue.Enqueue(oInRep);
            }
            _processInputQueue.Release();
        }

        public void Open(string strPath)
        {
            Initialise(strPath);
        }

        public Queue<byte[]> InputQueue
        {
            get { return _inputQueue; }
        }

        public Semaphore ProcessInputQueue
        {
            get { return _processInputQueue; }
        }

        public object InputQueueSyncObject
        {
            get { return _inputQueueSyncObject; }
        }

        public object InputRaiseSyncObject
        {
            get { return _inputRaiseSyncObject; }
        }


        #region Device Read/Write

        /// <summary>
        /// Reads itemCount values of T from repeated input feature reports, unpacking as many whole
        /// items as fit in each payload. For example, with FeatureReportLength 65, a 1-byte header
        /// and a 4-byte T, there are 16 items per block. Asking for 20 items gives two blocks, and
        /// the second stops after 4 items. The state argument is not used here.
        /// </summary>
        internal T[] ReadArray<T>(int itemCount, object state)
        {
            var arr = new List<T>(itemCount);
            var report = GetInputReport();
            int reportSize = Marshal.SizeOf(report);
            int featureSize = FeatureReportLength - reportSize;
            int itemTypeSize = Marshal.SizeOf(typeof(T));
            int itemsInBlock = featureSize / itemTypeSize;
            // A count of zero gives zero blocks, so no transfer happens and an empty array is
            // returned.
            int blockCount = (int)Math.Ceiling(itemCount / (double)itemsInBlock);
            // The request buffer holds the input report header padded to FeatureReportLength and
            // is reused for every block.
            var buffer = RawSerialiser.RawSerializeEx(report, FeatureReportLength);
            var itembuffer = new byte[itemTypeSize];
            while (blockCount-- != 0)
            {
                if (!NativeMethods.HidD_GetFeature(_handle, buffer, buffer.Length))
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                for (int j = 0; j < itemsInBlock; j++)
                {
                    Array.Copy(buffer, j * itemTypeSize + reportSize, itembuffer, 0, itemTypeSize);
                    arr.Add((T) (RawSerialiser.RawDeserializeEx(itembuffer, typeof(T))));
                    // This break leaves only the inner loop. The outer loop then ends because the
                    // block count has also run out.
                    if (--itemCount == 0)
                        break;
                }

            }
            return arr.ToArray();
        }

        /// <summary>
        /// These overloads pass a byte count of zero, so no progress is reported. The offset they
        /// pass is discarded.
        /// </summary>
        internal object Read(Type type)
        {
            var dummy = 0;
            return Read(type, 0, ref dummy, null);
        }
        
        internal object Read(Type type, object state)
        {
            var dummy = 0;
            return Read(type, 0, ref dummy, state);
        }

        internal object Read(Type type, int bCount, ref int nOffset, object state)
        {
            var typeSize = Marshal.SizeOf(type);
            // The buffer must hold both a full feature report and the whole target type, so it
            // takes the larger of the two sizes.
            var buffer = new byte[(FeatureReportLength > typeSize)
                                      ? FeatureReportLength
                                      : typeSize];

            if (type.IsSubclassOf(typeof(Report)))
            {
                // The request carries the type's own report ID.
                buffer = RawSerialiser.RawSerializeEx(Activator.CreateInstance(type, true), buffer.Length);
                if (!NativeMethods.HidD_GetFeature(_handle, buffer, buffer.Length))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            else
            {
                Read(ref buffer, typeSize, bCount, ref nOffset, state);
            }

            // Both branches leave the value at the start of the buffer, so it is always
            // deserialized from offset zero.
            return RawSerialiser.RawDeserializeEx(buffer, type);
        }

        /// <summary>
        /// Fills the first typeSize bytes of the buffer with successive input feature report
        /// payloads. The offset is passed by reference so that several calls can add to one running
        /// total. For example, with bCount 1000 and nOffset reaching 250, progress is 25 percent.
        /// </summary>
        internal void Read(ref byte[] buffer, int typeSize, int bCount, ref int nOffset, object state)
        {
            var report = GetInputReport();
            int reportSize = Marshal.SizeOf(report);
            int payloadSize = FeatureReportLength - reportSize;
            var readbuf = RawSerialiser.RawSerializeEx(report, FeatureReportLength);
            int pos = 0;
            while (typeSize != 0)
            {
                if (!NativeMethods.HidD_GetFeature(_handle, readbuf, readbuf.Length))
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                // The last chunk may be shorter than a payload, so only the bytes still needed are
                // copied.
                int bytesToCopy = (payloadSize < typeSize) ? payloadSize : typeSize;
                Array.Copy(readbuf, reportSize, buffer, pos, bytesToCopy);
                pos += bytesToCopy;
                typeSize -= bytesToCopy;


                // Progress is reported only when a total is given and the worker is running.
                // Otherwise the offset is left unchanged.
                if (bCount != 0 && Worker.IsBusy)
                {
                    nOffset += bytesToCopy;
                    var prog = (int) (((float) nOffset/(float) bCount)*100);
                    Worker.ReportProgress(prog, state);
                }
            }
        }

        internal void Write(object oOutRep)
        {
            var dummy = 0;
            // The object's own size is used as the progress total, so progress reaches 100 percent
            // when this single object has been written.
            Write(oOutRep, Marshal.SizeOf(oOutRep), ref dummy, null);
        }

        internal void Write(object oOutRep, object state)
        {
            var dummy = 0;
            Write(oOutRep, Marshal.SizeOf(oOutRep), ref dummy, state);
        }

        /// <summary>
        /// Sends typeSize bytes from buffer as successive output reports. Each chunk is copied
        /// after the report header, at offset reportSize.
        /// </summary>
        internal void Write(byte[] buffer, int typeSize, int bCount, ref int nOffset, object state)
        {
            var report = GetOutputReport();
            int reportSize = Marshal.SizeOf(report);
            int payloadSize = OutputReportLength - reportSize;
            var writebuf = RawSerialiser.RawSerializeEx(report, OutputReportLength);
            int pos = 0;
            while (typeSize != 0)
            {
                int bytesToCopy = (payloadSize < typeSize) ? payloadSize : typeSize;

                Array.Copy(buffer, pos, writebuf, reportSize, bytesToCopy);
                Write(writebuf, 0, writebuf.Length);
                
                pos += bytesToCopy;
                typeSize -= bytesToCopy;

                if (bCount != 0 && Worker.IsBusy)
                {
                    nOffset += bytesToCopy;
                    var prog = (int) (((float) nOffset/(float) bCount)*100);
                    Worker.ReportProgress(prog, state);
                }
            }
        }

        internal void Write(object oOutRep, int bCount, ref int nOffset, object state)
        {
            // Report subclasses go out in one write of the full padded buffer. Other objects are
            // sent in output-report-sized chunks after the report header.
            var typeSize = Marshal.SizeOf(oOutRep);
            var buffer = RawSerialiser.RawSerializeEx(oOutRep, (OutputReportLength > typeSize)
                                                                   ? OutputReportLength
                                                                   : typeSize);
            if (oOutRep.GetType().IsSubclassOf(typeof(Report)))
            {
                Write(buffer, 0, buffer.Length);
                return;
            }

            Write(buffer, typeSize, bCount, ref nOffset, state);
        }

        internal void Write(byte[] buffer)
        {
            var dummy = 0;
            // A total of zero turns off progress reporting for raw byte writes.
            Write(buffer, buffer.Length, 0, ref dummy, null);
        }

        #endregion
    }
}
