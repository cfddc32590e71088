#:project ../rage/rage.csproj
// Builds the slots of the example's wave slot settings against its built waves file and prints
// both serialized forms. Run from the repository root: dotnet run example/WaveSlotExample.cs
using System;
using System.Xml.Linq;
using rage;
using rage.ToolLib.Logging;

audProjectSettings projectSettings = new audProjectSettings("example/ProjectSettings.xml");
projectSettings.SetCurrentPlatformByTag("PC");
XDocument waveSlotSettings = XDocument.Load("example/" + projectSettings.GetWaveSlotSettings());
XDocument builtWaves = XDocument.Load("example/Config/BuiltWaves.xml");

XElement metadataObjects = new XElement("Objects");
XElement waveSlotObjects = new XElement("WaveSlots");
using (ILog log = new TextLog(new ConsoleLogWriter(), new ContextStack()))
{
    foreach (XElement slotElement in waveSlotSettings.Descendants("Slot"))
    {
        WaveSlot slot = new WaveSlot(log, slotElement, builtWaves, projectSettings);
        slot.SerializeAsMetadataObject(metadataObjects);
        slot.SerializeAsWaveSlotObject(waveSlotObjects);
    }
}
Console.WriteLine(metadataObjects);
Console.WriteLine(waveSlotObjects);
