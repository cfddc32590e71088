namespace rage.ToolLib.Logging
{
    /// <summary>
    /// Writes a line a message, indented by the depth of the context stack; a context writes its
    /// name as a heading.
    /// </summary>
    public class TextLog : Log
    {
        public TextLog(ILogWriter writer, ContextStack contextStack) : base(writer, contextStack)
        {
        }

        protected override void Write(string kind, string text)
        {
            string prefix = kind == "Error" || kind == "Warning" ? kind + ": " : string.Empty;
            m_writer.WriteLine(new string(' ', 2 * m_contextStack.Count) + prefix + text);
        }

        protected override void OpenContext(ContextType type, string name)
        {
            Write("Message", name);
        }

        protected override void CloseContext()
        {
        }
    }
}
