namespace DiagnoseFramework
{
    /// <summary>
    /// The kind of input a service-function mask accepts. No value is named by the code yet.
    /// </summary>
    public enum InputFormats
    {
    }
}
