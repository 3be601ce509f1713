/*
 * Describes one service function: the command sets sent to start, refresh and stop it, user-facing
 * warning and info texts, type strings, expected actual-value results, and input arguments. It has
 * no logic, and every property reads and writes its backing field directly. With no serialization
 * attributes, XmlSerializer would use the property names as element names.
 */
using System.Xml.Serialization;

namespace DiagnoseFramework
{
    public class ServiceFunctions
    {
      
        private string m_Description;
        /// <summary>
        /// Each command set is an array of CommandContainer.
        /// ProtocolUtil.ConvertCommandContainerToList turns such an array into a List&lt;byte[]&gt;
        /// of the raw commands.
        /// </summary>
        private CommandContainer[] m_StartCommands;
        private CommandContainer[] m_RefreshCommands;
        private CommandContainer[] m_StopCommands;
        private string m_WarningMessage;
        private string m_InfoMessage;
        private string m_OperationType;
        private string m_SeedKeyRequired;
        private string m_DMEType;
        private ServiceFunctionType m_ServiceType;
        private ActualValues[] m_ActualValueResults;
        private ServiceFunctionArguments[] m_Arguments;

        public string Description { get { return m_Description; } set { m_Description = value; } }
        /// <summary>
        /// The property names are singular while the fields are plural. Serialized elements would
        /// follow the property names, for example StartCommand.
        /// </summary>
        public CommandContainer[] StartCommand { get { return m_StartCommands; } set { m_StartCommands = value; } }
        public CommandContainer[] RefreshCommand { get { return m_RefreshCommands; } set { m_RefreshCommands = value; } }
        public CommandContainer[] StopCommand { get { return m_StopCommands; } set { m_StopCommands = value; } }
        public string WarningMessage { get { return m_WarningMessage; } set { m_WarningMessage = value; } }
        public string InfoMessage { get { return m_InfoMessage; } set { m_InfoMessage = value; } }
        public string OperationType { get { return m_OperationType; } set { m_OperationType = value; } }
        /// <summary>
        /// SeedKeyRequired is stored as text, not as a bool, so its meaning depends on how callers
        /// compare the string.
        /// </summary>
        public string SeedKeyRequired { get { return m_SeedKeyRequired; } set { m_SeedKeyRequired = value; } }
        public string DMEType { get { return m_DMEType; } set { m_DMEType = value; } }
        public ActualValues[] ActualValueResults { get { return m_ActualValueResults; } set { m_ActualValueResults = value; } }
        /// <summary>
        /// A null or empty array here simply means the function defines no arguments; nothing in
        /// this class distinguishes the two.
        /// </summary>
        public ServiceFunctionArguments[] Arguments { get { return m_Arguments; } set { m_Arguments = value; } }
        public ServiceFunctionType ServiceType { get { return m_ServiceType; } set { m_ServiceType = value; } }
    }
}
