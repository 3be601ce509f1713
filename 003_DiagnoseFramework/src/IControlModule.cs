/*
 * Declares the members a loaded control module exposes, with no behaviour of its own. The settable
 * members hold values that implementers let callers replace, such as the index, the current fault
 * codes, identification strings, the VIN and its validity flag, and communication errors. The
 * get-only members expose definitions that callers can read but not swap out through this
 * interface. These include fault command arrays, fault-code layout values, freeze-frame data, and
 * several per-module tables.
 */
using System.Collections.Generic;

namespace DiagnoseFramework
{
    /// <summary>
    /// A loaded module definition as the diagnostic processes and the flash engine use it.
    /// </summary>
    public interface IControlModule
    {
        int Index { get; set; }
        CommandContainer[] CommandConnect { get; set; }
        FaultCode[] CurrentFaultCodes { get; set; }
        int FaultCodePacketLength { get; set; }
        string ModuleIDReferance { get; set; }
        string ModulePartNumber { get; set; }
        byte CodingIndex { get; set; }
        string DiagnosticIndex { get; set; }
        string VariantIndex { get; set; }
        string CurrentVIN { get; set; }
        ComError CommErrors { get; set; }
        bool VinValid { get; set; }
        /// <summary>
        /// From here on every member is get-only, so the implementing class alone decides where
        /// these values come from.
        /// </summary>
        ProtocolConfig ProtocolConfig { get; }
        CommandContainer[] CommandReadFaults { get; }
        CommandContainer[] CommandReadShadowFaults { get; }
        CommandContainer[] CommandClearFaults { get; }
        CommandContainer[] CommmandClearShadowFaults { get; }
        bool ClearFaultsSeedKeyRequired { get; }
        List<FaultCode> PossibleFaultCodes { get; }
        FaultCodeConfig FaultCodeConfig { get; }
        string FaultCodeFormat { get; }
        int FaultCodeByteLength { get; }
        int FaultCodeOffset { get; }
        string FreezeFrameType { get; }
        bool SupportsFreezeFrames { get; }
        FreezeFrameFormatting FreezeFrameFormatting { get; }
        FreezeFrameFormula[] FreezeFrameFormulas { get; }
        FreezeFrameReferance[] FreezeFrameReferances { get; }
        Informations[] Informations { get; }
        bool InformationSeedKeyRequired { get; }
        InputSignals[] InputSignals { get; }
        ReadyStatus[] ReadyStatus { get; }
        ActualValues[] SelectedActualValues { get; }
        VAGLookup[] VAGLookups { get; }
        string ModuleID { get; }
    }
}
