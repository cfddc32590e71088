/*
 * Reads an input XML document, gathers Marker elements whose text starts with TRACKID: or BEAT:,
 * groups them by the names of their enclosing Pack and Bank, and writes one RadioTrackTextIds
 * element per group under a new Objects root. Init sets two flags from its arguments, and Generate
 * reads them to decide which of the two passes run; if Init is never called, both flags stay false
 * and both passes run. Each pass parses the timeMs attribute and the number after the colon into a
 * TextMarker, sorts each group by time and emits TextId children, while too-short markers become
 * Warning elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using rage.ToolLib;
using rage.ToolLib.Logging;
using rage.Generator;
using rage.Types;

namespace rage
{
    /// <summary>
    /// Generator plugin to outputs RadioTrackText keys for TRACKID markers
    /// </summary>
    public class RadioTrackIdGenerator : IGenerator
    {
        private const string ARG_NO_TEXT = "notext";
        private const string ARG_NO_BEATS = "nobeats";
        /// <summary>
        /// Set only by Init. These flags switch off the track-id pass and the beat pass
        /// respectively.
        /// </summary>
        private bool m_DisableTextIds;
        private bool m_DisableBeats;

        #region IGenerator

        public bool Init(ILog log, string workingPath, audProjectSettings projectSettings, ITypeDefinitionsManager typeDefManager, params string[] args)
        {
            m_DisableBeats = false;
            m_DisableTextIds = false;
            // Arguments are matched by exact, case-sensitive equality. Any other argument is
            // ignored, and repeating a flag has no further effect.
            foreach(string arg in args)
            {
                if(arg.Equals(ARG_NO_TEXT))
                {
                    m_DisableTextIds = true;
                }
                else if(arg.Equals(ARG_NO_BEATS))
                {
                    m_DisableBeats = true;
                }
            }

            return true;
        }

        public System.Xml.Linq.XDocument Generate(ILog log, System.Xml.Linq.XDocument inputDoc)
        {
            // The Objects root is created even when both passes are disabled, so the result is
            // then a document holding an empty Objects element.
            XDocument doc = new XDocument();
            XElement objsElem = new XElement("Objects");
            doc.Add(objsElem);

            if(!m_DisableTextIds)
            {
                // The track-id pass runs first. Its warnings and RTT objects therefore come before
                // everything the beat pass adds.
                GenerateTrackIds(objsElem, inputDoc);
            }

            if(!m_DisableBeats)
            {
                GenerateBeatMarkers(objsElem, inputDoc);
            }

            return doc;
        }

        private void GenerateTrackIds(XElement objsElem, XDocument inputDoc)
        {
            Dictionary<string, List<TextMarker>> objMarkers = new Dictionary<string, List<TextMarker>>();
            // Each matching marker must have Bank and Pack ancestors that carry a name attribute.
            // Otherwise First throws for a missing ancestor, or reading Value fails on the null
            // attribute.
            foreach(XElement marker in inputDoc.Descendants("Marker"))
            {
                if(marker.Value.StartsWith("TRACKID:"))
                {
                    XElement bank = marker.Ancestors("Bank").First();
                    string bankName = bank.Attribute("name").Value;
                    XElement pack = marker.Ancestors("Pack").First();
                    string packName = pack.Attribute("name").Value;
                    // This is the grouping key. For example, pack "P1" with bank "B2" gives
                    // "P1_B2".
                    string RadioTrackTextIdObjName = packName + "_" + bankName;

                    // "TRACKID:" is eight characters: as for beats, a marker with nothing after the
                    // colon becomes a Warning element in the output instead of an entry.
                    if(marker.Value.Length <= 8)
                    {
                        objsElem.Add(new XElement("Warning", string.Format("Invalid track id marker: {0} ({1})", RadioTrackTextIdObjName, marker.Value)));
                        continue;
                    }

                    TextMarker textId = new TextMarker();
                    // uint.Parse throws on text that is non-numeric, negative or too large. That
                    // exception ends the whole Generate call.
                    textId.position = uint.Parse(marker.Attribute("timeMs").Value);
                    // Same parse rule as for beats.
                    textId.trackId = uint.Parse(marker.Value.Split(':')[1]);

                    if(!objMarkers.ContainsKey(RadioTrackTextIdObjName))
                    {
                        objMarkers.Add(RadioTrackTextIdObjName, new List<TextMarker>());
                    }
                    objMarkers[RadioTrackTextIdObjName].Add(textId);
                }
            }

            // Objects are written in the dictionary's enumeration order, which is not specified.
            // Within each object, entries are sorted by time.
            foreach(string objName in objMarkers.Keys)
            {
                // Output pack_bank object
                Hash hash = new Hash();
                hash.Value = objName;
                // The folder keeps the readable pack_bank key. The object name is RTT_ followed by
                // hash.Key formatted as at least eight uppercase hexadecimal digits.
                string objectName = string.Format("RTT_{0:X8}", hash.Key);
                XElement objElem = new XElement("RadioTrackTextIds",
                        new XAttribute("name", objectName),
                        new XAttribute("folder", objName));
                objsElem.Add(objElem);

                // OrderBy is stable, so markers with equal times keep their document order. Unlike
                // the beat pass, duplicates are kept here.
                foreach(TextMarker marker in objMarkers[objName].OrderBy(m => m.position))
                {
                    XElement textIdElem = new XElement("TextId",
                        new XElement("OffsetMs", marker.position),
                        new XElement("TextId", marker.trackId));

                    objElem.Add(textIdElem);
                }
            }
        }

        private void GenerateBeatMarkers(XElement objsElem, XDocument inputDoc)
        {
            Dictionary<string, List<TextMarker>> objMarkers = new Dictionary<string, List<TextMarker>>();
            foreach(XElement marker in inputDoc.Descendants("Marker"))
            {
                if(marker.Value.StartsWith("BEAT:"))
                {
                    XElement bank = marker.Ancestors("Bank").First();
                    string bankName = bank.Attribute("name").Value;
                    XElement pack = marker.Ancestors("Pack").First();
                    string packName = pack.Attribute("name").Value;
                    string RadioTrackTextIdObjName = packName + "_" + bankName;

                    // "BEAT:" is five characters long, so the same empty-value rule applies as for
                    // track ids.
                    if(marker.Value.Length <= 5)
                    {
                        objsElem.Add(new XElement("Warning", string.Format("Invalid beat marker: {0} ({1})", RadioTrackTextIdObjName, marker.Value)));
                        continue;
                    }

                    TextMarker beatMarker = new TextMarker();
                    beatMarker.position = uint.Parse(marker.Attribute("timeMs").Value);
                    // Split(':')[1] takes the text between the first and second colon. Both
                    // "BEAT:12" and "BEAT:12:x" yield 12.
                    beatMarker.trackId = uint.Parse(marker.Value.Split(':')[1]);

                    if(!objMarkers.ContainsKey(RadioTrackTextIdObjName))
                    {
                        objMarkers.Add(RadioTrackTextIdObjName, new List<TextMarker>());
                    }
                    objMarkers[RadioTrackTextIdObjName].Add(beatMarker);
                }
            }

            foreach(string objName in objMarkers.Keys)
            {
                // Output pack_bank object
                Hash hash = new Hash();
                hash.Value = objName;
                // Beat objects use the same RadioTrackTextIds element but the RTB_ prefix. The
                // beat number goes into the TextId child.
                string objectName = string.Format("RTB_{0:X8}", hash.Key);
                XElement objElem = new XElement("RadioTrackTextIds",
                        new XAttribute("name", objectName),
                        new XAttribute("folder", objName));
                objsElem.Add(objElem);

                uint lastPosition = uint.MaxValue;
                uint lastId = 0;
                foreach(TextMarker marker in objMarkers[objName].OrderBy(m => m.position))
                {
                    // Skips a marker only when both its beat number and offset equal the one just
                    // written, so exact duplicates at the same time collapse to one entry. The
                    // first marker always passes because lastPosition starts at uint.MaxValue.
                    if(marker.trackId == lastId && marker.position == lastPosition)
                    {
                        continue;
                    }
                    XElement textIdElem = new XElement("TextId",
                        new XElement("OffsetMs", marker.position),
                        new XElement("TextId", marker.trackId));

                    objElem.Add(textIdElem);

                    // Only the last written entry is remembered. For example, sorted markers (1000
                    // ms, 4), (1000 ms, 4), (1000 ms, 5) give two entries. Markers 4, 5, 4 at the
                    // same time all stay, because sorting by time alone does not bring equal pairs
                    // together.
                    lastPosition = marker.position;
                    lastId = marker.trackId;
                }
            }
        }

        public void Shutdown()
        {
            // Nothing to do here..
        }

        #endregion // IGenerator
    }

    /// <summary>
    /// Holds one parsed marker. In the beat pass, trackId holds the beat number, and position is
    /// the marker time in milliseconds.
    /// </summary>
    internal struct TextMarker
    {
        public uint trackId;
        public uint position;
    }
}
