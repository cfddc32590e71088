namespace rage.AMPCompiler
{
    /// <summary>
    /// A buffer of the runtime, taken from the RuntimeContext's BufferPool; a module that works in
    /// place hands the same one from its input to its output.
    /// </summary>
    class SynthBuffer
    {
        public readonly int BufferId;

        public SynthBuffer(int bufferId)
        {
            this.BufferId = bufferId;
        }

        public override string ToString()
        {
            return "B" + this.BufferId;
        }
    }
}
