/// <summary>
/// Element that reports ElementKind.Group and holds hidden and enabled flags, a title, a primary
/// field, left and right field arrays and a last field. The setters store the given references as
/// they are, and the getters hand back those same arrays, so changing an array's contents through
/// any holder changes the group too. Nothing is checked: the flags start false, the references
/// start null, and the last field need not appear in either array.
/// </summary>
internal sealed class GroupElement : Element
{
    private bool hidden;
    private bool enabled;
    private FieldDescriptor primaryField;
    private string title;
    private FieldDescriptor[] leftFields;
    private FieldDescriptor[] rightFields;
    private FieldDescriptor lastField;

    public bool GetHidden()
    {
        return this.hidden;
    }

    public void SetHidden(bool value)
    {
        this.hidden = value;
    }

    public bool GetEnabled()
    {
        return this.enabled;
    }

    public void SetEnabled(bool value)
    {
        this.enabled = value;
    }

    public FieldDescriptor GetPrimaryField()
    {
        return this.primaryField;
    }

    public void SetPrimaryField(FieldDescriptor value)
    {
        this.primaryField = value;
    }

    public string GetTitle()
    {
        return this.title;
    }

    public void SetTitle(string value)
    {
        this.title = value;
    }

    public FieldDescriptor[] GetLeftFields()
    {
        return this.leftFields;
    }

    public void SetLeftFields(FieldDescriptor[] value)
    {
        this.leftFields = value;
    }

    public FieldDescriptor[] GetRightFields()
    {
        return this.rightFields;
    }

    public void SetRightFields(FieldDescriptor[] value)
    {
        this.rightFields = value;
    }

    public FieldDescriptor GetLastField()
    {
        return this.lastField;
    }

    public void SetLastField(FieldDescriptor value)
    {
        this.lastField = value;
    }

    public override ElementKind Kind()
    {
        return ElementKind.Group;
    }
}
