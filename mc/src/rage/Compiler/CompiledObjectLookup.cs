using System.Collections.Generic;
using rage.ToolLib.Writer;

namespace rage.Compiler
{
    /// <summary>
    /// The binaryheader lookup table: each compiled object's name hash and its offset in the data,
    /// in object order.
    /// </summary>
    public class CompiledObjectLookup
    {
        private readonly List<KeyValuePair<uint, uint>> m_entries = new List<KeyValuePair<uint, uint>>();

        public void Clear()
        {
            m_entries.Clear();
        }

        public void Add(uint nameHash, uint offset)
        {
            m_entries.Add(new KeyValuePair<uint, uint>(nameHash, offset));
        }

        public void Write(IWriter writer)
        {
            foreach (KeyValuePair<uint, uint> entry in m_entries)
            {
                writer.Write(entry.Key);
                writer.Write(entry.Value);
            }
        }
    }
}
