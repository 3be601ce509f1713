namespace DiagnoseFramework
{
    /// <summary>
    /// A system test script of the module.
    /// </summary>
    public struct SystemTestReferance
    {
        public string fileName;
        public string operationType;
        public string desc;
    }
}
