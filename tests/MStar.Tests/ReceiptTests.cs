/*
 * Drives fiscal receipts, voids and X/Z reports through MStarDevice and reads the results from the
 * lines the printer prints. Each test runs on a fresh TestPrinter. WaitForLine returns the first
 * printed line that starts with the given text, waiting up to 10 s, so each assertion checks the
 * first occurrence. Counts of repeated lines are polled with TestPrinter.Until, since lines arrive
 * by event. Refusals surface as MStarStateException whose ErrorCode is compared with the
 * MStarStandIn constants.
 */
using System;
using System.Linq;
using Lanvarel.MSTAR;
using Lanvarel.MSTAR.HidLib;
using Lanvarel.NETMF.MSTAR.UPOS;
using Xunit;

namespace MStar.Tests
{
    public class ReceiptTests
    {
        [Fact]
        public void FiscalReceiptKeepsItsTotalAndPrintsADuplicate()
        {
            using (var printer = new TestPrinter())
            {
                var d = printer.Device;
                // Three decimal places for quantities: 2 prints as 2.000 and 1.5 as 1.500.
                d.QuantityDecimalDot = 3;
                d.BeginFiscalReceipt(true);
                d.PrintRecItem("Bread", 5.00m, 2, 1, 2.50m, "pc");
                d.PrintRecItem("Milk", 3.00m, 1.5m, 1, 2.00m, "l");
                // Each void below follows the line it cancels.
                d.PrintRecItemVoid("Milk", 3.00m, 1, 1, 2.00m, "l");
                d.PrintRecItemAdjustment(1, "Discount", 0.50m, 1);
                d.PrintRecItemAdjustmentVoid(1, "Discount", 0.50m, 1);
                d.PrintRecItemFuel("Diesel", 10.00m, 5, 1, 2.00m, "l", 0.30m, "Excise");
                d.PrintRecItemFuelVoid("Diesel", 10.00m, 1, 0.30m);
                d.PrintRecRefund("Bottle", 1.00m, 1);
                d.PrintRecRefundVoid("Bottle", 1.00m, 1);
                d.PrintRecCash(2.00m);
                d.PrintRecSubtotal(7.00m);
                // 10.00 paid against a total of 7.00 gives the CHANGE 3.00 line checked below.
                d.PrintRecTotal(7.00m, 10.00m, "0");
                d.EndFiscalReceipt(false);
                // The duplicate prints the receipt again, so the CHANGE line must appear twice in
                // all.
                d.PrintDuplicateReceipt();

                // Bread, Milk and the later lines are read only after the duplicate's header has
                // printed.
                printer.WaitForLine("DUPLICATE");
                Assert.Equal("Bread 2.000 pc x 2.50 = 5.00", printer.WaitForLine("Bread"));
                Assert.Equal("Milk 1.500 l x 2.00 = 3.00", printer.WaitForLine("Milk"));
                Assert.Equal("SUBTOTAL 7.00", printer.WaitForLine("SUBTOTAL"));
                Assert.Equal("CHANGE 3.00", printer.WaitForLine("CHANGE"));
                printer.WaitForLine("END OF RECEIPT #1");
                TestPrinter.Until(() => printer.Lines.Count(l => l == "CHANGE 3.00") == 2, "the duplicate's lines");
            }
        }

        [Theory]
        [InlineData(50, "printRecTotal")]
        [InlineData(51, "printRecTotal51")]
        public void PrintRecTotalSendsTheLayoutOfTheFirmware(int build, string function)
        {
            using (var printer = new TestPrinter(new Version(1, 0, build)))
            {
                printer.Device.BeginFiscalReceipt(false);
                printer.Device.PrintRecItem("Tea", 1.25m, 1m, 1, 1.25m, "");
                printer.Device.PrintRecTotal(1.25m, 1.25m, "1");

                // Payment description "1" prints as Card, the same name GetPaymentLine(1) returns.
                Assert.Equal("Card 1.25", printer.WaitForLine("Card"));
                TestPrinter.Until(() => printer.Functions.Contains(function), function);
            }
        }

        [Fact]
        public void VoidedReceiptEndsUnpaidAndCountsAsVoided()
        {
            using (var printer = new TestPrinter())
            {
                printer.Device.BeginFiscalReceipt(false);
                printer.Device.PrintRecItem("Tea", 1.25m, 1m, 1, 1.25m, "");
                // After PrintRecVoid, EndFiscalReceipt is accepted without any payment.
                printer.Device.PrintRecVoid("Customer left");
                printer.Device.EndFiscalReceipt(false);
                printer.Device.PrintXReport();

                printer.WaitForLine("Customer left");
                // The X report counts the voided receipt apart from completed receipts, which stay
                // at 0.
                Assert.Equal("VOIDED 1", printer.WaitForLine("VOIDED"));
                Assert.Equal("RECEIPTS 0", printer.WaitForLine("RECEIPTS"));
            }
        }

        [Fact]
        public void ZReportClosesTheDay()
        {
            using (var printer = new TestPrinter())
            {
                var d = printer.Device;
                d.BeginFiscalReceipt(false);
                d.PrintRecItem("Tea", 1.25m, 1m, 1, 1.25m, "");
                d.PrintRecTotal(1.25m, 1.25m, "0");
                d.EndFiscalReceipt(false);
                d.PrintXReport();
                d.PrintZReport();
                d.PrintXReport();

                printer.WaitForLine("Z REPORT #1");
                // Waits until the second X report has printed its TOTAL line, so all four TOTAL
                // lines exist before they are compared.
                TestPrinter.Until(() => printer.Lines.Count(l => l.StartsWith("X REPORT")) == 2 && printer.Lines.Last().StartsWith("TOTAL"), "second X report");
                // The last TOTAL, from the X report after the Z report, reads 0.00, so the Z
                // report cleared the day's sum.
                Assert.Equal(new[] { "TOTAL 1.25", "TOTAL 1.25", "TOTAL 1.25", "TOTAL 0.00" }, printer.Lines.Where(l => l.StartsWith("TOTAL ")).ToArray());
            }
        }

        [Fact]
        public void PrinterControlResetsClearsAndEndsNonFiscal()
        {
            using (var printer = new TestPrinter())
            {
                var d = printer.Device;
                DeviceStatusUpdateEventArgs status = null;
                d.DeviceStatusUpdateEvent += (s, e) => status = e;
                d.BeginFiscalReceipt(false);
                // Resetting cancels the open receipt, so the second BeginFiscalReceipt is
                // accepted.
                d.ResetPrinter();
                d.BeginFiscalReceipt(false);
                // Ending a non-fiscal document while a fiscal receipt is open is refused, and the
                // refusal also shows as ILLEGAL in the status event.
                Assert.Throws<MStarStateException>(() => d.EndNonFiscal());
                // status stays null until the first status event, hence the null-conditional
                // access.
                TestPrinter.Until(() => status?.Status.UPOSRegs.ResultCode == OPOS.ERROR_CODE.ILLEGAL, "refusal in status");
                // ClearError brings the result code in the status back to SUCCESS.
                d.ClearError();
                TestPrinter.Until(() => status?.Status.UPOSRegs.ResultCode == OPOS.ERROR_CODE.SUCCESS, "cleared status");
                d.ResetPrinter();
                d.EndNonFiscal();

                printer.WaitForLine("RECEIPT CANCELLED");
                printer.WaitForLine("END OF NON-FISCAL DOCUMENT");
            }
        }

        [Fact]
        public void PrinterRefusesWhatIsOutOfOrder()
        {
            using (var printer = new TestPrinter())
            {
                var d = printer.Device;
                // An item before any receipt is begun is refused with ErrWrongState.
                Assert.Equal(MStarStandIn.ErrWrongState, Assert.Throws<MStarStateException>(() => d.PrintRecItem("Pear", 1.10m, 1m, 1, 1.10m, "pc")).ErrorCode);
                d.BeginFiscalReceipt(false);
                d.PrintRecItem("Tea", 1m, 1m, 1, 1m, "");
                // Waits until the item has printed before trying to end the receipt.
                printer.WaitForLine("Tea ");
                // A receipt with items and no total is refused with ErrNotPaid. A Z report while
                // it is still open is refused with ErrWrongState.
                Assert.Equal(MStarStandIn.ErrNotPaid, Assert.Throws<MStarStateException>(() => d.EndFiscalReceipt(false)).ErrorCode);
                Assert.Equal(MStarStandIn.ErrWrongState, Assert.Throws<MStarStateException>(() => d.PrintZReport()).ErrorCode);
            }
        }
    }
}
