/*
 * Turns an XML program, made of Instance elements that each hold one operation with Inputs and
 * Outputs children, into a packed stream of 16-bit instructions behind a small header. The
 * constructor builds lookup tables once: scalar, buffer and buffer-scalar forms for each
 * intermediate operation, the in-place ("replacing") opcodes, and the state block needs of each
 * opcode. It also loads the opcode timings. Serialize writes placeholder header words first. For
 * each instance it then turns the operand elements into SynthReference values through
 * EncodeReference, checks their shapes with LogAssert, picks a concrete opcode, and writes the
 * instruction word, outputs, inputs and any state offset. After the end marker and padding it
 * seeks back to fill in the size, state block count and cost, then returns to the end of the
 * stream.
 */
using System;
using System.IO;
using System.CodeDom.Compiler;
using System.Xml.Linq;
using System.Linq;
using System.Collections.Generic;

using rage.Fields;
using rage.Serialization;
using rage.ToolLib;
using rage.ToolLib.Logging;
using rage.ToolLib.Writer;

namespace rage.AMPCompiler
{
    /// <summary>
    /// The lookup tables are filled in the constructor and only read afterwards. Serialize keeps
    /// its running offsets, cost and counts in locals, so one instance can serialize several
    /// elements one after another without carrying anything between calls.
    /// </summary>
    [CanSerialize(typeof(CompiledOperationList))]
    public class AMPSerializer : ISerializer
    {
        /// <summary>
        /// Used when the operand that decides the form is a register, constant or variable. The
        /// indexer lookups in Serialize throw KeyNotFoundException for an operation with no entry,
        /// and that ends serialization of the whole element.
        /// </summary>
        private Dictionary<IntermediateOpcodes, SynthOpcodeIds> scalarInstructionMap;
        /// <summary>
        /// Chosen when the deciding operands are buffers. It holds the buffer-buffer forms of the
        /// binary operations plus buffer-only operations such as READ_INPUT_0 to READ_INPUT_7 and
        /// the envelope generators.
        /// </summary>
        private Dictionary<IntermediateOpcodes, SynthOpcodeIds> bufferInstructionMap;
        /// <summary>
        /// Chosen when input 0 is a buffer and input 1 is a scalar. Several entries, such as
        /// HARDKNEE, MODULUS, LERP and POWER, point at the same opcode that the buffer table gives
        /// for that operation.
        /// </summary>
        private Dictionary<IntermediateOpcodes, SynthOpcodeIds> bufferScalarInstructionMap;
        /// <summary>
        /// Opcodes that write their result over input 0. For these, Serialize leaves input 0 out of
        /// the operand stream. Membership is tested with List.Contains, a linear scan run once per
        /// instruction.
        /// </summary>
        private List<SynthOpcodeIds> replacingOpcodes;
        /// <summary>
        /// Opcodes not listed here use no state and receive no state offset operand.
        /// </summary>
        private Dictionary<SynthOpcodeIds, int> opcodeStateRequirements;        // the amount of instruction state blocks required by the opcode

        /// <summary>
        /// Built from the path read in the constructor. EstimateCost queries it by opcode name, and
        /// Serialize sums the results into the cost word of the header.
        /// </summary>
        private OpcodeTimings m_OpcodeTimings;

        enum ResourceLimits
        {
            kMaxRegisters = 48,
            kMaxBuffers = 16,
            kMaxStateBlocks = 32,
            kMaxVariables = 16
        }

        /// <summary>
        /// Each new instance rebuilds every table, reopens the configuration and builds a fresh
        /// OpcodeTimings, so construction does file work every time rather than sharing it across
        /// instances.
        /// </summary>
        public AMPSerializer()
        {
            // None of these tables depends on another, so the order of these five calls does not
            // matter. All of them are filled before the configuration is read.
            scalarInstructionMap = CreateScalarInstructionMap();
            bufferInstructionMap = CreateBufferInstructionMap();
            bufferScalarInstructionMap = CreateBufferScalarInstructionMap();
            replacingOpcodes = CreateReplacingOpcodeList();
            opcodeStateRequirements = CreateOpcodeStateRequirements();

            // The configuration is opened next to the executing assembly's file path. The
            // constructor throws if the OptTimingsCsv setting is absent, because the lookup result
            // is dereferenced directly.
            string assemblyPath = new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).LocalPath;
            // OpenExeConfiguration with a path opens the .config file that belongs to that path.
            // The OptTimingsCsv setting must therefore sit in the configuration beside this
            // assembly, not only in the host program's configuration.
            System.Configuration.Configuration config = System.Configuration.ConfigurationManager.OpenExeConfiguration(assemblyPath);

            string optTimingsCsv = config.AppSettings.Settings["OptTimingsCsv"].Value;

            // The setting string is handed to OpcodeTimings unchanged. No check on the path is
            // made here.
            m_OpcodeTimings = new OpcodeTimings(optTimingsCsv);
        }

        /// <summary>
        /// Serialize pads the stream position after the end marker to a multiple of 4, which
        /// matches this value. The three header words are also 4 bytes each.
        /// </summary>
        public uint Alignment
        {
            get { return 4; }
        }

        /// <summary>
        /// Returning 0 makes every pair of elements compare as equal, so this serializer imposes no
        /// ordering.
        /// </summary>
        public int Compare(XElement x, XElement y)
        {
            return 0;
        }

        /// <summary>
        /// Scalar forms for every operation that can run on registers, constants or variables.
        /// Operations listed only here, such as the biquad coefficient, timed trigger, RANDOM, HOLD
        /// and SAH_STATIC_OUTPUT operations, have no buffer form in these tables.
        /// </summary>
        private Dictionary<IntermediateOpcodes, SynthOpcodeIds> CreateScalarInstructionMap()
        {
            return new Dictionary<IntermediateOpcodes, SynthOpcodeIds>()
            {
                {IntermediateOpcodes.COPY, SynthOpcodeIds.COPY_SCALAR},
                {IntermediateOpcodes.CONVERT_TO_SIGNAL, SynthOpcodeIds.CONVERT_SCALAR_TO_SIGNAL},
                {IntermediateOpcodes.CONVERT_TO_NORMALIZED, SynthOpcodeIds.CONVERT_SCALAR_TO_NORMALIZED},
                {IntermediateOpcodes.MULTIPLY, SynthOpcodeIds.MULTIPLY_SCALAR_SCALAR},
                {IntermediateOpcodes.SUM, SynthOpcodeIds.SUM_SCALAR_SCALAR},
                {IntermediateOpcodes.SUBTRACT, SynthOpcodeIds.SUBTRACT_SCALAR_SCALAR},
                {IntermediateOpcodes.DIVIDE, SynthOpcodeIds.DIVIDE_SCALAR_SCALAR},
                {IntermediateOpcodes.HARDKNEE, SynthOpcodeIds.HARDKNEE_SCALAR},
                {IntermediateOpcodes.ABS, SynthOpcodeIds.ABS_SCALAR},
                {IntermediateOpcodes.CEIL, SynthOpcodeIds.CEIL_SCALAR},
                {IntermediateOpcodes.FLOOR, SynthOpcodeIds.FLOOR_SCALAR},
                {IntermediateOpcodes.ROUND, SynthOpcodeIds.ROUND_SCALAR},
                {IntermediateOpcodes.SIGN, SynthOpcodeIds.SIGN_SCALAR},
                {IntermediateOpcodes.MODULUS, SynthOpcodeIds.MODULUS_SCALAR},
                {IntermediateOpcodes.MAX, SynthOpcodeIds.MAX_SCALAR},
                {IntermediateOpcodes.POWER, SynthOpcodeIds.POWER_SCALAR},
                {IntermediateOpcodes.LERP, SynthOpcodeIds.LERP_SCALAR},
                {IntermediateOpcodes.HARD_CLIP, SynthOpcodeIds.HARD_CLIP_SCALAR_SCALAR},
                {IntermediateOpcodes.SOFT_CLIP, SynthOpcodeIds.SOFT_CLIP_SCALAR_SCALAR},
                {IntermediateOpcodes.ENVELOPE_FOLLOWER, SynthOpcodeIds.ENVELOPE_FOLLOWER_SCALAR},
                {IntermediateOpcodes.BiquadCoefficients_LowPass2Pole, SynthOpcodeIds.BiquadCoefficients_LowPass2Pole},
                {IntermediateOpcodes.BiquadCoefficients_HighPass2Pole, SynthOpcodeIds.BiquadCoefficients_HighPass2Pole},
                {IntermediateOpcodes.BiquadCoefficients_LowPass4Pole, SynthOpcodeIds.BiquadCoefficients_LowPass4Pole},
                {IntermediateOpcodes.BiquadCoefficients_HighPass4Pole, SynthOpcodeIds.BiquadCoefficients_HighPass4Pole},
                {IntermediateOpcodes.BiquadCoefficients_BandPass, SynthOpcodeIds.BiquadCoefficients_BandPass},
                {IntermediateOpcodes.BiquadCoefficients_BandStop, SynthOpcodeIds.BiquadCoefficients_BandStop},
                {IntermediateOpcodes.BiquadCoefficients_PeakingEQ, SynthOpcodeIds.BiquadCoefficients_PeakingEQ},
                {IntermediateOpcodes.BiquadCoefficients_LowShelf2Pole, SynthOpcodeIds.BiquadCoefficients_LowShelf2Pole},
                {IntermediateOpcodes.BiquadCoefficients_LowShelf4Pole, SynthOpcodeIds.BiquadCoefficients_LowShelf4Pole},
                {IntermediateOpcodes.BiquadCoefficients_HighShelf2Pole, SynthOpcodeIds.BiquadCoefficients_HighShelf2Pole},
                {IntermediateOpcodes.BiquadCoefficients_HighShelf4Pole, SynthOpcodeIds.BiquadCoefficients_HighShelf4Pole},
                {IntermediateOpcodes.OSC_RAMP, SynthOpcodeIds.OSC_RAMP_SCALAR},
                {IntermediateOpcodes.SINE, SynthOpcodeIds.SINE_SCALAR},
                {IntermediateOpcodes.COS, SynthOpcodeIds.COS_SCALAR},
                {IntermediateOpcodes.TRI, SynthOpcodeIds.TRI_SCALAR},
                {IntermediateOpcodes.SQUARE, SynthOpcodeIds.SQUARE_SCALAR},
                {IntermediateOpcodes.SAW, SynthOpcodeIds.SAW_SCALAR},
                {IntermediateOpcodes.RANDOM, SynthOpcodeIds.RANDOM},
                {IntermediateOpcodes.RANDOMIZE_ONINIT, SynthOpcodeIds.RANDOMIZE_ONINIT},
                {IntermediateOpcodes.OnePole_LPF, SynthOpcodeIds.OnePole_LPF_SCALAR},
                {IntermediateOpcodes.OnePole_HPF, SynthOpcodeIds.OnePole_HPF_SCALAR},
                {IntermediateOpcodes.RESCALE, SynthOpcodeIds.RESCALE_SCALAR},
                {IntermediateOpcodes.TIMED_TRIGGER_INT, SynthOpcodeIds.TIMED_TRIGGER_INT},
                {IntermediateOpcodes.TIMED_TRIGGER_OS, SynthOpcodeIds.TIMED_TRIGGER_OS},
                {IntermediateOpcodes.TIMED_TRIGGER_RET, SynthOpcodeIds.TIMED_TRIGGER_RET},
                {IntermediateOpcodes.NOTE_TO_FREQ, SynthOpcodeIds.NOTE_TO_FREQ_SCALAR},
                {IntermediateOpcodes.SAH_STATIC_OUTPUT, SynthOpcodeIds.SAH_STATIC_SCALAR},
                {IntermediateOpcodes.GATE, SynthOpcodeIds.GATE_SCALAR_SCALAR},
                {IntermediateOpcodes.HOLD, SynthOpcodeIds.HOLD_SAMPLE},
                {IntermediateOpcodes.Switch_Norm, SynthOpcodeIds.Switch_Norm_Scalar},
                {IntermediateOpcodes.Switch_Index, SynthOpcodeIds.Switch_Index_Scalar},
                {IntermediateOpcodes.Switch_Lerp, SynthOpcodeIds.Switch_Lerp_Scalar},
                {IntermediateOpcodes.Switch_EqualPower, SynthOpcodeIds.Switch_EqualPower_Scalar},
                {IntermediateOpcodes.Allpass, SynthOpcodeIds.Allpass_Static}
            };
        }

        /// <summary>
        /// Buffer forms, looked up when the operand that decides the form is a buffer. READ_INPUT_n
        /// and the ENV_GEN_* operations appear only in this table, and Serialize asserts that their
        /// first output is a buffer.
        /// </summary>
        private Dictionary<IntermediateOpcodes, SynthOpcodeIds> CreateBufferInstructionMap()
        {
            return new Dictionary<IntermediateOpcodes, SynthOpcodeIds>()
            {
                {IntermediateOpcodes.COPY, SynthOpcodeIds.COPY_BUFFER},
                {IntermediateOpcodes.CONVERT_TO_SIGNAL, SynthOpcodeIds.CONVERT_BUFFER_TO_SIGNAL},
                {IntermediateOpcodes.CONVERT_TO_NORMALIZED, SynthOpcodeIds.CONVERT_BUFFER_TO_NORMALIZED},
                {IntermediateOpcodes.MULTIPLY, SynthOpcodeIds.MULTIPLY_BUFFER_BUFFER},
                {IntermediateOpcodes.SUM, SynthOpcodeIds.SUM_BUFFER_BUFFER},
                {IntermediateOpcodes.SUBTRACT, SynthOpcodeIds.SUBTRACT_BUFFER_BUFFER},
                {IntermediateOpcodes.DIVIDE, SynthOpcodeIds.DIVIDE_BUFFER_BUFFER},
                {IntermediateOpcodes.HARDKNEE, SynthOpcodeIds.HARDKNEE_BUFFER},
                {IntermediateOpcodes.ABS, SynthOpcodeIds.ABS_BUFFER},
                {IntermediateOpcodes.CEIL, SynthOpcodeIds.CEIL_BUFFER},
                {IntermediateOpcodes.FLOOR, SynthOpcodeIds.FLOOR_BUFFER},
                {IntermediateOpcodes.ROUND, SynthOpcodeIds.ROUND_BUFFER},
                {IntermediateOpcodes.SIGN, SynthOpcodeIds.SIGN_BUFFER},
                {IntermediateOpcodes.MODULUS, SynthOpcodeIds.MODULUS_BUFFER},
                {IntermediateOpcodes.MAX, SynthOpcodeIds.MAX_BUFFER},
                {IntermediateOpcodes.POWER, SynthOpcodeIds.POWER_BUFFER},
                {IntermediateOpcodes.LERP, SynthOpcodeIds.LERP_BUFFER},
                {IntermediateOpcodes.HARD_CLIP, SynthOpcodeIds.HARD_CLIP_BUFFER_BUFFER},
                {IntermediateOpcodes.SOFT_CLIP, SynthOpcodeIds.SOFT_CLIP_BUFFER_BUFFER},
                {IntermediateOpcodes.SINE, SynthOpcodeIds.SINE_BUFFER},
                {IntermediateOpcodes.COS, SynthOpcodeIds.COS_BUFFER},
                {IntermediateOpcodes.TRI, SynthOpcodeIds.TRI_BUFFER},
                {IntermediateOpcodes.SQUARE, SynthOpcodeIds.SQUARE_BUFFER},
                {IntermediateOpcodes.SAW, SynthOpcodeIds.SAW_BUFFER},
                {IntermediateOpcodes.OnePole_LPF, SynthOpcodeIds.OnePole_LPF_BUFFER_BUFFER},
                {IntermediateOpcodes.OnePole_HPF, SynthOpcodeIds.OnePole_HPF_BUFFER_BUFFER},
                {IntermediateOpcodes.RESCALE, SynthOpcodeIds.RESCALE_BUFFER_BUFFER},
                {IntermediateOpcodes.ENV_GEN_EXP_INT, SynthOpcodeIds.ENV_GEN_EXP_INT_BUFFER},
                {IntermediateOpcodes.ENV_GEN_EXP_OS, SynthOpcodeIds.ENV_GEN_EXP_OS_BUFFER},
                {IntermediateOpcodes.ENV_GEN_EXP_RET, SynthOpcodeIds.ENV_GEN_EXP_RET_BUFFER},
                {IntermediateOpcodes.ENV_GEN_LIN_INT, SynthOpcodeIds.ENV_GEN_LIN_INT_BUFFER},
                {IntermediateOpcodes.ENV_GEN_LIN_OS, SynthOpcodeIds.ENV_GEN_LIN_OS_BUFFER},
                {IntermediateOpcodes.ENV_GEN_LIN_RET, SynthOpcodeIds.ENV_GEN_LIN_RET_BUFFER},
                {IntermediateOpcodes.READ_INPUT_0, SynthOpcodeIds.READ_INPUT_0},
                {IntermediateOpcodes.READ_INPUT_1, SynthOpcodeIds.READ_INPUT_1},
                {IntermediateOpcodes.READ_INPUT_2, SynthOpcodeIds.READ_INPUT_2},
                {IntermediateOpcodes.READ_INPUT_3, SynthOpcodeIds.READ_INPUT_3},
                {IntermediateOpcodes.READ_INPUT_4, SynthOpcodeIds.READ_INPUT_4},
                {IntermediateOpcodes.READ_INPUT_5, SynthOpcodeIds.READ_INPUT_5},
                {IntermediateOpcodes.READ_INPUT_6, SynthOpcodeIds.READ_INPUT_6},
                {IntermediateOpcodes.READ_INPUT_7, SynthOpcodeIds.READ_INPUT_7},
                {IntermediateOpcodes.NOTE_TO_FREQ, SynthOpcodeIds.NOTE_TO_FREQ_BUFFER},
                {IntermediateOpcodes.GATE, SynthOpcodeIds.GATE_BUFFER_BUFFER},
                {IntermediateOpcodes.Switch_Norm, SynthOpcodeIds.Switch_Norm_Buffer},
                {IntermediateOpcodes.Switch_Index, SynthOpcodeIds.Switch_Index_Buffer},
                {IntermediateOpcodes.Switch_Lerp, SynthOpcodeIds.Switch_Lerp_Buffer},
                {IntermediateOpcodes.Switch_EqualPower, SynthOpcodeIds.Switch_EqualPower_Buffer},
                {IntermediateOpcodes.Allpass, SynthOpcodeIds.Allpass_Buffer}
            };
        }

        /// <summary>
        /// Mixed forms where input 0 is a buffer and input 1 is a scalar. Serialize reaches this
        /// table from the SUBTRACT, MULTIPLY/SUM, two-input, RANDOM/ENVELOPE_FOLLOWER and RESCALE
        /// cases, once input 0 is known to be a buffer and input 1 a scalar.
        /// </summary>
        private Dictionary<IntermediateOpcodes, SynthOpcodeIds> CreateBufferScalarInstructionMap()
        {
            return new Dictionary<IntermediateOpcodes, SynthOpcodeIds>()
            {
                {IntermediateOpcodes.MULTIPLY, SynthOpcodeIds.MULTIPLY_BUFFER_SCALAR},
                {IntermediateOpcodes.SUM, SynthOpcodeIds.SUM_BUFFER_SCALAR},
                {IntermediateOpcodes.SUBTRACT, SynthOpcodeIds.SUBTRACT_BUFFER_SCALAR},
                {IntermediateOpcodes.DIVIDE, SynthOpcodeIds.DIVIDE_BUFFER_SCALAR},
                {IntermediateOpcodes.HARDKNEE, SynthOpcodeIds.HARDKNEE_BUFFER},
                {IntermediateOpcodes.MODULUS, SynthOpcodeIds.MODULUS_BUFFER},
                {IntermediateOpcodes.LERP, SynthOpcodeIds.LERP_BUFFER},
                {IntermediateOpcodes.POWER, SynthOpcodeIds.POWER_BUFFER},
                {IntermediateOpcodes.HARD_CLIP, SynthOpcodeIds.HARD_CLIP_BUFFER_SCALAR},
                {IntermediateOpcodes.SOFT_CLIP, SynthOpcodeIds.SOFT_CLIP_BUFFER_SCALAR},
                {IntermediateOpcodes.ENVELOPE_FOLLOWER, SynthOpcodeIds.ENVELOPE_FOLLOWER_BUFFER},
                {IntermediateOpcodes.OnePole_LPF, SynthOpcodeIds.OnePole_LPF_BUFFER_SCALAR},
                {IntermediateOpcodes.OnePole_HPF, SynthOpcodeIds.OnePole_HPF_BUFFER_SCALAR},
                {IntermediateOpcodes.RESCALE, SynthOpcodeIds.RESCALE_BUFFER_SCALAR},
                {IntermediateOpcodes.GATE, SynthOpcodeIds.GATE_BUFFER_SCALAR},
            };
        }

        /// <summary>
        /// Instructions whose first input and first output name the same location. Serialize writes
        /// that location once, as output 0, and skips input 0, while the instruction word still
        /// counts it. Adding an opcode here changes the operand layout that opcode gets in the
        /// stream.
        /// </summary>
        private List<SynthOpcodeIds> CreateReplacingOpcodeList()
        {
            return new List<SynthOpcodeIds>()
            {
                SynthOpcodeIds.CONVERT_BUFFER_TO_SIGNAL,
                SynthOpcodeIds.CONVERT_BUFFER_TO_NORMALIZED,
                SynthOpcodeIds.MULTIPLY_BUFFER_BUFFER,
                SynthOpcodeIds.MULTIPLY_BUFFER_SCALAR, 
                SynthOpcodeIds.SUM_BUFFER_BUFFER,
                SynthOpcodeIds.SUM_BUFFER_SCALAR,
                SynthOpcodeIds.SUBTRACT_BUFFER_BUFFER,
                SynthOpcodeIds.SUBTRACT_BUFFER_SCALAR,
                SynthOpcodeIds.DIVIDE_BUFFER_BUFFER,
                SynthOpcodeIds.DIVIDE_BUFFER_SCALAR,
                SynthOpcodeIds.HARDKNEE_BUFFER,
                SynthOpcodeIds.ABS_BUFFER,
                SynthOpcodeIds.CEIL_BUFFER,
                SynthOpcodeIds.FLOOR_BUFFER,
                SynthOpcodeIds.ROUND_BUFFER,
                SynthOpcodeIds.SIGN_BUFFER,
                SynthOpcodeIds.MODULUS_BUFFER, 
                SynthOpcodeIds.MAX_BUFFER,
                SynthOpcodeIds.MODULUS_BUFFER,
                SynthOpcodeIds.HARD_CLIP_BUFFER_BUFFER,
                SynthOpcodeIds.HARD_CLIP_BUFFER_SCALAR,
                SynthOpcodeIds.SOFT_CLIP_BUFFER_BUFFER,
                SynthOpcodeIds.SOFT_CLIP_BUFFER_SCALAR,
                SynthOpcodeIds.BiquadProcess_2Pole,
                SynthOpcodeIds.BiquadProcess_4Pole,
                SynthOpcodeIds.OSC_RAMP_BUFFER_BUFFER,
                SynthOpcodeIds.SINE_BUFFER,
                SynthOpcodeIds.COS_BUFFER,
                SynthOpcodeIds.TRI_BUFFER,
                SynthOpcodeIds.SQUARE_BUFFER,
                SynthOpcodeIds.SAW_BUFFER,
                SynthOpcodeIds.OnePole_LPF_BUFFER_BUFFER,
                SynthOpcodeIds.OnePole_LPF_BUFFER_SCALAR,
                SynthOpcodeIds.OnePole_HPF_BUFFER_BUFFER,
                SynthOpcodeIds.OnePole_HPF_BUFFER_SCALAR,
                SynthOpcodeIds.RESCALE_BUFFER_BUFFER,
                SynthOpcodeIds.RESCALE_BUFFER_SCALAR,
                SynthOpcodeIds.LERP_BUFFER,
                SynthOpcodeIds.MAX_BUFFER,
                SynthOpcodeIds.POWER_BUFFER,
                SynthOpcodeIds.NOTE_TO_FREQ_BUFFER,
                SynthOpcodeIds.ENVELOPE_FOLLOWER_BUFFER,
                SynthOpcodeIds.DECIMATE,
                SynthOpcodeIds.GATE_BUFFER_BUFFER, 
                SynthOpcodeIds.GATE_BUFFER_SCALAR,
                SynthOpcodeIds.SMALLDELAY_FRAC,
                SynthOpcodeIds.SMALLDELAY_STATIC,
                SynthOpcodeIds.SMALLDELAY_FRAC_FB,
                SynthOpcodeIds.SMALLDELAY_STATIC_FB,
                SynthOpcodeIds.COMPRESSOR_EG,
                SynthOpcodeIds.AW_FILTER,
                SynthOpcodeIds.LERP_THREE_BUFFERS,
                SynthOpcodeIds.Switch_Norm_Buffer,
                SynthOpcodeIds.Switch_Index_Buffer,
                SynthOpcodeIds.Switch_Lerp_Buffer,
                SynthOpcodeIds.Switch_EqualPower_Buffer,
                SynthOpcodeIds.Allpass_Buffer,   
                SynthOpcodeIds.Allpass_Static,
            };
        }

        /// <summary>
        /// Every entry currently asks for one block. So stateOffset in Serialize ends up equal to
        /// the number of stateful instructions emitted, and each one gets a distinct index. A
        /// larger value would reserve that many consecutive blocks for one instruction.
        /// </summary>
        private Dictionary<SynthOpcodeIds, int> CreateOpcodeStateRequirements()
        {
            return new Dictionary<SynthOpcodeIds, int>()
            {
                {SynthOpcodeIds.BiquadProcess_2Pole, 1},
                {SynthOpcodeIds.BiquadProcess_4Pole, 1},
                {SynthOpcodeIds.OSC_RAMP_BUFFER_BUFFER, 1},
                {SynthOpcodeIds.OSC_RAMP_BUFFER_SCALAR, 1},
                {SynthOpcodeIds.OSC_RAMP_SCALAR, 1},
                {SynthOpcodeIds.RANDOM, 1},
                {SynthOpcodeIds.RANDOMIZE_ONINIT, 1},
                {SynthOpcodeIds.TRIGGER_LATCH, 1},
                {SynthOpcodeIds.TRIGGER_DIFF, 1},
                {SynthOpcodeIds.OnePole_LPF_BUFFER_BUFFER, 1},
                {SynthOpcodeIds.OnePole_LPF_BUFFER_SCALAR, 1},
                {SynthOpcodeIds.OnePole_LPF_SCALAR, 1},
                {SynthOpcodeIds.OnePole_HPF_BUFFER_BUFFER, 1},
                {SynthOpcodeIds.OnePole_HPF_BUFFER_SCALAR, 1},
                {SynthOpcodeIds.OnePole_HPF_SCALAR, 1},
                {SynthOpcodeIds.ENVELOPE_FOLLOWER_BUFFER, 1},
                {SynthOpcodeIds.ENVELOPE_FOLLOWER_SCALAR, 1},
                {SynthOpcodeIds.ENV_GEN_EXP_INT_BUFFER, 1},
                {SynthOpcodeIds.ENV_GEN_EXP_OS_BUFFER, 1},
                {SynthOpcodeIds.ENV_GEN_EXP_RET_BUFFER, 1},
                {SynthOpcodeIds.ENV_GEN_LIN_INT_BUFFER, 1},
                {SynthOpcodeIds.ENV_GEN_LIN_OS_BUFFER, 1},
                {SynthOpcodeIds.ENV_GEN_LIN_RET_BUFFER, 1},
                {SynthOpcodeIds.TIMED_TRIGGER_INT, 1},
                {SynthOpcodeIds.TIMED_TRIGGER_OS, 1},
                {SynthOpcodeIds.TIMED_TRIGGER_RET, 1},
                {SynthOpcodeIds.SAH_STATIC_SCALAR, 1},
                {SynthOpcodeIds.DECIMATE, 1},
                {SynthOpcodeIds.COUNTER, 1},
                {SynthOpcodeIds.COUNTER_TRIGGER, 1},
                {SynthOpcodeIds.SMALLDELAY_FRAC, 1},
                {SynthOpcodeIds.SMALLDELAY_STATIC, 1},
                {SynthOpcodeIds.SMALLDELAY_FRAC_FB, 1},
                {SynthOpcodeIds.SMALLDELAY_STATIC_FB, 1},
                {SynthOpcodeIds.MAX_SCALAR, 1},
                {SynthOpcodeIds.MAX_BUFFER, 1},
                {SynthOpcodeIds.COMPRESSOR_EG, 1},
                {SynthOpcodeIds.AW_FILTER, 1},
                {SynthOpcodeIds.Allpass_Buffer, 1},
                {SynthOpcodeIds.Allpass_Static, 1}
            };
        }

        /// <summary>
        /// A failed check only logs a warning and never stops serialization. Code after a check
        /// must still cope with counts or types that break it, for example an index past the end of
        /// the inputs array.
        /// </summary>
        private void LogAssert(bool condition, string description, ILog logger)
        {
            // The condition is evaluated by the caller before this method runs. Any indexing
            // inside it, such as inputs[1] or outputs[4], happens even when only a warning could
            // result, and an out-of-range index throws IndexOutOfRangeException at the call site.
            if (!condition)
            {
                logger.Warning("Assertion failed: " + description);
            }
        }

        #region Serialization

        /// <summary>
        /// Writes one compiled program for element and returns true whenever it finishes. Problems
        /// show up as LogAssert warnings, as console output for unmapped operations, or as
        /// exceptions from parsing, table lookups or the 4-bit count check. Instances are emitted
        /// in document order, so instruction order and state offsets follow the order of the
        /// Instance elements.
        /// </summary>
        public bool Serialize(ILog log, IWriter output, XElement element, ICommonFieldDefinition fieldDefinition)
        {
            // A local set to true, so every call writes the three-word header. The later patch
            // step reads the same flag, which keeps both halves of the header handling in
            // agreement.
            bool debug = true;

            // The header holds the program size, the state block count and, when debug is set, the
            // cost estimate. Each starts as a placeholder value and is patched after the program
            // body is known.
            uint startOffset = output.Tell();
            // Accumulated across all instances as a float, including the cost looked up for END
            // when an instruction failed to map. It is written only when debug is set.
            float instructionCost = 0;
            // startOffset is written only as filler. Its value does not matter because all header
            // words are overwritten after the seek back at the end.
            output.Write(startOffset); // program size placeholder
            output.Write(startOffset); // state block size placeholder

            if (debug)
                output.Write(startOffset); // cost estimate placeholder

            // fixupOffset is the header length in bytes: 12 when debug is set, 8 otherwise.
            uint fixupOffset = output.Tell() - startOffset;

            // The next free state block index. It grows by each stateful instruction's block
            // count, the value before each increment is the offset written into that instruction,
            // and the final value becomes numStateBlocks.
            int stateOffset = 0; // in u32s

            // Only direct Instance children are read. With startOffset 0 and no instances, the
            // header ends at 12, the end marker takes the position to 14, padding takes it to 16,
            // and the stored size is 16 - 0 - 12 = 4.
            IEnumerable<XElement> instances = element.Elements("Instance");
            foreach (XElement instance in instances)
            {
                // Only the first child element of each Instance is read as the operation. Its
                // element name must parse as an IntermediateOpcodes value.
                XElement mathFunction = instance.Elements().First();
                // LocalName drops any XML namespace, so only the local part of the element name
                // has to match an enum member.
                string name = mathFunction.Name.LocalName;
                IntermediateOpcodes opcode = Enum<IntermediateOpcodes>.Parse(name);
                // Element("Inputs") returns null when the child is missing, and calling Elements
                // on that throws NullReferenceException. An Inputs element with no children gives
                // a count of 0.
                uint inputCount = (uint)mathFunction.Element("Inputs").Elements().Count();
                uint outputCount = (uint)mathFunction.Element("Outputs").Elements().Count();

                // Input and output counts each share a 4-bit field of the packed instruction word.
                // Larger counts would overwrite neighbouring fields, so they are rejected here
                // before anything for this instance is written.
                if (inputCount > 0xF || outputCount > 0xF)
                {
                    // Nothing is rolled back. The header placeholders and every earlier
                    // instruction have already been written to output when this throws.
                    throw new InvalidDataException(String.Format("Too many inputs/outputs: {0}/{1}", inputCount, outputCount));
                }

                // Each operand child becomes a type and id through EncodeReference. The arrays
                // keep document order, which the cases below rely on when they test or reorder
                // inputs[0], inputs[1] and so on.
                SynthReference[] inputs = mathFunction.Element("Inputs").Elements().Select(e => EncodeReference(e)).ToArray();
                SynthReference[] outputs = mathFunction.Element("Outputs").Elements().Select(e => EncodeReference(e)).ToArray();
                // END doubles as the "not yet mapped" value. It stays unless a case below assigns
                // an opcode, and it is tested after the switch.
                SynthOpcodeIds mappedInstruction = SynthOpcodeIds.END;

                switch (opcode)
                {
                    // A fixed mapping with no table lookup. The asserts expect one buffer input
                    // and one register output, and SAMPLE_BUFFER is neither replacing nor
                    // stateful, so both operands are written.
                    case IntermediateOpcodes.SAMPLE:
                        LogAssert(inputCount == 1, "number of " + opcode + " inputs != 1", log);
                        LogAssert(outputCount == 1, "number of " + opcode + " outputs != 1", log);
                        LogAssert(inputs[0].Type == ReferenceType.Buffer, opcode + " input type  isn't a buffer", log);
                        LogAssert(outputs[0].Type == ReferenceType.Register, opcode + " output type  isn't a register", log);
                        mappedInstruction = SynthOpcodeIds.SAMPLE_BUFFER;
                        break;
                    case IntermediateOpcodes.COPY:
                        LogAssert(inputCount == 1, "number of " + opcode + " inputs != 1", log);
                        LogAssert(outputCount >= 2, "number of " + opcode + " outputs < 2", log);
                        // COPY's mapping depends only on the kind of its input. The outputs are
                        // asserted below to share that kind.
                        if (inputs[0].IsScalar()) mappedInstruction = scalarInstructionMap[opcode];
                        else mappedInstruction = bufferInstructionMap[opcode];

                        // This compares encoded forms, so the types and the low 8 bits of the ids
                        // must agree. Neither COPY form is in replacingOpcodes, so input 0 is
                        // still written even though it matches output 0.
                        LogAssert(inputs[0].Encode() == outputs[0].Encode(), opcode + " input and output encoding differ", log);
                        // Every output, including output 0, is checked against the kind of the
                        // single input. The loop bound comes from the same XML count that sized
                        // the outputs array.
                        for (int i = 0; i < outputCount; i++)
                            LogAssert(inputs[0].IsScalar() == outputs[i].IsScalar(),
                                opcode + " input and output " + i + " have different values for IsScalar", log);
                        break;
                    // All eight share one check and differ only in their table entry. With no
                    // inputs, the input field of the instruction word is 0 and only the output
                    // reference follows.
                    case IntermediateOpcodes.READ_INPUT_0:
                    case IntermediateOpcodes.READ_INPUT_1:
                    case IntermediateOpcodes.READ_INPUT_2:
                    case IntermediateOpcodes.READ_INPUT_3:
                    case IntermediateOpcodes.READ_INPUT_4:
                    case IntermediateOpcodes.READ_INPUT_5:
                    case IntermediateOpcodes.READ_INPUT_6:
                    case IntermediateOpcodes.READ_INPUT_7:
                        LogAssert(inputCount == 0, "number of " + opcode + " inputs != 0", log);
                        LogAssert(outputCount == 1, "number of " + opcode + " outputs != 1", log);
                        LogAssert(outputs[0].Type == ReferenceType.Buffer, opcode + " output type  isn't a buffer", log);
                        mappedInstruction = bufferInstructionMap[opcode];
                        break;
                    case IntermediateOpcodes.HOLD:
                        LogAssert(inputCount == 1, "number of " + opcode + " inputs != 1", log);
                        LogAssert(outputCount == 1, "number of " + opcode + " outputs != 1", log);
                        // Only warnings result from these checks, so a buffer input still reaches
                        // the table choice below.
                        LogAssert(inputs[0].IsScalar(), opcode + " input type isn't scalar", log);
                        LogAssert(!outputs[0].IsScalar(), opcode + " output type is scalar", log);
                        // HOLD asserts a scalar input, so this normally maps through the scalar
                        // table. HOLD has no entry in the buffer table, so a buffer input would
                        // fail that lookup.
                        if (inputs[0].IsScalar()) mappedInstruction = scalarInstructionMap[opcode];
                        else mappedInstruction = bufferInstructionMap[opcode];
                        break;
                    // Single-input operations whose form follows the input's kind. The output kind
                    // is asserted to match but plays no part in the choice. For example, a buffer
                    // input to SINE gives SINE_BUFFER, which is replacing, so that input must be
                    // the output buffer and is left out of the stream.
                    case IntermediateOpcodes.CONVERT_TO_SIGNAL:
                    case IntermediateOpcodes.CONVERT_TO_NORMALIZED:
                    case IntermediateOpcodes.ABS:
                    case IntermediateOpcodes.FLOOR:
                    case IntermediateOpcodes.CEIL:
                    case IntermediateOpcodes.ROUND:
                    case IntermediateOpcodes.SIGN:
                    case IntermediateOpcodes.SINE:
                    case IntermediateOpcodes.COS:
                    case IntermediateOpcodes.TRI:
                    case IntermediateOpcodes.SQUARE:
                    case IntermediateOpcodes.SAW:
                    case IntermediateOpcodes.NOTE_TO_FREQ:

                        LogAssert(inputCount == 1, "number of " + opcode + " inputs != 1", log);
                        LogAssert(outputCount == 1, "number of " + opcode + " outputs != 1", log);
                        LogAssert(inputs[0].IsScalar() == outputs[0].IsScalar(),
                            opcode + " input and output have different values for IsScalar", log);

                        if (inputs[0].IsScalar()) mappedInstruction = scalarInstructionMap[opcode];
                        else mappedInstruction = bufferInstructionMap[opcode];
                        break;
                    // Unlike MULTIPLY and SUM, the operands are never swapped. The tests run in
                    // this order: both scalar picks the scalar table; input 1 scalar picks the
                    // buffer-scalar table; input 0 scalar picks SUBTRACT_SCALAR_BUFFER; anything
                    // else picks the buffer-buffer form.
                    case IntermediateOpcodes.SUBTRACT:
                        LogAssert(inputCount == 2, "number of " + opcode + " inputs != 2", log);
                        LogAssert(outputCount == 1, "number of " + opcode + " outputs != 1", log);
                        if (inputs[0].IsScalar() && inputs[1].IsScalar()) mappedInstruction = scalarInstructionMap[opcode];
                        else
                        {
                            if (inputs[1].IsScalar()) mappedInstruction = bufferScalarInstructionMap[opcode];
                            else if (inputs[0].IsScalar()) mappedInstruction = SynthOpcodeIds.SUBTRACT_SCALAR_BUFFER;
                            else mappedInstruction = bufferInstructionMap[opcode];
                        }
                        break;
                    case IntermediateOpcodes.MULTIPLY:
                    case IntermediateOpcodes.SUM:
                        LogAssert(inputCount == 2, "number of " + opcode + " inputs != 2", log);
                        LogAssert(outputCount == 1, "number of " + opcode + " outputs != 1", log);
                        // If the first input's kind differs from the output's, the operands are
                        // swapped. This puts the operand that matches the output first, so the
                        // in-place buffer form replaces the output buffer and the buffer-scalar
                        // form gets its buffer first.
                        if (inputs[0].IsScalar() != outputs[0].IsScalar())
                        {       // output type decides program flow, this helps to ensure correct replacement operation

                            // Example: R1 times buffer B2 into B2 starts with a scalar input 0 and
                            // a buffer output. The swap makes the inputs B2, R1, which selects
                            // MULTIPLY_BUFFER_SCALAR. Because that form is replacing, B2 is
                            // written once as output 0 and R1 is the only input operand.
                            SynthReference first = inputs[0], second = inputs[1];
                            inputs[0] = second; inputs[1] = first;
                        }

                        LogAssert(inputs[0].IsScalar() == outputs[0].IsScalar(),
                        opcode + " input[0] and output have different values for IsScalar", log);

                        if (inputs[0].IsScalar()) mappedInstruction = scalarInstructionMap[opcode];
                        else
                        {
                            if (inputs[1].IsScalar()) mappedInstruction = bufferScalarInstructionMap[opcode];
                            else mappedInstruction = bufferInstructionMap[opcode];
                        }
                        break;
                    // These use the same selection as MULTIPLY and SUM but without the swap. When
                    // the output is a buffer, the buffer operand must already be input 0 in the
                    // XML.
                    case IntermediateOpcodes.DIVIDE:
                    case IntermediateOpcodes.HARDKNEE:
                    case IntermediateOpcodes.RANDOMIZE_ONINIT:
                    case IntermediateOpcodes.MODULUS:
                    case IntermediateOpcodes.POWER:
                    case IntermediateOpcodes.HARD_CLIP:
                    case IntermediateOpcodes.SOFT_CLIP:
                    case IntermediateOpcodes.OnePole_LPF:
                    case IntermediateOpcodes.OnePole_HPF:
                    case IntermediateOpcodes.SAH_STATIC_OUTPUT:
                    case IntermediateOpcodes.GATE:
                        LogAssert(inputCount == 2, "number of " + opcode + " inputs != 2", log);
                        LogAssert(outputCount == 1, "number of " + opcode + " outputs != 1", log);
                        LogAssert(inputs[0].IsScalar() == outputs[0].IsScalar(),
                            opcode + " input[0] and output have different values for IsScalar", log);

                        if (inputs[0].IsScalar()) mappedInstruction = scalarInstructionMap[opcode];
                        else
                        {
                            if (inputs[1].IsScalar()) mappedInstruction = bufferScalarInstructionMap[opcode];
                            else mappedInstruction = bufferInstructionMap[opcode];
                        }
                        break;
                    case IntermediateOpcodes.LERP:
                        LogAssert(inputCount == 3, "number of " + opcode + " inputs != 3", log);
                        LogAssert(outputCount == 1, "number of " + opcode + " outputs != 1", log);

                        // LERP has four variants, chosen by the kinds of input 0 and input 1. The
                        // output kind is checked against each variant.
                        if (inputs[0].IsScalar())
                        {
                            LogAssert(inputs[1].IsScalar() == inputs[2].IsScalar(),
                                opcode + " input[1] and inputs[2] have different values for IsScalar", log);

                            if (inputs[1].IsScalar())
                            {
                                LogAssert(outputs[0].IsScalar(), opcode + " output type isn't scalar", log);
                                mappedInstruction = SynthOpcodeIds.LERP_SCALAR;
                            }
                            else
                            {
                                LogAssert(!outputs[0].IsScalar(), opcode + " output type is scalar", log);
                                // A scalar input 0 with buffer inputs 1 and 2 gives a buffer
                                // result through LERP_BUFFER_BUFFER. That form is not replacing,
                                // so all three inputs are written.
                                mappedInstruction = SynthOpcodeIds.LERP_BUFFER_BUFFER;
                            }
                        }
                        else
                        {
                            // LERP_THREE_BUFFERS and LERP_BUFFER are both replacing. In both
                            // branches here, input 0 must be the output buffer, and it is left out
                            // of the stream.
                            if (!inputs[1].IsScalar())
                            {
                                LogAssert(!outputs[0].IsScalar(), opcode + " output type is scalar", log);
                                LogAssert(!inputs[2].IsScalar(), opcode + " inputs[2] type is scalar", log);
                                mappedInstruction = SynthOpcodeIds.LERP_THREE_BUFFERS;
                            }
                            else
                            {
                                LogAssert(!outputs[0].IsScalar(), opcode + " output type is scalar", log);
                                LogAssert(inputs[1].IsScalar(), opcode + " input[1] type isn't scalar", log);
                                LogAssert(inputs[2].IsScalar(), opcode + " input[2] type isn't scalar", log);
                                mappedInstruction = SynthOpcodeIds.LERP_BUFFER;
                            }
                        }
                        break;
                    // Three-input operations keyed on input 0 and then on input 1, as in the
                    // two-input group. Input 2 is checked against a scalar kind only in the
                    // branches where input 1 is scalar.
                    case IntermediateOpcodes.RANDOM:
                    case IntermediateOpcodes.ENVELOPE_FOLLOWER:
                        LogAssert(inputCount == 3, "number of " + opcode + " inputs != 3", log);
                        LogAssert(outputCount == 1, "number of " + opcode + " outputs != 1", log);
                        LogAssert(inputs[0].IsScalar() == outputs[0].IsScalar(),
                            opcode + " input[0] and output have different values for IsScalar", log);

                        if (inputs[0].IsScalar())
                        {
                            LogAssert(inputs[1].IsScalar(), opcode + " input[1] type isn't scalar", log);
                            LogAssert(inputs[2].IsScalar(), opcode + " input[2] type isn't scalar", log);
                            mappedInstruction = scalarInstructionMap[opcode];
                        }
                        else
                        {
                            if (inputs[1].IsScalar())
                            {
                                LogAssert(inputs[2].IsScalar(), opcode + " input[2] type isn't scalar", log);
                                mappedInstruction = bufferScalarInstructionMap[opcode];
                            }
                            else mappedInstruction = bufferInstructionMap[opcode];
                        }
                        break;
                    case IntermediateOpcodes.RESCALE:
                        LogAssert(inputCount == 5, "number of " + opcode + " inputs != 5", log);
                        LogAssert(outputCount == 1, "number of " + opcode + " outputs != 1", log);

                        // RESCALE inputs are reordered so that the original third input comes
                        // first, followed by the original first, second, fourth and fifth. The
                        // value chosen as input 0 decides scalar or buffer mapping and is the
                        // operand replaced in place.
                        SynthReference a = inputs[2], b = inputs[0], c = inputs[1], d = inputs[3], e = inputs[4];
                        inputs[0] = a; inputs[1] = b; inputs[2] = c; inputs[3] = d; inputs[4] = e;

                        LogAssert(inputs[0].IsScalar() == outputs[0].IsScalar(),
                            opcode + " input[0] and output have different values for IsScalar", log);

                        // In the scalar form all five operands must be scalar. In the buffer form,
                        // operands 1 to 4 must be either all scalars (buffer-scalar table) or all
                        // buffers (buffer table), and operand 1 decides which.
                        if (inputs[0].IsScalar())
                        {
                            LogAssert(inputs[1].IsScalar(), opcode + " input[1] type isn't scalar", log);
                            LogAssert(inputs[2].IsScalar(), opcode + " input[2] type isn't scalar", log);
                            LogAssert(inputs[3].IsScalar(), opcode + " input[3] type isn't scalar", log);
                            LogAssert(inputs[4].IsScalar(), opcode + " input[4] type isn't scalar", log);
                            mappedInstruction = scalarInstructionMap[opcode];
                        }
                        else
                        {
                            // Both buffer RESCALE forms are replacing, so the reordered input 0,
                            // the original third input, must be the output buffer and is not
                            // written.
                            if (inputs[1].IsScalar())
                            {
                                LogAssert(inputs[2].IsScalar(), opcode + " input[2] type isn't scalar", log);
                                LogAssert(inputs[3].IsScalar(), opcode + " input[3] type isn't scalar", log);
                                LogAssert(inputs[4].IsScalar(), opcode + " input[4] type isn't scalar", log);
                                mappedInstruction = bufferScalarInstructionMap[opcode];
                            }
                            else
                            {
                                LogAssert(!inputs[1].IsScalar(), opcode + " input[1] type is scalar", log);
                                LogAssert(!inputs[2].IsScalar(), opcode + " input[2] type is scalar", log);
                                LogAssert(!inputs[3].IsScalar(), opcode + " input[3] type is scalar", log);
                                LogAssert(!inputs[4].IsScalar(), opcode + " input[4] type is scalar", log);
                                mappedInstruction = bufferInstructionMap[opcode];
                            }
                        }
                        break;
                    // A fixed mapping with no inputs. NOISE is neither replacing nor stateful, so
                    // the instruction is just its word followed by the output reference.
                    case IntermediateOpcodes.NOISE:
                        LogAssert(inputCount == 0, "number of " + opcode + " inputs != 0", log);
                        LogAssert(outputCount == 1, "number of " + opcode + " outputs != 1", log);
                        LogAssert(outputs[0].Type == ReferenceType.Buffer, opcode + " output type isn't a buffer", log);
                        mappedInstruction = SynthOpcodeIds.NOISE;
                        break;
                    // Six inputs and a buffer output. BiquadProcess_2Pole is both replacing and
                    // stateful, so input 0 is left out, the remaining five inputs follow the
                    // output, and one state offset ends the instruction.
                    case IntermediateOpcodes.BiquadProcess_2Pole:
                        LogAssert(inputCount == 6, "number of " + opcode + " inputs != 6", log);
                        LogAssert(outputCount == 1, "number of " + opcode + " outputs != 1", log);
                        LogAssert(outputs[0].Type == ReferenceType.Buffer, opcode + " output type isn't a buffer", log);
                        mappedInstruction = SynthOpcodeIds.BiquadProcess_2Pole;
                        break;
                    // Same shape, checks and stream layout as the 2-pole case above.
                    case IntermediateOpcodes.BiquadProcess_4Pole:
                        LogAssert(inputCount == 6, "number of " + opcode + " inputs != 6", log);
                        LogAssert(outputCount == 1, "number of " + opcode + " outputs != 1", log);
                        LogAssert(outputs[0].Type == ReferenceType.Buffer, opcode + " output type isn't a buffer", log);
                        mappedInstruction = SynthOpcodeIds.BiquadProcess_4Pole;
                        break;
                    // Two scalar inputs produce five register outputs. None of these coefficient
                    // opcodes is replacing or stateful, so all five outputs and both inputs are
                    // written.
                    case IntermediateOpcodes.BiquadCoefficients_LowPass2Pole:
                    case IntermediateOpcodes.BiquadCoefficients_HighPass2Pole:
                    case IntermediateOpcodes.BiquadCoefficients_BandPass:
                    case IntermediateOpcodes.BiquadCoefficients_BandStop:
                    case IntermediateOpcodes.BiquadCoefficients_LowPass4Pole:
                    case IntermediateOpcodes.BiquadCoefficients_HighPass4Pole:
                        LogAssert(outputCount == 5, "number of " + opcode + " outputs != 5", log);
                        LogAssert(inputCount == 2, "number of " + opcode + " inputs != 2", log);
                        LogAssert(outputs[0].Type == ReferenceType.Register, opcode + " output[0] type isn't a register", log);
                        LogAssert(outputs[1].Type == ReferenceType.Register, opcode + " output[1] type isn't a register", log);
                        LogAssert(outputs[2].Type == ReferenceType.Register, opcode + " output[2] type isn't a register", log);
                        LogAssert(outputs[3].Type == ReferenceType.Register, opcode + " output[3] type isn't a register", log);
                        LogAssert(outputs[4].Type == ReferenceType.Register, opcode + " output[4] type isn't a register", log);
                        LogAssert(inputs[0].IsScalar(), opcode + " input[0] type isn't scalar", log);
                        LogAssert(inputs[1].IsScalar(), opcode + " input[1] type isn't scalar", log);
                        mappedInstruction = scalarInstructionMap[opcode];
                        break;
                    // Same as the group above but with a third scalar input, so three inputs
                    // follow the five outputs.
                    case IntermediateOpcodes.BiquadCoefficients_PeakingEQ:
                    case IntermediateOpcodes.BiquadCoefficients_LowShelf2Pole:
                    case IntermediateOpcodes.BiquadCoefficients_LowShelf4Pole:
                    case IntermediateOpcodes.BiquadCoefficients_HighShelf2Pole:
                    case IntermediateOpcodes.BiquadCoefficients_HighShelf4Pole:
                        LogAssert(outputCount == 5, "number of " + opcode + " outputs != 5", log);
                        LogAssert(inputCount == 3, "number of " + opcode + " inputs != 3", log);
                        LogAssert(outputs[0].Type == ReferenceType.Register, opcode + " output[0] type isn't a register", log);
                        LogAssert(outputs[1].Type == ReferenceType.Register, opcode + " output[1] type isn't a register", log);
                        LogAssert(outputs[2].Type == ReferenceType.Register, opcode + " output[2] type isn't a register", log);
                        LogAssert(outputs[3].Type == ReferenceType.Register, opcode + " output[3] type isn't a register", log);
                        LogAssert(outputs[4].Type == ReferenceType.Register, opcode + " output[4] type isn't a register", log);
                        LogAssert(inputs[0].IsScalar(), opcode + " input[0] type isn't scalar", log);
                        LogAssert(inputs[1].IsScalar(), opcode + " input[1] type isn't scalar", log);
                        LogAssert(inputs[2].IsScalar(), opcode + " input[2] type isn't scalar", log);
                        mappedInstruction = scalarInstructionMap[opcode];
                        break;
                    case IntermediateOpcodes.OSC_RAMP:
                        LogAssert(inputCount == 1, "number of " + opcode + " inputs != 1", log);
                        LogAssert(outputCount == 1, "number of " + opcode + " outputs != 1", log);
                        // OSC_RAMP picks its variant from the output kind first and then from the
                        // input kind. Only the scalar-output form requires a scalar input.
                        if (outputs[0].IsScalar())
                        {
                            LogAssert(inputs[0].IsScalar(), opcode + " input type isn't scalar", log);
                            mappedInstruction = SynthOpcodeIds.OSC_RAMP_SCALAR;
                        }
                        else
                        {
                            // All three OSC_RAMP forms take one state block. Only
                            // OSC_RAMP_BUFFER_BUFFER is replacing, so the buffer-input form writes
                            // just the output and the state offset after its word.
                            if (inputs[0].IsScalar())
                                mappedInstruction = SynthOpcodeIds.OSC_RAMP_BUFFER_SCALAR;
                            else
                                mappedInstruction = SynthOpcodeIds.OSC_RAMP_BUFFER_BUFFER;
                        }
                        break;
                    // Only the output kind is checked; the input kinds are left unchecked.
                    // TRIGGER_LATCH is stateful but not replacing, so both inputs are written
                    // before the state offset.
                    case IntermediateOpcodes.TRIGGER_LATCH:
                        LogAssert(inputCount == 2, "number of " + opcode + " inputs != 2", log);
                        LogAssert(outputCount == 1, "number of " + opcode + " outputs != 1", log);
                        LogAssert(outputs[0].Type == ReferenceType.Register, opcode + " first output type isn't a register", log);
                        mappedInstruction = SynthOpcodeIds.TRIGGER_LATCH;
                        break;
                    // Registers are required for both inputs and the output. Like TRIGGER_LATCH,
                    // this takes one state block and writes both inputs.
                    case IntermediateOpcodes.TRIGGER_DIFF:
                        LogAssert(inputCount == 2, "number of " + opcode + " inputs != 2", log);
                        LogAssert(outputCount == 1, "number of " + opcode + " outputs != 1", log);
                        LogAssert(outputs[0].Type == ReferenceType.Register, opcode + " output[0] type isn't a register", log);
                        LogAssert(inputs[0].Type == ReferenceType.Register, opcode + " input[0] type isn't a register", log);
                        LogAssert(inputs[1].Type == ReferenceType.Register, opcode + " input[1] type isn't a register", log);
                        mappedInstruction = SynthOpcodeIds.TRIGGER_DIFF;
                        break;
                    // Seven scalar inputs drive a buffer output, with an optional second register
                    // output. The buffer forms are stateful but not replacing, so all seven inputs
                    // are written, followed by the state offset.
                    case IntermediateOpcodes.ENV_GEN_LIN_INT:
                    case IntermediateOpcodes.ENV_GEN_LIN_OS:
                    case IntermediateOpcodes.ENV_GEN_LIN_RET:
                    case IntermediateOpcodes.ENV_GEN_EXP_INT:
                    case IntermediateOpcodes.ENV_GEN_EXP_OS:
                    case IntermediateOpcodes.ENV_GEN_EXP_RET:
                        LogAssert(inputCount == 7, "number of " + opcode + " inputs != 7", log);
                        LogAssert((outputCount == 1) || (outputCount == 2), "number of " + opcode + " outputs not 1 or 2", log);
                        LogAssert(outputs[0].Type == ReferenceType.Buffer, opcode + " output[0] type isn't a buffer", log);
                        if (outputCount == 2)
                        {
                            LogAssert(outputs[1].Type == ReferenceType.Register, opcode + " output[1] type isn't a register", log);
                        }
                        for (int i = 0; i < inputCount; i++)
                            LogAssert(inputs[i].IsScalar(), opcode + " input[" + i + "] type isn't scalar", log);

                        mappedInstruction = bufferInstructionMap[opcode];
                        break;
                    // Expects a Variable reference, which EncodeReference builds from a Variable
                    // element, and a register output. The opcode is neither replacing nor
                    // stateful.
                    case IntermediateOpcodes.READ_VARIABLE:
                        LogAssert(inputCount == 1, "number of " + opcode + " inputs != 1", log);
                        LogAssert(outputCount == 1, "number of " + opcode + " outputs != 1", log);
                        LogAssert(outputs[0].Type == ReferenceType.Register, opcode + " output type isn't a register", log);
                        LogAssert(inputs[0].Type == ReferenceType.Variable, opcode + " input type isn't a variable", log);
                        mappedInstruction = SynthOpcodeIds.READ_VARIABLE;
                        break;
                    case IntermediateOpcodes.FINISHED_TRIGGER:
                        LogAssert(inputCount == 2, "number of " + opcode + " inputs != 2", log);
                        LogAssert(outputCount == 0, "number of " + opcode + " outputs != 0", log);
                        LogAssert(inputs[0].Type == ReferenceType.Buffer, opcode + " input type isn't a buffer", log);
                        LogAssert(inputs[1].IsScalar(), opcode + " input[1] type isn't scalar", log);
                        // FINISHED_TRIGGER drops its buffer input and emits only the scalar second
                        // input. Because inputCount is reduced to 1, the packed word and the
                        // operand loop both reflect the single operand.
                        inputCount = 1; inputs[0] = inputs[1];
                        // With one input and zero outputs, the low byte of the instruction word is
                        // 0x10. The single scalar operand follows, and no state offset is added.
                        mappedInstruction = SynthOpcodeIds.FINISHED_TRIGGER;
                        break;
                    // Six scalar inputs and five register outputs, all checked in loops. Each form
                    // is stateful and not replacing, so the stream holds 13 16-bit values (26
                    // bytes): the word, five outputs, six inputs and one state offset.
                    case IntermediateOpcodes.TIMED_TRIGGER_INT:
                    case IntermediateOpcodes.TIMED_TRIGGER_OS:
                    case IntermediateOpcodes.TIMED_TRIGGER_RET:
                        LogAssert(inputCount == 6, "number of " + opcode + " inputs != 6", log);
                        LogAssert(outputCount == 5, "number of " + opcode + " outputs != 5", log);

                        for (int i = 0; i < inputCount; i++)
                            LogAssert(inputs[i].IsScalar(), opcode + " input[" + i + "] type isn't scalar", log);
                        for (int i = 0; i < outputCount; i++)
                            LogAssert(outputs[i].Type == ReferenceType.Register, opcode + " output[" + i + "] type isn't a register", log);
                        mappedInstruction = scalarInstructionMap[opcode];
                        break;
                    // The operations from here to AW_FILTER map directly to one instruction, with
                    // no operand count or type checks.
                    case IntermediateOpcodes.DECIMATE:
                        // DECIMATE is replacing and stateful, so input 0 is dropped from the
                        // stream and a state offset is appended even though no operand checks ran.
                        mappedInstruction = SynthOpcodeIds.DECIMATE;
                        break;
                    // COUNTER and COUNTER_TRIGGER each take a state block but are not replacing,
                    // so all of their inputs are written.
                    case IntermediateOpcodes.COUNTER:
                        mappedInstruction = SynthOpcodeIds.COUNTER;
                        break;
                    case IntermediateOpcodes.COUNTER_TRIGGER:
                        mappedInstruction = SynthOpcodeIds.COUNTER_TRIGGER;
                        break;
                    // All four delay forms are replacing and stateful. The output buffer doubles
                    // as input 0, and one state offset follows the remaining inputs.
                    case IntermediateOpcodes.SMALLDELAY_FRAC:
                        mappedInstruction = SynthOpcodeIds.SMALLDELAY_FRAC;
                        break;
                    case IntermediateOpcodes.SMALLDELAY_STATIC:
                        mappedInstruction = SynthOpcodeIds.SMALLDELAY_STATIC;
                        break;
                    case IntermediateOpcodes.SMALLDELAY_FRAC_FB:
                        mappedInstruction = SynthOpcodeIds.SMALLDELAY_FRAC_FB;
                        break;
                    case IntermediateOpcodes.SMALLDELAY_STATIC_FB:
                        mappedInstruction = SynthOpcodeIds.SMALLDELAY_STATIC_FB;
                        break;
                    // MAX picks its form from input 0 alone, with no operand checks. Both MAX
                    // forms are stateful, and MAX_BUFFER is also replacing.
                    case IntermediateOpcodes.MAX:
                        if (inputs[0].IsScalar()) mappedInstruction = scalarInstructionMap[opcode];
                        else mappedInstruction = bufferInstructionMap[opcode];
                        break;
                    // COMPRESSOR_EG and AW_FILTER are both replacing and stateful, so each drops
                    // input 0 from the stream and gets a state offset.
                    case IntermediateOpcodes.COMPRESSOR_EG:
                        mappedInstruction = SynthOpcodeIds.COMPRESSOR_EG;
                        break;
                    case IntermediateOpcodes.AW_FILTER:
                        mappedInstruction = SynthOpcodeIds.AW_FILTER;
                        break;
                    case IntermediateOpcodes.Switch_Norm:
                    case IntermediateOpcodes.Switch_Index:
                    case IntermediateOpcodes.Switch_Lerp:
                    case IntermediateOpcodes.Switch_EqualPower:
                        // The kind of the second input chooses between the scalar and buffer
                        // switch forms.
                        if (inputs[1].IsScalar())
                        {
                            // The scalar switch forms are not replacing, so every input is written
                            // in its original XML order.
                            mappedInstruction = scalarInstructionMap[opcode];
                        }
                        else
                        {
                            // In the buffer form, the second input is moved to the front. The note
                            // below gives the order the buffer switch expects.
                            mappedInstruction = bufferInstructionMap[opcode];

                            //switch buffer filter needs "the largest add dest" to be passed first and the switch input to be passed second
                            SynthReference tempReference = inputs[0];
                            // The swap happens after the opcode is chosen. The buffer forms are
                            // replacing, so the check after the switch requires the old input 1 to
                            // equal output 0, and the old input 0 becomes the first input written.
                            inputs[0] = inputs[1];
                            inputs[1] = tempReference;
                        }
                        break;
                    case IntermediateOpcodes.Allpass:
                        // Allpass picks its variant from the kind of its second input. The buffer
                        // form is a replacing instruction, so its input 0 must equal output 0.
                        if (inputs[1].IsScalar())
                        {
                            // Allpass_Static is also in replacingOpcodes, so the scalar-input form
                            // still needs input 0 to match output 0 and drops it from the stream.
                            // Both Allpass forms take one state block.
                            mappedInstruction = scalarInstructionMap[opcode];
                        }
                        else
                        {
                            mappedInstruction = bufferInstructionMap[opcode];
                        }
                        break;
                }

                // Replacing instructions work in place on their first operand. This is why several
                // cases above swap inputs into a fixed order before this check.
                bool replacing = replacingOpcodes.Contains(mappedInstruction);

                // This compares the type and the full id, unlike COPY's check on encoded values,
                // so ids that differ only above the low 8 bits are told apart here. END is not in
                // the list, so an unmapped instruction skips this check.
                if (replacing)
                {
                    // This only logs a warning. A mismatch still emits the instruction, with input
                    // 0 left out, so the program would read from the output location instead.
                    LogAssert((inputs[0].Type == outputs[0].Type && inputs[0].Id == outputs[0].Id),
                        opcode + " input and ouput have different types or different Ids", log);
                }

                // END marks an opcode that no case mapped, including any IntermediateOpcodes value
                // missing from the switch. The failure is only printed; the instruction is still
                // written with END as its opcode.
                if (mappedInstruction == SynthOpcodeIds.END)
                {
                    // Each reference prints through SynthReference.ToString as its type and id,
                    // for example Register_3 or Buffer_0.
                    Console.WriteLine("Failed to map intermediate instruction {0} with inputs:", opcode);
                    foreach (SynthReference reg in inputs)
                        Console.WriteLine(reg);
                    Console.WriteLine("Outputs:");
                    foreach (SynthReference reg in outputs)
                        Console.WriteLine(reg);
                }

                // Instruction word layout: mapped opcode in bits 8 and up, input count in bits
                // 4-7, output count in bits 0-3. For example opcode 5 with 2 inputs and 1 output
                // packs to 0x521. The cast to UInt16 on the next line keeps only the low 16 bits,
                // so only opcode values below 256 survive intact.
                uint synthOpcode = ((uint)mappedInstruction) << 8 | inputCount << 4 | outputCount;
                output.Write((UInt16)synthOpcode);
                // Outputs come first, each as a 16-bit encoded reference, then the inputs, then
                // any state offset. Only the counts in the instruction word tell where one
                // instruction ends and the next begins.
                for (uint i = 0; i < outputCount; ++i)
                {
                    output.Write(outputs[i].Encode());
                }

                uint inputIndex = 0;
                // For replacing instructions the first input is not written, because it must be
                // the same reference as output 0 (asserted above). The instruction reads and
                // writes that one location, and the word still records the full input count.
                if (replacing)
                    inputIndex = 1;

                // Example: a replacing instruction with 2 inputs and 1 output writes output 0 and
                // then input 1 only, which is two references after the word, while its word still
                // carries an input count of 2.
                for (; inputIndex < inputCount; ++inputIndex)
                {
                    output.Write(inputs[inputIndex].Encode());
                }

                // A stateful instruction gets the next free state offset appended after its
                // operands, and the running offset then advances by the opcode's block count. For
                // example, two stateful instructions in a row receive offsets 0 and 1.
                if (opcodeStateRequirements.ContainsKey(mappedInstruction))
                {
                    // The map values are counts of state blocks, added to stateOffset and written
                    // to the numStateBlocks header field.
                    int stateBlocksRequired = opcodeStateRequirements[mappedInstruction];
                    // The offset is cast to 16 bits for the stream. stateOffset itself stays an
                    // int and keeps growing for the header count.
                    output.Write((UInt16)stateOffset);
                    stateOffset += stateBlocksRequired;
                }
                // The cost is summed as a float and truncated to uint when it is written to the
                // header.
                instructionCost += EstimateCost(mappedInstruction);


            }

            // write the end opcode
            output.Write((UInt16)0xFFFF);

            // Pads the program to a 4-byte boundary to match the Alignment property. Everything
            // written is 16-bit, so the position is expected to be off by exactly 2 when it is
            // unaligned.
            if ((output.Tell() & 0x3) != 0)
            {
                LogAssert(((output.Tell() + 2) & 0x3) == 0, "((output.Tell()+2) & 3) is not 0", log);
                // Example: if the end marker leaves the position at 30, then 30 & 3 is 2, the
                // assert sees (30 + 2) & 3 == 0, and one zero word takes the stream to 32.
                output.Write((UInt16)0);
            }

            // Recorded after padding, so the stored size includes the end marker and any padding
            // word.
            UInt32 endOffset = output.Tell();

            // return to the beginning and write the correct file-size
            output.Seek(startOffset, SeekOrigin.Begin);
            // The stored program size excludes the header words written before fixupOffset. With
            // the debug cost word that header is 12 bytes, so a 40-byte span from start to end
            // records 28.
            output.Write(endOffset - startOffset - fixupOffset);
            // The state block count is written at the second header slot, matching the order of
            // the placeholders written above.
            output.Write(stateOffset);

            // This write must stay in step with the placeholder written under the same flag.
            // Otherwise the header layout and the program size, measured through fixupOffset,
            // would disagree.
            if (debug)
                output.Write((uint)instructionCost);

            // make sure we restore the position to the end of the file
            output.Seek(endOffset, SeekOrigin.Begin);

            // Reaching this line means every instance was written. LogAssert warnings and console
            // reports of unmapped operations do not change the result.
            return true;
        }

        /// <summary>
        /// Pairs a reference kind with a numeric id, built by EncodeReference. Serialize reads Type
        /// and Id for the replacing check and IsScalar for form selection, and writes Encode's
        /// value into the stream.
        /// </summary>
        private class SynthReference
        {
            public readonly ReferenceType Type;
            /// <summary>
            /// Declared as uint but always filled from a UInt16 parse, so it holds 0 to 65535.
            /// Encode keeps only the low byte.
            /// </summary>
            public readonly uint Id;

            public SynthReference(ReferenceType type, uint id)
            {
                Type = type; Id = id;
            }

            public ushort Encode()
            {
                // A reference is encoded as its type in the high byte and the low 8 bits of its id
                // in the low byte. For example, Register 3 encodes as 0x0103, and ids of 256 or
                // more lose their upper bits.
                UInt16 val = (UInt16)(((int)Type) << 8);
                val |= (byte)Id;
                return val;
            }

            public bool IsScalar()
            {
                // Registers, constants and variables all count as scalar; only buffers are not.
                return Type != ReferenceType.Buffer;
            }

            public override string ToString()
            {
                // Used when unmapped instructions are printed. The enum name and the decimal id
                // are joined by an underscore.
                return Type.ToString() + "_" + Id.ToString();
            }
        }

        /// <summary>
        /// The member order sets the values 0 to 3, and Encode puts that value in the high byte.
        /// Buffer references encode as 0x00xx, Register as 0x01xx, Constant as 0x02xx and Variable
        /// as 0x03xx, so reordering members changes the emitted stream.
        /// </summary>
        private enum ReferenceType
        {
            Buffer,
            Register,
            Constant,
            Variable
        }

        /// <summary>
        /// Maps one operand element to a SynthReference by its element name. The id attribute must
        /// exist, because reading Value on the null returned for a missing attribute throws
        /// NullReferenceException.
        /// </summary>
        private SynthReference EncodeReference(XElement reference)
        {
            ReferenceType type;
            UInt16 id;
            // A Static id is a one-letter prefix followed by a number. 'R' marks a register and
            // any other letter marks a constant, for example "R12" becomes Register 12. An empty
            // id string throws here.
            if (reference.Name.LocalName == "Static")
            {
                string id_string = reference.Attribute("id").Value;
                // The prefix test is case-sensitive, so "r12" is read as Constant 12 rather than
                // Register 12.
                if (id_string[0] == 'R')
                {
                    type = ReferenceType.Register;
                }
                else
                {
                    type = ReferenceType.Constant;
                }
                // UInt16.Parse throws on a non-numeric or out-of-range id, which stops
                // serialization of the whole element.
                id = UInt16.Parse(id_string.Substring(1));
            }
            else if (reference.Name.LocalName == "Variable")
            {
                type = ReferenceType.Variable;
                // Variable ids carry no prefix and are parsed whole; for example, id="4" gives
                // Variable 4.
                id = UInt16.Parse(reference.Attribute("id").Value);
            }
            else
            {
                // Any element name other than Static or Variable is treated as a buffer reference.
                type = ReferenceType.Buffer;
                // Buffer ids are also parsed whole, with no prefix letter, so id="2" gives Buffer
                // 2.
                id = UInt16.Parse(reference.Attribute("id").Value);
            }

            return new SynthReference(type, id);
        }

        #endregion

        #region Serializer Interface

        /// <summary>
        /// Ignores both writer and value and returns null, so no initializer text is produced by
        /// this serializer.
        /// </summary>
        public string WriteConstructorInitializerListEntry(System.IO.TextWriter writer, string value)
        {
            return null;
        }

        /// <summary>
        /// The declared fields follow the header order written by Serialize. The final "rage::u16 "
        /// is left open so the caller can complete the program array declaration. The costEstimate
        /// field assumes the debug header is present.
        /// </summary>
        public void WriteStructureEntry(System.IO.TextWriter writer)
        {
            writer.WriteLine("rage::u32 programSizeBytes;");
            writer.WriteLine("rage::u32 numStateBlocks;");
            writer.WriteLine("rage::u32 costEstimate;");
            // Every instruction word, operand reference, state offset, padding word and the end
            // marker are written as 16-bit values, which matches this element type.
            writer.Write("rage::u16 ");
        }

        /// <summary>
        /// Left empty, so nothing is written to the writer for this field.
        /// </summary>
        public void WriteFunctions(IndentedTextWriter writer, ICommonFieldDefinition fieldDefinition)
        {
        }

        #endregion

        #region Optimisation Timings

        /// <summary>
        /// The timing table is looked up by the opcode's enum name, so renaming a SynthOpcodeIds
        /// member changes which row of the table applies.
        /// </summary>
        private float EstimateCost(SynthOpcodeIds opcode)
        {
            // Serialize also calls this for END when an operation failed to map, so that name's
            // timing row, if any, is added to the total too.
            return m_OpcodeTimings.EstimateCost(opcode.ToString());
        }

        #endregion

    }
}
