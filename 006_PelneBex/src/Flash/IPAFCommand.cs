namespace Flash
{
    /// <summary>One instruction of a PAF file (see FlashUtil: the PAF layout is not known).</summary>
    public interface IPAFCommand
    {
    }
}
