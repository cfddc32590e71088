/*
 * Records a name, type name and size for each object, in the order added, for a summary to read
 * later; duplicate names are kept as separate entries.
 */
using System.Collections.Generic;

namespace rage.Compiler
{
    public class ObjectSizeTracker : IObjectSizeTracker
    {
        public ObjectSizeTracker()
        {
            Objects = new List<(string ObjectName, string TypeName, uint Size)>();
        }

        public IList<(string ObjectName, string TypeName, uint Size)> Objects { get; private set; }

        public void Add(string objectName, string typeName, uint size)
        {
            Objects.Add((objectName, typeName, size));
        }
    }
}
