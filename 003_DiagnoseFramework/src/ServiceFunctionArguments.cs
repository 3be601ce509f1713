/*
 * A plain data holder for one argument of a service function: a base command, a byte position,
 * lengths, a data-type name and an input mask. Setters store values unchecked, so null arrays or
 * out-of-range positions pass through unchanged.
 */
using System.Xml.Serialization;


namespace DiagnoseFramework
{
    public class ServiceFunctionArguments
    {
        private byte[] m_BaseCommand;
        private int m_BytePos;
        private int m_CommandDataLength;
        private string m_DataType;
        private int m_InputLength;
        private InputMaskFormat m_InputMask;

        public byte[] BaseCommand { get { return m_BaseCommand; } set { m_BaseCommand = value; } }
        public int BytePos { get { return m_BytePos; } set { m_BytePos = value; } }
        public int CommandDataLength { get { return m_CommandDataLength; } set { m_CommandDataLength = value; } }
        public string DataType { get { return m_DataType; } set { m_DataType = value; } }
        public int InputLength { get { return m_InputLength; } set { m_InputLength = value; } }
        public InputMaskFormat InputMask { get { return m_InputMask; } set { m_InputMask = value; } }

    }
}
