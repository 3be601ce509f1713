/// <summary>
/// Element that reports ElementKind.List, holding a title, open and selected flags, and an items
/// array kept by reference, so edits to that array show through the list. firstIndex and lastIndex
/// start at -1, which marks no range as set; their setters accept any int and do not check the
/// values against the items length.
/// </summary>
internal sealed class ListElement : Element
{
    private string title;
    private bool open;
    private bool selected;
    private FieldDescriptor[] items;
    private int firstIndex = -1;
    private int lastIndex = -1;

    public string GetTitle()
    {
        return this.title;
    }

    public void SetTitle(string value)
    {
        this.title = value;
    }

    public bool GetOpen()
    {
        return this.open;
    }

    public void SetOpen(bool value)
    {
        this.open = value;
    }

    public bool GetSelected()
    {
        return this.selected;
    }

    public void SetSelected(bool value)
    {
        this.selected = value;
    }

    public FieldDescriptor[] GetItems()
    {
        return this.items;
    }

    public void SetItems(FieldDescriptor[] value)
    {
        this.items = value;
    }

    public int GetFirstIndex()
    {
        return this.firstIndex;
    }

    public void SetFirstIndex(int value)
    {
        this.firstIndex = value;
    }

    public int GetLastIndex()
    {
        return this.lastIndex;
    }

    public void SetLastIndex(int value)
    {
        this.lastIndex = value;
    }

    public override ElementKind Kind()
    {
        return ElementKind.List;
    }
}
