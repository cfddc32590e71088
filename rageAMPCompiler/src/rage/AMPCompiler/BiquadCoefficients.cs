/*
 * Computes the five coefficients of a biquad filter for the mode held in Mode, as a module with
 * three inputs (frequency, bandwidth, resonance) and five coefficient outputs. Instruction picks
 * the runtime opcode for the mode, and ShouldSerializeInput drops whichever input that mode
 * ignores. When none of the three inputs is connected, EvaluateOffline runs ComputeCoefficients on
 * their static values and pushes each result to the destinations of the matching output pin.
 * ComputeCoefficients assumes a fixed 48000 samples per second and applies shared frequency and
 * bandwidth clamps before branching into per-mode formulas.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace rage.AMPCompiler
{
    /// <summary>
    /// Evaluates the coefficients of a Biquad filter algorithmically.  These can be used
    /// for static or dynamic coefficients.
    /// </summary>
    class BiquadCoefficients : ModuleInstance
    {
        /// <summary>
        /// Describes a set of coefficients that should be applied to a Biquad filter.
        /// </summary>
        private struct BiquadCoefficientValues
        {
            /// <summary>
            /// a0 to a2 are the numerator terms and b1, b2 the denominator terms. The leading
            /// denominator term is not stored: each branch either divides everything by it or
            /// builds the set already scaled by it.
            /// </summary>
            public double a0;
            public double a1;
            public double a2;
            public double b1;
            public double b2;
        }

        #region Parameters

            /// <summary>
            /// The order sets each input's pin index: Frequency 0, Bandwidth 1, Resonance 2.
            /// NumInputs is last, so it equals the count, 3. EvaluateOffline reads Inputs[0..2] by
            /// these positions.
            /// </summary>
            private enum InputIds
            {
                Frequency = 0,
                Bandwidth,
                Resonance,
                NumInputs
            };

            /// <summary>
            /// Positions 0 to 4 match the struct fields of the same names, and EvaluateOffline
            /// pushes them to Outputs[0] to Outputs[4]. NumOutputs gives 5.
            /// </summary>
            private enum OutputIds
            {
                a0 = 0,
                a1,
                a2,
                b1,
                b2,
                NumOutputs,
            };
        #endregion

        #region Construction
        public BiquadCoefficients(XElement element) : base(element) { }

        public BiquadCoefficients() : base() { }
        #endregion

        #region Pin Exploration
        private static Int32 InputIndex(InputIds input) { return (Int32)input; }
        private static Int32 OutputIndex(OutputIds output) { return (Int32)output; }

        public override int NumInputs { get { return InputIndex(InputIds.NumInputs); } }
        public override int NumOutputs { get { return OutputIndex(OutputIds.NumOutputs); } }
        /// <summary>
        /// No fields: the mode is kept in the Mode property, not in field values.
        /// </summary>
        public override int NumFields { get { return 0; } }

        public override PinState GetInputState(Int32 index)
        {
            // These inputs are Static only (can contain procedural variables)
            return PinState.Static;
        }

        public override PinFormat GetInputFormat(Int32 index)
        {
            // Inputs are normalized
            return PinFormat.Normalized;
        }

        public override PinFormat GetOutputFormat(Int32 index)
        {
            // Outputs are normalized
            return PinFormat.Normalized;
        }

        public override PinState GetOutputState(Int32 index)
        {
            // These outputs are Static only (can contain procedural values)
            return PinState.Static;
        }
        #endregion

        /// <summary>
        /// The filter mode. It selects the opcode returned by Instruction and the formula branch in
        /// ComputeCoefficients, and it decides which input ShouldSerializeInput leaves out.
        /// </summary>
        private BiquadFilter.BiquadModes mode;
        public BiquadFilter.BiquadModes Mode
        {
            get { return mode; }
            set { mode = value; }
        }

        /// <summary>
        /// Instruction that computes biquad coefficients for that type of biquad.
        /// </summary>
        public override IntermediateOpcodes Instruction
        {
            get
            {
                // The 2-pole and 4-pole band-pass modes share one opcode, as do the two band-stop
                // modes; every other listed mode has its own. kFirst4PoleMode is mapped to the
                // 4-pole low-pass opcode. Any mode not listed falls through to INVALID.
                switch (Mode)
                {
                    case BiquadFilter.BiquadModes.BandPass2Pole:
                    case BiquadFilter.BiquadModes.BandPass4Pole:
                        return IntermediateOpcodes.BiquadCoefficients_BandPass;
                    case BiquadFilter.BiquadModes.LowPass2Pole:
                        return IntermediateOpcodes.BiquadCoefficients_LowPass2Pole;
                    case BiquadFilter.BiquadModes.kFirst4PoleMode:
                        return IntermediateOpcodes.BiquadCoefficients_LowPass4Pole;
                    case BiquadFilter.BiquadModes.HighPass2Pole:
                        return IntermediateOpcodes.BiquadCoefficients_HighPass2Pole;
                    case BiquadFilter.BiquadModes.HighPass4Pole:
                        return IntermediateOpcodes.BiquadCoefficients_HighPass4Pole;
                    case BiquadFilter.BiquadModes.BandStop2Pole:
                    case BiquadFilter.BiquadModes.BandStop4Pole:
                        return IntermediateOpcodes.BiquadCoefficients_BandStop;
                    case BiquadFilter.BiquadModes.PeakingEQ:
                        return IntermediateOpcodes.BiquadCoefficients_PeakingEQ;
                    case BiquadFilter.BiquadModes.LowShelf2Pole:
                        return IntermediateOpcodes.BiquadCoefficients_LowShelf2Pole;
                    case BiquadFilter.BiquadModes.LowShelf4Pole:
                        return IntermediateOpcodes.BiquadCoefficients_LowShelf4Pole;
                    case BiquadFilter.BiquadModes.HighShelf2Pole:
                        return IntermediateOpcodes.BiquadCoefficients_HighShelf2Pole;
                    case BiquadFilter.BiquadModes.HighShelf4Pole:
                        return IntermediateOpcodes.BiquadCoefficients_HighShelf4Pole;

                }
                return IntermediateOpcodes.INVALID;
            }
        }
        public override bool ShouldSerializeInput(Int32 index)
        {
            // The band-pass and band-stop formulas never read resonance, and the low- and
            // high-pass formulas never read bandwidth, so those inputs are not serialized. Peaking
            // and shelf modes use all three inputs, and a mode not listed serializes none.
            // Example: LowPass2Pole with index 1 (Bandwidth) returns false.
            switch (Mode)
            {
                case BiquadFilter.BiquadModes.BandPass2Pole:
                case BiquadFilter.BiquadModes.BandStop2Pole:
                case BiquadFilter.BiquadModes.BandPass4Pole:
                case BiquadFilter.BiquadModes.BandStop4Pole:
                    return index != InputIndex(InputIds.Resonance);
                case BiquadFilter.BiquadModes.LowPass2Pole:
                case BiquadFilter.BiquadModes.HighPass2Pole:
                case BiquadFilter.BiquadModes.kFirst4PoleMode:
                case BiquadFilter.BiquadModes.HighPass4Pole:
                    return index != InputIndex(InputIds.Bandwidth);
                case BiquadFilter.BiquadModes.PeakingEQ:
                case BiquadFilter.BiquadModes.LowShelf2Pole:
                case BiquadFilter.BiquadModes.LowShelf4Pole:
                case BiquadFilter.BiquadModes.HighShelf2Pole:
                case BiquadFilter.BiquadModes.HighShelf4Pole:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// If all of the inputs are static values, we can evaluate the outputs offline.
        /// </summary>
        public override void EvaluateOffline()
        {
            // Coefficients are folded to constants only when none of the three inputs is
            // connected. If even one is wired, this method does nothing and no static values are
            // pushed.
            if (!Inputs[0].IsConnected && !Inputs[1].IsConnected && !Inputs[2].IsConnected)
            {
                BiquadCoefficientValues coefficients = ComputeCoefficients(this.Mode, this.Inputs[0].StaticValue,
                    this.Inputs[1].StaticValue, this.Inputs[2].StaticValue);

                // Each coefficient goes to the destinations of the output at the same position in
                // OutputIds, tagged Normalized to match GetOutputFormat.
                PushStaticValueToDestinations(coefficients.a0, Outputs[0].OutputDestinations, PinFormat.Normalized);
                PushStaticValueToDestinations(coefficients.a1, Outputs[1].OutputDestinations, PinFormat.Normalized);
                PushStaticValueToDestinations(coefficients.a2, Outputs[2].OutputDestinations, PinFormat.Normalized);
                PushStaticValueToDestinations(coefficients.b1, Outputs[3].OutputDestinations, PinFormat.Normalized);
                PushStaticValueToDestinations(coefficients.b2, Outputs[4].OutputDestinations, PinFormat.Normalized);
            }
        }

        private BiquadCoefficientValues ComputeCoefficients(BiquadFilter.BiquadModes mode, float frequencyInput,
            float bandwidthInput, float resonanceInput)
        {
            // Any mode at or after kFirst4PoleMode in the enum order counts as 4-pole. is4Pole is
            // read only in the low-pass and high-pass branches, where it sets cornerQ.
            bool is4Pole = mode >= BiquadFilter.BiquadModes.kFirst4PoleMode;
            // The sample rate is fixed at 48000 here; omega and the bandwidth tangents are all
            // computed against it.
            double samplesPerSecond = 48000.0;
            double frequency = frequencyInput;

            double bandwidth = bandwidthInput;
            double resonance = resonanceInput;

            // High-pass modes may keep a frequency of 0. Then omega, sin and alpha are 0 and norm
            // is 1, giving a0=1, a1=-2, a2=1, b1=-2, b2=1. Every other mode is raised to at least
            // 0.01 Hz, so the clamp below never forces bandwidth to 0 and Q = frequency /
            // bandwidth stays defined.
            if (mode != BiquadFilter.BiquadModes.HighPass2Pole && mode != BiquadFilter.BiquadModes.HighPass4Pole)
            {
                frequency = Math.Max(0.01, frequency);
            }

            // Bandwidth is capped at twice the frequency. For example, frequency 100 and bandwidth
            // 500 gives 200, so Q in the peaking and shelf branches is never below 0.5.
            bandwidth = Math.Min(bandwidth, frequency * 2);

            BiquadCoefficientValues values = new BiquadCoefficientValues();

            // Converts frequency to radians per sample; for example, 12000 Hz gives π/2, so
            // cos(omega) = 0 and sin(omega) = 1.
            double omega = 2.0 * Math.PI * frequency / samplesPerSecond;
            double cornerQ, cosOmega, sinOmega, _alpha, norm;
            switch (mode)
            {
                case BiquadFilter.BiquadModes.LowPass2Pole:
                case BiquadFilter.BiquadModes.kFirst4PoleMode:
                    {
                        // The 4-pole setting uses 0.5, which doubles the sinh argument
                        // 0.5/(resonance*cornerQ) for the same resonance. With resonance 1, that
                        // gives sinh(1) ≈ 1.175 instead of sinh(0.5) ≈ 0.521.
                        cornerQ = (is4Pole ? 0.5 : 1.0);
                        cosOmega = Math.Cos(omega);
                        sinOmega = Math.Sin(omega);
                        // Worked example: f=1000, omega≈0.1309, sin≈0.1305. With resonance 1 and
                        // 2-pole, alpha = 0.1305*sinh(0.5)≈0.068.
                        _alpha = sinOmega * Math.Sinh(0.5 / (resonance * cornerQ));

                        // The numerator (1-cos)/2, 1-cos, (1-cos)/2 sums to 2(1-cos). The
                        // denominator 1+alpha, -2cos, 1-alpha also sums to 2(1-cos), so the gain
                        // at zero frequency is exactly 1.
                        values.a0 = (1.0 - cosOmega) / 2.0;
                        values.a1 = 1.0 - cosOmega;
                        values.a2 = values.a0;

                        // norm is the leading denominator term. Dividing all five values by it
                        // makes that term an implied 1.
                        norm = 1.0 + _alpha;
                        values.b1 = -2.0 * cosOmega;
                        values.b2 = 1.0 - _alpha;

                        // Perform normalization
                        values.a0 = values.a0 / norm;
                        values.a1 = values.a1 / norm;
                        values.a2 = values.a2 / norm;
                        values.b1 = values.b1 / norm;
                        values.b2 = values.b2 / norm;
                    }
                    break;
                case BiquadFilter.BiquadModes.HighPass2Pole:
                case BiquadFilter.BiquadModes.HighPass4Pole:
                    {
                        cornerQ = (is4Pole ? 0.5 : 1.0);
                        cosOmega = Math.Cos(omega);
                        sinOmega = Math.Sin(omega);
                        _alpha = sinOmega * Math.Sinh(0.5 / (resonance * cornerQ));

                        // The high-pass numerator (1+cos)/2, -(1+cos), (1+cos)/2 sums to zero, so
                        // the gain at zero frequency is 0. The denominator and normalization match
                        // the low-pass branch.
                        values.a0 = (1.0 + cosOmega) / 2.0;
                        values.a1 = -1.0 - cosOmega;
                        values.a2 = values.a0;

                        norm = 1.0 + _alpha;
                        values.b1 = -2.0 * cosOmega;
                        values.b2 = 1.0 - _alpha;

                        // Perform normalization
                        values.a0 = values.a0 / norm;
                        values.a1 = values.a1 / norm;
                        values.a2 = values.a2 / norm;
                        values.b1 = values.b1 / norm;
                        values.b2 = values.b2 / norm;
                    }
                    break;
                case BiquadFilter.BiquadModes.BandPass2Pole:
                case BiquadFilter.BiquadModes.BandPass4Pole:
                    {
                        // thetaBandwidth is the cotangent of π·bandwidth/48000. Example: bandwidth
                        // 12000 gives tan(π/4) = 1, so theta = 1, a0 = 0.5, a2 = -0.5, b2 = 0 and
                        // b1 = -cos(omega). There is no separate normalization step; a0 already
                        // carries the 1/(1+theta) scale.
                        double thetaBandwidth = 1.0 / Math.Tan(Math.PI * (bandwidth / samplesPerSecond));
                        double cosOmegaTimes2 = 2.0 * Math.Cos(omega);
                        values.a0 = 1.0 / (1.0 + thetaBandwidth);
                        // The middle numerator term is zero, so the numerator is a0·(1 - z^-2).
                        values.a1 = 0.0;
                        values.a2 = -1.0 * values.a0;
                        values.b1 = -1.0 * values.a0 * thetaBandwidth * cosOmegaTimes2;
                        values.b2 = values.a0 * (thetaBandwidth - 1.0);
                    }
                    break;
                case BiquadFilter.BiquadModes.BandStop2Pole:
                case BiquadFilter.BiquadModes.BandStop4Pole:
                    {
                        // Here theta is the tangent itself, not its reciprocal. With bandwidth
                        // 12000, theta = 1, giving a0 = a2 = 0.5, a1 = b1 = -cos(omega) and b2 =
                        // 0. b1 reuses a1 because numerator and denominator share the middle term.
                        double thetaBandwidth = Math.Tan(Math.PI * (bandwidth / samplesPerSecond));
                        double cosOmegaTimes2 = 2.0 * Math.Cos(omega);
                        values.a0 = 1.0 / (1.0 + thetaBandwidth);
                        values.a1 = -1.0 * values.a0 * cosOmegaTimes2;
                        values.a2 = values.a0;
                        values.b1 = values.a1;
                        values.b2 = values.a0 * (1.0 - thetaBandwidth);
                    }
                    break;
                case BiquadFilter.BiquadModes.PeakingEQ:
                    {
                        // Q is centre frequency over bandwidth. Example: frequency 1000 and
                        // bandwidth 500 give Q = 2 and alpha ≈ 0.1305/4 ≈ 0.0326.
                        double Q = frequency / bandwidth;
                        _alpha = Math.Sin(omega) / (2.0 * Q);
                        cosOmega = Math.Cos(omega);
                        // A is resonance times 1.4142. Numerator terms multiply alpha by A, and
                        // denominator terms divide alpha by A. Continuing the example with
                        // resonance 1: a0 = 1.0461 and norm = 1.0231, so the normalized a0 ≈
                        // 1.0225.
                        double A = resonance * 1.4142; // boost

                        values.a0 = 1.0 + _alpha * A;
                        values.a1 = -2.0 * cosOmega;
                        values.a2 = 1.0 - _alpha * A;

                        norm = 1.0 + _alpha / A;
                        values.b1 = -2.0 * cosOmega;
                        values.b2 = 1.0 - _alpha / A;

                        // Perform normalization
                        values.a0 = values.a0 / norm;
                        values.a1 = values.a1 / norm;
                        values.a2 = values.a2 / norm;
                        values.b1 = values.b1 / norm;
                        values.b2 = values.b2 / norm;
                    }
                    break;
                case BiquadFilter.BiquadModes.LowShelf2Pole:
                case BiquadFilter.BiquadModes.LowShelf4Pole:
                    {
                        // This repeats the earlier bandwidth cap, so Q is at least 0.5 here too.
                        double clampedBandwidth = Math.Min(bandwidth, frequency * 2);
                        double Q = frequency / clampedBandwidth;
                        _alpha = Math.Sin(omega) / (2.0 * Q);
                        cosOmega = Math.Cos(omega);
                        // Resonance is used directly as A, without the scaling the peaking branch
                        // applies.
                        double A = resonance;

                        // beta = 2·sqrt(A)·alpha. Example: resonance 1 gives A = 1, beta = 2·alpha
                        // and norm = 2 + 2·alpha. The numerator and denominator sets then match
                        // (a0 = 1, a1 = b1, a2 = b2), so the shelf is flat.
                        double beta = 2.0 * Math.Sqrt(A) * _alpha;

                        // norm, alpha_0 and alpha_1 carry a factor A, but beta_0 to beta_2 do not.
                        // The beta terms become a0 to a2 and the alpha terms become b1 and b2, all
                        // divided by norm.
                        norm = A * ((A + 1.0) - (A - 1.0) * cosOmega + beta);

                        double alpha_0 = 2.0 * A * ((A - 1.0) - (A + 1.0) * cosOmega);
                        double alpha_1 = A * ((A + 1.0) - (A - 1.0) * cosOmega - beta);

                        double beta_0 = (A + 1.0) + (A - 1.0) * cosOmega + beta;
                        double beta_1 = -2.0 * ((A - 1.0) + (A + 1.0) * cosOmega);
                        double beta_2 = (A + 1.0) + (A - 1.0) * cosOmega - beta;

                        values.a0 = beta_0 / norm;
                        values.a1 = beta_1 / norm;
                        values.a2 = beta_2 / norm;
                        values.b1 = alpha_0 / norm;
                        values.b2 = alpha_1 / norm;
                    }
                    break;
                case BiquadFilter.BiquadModes.HighShelf2Pole:
                case BiquadFilter.BiquadModes.HighShelf4Pole:
                    {
                        // Uses the same bandwidth cap and Q as the low-shelf branch.
                        double clampedBandwidth = Math.Min(bandwidth, frequency * 2);
                        double Q = frequency / clampedBandwidth;
                        _alpha = Math.Sin(omega) / (2.0 * Q);
                        cosOmega = Math.Cos(omega);
                        double A = resonance;

                        double beta = 2.0 * Math.Sqrt(A) * _alpha;

                        // These mirror the low-shelf formulas with the signs of the (A-1)·cos and
                        // (A+1)·cos terms flipped. Resonance 1 again gives identical numerator and
                        // denominator, a flat response.
                        norm = A * ((A + 1.0) + (A - 1.0) * cosOmega + beta);

                        double alpha_0 = -2.0 * A * ((A - 1.0) + (A + 1.0) * cosOmega);
                        double alpha_1 = A * ((A + 1.0) + (A - 1.0) * cosOmega - beta);

                        double beta_0 = (A + 1) - (A - 1.0) * cosOmega + beta;
                        double beta_1 = 2.0 * ((A - 1.0) - (A + 1.0) * cosOmega);
                        double beta_2 = (A + 1) - (A - 1.0) * cosOmega - beta;

                        values.a0 = beta_0 / norm;
                        values.a1 = beta_1 / norm;
                        values.a2 = beta_2 / norm;
                        values.b1 = alpha_0 / norm;
                        values.b2 = alpha_1 / norm;
                    }
                    break;
            }


            // A mode that matches no case returns the default struct, with all five coefficients
            // 0.
            return values;
        }
    }
}
