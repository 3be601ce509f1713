/*
 * Decodes Ascii85 text into bytes: each five characters from '!' to 'u' form a base-85 number
 * written as four big-endian bytes, and 'z' stands for four zero bytes. A short last group is
 * padded and trimmed; null input, any other character, or one trailing character throws.
 */
using System;
using System.IO;

internal static class Ascii85Decoder
{
    /// <summary>
    /// Place values 85^4 down to 1, indexed by a digit's position within its five-character group.
    /// </summary>
    private static readonly uint[] Powers = new uint[] { 0x31c84b1, 0x95eed, 0x1c39, 0x55, 1 };

    public static byte[] Decode(string text)
    {
        if (text == null)
        {
            throw new Exception();
        }
        using (MemoryStream stream = new MemoryStream((text.Length * 4) / 5))
        {
            int count = 0;
            uint tuple = 0;
            foreach (char ch in text)
            {
                // 'z' counts only at a group boundary; inside a group it fails the range check
                // below, since 'z' lies past 'u'.
                if ((ch == 'z') && (count == 0))
                {
                    WriteGroup(stream, tuple, 0);
                    continue;
                }
                if ((ch < '!') || (ch > 'u'))
                {
                    throw new Exception();
                }
                // Example: "s8W-!" sums to exactly 0xFFFFFFFF; any larger group overflows uint and
                // throws OverflowException.
                checked
                {
                    tuple += (uint) (Powers[count] * (ch - '!'));
                }
                count++;
                if (count == 5)
                {
                    WriteGroup(stream, tuple, 0);
                    count = 0;
                    tuple = 0;
                }
            }
            if (count == 1)
            {
                throw new Exception();
            }
            // Fills the missing places with the top digit 84 ('u'), then keeps count - 1 bytes, so
            // three leftover characters yield two bytes.
            if (count > 1)
            {
                int index = count;
                while (index < 5)
                {
                    checked
                    {
                        tuple += Powers[index] * 0x54;
                    }
                    index++;
                }
                WriteGroup(stream, tuple, 5 - count);
            }
            return stream.ToArray();
        }
    }

    /// <summary>
    /// Writes bytes most significant first and drops the last 'missing' ones: 0 writes four bytes,
    /// 3 writes one.
    /// </summary>
    private static void WriteGroup(Stream stream, uint tuple, int missing)
    {
        stream.WriteByte((byte) (tuple >> 0x18));
        if (missing != 3)
        {
            stream.WriteByte((byte) ((tuple >> 0x10) & 0xff));
            if (missing != 2)
            {
                stream.WriteByte((byte) ((tuple >> 8) & 0xff));
                if (missing != 1)
                {
                    stream.WriteByte((byte) (tuple & 0xff));
                }
            }
        }
    }
}
