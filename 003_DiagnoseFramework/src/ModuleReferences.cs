/*
 * Reads ModuleReferences.xml from a datafile folder under the given path and turns each ModuleID
 * element into a ModuleReference in the public ModuleRef array. All the work happens in the
 * constructor: it opens the file, loads it into an XmlDocument, then walks the matching elements
 * in document order, copying the known attributes and the first child's text.
 */
using System;
using System.Xml;
using System.IO;

#region ModuleReferences
namespace DiagnoseFramework
{
    public class ModuleReferences
    {
        public ModuleReference[] ModuleRef;

        public ModuleReferences( string dataFilePath )
        {
            // Plain string concatenation, so dataFilePath must end with a backslash: D:\Tool\
            // gives D:\Tool\datafile\ModuleReferences.xml.
            string path = dataFilePath + "datafile\\ModuleReferences.xml";

            // The stream is opened before the try block, so a missing file throws from the
            // constructor here instead of being swallowed.
            XmlTextReader xmlTextReader = new System.Xml.XmlTextReader((StringFunctions.Right(path, 1) == "k") ? StringFunctions.GetEncryptedFile(path, "JAG") : new FileStream(path, FileMode.Open));
            xmlTextReader.WhitespaceHandling = WhitespaceHandling.All;
            xmlTextReader.XmlResolver = null;
			
            XmlDocument xmlDocument = new XmlDocument();
            
            try
            {
                // Load errors are swallowed, so malformed XML raises nothing and ModuleRef may end
                // up empty.
                xmlDocument.Load( xmlTextReader );
            }
            catch
            {}
            xmlTextReader.Close();

            // Matches ModuleID elements at any depth, and the array below is sized to this count,
            // so every slot gets filled.
            XmlNodeList moduleNodes = xmlDocument.GetElementsByTagName( "ModuleID" );
            int count = moduleNodes.Count;

            this.ModuleRef = new ModuleReference[ count ];

            int moduleIndex = 0;
            foreach( XmlNode moduleNode in moduleNodes )
            {
                ModuleReference moduleReference = new ModuleReference();
                XmlAttributeCollection moduleAttributes = moduleNode.Attributes;
                if( moduleAttributes != null )
                {
                    // Names match case-sensitively. Unknown attributes are ignored, and absent
                    // ones leave the ModuleReference defaults in place.
                    foreach (XmlAttribute xmlAttribute in moduleAttributes)
                    {
                        if (xmlAttribute.Name == "DeviceAddress")
                        {
                            // Parsed as hexadecimal, so "1A" becomes 26. Text that is not hex, or
                            // that exceeds FF, throws out of the constructor.
                            moduleReference.DeviceAddress = Convert.ToByte(xmlAttribute.Value, 16);
                        }
                        if (xmlAttribute.Name == "VariantIdx")
                        {
                            moduleReference.VariantIndex = xmlAttribute.Value;
                        }
                        if (xmlAttribute.Name == "DiagnosticIndex")
                        {
                            moduleReference.DiagnosticIndex = xmlAttribute.Value;
                        }
                        if (xmlAttribute.Name == "Id")
                        {
                            moduleReference.ModuleID = xmlAttribute.Value;
                        }
                        if (xmlAttribute.Name == "FileName")
                        {
                            moduleReference.FileName = xmlAttribute.Value;
                        }
                    }
                }
                if( moduleNode.FirstChild != null )
                    moduleReference.Description = moduleNode.FirstChild.InnerText;

                this.ModuleRef[ moduleIndex ] = moduleReference ;
                moduleIndex ++;
            }
        }
    }
}
#endregion
