using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using rage.Generator;
using rage.Serialization;
using rage.ToolLib.Logging;
using rage.Transform;

namespace rage.Reflection
{
    /// <summary>
    /// Loads every assembly on the JIT paths and creates the plug-ins found in them.
    /// </summary>
    public class Reflector : IReflector
    {
        private const string DLL_SEARCH_PATTERN = "*.dll";

        private readonly List<Type> m_types = new List<Type>();
        private readonly Dictionary<string, ISerializer> m_serializers = new Dictionary<string, ISerializer>();

        public Reflector(ILog log, string[] jitPaths)
        {
            if (jitPaths == null)
            {
                return;
            }

            foreach (string path in jitPaths)
            {
                foreach (string file in Directory.GetFiles(path, DLL_SEARCH_PATTERN))
                {
                    log.Information("Loading assembly {0}", file);
                    m_types.AddRange(Load(file).GetTypes());
                }
            }
        }

        public ITransformer CreateTransformer(string className)
        {
            return Create<ITransformer>(t => t.FullName == className || t.Name == className);
        }

        public IGenerator CreateGenerator(string className)
        {
            return Create<IGenerator>(t => t.FullName == className || t.Name == className);
        }

        /// <summary>
        /// One serializer a type name for the whole run, as every field of that type is written
        /// alike; creating one may read its settings from disk.
        /// </summary>
        public ISerializer FindSerializer(string typeName)
        {
            ISerializer serializer;
            if (!m_serializers.TryGetValue(typeName, out serializer))
            {
                serializer = Create<ISerializer>(t => t.GetCustomAttributes<CanSerializeAttribute>(true).Any(a => a.Type.Name == typeName));
                m_serializers.Add(typeName, serializer);
            }
            return serializer;
        }

        /// <summary>
        /// An assembly that is already loaded (rage.dll, mc.dll) is used as it is, so that the
        /// plug-ins and mc share its types.
        /// </summary>
        private static Assembly Load(string file)
        {
            string name = AssemblyName.GetAssemblyName(file).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(file);
        }

        private T Create<T>(Func<Type, bool> match) where T : class
        {
            Type type = m_types.FirstOrDefault(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract && match(t));
            return type == null ? null : (T)Activator.CreateInstance(type);
        }
    }
}
