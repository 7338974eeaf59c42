using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

using Grasshopper;
using Grasshopper.GUI.Base;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Zalbetro.Engine.Gh.Shorthand;

/// <summary>GH document → STS.</summary>
public static class Writer
{
    static readonly Dictionary<Guid, IGH_DocumentObject> Fresh = new();
    /// <summary>FILE mode: per-write g1,g2… ids keyed on InstanceGuid. Null = live mode (canvas handles).</summary>
    [ThreadStatic] static Dictionary<Guid, string> FileIds;

    /// <summary>
    /// Registry instances are cached per ComponentGuid, including null when creation fails, so each
    /// type is constructed at most once across writes.
    /// </summary>
    static IGH_DocumentObject FreshOf(IGH_DocumentObject o)
    {
        lock (Fresh) return Fresh.TryGetValue(o.ComponentGuid, out var p) ? p : Fresh[o.ComponentGuid] = SafeInst(o.ComponentGuid);
    }
    /// <summary>
    /// Creating a registry instance can throw inside third-party components; any failure becomes
    /// null and callers treat that as having no default to compare against.
    /// </summary>
    static IGH_DocumentObject SafeInst(Guid id) { try { return Grasshopper.Instances.ComponentServer.EmitObjectProxy(id)?.CreateInstance(); } catch { return null; } }
    /// <summary>Type names we write out MUST parse back to the same component. Bare name when unique; when ambiguous use “Name @Category”. Internal parentheses stay.</summary>
    internal static string StripSuffix(string s) => Regex.Replace(s ?? "", @"\s*\([^)]*\)\s*$", "").Trim();   // variant suffix is optional at parse-time, never part of the type NAME

    public static string TypeName(IGH_DocumentObject o)
    {
        string raw = null;
        try { raw = Grasshopper.Instances.ComponentServer.EmitObjectProxy(o.ComponentGuid)?.Desc?.Name; } catch { }
        string n = string.IsNullOrWhiteSpace(raw) ? o.Name : raw;
        n = n.Trim();
        string clean = Regex.Replace(n, @"\s*\([^)]*\)\s*$", "").Trim();
        // Without this fallback a name made only of a parenthesised suffix would become empty and
        // be unparseable.
        if (clean.Length == 0) clean = n;                       // a name that is ALL suffix, e.g. "(5 colours)"
        // Is the bare name ambiguous (siblings, or GH's own suffix-strip produced a different name)?
        int same = 0;
        try { same = Grasshopper.Instances.ComponentServer.ObjectProxies.Count(p => !p.Obsolete && (p.Desc.Name.Trim() == clean || StripSuffix(p.Desc.Name) == clean)); } catch { }
        // The bare name is returned only if at most one non-obsolete registry entry matches it and
        // nothing was stripped; otherwise "@Category" is appended so the reader can disambiguate.
        if (same <= 1 && clean == n) return clean;
        return clean + " @" + o.Category;
    }

    public static string Write(GH_Document d, IEnumerable<IGH_DocumentObject> objsIn, WriteOptions opt)
    {
        // FileIds is ThreadStatic and cleared in finally, so a throw or a concurrent write on
        // another thread never leaks file ids into live-mode output.
        FileIds = opt.File ? new Dictionary<Guid, string>() : null;   // file vs live handle space
        try { return WriteCore(d, objsIn, opt); } finally { FileIds = null; }
    }
    static string WriteCore(GH_Document d, IEnumerable<IGH_DocumentObject> objsIn, WriteOptions opt)
    {
        // Groups are handled separately through their ObjectIDs, so passing a group in objsIn
        // never emits it as a node.
        var objs = objsIn.Where(o => o is not GH_Group).ToList();   // comp.* is node-like only; group containment comes from its ObjectIDs
        var set = new HashSet<Guid>(objs.Select(o => o.InstanceGuid));
        var groups = d.Objects.OfType<GH_Group>().ToList();
        var s = new StringBuilder();
        var written = new HashSet<Guid>();
        int lines = 0;

        // order groups: file mode by their content's top-left, live mode by the group's own bounds
        System.Drawing.PointF gPos(GH_Group g) { var ps = g.ObjectIDs.Select(id => d.FindObject(id, false)).Where(x => x?.Attributes != null && x is not GH_Group).Select(x => x.Attributes.Pivot).ToList(); return ps.Count > 0 ? new System.Drawing.PointF(ps.Min(p => p.X), ps.Min(p => p.Y)) : System.Drawing.PointF.Empty; }
        var gs = groups.Where(g => g.ObjectIDs.Any(set.Contains)).ToList();
        gs = opt.File ? gs.OrderBy(g => gPos(g).X).ThenBy(g => gPos(g).Y).ToList() : gs.OrderBy(g => g.Attributes?.Bounds.X ?? 0).ThenBy(g => g.Attributes?.Bounds.Y ?? 0).ToList();  // file: reproducible layout order
        foreach (var g in gs)
        {
            var content = g.ObjectIDs.Where(set.Contains).Select(id => d.FindObject(id, false)).Where(x => x != null && x is not GH_Group).ToList();
            var childGroups = g.ObjectIDs.Select(id => d.FindObject(id, false)).OfType<GH_Group>().ToList();
            var c = g.Colour;
            if (opt.File)  // file mode: '## Name #rrggbb' with NO parens, and nested groups are NOT representable — they become separate groups with overlapping rects, which unions on reload. Report it; live mode keeps the annotation.
            {
                string nm = string.IsNullOrWhiteSpace(g.NickName) || g.NickName == "Group" ? "" : g.NickName + " ";
                // Alpha 150 is written as the short six-digit form; any other alpha is prefixed,
                // e.g. alpha 200 on red gives "#C8FF0000".
                s.AppendLine($"## {nm}{(c.A != 150 ? $"#{c.A:X2}" : "#")}{c.R:X2}{c.G:X2}{c.B:X2}");
                if (childGroups.Count > 0) opt.Lost.Add("group nesting in " + GhCore.Handle(d, g) + " " + g.NickName);
            }
            else
            {
                s.AppendLine($"## {(string.IsNullOrWhiteSpace(g.NickName) || g.NickName == "Group" ? "Group" : g.NickName)} #{c.R:X2}{c.G:X2}{c.B:X2} ({Id(d, g)})");
                if (childGroups.Count > 0) s.AppendLine("# contains groups: " + string.Join(" ", childGroups.Select(x => Id(d, x))));
            }
            foreach (var o in Order(content))
            {
                // A node that sits in several groups is defined under the first and only
                // referenced by id in later ones, so it is never defined twice.
                if (written.Contains(o.InstanceGuid)) { s.AppendLine(Id(d, o)); continue; }  // reference, don't re-define
                // Referenced nodes do not count toward MaxObjects; only newly defined nodes do,
                // and the counter is shared with the ungrouped pass.
                if (lines++ >= opt.MaxObjects) break;
                Node(d, o, s, opt);
                written.Add(o.InstanceGuid);
            }
        }

        // Ungrouped
        var rest = Order(objs.Where(o => !written.Contains(o.InstanceGuid))).ToList();   // SAME order as grouped nodes — file mode especially, or the emitted lines depend on input iteration order and round-trip isn't reproducible
        if (rest.Count > 0)
        {
            if (gs.Count > 0) s.AppendLine("##").AppendLine("# ungrouped");
            foreach (var o in rest)
            {
                // The "more" count assumes every earlier object was written, so it is objs.Count
                // minus the cap, not the number actually left.
                if (lines++ >= opt.MaxObjects) { s.AppendLine($"# … {objs.Count - opt.MaxObjects} more (use filter/offset)"); break; }
                Node(d, o, s, opt);
            }
        }
        return s.ToString().TrimEnd();
    }

    /// <summary>
    /// File ids are handed out in encounter order, so the first node written is g1; the order of
    /// Order and of group iteration therefore fixes every id in the file.
    /// </summary>
    static string Id(GH_Document d, IGH_DocumentObject o) => FileIds != null
        ? (FileIds.TryGetValue(o.InstanceGuid, out var v) ? v : FileIds[o.InstanceGuid] = $"g{FileIds.Count + 1}")   // file-local, deterministic by encounter order
        : GhCore.Handle(d, o);

    /// <summary>Sources first (producers above consumers); within a level, reading order so output doesn't jitter.</summary>
    static IEnumerable<IGH_DocumentObject> Order(IEnumerable<IGH_DocumentObject> objsIn)
    {
        var objs = objsIn.ToList();
        var set = new HashSet<Guid>(objs.Select(o => o.InstanceGuid));
        // The in-degree counts only producers inside this batch and ignores self-wiring, so a node
        // fed from outside the set or from itself still counts as a source.
        var indeg = objs.ToDictionary(o => o.InstanceGuid, o => Upstream(o).Count(u => set.Contains(u.InstanceGuid) && u != o));
        var orderedAll = ReadingOrder(objs);
        var outL = new List<IGH_DocumentObject>();
        var done = new HashSet<Guid>();
        while (outL.Count < objs.Count)
        {
            // Scanning orderedAll each time makes ties break by canvas reading order, so the same
            // canvas gives the same output whatever order the caller enumerated objects in.
            var next = orderedAll.FirstOrDefault(o => !done.Contains(o.InstanceGuid) && indeg[o.InstanceGuid] <= 0)
                       ?? orderedAll.First(o => !done.Contains(o.InstanceGuid));   // cycle: just take the best remaining
            outL.Add(next); done.Add(next.InstanceGuid);
            // Each consumer of the emitted node loses one in-degree; Upstream is Distinct, so two
            // wires from the same producer still count once, matching how indeg was built.
            foreach (var m in objs.Where(x => !done.Contains(x.InstanceGuid) && Upstream(x).Contains(next))) indeg[m.InstanceGuid]--;
        }
        return outL;
    }
    /// <summary>
    /// Columns are 60 canvas units wide: X is rounded, divided by 60 and rounded again, so pivots
    /// at X=100 and X=110 share column 2 and are then ordered by Y.
    /// </summary>
    static List<IGH_DocumentObject> ReadingOrder(List<IGH_DocumentObject> objs) =>
        objs.OrderBy(o => (double)Math.Round(Math.Round((double)(o.Attributes?.Pivot.X ?? 0)) / 60))
            .ThenBy(o => Math.Round((double)(o.Attributes?.Pivot.Y ?? 0)))
            .ThenBy(o => Math.Round((double)(o.Attributes?.Pivot.X ?? 0))).ToList();
    /// <summary>Upstream OBJECTS, not params. For an IGH_Param that must be the param ITSELF (its IGH_ObjectProxy/TopLevel is a 1-param virtual component — walking that is topologically inert and a deep chain sends the sort quadratic).</summary>
    static List<IGH_DocumentObject> Upstream(IGH_DocumentObject o)
    {
        var ins = o is IGH_Component c ? c.Params.Input : o is IGH_Param p ? new List<IGH_Param> { p } : new List<IGH_Param>();
        return ins.SelectMany(p => p.Sources).Select(s => s.Attributes?.GetTopLevel?.DocObject).Where(x => x != null).Distinct().ToList();
    }

    /// <summary>Reference to a producing port: bare id when it's the node's main output.</summary>
    public static string Ref(GH_Document d, IGH_Param src)
    {
        var o = src.Attributes?.GetTopLevel?.DocObject;
        if (o == null) return "?";
        string id = Id(d, o);
        if (o is IGH_Component c)
        {
            var outs = c.Params.Output;
            // The main output is the first port not called "out", falling back to the first port
            // when every output is called "out".
            var main = outs.FirstOrDefault(p => p.Name != "out" && p.NickName != "out") ?? outs.FirstOrDefault();
            // A bare id stands for the main output only on single-output nodes; scripts with
            // exactly two outputs also get a bare id for their main port, which must be the one
            // not named "out".
            if (!ReferenceEquals(src, main) || (outs.Count > 1 && !(Scripts.IsScript(c) && outs.Count == 2)))
                return id + "." + PortId(src, outs, c, output: true);
        }
        return id;
    }

    // Port id for AMBIGUOUS ports only. Unique nickname = the name itself (ids ARE names — same rule as comp.* handles); ambiguous = index. Indexes stay valid under both canvas reading-order and fresh registry order; names don't.
    static string PortId(IGH_Param p, List<IGH_Param> siblings, IGH_Component owner = null, bool output = false)
    {
        var nk = p.NickName ?? "";
        // File mode re-resolves ports against the registry instance because the reader resolves
        // port ids against a freshly built component, not the canvas copy, so an id chosen from
        // canvas nicknames could point elsewhere on reload.
        if (FileIds != null && owner != null && !Scripts.IsScript(owner))   // file mode: decide from the REGISTRY component (same thing ParsePortId resolves against), not the canvas lookalike
        {
            if (FreshOf(owner) is IGH_Component r)
            {
                var sib = output ? r.Params.Output : r.Params.Input;
                int j = siblings.IndexOf(p);
                // When port counts match, the same index is assumed to be the same port, so both
                // the sibling list and the nickname switch to the registry's; with mismatched
                // counts only a Name unique in both lists can be written by nickname.
                if (j >= 0 && sib.Count == siblings.Count) { siblings = sib; p = sib[j]; nk = p.NickName ?? ""; }   // re-resolve against the registry component the reader builds
                else if (sib.Count(x => x.Name == p.Name) == 1)
                {
                    var fp = sib.First(x => x.Name == p.Name);
                    if (sib.Count(x => x.NickName == fp.NickName) == 1 && !siblings.Any(x => !ReferenceEquals(x, p) && x.NickName == fp.NickName) && PortWord(fp.NickName)) return fp.NickName;
                }
            }
        }
        // A nickname becomes the id only when it is unique among siblings and word-like; otherwise
        // the positional index is emitted, e.g. two inputs both named "A" give "0" and "1".
        if (siblings.Count(x => x.NickName == nk) == 1 && PortWord(nk)) return nk;
        return siblings.IndexOf(p).ToString();
    }
    /// <summary>
    /// Bare numbers are rejected so an index and a nickname can never collide, e.g. a port
    /// nicknamed "2" must be written by its index.
    /// </summary>
    static bool PortWord(string nk) => Regex.IsMatch(nk ?? "", @"^(?:\w+|[<>!|&*/%~]+[=]?|=)$") && !int.TryParse(nk, out _);   // id-safe: word, and/or no punctuation soup, and never a bare number (→ ambiguous by index)

    // ― flags ―
    static string Flags(IGH_Param p)
    {
        var s = "";
        if (p.DataMapping == GH_DataMapping.Flatten) s += "f";
        if (p.DataMapping == GH_DataMapping.Graft) s += "g";
        if (p.Simplify) s += "s";
        if (p.Reverse) s += "r";
        if (p.GetType().GetProperty("Reparameterize")?.GetValue(p) is bool rp && rp) s += "p";
        if (p.GetType().GetProperty("Invert")?.GetValue(p) is bool iv && iv) s += "i";
        if (p.WireDisplay == GH_ParamWireDisplay.hidden) s += "h"; else if (p.WireDisplay == GH_ParamWireDisplay.faint) s += "d";
        var text = s.Length > 0 ? "^" + s : "";
        // Expressions on params are just properties → travel as a flag
        var e = p.GetType().GetProperty("Expression"); if (e != null && (e.GetValue(p) is string ex) && ex.Length > 0) text += "^e(" + ex + ")";
        return text;
    }

    // ― literals ―
    public static string Lit(IGH_Goo g) => Lit(g, false);
    /// <summary>file mode: FULL precision (lossless) for numbers and strings, or a diff applies silently wrong values.</summary>
    public static string Lit(IGH_Goo g, bool full)
    {
        if (g == null) return "null";
        string Num(double x) => full ? x.ToString("R", CultureInfo.InvariantCulture) : Fmt.N(x);
        switch (g)
        {
            // "R" formatting with the invariant culture round-trips the exact double, so a file
            // value compares equal on reload; the display form is rounded by Fmt.N.
            case GH_Number n: return Num(n.Value);
            case GH_Integer n: return n.Value.ToString();
            case GH_Boolean b: return b.Value ? "true" : "false";
            case GH_String s: return Quote(full ? s.Value : Fmt.Trunc(s.Value, 60));
            case GH_Point p: return "{" + Num(p.Value.X) + "," + Num(p.Value.Y) + "," + Num(p.Value.Z) + "}";
            case GH_Vector v: return "{" + Num(v.Value.X) + "," + Num(v.Value.Y) + "," + Num(v.Value.Z) + "}";
            case GH_Interval i: return Num(i.Value.T0) + ".." + Num(i.Value.T1);
            case GH_Colour k: return "#" + k.Value.R.ToString("X2") + k.Value.G.ToString("X2") + k.Value.B.ToString("X2");
            case GH_Plane pl:
                // NEVER emit uvOrigin — constructed planes differ on it. Canonicalise world planes → round-trips stay true.
                var pv = pl.Value; bool SameAs(Plane x) => pv.XAxis.IsParallelTo(x.XAxis) == 1 && pv.YAxis.IsParallelTo(x.YAxis) == 1;
                bool atOrigin = pv.Origin.DistanceTo(Point3d.Origin) < 1e-9;
                if (atOrigin && SameAs(Plane.WorldXY)) return "XY";
                if (atOrigin && SameAs(Plane.WorldZX)) return "XZ";
                if (atOrigin && SameAs(Plane.WorldYZ)) return "YZ";
                return "<plane @" + Fmt.P(pl.Value.Origin) + " n" + Fmt.V(pl.Value.ZAxis) + ">";
        }
        // GUID references — any goo carrying a ReferenceID.
        var rid = g.GetType().GetProperty("ReferenceID")?.GetValue(g);
        // File mode writes the full Guid; live mode shortens it to a handle, which Storable later
        // treats as not storable.
        if (rid is Guid gid && gid != Guid.Empty) return full ? gid.ToString() : Handles.Rh(gid);
        return "<" + g.TypeName + ">";
    }
    /// <summary>Serialisable-output gate: if a reference is EMBEDDED as a quoted string ("...guid...") that's just as lossy for a file→rebuild pass as a direct reference. Detect without hard-coding guids.</summary>
    static bool Storable(string v) { var u = Regex.Replace(v, "\"(?:\\\\.|[^\"\\\\])*\"", "\"\""); return !Regex.IsMatch(u, @"<[A-Za-z]|(^|[\[,])r\d+\b"); }
    public static string Quote(string s) => "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r\n", "\n").Replace("\n", "\\n").Replace("\t", "\\t") + "\"";

    static string Persistent(IGH_Param p, int max = 6, bool full = false)
    {
        if (p.GetType().GetProperty("PersistentData")?.GetValue(p) is not IGH_Structure d || d.DataCount == 0) return null;
        var vs = d.AllData(true).ToList();
        // Multi-branch data is only summarised, so Storable rejects it in file mode rather than
        // writing a partial tree.
        if (d.PathCount > 1) return $"<tree: {d.PathCount} branches, {vs.Count} items>";
        if (full) max = int.MaxValue;   // file mode: lossless or not at all
        if (vs.Count == 1) return Lit(vs[0], full);
        var inner = vs.Take(max).Select(x => Lit(x, full)).ToList();
        // Outside file mode at most six items are written, e.g. ten numbers give six values
        // followed by ",…+4".
        return "[" + string.Join(",", inner) + (vs.Count > max ? $",…+{vs.Count - max}" : "") + "]";
    }

    /// <summary>On a SCRIPT component, PersistentData is part of the spec → always emit when non-empty. On non-scripts it's usually a side-effect of paste/dupe — only emit when it differs from what a fresh instance would hold.</summary>
    static string DefaultPersistent(IGH_DocumentObject o, int inputIndex, bool full = false)
    {
        if (FreshOf(o) is not IGH_Component c || inputIndex >= c.Params.Input.Count) return null;
        return Persistent(c.Params.Input[inputIndex], 6, full);
    }

    // ― node ―
    public static void Node(GH_Document d, IGH_DocumentObject o, StringBuilder sb, WriteOptions opt)
    {
        string id = Id(d, o);
        var line = new StringBuilder();
        line.Append(id).Append(" = ").Append(TypeName(o));

        // inline sources/values/flags
        if (o is IGH_Component c)
        {
            var args = new List<string>();
            for (int i = 0; i < c.Params.Input.Count; i++)
            {
                var p = c.Params.Input[i];
                string val = null;
                if (p.SourceCount > 0) val = string.Join("+", p.Sources.Select(s => Ref(d, s)));
                else
                {
                    var data = Persistent(p, full: opt.File);
                    // Non-script inputs are written only when they differ from the fresh
                    // instance's defaults, so stock default values do not clutter the line.
                    if (data != null && (Scripts.IsScript(o) || data != DefaultPersistent(o, i, opt.File))) val = data;
                    // In file mode an unstorable value is reported in Lost and dropped rather than
                    // written in a form that would reload wrong.
                    if (val != null && opt.File && !Storable(val)) { opt.Lost.Add($"{GhCore.Handle(d, o)}.{p.NickName}: {Fmt.Trunc(val, 40)}"); val = null; }
                }
                var fs = Flags(p);
                string hint = Scripts.IsScript(o) ? p.Access == GH_ParamAccess.list ? ":list" : p.Access == GH_ParamAccess.tree ? ":tree" : "" : "";
                if (opt.File && Scripts.IsScript(o) && Scripts.Lang(c) != "cs") { var h = Scripts.GetHint(p); if (h != null) hint = (hint.Length == 0 ? ":item" : hint) + ":" + h; }
                // Script inputs are always listed, even empty, because their names and access
                // hints define the script's signature.
                if (val != null || fs.Length > 0 || Scripts.IsScript(o))
                    args.Add($"{PortId(p, c.Params.Input, c)}{hint}={val ?? ""}{fs}");
            }
            // named outputs too, when flagged
            var outFlagged = c.Params.Output.Where(p => Flags(p).Length > 0).Select(p => ">" + PortId(p, c.Params.Output, c, output: true) + "=" + Flags(p)).ToList();
            args.AddRange(outFlagged);
            if (args.Count > 0) line.Append(" (").Append(string.Join(", ", args)).Append(')');
            // scripts: output ports are contract → always emit
            if (Scripts.IsScript(o)) line.Append(" -> (").Append(string.Join(", ", c.Params.Output.Where(p => p.NickName != "out").Select(p => p.NickName))).Append(')');
        }
        else if (o is IGH_Param ip && ip.SourceCount > 0)
            line.Append(" (=").Append(string.Join("+", ip.Sources.Select(s => Ref(d, s)))).Append(Flags(ip)).Append(')');

        // config braces
        var cfg = Config(d, o, opt);
        if (cfg.Count > 0) line.Append(" {").Append(string.Join(", ", cfg)).Append('}');

        sb.AppendLine(line.ToString());

        // messages: surface the runtime output (capped)
        if (opt.Messages && o is IGH_ActiveObject ao)
        {
            foreach (var m in ao.RuntimeMessages(GH_RuntimeMessageLevel.Error).Take(3)) sb.AppendLine("  ! " + Fmt.Trunc(m.Replace("\n", " "), 160));
            foreach (var m in ao.RuntimeMessages(GH_RuntimeMessageLevel.Warning).Take(2)) sb.AppendLine("  ? " + Fmt.Trunc(m.Replace("\n", " "), 140));
        }

        // data summary
        if (opt.Data)
        {
            if (o is IGH_Component cc)
                foreach (var p in cc.Params.Output.Take(4))
                {
                    var sm = DataSummary(p);
                    if (sm != null) sb.AppendLine($"  => {p.NickName}: {sm}");
                }
            else if (o is IGH_Param pp)
            {
                var sm = DataSummary(pp);
                if (sm != null) sb.AppendLine($"  => {sm}");
            }
        }
    }

    static List<string> Config(GH_Document d, IGH_DocumentObject o, WriteOptions opt)
    {
        var cfg = new List<string>();
        switch (o)
        {
            case GH_NumberSlider s:
                var sl = s.Slider; cfg.Add("v=" + Fmt.N((double)sl.Value)); cfg.Add("r=" + Fmt.N((double)sl.Minimum) + ".." + Fmt.N((double)sl.Maximum));
                if (sl.Type == GH_SliderAccuracy.Integer) cfg.Add("int");
                else if (sl.Type == GH_SliderAccuracy.Even) cfg.Add("even");
                else if (sl.Type == GH_SliderAccuracy.Odd) cfg.Add("odd");
                else if (sl.DecimalPlaces != 3) cfg.Add($"d={sl.DecimalPlaces}");
                break;
            case GH_Panel pn:   // user text = a node's configuration (domain labels/legends/instructions are part of many lessons)
                // A wired panel shows incoming data, so only an unwired panel's text is its own
                // configuration.
                if (((GH_Param<GH_String>)pn).SourceCount == 0)
                    cfg.Add("text=" + Quote(opt.Compact ? Fmt.Trunc(pn.UserText, 120) : pn.UserText));
                break;
            case GH_BooleanToggle t: cfg.Add(t.Value ? "v=true" : "v=false"); break;
            case GH_ValueList vl:
                cfg.Add("items=" + Quote(string.Join("|", vl.ListItems.Select(i => i.Name + ":" + i.Expression))));
                int sel = vl.ListItems.FindIndex(i => i.Selected);
                // Index 0 is left out and assumed to be the reader's default; no selection gives
                // -1 and is also left out.
                if (sel > 0) cfg.Add($"sel={sel}");
                if (vl.ListMode != GH_ValueListMode.DropDown) cfg.Add("mode=" + vl.ListMode.ToString().ToLowerInvariant());
                break;
            case GH_ColourSwatch cs: cfg.Add($"c=#{cs.SwatchColour.R:X2}{cs.SwatchColour.G:X2}{cs.SwatchColour.B:X2}"); break;
            case GH_Scribble sc:
                cfg.Add("text=" + Quote(opt.Compact ? Fmt.Trunc(sc.Text, 80) : sc.Text));   // the instructions/domain class lives ON ITS CANVAS — a canvas-authored lesson with no text is unfaithful
                cfg.Add("size=" + Fmt.N(sc.Font.Size));
                break;
        }

        if (o is IGH_Component comp)
        {
            // Expression-bearing widgets outside script: expr=
            var ex = comp.GetType().GetProperty("Expression");
            if (ex != null && ex.GetValue(comp) is string e && !string.IsNullOrEmpty(e)) cfg.Add("expr=" + Quote(e));
            // script code → reproducible without GH
            if (Scripts.IsScript(o))
                try { var code = Scripts.GetCode(comp); var nl = code.Split('\n').Length; if (opt.File) cfg.Add("code=\"\"\"\n" + code.Replace("\r\n", "\n").Replace("\"\"\"", "\\\"\"\"").TrimEnd('\n') + "\n\"\"\""); else cfg.Add($"code=<{nl} lines {Scripts.Lang(comp)}>"); } catch { if (opt.File) opt.Lost.Add(GhCore.Handle(d, o) + " " + o.Name + ": script code"); }
        }

        // parameters: emit their PersistentData, or value-holding params are silently amnesiac
        if (o is IGH_Param pp && o is not IGH_Component && !(o is GH_NumberSlider || o is GH_Panel || o is GH_BooleanToggle || o is GH_ValueList || o is GH_ColourSwatch) && pp.SourceCount == 0)
        {
            var data = Persistent(pp, full: opt.File);   // file mode: lossless or omit
            if (data != null && opt.File && !Storable(data)) { opt.Lost.Add(GhCore.Handle(d, o) + " " + o.Name + ": " + Fmt.Trunc(data, 40)); data = null; }
            // Values that look like handles or Guids are written as ref= rather than set=.
            if (data != null) cfg.Add((Regex.IsMatch(data, @"\br\d+\b|^\[?[0-9a-f]{8}-[0-9a-f]{4}-") ? "ref=" : "set=") + data);
        }
        if (opt.File || o.NickName != o.Name)
            if (o is not GH_Scribble && o is not GH_Group && !string.IsNullOrEmpty(o.NickName))
                if (FreshOf(o) is not IGH_DocumentObject f || f.NickName != o.NickName) cfg.Add("nick=" + Quote(o.NickName));   // only when different from the registry default
        if (o is IGH_PreviewObject po && po.IsPreviewCapable && po.Hidden) cfg.Add("hide");
        if (o is IGH_ActiveObject lo && lo.Locked) cfg.Add("lock");

        // widget state / remaining params
        if (o is not GH_NumberSlider && o is not GH_Panel && o is not GH_Scribble && o is not GH_ValueList && o is not GH_BooleanToggle && o is not GH_ColourSwatch && !Scripts.IsScript(o))
        {
            // FullState sends EVERYTHING so restore is a true clone; otherwise only what differs from the default.
            var diff = opt.FullState ? StateIO.Read(o) : StateIO.Diff(o);
            // Short keys are computed from all state keys, not only the diffed ones, so the same
            // key gets the same short form in every mode.
            var keys = StateIO.Read(o).Keys.ToList(); bool hasExpr = cfg.Any(x => x.StartsWith("expr="));
            // Counts and an Expression already written as expr= are skipped so neither is emitted
            // twice.
            foreach (var kv in diff.Where(kv => !kv.Key.EndsWith("/Count") && !(hasExpr && kv.Key.EndsWith("Expression")))
                                   .Take(opt.File ? int.MaxValue : opt.FullState ? 40 : 8))   // file mode: any cap = a PARTIAL model
                cfg.Add("$" + StateIO.ShortKey(kv.Key, keys) + "=" + kv.Value);
        }

        // canvas position in file mode (reproducibility)
        if (opt.File && o.Attributes != null) cfg.Add($"pos={{{Math.Round((double)o.Attributes.Pivot.X)},{Math.Round((double)o.Attributes.Pivot.Y)}}}");
        return cfg;
    }

    public static string DataSummary(IGH_Param p)
    {
        var d = p.VolatileData;
        if (d == null || d.DataCount == 0) return "empty";
        var ty = d.AllData(true).Where(x => x != null).GroupBy(x => x.TypeName).Select(g => $"{g.Count()} {g.Key}").ToList();
        // Every item being null leaves no type groups, so the summary reports just the null count.
        if (ty.Count == 0) return $"{d.DataCount} null";
        string shape = d.PathCount == 1 ? $"{d.get_Path(0)}" : $"{d.PathCount} branches";
        string sample = "";
        var f = d.AllData(true).FirstOrDefault(x => x != null);
        if (f is GH_Number || f is GH_Integer || f is GH_Boolean || f is GH_String) sample = " e.g. " + string.Join(",", d.AllData(true).Take(4).Select(Lit));
        return string.Join(", ", ty) + " " + shape + sample;
    }
}
