namespace rage
{
    /// <summary>
    /// A built wave of a voice: the wave name before its last underscore is the context, and the
    /// number after it, up to any extension, is the variation, e.g. "ST_HIF_13_8.wav" gives
    /// context "ST_HIF_13" and variation 8.
    /// </summary>
    public class VoiceVariationInfo
    {
        public VoiceVariationInfo(string voiceName, string builtWaveName)
        {
            int index = builtWaveName.LastIndexOf('_');
            VoiceName = voiceName;
            ContextName = builtWaveName.Substring(0, index);
            Variation = int.Parse(builtWaveName.Substring(index + 1).Split('.')[0]);
        }

        public string VoiceName { get; private set; }
        public string ContextName { get; private set; }
        public int Variation { get; private set; }
    }
}
