using System;
using System.Threading;
using Lanvarel.MSTAR;
using Lanvarel.MSTAR.Explorer;

namespace Receipt
{
    /// <summary>
    /// Finds the first printer, prints a receipt and an X report on it, and shows each line
    /// the printer prints.
    /// </summary>
    internal static class Program
    {
        private static int Main()
        {
            var explorer = new MStarExplorer();
            var devices = explorer.GetDevices();
            if (devices.Count == 0)
            {
                Console.WriteLine("No printer found.");
                return 1;
            }
            var info = devices[0];
            Console.WriteLine("Printer at " + info.HardwarePath);

            using (var device = explorer.CreateInstance(info))
            {
                device.DeviceLogEvent += (sender, e) => Console.WriteLine("  | " + e.Line);
                device.Start(info.HardwarePath);
                device.Open();
                device.QuantityDecimalDot = 3;
                device.Enabled = true;
                Console.WriteLine("Firmware: " + device.FirmwareVersion);
                Console.WriteLine("Payment lines: " + device.PredefinedPaymentLines);

                device.BeginFiscalReceipt(true);
                device.PrintRecItem("Bread", 2.40m, 2, 1, 1.20m, "pc");
                device.PrintRecItem("Milk", 1.20m, 1.5m, 1, 0.80m, "l");
                device.PrintRecItemVoid("Milk", 1.20m, 1, 1, 0.80m, "l");
                device.PrintRecSubtotal(2.40m);
                device.PrintRecTotal(2.40m, 5.00m, "0");
                device.EndFiscalReceipt(false);
                device.PrintXReport();

                // The printed lines come as input reports after each request: let the last arrive.
                Thread.Sleep(500);
                device.Close();
            }
            return 0;
        }
    }
}
