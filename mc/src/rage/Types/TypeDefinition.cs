using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace rage.Types
{
    /// <summary>
    /// A TypeDefinition: its name, its index in the file (the type index of a compiled object), its
    /// base type and the fields it declares.
    /// </summary>
    public class TypeDefinition
    {
        public TypeDefinition(XElement element, int index)
        {
            Name = (string)element.Attribute("name");
            InheritsFrom = (string)element.Attribute("inheritsFrom");
            Index = index;
            Fields = FieldDefinition.Read(element);
        }

        public string Name { get; private set; }
        public string InheritsFrom { get; private set; }
        public int Index { get; private set; }
        public TypeDefinition BaseType { get; set; }
        public List<FieldDefinition> Fields { get; private set; }

        /// <summary>
        /// Every field of the type, its base type's first.
        /// </summary>
        public IEnumerable<FieldDefinition> AllFields
        {
            get { return BaseType == null ? Fields : BaseType.AllFields.Concat(Fields); }
        }

        /// <summary>
        /// True where this type is the named type or inherits from it.
        /// </summary>
        public bool IsA(string typeName)
        {
            return Name == typeName || (BaseType != null && BaseType.IsA(typeName));
        }
    }
}
