/*
 * Holds one voice: its name and hash, the low byte of its pain type's hash (0 when none), and the
 * contexts gathered from every bank naming it.
 */
using System.Collections.Generic;
using System.Xml.Xsl;

using rage.Generator;
using rage.ToolLib.Logging;
using rage.Types;
using rage.Compiler;

namespace audSpeechBuilder
{
    public class VoiceEntry
    {
        public string Name { get; set; }
        public uint NameHash { get; set; }
        public byte PainHash { get; set; }
        public string PainType { get; set; }
        public uint ContextOffsetBytes { get; set; }
        public List<VoiceContextEntry> Contexts { get; set; }
    }
}
