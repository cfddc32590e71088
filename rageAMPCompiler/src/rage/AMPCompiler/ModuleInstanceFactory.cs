using System;
using System.Xml.Linq;

namespace rage.AMPCompiler
{
    /// <summary>
    /// Makes a module from its XML: Type names a ModuleInstance class of this namespace, built
    /// from the element.
    /// </summary>
    class ModuleInstanceFactory
    {
        public ModuleInstance Create(XElement element)
        {
            string typeName = element.Element("Type").Value;
            Type type = typeof(ModuleInstance).Assembly.GetType(typeof(ModuleInstance).Namespace + "." + typeName);
            if (type == null)
            {
                throw new InvalidOperationException("Unknown module type " + typeName);
            }
            return (ModuleInstance)Activator.CreateInstance(type, element);
        }
    }
}
