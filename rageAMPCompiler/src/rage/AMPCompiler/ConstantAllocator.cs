using System.Collections.Generic;

namespace rage.AMPCompiler
{
    /// <summary>
    /// Numbers the synth's constants, one index a value; indexes 0 and 1 hold 0 and 1, which the
    /// runtime supplies itself.
    /// </summary>
    class ConstantAllocator
    {
        public readonly List<(int Index, float Value)> Constants = new List<(int Index, float Value)> { (0, 0.0f), (1, 1.0f) };

        public (int Index, float Value) Allocate(float value)
        {
            int index = this.Constants.FindIndex(c => c.Value == value);
            if (index == -1)
            {
                index = this.Constants.Count;
                this.Constants.Add((index, value));
            }
            return this.Constants[index];
        }
    }
}
