namespace rage.AMPCompiler
{
    /// <summary>
    /// The envelope generator's math, with EnvelopeGenerator's inputs in its order; outputs the
    /// envelope (a buffer) and the finished flag, which is written only when something reads it.
    /// Fields: release type (0 linear, 1 exponential) and trigger mode (0 one shot, 1 retrigger,
    /// 2 interruptible).
    /// </summary>
    class EGSimple : ModuleInstance
    {
        static readonly IntermediateOpcodes[] s_Instructions =
        {
            IntermediateOpcodes.ENV_GEN_LIN_OS, IntermediateOpcodes.ENV_GEN_LIN_RET, IntermediateOpcodes.ENV_GEN_LIN_INT,
            IntermediateOpcodes.ENV_GEN_EXP_OS, IntermediateOpcodes.ENV_GEN_EXP_RET, IntermediateOpcodes.ENV_GEN_EXP_INT
        };

        public override int NumInputs { get { return 7; } }
        public override int NumOutputs { get { return 2; } }
        public override int NumFields { get { return 2; } }

        public override PinState GetOutputState(int index)
        {
            return index == 0 ? PinState.Dynamic : PinState.Static;
        }

        public override bool ShouldSerializeOutput(int index)
        {
            return index == 0 || this.Outputs[index].OutputDestinations.Count > 0;
        }

        public override IntermediateOpcodes Instruction
        {
            get { return s_Instructions[(int)m_FieldValues[0] * 3 + (int)m_FieldValues[1]]; }
        }
    }
}
