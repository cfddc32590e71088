using System.Collections.Generic;
using System.Xml.Linq;
using rage.ToolLib.Writer;

namespace rage.Compiler
{
    partial class MetaDataCompiler
    {
        private bool WriteBinary(List<XElement> objects, IWriter writer, uint changeListNumber, rage.Enums.EnumRuntimeMode runtimeMode, string nameTableFilePath)
        {
            m_log.Error("The binary compile modes are not written yet; use -compilemode xml.");
            return false;
        }
    }
}
