/*
 * Checks StringFunctions' conversions with fixed inputs: hex text, integers of both byte orders,
 * fault codes, BCD, ASCII and VIN text, and cleanup of strings. One test saves and reads back a
 * list of numbers through the current user's registry. Every byte array is built with the same
 * comma-separated hex parser that the hex tests themselves cover.
 */
using System.Linq;
using System.Text;
using Xunit;

namespace DiagnoseFramework.Tests
{
    public class StringFunctionsTests
    {
        private static byte[] Bytes(string hex)
        {
            return StringFunctions.ConvertXMLStringToBytes(hex);
        }

        [Fact]
        public void ConvertsBetweenBytesAndText()
        {
            // Empty entries from the trailing comma are dropped, and "A" is padded to "0A".
            Assert.Equal("10 89 0A", StringFunctions.ConvertBytesToHexString(Bytes("10,89,A,")));
            Assert.Equal("0A", StringFunctions.ConvertByteToHexString(10));
            // With true the bytes are read most significant first (0x01*256 + 0x02 = 258). With
            // false the two bytes land reversed in the top half of the value, not right-aligned.
            Assert.Equal(258u, StringFunctions.ConvertBytestoUint(Bytes("01,02"), true));
            Assert.Equal(0x02010000u, StringFunctions.ConvertBytestoUint(Bytes("01,02"), false));
            // The four bytes are read as a signed big-endian value, so FF FF FF FE gives -2.
            Assert.Equal(-2, StringFunctions.ConvertBytestoInt(Bytes("FF,FF,FF,FE"), true));
            Assert.Equal(0x3412, StringFunctions.SwitchEndianUInt16(0x1234));
            // The top two bits of 0x41 (01) select the letter C, the next two (00) give the digit
            // 0, and the remaining bits give 123. The top bits 00 of 0x0123 give P.
            Assert.Equal("C0123", StringFunctions.ConvertBytesToPCode(Bytes("41,23")));
            Assert.Equal("P0123", StringFunctions.ConvertUintToPCode(0x0123));
            Assert.Equal("1234", StringFunctions.ConvertBytesToBCD(Bytes("12,34")));
            // Spaces and control or non-ASCII characters are dropped, and letters and digits are
            // kept.
            Assert.Equal("AB12", StringFunctions.RemoveGarbageChars("A B\u000112\u00FF"));
            Assert.Equal("997.618.105.01", StringFunctions.FormatPorschePartNum("99761810501"));
            Assert.Equal("EF", StringFunctions.Right("ABCDEF", 2));
            // Removing the header drops the three header bytes, the first data byte 5A and the
            // checksum CC, leaving 1A 80.
            Assert.Equal("1A 80", StringFunctions.ConvertBytesToHexString(
                StringFunctions.RemoveResponseHeaderKwp2000(Bytes("83,F1,11,5A,1A,80,CC"))));
        }

        // In the run's own registry: registry.runsettings points HOME, where Mono keeps the
        // current user's registry, at the output folder.
        [Fact]
        public void FolderValuesRoundTripThroughRegistry()
        {
            const string subKey = "DiagnoseFrameworkTests";
            // The second save must replace the first, not add to it. The read order is not fixed,
            // which is why the values are sorted before comparing.
            StringFunctions.SaveFolderValues(subKey, new[] {1, 2});
            StringFunctions.SaveFolderValues(subKey, new[] {7, 40000});
            Assert.Equal(new[] {7, 40000}, StringFunctions.GetFolderValues(subKey).OrderBy(v => v));
            // Saving an empty array leaves nothing to read back.
            StringFunctions.SaveFolderValues(subKey, new int[0]);
            Assert.Empty(StringFunctions.GetFolderValues(subKey));
        }

        [Fact]
        public void KubotaPCodeRoundTrips()
        {
            // 0x5A splits into the C and 1 selections and the digit A, and the second byte gives
            // 01. PCodeToByteCode turns the code back into the same two bytes.
            Assert.Equal("C1A01", StringFunctions.KubotaPCode(Bytes("5A,01")));
            Assert.Equal("5A 01", StringFunctions.ConvertBytesToHexString(StringFunctions.PCodeToByteCode("C1A01")));
        }

        [Theory]
        [InlineData(0x01, 3, false)]
        [InlineData(0x80, 8, true)]
        public void IsBitSetReadsOneBit(int data, int position, bool expected)
        {
            Assert.Equal(expected, StringFunctions.IsBitSet((byte) data, position));
        }

        [Theory]
        [InlineData(149, 100, 100)]
        [InlineData(150, 100, 200)]
        public void RoundsToNearest(int value, int nearest, int expected)
        {
            Assert.Equal(expected, StringFunctions.RoundToNearest(value, nearest));
        }

        [Fact]
        public void AsciiConversionsKeepPlusSign()
        {
            var bytes = Encoding.ASCII.GetBytes("WB+AGE-1234");
            Assert.Equal("WB+AGE-1234", StringFunctions.BytesToAscii(bytes));
            // Reads 5 characters starting at index 2.
            Assert.Equal("+AGE-", StringFunctions.ConvertBytesToAsciiString(bytes, 2, 5));
            var vin = new byte[] {0, 0, 0x2B, 0x41, 0x12, 0x34, 0x56};
            Assert.Equal("+A12345", StringFunctions.ConvertBytesToVin(vin, 4, 3));
            // The same array gives the same VIN through both methods.
            Assert.Equal("+A12345", StringFunctions.ConvertBytesToVINDS2(vin));
        }

        [Fact]
        public void ConversionsGiveTheirNamedResult()
        {
            Assert.Equal(0x1234, StringFunctions.ConvertBytesToInt(Bytes("34,12")));
            Assert.Equal("AA BB", StringFunctions.ConvertBytesToHexString(StringFunctions.ConvertOptionValue("AA BB", "&hh")));
            // Each value becomes four hex digits followed by a space, including after the last
            // one.
            Assert.Equal("00FF 1234 ", StringFunctions.ConvertUint16SToHexString(new ushort[] {0xFF, 0x1234}));
            Assert.Equal("Negative Response 0x89", StringFunctions.ErrorMeaning(0x89));
            // Each nibble is read as a decimal digit, so 0x12 gives 12. A nibble above 9, as in
            // 0x1A, gives 0.
            Assert.Equal(12u, StringFunctions.ConvertFCByteToInt(0x12));
            Assert.Equal(0u, StringFunctions.ConvertFCByteToInt(0x1A));
        }
    }
}
