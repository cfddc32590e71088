using System;

namespace rage
{
    /// <summary>
    /// A Loadable names nothing of its type in the built waves.
    /// </summary>
    public class WaveSlotAssociationException : Exception
    {
        public WaveSlotAssociationException(string message) : base(message)
        {
        }
    }
}
