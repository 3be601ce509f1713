/*
 * Collects Windows interop calls and message framing for several diagnostic protocols.
 * PreventPowerdown keeps the machine and display awake through SetThreadExecutionState. The
 * formatting methods first allocate the complete frame, then write the header, length and payload,
 * and finally store a checksum in the last slot. The checksum helpers cover every byte except the
 * last, which is what lets a frame hold its own checksum. ConvertCommandContainerToList unwraps
 * command containers into raw byte arrays.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Runtime.InteropServices;


namespace DiagnoseFramework
{
    public static class ProtocolUtil
    {
        /// <summary>
        /// These values are the Win32 ES_SYSTEM_REQUIRED, ES_DISPLAY_REQUIRED and ES_CONTINUOUS
        /// flags, combined with bitwise OR.
        /// </summary>
        public enum ExecutionState : uint
        {
            EsSystemRequired = 0x00000001,
            EsDisplayRequired = 0x00000002,
            EsContinuous = 0x80000000
        }

        #region All the Imports
        [DllImportAttribute("winmm.dll")]
        public static extern int timeGetTime();
        /// <summary>
        /// Windows expects timeBeginPeriod and TimeEndPeriod to be called in matching pairs with
        /// the same period value.
        /// </summary>
        [DllImportAttribute("winmm.dll")]
        public static extern int timeBeginPeriod(int uPeriod);
        [DllImportAttribute("winmm.dll", EntryPoint = "timeEndPeriod")]
        public static extern int TimeEndPeriod(int uPeriod);
        [DllImport("kernel32.dll", CharSet = CharSet.Auto,SetLastError = true)]
        static extern ExecutionState SetThreadExecutionState(ExecutionState executionState);

        #endregion

        /// <summary>
        /// ES_CONTINUOUS makes the system-required and display-required state persist for the
        /// thread until it is changed again. The return value of the call is discarded.
        /// </summary>
        public static void PreventPowerdown()
        {
            ScreenSaver.SetScreenSaverActive(0);
            SetThreadExecutionState(ExecutionState.EsContinuous | ExecutionState.EsSystemRequired | ExecutionState.EsDisplayRequired);
        }

        /// <summary>
        /// Builds the frame as address, total length, data, then XOR checksum. For data {0x00} and
        /// ECU 0x12, the frame is [0x12, 0x04, 0x00, 0x16], where 0x16 = 0x12 ^ 0x04 ^ 0x00.
        /// </summary>
        public static Byte[] BMWDS2FormatMessage(Byte[] data, Byte ecuAddress)
        {
            Byte[] dataToSend = new Byte[data.Length + 3];
            dataToSend[0] = ecuAddress;
            // The length byte counts the whole frame, including address, length and checksum
            // bytes. The cast truncates if the frame exceeds 255 bytes.
            dataToSend[1] = (byte)dataToSend.Length;

            for (int i = 0; i < data.Length; i++)
            {
                 dataToSend[i + 2] = data[i];
            }
            dataToSend[dataToSend.GetUpperBound(0)] = CalcBMWXORChecksum(dataToSend);
            return dataToSend;
        }

        /// <summary>
        /// Unlike DS2, byte 3 holds only the payload length, and the frame carries a fixed 0xB8
        /// lead byte plus the tool address, giving data.Length + 5 bytes in total.
        /// </summary>
        public static Byte[] BMWDS3FormatMessage(Byte[] data, Byte toolAddress, Byte ecuAddress)
        {
            Byte[] dataToSend = new Byte[data.Length + 5];
            dataToSend[0] = 0xB8;
            dataToSend[1] = ecuAddress;
            dataToSend[2] = toolAddress;
            dataToSend[3] = (byte)data.Length;
           
            for (int i = 0; i < data.Length; i++)
            {
                dataToSend[i + 4] = data[i];
            }
            dataToSend[dataToSend.GetUpperBound(0)] = CalcBMWXORChecksum(dataToSend);
            return dataToSend;
        }

        /// <summary>
        /// XORs every byte except the last and returns 0 for an empty array. XOR of two bytes never
        /// exceeds 0xFF, so Convert.ToByte cannot overflow here.
        /// </summary>
        public static Byte CalcBMWXORChecksum(Byte[] message)
        {
            // You can use this method for BMW KWP1281 and KBUS. XOR all bytes
            // Need a minimum of 2 bytes

            Byte calcChecksum = 0x00;

            // GetUpperBound(0) is the last index, so the loop stops before the checksum slot.
            for (int i = 0; i < message.GetUpperBound(0); i++)
            {
                calcChecksum = Convert.ToByte(message[i] ^ calcChecksum);
            }

            return calcChecksum;
        }

        /// <summary>
        /// Sums every byte except the last, modulo 256, so the result fits in a byte. For [0x03,
        /// 0x21, 0x01, x], the sum is 0x25.
        /// </summary>
        public static Byte CalcChecksumKWP2000(Byte[] message)
        {
            // You can use this method for KWP2000. Add all bytes and MOD 256

            Byte calcChecksum = 0x00;

            for (int i = 0; i < message.GetUpperBound(0); i++)
            {
                calcChecksum = (byte)((calcChecksum + message[i]) % 256);
            }
     
            return calcChecksum;
        }

        /// <summary>
        /// Converts a plain command to a comfyly list with the length byte and the checksum at the end
        /// </summary>
        /// <param name="dataToSend"></param>
        /// <returns></returns>
        public static byte[] KWP2000FormatMessageLite(Byte[] dataToSend)
        {
            // The frame is one length byte, then data, then checksum. For data {0x21, 0x01}, it is
            // [0x04, 0x21, 0x01, 0x26].
            int length = dataToSend.GetLength(0) + 2;

            byte[] commandTocheck = new Byte[length];
            // Convert.ToByte throws OverflowException when the frame would exceed 255 bytes, that
            // is, when there are more than 253 data bytes.
            commandTocheck[0] = Convert.ToByte(length);

            for (int i = 0; i < dataToSend.Length; i++)
            {
                commandTocheck[i + 1] = dataToSend[i];
            }

            commandTocheck[length - 1] = CalcChecksumKWP2000(commandTocheck);

            return commandTocheck;
        }

        /// <summary>
        /// Enclose the commandde sequence into the KWP2000 frame.
        /// If length is > 60 -> Word Format with 3 length byte, otherwise Byte Format
        /// </summary>
        /// <param name="messageAddress"></param>
        /// <param name="toolAddress"></param>
        /// <param name="dataToSend"></param>
        /// <returns></returns>
        public static Byte[] KWP2000FormatMessage(Byte messageAddress, Byte toolAddress, Byte[] dataToSend)
        {
            int length;
            Byte[] commandTocheck;
            Byte[] commandTocheck2;

            // Payloads of 60 bytes or fewer use the length bits of the format byte; 61 bytes or
            // more switch to the separate length byte.
            if (dataToSend.Length > 60) // Word Length Format
            {
                length = dataToSend.GetLength(0) + 5;
                commandTocheck = new Byte[length];
                // Format byte 0x80 with zero length bits signals that byte 3 carries the length.
                // Convert.ToByte throws above 255 data bytes.
                commandTocheck[0] = 0x80;
                commandTocheck[1] = messageAddress;
                commandTocheck[2] = toolAddress;
                commandTocheck[3] = Convert.ToByte(dataToSend.Length);

                for (int i = 0; i <= dataToSend.GetUpperBound(0); i++)
                {
                    commandTocheck[i + 4] = dataToSend[i];
                }
                commandTocheck[length - 1] = CalcChecksumKWP2000(commandTocheck);
                return commandTocheck;

            }
            else // Byte Length Format
            {
                length = dataToSend.GetLength(0) + 4;

                commandTocheck2 = new Byte[length];
                // Since length is data.Length + 4, length + 124 equals 0x80 + data.Length. Two
                // data bytes give 0x82; the maximum of 60 gives 0xBC.
                commandTocheck2[0] = Convert.ToByte(length + 124);
                commandTocheck2[1] = messageAddress;
                commandTocheck2[2] = toolAddress;

                for (int i = 0; i < dataToSend.Length; i++)
                {
                    commandTocheck2[i + 3] = dataToSend[i];
                }

                commandTocheck2[length - 1] = CalcChecksumKWP2000(commandTocheck2);
            }
            return commandTocheck2;
        }

        /// <summary>
        /// Convert the comandContainer to the list. Just helper functioon due to backcompatibility
        /// </summary>
        /// <param name="dataToConvert"></param>
        /// <returns></returns>
        public static List<byte[]> ConvertCommandContainerToList(CommandContainer[] dataToConvert)
        {
            List<byte[]> listToSend = new List<byte[]>();

            // Order is preserved, and each list entry is the container's own command array rather
            // than a copy.
            foreach (CommandContainer container in dataToConvert)
            {
                listToSend.Add(container.command);
            }

            return listToSend;
        }    
    }
}
