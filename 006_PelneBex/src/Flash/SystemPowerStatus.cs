/*
 * Mirrors the Win32 structure field by field so the marshaller can fill it; as a class it is
 * passed by reference, and field order and sizes must stay as they are.
 */
using System.Runtime.InteropServices;

namespace Flash
{
    /// <summary>The Win32 SYSTEM_POWER_STATUS that kernel32 GetSystemPowerStatus fills.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public class SystemPowerStatus
    {
        public ACLineStatus _ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    public enum ACLineStatus : byte
    {
        Offline = 0,
        Online = 1,
        Unknown = 255
    }
}
