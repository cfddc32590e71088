/*
 * Contract for a log with a verbosity filter, counts of warnings and errors, and nested contexts
 * that are popped in the reverse order of pushing.
 */
using System;

namespace rage.ToolLib.Logging
{
    public interface ILog : IDisposable
    {
        LogVerbosity Verbosity { get; set; }
        int ErrorCount { get; }
        int WarningCount { get; }

        void Write(string message);
        void WriteFormatted(string format, params object[] args);
        void Information(string format, params object[] args);
        void Warning(string format, params object[] args);
        void Error(string format, params object[] args);
        void Exception(Exception exception);
        void PushContext(ContextType type, string name);
        void PopContext();
        /// <summary>
        /// Zeroes both counts and leaves the verbosity and the contexts unchanged.
        /// </summary>
        void ResetLogCounts();
    }
}
