/*
 * Rewrites a CarRecordingAudioSettings element so that every scene reference carries the car's
 * name as a prefix. It also appends a mix group reference when any referenced scene has a
 * non-empty MixGroup in the mixer object data. Init stores the directory holding that data. Each
 * Transform reloads every XML file under the directory into one merged document, which
 * SceneHasMixGroup searches by MixerScene name. Init must succeed before Transform, because
 * loading reads the stored path.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

using rage.ToolLib.Logging;
using rage.Transform;

namespace rage.CarRecordingTransformer
{
    [CanTransform("CarRecordingAudioSettings")]
    public class CarRecordingTransformer : ITransformer
    {
        /// <summary>
        /// Only args[0] is used, as the mixer objects directory. Further arguments are ignored.
        /// </summary>
        public bool Init(ILog log, params string[] args)
        {
            log.Information("CarRecordingTransformer init");

            if (!args.Any())
            {
                log.Error("Missing CarRecordingTransformer argument(s)");
                return false;
            }

            dynamicMixerObjectsPath = args[0];

            if (!Directory.Exists(dynamicMixerObjectsPath))
            {
                log.Error("Dynamic mixer objects directory doesn't exist: " + dynamicMixerObjectsPath);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns a TransformResult with no Result set if the mixer data fails to load, and throws
        /// if the element has no name attribute. Example: with name "CAR1", OneShotScene "HIT"
        /// becomes "CAR1_HIT" and, if HIT has a mix group, Mixgroup "CAR1_MG" is added.
        /// </summary>
        public TransformResult Transform(ILog log, XElement element)
        {
            TransformResult result = new TransformResult();

            if (!LoadDynamicMixerData(log))
            {
                log.Error("Failed to load dynamic mixer object data");
                return result;
            }

            XAttribute nameAttrib = element.Attribute("name");
            if (nameAttrib == null)
            {
                throw new Exception("'name' attribute expected in CarRecordingAudioSettings XElement");
            }
            string carSoundName = nameAttrib.Value;

            // The mix group search runs before the renaming loops because the mixer data is keyed
            // by the unprefixed scene names.
            bool needsMixGroup = false;

            // check to see if any oneshot scenes have a mix group defined
            foreach (var scene in element.Descendants("OneShotScene"))
            {
                string sceneName = scene.Value;

                if (!String.IsNullOrEmpty(sceneName) && this.SceneHasMixGroup(sceneName))
                {
                    needsMixGroup = true;
                    break;
                }
            }

            if (!needsMixGroup)
            {
                // check for persistent mixer scenes with defined mix groups
                var pmsElem = element.Element("PersistentMixerScenes");
                if (pmsElem != null)
                {
                    foreach (var instance in pmsElem.Elements("Instance"))
                    {
                        var sceneElem = instance.Element("Scene");
                        if (sceneElem != null)
                        {
                            string sceneName = sceneElem.Value;

                            // Unlike the one-shot check, an empty name is not skipped here. It
                            // only matches a MixerScene whose name attribute is empty.
                            if (this.SceneHasMixGroup(sceneName))
                            {
                                needsMixGroup = true;
                                break;
                            }
                        }
                    }
                }
            }

            // Descendants reaches matching elements at any depth, and empty values still get the
            // prefix, e.g. "CAR1_".
            foreach (var scene in element.Descendants("OneShotScene"))
            {
                scene.Value = carSoundName + "_" + scene.Value;
            }

            // This covers every Scene element in the tree, not only those under
            // PersistentMixerScenes.
            foreach (var scene in element.Descendants("Scene"))
            {
                scene.Value = carSoundName + "_" + scene.Value;
            }

            if (needsMixGroup)
            {
                // append a mix group reference
                XElement mixGroupElem = new XElement("Mixgroup") { Value = carSoundName + "_MG" };
                element.Add(mixGroupElem);
            }

            result.Result = element;
            return result;
        }

        public void Shutdown()
        {
        }

        /// <summary>
        /// Runs on every Transform call, so file changes are picked up at the cost of rereading the
        /// whole tree. The first file that fails to parse, or lacks an Objects root, aborts the
        /// load.
        /// </summary>
        private bool LoadDynamicMixerData(ILog log)
        {
            dynamicMixerDoc = new XDocument();
            XElement masterDocElem = new XElement("Objects");
            dynamicMixerDoc.Add(masterDocElem);

            string[] files = Directory.GetFiles(dynamicMixerObjectsPath, "*.xml", SearchOption.AllDirectories);

            // DTDs are parsed, but with no resolver, external resources they reference are not
            // fetched.
            XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Parse, XmlResolver = null };

            foreach (var file in files)
            {
                try
                {
                    XDocument doc;
                    using (XmlReader reader = XmlReader.Create(file, readerSettings))
                    {
                        doc = XDocument.Load(reader);
                    }

                    var objectsElem = doc.Element("Objects");

                    foreach (var child in objectsElem.Elements())
                    {
                        // Elements that already have a parent are copied by Add, so each source
                        // document keeps its own children.
                        dynamicMixerDoc.Root.Add(child);
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Failed to load script data from " + file + ": " + ex.Message);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Scans every MixerScene linearly. Scenes sharing a name are all checked, and the first
        /// one with a non-empty MixGroup descendant gives true.
        /// </summary>
        private bool SceneHasMixGroup(string sceneName)
        {
            foreach (var sceneElem in dynamicMixerDoc.Descendants("MixerScene"))
            {
                var attrib = sceneElem.Attribute("name");
                if (attrib == null)
                {
                    continue;
                }

                string name = attrib.Value;

                if (name == sceneName)
                {
                    if (sceneElem.Descendants("MixGroup").Any(mixGroupElem => !String.IsNullOrEmpty(mixGroupElem.Value)))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private string dynamicMixerObjectsPath;
        /// <summary>
        /// Rebuilt by each load and read by SceneHasMixGroup.
        /// </summary>
        private XDocument dynamicMixerDoc;
    }
}
