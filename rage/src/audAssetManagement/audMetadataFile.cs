/*
 * Reads one MetadataFile element's attributes, and wraps each of its Generator and Transformer
 * child elements in an audMetadataPlugin.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace audAssetManagement
{
    /// <summary>
    /// One MetadataFile of the settings, with its generators and transformers in the order the
    /// file lists them.
    /// </summary>
    public class audMetadataFile
    {
        public audMetadataFile(XElement element)
        {
            // An absent attribute casts to null instead of throwing, so any of these four strings
            // may be null.
            Type = (string)element.Attribute("type");
            DataPath = (string)element.Attribute("dataPath");
            OutputFile = (string)element.Attribute("outputFile");
            TransformedXmlPath = (string)element.Attribute("transformedXmlPath");
            // Only direct children are read, and the two lists are built separately, so
            // interleaved elements keep their order within each kind but not across kinds.
            Generators = element.Elements("Generator").Select(e => new audMetadataPlugin(e)).ToList();
            Transformers = element.Elements("Transformer").Select(e => new audMetadataPlugin(e)).ToList();
        }

        public string Type { get; private set; }
        public string DataPath { get; private set; }
        public string OutputFile { get; private set; }
        public string TransformedXmlPath { get; private set; }
        public List<audMetadataPlugin> Generators { get; private set; }
        public List<audMetadataPlugin> Transformers { get; private set; }
    }
}
