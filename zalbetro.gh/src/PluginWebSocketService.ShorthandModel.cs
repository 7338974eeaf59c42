/*
 * Turns a set of Grasshopper canvas objects into a line-based text shorthand, and declares the
 * data shapes for node and wire payloads and for build and layout bookkeeping.
 * GenerateShorthandFromGuids looks up the guids in the document and can widen them through
 * GetSpiderWebNeighborhood. It then makes two passes: the first writes N, C, P and E lines for
 * each object and registers a short id for it, and the second writes W lines for incoming wires
 * using those ids. The static fields at the top are class-wide state that this method never reads
 * or writes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Geometry;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Data;
using Grasshopper.GUI;
using System.Net.WebSockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;
using Grasshopper.GUI.Canvas;
using System.Text.RegularExpressions;
using System.Reflection;

namespace zalbetro
{
    public static partial class PluginWebSocketService
    {
        // Guids of the objects spawned most recently.
        private static List<Guid> _lastSpawnedGuids = new List<Guid>();
        // Guids spawned during the current session.
        private static List<Guid> _sessionSpawnedGuids = new List<Guid>();
        /// <summary>
        /// Set to local time when the class is first initialised.
        /// </summary>
        private static DateTime _lastActivity = DateTime.Now;
        private static bool _isRunning = false;

        /// <summary>
        /// With depth 0 only the listed objects are described. Guids that do not resolve are
        /// skipped silently, and "No objects found." is returned when none resolve.
        /// </summary>
        private static string GenerateShorthandFromGuids(GH_Document doc, List<Guid> guids, int depth = 0)
        {
            StringBuilder sb = new StringBuilder();
            Dictionary<Guid, string> nodeTracker = new Dictionary<Guid, string>();
            var objects = new List<IGH_DocumentObject>();
            var initialObjects = new List<IGH_DocumentObject>();
            foreach (var id in guids)
            {
                // Passing false for topLevelOnly lets the lookup also find objects nested below
                // the top level, such as component parameters.
                var o = doc.FindObject(id, false);
                if (o != null) initialObjects.Add(o);
            }
            
            if (depth > 0)
            {
                // The set removes objects that appear in more than one neighbourhood. Because the
                // list is built from a hash set, the output order is not tied to the order of the
                // guids.
                var hashSet = new HashSet<IGH_DocumentObject>();
                foreach (var o in initialObjects)
                {
                    var web = GetSpiderWebNeighborhood(o, depth);
                    foreach (var w in web) hashSet.Add(w);
                }
                objects = hashSet.ToList();
            }
            else
            {
                objects = initialObjects;
            }
            
            // This plain message is returned instead of a header with no body.
            if (objects.Count == 0) return "No objects found.";

            sb.AppendLine("# PROMPT: Reverse Engineered zalbetro.gh Shorthand");
            sb.AppendLine(""); 

            foreach (var obj in objects)
            {
                // The id is the nickname's letters and digits plus the first four guid characters.
                // For example, nickname "Move 2" with a guid starting "3f2a" gives "Move2_3f2a",
                // and an empty or symbol-only nickname gives "obj_3f2a".
                string rawName = new string(obj.NickName.Where(char.IsLetterOrDigit).ToArray());
                if (string.IsNullOrEmpty(rawName)) rawName = "obj";
                string shortName = $"{rawName}_{obj.InstanceGuid.ToString().Substring(0,4)}";
                // Every object in the list is registered here before any W line is written, so the
                // second pass can index nodeTracker by its own object without a missing key.
                nodeTracker[obj.InstanceGuid] = shortName;

                if (obj is GH_Group g)
                {
                    sb.AppendLine($"N {shortName} | Group | Special");
                    // Members that are already registered reuse their id. Any other member gets an
                    // id rebuilt by the same rule, so it matches what a later registration or wire
                    // line would produce. Members no longer in the document are dropped.
                    var memberIds = g.ObjectIDs.Select(id =>
                    {
                        if (nodeTracker.ContainsKey(id)) return nodeTracker[id];
                        var dobj = doc.FindObject(id, false);
                        if (dobj == null) return null;
                        string mRawName = new string(dobj.NickName.Where(char.IsLetterOrDigit).ToArray());
                        if (string.IsNullOrEmpty(mRawName)) mRawName = "obj";
                        return mRawName + "_" + dobj.InstanceGuid.ToString().Substring(0, 4);
                    }).Where(id => id != null).ToList();
                    // Alpha is not written. For example, R=255, G=128, B=0 gives "#FF8000".
                    string hex = $"#{g.Colour.R:X2}{g.Colour.G:X2}{g.Colour.B:X2}";
                    sb.AppendLine($"C {shortName} | n={g.NickName}, c={hex}, ids={string.Join(";", memberIds)}");
                }
                else if (obj is GH_Scribble sc)
                {
                    sb.AppendLine($"N {shortName} | Scribble | Special");
                    // Line breaks become a literal \n and carriage returns are removed, so the
                    // whole text stays on one C line. The font size is cast to int, so 8.5 is
                    // written as 8.
                    sb.AppendLine($"C {shortName} | text={sc.Text.Replace("\r", "").Replace("\n", "\\n")}, size={(int)sc.Font.Size}");
                }
                else
                {
                    sb.AppendLine($"N {shortName} | {obj.Name} | {obj.Category} | {obj.SubCategory}");
                    if (obj is GH_NumberSlider sl)
                    {
                        // Invariant formatting keeps the decimal point as '.' in every culture, so
                        // a comma cannot be mistaken for the attribute separator.
                        sb.AppendLine(FormattableString.Invariant($"C {shortName} | val={sl.CurrentValue}, min={sl.Slider.Minimum}, max={sl.Slider.Maximum}, d={sl.Slider.DecimalPlaces}"));
                    }
                    else if (obj is GH_Panel pan)
                    {
                        // Panel text is escaped for the same reason, carriage returns dropped; other
                        // characters, including commas and pipes, are written as they are.
                        sb.AppendLine($"C {shortName} | text={pan.UserText.Replace("\r", "").Replace("\n", "\\n")}");
                    }
                    else if (obj is GH_BooleanToggle tog)
                    {
                        // ToLower turns "True" and "False" into "true" and "false".
                        sb.AppendLine($"C {shortName} | val={tog.Value.ToString().ToLower()}");
                    }
                    else if (obj is IGH_Component comp)
                    {
                        // Each input index i gets a P line only if it has at least one attribute,
                        // and an E line only if it has an expression.
                        for (int i = 0; i < comp.Params.Input.Count; i++)
                        {
                            var param = comp.Params.Input[i];
                            var attributes = new List<string>();

                            // Flatten is written as m=f and Graft as m=g. Any other mapping adds
                            // nothing.
                            if (param.DataMapping == GH_DataMapping.Flatten) attributes.Add("m=f");
                            else if (param.DataMapping == GH_DataMapping.Graft) attributes.Add("m=g");
                            if (param.Reverse) attributes.Add("r=true");
                            if (param.Simplify) attributes.Add("s=true");

                            // Persistent data
                            if (param.SourceCount == 0 && param.VolatileDataCount > 0)
                            {
                                // Only unconnected inputs are read. Only the first non-null item
                                // across all branches is written, and goo types other than the six
                                // below add no attribute.
                                var data = param.VolatileData.AllData(true).Cast<IGH_Goo>().FirstOrDefault();
                                if (data != null)
                                {
                                    if (data is GH_Number ghn) attributes.Add(FormattableString.Invariant($"val={ghn.Value}"));
                                    else if (data is GH_Integer ghi) attributes.Add($"val={ghi.Value}");
                                    else if (data is GH_String ghs) attributes.Add($"text={ghs.Value}");
                                    else if (data is GH_Point ghp) attributes.Add(FormattableString.Invariant($"val={ghp.Value.X},{ghp.Value.Y},{ghp.Value.Z}"));
                                    else if (data is GH_Vector ghv) attributes.Add(FormattableString.Invariant($"val={ghv.Value.X},{ghv.Value.Y},{ghv.Value.Z}"));
                                    else if (data is GH_Boolean ghb) attributes.Add($"val={ghb.Value.ToString().ToLower()}");
                                }
                            }

                            // For example, "P Move2_3f2a.i1 | m=f, r=true".
                            if (attributes.Count > 0) sb.AppendLine($"P {shortName}.i{i} | {string.Join(", ", attributes)}");

                            // Expression
                            if (param is Param_Number np && !string.IsNullOrEmpty(np.Expression))
                                sb.AppendLine($"E {shortName}.i{i} | {np.Expression}");
                            else
                            {
                                // For other parameter types, reflection looks for a property named
                                // Expression. A missing property gives null, and a value that is
                                // not a string also becomes null, so neither produces an E line.
                                var prop = param.GetType().GetProperty("Expression");
                                if (prop != null)
                                {
                                    var val = prop.GetValue(param) as string;
                                    if (!string.IsNullOrEmpty(val)) sb.AppendLine($"E {shortName}.i{i} | {val}");
                                }
                            }
                        }
                    }
                    else if (obj is IGH_Param gparam)
                    {
                        var attributes = new List<string>();
                        // Standalone parameters follow the same first-item rule as component
                        // inputs, but the value is written as a C line on the parameter itself
                        // instead of a P line.
                        if (gparam.SourceCount == 0 && gparam.VolatileDataCount > 0)
                        {
                            var data = gparam.VolatileData.AllData(true).Cast<IGH_Goo>().FirstOrDefault();
                            if (data != null)
                            {
                                if (data is GH_Number ghn) attributes.Add(FormattableString.Invariant($"val={ghn.Value}"));
                                else if (data is GH_Integer ghi) attributes.Add($"val={ghi.Value}");
                                else if (data is GH_String ghs) attributes.Add($"text={ghs.Value}");
                                else if (data is GH_Point ghp) attributes.Add(FormattableString.Invariant($"val={ghp.Value.X},{ghp.Value.Y},{ghp.Value.Z}"));
                                else if (data is GH_Vector ghv) attributes.Add(FormattableString.Invariant($"val={ghv.Value.X},{ghv.Value.Y},{ghv.Value.Z}"));
                                else if (data is GH_Boolean ghb) attributes.Add($"val={ghb.Value.ToString().ToLower()}");
                            }
                        }
                        if (attributes.Count > 0) sb.AppendLine($"C {shortName} | {string.Join(", ", attributes)}");
                    }
                }
            }

            // Wiring is written only after the first pass has registered every id.
            foreach (var obj in objects)
            {
                if (obj is IGH_Component comp)
                {
                    for (int i = 0; i < comp.Params.Input.Count; i++)
                    {
                        foreach (var source in comp.Params.Input[i].Sources)
                        {
                            // GetTopLevel maps a source output parameter to the component that
                            // owns it, or to the parameter itself if it is standalone. The
                            // null-conditionals skip sources that have no attributes.
                            var topLevel = source.Attributes?.GetTopLevel?.DocObject;
                            if (topLevel != null)
                            {
                                string sourceId = null; int sourcePort = 0;
                                // A source outside the described set still gets an id by the same
                                // rule, so a W line can name a node that has no N line.
                                if (nodeTracker.ContainsKey(topLevel.InstanceGuid)) sourceId = nodeTracker[topLevel.InstanceGuid];
                                else
                                {
                                    string sRawName = new string(topLevel.NickName.Where(char.IsLetterOrDigit).ToArray());
                                    if (string.IsNullOrEmpty(sRawName)) sRawName = "obj";
                                    sourceId = $"{sRawName}_{topLevel.InstanceGuid.ToString().Substring(0,4)}";
                                }
                                // For a component source the port is its output index. For a
                                // standalone parameter source the port stays 0.
                                if (topLevel is IGH_Component scomp) sourcePort = scomp.Params.Output.IndexOf(source);
                                // For example, "W Slider_ab12.0 > Move2_3f2a.1".
                                if (sourceId != null) sb.AppendLine($"W {sourceId}.{sourcePort} > {nodeTracker[obj.InstanceGuid]}.{i}");
                            }
                        }
                    }
                }
                else if (obj is IGH_Param tparam)
                {
                    // A standalone parameter has a single input, so the target port is always
                    // written as 0.
                    foreach (var source in tparam.Sources)
                    {
                        var topLevel = source.Attributes?.GetTopLevel?.DocObject;
                        if (topLevel != null)
                        {
                            string sourceId = null; int sourcePort = 0;
                            if (nodeTracker.ContainsKey(topLevel.InstanceGuid)) sourceId = nodeTracker[topLevel.InstanceGuid];
                            else
                            {
                                string sRawName = new string(topLevel.NickName.Where(char.IsLetterOrDigit).ToArray());
                                if (string.IsNullOrEmpty(sRawName)) sRawName = "obj";
                                sourceId = $"{sRawName}_{topLevel.InstanceGuid.ToString().Substring(0,4)}";
                            }
                            if (topLevel is IGH_Component scomp) sourcePort = scomp.Params.Output.IndexOf(source);
                            if (sourceId != null) sb.AppendLine($"W {sourceId}.{sourcePort} > {nodeTracker[obj.InstanceGuid]}.0");
                        }
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Holds the lists of context entries, nodes and wires, and keeps errors as untyped objects
        /// so each entry can have any shape.
        /// </summary>
        public class ZalbetroResponse { public List<ContextNode> ctx; public List<Node> nodes; public List<Wire> wires; public List<object> errors; }
        public class ContextNode { public string id, guid, nk, t, c; }
        public class Node { 
            public string id, t, c, sc, guid, st; 
            public float[] p;
            public StateData s;
            public ZUIData z;
            public Dictionary<string, ParamData> i, o;
            /// <summary>
            /// Typed as JToken so it can carry any JSON value, scalar or structured.
            /// </summary>
            public JToken v;
        }
        /// <summary>
        /// Nullable flags separate "unset" from false, and with Json.NET null flags are left out of
        /// the serialized output.
        /// </summary>
        public class StateData { [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public bool? e, h, l; }
        public class ZUIData { public int i, o; }
        /// <summary>
        /// Any field left null is omitted by Json.NET. val is typed as object so a number, string
        /// or structured value can be stored.
        /// </summary>
        public class ParamData { [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string m, nk, wd, x; [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public bool? r, s, p, inv; [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public object val; }
        public class Wire { public string from, to; public int fromPort, toPort; public string state; }

        // --- Modular Build Pipeline ---

        public class BuildResult
        {
            /// <summary>
            /// Guids of objects created by a build.
            /// </summary>
            public List<Guid> SpawnedGuids = new List<Guid>();
            /// <summary>
            /// Maps each created object's guid back to its id; Tracker below goes the other way,
            /// from id to object.
            /// </summary>
            public Dictionary<Guid, string> GuidToIdMap = new Dictionary<Guid, string>();
            /// <summary>
            /// Kept as plain objects, matching the errors list of ZalbetroResponse.
            /// </summary>
            public List<object> BuildErrors = new List<object>();
            public Dictionary<string, IGH_DocumentObject> Tracker = new Dictionary<string, IGH_DocumentObject>();
        }

        /// <summary>
        /// Size, position and ranking data used to place one item.
        /// </summary>
        public class LayoutItem
        {
            public string Id;
            public int Rank;
            public float Width, Height;
            public float IdealY;
            public PointF Pivot;
            public bool IsInput, IsOutput, IsScribble;

            public LayoutItem(string id, IGH_DocumentObject obj)
            {
                Id = id;
                IsScribble = obj is GH_Scribble;
                // A width under one unit is treated as not yet laid out, for example on a freshly
                // created object. Layout is expired and performed again so the bounds and pivot
                // read next are real.
                if (obj.Attributes.Bounds.Width < 1f) { obj.Attributes.ExpireLayout(); obj.Attributes.PerformLayout(); }
                Width = obj.Attributes.Bounds.Width; Height = obj.Attributes.Bounds.Height;
                Pivot = obj.Attributes.Pivot;
            }

            /// <summary>
            /// For items that have only a size and no canvas object. Pivot stays empty and every
            /// flag stays false.
            /// </summary>
            public LayoutItem(string id, float w, float h)
            {
                Id = id;
                Width = w; Height = h;
            }
        }

        /// <summary>
        /// Stands for either a group with its member ids or a single object. IsGroup says which of
        /// GroupObject or SingleObject is used.
        /// </summary>
        private class MacroNode
        {
            public string Id;
            public bool IsGroup;
            public GH_Group GroupObject;
            public IGH_DocumentObject SingleObject;
            public List<string> MemberIds = new List<string>();
            public float Width, Height;
            public RectangleF LocalBounds;
        }
    }
}
