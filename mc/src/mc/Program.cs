/*
 * Parses the command line, sets up console and optional file or XML logging, loads audio project
 * settings for one platform, and then either generates code or compiles metadata for each
 * requested metadata type. Main first writes the raw arguments to a temp log and hooks an
 * assembly-resolve handler that probes directories listed in the project settings. It then changes
 * the process directory to the sound XML folder so that later relative file IO resolves there.
 * Compilation builds a fresh MetaDataCompiler per type and writes either binary files or
 * transformed XML copies, followed by a size summary for that type. Exceptions raised during the
 * project work are written to both the output log and the temp log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using rage;
using rage.CodeGeneration;
using rage.Compiler;
using rage.Reflection;
using rage.ToolLib;
using rage.ToolLib.Logging;
using rage.ToolLib.Writer;

namespace mc
{
    class Program
    {
        const string CONFIG_PATH = "config/";
        const string COMPILER_NAME = "RAGE Audio Metadata Compiler";
        const string FORMAT_COMPILER_VERSION = "v{0}";
        const string CODE_GENERATION_SUCCEEDED = "Code Generation Successful.";
        const string CODE_GENERATION_FAILED = "Code Generation Failed!";
        const string COMPILATION_SUCCEEDED = "Compilation Successful.";
        const string COMPILATION_FAILED = "Compilation Failed!";
        const string FORMAT_FINISHED = "\nFinished. See \"{0}\" for detailed log.";
        const string FORMAT_COMPILING_METADATA_TO = "Compiling metadata to: {0}";
        const string FORMAT_TRANSFORMING_METADATA_TO = "Transforming metadata to: {0}";
        const string LOG_ROOT_ELEMENT_NAME = "MetadataCompilerOutput";
        const string DLL_EXTENSION = ".dll";

        /// <summary>
        /// Null until Main fills it from the project settings, and OnAssemblyResolve reads it, so
        /// while it is null the handler resolves nothing. Each entry is WorkingPath joined to a
        /// configured path by plain string concatenation, so WorkingPath is expected to end with a
        /// separator.
        /// </summary>
        static string[] ms_jitPaths = null;

        static int Main(string[] args)
        {
            try
            {
                // The file is deleted so each run starts fresh, and AppendText then recreates it.
                // The arguments are written before parsing, so a command line that fails to parse
                // is still recorded.
                string logTempPath = Path.Combine(Path.GetTempPath(), @"MetaDataCompilerLog.txt");
                if (File.Exists(logTempPath))
                    File.Delete(logTempPath);

                using (StreamWriter sw = File.AppendText(logTempPath))
                    sw.WriteLine("Metadata compiler arguments: " + String.Join(" ", args));

                // Registered before any project assemblies are loaded and removed in the finally
                // block, so the handler does not outlive Main even when an exception escapes.
                AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;

                // setup logging
                using (ConsoleLogWriter logWriter = new ConsoleLogWriter())
                {
                    using (TextLog log = new TextLog(logWriter, new ContextStack())
                        {
                            Verbosity = LogVerbosity.Normal,
                        })
                    {
                        // parse command line args
                        ICmdLineArgs cmdLineArgs = new CmdLineArgs(log);
                        // A parse failure is the only path that returns -1. Compilation failures
                        // and caught exceptions still reach the final return 0.
                        if (!cmdLineArgs.Parse(args))
                        {
                            return -1;
                        }

                        if (cmdLineArgs.HelpRequested)
                        {
                            return 0;
                        }

                        // The name and version always go to the console log. They are repeated
                        // into outputLog only when it writes to a file, because otherwise
                        // outputLog also writes to the console and would print them twice.
                        log.WriteFormatted(COMPILER_NAME);

                        string compilerVersion = String.Format(FORMAT_COMPILER_VERSION, System.Reflection.Assembly.GetEntryAssembly().GetName().Version);
                        log.WriteFormatted(compilerVersion);

                        bool loggingToFile;
                        // The file writer is created first and disposed last, so the log built on
                        // it can flush into it while it is disposed.
                        using (ILogWriter logFileWriter = CreateLogWriter(cmdLineArgs.LogFile, out loggingToFile))
                        {
                            using (ILog outputLog = CreateLog(cmdLineArgs.LogFormat, logFileWriter))
                            {
                                if (loggingToFile)
                                {
                                    outputLog.WriteFormatted(COMPILER_NAME);
                                    outputLog.WriteFormatted(compilerVersion);
                                }

                                outputLog.Verbosity = cmdLineArgs.LogVerbosity;

                                // get our settings
                                audProjectSettings projectSettings = new audProjectSettings(cmdLineArgs.WorkingPath + cmdLineArgs.Project);
                                projectSettings.SetCurrentPlatformByTag(cmdLineArgs.Platform);

                                try
                                {
                                    // show the project we are compiling
                                    outputLog.PushContext(ContextType.Global, projectSettings.GetProjectName());

                                    // The static field is filled before the Reflector is
                                    // constructed, so any assembly the reflector loads from then
                                    // on can be found by OnAssemblyResolve in these directories.
                                    string[] jitPaths = projectSettings.MetadataCompilerJitPaths;
                                    if(jitPaths != null)
                                    {
                                        int numJitPaths = jitPaths.Length;
                                        ms_jitPaths = new string[numJitPaths];

                                        for (int i = 0; i < numJitPaths; ++i)
                                        {
                                            ms_jitPaths[i] = cmdLineArgs.WorkingPath + jitPaths[i];
                                        }
                                    }

                                    IReflector reflector = new Reflector(outputLog, ms_jitPaths);


                                    // GetFullPath turns the concatenated path into an absolute
                                    // one. This path is then used both as the process directory
                                    // and as the prefix for document and output folders.
                                    string workingDirectory = Path.GetFullPath(cmdLineArgs.WorkingPath + projectSettings.GetSoundXmlPath());
                                    SetCurrentDirectory(outputLog, workingDirectory);

                                    // CodeOutput chooses exactly one mode per run: generating
                                    // code, or compiling or transforming metadata.
                                    if (cmdLineArgs.CodeOutput)
                                    {
                                        GenerateCode(outputLog, reflector, cmdLineArgs, projectSettings, workingDirectory);
                                    }
                                    else
                                    {
                                        Compile(outputLog, workingDirectory, reflector, cmdLineArgs, projectSettings);
                                    }
                                } // try
                                catch (Exception ex)
                                {
                                    // The message is also appended to the temp file, because
                                    // outputLog may write only to the console or to a user-chosen
                                    // file.
                                    outputLog.Exception(ex);

                                    // try to make sure the error shows up in the log text file
                                    using (StreamWriter sw = File.AppendText(logTempPath))
                                        sw.WriteLine(ex.Message);
                                }
                            } // using
                        } // using

                        // show a message that prompts the user to view the log file
                        if (loggingToFile)
                        {
                            log.WriteFormatted(FORMAT_FINISHED, cmdLineArgs.LogFile);
                        }
                    } // using
                } // using
            }
            finally
            {
                AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve;
            }
            return 0;
        }

        static System.Reflection.Assembly OnAssemblyResolve(Object sender, ResolveEventArgs args)
        {
            if (ms_jitPaths != null)
            {
                System.Reflection.AssemblyName reqAsmName = new System.Reflection.AssemblyName(args.Name);

                foreach (string path in ms_jitPaths)
                {
                    string candidateAsm = Path.Combine(path, reqAsmName.Name + DLL_EXTENSION);
                    if (File.Exists(candidateAsm))
                    {
                        // this should be extremely fast after the following call, so no need to cache
                        return System.Reflection.Assembly.LoadFile(candidateAsm);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// If any requested type name is unknown, nothing is compiled. Otherwise the output config
        /// folder is created once, and then each type gets its own ObjectSizeTracker, so the
        /// summary written after a type covers only that type.
        /// </summary>
        static void Compile(ILog log, string workingDirectory, IReflector reflector, ICmdLineArgs cmdLineArgs, audProjectSettings projectSettings)
        {
            IEnumerable<audMetadataType> metaDataTypes = GetMetaDataTypes(log, projectSettings, cmdLineArgs.MetaData);

            if (metaDataTypes == null)
            {
                log.WriteFormatted(COMPILATION_FAILED);
                log.PopContext();
            }
            else
            {
                // build our output path
                BuildOutputPath(cmdLineArgs.WorkingPath, projectSettings);

                foreach (audMetadataType metaDataType in metaDataTypes)
                {
                    log.PushContext(ContextType.MetaDataType, metaDataType.TypeNotUpper);

                    //
                    // a seperate summary per metadata type
                    //
                    ObjectSizeTracker objectSizeTracker = new ObjectSizeTracker();

                    CompileHelper(log, workingDirectory, reflector, cmdLineArgs, projectSettings, objectSizeTracker, metaDataType, cmdLineArgs.RuntimeMode);  
 
                    // The type context is popped before the summary, so the summary is written
                    // outside it. ResetLogCounts then starts the next type's error and warning
                    // counts from zero.
                    log.PopContext();

                    WriteSummary(log, objectSizeTracker, cmdLineArgs.LogFormat);

                    log.ResetLogCounts();
                }
            }
        }

        /// <summary>
        /// A new StringTable and CompiledObjectLookup are created per call, so strings and compiled
        /// objects are not shared between metadata types. If the templates or type definitions fail
        /// to load, no files are compiled and only the failure message is logged.
        /// </summary>
        private static void CompileHelper(ILog log, string workingDirectory, IReflector reflector, ICmdLineArgs cmdLineArgs, audProjectSettings projectSettings, ObjectSizeTracker objectSizeTracker, audMetadataType metadataType, rage.Enums.EnumRuntimeMode runtimeMode)
        {
            // setup
            MetaDataCompiler metaDataCompiler = new MetaDataCompiler(log, cmdLineArgs.WorkingPath, workingDirectory, projectSettings, reflector, objectSizeTracker, new StringTable(), new CompiledObjectLookup(), cmdLineArgs.CompileMode);

            if (metaDataCompiler.LoadTypeDefinitionsAndTemplates(metadataType.TemplatePath, metadataType.ObjectDefinitions))
            {
                uint changeListNumber = 0;

                // An empty change list number leaves 0. An unparsable or negative value such as
                // "abc" or "-1" logs an error, but TryParse leaves 0 and compilation still goes
                // ahead, whereas "12345" yields 12345.
                if (!String.IsNullOrEmpty(cmdLineArgs.ChangeListNumber))
                {
                    if (!UInt32.TryParse(cmdLineArgs.ChangeListNumber, out changeListNumber))
                    {
                        log.Error("Failed to parse change list number: " + cmdLineArgs.ChangeListNumber);
                    }
                }

                bool result = CompileMetaDataFiles(log, metaDataCompiler, projectSettings, metadataType, workingDirectory, cmdLineArgs.WorkingPath, cmdLineArgs.CompileMode, changeListNumber, runtimeMode);

                log.WriteFormatted(result ? COMPILATION_SUCCEEDED : COMPILATION_FAILED);
            }

            else
            {
                log.WriteFormatted(COMPILATION_FAILED);
            }
        }

        private static void WriteSummary(ILog log, IObjectSizeTracker objectSizeTracker, LogOutputFormat logFormat)
        {
            Summary summary = new Summary(log, objectSizeTracker, logFormat);
            summary.Write();
        }

        /// <summary>
        /// This mirrors Compile's per-type loop but creates no output folder. Each type gets a
        /// fresh generator, object lookup and string table, and its own context push, pop and count
        /// reset.
        /// </summary>
        static void GenerateCode(ILog log, IReflector reflector, ICmdLineArgs cmdLineArgs, audProjectSettings projectSettings, string workingDirectory)
        {
            IEnumerable<audMetadataType> metaDataTypes = GetMetaDataTypes(log, projectSettings, cmdLineArgs.MetaData);

            if (metaDataTypes == null)
            {
                log.WriteFormatted(COMPILATION_FAILED);
                log.PopContext();
            }
            else
            {
                foreach (audMetadataType metaDataType in metaDataTypes)
                {
                    log.PushContext(ContextType.MetaDataType, metaDataType.TypeNotUpper);

                    MetaDataCodeGenerator codeGenerator = new MetaDataCodeGenerator(log, reflector, projectSettings);

                    if (codeGenerator.LoadTypeDefinitions(metaDataType, new CompiledObjectLookup(), new StringTable(), workingDirectory))
                    {
                        // Both the soft root and the namespace are derived per type, from
                        // command-line values combined with the type.
                        string softRootPath = cmdLineArgs.WorkingPath + cmdLineArgs.SoftRoot;
                        string @namespace = MetaDataUtility.GetNamespace(cmdLineArgs.Namespace, metaDataType);

                        log.WriteFormatted(codeGenerator.GenerateCode(metaDataType, softRootPath, @namespace) ? CODE_GENERATION_SUCCEEDED : CODE_GENERATION_FAILED);
                    }

                    else
                    {
                        log.WriteFormatted(CODE_GENERATION_FAILED);
                    }

                    log.PopContext();

                    log.ResetLogCounts();

                    // The two blank lines visually separate the output of consecutive metadata
                    // types.
                    log.Write(String.Empty);
                    log.Write(String.Empty);
                }

            }
        }

        /// <summary>
        /// The folder is WorkingPath, then the current platform's BuildOutput, then "config/",
        /// joined by concatenation. CreateDirectory also creates any missing parent folders.
        /// </summary>
        static void BuildOutputPath(string workingPath, audProjectSettings projectSettings)
        {
            string outputPath = workingPath + projectSettings.GetCurrentPlatform().BuildOutput + CONFIG_PATH;

            if (!Directory.Exists(outputPath))
            {
                Directory.CreateDirectory(outputPath);
            }
        }

        /// <summary>
        /// The metadata argument is split on commas with empty entries kept, and each name is
        /// trimmed. For example, "Sounds, Curves" looks up "Sounds" and "Curves", while "A,,B"
        /// looks up an empty name. The first name that is not found logs an error and returns null,
        /// discarding any types already found.
        /// </summary>
        static IEnumerable<audMetadataType> GetMetaDataTypes(ILog log, audProjectSettings projectSettings, string metaData)
        {
            string[] names = metaData.Split(new string[] { "," }, StringSplitOptions.None);

            audMetadataType[] types = new audMetadataType[names.Length];

            for (int i = 0; i < names.Length; ++i)
            {
                audMetadataType type = MetaDataUtility.GetMetaDataType(names[i].Trim(), projectSettings);

                if (type == null)
                {
                    log.Error("Metadata type \"{0}\" was not found in the project settings file.", names[i].Trim());
                    return null;
                }

                types[i] = type;
            }

            return types;
        }

        /// <summary>
        /// The current directory is process-wide, so it affects every later relative path,
        /// including any used by other code that runs in this process.
        /// </summary>
        static void SetCurrentDirectory(ILog log, string workingDirectory)
        {
            // NOTE: this is so we can use relative path names when doing our file IO
            Directory.SetCurrentDirectory(workingDirectory);

            log.WriteFormatted("Current Directory = {0}", workingDirectory);
        }

        /// <summary>
        /// Picks the project's metadata file entries whose Type equals the type name, ignoring
        /// case, and loads each entry's documents from workingDirectory plus DataPath. Binary and
        /// BinaryHeader modes write a binary file per entry, and any other mode writes transformed
        /// XML copies. The first failed Compile returns false and skips the remaining entries. If
        /// every entry succeeds, or no entry matches, the method returns true.
        /// </summary>
        static bool CompileMetaDataFiles(ILog log, IMetaDataCompiler metaDataCompiler, audProjectSettings projectSettings, audMetadataType metaDataType, string workingDirectory, string workingPath, CompilationMode compilationMode, uint changeListNumber, rage.Enums.EnumRuntimeMode runtimeMode)
        {
            IEnumerable<audMetadataFile> files = projectSettings.GetMetadataSettings().Where(x => String.Compare(x.Type, metaDataType.TypeNotUpper, true) == 0);

            foreach (audMetadataFile f in files)
            {
                string documentFolderPath = workingDirectory + f.DataPath;

                List<DocumentEntry> documents = Utility.LoadDocuments(log, documentFolderPath);

                if (compilationMode == CompilationMode.BinaryHeader || compilationMode == CompilationMode.Binary)
                {
                    // The name is built in order: the resolved path, then the version when
                    // side-by-side versioning is on and the version is nonzero, then ".rel" in
                    // release mode. For example, "sounds.dat" with version 12 in release mode
                    // gives "sounds.dat12.rel", and its name table is
                    // "sounds.dat12.rel.NAMETABLE".
                    string outputFilePath = workingPath + projectSettings.ResolvePath(f.OutputFile);

                    if (metaDataType.SideBySideVersioning && metaDataCompiler.Version != 0)
                        outputFilePath += metaDataCompiler.Version;

                    if (runtimeMode == rage.Enums.EnumRuntimeMode.RELEASE)
                        outputFilePath += ".rel";

                    string outputNameTableFilePath = outputFilePath + ".NAMETABLE";

                    log.WriteFormatted(FORMAT_COMPILING_METADATA_TO, outputFilePath);

                    // File.Create overwrites any existing output file. The project setting decides
                    // whether values are written big-endian, and the using block ends the writer's
                    // scope even when returning false.
                    using (IWriter writer = new rage.ToolLib.Writer.BinaryWriter(File.Create(outputFilePath), projectSettings.IsBigEndian()))
                    {
                        if (!metaDataCompiler.Compile(documents, writer, f, changeListNumber, runtimeMode, outputNameTableFilePath, false))
                        {
                            return false;
                        }
                    }

                    log.Write(String.Empty);
                }

                else
                {
                    log.WriteFormatted(FORMAT_TRANSFORMING_METADATA_TO, workingDirectory + f.TransformedXmlPath);

                    // Compute destination file paths
                    // Example source document: c:\workingpath\data\xml\Config\MONO\foo.xml
                    // Example destination document: c:\workingpath\xml_temp\Config\MONO\foo.xml
                    foreach (var document in documents)
                    {
                        // Replace removes every occurrence of the source folder path from the
                        // document path, leaving the part relative to that folder, which is then
                        // placed under workingDirectory plus TransformedXmlPath. The destination
                        // folder is created beforehand so the file can be written there.
                        string destinationPath = workingDirectory + f.TransformedXmlPath + document.DocumentPath.Replace(documentFolderPath, String.Empty);
                        string dir = Path.GetDirectoryName(destinationPath);
                        if (!Directory.Exists(dir))
                        {
                            Directory.CreateDirectory(dir);
                        }

                        document.TransformedXmlPath = destinationPath;
                    }

                    // No writer and no name table path are passed in this mode, so the
                    // per-document TransformedXmlPath values set above are the only output
                    // locations given to the compiler.
                    if (!metaDataCompiler.Compile(documents, null, f, changeListNumber, runtimeMode, null, false))
                    {
                        return false;
                    }
                }
            }

            return true;
        }        

        /// <summary>
        /// Text and Xml each get a new ContextStack, and Xml also names the root element. Any other
        /// format value leaves the result null.
        /// </summary>
        static ILog CreateLog(LogOutputFormat format, ILogWriter logWriter)
        {
            ILog outputLog = null;

            switch (format)
            {
                case LogOutputFormat.Text:
                    outputLog = new TextLog(logWriter, new ContextStack());
                    break;
                case LogOutputFormat.Xml:
                    outputLog = new XmlLog(logWriter, new ContextStack(), LOG_ROOT_ELEMENT_NAME);
                    break;
            }

            return outputLog;
        }

        /// <summary>
        /// A null or empty log file name selects the console, and anything else selects a file. The
        /// out flag tells Main whether to repeat the header into the log and whether to print the
        /// closing pointer to the log file.
        /// </summary>
        static ILogWriter CreateLogWriter(string logFile, out bool loggingToFile)
        {
            loggingToFile = !String.IsNullOrEmpty(logFile);

            ILogWriter logWriter;
            if (loggingToFile)
            {
                logWriter = new FileLogWriter(logFile);
            }
            else
            {
                logWriter = new ConsoleLogWriter();
            }

            return logWriter;
        }
    }
}
