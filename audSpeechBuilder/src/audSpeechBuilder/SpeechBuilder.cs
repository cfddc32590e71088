/*
 * Turns an XML description of packs, banks and voice waves into an Objects document of
 * voice-context, variation-group, pain and bank-name records. Generate runs fixed steps in order:
 * an optional XSL rewrite of the input, a check of every wave's variation suffix, a parse that
 * fills the voice, context and bank collections held in fields, and a serialisation that reads
 * those collections back out. Voices and contexts are identified by GenerateHash, a case-folding
 * string hash, and each context record is named after a mix of the voice and context hashes.
 * Nothing clears the fields, so a second Generate on one instance builds on what the first
 * collected.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml.Xsl;

using rage.Generator;
using rage.ToolLib.Logging;
using rage.Types;
using rage.Compiler;

//Example Voicenodes
/*
 <RawContent>
 <Pack name="SMALL_TOWN_KIDS">
   <Bank name="SMALL_TOWN_KIDS_01">
    <Tag name="audioPath" value="Loose/SMALL_TOWN_KIDS.awc" />
    <Tag name="voice" value="ST_KTH_01" />
    <Tag name="pain" value="PAIN_CHILD" />
    <Tag name="variationData" value="0" />
    <Tag name="Platform" value="XBOX360" />
    <Tag name="VariationApply" value="BALLSFALLOFF" />
    <Wave deviceTag="Hash" name="ST_HIF_13_8.wav"/>
    <Wave deviceTag="Hash" name="ST_HIF_09_2.wav"/>
    <Wave deviceTag="Hash" name="ST_HIF_08_3.wav"/>
    <Wave deviceTag="Hash" name="ST_HIF_06_1.wav"/>
  </Bank>
    <Bank name="SMALL_TOWN_KIDS_02">
    <Tag name="audioPath" value="Loose/SMALL_TOWN_KIDS.awc" />
    <Tag name="voice" value="ST_KTH_02" />
    <Tag name="pain" value="PAIN_MED_MALE" />
    <Tag name="variationData" value="0" />
    <Tag name="Platform" value="XBOX360" />
    <Tag name="VariationApply" value="BALLSFALLOFF" />
    <Wave deviceTag="Hash" name="ST_HIF_13_8.wav"/>
    <Wave deviceTag="Hash" name="ST_HIF_09_2.wav"/>
    <Wave deviceTag="Hash" name="ST_HIF_08_3.wav"/>
    <Wave deviceTag="Hash" name="ST_HIF_06_1.wav"/>
  </Bank>
  </Pack>
 </RawContent>
*/

namespace audSpeechBuilder
{
    /// <summary>
    /// SpeechBuilder tool
    /// </summary>
    public class SpeechBuilder
    {

        /// <summary>
        /// Context name to its hash, one entry per distinct context name across all voices and
        /// banks; a repeated name keeps its first entry.
        /// </summary>
        private readonly Dictionary<string, uint> m_contextLookup = new Dictionary<string, uint>();
        /// <summary>
        /// One VoiceEntry per distinct voice hash, in the order voices are first met; every
        /// serialiser walks this list, so output order follows input order.
        /// </summary>
        private readonly List<VoiceEntry> m_speechEntries = new List<VoiceEntry>();
        /// <summary>
        /// Counts every context entry created, across all voices.
        /// </summary>
        private uint m_totalNumberOfContexts = 0;
        /// <summary>
        /// Counts waves for which a variationData tag was found, so it grows by one with each
        /// VariationDataEntry added.
        /// </summary>
        private uint m_totalNumberVariationElements = 0;
        private readonly IStringTable m_stringTable = new StringTable();
        /// <summary>
        /// Distinct bank names in first-seen order; a bank's position here becomes the name of its
        /// BankNameTable record.
        /// </summary>
        private readonly List<string> m_bankLookupTable = new List<string>();
        /// <summary>
        /// Voice name to its hash; a name met again keeps its first entry.
        /// </summary>
        private readonly Dictionary<string, uint> m_voiceLookup = new Dictionary<string, uint>();

        /// <summary>
        /// Path of an XSL transform applied to the input before anything else; null or empty skips
        /// the transform.
        /// </summary>
        public string XSLFile { get; private set; }
        /// <summary>
        /// When set, the generated document is also saved to this path.
        /// </summary>
        public string DumpXMLFile { get; private set; }

        /// <summary>
        /// The working input, replaced by the transformed document when an XSL file is given.
        /// </summary>
        private XDocument m_doc;

        /// <summary>
        /// Reads arguments by position: the first is the XSL path, and the second becomes the dump
        /// path only when exactly two are passed, so with three or more the dump path stays null.
        /// </summary>
        public SpeechBuilder(string[] args)
        {
            for(int i = 0; i < args.Length; i++)
            {
                Console.WriteLine("Arg[]: " + args[i]);
            }

            if(args.Length >= 1)
            {
                this.XSLFile = args[0];
                Console.WriteLine("XSLFile: " + this.XSLFile);
                if(args.Length == 2)
                {
                    this.DumpXMLFile = args[1];
                    Console.WriteLine("DumpXMLFile: " + this.DumpXMLFile);
                }
            }
        }

        /// <summary>
        /// The checks and the parse read m_doc, so the transform must run first; the whole document
        /// is checked before parsing so that every bad wave name is logged together, instead of the
        /// build stopping at the first exception thrown while contexts are added.
        /// </summary>
        public XDocument Generate(XDocument inputDoc, ILog log)
        {
            m_doc = inputDoc;
            PerformXsl();

            if(!ErrorCheckAllNodes(log))
            {
                throw new System.Exception("Errors detected in one or more speech nodes.");
            }

            ParseNodes(log);
            return BuildSpeechXML(log);
        }

        /// <summary>
        /// Perform an xsl to manipulate the xml before the generator uses it.
        /// </summary>
        private void PerformXsl()
        {
            if (!string.IsNullOrEmpty(XSLFile))
            {
                XslCompiledTransform xslt = new XslCompiledTransform();
                StringBuilder builder = new StringBuilder();
                StringWriter writer = new StringWriter(builder);
                xslt.Load(XSLFile);
                // The result is written out as text and parsed again, so later steps work on a
                // fresh XDocument rather than the input.
                xslt.Transform(m_doc.CreateReader(), null, writer);
                TextReader reader = new StringReader(builder.ToString());
                m_doc = XDocument.Load(reader);
            }
        }

        /// <summary>
        /// Error check the waves of every voice node before anything gets generated.
        /// </summary>
        private bool ErrorCheckAllNodes(ILog log)
        {
            // Results are AND-ed across all voice nodes so that every failing bank is logged, not
            // just the first one.
            bool success = true;

            // Error check all nodes first before anything gets generated
            foreach (var voiceTag in m_doc.Descendants("Tag").Where((tag) =>
           {
               // A voice tag is any Tag whose name attribute is "voice" in any letter case; its
               // parent element, the Bank in the sample above, is the node whose waves get
               // checked.
               return string.Compare(tag.Attribute("name").Value, "voice", true) == 0;
           }).ToList())
            {
                // Voice tags without both a Pack and a Bank ancestor are skipped here; ParseNodes
                // logs warnings for them.
                var packNode = voiceTag.Ancestors("Pack").FirstOrDefault();
                var bankNode = voiceTag.Ancestors("Bank").FirstOrDefault();
                var voiceNode = voiceTag.Parent;

                if (bankNode != null && packNode != null)
                {
                    // The label is "pack\bank" in the input's own letter case and only appears in
                    // error messages.
                    success &= ErrorCheckVoiceContext(packNode.Attribute("name").Value + "\\" + bankNode.Attribute("name").Value, voiceNode, log);
                }
            }

            return success;
        }

        /// <summary>
        /// A wave name must end in _N.ext with N from 0 to 255: for "ST_HIF_13_8.wav" the text
        /// between the last underscore and the first dot is "8". A suffix byte.Parse rejects, such
        /// as "256" or "" from "A_.wav", or a name like "A.B_1.wav" whose first dot precedes its
        /// last underscore so that Substring throws, logs an error and fails the check while the
        /// loop goes on. Waves tagged DoNotBuild are checked too.
        /// </summary>
        private static bool ErrorCheckVoiceContext(string bankName, XElement parentNode, ILog log)
        {
            bool success = true;
            foreach (var element in parentNode.Descendants("Wave").Select(wave => wave).ToList())
            {
                String name = element.Attribute("name").Value;
                int index = name.LastIndexOf("_");
                try
                {
                    string variation = name.Substring(index + 1, name.IndexOf('.') - index - 1);
                    byte.Parse(variation);
                }
                catch (Exception)
                {
                    log.Error("Invalid variation number for wave: " + name + " bank: " + bankName);
                    success = false;
                }
            }
            return success;

        }

        /// <summary>
        /// Builds one VoiceEntry per distinct voice and, for each bank whose voice tag names it,
        /// adds that bank's waves as contexts; a voice named in several banks collects contexts
        /// from all of them in one entry.
        /// </summary>
        private void ParseNodes(ILog log)
        {
            // Parse voice tag contexts
            foreach (var voiceTag in m_doc.Descendants("Tag").Where((tag) =>
            {
                return string.Compare(tag.Attribute("name").Value, "voice", true) == 0;
            }).ToList())
            {
                var packNode = voiceTag.Ancestors("Pack").FirstOrDefault();
                var bankNode = voiceTag.Ancestors("Bank").FirstOrDefault();
                var voiceNode = voiceTag.Parent;

                if (packNode != null && bankNode != null)
                {
                    var voiceName = voiceTag.Attribute("value").Value;
                    uint voiceNameHash = GenerateHash(voiceName);
                    if (!m_voiceLookup.ContainsKey(voiceName))
                    {
                        m_voiceLookup.Add(voiceName, voiceNameHash);
                    }
                    // Voices are matched by hash, so names differing only in case, such as
                    // "ST_KTH_01" and "st_kth_01", share one entry.
                    var speechEntry = m_speechEntries.Where(se => se.NameHash == voiceNameHash).FirstOrDefault();

                    if (speechEntry == null)
                    {
                        speechEntry = new VoiceEntry();
                        speechEntry.NameHash = voiceNameHash;
                        speechEntry.Name = voiceName;
                        String painType = "";
                        // The pain type is the first Tag named "pain" in any case anywhere under
                        // the voice node, including tags nested under its waves; with none it
                        // stays empty and hashes to 0.
                        foreach (var voiceNodeTag in voiceNode.Descendants("Tag"))
                        {
                            if (string.Compare(voiceNodeTag.Attribute("name").Value, "pain", true) == 0)
                            {
                                painType = voiceNodeTag.Attribute("value").Value;
                                break;
                            }
                        }
                        // Only the low byte of the hash is kept, so 0x1A2B3C4D becomes 0x4D; 0
                        // here stands for no pain type.
                        speechEntry.PainHash = (byte)(GenerateHash(painType) & 0xff);
                        speechEntry.PainType = painType;

                        speechEntry.Contexts = new List<VoiceContextEntry>();

                        if (m_speechEntries.Contains(speechEntry))
                        {
                            log.Error("Duplicate speechEntry {0}", speechEntry.Name);
                        }

                        this.m_speechEntries.Add(speechEntry);
                    }
                    else
                    {
                        // A later bank for the same voice may supply a pain type if none is set
                        // yet, but one whose hashed byte differs from the stored one stops the
                        // whole build with an exception.
                        String painType = "";
                        foreach (var voiceNodeTag in voiceNode.Descendants("Tag"))
                        {
                            if (string.Compare(voiceNodeTag.Attribute("name").Value, "pain", true) == 0)
                            {
                                painType = voiceNodeTag.Attribute("value").Value;
                                break;
                            }
                        }

                        if (!painType.Equals(""))
                        {
                            if (speechEntry.PainHash == 0)
                            {
                                speechEntry.PainHash = (byte)(GenerateHash(painType) & 0xff);
                                speechEntry.PainType = painType;
                            }
                            else if ((byte)(GenerateHash(painType) & 0xff) != speechEntry.PainHash)
                            {
                                log.Error("Mismatched pain tags for voice {0}", voiceName);
                                throw new System.Exception("Mismatched pain tags for voice.");
                            }
                        }
                    }

                    // Contexts are keyed by this upper-cased "PACK\BANK" label, so banks differing
                    // only in case count as one bank.
                    string bankName = (packNode.Attribute("name").Value + "\\" + bankNode.Attribute("name").Value).ToUpper();
                    AddVoiceContext(bankName, voiceNode, speechEntry.Contexts);
                }
                else if(packNode==null && bankNode == null)
                {
                    // Voice tags missing either ancestor are logged and ignored rather than
                    // failing the build.
                    log.Warning("Ignoring voice tag pack and bank is null {0}", voiceTag.Attribute("value").Value);
                }
                else if(packNode==null)
                {
                    log.Warning("Ignoring voice tag pack is null {0}", voiceTag.Attribute("value").Value);
                }
                else if(bankNode == null)
                {
                    log.Warning("Ignoring voice tag bank is null {0} {1}", voiceTag.Attribute("value").Value, packNode.FirstAttribute.Value);
                }
            }
        }


        /// <summary>
        /// Each wave not tagged DoNotBuild on itself or any ancestor splits into context and
        /// variation: "ST_HIF_13_8.wav" gives context "ST_HIF_13" and variation 8. Waves sharing a
        /// context within one bank collapse into one VoiceContextEntry whose NumVariations counts
        /// them, and the first such wave supplies the context's contextData and bank index.
        /// </summary>
        private void AddVoiceContext(string bankName, XElement parentNode, List<VoiceContextEntry> contexts)
        {
            foreach (var element in parentNode.Descendants("Wave").Select(wave => wave).ToList())
            {
                if (FindTag(element, "DoNotBuild") == null)
                {
                    String name = element.Attribute("name").Value;
                    int index = name.LastIndexOf("_");
                    string contextName = name.Substring(0, index);
                    string variation = name.Substring(index + 1, name.IndexOf('.') - index - 1);
                    byte variationNumber;
                    try
                    {
                        variationNumber = byte.Parse(variation);
                    }
                    catch (FormatException)
                    {
                        throw new System.Exception("Invalid variation number for wave: " + name + " bank: " + bankName);
                    }

                    uint nameHash = GenerateHash(contextName);
                    // Contexts are matched by hash and bank within one voice only, so the same context
                    // name in another voice or bank gets its own entry.
                    var speechContext = contexts.Where(sc => sc.NameHash == nameHash && sc.BankName == bankName).FirstOrDefault();

                    if (speechContext == null)
                    {
                        if (!m_contextLookup.ContainsKey(contextName))
                        {
                            m_contextLookup.Add(contextName, nameHash);
                        }
                        speechContext = new VoiceContextEntry();
                        speechContext.NameHash = nameHash;
                        speechContext.Name = contextName;
                        speechContext.VariationData = new List<VariationDataEntry>();
                        speechContext.VariationDataName = new List<String>();
                        speechContext.ContextData = FindContextData(element);

                        rage.ToolLib.Hash hash = new rage.ToolLib.Hash();
                        hash.Value = bankName;
                        // The string table's index is stored as the bank index: its place in m_bankLookupTable.
                        m_stringTable.Add(hash);
                        // BankNameIndex is whatever the string table reports for this bank name,
                        // and it is written out later as bankNameTableIndex.
                        speechContext.BankNameIndex = (uint)m_stringTable.IndexOf(bankName);
                        speechContext.BankName = bankName;
                        // Each bank is stored once, so its index in this table is fixed by where
                        // it first appears.
                        if (!m_bankLookupTable.Contains(bankName))
                        {
                            m_bankLookupTable.Add(bankName);
                        }

                        contexts.Add(speechContext);
                        m_totalNumberOfContexts++;
                    }

                    byte variationData;
                    // Variation data is recorded with the wave's variation number only when a
                    // variationData tag exists on the wave or an ancestor; NumVariations counts
                    // the wave either way.
                    if (FindVariationData(element, out variationData))
                    {
                        m_totalNumberVariationElements++;
                        speechContext.VariationData.Add(new VariationDataEntry() { Data = variationData, Number= variationNumber });
                    }
                    speechContext.NumVariations++;
                }
            }
        }

        private static byte FindContextData(XElement node)
        {
            // Only Tag elements under the wave itself are searched, with an exact-case
            // "contextData" name; no tag gives 0, and a non-numeric value or one outside 0 to 255
            // makes Byte.Parse throw.
            var tag = node.Descendants("Tag").Where((el) =>
            {
                return el.Attribute("name").Value == "contextData";
            }).FirstOrDefault();
            if (tag != null)
            {
                return Byte.Parse(tag.Attribute("value").Value);
            }

            return 0;
        }

        private static bool FindVariationData(XElement node, out byte ret)
        {
            // Tags under the wave are searched first, then direct Tag children of each ancestor
            // from the nearest outward, so a bank-level value applies unless a closer element has
            // its own. In the sample the bank's variationData of 0 reaches every wave, so each
            // call returns true with 0. Names match case-sensitively here, unlike in FindTag.
            var tag = node.Descendants("Tag").Where((el) =>
            {
                return el.Attribute("name").Value == "variationData";
            }).FirstOrDefault();
            ret = 0;
            //Recurse upwards if we didn't find the tag
            if (tag == null)
            {
                foreach (var element in node.Ancestors())
                {
                    foreach (var el in element.Elements("Tag"))
                    {
                        if (el.Attribute("name").Value == "variationData")
                        {
                            tag = el;
                            break;
                        }
                    }
                    if (tag != null) break;
                }
            }

            if (tag != null)
            {
                ret = Byte.Parse(tag.Attribute("value").Value);
                return true;
            }

            return false;
        }

        private XDocument BuildSpeechXML(ILog log)
        {
            // First child node
            var objectsElement = new XElement("Objects");

            // Serialize out data
            SerializeVariationGroupInfoData(objectsElement);

            // This must run after the variation groups, because it reads the VariationDataName
            // lists that SerializeVariationGroupInfoData fills; it also sets the Used flags.
            SerializeVoiceContextVariationXMLData(objectsElement, log);

            SerializePainData(objectsElement);

            SerializeBankLookupData(objectsElement);

            // Write out the XML
            XDocument doc = new XDocument(objectsElement);
            if (!string.IsNullOrEmpty(DumpXMLFile))
            {
                // The save result is not checked, so a failed dump still returns the document.
                Save(doc, DumpXMLFile);
            }
            return doc;
        }

        private void SerializeBankLookupData(XElement parentElement)
        {
            foreach (var entry in m_bankLookupTable)
            {
                // Names are the bank's position as text, "0", "1" and so on; IndexOf matches the
                // position because each bank is stored only once.
                string table_name = string.Format("{0}", m_bankLookupTable.IndexOf(entry));

                var e = new XElement(
                            "BankNameTable",
                            new XAttribute("name", table_name),
                            new XElement("bankName", entry));

                parentElement.Add(e);
            }
        }

        private void SerializePainData(XElement parentElement)
        {
            // Voices are copied into a second list, skipping any already present, and each entry
            // then yields one Voice element in list order.
            List<VoiceEntry> painSpeechEntries = new List<VoiceEntry>();
            foreach (var voice in this.m_speechEntries)
            {
                if (!painSpeechEntries.Contains(voice))
                {
                    painSpeechEntries.Add(voice);
                }
            }

            foreach (VoiceEntry voice in painSpeechEntries)
            {
                if (voice.PainHash != 0)
                {
                    // painType is written as the decimal low byte of the pain type's hash, the
                    // same value stored in PainHash.
                    var e = new XElement("Voice",
                        new XAttribute("name", voice.Name),
                        new XElement("painType", (GenerateHash(voice.PainType) & 0xff)));
                        parentElement.Add(e);
                }
                else
                {
                    // if pain data is 0, write the voice out without a pain type
                    var e = new XElement("Voice",
                        new XAttribute("name", voice.Name));
                    parentElement.Add(e);
                }
            }
        }

        /// <summary>
        /// Within one voice, contexts sharing a name hash, meaning the same context in several
        /// banks, form a family; each member not yet GroupUsed gets a group named VOICE_CONTEXT_n,
        /// with n counting from 0 in list order, such as "ST_KTH_01_ST_HIF_13_0" for the first
        /// bank. A group is emitted, and its name stored on its context, only if it holds at least
        /// one VariationData; GroupUsed stops later family members from numbering the family again.
        /// </summary>
        private void SerializeVariationGroupInfoData(XElement parentElement)
        {
            foreach (var voice in this.m_speechEntries)
            {
                foreach (var context in voice.Contexts)
                {
                    if (context.NumVariations > 0 && !context.Used)
                    {
                        //Do a general varGroupData which is the concatenation of every varGroupData in this unique voice context (which is pan of the varGroup hash)
                        int counter = 0;
                        foreach (var ctx in voice.Contexts)
                        {
                            if (context.NameHash == ctx.NameHash && !ctx.GroupUsed)
                            {
                                string name = "" + voice.Name.ToUpper() + "_" + context.Name.ToUpper() + "_" + counter;
                                var variationGroup = new XElement(
                                        "VariationGroupInfoData",
                                        new XAttribute("name", name));
                                bool isValid = false;
                                foreach (var vd in ctx.VariationData)
                                {
                                    var variationData = new XElement("VariationData",
                                                new XElement("val", vd.Data));
                                    variationGroup.Add(variationData);
                                    isValid = true;
                                }
                                ctx.GroupUsed = true;
                                counter++;
                                if (isValid)// only add to the list if there is a valid variation group (it'll never happen in the game)
                                {
                                    ctx.VariationDataName.Add(name);
                                    parentElement.Add(variationGroup);
                                }

                            }
                        }
                    }
                }
            }
        }

        private void SerializeVoiceContextVariationXMLData(XElement parentElement, ILog log)
        {

            //This dictionary contains a list of voices and varGroup xml data
            Dictionary<uint, string> uniqueHashList = new Dictionary<uint, string>();

            // First making sure we don't have any clashes
            foreach (var voice in this.m_speechEntries)
            {
                uint vNameHash = voice.NameHash;

                foreach (var context in voice.Contexts)
                {
                    if (context.NumVariations > 0 && !context.Used)
                    {
                        // The record hash is the voice hash XOR the context hash, for example
                        // 0x1234 ^ 0x00FF = 0x12CB; when both hashes are equal the XOR would be 0,
                        // so the voice hash is used instead.
                        uint ctxNameHash = vNameHash ^ context.NameHash;

                        // this is a specific named voice context (no xor with unnamedContextHash or voice hash)
                        if (vNameHash == context.NameHash)
                        {
                            ctxNameHash = vNameHash;
                        }
                        // A clash is logged, not fatal; the same context of one voice in two banks
                        // always clashes here, since both give the same hash.
                        if (uniqueHashList.ContainsKey(ctxNameHash))
                        {
                            log.Error("Duplicate Hash: " + voice.Name + " context: " + context.Name + " (clashes with: " + uniqueHashList[ctxNameHash] + ")");
                        }
                        else
                        {
                            uniqueHashList.Add(ctxNameHash, string.Format("{0} - {1}", voice.Name, context.Name));
                        }
                    }
                }
            }

            //This dictionary contains a list of voice contexts and their respective varGroups (as a string concatenation) - used for checking for varGroup hash clashes.
            foreach (var voice in this.m_speechEntries)
            {
                uint vNameHash = voice.NameHash;

                foreach (var context in voice.Contexts)
                {
                    if (context.NumVariations > 0 && !context.Used)
                    {
                        uint ctxNameHash = vNameHash ^ context.NameHash;

                        // this is a specific named voice context (no xor with unnamedContextHash or voice hash)
                        if (vNameHash == context.NameHash)
                        {
                            ctxNameHash = vNameHash;
                        }

                        // Formatted as uppercase hex without leading zeros, so 0x12CB names the
                        // record "12CB" and its reference record "12CB_VD".
                        string ctxHash = string.Format("{0:X}", ctxNameHash);

                        //VoiceContextInfo xml here
                        var voiceContextInfo = new XElement(
                                "VoiceContextInfo",
                                new XAttribute("name", ctxHash));

                        var element = new XElement("Description", voice.Name.ToUpper() + " - " + context.Name.ToUpper());
                        voiceContextInfo.Add(element);

                        bool isValid = false;
                        //VoiceContextInforVarGroupData here - only add it if you need to reference it.
                        string varGroupDataName = ctxHash + "_VD";
                        var varGroupData = new XElement(
                                        "VoiceContextInfoVarGroupData",
                                        new XAttribute("name", varGroupDataName));

                        // Takes the first unused context with the same name hash, writes
                        // numVariations and bankNameTableIndex from the outer context, and marks
                        // that match Used so it is not emitted again as a record of its own.
                        foreach (var c in voice.Contexts)
                        {
                            if (context.NameHash == c.NameHash && !c.Used)
                            {
                                var numVariationsElement = new XElement("numVariations", context.NumVariations);
                                var bankNameTableIndexElement = new XElement("bankNameTableIndex", context.BankNameIndex);

                                voiceContextInfo.Add(numVariationsElement);
                                voiceContextInfo.Add(bankNameTableIndexElement);

                                c.Used = true;

                                //only ever 0 or 1 varGroupDataNames in the list of varGroupData names
                                if (c.VariationDataName.Count > 0)
                                {
                                    varGroupData.Add(new XElement("ref", c.VariationDataName[0]));
                                    isValid = true;
                                }
                                break;
                            }
                        }

                        // The VoiceContextInfo is always added; its _VD companion is added only
                        // when a variation group name was found.
                        parentElement.Add(voiceContextInfo);
                        if (isValid)// only add to the list if there is a valid variation group (it'll never happen in the game)
                        {
                            parentElement.Add(varGroupData);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Searches all the parents and children for a tag of the specified name. Used for finding bank/pack level tags such as dlc or Platform.
        /// </summary>
        private static XElement FindTag(XElement element, string tagName)
        {
            // Checks the element's direct Tag children, then those of each ancestor up to the
            // root, matching the name in any case, and returns the nearest match or null.
            foreach (var ancestor in element.AncestorsAndSelf())
            {
                foreach (var tag in ancestor.Elements("Tag"))
                {
                    if (String.Compare(tag.Attribute("name").Value, tagName, true) == 0)
                    {
                        return tag;
                    }
                }
            }
            return null;
        }

        public bool Save(XDocument doc, string filePath)
        {
            // Any failure during the save gives false instead of an exception.
            try
            {
                doc.Save(filePath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// Hash a string to get a unique hash.
        public static uint GenerateHash(string str)
        {
            // Jenkins one-at-a-time hash over the UTF-8 bytes, after ASCII capitals are folded to
            // lower case and backslashes turned into forward slashes, so "Loose\A.awc" and
            // "loose/a.awc" hash alike. Null or empty input gives 0, which the pain handling above
            // reads as no value.
            if (string.IsNullOrEmpty(str))
            {
                return 0;
            }

            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(str);
            uint hash = 0;
            // Every UTF-8 byte is hashed, so a multi-byte character counts all of its bytes.
            for (int i = 0; i < bytes.Length; ++i)
            {
                byte c = bytes[i];

                // Only ASCII A to Z is folded; bytes belonging to multi-byte characters pass
                // through unchanged.
                if (c >= 'A' && c <= 'Z')
                    c += 'a' - 'A';
                else if (c == '\\')
                    c = (byte)'/';


                hash += c;
                hash += hash << 10;
                hash ^= hash >> 6;
            }
            // Final mixing step, run once after all bytes have been added.
            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            return hash;
        }
    }
}
