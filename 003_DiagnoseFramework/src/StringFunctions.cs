/*
 * Static helpers for a diagnostic program. They turn response bytes into hex, ASCII, BCD, date,
 * version and fault-code strings and back, and strip fixed-length headers from responses. They
 * also swap byte order, test bits under masks, parse option values written with marker characters
 * into bytes, keep integer lists in the current user's registry, and read or write DES-encrypted
 * files. No method keeps state between calls. Many of them build on ConvertByteToHexString and
 * SwitchEndian, so changing the output of either changes every hex, BCD and fault-code formatter.
 * Most header strippers share one rule: on input too short for their cut they return a single zero
 * byte instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Microsoft.Win32;

namespace DiagnoseFramework
{
    /// <summary>
    /// Declared static so that Right and GetEncryptedFile, whose first parameter is marked this,
    /// can be called as extension methods on any string.
    /// </summary>
    public static class StringFunctions
    {
        public const int BitSizeByte = 8;
        /// <summary>
        /// Besides naming a bit width, this value is passed as the radix in every
        /// Convert.ToByte(text, BitSizeShort) call in the class, so those calls read hexadecimal.
        /// Changing it would change how all of them parse their input.
        /// </summary>
        public const int BitSizeShort = 16;
        public const int BitSizeInt = 32;
        /// <summary>
        /// GetBits uses BitSizeLong / 8, which is 8, as its default bit count.
        /// </summary>
        public const int BitSizeLong = 64;

        /// <summary>
        /// Application Property - product name.
        /// </summary>
        public static string ProductName
        {
            get
            {
                string productName;

                try
                {
                    // If there is no entry assembly or it has no product attribute, the lookup or
                    // the read of Product on a null result throws. The catch below writes the
                    // exception to the console and returns an empty string.
                    productName =
                        ((AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetEntryAssembly(),
                                                                                typeof (AssemblyProductAttribute))).
                            Product;
                }
                catch (Exception exc)
                {
                    Console.WriteLine(exc);
                    productName = string.Empty;
                }

                return productName;
            }
        }

        public static string KubotaPCode(byte[] code)
        {
            // The bytes become space-separated two-digit hex, so {0x13, 0x45} becomes "13 45",
            // which the string overload splits into packets.
            return KubotaPCode(ConvertBytesToHexString(code));
        }

        /// <summary>
        /// Processes a Kubota P-Code
        /// </summary>
        /// <param name="pCode"></param>
        /// <returns>Five digit Pcode</returns>
        public static string KubotaPCode(string pCode)
        {
            string code = string.Empty;

            // At least two space-separated hex packets are needed. Only the first two are used:
            // the first supplies the letter and two digits, and the second is appended unchanged.
            string[] packets = pCode.Split(' ');
            if (packets.Length < 2) return string.Empty;

            byte b = Convert.ToByte(packets[0], BitSizeShort);

            // The top two bits of the first byte choose the letter. b >> 6 is always 0 to 3 for a
            // byte, so one of the four cases is always taken.
            code = ((byte)(b >> 6)).ToString();

            switch (Convert.ToInt32(code))
            {
                case 0:
                    code = "P";
                    break;

                case 1:
                    code = "C";
                    break;

                case 2:
                    code = "B";
                    break;

                case 3:
                    code = "U";
                    break;

                default:
                    code = string.Empty;
                    break;
            }

            // Shifting left by 2, truncating to a byte and shifting right by 6 isolates bits 5-4
            // as a digit from 0 to 3. The next line isolates the low nibble as one upper-case hex
            // digit. Example: packets "13 45" give b = 0x13. The top bits are 0, giving "P"; bits
            // 5-4 give 1; the nibble gives 3. The result is "P1345".
            string section2 = ((byte)((byte)(b << 2) >> 6)).ToString();
            string section3 = ((byte)((byte)(b << 4) >> 4)).ToString("X");

            return code + section2 + section3 + packets[1];
        }

        /// <summary>
        /// Kubota Pcode to Byte Code
        /// </summary>
        /// <param name="pCode"></param>
        /// <returns></returns>
        public static byte[] PCodeToByteCode(string pCode)
        {
            // The array is sized for a one-letter prefix followed by hex digit pairs, so "P1345"
            // gives 4 digits and a 2-byte array. An odd digit count leaves the last pair short,
            // and Substring throws on it.
            byte[] byteCode = new byte[(pCode.Length - 1) / 2];
            string systemBits = pCode.Substring(0, 1);
            string codeBits = pCode.Substring(1, pCode.Length - 1);

            int byteCodeCount = 0;
            for (int i = 0; i < codeBits.Length; i += 2)
            {
                byteCode[byteCodeCount++] = Convert.ToByte(codeBits.Substring(i, 2), BitSizeShort);
            }

            byte systemByte = 0;
            // An unrecognised letter falls back to 0, the same bits as "P".
            if (systemBits == "P")
                systemByte = 0;
            else if (systemBits == "C")
                systemByte = 1;
            else if (systemBits == "B")
                systemByte = 2;
            else if (systemBits == "U")
                systemByte = 3;
            else
                systemByte = 0;

            systemByte = (byte)(systemByte << 6);

            // The letter code moves into the top two bits and is ORed into the first byte,
            // reversing the string parser above. "C1345" gives 0x13 | 0x40 = 0x53, followed by
            // 0x45.
            byteCode[0] = (byte)(byteCode[0] | systemByte);

            return byteCode;
        }

        /// <summary>
        /// Gets human readable error meaning based on nrc
        /// </summary>
        /// <param name="nrc"></param>
        /// <returns></returns>
        public static string ErrorMeaning(byte nrc)
        {
            string errorMeaning = string.Empty;

            // Each listed code maps to a fixed text. Codes with no name of their own still have a
            // case that returns a generic "Negative Response 0x.." label. Any code not listed at
            // all falls to the default branch.
            switch (nrc)
            {
                //General Reject
                case 0x10:
                    errorMeaning = "General Reject";
                    break;

                case 0x11:
                    errorMeaning = "Service Not Supported";
                    break;

                case 0x12:
                    errorMeaning = "Sub-Function Not Supported";
                    break;

                case 0x21:
                    errorMeaning = "Busy - Repeat Request";
                    break;

                case 0x22:
                    errorMeaning = "Conditions Not Correct";
                    break;

                case 0x23:
                    errorMeaning = "Negative Response 0x23";
                    break;

                case 0x31:
                    errorMeaning = "Request Out Of Range";
                    break;

                case 0x33:
                    errorMeaning = "Security Access Denied";
                    break;

                case 0x35:
                    errorMeaning = "Invalid Key";
                    break;

                case 0x36:
                    errorMeaning = "Exceeded Number Of Attempts";
                    break;

                case 0x37:
                    errorMeaning = "Required Time Delay Not Expired";
                    break;

                case 0x40:
                    errorMeaning = "Download Not Accepted";
                    break;

                case 0x41:
                    errorMeaning = "Negative Response 0x41";
                    break;

                case 0x42:
                    errorMeaning = "Negative Response 0x42";
                    break;

                case 0x43:
                    errorMeaning = "Negative Response 0x43";
                    break;

                case 0x50:
                    errorMeaning = "Upload Not Accepted";
                    break;

                case 0x51:
                    errorMeaning = "Transfer Suspended";
                    break;

                case 0x52:
                    errorMeaning = "Transfer Aborted";
                    break;

                case 0x53:
                    errorMeaning = "Negative Response 0x53";
                    break;

                case 0x71:
                    errorMeaning = "Transfer Data Suspended";
                    break;

                case 0x72:
                    errorMeaning = "Write Block Failure";
                    break;

                case 0x74:
                    errorMeaning = "Negative Response 0x74";
                    break;

                case 0x75:
                    errorMeaning = "Negative Response 0x75";
                    break;

                case 0x76:
                    errorMeaning = "Negative Response 0x76";
                    break;

                case 0x77:
                    errorMeaning = "Negative Response 0x77";
                    break;

                case 0x78:
                    errorMeaning = "Response Pending";
                    break;

                case 0x79:
                    errorMeaning = "Negative Response 0x79";
                    break;

                case 0x80:
                    errorMeaning = "Indicates that 0x7F NRC will be issued if a read or a write is attempted from within a Protected Shadow Area, while that D-Flash busy.";
                    break;

                case 0x81:
                    errorMeaning = "Indicates to the client that the ECU is not in a window of opportunity to write new date. Date will be rejected without the need for a D-Flash Busy cycle.";
                    break;

                case 0x85:
                    errorMeaning = "Indicated that EEPROM or Flash Storage Mail Box area not sufficient to accept the incoming data. Client should verify that only one sub-function is patched with EEPROM/Flash Storage Mail Box area, and that its size is large enough at the time of incoming programming attempt.";
                    break;

                case 0x86:
                    errorMeaning = "Negative Response 0x86";
                    break;

                case 0x87:
                    errorMeaning = "Negative Response 0x87";
                    break;

                case 0x88:
                    errorMeaning = "Negative Response 0x88";
                    break;

                case 0x89:
                    errorMeaning = "Negative Response 0x89";
                    break;

                case 0x8A:
                    errorMeaning = "Negative Response 0x8A";
                    break;

                case 0x90:
                    errorMeaning = "Negative Response 0x90";
                    break;

                case 0x91:
                    errorMeaning = "Negative Response 0x91";
                    break;

                default:
                    // ConvertByteToHexString pads to two upper-case digits, so code 0x05 yields
                    // "General Error Response: 05".
                    errorMeaning = "General Error Response: " + ConvertByteToHexString(nrc);
                    break;
            }

            return errorMeaning;
        }

        /// <summary>
        /// Gets Date and Time via Y-m-d-h-i-s
        /// </summary>
        /// <returns></returns>
        public static string GetDateTime()
        {
            // DateTime.Now is read once, so all six fields come from the same instant and cannot
            // mix values across a second or day boundary.
            DateTime dt = DateTime.Now;
            string year = dt.Year.ToString(CultureInfo.InvariantCulture);
            // Every field except the year is zero-padded to two digits, so month 3 and hour 9
            // appear as "03" and "09". The output order is year, month, day, hour, minute, second.
            string month = Pad(dt.Month.ToString(CultureInfo.InvariantCulture), 2, "0");
            string hour = Pad(dt.Hour.ToString(CultureInfo.InvariantCulture), 2, "0");
            string day = Pad(dt.Day.ToString(CultureInfo.InvariantCulture), 2, "0");
            string min = Pad(dt.Minute.ToString(CultureInfo.InvariantCulture), 2, "0");
            string sec = Pad(dt.Second.ToString(CultureInfo.InvariantCulture), 2, "0");

            return year + "-" + month + "-" + day + "-" + hour + "-" + min + "-" + sec;
        }

        /// <summary>
        /// Checks if the string contains letters (i.e. SEED)
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static bool ContainsAlpha(string data)
        {
            // Any character whose code is above 57, the code of '9', is flagged. Letters count,
            // but so do ':', '@' and similar. Characters below '0', such as space or '-', do not
            // count.
            return data.Where((t, i) => RetAsciiCode(data.Substring(i, 1)) > 57).Any();
        }

        /// <summary>
        /// Gets the character code of the first character of a string
        /// </summary>
        /// <param name="myString"></param>
        /// <returns></returns>
        public static int RetAsciiCode(string myString)
        {
            // An empty string gives 0 instead of throwing. A longer string is cut to its first
            // character, because Convert.ToChar only accepts a string of exactly one character.
            if (myString.Length == 0)
                return 0;

            if (myString.Length > 1)
                myString = myString[0].ToString(CultureInfo.InvariantCulture);

            return Convert.ToChar(myString);
        }

        /// <summary>
        /// Pads left
        /// </summary>
        /// <param name="input">String to pad</param>
        /// <param name="length">Length to pad up to</param>
        /// <param name="character">Character to pad with</param>
        /// <returns></returns>
        public static string Pad(string input, int length, string character)
        {
            // The pad string is prepended once per missing position, so a multi-character pad
            // overshoots: Pad("7", 3, "ab") gives "abab7". Input already at or over the length
            // comes back unchanged and is never truncated.
            if (input.Length < length)
            {
                string str = input;

                for (int i = 0; i < (length - input.Length); i++)
                    str = character + str;

                return str;
            }

            return input;
        }

        /// <summary>
        /// Trims Left Side Of Byte Array
        /// </summary>
        /// <param name="data"></param>
        /// <param name="bytesToRemove"></param>
        /// <returns></returns>
        public static byte[] LTrimBytes(byte[] data, int bytesToRemove)
        {
            try
            {
                // If bytesToRemove exceeds the length, the array size is negative and the
                // allocation throws. A negative bytesToRemove makes the first read out of range.
                // Null data also throws. Each of these ends in the catch, which returns one zero
                // byte; that looks the same as a real one-byte 0x00 result. bytesToRemove equal to
                // the length gives an empty array.
                var result = new byte[data.Length - bytesToRemove];
                for (int i = bytesToRemove; i < data.Length; i++)
                {
                    result[i - bytesToRemove] = data[i];
                }
                return result;
            }
            catch
            {
                return new byte[1];
            }
        }

        /// <summary>
        /// Removes Bytes To Response 
        /// </summary>
        /// <param name="data"></param>
        /// <param name="currentProtocol"></param>
        /// <returns></returns>
        public static byte[] RemoveResponseHeader(byte[] data, string currentProtocol)
        {
            // Whatever currentProtocol holds, the result is the two-byte strip below.
            return RemoveResponseHeader2Byte(data);
        }

        /// <summary>
        /// Removes 2 Bytes From Beginning
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte[] RemoveResponseHeader2Byte(byte[] data)
        {
            try
            {
                // Drops the first two bytes: {0x50, 0x01, 0x0A} gives {0x0A}. Exactly two bytes
                // give an empty array. Fewer bytes, or null, end in the catch and give a single
                // zero byte.
                var result = new byte[data.Length - 2];
                for (int i = 2; i < data.Length; i++)
                {
                    result[i - 2] = data[i];
                }
                return result;
            }
            catch
            {
                return new byte[1];
            }
        }

        /// <summary>
        /// Same pattern as the two-byte strip but removes three bytes: {0x62, 0xF1, 0x90, 0x41}
        /// gives {0x41}. Fewer than three bytes fall back to a single zero byte.
        /// </summary>
        public static byte[] RemoveResponseHeaderUDS2(byte[] data)
        {
            try
            {
                var result = new byte[data.Length - 3];
                for (int i = 3; i < data.Length; i++)
                {
                    result[i - 3] = data[i];
                }
                return result;
            }
            catch
            {
                return new byte[1];
            }
        }

        /// <summary>
        /// Switches Big/Little Endian
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static int SwitchEndianInt(int input)
        {
            // BitConverter.GetBytes returns the machine's byte order. Copying the bytes back to
            // front before ToInt32 swaps the order on either kind of machine: 0x12345678 becomes
            // 0x78563412.
            var rawBytes = BitConverter.GetBytes(input);
            var recBytes = new byte[rawBytes.Length];

            for (int i = 0; i < rawBytes.Length; i++)
            {
                recBytes[rawBytes.Length - 1 - i] = rawBytes[i];
            }

            return BitConverter.ToInt32(recBytes, 0);
        }

        /// <summary>
        /// Switches Big/Little Endian
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static short SwitchEndianShort(short input)
        {
            var rawBytes = BitConverter.GetBytes(input);
            var recBytes = new byte[rawBytes.Length];

            for (int i = 0; i < rawBytes.Length; i++)
            {
                recBytes[rawBytes.Length - 1 - i] = rawBytes[i];
            }

            // The swapped bytes are read as ushort and cast to short, which keeps the bits. So
            // 0x0180 becomes 0x8001, a negative short.
            return (short)BitConverter.ToUInt16(recBytes, 0);
        }

        /// <summary>
        /// Switches uInt16 Endianess
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static ushort SwitchEndianUInt16(ushort input)
        {
            // Swaps the two bytes: 0x1234 becomes 0x3412.
            var rawBytes = BitConverter.GetBytes(input);
            var recBytes = new byte[rawBytes.Length];

            for (int i = 0; i < rawBytes.Length; i++)
            {
                recBytes[rawBytes.Length - 1 - i] = rawBytes[i];
            }

            return BitConverter.ToUInt16(recBytes, 0);
        }

        /// <summary>
        /// Switches Int16 Endianess
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static short SwitchEndianInt16(short input)
        {
            // The signed version; a swap can flip the sign, so 0x00FF (255) becomes 0xFF00 (-256).
            var rawBytes = BitConverter.GetBytes(input);
            var recBytes = new byte[rawBytes.Length];

            for (int i = 0; i < rawBytes.Length; i++)
            {
                recBytes[rawBytes.Length - 1 - i] = rawBytes[i];
            }

            return BitConverter.ToInt16(recBytes, 0);
        }

        /// <summary>
        /// Switches UI32 Endianess
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static uint SwitchEndianUInt32(uint input)
        {
            // Reverses all four bytes: 1 becomes 0x01000000, that is 16777216.
            var rawBytes = BitConverter.GetBytes(input);
            var recBytes = new byte[rawBytes.Length];

            for (int i = 0; i < rawBytes.Length; i++)
            {
                recBytes[rawBytes.Length - 1 - i] = rawBytes[i];
            }

            return BitConverter.ToUInt32(recBytes, 0);
        }

        /// <summary>
        /// Switches Big/Little Endian
        /// </summary>
        /// <param name="recBytes"></param>
        public static byte[] SwitchEndian(byte[] recBytes)
        {
            // Returns a new reversed copy and leaves recBytes untouched. GetUpperBound(0) is
            // Length - 1 for a one-dimensional array. An empty input gives an empty array; null
            // throws.
            var bytes = new byte[recBytes.Length];
            for (int i = 0; i < recBytes.Length; i++)
                bytes[i] = recBytes[recBytes.GetUpperBound(0) - i];

            return bytes;
        }

        /// <summary>
        /// Sets Low Byte Of An UInteger
        /// </summary>
        /// <param name="currentVal"></param>
        /// <param name="lowByte"></param>
        public static uint SetLowByte(uint currentVal, byte lowByte)
        {
            // The mask clears bits 0 to 7, so adding lowByte cannot carry and acts like OR:
            // 0x12345678 with 0xAB gives 0x123456AB.
            var mask = currentVal & 0xFFFFFF00;
            return mask + lowByte;
        }

        //Remove Command ID
        public static byte[] RemoveCommandID(byte[] data)
        {
            try
            {
                // Behaves like RemoveResponseHeader2Byte: two leading bytes are dropped, and short
                // or null input gives a single zero byte.
                byte[] newBytes = new byte[data.Length - 2];
                for (int i = 2; i < data.Length; i++)
                {
                    newBytes[i - 2] = data[i];
                }
                return newBytes;
            }
            catch
            {
                return new byte[1];
            }
        }

        /// <summary>
        /// Removes KWP2000 Header Bytes For Certain Ecus
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte[] RemoveResponseHeaderAndAckKwp2000(byte[] data)
        {
            byte[] result;
            try
            {
                // On any exception from Calcs.RemoveResponseByLength, the input array itself is
                // returned. The other strippers here return one zero byte instead.
                result = Calcs.RemoveResponseByLength(data, 2);
            }
            catch
            {
                //Keep Data
                result = data;
            }
            return result;
        }

        /// <summary>
        /// Removes KWP2000 Response Header Bytes
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte[] RemoveResponseHeaderKwp2000(byte[] data)
        {
            try
            {
                // The array is stripped only when bit 7 of the first byte is set; otherwise it
                // comes back as is. When stripping, indices 4 through Length - 2 are kept, so four
                // leading bytes and one trailing byte go: a 7-byte input keeps bytes 4 and 5.
                // Inputs shorter than five bytes, or empty ones, end in the catch with one zero
                // byte.
                if ((data[0] & 128) == 128)
                {
                    byte[] tempData = new byte[data.Length - 5];
                    for (int i = 4; i < data.Length - 1; i++)
                    {
                        tempData[i - 4] = data[i];
                    }
                    return tempData;
                }
                return data;
            }
            catch
            {
                return new byte[1];
            }
        }

        /// <summary>
        /// Removes KWP2000 Response Header Bytes
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte[] RemoveResponseHeaderKwp2000Short(byte[] data)
        {
            try
            {
                // This version always strips, without checking the first byte. Indices 3 through
                // Length - 2 are kept, so a 6-byte input keeps bytes 3 and 4. Exactly four bytes
                // give an empty array, and fewer fall back to a single zero byte.
                byte[] tempData = new byte[data.Length - 4];
                for (int i = 3; i < data.Length - 1; i++)
                {
                    tempData[i - 3] = data[i];
                }
                return tempData;
            }
            catch
            {
                return new byte[1];
            }
        }

        /// <summary>
        /// Gets folder values from registry
        /// </summary>
        /// <param name="subKey"></param>
        /// <returns></returns>
        public static int[] GetFolderValues(string subKey)
        {
            var indexArray = new int[0];
            // The path is a fixed subkey of HKEY_CURRENT_USER\SOFTWARE joined with subKey. A
            // missing key gives an empty array.
            var allSubKeys = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\ELDERA\" + subKey);
            if (allSubKeys == null) return indexArray;

            indexArray = new int[allSubKeys.ValueCount];

            int count = 0;
            foreach (string subKeyName in allSubKeys.GetValueNames())
            {
                // Each value's data, not its name, goes through Convert.ToInt32. SaveFolderValues
                // writes the same decimal text as both name and data, so both hold the same
                // number.
                indexArray[count] = Convert.ToInt32(allSubKeys.GetValue(subKeyName));
                count++;
            }
            allSubKeys.Close();

            return indexArray;
        }

        public static byte[] ConvertToLittleEndian(long data, int numBytes)
        {
            // The format is "X" followed by twice numBytes, so numBytes 2 gives "X4", a
            // zero-padded upper-case hex string of four digits. A value wider than that prints
            // more digits: 0x12345 gives "12345", which becomes three bytes.
            string hexString = string.Format("X{0}", numBytes * 2);
            if (data < 0)
            {
                // A negative value is moved into its two's-complement unsigned range first: -1
                // with numBytes 2 becomes 65535, which prints "FFFF".
                data += (long)Math.Pow(2, (numBytes * 8));
            }
            var tmpArr = StringToByteArray2(data.ToString(hexString));
            byte[] returnArr = new byte[tmpArr.Length];

            if (tmpArr.Length == 0)
                return returnArr;

            // The hex pairs were parsed most significant first, so writing them back to front
            // gives little-endian order: 0x1234 with numBytes 2 goes "1234", then {0x12, 0x34},
            // then {0x34, 0x12}.
            for (int i = 0; i < tmpArr.Length; i++)
            {
                returnArr[tmpArr.Length - (i + 1)] = tmpArr[i];
            }

            return returnArr;
        }

        /// <summary>
        /// Parses hex digit pairs left to right, prepending "0" when the length is odd, so "ABC"
        /// reads as {0x0A, 0xBC}. Null or empty input gives null, not an empty array.
        /// </summary>
        private static byte[] StringToByteArray2(string str)
        {
            byte[] ret = null;

            if (!string.IsNullOrEmpty(str))
            {
                if (str.Length % 2 != 0)
                    str = "0" + str;

                int count = str.Length / 2;
                ret = new byte[count];

                for (int i = 0; i < count; i++)
                {
                    string s = str.Substring(i * 2, 2);
                    ret[i] = Convert.ToByte(s, BitSizeShort);
                }
            }

            return ret;
        }

        /// <summary>
        /// Save An Array Of Integers To The Registry
        /// </summary>
        /// <param name="subKey"></param>
        /// <param name="data"></param>
        public static void SaveFolderValues(string subKey, int[] data)
        {
            // An existing key is closed, then deleted with any subkeys, then recreated. This makes
            // the saved list replace the old one instead of merging with it.
            var currentUser = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\ELDERA\" + subKey);
            if (currentUser == null)
            {
                currentUser = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ELDERA\" + subKey);
            }
            else
            {
                currentUser.Close();
                Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\ELDERA\" + subKey);
                currentUser = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ELDERA\" + subKey);
            }

            for (int i = 0; i < data.Length; i++)
            {
                // Each integer becomes a string value whose name and data are both its decimal
                // text. Duplicates in data collapse into one value, so GetFolderValues later
                // returns one entry per distinct number.
                if (currentUser != null)
                    currentUser.SetValue(data[i].ToString(CultureInfo.InvariantCulture),
                                         data[i].ToString(CultureInfo.InvariantCulture));
            }
            if (currentUser != null)
                currentUser.Close();
        }

        /// <summary>
        /// Validates VIN Number
        /// </summary>
        /// <param name="vin"></param>
        /// <returns></returns>
        public static bool ValidateVIN(string vin)
        {
            try
            {
                // Only the first seven characters count. Longer strings are cut to seven, and
                // shorter strings fail. The seven must all be ASCII letters or digits. Null input
                // throws inside the try and gives false.
                if (vin.Length > 7)
                {
                    vin = vin.Substring(0, 7);
                }

                Regex r = new Regex(@"^[a-zA-Z0-9]*$");
                if (vin.Length == 7)
                {
                    if (r.IsMatch(vin))
                    {
                        return true;
                    }
                    return false;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks if the string contains numbers only
        /// </summary>
        /// <param name="stringToCheck"></param>
        /// <returns></returns>
        public static bool IsNumeric(string stringToCheck)
        {
            // Accepts dot-separated digit groups such as "1.2.3". It also accepts "1." and the
            // empty string, because the final digits are optional. A leading dot or any sign
            // fails. Null input throws.
            Regex r = new Regex(@"^([0-9]+[.])*[0-9]*$");
            return r.Match(stringToCheck).Success;
        }

        /// <summary>
        /// Converts string to ASCII byte array
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static byte[] StrToByteArray(string str)
        {
            // Characters outside ASCII become '?' through the encoder's default replacement.
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            return encoding.GetBytes(str);
        }

        /// <summary>
        /// Converts byte[] to ASCII string
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string BytesToAscii(byte[] data)
        {
            // Null gives an empty string. Bytes above 0x7F decode as '?'.
            if (null == data)
                return string.Empty;

            return Encoding.ASCII.GetString(data);
        }

        /// <summary>
        /// Removes Trailing Nulls From A Byte Array
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte[] RemoveNullsRight(byte[] data)
        {
            // Counts zero bytes backwards from the end, stopping at the first non-zero byte, then
            // copies what is left: {0x41, 0x00, 0x42, 0x00, 0x00} gives {0x41, 0x00, 0x42}. Zeros
            // in the middle stay. An all-zero or empty array gives an empty array.
            var nullCounter = 0;

            for (int i = 0; i < data.Length; i++)
            {
                if (data[data.GetUpperBound(0) - i] != 0x00)
                    break;

                nullCounter++;
            }

            var retArr = new byte[data.Length - nullCounter];
            for (int i = 0; i < retArr.Length; i++)
            {
                retArr[i] = data[i];
            }

            return retArr;
        }

        #region FUNKTIONEN

        //Reverse - Mirror
        #region Reverse

        /// <summary>
        /// Returns the input string in reverse order.
        /// </summary>
        /// <param name="strParam">The string to reverse.</param>
        /// <returns>A string in reverse order.</returns>
        public static string Reverse(string strParam)
        {
            // Each call moves the first character behind the reversed remainder: "abc" becomes
            // Reverse("bc") + "a", which is "cb" + "a" = "cba". Strings of length 0 or 1 end the
            // recursion.
            if (strParam.Length > 1)
                return Reverse(strParam.Substring(1)) + strParam.Substring(0, 1);
            else
                return strParam;
        }

        #endregion

        //Prüft, ob ein String ein Palindrom ist
        #region IsPalindrome

        /// <summary>
        /// Determines if the input string is a palindrome.
        /// </summary>
        /// <param name="strParam">The string to check against a palindrome.</param>
        /// <returns>True if the input string is a palindrome; false otherwise.</returns>
        public static bool IsPalindrome(string strParam)
        {
            // Compares mirror positions up to the middle, with len as the last index. "abcba"
            // gives len 4 and half 2, and checks pairs (0,4), (1,3) and (2,2). An empty string
            // gives len -1 and half 0, so index 0 is read and Substring throws.
            int len = strParam.Length - 1;
            int half = len / 2;

            for (int i = 0; i <= half; i++)
                if (strParam.Substring(i, 1) != strParam.Substring((len - i), 1))
                    return false;

            return true;
        }
        #endregion

        //Linkste Zeichen
        #region Left
        /// <summary>
        /// Returns the number of characters specified from the left of the input string
        /// </summary>
        /// <param name="strParam">The string.</param>
        /// <param name="iLen">The number of characters to return.</param>
        /// <returns>The number of characters specified from the left of the input string</returns>
        public static string Left(string strParam, int iLen)
        {
            //check if the passed in length is < 0.  Maybe throw exception or take
            //absolute value and cast as integer.  I chose to return input value
            if (iLen > 0)
                return strParam.Substring(0, iLen);
            else
                return strParam;
        }
        #endregion

        //Rechtste Zeichen
        #region Right
        /// <summary>
        /// Rights the specified STR param.
        /// </summary>
        /// <param name="strParam">The STR param.</param>
        /// <param name="iLen">The i len.</param>
        /// <returns></returns>
        public static string Right(this string strParam, int iLen)
        {
            // A zero or negative iLen returns the whole string. If iLen exceeds the length, the
            // start index goes negative, Substring throws, and the catch returns an empty string,
            // so Right("abc", 5) is "". Null input also ends there.
            if (iLen > 0)
            {
                try
                {
                    return strParam.Substring(strParam.Length - iLen, iLen);
                }
                catch (Exception exception1)
                {
                    exception1 = exception1.InnerException;
                    return string.Empty;
                }
            }
            else
                return strParam;
        }
        #endregion

        //Ermittelt, wie oft ein Zei?hen innerhalb ein Zei?henketten vorkommt
        #region CharCount

        /// <summary>
        /// Counts the number of occurences of a character within a string.
        /// </summary>
        /// <param name="strSource">The string to parse.</param>
        /// <param name="strToCount">The string to count.</param>
        /// <returns>The number of occurences.</returns>
        public static int CharCount(string strSource, string strToCount)
        {
            int iCount = 0;

            // After each hit the search restarts one character past the hit's start, so
            // overlapping matches count: CharCount("aaa", "aa") is 2. An empty strToCount matches
            // at 0 every time until the source runs out, and then Substring(1) on the empty source
            // throws.
            int iPos = strSource.IndexOf(strToCount, StringComparison.Ordinal);

            while (iPos != -1)
            {
                iCount++;
                strSource = strSource.Substring(iPos + 1);
                iPos = strSource.IndexOf(strToCount, StringComparison.Ordinal);
            }

            return iCount;
        }

        /// <summary>
        /// Counts the number of occurences of a string within a string.
        /// </summary>
        /// <param name="strSource">The string to parse.</param>
        /// <param name="strToCount">The string to count.</param>
        /// <param name="ignoreCase">True to ignore case, false to match case.</param>
        /// <returns>The number of occurences.</returns>
        public static int CharCount(string strSource, string strToCount, bool ignoreCase)
        {
            // Both strings are lower-cased with the current culture before the ordinal search.
            if (ignoreCase)
                return CharCount(strSource.ToLower(), strToCount.ToLower());
            else
                return CharCount(strSource, strToCount);
        }
        #endregion

        //Ein Zeichenkette in eine Zeile umwandeln (Mehrfache Leerzeichen werden auf ein reduziert)
        #region ToSingleSpace
        /// <summary>
        /// Converts the multi line text to single line.
        /// </summary>
        /// <param name="strParam">The STR param.</param>
        /// <returns></returns>
        public static string ToSingleSpace(string strParam)
        {
            // Each call removes one space from the first double space, so a run of n spaces takes
            // n - 1 calls to shrink to one. Tabs and line breaks are not touched.
            int iLoc = strParam.IndexOf("  ", StringComparison.Ordinal);

            if (iLoc == -1)
                return strParam;
            else
                return ToSingleSpace(strParam.Substring(0, iLoc) + strParam.Substring(iLoc + 1));
        }

        #endregion

        //Teilzeichenkette innerhalb eine Zeichenkette ersetzen
        #region Replace
        /// <summary>
        /// Replaces occurences of 1 string with another.
        /// </summary>
        /// <param name="strText">The original string.</param>
        /// <param name="strFind">The string to find.</param>
        /// <param name="strReplace">The string to replace.</param>
        /// <returns>The string with the replacements.</returns>
        public static string Replace(string strText, string strFind, string strReplace)
        {
            // Appends everything before each match, plus strReplace, to strLeft, then cuts the
            // text after the match. Matches do not overlap, because the search resumes after the
            // whole match. "aXbXc" with "X" and "-" gives "a-b-c". strFind must not be empty: an
            // empty string matches at 0 without moving forward, and the loop never ends.
            int iPos = strText.IndexOf(strFind, StringComparison.Ordinal);

            string strLeft = string.Empty;

            while (iPos != -1)
            {
                strLeft = strLeft + strText.Substring(0, iPos) + strReplace;
                strText = strText.Substring(iPos + strFind.Length);
                iPos = strText.IndexOf(strFind, StringComparison.Ordinal);
            }

            //Force value to be added even if zero length
            if (strText.Length > 0)
            {
                // Adds whatever follows the last match; with no match at all, this is the whole
                // text.
                strLeft += strText;
            }

            return strLeft;
        }
        #endregion

        #endregion

        //Command Container Parsing
        public static CommandContainer[] ConvertXMLStringToContainer(string data)
        {

            // Splitting on '|' only happens when a '|' appears after the first character. A string
            // whose only '|' is at position 0 goes whole to ConvertXMLStringToBytes.
            if (data.IndexOf("|", StringComparison.Ordinal) > 0)
            {
                CommandContainer[] containers;

                // Each '|'-separated part becomes one container, in order. "10,01|22,F1,90" gives
                // commands {0x10, 0x01} and {0x22, 0xF1, 0x90}. An empty part, as in "||", gives
                // an empty byte array.
                string[] containerData = data.Split('|');

                containers = new CommandContainer[containerData.Length];

                int x = 0;
                foreach (string s in containerData)
                {
                    containers[x].command = ConvertXMLStringToBytes(s);
                    x++;
                }

                return containers;
            }

            var container = new CommandContainer[1];
            container[0].command = ConvertXMLStringToBytes(data);

            return container;
        }


        //Data Conversion From XML File
        public static byte[] ConvertXMLStringToBytes(string data)
        {
            if (data.Length == 0)
            {
                return new byte[0];
            }

            // One trailing comma is dropped first, so "0A,FF," gives {0x0A, 0xFF}. Each part is
            // read as hex, so "10" is 0x10 (16).
            if (data.Substring(data.Length - 1, 1) == ",")
                data = data.Substring(0, data.Length - 1);

            var bytesString = data.Split(',');

            var buffer = new byte[bytesString.GetUpperBound(0) + 1];

            for (int i = 0; i < buffer.Length; i++)
            {
                buffer[i] = Convert.ToByte(bytesString[i], BitSizeShort);
            }

            return buffer;
        }

        //Convert BCD to Version
        public static string ConvertBytesToVersion(byte[] data, int start)
        {
            var version = new byte[3];

            // Three bytes from start are printed as plain decimal numbers joined by dots: {1, 2,
            // 10} gives "1.2.10". The bytes are not read as BCD, so 0x12 prints as 18. start + 3
            // must not pass the end of the array, or indexing throws.
            for (int i = start; i < start + 3; i++)
            {
                version[i - start] = data[i];
            }

            return Convert.ToUInt16(version[0]).ToString(CultureInfo.InvariantCulture) + "." +
                   Convert.ToUInt16(version[1]).ToString(CultureInfo.InvariantCulture) + "." +
                   Convert.ToUInt16(version[2]).ToString(CultureInfo.InvariantCulture);
        }

        public static string ConvertBytesToDistance(byte[] data, int start, int length)
        {
            // Two bytes at start are read in machine order and swapped, which on a little-endian
            // machine gives the big-endian value. Each count is 100 km, so {0x01, 0x2C} is 300,
            // giving 30000 km.
            int kilometers = (SwitchEndianUInt16(BitConverter.ToUInt16(data, start))) * 100; //kilometers
            // The conversion truncates toward zero: 30000 km gives 18600 miles.
            int miles = (int)((double)kilometers * 0.62); //miles

            return kilometers.ToString(CultureInfo.InvariantCulture) + " km / " + miles.ToString(CultureInfo.InvariantCulture) + " miles";
        }

        public static string ConvertBytesToDistanceKM(byte[] data, int start, int length)
        {
            try
            {
                // The same reading as ConvertBytesToDistance, returning only the kilometre figure.
                // A start too close to the end makes BitConverter throw, and the catch returns an
                // empty string.
                int theMileage = (SwitchEndianUInt16(BitConverter.ToUInt16(data, start))) * 100; //kilometers

                return theMileage.ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        //Convert Bytes Array To Hex String - All bytes range
        public static string ConvertBytesToHexStringPart(byte[] data, int start, int length)
        {
            // A slice that runs past the end gives an empty string. Otherwise the slice becomes
            // unspaced upper-case hex, so bytes 0x0A and 0xFF give "0AFF".
            if (data.Length < (start + length))
                return string.Empty;

            var subData = new byte[length];
            for (int i = start; i < start + length; i++)
            {
                subData[i - start] = data[i];
            }
            string result = string.Empty;
            for (int i = 0; i <= subData.GetUpperBound(0); i++)
            {
                result += ConvertByteToHexString(subData[i]);
            }
            return result;
        }

        public static string ConvertBytesPartToString(byte[] data, int start, int length)
        {
            if (data.Length < (start + length))
                return string.Empty;

            var subData = new byte[length];
            for (int i = start; i < start + length; i++)
            {
                subData[i - start] = data[i];
            }

            // Removing the spaces from the spaced hex gives the same text as
            // ConvertBytesToHexStringPart for the same slice.
            return ConvertBytesToHexString(subData).Replace(" ", "");
        }

        public static string ConvertBytesPCodeToString(byte[] data, int start, int length)
        {
            if (data.Length < (start + length))
                return string.Empty;

            var subData = new byte[length];
            for (int i = start; i < start + length; i++)
            {
                subData[i - start] = data[i];
            }

            // Prefixes "P" to the slice's hex digits without reading the top bits the way
            // ParseBytePCode does: {0x01, 0x23} gives "P0123".
            return "P" + ConvertBytesToHexString(subData).Replace(" ", "");
        }

        public static string RemoveLeadingZero(string input)
        {
            int startIndex = 0;

            for (int i = 0; i < input.Length; i++)
            {
                // startIndex is set at the first character that is not '0': "0042" gives "42". A
                // string of only zeros leaves startIndex at 0 and comes back unchanged, so "000"
                // stays "000".
                if (input.Substring(i, 1) != "0")
                {
                    startIndex = i;
                    break;
                }
            }
            return input.Substring(startIndex, input.Length - startIndex);
        }
        //Vin Conversion
        public static string ConvertBytesToVin(byte[] data, int start, int length)
        {
            //VIN bytes have to be separated..
            //ascii conedin
            var vinAsciiCodeHeader = new byte[2];

            for (int i = 0; i < 2; i++)
            {
                // The two ASCII characters always come from data[2] and data[3], whatever start
                // is. The slice from start is then added as unspaced hex, and Left drops the final
                // character. Example: 'A' and 'B' with slice {0x12, 0x34, 0x50} give "AB123450",
                // trimmed to "AB12345".
                vinAsciiCodeHeader[i] = data[2 + i];
            }

            string vin = string.Empty + Encoding.ASCII.GetString(vinAsciiCodeHeader);
            vin += ConvertBytesPartToString(data, start, length);
            vin = Left(vin, vin.Length - 1);
            return vin;
        }

        public static string ConvertBytesToVINDS2(byte[] vin)
        {
            if (vin.Length == 17)
            {
                // A 17-byte input is decoded as ASCII and its last seven characters are returned.
                return BytesToAscii(vin).Substring(vin.Length - 7, 7);
            }
            // The 7-byte form follows ConvertBytesToVin. Bytes 0 and 1 are skipped, bytes 2 and 3
            // are ASCII characters, and bytes 4 to 6 become six hex digits, of which the last is
            // dropped, giving seven characters. Any other length gives an empty string.
            if (vin.Length == 7)
            {
                var vinBytes = new byte[2];
                int location = 0;
                for (int i = 2; i < 4; i++)
                {
                    vinBytes[location] = vin[i];
                    location++;
                }
                string vinString = Encoding.ASCII.GetString(vinBytes);

                for (int i = 4; i < 7; i++)
                {
                    vinString += ConvertByteToHexString(vin[i]);
                }

                vinString = vinString.Substring(0, vinString.Length - 1);
                return vinString;
            }
            return string.Empty;
        }

        public static string ConvertBytesToAsciiString(byte[] data, int start, int length)
        {
            // A length below 1, or a slice past the end, gives an empty string instead of
            // throwing.
            if (length < 1)
                return string.Empty;

            if (data.Length < (start + length))
                return string.Empty;

            var subData = new byte[length];
            for (int i = start; i < start + length; i++)
            {
                subData[i - start] = data[i];
            }

            return Encoding.ASCII.GetString(subData);
        }

        //Convert Bytes Array To Hex String - on UInt32
        public static string ConvertUint32ToHexString(uint value)
        {
            // The bytes are swapped before formatting, so on a little-endian machine 0x0001ABCD
            // prints most significant first as "0001ABCD", always eight digits.
            return (ConvertBytesToHexString2(SwitchEndian(BitConverter.GetBytes(value))));
        }

        //Convert Bytes Array To Hex String - on UInt16 Array
        public static string ConvertUint16SToHexString(ushort[] data)
        {
            string result = string.Empty;
            for (int i = 0; i <= data.GetUpperBound(0); i++)
            {
                // Each value becomes four upper-case hex digits followed by a space, including the
                // last one: {0x1, 0xABCD} gives "0001 ABCD ".
                result += data[i].ToString("X4");
                result += " ";
            }
            return result;
        }

        //Convert Bytes Array To Hex String
        public static string ConvertBytesToHexString(byte[] data)
        {
            if (null == data)
                return string.Empty;

            string result = string.Empty;

            foreach (byte t in data)
            {
                result += ConvertByteToHexString(t);
                result += " ";
            }
            // Two-digit hex values joined by single spaces, with the trailing space trimmed:
            // {0x0A, 0xFF} gives "0A FF". Null gives an empty string.
            return result.TrimEnd();
        }

        //Convert DTC To Hex
        public static string ConvertUint32FaultCodeToHex(uint faultCode)
        {
            var tempBytes = BitConverter.GetBytes(faultCode);

            // Bytes 3 down to 0 of the machine-order array are printed. On a little-endian machine
            // this is the value's eight hex digits, most significant first: 0x00123456 gives
            // "00123456".
            return
                (
                    ConvertByteToHexString(tempBytes[3]) +
                    ConvertByteToHexString(tempBytes[2]) +
                    ConvertByteToHexString(tempBytes[1]) +
                    ConvertByteToHexString(tempBytes[0])
                );
        }

        //Convert DTC To Hex
        public static string ConvertUintFaultCodeToHex(uint faultCode)
        {
            var tempBytes = BitConverter.GetBytes(faultCode);

            // Only the two lowest bytes are printed, high byte first on a little-endian machine.
            // The upper 16 bits are dropped, so 0x00123456 gives "3456".
            return
                (
                    ConvertByteToHexString(tempBytes[1]) +
                    ConvertByteToHexString(tempBytes[0])
                );
        }

        //Convert To Hex String
        public static string ConvertBytesToXMLHexString(byte[] data)
        {
            string result = string.Empty;

            if (null == data)
                return string.Empty;

            for (int i = 0; i <= data.GetUpperBound(0); i++)
            {
                result += ConvertByteToHexString(data[i]);
                // Commas go between bytes but not after the last, so {0x0A, 0xFF} gives "0A,FF",
                // the form ConvertXMLStringToBytes reads back. An empty array gives an empty
                // string.
                if (i < data.GetUpperBound(0))
                {
                    result += ",";
                }
            }

            return result;
        }

        //Convert Bytes Array To Hex String With No Spaces
        //Used For Masks
        public static string ConvertBytesToHexString2(byte[] data)
        {
            string result = string.Empty;

            // Digits run together with nothing between them: {0x12, 0x34} gives "1234". Null input
            // throws here, unlike ConvertBytesToHexString.
            for (int i = 0; i <= data.GetUpperBound(0); i++)
            {
                result += ConvertByteToHexString(data[i]);
            }

            return result;
        }

        //Convert Bytes Array To Int16
        public static int ConvertBytesToInt(byte[] data)
        {
            // The first two bytes are read unsigned in machine order. On a little-endian machine,
            // {0x34, 0x12} gives 0x1234 (4660). Fewer than two bytes throws.
            return BitConverter.ToUInt16(data, 0);
        }

        //Converts String To Byte[] 
        public static byte[] ConvertStringToByteArray(string data)
        {
            ASCIIEncoding encoding = new ASCIIEncoding();
            // Same result as StrToByteArray: ASCII bytes, with '?' for characters outside ASCII.
            return encoding.GetBytes(data);
        }

        //Convert Bytes To Hex String

        public static string ConvertByteToHexString(byte val)
        {
            // Base-16 Convert.ToString gives lower-case digits without a leading zero, so ToUpper
            // and PadLeft turn 0x0A into "0A".
            return Convert.ToString(val, 0x10).ToUpper().PadLeft(2, '0');
        }

        //Convert Byte To Hex Value
        private static string ConvertByteToHexValue(byte b)
        {
            // Maps a nibble from 0 to 15 to one hex digit. ParseBytePCode masks with 0x0F first,
            // so its calls never reach the final "0" fallback.
            if (b <= 9)
                return b.ToString(CultureInfo.InvariantCulture);
            if (b == 0xA)
                return "A";
            if (b == 0xB)
                return "B";
            if (b == 0xC)
                return "C";
            if (b == 0xD)
                return "D";
            if (b == 0xE)
                return "E";
            if (b == 0xF)
                return "F";
            return "0";
        }

        // Convert BMW Masks To BCD
        public static byte[] ConvertBMWMask(string bits)
        {
            // When an '&' appears after the first character, only the text before the first comma
            // is kept. Such input must contain a comma, or IndexOf returns -1 and Substring
            // throws. The rest goes to ConvertOptionValue with an empty dataMatch.
            if (bits.IndexOf("&", StringComparison.Ordinal) > 0)
            {
                //Remove The Second Packet
                bits = bits.Substring(0, (bits.IndexOf(",", StringComparison.Ordinal)));
            }

            return ConvertOptionValue(bits, string.Empty);
        }

        /// <summary>
        /// Converts an 8 bit string to a numeric representation of the bits
        /// </summary>
        /// <param name="bits">8 bit ascii string of the bits</param>
        /// <returns></returns>
        public static byte ConvertBitStringToByte(string bits)
        {
            // The marker strings "&hh" and "&bb" both give 0xFF, every bit selected.
            if (bits == "&hh")
                return 0xFF;

            if (bits == "&bb")
                return 0xFF;

            string leadingZeros = string.Empty;

            // A "bb" suffix is removed only when a 'b' appears after the first character. The
            // remaining digits are then left-padded with zeros to eight, so "1100bb" becomes
            // "1100", then "00001100".
            if (bits.IndexOf('b') > 0)
                bits = bits.Replace("bb", string.Empty);

            //Make sure there are 8 characters
            if (bits.Length < 8)
            {
                for (int i = 0; i < (8 - bits.Length); i++)
                {
                    leadingZeros += "0";
                }

                bits = leadingZeros + bits;
            }

            byte binVal = 0;
            //Convert
            for (int i = 0; i < bits.Length; i++)
            {
                // Index 0 is the most significant bit. Characters other than '1' count as 0, and
                // indices past 7 have no case, so only the first eight characters can set bits.
                // "00001100" gives 0x08 + 0x04 = 0x0C.
                if (bits.Substring(i, 1) == "1")
                {
                    switch (i)
                    {
                        case 0:
                            binVal += 0x80;
                            break;

                        case 1:
                            binVal += 0x40;
                            break;

                        case 2:
                            binVal += 0x20;
                            break;

                        case 3:
                            binVal += 0x10;
                            break;

                        case 4:
                            binVal += 0x08;
                            break;

                        case 5:
                            binVal += 0x04;
                            break;

                        case 6:
                            binVal += 0x02;
                            break;

                        case 7:
                            binVal += 0x01;
                            break;
                    }
                }
            }
            return binVal;
        }

        //Update Coding Values
        public static byte UpdateCodeValue(byte currentValue, byte newValue, byte mask)
        {
            //Clear Bits
            return (byte)((currentValue & ~mask) | (newValue & mask));
        }

        /// <summary>
        /// Compares a possible Option Codes Bit Values With A Value
        /// </summary>
        /// <param name="val1">Value to use</param>
        /// <param name="val2">Test Value from option list</param>
        /// <param name="mask">Bit Mask</param>
        /// <returns>True=Bits Match, False=Bits Don't Match</returns>
        public static bool CompareValueToOption(byte val1, byte val2, byte mask)
        {
            // Only val1 is masked; val2 is compared as given. So val2 must already have its bits
            // outside the mask cleared. With val1 0x3F and mask 0x0C, val2 0x0C matches, but val2
            // 0x0D never can.
            if ((val1 & mask) == val2)
                return true;
            return false;
        }

        public static bool CompareBytes(byte[] val1, byte[] val2, byte mask, string dataType, byte bytePosition)
        {
            bool result;
            try
            {
                // "binary" and "hex" compare the byte at bytePosition with val2[0] under the mask.
                // "dec" compares that byte exactly. Any other type, null included, compares whole
                // arrays element by element. Out-of-range indexes, such as bytePosition past val1
                // or an empty val2, are caught and give false.
                if (dataType == "binary" | dataType == "hex")
                {
                    result = CompareValueToOption(val1[bytePosition], val2[0], mask);
                    return result;
                }
                if (dataType == "dec")
                {
                    if (val1[bytePosition] == val2[0])
                    {
                        result = true;
                        return result;
                    }
                    result = false;
                    return result;
                }
                else
                {
                    if (val1.Length != val2.Length)
                    {
                        result = false;
                        return result;
                    }
                    // The lengths are equal at this point, so val2[i] is always in range.
                    return (!val1.Where((t, i) => t != val2[i]).Any());
                }

            }
            catch
            {
                result = false; 
            }
            return result;
        }

        public static byte ConvertOptionDataByDataMatch(byte inputValue, string dataMatch)
        {
            byte byteResult = inputValue;

            // The value is shifted so it lands on the run of 1s in the pattern. After "bb" is
            // removed, the loop finds the first '1' and then the first '0' after it; the number of
            // characters from that '0' to the end is the shift.
            if (dataMatch.IndexOf('b') > 0)
                dataMatch = dataMatch.Replace("bb", string.Empty);

            bool startLoop = false;

            //Convert
            for (int i = 0; i < dataMatch.Length; i++)
            {
                if (dataMatch.Substring(i, 1) == "1")
                    startLoop = true;

                if (startLoop && dataMatch.Substring(i, 1) == "0")
                {
                    // Example: "00110000" has its first 0 after the 1s at index 4, so 8 - 4 = 4,
                    // and 0x03 becomes 0x30. With no 0 after the 1s, the value is not shifted.
                    // Bits pushed past bit 7 are lost in the byte cast.
                    int shiftbits = dataMatch.Length - i;
                    byteResult = (byte)(byteResult << shiftbits);
                    break;
                }
            }
            return byteResult;
        }

        //Convert PCode To Int
        public static ushort ConvertByteStringToUInt16(string inputVal)
        {
            // Spaces are removed, lengths 1 and 3 are padded to 2 and 4, and anything longer than
            // four digits keeps only its first four.
            inputVal = inputVal.Replace(" ", "");

            if (inputVal.Length == 1)
                inputVal = "0" + inputVal;

            if (inputVal.Length == 3)
                inputVal = "0" + inputVal;

            if (inputVal.Length > 4)
                inputVal = inputVal.Substring(0, 4);

            var ret = new byte[inputVal.Length / 2];

            // Four digits become two bytes in text order, and BitConverter reads them in machine
            // order. So on a little-endian machine "12 34" gives 0x3412, not 0x1234. Two digits
            // are read as a single hex byte.
            if (inputVal.Length > 2)
            {
                int x = 0;
                for (int i = 0; i < inputVal.Length; i += 2)
                {
                    ret[x] = Convert.ToByte(inputVal.Substring(i, 2), BitSizeShort);
                    x++;
                }
            }
            else
            {
                return Convert.ToUInt16(Convert.ToByte(inputVal.Substring(0, 2), BitSizeShort));
            }

            return BitConverter.ToUInt16(ret, 0);
        }

        //Convert integer to Uint16 for python mods
        public static ushort ConvertIntStringToUInt16(string inputVal)
        {
            // Every 'd' is removed and the rest is read as decimal: "120d" gives 120. Values
            // outside 0 to 65535 throw.
            inputVal = inputVal.Replace("d", string.Empty);

            return Convert.ToUInt16(inputVal);
        }

        //Convert Command Container To String   
        public static string ConvertCommandContainerToString(CommandContainer[] commands)
        {
            string result = string.Empty;
            int cnt = 0;

            if (commands == null)
                return string.Empty;


            foreach (CommandContainer command in commands)
            {
                if (cnt > 0)
                    result += "|";

                // Each container's bytes become spaced hex, with '|' between containers, so two
                // commands give "10 01|22 F1 90". The bytes are separated by spaces, not the
                // commas ConvertXMLStringToContainer reads.
                result += ConvertBytesToHexString(command.command);
                cnt++;
            }

            return result;
        }

        //Convert Binary To UInt
        public static ushort ConvertBinStringToUint16(string bits)
        {
            byte binVal = 0;
            // The same bit-string parse as ConvertBitStringToByte, except that "bb" is always
            // removed and the "&hh" and "&bb" markers get no special case ("&bb" gives 0). The
            // byte result is widened, so it never exceeds 255.
            bits = bits.Replace("bb", string.Empty);

            string leadingZeros = string.Empty;

            //Make sure there are 8 characters
            if (bits.Length < 8)
            {
                for (int i = 0; i < (8 - bits.Length); i++)
                {
                    leadingZeros += "0";
                }

                bits = leadingZeros + bits;
            }

            //Convert
            for (int i = 0; i < bits.Length; i++)
            {
                if (bits.Substring(i, 1) == "1")
                {
                    switch (i)
                    {
                        case 0:
                            binVal += 0x80;
                            break;

                        case 1:
                            binVal += 0x40;
                            break;

                        case 2:
                            binVal += 0x20;
                            break;

                        case 3:
                            binVal += 0x10;
                            break;

                        case 4:
                            binVal += 0x08;
                            break;

                        case 5:
                            binVal += 0x04;
                            break;

                        case 6:
                            binVal += 0x02;
                            break;

                        case 7:
                            binVal += 0x01;
                            break;
                    }
                }
            }

            return binVal;
        }

        //Clean Up Deliminators
        public static string CleanUpSpaceDeliminators(string input)
        {
            // Hyphens, underscores and dots become spaces, and then one pass replaces each double
            // space with one. Replace does not rescan its output, so "a--b" ends as "a b", but
            // "a---b" ends as "a  b", still two spaces.
            input = input.Replace("-", " ");
            input = input.Replace("_", " ");
            input = input.Replace(".", " ");
            input = input.Replace("  ", " ");
            return input;
        }

        //Convert UInt16 To byter
        public static byte[] ConvertByteValue(string inputVal)
        {
            // The text is read as hex. Three or more digits give two bytes from the first four
            // digits, with three digits padded first, so "1A2" becomes "01A2", giving {0x01,
            // 0xA2}. Digits beyond the fourth are ignored. One or two digits give a single byte.
            if (inputVal.Length > 2)
            {
                if (inputVal.Length == 3)
                    inputVal = "0" + inputVal;

                return new[]
                           {
                               Convert.ToByte(inputVal.Substring(0, 2), BitSizeShort),
                               Convert.ToByte(inputVal.Substring(2, 2), BitSizeShort)
                           };
            }

            if (inputVal.Length == 1)
                inputVal = "0" + inputVal;

            return new[] { Convert.ToByte(inputVal, BitSizeShort) };
        }

        //Keep Length
        public static int GetByteStringLength(string inputVal)
        {
            bool increment = false;

            string[] charSplits = inputVal.Split(' ');

            foreach (string s in charSplits)
            {
                // Counts space-separated tokens and doubles the count if any token is longer than
                // three characters. "12 34" gives 2, while "1234 56" gives 4.
                if (s.Length > 3)
                    increment = true;
            }

            if (increment)
                return (charSplits.Length * 2);

            return charSplits.Length;
        }

        //Convert UInt16 To byter
        public static byte[] ConvertOptionValue(string inputVal, string dataMatch)
        {
            // The marker character picks the parse, checked in this order: 'd', then 'b', then
            // 'h', and finally dataMatch when there is none. A marker counts only when it appears
            // after the first character (IndexOf > 0). No match anywhere returns this empty array.
            var ret = new byte[0];

            //User Data
            if (inputVal.IndexOf('d') > 0)
            {
                // Decimal user data: "12d" becomes 12. If dataMatch holds a bit pattern, the value
                // is shifted onto that pattern's run of 1s.
                inputVal = inputVal.Replace("d", string.Empty);

                byte intUserData = Convert.ToByte(inputVal);

                var option = new byte[1];

                if (dataMatch.IndexOf('b') > 0)
                    option[0] = ConvertOptionDataByDataMatch(intUserData, dataMatch);
                else
                    option[0] = intUserData;

                return option;
            }

            //Binary Data
            if (inputVal.IndexOf('b') > 0)
            {
                // Bit string: "0011bb" gives 0x03, which is then shifted to fit dataMatch. An
                // empty dataMatch leaves it unshifted.
                var binToByte = ConvertBitStringToByte(inputVal);
                return new[] { ConvertOptionDataByDataMatch(binToByte, dataMatch) };
            }

            //Straight Hex Values
            if (inputVal.IndexOf('h') > 0)
            {
                // Text with 'h' also goes through ConvertBitStringToByte, so "&hh" gives 0xFF. The
                // result is returned without any dataMatch shift.
                var binToByte = ConvertBitStringToByte(inputVal);
                return new[] { binToByte };
            }

            // With dataMatch "&hh", text longer than four characters is split on spaces into hex
            // bytes, so "01 02 03" gives {0x01, 0x02, 0x03}. Shorter text has its spaces removed
            // and is read as one hex byte, so "0 A" gives 0x0A.
            if (dataMatch == @"&hh")
            {
                if (inputVal.Length > 4)
                {
                    var vals = inputVal.Split(' ');
                    var bytes = new byte[vals.Length];

                    int cnt = 0;
                    foreach (string s in vals)
                    {
                        bytes[cnt] = Convert.ToByte(s, BitSizeShort);
                        cnt++;
                    }

                    return bytes;
                }

                inputVal = inputVal.Replace(" ", "");
                var queryByte = Convert.ToByte(inputVal, BitSizeShort);

                return new[] { queryByte };
            }
            if (dataMatch == @"&dd")
            {
                // Each space-separated part is read as decimal: "10 20" gives {10, 20}.
                var vals = inputVal.Split(' ');
                var bytes = new byte[vals.Length];

                int cnt = 0;
                foreach (string s in vals)
                {
                    bytes[cnt] = Convert.ToByte(s);
                    cnt++;
                }

                return bytes;
            }

            if (dataMatch == @"&bb")
            {
                // Despite the binary marker, each part is read as a hex byte, not as a bit string.
                var vals = inputVal.Split(' ');
                var bytes = new byte[vals.Length];

                int cnt = 0;
                foreach (string s in vals)
                {
                    bytes[cnt] = Convert.ToByte(s, BitSizeShort);
                    cnt++;
                }

                return bytes;
            }

            return ret;
        }

        #region Mask Reading

        /// <summary>
        /// Checks if bit at the specified position in the specified byte is flagged (True) or not (False)
        /// </summary>
        /// <param name="data"></param>
        /// <param name="position"></param>
        /// <returns></returns>
        public static bool IsBitFlagged(byte data, int position)
        {
            // position counts from 1 at the least significant bit to 8 at the most significant.
            // Each step tests one bit by its weight and subtracts it before the next lower test.
            // 0x05 is flagged at positions 1 and 3 only. Positions outside 1 to 8 give false.
            if (position == 8 && data >= 128)
                return true;
            if (data >= 128) data -= 128;

            if (position == 7 && data >= 64)
                return true;
            if (data >= 64) data -= 64;

            if (position == 6 && data >= 32)
                return true;
            if (data >= 32) data -= 32;

            if (position == 5 && data >= 16)
                return true;
            if (data >= 16) data -= 16;

            if (position == 4 && data >= 8)
                return true;
            if (data >= 8) data -= 8;

            if (position == 3 && data >= 4)
                return true;
            if (data >= 4) data -= 4;

            if (position == 2 && data >= 2)
                return true;
            if (data >= 2) data -= 2;

            if (position == 1 && data >= 1)
                return true;


            return false;
        }

        public static bool IsBitSet(byte pInput, int pPosition)
        {
            // A one-bit window at pPosition, counted from 1 at the least significant bit.
            // Positions 1 to 8 give the same answer as IsBitFlagged. Position 9 and above fail
            // GetBits' length check and throw.
            return GetBits(pInput, pPosition, 1, false) == 1;
        }

        /// <summary>
        /// Collects pLength bits starting at the 1-based pStartIndex and packs them into the low
        /// bits of the result. GetBits(0xB4, 3, 3) reads bits 3, 4 and 5, which are 1, 0 and 1, and
        /// returns 0x05. pStartIndex + pLength may not exceed 9, so the window always stays inside
        /// the byte.
        /// </summary>
        public static byte GetBits(byte pInput, int pStartIndex, int pLength, bool pShift)
        {
            int @out = 0;
            int length = 1;

            // size is the position of the highest set bit. The loop stops once the output position
            // passes it, which loses nothing, because every input bit read from there on is higher
            // and therefore zero.
            int size = SizeOf(pInput);
            // validate startIndex (1-16)
            if (pStartIndex < 1 || pStartIndex > BitSizeShort)
            {
                throw new ArgumentException("startIndex must be between 1 and 16.",
            "startIndex");
            }
            // validate length (0-8)
            if ((pLength < 0 || pLength + pStartIndex > 9))
            {
                throw new ArgumentException("length must be between 0 and 8.", "length");
            }
            // write input into output
            for (int i = pStartIndex;
                 i < pLength + pStartIndex && length <= size;
                 ++length, ++i)
            {
                // create mask
                int bitVal = 1 << i - 1;
                // if bit is present in input, add it to return value
                if ((pInput & bitVal) == bitVal)
                {
                    @out |= 1 << length - 1;
                }
            }
            // When shifting, the result moves left by size minus length, where length is one past
            // the last output position. In the example above length ends at 4 and size is 8, so
            // 0x05 becomes 0x50. The shift depends on the input's top set bit, not on a fixed
            // width.
            if (pShift && length < size)
            {
                @out <<= (size - length);
            }
            return (byte)@out;
        }

        public static int SizeOf(byte pInput)
        {
            // Returns the 1-based position of the highest set bit, or 0 for zero: 0x01 gives 1,
            // 0x05 gives 3, 0x80 gives 8.
            int retval = 0;

            if (pInput == 0)
            {
                retval = 0;
            }
            else if (pInput == 1)
            {
                retval = 1;
            }
            else
            {
                for (int i = 8; i > 1; --i)
                {
                    int bitVal = 1 << i - 1;
                    if ((pInput & bitVal) == bitVal)
                    {
                        retval = i;
                        break;
                    }
                }
            }
            return retval;
        }

        public static byte GetBits(byte pInput, int pStartIndex)
        {
            // The default length of 8 passes validation only when pStartIndex is 1. Any higher
            // start pushes start + length past 9, and GetBits throws.
            return (GetBits(pInput, pStartIndex, BitSizeLong / 8, false));
        }

        public static byte GetBits(byte pInput, int pStartIndex, bool pShift)
        {
            return (GetBits(pInput, pStartIndex, BitSizeLong / 8, pShift));
        }

        public static byte GetBits(byte pInput, int pStartIndex, int pLength)
        {
            return (GetBits(pInput, pStartIndex, pLength, false));
        }

        #endregion

        //Encrypted File Decoding
        public static string GetEncryptedFileString(string sInputFilename, string sKey)
        {
            // The ASCII bytes of sKey serve as both the DES key and the IV, so the key string must
            // encode to the byte length DES accepts, or setting Key throws.
            var des = new DESCryptoServiceProvider
                          {
                              Key = Encoding.ASCII.GetBytes(sKey),
                              IV = Encoding.ASCII.GetBytes(sKey)
                          };

            var fileStream = new FileStream(sInputFilename, FileMode.Open, FileAccess.Read);
            ICryptoTransform desDecrypt = des.CreateDecryptor();
            var cryptostream = new CryptoStream(fileStream, desDecrypt, CryptoStreamMode.Read);

            // The file is decrypted as it is read, and the whole plaintext is returned.
            // StreamReader detects a byte-order mark and otherwise decodes UTF-8. Disposing the
            // reader closes the crypto stream and, through it, the file.
            using (var streamReader = new StreamReader(cryptostream))
            {
                return streamReader.ReadToEnd();
            }
        }

        //Encrypted File Decoding
        public static Stream GetEncryptedFile(this string sInputFilename, string sKey)
        {
            // Uses the same key-as-IV setup as EncryptFile, so a file written there with a given
            // sKey reads back here with the same sKey.
            var des = new DESCryptoServiceProvider
            {
                Key = Encoding.ASCII.GetBytes(sKey),
                IV = Encoding.ASCII.GetBytes(sKey)
            };

            var fileStream = new FileStream(sInputFilename, FileMode.Open, FileAccess.Read);
            ICryptoTransform desDecrypt = des.CreateDecryptor();
            var cryptostream = new CryptoStream(fileStream, desDecrypt, CryptoStreamMode.Read);

            // The stream is returned unread. The caller owns it and must dispose it, which also
            // closes the underlying file.
            return cryptostream;
        }

        // Encrypt File
        public static void EncryptFile(string sInputFilename, string sOutputFilename, string sKey)
        {
            var fsInput = new FileStream(sInputFilename, FileMode.Open, FileAccess.Read);
            // FileMode.Create makes a new output file or truncates an existing one.
            var fsEncrypted = new FileStream(sOutputFilename, FileMode.Create, FileAccess.Write);

            var des = new DESCryptoServiceProvider
                          {
                              Key = Encoding.ASCII.GetBytes(sKey),
                              IV = Encoding.ASCII.GetBytes(sKey)
                          };

            ICryptoTransform desencrypt = des.CreateEncryptor();
            var cryptostream = new CryptoStream(fsEncrypted, desencrypt, CryptoStreamMode.Write);

            var bytearrayinput = new byte[fsInput.Length];
            fsInput.Read(bytearrayinput, 0, bytearrayinput.Length);
            cryptostream.Write(bytearrayinput, 0, bytearrayinput.Length);
            // Closing the CryptoStream writes the final padded block. Without this step the last
            // block would be missing from the output.
            cryptostream.Close();

            fsInput.Close();
            fsEncrypted.Close();
        }

        //Is Decimal
        /// <summary>
        /// Determines if a string is a number
        /// </summary>
        /// <param name="theValue"></param>
        /// <returns></returns>
        public static bool IsDecimal(string theValue)
        {
            double retNum;
            // double.TryParse uses the current culture and by default also accepts thousands
            // separators, exponents and surrounding whitespace, so "1,5" may be read differently
            // depending on the machine.
            return double.TryParse(theValue, out retNum);
        }

        //Beep
        public static void Beep(int numBeeps)
        {
            // One tone per pass, with a 100 ms pause after each. numBeeps of zero or less does
            // nothing.
            for (int i = 0; i < numBeeps; i++)
            {
                Console.Beep();
                Thread.Sleep(100);
            }
        }

        public static string ConvertByteToBCD(byte data)
        {
            // A packed-BCD byte shows its two decimal digits when printed as hex, so 0x42 gives
            // "42". A non-BCD byte such as 0x4A comes out as "4A".
            return ConvertByteToHexString(data);
        }

        //Byte to BCD
        public static string ConvertBytesToBCD(byte[] data)
        {
            // The hex pairs are joined without spaces: {0x12, 0x34} gives "1234".
            return ConvertBytesToHexString(data).Replace(" ", "");
        }

        public static string ConvertBytesToBCD(byte[] data, int start, int stop)
        {
            // stop is exclusive, so start 1 and stop 3 take bytes 1 and 2. stop before start gives
            // a negative size and throws.
            var adjData = new byte[stop - start];
            int cnt = 0;
            for (int i = start; i < stop; i++)
            {
                adjData[cnt++] = data[i];
            }
            return ConvertBytesToHexString(adjData).Replace(" ", "");
        }

        public static string ResultsToBCD(byte[] data)
        {
            if (data.Length < 1)
                return string.Empty;

            // Empty input gives an empty string; otherwise the result is the same unspaced hex as
            // ConvertBytesToBCD.
            return data.Aggregate(string.Empty, (current, intByte) => current + ConvertByteToHexString(intByte));
        }

        /// <summary>
        /// Inserts "-"s into 6 length string
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string FormatDateString(string data)
        {
            // Only the first six characters are used: "123456" gives "12-34-56", and any further
            // characters are dropped. Strings shorter than six come back unchanged.
            if (data.Length < 6)
                return data;

            return data.Substring(0, 2) + "-" + data.Substring(2, 2) + "-" + data.Substring(4, 2);
        }

        /// <summary>
        /// Formats Porsche Part Numbers With Deliminators
        /// </summary>
        /// <param name="partNum"></param>
        /// <returns></returns>
        public static string FormatPorschePartNum(string partNum)
        {
            string result;

            try
            {
                if (partNum.Length < 9)
                    return partNum;

                if (partNum.Substring(0, 1) == "0")
                {
                    partNum = partNum.Substring(1, 3) + "." +
                               partNum.Substring(4, 3) + "." +
                               partNum.Substring(7, 3) + "." +
                               partNum.Substring(10, 2);
                }
                else
                {
                    partNum = partNum.Substring(0, 3) + "." +
                                partNum.Substring(3, 3) + "." +
                                partNum.Substring(6, 3) + "." +
                                partNum.Substring(9, 2);
                }

                result = partNum;
            }
            catch
            {
                result = partNum;
            }

            return result;
        }

        //Parse Xml String Of Localized Content
        public static string ReadInnerTextLocalizedCoding(string xmlData, string currentCulture)
        {
            // Text without "/locale" is returned as is. Otherwise it is parsed as an XML fragment,
            // and malformed XML throws XmlException out of this method.
            if (xmlData.IndexOf("/locale", StringComparison.Ordinal) == -1)
                return xmlData;

            string englishString = string.Empty;
            string convertedString = string.Empty;

            var xmlNsMgr = new XmlNamespaceManager(new NameTable());
            var parserContext = new XmlParserContext(null, xmlNsMgr, null, XmlSpace.None);

            var xmlReader = new XmlTextReader(xmlData, XmlNodeType.Element, parserContext)
                                         {
                                             WhitespaceHandling = WhitespaceHandling.None,
                                             XmlResolver = null
                                         };

            while (xmlReader.Read())
            {
                switch (xmlReader.NodeType)
                {
                    case XmlNodeType.Text:
                        // XmlLang is the xml:lang value in scope for the text node. Text under
                        // "en-us" becomes the fallback, and text whose xml:lang equals
                        // currentCulture exactly, case included, becomes the result. Later matches
                        // overwrite earlier ones, and when neither language appears the result is
                        // an empty string.
                        if (xmlReader.XmlLang == "en-us")
                            englishString = xmlReader.Value;

                        if (xmlReader.XmlLang == currentCulture)
                            convertedString = xmlReader.Value;

                        break;

                    case XmlNodeType.Element:
                        break;

                    case XmlNodeType.EndElement:
                        break;
                }
            }

            if (convertedString == string.Empty)
                return englishString;

            return convertedString;
        }

        public static int CheckBitInt(byte data, byte mask)
        {
            // Returns 1 only when every bit of mask is set in data. data 0x06 with mask 0x06 gives
            // 1, but with mask 0x0E gives 0. A zero mask always gives 1.
            if ((data & mask) == mask)
                return 1;
            return 0;
        }

        public static bool CheckBit(byte[] data, int bytePos, byte mask)
        {
            // The same all-bits test on data[bytePos]. An out-of-range bytePos throws.
            if ((data[bytePos] & mask) == mask)
                return true;
            return false;
        }

        public static bool ValidateData(string data, string regexPattern)
        {
            // Match succeeds on any substring unless regexPattern is anchored with ^ and $. An
            // invalid pattern makes the Regex constructor throw ArgumentException.
            Regex r = new Regex(regexPattern);
            return r.Match(data).Success;
        }

        /// <summary>
        /// Converts 1 byte DTC to 3 byte DTC
        /// </summary>
        /// <param name="currentCode"></param>
        /// <returns></returns>
        public static uint ConvertFCByteToInt(uint currentCode)
        {
            // Codes above 0xFF are returned unchanged.
            if (currentCode > 0xFF)
                return currentCode;

            //Convert Hex to Decimal For 3 Byte Conversion; a byte with a digit A to F is no BCD code and
            //gives 0, as in ByteBCDToInt
            try
            {
                // The hex text of the byte is reread as decimal, so 0x42 becomes the number 42.
                return Convert.ToUInt32(Convert.ToString((long)currentCode, 16), 10);
            }
            catch (FormatException)
            {
                return 0;
            }
        }

        public static byte Calculate7BitParity(byte address)
        {
            // For an address below 0x80, the multiply copies the byte into all eight byte lanes,
            // and the mask keeps bit k in lane k. Modulo 511 then sums those bits, so the
            // expression is the number of set bits, and & 1 gives its parity.
            var countOnes = ((long)(address * 0x0101010101010101UL & 0x8040201008040201UL) % 0x1FFL) & 1;
            address = (byte)(address << 1);
            // The shift pair clears bit 7, which is set again below only when the count is even:
            // 0x03 (two bits) gives 0x83, while 0x07 (three bits) stays 0x07.
            address = (byte)(address >> 1);

            if (countOnes == 0)
                address |= 0x80;
            return address;
        }

        public static string RemoveNull(string data)
        {
            // Trims U+0000 from both ends only; nulls inside the string stay.
            return data.Trim((char)0x00);
        }

        public static string RemoveGarbageChars(string data)
        {
            // Keeps only characters from '!' to '~' (codes 33 to 126). Spaces, tabs, line breaks
            // and non-ASCII letters are all removed, so "A B\r\n" gives "AB".
            return data.Where(a => a > ' ' && a < 127).Aggregate(string.Empty, (current, b) => current + b);
        }

        public static string IntToPCode(ushort val)
        {
            // The swap puts the high byte first on a little-endian machine, and then
            // ConvertBytesToPCode decodes it: 0x4123 gives "C0123".
            return ConvertBytesToPCode(SwitchEndian(BitConverter.GetBytes(val)));
        }

        public static string IntToPCodeVAG(ushort val)
        {
            // Unlike IntToPCode, the number is printed in decimal and padded to four digits: 123
            // gives "P0123" and 0x1234 (4660) gives "P4660". Values above 9999 give five digits.
            string shortVal = Convert.ToString(val).PadLeft(4,'0');
            return "P" + shortVal;
        }

        public static string ConvertUintToPCode(ushort val)
        {
            // Takes the same steps as IntToPCode, so both return the same string for every value.
            return ConvertBytesToPCode(SwitchEndian(BitConverter.GetBytes(val)));
        }

        public static string ConvertBytesToPCode(byte[] data)
        {
            string code = string.Empty;

            // Only 2- and 3-byte inputs are decoded; any other length gives an empty string. The
            // first byte gives the letter and two digits, and each further byte gives two hex
            // digits: {0x01, 0x23, 0x45} gives "P012345".
            if (data.Length == 2)
            {
                code = ParseBytePCode(data[0]);
                code += ConvertByteToHexString(data[1]);
            }
            else if (data.Length == 3)
            {
                code = ParseBytePCode(data[0]);
                code += ConvertByteToHexString(data[1]);
                code += ConvertByteToHexString(data[2]);
            }

            return code;
        }

        public static string ParseBytePCode(byte data)
        {
            string code = string.Empty;
            string system = string.Empty;

            // Bits 7-6 choose the letter, bits 5-4 a digit from 0 to 3, and bits 3-0 one hex
            // digit. Both masked switches cover every possible value, so code and system are never
            // left empty. 0xD5 gives "U15".
            switch (data & (0xC0))
            {
                case 0x00:
                    code = "P";
                    break;

                case 0x40:
                    code = "C";
                    break;

                case 0x80:
                    code = "B";
                    break;

                case 0xC0:
                    code = "U";
                    break;
            }

            switch (data & (0x30))
            {
                case 0x00:
                    system = "0";
                    break;

                case 0x10:
                    system = "1";
                    break;

                case 0x20:
                    system = "2";
                    break;

                case 0x30:
                    system = "3";
                    break;
            }

            var finalCode = ConvertByteToHexValue((byte)(data & 0x0F));

            return code + system + finalCode;
        }

        public static uint ConvertBytestoUint(byte[] data, bool swapEndian)
        {
            // More than four bytes keeps only the first four. Four or fewer are right-aligned in a
            // zeroed buffer, so {0x12, 0x34} becomes {0, 0, 0x12, 0x34}. With swapEndian on a
            // little-endian machine that reads as 0x1234; without it, as 0x34120000. An empty
            // array gives 0.
            var dataBytes = new byte[4];

            if (data.Length > 4)
            {
                for (int i = 0; i < 4; i++)
                {
                    dataBytes[i] = data[i];
                }
            }
            else
            {
                data.CopyTo(dataBytes, 4 - data.Length);
            }

            if (swapEndian)
                return BitConverter.ToUInt32(SwitchEndian(dataBytes), 0);

            return BitConverter.ToUInt32(dataBytes, 0);
        }

        public static int ConvertBytestoInt(byte[] data, bool swapEndian)
        {
            // The same layout, read as signed. {0xFF, 0xFF, 0xFF, 0xFF} with swapEndian gives -1,
            // but {0xFF} gives 255, because the padding zeros sit in front.
            var dataBytes = new byte[4];

            if (data.Length > 4)
            {
                for (int i = 0; i < 4; i++)
                {
                    dataBytes[i] = data[i];
                }
            }
            else
            {
                data.CopyTo(dataBytes, 4 - data.Length);
            }

            if (swapEndian)
                return BitConverter.ToInt32(SwitchEndian(dataBytes), 0);

            return BitConverter.ToInt32(dataBytes, 0);
        }

        /// <summary>
        /// Gets the Current Date In UDS Byte Format (.Net Format)
        /// </summary>
        /// <returns></returns>
        public static byte[] GetCurrentDateUDSByteFormat()
        {
            var dateBytes = new byte[3];

            DateTime now = DateTime.Now;
            int intYear = now.Year;
            string strYear = intYear.ToString(CultureInfo.InvariantCulture).Substring(2, 2);
            int intMonth = now.Month;
            string strMonth = intMonth.ToString(CultureInfo.InvariantCulture);
            int intDay = now.Day;
            string strDay = intDay.ToString(CultureInfo.InvariantCulture);

            // Each field's decimal text is read as hex, which yields packed BCD: month 12 becomes
            // 0x12, and the last two year digits are packed the same way. Single-digit months and
            // days need no padding, since "5" read as hex is 0x05.
            byte byteYear = Convert.ToByte(strYear, BitSizeShort);
            byte byteMonth = Convert.ToByte(strMonth, BitSizeShort);
            byte byteDay = Convert.ToByte(strDay, BitSizeShort);

            dateBytes[0] = byteYear;
            dateBytes[1] = byteMonth;
            dateBytes[2] = byteDay;

            return dateBytes;
        }

        /// <summary>
        /// Converts 0x04026011C0 format date to .net DateTime
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static DateTime ByteArrayToDateTimeUDS(byte[] data)
        {
            // Anything other than exactly four bytes gives default(DateTime). The bytes are then
            // reversed and read as one 32-bit value, so on a little-endian machine data[0] is the
            // most significant byte.
            if (data.Length != 4)
                return new DateTime();

            //0x8011C004
            uint uintData = BitConverter.ToUInt32(SwitchEndian(data), 0);

            //0bYYYYYYMMMMDDDDDHHHHHmmmmmmSSSSSS
            uint year = (uintData >> 26) + 2000;
            // Each shift pair clears the bits above a field and slides the field to the bottom.
            // Per the layout comment above, the fields are a 6-bit year offset from 2000, then 4
            // bits of month, 5 of day, 5 of hour, 6 of minute and 6 of second. A zero month or any
            // other out-of-range field makes the DateTime constructor throw.
            uint month = (uintData << 6) >> 28;
            uint day = (uintData << 10) >> 27;
            uint hour = (uintData << 15) >> 27;
            uint min = (uintData << 20) >> 26;
            uint sec = (uintData << 26) >> 26;

            return new DateTime((int)year, (int)month, (int)day, (int)hour, (int)min, (int)sec);
        }

        public static int ByteBCDToInt(byte val)
        {
            int intBCDConv;

            try
            {
                // The byte's hex text is parsed as decimal, so 0x42 gives 42. A byte with a digit
                // from A to F fails the parse and gives 0.
                intBCDConv = Convert.ToInt32(ConvertByteToBCD(val));
            }
            catch
            {
                intBCDConv = 0;
            }
            return intBCDConv;
        }

        /// <summary>
        /// Converts BCD Byte Array To UDS Date
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string BytesToDateUDS(byte[] data)
        {
            string date;

            try
            {
                // The first three bytes are read as BCD year offset from 2000, month and day. An
                // invalid result, such as month 0x13 or a non-BCD byte turned into 0, ends in the
                // catch with an empty string, as does an array shorter than three bytes.
                // ToShortDateString follows the current culture.
                var udsDate = new DateTime(ByteBCDToInt(data[0]) + 2000, ByteBCDToInt(data[1]), ByteBCDToInt(data[2]));
                date = udsDate.ToShortDateString();
            }
            catch
            {
                date = string.Empty;
            }

            return date;
        }

        /// <summary>
        /// Gets log file name
        /// </summary>
        /// <param name="prefix"></param>
        /// <param name="suffix"></param>
        /// <param name="fileDate"></param>
        /// <returns></returns>
        public static string GetLogFileNameByDate(string prefix, string suffix, DateTime fileDate)
        {
            // prefix and suffix become part of the format string itself, so any braces in them are
            // read as format items. The date goes between an underscore and the suffix: prefix
            // "log" and suffix ".txt" give "log_" + the date as yyyy-MM-dd + ".txt".
            return string.Format(prefix + @"_{0:yyyy-MM-dd}" + suffix, fileDate);
        }

        //Check A String For Another String
        public static bool CheckContains(string source, string toCheck, StringComparison comp)
        {
            // A null source throws. An empty toCheck is found at index 0, so the result is true.
            return source.IndexOf(toCheck, comp) >= 0;
        }

        //Round off to nearest value
        public static int RoundToNearest(int iNumberToRound, int iToNearest)
        {
            // Halves round up: 25 to the nearest 10 gives 30, and 24 gives 20. For negative
            // numbers % is negative and always below iToNearest / 2, so the value moves toward
            // zero: -26 gives -20. iToNearest of zero throws DivideByZeroException.
            int val = iNumberToRound % iToNearest;

            if (val >= iToNearest / 2)
            {
                return iNumberToRound - (val) + (iToNearest);
            }
            if (val < iToNearest / 2)
            {
                return iNumberToRound - (val);
            }
            return 0;
        }

        /// <summary>
        /// Converts Int to BCD Value
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static byte ConvertIntToBCDByte(int val)
        {
            // val is printed in decimal and the digits are read as hex, so 59 becomes 0x59. Values
            // of 100 or more overflow a byte and throw, and negative values throw too.
            return Convert.ToByte(Convert.ToString(val, 10), BitSizeShort);
        }

        /// <summary>
        /// Gets Current Date In BCD (UDS) Format (Hour, Min, Sec, Day, Month, Year (Little Endian), Offset)
        /// </summary>
        /// <returns></returns>
        public static byte[] GetCurrentUDSDate()
        {
            var rawData = new byte[8];

            // Time and day/month fields are packed BCD bytes: 14 and 5 become 0x14 and 0x05.
            rawData[0] = ConvertIntToBCDByte(DateTime.Now.Hour);
            rawData[1] = ConvertIntToBCDByte(DateTime.Now.Minute);
            rawData[2] = ConvertIntToBCDByte(DateTime.Now.Second);
            rawData[3] = ConvertIntToBCDByte(DateTime.Now.Day);
            rawData[4] = ConvertIntToBCDByte(DateTime.Now.Month);
            // The year stays binary, not BCD. After the swap on a little-endian machine, its high
            // byte lands at index 5 and its low byte at index 6.
            var yearBytes = BitConverter.GetBytes(SwitchEndianUInt16((ushort)DateTime.Now.Year));
            yearBytes.CopyTo(rawData, 5);
            rawData[7] = 0x80;

            return rawData;
        }

        /// <summary>
        /// Tests If A Bit Is Set
        /// </summary>
        /// <param name="inputByte"></param>
        /// <param name="mask"></param>
        /// <returns></returns>
        public static bool TestBit(byte inputByte, byte mask)
        {
            // The same all-bits test as CheckBitInt, returning bool; a zero mask always gives
            // true.
            return (inputByte & mask) == mask;
        }
    }
}
