/*
 * Checks that Calcs turns raw reply bytes into display text. It covers the generic formula path,
 * the signed variants, bit flags, rounding, reply trimming and several make-specific decoders. Raw
 * inputs are comma-separated hex pairs parsed by StringFunctions.ConvertXMLStringToBytes, and
 * every expectation is an exact string.
 */
using Xunit;

namespace DiagnoseFramework.Tests
{
    public class CalcsTests
    {
        /// <summary>
        /// Length is always taken from the parsed bytes, so each case gives only the hex text. The
        /// other fields default to zero so that a case sets only what it tests.
        /// </summary>
        private static ActualValues Value(string raw, double a = 0, double b = 0, double c = 0, int digits = 0,
            int formula = 0, byte mask = 0)
        {
            var bytes = StringFunctions.ConvertXMLStringToBytes(raw);
            return new ActualValues
            {
                RawValue = bytes, Length = bytes.Length, DataA = a, DataB = b, DataC = c, RoundingDigits = digits,
                FormulaType = formula, Mask = mask
            };
        }

        [Theory]
        [InlineData("0F,A0", 0.25, -40, 10, 2, 0, 0, "96.00")]
        [InlineData("F3", 0, 0, 0, 0, 0, 0x0F, "3")]
        [InlineData("41,42,31,00", 0, 0, 0, 0, 500, 0, "AB1")]
        [InlineData("12,AB", 0, 0, 0, 0, 501, 0, "12 AB")]
        public void CalculatesActualValue(string raw, double a, double b, double c, int digits, int formula, int mask,
            string expected)
        {
            // The mask arrives as int because InlineData gives 0x0F as an int literal; it is
            // narrowed to byte here.
            Assert.Equal(expected, Calcs.CalculateActualValue(Value(raw, a, b, c, digits, formula, (byte) mask)));
        }

        [Fact]
        public void SignedFormsAndBitValues()
        {
            // The same bytes FF FE read as unsigned 16-bit give 65534 (0xFFFE). The next line
            // expects the two's-complement reading, -2, from the other variant.
            Assert.Equal("65534", Calcs.CalculateActualValue(Value("FF,FE", formula: 2)));
            Assert.Equal("-2", Calcs.CalculateActualValueBMW(Value("FF,FE", formula: 2)));
            Assert.Equal("-1", Calcs.CalculateActualValueFerrariMe73(Value("FF")));
            // 0x08 is 1 << 3, so bit 3 is set and the BitSet text "On" is expected.
            var bit = Value("08");
            bit.BitPos = 3;
            bit.BitSet = "On";
            bit.BitOff = "Off";
            // Only one identifier is taken; UDS allows one 22 request to list several, but here
            // any bytes after the first identifier are ignored.
            Assert.Equal("On", Calcs.CalculateActualValue(bit));
        }

        [Theory]
        [InlineData("61,01,AA,BB", 2, "AA BB")]
        [InlineData("7F", 2, "")]
        public void RemovesResponseByLength(string reply, int length, string expected)
        {
            // A lone 7F with length 2 is expected to give an empty result rather than an error.
            Assert.Equal(expected, StringFunctions.ConvertBytesToHexString(
                Calcs.RemoveResponseByLength(StringFunctions.ConvertXMLStringToBytes(reply), length)));
        }

        [Fact]
        public void RoundsAndDecodesReplies()
        {
            // 255 × 0.39215687 is about 100.000002, which is expected as "100.0" at one digit.
            Assert.Equal("100.0", Calcs.RoundOff(255 * 0.39215687, 1));
            Assert.Equal("12.50", Calcs.RoundOff(12.5, 2));
            // A whole value loses its decimals ("25"), while 4/3 keeps two ("1.33").
            Assert.Equal("25", Calcs.RoundOffInt(25.0, 2));
            Assert.Equal("1.33", Calcs.RoundOffInt(4 / 3d, 2));
            // 0x0102 is 258, 0x00000E10 is 3600 and 0x010000 is 65536.
            Assert.Equal("258", Calcs.CalcSDIOdometer(new byte[] {0x01, 0x02}));
            Assert.Equal("60.0", Calcs.CalcSDIOperatingHours(new byte[] {0x00, 0x00, 0x0E, 0x10}));
            Assert.Equal("65536", Calcs.CalcOdometer3Byte(new byte[] {0x01, 0x00, 0x00}));
            Assert.Equal("3 258", Calcs.CalcPorscheOverRev(new byte[] {0x5A, 0x00, 0x03, 0x01, 0x02}, 1, 4));
            // 0x44 is ASCII "D".
            Assert.Equal("D", Calcs.CalcPorscheCountry(new byte[] {0x44, 0x00}));
            Assert.Equal("1234", Calcs.CalcPorscheOrderNum(new byte[] {0x12, 0x34}));
            var adaptData = string.Empty;
            // 0x0203 is 515, and the bytes after the first come back through adaptData as "0203".
            Assert.Equal("515", Calcs.ComputeVagAdaptValue1(new byte[] {0x01, 0x02, 0x03}, ref adaptData));
            Assert.Equal("0203", adaptData);
        }

        [Theory]
        [InlineData("05,0A,78", "20.0", "°C")]
        [InlineData("FE,12,34", "1234", "")]
        public void ComputesVagMeasuringValue(string raw, string expected, string expectedUnits)
        {
            // Starts as null, so the second assertion proves the call wrote the units itself.
            string units = null;
            Assert.Equal(expected, Calcs.ComputeVAGAV(Value(raw), ref units));
            Assert.Equal(expectedUnits, units);
        }
    }
}
