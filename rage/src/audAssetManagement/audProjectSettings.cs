/*
 * Parses the settings file once in the constructor and wraps each platform, metadata type and
 * metadata file element in its own object, while the scalar getters read from the kept root on
 * every call. Members that depend on the platform need SetCurrentPlatformByTag first: until it
 * succeeds the current platform is null, so IsBigEndian and ResolvePath throw
 * NullReferenceException and GetCurrentPlatform returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace audAssetManagement
{
    /// <summary>
    /// The project settings file: project name, sound XML folder, wave slot settings, mc's JIT
    /// paths, the platforms, the metadata types and the metadata files.
    /// </summary>
    public class audProjectSettings
    {
        private const string BUILD_OUTPUT_TOKEN = "{BuildOutput}";

        private readonly XElement m_root;
        private readonly List<audPlatformSetting> m_platforms;
        private readonly List<audMetadataType> m_metadataTypes;
        private readonly List<audMetadataFile> m_metadataFiles;
        private audPlatformSetting m_currentPlatform;

        public audProjectSettings(string path)
        {
            m_root = XDocument.Load(path).Root;
            // Through Children, a missing list element yields no items instead of an error.
            m_platforms = Children("Platforms", "Platform").Select(e => new audPlatformSetting(e)).ToList();
            m_metadataTypes = Children("MetadataTypes", "MetadataType").Select(e => new audMetadataType(e)).ToList();
            m_metadataFiles = Children("MetadataSettings", "MetadataFile").Select(e => new audMetadataFile(e)).ToList();
            // The null check keeps a missing list apart from an empty one: no element gives null,
            // and an empty element gives a zero-length array.
            MetadataCompilerJitPaths = m_root.Element("MetadataCompilerJitPaths") == null ? null : Children("MetadataCompilerJitPaths", "Path").Select(e => e.Value).ToArray();
        }

        /// <summary>
        /// Null where the file lists no JIT paths.
        /// </summary>
        public string[] MetadataCompilerJitPaths { get; private set; }

        public string GetProjectName()
        {
            // The explicit string cast returns null for a missing element instead of throwing.
            return (string)m_root.Element("ProjectName");
        }

        public string GetSoundXmlPath()
        {
            return (string)m_root.Element("SoundXmlPath");
        }

        public string GetWaveSlotSettings()
        {
            return (string)m_root.Element("WaveSlotSettings");
        }

        public void SetCurrentPlatformByTag(string tag)
        {
            // The tag match is case-sensitive and the first platform with that tag wins; after a
            // failed match the field is null, not the previous platform.
            m_currentPlatform = m_platforms.FirstOrDefault(p => p.PlatformTag == tag);
            if (m_currentPlatform == null)
            {
                throw new ArgumentException("Platform \"" + tag + "\" was not found in the project settings file.");
            }
        }

        public audPlatformSetting GetCurrentPlatform()
        {
            return m_currentPlatform;
        }

        public bool IsBigEndian()
        {
            return m_currentPlatform.IsBigEndian;
        }

        public IEnumerable<audMetadataType> GetMetadataTypes()
        {
            return m_metadataTypes;
        }

        public IEnumerable<audMetadataFile> GetMetadataSettings()
        {
            return m_metadataFiles;
        }

        /// <summary>
        /// Puts the current platform's build output in place of {BuildOutput}.
        /// </summary>
        public string ResolvePath(string path)
        {
            // Replace is ordinal and case-sensitive, so only the exact token is swapped, e.g.
            // "{BuildOutput}\config" becomes the platform's BuildOutput followed by "\config"; a
            // null BuildOutput removes the token.
            return path.Replace(BUILD_OUTPUT_TOKEN, m_currentPlatform.BuildOutput);
        }

        private IEnumerable<XElement> Children(string listName, string itemName)
        {
            XElement list = m_root.Element(listName);
            return list == null ? Enumerable.Empty<XElement>() : list.Elements(itemName);
        }
    }
}
