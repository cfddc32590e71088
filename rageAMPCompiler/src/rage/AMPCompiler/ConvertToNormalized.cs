namespace rage.AMPCompiler
{
    /// <summary>
    /// Converts a value or a buffer to Normalized (0..1).
    /// </summary>
    class ConvertToNormalized : InsertedModule
    {
        public override PinFormat GetOutputFormat(int index)
        {
            return PinFormat.Normalized;
        }

        public override IntermediateOpcodes Instruction
        {
            get { return IntermediateOpcodes.CONVERT_TO_NORMALIZED; }
        }
    }
}
