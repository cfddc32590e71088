/*
 * Runs mc with -codeoutput on five metadata types of the example, so that it writes their headers
 * into a fresh temporary soft root. Each header is then checked with g++ -fsyntax-only, with a
 * small rage typedef header forced in ahead of it through -include. The test then spot-checks the
 * text of the sounds header. The finally block deletes the folder whether or not an assert fails.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace mc.Tests
{
    public class CodeGenerationTests
    {
        /// <summary>
        /// These are the integer typedefs that the generated headers name as rage::u8 and so on.
        /// They are written to ragetypes.h so that g++ can resolve them when it parses each header.
        /// </summary>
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
            // The Guid keeps each run's folder apart from the others. The trailing slash is needed
            // because the file paths below are built by plain string concatenation.
            string softRoot = Path.Combine(Path.GetTempPath(), "mcgen" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(softRoot);
            try
            {
                File.WriteAllText(softRoot + "ragetypes.h", RAGE_TYPES);
                // -softroot is passed as a path relative to examplePath, and the checks below
                // expect the headers under softRoot itself.
                ProgramTests.Run(out _, "-project", "ProjectSettings.xml", "-workingpath", examplePath, "-metadata", "SOUNDS,GameObjects,DYNAMICMIXER,SPEECH,SYNTHS",
                    "-platform", "PC", "-codeoutput", "-softroot", Path.GetRelativePath(examplePath, softRoot) + "/");

                // The names are lowercase because each one becomes the file name softRoot + type +
                // "defs.h", for example "soundsdefs.h".
                foreach (string type in new[] { "sounds", "gameobjects", "dynamicmixer", "speech", "synths" })
                {
                    using (Process gcc = Process.Start(new ProcessStartInfo("g++", ["-fsyntax-only", "-include", softRoot + "ragetypes.h", softRoot + type + "defs.h"]) { RedirectStandardError = true }))
                    {
                        // Standard error is read to the end before WaitForExit, because waiting
                        // first can hang once the redirected pipe fills. The text becomes the
                        // assert message, so a failing header shows g++'s errors.
                        string errors = gcc.StandardError.ReadToEnd();
                        gcc.WaitForExit();
                        Assert.True(gcc.ExitCode == 0, errors);
                    }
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
