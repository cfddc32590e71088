namespace rage.AMPCompiler
{
    /// <summary>
    /// Times an envelope's phases: inputs trigger, predelay, attack, decay, hold and release; outputs
    /// the attack, decay, hold and release active flags and the finished flag, each in a register.
    /// </summary>
    class TimedTrigger : ModuleInstance
    {
        public enum TriggerMode
        {
            OneShot,
            Retrigger,
            Interruptible
        }

        public TriggerMode Mode { get; set; }

        public override int NumInputs { get { return 6; } }
        public override int NumOutputs { get { return 5; } }
        public override int NumFields { get { return 0; } }

        public override IntermediateOpcodes Instruction
        {
            get
            {
                switch (this.Mode)
                {
                    case TriggerMode.Retrigger:
                        return IntermediateOpcodes.TIMED_TRIGGER_RET;
                    case TriggerMode.Interruptible:
                        return IntermediateOpcodes.TIMED_TRIGGER_INT;
                }
                return IntermediateOpcodes.TIMED_TRIGGER_OS;
            }
        }
    }
}
