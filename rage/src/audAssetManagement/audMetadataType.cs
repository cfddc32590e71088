/*
 * Builds a metadata type description from the attributes of one MetadataType element.
 */
using System.Xml.Linq;

namespace audAssetManagement
{
    /// <summary>
    /// Type is the type attribute in upper case; TypeNotUpper is it as the file writes it.
    /// </summary>
    public class audMetadataType
    {
        public audMetadataType(XElement element)
        {
            TypeNotUpper = (string)element.Attribute("type");
            // ToUpperInvariant does not depend on culture; a missing type attribute leaves
            // TypeNotUpper null, and this call then throws NullReferenceException.
            Type = TypeNotUpper.ToUpperInvariant();
            ObjectDefinitions = (string)element.Attribute("objectDefinitions");
            TemplatePath = (string)element.Attribute("templatePath");
            // An absent attribute gives false, while a value that is not a valid XML boolean makes
            // the cast throw FormatException.
            SideBySideVersioning = (bool?)element.Attribute("sideBySideVersioning") ?? false;
            Namespace = (string)element.Attribute("namespace");
        }

        public string Type { get; private set; }
        public string TypeNotUpper { get; private set; }
        public string ObjectDefinitions { get; private set; }
        public string TemplatePath { get; private set; }
        public bool SideBySideVersioning { get; private set; }
        public string Namespace { get; private set; }
    }
}
