/*
 * Data holders for one voice's context within one bank and for one wave's variation data.
 * SpeechBuilder fills them while parsing and reads them when serialising; Used and GroupUsed mark
 * entries already written.
 */
using System;
using System.Collections.Generic;
using System.Xml.Xsl;

namespace audSpeechBuilder
{
    public class VoiceContextEntry
    {
        public uint BankNameIndex { get; set; }
        public string BankName { get; set; }
        public int VariationDataOffsetBytes { get; set; }
        public byte NumVariations;
        public bool Used { get; set; }
        public bool GroupUsed { get; set; }

        public uint NameHash { get; set; }
        public string Name { get; set; }
        public byte ContextData { get; set; }
        public List<VariationDataEntry> VariationData { get; set; }
        public List<String> VariationDataName { get; set; }
    }

    public class VariationDataEntry
    {
        public byte Data { get; set; }
        public byte Number { get; set; }
    }

}
