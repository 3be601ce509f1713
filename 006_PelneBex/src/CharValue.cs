/*
 * Holds one UTF-16 char and can take its value from many other TypedValue kinds. Assign reads the
 * source's ValueKind, casts the source to the matching subclass and narrows its number to a char
 * with an explicit cast, so integer sources keep only their low 16 bits. The source's runtime Type
 * is copied before the kind is checked, so an unsupported kind throws only after that Type has
 * already been copied. Clone returns a separate CharValue with the same char and Type.
 */
using System;

internal sealed class CharValue : TypedValue
{
    // Fields
    private char value;

    // Methods
    public char GetChar()
    {
        return value;
    }

    public void SetChar(char newValue)
    {
        value = newValue;
    }

    public override object GetValue()
    {
        return GetChar();
    }

    public override void SetValue(object newValue)
    {
        // Convert.ToChar accepts a one-character string or an integral value in 0..65535; other
        // input throws instead of wrapping.
        SetChar(Convert.ToChar(newValue));
    }

    public override ValueKind GetKind()
    {
        return ValueKind.Char;
    }

    public override TypedValue Assign(TypedValue source)
    {
        // The Type is taken from the source before the switch, so it is copied even when the
        // default case throws.
        SetValueType(source.GetValueType());
        switch (source.GetKind())
        {
            case ValueKind.Byte:
                SetChar((char)((ByteValue) source).GetByte());
                break;

            case ValueKind.SmallInt:
                SetChar((char)((SmallIntValue) source).GetSmallInt());
                break;

            // The cast truncates rather than checks in the default unchecked context: an int of
            // 65601 keeps 65601 - 65536 = 65, giving 'A'.
            case ValueKind.IntAlt:
                SetChar((char)((Int32Value) source).GetInt());
                break;

            case ValueKind.Long:
                SetChar((char)((LongValue) source).GetLong());
                break;

            case ValueKind.CharAlt:
                SetChar((char)((CharValue2) source).GetChar());
                break;

            case ValueKind.Int16:
                SetChar((char)((Int16Value) source).GetInt16());
                break;

            case ValueKind.LongCount:
                SetChar((char)((LongCountValue) source).GetLongCount());
                break;

            case ValueKind.Offset:
                SetChar((char)((OffsetValue) source).GetOffset());
                break;

            case ValueKind.NativeInt:
                // The pointer value is first narrowed to int, or to uint for UIntPtr below, then
                // cut to 16 bits.
                SetChar((char)(int)((NativeIntValue) source).GetPointerValue());
                break;

            case ValueKind.UIntPtr:
                SetChar((char)(uint)((UIntPtrValue) source).GetPointerValue());
                break;

            case ValueKind.Bool:
                SetChar((char)Convert.ToByte(((BoolValue) source).GetBool()));
                break;

            case ValueKind.NativePointer:
                SetChar(Convert.ToChar(((NativePointerValue) source).GetPointerValue()));
                break;

            case ValueKind.Decimal:
                // Convert.ToUInt16 rounds the decimal to the nearest integer and throws
                // OverflowException outside 0..65535, so unlike the integer cases it never wraps.
                SetChar((char)Convert.ToUInt16(((DecimalValue) source).GetDecimal()));
                break;

            case ValueKind.Char:
                SetChar(((CharValue) source).GetChar());
                break;

            default:
                // Kinds with no case here, including ValueKind.Int, are rejected.
                throw new ArgumentOutOfRangeException();
        }
        return this;
    }

    public override TypedValue Clone()
    {
        var copy = new CharValue();
        copy.SetChar(value);
        copy.SetValueType(GetValueType());
        return copy;
    }
}
