/*
 * Base for boxed values that carry a ValueKind tag, which subclasses' Assign methods switch on to
 * choose a cast, plus a runtime Type that Assign and Clone copy along.
 */
using System;

internal abstract class TypedValue
{
    // Fields
    private Type valueType;

    // Methods
    public abstract object GetValue();

    public abstract void SetValue(object value);

    public abstract ValueKind GetKind();

    public abstract TypedValue Assign(TypedValue source);

    public abstract TypedValue Clone();
    /// <summary>
    /// Subclasses return true to mark themselves primitive; IntValue does.
    /// </summary>
    public virtual bool IsPrimitive()
    {
        return false;
    }

    public Type GetValueType()
    {
        return valueType;
    }

    public void SetValueType(Type type)
    {
        valueType = type;
    }

    protected TypedValue()
    {
    }
}
