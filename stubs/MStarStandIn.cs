// Stand-in for MStar-TK printers plugged on USB HID, which these machines lack. NativeMethods
// hands it the driver's calls: it lists the plugged printers for the SetupAPI calls, gives each
// opened path a pseudo-terminal that carries the input and output reports, and answers the
// feature reports as a printer does, decoding each request byte by byte and computing its
// answer and printed lines from the bytes it got. One printer is plugged at start; tests may
// plug and unplug more and set the firmware version and printer status.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Lanvarel.NETMF.MSTAR;
using Lanvarel.NETMF.MSTAR.UPOS;
using FN = Lanvarel.NETMF.MSTAR.MStarConst.MSTAR_TK_OPOS_FN_CODE;
using ID = Lanvarel.NETMF.MSTAR.MStarConst.MSTAR_TK_REPORT_ID;

namespace Lanvarel.MSTAR.HidLib
{
    internal static class MStarStandIn
    {
        internal const ushort ReportLength = 64;
        internal const string DefaultHardwareId = @"HID\VID_0483&PID_3403&REV_0100";

        internal const ushort ErrBadParameter = 3840;
        internal const ushort ErrWrongState = 3841;
        internal const ushort ErrUnknownVat = 3842;
        internal const ushort ErrNotPaid = 3843;
        internal const ushort ErrPaymentLine = 3845;

        internal static readonly object Sync = new object();
        private static readonly List<SimulatedPrinter> Printers = new List<SimulatedPrinter>();
        private static readonly Dictionary<IntPtr, SimulatedPrinter[]> Snapshots = new Dictionary<IntPtr, SimulatedPrinter[]>();
        private static readonly Dictionary<IntPtr, PtyConnection> Connections = new Dictionary<IntPtr, PtyConnection>();
        private static int _lastNumber;

        static MStarStandIn()
        {
            Plug(DefaultHardwareId);
        }

        internal static string DefaultPath
        {
            get { return Printers[0].Path; }
        }

        /// <summary>
        /// Plugs a new printer under the hardware id and returns its device path.
        /// </summary>
        internal static string Plug(string hardwareId)
        {
            lock (Sync)
            {
                var printer = new SimulatedPrinter(hardwareId, ++_lastNumber);
                Printers.Add(printer);
                return printer.Path;
            }
        }

        /// <summary>
        /// Takes the printer off the SetupAPI answers and closes its pseudo-terminals, so the
        /// driver's pending reads fail.
        /// </summary>
        internal static void Unplug(string path)
        {
            lock (Sync)
            {
                var printer = Find(path);
                Printers.Remove(printer);
                foreach (var connection in Connections.Where(c => c.Value.Printer == printer).ToList())
                {
                    Connections.Remove(connection.Key);
                    connection.Value.Close();
                }
            }
        }

        internal static void SetFirmwareVersion(string path, Version version)
        {
            lock (Sync)
            {
                Find(path).Firmware = version;
            }
        }

        /// <summary>
        /// Sets the MSTARTK_PRINTER_STATUS_BITS word; connections with OPEN_HID get a
        /// PRINTER_STATUS report.
        /// </summary>
        internal static void SetPrinterStatus(string path, ushort status)
        {
            lock (Sync)
            {
                var printer = Find(path);
                printer.Status = status;
                foreach (var connection in Connections.Values.Where(c => c.Printer == printer))
                    printer.SendPrinterStatus(connection);
            }
        }

        internal static IntPtr Open(string path)
        {
            lock (Sync)
            {
                var printer = Find(path);
                if (printer == null)
                    return new IntPtr(-1);
                var connection = new PtyConnection(printer);
                PtyConnection stale;
                if (Connections.TryGetValue(connection.Handle, out stale))
                    stale.Close();
                Connections[connection.Handle] = connection;
                return connection.Handle;
            }
        }

        internal static bool SetFeature(IntPtr handle, byte[] buffer)
        {
            lock (Sync)
            {
                PtyConnection connection;
                return Connections.TryGetValue(handle, out connection) && connection.Printer.SetFeature(connection, buffer);
            }
        }

        internal static bool GetFeature(IntPtr handle, byte[] buffer)
        {
            lock (Sync)
            {
                PtyConnection connection;
                return Connections.TryGetValue(handle, out connection) && connection.Printer.GetFeature(connection, buffer);
            }
        }

        /// <summary>
        /// TakeSnapshot takes no interface class, so each set holds every plugged printer, whereas
        /// SetupDiGetClassDevs with DIGCF_DEVICEINTERFACE lists only the interfaces of the class it
        /// is given.
        /// </summary>
        internal static IntPtr TakeSnapshot()
        {
            lock (Sync)
            {
                var set = new IntPtr(++_lastNumber);
                Snapshots[set] = Printers.ToArray();
                return set;
            }
        }

        internal static SimulatedPrinter[] Snapshot(IntPtr set)
        {
            lock (Sync)
            {
                return Snapshots[set];
            }
        }

        internal static bool ReleaseSnapshot(IntPtr set)
        {
            lock (Sync)
            {
                return Snapshots.Remove(set);
            }
        }

        private static SimulatedPrinter Find(string path)
        {
            return Printers.Find(p => string.Equals(p.Path, path, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// One opened path: a pseudo-terminal whose slave the driver reads and writes as the HID
    /// device, with the answer and the staged read data of its last request.
    /// </summary>
    internal sealed class PtyConnection
    {
        private const int O_RDONLY = 0;
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        private const int F_SETFL = 4;
        private const int O_NONBLOCK = 0x800;
        private const short POLLIN = 1;
        private const short POLLOUT = 4;
        private const short POLLHUP = 0x10;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int Fd;
            public short Events;
            public short Revents;
        }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int fcntl(int fd, int cmd, int arg);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern int poll(ref PollFd fd, uint count, int timeout);
        [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] private static extern int dup2(int fd, int target);

        private readonly int _master;
        private readonly List<byte> _received = new List<byte>();
        private readonly List<byte> _string = new List<byte>();
        private bool _closed;

        public readonly SimulatedPrinter Printer;
        public readonly IntPtr Handle;
        public readonly Queue<byte[]> Strings = new Queue<byte[]>();
        public readonly Queue<byte[]> Staged = new Queue<byte[]>();
        public byte[] Answer = new byte[MStarStandIn.ReportLength];
        public bool HidOpen;

        /// <summary>
        /// Mono wraps only descriptors that it opened itself, so the slave is opened with a
        /// FileStream whose handle is then left to the driver, never closed here. It is shared as
        /// the driver's CreateFile shares it: Mono may still count a closed terminal of the same
        /// number as open.
        /// </summary>
        public PtyConnection(SimulatedPrinter printer)
        {
            Printer = printer;
            _master = posix_openpt(O_RDWR | O_NOCTTY);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
                throw new IOException("No pseudo-terminal for the simulated printer.");
            fcntl(_master, F_SETFL, O_NONBLOCK);
            var slave = new FileStream(Marshal.PtrToStringAnsi(ptsname(_master)), FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            Handle = slave.SafeFileHandle.DangerousGetHandle();
            var termios = new byte[256];
            tcgetattr((int)Handle, termios);
            cfmakeraw(termios);
            tcsetattr((int)Handle, 0, termios);
            slave.SafeFileHandle.SetHandleAsInvalid();
        }

        /// <summary>
        /// Sends one input report; it is dropped when the driver closed its side or does not read.
        /// </summary>
        public void Send(byte[] report)
        {
            if (_closed)
                return;
            var fd = new PollFd { Fd = _master, Events = POLLOUT };
            // A report that cannot be written within a second is dropped, whereas the Windows HID
            // class driver buffers input reports and drops the oldest when its buffer is full.
            if (poll(ref fd, 1, 1000) == 1 && (fd.Revents & POLLHUP) == 0)
                write(_master, report, (IntPtr)report.Length);
        }

        /// <summary>
        /// Takes the strings of a request: it waits for them, since the driver writes them
        /// just before the request.
        /// </summary>
        public byte[][] TakeStrings(int count)
        {
            for (int i = 0; i < 50 && Strings.Count < count; i++)
            {
                var fd = new PollFd { Fd = _master, Events = POLLIN };
                poll(ref fd, 1, 100);
                Drain();
            }
            var res = new byte[count][];
            for (int i = 0; i < count; i++)
                res[i] = Strings.Count > 0 ? Strings.Dequeue() : new byte[0];
            return res;
        }

        /// <summary>
        /// Reads every output report written so far. Each string starts a report and ends at its
        /// NUL; the bytes after the NUL are left over from the driver's previous report.
        /// </summary>
        public void Drain()
        {
            var buffer = new byte[4096];
            long n;
            while (!_closed && (n = (long)read(_master, buffer, (IntPtr)buffer.Length)) > 0)
                _received.AddRange(buffer.Take((int)n));
            while (_received.Count >= MStarStandIn.ReportLength)
            {
                var report = _received.GetRange(0, MStarStandIn.ReportLength);
                _received.RemoveRange(0, MStarStandIn.ReportLength);
                int end = report.IndexOf(0, 1);
                _string.AddRange(report.GetRange(1, (end < 0 ? MStarStandIn.ReportLength : end) - 1));
                if (end >= 0)
                {
                    Strings.Enqueue(_string.ToArray());
                    _string.Clear();
                }
            }
        }

        /// <summary>
        /// A read started after the pseudo-terminal hung up would end with no data and no error,
        /// so, while the driver still holds the slave, a directory takes its descriptor first:
        /// the driver's reads then fail as on a device that is gone.
        /// </summary>
        public void Close()
        {
            if (_closed)
                return;
            _closed = true;
            var fd = new PollFd { Fd = _master, Events = POLLIN };
            if (poll(ref fd, 1, 0) >= 0 && (fd.Revents & POLLHUP) == 0)
            {
                int directory = open("/", O_RDONLY);
                dup2(directory, (int)Handle);
                close(directory);
            }
            close(_master);
        }
    }

    /// <summary>
    /// The printer behind one path: its receipt, day totals, Z reports, clock, setup,
    /// properties, payment lines and flash.
    /// </summary>
    internal sealed class SimulatedPrinter
    {
        private const int Payload = MStarStandIn.ReportLength - 1;
        private const int FlashSize = 0x70000;
        private const int VersionAddress = 0x7FE4;
        private const byte RESPONSE = 2;
        private const byte ERROR = 3;
        private const uint DOUBLE_W = 0x20000000;
        private const uint VOID = 0x80000000;

        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        public readonly string Path;
        public readonly string HardwareId;
        public readonly string ObjectName;
        public readonly string InstanceId;
        public readonly string Description = "MStar-TK fiscal printer";
        public Version Firmware = new Version(1, 0, 51);
        public ushort Status;

        private readonly string[] _paymentLines = { "Cash", "Card", null, "Credit", "", null, null, null };
        private readonly SortedDictionary<int, int> _properties = new SortedDictionary<int, int>(Enumerable.Range(10, 22).ToDictionary(i => i, i => 0)) { { 1, 0 }, { 2, 0 }, { 3, 1 } };
        private TimeSpan _clockOffset;
        private ushort _lastError;

        private bool _receiptOpen;
        private bool _receiptVoided;
        private long _total;
        private long _paid;
        private int _receiptNumber;
        private List<string> _receiptLines = new List<string>();
        private List<string> _lastReceipt;
        private int _dayReceipts;
        private int _dayVoided;
        private long _dayTotal;
        private readonly List<Tuple<DateTime, string>> _zReports = new List<Tuple<DateTime, string>>();
        private readonly SortedDictionary<int, string> _header = new SortedDictionary<int, string>();
        private readonly SortedDictionary<int, string> _trailer = new SortedDictionary<int, string>();
        private readonly Dictionary<uint, long> _vatTable = new Dictionary<uint, long> { { 1, 2000 }, { 2, 1000 } };
        private readonly Dictionary<uint, long> _vatPending = new Dictionary<uint, long>();
        private string _storeId;
        private uint? _currency;

        public SimulatedPrinter(string hardwareId, int number)
        {
            HardwareId = hardwareId;
            Path = @"\\?\" + hardwareId.ToLowerInvariant().Replace('\\', '#') + "#7&" + number.ToString("x8") +
                   "&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";
            InstanceId = hardwareId + @"\7&" + number.ToString("x8") + "&0&0000";
            ObjectName = @"\Device\" + number.ToString("x8");
        }

        /// <summary>
        /// The printer clock, to the minute.
        /// </summary>
        private DateTime Now
        {
            get
            {
                var now = DateTime.Now + _clockOffset;
                return now.AddTicks(-(now.Ticks % TimeSpan.TicksPerMinute));
            }
        }

        public bool GetFeature(PtyConnection connection, byte[] buffer)
        {
            byte[] block;
            switch (buffer[0])
            {
                case (byte)ID.FEATURE:
                    block = connection.Answer;
                    break;
                case (byte)ID.OUTPUT:
                    if (connection.Staged.Count == 0)
                    {
                        connection.Drain();
                        if (connection.Strings.Count > 0)
                        {
                            while (connection.Strings.Count > 0)
                                StageString(connection, connection.Strings.Dequeue());
                            StageString(connection, new byte[0]);
                        }
                    }
                    block = new byte[MStarStandIn.ReportLength];
                    if (connection.Staged.Count > 0)
                        Array.Copy(connection.Staged.Dequeue(), 0, block, 1, Payload);
                    break;
                default:
                    return false;
            }
            Array.Copy(block, 1, buffer, 1, Math.Min(buffer.Length, block.Length) - 1);
            return true;
        }

        public bool SetFeature(PtyConnection connection, byte[] buffer)
        {
            if (buffer[0] == (byte)ID.CMD)
            {
                var command = new Fields(buffer, 1).U32();
                connection.HidOpen = command == (uint)MStarConst.MSTAR_TK_COMMAND.OPEN_HID;
                SendPrinterStatus(connection);
                return command == (uint)MStarConst.MSTAR_TK_COMMAND.OPEN_HID || command == (uint)MStarConst.MSTAR_TK_COMMAND.CLOSE_HID;
            }
            if (buffer[0] != (byte)ID.FEATURE)
                return false;
            var fn = (FN)buffer[2];
            var rc = new Fields(buffer, 3).U32();
            connection.Staged.Clear();
            connection.Answer = (byte[])buffer.Clone();
            connection.Answer[1] = RESPONSE;
            Send(connection, (byte)ID.DBG, fn.ToString());
            try
            {
                Handle(connection, fn, rc, new Fields(buffer, 7));
            }
            catch (RefusedException ex)
            {
                // A refused request's strings are dropped with it.
                connection.Drain();
                connection.Strings.Clear();
                connection.Staged.Clear();
                connection.Answer = new byte[MStarStandIn.ReportLength];
                connection.Answer[0] = (byte)ID.FEATURE;
                connection.Answer[1] = ERROR;
                connection.Answer[2] = (byte)fn;
                connection.Answer[3] = (byte)(ex.Code >> 8);
                connection.Answer[4] = (byte)ex.Code;
                _lastError = ex.Code;
            }
            SendStatus(connection);
            return true;
        }

        public void SendPrinterStatus(PtyConnection connection)
        {
            if (connection.HidOpen)
                connection.Send(new byte[] { (byte)ID.PRINTER_STATUS, (byte)Status, (byte)(Status >> 8), 0x00, 0x7F }.Concat(new byte[59]).ToArray());
        }

        /// <summary>
        /// STATUS report: the status bits (little-endian, busy clear) and the registers: printer
        /// state, receipt type, result code, extended result code, remaining fiscal memory.
        /// </summary>
        private void SendStatus(PtyConnection connection)
        {
            var report = new byte[MStarStandIn.ReportLength];
            report[0] = (byte)ID.STATUS;
            report[2] = (byte)(_dayReceipts + _dayVoided > 0 ? 0x02 : 0x00);
            Fields.PutU32(report, 3, (uint)(_receiptOpen ? OPOS.PRINTER_STATE.FISCAL_RECEIPT : OPOS.PRINTER_STATE.MONITOR));
            Fields.PutU32(report, 7, (uint)OPOS.RECEIPT_TYPE.SALES);
            Fields.PutU32(report, 11, (uint)(_lastError == 0 ? OPOS.ERROR_CODE.SUCCESS : OPOS.ERROR_CODE.ILLEGAL));
            Fields.PutU32(report, 15, _lastError);
            Fields.PutU32(report, 19, (uint)(1000 - _zReports.Count));
            connection.Send(report);
        }

        private void Send(PtyConnection connection, byte id, string text)
        {
            if (!connection.HidOpen)
                return;
            var report = new byte[MStarStandIn.ReportLength];
            report[0] = id;
            var bytes = Latin1.GetBytes(text);
            Array.Copy(bytes, 0, report, 1, Math.Min(bytes.Length, Payload));
            connection.Send(report);
        }

        private void Print(PtyConnection connection, string line)
        {
            if (_receiptOpen)
                _receiptLines.Add(line);
            Send(connection, (byte)ID.LOG, line);
        }

        private static string Money(long cents)
        {
            return (cents / 100m).ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static string Quantity(long value)
        {
            return (value / 1000m).ToString("0.000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The string parameters of a request, in order: the first one stands in the highest of
        /// the count low bits of Rc, and a clear bit means that string was empty and not sent.
        /// </summary>
        private static string[] Strings(PtyConnection connection, uint rc, int count)
        {
            var res = new string[count];
            var present = Enumerable.Range(0, count).Where(i => (rc >> (count - 1 - i) & 1) != 0).ToList();
            var strings = connection.TakeStrings(present.Count);
            for (int i = 0; i < count; i++)
                res[i] = present.Contains(i) ? Latin1.GetString(strings[present.IndexOf(i)]) : string.Empty;
            return res;
        }

        private static void Require(bool condition, ushort code)
        {
            if (!condition)
                throw new RefusedException(code);
        }

        private void RequireSale()
        {
            Require(_receiptOpen && !_receiptVoided, MStarStandIn.ErrWrongState);
        }

        private void Handle(PtyConnection connection, FN fn, uint rc, Fields f)
        {
            bool isVoid = (rc & VOID) != 0;
            switch (fn)
            {
                case FN.open:
                    break;
                case FN.clearError:
                    _lastError = 0;
                    break;
                case FN.getDate:
                    Fields.PutDate(connection.Answer, 7, Now);
                    break;
                case FN.setDate:
                    _clockOffset = f.Date() - DateTime.Now;
                    break;
                case FN.setPOSID:
                {
                    var s = Strings(connection, rc, 2);
                    Print(connection, "POS " + s[0] + " CASHIER " + s[1]);
                    break;
                }
                case FN.Read:
                    Read(connection, (MStarConst.MSTAR_TK_RW)f.U8(), (int)f.U32(), (int)f.U32());
                    break;
                case FN.setHeaderLine:
                case FN.setTrailerLine:
                {
                    var number = (int)f.U32();
                    var text = Strings(connection, rc, 1)[0];
                    (fn == FN.setHeaderLine ? _header : _trailer)[number] = ((rc & DOUBLE_W) != 0 ? "(DW) " : "") + text;
                    break;
                }
                case FN.setStoreFiscalID:
                    _storeId = Strings(connection, rc, 1)[0];
                    break;
                case FN.setCurrency:
                    _currency = f.U32();
                    break;
                case FN.setVatValue:
                    f.U32();
                    _vatPending[f.U32()] = f.Bcd();
                    break;
                case FN.setVatTable:
                    foreach (var vat in _vatPending)
                        _vatTable[vat.Key] = vat.Value;
                    _vatPending.Clear();
                    break;
                case FN.verifyItem:
                {
                    var vat = f.U32();
                    Strings(connection, rc, 1);
                    Require(_vatTable.ContainsKey(vat), MStarStandIn.ErrUnknownVat);
                    break;
                }
                case FN.SetPropertyNum:
                case FN.GetPropertyNum:
                {
                    var index = (int)f.U32();
                    Require(_properties.ContainsKey(index), MStarStandIn.ErrBadParameter);
                    if (fn == FN.SetPropertyNum)
                        _properties[index] = (int)f.U32();
                    Fields.PutU32(connection.Answer, 11, (uint)_properties[index]);
                    break;
                }
                default:
                    Receipt(connection, fn, rc, isVoid, f);
                    break;
            }
        }

        private void Receipt(PtyConnection connection, FN fn, uint rc, bool isVoid, Fields f)
        {
            switch (fn)
            {
                case FN.beginFiscalReceipt:
                    Require(!_receiptOpen, MStarStandIn.ErrWrongState);
                    _receiptOpen = true;
                    _receiptVoided = false;
                    _total = _paid = 0;
                    _receiptLines = new List<string>();
                    if (f.U8() != 0)
                    {
                        foreach (var line in _header.Values)
                            Print(connection, line);
                    }
                    Print(connection, "RECEIPT #" + (_receiptNumber + 1));
                    break;
                case FN.printRecItem:
                case FN.printRecItemFuel:
                {
                    RequireSale();
                    long price = f.Bcd(), quantity = f.Bcd();
                    f.U32();
                    long unitPrice = f.Bcd();
                    // A fuel void sends the description alone.
                    var s = fn == FN.printRecItemFuel && isVoid ? new[] { Strings(connection, rc, 1)[0], "" } : Strings(connection, rc, 2);
                    _total += isVoid ? -price : price;
                    Print(connection, (isVoid ? "VOID " : "") + s[0] + " " + Quantity(quantity) + " " + s[1] + " x " + Money(unitPrice) +
                                      " = " + Money(isVoid ? -price : price));
                    if (fn == FN.printRecItemFuel)
                        Print(connection, "  SPECIAL TAX " + Money(f.Bcd()));
                    break;
                }
                case FN.printRecItemAdjustment:
                case FN.printRecSubtotalAdjustment:
                {
                    RequireSale();
                    long type = f.U32(), amount = f.Bcd();
                    var s = Strings(connection, rc, 1);
                    long delta = (type == 1 || type == 3 ? -amount : amount) * (isVoid ? -1 : 1);
                    _total += delta;
                    Print(connection, string.Join(" ", new[] { isVoid ? "VOID" : "", s[0], Money(delta) }.Where(p => p != "")));
                    break;
                }
                case FN.printRecMessage:
                    RequireSale();
                    Print(connection, Strings(connection, rc, 1)[0]);
                    break;
                case FN.printRecNotPaid:
                {
                    RequireSale();
                    long amount = f.Bcd();
                    _total -= amount;
                    Print(connection, Strings(connection, rc, 1)[0] + " NOT PAID " + Money(amount));
                    break;
                }
                case FN.printRecTaxID:
                    RequireSale();
                    Print(connection, "TAX ID " + Strings(connection, rc, 1)[0]);
                    break;
                case FN.printRecRefund:
                {
                    RequireSale();
                    long amount = f.Bcd();
                    var s = Strings(connection, rc, 1);
                    _total += isVoid ? amount : -amount;
                    Print(connection, (isVoid ? "VOID REFUND " : "REFUND ") + s[0] + " " + Money(isVoid ? amount : -amount));
                    break;
                }
                case FN.printRecCash:
                {
                    RequireSale();
                    long amount = f.Bcd();
                    _total += amount;
                    Print(connection, "CASH " + Money(amount));
                    break;
                }
                case FN.printRecSubtotal:
                    RequireSale();
                    Print(connection, "SUBTOTAL " + Money(_total));
                    break;
                case FN.printRecTotal:
                case FN.printRecTotal51:
                {
                    RequireSale();
                    Require(fn == FN.printRecTotal || Firmware > new Version(1, 0, 50), MStarStandIn.ErrBadParameter);
                    int index = f.U8();
                    f.Bcd();
                    long payment = fn == FN.printRecTotal ? f.Bcd() : f.BcdFloatCents();
                    Require(index < _paymentLines.Length && _paymentLines[index] != null, MStarStandIn.ErrPaymentLine);
                    _paid += payment;
                    Print(connection, "TOTAL " + Money(_total));
                    Print(connection, _paymentLines[index] + " " + Money(payment));
                    if (_paid >= _total)
                        Print(connection, "CHANGE " + Money(_paid - _total));
                    break;
                }
                case FN.printRecVoid:
                {
                    RequireSale();
                    var s = Strings(connection, rc, 1);
                    Print(connection, s[0]);
                    Print(connection, "RECEIPT VOIDED");
                    _receiptVoided = true;
                    break;
                }
                case FN.endFiscalReceipt:
                    Require(_receiptOpen, MStarStandIn.ErrWrongState);
                    Require(_receiptVoided || _paid >= _total, MStarStandIn.ErrNotPaid);
                    _receiptNumber++;
                    foreach (var line in _trailer.Values)
                        Print(connection, line);
                    Print(connection, "END OF RECEIPT #" + _receiptNumber);
                    if (_receiptVoided)
                    {
                        _dayVoided++;
                    }
                    else
                    {
                        _dayReceipts++;
                        _dayTotal += _total;
                    }
                    _receiptOpen = false;
                    _lastReceipt = _receiptLines;
                    break;
                case FN.printDuplicateReceipt:
                    Require(!_receiptOpen && _lastReceipt != null, MStarStandIn.ErrWrongState);
                    Print(connection, "DUPLICATE");
                    foreach (var line in _lastReceipt)
                        Print(connection, line);
                    break;
                case FN.resetPrinter:
                    if (_receiptOpen)
                        Print(connection, "RECEIPT CANCELLED");
                    _receiptOpen = false;
                    break;
                case FN.endNonFiscal:
                    Require(!_receiptOpen, MStarStandIn.ErrWrongState);
                    Print(connection, "END OF NON-FISCAL DOCUMENT");
                    break;
                default:
                    Report(connection, fn, f);
                    break;
            }
        }

        private void Report(PtyConnection connection, FN fn, Fields f)
        {
            Require(!_receiptOpen, MStarStandIn.ErrWrongState);
            switch (fn)
            {
                case FN.printXReport:
                    Print(connection, "X REPORT " + Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture));
                    PrintDay(connection);
                    break;
                case FN.printZReport:
                    var z = "Z REPORT #" + (_zReports.Count + 1) + " " + Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
                    Print(connection, z);
                    PrintDay(connection);
                    _zReports.Add(Tuple.Create(Now, z + " RECEIPTS " + _dayReceipts + " TOTAL " + Money(_dayTotal)));
                    _dayReceipts = _dayVoided = 0;
                    _dayTotal = 0;
                    break;
                case FN.printReport:
                {
                    bool byDate = f.U32() == 2;
                    Print(connection, "REPORT");
                    if (byDate)
                    {
                        DateTime start = f.Date(), end = f.Date();
                        foreach (var report in _zReports.Where(r => r.Item1 >= start && r.Item1 <= end))
                            Print(connection, report.Item2);
                    }
                    else
                    {
                        long start = f.U32(), end = f.U32();
                        foreach (var report in _zReports.Where((r, i) => i + 1 >= start && i + 1 <= end))
                            Print(connection, report.Item2);
                    }
                    break;
                }
                default:
                    throw new RefusedException(MStarStandIn.ErrBadParameter);
            }
        }

        private void PrintDay(PtyConnection connection)
        {
            if (_storeId != null)
                Print(connection, "STORE " + _storeId);
            if (_currency != null)
                Print(connection, "CURRENCY " + _currency);
            Print(connection, "RECEIPTS " + _dayReceipts);
            Print(connection, "VOIDED " + _dayVoided);
            Print(connection, "TOTAL " + Money(_dayTotal));
        }

        /// <summary>
        /// Stages what a Read selects and answers its Length: the count of bytes, of string
        /// characters or of array items.
        /// </summary>
        private void Read(PtyConnection connection, MStarConst.MSTAR_TK_RW device, int sta, int length)
        {
            int count;
            switch (device)
            {
                case MStarConst.MSTAR_TK_RW.FLASH:
                    Require(sta >= 0 && length > 0 && sta + length <= FlashSize, MStarStandIn.ErrBadParameter);
                    var data = Enumerable.Range(sta, length).Select(FlashByte).ToArray();
                    for (int i = 0; i < length; i += Payload)
                        connection.Staged.Enqueue(data.Skip(i).Take(Payload).Concat(new byte[Payload]).Take(Payload).ToArray());
                    count = length;
                    break;
                case MStarConst.MSTAR_TK_RW.STRING:
                    Require(sta == (int)OPOS_DEVICE_PROPERTY.DESCRIPTION, MStarStandIn.ErrBadParameter);
                    count = StageString(connection, Latin1.GetBytes(Description));
                    break;
                case MStarConst.MSTAR_TK_RW.PAYMENT_LINE:
                    Require(sta >= 0 && sta < _paymentLines.Length, MStarStandIn.ErrBadParameter);
                    Require(_paymentLines[sta] != null, MStarStandIn.ErrPaymentLine);
                    count = StageString(connection, Latin1.GetBytes(_paymentLines[sta]));
                    break;
                case MStarConst.MSTAR_TK_RW.PROPERTY_NUM:
                {
                    var ranges = new List<uint>();
                    foreach (var index in _properties.Keys)
                    {
                        if (ranges.Count > 0 && ranges[ranges.Count - 1] == index - 1)
                            ranges[ranges.Count - 1] = (uint)index;
                        else
                            ranges.AddRange(new[] { (uint)index, (uint)index });
                    }
                    count = StageItems(connection, ranges);
                    break;
                }
                case MStarConst.MSTAR_TK_RW.PROPERTY_RANGE:
                {
                    var items = new List<uint>();
                    foreach (var property in _properties.Where(p => p.Key >= sta && p.Key <= sta + length))
                        items.AddRange(new[] { (uint)property.Key, (uint)property.Value });
                    items.AddRange(new[] { unchecked((uint)OPOS_OP_CUST_PROPERTY.END), 0u });
                    count = StageItems(connection, items);
                    break;
                }
                default:
                    throw new RefusedException(MStarStandIn.ErrBadParameter);
            }
            Fields.PutU32(connection.Answer, 12, (uint)count);
        }

        /// <summary>
        /// Each aligned 4-byte word of flash holds its own address, most significant byte first,
        /// but for the firmware version record at 0x7FE4.
        /// </summary>
        private byte FlashByte(int address)
        {
            if (address < VersionAddress || address >= VersionAddress + 28)
                return (byte)((address & ~3) >> 8 * (3 - address % 4));
            var record = new byte[] { (byte)Firmware.Major, (byte)Firmware.Minor, (byte)(Firmware.Build >> 8), (byte)Firmware.Build }
                .Concat(Latin1.GetBytes("Dec 14 2026 00:00:00")).Concat(new byte[24]).ToArray();
            return record[address - VersionAddress];
        }

        private static int StageString(PtyConnection connection, byte[] text)
        {
            var bytes = text.Concat(new byte[] { 0 }).ToArray();
            for (int i = 0; i < bytes.Length; i += Payload)
                connection.Staged.Enqueue(bytes.Skip(i).Concat(new byte[Payload]).Take(Payload).ToArray());
            return text.Length;
        }

        /// <summary>
        /// Stages pairs of 32-bit values as 8-byte items, whole items per block.
        /// </summary>
        private static int StageItems(PtyConnection connection, List<uint> values)
        {
            const int perBlock = Payload / 8;
            for (int i = 0; i < values.Count; i += 2 * perBlock)
            {
                var block = new byte[Payload];
                for (int j = 0; j < 2 * perBlock && i + j < values.Count; j++)
                    Fields.PutU32(block, 4 * j, values[i + j]);
                connection.Staged.Enqueue(block);
            }
            return values.Count / 2;
        }

        private sealed class RefusedException : Exception
        {
            public readonly ushort Code;

            public RefusedException(ushort code)
            {
                Code = code;
            }
        }

        /// <summary>
        /// Reads a request's fields in order: 32-bit values most significant byte first, BCD
        /// digits, dates as year less 2000, month, day, hour, minute.
        /// </summary>
        private sealed class Fields
        {
            private readonly byte[] _buffer;
            private int _pos;

            public Fields(byte[] buffer, int pos)
            {
                _buffer = buffer;
                _pos = pos;
            }

            public byte U8()
            {
                return _buffer[_pos++];
            }

            public uint U32()
            {
                uint res = 0;
                for (int i = 0; i < 4; i++)
                    res = res << 8 | U8();
                return res;
            }

            public long Bcd()
            {
                long res = 0;
                for (int i = 0; i < 4; i++)
                {
                    var b = U8();
                    res = res * 100 + (b >> 4) * 10 + (b & 0x0F);
                }
                return res;
            }

            public long BcdFloatCents()
            {
                int dot = U8();
                return (long)Math.Round(Bcd() * 100m / (decimal)Math.Pow(10, dot), MidpointRounding.AwayFromZero);
            }

            public DateTime Date()
            {
                return new DateTime(2000 + U8(), U8(), U8(), U8(), U8(), 0);
            }

            public static void PutU32(byte[] buffer, int pos, uint value)
            {
                for (int i = 3; i >= 0; i--, value >>= 8)
                    buffer[pos + i] = (byte)value;
            }

            public static void PutDate(byte[] buffer, int pos, DateTime value)
            {
                var parts = new[] { value.Year - 2000, value.Month, value.Day, value.Hour, value.Minute };
                for (int i = 0; i < parts.Length; i++)
                    buffer[pos + i] = (byte)parts[i];
            }
        }
    }
}
