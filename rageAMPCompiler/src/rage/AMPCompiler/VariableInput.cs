using System.Xml.Linq;

namespace rage.AMPCompiler
{
    /// <summary>
    /// Reads an exposed variable into a register; the static value of its only input is the
    /// variable's initial value, and VariableId is set by SynthGraph.
    /// </summary>
    class VariableInput : ModuleInstance
    {
        public VariableInput(XElement element) : base(element) { }

        public int VariableId { get; set; }

        public override int NumInputs { get { return 1; } }
        public override int NumOutputs { get { return 1; } }
        public override int NumFields { get { return 0; } }

        /// <summary>
        /// The input is read from the variable, not from a constant.
        /// </summary>
        public override bool ShouldSerializeInput(int index)
        {
            return false;
        }

        public override XElement Serialize()
        {
            XElement operation = base.Serialize();
            operation.Element("Inputs").Add(new XElement("Variable", new XAttribute("id", this.VariableId)));
            return operation;
        }

        public override IntermediateOpcodes Instruction
        {
            get { return IntermediateOpcodes.READ_VARIABLE; }
        }
    }
}
