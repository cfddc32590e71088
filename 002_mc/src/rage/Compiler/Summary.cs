using rage.ToolLib.Logging;

namespace rage.Compiler
{
    public class Summary
    {
        public Summary(ILog log, IObjectSizeTracker objectSizeTracker, LogOutputFormat logFormat)
        {
        }

        public void Write()
        {
        }
    }
}
