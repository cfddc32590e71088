namespace rage.AMPCompiler
{
    /// <summary>
    /// The modules that the passes insert between an output and its readers: one input, of any
    /// format and state, passed on to the outputs in the same format and state unless the module
    /// says otherwise.
    /// </summary>
    abstract class InsertedModule : ModuleInstance
    {
        public override int NumInputs { get { return 1; } }
        public override int NumOutputs { get { return 1; } }
        public override int NumFields { get { return 0; } }

        public override PinFormat GetInputFormat(int index)
        {
            return PinFormat.Either;
        }

        public override PinFormat GetOutputFormat(int index)
        {
            return PinFormat.Either;
        }

        public override PinState GetInputState(int index)
        {
            return PinState.Either;
        }

        public override PinState GetOutputState(int index)
        {
            return PinState.Either;
        }
    }
}
