/*
 * Looks up Grasshopper component proxies from the global component server by alias, guid, name or
 * fuzzy score, and describes their ports as short text. Resolve narrows the candidates in stages,
 * keeping each stage only when it leaves at least one match. It then tries port hints, instance
 * kind, visibility and built-in categories, and finally throws with suggestions. Run answers a
 * search query with category lists, a category's contents, or per-term matches with port
 * summaries. FindPort and TryGrow work on an object that already exists: they pick a port by
 * nickname, name, prefix or index, and add parameters to variable-parameter components when
 * allowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;

namespace Zalbetro.Engine.Gh
{
    public static class ComponentSearch
    {
        /// <summary>Every registered component.</summary>
        public static IEnumerable<IGH_ObjectProxy> All =>
            Instances.ComponentServer.ObjectProxies;

        /// <summary>
        /// Matched case-sensitively against Desc.Category. It decides the built-in tie-break in
        /// Resolve and gives a 3-point bonus in Score.
        /// </summary>
        private static readonly string[] Builtin =
        {"Params","Maths","Sets","Vector","Curve","Surface","Mesh","Intersect","Transform","Display","Rhino","Script"};

        /// <summary>
        /// Applied once in Resolve, before any matching, so the target name then goes through the
        /// same stages as a typed name. Run does not consult these aliases.
        /// </summary>
        private static readonly Dictionary<string, string> Alias = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Slider"]="Number Slider", ["Toggle"]="Boolean Toggle", ["Bool"]="Boolean Toggle",
            ["Py"]="Python 3 Script", ["Py3"]="Python 3 Script", ["Python"]="Python 3 Script",
            ["Python3"]="Python 3 Script", ["Python 3"]="Python 3 Script",
            ["CS"]="C# Script", ["C#"]="C# Script", ["CSharp"]="C# Script",
            ["IronPython"]="IronPython 2 Script", ["GhPython"]="IronPython 2 Script",
            ["Expr"]="Expression", ["Eval"]="Evaluate",
            ["List"]="Value List", ["ValueList"]="Value List",
            ["Swatch"]="Colour Swatch", ["Color Swatch"]="Colour Swatch",
            ["Pt"]="Point", ["XYZ"]="Construct Point", ["Text"]="Panel", ["Note"]="Scribble"
        };

        /// <summary>
        /// Port summaries keyed by proxy guid and filled by Ports. Failure messages are stored too,
        /// and nothing here ever removes an entry.
        /// </summary>
        private static Dictionary<Guid, string> _portCache = new();

        // ---------------- resolution ----------------

        /// <summary>Resolve a name to one proxy. A guid skips every heuristic. cat is Category or Category/Subcategory, a prefix.</summary>
        public static IGH_ObjectProxy Resolve(string name, string cat, out string note, IList<string> portHints = null)
        {
            note = null;
            name = name.Trim();
            if (Alias.TryGetValue(name, out var a)) name = a;
            // Resolve only considers CompiledObject proxies, while Run searches every proxy in
            // All.
            var comps = All.Where(p => p.Kind == GH_ObjectType.CompiledObject).ToList();

            // A parseable guid either finds its proxy or throws; it never falls through to name
            // matching.
            if (Guid.TryParse(name, out var g)) return comps.FirstOrDefault(p => p.Guid == g) ?? throw new ToolError($"no component with guid {g}");

            // cat is matched as prefixes. "Maths/Dom" keeps proxies whose Category starts with
            // "Maths" and whose SubCategory starts with "Dom". Segments after the second are
            // ignored. Only this first candidate list is scoped; the guesses built further down
            // are not.
            IEnumerable<IGH_ObjectProxy> Scope(IEnumerable<IGH_ObjectProxy> src)
            {
                if (string.IsNullOrEmpty(cat)) return src;
                var parts = cat.Split('/');
                var f = src.Where(p => p.Desc.Category.StartsWith(parts[0], StringComparison.OrdinalIgnoreCase));
                if (parts.Length > 1) f = f.Where(p => p.Desc.SubCategory.StartsWith(parts[1], StringComparison.OrdinalIgnoreCase));
                return f;
            }

            // Broad first pass: exact trimmed name, nickname, letters-and-digits form, or that
            // form with a trailing parenthetical removed. For example, "area" matches "Area
            // (Mesh)" through the last test.
            var cand = Scope(comps.Where(p =>
                p.Desc.Name.Trim().Equals(name, StringComparison.OrdinalIgnoreCase) ||
                p.Desc.NickName.Equals(name, StringComparison.OrdinalIgnoreCase) ||
                Norm(p.Desc.Name) == Norm(name) ||
                Norm(StripSuffix(p.Desc.Name)) == Norm(StripSuffix(name)))).ToList();
            // Each narrowing below keeps its filter only if the result is non-empty, otherwise it
            // keeps the previous list. The order is: name-based matches over nickname-only ones,
            // then exact trimmed names, then non-obsolete proxies.
            if (cand.Count > 0) cand = cand.Where(p =>
                Norm(StripSuffix(p.Desc.Name)) == Norm(StripSuffix(name)) ||
                Norm(p.Desc.Name) == Norm(name)).ToList() is { Count: >0 } n1 ? n1 : cand;
            if (cand.Count > 0) cand = cand.Where(p => p.Desc.Name.Trim().Equals(name, StringComparison.OrdinalIgnoreCase)).ToList() is { Count: >0 } e1 ? e1 : cand;
            if (cand.Count > 0) cand = cand.Where(p => !p.Obsolete).ToList() is { Count: >0 } v ? v : cand;

            if (cand.Count == 1) return cand[0];

            // Port hints are applied only when several candidates remain. A single port match wins
            // with a note; several matches just narrow the list.
            if (cand.Count > 1 && portHints != null && portHints.Count > 0)
            {
                var byPorts = cand.Where(p => PortsMatch(p, portHints)).ToList();
                if (byPorts.Count == 1) { note = $"'{name}' is ambiguous; used {byPorts[0].Desc.Category}/{byPorts[0].Desc.SubCategory} because its ports match {string.Join(",",portHints)}"; return byPorts[0]; }
                if (byPorts.Count > 1) cand = byPorts;
            }

            if (cand.Count > 1)
            {
                // The component-only filter applies only when it removes some candidates but not
                // all of them.
                var comp = cand.Where(p => IsComponent(p)).ToList();
                if (comp.Count > 0 && comp.Count < cand.Count) cand = comp;

                // A single visible candidate wins. Several visible ones do not narrow cand.
                var vis = cand.Where(p => p.Exposure != GH_Exposure.hidden).ToList();
                if (vis.Count == 1) { note = $"'{name}': {cand.Count} versions installed; used the visible one ({vis[0].Desc.Category}/{vis[0].Desc.SubCategory})"; return vis[0]; }

                // The component filter above may have left exactly one candidate.
                if (cand.Count == 1) return cand[0];

                // Exactly one candidate from a built-in category wins. The note lists the other
                // categories.
                var builtinCand = cand.Where(p => Builtin.Contains(p.Desc.Category)).ToList();
                if (builtinCand.Count == 1) { note = $"'{name}' is ambiguous; used {builtinCand[0].Desc.Category}/{builtinCand[0].Desc.SubCategory} (others: {string.Join(", ", cand.Except(builtinCand).Select(p=>p.Desc.Category).Distinct())})"; return builtinCand[0]; }

                // If every candidate shares one Category/SubCategory pair, the first is used.
                // Otherwise the error lists up to six as "@Category/SubCategory".
                var catDistinct = cand.Select(p => p.Desc.Category + "/" + p.Desc.SubCategory).Distinct();
                if (catDistinct.Count() == 1) { note = $"'{name}': {cand.Count} identical entries in {cand[0].Desc.Category}; used the first"; return cand[0]; }
                throw new ToolError("'"+name+"' is ambiguous", "add @Category: " + string.Join("; ", cand.Take(6).Select(p => $"{StripSuffix(p.Desc.Name)} @{p.Desc.Category}/{p.Desc.SubCategory}")));
            }

            // Reached only when no candidate matched at all. It scores every non-obsolete compiled
            // proxy against the name, ignoring cat, and offers the top six with a positive score.
            var guesses = comps.Where(p => !p.Obsolete).Select(p => (p, s: Score(p, name))).Where(x => x.s > 0).OrderByDescending(x => x.s).Take(6)
                .Select(x => x.p.Desc.Name + " @" + x.p.Desc.Category).ToList();
            throw new ToolError("no component named '" + name + "'" + (cat != null ? " in " + cat : ""),
                guesses.Count > 0 ? "did you mean: " + string.Join("; ", guesses) + " · query {scope:'components', filter:'…'} shows ports" : "query {scope:'components', filter:'keyword'}");
        }

        /// <summary>
        /// Shared by IsComponent and PortsMatch, so each guid is instantiated at most once for
        /// probing. A failed creation is stored as null and is not retried.
        /// </summary>
        static readonly Dictionary<Guid, IGH_DocumentObject> Probe = new();

        static bool IsComponent(IGH_ObjectProxy p)
        {
            if (!Probe.TryGetValue(p.Guid, out var o)) { try { o = p.CreateInstance(); } catch { o = null; } Probe[p.Guid] = o; }
            return o is IGH_Component;
        }

        /// <summary>
        /// Every hint must hold, and hints are checked against inputs only. A numeric hint k needs
        /// more than k inputs. Any other hint needs an input whose name or nickname equals it,
        /// ignoring case. For hints ["2","Radius"], the component needs at least 3 inputs and one
        /// called Radius.
        /// </summary>
        static bool PortsMatch(IGH_ObjectProxy p, IList<string> hints)
        {
            if (!Probe.TryGetValue(p.Guid, out var o)) { try { o = p.CreateInstance(); } catch { o = null; } Probe[p.Guid] = o; }
            if (o is not IGH_Component c) return false;
            foreach (var h in hints)
            {
                if (int.TryParse(h, out int k)) { if (k < c.Params.Input.Count) continue; return false; }
                if (!c.Params.Input.Any(x => x.NickName.Equals(h, StringComparison.OrdinalIgnoreCase) || x.Name.Equals(h, StringComparison.OrdinalIgnoreCase))) return false;
            }
            return true;
        }

        /// <summary>
        /// Removes one trailing parenthetical group: "Area (Mesh)" becomes "Area". Null becomes an
        /// empty string.
        /// </summary>
        static string StripSuffix(string s) =>
            System.Text.RegularExpressions.Regex.Replace(s ?? "", @"\s*\([^)]*\)\s*$", "").Trim();

        /// <summary>
        /// Keeps letters and digits only and lowercases them: "Number-Slider 2" becomes
        /// "numberslider2".
        /// </summary>
        static string Norm(string s) => new string(s.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

        /// <summary>
        /// Traced for name "Divide Curve", query "divide": the normalized forms have lengths 11 and
        /// 6 and one contains the other, giving 50-5=45. The word "divide" appears in the name, +10
        /// = 55. It gets +2 if the description contains the word, and +3 for the built-in Curve
        /// category, for 60 at most.
        /// </summary>
        static int Score(IGH_ObjectProxy p, string q)
        {
            var name = p.Desc.Name;
            var n = Norm(name); var qn = Norm(q);
            // A name or query with no letters or digits scores 0, which every caller treats as no
            // match.
            if (n.Length == 0 || qn.Length == 0) return 0;
            int s = 0;
            if (n.Contains(qn)) s += 50 - Math.Abs(n.Length - qn.Length);
            else if (qn.Contains(n)) s += 30;
            var words = q.Split(new[] { ' ', '_', '-' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var w in words) if (name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) s += 10;
            foreach (var w in words) if ((p.Desc.Description ?? "").IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) s += 2;
            if (Builtin.Contains(p.Desc.Category)) s += 3;
            return s;
        }

        // ---------------- ports ----------------

        public static string Ports(IGH_ObjectProxy p)
        {
            if (_portCache.TryGetValue(p.Guid, out var hit)) return hit;
            string s;
            try
            {
                // Builds a fresh instance rather than reusing one from Probe. Components list both
                // sides, parameters show their type name, and anything else shows its runtime type
                // name.
                var o = p.CreateInstance();
                if (o is IGH_Component c)
                    s = "in: " + string.Join(" ", c.Params.Input.Select(PortText)) + " | out: " + string.Join(" ", c.Params.Output.Select(PortText));
                else if (o is IGH_Param pr)
                    s = "param (" + pr.TypeName + ")";
                else
                    s = o?.GetType().Name ?? "";
            }
            catch (Exception e) { s = "(ports unavailable: " + e.Message + ")"; }
            // Error text is cached as well, so a proxy that failed once keeps reporting the same
            // message.
            _portCache[p.Guid] = s;
            return s;
        }

        /// <summary>"name[]?:Type", or "nick(name[]?:Type)" when the nickname differs; [] is list access, {} tree access, ? optional.</summary>
        public static string PortText(IGH_Param p)
        {
            // Example: Name "Geometry", NickName "G", list access, optional, type "Generic Data"
            // gives "G(Geometry[]?:Any)".
            string acc = p.Access == GH_ParamAccess.list ? "[]" : p.Access == GH_ParamAccess.tree ? "{}" : "";
            string opt = p.Optional ? "?" : "";
            return p.NickName == p.Name
                ? $"{p.Name}{acc}{opt}:{Short(p.TypeName)}"
                : $"{p.NickName}({p.Name}{acc}{opt}:{Short(p.TypeName)})";
        }

        /// <summary>
        /// Plain substring replacement, so any type name containing these words is shortened as
        /// well.
        /// </summary>
        static string Short(string t) => t.Replace("Generic Data", "Any").Replace("Integer", "Int").Replace("Boolean", "Bool");

        // ---------------- search handler ----------------

        public static void Run(Args a, Reply r)
        {
            // "filter" falls back to "name". Each term shows at most limit results, 8 by default.
            var filter = a.Str("filter") ?? a.Str("name");
            int limit = a.Int("limit", 8);

            // With no filter, it lists every category with its count of non-obsolete proxies,
            // sorted by name.
            if (string.IsNullOrWhiteSpace(filter))
            {
                r.Line("categories: " + string.Join(", ", All.Where(p => !p.Obsolete).GroupBy(p => p.Desc.Category).OrderBy(g=>g.Key).Select(g => $"{g.Key}({g.Count()})")));
                r.Line("search: query {scope:'components', filter:'extrude'} · filter:'@Karamba3D' lists a category");
                return;
            }

            // "@Cat/Sub" lists non-obsolete proxies by prefix, grouped by subcategory.
            // PluginDocs.Check receives the typed prefix plus each matched category, without
            // duplicates.
            if (filter.StartsWith("@"))
            {
                var parts = filter.Substring(1).Split('/');
                var f = All.Where(p => !p.Obsolete && p.Desc.Category.StartsWith(parts[0], StringComparison.OrdinalIgnoreCase)
                    && (parts.Length < 2 || p.Desc.SubCategory.StartsWith(parts[1], StringComparison.OrdinalIgnoreCase))).OrderBy(p => p.Desc.SubCategory).ThenBy(p => p.Desc.Name).ToList();
                r.Line($"{f.Count} in {filter}:");
                foreach (var grp in f.GroupBy(p => p.Desc.SubCategory))
                    r.Line("["+grp.Key+"] " + string.Join(", ", grp.Select(p => p.Desc.Name)));
                r.Line("ports: query {scope:'components', filter:'<exact name>'}");
                PluginDocs.Check(new[]{parts[0]}.Concat(f.Select(p => p.Desc.Category)).Distinct(), r);
                return;
            }

            // Comma-separated terms are handled one after another, each with its own results or a
            // "nothing found" line.
            var terms = filter.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
            foreach (var t in terms)
            {
                // Exact or suffix-stripped name matches skip scoring entirely.
                var exact = All.Where(p => !p.Obsolete && (p.Desc.Name.Equals(t, StringComparison.OrdinalIgnoreCase) || StripSuffix(p.Desc.Name).Equals(StripSuffix(t), StringComparison.OrdinalIgnoreCase))).ToList();
                List<IGH_ObjectProxy> top;
                if (exact.Count > 0) top = exact;
                else
                {
                    var scored = All.Where(p => !p.Obsolete).Select(p => (p, s: Score(p, t))).Where(x => x.s > 0).OrderByDescending(x => x.s).ToList();
                    var best = scored.Count > 0 ? scored[0].s : 0;
                    // Keeps scores of at least 60% of the best. With a best of 55, anything
                    // scoring 33 or more stays.
                    top = scored.Where(x => x.s >= best * 0.6).Take(limit).Select(x => x.p).ToList();
                }
                if (top.Count == 0) { r.Line("'" + t + "': nothing found"); continue; }
                // The truncated description is added only when there is a single term with exact
                // matches.
                foreach (var p in top.Take(limit))
                    r.Line($"{p.Desc.Name} @{p.Desc.Category}/{p.Desc.SubCategory}: {Ports(p)}" +
                        (exact.Count > 0 && terms.Count == 1 ? "\n  " + Fmt.Trunc(p.Desc.Description, 160) : ""));
            }
        }

        // ---------------- port by name ----------------

        /// <summary>Resolve an input or output on an instantiated object. spec is a nickname, a name, an index, or empty. Grows variadic params to reach an index.</summary>
        public static IGH_Param FindPort(IGH_DocumentObject obj, string spec, bool output, out string error, bool grow = false)
        {
            error = null;

            // A standalone parameter has one port. It accepts an empty spec, "0", or its own name
            // or nickname.
            if (obj is IGH_Param pp && obj is not IGH_Component)
            {
                if (string.IsNullOrEmpty(spec) || spec=="0" || spec.Equals(pp.NickName, StringComparison.OrdinalIgnoreCase) || spec.Equals(pp.Name, StringComparison.OrdinalIgnoreCase)) return pp;
                error = obj.Name + " is a parameter with one port; drop '." + spec + "'"; return null;
            }

            if (obj is not IGH_Component c) { error = obj.Name + " has no ports"; return null; }
            var list = output ? c.Params.Output : c.Params.Input;

            if (string.IsNullOrEmpty(spec))
            {
                // An empty output spec picks the first port not called "out", falling back to the
                // first port. An empty input spec works only when there is exactly one input.
                if (output && list.Count > 0) return list.FirstOrDefault(p => p.Name != "out" && p.NickName != "out") ?? list[0];
                if (!output && list.Count == 1) return list[0];
                error = Describe(c, output) + " — say which port"; return null;
            }

            if (int.TryParse(spec, out int idx))
            {
                if (idx >= 0 && idx < list.Count) return list[idx];
                // The list is read again after growing, then indexed.
                if (grow && idx >= 0 && TryGrow(c, output, idx + 1)) return (output ? c.Params.Output : c.Params.Input)[idx];
                error = $"port index {idx} out of range; {Describe(c, output)}"; return null;
            }

            // Lookup order: exact nickname, then nickname ignoring case, then name ignoring case.
            var p1 = list.FirstOrDefault(p => p.NickName == spec)
                  ?? list.FirstOrDefault(p => p.NickName.Equals(spec, StringComparison.OrdinalIgnoreCase))
                  ?? list.FirstOrDefault(p => p.Name.Equals(spec, StringComparison.OrdinalIgnoreCase));
            if (p1 != null) return p1;

            // A prefix is accepted only when it matches a single port. Otherwise it falls through
            // to growing or to the error.
            var starts = list.Where(p => p.Name.StartsWith(spec, StringComparison.OrdinalIgnoreCase) || p.NickName.StartsWith(spec, StringComparison.OrdinalIgnoreCase)).ToList();
            if (starts.Count == 1) return starts[0];

            // The spec's text before its trailing digits must equal the first port's nickname
            // without digits. For a first nickname "x0" and spec "x3", base is 0 and want is 3, so
            // idx2 is 3 and the side grows to 4 ports. For "A1" and "A3", idx2 is 2.
            if (grow && c is IGH_VariableParameterComponent)
            {
                var m = System.Text.RegularExpressions.Regex.Match(spec, @"(\d+)$");
                if (m.Success && list.Count>0 && System.Text.RegularExpressions.Regex.Replace(list[0].NickName, @"\d+$","")==spec.Substring(0,m.Index))
                {
                    var want = int.Parse(m.Value);
                    var baseN = int.TryParse(System.Text.RegularExpressions.Regex.Match(list[0].NickName, @"\d+$").Value, out var x0) ? x0 : 0;
                    var idx2 = want - baseN;
                    if (idx2 >= 0 && TryGrow(c, output, idx2 + 1)) return (output ? c.Params.Output : c.Params.Input)[idx2];
                }
            }

            error = $"no {(output ? "output" : "input")} '{spec}' on {c.Name}; {Describe(c, output)}";
            return null;
        }

        public static string Describe(IGH_Component c, bool output)
        {
            var list = output ? c.Params.Output : c.Params.Input;
            return (output ? "outputs: " : "inputs: ") + (list.Count == 0 ? "(none)" : string.Join(" ", list.Select(PortText)));
        }

        /// <summary>
        /// Appends parameters at the end one at a time until count is reached or 64 have been
        /// added. If the component refuses to insert, or creates null, it returns false before the
        /// maintenance calls. Otherwise it calls them even when nothing was added, and reports
        /// whether the side now has at least count ports.
        /// </summary>
        public static bool TryGrow(IGH_Component c, bool output, int count)
        {
            if (c is not IGH_VariableParameterComponent vc) return false;
            var side = output ? GH_ParameterSide.Output : GH_ParameterSide.Input;
            int guard = 0;
            while ((output ? c.Params.Output : c.Params.Input).Count < count && guard++ < 64)
            {
                int at = (output ? c.Params.Output : c.Params.Input).Count;
                if (!vc.CanInsertParameter(side, at)) return false;
                var np = vc.CreateParameter(side, at);
                if (np == null) return false;
                if (output) c.Params.RegisterOutputParam(np, at); else c.Params.RegisterInputParam(np, at);
            }
            vc.VariableParameterMaintenance();
            c.Params.OnParametersChanged();
            var now = output ? c.Params.Output : c.Params.Input;
            return now.Count >= count;
        }
    }
}
