using System.CodeDom.Compiler;
using System.IO;
using System.Xml.Linq;
using rage.Fields;
using rage.ToolLib.Logging;
using rage.ToolLib.Writer;

namespace rage.Serialization
{
    /// <summary>
    /// Writes the fields whose type a CanSerialize attribute names, in the binary file and in the
    /// generated C++ header.
    /// </summary>
    public interface ISerializer
    {
        uint Alignment { get; }
        bool Serialize(ILog log, IWriter output, XElement element, ICommonFieldDefinition fieldDefinition);
        string WriteConstructorInitializerListEntry(TextWriter writer, string value);
        void WriteStructureEntry(TextWriter writer);
        void WriteFunctions(IndentedTextWriter writer, ICommonFieldDefinition fieldDefinition);
    }
}
