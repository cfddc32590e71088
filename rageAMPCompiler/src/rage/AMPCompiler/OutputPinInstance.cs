using System.Collections.Generic;
using System.Xml.Linq;

namespace rage.AMPCompiler
{
    /// <summary>
    /// One output of a module, with the inputs it feeds and, once allocated, the buffer (Dynamic)
    /// or register (Static) it is written to.
    /// </summary>
    class OutputPinInstance
    {
        public readonly ModuleInstance ParentModule;
        public readonly int Index;
        public readonly List<InputPinInstance> OutputDestinations;

        int m_ReadersLeft;

        public OutputPinInstance(ModuleInstance parentModule, int index)
        {
            this.ParentModule = parentModule;
            this.Index = index;
            this.OutputDestinations = new List<InputPinInstance>();
        }

        public SynthBuffer Buffer { get; private set; }
        public int Register { get; private set; }

        /// <summary>
        /// The module's format for this output; an Either output passes on its first input's.
        /// </summary>
        public PinFormat InstanceFormat
        {
            get
            {
                PinFormat format = this.ParentModule.GetOutputFormat(this.Index);
                if (format != PinFormat.Either)
                {
                    return format;
                }
                InputPinInstance input = this.ParentModule.Inputs[0];
                return input.IsConnected ? input.OtherPin.InstanceFormat : input.InstanceFormat;
            }
        }

        /// <summary>
        /// The module's state for this output; an Either output is Dynamic only when its first
        /// input reads a Dynamic output.
        /// </summary>
        public PinState State
        {
            get
            {
                PinState state = this.ParentModule.GetOutputState(this.Index);
                if (state != PinState.Either)
                {
                    return state;
                }
                InputPinInstance input = this.ParentModule.Inputs[0];
                return input.IsConnected ? input.OtherPin.State : PinState.Static;
            }
        }

        /// <summary>
        /// Takes a register for a Static output; a Dynamic output takes over inputBuffer where it
        /// is given, else a new buffer.
        /// </summary>
        public void Allocate(RuntimeContext context, SynthBuffer inputBuffer)
        {
            m_ReadersLeft = this.OutputDestinations.Count;
            if (this.State == PinState.Dynamic)
            {
                this.Buffer = inputBuffer ?? new SynthBuffer(context.BufferPool.Allocate());
            }
            else
            {
                this.Register = context.RegisterPool.Allocate();
            }
        }

        /// <summary>
        /// Called once a reader has been allocated (and once for an output nobody reads): the last
        /// call hands the buffer or register back to its pool.
        /// </summary>
        public void Release(RuntimeContext context)
        {
            if (--m_ReadersLeft > 0)
            {
                return;
            }
            if (this.Buffer != null)
            {
                context.BufferPool.Release(this.Buffer.BufferId);
            }
            else
            {
                context.RegisterPool.Release(this.Register);
            }
        }

        public XElement Serialize()
        {
            if (this.Buffer != null)
            {
                return new XElement("Buffer", new XAttribute("id", this.Buffer.BufferId));
            }
            return new XElement("Static", new XAttribute("id", "R" + this.Register));
        }
    }
}
