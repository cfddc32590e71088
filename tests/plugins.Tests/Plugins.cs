/*
 * Helpers for the plug-in tests. Each call to Folder gives a fresh Guid-named temporary folder,
 * Write puts a file in it, and Log builds a console text log. Generate and Transform run a
 * plug-in's Init, then its work, then Shutdown, and assert that Init succeeded. Generate logs to
 * the caller's log so tests can count errors. Transform uses a log of its own and asserts it
 * stayed error-free.
 */
using System;
using System.IO;
using System.Xml.Linq;
using rage.Generator;
using rage.ToolLib;
using rage.ToolLib.Logging;
using rage.Transform;

namespace plugins.Tests
{
    /// <summary>
    /// Runs a plug-in as mc does, on files written in a fresh folder.
    /// </summary>
    static class Plugins
    {
        public static string Folder()
        {
            // The trailing slash is needed because Write and the tests join names onto the folder
            // by concatenation.
            string folder = Path.Combine(Path.GetTempPath(), "plugins.Tests", Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string Write(string folder, string name, string xml)
        {
            File.WriteAllText(folder + name, xml);
            return folder + name;
        }

        public static ILog Log()
        {
            return new TextLog(new ConsoleLogWriter(), new ContextStack());
        }

        public static uint Key(string value)
        {
            return new Hash { Value = value }.Key;
        }

        public static XDocument Generate(IGenerator generator, ILog log, string input, params string[] args)
        {
            string folder = Folder();
            // Each call writes an empty ProjectSettings file into a new folder of its own.
            audProjectSettings settings = new audProjectSettings(Write(folder, "Project.xml", "<ProjectSettings/>"));
            Assert.True(generator.Init(log, folder, settings, null, args));
            // The document may be null, as in the duplicate-patch and speech error tests. It is
            // returned unchanged for the caller to check.
            XDocument output = generator.Generate(log, XDocument.Parse(input));
            generator.Shutdown();
            return output;
        }

        public static XElement Transform(ITransformer transformer, string element, params string[] args)
        {
            ILog log = Log();
            Assert.True(transformer.Init(log, args));
            TransformResult result = transformer.Transform(log, XElement.Parse(element));
            transformer.Shutdown();
            // This counts only the errors logged during this transform, since the log is new on
            // each call.
            Assert.Equal(0, log.ErrorCount);
            return result.Result;
        }
    }
}
