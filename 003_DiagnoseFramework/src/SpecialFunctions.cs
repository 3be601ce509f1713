namespace DiagnoseFramework
{
    /// <summary>
    /// A special function of the module.
    /// </summary>
    public struct SpecialFunctions
    {
        public string function;
        public string description;
    }
}
