/*
 * Plug-in contract: Init returns whether setup from the settings, type definitions and args
 * succeeded, and Generate maps one XML document to another.
 */
using System.Xml.Linq;
using rage.ToolLib.Logging;
using rage.Types;

namespace rage.Generator
{
    public interface IGenerator
    {
        bool Init(ILog log, string workingPath, audProjectSettings projectSettings, ITypeDefinitionsManager typeDefManager, params string[] args);
        XDocument Generate(ILog log, XDocument inputDoc);
        void Shutdown();
    }
}
