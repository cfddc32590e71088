namespace rage.AMPCompiler
{
    /// <summary>
    /// Samples a buffer into a register, for an input that takes one value.
    /// </summary>
    class SampleBuffer : InsertedModule
    {
        public override PinState GetInputState(int index)
        {
            return PinState.Dynamic;
        }

        public override PinState GetOutputState(int index)
        {
            return PinState.Static;
        }

        public override IntermediateOpcodes Instruction
        {
            get { return IntermediateOpcodes.SAMPLE; }
        }
    }
}
