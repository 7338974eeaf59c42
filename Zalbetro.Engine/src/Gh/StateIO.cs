using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Grasshopper.Kernel;
using GH_IO.Serialization;
using GH_IO.Types;
using static Zalbetro.Engine.Fmt;

namespace Zalbetro.Engine.Gh {
    // The state bag of a component read and written by key path.
    public static class StateIO {
        // A value the component had before any user touched it is not the user's state and
        // must vanish from the diff. Values that differ between two fresh instances of the
        // same type are marked with this sentinel, so they never count as user changes.
        private const string Unstable = "\x01unstable";

        private static readonly HashSet<string> Skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            // attribute record: geometry/presentation, never parameter state
            "Name", "NickName", "Description", "InstanceGuid", "IconDisplay", "IconOverride",
            "Hidden", "Locked", "Enabled", "Message", "ComponentGuid", "Optional",
            // param wrapper noise (sources reflect wires)
            "SourceCount", "Source", "Mapping", "Reverse", "Simplify", "Access",
            // canvas layout
            "Bounds", "Pivot", "Selected", "ParameterData", "Expanded",
            // dynamic param counts/ids
            "InputCount", "OutputCount", "InputId", "OutputId",
        };

        private static readonly HashSet<string> SkipChunks = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "param_input", "param_output", "PersistentData", "ParameterData",
            "InputParam", "OutputParam", "Script", "CodeContent",
        };

        // cache: component guid -> typed state values of a factory-fresh instance
        private static readonly Dictionary<Guid, Dictionary<string, string>> Defaults =
            new Dictionary<Guid, Dictionary<string, string>>();

        // high-entropy machine state of stock components: a solve-id seed and internal
        // stream counters move on every solve with no user change
        private static bool Noise(string k) {
            return k.IndexOf("Seed", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   k.EndsWith("/count") || k.EndsWith("/Count") || k.EndsWith("/index") ||
                   k.IndexOf("Parallel", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   k.Contains("/params/") || k.StartsWith("EvalUnits/");
        }

        private static GH_Chunk Serialize(IGH_DocumentObject o) {
            var ar = new GH_Archive();
            ar.CreateNewRoot(true);
            var chunk = ar.GetRootNode;
            o.Write(chunk);
            return chunk;
        }

        // Flat key->display-value map over the full serialized state, minus instance noise.
        public static Dictionary<string, string> Read(IGH_DocumentObject o) {
            var res = new Dictionary<string, string>();
            try {
                Walk(Serialize(o), "", res, 0);
            } catch {
                // garbage in, quiet nothing out: presentation must never throw
            }
            return res;
        }

        private static void Walk(GH_IChunk c, string prefix, Dictionary<string, string> res, int depth) {
            foreach (var it in c.Items) {
                if (Skip.Contains(it.Name)) continue;
                string v = Show(it);
                if (v == null) continue;
                // An index is appended when it is non-zero or when the name repeats in this chunk.
                // A lone item at index 0 keeps a bare name, and SplitIndex maps a bare name to -1,
                // which matches index 0 or below.
                string key = prefix + it.Name + (it.Index > 0 || c.Items.Count(x => x.Name == it.Name) > 1 ? "[" + it.Index + "]" : "");
                if (Noise(key)) continue;
                res[key] = v;
            }
            // Recursion is capped at depth 7, so deeper nested chunks never produce keys.
            if (depth >= 7) return;
            foreach (var ch in c.Chunks) {
                if (SkipChunks.Contains(ch.Name)) continue;
                // Chunk indices appear only when they are non-zero, matching the lookup rule in
                // Write that treats -1 as index 0 or below.
                Walk(ch, prefix + ch.Name + (ch.Index > 0 ? "[" + ch.Index + "]" : "") + "/", res, depth + 1);
            }
        }

        private static string Show(GH_Item it) {
            switch (it.Type) {
                case GH_Types.gh_bool: return it._bool ? "true" : "false";
                case GH_Types.gh_int32: return it._int32.ToString(CultureInfo.InvariantCulture);
                case GH_Types.gh_int64: return it._int64.ToString(CultureInfo.InvariantCulture);
                case GH_Types.gh_double: return N(it._double);
                case GH_Types.gh_single: return N(it._single);
                case GH_Types.gh_decimal: return it._decimal.ToString(CultureInfo.InvariantCulture);
                // Strings are cut to 80 characters for display. Writing such a value back stores
                // the shortened text.
                case GH_Types.gh_string: return it._string == null ? null : "\"" + Trunc(it._string.Replace("\\", "\\\\").Replace("\n", "\\n"), 80) + "\"";
                // Guids are hidden because they differ on every instance.
                case GH_Types.gh_guid: return null;
                case GH_Types.gh_drawing_color: {
                        Color c = it._drawing_color;
                        // Alpha is dropped, and Write cannot set colours.
                        return "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
                    }
                // byte streams and bitmaps are not text-editable settings
                case GH_Types.gh_bytearray:
                case GH_Types.gh_drawing_bitmap: return null;
                default: return null;
            }
        }

        // Keys whose value differs from a factory-fresh instance — what the user actually
        // changed. Uses the same key space as Read.
        public static Dictionary<string, string> Diff(IGH_DocumentObject o) {
            var cur = Read(o);
            // An empty result means serialization failed or there was no state, so there is
            // nothing to compare.
            if (cur.Count == 0) return cur;

            Dictionary<string, string> def;
            if (!Defaults.TryGetValue(o.ComponentGuid, out def)) {
                def = new Dictionary<string, string>();
                try {
                    var proxy = Grasshopper.Instances.ComponentServer?.EmitObjectProxy(o.ComponentGuid);
                    // Two instances are created so that keys which differ between fresh copies can
                    // be detected.
                    var a = proxy?.CreateInstance(); var b = proxy?.CreateInstance();
                    if (a != null && b != null) {
                        a.CreateAttributes(); b.CreateAttributes();
                        var d1 = Read(a); var d2 = Read(b);
                        foreach (var kv in d1) {
                            string v2;
                            // A fresh instance usually differs from itself on high-entropy
                            // keys (instance guids, solve seeds) — those must not emit as
                            // user state. `Unstable` marks them; they keep matching nothing,
                            // so a genuinely tampered value still shows.
                            def[kv.Key] = (d2.TryGetValue(kv.Key, out v2) && v2 == kv.Value) ? kv.Value : Unstable;
                        }
                    }
                } catch {
                    // no instantiable type for this guid: treat every key as user state
                }
                // The result is cached even when it is empty, which happens when instantiation
                // failed. After that, every key of this type counts as user state and no second
                // attempt is made.
                Defaults[o.ComponentGuid] = def;
            }

            // Keeps keys with no default, plus keys whose value differs from a stable default.
            // Keys marked Unstable are always dropped.
            return cur
                .Where(kv => !Noise(kv.Key) &&
                             (!def.TryGetValue(kv.Key, out var dv) || (dv != kv.Value && dv != Unstable)) &&
                             // children a plugin lazily creates on first use (list counts)
                             !(def.Count > 0 && !def.ContainsKey(kv.Key) && kv.Key.Contains("/count")))
                .ToDictionary(kv => kv.Key, kv => kv.Value);
        }

        /// <summary>
        /// Shortens a key to its shortest trailing run of segments that matches exactly one key in
        /// the list, compared case-insensitively. For example, "a/b/Value" among keys that include
        /// "c/b/Value" comes back as "a/b/Value" unless "b/Value" is already unique.
        /// </summary>
        public static string ShortKey(string key, List<string> all) {
            // longest tail that is unique overall; fall back to the full key
            var tail = key.Split('/');
            for (int k = 1; k <= tail.Length; k++) {
                string suf = string.Join("/", tail.Skip(tail.Length - k));
                // Compared case-insensitively on the tail but with an exact match on the whole
                // key. A key that never matches returns itself at the end.
                if (all.Count(kk => kk == suf || kk.EndsWith("/" + suf, StringComparison.OrdinalIgnoreCase)) == 1) return suf;
            }
            return key;
        }

        /// <summary>
        /// Turns a short key from ShortKey back into a full path. Returns the key unchanged when
        /// nothing ends with it, so Write then reports it as not found.
        /// </summary>
        private static string Expand(IGH_DocumentObject o, string key) {
            var all = Read(o).Keys.ToList();
            if (all.Contains(key)) return key;
            var m = all.Where(k => k.EndsWith("/" + key, StringComparison.OrdinalIgnoreCase)).ToList();
            if (m.Count == 1) return m[0];
            // Only the first six candidates are listed, to keep the message short.
            if (m.Count > 1) throw new ToolError($"state key '{key}' is ambiguous", "use a longer suffix: " + string.Join(", ", m.Take(6)));
            return key;
        }

        // Apply single-value sets to the component state bag. Wires are kept; the canvas
        // position is restored after the state is read back.
        public static string Write(IGH_DocumentObject o, List<KeyValuePair<string, string>> sets) {
            var root = Serialize(o);
            var applied = new List<string>();
            foreach (var s in sets) {
                var kv = new KeyValuePair<string, string>(Expand(o, s.Key), s.Value);
                var segs = kv.Key.Split('/');
                GH_IChunk c = root;
                for (int i = 0; i < segs.Length - 1; i++) {
                    var (cn, ci) = SplitIndex(segs[i]);
                    // Index -1 matches the first chunk with that name whose index is 0 or below.
                    var next = c.Chunks.FirstOrDefault(x => x.Name.Equals(cn, StringComparison.OrdinalIgnoreCase) && (x.Index == ci || (ci == -1 && x.Index <= 0)));
                    if (next == null) throw new ToolError($"state chunk '{segs[i]}' not found on {o.Name}", "known keys: " + string.Join(", ", Read(o).Keys.Take(25)));
                    c = next;
                }
                var (name, idx) = SplitIndex(segs.Last());
                var item = c.Items.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && (x.Index == idx || (idx == -1 && x.Index <= 0)));
                if (item == null) throw new ToolError($"state key '{kv.Key}' not found on {o.Name}", "known keys: " + string.Join(", ", Read(o).Keys.Take(25)));
                GH_IWriter w = c; // typed setters live on GH_IWriter
                string v = kv.Value.Trim();
                // Read shows strings wrapped in quotes, so one surrounding pair is stripped.
                // Quotes inside the value are left alone.
                if (v.Length >= 2 && v.StartsWith("\"") && v.EndsWith("\"")) v = v.Substring(1, v.Length - 2);
                try {
                    // remove-then-set; never assume sibling indices are contiguous from 0
                    // (implicit item 0 is legitimately absent)
                    var host = (GH_Chunk)c;
                    // A negative index means the item was stored without an index, so it is
                    // removed through the overload that takes no index. Re-adding with the same
                    // index form keeps the item's key identical to the one that was read.
                    if (item.Index >= 0) host.RemoveItem(item.Name, item.Index);
                    else host.RemoveItem(item.Name);
                    int i = item.Index;
                    switch (item.Type) {
                        case GH_Types.gh_bool: {
                                var tl = v.ToLowerInvariant();
                                // Accepts true/1/on/yes and false/0/off/no, in any case. Anything
                                // else throws FormatException, which is reported as a type
                                // mismatch.
                                bool b = tl == "true" || tl == "1" || tl == "on" || tl == "yes";
                                if (!b && tl != "false" && tl != "0" && tl != "off" && tl != "no") throw new FormatException();
                                if (i >= 0) w.SetBoolean(item.Name, i, b); else w.SetBoolean(item.Name, b);
                                break;
                            }
                        case GH_Types.gh_int32: { int x = int.Parse(v, CultureInfo.InvariantCulture); if (i >= 0) w.SetInt32(item.Name, i, x); else w.SetInt32(item.Name, x); break; }
                        case GH_Types.gh_int64: { long x = long.Parse(v, CultureInfo.InvariantCulture); if (i >= 0) w.SetInt64(item.Name, i, x); else w.SetInt64(item.Name, x); break; }
                        case GH_Types.gh_double: { double x = double.Parse(v, CultureInfo.InvariantCulture); if (i >= 0) w.SetDouble(item.Name, i, x); else w.SetDouble(item.Name, x); break; }
                        case GH_Types.gh_single: { float x = float.Parse(v, CultureInfo.InvariantCulture); if (i >= 0) w.SetSingle(item.Name, i, x); else w.SetSingle(item.Name, x); break; }
                        case GH_Types.gh_decimal: { decimal x = decimal.Parse(v, CultureInfo.InvariantCulture); if (i >= 0) w.SetDecimal(item.Name, i, x); else w.SetDecimal(item.Name, x); break; }
                        // Stored as given: the shorthand parser has already reversed the
                        // escaping that Show applies, so a value that was read and then written
                        // back round-trips.
                        case GH_Types.gh_string: { string x = v; if (i >= 0) w.SetString(item.Name, i, x); else w.SetString(item.Name, x); break; }
                        default:
                            throw new ToolError($"state key '{kv.Key}' has type {item.Type}, not editable as text");
                    }
                } catch (FormatException) {
                    // Parse overflow raises OverflowException, not FormatException, so it is not
                    // reworded here.
                    throw new ToolError($"value '{v}' does not fit {item.Type} for '{kv.Key}'");
                }
                applied.Add(kv.Key);
            }
            // Save the pivot before reading the state back, because reading reloads the layout and
            // would move the component on the canvas.
            var pivotHold = o.Attributes?.Pivot;
            // Every set is applied to one serialized copy, and that copy is read back once. If a
            // later key is not found, nothing has been changed yet.
            if (!o.Read(root)) throw new ToolError($"{o.Name} rejected the new state", "the component may validate values; check allowed options with query level:'detail'");
            if (pivotHold.HasValue && o.Attributes != null) o.Attributes.Pivot = pivotHold.Value;
            // keep existing wires: Read re-instantiated the parameter objects, so proxy
            // sources must be resolved against the new instances
            RelinkWires(o);
            // components affected by dynamic params must relayout
            if (o is IGH_Component cp) cp.Params.OnParametersChanged();
            o.Attributes?.ExpireLayout();
            if (o is IGH_ActiveObject ao) ao.ExpireSolution(false);
            return "state " + string.Join(", ", applied);
        }

        private static void RelinkWires(IGH_DocumentObject o) {
            var doc = o.OnPingDocument();
            var inputs = o is IGH_Component c ? c.Params.Input.ToList()
                       : o is IGH_Param pr ? new List<IGH_Param> { pr }
                       : new List<IGH_Param>();
            foreach (var p in inputs) {
                // After Read, the sources exist only as proxies; relinking resolves them against
                // the document's current objects.
                if (p.HasProxySources) {
                    if (doc != null) p.RelinkProxySources(doc);
                    p.ClearProxySources();
                }
                foreach (var src in p.Sources.ToList()) {
                    var topObj = src.Attributes?.GetTopLevel?.DocObject;
                    // Sources whose top-level object is still in the document are kept. All others
                    // are removed, including every source when the component is not in a document.
                    if (doc != null && topObj != null && doc.FindObject(topObj.InstanceGuid, true) != null) continue;
                    p.RemoveSource(src); // drop sources that no longer resolve in the document
                }
            }
        }

        private static (string, int) SplitIndex(string s) {
            // Only a trailing "[digits]" is treated as an index, so a name like "a[x]" stays as it
            // is.
            var m = Regex.Match(s, @"^(.*)\[(\d+)\]$");
            return m.Success ? (m.Groups[1].Value, int.Parse(m.Groups[2].Value)) : (s, -1);
        }
    }
}
