/*
 * Acts as an in-memory byte stream over one array, either owned and growable or wrapped from a
 * caller. The fields origin, position, length and capacity are absolute indices into that array;
 * the public length, position and capacity getters subtract origin, while Seek, GetPosition and
 * GetSegment report absolute values. Writing past length grows capacity by EnsureCapacity and
 * SetCapacity when the buffer is expandable, and clears any gap left by seeking past the end, so
 * unwritten bytes read as zero. Close marks the buffer closed and unwritable, after which most
 * members throw but ToArray and GetRawBuffer still read the array.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

internal class MemoryBuffer : IDisposable
{
    // Fields
    private byte[] buffer;
    /// <summary>
    /// Absolute index of the first byte of the visible segment; reads and seeks never go below it.
    /// </summary>
    private int origin;
    private int position;
    /// <summary>
    /// Absolute index one past the last valid byte, not a count; the visible size is length -
    /// origin.
    /// </summary>
    private int length;
    /// <summary>
    /// Absolute size limit; for wrapped arrays it equals index + count and cannot grow.
    /// </summary>
    private int capacity;
    private bool expandable;
    private bool writable;
    /// <summary>
    /// Controls whether GetBuffer may hand out the array.
    /// </summary>
    private bool exposable;
    private bool isOpen;
    private bool disposed;

    // Methods
    public MemoryBuffer()
        : this(0)
    {
    }

    /// <summary>
    /// Starts empty with length 0, growable and exposable; a capacity of 0 still grows on the first
    /// write.
    /// </summary>
    public MemoryBuffer(int initialCapacity)
    {
        if (initialCapacity < 0)
            throw new ArgumentOutOfRangeException("capacity", "ArgumentOutOfRange_NegativeCapacity");
        buffer = new byte[initialCapacity];
        capacity = initialCapacity;
        expandable = true;
        writable = true;
        exposable = true;
        origin = 0;
        isOpen = true;
    }

    public MemoryBuffer(byte[] data)
        : this(data, true)
    {
    }

    /// <summary>
    /// The given array is used directly and never copied, so writes change the caller's data;
    /// expandable stays false, so the size is fixed at data.Length.
    /// </summary>
    public MemoryBuffer(byte[] data, bool canWrite)
    {
        if (data == null)
            throw new ArgumentNullException("buffer", "ArgumentNull_Buffer");
        buffer = data;
        length = capacity = data.Length;
        writable = canWrite;
        exposable = false;
        origin = 0;
        isOpen = true;
    }

    public MemoryBuffer(byte[] data, int index, int count)
        : this(data, index, count, true, false)
    {
    }

    public MemoryBuffer(byte[] data, int index, int count, bool canWrite)
        : this(data, index, count, canWrite, false)
    {
    }

    /// <summary>
    /// For a 10-byte array with index 2 and count 5, origin and position become 2 and length and
    /// capacity become 7, exposing bytes 2..6 only.
    /// </summary>
    public MemoryBuffer(byte[] data, int index, int count, bool canWrite, bool publiclyVisible)
    {
        if (data == null)
            throw new ArgumentNullException("buffer", "ArgumentNull_Buffer");
        if (index < 0)
            throw new ArgumentOutOfRangeException("index", "ArgumentOutOfRange_NeedNonNegNum");
        if (count < 0)
            throw new ArgumentOutOfRangeException("count", "ArgumentOutOfRange_NeedNonNegNum");
        if (data.Length - index < count)
            throw new ArgumentException("Argument_InvalidOffLen");
        buffer = data;
        origin = position = index;
        capacity = length = index + count;
        writable = canWrite;
        exposable = publiclyVisible;
        expandable = false;
        isOpen = true;
    }

    public bool IsOpen()
    {
        return isOpen;
    }

    public bool IsAvailable()
    {
        return isOpen;
    }

    public bool CanWrite()
    {
        return writable;
    }

    public virtual void Close()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    public void Dispose()
    {
        Close();
    }

    /// <summary>
    /// The disposed flag makes repeat calls do nothing; the array itself is kept, only the flags
    /// are cleared.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposed)
        {
            return;
        }
        if (disposing)
        {
            isOpen = false;
            writable = false;
            expandable = false;
        }
        disposed = true;
    }

    /// <summary>
    /// Returns true only when a new array was allocated, which callers use to skip clearing bytes
    /// that are already zero. A negative value means an int sum overflowed. The new size is at
    /// least 256 and at least double the old one: capacity 300 asked for 310 becomes 600, capacity
    /// 0 asked for 10 becomes 256.
    /// </summary>
    private bool EnsureCapacity(int value)
    {
        if (value < 0)
            throw new IOException("IO.IO_StreamTooLong");
        if (value <= capacity)
        {
            return false;
        }
        var num = value;
        if (num < 256)
            num = 256;
        if (num < capacity*2)
            num = capacity*2;
        SetCapacity(num);
        return true;
    }

    public void Flush()
    {
    }

    /// <summary>
    /// Wrapped arrays throw here unless constructed with publiclyVisible set.
    /// </summary>
    public virtual byte[] GetBuffer()
    {
        if (!exposable)
            throw new UnauthorizedAccessException("UnauthorizedAccess_MemStreamBuffer");
        return buffer;
    }

    /// <summary>
    /// Skips both the exposable and the open checks.
    /// </summary>
    internal byte[] GetRawBuffer()
    {
        return buffer;
    }

    /// <summary>
    /// The second value is the absolute end index, not origin-relative, so the byte count is
    /// segmentLength - segmentOrigin.
    /// </summary>
    internal void GetSegment(out int segmentOrigin, out int segmentLength)
    {
        if (!isOpen)
            throw new Exception("Stream is closed.");
        segmentOrigin = origin;
        segmentLength = length;
    }

    internal int GetPosition()
    {
        if (!isOpen)
            throw new Exception("Stream is closed.");
        return position;
    }

    /// <summary>
    /// Reads little-endian: bytes 01 00 00 00 give 1. The position moves before the bounds check,
    /// so on a short read it is clamped to length and the partial bytes are consumed.
    /// </summary>
    internal int ReadInt32()
    {
        if (!isOpen)
            throw new Exception("Stream is closed.");
        var num = position += 4;
        if (num > length)
        {
            position = length;
            throw new Exception("End of file.");
        }
        return buffer[num - 4] | (buffer[num - 3] << 8) | (buffer[num - 2] << 0x10) | (buffer[num - 1] << 0x18);
    }

    /// <summary>
    /// Returns how many bytes were skipped, clamped to those remaining; a negative count or a
    /// position past length skips nothing.
    /// </summary>
    internal int SkipBytes(int count)
    {
        if (!isOpen)
            throw new Exception("Stream is closed.");
        var num = length - position;
        if (num > count)
            num = count;
        if (num < 0)
            num = 0;
        position += num;
        return num;
    }

    public virtual int GetCapacity()
    {
        if (!isOpen)
            throw new Exception("Stream is closed.");
        return capacity - origin;
    }

    /// <summary>
    /// Only the first length bytes are copied into the new array; a value of 0 leaves no array, and
    /// a fixed-size buffer throws unless the value is unchanged.
    /// </summary>
    public virtual void SetCapacity(int value)
    {
        if (!isOpen)
        {
            throw new Exception("Stream is closed.");
        }
        if (value == capacity)
        {
            return;
        }
        if (!expandable)
        {
            throw new Exception("MemoryStreamNotExpandable");
        }
        if (value < length)
        {
            throw new ArgumentOutOfRangeException("a", "ArgumentOutOfRange_SmallCapacity");
        }
        if (value > 0)
        {
            var array = new byte[value];
            if (length > 0)
            {
                Buffer.BlockCopy(buffer, 0, array, 0, length);
            }
            buffer = array;
        }
        else
        {
            buffer = null;
        }
        capacity = value;
    }

    public long GetLength()
    {
        if (!isOpen)
            throw new Exception("Stream is closed.");
        return length - origin;
    }

    public long GetRelativePosition()
    {
        if (!isOpen)
            throw new Exception("Stream is closed.");
        return position - origin;
    }

    /// <summary>
    /// The position may be set past length; a later write fills the gap with zeros.
    /// </summary>
    public void SetPosition(long value)
    {
        if (!isOpen)
            throw new Exception("Stream is closed.");
        if (value < 0L)
            throw new ArgumentOutOfRangeException("a", "ArgumentOutOfRange_NeedNonNegNum");
        if (value > 0x7fffffffL)
            throw new ArgumentOutOfRangeException("a", "ArgumentOutOfRange_MemStreamLength");
        position = origin + (int)value;
    }

    /// <summary>
    /// Runs of up to 8 bytes are copied by a loop from last to first instead of Buffer.BlockCopy;
    /// at or beyond the end it returns 0.
    /// </summary>
    public int Read([In, Out] byte[] target, int offset, int count)
    {
        if (!isOpen)
            throw new Exception("Stream is closed.");
        if (target == null)
            throw new ArgumentNullException("a", "ArgumentNull_Buffer");
        if (offset < 0)
            throw new ArgumentOutOfRangeException("b", "ArgumentOutOfRange_NeedNonNegNum");
        if (count < 0)
            throw new ArgumentOutOfRangeException("c", "ArgumentOutOfRange_NeedNonNegNum");
        if (target.Length - offset < count)
            throw new ArgumentException("Argument_InvalidOffLen");
        int len = length - position;
        if (len > count)
            len = count;
        if (len <= 0)
            return 0;
        if (len <= 8)
        {
            for (var i = len;
                 0 <= --i;
                 target[offset + i] = buffer[position + i])
            {
            }
        }
        else
            Buffer.BlockCopy(buffer, position, target, offset, len);
        position += len;
        return len;
    }

    /// <summary>
    /// Returns -1 at the end so every real byte, including 255, stays distinguishable.
    /// </summary>
    public int ReadByte()
    {
        if (!isOpen)
            throw new Exception("Stream is closed.");
        if (position >= length)
            return -1;
        return buffer[position++];
    }

    /// <summary>
    /// Offsets are relative to origin but the return value is absolute: with origin 2, Seek(3,
    /// Begin) sets position 5 and returns 5.
    /// </summary>
    public long Seek(long offset, SeekOrigin seekOrigin)
    {
        if (!isOpen)
            throw new Exception("Stream is closed.");
        if (offset > 0x7fffffffL)
            throw new ArgumentOutOfRangeException("a", "ArgumentOutOfRange_MemStreamLength");
        switch (seekOrigin)
        {
            case SeekOrigin.Begin:
                if (offset < 0L)
                    throw new IOException("IO.IO_SeekBeforeBegin");
                position = origin + (int)offset;
                break;
            case SeekOrigin.Current:
                if (offset + position < origin)
                    throw new IOException("IO.IO_SeekBeforeBegin");
                position += (int)offset;
                break;
            case SeekOrigin.End:
                if (length + offset < origin)
                    throw new IOException("IO.IO_SeekBeforeBegin");
                position = length + (int)offset;
                break;
            default:
                throw new ArgumentException("Argument_InvalidSeekOrigin");
        }
        return position;
    }

    /// <summary>
    /// There is no open check, but Dispose clears writable, so a closed buffer still throws here.
    /// Growing without reallocation clears the newly exposed bytes: length 10 in capacity 256 set
    /// to 20 zeros bytes 10..19. Position is pulled back if it now lies beyond the end.
    /// </summary>
    public void SetLength(long value)
    {
        if (!writable)
            throw new Exception("WriteNotSupported");
        if (value > int.MaxValue)
            throw new ArgumentOutOfRangeException("a", "ArgumentOutOfRange_MemStreamLength");
        if (value < 0L || value > (int.MaxValue - origin))
            throw new ArgumentOutOfRangeException("a", "ArgumentOutOfRange_MemStreamLength");
        var num = origin + (int)value;
        if (!EnsureCapacity(num) && (num > length))
            Array.Clear(buffer, length, num - length);
        length = num;
        if (position > num)
            position = num;
    }

    /// <summary>
    /// Copies only origin..length and works even after Close.
    /// </summary>
    public virtual byte[] ToArray()
    {
        var dst = new byte[length - origin];
        Buffer.BlockCopy(buffer, origin, dst, 0, length - origin);
        return dst;
    }

    public void Write(byte[] source, int offset, int count)
    {
        if (!isOpen)
            throw new Exception("Stream is closed.");
        if (!writable)
            throw new Exception("WriteNotSupported");
        if (source == null)
            throw new ArgumentNullException("a", "ArgumentNull_Buffer");
        if (offset < 0)
            throw new ArgumentOutOfRangeException("b", "ArgumentOutOfRange_NeedNonNegNum");
        if (count < 0)
            throw new ArgumentOutOfRangeException("c", "ArgumentOutOfRange_NeedNonNegNum");
        if (source.Length - offset < count)
            throw new ArgumentException("Argument_InvalidOffLen");
        var newPosition = position + count;
        // A negative sum means position + count overflowed int.
        if (newPosition < 0)
            throw new IOException("IO.IO_StreamTooLong");
        if (newPosition > length)
        {
            // A gap exists only when the position was moved past length; a fresh array from
            // EnsureCapacity is already zero, so clearing is skipped then.
            var flag = position > length;
            if ((newPosition > capacity) && EnsureCapacity(newPosition))
                flag = false;
            if (flag)
                Array.Clear(buffer, length, newPosition - length);
            length = newPosition;
        }
        if (count <= 8)
        {
            // As in Read, small writes use a backward loop instead of Buffer.BlockCopy.
            for (var i = count;
                 0 <= --i;
                 buffer[position + i] = source[offset + i])
            {
            }
        }
        else
            Buffer.BlockCopy(source, offset, buffer, position, count);
        position = newPosition;
    }

    public void WriteByte(byte value)
    {
        if (!isOpen)
            throw new Exception("Stream is closed.");
        if (!writable)
            throw new Exception("WriteNotSupported");
        if (position >= length)
        {
            var num = (position + 1);
            // Only the gap between length and position is cleared, since the byte at position is
            // written right after.
            var flag = position > length;
            if ((num >= capacity) && EnsureCapacity(num))
                flag = false;
            if (flag)
                Array.Clear(buffer, length, position - length);
            length = num;
        }
        buffer[position++] = value;
    }

    public virtual void WriteTo(Stream stream)
    {
        if (!isOpen)
            throw new Exception("Stream is closed.");
        if (stream == null)
            throw new ArgumentNullException("a", "ArgumentNull_Stream");
        // Writes only the visible segment origin..length to the target stream.
        stream.Write(buffer, origin, length - origin);
    }
}
