using System;
using System.Linq;

namespace rage
{
    public static class MetaDataUtility
    {
        /// <summary>
        /// The project's metadata type of that name, without regard to case; null where there is none.
        /// </summary>
        public static audMetadataType GetMetaDataType(string name, audProjectSettings projectSettings)
        {
            return projectSettings.GetMetadataTypes().FirstOrDefault(t => String.Compare(t.Type, name, true) == 0);
        }

        /// <summary>
        /// The namespace given on the command line, else the metadata type's own.
        /// </summary>
        public static string GetNamespace(string @namespace, audMetadataType metadataType)
        {
            return String.IsNullOrEmpty(@namespace) ? metadataType.Namespace : @namespace;
        }
    }
}
