/*
 * Holds the communication settings for one diagnostic protocol: bus addresses, CAN identifiers,
 * timing values, seed-key and login data, and the protocol name. It can be filled in two ways. The
 * parameterless constructor serves XmlSerializer, which maps the element text and attributes
 * through the Xml attributes on the properties. The other constructor walks an XmlNodeList by hand
 * and parses each known attribute. `CurrentKWPFastStatus` is runtime state that neither path reads
 * or writes.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace DiagnoseFramework
{
    public class ProtocolConfig
    {
        private string m_Protocol;
        private int m_BaudRate;
        private UInt16 m_RouteCanId;
        private byte[] m_RouteConfig;
        private UInt16 m_DeviceCanId;
        private UInt16 m_SourceCanId;
        private byte m_MessageAddress;
        private byte m_InitAddress;
        private byte m_ToolAddress;
        private int m_InterByteTime;
        private int m_InterPacketTime;
        private byte m_KLine;
        private string m_InitType;
        private string m_SeedKey;
        private byte m_Type23;
        private int m_Login;
        private bool m_FilterCAN;
        private int m_BitLength;
        private KWPFastStatus m_CurrentKWPFastStatus;

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor. Here every field keeps its
        /// default: 0 for numbers, null for strings and RouteConfig, and false for FilterCAN.
        /// </summary>
        public ProtocolConfig()
        {
        }

        /// <summary>
        /// Parses the settings directly from XML nodes without XmlSerializer. An attribute that is
        /// absent leaves its field at the default, and an attribute with an unknown name is
        /// ignored.
        /// </summary>
        public ProtocolConfig(XmlNodeList xmlProtocol)
        {
            // If the list holds several nodes, each one overwrites the values set by the nodes
            // before it, so the last node's attributes and text win.
            foreach (XmlNode xNode in xmlProtocol)
            {  
                // Every attribute is tested against each name with separate if statements rather
                // than else-if, so attribute order in the XML does not matter.
                foreach (XmlAttribute xAttribute in xNode.Attributes)
                {  
                    if (xAttribute.Name == "InitAddress")
                        InitAddress = Convert.ToByte(xAttribute.Value);
                    if (xAttribute.Name == "MessageAddress")
                        MessageAddress = Convert.ToByte(xAttribute.Value);
                    if (xAttribute.Name == "ToolAddress")
                        ToolAddress = Convert.ToByte(xAttribute.Value);
                    if (xAttribute.Name == "BaudRate")
                        BaudRate = Convert.ToInt32(xAttribute.Value);
                    if (xAttribute.Name == "InterPacketTime")
                        InterPacketTime = Convert.ToInt32(xAttribute.Value);
                    if (xAttribute.Name == "InterByteTime")
                        InterByteTime = Convert.ToInt32(xAttribute.Value);
                    if (xAttribute.Name == "KLine")
                        KLine = Convert.ToByte(xAttribute.Value);
                    if (xAttribute.Name == "InitType")
                        InitType = xAttribute.Value;
                    if (xAttribute.Name == "DeviceCanId")
                        DeviceCanId = Convert.ToUInt16(xAttribute.Value, 16);
                    if (xAttribute.Name == "SourceCanId")
                        SourceCanId = Convert.ToUInt16(xAttribute.Value, 16);
                    if (xAttribute.Name == "SeedKey")
                        SeedKey = xAttribute.Value;
                    if (xAttribute.Name == "Login")
                                Login = Convert.ToInt32(xAttribute.Value, 16);
                    if (xAttribute.Name == "RouteConfig")
                        RouteConfig = StringFunctions.ConvertXMLStringToBytes(xAttribute.Value);
                    if (xAttribute.Name == "RouteCanId")
                        RouteCanId = Convert.ToUInt16(xAttribute.Value, 16);
                    if (xAttribute.Name == "FilterCAN")
                        FilterCAN = Convert.ToBoolean(xAttribute.Value);
                    if (xAttribute.Name == "BitLength")
                        BitLength = Convert.ToInt32(xAttribute.Value);
                    if (xAttribute.Name == "Type23")
                        Type23 = Convert.ToByte(xAttribute.Value);

                }
                // The protocol name is the node's text content, matching the XmlText mapping used
                // when the class is serialized.
                Protocol = xNode.InnerText;
            }
        }

        /// <summary>
        /// Because Protocol is the element text and every other serialized property is an
        /// attribute, a serialized ProtocolConfig has the same shape the XmlNodeList constructor
        /// reads.
        /// </summary>
        [XmlText()]
        public string Protocol
        {
            get{return m_Protocol;}
            set{m_Protocol = value;}
        }

        [XmlAttribute("BaudRate")]
        public int BaudRate
        {
            get{return m_BaudRate;}
            set{m_BaudRate = value;}
        }

      

        [XmlAttribute("RouteCanId")]
        public UInt16 RouteCanId
        {
            get{return m_RouteCanId;}
            set{m_RouteCanId = value;}
        }

        [XmlAttribute("RouteConfig")]
        public byte[] RouteConfig
        {
            get { return m_RouteConfig; }
            set { m_RouteConfig = value; }
        }

        [XmlAttribute("DeviceCanId")]
        public UInt16 DeviceCanId
        {
            get { return m_DeviceCanId; }
            set { m_DeviceCanId = value; }
        }

        [XmlAttribute("SourceCanId")]
        public UInt16 SourceCanId
        {
            get { return m_SourceCanId; }
            set { m_SourceCanId = value; }
        }

        [XmlAttribute("MessageAddress")]
         public byte MessageAddress
        {
            get{return m_MessageAddress;}
            set{m_MessageAddress = value;}
        }
         [XmlAttribute("InitAddress")]
         public byte InitAddress
         {
             get { return m_InitAddress; }
             set { m_InitAddress = value; }
         }
        [XmlAttribute("ToolAddress")]
         public byte ToolAddress
        {
            get{return m_ToolAddress;}
            set{m_ToolAddress = value;}
        }

         [XmlAttribute("InterByteTime")]
         public int InterByteTime
         {
             get { return m_InterByteTime; }
             set { m_InterByteTime = value; }
         }

         [XmlAttribute("InterPacketTime")]
         public int InterPacketTime
         {
             get { return m_InterPacketTime; }
             set { m_InterPacketTime = value; }
         }

         [XmlAttribute("KLine")]
         public byte KLine
         {
             get { return m_KLine; }
             set { m_KLine = value; }
         }

         [XmlAttribute("InitType")]
         public string InitType
         {
             get { return m_InitType; }
             set { m_InitType = value; }
         }

         [XmlAttribute("SeedKey")]
         public string SeedKey
         {
             get { return m_SeedKey; }
             set { m_SeedKey = value; }
         }

         [XmlAttribute("Type23")]
         public byte Type23
         {
             get { return m_Type23; }
             set { m_Type23 = value; }
         }

         [XmlAttribute("Login")]
         public int Login
         {
             get { return m_Login; }
             set { m_Login = value; }
         }

         [XmlAttribute("FilterCAN")]
         public bool FilterCAN
         {
             get { return m_FilterCAN;}
             set {m_FilterCAN = value;}
         }

         [XmlAttribute("BitLength")]
         public int BitLength
         {
             get { return m_BitLength;}
             set {m_BitLength = value;}
         }

         /// <summary>
         /// This value is excluded from XML in both directions and lives only for the running
         /// session.
         /// </summary>
         [XmlIgnore()]
         public KWPFastStatus CurrentKWPFastStatus
         {
             get{return m_CurrentKWPFastStatus;}
             set{m_CurrentKWPFastStatus = value;}
         }
    }

   
}
