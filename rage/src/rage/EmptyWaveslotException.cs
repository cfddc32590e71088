using System;

namespace rage
{
    /// <summary>
    /// No Loadable of a wave slot yielded a bank.
    /// </summary>
    public class EmptyWaveslotException : Exception
    {
        public EmptyWaveslotException() : base("Wave slot has no loadable banks")
        {
        }
    }
}
