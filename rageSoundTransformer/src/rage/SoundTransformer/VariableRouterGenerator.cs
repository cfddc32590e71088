/*
 * Exposes VariableRouter's wrapper generation through IGenerator. Init ignores its arguments and
 * reports success.
 */
using audProjectSettings = audAssetManagement.audProjectSettings;
using System.Xml.Linq;
using rage.Generator;
using rage.ToolLib.Logging;
using rage.Types;

namespace rage.SoundTransformer
{
    public class VariableRouterGenerator : IGenerator
    {
        public bool Init(ILog log, string workingPath, audProjectSettings projectSettings, ITypeDefinitionsManager typeDefManager, params string[] args)
        {
            return true;
        }

        public XDocument Generate(ILog log, XDocument inputDoc)
        {
            // Returns a new document with one WrapperSound per non-wrapper sound that has
            // populated variable fields.
            return VariableRouter.Instance.Generate(inputDoc);
        }

        public void Shutdown()
        {
            
        }
    }
}
