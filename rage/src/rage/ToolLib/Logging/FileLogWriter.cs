/*
 * Writes log lines to a file and closes the file when disposed.
 */
using System.IO;

namespace rage.ToolLib.Logging
{
    public class FileLogWriter : ILogWriter
    {
        private readonly StreamWriter m_writer;

        public FileLogWriter(string path)
        {
            // Passing false overwrites any existing file instead of appending to it.
            m_writer = new StreamWriter(path, false);
        }

        public void WriteLine(string text)
        {
            m_writer.WriteLine(text);
        }

        public void Dispose()
        {
            m_writer.Dispose();
        }
    }
}
