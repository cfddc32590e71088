/*
 * Holds one Platform element's tag, build output and byte order; a missing bigEndian attribute
 * means little-endian, and a missing tag or buildOutput gives null.
 */
using System.Xml.Linq;

namespace audAssetManagement
{
    public class audPlatformSetting
    {
        public audPlatformSetting(XElement element)
        {
            PlatformTag = (string)element.Attribute("tag");
            BuildOutput = (string)element.Attribute("buildOutput");
            IsBigEndian = (bool?)element.Attribute("bigEndian") ?? false;
        }

        public string PlatformTag { get; private set; }
        public string BuildOutput { get; private set; }
        public bool IsBigEndian { get; private set; }
    }
}
