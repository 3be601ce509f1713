namespace Flash
{
    /// <summary>What a prepared write sends to the ECU. None is nothing prepared.</summary>
    public enum WriteType
    {
        None = 0,
        Bin,
        Mpc,
        PAF,
        Map,
        ChangesOnly
    }
}
