using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using rage.Fields;

namespace rage.Types
{
    /// <summary>
    /// A Field, or a CompositeField whose Fields make up each of its items. Type is null for a
    /// composite; MaxOccurs is 1 unless the definition says otherwise.
    /// </summary>
    public class FieldDefinition : ICommonFieldDefinition
    {
        public FieldDefinition(XElement element)
        {
            Name = (string)element.Attribute("name");
            Type = (string)element.Attribute("type");
            Default = (string)element.Attribute("default");
            MaxOccurs = (int?)element.Attribute("maxOccurs") ?? 1;
            Fields = Read(element);
        }

        public string Name { get; private set; }
        public string Type { get; private set; }
        public string Default { get; private set; }
        public int MaxOccurs { get; private set; }
        public List<FieldDefinition> Fields { get; private set; }

        public bool IsComposite
        {
            get { return Type == null; }
        }

        public static List<FieldDefinition> Read(XElement parent)
        {
            return parent.Elements().Where(e => e.Name == "Field" || e.Name == "CompositeField").Select(e => new FieldDefinition(e)).ToList();
        }
    }
}
