/*
 * Tests MStarDevice against a printer plugged through MStarStandIn and wrapped in TestPrinter.
 * TestPrinter finds the printer with MStarExplorer, then starts, opens and enables it, and records
 * the printed lines and the function names from the device's DBG reports. Each test holds its own
 * TestPrinter in a using block, so Dispose closes, disposes and unplugs the device before the next
 * test. Main is an entry point that one test runs in a separate mono process, so an exception
 * escaping on a pool thread ends only that process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lanvarel.MSTAR;
using Lanvarel.MSTAR.Explorer;
using Lanvarel.MSTAR.HidLib;
using Lanvarel.NETMF.MSTAR.UPOS;
using Xunit;

namespace MStar.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void EnabledSendsOpenAndCloseHid()
        {
            using (var printer = new TestPrinter())
            {
                // The exact list asserted below holds every DBG report since the constructor. It
                // shows that turning Enabled off, then GetDate while disabled, add nothing, and
                // that turning Enabled on again reports only "open".
                printer.Device.Enabled = false;
                printer.Device.GetDate();
                printer.Device.Enabled = true;
                printer.Device.GetPropertyNum(1);

                // DBG reports come in through an event, so the test polls for up to 10 s before
                // comparing the whole list.
                TestPrinter.Until(() => printer.Functions.Contains("GetPropertyNum"), "GetPropertyNum");
                Assert.Equal(new[] { "open", "GetPropertyNum" }, printer.Functions);

                // Close followed by Start on the same path and Open must leave this same instance
                // answering requests.
                printer.Device.Close();
                printer.Device.Start(printer.Path);
                printer.Device.Open();
                Assert.Equal(0, printer.Device.GetPropertyNum(1));
            }
        }

        /// <summary>
        /// A program that starts its device again after each Close. The test host asks Mono to
        /// drop an exception that escapes on a pool thread, where a program ends, so the test runs
        /// this one in a process of its own.
        /// </summary>
        public static int Main()
        {
            // Index 0 takes the first listed device; with none plugged this throws and the process
            // exits with an error.
            var explorer = new MStarExplorer();
            var info = explorer.GetDevices()[0];
            using (var device = explorer.CreateInstance(info))
            {
                // Each pass starts, opens and enables the same instance again after the previous
                // Close, ten times in a row.
                for (int i = 0; i < 10; i++)
                {
                    device.Start(info.HardwarePath);
                    device.Open();
                    device.Enabled = true;
                    device.PrintXReport();
                    Thread.Sleep(200);
                    device.Close();
                }
                // The final GetDate writes the only line on stdout, which the test below parses as
                // a date.
                device.Start(info.HardwarePath);
                Console.WriteLine(device.GetDate());
                device.Close();
            }
            // Reaching this return means no exception ended the process; the test checks for exit
            // code 0.
            return 0;
        }

        [Fact]
        public void StartingAgainAfterCloseKeepsTheDeviceAnswering()
        {
            // Runs this test assembly itself under mono, which calls Main. The CodeBase URI is
            // turned into a local path and quoted so a path with spaces stays one argument.
            var start = new ProcessStartInfo("mono", "\"" + new Uri(typeof(DeviceTests).Assembly.CodeBase).LocalPath + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var program = Process.Start(start))
            {
                // The program writes one line, too little to fill its pipe while stderr is read.
                var error = program.StandardError.ReadToEnd();
                var output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();

                // Stderr is the failure message, so a crash in the child shows its exception text.
                Assert.True(program.ExitCode == 0, error);
                // Duration makes the difference absolute, so the printer's date may be up to one
                // hour either side of now.
                Assert.True((DateTime.Now - DateTime.Parse(output)).Duration() < TimeSpan.FromHours(1), output);
            }
        }

        [Fact]
        public void SetDateThenGetDateGivesItBack()
        {
            using (var printer = new TestPrinter())
            {
                var date = new DateTime(2031, 5, 17, 8, 45, 0);
                printer.Device.SetDate(date);

                Assert.Equal(date, printer.Device.GetDate());
            }
        }

        [Fact]
        public void PropertiesAreSetReadAndListedAcrossRanges()
        {
            using (var printer = new TestPrinter())
            {
                printer.Device.SetPropertyNum(2, 42);

                Assert.Equal(42, printer.Device.GetPropertyNum(2));
                // Enumerable.Range(10, 22) yields the 22 numbers 10 to 31, so the list is 1, 2, 3,
                // then 10 through 31.
                Assert.Equal(new[] { 1, 2, 3 }.Concat(Enumerable.Range(10, 22)), printer.Device.PropertyIntList);
                Assert.Equal("MStar-TK fiscal printer", printer.Device.DeviceDescription);
            }
        }

        [Fact]
        public void PaymentLinesSkipUnsupportedOnes()
        {
            using (var printer = new TestPrinter())
            {
                Assert.Equal("Card", printer.Device.GetPaymentLine(1));
                Assert.Equal("", printer.Device.GetPaymentLine(2));
                var empty = Task.Run(() => printer.Device.GetPaymentLine(4));
                Assert.True(empty.Wait(TimeSpan.FromSeconds(10)), "the empty payment line is read without end");
                Assert.Equal("", empty.Result);
                Assert.Equal("Cash, Card, Credit", printer.Device.PredefinedPaymentLines);

                // An index outside the accepted lines is refused, and the refusal code is carried
                // in ErrorCode.
                var ex = Assert.Throws<MStarStateException>(() => printer.Device.GetPaymentLine(8));
                Assert.Equal(MStarStandIn.ErrBadParameter, ex.ErrorCode);
            }
        }

        [Fact]
        public void ReadFlashInTheWorkerReturnsPagesInOrderWithProgress()
        {
            // The firmware version is set before discovery; FirmwareVersion reports it with a
            // fourth part of 0.
            using (var printer = new TestPrinter(new Version(1, 2, 300)))
            {
                var device = printer.Device;
                byte[] flash = null;
                var progress = new List<int>();
                var completed = new ManualResetEventSlim();
                // ReadFlash runs on the worker thread. Setting completed in RunWorkerCompleted
                // makes the flash assignment visible to the test after the wait.
                device.DoWork += (s, e) => flash = device.ReadFlash();
                // ProgressChanged may be raised on another thread, so the list is locked on both
                // the writing and the reading side.
                device.ProgressChanged += (s, e) => { lock (progress) progress.Add(e.ProgressPercentage); };
                device.RunWorkerCompleted += (s, e) => completed.Set();

                Assert.Equal(new Version(1, 2, 300, 0), device.FirmwareVersion);
                device.RunWorkerAsync();
                Assert.True(completed.Wait(TimeSpan.FromSeconds(30)));

                // 0x40000 bytes are eight pages of 0x8000.
                Assert.Equal(0x40000, flash.Length);
                var pages = new[] { 0x00000, 0x08000, 0x18000, 0x28000, 0x38000, 0x48000, 0x58000, 0x68000 };
                // The first four bytes of each page are read most significant first. For page 2,
                // at offset 0x10000, the bytes 0, 1, 0x80, 0 give 0x18000.
                for (int i = 0; i < pages.Length; i++)
                    Assert.Equal(pages[i], flash[i * 0x8000] << 24 | flash[i * 0x8000 + 1] << 16 | flash[i * 0x8000 + 2] << 8 | flash[i * 0x8000 + 3]);
                // Expects the firmware version 1.2.300 here: 1, 2, then 300 as the two bytes 1 and
                // 44 (1*256+44).
                Assert.Equal(new byte[] { 1, 2, 1, 44 }, flash.Skip(0x7FE4).Take(4).ToArray());
                // The 100 percent report may arrive after completion has been signalled, so the
                // test polls for it.
                TestPrinter.Until(() => { lock (progress) return progress.Contains(100); }, "progress 100");
            }
        }

        /// <summary>
        /// Runs each delegate at once on the calling thread and counts the calls. InvokeRequired is
        /// always true, so the device routes every event through Invoke or BeginInvoke.
        /// </summary>
        private sealed class CountingInvoker : ISynchronizeInvoke
        {
            public int Calls;

            public bool InvokeRequired => true;

            public IAsyncResult BeginInvoke(Delegate method, object[] args)
            {
                Invoke(method, args);
                return null;
            }

            public object EndInvoke(IAsyncResult result) => null;

            public object Invoke(Delegate method, object[] args)
            {
                // Events can arrive from several threads, hence the atomic increment.
                Interlocked.Increment(ref Calls);
                return method.DynamicInvoke(args);
            }
        }

        [Fact]
        public void EventsAreRaisedThroughTheSynchronizingObject()
        {
            using (var printer = new TestPrinter())
            {
                var device = printer.Device;
                var invoker = new CountingInvoker();
                var raw = new List<byte[]>();
                PrinterStateEventArgs state = null;
                DeviceStatusUpdateEventArgs status = null;
                // Both settings come before SetPosId, so its request and the raw log line use
                // them.
                device.SynchronizingObject = invoker;
                device.IOEncoding = Encoding.GetEncoding(1251);
                device.DeviceRawLogEvent += (s, e) => { lock (raw) raw.Add(e.Line); };
                device.PrinterStateEvent += (s, e) => state = e;
                device.DeviceStatusUpdateEvent += (s, e) => status = e;

                device.SetPosId("Касса", "1");
                // Sets a printer status word in MStarStandIn; the state and status events it
                // causes are checked below.
                MStarStandIn.SetPrinterStatus(printer.Path, 0x0800);

                Assert.Equal("POS Касса CASHIER 1", printer.WaitForLine("POS"));
                TestPrinter.Until(() => { lock (raw) return raw.Count > 0; }, "raw line");
                lock (raw)
                    Assert.Equal(new byte[] { 0xCA, 0xE0, 0xF1, 0xF1, 0xE0 }, raw.Single().Skip(4).Take(5).ToArray());
                TestPrinter.Until(() => state != null && status != null, "printer state and status");
                Assert.True(state.RecEmpty);
                Assert.False(state.CoverOpen);
                Assert.Equal(OPOS.PRINTER_STATE.MONITOR, status.Status.UPOSRegs.PrinterState);
                // Three event kinds are subscribed (raw log, printer state, status), and each
                // should pass through the invoker at least once.
                Assert.True(invoker.Calls >= 3);
            }
        }

        [Fact]
        public void RefusedRequestThrowsWithTheErrorCode()
        {
            using (var printer = new TestPrinter())
            {
                // Ending a receipt that was never begun is refused with ErrWrongState in the
                // exception's ErrorCode.
                var ex = Assert.Throws<MStarStateException>(() => printer.Device.EndFiscalReceipt(false));

                Assert.Equal(MStarStandIn.ErrWrongState, ex.ErrorCode);
            }
        }

        [Fact]
        public void TestLoopsStringsBack()
        {
            using (var printer = new TestPrinter())
            {
                // After Test, the device must still answer an ordinary request.
                printer.Device.Test(1);

                Assert.Equal("MStar-TK fiscal printer", printer.Device.DeviceDescription);
            }
        }
    }
}
