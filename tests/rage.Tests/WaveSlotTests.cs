using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using rage.ToolLib.Logging;

namespace rage.Tests
{
    /// <summary>
    /// Builds slots against the example's built waves file.
    /// </summary>
    public class WaveSlotTests
    {
        private static readonly string ExamplePath = Path.Combine(AppContext.BaseDirectory, "../../../example/");
        private readonly audProjectSettings m_projectSettings = new audProjectSettings(ExamplePath + "ProjectSettings.xml");
        private readonly XDocument m_builtWaves = XDocument.Load(ExamplePath + "Config/BuiltWaves.xml");
        private readonly TextLog m_log = new TextLog(new ConsoleLogWriter(), new ContextStack());

        public WaveSlotTests()
        {
            m_projectSettings.SetCurrentPlatformByTag("PC");
        }

        [Fact]
        public void SlotsOfEachLoadTypeAreSizedFromTheirBanks()
        {
            XElement metadataObjects = new XElement("Objects");
            XElement waveSlotObjects = new XElement("WaveSlots");
            foreach (XElement slotElement in XDocument.Load(ExamplePath + "Config/WaveSlotSettings.xml").Descendants("Slot"))
            {
                WaveSlot slot = new WaveSlot(m_log, slotElement, m_builtWaves, m_projectSettings);
                slot.SerializeAsMetadataObject(metadataObjects);
                slot.SerializeAsWaveSlotObject(waveSlotObjects);
            }

            // BANK: the largest built bank; the PC tag raises the header; a lone bank is static.
            Assert.Equal("SLOT_LOAD_TYPE_BANK 4096 640 0 40960 SFX/WEAPONS/PISTOL", Values(metadataObjects, 0));
            // WAVE: the largest wave with its bank's header.
            Assert.Equal("SLOT_LOAD_TYPE_WAVE 2048 160 8960 10240", Values(metadataObjects, 1));
            // STREAM: two of the largest streaming blocks with the bank's header.
            Assert.Equal("SLOT_LOAD_TYPE_STREAM 6144 384 0 268288", Values(metadataObjects, 2));
            // The wave slot form takes no tags.
            Assert.Equal("1536", (string)waveSlotObjects.Element("Slot").Element("MaxHeaderSize").Attribute("value"));
        }

        [Fact]
        public void ASlotWhoseLoadablesNameNothingIsEmpty()
        {
            XElement slotElement = XElement.Parse("<Slot name=\"EMPTY\" loadType=\"BANK\"><Loadable type=\"BANK\" path=\"SFX/WEAPONS\"/><Loadable type=\"PACK\" path=\"NONE\"/></Slot>");

            Assert.Throws<EmptyWaveslotException>(() => new WaveSlot(m_log, slotElement, m_builtWaves, m_projectSettings));
            Assert.Equal(2, m_log.WarningCount);
        }

        private static string Values(XElement parent, int index)
        {
            return string.Join(" ", parent.Elements().ElementAt(index).Elements().Select(e => e.Value));
        }
    }
}
