/*
 * Adapts SpeechBuilder to the generator interface: Init creates the builder from the tool
 * arguments, and Generate passes each input document to it. Init must run before Generate.
 */
namespace rage
{
    using System;
    using rage.ToolLib.Logging;
    using rage.Generator;
    using rage.Types;
    using System.Xml.Linq;

    using audSpeechBuilder;

    public class SpeechGenerator : IGenerator
    {
        private audProjectSettings m_projectSettings = null;
        private string m_waveSlotSettingsPath = null;
        private SpeechBuilder m_sb = null;

        public bool Init(ILog log, string workingPath, audProjectSettings projectSettings, ITypeDefinitionsManager typeDefManager, params string[] args)
        {
            m_projectSettings = projectSettings;

            m_waveSlotSettingsPath = workingPath + m_projectSettings.GetWaveSlotSettings();

            log.Information("Speech Generator :");
            for (int i = 0; i < args.Length; i++)
            {
                log.Information("     {0}", args[i]);
            }

            // The same SpeechBuilder serves every Generate call, so its collected state carries
            // over between calls.
            m_sb = new SpeechBuilder(args);
            return true;
        }

        public XDocument Generate(ILog log, XDocument inputDoc)
        {
            try
            {
                return m_sb.Generate(inputDoc, log);
            }
            catch (Exception e)
            {
                // Any failure, including the builder's error-check and pain-mismatch exceptions,
                // is logged and turned into a null result instead of propagating.
                log.Exception(e);
            }
            return null;
        }

        public void Shutdown()
        {
            m_projectSettings = null;
            m_waveSlotSettingsPath = null;
        }
    }
}
