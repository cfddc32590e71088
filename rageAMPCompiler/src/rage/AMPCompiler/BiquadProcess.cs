namespace rage.AMPCompiler
{
    /// <summary>
    /// Filters a signal in place with the five coefficients on inputs 1 to 5 (a0, a1, a2, b1, b2);
    /// a 4-pole filter runs the section twice.
    /// </summary>
    class BiquadProcess : ModuleInstance
    {
        public bool Is4Pole { get; set; }

        public override int NumInputs { get { return 6; } }
        public override int NumOutputs { get { return 1; } }
        public override int NumFields { get { return 0; } }

        public override PinFormat GetInputFormat(int index)
        {
            return index == 0 ? PinFormat.Signal : PinFormat.Normalized;
        }

        public override PinState GetInputState(int index)
        {
            return index == 0 ? PinState.Dynamic : PinState.Static;
        }

        public override PinFormat GetOutputFormat(int index)
        {
            return PinFormat.Signal;
        }

        public override PinState GetOutputState(int index)
        {
            return PinState.Dynamic;
        }

        public override IntermediateOpcodes Instruction
        {
            get { return this.Is4Pole ? IntermediateOpcodes.BiquadProcess_4Pole : IntermediateOpcodes.BiquadProcess_2Pole; }
        }
    }
}
