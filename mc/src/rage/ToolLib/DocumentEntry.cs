using System.Xml.Linq;

namespace rage.ToolLib
{
    /// <summary>
    /// An objects document, the path it was loaded from and the path its transformed XML is saved to.
    /// </summary>
    public class DocumentEntry
    {
        public DocumentEntry(string documentPath, XDocument document)
        {
            DocumentPath = documentPath;
            Document = document;
        }

        public string DocumentPath { get; private set; }
        public XDocument Document { get; private set; }
        public string TransformedXmlPath { get; set; }
    }
}
