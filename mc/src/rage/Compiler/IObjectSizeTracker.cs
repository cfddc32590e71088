using System.Collections.Generic;

namespace rage.Compiler
{
    /// <summary>
    /// The type and compiled size of each object of one metadata type, in object order.
    /// </summary>
    public interface IObjectSizeTracker
    {
        IList<(string ObjectName, string TypeName, uint Size)> Objects { get; }
        void Add(string objectName, string typeName, uint size);
    }
}
