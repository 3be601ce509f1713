/// <summary>
/// One shared zero-length array per element type T, reused instead of allocating.
/// </summary>
internal static class EmptyArray<T>
{
    public static readonly T[] EmptyItems = new T[0];
}
