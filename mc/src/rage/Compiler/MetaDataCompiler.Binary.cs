/*
 * Writes the binary form of one metadata type's objects, walking each object's XML along its type
 * definition's fields. WriteBinary lays out the header, the optional lookup table, the object data
 * and the string table, writing placeholders first and seeking back to fill them in once the data
 * is written. WriteFields and WriteField recurse through composite and repeated fields, writing
 * each built-in value at its own width and passing other types to a serializer. Bad values are
 * logged rather than thrown, so writing continues and Compile reports the failure through the
 * log's error count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using rage.Serialization;
using rage.ToolLib;
using rage.ToolLib.Writer;
using rage.Types;

namespace rage.Compiler
{
    public partial class MetaDataCompiler
    {
        /// <summary>
        /// Writes the header (version, change list number, object count, data size), in
        /// binaryheader mode the lookup table, then each object's name hash, type index and fields,
        /// then the string table; the name table file gets every object's name. The data size and
        /// the lookup table are filled in once the data is written.
        /// </summary>
        private void WriteBinary(List<XElement> objects, IWriter writer, uint changeListNumber, string nameTableFilePath)
        {
            // The lookup object is reused from file to file; clearing it keeps a previous file's
            // entries out of this table.
            m_compiledObjectLookup.Clear();

            writer.Write((uint)m_typeDefinitions.Version);
            writer.Write(changeListNumber);
            writer.Write((uint)objects.Count);
            uint dataSizeOffset = writer.Tell();
            // Placeholder for the data size, filled in once the data end is known.
            writer.Write(0u);

            uint lookupOffset = writer.Tell();
            if (m_compilationMode == CompilationMode.BinaryHeader)
            {
                // Reserves 8 bytes an object, a u32 name hash and a u32 offset, for the table
                // written at the end: 3 objects reserve 24 bytes.
                writer.Write(new byte[8 * objects.Count]);
            }

            uint dataOffset = writer.Tell();
            foreach (XElement obj in objects)
            {
                string objectName = (string)obj.Attribute(NAME_ATTRIBUTE);
                // An object of unknown type is logged and skipped, and nothing is written for it.
                TypeDefinition typeDefinition = m_typeDefinitions.FindTypeDefinition(obj.Name.LocalName);
                if (typeDefinition == null)
                {
                    m_log.Error("Object \"{0}\" has unknown type \"{1}\"", objectName, obj.Name.LocalName);
                    continue;
                }

                uint objectOffset = writer.Tell();
                uint nameHash = new Hash { Value = objectName }.Key;
                // Offsets count from the start of the data, so the first object is at offset 0.
                m_compiledObjectLookup.Add(nameHash, objectOffset - dataOffset);
                writer.Write(nameHash);
                writer.Write((byte)typeDefinition.Index);
                WriteFields(writer, objectName, obj, typeDefinition.AllFields);
                // The recorded size covers the name hash, the type byte, the fields and any
                // alignment padding.
                m_objectSizeTracker.Add(objectName, typeDefinition.Name, writer.Tell() - objectOffset);
            }
            uint dataEnd = writer.Tell();

            // The string table is filled while string fields are written, so it can only be
            // written after the data.
            writer.Write((uint)m_stringTable.Count());
            foreach (string value in m_stringTable)
            {
                WriteNullTerminated(writer, value);
            }
            uint fileEnd = writer.Tell();

            // In binary mode the data starts at 16, after four u32s; data ending at 116 gives a
            // data size of 100.
            writer.Seek(dataSizeOffset, SeekOrigin.Begin);
            writer.Write(dataEnd - dataOffset);
            if (m_compilationMode == CompilationMode.BinaryHeader)
            {
                writer.Seek(lookupOffset, SeekOrigin.Begin);
                m_compiledObjectLookup.Write(writer);
            }
            // Back at the end, so whatever the caller writes next is appended rather than
            // overwriting the data.
            writer.Seek(fileEnd, SeekOrigin.Begin);

            // Every object's name goes to the name table in object order, those skipped for an
            // unknown type included.
            using (IWriter nameTableWriter = new rage.ToolLib.Writer.BinaryWriter(File.Create(nameTableFilePath), false))
            {
                foreach (XElement obj in objects)
                {
                    WriteNullTerminated(nameTableWriter, (string)obj.Attribute(NAME_ATTRIBUTE));
                }
            }
        }

        /// <summary>
        /// A field with maxOccurs above 1 is a count (u8 up to 255, else u32) then its items: the
        /// Instance children of the field's element where it has them, else every element of the
        /// field's name.
        /// </summary>
        private void WriteFields(IWriter writer, string objectName, XElement parent, IEnumerable<FieldDefinition> fields)
        {
            foreach (FieldDefinition field in fields)
            {
                // parent is null when a composite field's element is missing; its subfields then
                // take their defaults.
                XElement fieldElement = parent == null ? null : parent.Element(field.Name);
                if (field.MaxOccurs > 1)
                {
                    // e.g. <Sounds><Instance/><Instance/></Sounds> gives 2 items; with no Instance
                    // children, each <Sounds> element directly under the parent becomes an item.
                    List<XElement> items = fieldElement == null ? new List<XElement>() : fieldElement.Elements("Instance").ToList();
                    if (items.Count == 0 && parent != null)
                    {
                        items = parent.Elements(field.Name).ToList();
                    }

                    if (field.MaxOccurs > byte.MaxValue)
                        writer.Write((uint)items.Count);
                    else
                        writer.Write((byte)items.Count);

                    foreach (XElement item in items)
                    {
                        // Each item is written as the field's own type, so a repeated composite
                        // writes the subfields of every item in turn.
                        WriteField(writer, objectName, item, field);
                    }
                }
                else
                {
                    WriteField(writer, objectName, fieldElement, field);
                }
            }
        }

        /// <summary>
        /// A missing value takes the field's default, else zero or empty; a value that doesn't
        /// parse is an error naming the object and the field.
        /// </summary>
        private void WriteField(IWriter writer, string objectName, XElement element, FieldDefinition field)
        {
            if (field.IsComposite)
            {
                WriteFields(writer, objectName, element, field.Fields);
                return;
            }

            // A missing element takes field.Default, which can itself be null.
            string value = element != null ? element.Value : field.Default;
            try
            {
                switch (field.Type)
                {
                    case "u8": writer.Write(Convert.ToByte(value, CultureInfo.InvariantCulture)); break;
                    case "s8": writer.Write(Convert.ToSByte(value, CultureInfo.InvariantCulture)); break;
                    case "u16": writer.Write(Convert.ToUInt16(value, CultureInfo.InvariantCulture)); break;
                    case "s16": writer.Write(Convert.ToInt16(value, CultureInfo.InvariantCulture)); break;
                    case "u32": writer.Write(Convert.ToUInt32(value, CultureInfo.InvariantCulture)); break;
                    case "s32": writer.Write(Convert.ToInt32(value, CultureInfo.InvariantCulture)); break;
                    case "f32": writer.Write(Convert.ToSingle(value, CultureInfo.InvariantCulture)); break;
                    // One byte, 1 or 0; Convert.ToBoolean takes only "true" or "false" in any
                    // case, so "1" is logged as invalid.
                    case "bool": writer.Write(Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? (byte)1 : (byte)0); break;
                    case "hash": writer.Write(new Hash { Value = value }.Key); break;
                    case "string":
                        string text = value ?? String.Empty;
                        m_stringTable.Add(new Hash { Value = text });
                        // A string field is stored as its index in the shared string table.
                        writer.Write((uint)m_stringTable.IndexOf(text));
                        break;
                    default:
                        ISerializer serializer = m_reflector.FindSerializer(field.Type);
                        if (serializer == null)
                        {
                            m_log.Error("Object \"{0}\": field \"{1}\" has unknown type \"{2}\"", objectName, field.Name, field.Type);
                            break;
                        }

                        // Pads with zero bytes up to the serializer's alignment: at offset 13 with
                        // alignment 4, three bytes bring it to 16.
                        while (writer.Tell() % serializer.Alignment != 0)
                        {
                            writer.Write((byte)0);
                        }
                        // The serializer writes the field itself from its element, which may be
                        // null.
                        if (!serializer.Serialize(m_log, writer, element, field))
                        {
                            m_log.Error("Object \"{0}\": field \"{1}\" failed to serialize", objectName, field.Name);
                        }
                        break;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                // Only format and overflow errors are caught here, e.g. "300" for a u8 overflows;
                // any other exception passes to the caller.
                m_log.Error("Object \"{0}\": field \"{1}\" value \"{2}\" is not a valid {3}", objectName, field.Name, value, field.Type);
            }
        }

        private static void WriteNullTerminated(IWriter writer, string value)
        {
            // A null string is written as just the terminating zero byte.
            writer.Write(Encoding.UTF8.GetBytes(value ?? String.Empty));
            writer.Write((byte)0);
        }
    }
}
