using System.Xml.Linq;

namespace rage.ToolLib.Logging
{
    /// <summary>
    /// Builds one document under the root element that its caller names: a context is an element
    /// named after its type, holding an element a message. The document is written on Dispose.
    /// </summary>
    public class XmlLog : Log
    {
        private readonly XElement m_root;
        private XElement m_current;

        public XmlLog(ILogWriter writer, ContextStack contextStack, string rootElementName) : base(writer, contextStack)
        {
            m_root = new XElement(rootElementName);
            m_current = m_root;
        }

        protected override void Write(string kind, string text)
        {
            m_current.Add(new XElement(kind, text));
        }

        protected override void OpenContext(ContextType type, string name)
        {
            XElement context = new XElement(type.ToString(), new XAttribute("name", name ?? string.Empty));
            m_current.Add(context);
            m_current = context;
        }

        protected override void CloseContext()
        {
            m_current = m_current.Parent;
        }

        public override void Dispose()
        {
            m_writer.WriteLine(m_root.ToString());
        }
    }
}
