/*
 * Runs mc end to end by calling its assembly's entry point in the same process and capturing the
 * console output and the return code. Run saves Console.Out and the current directory and restores
 * both afterwards. RunExample puts the example project, working path, metadata list and PC
 * platform in front of each test's own switches. The xml compile-mode tests read the transformed
 * objects under Objects/xml_temp by file and object name. The binary test reads bytes from
 * build_pc/config/synths.dat. The remaining tests check help, an unknown switch, an unknown
 * metadata type and the xml log format.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

// Program.Main changes the process's current directory, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace mc.Tests
{
    /// <summary>
    /// Runs mc through its Main on the example.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// The path climbs three folders up from the test binaries. GetFullPath collapses the ../
        /// parts, so the string can be concatenated and passed as -workingpath.
        /// </summary>
        private static readonly string ExamplePath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../example/"));
        private static readonly string TransformedPath = ExamplePath + "Objects/xml_temp/";

        /// <summary>
        /// Calls the entry point through reflection and casts its result to int. The finally block
        /// restores the console and the directory even if Main throws, so the next test starts
        /// clean. output is assigned there as well.
        /// </summary>
        internal static int Run(out string output, params string[] args)
        {
            string currentDirectory = Directory.GetCurrentDirectory();
            TextWriter console = Console.Out;
            StringWriter writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                // args is wrapped in an object array so the whole string[] reaches Main as its one
                // parameter instead of being spread across parameters.
                return (int)typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
                Directory.SetCurrentDirectory(currentDirectory);
                output = writer.ToString();
            }
        }

        private static int RunExample(out string output, string metadata, params string[] args)
        {
            // The caller's switches come after the fixed ones. For example, "-compilemode", "xml"
            // becomes the last two arguments.
            return Run(out output, new[] { "-project", "ProjectSettings.xml", "-workingpath", ExamplePath, "-metadata", metadata, "-platform", "PC" }.Concat(args).ToArray());
        }

        private static XElement Transformed(string path)
        {
            return XDocument.Load(TransformedPath + path).Root;
        }

        private static XElement Object(XElement objects, string name)
        {
            // Single throws when no child, or more than one child, carries the name, so a
            // duplicated object name also fails the test.
            return objects.Elements().Single(e => (string)e.Attribute("name") == name);
        }

        [Fact]
        public void TransformModeWritesEveryTypeWithEachPluginsWork()
        {
            // Earlier output is deleted so that the asserts read only files written by this run.
            if (Directory.Exists(TransformedPath))
            {
                Directory.Delete(TransformedPath, true);
            }

            Assert.Equal(0, RunExample(out string output, "SOUNDS,GameObjects,DYNAMICMIXER,SPEECH", "-compilemode", "xml"));

            Assert.DoesNotContain("Compilation Failed!", output);
            // The example's BEAT: marker with no value produces a warning, but the compile still
            // has to succeed.
            Assert.Contains("Warning: Invalid beat marker: MUSIC_TRACK_01 (BEAT:)", output);

            // Sounds: the template's Volume, the routed sound and its wrapper with the variable refs.
            XElement routed = Object(Transformed("Sounds/Sounds.xml"), "PISTOL_FIRE.VR");
            Assert.Equal("100", (string)routed.Element("Volume"));
            XElement wrapper = Object(Transformed("Sounds/VariableRouterGenerator.xml"), "PISTOL_FIRE");
            Assert.Equal("PISTOL_FIRE.VR", (string)wrapper.Element("SoundRef"));
            Assert.Equal("PARAM_DESTINATION_VOLUME", (string)wrapper.Element("VariableRefs").Element("Instance").Element("Destination"));

            // Game objects: prefixed scene and added mix group, quad indices, door link, radio text ids and beats.
            XElement car = Object(Transformed("GameObjects/CarRecordings/CarRecordings.xml"), "CAR1");
            Assert.Equal("CAR1_CHASE", (string)car.Element("Event").Element("OneShotScene"));
            Assert.Equal("CAR1_MG", (string)car.Element("Mixgroup"));
            XElement pool = Object(Transformed("GameObjects/GameObjects.xml"), "POOL");
            // Reads First to Fourth QuadIndex in order and joins them, so "0 1 2 3" checks every
            // index and its position.
            Assert.Equal("0 1 2 3", string.Join(" ", new[] { "First", "Second", "Third", "Fourth" }.Select(q => (string)pool.Element(q + "QuadIndex"))));
            Assert.Equal("D_GARAGE", (string)Transformed("GameObjects/DoorAudioSettingsLinkGenerator.xml").Element("DoorAudioSettingsLink").Element("DoorAudioSettings"));
            XElement radio = Transformed("GameObjects/RadioTrackIdGenerator.xml");
            // The inner TextId of each RadioTrackTextIds, in document order, so the order of the
            // two tracks is checked too.
            Assert.Equal(new[] { "101", "1" }, radio.Elements("RadioTrackTextIds").Select(r => (string)r.Element("TextId").Element("TextId")));
            Assert.Empty(radio.Elements("Warning"));

            // Dynamic mixer: the scene and mix group copies, and the category maps.
            XElement copies = Transformed("DynamicMixer/CarRecordingSceneGenerator.xml");
            Assert.Equal("CAR1_MG", (string)Object(copies, "CAR1_CHASE").Element("PatchGroup").Element("MixGroup"));
            Assert.Equal("MixGroup", Object(copies, "CAR1_MG").Name);
            XElement map = Object(Transformed("DynamicMixer/MixGroupCategoryGenerator.xml"), "CHASE_GROUP_MAP");
            // Both hashes of the first entry are joined into one string so that a single assert
            // covers them.
            Assert.Equal("VEHICLES BASE", (string)map.Element("Entry").Element("CategoryHash") + " " + (string)map.Element("Entry").Element("ParentHash"));

            // Speech: the speech objects and the exclusion mask.
            XElement speech = Transformed("Speech/SpeechGenerator.xml");
            Assert.Equal("PED_01 - GREET", (string)speech.Element("VoiceContextInfo").Element("Description"));
            Assert.Equal("2", (string)Transformed("Speech/SpeechExclusionGenerator.xml").Element("VoiceContextVariationMask").Element("variationMask"));
        }

        [Fact]
        public void SynthCompilesToItsOperationsAndProgram()
        {
            Assert.Equal(0, RunExample(out string output, "SYNTHS", "-compilemode", "xml"));
            Assert.DoesNotContain("Compilation Failed!", output);

            // The envelope as EGSimple and TimedTrigger, the biquad as coefficients and process, the
            // debug-only filter gone, and the hold, sample, conversion and copy that pins needed.
            XElement synth = Object(Transformed("Synths/Synths.xml"), "FILTERED_INPUT");
            Assert.Equal("CompiledSynth", synth.Name);
            // Each operation's first child names its kind, so this checks the exact order of the
            // ten operations.
            Assert.Equal(new[] { "ENV_GEN_LIN_OS", "READ_INPUT_0", "READ_VARIABLE", "TIMED_TRIGGER_OS", "SAMPLE", "BiquadCoefficients_PeakingEQ", "CONVERT_TO_SIGNAL", "COPY", "BiquadProcess_2Pole", "HOLD" },
                synth.Element("Operations").Elements().Select(i => i.Elements().First().Name.LocalName));
            Assert.Equal("3 8 Cutoff", (string)synth.Element("NumBuffers") + " " + (string)synth.Element("NumRegisters") + " " + (string)synth.Element("InputVariables").Element("Instance").Element("Name"));
            Assert.Equal("0 2 1", string.Join(" ", synth.Element("Outputs").Elements().Select(o => (string)o.Element("BufferId"))));
            Assert.Equal("10 100 0.5 200", string.Join(" ", synth.Element("Constants").Elements().Select(c => (string)c.Element("Value"))));

            Assert.Equal(0, RunExample(out output, "SYNTHS", "-compilemode", "binary"));
            Assert.DoesNotContain("Compilation Failed!", output);
            byte[] bytes = File.ReadAllBytes(ExamplePath + "build_pc/config/synths.dat");
            // The program ends the data: its header (size 120 past the header, 3 state blocks, a cost
            // of 1 an instruction), then the words, the end word and the padding.
            int dataEnd = 16 + BitConverter.ToInt32(bytes, 12);
            // The int at offset 12 is the length of the data after a 16-byte header, so dataEnd is
            // where the data stops. The program's 12-byte header plus its 120-byte body puts the
            // program at dataEnd - 132.
            int program = dataEnd - 120 - 12;
            // The three header ints: the size 120, the 3 state blocks, and 10, which is ten
            // operations at a cost of 1 each.
            Assert.Equal(new[] { 120, 3, 10 }, Enumerable.Range(0, 3).Select(i => BitConverter.ToInt32(bytes, program + i * 4)));
            // The first byte of the instruction words, which sit right after the 12-byte program
            // header.
            Assert.Equal(0x71, bytes[program + 12]);
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0, 0 }, bytes.Skip(dataEnd - 4).Take(4));
        }

        [Fact]
        public void HelpPrintsTheUsage()
        {
            Assert.Equal(0, Run(out string output, "-help"));
            Assert.StartsWith("Usage: mc -project FILE", output);
        }

        [Fact]
        public void UnknownSwitchFailsTheParseWithTheUsage()
        {
            // An unknown switch makes Main return -1 and print both the error and the usage.
            Assert.Equal(-1, RunExample(out string output, "SOUNDS", "-bogus", "1"));
            Assert.Contains("Error: Unknown switch -bogus", output);
            Assert.Contains("Usage: mc", output);
        }

        [Fact]
        public void UnknownMetadataTypeFailsTheCompilation()
        {
            // An unknown metadata type still returns 0; the failure shows only in the printed
            // text.
            Assert.Equal(0, RunExample(out string output, "SOUNDS,NOPE", "-compilemode", "xml"));
            Assert.Contains("Metadata type \"NOPE\" was not found in the project settings file.", output);
            Assert.Contains("Compilation Failed!", output);
        }

        [Fact]
        public void XmlLogFormatWritesAnXmlLogFile()
        {
            // GetTempFileName creates an empty file. mc writes the log into it, and the finally
            // block removes it.
            string logFile = Path.GetTempFileName();
            try
            {
                Assert.Equal(0, RunExample(out string output, "SOUNDS", "-compilemode", "xml", "-logfile", logFile, "-logformat", "xml"));
                XElement log = XDocument.Load(logFile).Root;
                Assert.Equal("MetadataCompilerOutput", log.Name);
                // Only SOUNDS is compiled, so exactly one MetaDataType element is expected, and
                // Single enforces that.
                Assert.Contains("Compilation Successful.", log.Descendants("MetaDataType").Single().Elements("Message").Select(m => m.Value));
                Assert.Contains("Finished. See \"" + logFile + "\"", output);
            }
            finally
            {
                File.Delete(logFile);
            }
        }
    }
}
