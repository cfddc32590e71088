/*
 * An enumerable string collection, filled from Hash objects, that reports a string's index.
 */
using System.Collections.Generic;
using rage.ToolLib;

namespace rage.Compiler
{
    public interface IStringTable : IEnumerable<string>
    {
        void Add(Hash hash);
        int IndexOf(string value);
    }
}
