namespace rage.AMPCompiler
{
    /// <summary>
    /// What the runtime provides a synth: buffers, registers, constants and input variables.
    /// </summary>
    class RuntimeContext
    {
        public readonly ResourcePool BufferPool = new ResourcePool();
        public readonly ResourcePool RegisterPool = new ResourcePool();
        public readonly ConstantAllocator ConstantAllocator = new ConstantAllocator();
        public readonly InputVariables InputVariables = new InputVariables();
    }
}
