using System;

namespace rage.Serialization
{
    /// <summary>
    /// Names the field type that a serializer writes; a field whose type has that type's Name goes
    /// through it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class CanSerializeAttribute : Attribute
    {
        public CanSerializeAttribute(Type type)
        {
            Type = type;
        }

        public Type Type { get; private set; }
    }
}
