using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace rage.AMPCompiler
{
    class OpcodeTimings
    {
        Dictionary<string, float> OpcodeTimes;

        public OpcodeTimings(string csvPath)
        {
            OpcodeTimes = new Dictionary<string, float>();

            // The first line is treated as a header; each later row needs at least four
            // comma-separated fields, and the time is read from the fourth.
            using StreamReader sr = new StreamReader(csvPath);
            sr.ReadLine();
            while (!sr.EndOfStream)
            {
                string line = sr.ReadLine();
                string[] values = line.Split(',');
                // Add throws on a repeated opcode name; times are written with a dot, whatever the culture.
                OpcodeTimes.Add(values[0], float.Parse(values[3], CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Opcodes missing from the table cost zero, so missing rows quietly lower the estimate.
        /// </summary>
        public float EstimateCost(string opcodeName)
        {
            if (OpcodeTimes.ContainsKey(opcodeName))
                return OpcodeTimes[opcodeName];
            return 0.0f;
        }
    }
}
