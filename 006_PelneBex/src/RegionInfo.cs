/// <summary>
/// Holds an int value and a bool flag; only the value accessors are virtual and can be overridden.
/// </summary>
internal class RegionInfo
{
    private int value;
    private bool flag;

    public virtual int GetValue()
    {
        return this.value;
    }

    public virtual void SetValue(int newValue)
    {
        this.value = newValue;
    }

    public bool GetFlag()
    {
        return this.flag;
    }

    public void SetFlag(bool newFlag)
    {
        this.flag = newFlag;
    }
}
