using System;
using System.Globalization;
using System.Text;

namespace DiagnoseFramework
{
    /// <summary>
    /// Reply trimming and the conversions from raw control-unit bytes to display text.
    /// An actual value is read from <c>RawValue</c> as a big-endian number, masked with
    /// <c>Mask</c> when one is set, and scaled as the freeze-frame formulas are:
    /// (raw * DataA + DataB) / DataC, where a zero DataA means 1 and a zero DataC means 1; the
    /// result is rounded to <c>RoundingDigits</c>. Formula type 500 gives the bytes as text and
    /// 501 as hex; a value with <c>BitSet</c> text gives BitSet or BitOff for bit <c>BitPos</c>.
    /// </summary>
    public static class Calcs
    {
        /// <summary>
        /// Drops the first <paramref name="length"/> bytes. A reply no longer than that gives an
        /// empty array, which the callers test for.
        /// </summary>
        public static byte[] RemoveResponseByLength(byte[] data, int length)
        {
            if (data.Length <= length)
                return new byte[0];
            var result = new byte[data.Length - length];
            Array.Copy(data, length, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// Drops the service id and identifier that lead a positive reply.
        /// </summary>
        public static byte[] RemoveResponseHeader(byte[] data)
        {
            return StringFunctions.RemoveResponseHeader2Byte(data);
        }

        /// <summary>
        /// Rounds and writes exactly <paramref name="digits"/> decimals: 100 with one digit is "100.0".
        /// </summary>
        public static string RoundOff(double value, int digits)
        {
            return Math.Round(value, digits, MidpointRounding.AwayFromZero).ToString("F" + digits, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// As RoundOff, but a whole number is written without decimals.
        /// </summary>
        public static string RoundOffInt(double value, int digits)
        {
            var rounded = Math.Round(value, digits, MidpointRounding.AwayFromZero);
            return rounded == Math.Floor(rounded)
                ? ((long) rounded).ToString(CultureInfo.InvariantCulture)
                : rounded.ToString(CultureInfo.InvariantCulture);
        }

        public static string CalculateActualValue(ActualValues actualValue)
        {
            return Calculate(actualValue, false);
        }

        /// <summary>
        /// BMW values with formula type 2 are signed.
        /// </summary>
        public static string CalculateActualValueBMW(ActualValues actualValue)
        {
            return Calculate(actualValue, actualValue.FormulaType == 2);
        }

        /// <summary>
        /// The ME7.3 sends signed values.
        /// </summary>
        public static string CalculateActualValueFerrariMe73(ActualValues actualValue)
        {
            return Calculate(actualValue, true);
        }

        private static string Calculate(ActualValues av, bool signed)
        {
            var raw = new byte[Math.Min(av.Length, av.RawValue.Length)];
            Array.Copy(av.RawValue, raw, raw.Length);
            if (av.FormulaType == 500)
                return StringFunctions.RemoveGarbageChars(Encoding.ASCII.GetString(raw));
            if (av.FormulaType == 501)
                return StringFunctions.ConvertBytesToHexString(raw).Trim();
            long number = 0;
            foreach (var b in raw)
                number = (number << 8) | b;
            if (av.Mask != 0)
                number &= av.Mask;
            if (!string.IsNullOrEmpty(av.BitSet))
                return ((number >> av.BitPos) & 1) == 1 ? av.BitSet : av.BitOff;
            if (signed && raw.Length > 0 && raw.Length < 8 && (raw[0] & 0x80) != 0)
                number -= 1L << (8 * raw.Length);
            return Scale(number, av.DataA, av.DataB, av.DataC, av.RoundingDigits);
        }

        private static string Scale(double raw, double multiplier, double adder, double divisor, int digits)
        {
            return RoundOff((raw * (multiplier == 0 ? 1 : multiplier) + adder) / (divisor == 0 ? 1 : divisor), digits);
        }

        /// <summary>
        /// A KWP1281 measuring value: a formula byte and two data bytes a and b. Known formulas
        /// set <paramref name="units"/>; an unknown one gives the two bytes in hex.
        /// </summary>
        public static string ComputeVAGAV(ActualValues actualValue, ref string units)
        {
            var v = actualValue.RawValue;
            double a = v[1], b = v[2];
            switch (v[0])
            {
                case 0x01: units = "/min"; return RoundOff(0.2 * a * b, 0);
                case 0x02: units = "%"; return RoundOff(a * 0.002 * b, 1);
                case 0x04: units = "°"; return RoundOff(Math.Abs(b - 127) * 0.01 * a, 1);
                case 0x05: units = "°C"; return RoundOff(a * (b - 100) * 0.1, 1);
                case 0x06: units = "V"; return RoundOff(0.001 * a * b, 2);
                case 0x07: units = "km/h"; return RoundOff(0.01 * a * b, 0);
                case 0x08: units = string.Empty; return RoundOff(0.1 * a * b, 1);
                case 0x0F: units = "ms"; return RoundOff(0.01 * a * b, 2);
                case 0x12: units = "mbar"; return RoundOff(0.04 * a * b, 0);
                case 0x14: units = "%"; return RoundOff(a * (b - 128) / 128, 1);
                case 0x15: units = "V"; return RoundOff(0.001 * a * b, 3);
                case 0x16: units = "ms"; return RoundOff(0.001 * a * b, 3);
                case 0x17: units = "%"; return RoundOff(b / 256 * a, 1);
                case 0x1A: units = "°C"; return RoundOff(b - a, 0);
                case 0x21: units = "%"; return RoundOff(a == 0 ? 100 * b : 100 * b / a, 1);
                case 0x22: units = "kW"; return RoundOff((b - 128) * 0.01 * a, 2);
                case 0x23: units = "l/h"; return RoundOff(0.01 * a * b, 2);
                case 0x24: units = "km"; return RoundOff(a * 2560 + b * 10, 0);
                default:
                    units = string.Empty;
                    return StringFunctions.ConvertByteToHexString(v[1]) + StringFunctions.ConvertByteToHexString(v[2]);
            }
        }

        /// <summary>
        /// An adaptation reply: service, channel, then the value as a big-endian word.
        /// <paramref name="adaptData"/> gets the value bytes in hex.
        /// </summary>
        public static string ComputeVagAdaptValue1(byte[] data, ref string adaptData)
        {
            adaptData = StringFunctions.ConvertByteToHexString(data[data.Length - 2]) +
                        StringFunctions.ConvertByteToHexString(data[data.Length - 1]);
            return ((data[data.Length - 2] << 8) | data[data.Length - 1]).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Engine over-revs: the count of each range, as big-endian words.
        /// </summary>
        public static string CalcSDIOverRev(byte[] data)
        {
            var text = new StringBuilder();
            for (var i = 0; i + 1 < data.Length; i += 2)
                text.Append(i == 0 ? string.Empty : " ").Append((data[i] << 8) | data[i + 1]);
            return text.ToString();
        }

        /// <summary>
        /// Over-revs by range from <paramref name="startPos"/>, <paramref name="length"/> bytes of
        /// big-endian words.
        /// </summary>
        public static string CalcPorscheOverRev(byte[] data, int startPos, int length)
        {
            var part = new byte[Math.Min(length, data.Length - startPos)];
            Array.Copy(data, startPos, part, 0, part.Length);
            return CalcSDIOverRev(part);
        }

        /// <summary>
        /// The country code: the ASCII letters of the reply.
        /// </summary>
        public static string CalcPorscheCountry(byte[] data)
        {
            return StringFunctions.RemoveGarbageChars(Encoding.ASCII.GetString(data));
        }

        /// <summary>
        /// The order number, BCD.
        /// </summary>
        public static string CalcPorscheOrderNum(byte[] data)
        {
            return StringFunctions.ConvertBytesToBCD(data);
        }

        /// <summary>
        /// Operating hours: a big-endian count of minutes, written as hours.
        /// </summary>
        public static string CalcSDIOperatingHours(byte[] data)
        {
            return RoundOff(StringFunctions.ConvertBytestoUint(data, true) / 60d, 1);
        }

        /// <summary>
        /// The odometer in km, a big-endian number.
        /// </summary>
        public static string CalcSDIOdometer(byte[] data)
        {
            return StringFunctions.ConvertBytestoUint(data, true).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The odometer from three big-endian bytes.
        /// </summary>
        public static string CalcOdometer3Byte(byte[] data)
        {
            return ((data[0] << 16) | (data[1] << 8) | data[2]).ToString(CultureInfo.InvariantCulture);
        }
    }
}
