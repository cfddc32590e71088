using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using rage.ToolLib;

namespace rage
{
    /// <summary>
    /// A Loadable of a wave slot: a bank, a pack or a bank folder of the built waves file, named by
    /// its path from the pack down, e.g. type="BANKFOLDER" path="SFX/WEAPONS".
    /// </summary>
    public class Loadable
    {
        private readonly XDocument m_builtWaves;
        private readonly string m_slotName;

        public Loadable(XElement loadableElement, XDocument builtWaves, string slotName)
        {
            XAttribute typeAttribute = loadableElement.Attribute("type");
            if (typeAttribute == null) throw new FormatException("Loadable does not have a \"type\" attribute");
            XAttribute pathAttribute = loadableElement.Attribute("path");
            if (pathAttribute == null) throw new FormatException("Loadable does not have a \"path\" attribute");

            this.Type = Enum<LoadableType>.Parse(typeAttribute.Value);
            this.Path = pathAttribute.Value;
            m_builtWaves = builtWaves;
            m_slotName = slotName;
        }

        public LoadableType Type { get; private set; }
        public string Path { get; private set; }

        /// <summary>
        /// The bank itself, or every bank under the pack or bank folder. Throws a
        /// WaveSlotAssociationException where the path names no element of the Loadable's type.
        /// </summary>
        public IEnumerable<Bank> GetLoadableBanks()
        {
            XElement element = m_builtWaves.Root;
            string[] names = Path.Split('/', '\\');
            for (int i = 0; i < names.Length && element != null; ++i)
            {
                element = element.Elements().FirstOrDefault(e => (string)e.Attribute("name") == names[i]);
            }

            string elementName = Type == LoadableType.BANKFOLDER ? "BankFolder" : Type == LoadableType.PACK ? "Pack" : "Bank";
            if (element == null || element.Name != elementName)
            {
                throw new WaveSlotAssociationException(String.Format("slot \"{0}\": no {1} \"{2}\" in the built waves", m_slotName, elementName, Path));
            }

            return element.DescendantsAndSelf("Bank").Select(bankElement => new Bank(bankElement)).ToList();
        }
    }
}
