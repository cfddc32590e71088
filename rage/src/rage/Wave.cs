using System.Xml.Linq;

namespace rage
{
    /// <summary>
    /// A Wave of a built bank, with the sizes its attributes give (0 where absent).
    /// </summary>
    public class Wave
    {
        public Wave(XElement waveElement)
        {
            this.Name = (string)waveElement.Attribute("name");
            this.Size = (int?)waveElement.Attribute("size") ?? 0;
            this.DataSize = (uint?)waveElement.Attribute("dataSize") ?? 0;
            this.MetadataSize = (uint?)waveElement.Attribute("metadataSize") ?? 0;
        }

        public string Name { get; private set; }
        public int Size { get; private set; }
        public uint DataSize { get; private set; }
        public uint MetadataSize { get; private set; }
    }
}
