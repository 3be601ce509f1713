/// <summary>
/// Element that reports ElementKind.Text and carries one string, which stays null until SetText is
/// called.
/// </summary>
internal sealed class TextElement : Element
{
    private string text;

    public string GetText()
    {
        return this.text;
    }

    public void SetText(string value)
    {
        this.text = value;
    }

    public override ElementKind Kind()
    {
        return ElementKind.Text;
    }
}
