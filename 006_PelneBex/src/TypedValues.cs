/*
 * Holds one runtime value each, as sealed subclasses of TypedValue: field references, nested
 * values, arrays, strings, boxed value-type objects, and 32-bit, 64-bit, boolean and byte numbers.
 * Each subclass reports its ValueKind, and its Assign method switches on the source's kind, casts
 * the source to the matching subclass, converts that payload into its own and returns itself.
 * Assign and Clone always copy the value type along with the payload. GetValue and SetValue move
 * the payload as a plain object, but the field-reference, nested and array holders throw
 * InvalidOperationException there and are read only through their own getters.
 */
using System;
using System.Reflection;

/// <summary>
/// Pairs an object with a FieldInfo. It never reads or writes the field itself: GetValue and
/// SetValue both throw.
/// </summary>
internal sealed class FieldReferenceValue : TypedValue
{
    /// <summary>
    /// The object whose field is referenced; it is only stored and handed back, never checked
    /// against the field.
    /// </summary>
    private object instance;
    private FieldInfo field;

    public object GetInstance()
    {
        return instance;
    }

    public void SetInstance(object value)
    {
        instance = value;
    }

    public FieldInfo GetField()
    {
        return field;
    }

    public void SetField(FieldInfo value)
    {
        field = value;
    }

    public override object GetValue()
    {
        throw new InvalidOperationException();
    }

    public override void SetValue(object value)
    {
        throw new InvalidOperationException();
    }

    public override ValueKind GetKind()
    {
        return ValueKind.FieldReference;
    }

    public override bool IsPrimitive()
    {
        return true;
    }

    /// <summary>
    /// The value type is set before the kind check, so it changes even when the method then throws
    /// ArgumentOutOfRangeException. Only another field reference is accepted, and its instance and
    /// FieldInfo are shared, not copied.
    /// </summary>
    public override TypedValue Assign(TypedValue other)
    {
        SetValueType(other.GetValueType());
        if (other.GetKind() != ValueKind.FieldReference)
            throw new ArgumentOutOfRangeException();
        SetInstance(((FieldReferenceValue)other).GetInstance());
        SetField(((FieldReferenceValue)other).GetField());
        return this;
    }

    public override TypedValue Clone()
    {
        // Shallow copy: the new holder points at the same instance object and FieldInfo.
        FieldReferenceValue copy = new FieldReferenceValue();
        copy.SetInstance(instance);
        copy.SetField(field);
        copy.SetValueType(GetValueType());
        return copy;
    }
}

/// <summary>
/// Wraps another TypedValue. It has no payload of its own, so GetValue and SetValue throw.
/// </summary>
internal sealed class NestedValue : TypedValue
{
    private TypedValue inner;

    public TypedValue GetInner()
    {
        return inner;
    }

    public void SetInner(TypedValue value)
    {
        inner = value;
    }

    public override object GetValue()
    {
        throw new InvalidOperationException();
    }

    public override void SetValue(object value)
    {
        throw new InvalidOperationException();
    }

    public override ValueKind GetKind()
    {
        return ValueKind.Nested;
    }

    public override bool IsPrimitive()
    {
        return true;
    }

    /// <summary>
    /// Takes the other holder's inner reference, so afterwards both wrap the same TypedValue
    /// object.
    /// </summary>
    public override TypedValue Assign(TypedValue other)
    {
        SetValueType(other.GetValueType());
        if (other.GetKind() != ValueKind.Nested)
            throw new ArgumentOutOfRangeException();
        SetInner(((NestedValue)other).GetInner());
        return this;
    }

    public override TypedValue Clone()
    {
        // The inner value is shared, not cloned, so changes made through the copy's inner value
        // are seen through the original too.
        NestedValue copy = new NestedValue();
        copy.SetInner(GetInner());
        copy.SetValueType(GetValueType());
        return copy;
    }
}

internal sealed class StringValue : TypedValue
{
    private string text;

    public string GetText()
    {
        return text;
    }

    public void SetText(string value)
    {
        text = value;
    }

    /// <summary>
    /// Returns the text itself, which may be null.
    /// </summary>
    public override object GetValue()
    {
        return GetText();
    }

    /// <summary>
    /// The cast throws InvalidCastException for any non-string argument, for example a boxed int.
    /// </summary>
    public override void SetValue(object value)
    {
        SetText((string)value);
    }

    public override ValueKind GetKind()
    {
        return ValueKind.String;
    }

    /// <summary>
    /// Accepts only string and native-pointer sources. A native pointer's payload is cast to
    /// string, so a pointer holding anything other than a string (or null) throws
    /// InvalidCastException.
    /// </summary>
    public override TypedValue Assign(TypedValue other)
    {
        SetValueType(other.GetValueType());
        switch (other.GetKind())
        {
            case ValueKind.NativePointer:
                SetText((string)((NativePointerValue)other).GetPointer());
                break;
            case ValueKind.String:
                SetText(((StringValue)other).GetText());
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
        return this;
    }

    public override TypedValue Clone()
    {
        StringValue copy = new StringValue();
        copy.SetText(text);
        copy.SetValueType(GetValueType());
        return copy;
    }
}

/// <summary>
/// Describes an array by its Array object, a stored length and an element type, set one by one
/// through the setters.
/// </summary>
internal sealed class ArrayValue : TypedValue
{
    private Array array;
    /// <summary>
    /// Stored apart from the array; nothing here keeps it equal to array.Length.
    /// </summary>
    private long length;
    private Type elementType;

    public Array GetArray()
    {
        return array;
    }

    public void SetArray(Array value)
    {
        array = value;
    }

    public long GetLength()
    {
        return length;
    }

    public void SetLength(long value)
    {
        length = value;
    }

    public Type GetElementType()
    {
        return elementType;
    }

    public void SetElementType(Type value)
    {
        elementType = value;
    }

    public override object GetValue()
    {
        throw new InvalidOperationException();
    }

    public override void SetValue(object value)
    {
        throw new InvalidOperationException();
    }

    public override ValueKind GetKind()
    {
        return ValueKind.Array;
    }

    public override bool IsPrimitive()
    {
        return true;
    }

    public override TypedValue Assign(TypedValue other)
    {
        SetValueType(other.GetValueType());
        if (other.GetKind() != ValueKind.Array)
            throw new ArgumentOutOfRangeException();
        // The cast is safe because the kind check above has already passed.
        ArrayValue source = (ArrayValue)other;
        SetArray(source.GetArray());
        SetLength(source.GetLength());
        SetElementType(source.GetElementType());
        return this;
    }

    public override TypedValue Clone()
    {
        // The copy shares the same Array instance, so element writes through either holder are
        // seen by both.
        ArrayValue copy = new ArrayValue();
        copy.SetArray(array);
        copy.SetLength(length);
        copy.SetElementType(elementType);
        copy.SetValueType(GetValueType());
        return copy;
    }
}

/// <summary>
/// Holds null or a boxed value type. Both the constructor and SetObject throw ArgumentException for
/// any other reference, so a string or class instance never gets stored.
/// </summary>
internal sealed class ObjectValue : TypedValue
{
    private object obj;

    public ObjectValue(object value)
    {
        if (value != null && !(value is ValueType))
            throw new ArgumentException();
        obj = value;
    }

    public object GetObject()
    {
        return obj;
    }

    public void SetObject(object value)
    {
        if (value != null && !(value is ValueType))
            throw new ArgumentException();
        obj = value;
    }

    public override object GetValue()
    {
        return GetObject();
    }

    public override void SetValue(object value)
    {
        SetObject(value);
    }

    public override ValueKind GetKind()
    {
        return ValueKind.Object;
    }

    /// <summary>
    /// A native-pointer source or any kind not listed goes through SetObject, so a source whose
    /// payload is a reference type, for example a StringValue, throws ArgumentException.
    /// </summary>
    public override TypedValue Assign(TypedValue other)
    {
        SetValueType(other.GetValueType());
        switch (other.GetKind())
        {
            case ValueKind.NativePointer:
                SetObject(((NativePointerValue)other).GetPointer());
                break;
            case ValueKind.Object:
                // With no current object there is nothing to copy into, so the source's object,
                // possibly null, is simply taken.
                if (GetObject() != null)
                {
                    object source = ((ObjectValue)other).GetObject();
                    Type targetType = GetObject().GetType();
                    // For a struct, IsAssignableFrom is true only when the source has the same
                    // type. In that case the existing box is updated field by field in place
                    // rather than replaced. Primitives, enums, a null source and a different type
                    // fall back to replacing the object.
                    if (source != null && !targetType.IsPrimitive && !targetType.IsEnum && targetType.IsAssignableFrom(source.GetType()))
                    {
                        // FieldInfo.SetValue on a boxed struct writes into that box, so every
                        // holder sharing the box sees the new fields. Clone passes the same box to
                        // its copy, so the copy shares it as well.
                        foreach (FieldInfo field in targetType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | BindingFlags.GetField | BindingFlags.SetField))
                            field.SetValue(GetObject(), field.GetValue(source));
                    }
                    else
                    {
                        SetObject(source);
                    }
                }
                else
                {
                    SetObject(((ObjectValue)other).GetObject());
                }
                break;
            default:
                SetObject(other.GetValue());
                break;
        }
        return this;
    }

    public override TypedValue Clone()
    {
        // Passes the same boxed object, so the copy shares it with this holder.
        ObjectValue copy = new ObjectValue(obj);
        copy.SetValueType(GetValueType());
        return copy;
    }
}

internal sealed class Int32Value : TypedValue
{
    private int value;

    public int GetInt()
    {
        return value;
    }

    public void SetInt(int newValue)
    {
        value = newValue;
    }

    public override object GetValue()
    {
        return GetInt();
    }

    public override void SetValue(object newValue)
    {
        // Long, ushort, uint, ulong, float and double are converted by explicit casts. In the
        // default unchecked context these keep the low 32 bits, so 4294967295u gives -1, and
        // floating values are truncated toward zero, so 2.9 gives 2. Every other type goes through
        // Convert.ToInt32, which rounds, parses strings, turns null into 0 and throws
        // OverflowException when the value is out of range.
        if (newValue is long)
            SetInt((int)(long)newValue);
        else if (newValue is ushort)
            SetInt((ushort)newValue);
        else if (newValue is uint)
            SetInt((int)(uint)newValue);
        else if (newValue is ulong)
            SetInt((int)(ulong)newValue);
        else if (newValue is float)
            SetInt((int)(float)newValue);
        else if (newValue is double)
            SetInt((int)(double)newValue);
        else
            SetInt(Convert.ToInt32(newValue));
    }

    public override TypedValue Clone()
    {
        Int32Value copy = new Int32Value();
        copy.SetInt(value);
        copy.SetValueType(GetValueType());
        return copy;
    }

    public override ValueKind GetKind()
    {
        return ValueKind.Int;
    }

    /// <summary>
    /// Each case casts the source to the subclass matching its kind and converts its payload. Kinds
    /// that are not listed throw ArgumentOutOfRangeException after the value type has already been
    /// copied.
    /// </summary>
    public override TypedValue Assign(TypedValue other)
    {
        SetValueType(other.GetValueType());
        switch (other.GetKind())
        {
            case ValueKind.SByte:
                SetInt((int)((SByteValue)other).GetSByte());
                break;
            // An Int64 source is cast and wraps in unchecked context: 3000000000 becomes
            // -1294967296.
            case ValueKind.Int64:
                SetInt((int)((Int64Value)other).GetInt64());
                break;
            case ValueKind.Byte:
                SetInt(((ByteValue)other).GetByte());
                break;
            case ValueKind.SmallInt:
                SetInt(((SmallIntValue)other).GetSmallInt());
                break;
            case ValueKind.Int:
                SetInt(((Int32Value)other).GetInt());
                break;
            // A Long source goes through Convert.ToInt32 instead, so the same 3000000000 throws
            // OverflowException rather than wrapping.
            case ValueKind.Long:
                SetInt(Convert.ToInt32(((LongValue)other).GetLong()));
                break;
            case ValueKind.Char:
                SetInt(((CharValue2)other).GetChar());
                break;
            case ValueKind.Int16:
                SetInt(((Int16Value)other).GetInt16());
                break;
            case ValueKind.LongCount:
                SetInt((int)((LongCountValue)other).GetLongCount());
                break;
            case ValueKind.Offset:
                SetInt((int)((OffsetValue)other).GetOffset());
                break;
            case ValueKind.NativeInt:
                SetInt((int)(IntPtr)((NativeIntValue)other).GetPointerValue());
                break;
            case ValueKind.UIntPtr:
                SetInt((int)(uint)(UIntPtr)((UIntPtrValue)other).GetUIntPtr());
                break;
            // Convert.ToByte turns true into 1 and false into 0 before the value is widened to
            // int.
            case ValueKind.Bool:
                SetInt(Convert.ToByte(((BoolValue)other).GetBool()));
                break;
            case ValueKind.NativePointer:
                SetInt(Convert.ToInt32(((NativePointerValue)other).GetPointer()));
                break;
            // Convert rounds a decimal to the nearest integer, with halves going to the even one:
            // 2.7m gives 3 and 2.5m gives 2, unlike the truncating double cast in SetValue.
            case ValueKind.Decimal:
                SetInt(Convert.ToInt32((object)((DecimalValue)other).GetDecimal()));
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
        return this;
    }
}

internal sealed class LongValue : TypedValue
{
    private long value;

    public long GetLong()
    {
        return value;
    }

    public void SetLong(long newValue)
    {
        value = newValue;
    }

    public override object GetValue()
    {
        return GetLong();
    }

    /// <summary>
    /// Ulong, float and double are cast (ulong.MaxValue wraps to -1 and 2.9 truncates to 2), and
    /// everything else goes through Convert.ToInt64, which throws on overflow and turns null into
    /// 0.
    /// </summary>
    public override void SetValue(object newValue)
    {
        if (newValue is ulong)
            SetLong((long)(ulong)newValue);
        else if (newValue is float)
            SetLong((long)(float)newValue);
        else if (newValue is double)
            SetLong((long)(double)newValue);
        else
            SetLong(Convert.ToInt64(newValue));
    }

    public override TypedValue Clone()
    {
        LongValue copy = new LongValue();
        copy.SetLong(value);
        copy.SetValueType(GetValueType());
        return copy;
    }

    public override ValueKind GetKind()
    {
        return ValueKind.Long;
    }

    /// <summary>
    /// Widening integer kinds keep their value exactly. Native-pointer and decimal sources go
    /// through Convert.ToInt64, which rounds a decimal and throws when the value is out of range.
    /// </summary>
    public override TypedValue Assign(TypedValue other)
    {
        SetValueType(other.GetValueType());
        switch (other.GetKind())
        {
            case ValueKind.SByte:
                SetLong((long)((SByteValue)other).GetSByte());
                break;
            case ValueKind.Int64:
                SetLong((long)((Int64Value)other).GetInt64());
                break;
            case ValueKind.Byte:
                SetLong(((ByteValue)other).GetByte());
                break;
            case ValueKind.SmallInt:
                SetLong(((SmallIntValue)other).GetSmallInt());
                break;
            case ValueKind.Int:
                SetLong(((Int32Value)other).GetInt());
                break;
            case ValueKind.Long:
                SetLong(((LongValue)other).GetLong());
                break;
            case ValueKind.Char:
                SetLong(((CharValue2)other).GetChar());
                break;
            case ValueKind.Int16:
                SetLong(((Int16Value)other).GetInt16());
                break;
            case ValueKind.LongCount:
                SetLong(((LongCountValue)other).GetLongCount());
                break;
            case ValueKind.Offset:
                SetLong((long)((OffsetValue)other).GetOffset());
                break;
            case ValueKind.NativeInt:
                SetLong((long)(IntPtr)((NativeIntValue)other).GetPointerValue());
                break;
            // The pointer-sized unsigned value is cast to ulong and then to long, so values above
            // long.MaxValue wrap to negative numbers.
            case ValueKind.UIntPtr:
                SetLong((long)(ulong)(UIntPtr)((UIntPtrValue)other).GetUIntPtr());
                break;
            case ValueKind.Bool:
                SetLong(Convert.ToByte(((BoolValue)other).GetBool()));
                break;
            case ValueKind.NativePointer:
                SetLong(Convert.ToInt64(((NativePointerValue)other).GetPointer()));
                break;
            case ValueKind.Decimal:
                SetLong(Convert.ToInt64((object)((DecimalValue)other).GetDecimal()));
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
        return this;
    }
}

internal sealed class BoolValue : TypedValue
{
    private bool value;

    public bool GetBool()
    {
        return value;
    }

    public void SetBool(bool newValue)
    {
        value = newValue;
    }

    /// <summary>
    /// Reports the flag as a boxed int, 1 or 0, not as a bool, so callers reading GetValue receive
    /// a number.
    /// </summary>
    public override object GetValue()
    {
        return GetBool() ? 1 : 0;
    }

    /// <summary>
    /// Convert.ToBoolean treats any non-zero number as true and parses the strings "True" and
    /// "False".
    /// </summary>
    public override void SetValue(object newValue)
    {
        SetBool(Convert.ToBoolean(newValue));
    }

    public override ValueKind GetKind()
    {
        return ValueKind.Bool;
    }

    /// <summary>
    /// Any non-zero source becomes true. SByte and Int64 kinds are not among the cases and fall to
    /// the default throw.
    /// </summary>
    public override TypedValue Assign(TypedValue other)
    {
        SetValueType(other.GetValueType());
        switch (other.GetKind())
        {
            case ValueKind.Byte:
                SetBool(Convert.ToBoolean(((ByteValue)other).GetByte()));
                break;
            case ValueKind.SmallInt:
                SetBool(Convert.ToBoolean(((SmallIntValue)other).GetSmallInt()));
                break;
            case ValueKind.Int:
                SetBool(Convert.ToBoolean(((Int32Value)other).GetInt()));
                break;
            case ValueKind.Long:
                SetBool(Convert.ToBoolean(((LongValue)other).GetLong()));
                break;
            case ValueKind.Char:
                // The char is widened to int first because Convert.ToBoolean does not accept a
                // char and throws InvalidCastException for one.
                SetBool(Convert.ToBoolean((int)((CharValue2)other).GetChar()));
                break;
            case ValueKind.Int16:
                SetBool(Convert.ToBoolean(((Int16Value)other).GetInt16()));
                break;
            case ValueKind.LongCount:
                SetBool(Convert.ToBoolean(((LongCountValue)other).GetLongCount()));
                break;
            case ValueKind.Offset:
                SetBool(Convert.ToBoolean(((OffsetValue)other).GetOffset()));
                break;
            case ValueKind.NativeInt:
                SetBool(Convert.ToBoolean((long)(IntPtr)((NativeIntValue)other).GetPointerValue()));
                break;
            case ValueKind.UIntPtr:
                SetBool(Convert.ToBoolean((ulong)(UIntPtr)((UIntPtrValue)other).GetUIntPtr()));
                break;
            case ValueKind.Bool:
                SetBool(((BoolValue)other).GetBool());
                break;
            case ValueKind.NativePointer:
                SetBool(Convert.ToBoolean(((NativePointerValue)other).GetPointer()));
                break;
            case ValueKind.Decimal:
                SetBool(Convert.ToBoolean((object)((DecimalValue)other).GetDecimal()));
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
        return this;
    }

    public override TypedValue Clone()
    {
        BoolValue copy = new BoolValue();
        copy.SetBool(value);
        copy.SetValueType(GetValueType());
        return copy;
    }
}

/// <summary>
/// Holds an unsigned 8-bit value. Most conversions into it keep only the low byte of the source.
/// </summary>
internal sealed class ByteValue : TypedValue
{
    private byte value;

    public byte GetByte()
    {
        return value;
    }

    public void SetByte(byte newValue)
    {
        value = newValue;
    }

    public override TypedValue Clone()
    {
        ByteValue copy = new ByteValue();
        copy.SetByte(value);
        copy.SetValueType(GetValueType());
        return copy;
    }

    public override object GetValue()
    {
        return GetByte();
    }

    /// <summary>
    /// The listed types are cast, keeping the low 8 bits in unchecked context, so 300 gives 44 and
    /// -1 gives 255, and 3.9f truncates to 3. Other types go through Convert.ToByte, which instead
    /// throws OverflowException for out-of-range values such as sbyte -1.
    /// </summary>
    public override void SetValue(object newValue)
    {
        if (newValue is short)
            SetByte((byte)(short)newValue);
        else if (newValue is int)
            SetByte((byte)(int)newValue);
        else if (newValue is long)
            SetByte((byte)(long)newValue);
        else if (newValue is ushort)
            SetByte((byte)(ushort)newValue);
        else if (newValue is uint)
            SetByte((byte)(uint)newValue);
        else if (newValue is ulong)
            SetByte((byte)(ulong)newValue);
        else if (newValue is float)
            SetByte((byte)(float)newValue);
        else if (newValue is double)
            SetByte((byte)(double)newValue);
        else
            SetByte(Convert.ToByte(newValue));
    }

    public override ValueKind GetKind()
    {
        return ValueKind.Byte;
    }

    /// <summary>
    /// Integer, char and pointer-sized kinds are cast and wrap, so an Int32Value of 300 gives 44.
    /// Bool becomes 1 or 0.
    /// </summary>
    public override TypedValue Assign(TypedValue other)
    {
        SetValueType(other.GetValueType());
        switch (other.GetKind())
        {
            case ValueKind.SByte:
                SetByte((byte)((SByteValue)other).GetSByte());
                break;
            case ValueKind.Int64:
                SetByte((byte)((Int64Value)other).GetInt64());
                break;
            case ValueKind.Byte:
                SetByte(((ByteValue)other).GetByte());
                break;
            case ValueKind.SmallInt:
                SetByte((byte)((SmallIntValue)other).GetSmallInt());
                break;
            case ValueKind.Int:
                SetByte((byte)((Int32Value)other).GetInt());
                break;
            case ValueKind.Long:
                SetByte((byte)((LongValue)other).GetLong());
                break;
            case ValueKind.Char:
                SetByte((byte)((CharValue2)other).GetChar());
                break;
            case ValueKind.Int16:
                SetByte((byte)((Int16Value)other).GetInt16());
                break;
            case ValueKind.LongCount:
                SetByte((byte)((LongCountValue)other).GetLongCount());
                break;
            case ValueKind.Offset:
                SetByte((byte)((OffsetValue)other).GetOffset());
                break;
            case ValueKind.NativeInt:
                SetByte((byte)(int)(IntPtr)((NativeIntValue)other).GetPointerValue());
                break;
            case ValueKind.UIntPtr:
                SetByte((byte)(uint)(UIntPtr)((UIntPtrValue)other).GetUIntPtr());
                break;
            case ValueKind.Bool:
                SetByte(Convert.ToByte(((BoolValue)other).GetBool()));
                break;
            // Native-pointer and decimal payloads go through Convert.ToByte, so 300m throws
            // OverflowException while 2.5m rounds to 2.
            case ValueKind.NativePointer:
                SetByte(Convert.ToByte(((NativePointerValue)other).GetPointer()));
                break;
            case ValueKind.Decimal:
                SetByte(Convert.ToByte((object)((DecimalValue)other).GetDecimal()));
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
        return this;
    }
}
