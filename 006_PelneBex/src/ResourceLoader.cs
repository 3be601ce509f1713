/*
 * Gives out readers over one lazily created, shared KeyTable, and caches the embedded resource
 * stream separately for each thread.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

internal sealed class ResourceLoader
{
    [ThreadStatic]
    private static Stream manifestStream;
    private static KeyTable keyTable;

    /// <summary>
    /// Synchronized, so concurrent first calls create only one KeyTable; every call returns a new
    /// reader over that same table.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public static ResourceReader Open()
    {
        if (keyTable != null)
        {
            return new ResourceReader(keyTable);
        }
        keyTable = new KeyTable();
        return new ResourceReader(keyTable);
    }

    /// <summary>
    /// Being ThreadStatic, each thread opens and keeps its own stream, so that thread's later calls
    /// share one position. A null result is not cached and is retried.
    /// </summary>
    public static Stream GetManifestStream()
    {
        if (manifestStream == null)
        {
            manifestStream = typeof(ResourceLoader).Assembly.GetManifestResourceStream("Flash.c773bd843b074c6f9ab1fb1c3784335f");
        }
        return manifestStream;
    }
}
