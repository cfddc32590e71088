/*
 * A sink for text lines that a log writes to; disposing it ends output.
 */
using System;

namespace rage.ToolLib.Logging
{
    public interface ILogWriter : IDisposable
    {
        void WriteLine(string text);
    }
}
