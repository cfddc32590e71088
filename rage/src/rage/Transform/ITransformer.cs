/*
 * Plug-in contract that turns an XML element into a TransformResult, with Init and Shutdown hooks.
 */
using System.Xml.Linq;
using rage.ToolLib.Logging;

namespace rage.Transform
{
    public interface ITransformer
    {
        bool Init(ILog log, params string[] args);
        TransformResult Transform(ILog log, XElement element);
        void Shutdown();
    }
}
