using System.Xml.Linq;

namespace rage.AMPCompiler
{
    /// <summary>
    /// One of the synth's audio outputs: the buffer its input reads is written as an output of the
    /// CompiledSynth, and it has no operation of its own.
    /// </summary>
    class AudioOutput : ModuleInstance
    {
        public AudioOutput(XElement element) : base(element) { }

        public override int NumInputs { get { return 1; } }
        public override int NumOutputs { get { return 0; } }
        public override int NumFields { get { return 0; } }

        public override PinFormat GetInputFormat(int index)
        {
            return PinFormat.Signal;
        }

        public override PinState GetInputState(int index)
        {
            return PinState.Dynamic;
        }

        /// <summary>
        /// Its input's buffer is the synth's output, so it is never handed back to the pool.
        /// </summary>
        public override void AllocateBuffers(RuntimeContext context)
        {
        }

        public override IntermediateOpcodes Instruction
        {
            get { return IntermediateOpcodes.INVALID; }
        }
    }
}
