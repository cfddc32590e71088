using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace rage
{
    /// <summary>
    /// A Bank of the built waves file, with the sizes its attributes give (0 where absent) and its
    /// waves. Path runs from the pack through any bank folders to the bank, joined by '/'.
    /// </summary>
    public class Bank
    {
        public Bank(XElement bankElement)
        {
            this.Name = (string)bankElement.Attribute("name");
            this.Pack = (string)bankElement.Ancestors("Pack").First().Attribute("name");
            this.Path = string.Join("/", bankElement.AncestorsAndSelf().Reverse().Skip(1).Select(e => (string)e.Attribute("name")));
            this.HeaderSize = (int?)bankElement.Attribute("headerSize") ?? 0;
            this.BuiltSize = (int?)bankElement.Attribute("builtSize") ?? 0;
            this.MetadataSize = (uint?)bankElement.Attribute("metadataSize") ?? 0;
            this.StreamingBlockBytes = (int?)bankElement.Attribute("streamingBlockBytes") ?? 0;
            this.Waves = bankElement.Elements("Wave").Select(waveElement => new Wave(waveElement)).ToList();
        }

        public string Name { get; private set; }
        public string Pack { get; private set; }
        public string Path { get; private set; }
        public int HeaderSize { get; private set; }
        public int BuiltSize { get; private set; }
        public uint MetadataSize { get; private set; }
        public int StreamingBlockBytes { get; private set; }
        public List<Wave> Waves { get; private set; }
    }
}
