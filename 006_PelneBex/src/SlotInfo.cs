/// <summary>
/// Holds one int number behind virtual accessors that a subclass may override.
/// </summary>
internal class SlotInfo
{
    private int number;

    public virtual int GetNumber()
    {
        return this.number;
    }

    public virtual void SetNumber(int value)
    {
        this.number = value;
    }
}
