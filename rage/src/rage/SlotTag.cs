using System.Xml.Linq;

namespace rage
{
    /// <summary>
    /// A platform's Tag of a wave slot, e.g. platform="PC" name="HeaderSize" value="4096".
    /// </summary>
    public class SlotTag
    {
        public SlotTag(XElement tagElement)
        {
            this.Platform = (string)tagElement.Attribute("platform");
            this.Key = (string)tagElement.Attribute("name");
            this.Value = (string)tagElement.Attribute("value");
        }

        public string Platform { get; private set; }
        public string Key { get; private set; }
        public string Value { get; private set; }
    }
}
