/*
 * Declares the command codes carried in the third byte of each VCI frame and codes for EEPROM page
 * usage. It also defines two plain containers that each pair an RSA exponent with its modulus.
 */
using System.Numerics;
using DiagnoseFramework;

namespace VciNet
{
    /// <summary>
    /// VciMessage casts these values to a byte, so every code must stay within 0 to 255;
    /// VCIProtocol uses CONFIG_PROTOCOL, PROTOCOL_SEND_READ, PROTOCOL_SEND and PROTOCOL_READ.
    /// </summary>
    public enum VCICommand
    {
        RESET = 0x01,
        FIRMWARE_VER = 0x02,
        SERIAL_NUM = 0x03,
        READ_FLASH = 0x04,
        WRITE_FLASH = 0x05,
        READ_EEPROM = 0x06,
        WRITE_EEPROM = 0x07,
        BOOTLOADER_VER = 0x08,
        ADC = 0x0A,
        TEST_KLINE = 0x0B,
        SPECIAL_COMMAND = 0x10,
        HW_DELAY = 0x11,
        GET_MODE = 0x12,
        RESET_IAP = 0x1F,
        TEST_MICRO_MASTER = 0x77,
        TEST_KLINE_MASTER = 0x78,
        TEST_KLINE_SLAVE = 0x79,
        TEST_CAN_MASTER = 0x7A,
        TEST_CAN_SLAVE = 0x7B,
        TEST_ADC = 0x7C,
        TEST_LED = 0x7D,
        TEST_FRAME = 0x7E,
        DISCONNECT = 0x7F,
        CAN_CONFIG = 0x90,
        CAN_ADD_FILTER = 0x91,
        CAN_READ = 0x92,
        CAN_WRITE = 0x93,
        CAN_STOP = 0x94,
        CAN_READ_ALL = 0x95,
        NEXT_FRAME = 0xFE,
        CONFIG_PROTOCOL = 0x81,
        PROTOCOL_SEND_READ = 0x82,
        PROTOCOL_SEND = 0x83,
        PROTOCOL_READ = 0x84,
        COMMAND_ENCRYPT = 0xA0,
        COMMAND_SET_CONFIG = 0xA1,
        READ_KLINE_INIT = 0xB0,
        READ_KLINE = 0xB1
    }

    public enum VCIEEPROMPageUsage
    {
        INTERFACE_VERSION = 0x01,
        VIN_USAGE = 0x02,
        RSA_SIGNATURE = 0x03
    }

    /// <summary>
    /// The exponent and modulus are each held as a BigInteger, so a modulus of any length fits.
    /// </summary>
    public struct RSAPubKey
    {
        public BigInteger PublicExponent;
        public BigInteger PublicModulus;

        /// <summary>
        /// Takes the exponent first and the modulus second.
        /// </summary>
        public RSAPubKey(BigInteger E, BigInteger N)
        {
            PublicExponent = E;
            PublicModulus = N;
        }
    }

    /// <summary>
    /// Holds the private exponent with its modulus in the same layout as RSAPubKey; as a struct, a
    /// default instance holds zero in both fields.
    /// </summary>
    public struct RSAPriKey
    {
        public BigInteger PrivateExponent;
        public BigInteger PrivateModulus;

        public RSAPriKey(BigInteger D, BigInteger N)
        {
            PrivateExponent = D;
            PrivateModulus = N;
        }
    }
}
