using rage.Compiler;
using rage.Enums;
using rage.ToolLib.Logging;

namespace mc
{
    public interface ICmdLineArgs
    {
        /// <summary>
        /// False, with the error and the usage logged, where a required value is missing or a switch
        /// is unknown.
        /// </summary>
        bool Parse(string[] args);

        bool HelpRequested { get; }
        string Project { get; }
        string MetaData { get; }
        string Platform { get; }
        string WorkingPath { get; }
        CompilationMode CompileMode { get; }
        EnumRuntimeMode RuntimeMode { get; }
        string ChangeListNumber { get; }
        bool CodeOutput { get; }
        string SoftRoot { get; }
        string Namespace { get; }
        string LogFile { get; }
        LogOutputFormat LogFormat { get; }
        LogVerbosity LogVerbosity { get; }
    }
}
