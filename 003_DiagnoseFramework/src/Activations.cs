namespace DiagnoseFramework
{
    /// <summary>
    /// An actuator test: start, stop and refresh requests with their texts.
    /// </summary>
    public struct Activations
    {
        public CommandContainer[] startCommand;
        public CommandContainer[] stopCommand;
        public CommandContainer[] refresh;
        public string warning;
        public string info;
        public string operationType;
        public string dMEType;
        public string desc;
        public bool seedKeyRequired;
    }
}
