namespace DiagnoseFramework.Diag
{
    /// <summary>
    /// The ProtocolConfig.InitType values that pick how KWP2000Lite starts a session: "Slow"
    /// (5-baud init) and "Fast" (fast init) as the module data and the VCI's init types spell
    /// them, "KWPOnCAN" (the line opened without a wake-up).
    /// </summary>
    public static class Strings
    {
        public const string KWP2000 = "Slow";
        public const string KWP2000Fast = "Fast";
        public const string KWPOnCAN = "KWPOnCAN";
    }
}
