using System;
using System.Xml.Linq;
using rage.ToolLib.Logging;
using rage.Generator;
using rage.ToolLib;
using rage.Types;

namespace rage
{
    public class DoorAudioSettingsLinkGenerator : rage.Generator.IGenerator
    {
        #region IGenerator Virtuals

        /// <summary>
        /// No setup is needed, so every argument is ignored and Init always succeeds.
        /// </summary>
        public bool Init(ILog log, string workingPath, audProjectSettings projectSettings, ITypeDefinitionsManager typeDefManager, params string[] args)
        {
            return true;
        }

        public System.Xml.Linq.XDocument Generate(ILog log, System.Xml.Linq.XDocument inputDoc)
        {
            XDocument doc = new XDocument();
            XElement objList = new XElement("Objects");
            doc.Add(objList);

            // Every matching element at any depth is read, and each qualifying one adds one link;
            // duplicate names give duplicate links.
            foreach (XElement settings in inputDoc.Descendants("DoorAudioSettings"))
            {
                // A DoorAudioSettings element with no name attribute makes Attribute return null
                // and this line throws, ending the whole run.
                String doorAudioSettingsName = settings.Attribute("name").Value;
                // A name that is exactly "D_" fails the length check, so no door name is empty.
                if (doorAudioSettingsName.StartsWith("D_") && doorAudioSettingsName.Length >= 3) /* Confirm this is a valid generated door settings name, eg "D_HDB_Dr3_x03y09" */
                {
                    // Remove the D_ prefix to get the doorName which will be used to reference the sound settings in data
                    String doorName = doorAudioSettingsName.Substring(2);

                    // Calculate the hash of the door name
                    rage.ToolLib.Hash hash = new rage.ToolLib.Hash();
                    hash.Value = doorName;

                    // Create a name for the link in the form DASL_XXXXXXXX
                    String doorAudioSettingsLinkName = string.Format("DASL_{0:X8}", hash.Key);

                    // The link is named from the hash but filed in a folder named by the plain
                    // door name, and it refers back to the full "D_" setting name so the original
                    // stays the source of data.
                    XElement link = new System.Xml.Linq.XElement("DoorAudioSettingsLink",    new XAttribute("name", doorAudioSettingsLinkName),
                                                                                        new XAttribute("folder", doorName),
                                                                                            new XElement("DoorAudioSettings", doorAudioSettingsName ));
                    objList.Add( link );
                }
            }
            return doc;
        }
        public void Shutdown()
        {
        }

        #endregion //IGenerator Virtuals
    }
}
