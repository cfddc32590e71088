using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using rage.ToolLib.Logging;

namespace rage.Types
{
    /// <summary>
    /// The TypeDefinitions file of a metadata type: its version and its types, in file order.
    /// </summary>
    public class TypeDefinitionsManager : ITypeDefinitionsManager
    {
        public TypeDefinitionsManager()
        {
            TypeDefinitions = new List<TypeDefinition>();
        }

        public int Version { get; private set; }
        public List<TypeDefinition> TypeDefinitions { get; private set; }

        /// <summary>
        /// Null where no type has that name; names match exactly.
        /// </summary>
        public TypeDefinition FindTypeDefinition(string name)
        {
            return TypeDefinitions.FirstOrDefault(t => t.Name == name);
        }

        /// <summary>
        /// Reads the file and links each type to its base type; false, with an error logged, where
        /// the file can't be read or a base type is unknown.
        /// </summary>
        public bool Load(ILog log, string path)
        {
            XElement root;
            try
            {
                root = XDocument.Load(path).Root;
            }
            catch (Exception ex)
            {
                log.Error("Failed to load type definitions \"{0}\": {1}", path, ex.Message);
                return false;
            }

            Version = (int?)root.Attribute("version") ?? 0;
            TypeDefinitions = root.Elements("TypeDefinition").Select((e, index) => new TypeDefinition(e, index)).ToList();

            foreach (TypeDefinition typeDefinition in TypeDefinitions.Where(t => t.InheritsFrom != null))
            {
                typeDefinition.BaseType = FindTypeDefinition(typeDefinition.InheritsFrom);
                if (typeDefinition.BaseType == null)
                {
                    log.Error("Type \"{0}\" inherits from unknown type \"{1}\"", typeDefinition.Name, typeDefinition.InheritsFrom);
                    return false;
                }
            }
            return true;
        }
    }
}
