namespace DiagModel.Protocol
{
    /// <summary>
    /// Live data of a control unit: prepare the read, then refresh the selected actual values,
    /// the ready status and the input signals.
    /// </summary>
    public interface IActualValues
    {
        bool CreateActualValueView();
        bool[] RefreshReadyStatus();
        string[] RefreshInputSignals();
        string[] RefreshActualValuesView();
    }
}
