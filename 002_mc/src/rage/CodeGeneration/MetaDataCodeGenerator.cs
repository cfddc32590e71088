using rage.Compiler;
using rage.Reflection;
using rage.ToolLib.Logging;

namespace rage.CodeGeneration
{
    public class MetaDataCodeGenerator
    {
        public MetaDataCodeGenerator(ILog log, IReflector reflector, audProjectSettings projectSettings)
        {
        }

        public bool LoadTypeDefinitions(audMetadataType metadataType, CompiledObjectLookup compiledObjectLookup, IStringTable stringTable, string workingDirectory)
        {
            return false;
        }

        public bool GenerateCode(audMetadataType metadataType, string softRootPath, string @namespace)
        {
            return false;
        }
    }
}
