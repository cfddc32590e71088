/*
 * Holds the open logging contexts, each a type and a name, where the last one opened is the first
 * one closed.
 */
using System.Collections.Generic;

namespace rage.ToolLib.Logging
{
    public class ContextStack
    {
        private readonly Stack<KeyValuePair<ContextType, string>> m_contexts = new Stack<KeyValuePair<ContextType, string>>();

        public int Count { get { return m_contexts.Count; } }

        public void Push(ContextType type, string name)
        {
            m_contexts.Push(new KeyValuePair<ContextType, string>(type, name));
        }

        public void Pop()
        {
            // Stack.Pop throws when no context is open.
            m_contexts.Pop();
        }
    }
}
