namespace DiagnoseFramework
{
    /// <summary>
    /// The four formula references recorded in the freeze frames of one fault code.
    /// </summary>
    public struct FreezeFrameReferance
    {
        public uint faultCode;
        public uint[] referances;
    }
}
