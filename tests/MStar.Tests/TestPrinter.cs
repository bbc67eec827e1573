using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Lanvarel.MSTAR;
using Lanvarel.MSTAR.Explorer;
using Lanvarel.MSTAR.HidLib;

namespace MStar.Tests
{
    /// <summary>
    /// A freshly plugged simulated printer, found, started and opened as a program does, with
    /// the lines it prints.
    /// </summary>
    internal sealed class TestPrinter : IDisposable
    {
        public readonly string Path;
        public readonly MStarExplorer Explorer = new MStarExplorer();
        public readonly MStarDevice Device;
        private readonly List<string> _lines = new List<string>();
        private readonly List<string> _functions = new List<string>();

        /// <summary>
        /// Mono runs each RegisterWaitForSingleObject wait on a pool worker, every device keeps
        /// one until it is disposed, and the pool adds workers slowly: without a higher
        /// minimum, reads and timers wait seconds for a worker.
        /// </summary>
        static TestPrinter()
        {
            ThreadPool.SetMinThreads(200, 200);
        }

        public TestPrinter(Version firmware = null)
        {
            Path = MStarStandIn.Plug(MStarStandIn.DefaultHardwareId);
            if (firmware != null)
                MStarStandIn.SetFirmwareVersion(Path, firmware);
            Explorer.Refresh();
            var info = Explorer.GetDevices().Cast<DeviceInfo>().Single(i => i.HardwarePath == Path);
            Device = Explorer.CreateInstance(info);
            Device.DeviceLogEvent += (s, e) => { lock (_lines) _lines.Add(e.Line); };
            Device.DeviceRawDbgEvent += (s, e) => { lock (_functions) _functions.Add(Encoding.ASCII.GetString(e.Line).TrimEnd('\0')); };
            Device.Start(info.HardwarePath);
            Device.Open();
            Device.Enabled = true;
        }

        public string[] Lines
        {
            get { lock (_lines) return _lines.ToArray(); }
        }

        /// <summary>
        /// Waits for a printed line that starts with the text.
        /// </summary>
        public string WaitForLine(string text)
        {
            string line = null;
            Until(() => (line = Lines.FirstOrDefault(l => l.StartsWith(text))) != null, text);
            return line;
        }

        /// <summary>
        /// The functions the printer reported handling, from its DBG reports.
        /// </summary>
        public string[] Functions
        {
            get { lock (_functions) return _functions.ToArray(); }
        }

        public static void Until(Func<bool> condition, string what)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(10))
                    throw new TimeoutException("Waited in vain for " + what);
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            Device.Close();
            Device.Dispose();
            MStarStandIn.Unplug(Path);
        }
    }
}
