/// <summary>
/// Sealed class with no members, so its instances carry no state.
/// </summary>
internal sealed class Marker
{
}
