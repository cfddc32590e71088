using System;
using System.IO;

namespace mc.Tests
{
    public class CodeGenerationTests
    {
        private const string RAGE_TYPES =
            "namespace rage { typedef unsigned char u8; typedef signed char s8; typedef unsigned short u16; typedef short s16; typedef unsigned int u32; typedef int s32; }";

        /// <summary>
        /// Writes a header a metadata type of the example, each of which compiles beside a header
        /// that declares rage's integer types.
        /// </summary>
        [Fact]
        public void WritesAHeaderAMetadataTypeThatCompiles()
        {
            string examplePath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../example/"));
            string softRoot = Path.Combine(Path.GetTempPath(), "mcgen" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(softRoot);
            try
            {
                File.WriteAllText(softRoot + "ragetypes.h", RAGE_TYPES);
                BinaryTests.Run("-project", "ProjectSettings.xml", "-workingpath", examplePath, "-metadata", "SOUNDS,GameObjects,DYNAMICMIXER,SPEECH",
                    "-platform", "PC", "-codeoutput", "-softroot", Path.GetRelativePath(examplePath, softRoot) + "/");

                foreach (string type in new[] { "sounds", "gameobjects", "dynamicmixer", "speech" })
                {
                    int exitCode = BinaryTests.RunProcess("g++", out string output, "-fsyntax-only", "-include", softRoot + "ragetypes.h", softRoot + type + "defs.h");
                    Assert.True(exitCode == 0, output);
                }

                string sounds = File.ReadAllText(softRoot + "soundsdefs.h");
                Assert.Contains("namespace Audio", sounds);
                Assert.Contains("struct WrapperSound : public Sound", sounds);
                Assert.Contains("Sound() : Volume(0) {}", sounds);
                Assert.Contains("rage::u8 numVariableRefs;", sounds);
                Assert.Contains("tVariableRefs VariableRefs[8];", sounds);
            }
            finally
            {
                Directory.Delete(softRoot, true);
            }
        }
    }
}
