namespace DiagnoseFramework
{
    /// <summary>
    /// The link KWPFast settled on; None until a first initialisation succeeds.
    /// </summary>
    public enum KWPFastStatus
    {
        None = 0,
        Can,
        Kline,
        BMWDS3
    }
}
