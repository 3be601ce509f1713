/// <summary>
/// Element that reports ElementKind.Link, holding a primary field, a title and a visibility flag.
/// The flag starts false and the references start null until their setters run.
/// </summary>
internal sealed class LinkElement : Element
{
    private FieldDescriptor primaryField;
    private string title;
    private bool visible;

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

    public bool GetVisible()
    {
        return this.visible;
    }

    public void SetVisible(bool value)
    {
        this.visible = value;
    }

    public override ElementKind Kind()
    {
        return ElementKind.Link;
    }
}
