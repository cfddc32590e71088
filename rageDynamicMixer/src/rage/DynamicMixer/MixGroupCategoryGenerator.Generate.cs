using System.Xml.Linq;
using rage.ToolLib.Logging;

namespace rage.DynamicMixer
{
    public partial class MixGroupCategoryGenerator
    {
        /// <summary>
        /// Produces a MixGroupCategoryMap object for each mix group defined as a MixGroup object.
        /// </summary>
        /// <param name="log">An interface to the logger used for output.</param>
        /// <param name="inputDoc">The document holding the MixGroup, MixerScene and MixerPatch objects.</param>
        /// <returns>An XDocument object containing the maps. Returns null on error.</returns>
        public XDocument Generate(ILog log, XDocument inputDoc)
        {
            XElement objsElem = inputDoc.Element("Objects");

            if (!InitCategoryTree()) { log.Error("Failed to initialize the category tree"); return null; }
            if (!InitMixGroupPatchList(log, objsElem)) { log.Error("Failed to initialize the mix group patch list"); return null; }
            if (!InitPatchCategories(log, objsElem)) { log.Error("Failed to initialize the patch categories"); return null; }
            if (!InitMixGroupCategories()) { log.Error("Failed to initialize the mix group categories"); return null; }
            if (!InitMixGroupCategoryTrees(log)) { log.Error("Failed to initialize the mix group category trees"); return null; }

            return GenerateMixGroupCategoryMaps();
        }
    }
}
