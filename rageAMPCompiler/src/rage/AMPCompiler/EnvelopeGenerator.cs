/*
 * Describes an envelope generator module with seven inputs, six outputs and two fields (release
 * type and trigger mode) that is not compiled to an instruction of its own.
 * ExpandBuiltInImplementations replaces it in the graph with an EGSimple, which takes all the
 * inputs and drives the envelope and finished outputs. It also adds a TimedTrigger, but only when
 * one of the four phase-active outputs has a destination. The TimedTrigger gets copies of six
 * inputs and a mode taken from the trigger-mode field. Both helper modules are wired purely by pin
 * position.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace rage.AMPCompiler
{
    /// <summary>
    /// An envelope generator.
    /// </summary>
    class EnvelopeGenerator : ModuleInstance
    {
        #region Inner Enumerations
        /// <summary>
        /// Field order: release type at 0, trigger mode at 1, so NumFields is 2. The expansion
        /// copies fields 0 and 1 onto the EGSimple by these positions.
        /// </summary>
        private enum synthEnvelopeGeneratorFields
        {
            kReleaseType = 0,
            kTriggerMode,
            kEnvelopeGeneratorNumFields
        }

        /// <summary>
        /// Input positions: predelay 0, attack 1, decay 2, sustain 3, hold 4, release 5, trigger 6.
        /// The EGSimple receives each one at the same index.
        /// </summary>
        private enum synthEnvelopeGeneratorInputs
        {
            kEnvelopeGeneratorPredelay = 0,
            kEnvelopeGeneratorAttack,
            kEnvelopeGeneratorDecay,
            kEnvelopeGeneratorSustain,
            kEnvelopeGeneratorHold,
            kEnvelopeGeneratorRelease,
            kEnvelopeGeneratorTrigger,
            kEnvelopeGeneratorNumInputs
        };

        /// <summary>
        /// Output 0 is the envelope, outputs 1 to 4 flag the attack, decay, hold and release
        /// phases, and output 5 is finished. Only outputs 0 and 5 come from the EGSimple; outputs 1
        /// to 4 come from the TimedTrigger.
        /// </summary>
        private enum synthEnvelopeGeneratorOutputs
        {
            kEnvelopeGeneratorEnvelope = 0,
            kEnvelopeGeneratorAttackActive,
            kEnvelopeGeneratorDecayActive,
            kEnvelopeGeneratorHoldActive,
            kEnvelopeGeneratorReleaseActive,
            kEnvelopeGeneratorFinished,
            kEnvelopeGeneratorNumOutputs
        };

        /// <summary>
        /// The values match the integer stored in field 0, which ReleaseType casts to this type.
        /// </summary>
        private enum synthEnvelopeReleaseType
        {
            Linear = 0,
            Exponential,
        };

        /// <summary>
        /// The values match the integer stored in field 1. TriggerMode reads it, and the expansion
        /// maps it onto TimedTrigger.TriggerMode.
        /// </summary>
        private enum synthEnvelopeTriggerMode
        {
            OneShot = 0,
            Retrigger,
            Interruptible,
        };
        #endregion

        #region Construction

        public EnvelopeGenerator(XElement element) : base(element) { }

        public EnvelopeGenerator() : base()
        {
        }

        #endregion

        private int InputIndex(synthEnvelopeGeneratorInputs inputId)
        {
            return (int)inputId;
        }

        public override Int32 NumInputs
        {
            get
            {
                return InputIndex(synthEnvelopeGeneratorInputs.kEnvelopeGeneratorNumInputs);
            }
        }

        private int OutputIndex(synthEnvelopeGeneratorOutputs outputId)
        {
            return (int)outputId;
        }

        public override int NumOutputs
        {
            get
            {
                return OutputIndex(synthEnvelopeGeneratorOutputs.kEnvelopeGeneratorNumOutputs);
            }
        }

        private int FieldIndex(synthEnvelopeGeneratorFields fieldId)
        {
            return (int)fieldId;
        }

        public override int NumFields
        {
            get
            {
                return FieldIndex(synthEnvelopeGeneratorFields.kEnvelopeGeneratorNumFields);
            }
        }

        public override PinFormat GetInputFormat(Int32 index)
        {
            // All inputs are normalized
            return PinFormat.Normalized;
        }

        public override PinFormat GetOutputFormat(Int32 index)
        {
            // All outputs are normalized
            return PinFormat.Normalized;
        }

        public override PinState GetInputState(Int32 index)
        {
            // No inputs are dynamic
            return PinState.Static;
        }

        public override PinState GetOutputState(Int32 index)
        {
            // Only the envelope output changes at run time; the phase flags and the finished
            // output are reported Static.
            if (index == OutputIndex(synthEnvelopeGeneratorOutputs.kEnvelopeGeneratorEnvelope))
                return PinState.Dynamic;
            else
                return PinState.Static;
        }

        public override void ExpandBuiltInImplementations(SynthGraph graph)
        {
            // Expand EnvelopeGenerator modules into constituent parts: a
            // TimedTrigger and an EGSimple.
            // First, get the trigger going

            // Only use the trigger if any of the secondary outputs are used.
            if (this.Outputs.Count() == OutputIndex(synthEnvelopeGeneratorOutputs.kEnvelopeGeneratorNumOutputs))
            {
                // The trigger is created only when the module has all six outputs and at least one
                // of outputs 1 to 4 has a destination. Output 5 (finished) is not checked because
                // the EGSimple supplies it.
                bool wantTrigger = false;
                for (int index = OutputIndex(synthEnvelopeGeneratorOutputs.kEnvelopeGeneratorAttackActive);
                    index <= OutputIndex(synthEnvelopeGeneratorOutputs.kEnvelopeGeneratorReleaseActive); index++)
                {
                    if (this.Outputs[index].OutputDestinations.Count > 0)
                        wantTrigger = true;
                }

                if (wantTrigger)
                {
                    // Create and parameterize the TimedTrigger
                    TimedTrigger tt = graph.CreateModuleInstance<TimedTrigger>();
                    // A field value outside 0 to 2 matches no case and leaves tt.Mode as the new
                    // instance had it.
                    switch (TriggerMode)
                    {
                        case synthEnvelopeTriggerMode.Retrigger:
                            tt.Mode = TimedTrigger.TriggerMode.Retrigger;
                            break;
                        case synthEnvelopeTriggerMode.Interruptible:
                            tt.Mode = TimedTrigger.TriggerMode.Interruptible;
                            break;
                        case synthEnvelopeTriggerMode.OneShot:
                            tt.Mode = TimedTrigger.TriggerMode.OneShot;
                            break;
                    }

                    // The TimedTrigger's input order differs from ours: trigger first, then
                    // predelay, attack, decay, hold and release, with sustain left out. These are
                    // duplicated before the loop further down moves every one of our inputs onto
                    // the EGSimple.
                    DuplicateInput(tt.Inputs[0],
                        this.Inputs[InputIndex(synthEnvelopeGeneratorInputs.kEnvelopeGeneratorTrigger)]);

                    DuplicateInput(tt.Inputs[1],
                        this.Inputs[InputIndex(synthEnvelopeGeneratorInputs.kEnvelopeGeneratorPredelay)]);

                    DuplicateInput(tt.Inputs[2],
                        this.Inputs[InputIndex(synthEnvelopeGeneratorInputs.kEnvelopeGeneratorAttack)]);

                    DuplicateInput(tt.Inputs[3],
                        this.Inputs[InputIndex(synthEnvelopeGeneratorInputs.kEnvelopeGeneratorDecay)]);

                    DuplicateInput(tt.Inputs[4],
                        this.Inputs[InputIndex(synthEnvelopeGeneratorInputs.kEnvelopeGeneratorHold)]);

                    DuplicateInput(tt.Inputs[5],
                        this.Inputs[InputIndex(synthEnvelopeGeneratorInputs.kEnvelopeGeneratorRelease)]);

                    // Now use the TimedTrigger outputs as our OutputDestinations

                    RewireOutputs(tt.Outputs[0],
                        this.Outputs[OutputIndex(synthEnvelopeGeneratorOutputs.kEnvelopeGeneratorAttackActive)]);

                    // TimedTrigger outputs 0 to 3 take over the destinations of our outputs 1 to
                    // 4, in phase order.
                    RewireOutputs(tt.Outputs[1],
                        this.Outputs[OutputIndex(synthEnvelopeGeneratorOutputs.kEnvelopeGeneratorDecayActive)]);

                    RewireOutputs(tt.Outputs[2],
                        this.Outputs[OutputIndex(synthEnvelopeGeneratorOutputs.kEnvelopeGeneratorHoldActive)]);

                    RewireOutputs(tt.Outputs[3],
                        this.Outputs[OutputIndex(synthEnvelopeGeneratorOutputs.kEnvelopeGeneratorReleaseActive)]);
                    
                }
            }

            // The envelope generator math.
            EGSimple eg = graph.CreateModuleInstance<EGSimple>();

            // Move our inputs onto the Simple EG
            for (int index = 0; index < this.Inputs.Count(); index++)
                RewireInput(eg.Inputs[index], this.Inputs[index]);


            // The EGSimple is created whether or not a trigger was. Its output 0 takes the
            // envelope destinations and output 1 the finished destinations; the loop above moved
            // all seven inputs across by index.
            RewireOutputs(eg.Outputs[0], Outputs[OutputIndex(synthEnvelopeGeneratorOutputs.kEnvelopeGeneratorEnvelope)]);
            RewireOutputs(eg.Outputs[1], Outputs[OutputIndex(synthEnvelopeGeneratorOutputs.kEnvelopeGeneratorFinished)]);
            // Both fields are copied by position, so the EGSimple gets release type at 0 and
            // trigger mode at 1.
            eg.FieldValues[0] = this.FieldValues[0];
            eg.FieldValues[1] = this.FieldValues[1];
        }

        private synthEnvelopeReleaseType ReleaseType
        {
            get
            {
                // The stored value is cast to int and then to the enum. C# does not range-check
                // enum casts, so an out-of-range value gives an unnamed enum value rather than an
                // error.
                return (synthEnvelopeReleaseType)(int)m_FieldValues[FieldIndex(synthEnvelopeGeneratorFields.kReleaseType)];
            }
        }

        private synthEnvelopeTriggerMode TriggerMode
        {
            get
            {
                // Uses the same cast as ReleaseType; the switch in the expansion matches none of
                // the unnamed values.
                return (synthEnvelopeTriggerMode)(int)m_FieldValues[FieldIndex(synthEnvelopeGeneratorFields.kTriggerMode)];
            }
        }

        public override IntermediateOpcodes Instruction
        {
            get
            {
                // This gets expanded offline
                return IntermediateOpcodes.INVALID;
            }
        }
    }
}
