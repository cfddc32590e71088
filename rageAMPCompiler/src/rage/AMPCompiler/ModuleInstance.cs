using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace rage.AMPCompiler
{
    /// <summary>
    /// One module of a synth graph: its pins and fields, its processing stage, and the operation
    /// it compiles to. A module read from XML takes its DebugOnly flag, its field values and its
    /// inputs' static values and connections from the element.
    /// </summary>
    abstract class ModuleInstance
    {
        public readonly InputPinInstance[] Inputs;
        public readonly OutputPinInstance[] Outputs;
        protected readonly float[] m_FieldValues;

        readonly List<(InputPinInstance Input, int ModuleId, int OutputId)> m_Connections;

        protected ModuleInstance()
        {
            this.Inputs = Enumerable.Range(0, this.NumInputs).Select(i => new InputPinInstance(this, i)).ToArray();
            this.Outputs = Enumerable.Range(0, this.NumOutputs).Select(i => new OutputPinInstance(this, i)).ToArray();
            m_FieldValues = new float[this.NumFields];
            m_Connections = new List<(InputPinInstance Input, int ModuleId, int OutputId)>();
        }

        protected ModuleInstance(XElement element) : this()
        {
            this.DebugOnly = (bool?)element.Element("DebugOnly") ?? false;

            int index = 0;
            foreach (XElement valueElement in element.Elements("Fields").Elements("Value"))
            {
                m_FieldValues[index++] = (float)valueElement;
            }

            index = 0;
            foreach (XElement inputElement in element.Elements("Inputs").Elements("Instance"))
            {
                InputPinInstance input = this.Inputs[index++];
                input.StaticValue = (float?)inputElement.Element("StaticValue") ?? 0.0f;
                if (inputElement.Element("Module") != null)
                {
                    m_Connections.Add((input, (int)inputElement.Element("Module"), (int)inputElement.Element("Output")));
                }
            }
        }

        public abstract int NumInputs { get; }
        public abstract int NumOutputs { get; }
        public abstract int NumFields { get; }
        public abstract IntermediateOpcodes Instruction { get; }

        public float[] FieldValues
        {
            get { return m_FieldValues; }
        }

        public bool DebugOnly { get; private set; }
        public bool HasExpanded { get; set; }
        public int ProcessingStage { get; set; }

        public bool IsAudioInput
        {
            get { return this is AudioInput; }
        }

        public bool IsAudioOutput
        {
            get { return this is AudioOutput; }
        }

        public bool ShouldSerialize
        {
            get { return this.Instruction != IntermediateOpcodes.INVALID; }
        }

        public virtual PinFormat GetInputFormat(int index)
        {
            return PinFormat.Normalized;
        }

        public virtual PinFormat GetOutputFormat(int index)
        {
            return PinFormat.Normalized;
        }

        public virtual PinState GetInputState(int index)
        {
            return PinState.Static;
        }

        public virtual PinState GetOutputState(int index)
        {
            return PinState.Static;
        }

        /// <summary>
        /// An input left out is neither given a constant nor written with the operation.
        /// </summary>
        public virtual bool ShouldSerializeInput(int index)
        {
            return true;
        }

        /// <summary>
        /// An output left out is neither allocated nor written with the operation.
        /// </summary>
        public virtual bool ShouldSerializeOutput(int index)
        {
            return true;
        }

        /// <summary>
        /// Every module that no audio output reads is removed.
        /// </summary>
        public bool ShouldRemoveWhenDisconnected()
        {
            return true;
        }

        /// <summary>
        /// Wires each input read from XML to the output it names, by module id (the list's index).
        /// </summary>
        public void SetupConnections(List<ModuleInstance> moduleInstances)
        {
            foreach (var connection in m_Connections)
            {
                connection.Input.Connect(moduleInstances[connection.ModuleId].Outputs[connection.OutputId]);
            }
        }

        #region Passes
        /// <summary>
        /// A built-in module replaces itself by the modules that implement it; others do nothing.
        /// </summary>
        public virtual void ExpandBuiltInImplementations(SynthGraph graph)
        {
        }

        /// <summary>
        /// A module whose outputs can be worked out now pushes them to its destinations as static
        /// values; others do nothing.
        /// </summary>
        public virtual void EvaluateOffline()
        {
        }

        /// <summary>
        /// Walks up the inputs carrying the modules on the way; meeting one of them again is a
        /// feedback loop, which has no processing order, so the synth is refused.
        /// </summary>
        public void CheckForInfiniteRecursion(List<ModuleInstance> path)
        {
            path = path ?? new List<ModuleInstance>();
            if (path.Contains(this))
            {
                throw new InvalidDataException(string.Format("Feedback loop through a {0} module", this.GetType().Name));
            }

            path.Add(this);
            foreach (InputPinInstance input in this.Inputs.Where(i => i.IsConnected))
            {
                input.OtherPin.ParentModule.CheckForInfiniteRecursion(path);
            }
            path.Remove(this);
        }

        /// <summary>
        /// Records the longest path from an audio output, so every source is deeper than its
        /// readers.
        /// </summary>
        public void ComputeProcessingStage(int depth)
        {
            if (depth <= this.ProcessingStage)
            {
                return;
            }

            this.ProcessingStage = depth;
            foreach (InputPinInstance input in this.Inputs.Where(i => i.IsConnected))
            {
                input.OtherPin.ParentModule.ComputeProcessingStage(depth + 1);
            }
        }

        /// <summary>
        /// Run in processing order. Output 0 works in place on the buffer of input 0 where both are
        /// Dynamic (the copy pass leaves this module its only reader); a source's buffer or
        /// register is freed once its last reader is allocated.
        /// </summary>
        public virtual void AllocateBuffers(RuntimeContext context)
        {
            for (int index = 0; index < this.Outputs.Length; index++)
            {
                if (this.ShouldSerializeOutput(index))
                {
                    this.Outputs[index].Allocate(context, (index == 0 && this.Inputs.Length > 0) ? this.Inputs[0].Buffer : null);
                }
            }

            foreach (InputPinInstance input in this.Inputs.Where(i => i.IsConnected))
            {
                if (input.Buffer == null || this.Outputs.Length == 0 || this.Outputs[0].Buffer != input.Buffer)
                {
                    input.OtherPin.Release(context);
                }
            }

            for (int index = 0; index < this.Outputs.Length; index++)
            {
                if (this.ShouldSerializeOutput(index) && this.Outputs[index].OutputDestinations.Count == 0)
                {
                    this.Outputs[index].Release(context);
                }
            }
        }

        public void AllocateConstants(RuntimeContext context)
        {
            foreach (InputPinInstance input in this.Inputs.Where(i => !i.IsConnected && this.ShouldSerializeInput(i.Index)))
            {
                input.Constant = context.ConstantAllocator.Allocate(input.StaticValue);
            }
        }

        /// <summary>
        /// No module has work left once allocation is done.
        /// </summary>
        public void FinalOptimisation()
        {
        }
        #endregion

        #region Graph Editing
        /// <summary>
        /// Hands the value to each destination as a static value, cutting its connection.
        /// </summary>
        protected void PushStaticValueToDestinations(double value, List<InputPinInstance> destinations, PinFormat format)
        {
            foreach (InputPinInstance destination in destinations.ToList())
            {
                destination.Disconnect();
                destination.StaticValue = (float)value;
                destination.InstanceFormat = format;
            }
        }

        /// <summary>
        /// Gives destination the source and static value of input, which keeps them.
        /// </summary>
        protected void DuplicateInput(InputPinInstance destination, InputPinInstance input)
        {
            destination.StaticValue = input.StaticValue;
            if (input.IsConnected)
            {
                destination.Connect(input.OtherPin);
            }
        }

        /// <summary>
        /// Moves the source and static value of input onto destination.
        /// </summary>
        protected void RewireInput(InputPinInstance destination, InputPinInstance input)
        {
            this.DuplicateInput(destination, input);
            input.Disconnect();
        }

        /// <summary>
        /// Moves every input that output feeds onto destination.
        /// </summary>
        protected void RewireOutputs(OutputPinInstance destination, OutputPinInstance output)
        {
            foreach (InputPinInstance input in output.OutputDestinations.ToList())
            {
                input.Connect(destination);
            }
        }
        #endregion

        #region Serialization
        /// <summary>
        /// The operation: an element named after Instruction with its Inputs and Outputs.
        /// </summary>
        public virtual XElement Serialize()
        {
            return new XElement(this.Instruction.ToString(),
                new XElement("Inputs", this.Inputs.Where(i => this.ShouldSerializeInput(i.Index)).Select(i => i.Serialize())),
                new XElement("Outputs", this.Outputs.Where(o => this.ShouldSerializeOutput(o.Index)).Select(o => o.Serialize())));
        }

        public void DebugPrint()
        {
            Console.WriteLine("{0} {1}: {2}", this.ProcessingStage, this.GetType().Name,
                this.ShouldSerialize ? this.Serialize().ToString(SaveOptions.DisableFormatting) : string.Empty);
        }
        #endregion
    }
}
