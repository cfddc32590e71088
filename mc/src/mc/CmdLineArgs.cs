/*
 * Reads mc's command-line switches into read-only properties, logging an error and the usage text
 * and returning false where the input is bad. Parse walks the arguments once: -help and
 * -codeoutput are flags, and every other switch takes the next argument as its value, with
 * enumerated values parsed by name. The help request, the required switches and the working path
 * are settled only after the loop, so the properties hold their final values only once Parse has
 * returned.
 */
using System;
using System.IO;
using rage.Compiler;
using rage.Enums;
using rage.ToolLib;
using rage.ToolLib.Logging;

namespace mc
{
    public class CmdLineArgs : ICmdLineArgs
    {
        private const string USAGE =
            "Usage: mc -project FILE -metadata TYPE[,TYPE] -platform TAG [-workingpath DIR/]\n" +
            "          [-compilemode binary|binaryheader|xml] [-runtimemode debug|release] [-changelist N]\n" +
            "          [-codeoutput -softroot DIR/ [-namespace NS]] [-logfile FILE] [-logformat text|xml]\n" +
            "          [-verbosity diagnostic|information|normal|warning|error] [-help]";

        private readonly ILog m_log;

        public CmdLineArgs(ILog log)
        {
            m_log = log;
            // Verbosity starts at Normal where no -verbosity switch is given; the other enumerated
            // switches keep their type's default value.
            LogVerbosity = LogVerbosity.Normal;
        }

        public bool HelpRequested { get; private set; }
        public string Project { get; private set; }
        public string MetaData { get; private set; }
        public string Platform { get; private set; }
        /// <summary>
        /// A full path, so that it still holds once mc has changed the current directory.
        /// </summary>
        public string WorkingPath { get; private set; }
        public CompilationMode CompileMode { get; private set; }
        public EnumRuntimeMode RuntimeMode { get; private set; }
        public string ChangeListNumber { get; private set; }
        public bool CodeOutput { get; private set; }
        public string SoftRoot { get; private set; }
        public string Namespace { get; private set; }
        public string LogFile { get; private set; }
        public LogOutputFormat LogFormat { get; private set; }
        public LogVerbosity LogVerbosity { get; private set; }

        public bool Parse(string[] args)
        {
            for (int i = 0; i < args.Length; ++i)
            {
                // Switch names match whatever their case, so -Project and -PROJECT both work;
                // values keep their case.
                string name = args[i].ToLowerInvariant();
                if (name == "-help")
                {
                    HelpRequested = true;
                    continue;
                }
                if (name == "-codeoutput")
                {
                    CodeOutput = true;
                    continue;
                }
                // A switch in last place has no value to take, so "mc -project" fails here rather
                // than reading past the end of the array.
                if (i + 1 == args.Length)
                {
                    return Fail("Missing value for " + args[i]);
                }

                // Taking the value moves i on, so below, args[i - 1] is the switch as typed.
                string value = args[++i];
                try
                {
                    switch (name)
                    {
                        case "-project": Project = value; break;
                        case "-metadata": MetaData = value; break;
                        case "-platform": Platform = value; break;
                        case "-workingpath": WorkingPath = value; break;
                        case "-compilemode": CompileMode = Enum<CompilationMode>.Parse(value); break;
                        case "-runtimemode": RuntimeMode = Enum<EnumRuntimeMode>.Parse(value); break;
                        case "-changelist": ChangeListNumber = value; break;
                        case "-softroot": SoftRoot = value; break;
                        case "-namespace": Namespace = value; break;
                        case "-logfile": LogFile = value; break;
                        case "-logformat": LogFormat = Enum<LogOutputFormat>.Parse(value); break;
                        case "-verbosity": LogVerbosity = Enum<LogVerbosity>.Parse(value); break;
                        default: return Fail("Unknown switch " + args[i - 1]);
                    }
                }
                catch (ArgumentException)
                {
                    // An enum value that doesn't parse surfaces as an ArgumentException, e.g.
                    // "-compilemode bin" is logged as invalid for -compilemode.
                    return Fail("Invalid value for " + args[i - 1] + ": " + value);
                }
            }

            // Help is answered after the loop, so -help anywhere succeeds with just the usage even
            // where required switches are missing; an unknown or valueless switch still fails in
            // the loop first.
            if (HelpRequested)
            {
                m_log.Write(USAGE);
                return true;
            }
            // -softroot is required only when -codeoutput is given.
            if (Project == null || MetaData == null || Platform == null || (CodeOutput && SoftRoot == null))
            {
                return Fail("Missing required switch: -project, -metadata and -platform are required, and -softroot with -codeoutput");
            }

            // With no -workingpath this is the current directory; a relative value such as "out/"
            // is resolved against the current directory at parse time.
            WorkingPath = Path.GetFullPath(WorkingPath ?? "./");
            return true;
        }

        /// <summary>
        /// Returns false so that each failure point can end with "return Fail(...)".
        /// </summary>
        private bool Fail(string message)
        {
            m_log.Error(message);
            m_log.Write(USAGE);
            return false;
        }
    }
}
