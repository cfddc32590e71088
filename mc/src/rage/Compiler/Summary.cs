/*
 * Reads the tracker's recorded objects and writes up to three log lines: the count with the byte
 * total, the largest object when there is at least one, and then the log's error and warning
 * counts.
 */
using System.Linq;
using rage.ToolLib.Logging;

namespace rage.Compiler
{
    /// <summary>
    /// Logs one metadata type's object count, bytes and largest object, with the log's error and
    /// warning totals.
    /// </summary>
    public class Summary
    {
        private readonly ILog m_log;
        private readonly IObjectSizeTracker m_objectSizeTracker;

        public Summary(ILog log, IObjectSizeTracker objectSizeTracker, LogOutputFormat logFormat)
        {
            m_log = log;
            m_objectSizeTracker = objectSizeTracker;
        }

        public void Write()
        {
            // Each size is widened to long before summing, so many large uint sizes cannot wrap
            // the total.
            long bytes = m_objectSizeTracker.Objects.Sum(o => (long)o.Size);
            m_log.WriteFormatted("Summary: {0} objects, {1} bytes", m_objectSizeTracker.Objects.Count, bytes);

            if (m_objectSizeTracker.Objects.Count > 0)
            {
                // OrderByDescending is stable, so of several equally large objects the one added
                // first is reported.
                var largest = m_objectSizeTracker.Objects.OrderByDescending(o => o.Size).First();
                m_log.WriteFormatted("Largest object: \"{0}\" ({1}), {2} bytes", largest.ObjectName, largest.TypeName, largest.Size);
            }

            m_log.WriteFormatted("{0} errors, {1} warnings", m_log.ErrorCount, m_log.WarningCount);
        }
    }
}
