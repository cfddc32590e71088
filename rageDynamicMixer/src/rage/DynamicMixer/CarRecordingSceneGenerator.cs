using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using rage.ToolLib.Logging;
using rage.Generator;
using rage.Types;

namespace rage.DynamicMixer
{
    /// <summary>
    /// Generator that copies each mixer scene referenced by a car recording script, and every mix
    /// group that scene's patch groups use, renaming the copies after the recording. The copies go
    /// into a fresh Objects document, and the input document is left unchanged.
    /// </summary>
    public class CarRecordingSceneGenerator : IGenerator
    {
        private ITypeDefinitionsManager typeDefManager;
        private string carRecordingScriptDir;
        private XDocument carRecordingsDoc;

        /// <summary>
        /// Initializes all necessary data about the car recording scripts.
        /// </summary>
        /// <param name="log">An interface to the logger used for output.</param>
        /// <param name="args">Any parameters passed into the generator. Must be at least 1</param>
        /// <returns>True if successful, false if failed.</returns>
        public bool Init(ILog log, string workingPath, audProjectSettings projectSettings, ITypeDefinitionsManager typeDefManager, params string[] args)
        {
            this.typeDefManager = typeDefManager;

            // Retrieve arguments
            if (!args.Any()) { log.Error("Missing CarRecordingSceneGenerator argument(s)"); return false; }
            carRecordingScriptDir = args[0];

            // Check for directory existence
            if (!System.IO.Directory.Exists(carRecordingScriptDir)) { log.Error("Car recording script directory doesn't exist: " + carRecordingScriptDir); return false; }

            return true;
        }

        /// <summary>
        /// Produces an XDocument object containing an entry for each car recording scene to be created.
        /// </summary>
        /// <param name="log">An interface to the logger used for output.</param>
        /// <param name="inputDoc">The input document to transform</param>
        /// <returns>An XDocument object containing entire new XML output. Returns null if no output is made.</returns>
        public XDocument Generate(ILog log, XDocument inputDoc)
        {
            XElement objsElem = inputDoc.Element("Objects");

            // Initialize our XML output doc to what we eventually want to end up with
            XDocument outputDoc = InitOutputDoc();
            if (outputDoc == null)
            {
                log.Error("Failed to initialize the output document");
                return null;
            }

            // Load our car recording audio XML scripts
            if (!LoadCarRecordingsDoc(log))
            {
                log.Error("Failed to load script data");
                return null;
            }

            // Generate scenes for car recordings
            IList<XElement> newElements = GenerateCarRecordingScenes(log, objsElem);
            if (newElements == null) { log.Error("Failed to generate new car recording scenes"); return null; }

            // Add each new car recording scene to the output XML
            foreach (var newElem in newElements)
            {
                outputDoc.Root.Add(newElem);
            }

            return outputDoc;
        }

        /// <summary>
        /// Cleans up the generator.
        /// </summary>
        public void Shutdown()
        {
        }

        /// <summary>
        /// Initializes an empty output document.
        /// </summary>
        /// <returns>The an XDocument object representing the initial state of the output XML</returns>
        private XDocument InitOutputDoc()
        {
            XDocument doc = new XDocument();
            XElement rootElem = new XElement("Objects");
            doc.Add(rootElem);

            return doc;
        }

        /// <summary>
        /// Initializes a document of all car recording scripts found.
        /// </summary>
        /// <returns>True if successful, false if failed.</returns>
        private bool LoadCarRecordingsDoc(ILog log)
        {
            // The merged document is rebuilt on every call, so objects from an earlier Generate
            // run never carry over into the next one.
            carRecordingsDoc = new XDocument();
            XElement rootElem = new XElement("Objects");
            carRecordingsDoc.Add(rootElem);
            
            // Read all XML documents in our car recording script directory (and sub-directories)
            string[] recordingXmlPaths = Directory.GetFiles(carRecordingScriptDir, "*.xml", SearchOption.AllDirectories);
            foreach (var recordingXmlPath in recordingXmlPaths)
            {
                try
                {
                    XDocument recordingXmlDoc;
                    // DTDs are prohibited and no resolver is set, so a script file cannot pull in
                    // external entities. Whitespace-only text nodes are dropped so they don't get
                    // copied along with the objects.
                    XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreWhitespace = true };
                    using (XmlReader reader = XmlReader.Create(recordingXmlPath, readerSettings))
                    {
                        recordingXmlDoc = XDocument.Load(reader);
                    }

                    // Each XML contains objects, let's add those objects to our document
                    foreach (var newObjElem in recordingXmlDoc.Element("Objects").Elements())
                    {
                        // XElement.Add copies an element that already has a parent, so the loaded
                        // file's tree is left as it was.
                        carRecordingsDoc.Root.Add(newObjElem);
                    }
                }
                catch (Exception e)
                {
                    log.Error("Failed to load script data from " + recordingXmlPath + ": " + e.Message);
                    // A single unreadable file aborts the whole generation rather than skipping
                    // just that file.
                    return false;
                }
            }
            
            return true;
        }

        /// <summary>
        /// Generate drop-in scene XObjects for each car recording.
        /// </summary>
        /// <param name="log">An interface to the logger used for output.</param>
        /// <param name="objsElem">The existing XElement containing all stream XObjects.</param>
        /// <returns>A list of XElements for the new scenes. Returns null on error.</returns>
        private IList<XElement> GenerateCarRecordingScenes(ILog log, XElement objsElem)
        {
            List<XElement> newElems = new List<XElement>();

            // Iterate through all car recording script entries...
            foreach (var carRecordingElem in carRecordingsDoc.Root.Elements("CarRecordingAudioSettings"))
            {
                // Every CarRecordingAudioSettings must carry a name attribute. A missing one
                // throws a NullReferenceException here, and nothing in this class catches it.
                string carRecordingName = carRecordingElem.Attribute("name").Value;
                    
                // Check for one-shot scene entries
                foreach (var eventElem in carRecordingElem.Elements("Event"))
                {
                    XElement oneShotSceneElem = eventElem.Element("OneShotScene");
                    if (oneShotSceneElem != null)
                    {
                        IList<XElement> generatedElems = GenerateSceneObject(log, objsElem, carRecordingName, oneShotSceneElem.Value);
                        if (generatedElems != null)
                        {
                            newElems.AddRange(generatedElems);
                        }
                        else 
                        {
                            log.Error("Failed to create OneShotScene for car recording: " + carRecordingName);
                            // A failed one-shot scene aborts all generation. A failed persistent
                            // scene below is only logged and skipped. A maintainer changing either
                            // branch should keep this difference in mind.
                            return null;
                        }
                    }
                }
                
                // Check for persisted scene entries
                foreach (var persistentSceneElem in Items(carRecordingElem.Elements("PersistentMixerScenes")))
                {
                    XElement sceneElem = persistentSceneElem.Element("Scene");
                    if (sceneElem != null)
                    {
                        IList<XElement> generatedElems = GenerateSceneObject(log, objsElem, carRecordingName, sceneElem.Value);
                        if (generatedElems != null)
                        {
                            newElems.AddRange(generatedElems);
                        }
                        else
                        {
                            log.Error("Failed to create persistent scene for car recording: " + carRecordingName);
                        }
                    }
                }
            }

            // A recording's scenes all share its one mix group, "<recording>_MG", so each name is kept once.
            return newElems.GroupBy(newElem => newElem.Attribute("name").Value).Select(group => group.First()).ToList();
        }

        /// <summary>
        /// The items of a repeated field: the Instance children of each of its elements, or the element itself where it has none.
        /// </summary>
        private static IEnumerable<XElement> Items(IEnumerable<XElement> fieldElems)
        {
            return fieldElems.SelectMany(fieldElem => fieldElem.Elements("Instance").DefaultIfEmpty(fieldElem));
        }

        /// <summary>
        /// Generates new XObjects containing the scene combined with its mix group and car recording name.
        /// </summary>
        /// <param name="log">An interface to the logger used for output.</param>
        /// <param name="objsElem">The existing XElement containing all stream XObjects.</param>
        /// <param name="carRecordingName">The name of the car recording in HASH format.</param>
        /// <param name="sceneName">The name of scene in HASH format.</param>
        /// <returns>The new XElements of the generated scene and its mix groups. Returns null on error.</returns>
        private IList<XElement> GenerateSceneObject(ILog log, XElement objsElem, string carRecordingName, string sceneName)
        {
            List<XElement> newElems = new List<XElement>();

            // Find the pre-existing XObject for the generic scene that is being used with this car recording
            XElement genericSceneElement = objsElem.Elements("MixerScene").Select(existingSceneElem => new { existingSceneElem, existingSceneName = existingSceneElem.Attribute("name").Value })
                                                    .Where(x => sceneName.Equals(x.existingSceneName))
                                                    .Select(x => x.existingSceneElem)
                                                    .FirstOrDefault();
            if (genericSceneElement == null) { log.Error("Failed to find existing Scene with name: " + sceneName); return null; }

            // Clone our base scene object
            XElement clonedSceneElement = new XElement(genericSceneElement);

            // Change the scene's name to car recording name + scene
            clonedSceneElement.SetAttributeValue("name", carRecordingName + "_" + sceneName);
            newElems.Add(clonedSceneElement);

            // Modify the car recording's scene's mix group (if it has one)
            foreach (var patchGroupElem in Items(clonedSceneElement.Elements("PatchGroup")))
            {
                XElement mixGroupNameElem = patchGroupElem.Element("MixGroup");
                if (mixGroupNameElem != null)
                {
                    string mixGroupName = mixGroupNameElem.Value;
                    XElement mixGroupElement = objsElem.Elements("MixGroup").Select(existingMixGroupElem => new { existingMixGroupElem, existingMixGroupName = existingMixGroupElem.Attribute("name").Value })
                                                .Where(x => mixGroupName.Equals(x.existingMixGroupName))
                                                .Select(x => x.existingMixGroupElem)
                                                .FirstOrDefault();

                    if (mixGroupElement == null) { log.Error("Failed to find existing MixGroup with name: " + mixGroupName); return null; }

                    // Change the scene's mix group's name to car recording name + mix group name
                    XElement clonedMixGroupElement = new XElement(mixGroupElement);
                    // Every mix group cloned for a recording gets the same name, "<recording>_MG",
                    // whatever its source; GenerateCarRecordingScenes keeps the first of them.
                    clonedMixGroupElement.SetAttributeValue("name", carRecordingName + "_MG");
                    newElems.Add(clonedMixGroupElement);

                    // Modify the car recording's scene's mix group's name to match its new name
                    mixGroupNameElem.SetValue(carRecordingName + "_MG");
                }
            }

            return newElems;
        }
    }
}
