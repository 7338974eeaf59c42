/*
 * Holds two string-keyed dictionaries, one for named inputs and one for named outputs, both
 * starting empty.
 */
using System.Collections.Generic;

namespace Zalbetro.code
{
    public class Globals
    {
        public Dictionary<string, object> Inputs { get; set; } = new();
        public Dictionary<string, object> Outputs { get; set; } = new();
    }
}
