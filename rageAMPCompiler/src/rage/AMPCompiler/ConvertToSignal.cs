namespace rage.AMPCompiler
{
    /// <summary>
    /// Converts a value or a buffer to Signal (-1..1).
    /// </summary>
    class ConvertToSignal : InsertedModule
    {
        public override PinFormat GetOutputFormat(int index)
        {
            return PinFormat.Signal;
        }

        public override IntermediateOpcodes Instruction
        {
            get { return IntermediateOpcodes.CONVERT_TO_SIGNAL; }
        }
    }
}
