/*
 * Builds a throwaway mc project in a fresh temporary folder. The constructor writes Project.xml,
 * with a little-endian PC platform and a big-endian PS3 platform, together with the type
 * definitions, and Dispose deletes the whole folder. Compile writes each test's objects to
 * Objects/Sounds/Sounds.xml, runs mc with the shared arguments plus the test's own, and returns
 * the log. ReadBack then walks a built file field by field, first turning each field's bytes into
 * the machine's order.
 */
using System;
using System.IO;
using System.Text;
using rage.ToolLib;

namespace mc.Tests
{
    /// <summary>
    /// Compiles a small type set through mc's command line and reads the binary file back.
    /// </summary>
    public class BinaryTests : IDisposable
    {
        /// <summary>
        /// SimpleSound inherits Volume and Flags from Sound, and Point and Times may repeat up to 4
        /// and 300 times.
        /// </summary>
        private const string DEFINITIONS =
            "<TypeDefinitions version='3'>" +
            "<TypeDefinition name='Sound'><Field name='Volume' type='s16' default='-3'/><Field name='Flags' type='u8'/></TypeDefinition>" +
            "<TypeDefinition name='SimpleSound' inheritsFrom='Sound'>" +
            "<Field name='Pitch' type='f32'/><Field name='Loop' type='bool'/><Field name='WaveName' type='hash'/><Field name='Label' type='string'/>" +
            "<Field name='Delay' type='u16'/><Field name='Offset' type='s32'/><Field name='Start' type='u32'/><Field name='Pan' type='s8'/>" +
            "<CompositeField name='Point' maxOccurs='4'><Field name='X' type='u8'/><Field name='Y' type='u8'/></CompositeField>" +
            "<Field name='Times' type='u32' maxOccurs='300'/>" +
            "</TypeDefinition></TypeDefinitions>";

        /// <summary>
        /// Each instance gets a new Guid, and xUnit makes one instance per test, so tests never
        /// share a folder.
        /// </summary>
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "mcbin" + Guid.NewGuid().ToString("N")) + "/";

        public BinaryTests()
        {
            Directory.CreateDirectory(m_root + "Objects/Definitions");
            Directory.CreateDirectory(m_root + "Objects/Sounds");
            File.WriteAllText(m_root + "Project.xml",
                "<ProjectSettings><ProjectName>Test</ProjectName><SoundXmlPath>Objects/</SoundXmlPath>" +
                "<Platforms><Platform tag='PC' buildOutput='build_pc/' bigEndian='false'/><Platform tag='PS3' buildOutput='build_ps3/' bigEndian='true'/></Platforms>" +
                "<MetadataTypes><MetadataType type='SOUNDS' objectDefinitions='Definitions/Sounds.xml' sideBySideVersioning='true'/></MetadataTypes>" +
                "<MetadataSettings><MetadataFile type='Sounds' dataPath='Sounds/' outputFile='{BuildOutput}config/sounds.dat'/></MetadataSettings></ProjectSettings>");
            File.WriteAllText(m_root + "Objects/Definitions/Sounds.xml", DEFINITIONS);
        }

        public void Dispose()
        {
            Directory.Delete(m_root, true);
        }

        private string Compile(string objects, params string[] args)
        {
            File.WriteAllText(m_root + "Objects/Sounds/Sounds.xml", "<Objects>" + objects + "</Objects>");
            string logFile = m_root + "log.txt";
            string[] common = { "-project", "Project.xml", "-workingpath", m_root, "-metadata", "sounds", "-logfile", logFile };
            // The test's own arguments follow the common ones; Run's out value is discarded and
            // only the log is checked.
            ProgramTests.Run(out _, [.. common, .. args]);
            return File.ReadAllText(logFile);
        }

        /// <summary>
        /// Inherited fields come first, a missing field takes its default, repeated fields are read
        /// from elements of their name and from Instance children; the PC file has the lookup table
        /// of binaryheader mode, the PS3 one is big endian and named for release.
        /// </summary>
        [Fact]
        public void CompilesFieldsInThePlatformsByteOrder()
        {
            const string objects =
                "<SimpleSound name='A'><Flags>7</Flags><Pitch>1.5</Pitch><Loop>true</Loop><WaveName>wave</WaveName><Label>hi</Label>" +
                "<Delay>513</Delay><Offset>-2</Offset><Start>70000</Start><Pan>-1</Pan>" +
                "<Point><X>1</X><Y>2</Y></Point><Point><X>3</X><Y>4</Y></Point><Times><Instance>9</Instance></Times></SimpleSound>";

            // Changelist 42 is the value ReadBack expects in the PC header, and binaryheader adds
            // its lookup entry.
            string log = Compile(objects, "-platform", "PC", "-compilemode", "binaryheader", "-changelist", "42");
            Assert.Contains("Summary: 1 objects, 45 bytes", log);
            ReadBack(File.ReadAllBytes(m_root + "build_pc/config/sounds.dat3"), false, true, 42);
            // The name table holds the object's name ending in a null character.
            Assert.Equal("A\0", File.ReadAllText(m_root + "build_pc/config/sounds.dat3.NAMETABLE"));

            // No changelist is given here, so the PS3 header is expected to carry 0.
            Compile(objects, "-platform", "PS3", "-runtimemode", "release");
            ReadBack(File.ReadAllBytes(m_root + "build_ps3/config/sounds.dat3.rel"), true, false, 0);
            Assert.True(File.Exists(m_root + "build_ps3/config/sounds.dat3.rel.NAMETABLE"));
        }

        private static void ReadBack(byte[] file, bool bigEndian, bool lookup, uint changeListNumber)
        {
            int position = 0;
            Func<int, byte[]> next = size =>
            {
                // A range on an array makes a new array, so reversing it leaves file untouched.
                byte[] bytes = file[position..(position + size)];
                position += size;
                // Reverses when the file's order differs from the machine's, e.g. a big-endian PS3
                // file read on a little-endian machine.
                if (bigEndian == BitConverter.IsLittleEndian)
                    Array.Reverse(bytes);
                return bytes;
            };
            Func<uint> u32 = () => BitConverter.ToUInt32(next(4));
            Func<byte> u8 = () => next(1)[0];
            uint nameHash = new Hash { Value = "A" }.Key;

            Assert.Equal(3u, u32());
            Assert.Equal(changeListNumber, u32());
            Assert.Equal(1u, u32());
            // The same 45 that the log's summary reports.
            Assert.Equal(45u, u32());
            // In binaryheader mode the name hash and a 0 come before the object.
            if (lookup)
            {
                Assert.Equal(nameHash, u32());
                Assert.Equal(0u, u32());
            }
            Assert.Equal(nameHash, u32());
            Assert.Equal(1, u8());
            // A sets no Volume, so the definition's default -3 is written as two bytes.
            Assert.Equal(-3, BitConverter.ToInt16(next(2)));
            Assert.Equal(7, u8());
            Assert.Equal(1.5f, BitConverter.ToSingle(next(4)));
            Assert.Equal(1, u8());
            Assert.Equal(new Hash { Value = "wave" }.Key, u32());
            Assert.Equal(0u, u32());
            // 513 is 0x0201, so a wrong byte order would read 258 instead.
            Assert.Equal(513, BitConverter.ToUInt16(next(2)));
            Assert.Equal(-2, BitConverter.ToInt32(next(4)));
            Assert.Equal(70000u, u32());
            // Pan -1 as an s8 is the byte 0xFF.
            Assert.Equal(0xFF, u8());
            // A count byte of 2 comes first, then the X and Y of each given Point; only the two
            // written occurrences appear, not four.
            Assert.Equal(new byte[] { 2, 1, 2, 3, 4 }, new[] { u8(), u8(), u8(), u8(), u8() });
            // Times has a 32-bit count of 1 and its one value 9, taken from the Instance child.
            Assert.Equal(1u, u32());
            Assert.Equal(9u, u32());
            Assert.Equal(1u, u32());
            // The Label text hi ends the file with its null character.
            Assert.Equal("hi\0", Encoding.UTF8.GetString(file, position, file.Length - position));
        }

        [Fact]
        public void AValueThatDoesNotParseFailsNamingTheObjectAndField()
        {
            // B is a plain Sound whose Volume cannot be read as a signed 16-bit number.
            string log = Compile("<Sound name='B'><Volume>loud</Volume></Sound>", "-platform", "PC");

            Assert.Contains("Object \"B\": field \"Volume\" value \"loud\" is not a valid s16", log);
            Assert.Contains("Compilation Failed!", log);
        }
    }
}
