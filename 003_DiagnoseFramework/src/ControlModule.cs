/*
 * Loads a diagnostic module definition from XML into a ControlModule. The constructor opens the
 * file, loads each file named by a header element through LoadLinkedVagObjFile, and then applies
 * the file's own elements through LoadConfigData. LoadConfigData fills the command containers and
 * the fault, actual value, signal, actuator, coding and freeze frame tables, and raises the
 * matching Supports flags. StringInner picks each text in the static SelectedLanguage, falling
 * back to EN. Once parsed, the linked files VAGFaultCodes.obj and VAGOBJ.obj are kept in
 * VAGSharedObjects and copied into later modules. The static FindModuleId maps a device address,
 * diagnostic index and variant index to a module ID through the static ModuleReference table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace DiagnoseFramework {
    /// <summary>
    /// Static fields are shared by every instance and every caller. SelectedLanguage steers
    /// StringInner, ModuleReference feeds FindModuleId, and FoundModuleDesc keeps the description
    /// of the last module that FindModuleId matched.
    /// </summary>
    public class ControlModule : IControlModule {
        /// <summary>
        /// Compared exactly, and case-sensitively, with the lang attribute of child text elements
        /// in StringInner. Texts are resolved once at load time, so this must be set before a
        /// module is constructed; changing it later does not relocalise an existing instance.
        /// </summary>
        public static string SelectedLanguage;
        /// <summary>
        /// A fixed en-US format, so decimals such as dataA or multiplier always parse with a dot
        /// separator. For example, "0.25" yields 0.25 even when the machine's current culture would
        /// expect "0,25".
        /// </summary>
        private readonly NumberFormatInfo numInfo = new CultureInfo("en-US", false).NumberFormat;
        /// <summary>
        /// Mirrors the fault scalar properties (format, packet length, byte length, offset, P-code
        /// display, freeze frame type) and also holds the fault table keyed by FaultId. Every
        /// loader writes the property and this copy together, so a new setting must be written to
        /// both to keep them in step.
        /// </summary>
        private FaultCodeConfig _faultCodeConfig = new FaultCodeConfig();
        /// <summary>
        /// Grows across the linked files and the main file, because LoadConfigData appends with Add
        /// instead of replacing. A VAGFaultCodes.obj taken from VAGSharedObjects replaces the whole
        /// list instead.
        /// </summary>
        private List<FaultCode> _possibleFaultCodes = new List<FaultCode>();
        /// <summary>
        /// Built in two stages by LoadConfigData: freezeFrameFormat elements set the scalar fields,
        /// then freezeFramePosition elements add the position table.
        /// </summary>
        private FreezeFrameFormatting _freezeFrameFormatting;
        public static int ProductId;
        public static string Kwp1281DmeType;
        /// <summary>
        /// Written only by FindModuleId on a match and never cleared on a miss, so after a failed
        /// lookup it still holds the previous match.
        /// </summary>
        public static string FoundModuleDesc = string.Empty;
        public static int VINLimit;

        /// <summary>
        /// Must be assigned before FindModuleId is called, which reads ModuleRef from it without a
        /// null check.
        /// </summary>
        public static ModuleReferences ModuleReference;

        /// <summary>
        /// Replaced by every LoadConfigData pass, even when the document has no protocolConfig
        /// element.
        /// </summary>
        private ProtocolConfig _protocolConfig;

        /// <summary>
        /// Leaves every table and flag at its default; only the fault list and FaultCodeConfig
        /// exist, from their field initialisers.
        /// </summary>
        public ControlModule() {
            
        }

        /// <summary>
        /// Construction does the whole load; there is no separate load call. Linked files are
        /// applied before this file's own data, so for scalar settings the main file wins.
        /// </summary>
        public ControlModule(string fileName) {
            // A name whose last character, as given by Right(1), is Q is opened through
            // GetEncryptedFile; any other name is read straight from disk, read-only.
            var filestream = fileName.Right(1) == "Q"
                ? fileName.GetEncryptedFile("ENCRYPTION_KEY_PLACEHOLDER")
                : new FileStream(fileName, FileMode.Open, FileAccess.Read);
            // XmlResolver is null so the reader resolves no external resources named in the
            // document.
            var textReader = new XmlTextReader(filestream) { WhitespaceHandling = WhitespaceHandling.All, XmlResolver = null };
            FilePath = fileName;
            var doc = new XmlDocument();
            // Any load exception is discarded and processing continues with whatever the document
            // holds. A main file that fails to parse therefore yields a module with few or no
            // features rather than an exception.
            try {
                doc.Load(textReader);
            } catch { }

            // The streams are closed once the document is in memory; every later step reads only
            // the XmlDocument.
            filestream.Flush();
            filestream.Close();
            textReader.Close();

            // Each header element's first child holds a file name. The files are loaded in
            // document order, and each one writes into this same instance.
            foreach (XmlNode node in doc.GetElementsByTagName("header"))
                LoadLinkedVagObjFile(node.FirstChild.InnerText);
            // This runs last, so values from this file overwrite scalars taken from linked files;
            // fault codes are appended instead.
            LoadConfigData(doc);
        }

        /// <summary>
        /// Byte array representing the protocol on clearing faults.
        /// </summary>
        public byte[] ClearFaults { get; set; }
        public bool ClearFaultsSeedKeyRequired { get; set; }
        /// <summary>
        /// Byte array representing the protocol on performing a cummunications disconnect.
        /// </summary>
        public byte[] Disconnect { get; set; }
        public bool DisplayPCode { get; set; }
        /// <summary>
        /// Byte array representing the protocol on sending a keep alive message
        /// </summary>
        public byte[] KeepAlive { get; set; }
        /// <summary>
        /// Byte array representing the protocol for reading faults
        /// </summary>
        public byte[] ReadFaults { get; set; }
        public bool VinValid { get; set; }
        public bool ActivationMatchDMEType { get; set; }
        /// <summary>
        /// Actuator objects supported by the module configuration
        /// </summary>
        public Activations[] Activations { get; set; }
        /// <summary>
        /// Gets the action value groups supported by the module configuration
        /// </summary>
        public ActualValueGroups[] ActualValueGroups { get; set; }
        public bool ActualValueMatchDMEType { get; set; }
        /// <summary>
        /// Gets the action values and their properties supported by the module configuration
        /// </summary>
        public ActualValues[] ActualValues { get; set; }
        public string ActualValuesFormat { get; set; }
        public bool ActualValuesSeedKeyRequired { get; set; }
        public int ActualValuesSelectionLimit { get; set; }
        /// <summary>
        /// Gets the adaptation url
        /// </summary>
        public string AdaptationUrl { get; set; }
        public int AdaptationLogin { get; set; }
        public string AdaptationType { get; set; }
        /// <summary>
        /// Gets the adaptation objects supported by this module configuration
        /// </summary>
        public Adaptations[] Adaptations { get; set; }
        public byte AuthenticationTime { get; set; }
        /// <summary>
        /// The basic settings base URL
        /// </summary>
        public string BasicSettingsUrl { get; set; }
        public int BasicSettingsLogin { get; set; }
        public byte CodingIndex { get; set; }
        public CodingReferance[] CodingReferance { get; set; }
        public ComError CommErrors { get; set; }
        public CommandContainer[] CommandClearFaults { get; set; }
        public CommandContainer[] CommandConnect { get; set; }
        public CommandContainer[] CommandDisconnect { get; set; }
        public CommandContainer[] CommandKeepAlive { get; set; }
        public CommandContainer[] CommandReadFaults { get; set; }
        public CommandContainer[] CommandReadShadowFaults { get; set; }
        public CommandContainer[] CommmandClearShadowFaults { get; set; }
        public FaultCode[] CurrentFaultCodes { get; set; }
        public Commands[] Commands { get; set; }
        public string CurrentVIN { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Gets the diagnostic index of this module
        /// </summary>
        public string DiagnosticIndex { get; set; }
        public int FaultCodeByteLength { get; set; }
        public string FaultCodeFormat { get; set; }
        public int FaultCodeOffset { get; set; }
        public int FaultCodePacketLength { get; set; }
        /// <summary>
        /// The getter returns the live list that the loaders append to, and the setter swaps that
        /// list for the whole instance.
        /// </summary>
        public List<FaultCode> PossibleFaultCodes {
            get { return _possibleFaultCodes; }
            set { _possibleFaultCodes = value; }
        }
        public string FilePath { get; set; }
        public FreezeFrameFormatting FreezeFrameFormatting {
            get { return _freezeFrameFormatting; }
            set { _freezeFrameFormatting = value; }
        }
        public FreezeFrameFormula[] FreezeFrameFormulas { get; set; }
        public FreezeFrameReferance[] FreezeFrameReferances { get; set; }
        public string FreezeFrameType { get; set; }
        public int Index { get; set; }
        public string InfoMessage { get; set; }
        public string InformationPositiveField { get; set; }
        /// <summary>
        /// Gets the values that represent a passing test from the information configuration
        /// </summary>
        public string[] InformationPositiveValues { get; set; }
        public SpecialFunctions[] SpecialFunctions { get; set; }
        public bool InformationSeedKeyRequired { get; set; }
        /// <summary>
        /// Gets the informations supported by this configuration
        /// </summary>
        public Informations[] Informations { get; set; }
        public bool InputSignalSeedKeyRequired { get; set; }
        /// <summary>
        /// Gets the input signals supported by this configuration
        /// </summary>
        public InputSignals[] InputSignals { get; set; }
        public int LastDisconnectTime { get; set; }
        /// <summary>
        /// Gets the module ID.
        /// </summary>
        public string ModuleID { get; set; }
        public string ModuleIDReferance { get; set; }
        /// <summary>
        /// Gets the module information file that was loaded for this ECU.
        /// </summary>
        public string ModuleInformationFile { get; set; }
        /// <summary>
        /// Gets the Module Part Number of this module
        /// </summary>
        public string ModulePartNumber { get; set; }
        /// <summary>
        /// Gets the ready status objects supported by this configuration
        /// </summary>
        public ReadyStatus[] ReadyStatus { get; set; }
        /// <summary>
        /// Gets a bool value that determines if seed key must be issued a before requesting
        /// the ready status
        /// </summary>
        public bool ReadyStatusSeedKeyRequired { get; set; }
        public byte ResetTime { get; set; }
        public ActualValues[] SelectedActualValues { get; set; }
        /// <summary>
        /// Gets the short ECU Description
        /// </summary>
        public string ShortDescription { get; set; }
        /// <summary>
        /// Gets the simulations supported by this module
        /// </summary>
        public Simulations[] Simulations { get; set; }
        /// <summary>
        /// Gets a value indicating if this module supports ECU activations
        /// </summary>
        public bool SupportsActivations { get; set; }
        /// <summary>
        /// Gets a value that determines if this object supports action values.
        /// </summary>
        public bool SupportsActualValues { get; set; }
        /// <summary>
        /// Gets a value that determines if acutal values group numbers are supported
        /// or not
        /// </summary>
        public bool SupportsActualValuesGroups { get; set; }
        /// <summary>
        /// Gets a value that determines if adaptation is supported by the module
        /// </summary>
        public bool SupportsAdaptation { get; set; }
        public bool SupportsBasicSettings { get; set; }
        public bool SupportsClearingFaults { get; set; }
        public bool SupportsClearingShadowFaults { get; set; }
        /// <summary>
        /// Gets a value that determines if this module supports coding
        /// </summary>
        public bool SupportsCoding { get; set; }
        public bool SupportsCommands { get; set; }
        public bool SupportsConditionBasedService { get; set; }
        public bool SupportsFaults { get; set; }
        public bool SupportsFreezeFrames { get; set; }
        /// <summary>
        /// Bool value that determines if this module supports identification
        /// </summary>
        public bool SupportsIdentification { get; set; }
        /// <summary>
        /// Gets a bool value that defines if the configuration supports information searches
        /// </summary>
        public bool SupportsInformation { get; set; }
        /// <summary>
        /// Gets a value that determines if this configuration supports input signals 
        /// </summary>
        public bool SupportsInputSignals { get; set; }
        public bool SupportsOutputTest { get; set; }
        /// <summary>
        /// Gets a bool value that determines if this module supports ready status
        /// </summary>
        public bool SupportsReadyStatus { get; set; }
        public bool SupportsShadowFaults { get; set; }
        public bool SupportsSimulation { get; set; }
        public bool SupportsStatus { get; set; }
        public bool SupportsSystemTest { get; set; }
        public bool SupportsSpecialFunctions { get; set; }
        public SystemTestReferance[] SystemTestReferance { get; set; }
        public VAGLookup[] VAGLookups { get; set; }
        public string VariantIndex { get; set; }
        public ProtocolConfig ProtocolConfig {
            get { return _protocolConfig; }
            set { _protocolConfig = value; }
        }

        /// <summary>
        /// Same object that LoadConfigData fills through _faultCodeConfig; replacing it after
        /// construction drops the loaded fault table.
        /// </summary>
        public FaultCodeConfig FaultCodeConfig {
            get { return _faultCodeConfig; }
            set { _faultCodeConfig = value; }
        }

        /// <summary>
        /// Gets the module ID by using the module reference list
        /// </summary>
        public static string FindModuleId(byte deviceAddress, string diagnosticIndex, string variantIndex, out string fileName,
            out string description) {
            // The outs start empty, so callers get empty strings rather than stale values when
            // nothing matches.
            fileName = string.Empty;
            description = string.Empty;
            // Entries are scanned in ModuleRef order, keeping only those whose DeviceAddress and
            // DiagnosticIndex both equal the arguments. The first entry that also passes the
            // variant test wins, so list order decides between overlapping entries.
            foreach (var module in from module in ModuleReference.ModuleRef
                                   where deviceAddress == module.DeviceAddress
                                   where diagnosticIndex == module.DiagnosticIndex
                                   select module)
                if (module.VariantIndex == "0000") {
                    fileName = module.FileName;
                    description = module.Description;
                    FoundModuleDesc = description;
                    return module.ModuleID;
                } else {
                    var refId = module.VariantIndex;
                    // If the entry's VariantIndex contains the -1011- marker, the marker is
                    // removed and the rest goes through ConvertStringToByteArray and then
                    // ConvertBytesToHexString2. The caller's variantIndex is then compared with
                    // that re-encoded text, not the raw attribute.
                    if (module.VariantIndex.IndexOf("-1011-", StringComparison.Ordinal) > -1)
                        refId =
                            StringFunctions.ConvertBytesToHexString2(
                                StringFunctions.ConvertStringToByteArray(module.VariantIndex.Replace("-1011-", string.Empty)));
                    // This is ordinary, case-sensitive string equality, so the caller must supply
                    // the variant in exactly the form the reference uses.
                    if (variantIndex == refId) {
                        fileName = module.FileName;
                        description = module.Description;
                        FoundModuleDesc = description;
                        return module.ModuleID;
                    }
                }
            // When nothing matches, the outs stay empty and FoundModuleDesc keeps its earlier
            // value.
            return string.Empty;
        }

        /// <summary>
        /// Applies one linked file to this instance. The two shared library files are served from
        /// VAGSharedObjects once cached; any other name is parsed from the Configuration folder.
        /// </summary>
        private void LoadLinkedVagObjFile(string fileName) {
            // The & binds tighter than &&, so this branch needs the name to contain
            // VAGFaultCodes.obj, VagFaultsLoaded to be set and VagFaultMaster to be non-null. If
            // any of these fails, the file is parsed normally below.
            if (fileName.IndexOf("VAGFaultCodes.obj", StringComparison.Ordinal) > -1 & VAGSharedObjects.VagFaultsLoaded &&
                VAGSharedObjects.VagFaultMaster != null) {
                // ToList gives this module its own list, so Adds from later files do not change
                // VagFaultMaster.
                _possibleFaultCodes = VAGSharedObjects.VagFaultMaster.ToList();
                FaultCodeConfig.PossibleFaultCodes = VAGSharedObjects.FaultDict;
                FaultCodeFormat = VAGSharedObjects.FaultCodeFormat;
                FaultCodeConfig.FaultCodeFormat = VAGSharedObjects.FaultCodeFormat;
                FaultCodePacketLength = VAGSharedObjects.FaultCodePacketLength;
                FaultCodeConfig.FaultCodePacketLength = VAGSharedObjects.FaultCodePacketLength;
                FaultCodeByteLength = VAGSharedObjects.FaultCodeByteLength;
                FaultCodeConfig.FaultCodeByteLength = VAGSharedObjects.FaultCodeByteLength;
                FaultCodeOffset = VAGSharedObjects.FaultCodeOffset;
                FaultCodeConfig.FaultCodeOffset = VAGSharedObjects.FaultCodeOffset;
                DisplayPCode = VAGSharedObjects.DisplayPCode;
                FaultCodeConfig.DisplayPCode = VAGSharedObjects.DisplayPCode;
                FreezeFrameType = VAGSharedObjects.FreezeFrameType;
                FaultCodeConfig.FreezeFrameType = VAGSharedObjects.FreezeFrameType;
                // Set here because LoadConfigData, which would normally raise this flag on seeing
                // faultCode elements, is skipped on this path.
                SupportsFaults = true;
                return;
            }

            // The cached lookup array is shared by reference, not copied, so changing an element
            // through one module changes it for all of them.
            if (fileName.IndexOf("VAGOBJ.obj", StringComparison.Ordinal) > -1 & VAGSharedObjects.VagObjLoaded &&
                VAGSharedObjects.VagLookupMaster != null) {
                VAGLookups = VAGSharedObjects.VagLookupMaster;
                return;
            }

            // Every name that reaches this point is placed under Configuration in the current
            // working directory with Q appended. For example, Engine.xml becomes
            // <cwd>\Configuration\Engine.xmlQ, so the GetEncryptedFile branch below is always the
            // one taken.
            fileName = Environment.CurrentDirectory + @"\Configuration\" + fileName + @"Q";
            var textReader =
                new XmlTextReader(fileName.Right(1) == "Q"
                    ? fileName.GetEncryptedFile("ENCRYPTION_KEY_PLACEHOLDER")
                    : new FileStream(fileName, FileMode.Open)) { WhitespaceHandling = WhitespaceHandling.All, XmlResolver = null };
            var doc = new XmlDocument();
            // Unlike the main file, load errors here are not caught and propagate out of the
            // constructor.
            doc.Load(textReader);
            // The linked document is applied to this same instance, so its tables and flags become
            // this module's own unless the main file later replaces them.
            LoadConfigData(doc);
            textReader.Close();

            // VagObjLoaded is true here only if LoadConfigData just saw VAGLookup elements, or an
            // earlier file did. IndexOf is above zero because the name now starts with the
            // directory path.
            if (fileName.IndexOf("VAGOBJ.obj", StringComparison.Ordinal) > 0 & VAGSharedObjects.VagObjLoaded) {
                VAGSharedObjects.VagLookupMaster = VAGLookups;
            }
            // VagFaultsLoaded is set by LoadConfigData when it reads fault codes with format hhhh
            // and P-code display off. The snapshot holds every fault gathered so far in this
            // module, including those from earlier headers.
            if (fileName.IndexOf("VAGFaultCodes.obj", StringComparison.Ordinal) > 0 & VAGSharedObjects.VagFaultsLoaded) {
                VAGSharedObjects.VagFaultMaster = _possibleFaultCodes.ToArray();
                VAGSharedObjects.FaultDict = FaultCodeConfig.PossibleFaultCodes;
                VAGSharedObjects.FaultCodeFormat = FaultCodeFormat;
                VAGSharedObjects.FaultCodePacketLength = FaultCodePacketLength;
                VAGSharedObjects.FaultCodeByteLength = FaultCodeByteLength;
                VAGSharedObjects.FaultCodeOffset = FaultCodeOffset;
                VAGSharedObjects.DisplayPCode = DisplayPCode;
                VAGSharedObjects.FreezeFrameType = FreezeFrameType;
            }
        }

        /// <summary>
        /// Applies one document to this instance. Absent single elements leave their properties
        /// untouched, and many tables are replaced only when their elements exist.
        /// InformationPositiveValues, Informations, Simulations, SystemTestReferance,
        /// SpecialFunctions and ProtocolConfig are always replaced, so a file without them empties
        /// what a linked file supplied.
        /// </summary>
        private void LoadConfigData(XmlDocument doc) {
            // SelectSingleNode paths start at the document, so these reads need a root element
            // named Module. The GetElementsByTagName calls further down match elements at any
            // depth.
            XmlNode xmlNode = doc.SelectSingleNode("Module/moduleID");
            if (xmlNode != null) {
                ModuleID = xmlNode.InnerText;
            }
            XmlNode xmlNode2 = doc.SelectSingleNode("Module/description");
            if (xmlNode2 != null) {
                Description = StringInner(xmlNode2);
            }
            XmlNode xmlNode3 = doc.SelectSingleNode("Module/info");
            if (xmlNode3 != null) {
                InfoMessage = StringInner(xmlNode3);
            }
            XmlNode xmlNode4 = doc.SelectSingleNode("Module/moduleInformation");
            if (xmlNode4 != null) {
                ModuleInformationFile = xmlNode4.InnerText;
            }
            XmlNode xmlNode5 = doc.SelectSingleNode("Module/shortDescription");
            if (xmlNode5 != null) {
                ShortDescription = StringInner(xmlNode5);
            }
            XmlNode xmlNode6 = doc.SelectSingleNode("Module/commandClearFaults");
            if (xmlNode6 != null) {
                CommandReadFaults = StringFunctions.ConvertXMLStringToContainer(xmlNode6.InnerText);
            }
            // The mere presence of the element enables shadow fault reading.
            XmlNode xmlNode7 = doc.SelectSingleNode("Module/commandReadShadowFaults");
            if (xmlNode7 != null) {
                CommandReadShadowFaults = StringFunctions.ConvertXMLStringToContainer(xmlNode7.InnerText);
                SupportsShadowFaults = true;
            }
            // The seed key flag is set only for the exact lowercase text true. The flags read
            // later through Convert.ToBoolean also accept True, and throw on anything that is not
            // a boolean.
            XmlNode xmlNode8 = doc.SelectSingleNode("Module/clearFaults");
            if (xmlNode8 != null) {
                XmlNode seedKeyAttribute = xmlNode8.Attributes.GetNamedItem("seedKeyRequired");
                if (seedKeyAttribute != null && seedKeyAttribute.Value == "true") {
                    ClearFaultsSeedKeyRequired = true;
                }
                CommandClearFaults = StringFunctions.ConvertXMLStringToContainer(xmlNode8.InnerText);
                SupportsClearingFaults = true;
            }
            XmlNode xmlNode9 = doc.SelectSingleNode("Module/commandClearShadowFaults");
            if (xmlNode9 != null) {
                CommmandClearShadowFaults = StringFunctions.ConvertXMLStringToContainer(xmlNode9.InnerText);
                SupportsClearingShadowFaults = true;
            }
            // A connect command is what marks the module as supporting identification.
            XmlNode xmlNode10 = doc.SelectSingleNode("Module/commandConnect");
            if (xmlNode10 != null) {
                CommandConnect = StringFunctions.ConvertXMLStringToContainer(xmlNode10.InnerText);
                SupportsIdentification = true;
            }
            XmlNode xmlNode11 = doc.SelectSingleNode("Module/commandDisconnect");
            if (xmlNode11 != null) {
                CommandDisconnect = StringFunctions.ConvertXMLStringToContainer(xmlNode11.InnerText);
            }
            XmlNode xmlNode12 = doc.SelectSingleNode("Module/commandKeepAlive");
            if (xmlNode12 != null) {
                CommandKeepAlive = StringFunctions.ConvertXMLStringToContainer(xmlNode12.InnerText);
            }
            // Only the element's presence is recorded; its content is not read.
            XmlNode xmlNode13 = doc.SelectSingleNode("Module/commandOutputTest");
            if (xmlNode13 != null) {
                SupportsOutputTest = true;
            }
            // One value is stored per element, in document order. InformationPositiveField ends up
            // with the name attribute of the last element that has one.
            XmlNodeList elementsByTagName = doc.GetElementsByTagName("informationPositiveField");
            InformationPositiveValues = new string[elementsByTagName.Count];
            int num = 0;
            foreach (XmlNode node in elementsByTagName) {
                foreach (XmlAttribute attrib in node.Attributes) {
                    if (attrib.Name == "name") {
                        InformationPositiveField = attrib.Value;
                    }
                }
                // Each element needs a child node; with none, FirstChild is null and this throws.
                InformationPositiveValues[num] = node.FirstChild.InnerText;
                num++;
            }
            // If there are several elements or attributes, the last seedKeyRequired read wins.
            foreach (XmlNode node2 in doc.GetElementsByTagName("informationSeedKey")) {
                foreach (XmlAttribute attrib2 in node2.Attributes) {
                    if (attrib2.Name == "seedKeyRequired") {
                        InformationSeedKeyRequired = Convert.ToBoolean(attrib2.Value);
                    }
                }
            }
            // Each entry is filled in place by attribute name, and attributes it does not
            // recognise are ignored.
            XmlNodeList elementsByTagName2 = doc.GetElementsByTagName("information");
            Informations = new Informations[elementsByTagName2.Count];
            num = 0;
            foreach (XmlNode xmlNode14 in elementsByTagName2) {
                SupportsInformation = true;
                foreach (XmlAttribute xmlAttribute in xmlNode14.Attributes) {
                    if (xmlAttribute.Name == "format") {
                        Informations[num].format = xmlAttribute.Value;
                    }
                    if (xmlAttribute.Name == "readCommand") {
                        Informations[num].readCommand = StringFunctions.ConvertXMLStringToBytes(xmlAttribute.Value);
                    }
                    if (xmlAttribute.Name == "writeCommand") {
                        Informations[num].writeCommand = StringFunctions.ConvertXMLStringToBytes(xmlAttribute.Value);
                    }
                    if (xmlAttribute.Name == "startPos") {
                        Informations[num].startPos = Convert.ToInt16(xmlAttribute.Value);
                    }
                    if (xmlAttribute.Name == "length") {
                        Informations[num].length = Convert.ToInt16(xmlAttribute.Value);
                    }
                    // Both length and dataLength write the same field, so whichever comes later in
                    // the element wins.
                    if (xmlAttribute.Name == "dataLength") {
                        Informations[num].length = Convert.ToInt16(xmlAttribute.Value);
                    }
                }
                // The description is the first child's raw text, not a language-selected one from
                // StringInner.
                Informations[num].desc = xmlNode14.FirstChild.InnerText;
                num++;
            }
            // The constructor receives all matching elements at once, even when there are none.
            XmlNodeList elementsByTagName3 = doc.GetElementsByTagName("protocolConfig");
            _protocolConfig = new ProtocolConfig(elementsByTagName3);
            // Each recognised attribute updates both the property and the FaultCodeConfig mirror;
            // with several elements, the later values win.
            foreach (XmlNode node3 in doc.GetElementsByTagName("faultConfig")) {
                foreach (XmlAttribute attrib3 in node3.Attributes) {
                    if (attrib3.Name == "format") {
                        FaultCodeFormat = attrib3.Value;
                        _faultCodeConfig.FaultCodeFormat = attrib3.Value;
                    }
                    // Decimal text parsed to Int16 and widened to int; for example, "4" gives a
                    // packet length of 4.
                    if (attrib3.Name == "faultCodePacketLength") {
                        FaultCodePacketLength = Convert.ToInt16(attrib3.Value);
                        _faultCodeConfig.FaultCodePacketLength = Convert.ToInt16(attrib3.Value);
                    }
                    if (attrib3.Name == "faultCodeByteLength") {
                        FaultCodeByteLength = Convert.ToInt16(attrib3.Value);
                        _faultCodeConfig.FaultCodeByteLength = Convert.ToInt16(attrib3.Value);
                    }
                    if (attrib3.Name == "faultCodeOffset") {
                        FaultCodeOffset = Convert.ToInt16(attrib3.Value);
                        _faultCodeConfig.FaultCodeOffset = Convert.ToInt16(attrib3.Value);
                    }
                    if (attrib3.Name == "displayPCodes") {
                        DisplayPCode = Convert.ToBoolean(attrib3.Value);
                        _faultCodeConfig.DisplayPCode = Convert.ToBoolean(attrib3.Value);
                    }
                    // A freezeFrameType attribute alone turns freeze frame support on, for both
                    // the module and its fault config.
                    if (attrib3.Name == "freezeFrameType") {
                        FreezeFrameType = attrib3.Value;
                        SupportsFreezeFrames = true;
                        _faultCodeConfig.FreezeFrameType = attrib3.Value;
                        _faultCodeConfig.SupportsFreezeFrames = true;
                    }
                }
            }
            XmlNodeList elementsByTagName4 = doc.GetElementsByTagName("faultCode");
            if (elementsByTagName4.Count > 0) {
                SupportsFaults = true;
                // This test uses the format and P-code settings in force at this moment, which may
                // have come from an earlier file. It raises the global flag that lets
                // LoadLinkedVagObjFile cache and reuse this fault table.
                if (FaultCodeFormat == "hhhh" & !DisplayPCode) {
                    VAGSharedObjects.VagFaultsLoaded = true;
                }
                num = 0;
                foreach (XmlNode node4 in elementsByTagName4) {
                    // Each fault is built completely in a local before it is stored, so both
                    // stores receive the finished value.
                    FaultCode faultCode = default(FaultCode);
                    foreach (XmlAttribute attrib4 in node4.Attributes) {
                        // All three id attributes parse hexadecimal into the same FaultId, so the
                        // last one in the element wins; for example, "1A2B" gives 6699.
                        if (attrib4.Name == "3digitfaultid") {
                            faultCode.FaultId = Convert.ToUInt32(attrib4.Value, 16);
                        }
                        if (attrib4.Name == "faultId") {
                            faultCode.FaultId = Convert.ToUInt32(attrib4.Value, 16);
                        }
                        if (attrib4.Name == "5digitfaultid") {
                            faultCode.FaultId = Convert.ToUInt32(attrib4.Value, 16);
                        }
                        if (attrib4.Name == "altCode") {
                            faultCode.AltCode = attrib4.Value;
                        }
                        if (attrib4.Name == "infoLink") {
                            faultCode.InfoLink = attrib4.Value;
                        }
                        if (attrib4.Name == "pCode") {
                            faultCode.PCode = attrib4.Value;
                        }
                        if (attrib4.Name == "subtractValues") {
                            faultCode.Subtract = Convert.ToBoolean(attrib4.Value);
                        }
                        if (attrib4.Name == "priority") {
                            faultCode.Priority = Convert.ToInt32(attrib4.Value);
                        }
                    }
                    faultCode.FaultDesc = StringInner(node4);
                    // The list keeps every element, including repeated ids, in document order.
                    _possibleFaultCodes.Add(faultCode);
                    // Keyed by FaultId in FaultCodeConfig.PossibleFaultCodes, next to the list
                    // entry.
                    _faultCodeConfig.PossibleFaultCodes[faultCode.FaultId] = faultCode;
                    num++;
                }
            }
            // Settings that apply to all actual values; the last occurrence of each attribute
            // wins.
            foreach (XmlNode node5 in doc.GetElementsByTagName("actualValueConfig")) {
                foreach (XmlAttribute attrib5 in node5.Attributes) {
                    if (attrib5.Name == "seedKeyRequired") {
                        ActualValuesSeedKeyRequired = Convert.ToBoolean(attrib5.Value);
                    }
                    if (attrib5.Name == "maxSelectableValue") {
                        ActualValuesSelectionLimit = Convert.ToInt16(attrib5.Value);
                    }
                    if (attrib5.Name == "dmeTypeValidation") {
                        ActualValueMatchDMEType = Convert.ToBoolean(attrib5.Value);
                    }
                    if (attrib5.Name == "format") {
                        ActualValuesFormat = attrib5.Value;
                    }
                }
            }
            // The existing ActualValues array is replaced only when this document defines at least
            // one actualValue.
            XmlNodeList elementsByTagName5 = doc.GetElementsByTagName("actualValue");
            if (elementsByTagName5.Count > 0) {
                SupportsActualValues = true;
                ActualValues = new ActualValues[elementsByTagName5.Count];
                num = 0;
                foreach (XmlNode xmlNode15 in elementsByTagName5) {
                    ActualValues actualValue = new ActualValues();
                    foreach (XmlAttribute xmlAttribute2 in xmlNode15.Attributes) {
                        if (xmlAttribute2.Name == "avid") {
                            actualValue.AVId = Convert.ToInt32(xmlAttribute2.Value);
                        }
                        if (xmlAttribute2.Name == "requestBlock") {
                            actualValue.RequestBlock = StringFunctions.ConvertXMLStringToBytes(xmlAttribute2.Value);
                        }
                        if (xmlAttribute2.Name == "bytePos") {
                            actualValue.BytePos = Convert.ToInt16(xmlAttribute2.Value);
                        }
                        if (xmlAttribute2.Name == "formulaType") {
                            actualValue.FormulaType = Convert.ToInt16(xmlAttribute2.Value);
                        }
                        if (xmlAttribute2.Name == "dataA") {
                            // Parsed with numInfo, so a dot is always the decimal separator.
                            actualValue.DataA = Convert.ToDouble(xmlAttribute2.Value, numInfo);
                        }
                        if (xmlAttribute2.Name == "dataB") {
                            actualValue.DataB = Convert.ToDouble(xmlAttribute2.Value, numInfo);
                        }
                        if (xmlAttribute2.Name == "dataC") {
                            actualValue.DataC = Convert.ToDouble(xmlAttribute2.Value, numInfo);
                        }
                        if (xmlAttribute2.Name == "dataD") {
                            actualValue.DataD = Convert.ToDouble(xmlAttribute2.Value, numInfo);
                        }
                        if (xmlAttribute2.Name == "byteStart") {
                            actualValue.ByteStart = StringFunctions.ConvertXMLStringToBytes(xmlAttribute2.Value);
                        }
                        // Allocates a receive buffer of len bytes at the same time; for example,
                        // len 2 gives a two-byte RawValue.
                        if (xmlAttribute2.Name == "len") {
                            actualValue.Length = Convert.ToInt16(xmlAttribute2.Value);
                            actualValue.RawValue = new byte[actualValue.Length];
                        }
                        if (xmlAttribute2.Name == "units") {
                            actualValue.Units = xmlAttribute2.Value;
                        }
                        if (xmlAttribute2.Name == "roundingDigits") {
                            actualValue.RoundingDigits = Convert.ToInt16(xmlAttribute2.Value);
                        }
                        if (xmlAttribute2.Name == "blockId") {
                            actualValue.BlockId = Convert.ToInt16(xmlAttribute2.Value);
                        }
                        if (xmlAttribute2.Name == "mode") {
                            actualValue.Mode = Convert.ToByte(xmlAttribute2.Value);
                        }
                        // The mask is hexadecimal, so "0F" gives 15.
                        if (xmlAttribute2.Name == "mask") {
                            actualValue.Mask = Convert.ToByte(xmlAttribute2.Value, 16);
                        }
                        if (xmlAttribute2.Name == "dmeType") {
                            actualValue.DMEType = xmlAttribute2.Value;
                        }
                        // The attribute's presence alone sets ProgrammingVoltage; its value is not
                        // read.
                        if (xmlAttribute2.Name == "rq25v") {
                            actualValue.ProgrammingVoltage = true;
                        }
                        if (xmlAttribute2.Name == "bitPos") {
                            actualValue.BitPos = Convert.ToInt32(xmlAttribute2.Value);
                        }
                        if (xmlAttribute2.Name == "bitSet") {
                            actualValue.BitSet = xmlAttribute2.Value;
                        }
                        if (xmlAttribute2.Name == "bitOff") {
                            actualValue.BitOff = xmlAttribute2.Value;
                        }
                    }
                    // The value is stored before Desc is set, so the description is written onto
                    // the array element itself.
                    ActualValues[num] = actualValue;
                    ActualValues[num].Desc = StringInner(xmlNode15);
                    num++;
                }
            }
            XmlNodeList elementsByTagName6 = doc.GetElementsByTagName("actualValueGroup");
            if (elementsByTagName6.Count > 0) {
                SupportsActualValuesGroups = true;
                ActualValueGroups = new ActualValueGroups[elementsByTagName6.Count];
                num = 0;
                foreach (XmlNode node6 in elementsByTagName6) {
                    ActualValueGroups actualValueGroups = default(ActualValueGroups);
                    foreach (XmlAttribute xmlAttribute3 in node6.Attributes) {
                        if (xmlAttribute3.Name == "sortPos") {
                            actualValueGroups.SortPost = Convert.ToInt32(xmlAttribute3.Value);
                        }
                        if (xmlAttribute3.Name == "avsList") {
                            // A trailing comma is removed before splitting, so "1,2,3," yields ids
                            // 1, 2 and 3. An empty list leaves one empty entry, which
                            // Convert.ToInt32 rejects with an exception.
                            string[] array = xmlAttribute3.Value.TrimEnd(',').Split(',');
                            actualValueGroups.AVIds = new int[array.Length];
                            for (int i = 0; i < array.Length; i++) {
                                actualValueGroups.AVIds[i] = Convert.ToInt32(array[i]);
                            }
                        }
                    }
                    ActualValueGroups[num] = actualValueGroups;
                    ActualValueGroups[num].Desc = StringInner(node6);
                    num++;
                }
            }
            // Only seedKeyRequired is read; the last one found wins.
            foreach (XmlNode xmlNode16 in doc.GetElementsByTagName("inputSignalConfig")) {
                foreach (XmlAttribute attrib6 in xmlNode16.Attributes) {
                    if (attrib6.Name == "seedKeyRequired") {
                        InputSignalSeedKeyRequired = Convert.ToBoolean(attrib6.Value);
                    }
                }
            }
            // Entries are filled in place, one per inputSignal, in document order.
            XmlNodeList elementsByTagName7 = doc.GetElementsByTagName("inputSignal");
            if (elementsByTagName7.Count > 0) {
                SupportsInputSignals = true;
                InputSignals = new InputSignals[elementsByTagName7.Count];
                num = 0;
                foreach (XmlNode node7 in elementsByTagName7) {
                    foreach (XmlAttribute attrib7 in node7.Attributes) {
                        if (attrib7.Name == "requestBlock") {
                            InputSignals[num].requestBlock = StringFunctions.ConvertXMLStringToBytes(attrib7.Value);
                        }
                        if (attrib7.Name == "bytePos") {
                            InputSignals[num].bytePos = Convert.ToInt16(attrib7.Value);
                        }
                        // bitPos and mask are hexadecimal, while bytePos and blockId are decimal;
                        // for example, bitPos "A" gives 10.
                        if (attrib7.Name == "bitPos") {
                            InputSignals[num].BitPos = Convert.ToInt16(attrib7.Value, 16);
                        }
                        if (attrib7.Name == "mask") {
                            InputSignals[num].mask = Convert.ToInt16(attrib7.Value, 16);
                        }
                        if (attrib7.Name == "trueValue") {
                            InputSignals[num].trueValue = attrib7.Value;
                        }
                        if (attrib7.Name == "falseValue") {
                            InputSignals[num].falseValue = attrib7.Value;
                        }
                        if (attrib7.Name == "blockId") {
                            InputSignals[num].BlockId = Convert.ToInt16(attrib7.Value);
                        }
                    }
                    // Only children with lang EN feed the value map, whatever SelectedLanguage is.
                    // Each child must have a number attribute, which becomes the key; a repeated
                    // number overwrites the earlier text.
                    foreach (XmlNode xmlNode17 in node7.SelectNodes("*[@lang='EN']")) {
                        if (InputSignals[num].values == null) {
                            InputSignals[num].values = new Dictionary<int, string>();
                        }
                        InputSignals[num].values[int.Parse(xmlNode17.Attributes["number"].InnerText)] =
                            StringInner(xmlNode17);
                    }
                    InputSignals[num].desc = StringInner(node7);
                    num++;
                }
            }
            // The readyStatus elements are read twice: here only for the shared seed key flag, and
            // below to build one entry per element.
            foreach (XmlNode node8 in doc.GetElementsByTagName("readyStatus")) {
                foreach (XmlAttribute attrib8 in node8.Attributes) {
                    if (attrib8.Name == "seedKeyRequired") {
                        ReadyStatusSeedKeyRequired = Convert.ToBoolean(attrib8.Value);
                    }
                }
            }
            XmlNodeList elementsByTagName8 = doc.GetElementsByTagName("readyStatus");
            if (elementsByTagName8.Count > 0) {
                SupportsReadyStatus = true;
                ReadyStatus = new ReadyStatus[elementsByTagName8.Count];
                num = 0;
                foreach (XmlNode xmlNode18 in elementsByTagName8) {
                    foreach (XmlAttribute xmlAttribute4 in xmlNode18.Attributes) {
                        if (xmlAttribute4.Name == "requestBlock") {
                            ReadyStatus[num].RequestBlock = StringFunctions.ConvertXMLStringToBytes(xmlAttribute4.Value);
                        }
                        if (xmlAttribute4.Name == "bytePos") {
                            ReadyStatus[num].BytePos = Convert.ToInt16(xmlAttribute4.Value);
                        }
                        if (xmlAttribute4.Name == "bitPos") {
                            // As with input signals, bitPos is hexadecimal and the other positions
                            // are decimal.
                            ReadyStatus[num].BitPos = Convert.ToInt16(xmlAttribute4.Value, 16);
                        }
                        if (xmlAttribute4.Name == "trueValue") {
                            ReadyStatus[num].TrueValue = xmlAttribute4.Value;
                        }
                        if (xmlAttribute4.Name == "falseValue") {
                            ReadyStatus[num].FalseValue = xmlAttribute4.Value;
                        }
                        if (xmlAttribute4.Name == "blockId") {
                            ReadyStatus[num].BlockId = Convert.ToInt16(xmlAttribute4.Value);
                        }
                    }
                    ReadyStatus[num].Desc = StringInner(xmlNode18);
                    num++;
                }
            }
            // One Activations entry per actuator element, with start, stop and refresh parsed into
            // command containers.
            XmlNodeList elementsByTagName9 = doc.GetElementsByTagName("actuator");
            if (elementsByTagName9.Count > 0) {
                SupportsActivations = true;
                Activations = new Activations[elementsByTagName9.Count];
                num = 0;
                foreach (XmlNode node9 in elementsByTagName9) {
                    foreach (XmlAttribute xmlAttribute5 in node9.Attributes) {
                        if (xmlAttribute5.Name == "startRequest") {
                            Activations[num].startCommand =
                                StringFunctions.ConvertXMLStringToContainer(xmlAttribute5.Value);
                        }
                        if (xmlAttribute5.Name == "stopRequest") {
                            Activations[num].stopCommand =
                                StringFunctions.ConvertXMLStringToContainer(xmlAttribute5.Value);
                        }
                        if (xmlAttribute5.Name == "refreshRequest") {
                            Activations[num].refresh = StringFunctions.ConvertXMLStringToContainer(xmlAttribute5.Value);
                        }
                        if (xmlAttribute5.Name == "warning") {
                            Activations[num].warning = xmlAttribute5.Value;
                        }
                        if (xmlAttribute5.Name == "info") {
                            Activations[num].info = xmlAttribute5.Value;
                        }
                        if (xmlAttribute5.Name == "diagOperation") {
                            Activations[num].operationType = xmlAttribute5.Value;
                        }
                        if (xmlAttribute5.Name == "seedKeyRequired") {
                            Activations[num].seedKeyRequired = Convert.ToBoolean(xmlAttribute5.Value);
                        }
                        // A single actuator with a dmeType makes ActivationMatchDMEType true for
                        // the whole module.
                        if (xmlAttribute5.Name == "dmeType") {
                            Activations[num].dMEType = xmlAttribute5.Value;
                            ActivationMatchDMEType = true;
                        }
                    }
                    Activations[num].desc = StringInner(node9);
                    // Child warning and info elements are read after the attributes, so they
                    // override attribute text and are language-selected through StringInner.
                    foreach (XmlNode childNode in node9.ChildNodes) {
                        if (childNode.Name == "warning") {
                            Activations[num].warning = StringInner(childNode);
                        }
                        if (childNode.Name == "info") {
                            Activations[num].info = StringInner(childNode);
                        }
                    }
                    num++;
                }
            }
            // Parsed like actuators but without dmeType; child warning and info again override the
            // attributes.
            XmlNodeList elementsByTagName10 = doc.GetElementsByTagName("command");
            if (elementsByTagName10.Count > 0) {
                SupportsCommands = true;
                Commands = new Commands[elementsByTagName10.Count];
                num = 0;
                foreach (XmlNode xmlNode19 in elementsByTagName10) {
                    foreach (XmlAttribute xmlAttribute6 in xmlNode19.Attributes) {
                        if (xmlAttribute6.Name == "startRequest") {
                            Commands[num].startCommand =
                                StringFunctions.ConvertXMLStringToContainer(xmlAttribute6.Value);
                        }
                        if (xmlAttribute6.Name == "warning") {
                            Commands[num].warning = xmlAttribute6.Value;
                        }
                        if (xmlAttribute6.Name == "info") {
                            Commands[num].info = xmlAttribute6.Value;
                        }
                        if (xmlAttribute6.Name == "stopRequest") {
                            Commands[num].stopCommand =
                                StringFunctions.ConvertXMLStringToContainer(xmlAttribute6.Value);
                        }
                        if (xmlAttribute6.Name == "refreshRequest") {
                            Commands[num].refresh = StringFunctions.ConvertXMLStringToContainer(xmlAttribute6.Value);
                        }
                        if (xmlAttribute6.Name == "diagOperation") {
                            Commands[num].operationType = xmlAttribute6.Value;
                        }
                        if (xmlAttribute6.Name == "seedKeyRequired") {
                            Commands[num].seedKeyRequired = Convert.ToBoolean(xmlAttribute6.Value);
                        }
                    }
                    Commands[num].desc = StringInner(xmlNode19);
                    foreach (XmlNode childNode2 in xmlNode19.ChildNodes) {
                        if (childNode2.Name == "warning") {
                            Commands[num].warning = StringInner(childNode2);
                        }
                        if (childNode2.Name == "info") {
                            Commands[num].info = StringInner(childNode2);
                        }
                    }
                    num++;
                }
            }
            XmlNodeList elementsByTagName11 = doc.GetElementsByTagName("codingReferance");
            var codingReferances = new CodingReferance[elementsByTagName11.Count];
            if (elementsByTagName11.Count > 0) {
                SupportsCoding = true;
                var codingIndex = 0;
                foreach (XmlNode xmlNode20 in elementsByTagName11) {
                    CodingReferance codingReferance = default(CodingReferance);
                    foreach (XmlAttribute attrib9 in xmlNode20.Attributes) {
                        // codingIndex is hexadecimal, so "1F" gives 31; leng is decimal.
                        if (attrib9.Name == "codingIndex") {
                            codingReferance.codingIndex = Convert.ToByte(attrib9.Value, 16);
                        }
                        if (attrib9.Name == "seedKeyForRead") {
                            codingReferance.seedKeyRead = Convert.ToBoolean(attrib9.Value);
                        }
                        if (attrib9.Name == "seedKeyForWrite") {
                            codingReferance.seedKeyWrite = Convert.ToBoolean(attrib9.Value);
                        }
                        if (attrib9.Name == "type") {
                            codingReferance.coding_type = attrib9.Value;
                        }
                        if (attrib9.Name == "leng") {
                            codingReferance.code_length = Convert.ToInt32(attrib9.Value);
                        }
                        if (attrib9.Name == "adlUrl") {
                            codingReferance.URL = attrib9.Value;
                        }
                    }
                    codingReferance.fileName = StringInner(xmlNode20);
                    codingReferances[codingIndex] = codingReferance;
                    codingIndex++;
                }
                // Assigned only when this document has codingReferance elements, so a linked
                // file's coding list survives a main file without any.
                CodingReferance = codingReferances;
            }
            // Each basicSettings element enables the feature; with several elements, the last
            // login and adlUrl win.
            foreach (XmlNode node10 in doc.GetElementsByTagName("basicSettings")) {
                SupportsBasicSettings = true;
                foreach (XmlAttribute attrib10 in node10.Attributes) {
                    if (attrib10.Name == "login") {
                        BasicSettingsLogin = Convert.ToInt32(attrib10.Value);
                    }
                    if (attrib10.Name == "adlUrl") {
                        BasicSettingsUrl = attrib10.Value;
                    }
                }
            }
            // Matches only elements named exactly adaptation, not adaptationChannel, which are
            // read separately below.
            foreach (XmlNode node11 in doc.GetElementsByTagName("adaptation")) {
                SupportsAdaptation = true;
                foreach (XmlAttribute xmlAttribute7 in node11.Attributes) {
                    if (xmlAttribute7.Name == "type") {
                        AdaptationType = xmlAttribute7.Value;
                    }
                    if (xmlAttribute7.Name == "login") {
                        AdaptationLogin = Convert.ToInt32(xmlAttribute7.Value);
                    }
                    if (xmlAttribute7.Name == "adlUrl") {
                        AdaptationUrl = xmlAttribute7.Value;
                    }
                }
            }
            // Channel descriptions are read independently of the adaptation element, so channels
            // can exist while SupportsAdaptation stays false.
            XmlNodeList elementsByTagName12 = doc.GetElementsByTagName("adaptationChannel");
            if (elementsByTagName12.Count > 0) {
                Adaptations = new Adaptations[elementsByTagName12.Count];
                num = 0;
                foreach (XmlNode node12 in elementsByTagName12) {
                    foreach (XmlAttribute xmlAttribute8 in node12.Attributes) {
                        if (xmlAttribute8.Name == "ch") {
                            Adaptations[num].Channel = Convert.ToInt32(xmlAttribute8.Value);
                        }
                    }
                    Adaptations[num].ChannelDescription = StringInner(node12);
                    num++;
                }
            }
            XmlNodeList elementsByTagName13 = doc.GetElementsByTagName("simulation");
            if (elementsByTagName13.Count > 0) {
                SupportsSimulation = true;
            }
            // Always replaced, even when there are no simulation elements.
            Simulations = new Simulations[elementsByTagName13.Count];
            num = 0;
            foreach (XmlNode xmlNode21 in elementsByTagName13) {
                foreach (XmlAttribute attrib11 in xmlNode21.Attributes) {
                    if (attrib11.Name == "request") {
                        Simulations[num].request = StringFunctions.ConvertXMLStringToBytes(attrib11.Value);
                    }
                    if (attrib11.Name == "response") {
                        Simulations[num].response = StringFunctions.ConvertXMLStringToBytes(attrib11.Value);
                    }
                    if (attrib11.Name == "responseCANid") {
                        // CAN ids are hexadecimal; for example, "7E8" gives 2024.
                        Simulations[num].responseCANid = Convert.ToUInt16(attrib11.Value, 16);
                    }
                    if (attrib11.Name == "requestCANid") {
                        Simulations[num].requestCANid = Convert.ToUInt16(attrib11.Value, 16);
                    }
                }
                // The description is the element's full InnerText, not a language-selected one.
                Simulations[num].desc = xmlNode21.InnerText;
                num++;
            }
            XmlNodeList elementsByTagName14 = doc.GetElementsByTagName("freezeFrameReferance");
            if (elementsByTagName14.Count > 0) {
                SupportsFreezeFrames = true;
                FreezeFrameReferances = new FreezeFrameReferance[elementsByTagName14.Count];
                num = 0;
                foreach (XmlNode xmlNode22 in elementsByTagName14) {
                    // Always four slots. ref1 to ref4 fill slots 0 to 3, and a missing refN leaves
                    // its slot at zero; every value is hexadecimal.
                    FreezeFrameReferances[num].referances = new uint[4];
                    foreach (XmlAttribute xmlAttribute9 in xmlNode22.Attributes) {
                        if (xmlAttribute9.Name == "faultCode") {
                            FreezeFrameReferances[num].faultCode = Convert.ToUInt32(xmlAttribute9.Value, 16);
                        }
                        if (xmlAttribute9.Name == "ref1") {
                            FreezeFrameReferances[num].referances[0] = Convert.ToUInt32(xmlAttribute9.Value, 16);
                        }
                        if (xmlAttribute9.Name == "ref2") {
                            FreezeFrameReferances[num].referances[1] = Convert.ToUInt32(xmlAttribute9.Value, 16);
                        }
                        if (xmlAttribute9.Name == "ref3") {
                            FreezeFrameReferances[num].referances[2] = Convert.ToUInt32(xmlAttribute9.Value, 16);
                        }
                        if (xmlAttribute9.Name == "ref4") {
                            FreezeFrameReferances[num].referances[3] = Convert.ToUInt32(xmlAttribute9.Value, 16);
                        }
                    }
                    num++;
                }
            }
            XmlNodeList elementsByTagName15 = doc.GetElementsByTagName("freezeFrameFormula");
            if (elementsByTagName15.Count > 0) {
                FreezeFrameFormulas = new FreezeFrameFormula[elementsByTagName15.Count];
                num = 0;
                foreach (XmlNode node13 in elementsByTagName15) {
                    foreach (XmlAttribute xmlAttribute10 in node13.Attributes) {
                        if (xmlAttribute10.Name == "refId") {
                            // refId is hexadecimal, and adder, multiplier and divisor are parsed
                            // with numInfo.
                            FreezeFrameFormulas[num].refID = Convert.ToUInt32(xmlAttribute10.Value, 16);
                        }
                        if (xmlAttribute10.Name == "dataType") {
                            FreezeFrameFormulas[num].dataType = xmlAttribute10.Value;
                        }
                        if (xmlAttribute10.Name == "adder") {
                            FreezeFrameFormulas[num].adder = Convert.ToDouble(xmlAttribute10.Value, numInfo);
                        }
                        if (xmlAttribute10.Name == "multiplier") {
                            FreezeFrameFormulas[num].muliplier = Convert.ToDouble(xmlAttribute10.Value, numInfo);
                        }
                        if (xmlAttribute10.Name == "divisor") {
                            FreezeFrameFormulas[num].divisor = Convert.ToDouble(xmlAttribute10.Value, numInfo);
                        }
                        if (xmlAttribute10.Name == "units") {
                            FreezeFrameFormulas[num].units = xmlAttribute10.Value;
                        }
                    }
                    FreezeFrameFormulas[num].description = StringInner(node13);
                    num++;
                }
            }
            XmlNodeList elementsByTagName16 = doc.GetElementsByTagName("freezeFrameFormat");
            if (elementsByTagName16.Count > 0) {
                foreach (XmlNode node14 in elementsByTagName16) {
                    // Each freezeFrameFormat element resets the formatting, so only the last
                    // element's attributes survive, along with any positions set earlier.
                    _freezeFrameFormatting = default(FreezeFrameFormatting);
                    foreach (XmlAttribute xmlAttribute11 in node14.Attributes) {
                        if (xmlAttribute11.Name == "readCommand") {
                            _freezeFrameFormatting.readCommand = StringFunctions.ConvertXMLStringToBytes(xmlAttribute11.Value);
                        }
                        if (xmlAttribute11.Name == "faultCodePosition") {
                            _freezeFrameFormatting.faultCodePostion = Convert.ToByte(xmlAttribute11.Value);
                        }
                        if (xmlAttribute11.Name == "faultObjectCountPosition") {
                            _freezeFrameFormatting.countPosition = Convert.ToByte(xmlAttribute11.Value);
                        }
                        if (xmlAttribute11.Name == "pcodePosition") {
                            _freezeFrameFormatting.pCodePosition = Convert.ToByte(xmlAttribute11.Value);
                        }
                        if (xmlAttribute11.Name == "mileageMultiplier") {
                            _freezeFrameFormatting.milageMultiplier = Convert.ToDouble(xmlAttribute11.Value, numInfo);
                        }
                    }
                }
                // The formatting is copied to FaultCodeConfig now, for files that have a format
                // but no positions.
                _faultCodeConfig.FreezeFrameFormatting = _freezeFrameFormatting;
            }
            // Must come after the format step, because that step resets the formatting to default
            // and would drop the positions.
            XmlNodeList elementsByTagName17 = doc.GetElementsByTagName("freezeFramePosition");
            if (elementsByTagName17.Count > 0) {
                _freezeFrameFormatting.freezeFramePositions = new FreezeFramePosition[elementsByTagName17.Count];
                num = 0;
                foreach (XmlNode node15 in elementsByTagName17) {
                    foreach (XmlAttribute xmlAttribute12 in node15.Attributes) {
                        if (xmlAttribute12.Name == "milage") {
                            _freezeFrameFormatting.freezeFramePositions[num].milage = Convert.ToByte(xmlAttribute12.Value);
                        }
                        if (xmlAttribute12.Name == "val1") {
                            _freezeFrameFormatting.freezeFramePositions[num].val1 = Convert.ToByte(xmlAttribute12.Value);
                        }
                        if (xmlAttribute12.Name == "val2") {
                            _freezeFrameFormatting.freezeFramePositions[num].val2 = Convert.ToByte(xmlAttribute12.Value);
                        }
                        if (xmlAttribute12.Name == "val3") {
                            _freezeFrameFormatting.freezeFramePositions[num].val3 = Convert.ToByte(xmlAttribute12.Value);
                        }
                        if (xmlAttribute12.Name == "val4") {
                            _freezeFrameFormatting.freezeFramePositions[num].val4 = Convert.ToByte(xmlAttribute12.Value);
                        }
                    }
                    num++;
                }
                // Assigned again so that FaultCodeConfig holds the formatting together with its
                // positions.
                _faultCodeConfig.FreezeFrameFormatting = _freezeFrameFormatting;
            }
            XmlNodeList elementsByTagName18 = doc.GetElementsByTagName("systemTest");
            if (elementsByTagName18.Count > 0) {
                SupportsSystemTest = true;
            }
            // Always replaced, even when no systemTest elements exist.
            SystemTestReferance = new SystemTestReferance[elementsByTagName18.Count];
            num = 0;
            foreach (XmlNode node16 in elementsByTagName18) {
                foreach (XmlAttribute attrib12 in node16.Attributes) {
                    if (attrib12.Name == "fileName") {
                        SystemTestReferance[num].fileName = attrib12.Value;
                    }
                    if (attrib12.Name == "diagOperation") {
                        SystemTestReferance[num].operationType = attrib12.Value;
                    }
                }
                SystemTestReferance[num].desc = StringInner(node16);
                num++;
            }
            // Lookups are parsed only until the first document containing VAGLookup elements sets
            // VagObjLoaded. Lookups in any later document, from this module or another, are
            // ignored.
            if (!VAGSharedObjects.VagObjLoaded) {
                XmlNodeList elementsByTagName19 = doc.GetElementsByTagName("VAGLookup");
                if (elementsByTagName19.Count > 0) {
                    VAGLookups = new VAGLookup[elementsByTagName19.Count];
                    VAGSharedObjects.VagObjLoaded = true;
                }
                int num2 = 0;
                foreach (XmlNode xmlNode23 in elementsByTagName19) {
                    foreach (XmlAttribute attrib13 in xmlNode23.Attributes) {
                        if (attrib13.Name == "type") {
                            // type is decimal, while byte_1 and byte_2 are hexadecimal.
                            VAGLookups[num2].type = Convert.ToByte(attrib13.Value);
                        }
                        if (attrib13.Name == "byte_1") {
                            VAGLookups[num2].byte_1 = Convert.ToByte(attrib13.Value, 16);
                        }
                        if (attrib13.Name == "byte_2") {
                            VAGLookups[num2].byte_2 = Convert.ToByte(attrib13.Value, 16);
                        }
                    }
                    VAGLookups[num2].description = StringInner(xmlNode23);
                    num2++;
                }
            }
            XmlNodeList elementsByTagName20 = doc.GetElementsByTagName("specialFunction");
            if (elementsByTagName20.Count > 0) {
                SupportsSpecialFunctions = true;
            }
            // Always replaced; each entry takes its function attribute and a language-selected
            // description.
            SpecialFunctions = new SpecialFunctions[elementsByTagName20.Count];
            num = 0;
            foreach (XmlNode xmlNode24 in elementsByTagName20) {
                foreach (XmlAttribute attrib14 in xmlNode24.Attributes) {
                    if (attrib14.Name == "function") {
                        SpecialFunctions[num].function = attrib14.Value;
                    }
                }
                SpecialFunctions[num].description = StringInner(xmlNode24);
                num++;
            }
        }

        /// <summary>
        /// Chooses the display text of an element. A child with lang equal to SelectedLanguage
        /// comes first, then a child with lang EN, then the first child, and finally the element's
        /// own InnerXml when it has no children. For example, with SelectedLanguage "DE" and
        /// children lang "EN" Engine and lang "DE" Motor, the result is "Motor"; with "FR" it is
        /// "Engine".
        /// </summary>
        private string StringInner(XmlNode node) {
            XmlNode xmlNode = null;
            XmlAttributeCollection xmlAttributeCollection = null;
            // Children are checked in order. Reaching a child with no attribute collection, such
            // as a text node, ends the search with the whole element's InnerText, even if a
            // matching language child comes later.
            foreach (XmlNode xmlNode2 in node.ChildNodes) {
                xmlNode = xmlNode2;
                xmlAttributeCollection = xmlNode.Attributes;
                if (xmlAttributeCollection != null) {
                    if (xmlAttributeCollection.Cast<XmlAttribute>().Where(attribute => attribute.Name == "lang")
                        .Any(attribute => attribute.Value == SelectedLanguage)) {
                        return xmlNode.InnerText;
                    }
                } else {
                    return node.InnerText;
                }
            }
            // By this point every child has an attribute collection, because the first pass would
            // have returned at any child without one, so Attributes cannot be null here.
            foreach (XmlNode xmlNode3 in node.ChildNodes) {
                if (xmlNode3.Attributes.Cast<XmlAttribute>()
                    .Where(attribute => attribute.Name == "lang")
                    .Any(attribute => attribute.Value == "EN")) {
                    return xmlNode3.InnerText;
                }
            }
            // Returns the first child's text whatever its language.
            foreach (XmlNode xmlNode4 in node.ChildNodes) {
                return xmlNode4.InnerText;
            }
            // Reached only when the element has no child nodes at all.
            return node.InnerXml;
        }
    }
}
