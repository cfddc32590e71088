using System.Xml.Linq;

namespace rage.AMPCompiler
{
    /// <summary>
    /// One input of a module: wired to another module's output, or else holding a static value,
    /// which is read from a constant once AllocateConstants has run.
    /// </summary>
    class InputPinInstance
    {
        public readonly ModuleInstance ParentModule;
        public readonly int Index;

        public InputPinInstance(ModuleInstance parentModule, int index)
        {
            this.ParentModule = parentModule;
            this.Index = index;
            this.InstanceFormat = this.Format;
        }

        public OutputPinInstance OtherPin { get; private set; }
        public float StaticValue { get; set; }
        public (int Index, float Value) Constant { get; set; }

        /// <summary>
        /// The format that the module declares for this input.
        /// </summary>
        public PinFormat Format
        {
            get { return this.ParentModule.GetInputFormat(this.Index); }
        }

        /// <summary>
        /// The format of this instance's values; it starts as Format, and for an Either input that
        /// is unconnected it tells the format of its static value.
        /// </summary>
        public PinFormat InstanceFormat { get; set; }

        public bool IsConnected
        {
            get { return this.OtherPin != null; }
        }

        /// <summary>
        /// The buffer this input reads, or null where it reads a register or a constant.
        /// </summary>
        public SynthBuffer Buffer
        {
            get { return this.IsConnected ? this.OtherPin.Buffer : null; }
        }

        /// <summary>
        /// Leaves any earlier source first, so an input has one source at most.
        /// </summary>
        public void Connect(OutputPinInstance output)
        {
            this.Disconnect();
            this.OtherPin = output;
            output.OutputDestinations.Add(this);
        }

        public void Disconnect()
        {
            if (this.IsConnected)
            {
                this.OtherPin.OutputDestinations.Remove(this);
                this.OtherPin = null;
            }
        }

        public XElement Serialize()
        {
            if (this.IsConnected)
            {
                return this.OtherPin.Serialize();
            }
            return new XElement("Static", new XAttribute("id", "C" + this.Constant.Index));
        }
    }
}
