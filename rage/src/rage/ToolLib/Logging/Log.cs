/*
 * Each public entry point goes through WriteEntry, which drops a message whose level is below
 * Verbosity and otherwise passes a kind label to the subclass's Write. Warning and Error raise
 * their counts before that filter, so a message that is filtered out is still counted. The
 * subclass opens a context before it is pushed and closes it after it is popped, so when a heading
 * is written, Count is still the depth of the enclosing level.
 */
using System;

namespace rage.ToolLib.Logging
{
    /// <summary>
    /// What TextLog and XmlLog share: the verbosity filter, the error and warning counts and the
    /// context stack. A subclass writes the entries and the contexts in its own format.
    /// </summary>
    public abstract class Log : ILog
    {
        protected readonly ILogWriter m_writer;
        protected readonly ContextStack m_contextStack;

        protected Log(ILogWriter writer, ContextStack contextStack)
        {
            m_writer = writer;
            m_contextStack = contextStack;
            // With Normal as the default, Diagnostic and Information messages are dropped until
            // Verbosity is lowered.
            Verbosity = LogVerbosity.Normal;
        }

        public LogVerbosity Verbosity { get; set; }
        public int ErrorCount { get; private set; }
        public int WarningCount { get; private set; }

        public void Write(string message)
        {
            WriteEntry(LogVerbosity.Normal, "Message", message);
        }

        public void WriteFormatted(string format, params object[] args)
        {
            Write(Format(format, args));
        }

        public void Information(string format, params object[] args)
        {
            WriteEntry(LogVerbosity.Information, "Information", Format(format, args));
        }

        public void Warning(string format, params object[] args)
        {
            WarningCount++;
            WriteEntry(LogVerbosity.Warning, "Warning", Format(format, args));
        }

        public void Error(string format, params object[] args)
        {
            ErrorCount++;
            WriteEntry(LogVerbosity.Error, "Error", Format(format, args));
        }

        public void Exception(Exception exception)
        {
            // The exception counts as an error, and the "{0}" format writes its ToString text.
            Error("{0}", exception);
        }

        public void PushContext(ContextType type, string name)
        {
            OpenContext(type, name);
            m_contextStack.Push(type, name);
        }

        public void PopContext()
        {
            // An empty stack throws here, before CloseContext runs, so the subclass's context
            // state is left untouched.
            m_contextStack.Pop();
            CloseContext();
        }

        public void ResetLogCounts()
        {
            ErrorCount = 0;
            WarningCount = 0;
        }

        /// <summary>
        /// Does nothing here, and the writer is not disposed by Log. XmlLog overrides this to write
        /// its document.
        /// </summary>
        public virtual void Dispose()
        {
        }

        protected abstract void Write(string kind, string text);
        protected abstract void OpenContext(ContextType type, string name);
        protected abstract void CloseContext();

        private void WriteEntry(LogVerbosity level, string kind, string text)
        {
            // Example: with Verbosity at Warning, an Information entry (1 < 3) is dropped and an
            // Error entry (4 >= 3) is written.
            if (level >= Verbosity)
            {
                Write(kind, text);
            }
        }

        private static string Format(string format, object[] args)
        {
            // Messages built by concatenation may hold braces, so they are formatted only when
            // there are arguments.
            return args.Length == 0 ? format : String.Format(format, args);
        }
    }
}
