/*
 * Builds an XML document of VoiceContextVariationMask objects from a bank description. Generate
 * pairs each wave tagged notForGirls with its bank's voice tag, ORs each variation into a bitmask
 * kept per voice and context, then emits one object per pair, named from the XOR of the two name
 * hashes. Init only stores the log that Generate uses for errors, so Init must run first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using rage.ToolLib;
using rage.ToolLib.Logging;
using rage.Types;

namespace rage
{

     public class SpeechExclusionGenerator : rage.Generator.IGenerator
    {
        private ILog m_Log;

        bool Generator.IGenerator.Init(ILog log, string workingPath, audProjectSettings projectSettings,
            ITypeDefinitionsManager typeDefManager, params string[] args)
        {
            m_Log = log;
            return true;
        }

        XDocument Generator.IGenerator.Generate(ILog log, XDocument inputDoc)
        {
            var outDoc = new XDocument();
            var objects = new XElement("Objects");
            outDoc.Add(objects);

            var usedNames = new List<VoiceVariationInfo>();
            foreach (var bank in inputDoc.Descendants("Bank"))
            {
                var notForGirls = bank.Descendants("Tag").Where(x => x.Attribute("name").Value.Equals("notForGirls"));
                var voices = bank.Descendants("Tag").Where(x => x.Attribute("name").Value.Equals("voice")).Select(x => x.Attribute("value").Value);
                // Banks without a voice tag are skipped, and only the first voice tag of a bank is
                // used.
                if (!voices.Any())
                {
                    continue;
                }
                var voice = voices.First();
                foreach (var item in notForGirls)
                {
                    usedNames.Add(new VoiceVariationInfo(voice, item.Ancestors("Wave").First().Attribute("builtName").Value));
                }
            }

            var masksPerContextAndVoice = new Dictionary<string, uint>();
            foreach (var info in usedNames)
            {
                // Upper-casing merges pairs that differ only in case, and the colon lets the key
                // be split back into voice and context below.
                var key = $"{info.VoiceName}:{info.ContextName}".ToUpper();
                if (masksPerContextAndVoice.ContainsKey(key))
                {
                    // Variation n sets bit n-1. For example, variations 1 and 3 give 1 | 4 = 5.
                    masksPerContextAndVoice[key] = masksPerContextAndVoice[key] | (uint)(1 << info.Variation-1);
                }
                else
                {
                    masksPerContextAndVoice.Add(key, (uint)(1 << info.Variation - 1));
                }
            }

            foreach (var kvp in masksPerContextAndVoice)
            {
                var voice = new Hash();
                var context = new Hash();
                var split = kvp.Key.Split(':');
                var voiceName = split[0];
                var contextName = split[1];
                voice.Value = voiceName;
                context.Value = contextName;
                var hashKey = voice.Key ^ context.Key;
                // The XOR is zero when both hashes are equal, and the voice hash is used instead.
                if (hashKey == 0) { hashKey = voice.Key; }

                // A variation above 16 sets a bit past 0xFFFF. The mask is logged as an error but
                // still written.
                if (kvp.Value > 0xFFFF)
                {
                    m_Log.Error("Invalid mask: {0} for {1}", kvp.Value, kvp.Key);
                }
                // For example, a hash of 0x1A2B gives the name NFG_00001A2B.
                var name = $"NFG_{hashKey:X8}";

                objects.Add(new XElement("VoiceContextVariationMask",
                                         new XAttribute("name", name),
                                         new XElement("variationMask", kvp.Value)));
            }

            return outDoc;
        }

        void Generator.IGenerator.Shutdown()
        {
        }
    }
}
