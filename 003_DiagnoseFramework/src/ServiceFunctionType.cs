namespace DiagnoseFramework
{
    /// <summary>
    /// The kind of a service function. No value is named by the code yet.
    /// </summary>
    public enum ServiceFunctionType
    {
    }
}
