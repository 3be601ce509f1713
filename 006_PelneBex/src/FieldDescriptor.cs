/// <summary>
/// Mutable record of a field's kind, size and owning Element, set through plain accessors with no
/// checks; size can be any int and the owner stays null until SetOwner is called.
/// </summary>
internal sealed class FieldDescriptor
{
    private FieldKind fieldKind;
    private int fieldSize;
    private Element owner;

    public FieldKind GetFieldKind()
    {
        return this.fieldKind;
    }

    public void SetFieldKind(FieldKind value)
    {
        this.fieldKind = value;
    }

    public int GetFieldSize()
    {
        return this.fieldSize;
    }

    public void SetFieldSize(int value)
    {
        this.fieldSize = value;
    }

    public Element GetOwner()
    {
        return this.owner;
    }

    public void SetOwner(Element value)
    {
        this.owner = value;
    }
}
