/*
 * Sends each log line to standard output and flushes the console's output stream when disposed.
 */
using System;

namespace rage.ToolLib.Logging
{
    public class ConsoleLogWriter : ILogWriter
    {
        public void WriteLine(string text)
        {
            Console.WriteLine(text);
        }

        public void Dispose()
        {
            Console.Out.Flush();
        }
    }
}
