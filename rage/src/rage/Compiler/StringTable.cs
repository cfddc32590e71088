using System.Collections;
using System.Collections.Generic;
using rage.ToolLib;

namespace rage.Compiler
{
    /// <summary>
    /// The strings of one compiled file, each once, in the order they were first added.
    /// </summary>
    public class StringTable : IStringTable
    {
        private readonly List<string> m_strings = new List<string>();

        public void Add(Hash hash)
        {
            if (!m_strings.Contains(hash.Value))
            {
                m_strings.Add(hash.Value);
            }
        }

        /// <summary>
        /// -1 where the string was never added.
        /// </summary>
        public int IndexOf(string value)
        {
            return m_strings.IndexOf(value);
        }

        public IEnumerator<string> GetEnumerator()
        {
            return m_strings.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
