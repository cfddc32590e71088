namespace rage.ToolLib.Logging
{
    /// <summary>
    /// Ordered from the most verbose level up; a message whose level is below the log's Verbosity
    /// is not written.
    /// </summary>
    public enum LogVerbosity
    {
        Diagnostic,
        Information,
        Normal,
        Warning,
        Error
    }
}
