/// <summary>
/// Abstract base whose Kind result tells Group, Link, List and Text elements apart.
/// </summary>
internal abstract class Element
{
    protected Element()
    {
    }

    public abstract ElementKind Kind();
}
