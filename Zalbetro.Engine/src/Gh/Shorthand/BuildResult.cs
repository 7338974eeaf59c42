/*
 * Collects the outcome of one shorthand build pass: error and note messages, the logical-id to
 * guid map, the document objects created, touched or placed, the lines whose structural writes
 * failed, and running counts.
 */
using System.Collections.Generic;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using static Zalbetro.Engine.Fmt;

namespace Zalbetro.Engine.Gh.Shorthand {
    public class BuildResult {
        public readonly List<string> Errors = new List<string>();
        public readonly List<string> Notes = new List<string>();
        public readonly Dictionary<string, string> IdMap = new Dictionary<string, string>(); // logical id -> guid
        public readonly List<IGH_DocumentObject> Created = new List<IGH_DocumentObject>();
        /// <summary>
        /// A set, so an object recorded more than once still appears only once.
        /// </summary>
        public readonly HashSet<IGH_DocumentObject> Touched = new HashSet<IGH_DocumentObject>();
        public readonly HashSet<int> FailedLines = new HashSet<int>(); // structural writes already failed for these lines
        public readonly HashSet<IGH_DocumentObject> Placed = new HashSet<IGH_DocumentObject>(); // @ anchored, or grid-placed fresh
        /// <summary>
        /// Each tally starts at zero, and nothing here keeps it in step with the collections above.
        /// </summary>
        public int Wires, Deleted, Values, GroupsNew, LinesOk, Lines;
    }
}
