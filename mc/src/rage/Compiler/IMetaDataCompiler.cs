using System.Collections.Generic;
using rage.Enums;
using rage.ToolLib;
using rage.ToolLib.Writer;

namespace rage.Compiler
{
    public interface IMetaDataCompiler
    {
        int Version { get; }

        /// <summary>
        /// Compiles the documents of one metadata file into the writer, or, with no writer, saves
        /// their transformed XML; false where any error was logged. The last flag has no effect.
        /// </summary>
        bool Compile(List<DocumentEntry> documents, IWriter writer, audMetadataFile metadataFile, uint changeListNumber, EnumRuntimeMode runtimeMode, string nameTableFilePath, bool reserved);
    }
}
