/// <summary>
/// Record of an item's index, kind, 32-bit unsigned start and end offsets, length, checksum and
/// flags. Only the index accessors are virtual, so a subclass may change how the index is stored or
/// read but not the other values. Each setter acts on its own field, so the length is not derived
/// from or checked against the offsets; code that moves one of them must keep the others in step
/// itself.
/// </summary>
internal class ItemRecord
{
    private int index;
    private ItemKind kind;
    private uint startOffset;
    private uint endOffset;
    private uint length;
    private uint checksum;
    private uint flags;

    public ItemKind GetKind()
    {
        return this.kind;
    }

    public void SetKind(ItemKind value)
    {
        this.kind = value;
    }

    public virtual int GetIndex()
    {
        return this.index;
    }

    public virtual void SetIndex(int value)
    {
        this.index = value;
    }

    public uint GetStartOffset()
    {
        return this.startOffset;
    }

    public void SetStartOffset(uint value)
    {
        this.startOffset = value;
    }

    public uint GetEndOffset()
    {
        return this.endOffset;
    }

    public void SetEndOffset(uint value)
    {
        this.endOffset = value;
    }

    public uint GetLength()
    {
        return this.length;
    }

    public void SetLength(uint value)
    {
        this.length = value;
    }

    public uint GetChecksum()
    {
        return this.checksum;
    }

    public void SetChecksum(uint value)
    {
        this.checksum = value;
    }

    public uint GetFlags()
    {
        return this.flags;
    }

    public void SetFlags(uint value)
    {
        this.flags = value;
    }
}
