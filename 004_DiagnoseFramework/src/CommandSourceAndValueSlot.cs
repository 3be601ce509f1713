/// <summary>
/// Subclasses supply command objects through CreateCommand; ValueSlot pairs a value with an integer
/// tag.
/// </summary>
internal abstract class CommandSource
{
	public abstract cx CreateCommand();
}

internal struct ValueSlot
{
	public y Value;

	public int Tag;
}
