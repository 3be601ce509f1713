/*
 * Holds a plain int that can only be read or written through GetInt and SetInt. The object-based
 * GetValue and SetValue both throw, and Assign accepts only another value of kind ValueKind.Int.
 * It is the one value type shown here that reports itself as primitive.
 */
using System;

internal sealed class IntValue : TypedValue
{
    // Fields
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
        throw new InvalidOperationException();
    }

    public override void SetValue(object newValue)
    {
        throw new InvalidOperationException();
    }

    public override ValueKind GetKind()
    {
        return ValueKind.Int;
    }

    public override TypedValue Assign(TypedValue source)
    {
        SetValueType(source.GetValueType());
        // ValueKind.Int is a separate tag from IntAlt, so an Int32Value source is refused here,
        // after its Type has already been copied.
        if (source.GetKind() != ValueKind.Int)
        {
            throw new ArgumentOutOfRangeException();
        }
        SetInt(((IntValue) source).GetInt());
        return this;
    }

    public override TypedValue Clone()
    {
        var copy = new IntValue();
        copy.SetInt(value);
        copy.SetValueType(GetValueType());
        return copy;
    }

    /// <summary>
    /// Overrides the base default of false.
    /// </summary>
    public override bool IsPrimitive()
    {
        return true;
    }
}
