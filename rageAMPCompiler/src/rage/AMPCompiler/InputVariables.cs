using System.Collections.Generic;

namespace rage.AMPCompiler
{
    /// <summary>
    /// The synth's exposed variables, numbered in the order they are added.
    /// </summary>
    class InputVariables
    {
        public readonly List<(string Name, float InitialValue)> Variables = new List<(string Name, float InitialValue)>();

        public int Add(string name, float initialValue)
        {
            this.Variables.Add((name, initialValue));
            return this.Variables.Count - 1;
        }
    }
}
