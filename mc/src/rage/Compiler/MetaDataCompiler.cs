/*
 * Compiles the documents of one metadata file in stages, each of which rewrites the shared XML in
 * place: templates fill in missing fields, generators add new documents, transformers replace or
 * remove objects, and Warning elements are logged and stripped. LoadTypeDefinitionsAndTemplates
 * must run first, since generators, transformers and the binary writer all look up types in the
 * definitions it reads. Success is judged by comparing the log's error count before and after, so
 * an error logged in any stage fails the compile without stopping it; only a plug-in that is
 * missing or fails to initialise ends it early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using rage.Enums;
using rage.Generator;
using rage.Reflection;
using rage.ToolLib;
using rage.ToolLib.Logging;
using rage.ToolLib.Writer;
using rage.Transform;
using rage.Types;

namespace rage.Compiler
{
    /// <summary>
    /// Compiles the metadata files of one metadata type: applies the templates, runs the generators
    /// and the transformers, logs the Warning elements, then writes the binary file or saves the
    /// transformed XML.
    /// </summary>
    public partial class MetaDataCompiler : IMetaDataCompiler
    {
        private const string OBJECTS_ELEMENT_NAME = "Objects";
        private const string WARNING_ELEMENT_NAME = "Warning";
        private const string NAME_ATTRIBUTE = "name";
        private const string TEMPLATE_ATTRIBUTE = "template";
        private const string XML_EXTENSION = ".xml";

        private readonly ILog m_log;
        private readonly string m_workingPath;
        private readonly string m_workingDirectory;
        private readonly audProjectSettings m_projectSettings;
        private readonly IReflector m_reflector;
        private readonly IObjectSizeTracker m_objectSizeTracker;
        private readonly IStringTable m_stringTable;
        private readonly CompiledObjectLookup m_compiledObjectLookup;
        private readonly CompilationMode m_compilationMode;
        /// <summary>
        /// Template objects by name; a later template with the same name replaces an earlier one.
        /// </summary>
        private readonly Dictionary<string, XElement> m_templates = new Dictionary<string, XElement>();
        /// <summary>
        /// Read by LoadTypeDefinitionsAndTemplates; Version reads it, so it has meaning only after
        /// a load.
        /// </summary>
        private readonly TypeDefinitionsManager m_typeDefinitions = new TypeDefinitionsManager();

        public MetaDataCompiler(ILog log, string workingPath, string workingDirectory, audProjectSettings projectSettings, IReflector reflector, IObjectSizeTracker objectSizeTracker, IStringTable stringTable, CompiledObjectLookup compiledObjectLookup, CompilationMode compilationMode)
        {
            m_log = log;
            m_workingPath = workingPath;
            m_workingDirectory = workingDirectory;
            m_projectSettings = projectSettings;
            m_reflector = reflector;
            m_objectSizeTracker = objectSizeTracker;
            m_stringTable = stringTable;
            m_compiledObjectLookup = compiledObjectLookup;
            m_compilationMode = compilationMode;
        }

        public int Version
        {
            get { return m_typeDefinitions.Version; }
        }

        /// <summary>
        /// Reads the type definitions and the template objects under the template folder, if there
        /// is one; false, with an error logged, where the definitions can't be read.
        /// </summary>
        public bool LoadTypeDefinitionsAndTemplates(string templatePath, string objectDefinitions)
        {
            // A null or empty template path skips the templates.
            if (!m_typeDefinitions.Load(m_log, objectDefinitions))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(templatePath))
            {
                foreach (XElement template in Utility.LoadDocuments(m_log, templatePath).SelectMany(d => d.Document.Root.Elements()))
                {
                    // Indexer assignment, so of two templates with the same name the last one read
                    // is kept.
                    m_templates[(string)template.Attribute(NAME_ATTRIBUTE)] = template;
                }
            }
            return true;
        }

        public bool Compile(List<DocumentEntry> documents, IWriter writer, audMetadataFile metadataFile, uint changeListNumber, EnumRuntimeMode runtimeMode, string nameTableFilePath, bool reserved)
        {
            // Errors are counted from here on, so errors logged for earlier files don't fail this
            // one.
            int errorCount = m_log.ErrorCount;

            // Templates are applied first, so generators and transformers see the filled-in
            // fields.
            ApplyTemplates(documents);

            // A copy, so generated documents are not added to the caller's list.
            List<DocumentEntry> allDocuments = new List<DocumentEntry>(documents);
            // Transformers don't run where a generator fails to initialise, and a false return
            // here writes nothing.
            if (!RunGenerators(allDocuments, metadataFile) || !RunTransformers(allDocuments, metadataFile))
            {
                return false;
            }

            // After the transforms, so Warnings that they added are logged too, and before
            // writing, so no Warning element reaches the output.
            LogWarnings(allDocuments);

            if (writer != null)
            {
                // The binary covers the objects of every document, generated ones included.
                WriteBinary(GetObjects(allDocuments), writer, changeListNumber, nameTableFilePath);
            }
            else
            {
                foreach (DocumentEntry document in allDocuments)
                {
                    // With no writer, every document, generated ones included, is saved to its
                    // TransformedXmlPath.
                    document.Document.Save(document.TransformedXmlPath);
                }
            }
            return m_log.ErrorCount == errorCount;
        }

        private static List<XElement> GetObjects(IEnumerable<DocumentEntry> documents)
        {
            // The objects are each root's direct children, in document order and then element
            // order.
            return documents.SelectMany(d => d.Document.Root.Elements()).ToList();
        }

        private static string GetObjectName(XElement element)
        {
            // Falls back to the element name, for use in messages.
            return (string)element.Attribute(NAME_ATTRIBUTE) ?? element.Name.LocalName;
        }

        /// <summary>
        /// An object with a template attribute takes each field that it lacks from that template.
        /// </summary>
        private void ApplyTemplates(List<DocumentEntry> documents)
        {
            foreach (XElement element in GetObjects(documents).Where(e => e.Attribute(TEMPLATE_ATTRIBUTE) != null))
            {
                string templateName = element.Attribute(TEMPLATE_ATTRIBUTE).Value;
                XElement template;
                if (!m_templates.TryGetValue(templateName, out template))
                {
                    m_log.Error("{0}: template \"{1}\" was not found", GetObjectName(element), templateName);
                    continue;
                }
                // Copies each template field that the object lacks by element name: a template
                // with Volume and Pitch on an object that has Volume adds only a copy of Pitch,
                // and copying leaves the template intact for the next object.
                element.Add(template.Elements().Where(field => element.Element(field.Name) == null).Select(field => new XElement(field)));
            }
        }

        /// <summary>
        /// Runs the metadata file's generators in order; each one's objects join the documents, to
        /// be saved as "&lt;generator class name&gt;.xml" under the transformed XML path.
        /// </summary>
        private bool RunGenerators(List<DocumentEntry> documents, audMetadataFile metadataFile)
        {
            foreach (audMetadataPlugin plugin in metadataFile.Generators)
            {
                // Created by name through the reflector; null means it was not found, which
                // Initialise checks.
                IGenerator generator = m_reflector.CreateGenerator(plugin.Name);
                if (!Initialise("Generator", plugin, generator, () => generator.Init(m_log, m_workingPath, m_projectSettings, m_typeDefinitions, plugin.Args)))
                {
                    return false;
                }

                // Without an Input, the generator sees every object so far, those from earlier
                // generators included; they are already parented, so LINQ to XML copies them into
                // the new document, and the generator's changes don't reach the originals.
                XDocument input = string.IsNullOrEmpty(plugin.Input) ? new XDocument(new XElement(OBJECTS_ELEMENT_NAME, GetObjects(documents))) : XDocument.Load(plugin.Input);
                XDocument output = generator.Generate(m_log, input);
                // Shut down right after Generate, before its output is used.
                generator.Shutdown();

                if (output != null)
                {
                    // Plain concatenation, so the working directory and TransformedXmlPath need
                    // trailing separators: "work/" + "out/" + "MyGenerator" + ".xml".
                    string path = m_workingDirectory + metadataFile.TransformedXmlPath + generator.GetType().Name + XML_EXTENSION;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // The generated document joins the list, so later generators and every
                    // transformer see its objects; a null output adds nothing.
                    documents.Add(new DocumentEntry(plugin.Name, output) { TransformedXmlPath = path });
                }
            }
            return true;
        }

        /// <summary>
        /// Runs each of the metadata file's transformers over every object whose type is, or
        /// inherits from, a type that the transformer's CanTransform attributes name.
        /// </summary>
        private bool RunTransformers(List<DocumentEntry> documents, audMetadataFile metadataFile)
        {
            foreach (audMetadataPlugin plugin in metadataFile.Transformers)
            {
                ITransformer transformer = m_reflector.CreateTransformer(plugin.Name);
                if (!Initialise("Transformer", plugin, transformer, () => transformer.Init(m_log, plugin.Args)))
                {
                    return false;
                }

                // Type names come from the transformer's CanTransform attributes, inherited ones
                // included.
                string[] typeNames = transformer.GetType().GetCustomAttributes<CanTransformAttribute>(true).Select(a => a.TypeName).ToArray();
                // GetObjects builds a list first, so removing or replacing elements inside the
                // loop doesn't disturb it.
                foreach (XElement element in GetObjects(documents))
                {
                    TypeDefinition typeDefinition = m_typeDefinitions.FindTypeDefinition(element.Name.LocalName);
                    // IsA covers inheritance; an object of unknown type is never transformed.
                    if (typeDefinition == null || !typeNames.Any(typeDefinition.IsA))
                    {
                        continue;
                    }

                    TransformResult result = transformer.Transform(m_log, element);
                    // A null result rejects the object: it is logged as an error and removed, so
                    // it isn't compiled; a result with a null Result leaves the object as it was.
                    if (result == null)
                    {
                        m_log.Error("{0}: {1} rejected the object", GetObjectName(element), plugin.Name);
                        element.Remove();
                    }
                    else if (result.Result != null)
                    {
                        element.ReplaceWith(result.Result);
                    }
                }
                // Shut down only after every object has been offered, and never for a transformer
                // whose Init failed.
                transformer.Shutdown();
            }
            return true;
        }

        /// <summary>
        /// False, with an error logged, where the plug-in was not found or its Init failed.
        /// </summary>
        private bool Initialise(string kind, audMetadataPlugin plugin, object instance, Func<bool> init)
        {
            if (instance == null)
            {
                m_log.Error("{0} \"{1}\" was not found", kind, plugin.Name);
                return false;
            }
            // Init is passed as a lambda so that it runs only once the instance is known to exist.
            if (!init())
            {
                m_log.Error("{0} \"{1}\" failed to initialise", kind, plugin.Name);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Logs every Warning element as a warning of its object (a Warning outside any object stands
        /// alone) and takes it out of the compile.
        /// </summary>
        private void LogWarnings(List<DocumentEntry> documents)
        {
            foreach (XElement element in GetObjects(documents))
            {
                // ToList first, because removing a Warning during the walk would disturb the
                // enumeration; DescendantsAndSelf also finds a Warning that is itself a top-level
                // object.
                foreach (XElement warning in element.DescendantsAndSelf(WARNING_ELEMENT_NAME).ToList())
                {
                    // A Warning inside object Foo with the text "too loud" logs "Foo: too loud".
                    m_log.Warning("{0}", warning == element ? warning.Value : GetObjectName(element) + ": " + warning.Value);
                    warning.Remove();
                }
            }
        }
    }
}
