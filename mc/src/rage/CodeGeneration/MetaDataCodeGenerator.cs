/*
 * Generates a C++ header with one struct for each loaded type definition. Built-in field types map
 * to rage integer types, float or bool, repeated fields become a count and a fixed array,
 * composite fields become nested structs, and any other type is handed to a serializer found
 * through the reflector. LoadTypeDefinitions has to run before GenerateCode, which otherwise has
 * no types to write. GenerateCode's result is the AND of each struct's result, so one unknown
 * field type fails the header while the rest of it is still written.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using rage.Compiler;
using rage.Reflection;
using rage.Serialization;
using rage.ToolLib;
using rage.ToolLib.Logging;
using rage.Types;

namespace rage.CodeGeneration
{
    /// <summary>
    /// Writes a metadata type's C++ header from its type definitions: a struct a type, deriving from
    /// its base type's struct, with a TYPE_ID, a constructor that sets each default and a member a
    /// field.
    /// </summary>
    public class MetaDataCodeGenerator
    {
        /// <summary>
        /// hash and string are both u32 because the compiler stores a hash as its key and a string
        /// as its index in the string table; a type not listed here is looked up as a serializer.
        /// </summary>
        private static readonly Dictionary<string, string> ms_cppTypes = new Dictionary<string, string>
        {
            { "u8", "rage::u8" }, { "s8", "rage::s8" }, { "u16", "rage::u16" }, { "s16", "rage::s16" },
            { "u32", "rage::u32" }, { "s32", "rage::s32" }, { "f32", "float" }, { "bool", "bool" },
            { "hash", "rage::u32" }, { "string", "rage::u32" },
        };

        private readonly ILog m_log;
        private readonly IReflector m_reflector;
        /// <summary>
        /// Filled only by LoadTypeDefinitions; this is the generator's own set of definitions,
        /// separate from the compiler's.
        /// </summary>
        private readonly TypeDefinitionsManager m_typeDefinitions = new TypeDefinitionsManager();

        public MetaDataCodeGenerator(ILog log, IReflector reflector, audProjectSettings projectSettings)
        {
            m_log = log;
            m_reflector = reflector;
        }

        public bool LoadTypeDefinitions(audMetadataType metadataType, CompiledObjectLookup compiledObjectLookup, IStringTable stringTable, string workingDirectory)
        {
            // The object definitions path is taken relative to the working directory.
            return m_typeDefinitions.Load(m_log, Path.Combine(workingDirectory, metadataType.ObjectDefinitions));
        }

        /// <summary>
        /// Writes "&lt;softRootPath&gt;&lt;type in lower case&gt;defs.h"; false where a field's type is
        /// neither a known type nor one a serializer writes.
        /// </summary>
        public bool GenerateCode(audMetadataType metadataType, string softRootPath, string @namespace)
        {
            // softRootPath is concatenated rather than combined, so it needs its trailing
            // separator: "src/" and type "Sounds" give "src/soundsdefs.h".
            string headerPath = softRootPath + metadataType.Type.ToLowerInvariant() + "defs.h";
            m_log.WriteFormatted("Generating code to: {0}", headerPath);
            // GetFullPath first, so that a bare file name still has a directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(headerPath)));

            using (StreamWriter streamWriter = new StreamWriter(headerPath))
            using (IndentedTextWriter writer = new IndentedTextWriter(streamWriter, "    "))
            {
                // The guard keeps the type's case: type "Sounds" gives SoundsDEFS_H.
                string guard = metadataType.Type + "DEFS_H";
                writer.WriteLine("#ifndef " + guard);
                writer.WriteLine("#define " + guard);
                writer.WriteLineNoTabs(String.Empty);

                bool hasNamespace = !String.IsNullOrEmpty(@namespace);
                if (hasNamespace)
                {
                    writer.WriteLine("namespace " + @namespace);
                    OpenBlock(writer);
                }

                bool result = true;
                // Shared across every struct, so a base type already written ahead of an earlier
                // type isn't written again.
                HashSet<TypeDefinition> written = new HashSet<TypeDefinition>();
                foreach (TypeDefinition typeDefinition in m_typeDefinitions.TypeDefinitions)
                {
                    // &= goes on past a failed struct, so every struct is still written and each
                    // unknown type is logged.
                    result &= WriteStruct(writer, typeDefinition, written);
                }

                if (hasNamespace)
                {
                    CloseBlock(writer, String.Empty);
                }
                writer.WriteLineNoTabs(String.Empty);
                writer.WriteLine("#endif // " + guard);
                return result;
            }
        }

        /// <summary>
        /// Writes the type's base type first, so each struct follows the struct it derives from.
        /// </summary>
        private bool WriteStruct(IndentedTextWriter writer, TypeDefinition typeDefinition, HashSet<TypeDefinition> written)
        {
            // Add is false for a type already written, which also ends the recursion if base types
            // ever lead back to a type written before.
            if (!written.Add(typeDefinition))
            {
                return true;
            }

            // With no base type there is nothing to write first; otherwise the base's result joins
            // this struct's.
            bool result = typeDefinition.BaseType == null || WriteStruct(writer, typeDefinition.BaseType, written);

            writer.WriteLine("struct " + typeDefinition.Name + (typeDefinition.BaseType == null ? String.Empty : " : public " + typeDefinition.BaseType.Name));
            OpenBlock(writer);
            // TYPE_ID is the definition's index, the same value the binary writes as a byte after
            // each object's name hash.
            writer.WriteLine("static const rage::u32 TYPE_ID = {0};", typeDefinition.Index);
            writer.WriteLineNoTabs(String.Empty);

            List<string> initializers = new List<string>();
            // Only single, non-composite fields get a constructor initializer; arrays and nested
            // structs are not set by the constructor.
            foreach (FieldDefinition field in typeDefinition.Fields.Where(f => !f.IsComposite && f.MaxOccurs == 1))
            {
                // Built-in types never reach the reflector, so a serializer can't take over one of
                // them.
                ISerializer serializer = ms_cppTypes.ContainsKey(field.Type) ? null : m_reflector.FindSerializer(field.Type);
                // A null initializer from either path adds nothing to the list.
                string initializer = serializer == null ? DefaultInitializer(field) : serializer.WriteConstructorInitializerListEntry(writer, field.Default);
                if (initializer != null)
                {
                    initializers.Add(initializer);
                }
            }
            // With fields Volume (s16, default -100) and Pitch (no default) this writes "Name() :
            // Volume(-100) {}"; with none it writes "Name() {}".
            writer.WriteLine(typeDefinition.Name + "()" + (initializers.Count == 0 ? String.Empty : " : " + String.Join(", ", initializers)) + " {}");
            writer.WriteLineNoTabs(String.Empty);

            // Members follow the constructor, covering every field in order, composites and arrays
            // included.
            result &= WriteMembers(writer, typeDefinition.Fields);
            CloseBlock(writer, ";");
            writer.WriteLineNoTabs(String.Empty);
            return result;
        }

        /// <summary>
        /// A composite field's items are a nested struct; a repeated field is a count and a fixed
        /// array of its items.
        /// </summary>
        private bool WriteMembers(IndentedTextWriter writer, List<FieldDefinition> fields)
        {
            bool result = true;
            foreach (FieldDefinition field in fields)
            {
                string cppType;
                if (field.IsComposite)
                {
                    // The nested struct is named "t" plus the field name and then falls through to
                    // the code below, so a repeated composite becomes a count and an array of that
                    // struct.
                    cppType = "t" + field.Name;
                    writer.WriteLine("struct " + cppType);
                    OpenBlock(writer);
                    result &= WriteMembers(writer, field.Fields);
                    CloseBlock(writer, ";");
                }
                else if (!ms_cppTypes.TryGetValue(field.Type, out cppType))
                {
                    ISerializer serializer = m_reflector.FindSerializer(field.Type);
                    if (serializer == null)
                    {
                        m_log.Error("Field \"{0}\" has unknown type \"{1}\"", field.Name, field.Type);
                        result = false;
                        continue;
                    }
                    serializer.WriteStructureEntry(writer);
                    // A serializer's field is a one-element array after the serializer's own
                    // structure entry text, followed by its WriteFunctions output; the continue
                    // skips the count and array code.
                    writer.WriteLine(field.Name + "[1];");
                    serializer.WriteFunctions(writer, field);
                    continue;
                }

                if (field.MaxOccurs > 1)
                {
                    // The count's width follows the binary writer: maxOccurs 8 gives a u8 count,
                    // 300 a u32 count.
                    writer.WriteLine("{0} num{1};", field.MaxOccurs > byte.MaxValue ? "rage::u32" : "rage::u8", field.Name);
                    writer.WriteLine("{0} {1}[{2}];", cppType, field.Name, field.MaxOccurs);
                }
                else
                {
                    writer.WriteLine("{0} {1};", cppType, field.Name);
                }
            }
            return result;
        }

        /// <summary>
        /// Null where the field has no default, where it is a string, whose value is an index known
        /// only when a file is compiled, or where its type is unknown.
        /// </summary>
        private static string DefaultInitializer(FieldDefinition field)
        {
            // Types missing from the built-in map are the serializer's to initialise, so this path
            // writes nothing for them.
            if (field.Default == null || field.Type == "string" || !ms_cppTypes.ContainsKey(field.Type))
            {
                return null;
            }

            string value = field.Default;
            if (field.Type == "hash")
                value = new Hash { Value = field.Default }.Key + "U";
            else if (field.Type == "bool")
                value = field.Default.ToLowerInvariant();

            return field.Name + "(" + value + ")";
        }

        /// <summary>
        /// Each OpenBlock is paired with a CloseBlock, so the indentation returns to its earlier
        /// level.
        /// </summary>
        private static void OpenBlock(IndentedTextWriter writer)
        {
            writer.WriteLine("{");
            writer.Indent++;
        }

        private static void CloseBlock(IndentedTextWriter writer, string terminator)
        {
            writer.Indent--;
            writer.WriteLine("}" + terminator);
        }
    }
}
