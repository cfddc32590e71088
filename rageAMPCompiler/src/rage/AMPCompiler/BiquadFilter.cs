using System.Xml.Linq;

namespace rage.AMPCompiler
{
    /// <summary>
    /// A biquad filter: inputs signal, frequency, bandwidth and resonance, output the filtered
    /// signal, field the mode. It expands into BiquadCoefficients and BiquadProcess.
    /// </summary>
    class BiquadFilter : ModuleInstance
    {
        /// <summary>
        /// Every 4-pole mode comes at or after kFirst4PoleMode, the 4-pole low-pass.
        /// </summary>
        public enum BiquadModes
        {
            LowPass2Pole,
            HighPass2Pole,
            BandPass2Pole,
            BandStop2Pole,
            PeakingEQ,
            LowShelf2Pole,
            HighShelf2Pole,
            kFirst4PoleMode,
            HighPass4Pole,
            BandPass4Pole,
            BandStop4Pole,
            LowShelf4Pole,
            HighShelf4Pole
        }

        public BiquadFilter(XElement element) : base(element) { }

        public override int NumInputs { get { return 4; } }
        public override int NumOutputs { get { return 1; } }
        public override int NumFields { get { return 1; } }

        private BiquadModes Mode
        {
            get { return (BiquadModes)(int)m_FieldValues[0]; }
        }

        /// <summary>
        /// The coefficients take frequency, bandwidth and resonance; the process takes the signal
        /// and the five coefficients, and feeds what this module fed.
        /// </summary>
        public override void ExpandBuiltInImplementations(SynthGraph graph)
        {
            BiquadCoefficients coefficients = graph.CreateModuleInstance<BiquadCoefficients>();
            coefficients.Mode = this.Mode;
            BiquadProcess process = graph.CreateModuleInstance<BiquadProcess>();
            process.Is4Pole = this.Mode >= BiquadModes.kFirst4PoleMode;

            for (int index = 0; index < coefficients.NumInputs; index++)
            {
                RewireInput(coefficients.Inputs[index], this.Inputs[index + 1]);
            }
            RewireInput(process.Inputs[0], this.Inputs[0]);
            for (int index = 0; index < coefficients.NumOutputs; index++)
            {
                process.Inputs[index + 1].Connect(coefficients.Outputs[index]);
            }
            RewireOutputs(process.Outputs[0], this.Outputs[0]);
        }

        public override IntermediateOpcodes Instruction
        {
            get { return IntermediateOpcodes.INVALID; }
        }
    }
}
