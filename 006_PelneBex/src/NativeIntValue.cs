/*
 * Holds a native-sized integer (IntPtr) as a TypedValue of kind NativeInt. GetValue and SetValue
 * box and unbox it, Clone copies both the pointer and the value type into a new instance, and
 * Assign converts a value of another kind into this one and returns this for chaining.
 */
using System;

internal sealed class NativeIntValue : TypedValue
{
    private IntPtr pointerValue;

    public IntPtr GetPointerValue()
    {
        return this.pointerValue;
    }

    public void SetPointerValue(IntPtr value)
    {
        this.pointerValue = value;
    }

    public override TypedValue Clone()
    {
        NativeIntValue copy = new NativeIntValue();
        copy.SetPointerValue(this.pointerValue);
        copy.SetValueType(this.GetValueType());
        return copy;
    }

    public override object GetValue()
    {
        return this.GetPointerValue();
    }

    /// <summary>
    /// The argument must be a boxed IntPtr: other types throw InvalidCastException, and null throws
    /// NullReferenceException.
    /// </summary>
    public override void SetValue(object value)
    {
        this.SetPointerValue((IntPtr) value);
    }

    public override ValueKind GetKind()
    {
        return ValueKind.NativeInt;
    }

    /// <summary>
    /// The value type is taken from the source before the switch, so it changes even when the
    /// source kind then turns out to be unsupported and throws.
    /// </summary>
    public override TypedValue Assign(TypedValue source)
    {
        this.SetValueType(source.GetValueType());
        // Each case casts the source to the class for its reported kind, so a source whose GetKind
        // disagrees with its class throws InvalidCastException.
        switch (source.GetKind())
        {
            case ValueKind.SByte:
                // Narrow integer kinds are widened to long first; in a 32-bit process, new
                // IntPtr(long) throws OverflowException for values outside the int range.
                this.SetPointerValue(new IntPtr((long) ((SByteValue) source).GetSByte()));
                return this;

            case ValueKind.Int64:
                this.SetPointerValue(new IntPtr((long) ((Int64Value) source).GetInt64()));
                return this;

            case ValueKind.Byte:
                this.SetPointerValue(new IntPtr((long) ((ByteValue) source).GetByte()));
                return this;

            case ValueKind.SmallInt:
                this.SetPointerValue(new IntPtr((long) ((SmallIntValue) source).GetSmallInt()));
                return this;

            case ValueKind.Int:
                this.SetPointerValue(new IntPtr(((Int32Value) source).GetInt()));
                return this;

            case ValueKind.Long:
                this.SetPointerValue(new IntPtr(((LongValue) source).GetLong()));
                return this;

            case ValueKind.Char:
                this.SetPointerValue(new IntPtr((long) ((CharValue2) source).GetChar()));
                return this;

            case ValueKind.Int16:
                this.SetPointerValue(new IntPtr((long) ((Int16Value) source).GetInt16()));
                return this;

            case ValueKind.LongCount:
                this.SetPointerValue(new IntPtr((long) ((LongCountValue) source).GetLongCount()));
                return this;

            case ValueKind.Offset:
                this.SetPointerValue(new IntPtr((long) ((OffsetValue) source).GetOffset()));
                return this;

            case ValueKind.NativeInt:
                // Kinds that already carry a pointer are passed straight through with no integer
                // conversion.
                this.SetPointerValue(((NativeIntValue) source).GetPointerValue());
                return this;

            case ValueKind.NativePointer:
                this.SetPointerValue(((NativePointerValue) source).GetPointer());
                return this;

            case ValueKind.Structured:
                this.SetPointerValue(((StructuredValue) source).GetAddress());
                return this;

            case ValueKind.Decimal:
                // Convert.ToInt64 rounds half to even, so 2.5m becomes 2 and 3.5m becomes 4;
                // values outside the long range throw OverflowException.
                this.SetPointerValue(new IntPtr(Convert.ToInt64(((DecimalValue) source).GetDecimal())));
                return this;
        }
        throw new ArgumentOutOfRangeException();
    }
}
