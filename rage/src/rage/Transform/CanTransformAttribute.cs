using System;

namespace rage.Transform
{
    /// <summary>
    /// Names the object type that a transformer takes; objects of types that inherit from it go
    /// through it too.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class CanTransformAttribute : Attribute
    {
        public CanTransformAttribute(string typeName)
        {
            TypeName = typeName;
        }

        public string TypeName { get; private set; }
    }
}
