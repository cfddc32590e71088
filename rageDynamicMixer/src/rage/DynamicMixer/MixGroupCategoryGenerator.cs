using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using rage.ToolLib.Logging;
using rage.Generator;
using rage.Types;
using rage.ToolLib.DataStructures;

namespace rage.DynamicMixer
{
    // Per mix group, generate a map of all categories that are used by patches in that mix group.
    public partial class MixGroupCategoryGenerator : IGenerator
    {
        private string categoriesXmlPath;
        private ITypeDefinitionsManager typeDefManager;
        private Tree<string> categoryTree;
        private Dictionary<string, HashSet<string>> mixGroupPatches;
        private List<string> mixGroupNames;
        private Dictionary<string, IList<string>> patchCategories;
        private Dictionary<string, HashSet<string>> mixGroupCategories;
        private Dictionary<string, Tree<string>> mixGroupCategoryTrees;

        /// <summary>
        /// Initializes all necessary file paths to read categories from.
        /// </summary>
        /// <param name="log">An interface to the logger used for output.</param>
        /// <param name="args">Any parameters passed into the generator. Must be at least 1, the categories.xml file</param>
        /// <returns>True if successful, false if failed.</returns>
        public bool Init(ILog log, string workingPath, audProjectSettings projectSettings, ITypeDefinitionsManager typeDefManager, params string[] args)
        {
            // Retrieve arguments /////////////////////////////////////////
            if (!args.Any()) { log.Error("Missing MixGroupCategoryGenerator argument(s)"); return false; }
            categoriesXmlPath = args[0];
            
            // Check for input file existence //////////////////////////////////
            if (!File.Exists(categoriesXmlPath)) { log.Error("Categories XML file not found: " + categoriesXmlPath); return false; }

            this.typeDefManager = typeDefManager;

            return true;
        }

        /// <summary>
        /// Create a tree structure from hierarchical categories.
        /// </summary>
        /// <returns>True if successful, false if failed.</returns>
        private bool InitCategoryTree()
        {
            XDocument categoriesDoc;
            // Same hardened reader settings as the script loader: no DTDs, no external resolution,
            // and whitespace ignored.
            XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreWhitespace = true };
            using (XmlReader reader = XmlReader.Create(categoriesXmlPath, readerSettings))
            {
                categoriesDoc = XDocument.Load(reader);
            }

            categoryTree = new Tree<string>();
            XElement[] categoryElems = categoriesDoc.Root.Elements("Category").ToArray();
            // The hierarchy is rooted at the Category named "BASE". If it is absent, this returns
            // null and the loop below throws. A Category without a name attribute also throws
            // here.
            XElement baseCategoryElem = categoryElems.FirstOrDefault(elem => elem.Attribute("name").Value.Equals("BASE"));
			// The root node is built from the literal "BASE" rather than from the element, so the
			// root of the tree always carries that name.
			TreeNode<string> rootNode = new TreeNode<string>(null) { Data = "BASE" };
            categoryTree.Root = rootNode;

            foreach (var catRefElem in baseCategoryElem.Elements("CategoryRef"))
            {
                InitCategoryTreeHelper(categoriesDoc.Root, rootNode, catRefElem.Value);
            }

            return true;
        }

        /// <summary>
        /// Recursive helper function to initialize a tree structure from the XML file.
        /// </summary>
        /// <param name="root">The root element from the categories XML file.</param>
        /// <param name="parent">The ultimate parent node of this tree.</param>
        /// <param name="categoryName">The current category name to look at</param>
        private void InitCategoryTreeHelper(XElement root, TreeNode<string> parent, string categoryName)
        {
            // A node is added even when no Category element with this name exists. In that case
            // the lookup below returns null and the Elements call throws.
            TreeNode<string> currentNode = new TreeNode<string>(parent) { Data = categoryName };
            parent.Children.Add(currentNode);

            // Nothing guards against cycles. A category that references itself or an ancestor
            // recurses without end until the stack overflows. A category referenced from two
            // parents is duplicated under each one.
            XElement categoryElem = root.Elements("Category").FirstOrDefault(elem => elem.Attribute("name").Value.Equals(categoryName));
            foreach (var catRefElem in categoryElem.Elements("CategoryRef"))
            {
                InitCategoryTreeHelper(root, currentNode, catRefElem.Value);
            }
        }

        /// <summary>
        /// Create a unique, sorted map of patches for each mix group.
        /// </summary>
        /// <param name="log">An interface to the logger used for output.</param>
        /// <param name="objsElem">The existing XElement containing all XObjects.</param>
        /// <returns>True if successful, false if failed.</returns>
        private bool InitMixGroupPatchList(ILog log, XElement objsElem)
        {
            mixGroupPatches = new Dictionary<string, HashSet<string>>();

            // Track our mix group names here so we only generate maps for mix groups that are defined.
            mixGroupNames = new List<String>();
            foreach (var mixGroupElem in objsElem.Elements("MixGroup"))
            {
                // A MixGroup without a name is skipped here, but the pass at the end of this
                // method throws on the same element.
                if (mixGroupElem != null && mixGroupElem.Attribute("name") != null)
                {
                    mixGroupNames.Add(mixGroupElem.Attribute("name").Value);
                }
            }
                
            // Handle patches within mix groups
            foreach (var mixerSceneElem in objsElem.Elements("MixerScene"))
            {
                // Only the first PatchGroup of each scene is read. Any further PatchGroup elements
                // are ignored.
                XElement patchGroupElem = mixerSceneElem.Element("PatchGroup");
                
                if (patchGroupElem == null)
                {
                    continue;
                }

                // Track out each mixGroup -> patches mapping. At the end of this segment, we will have unique category information per mix group.
                foreach (var instanceElem in patchGroupElem.Elements("Instance"))
                {
                    // Add the patch name corresponding to this scene
                    XElement patchNameElem = instanceElem.Element("Patch");
                    if (patchNameElem == null)
                    {
                        log.Error("Failed to find Patch element in PatchGroup: " + instanceElem);
                        return false;
                    }

                    string patchName = patchNameElem.Value;

                    // Add the mix group corresponding to this mixer scene
                    XElement mixGroupNameElem = instanceElem.Element("MixGroup");
                    if (mixGroupNameElem == null)
                    {
                        // An instance with no MixGroup, or with an empty one, still needs a Patch
                        // element, but its patch is not attributed to any group.
                        continue;
                    }
                    else
                    {
                        string mixGroupName = mixGroupNameElem.Value;
                        if (!string.IsNullOrEmpty(mixGroupName))
                        {
                            if (!mixGroupPatches.ContainsKey(mixGroupName))
                            {
                                mixGroupPatches[mixGroupName] = new HashSet<string>();
                            }

                            // A HashSet drops the same patch repeated across scenes or instances,
                            // so every patch is listed once per group.
                            mixGroupPatches[mixGroupName].Add(patchName);
                        }
                    }
                }
            }

            // Ensure we have entries for all mix groups, initialize them to empty, even if they don't have mapped patches.
            foreach (var mixGroupElem in objsElem.Elements("MixGroup"))
            {
                XAttribute mixGroupNameAttr = mixGroupElem.Attribute("name");
                if (mixGroupNameAttr == null) { throw new Exception("Failed to find MixGroup name attribute: " + mixGroupElem); }

                string mixGroupName = mixGroupNameAttr.Value;
                if (!mixGroupPatches.ContainsKey(mixGroupName))
                {
                    mixGroupPatches[mixGroupName] = new HashSet<string>();
                }
            }

            return true;
        }

        /// <summary>
        /// Maps all mixer patch names to their corresponding categories.
        /// </summary>
        /// <param name="log">An interface to the logger used for output.</param>
        ///  <param name="objsElem">The existing XElement containing all stream XObjects.</param>
        /// <returns>True if successful, false if failed.</returns>
        private bool InitPatchCategories(ILog log, XElement objsElem)
        {
            IEnumerable<XElement> mixerPatchElems = objsElem.Elements("MixerPatch");

            patchCategories = new Dictionary<string, IList<string>>();
            foreach (var mixerPatchElem in mixerPatchElems)
            {
                // Retrieve the name of the patch (need this to uniquely identify patches, because files have the same name)
                XAttribute nameAttr = mixerPatchElem.Attribute("name");
                if (nameAttr == null) { log.Error("Failed to find MixerPatch name attribute: " + mixerPatchElem); return false; }
                string name = nameAttr.Value;

                // Patch names must be unique, because they key the category lookup. A duplicate
                // stops generation instead of overwriting the earlier entry.
                if (patchCategories.ContainsKey(name)) { log.Error("Duplicate patch settings name detected: " + name); return false; }

                List<string> allCategories = new List<string>();

                // Retrieve the categories referenced by the patch
                XElement categoriesElem = mixerPatchElem.Element("MixCategories");
                if (categoriesElem != null)
                {
                    foreach (var categoryInstanceElem in categoriesElem.Elements("Instance"))
                    {
                        // Find the category name element
                        XElement nameElem = categoryInstanceElem.Element("Name");
                        if (nameElem == null) { log.Error("Failed to find Name element in MixCategory"); return false; }
                        string categoryName = nameElem.Value;

                        allCategories.Add(categoryName);
                    }

                    // A patch with no MixCategories element is never added. It contributes nothing
                    // later, because the TryGetValue lookup simply misses.
                    patchCategories.Add(name, allCategories);
                }
            }

            return true;
        }

        /// <summary>
        /// Create a unique list of categories for each mix group.
        /// </summary>
        /// <returns>True if successful, false if failed.</returns>
        private bool InitMixGroupCategories()
        {
            mixGroupCategories = new Dictionary<string, HashSet<string>>();

            foreach (var mixGroupKvp in mixGroupPatches)
            {
                string mixGroupName = mixGroupKvp.Key;
                HashSet<string> patches = mixGroupKvp.Value;

                if (!mixGroupCategories.ContainsKey(mixGroupName))
                {
                    mixGroupCategories[mixGroupName] = new HashSet<string>();
                }

                foreach (var patchName in patches)
                {
                    IList<string> patchCategoryNames;
                    // A patch that is referenced by a mix group but isn't defined as a MixerPatch
                    // is skipped without any error being logged.
                    if (patchCategories.TryGetValue(patchName, out patchCategoryNames))
                    {
                        foreach (var patchCategoryName in patchCategoryNames)
                        {
                            mixGroupCategories[mixGroupName].Add(patchCategoryName);
                        }
                    }
                }
            }
            
            return true;
        }

        /// <summary>
        /// Populate tree structures for each mix group that contain only the categories relevant to that mix group.
        /// </summary>
        /// <param name="log">An interface to the logger used for output.</param>
        /// <returns>True if successful, false if failed.</returns>
        private bool InitMixGroupCategoryTrees(ILog log)
        {
            mixGroupCategoryTrees = new Dictionary<string, Tree<string>>();

            foreach (var mixGroupCategoryKvp in mixGroupCategories)
            {
                string mixGroupName = mixGroupCategoryKvp.Key;
                HashSet<string> patchCategoryNames = mixGroupCategoryKvp.Value;

                if (mixGroupCategoryTrees.ContainsKey(mixGroupName))
                {
                    log.Error("Duplicate mix group name detected in mixGroupCategoryTrees: " + mixGroupName);
                    return false;
                }

                Tree<string> mixGroupCategoryTree = new Tree<string>();
                // Each group's tree starts from its own "BASE" root, separate from the shared
                // category tree. Nodes are copied, not shared.
                TreeNode<string> mixGroupTreeParentNode = new TreeNode<string>(null) { Data = "BASE" };
                mixGroupCategoryTree.Root = mixGroupTreeParentNode;

                // Initialize the child nodes of the root
                if (patchCategoryNames.Any())
                {
                    // Only the categories the group's patches name are kept. Their hierarchy is
                    // preserved by attaching each kept node to its nearest kept ancestor.
                    InitMixGroupCategoryTree(mixGroupTreeParentNode, categoryTree.Root, patchCategoryNames);

                    // Strip off unnecessary ancestors (these might get cloned to the output map, which makes the top-level map aggregation logic a bit more complex)
                    if (mixGroupTreeParentNode.Children.Count == 1 && !patchCategoryNames.Contains("BASE"))
                    {
                        mixGroupCategoryTree.Root = mixGroupTreeParentNode.Children[0];
                    }
                }

                mixGroupCategoryTrees[mixGroupName] = mixGroupCategoryTree;
            }

            return true;
        }

        /// <summary>
        /// Add all ancestors into the tree, as well as the parent.
        /// </summary>
        /// <remarks>This recursive method should only be called by InitMixGroupCategoryTrees</remarks>
        /// <param name="parent">The parent node that should be expanded.</param>
        /// <param name="originalNode">A node from the original category tree, used to determine if we need to also allocate child nodes.</param>
        /// <param name="categoriesNeeded">Only add nodes that are needed for the current mix group.</param>
        private void InitMixGroupCategoryTree(TreeNode<string> parent, TreeNode<string> originalNode, HashSet<string> categoriesNeeded)
        {
            // Add all children that are in categoriesNeeded
            foreach (var originalChildNode in originalNode.Children)
            {
                // If one of the children is in the list, we need to recursively create copies of it and all ancestors
                if (categoriesNeeded.Contains(originalChildNode.Data))
                {
                    TreeNode<string> newChildNode = new TreeNode<string>(parent) { Data = originalChildNode.Data };
                    parent.Children.Add(newChildNode);

                    InitMixGroupCategoryTree(newChildNode, originalChildNode, categoriesNeeded);
                } 
                else
                {
                    // Skip this node because we don't need it
                    InitMixGroupCategoryTree(parent, originalChildNode, categoriesNeeded);
                }
            }
        }

        /// <summary>
        /// Create an XML output file that maps each mix groups categories to reflect a category tree.
        /// </summary>
        /// <returns>An XDocument object that represents the XML output.</returns>
        private XDocument GenerateMixGroupCategoryMaps()
        {
            XDocument outputDoc = new XDocument();
            XElement rootElem = new XElement("Objects");
            outputDoc.Add(rootElem);

            foreach (var mixGroupKvp in mixGroupCategoryTrees)
            {
                string mixGroupName = mixGroupKvp.Key;
                Tree<string> catTree = mixGroupKvp.Value;

                // Only generate a map if the mix group is defined as a MixGroup object
                if (mixGroupNames.Contains(mixGroupName))
                {
                    XElement mapElem = new XElement("MixGroupCategoryMap");
                    // Example: mix group "MG1" yields "MG1_MAP".
                    mapElem.SetAttributeValue("name", mixGroupName + "_MAP");
                    rootElem.Add(mapElem);

                    GenerateMixGroupCategoryMapEntries(mapElem, catTree.Root);
                }
            }

            return outputDoc;
        }

        /// <summary>
        /// Recursive method to populate the mix group map XML file.
        /// </summary>
        /// <param name="mapElem">The root MixGroupCategoryMap XML element.</param>
        /// <param name="currentNode">The tree node to map.</param>
        private void GenerateMixGroupCategoryMapEntries(XElement mapElem, TreeNode<string> currentNode)
        {
            // Generate entry for this category
            XElement catMapElem = new XElement("Entry");
            mapElem.Add(catMapElem);

            // Generate category hash entry
            XElement catHashElem = new XElement("CategoryHash") { Value = currentNode.Data };
            catMapElem.Add(catHashElem);

            // Generate parent hash entry
            string parentData = (currentNode.Parent != null) ? currentNode.Parent.Data : "NULL";
            XElement parentHashElem = new XElement("ParentHash") { Value = parentData };
            catMapElem.Add(parentHashElem);

            // Recurse over children
            foreach (var childNode in currentNode.Children)
            {
                GenerateMixGroupCategoryMapEntries(mapElem, childNode);
            }
        }

        /// <summary>
        /// Cleans up the generator.
        /// </summary>
        public void Shutdown()
        {
        }
    }
}
