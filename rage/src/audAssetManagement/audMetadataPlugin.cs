using System;
using System.Xml.Linq;

namespace audAssetManagement
{
    /// <summary>
    /// A Generator or Transformer of a metadata file: its class name, its input file (generators
    /// only) and its args, split on ';'.
    /// </summary>
    public class audMetadataPlugin
    {
        public audMetadataPlugin(XElement element)
        {
            Name = (string)element.Attribute("name");
            Input = (string)element.Attribute("input");
            Args = ((string)element.Attribute("args") ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public string Name { get; private set; }
        public string Input { get; private set; }
        public string[] Args { get; private set; }
    }
}
