/*
 * Exposes a fiscal printer, reached through an MStarIODevice, as printer, flash, property and
 * payment-line calls. Each operation serialises a request report and sends it as a feature report.
 * Request then waits until the device is idle or removed, reads the reply feature report, and
 * either deserialises it or throws the device error state. String arguments are written to the
 * device before the request report that carries them. Strings read back arrive in chunks and are
 * decoded with IOEncoding. The firmware version and the property list are cached after their first
 * read. Call Start before any request and Close or Dispose at the end.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Lanvarel.MSTAR.Explorer;
using Lanvarel.MSTAR.Logger;
using Lanvarel.NETMF.MSTAR;
using static Lanvarel.NETMF.MSTAR.MStarConst;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Collections;

namespace Lanvarel.MSTAR
{
    public class MStarDevice: IDisposable
    {

        /// <summary>
        /// Start address and byte length of one flash region that ReadFlash reads.
        /// </summary>
        private struct FLASH_PAGE_INFO
        {
            public readonly int Address;
            public readonly int Length;

            public FLASH_PAGE_INFO(int address, int length)
            {
                Address = address;
                Length = length;
            }
        }

        /// <summary>
        /// Flash offset of the version structure read by FirmwareVersion; it falls inside the first
        /// page (0 to 0x7FFF).
        /// </summary>
        private const int FLASH_VERSION_ADDRESS = 0x00007FE4;

        /// <summary>
        /// Payment line indices 0 to 7 are queried by PredefinedPaymentLines, one device request
        /// each.
        /// </summary>
        private const int MaxPaymentLines = 8;

        /// <summary>
        /// Eight regions of 0x8000 bytes each, 0x40000 (262144) bytes in all. From the second
        /// region on, each start is 0x10000 past the one before, so ReadFlash packs them back to
        /// back and leaves out the address ranges between them.
        /// </summary>
        private readonly FLASH_PAGE_INFO[] _flashPagesInfo = new FLASH_PAGE_INFO[]
				{
					new FLASH_PAGE_INFO(0x00000000, 0x00008000),
					new FLASH_PAGE_INFO(0x00008000, 0x00008000),
					new FLASH_PAGE_INFO(0x00018000, 0x00008000),
					new FLASH_PAGE_INFO(0x00028000, 0x00008000),
					new FLASH_PAGE_INFO(0x00038000, 0x00008000),
					new FLASH_PAGE_INFO(0x00048000, 0x00008000),
					new FLASH_PAGE_INFO(0x00058000, 0x00008000),
					new FLASH_PAGE_INFO(0x00068000, 0x00008000)
				};
        /// <summary>
        /// Owned transport for every report, read and write; Dispose(true) disposes it.
        /// </summary>
        private readonly MStarIODevice _ioDevice;
        /// <summary>
        /// Null until first read through IOEncoding, which then falls back to Encoding.Default.
        /// </summary>
        private Encoding _encoding;
        /// <summary>
        /// Cached after the first FirmwareVersion get, so the device is queried at most once per
        /// instance unless that read throws.
        /// </summary>
        private Version _firmwareVersion;
        /// <summary>
        /// Filled on the first PropertyIntList get and reused afterwards.
        /// </summary>
        private List<int> _propertyIntList;
        /// <summary>
        /// Holds the last value assigned to Enabled; it is not read back from the device.
        /// </summary>
        private bool _enabled;
        private bool _disposed;

        /// <summary>
        /// The io device's raw log event is hooked here so DeviceLogEvent can re-raise it as
        /// decoded text. Money precision defaults to the current culture's currency digits, for
        /// example 2 where prices have cents. QuantityDecimalDot stays 0 until set.
        /// </summary>
        public MStarDevice(DeviceInfo info)
        {
            _ioDevice = new MStarIODevice(info);
            _ioDevice.DeviceLogEvent += IODeviceOnDeviceLogEvent;
            CurrencyDecimalDot = CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits;
        }

        /// <summary>
        /// Code page used both ways: UnicodeToLocal encodes outgoing strings with it and
        /// LocalToUnicode decodes incoming bytes with it. Assigning null brings back
        /// Encoding.Default on the next get.
        /// </summary>
        public Encoding IOEncoding
        {
            get { return _encoding ?? (_encoding = Encoding.Default); }
            set { _encoding = value; }
        }

        /// <summary>
        /// Decimal digits given to BcdUint for every money amount (prices, totals, adjustments,
        /// cash, subtotals).
        /// </summary>
        public int CurrencyDecimalDot { get; set; }

        /// <summary>
        /// Decimal digits given to BcdUint for item quantities; 0 unless a caller sets it.
        /// </summary>
        public int QuantityDecimalDot { get; set; }

        /// <summary>
        /// The first get issues a flash read request, so the device must already be started.
        /// PrintRecTotal reads this to choose its request layout.
        /// </summary>
        public Version FirmwareVersion
        {
            get
            {
                if (_firmwareVersion == null)
                {
                    _firmwareVersion = ReadIODevice<MSTAR_TK_VERSION>(
                        MSTAR_TK_RW.FLASH, FLASH_VERSION_ADDRESS).Value;
                    SyncLogger.Info("MStarDevice.FirmwareVersion", _firmwareVersion.ToString());
                }
                return _firmwareVersion;
            }
        }

        /// <summary>
        /// Every assignment sends OPEN_HID or CLOSE_HID through Command, even when the value does
        /// not change. Command does not wait for a reply.
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                _enabled = value;
                if (_enabled)
                    Command(new MSTAR_COMMAND(MSTAR_TK_COMMAND.OPEN_HID));
                else Command(new MSTAR_COMMAND(MSTAR_TK_COMMAND.CLOSE_HID));
            }
        }

        internal DeviceInfo Info { get { return _ioDevice.Info; } }

        public ISynchronizeInvoke SynchronizingObject
        {
            get { return _ioDevice.SynchronizingObject; }
            set { _ioDevice.SynchronizingObject = value; }
        }

        /// <summary>
        /// Raised with the raw line decoded to text; DeviceRawLogEvent below attaches its handlers
        /// to the same io device event without decoding.
        /// </summary>
        public event EventHandler<DeviceLogEventArgs> DeviceLogEvent;
        public event EventHandler<DeviceRawLogEventArgs> DeviceRawLogEvent
        {
            add { _ioDevice.DeviceLogEvent += value; }
            remove { _ioDevice.DeviceLogEvent -= value; }
        }

        public event EventHandler<DeviceRawLogEventArgs> DeviceRawDbgEvent
        {
            add { _ioDevice.DeviceDbgEvent += value; }
            remove { _ioDevice.DeviceDbgEvent -= value; }
        }

        public event EventHandler<PrinterStateEventArgs> PrinterStateEvent
        {
            add { _ioDevice.PrinterStateEvent += value; }
            remove { _ioDevice.PrinterStateEvent -= value; }
        }

        public event EventHandler<DeviceStatusUpdateEventArgs> DeviceStatusUpdateEvent
        {
            add { _ioDevice.DeviceStatusUpdateEvent += value; }
            remove { _ioDevice.DeviceStatusUpdateEvent -= value; }
        }

        /// <summary>
        /// Decodes the line with IOEncoding up to its first zero byte. The sender passed on is the
        /// io device's sender, not this object.
        /// </summary>
        private void IODeviceOnDeviceLogEvent(object sender, DeviceRawLogEventArgs e)
        {
            if (DeviceLogEvent != null)
                DeviceLogEvent(sender, new DeviceLogEventArgs(LocalToUnicode(e.Line)));
        }

        /// <summary>
        /// Opens the transport at the given path. Until this succeeds SendRequest skips sending, so
        /// requests made earlier send nothing.
        /// </summary>
        public void Start(string strPath)
        {
            _ioDevice.Open(strPath);
        }

        /// <summary>
        /// The open request is wrapped between OPEN_HID and CLOSE_HID. CLOSE_HID is sent and
        /// Enabled cleared even when the request throws.
        /// </summary>
        public void Open()
        {
            Enabled = true;
            try
            {
                // The reply is deserialised as MSTARTK_STACK_open and discarded; only an error
                // reply or a wait failure reaches the caller, as an exception.
                Request<MSTARTK_STACK_open>(new MSTARTK_STACK_open());
            }
            finally
            {
                Enabled = false;
            }
        }

        public void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Repeated calls return at once because of _disposed. From the finalizer, disposing is
        /// false, so only the flag is set and the io device is left alone.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposed)
                return;
            if (disposing)
            {
                // Free other state (managed objects).
                _ioDevice.Dispose();
            }
            _disposed = true;
        }

        ~MStarDevice()
        {
            Dispose(false);
        }

        /// <summary>
        /// CLOSE_HID is sent first, and the transport is closed in finally so it closes even if
        /// that send throws.
        /// </summary>
        public void Close()
        {
            try
            {
                Command(new MSTAR_COMMAND(MSTAR_TK_COMMAND.CLOSE_HID));
            }
            finally
            {
                _ioDevice.Close();
            }
        }

        /// <summary>
        /// A timeout of -1 selects the pumping wait in Request&lt;T&gt;; the reply is still read
        /// and checked for an error state.
        /// </summary>
        private void Request(MSTARTK_STACK_base req)
        {
            Request<MSTARTK_STACK_base>(req, -1);
        }

        private T Request<T>(MSTARTK_STACK_base req)
        {
            return Request<T>(req, -1);
        }
            
        /// <summary>
        /// Async requests clear the idle event, so the wait lasts until the io device signals idle
        /// again. Other requests set it, so WaitAny returns index 0 at once and the reply is read
        /// straight away. A removed device gives OperationCanceledException and an elapsed timeout
        /// gives TimeoutException.
        /// </summary>
        private T Request<T>(MSTARTK_STACK_base req, int timeout)
        {
            if (req.IsASync)
            {
                _ioDevice.DeviceIdleEvent.Reset();
            }
            else
            {
                _ioDevice.DeviceIdleEvent.Set();
            }

            SendRequest(req);

            // The order matters: the switch below takes index 1 as removal. If both handles are
            // signalled, WaitAny reports the lower index, so idle wins.
            WaitHandle[] handles = new WaitHandle[2];
            handles[0] = _ioDevice.DeviceIdleEvent;
            handles[1] = _ioDevice.DeviceRemovedEvent;

            int index;
            if (timeout == -1)
            {
                // After one 200 ms wait the loop keeps polling with a zero timeout and calls
                // Application.DoEvents between polls, so the UI thread stays responsive while the
                // device works.
                index = WaitHandle.WaitAny(handles, 200, false);
                // This loop has no time limit, so it runs until the device goes idle or is
                // removed.
                if (index == WaitHandle.WaitTimeout)
                    while (index == WaitHandle.WaitTimeout)
                    {
                        Application.DoEvents();
                        index = WaitHandle.WaitAny(handles, 0, false);
                        if (index != WaitHandle.WaitTimeout)
                            break;
                    }
            }
            else
            {
                index = WaitHandle.WaitAny(handles, timeout, false);
            }
            // Index 0, the idle event, falls through to reading the reply.
            switch (index)
            {
                case 1: throw new OperationCanceledException();
                case WaitHandle.WaitTimeout: throw new TimeoutException();
            }
            return GetResponse<T>();
        }

        /// <summary>
        /// The report header is deserialised first only to read its Type. RESPONSE deserialises the
        /// same bytes as T. ERROR throws MStarStateException carrying the device state. Any other
        /// type returns default(T).
        /// </summary>
        private T GetResponse<T>()
        {
            var data = _ioDevice.GetFeature();
            var reportDesc = RawSerialiser.RawDeserializeEx<MSTARTK_REPORT>(data).Type;
            var res = default(T);
            switch (reportDesc)
            {
                case MSTAR_TK_IO_TYPE.RESPONSE://удачный результат запроса
                    res = RawSerialiser.RawDeserializeEx<T>(data);
                    break;
                case MSTAR_TK_IO_TYPE.ERROR:
                    var err = RawSerialiser.RawDeserializeEx<MSTARTK_ERROR>(data);
                    throw new MStarStateException(err.State);
            }
            return res;
        }

        /// <summary>
        /// On a closed transport nothing is sent and no error is raised.
        /// </summary>
        private void SendRequest(Report req)
        {
            if (!_ioDevice.IsClosed)
                _ioDevice.SetFeature(req);
        }

        /// <summary>
        /// Unlike Request, this sends the report without waiting and reads no reply.
        /// </summary>
        private void Command(Report cmd)
        {
            SendRequest(cmd);
        }

        /// <summary>
        /// Asks the device to stage Marshal.SizeOf(T) bytes from address sta, then reads them back
        /// as a T. T must therefore have a marshallable fixed layout.
        /// </summary>
        private T ReadIODevice<T>(MSTAR_TK_RW device, int sta)
        {
            Request<MSTARTK_STACK_Read>(new MSTARTK_STACK_Read(device, sta, Marshal.SizeOf(typeof(T))));
            return (T)_ioDevice.Read(typeof(T));
        }

        /// <summary>
        /// bCount and nOffset go straight to the io device's Read. ReadFlash passes the total flash
        /// byte count and one offset variable by ref, so that offset carries over from page to
        /// page.
        /// </summary>
        private byte[] ReadIODevice(MSTAR_TK_RW device, int sta, int length, int bCount, ref int nOffset)
        {
            Request<MSTARTK_STACK_Read>(new MSTARTK_STACK_Read(device, sta, length));
            var res = new byte[length];
            _ioDevice.Read(ref res, res.Length, bCount, ref nOffset, null);
            return res;
        }

        /// <summary>
        /// Empty strings are skipped by WriteString, so they send nothing.
        /// </summary>
        private void WriteStringParams(IEnumerable<string> strparams)
        {
            foreach (string str in strparams)
                WriteString(str);
        }

        /// <summary>
        /// Reads strings until one decodes empty; that empty string ends the list and is not
        /// included.
        /// </summary>
        private string[] ReadStringParams()
        {
            List<string> res = new List<string>();
            string item;
            do
            {
                item = ReadString();
                if (item != string.Empty)
                    res.Add(item);
            } while (item != string.Empty);
            return res.ToArray();
        }

        /// <summary>
        /// A terminating NUL is appended when missing, so "AB" becomes "AB\0", which is three bytes
        /// in a single-byte code page. The string must not be empty, because the last-character
        /// check indexes str.Length - 1. WriteString makes sure of this.
        /// </summary>
        private byte[] UnicodeToLocal(string str)
        {
            var encUnicode = Encoding.Unicode;
            if (str[str.Length - 1] != 0x00)
                str += '\x0';
            var bytes = encUnicode.GetBytes(str);
            return Encoding.Convert(encUnicode, IOEncoding, bytes);
        }

        /// <summary>
        /// Decodes only the bytes before the first zero, or the whole buffer if it has none. For
        /// example, bytes 0x41 0x42 0x00 0x43 decode as "AB" in a Latin-compatible code page.
        /// </summary>
        private string LocalToUnicode(byte[] buffer)
        {
            var encUnicode = Encoding.Unicode;
            int i = 0;
            for (i = 0; i < buffer.Length; i++)
            {
                if (buffer[i] == 0)
                    break;
            }
            return encUnicode.GetString(Encoding.Convert(IOEncoding, encUnicode, buffer, 0, i));
        }

        /// <summary>
        /// The empty check keeps UnicodeToLocal from indexing an empty string and means an empty
        /// argument sends no data.
        /// </summary>
        private void WriteString(string str)
        {
            if (str != string.Empty)
                _ioDevice.Write(UnicodeToLocal(str));
        }

        /// <summary>
        /// Keeps reading chunks while each decoded chunk is exactly bufferLength characters long,
        /// taking a full chunk to mean more text follows. A shorter chunk, or a bufferLength of
        /// zero, ends the string. Because the comparison counts characters, a multi-byte
        /// IOEncoding can make a chunk's character count differ from its byte length.
        /// </summary>
        private string ReadString(int bufferLength)
        {
            string item;
            var res = string.Empty;
            do
            {
                byte[] buf;
                _ioDevice.Read(out buf);
                item = LocalToUnicode(buf);
                res += item;
            } while (bufferLength != 0 && item.Length == bufferLength);
            return res;
        }

        /// <summary>
        /// Chunks are read while the decoded text is as long as the chunk's byte count, meaning the
        /// chunk had no zero terminator (with a single-byte encoding). For example, a full 64-byte
        /// text chunk is followed by "xy\0…", which decodes to 2 characters, and the loop stops.
        /// </summary>
        private string ReadString()
        {
            string item;
            var res = string.Empty;
            byte[] buf;
            do
            {
                _ioDevice.Read(out buf);
                item = LocalToUnicode(buf);
                res += item;
            } while (item.Length == buf.Length);
            return res;
        }

        /// <summary>
        /// The page lengths are added up first to size the buffer (0x40000 bytes). Each page is
        /// then read and copied at the running position i, which grows by that page's length.
        /// </summary>
        public byte[] ReadFlash()
        {
            var offset = 0;
            var useBytes = 0;
            Array.ForEach(_flashPagesInfo, flashPageInfo => useBytes += flashPageInfo.Length);
            var flashData = new byte[useBytes];
            var i = 0;
            foreach (var flashPageInfo in _flashPagesInfo)
            {
                var res = ReadIODevice(MSTAR_TK_RW.FLASH, flashPageInfo.Address, flashPageInfo.Length, useBytes, ref offset);
                Array.Copy(res, 0, flashData, i, res.Length);
                i += flashPageInfo.Length;
            }
            return flashData;
        }

        // обновляет индикацию проведенного в данный момент обмена
        public event ProgressChangedEventHandler ProgressChanged
        {
            add { _ioDevice.ProgressChanged += value; }
            remove { _ioDevice.ProgressChanged -= value; }
        }

        /// <summary>
        /// These events and the RunWorkerAsync calls go straight to the io device, so the work runs
        /// and reports progress there.
        /// </summary>
        public event RunWorkerCompletedEventHandler RunWorkerCompleted
        {
            add { _ioDevice.RunWorkerCompleted += value; }
            remove { _ioDevice.RunWorkerCompleted -= value; }
        }

        public event DoWorkEventHandler DoWork
        {
            add { _ioDevice.DoWork += value; }
            remove { _ioDevice.DoWork -= value; }
        }

        public void RunWorkerAsync()
        {
            _ioDevice.RunWorkerAsync();
        }

        public void RunWorkerAsync(object argument)
        {
            _ioDevice.RunWorkerAsync(argument);
        }

        public bool IsBusy { get { return _ioDevice.IsBusy; } }

        /// <summary>
        /// Asks the device for the string property at propIndex and returns the length from its
        /// reply, which ReadString(int) uses as its chunk size.
        /// </summary>
        private int RequestPropString(int propIndex)
        {
            var res = Request<MSTARTK_STACK_Read>(new MSTARTK_STACK_Read(MSTAR_TK_RW.STRING, propIndex, 0));
            return res.Length;
        }

        /// <summary>
        /// Two device steps: RequestPropString gets the chunk length, then ReadString reads the
        /// text.
        /// </summary>
        public string DeviceDescription
        {
            get { return ReadString(RequestPropString((int)OPOS_DEVICE_PROPERTY.DESCRIPTION)); }
        }

        public void SetPropertyNum(int propIndex, int number)
        {
            Request<MSTARTK_STACK_SetPropertyNum>(new MSTARTK_STACK_SetPropertyNum(propIndex, number));
        }

        /// <summary>
        /// Returns the Number field of the reply; an error reply throws MStarStateException from
        /// GetResponse.
        /// </summary>
        public int GetPropertyNum(int propIndex)
        {
            var res = Request<MSTARTK_STACK_GetPropertyNum>(new MSTARTK_STACK_GetPropertyNum(propIndex));
            return res.Number;
        }

        /// <summary>
        /// Joins the non-empty payment lines 0 to 7 with ", ", skipping empty slots. For example,
        /// lines "Cash", "", "Card" give "Cash, Card".
        /// </summary>
        public string PredefinedPaymentLines
        {
            get
            {
                var res = string.Empty;
                const string delimiter = ", ";
                var currentDelimiter = string.Empty;
                for (var i = 0; i < MaxPaymentLines; i++)
                {
                    var str = GetPaymentLine(i);
                    if (str != string.Empty)
                    {
                        res += currentDelimiter + str;
                        currentDelimiter = delimiter;
                    }
                }
                return res;
            }
        }

        /// <summary>
        /// The reply's Length is used as the chunk size for ReadString. Error codes other than 3845
        /// are rethrown unchanged.
        /// </summary>
        public string GetPaymentLine(int index)
        {
            try
            {
                var res = Request<MSTARTK_STACK_Read>(new MSTARTK_STACK_Read(MSTAR_TK_RW.PAYMENT_LINE, index, 0));
                return ReadString(res.Length);
            }
            catch (MStarStateException ex)
            {
                if (ex.ErrorCode == 3845)//Запрошенная строка оплаты не поддерживается аппинтом
                    return string.Empty;
                throw;
            }
        }

        /// <summary>
        /// Читает свойства аппарата и складывает в список
        /// </summary>
        public List<int> PropertyIntList
        {
            get
            {
                if (_propertyIntList == null)
                {
                    // The list is assigned before any device read, so an exception partway through
                    // leaves a partly filled list that later gets return as is.
                    _propertyIntList = new List<int>();
                    // The first read returns the list of property index ranges; each range is then
                    // requested with First as start and Last - First as length.
                    var allRanges = Request<MSTARTK_STACK_Read>(new MSTARTK_STACK_Read(MSTAR_TK_RW.PROPERTY_NUM, 0, 0));
                    foreach (MSTARTK_OPOS_PROPERTY_RANGE propRange in _ioDevice.ReadArray<MSTARTK_OPOS_PROPERTY_RANGE>(allRanges.Length, null))
                    {
                        var numRanges = Request<MSTARTK_STACK_Read>(new MSTARTK_STACK_Read(MSTAR_TK_RW.PROPERTY_RANGE, propRange.First, propRange.Last - propRange.First));
                        foreach (MSTARTK_OPOS_PROPERTY_NUM num in _ioDevice.ReadArray<MSTARTK_OPOS_PROPERTY_NUM>(numRanges.Length, null))
                        {
                            // The END marker index is left out of the list.
                            if ((int)OPOS_OP_CUST_PROPERTY.END != num.PropIndex)
                                _propertyIntList.Add(num.PropIndex);
                        }
                    }
                }
                return _propertyIntList;
            }
        }

        #region Posprinter interface implementation

        /// <summary>
        /// This call and the short calls after it each send one request and wait; an error reply
        /// throws MStarStateException.
        /// </summary>
        public void BeginFiscalReceipt(bool printHeader)
        {
            Request<MSTARTK_STACK_beginFiscalReceipt>(new MSTARTK_STACK_beginFiscalReceipt(printHeader));
        }

        public void ClearError()
        {
            Request<MSTARTK_STACK_clearError>(new MSTARTK_STACK_clearError());
        }

        public void EndFiscalReceipt(bool printHeader)
        {
            Request<MSTARTK_STACK_endFiscalReceipt>(new MSTARTK_STACK_endFiscalReceipt(printHeader));
        }

        public void EndNonFiscal()
        {
            Request<MSTARTK_STACK_endNonFiscal>(new MSTARTK_STACK_endNonFiscal());
        }

        public DateTime GetDate()
        {
            // Returns the Date field of the getDate reply.
            return Request<MSTARTK_STACK_getDate>(new MSTARTK_STACK_getDate()).Date;
        }

        public void PrintDuplicateReceipt()
        {
            Request<MSTARTK_STACK_PrintDuplicateReceipt>(new MSTARTK_STACK_PrintDuplicateReceipt());
        }

        public void PrintRecCash(decimal amount)
        {
            // With CurrencyDecimalDot at 2, an amount of 12.34 is given to BcdUint as 12.34 with
            // two decimals.
            Request<MSTARTK_STACK_printRecCash>(new MSTARTK_STACK_printRecCash(new BcdUint(amount, CurrencyDecimalDot)));
        }

        /// <summary>
        /// Same as the decimal-quantity overload except for the quantity type; both scale quantity
        /// by QuantityDecimalDot and money by CurrencyDecimalDot.
        /// </summary>
        public void PrintRecItem(string description, decimal price, int quantity, int vatInfo, decimal unitPrice, string unitName)
        {
            var args = new[] { description, unitName };
            var req = new MSTARTK_STACK_printRecItem(new BcdUint(price, CurrencyDecimalDot),
                                                     new BcdUint(quantity, QuantityDecimalDot),
                                                     vatInfo,
                                                     new BcdUint(unitPrice, CurrencyDecimalDot),
                                                     args);
            // Description and unit name go to the device before the request report; an empty one
            // sends nothing.
            WriteStringParams(args);
            Request(req);
        }

        public void PrintRecItem(string description, decimal price, decimal quantity, int vatInfo, decimal unitPrice, string unitName)
        {
            var args = new[] { description, unitName };
            var req = new MSTARTK_STACK_printRecItem(new BcdUint(price, CurrencyDecimalDot),
                                                     new BcdUint(quantity, QuantityDecimalDot),
                                                     vatInfo,
                                                     new BcdUint(unitPrice, CurrencyDecimalDot),
                                                     args);
            WriteStringParams(args);
            Request(req);
        }

        public void PrintRecItemAdjustment(int adjustmentType, string description, decimal amount, int vatInfo)
        {
            var args = new[] { description };
            var req = new MSTARTK_STACK_printRecItemAdjustment(adjustmentType, new BcdUint(amount, CurrencyDecimalDot), vatInfo, args);
            WriteStringParams(args);
            Request(req);
        }
        
        /// <summary>
        /// IsVoid is set after the strings are written but before Request, which is where the
        /// report is sent, so the flag is still included.
        /// </summary>
        public void PrintRecItemAdjustmentVoid(int adjustmentType, string description, decimal amount, int vatInfo)
        {
            var args = new[] { description };
            var req = new MSTARTK_STACK_printRecItemAdjustment(adjustmentType, new BcdUint(amount, CurrencyDecimalDot), vatInfo, args);
            WriteStringParams(args);
            req.IsVoid = true;
            Request(req);
        }

        /// <summary>
        /// Like PrintRecItem, with specialTax added as a fourth money field. specialTaxName is not
        /// written to the device.
        /// </summary>
        public void PrintRecItemFuel(string description, decimal price, int quantity, int vatInfo, decimal unitPrice, string unitName, decimal specialTax, string specialTaxName)
        {

            var args = new[] { description, unitName };
            var req = new MSTARTK_STACK_printRecItemFuel(new BcdUint(price, CurrencyDecimalDot),
                                                         new BcdUint(quantity, QuantityDecimalDot),
                                                         vatInfo,
                                                         new BcdUint(unitPrice, CurrencyDecimalDot),
                                                         new BcdUint(specialTax, CurrencyDecimalDot),
                                                         args);
            WriteStringParams(args);
            Request(req);
        }

        /// <summary>
        /// The void form sends zero quantity and unit price, and writes only the description
        /// string.
        /// </summary>
        public void PrintRecItemFuelVoid(string description, decimal price, int vatInfo, decimal specialTax)
        {
            var args = new[] { description };
            var req = new MSTARTK_STACK_printRecItemFuel(new BcdUint(price, CurrencyDecimalDot),
                                                         new BcdUint(0, QuantityDecimalDot),
                                                         vatInfo,
                                                         new BcdUint(0, CurrencyDecimalDot),
                                                         new BcdUint(specialTax, CurrencyDecimalDot),
                                                         args);
            WriteStringParams(args);
            req.IsVoid = true;
            Request(req);
        }

        /// <summary>
        /// Same request as PrintRecItem, with IsVoid set in the initializer.
        /// </summary>
        public void PrintRecItemVoid(string description, decimal price, int quantity, int vatInfo, decimal unitPrice, string unitName)
        {
            var args = new[] { description, unitName };
            var req = new MSTARTK_STACK_printRecItem(new BcdUint(price, CurrencyDecimalDot),
                                                     new BcdUint(quantity, QuantityDecimalDot),
                                                     vatInfo,
                                                     new BcdUint(unitPrice, CurrencyDecimalDot),
                                                     args) { IsVoid = true };
            WriteStringParams(args);
            Request(req);
        }

        public void PrintRecMessage(string message)
        {
            var args = new[] { message };
            var req = new MSTARTK_STACK_printRecMessage(args);
            WriteStringParams(args);
            Request(req);
        }

        public void PrintRecNotPaid(string description, decimal amount)
        {
            var args = new[] { description };
            var req = new MSTARTK_STACK_printRecNotPaid(new BcdUint(amount, CurrencyDecimalDot), args);
            WriteStringParams(args);
            Request(req);
        }
        public void PrintRecRefund(string description, decimal amount, int vatInfo)
        {
            var args = new[] { description };
            var req = new MSTARTK_STACK_printRecRefund(new BcdUint(amount, CurrencyDecimalDot), vatInfo, args);
            WriteStringParams(args);
            Request(req);
        }

        public void PrintRecRefundVoid(string description, decimal amount, int vatInfo)
        {
            var args = new[] { description };
            var req = new MSTARTK_STACK_printRecRefund(new BcdUint(amount, CurrencyDecimalDot), vatInfo, args);
            WriteStringParams(args);
            req.IsVoid = true;
            Request(req);
        }

        /// <summary>
        /// No string arguments, so nothing is written before the request.
        /// </summary>
        public void PrintRecSubtotal(decimal amount)
        {
            var req = new MSTARTK_STACK_printRecSubtotal(new BcdUint(amount, CurrencyDecimalDot));
            Request(req);
        }

        public void PrintRecSubtotalAdjustment(int adjustmentType, string description, decimal amount)
        {
            var args = new[] { description };
            var req = new MSTARTK_STACK_printRecSubtotalAdjustment(adjustmentType, new BcdUint(amount, CurrencyDecimalDot), args);
            WriteStringParams(args);
            Request(req);
        }

        /// <summary>
        /// Unlike PrintRecSubtotalAdjustment, no description is written and none is passed to the
        /// request.
        /// </summary>
        public void PrintRecSubtotalAdjustVoid(int adjustmentType, decimal amount)
        {
            var req = new MSTARTK_STACK_printRecSubtotalAdjustment(adjustmentType, new BcdUint(amount, CurrencyDecimalDot)) { IsVoid = true };
            Request(req);
        }

        public void PrintRecTaxId(string taxId)
        {
            var args = new[] { taxId };
            var req = new MSTARTK_STACK_printRecTaxID(args);
            WriteStringParams(args);
            Request(req);
        }
        /// <summary>
        /// The description text is only parsed for a payment type number and is never written as a
        /// string. Non-numeric text leaves paymentType at 0.
        /// </summary>
        public void PrintRecTotal(decimal total, decimal payment, string description)
        {
            MSTARTK_STACK_base req;
            int paymentType;
            int.TryParse(description, out paymentType);//Число в строке описания

            if (FirmwareVersion <= new Version(1, 0, 50, 0))
                req = new MSTARTK_STACK_printRecTotal((byte)paymentType, new BcdUint(total, CurrencyDecimalDot), new BcdUint(payment, CurrencyDecimalDot));
            else
                req = new MSTARTK_STACK_printRecTotal51((byte)paymentType, new BcdUint(total, CurrencyDecimalDot), new BcdFloat(payment));

            Request(req);
        }

        public void PrintRecVoid(string description)
        {
            var args = new[] { description };
            var req = new MSTARTK_STACK_printRecVoid(args);
            WriteStringParams(args);
            Request(req);
        }

        /// <summary>
        /// Report type 2 is the date report: start and end are read as ddMMyyyyHHmm. Any other
        /// type takes them as report numbers.
        /// </summary>
        public void PrintReport(int reportType, string startNum, string endNum)
        {
            // For any other type, start and end are parsed as invariant integers, so "5" and "12"
            // select numbers 5 to 12. Non-numeric text throws FormatException before anything is
            // sent.
            if (reportType == 2)
                Request(new MSTARTK_STACK_printReportByDate(reportType,
                                                            DateTime.ParseExact(startNum, "ddMMyyyyHHmm", CultureInfo.InvariantCulture),
                                                            DateTime.ParseExact(endNum, "ddMMyyyyHHmm", CultureInfo.InvariantCulture)));
            else
                Request(new MSTARTK_STACK_printReportByNum(reportType,
                                                           int.Parse(startNum, CultureInfo.InvariantCulture),
                                                           int.Parse(endNum, CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// This call and the ones after it, through SetDate, send one fixed report each and carry
        /// no string arguments.
        /// </summary>
        public void PrintXReport()
        {
            Request(new MSTARTK_STACK_printXReport());
        }

        public void PrintZReport()
        {
            Request(new MSTARTK_STACK_printZReport());
        }

        public void ResetPrinter()
        {
            Request(new MSTARTK_STACK_resetPrinter());
        }

        public void SetCurrency(int newCurrency)
        {
            Request(new MSTARTK_STACK_setCurrency(newCurrency));
        }

        public void SetDate(DateTime newDate)
        {
            Request(new MSTARTK_STACK_setDate(newDate));
        }

        public void SetHeaderLine(int lineNumber, string text, bool doubleWidth)
        {
            var args = new[] { text };
            // lineNumber is converted to uint for the report, and doubleWidth sets IsDoubleWidth
            // before sending.
            var req = new MSTARTK_STACK_setHeaderLine((uint)lineNumber, args) { IsDoubleWidth = doubleWidth };
            WriteStringParams(args);
            Request(req);
        }

        public void SetPosId(string posId, string cashierId)
        {
            var args = new[] { posId, cashierId };
            // Both identifiers are written in order, position ID then cashier ID, ahead of the
            // request.
            var req = new MSTARTK_STACK_setPOSID(args);
            WriteStringParams(args);
            Request(req);
        }

        public void SetStoreFiscalId(string id)
        {
            var args = new[] { id };
            var req = new MSTARTK_STACK_setStoreFiscalID(args);
            WriteStringParams(args);
            Request(req);
        }

        public void SetTrailerLine(int lineNumber, string text, bool doubleWidth)
        {
            var args = new[] { text };
            var req = new MSTARTK_STACK_setTrailerLine((uint)lineNumber, args) { IsDoubleWidth = doubleWidth };
            WriteStringParams(args);
            Request(req);
        }

        public void SetVatTable()
        {
            Request(new MSTARTK_STACK_setVatTable());
        }

        /// <summary>
        /// The rate text is read with the invariant culture and sent with 2 decimals; it takes
        /// effect at SetVatTable.
        /// </summary>
        public void SetVatValue(int vatId, string vatValue)
        {
            // For example, "20.5" is parsed as 20.5 and sent as a BcdUint with two decimals. Text
            // that does not parse throws before any request is sent.
            Request(new MSTARTK_STACK_setVatValue(vatId, new BcdUint(decimal.Parse(vatValue, CultureInfo.InvariantCulture), 2)));
        }

        public void VerifyItem(string itemName, int vatId)
        {
            var args = new[] { itemName };
            // The VAT id travels in the request; the item name is written as a string first.
            var req = new MSTARTK_STACK_verifyItem(vatId, args);
            WriteStringParams(args);
            Request(req);
        }
        #endregion

        #region test
        /// <summary>
        /// Writes an 80-character and a 6-character digit string, then reads strings back until an
        /// empty one; testNum is not read and the strings read back are not returned.
        /// </summary>
        public void Test(uint testNum)
        {
            string[] strings = new[] { "12345678901234567890123456789012345678901234567890123456789012345678901234567890", "123456" };
            WriteStringParams(strings);

            ReadStringParams();
        }

        #endregion
    }
}
