namespace Flash
{
    /// <summary>
    /// One ECU parameter: the value read from the ECU (OriginalValue) and the value wanted
    /// (PresentValue, edited by the tuner). A difference is a change to write.
    /// </summary>
    public class EcuParameter
    {
        public string Description { get; set; }
        public string PresentValue { get; set; }
        public string OriginalValue { get; set; }
    }
}
