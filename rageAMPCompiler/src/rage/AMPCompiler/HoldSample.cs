namespace rage.AMPCompiler
{
    /// <summary>
    /// Holds one value across a buffer, for an input that takes a buffer.
    /// </summary>
    class HoldSample : InsertedModule
    {
        public override PinState GetInputState(int index)
        {
            return PinState.Static;
        }

        public override PinState GetOutputState(int index)
        {
            return PinState.Dynamic;
        }

        public override IntermediateOpcodes Instruction
        {
            get { return IntermediateOpcodes.HOLD; }
        }
    }
}
