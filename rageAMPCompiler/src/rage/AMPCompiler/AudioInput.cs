using System.Xml.Linq;

namespace rage.AMPCompiler
{
    /// <summary>
    /// Reads one of the synth's audio inputs; the static value of its only input is the input's
    /// number, 0 to 7.
    /// </summary>
    class AudioInput : ModuleInstance
    {
        public AudioInput(XElement element) : base(element) { }

        public override int NumInputs { get { return 1; } }
        public override int NumOutputs { get { return 1; } }
        public override int NumFields { get { return 0; } }

        public override PinFormat GetOutputFormat(int index)
        {
            return PinFormat.Signal;
        }

        public override PinState GetOutputState(int index)
        {
            return PinState.Dynamic;
        }

        public override bool ShouldSerializeInput(int index)
        {
            return false;
        }

        public override IntermediateOpcodes Instruction
        {
            get { return IntermediateOpcodes.READ_INPUT_0 + (int)this.Inputs[0].StaticValue; }
        }
    }
}
