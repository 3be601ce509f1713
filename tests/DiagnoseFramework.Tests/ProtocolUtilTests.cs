/*
 * Checks ProtocolUtil's frame builders against exact hex strings. Each check covers a frame's
 * length byte, addressing and checksum. The last check splits a command container into separate
 * byte arrays.
 */
using System.Linq;
using DiagnoseFramework;
using Xunit;

namespace DiagnoseFramework.Tests
{
    public class ProtocolUtilTests
    {
        private static byte[] Bytes(string hex)
        {
            return StringFunctions.ConvertXMLStringToBytes(hex);
        }

        private static string Hex(byte[] data)
        {
            return StringFunctions.ConvertBytesToHexString(data);
        }

        [Fact]
        public void FramesMessagesWithLengthAndChecksum()
        {
            // The expected last bytes are checksums. DS2 and DS3 use the XOR of the preceding
            // bytes (12^04^00 = 16). Both KWP framings use the low byte of their sum
            // (82+11+F1+1A+80 = 21E, kept as 1E).
            Assert.Equal("12 04 00 16", Hex(ProtocolUtil.BMWDS2FormatMessage(Bytes("00"), 0x12)));
            Assert.Equal("B8 12 F1 01 00 5A", Hex(ProtocolUtil.BMWDS3FormatMessage(Bytes("00"), 0xF1, 0x12)));
            Assert.Equal("04 1A 80 9E", Hex(ProtocolUtil.KWP2000FormatMessageLite(Bytes("1A,80"))));
            Assert.Equal("82 11 F1 1A 80 1E", Hex(ProtocolUtil.KWP2000FormatMessage(0x11, 0xF1, Bytes("1A,80"))));
        }

        [Fact]
        public void LongKwpMessageUsesLengthByte()
        {
            // The 61 data bytes do not fit the format byte, so it becomes a bare 80 followed by a
            // length byte 3D (61). 4 header bytes, 61 data bytes and a checksum give 66.
            var frame = ProtocolUtil.KWP2000FormatMessage(0x11, 0xF1, new byte[61]);
            Assert.Equal("80 11 F1 3D", Hex(frame.Take(4).ToArray()));
            Assert.Equal(66, frame.Length);
            Assert.Equal(0xBF, frame[65]);
        }

        [Fact]
        public void ConvertsCommandContainersToList()
        {
            // A '|' separates commands and ',' separates bytes, so this gives two arrays.
            var list = ProtocolUtil.ConvertCommandContainerToList(StringFunctions.ConvertXMLStringToContainer("10,89|3E"));
            Assert.Equal(new[] {"10 89", "3E"}, list.Select(Hex));
        }
    }
}
