using System.Collections.Generic;

namespace rage.AMPCompiler
{
    /// <summary>
    /// Hands out the lowest free id; PeakUsage is the number of ids ever in use at once, which the
    /// runtime must provide.
    /// </summary>
    class ResourcePool
    {
        readonly List<bool> m_InUse = new List<bool>();

        public int PeakUsage
        {
            get { return m_InUse.Count; }
        }

        public int Allocate()
        {
            int id = m_InUse.IndexOf(false);
            if (id == -1)
            {
                id = m_InUse.Count;
                m_InUse.Add(true);
            }
            m_InUse[id] = true;
            return id;
        }

        public void Release(int id)
        {
            m_InUse[id] = false;
        }
    }
}
