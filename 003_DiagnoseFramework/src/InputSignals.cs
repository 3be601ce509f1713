using System.Collections.Generic;

namespace DiagnoseFramework
{
    /// <summary>
    /// An input signal: the request, the bit or value table in the reply and its texts.
    /// </summary>
    public struct InputSignals
    {
        public byte[] requestBlock;
        public short bytePos;
        public short BitPos;
        public short mask;
        public short BlockId;
        public string trueValue;
        public string falseValue;
        public string desc;
        public Dictionary<int, string> values;
    }
}
