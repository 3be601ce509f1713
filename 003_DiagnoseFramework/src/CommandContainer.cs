namespace DiagnoseFramework
{
    /// <summary>
    /// One request to the control unit, as parsed from a comma-separated hex list. A struct, because
    /// parsers write <c>array[i].command</c> straight after allocating the array.
    /// </summary>
    public struct CommandContainer
    {
        public byte[] command;
    }
}
