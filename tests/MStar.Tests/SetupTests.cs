/*
 * Checks receipt extras, header and trailer setup, VAT groups and report selection through
 * MStarDevice. Each test uses a fresh TestPrinter, and results are read from printed lines with
 * WaitForLine, which returns the first line starting with its text. Refusals come back as
 * MStarStateException with an MStarStandIn error code.
 */
using System;
using System.Linq;
using Lanvarel.MSTAR;
using Lanvarel.MSTAR.HidLib;
using Xunit;

namespace MStar.Tests
{
    public class SetupTests
    {
        [Fact]
        public void ReceiptExtrasPrintAndAdjustTheTotal()
        {
            using (var printer = new TestPrinter())
            {
                var d = printer.Device;
                d.BeginFiscalReceipt(false);
                d.PrintRecItem("Cheese", 10.00m, 1m, 1, 10.00m, "");
                d.PrintRecMessage("Thank you");
                d.PrintRecNotPaid("Voucher", 1.00m);
                // The adjustment and its void cancel out, so the subtotal is 10.00 less the 1.00
                // not paid, 9.00.
                d.PrintRecSubtotalAdjustment(1, "Club", 0.50m);
                d.PrintRecSubtotalAdjustVoid(1, 0.50m);
                d.PrintRecTaxId("TX-1");
                d.PrintRecSubtotal(9.00m);

                printer.WaitForLine("Thank you");
                Assert.Equal("Voucher NOT PAID 1.00", printer.WaitForLine("Voucher"));
                // The subtotal adjustment prints as a negative amount.
                Assert.Equal("Club -0.50", printer.WaitForLine("Club"));
                Assert.Equal("VOID 0.50", printer.WaitForLine("VOID"));
                printer.WaitForLine("TAX ID TX-1");
                Assert.Equal("SUBTOTAL 9.00", printer.WaitForLine("SUBTOTAL"));
            }
        }

        [Fact]
        public void SetupShowsOnReceiptsAndReports()
        {
            using (var printer = new TestPrinter())
            {
                var d = printer.Device;
                d.SetHeaderLine(1, "Corner Shop", true);
                d.SetHeaderLine(2, "Main Street 1", false);
                d.SetTrailerLine(1, "Goodbye", false);
                d.SetStoreFiscalId("ST-7");
                d.SetCurrency(978);
                d.BeginFiscalReceipt(true);
                d.EndFiscalReceipt(false);
                d.PrintXReport();

                // Each WaitForLine finds its own first match, so this compares each line's text,
                // not the order in which they printed.
                Assert.Equal(new[] { "(DW) Corner Shop", "Main Street 1", "RECEIPT #1", "Goodbye", "END OF RECEIPT #1" },
                             new[] { printer.WaitForLine("(DW)"), printer.WaitForLine("Main"), printer.WaitForLine("RECEIPT #"),
                                     printer.WaitForLine("Goodbye"), printer.WaitForLine("END") });
                // Store id and currency are printed in the X report that follows the receipt.
                printer.WaitForLine("STORE ST-7");
                printer.WaitForLine("CURRENCY 978");
            }
        }

        [Fact]
        public void VatRateCountsFromSetVatTable()
        {
            using (var printer = new TestPrinter())
            {
                var d = printer.Device;
                d.VerifyItem("Bread", 1);
                // VAT group 1 is accepted from the start, and group 9 is unknown with
                // ErrUnknownVat.
                Assert.Equal(MStarStandIn.ErrUnknownVat, Assert.Throws<MStarStateException>(() => d.VerifyItem("Bread", 9)).ErrorCode);

                d.SetVatValue(9, "5.5");
                // SetVatValue alone does not make group 9 usable; it is accepted only after
                // SetVatTable.
                Assert.Throws<MStarStateException>(() => d.VerifyItem("Bread", 9));
                d.SetVatTable();
                d.VerifyItem("Bread", 9);
            }
        }

        [Fact]
        public void PrintReportSelectsZReportsByNumberOrDate()
        {
            using (var printer = new TestPrinter())
            {
                var d = printer.Device;
                d.SetDate(new DateTime(2030, 1, 1, 10, 0, 0));
                d.PrintZReport();
                d.SetDate(new DateTime(2030, 1, 2, 10, 0, 0));
                d.PrintZReport();
                // Type 1 selects Z reports by number range, here from 2 to 2. Type 2 selects them
                // by time range, in strings of day, month, year, hour, minute covering the first
                // day.
                d.PrintReport(1, "2", "2");
                d.PrintReport(2, "010120300000", "010120302359");

                // The last four of the 12 lines are the two selections; the eight lines before
                // them come earlier.
                TestPrinter.Until(() => printer.Lines.Length == 12, "two reports");
                Assert.Equal(new[] { "REPORT", "Z REPORT #2 02.01.2030 10:00 RECEIPTS 0 TOTAL 0.00",
                                     "REPORT", "Z REPORT #1 01.01.2030 10:00 RECEIPTS 0 TOTAL 0.00" }, printer.Lines.Skip(8));
            }
        }
    }
}
