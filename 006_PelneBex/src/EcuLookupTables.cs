/*
 * Twelve static fields, seven dictionaries and five numbers, shared by every instance; nothing
 * here sets them, so the dictionaries start null and the numbers start at zero until assigned.
 */
using System.Collections.Generic;

internal sealed class EcuLookupTables
{
    internal static Dictionary<string, int> Slot001;
    internal static int Slot011;
    internal static long Slot055;
    internal static Dictionary<string, int> Slot064;
    internal static long Slot065;
    internal static int Slot083;
    internal static int Slot101;
    internal static Dictionary<string, int> Slot146;
    internal static Dictionary<string, int> Slot147;
    internal static Dictionary<string, int> Slot148;
    internal static Dictionary<string, int> Slot150;
    internal static Dictionary<string, int> Slot151;

    public EcuLookupTables()
    {
    }
}
