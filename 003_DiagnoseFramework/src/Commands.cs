namespace DiagnoseFramework
{
    /// <summary>
    /// A service command: start, stop and refresh requests with their texts.
    /// </summary>
    public struct Commands
    {
        public CommandContainer[] startCommand;
        public CommandContainer[] stopCommand;
        public CommandContainer[] refresh;
        public string warning;
        public string info;
        public string operationType;
        public string desc;
        public bool seedKeyRequired;
    }
}
