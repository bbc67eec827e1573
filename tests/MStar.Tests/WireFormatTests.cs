/*
 * Checks the bytes that MStarConst records, BCD numbers and swapped integers take when serialised.
 * Bytes sizes a value with Marshal.SizeOf, serialises it with RawSerialiser.RawSerializeEx and can
 * drop leading bytes. The assembly attribute turns off parallel runs for every test class in this
 * assembly, so tests sharing MStarStandIn, the registry and the logger run one at a time.
 */
using System;
using System.Linq;
using Lanvarel.MSTAR;
using Lanvarel.NETMF.MSTAR;
using Xunit;
using static Lanvarel.NETMF.MSTAR.MStarConst;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MStar.Tests
{
    public class WireFormatTests
    {
        private static byte[] Bytes(object value, int skip = 0)
        {
            var size = System.Runtime.InteropServices.Marshal.SizeOf(value);
            return RawSerialiser.RawSerializeEx(value, size).Skip(skip).ToArray();
        }

        [Fact]
        public void BcdUintPacksDigitsMostSignificantFirst()
        {
            // With two places, 12.345 becomes 1235: the half is rounded up, and the digits sit
            // right-aligned in four bytes.
            Assert.Equal(new byte[] { 0x00, 0x00, 0x12, 0x35 }, Bytes(new BcdUint(12.345m, 2)));
            Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0x78 }, Bytes(new BcdUint(12345678)));
        }

        [Fact]
        public void BcdFloatKeepsPlacesThatFitEightDigits()
        {
            var simple = new BcdFloat(12.5m);
            // In both cases the first byte is 1, matching the one decimal place kept.
            Assert.Equal(new byte[] { 0x01, 0x00, 0x00, 0x01, 0x25 }, Bytes(simple));
            Assert.Equal(12.5m, simple.ToDecimal());

            var wide = new BcdFloat(1234567.891m);
            // 1234567.891 has seven whole digits, so eight digits leave one place, rounded to
            // 1234567.9.
            Assert.Equal(new byte[] { 0x01, 0x12, 0x34, 0x56, 0x79 }, Bytes(wide));
            Assert.Equal(1234567.9m, wide.ToDecimal());
        }

        [Fact]
        public void SwappedIntegersStoreMostSignificantByteFirst()
        {
            // Implicit conversions from plain integers build the swapped types, and casts read
            // them back.
            SwUlong ulongValue = 0x01020304;
            SwUshort ushortValue = (ushort)0x0102;
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, Bytes(ulongValue));
            Assert.Equal(new byte[] { 1, 2 }, Bytes(ushortValue));
            Assert.Equal(0x01020304, (int)ulongValue);
            Assert.Equal(0x0102, (ushort)ushortValue);
        }

        [Fact]
        public void RequestMasksItsNonEmptyStringsAndVoidFlag()
        {
            var req = new MSTARTK_STACK_printRecItem(new BcdUint(1), new BcdUint(1), 1, new BcdUint(1), new[] { "Bread", "" });
            // Rc is 2 both before and after IsVoid is toggled, so the void flag is kept apart from
            // it.
            Assert.Equal(2, req.Rc);
            Assert.False(req.IsVoid);

            req.IsVoid = true;
            // With IsVoid set, the fourth byte is 0x80 and the seventh is still Rc, 2.
            Assert.Equal(new byte[] { 1, 1, (byte)MSTAR_TK_OPOS_FN_CODE.printRecItem, 0x80, 0, 0, 2 }, Bytes(req).Take(7).ToArray());
            req.IsVoid = false;
            Assert.Equal(2, req.Rc);
        }

        [Fact]
        public void DateRecordKeepsYearLess2000()
        {
            var date = new DateTime(2026, 12, 14, 9, 30, 0);
            // Seven header bytes are skipped. The year is stored less 2000 in one byte, then
            // month, day, hour and minute.
            Assert.Equal(new byte[] { 26, 12, 14, 9, 30 }, Bytes(new MSTARTK_STACK_setDate(date), 7));
            // A getDate record built from a DateTime gives the same value back through Date.
            Assert.Equal(date, new MSTARTK_STACK_getDate(date).Date);
        }
    }
}
