namespace DiagnoseFramework
{
    /// <summary>
    /// A communication error recorded on the control module; <c>desc</c> says what failed.
    /// </summary>
    public class ComError
    {
        public string desc;
    }
}
