namespace rage.AMPCompiler
{
    /// <summary>
    /// Copies one signal to each reader: output 0 keeps the input's buffer and each further output
    /// gets its own. Only the outputs in use are written.
    /// </summary>
    class Copy : InsertedModule
    {
        // As many as an instruction word can count.
        public override int NumOutputs { get { return 15; } }

        public override bool ShouldSerializeOutput(int index)
        {
            return this.Outputs[index].OutputDestinations.Count > 0;
        }

        public override IntermediateOpcodes Instruction
        {
            get { return IntermediateOpcodes.COPY; }
        }
    }
}
