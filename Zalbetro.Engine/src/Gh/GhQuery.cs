/*
 * Answers read-only queries about the open Grasshopper document, either as a summary, a paged
 * listing, a per-object deep view or a dump of port data. Select turns a filter string into a list
 * of canvas objects: handle tokens pick objects directly, and every other token narrows the
 * candidates. Run picks a level, sends the selection to the matching writer, and prints any notes
 * Select collected. Summary ignores the selection and describes the whole document.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Zalbetro.Engine.Gh.Shorthand;
using Zalbetro.Engine.Rh;
using System.Drawing;
using System.Text.RegularExpressions;

namespace Zalbetro.Engine.Gh;

public static class GhQuery
{
    // -------------------- selection --------------------
    public static List<IGH_DocumentObject> Select(GH_Document d, string? filter, out List<string> notes)
    {
        // Notes are for non-fatal problems, such as a handle or group that is not found; a
        // malformed near token or an unknown keyword throws instead.
        notes = new();
        var all = d.Objects.ToList();
        // An empty filter, "all" or "*" returns every object except groups, because a group's
        // members already appear as objects.
        if (string.IsNullOrWhiteSpace(filter) || filter == "all" || filter == "*")
            return all.Where(o => o is not GH_Group).ToList();
        // The candidate set stays a lazy query, and each keyword token adds one more Where to it.
        // Several keywords therefore combine as AND: "errors sel" keeps only selected objects that
        // have errors.
        IEnumerable<IGH_DocumentObject> cur = all;
        var handleHits = new List<IGH_DocumentObject>();
        bool sawHandle = false;
        foreach (var tok in Fmt.FilterTokens(filter, "errors", "warnings", "sel", "selected", "scripts", "all", "*"))
        {
            var t = tok.Trim();
            int colon = t.IndexOf(':');
            string key = colon > 0 ? t[..colon].ToLowerInvariant() : t.ToLowerInvariant();
            string? val = colon > 0 ? t[(colon + 1)..] : null;
            // Handle tokens are collected in handleHits rather than narrowing cur, so several
            // handles add up as a union.
            if (Handles.IsGhHandle(t))
            {
                sawHandle = true;
                var h = GhCore.Find(d, t);
                if (h == null) { notes.Add(t + " not found"); continue; }
                // A group handle expands to its member objects. Member ids that no longer resolve
                // are dropped.
                if (h is GH_Group g) handleHits.AddRange(g.ObjectIDs.Select(id => d.FindObject(id, false)).Where(x => x != null)!);
                else handleHits.Add(h);
                continue;
            }
            switch (key)
            {
                case "group":
                    var groups = all.OfType<GH_Group>().Where(g => Fmt.Match(g.NickName, val!)).ToList();
                    // When no group matches, ids is empty, so the result becomes empty. The note
                    // lists up to 12 distinct group names to help correct the name.
                    if (groups.Count == 0) notes.Add($"no group named '{val}' (groups: {string.Join(", ", all.OfType<GH_Group>().Select(g => g.NickName).Distinct().Take(12))}; use * for patterns)");
                    var ids = new HashSet<Guid>(groups.SelectMany(g => g.ObjectIDs));
                    cur = cur.Where(o => ids.Contains(o.InstanceGuid));
                    break;
                // Matches either the full type name or the name with a trailing parenthesised
                // suffix removed, so "Area (Mesh)" also matches "Area".
                case "type": cur = cur.Where(o => Fmt.Match(o.Name, val!) || Fmt.Match(Regex.Replace(o.Name ?? "", @"\s*\([^)]*\)\s*$", ""), val!)); break;
                case "name": case "nick": cur = cur.Where(o => Fmt.Match(o.NickName, val!)); break;
                case "errors": cur = cur.Where(o => o is IGH_ActiveObject a && a.RuntimeMessageLevel == GH_RuntimeMessageLevel.Error); break;
                // Uses >= rather than ==, so objects with errors also match, because the
                // message-level enum ranks Error above Warning.
                case "warnings": cur = cur.Where(o => o is IGH_ActiveObject a && a.RuntimeMessageLevel >= GH_RuntimeMessageLevel.Warning); break;
                case "selected": case "sel": cur = cur.Where(o => o.Attributes?.Selected == true); break;
                case "scripts": cur = cur.Where(Scripts.IsScript); break;
                case "cells": case "cell":
                {
                    var rect = GhView.CellRect(val!);
                    // An object is inside the cell range when the centre of its bounds lies in the
                    // rectangle. An object that only overlaps the range is not included.
                    cur = cur.Where(o => o.Attributes != null && rect.Contains(Center(o.Attributes.Bounds)));
                    break;
                }
                case "near":
                {
                    // near:handle[:n] — objects within n hops on the wire graph (default 1)
                    var parts = val!.Split(':');
                    var start = GhCore.Find(d, parts[0]) ?? throw new ToolError($"{parts[0]} not found");
                    // The hop count defaults to 1 and is clamped to 1–10, so "near:g12:50" walks
                    // 10 hops and "near:g12:x" walks 1.
                    int n = parts.Length > 1 && int.TryParse(parts[1], out var m) ? Math.Clamp(m, 1, 10) : 1;
                    var set = Neighbourhood(start, n);
                    cur = cur.Where(x => set.Contains(x.InstanceGuid));
                    break;
                }
                default:
                    throw new ToolError($"unknown gh filter '{t}'", "g12 · group:Name · type:Loft · name:nick · errors · warnings · sel · scripts · cells:C3:E5 · near:g12[:2]");
            }
        }
        // With any handle present, the result is the handle hits that also pass every keyword
        // filter, so "g12 errors" returns g12 only if it has an error. Distinct removes objects
        // reached twice, for example through two overlapping groups.
        return (sawHandle ? handleHits.Where(h => cur.Contains(h)) : cur).Where(o => o is not GH_Group).Distinct().ToList();
    }
    static PointF Center(RectangleF r) => new(r.X + r.Width / 2, r.Y + r.Height / 2);

    /// <summary>
    /// Breadth-first walk over wires that returns the ids of start and every object within depth
    /// hops. set doubles as the visited set, so each object enters the frontier at most once.
    /// </summary>
    public static HashSet<Guid> Neighbourhood(IGH_DocumentObject start, int depth)
    {
        var set = new HashSet<Guid> { start.InstanceGuid };
        var frontier = new List<IGH_DocumentObject> { start };
        for (int i = 0; i < depth; i++)
        {
            var next = new List<IGH_DocumentObject>();
            foreach (var o in frontier)
            {
                // A component is reached through all of its input and output parameters, and a
                // standalone parameter through itself. Other objects have no wires, so the walk
                // stops at them.
                var ps = o is IGH_Component c ? c.Params.Input.Concat(c.Params.Output) : o is IGH_Param prm ? new[] { prm } : Enumerable.Empty<IGH_Param>();
                foreach (var p in ps)
                    foreach (var t in p.Sources.Concat(p.Recipients))
                    {
                        // The far end of a wire may be a parameter inside a component, so it is
                        // lifted to its top-level object before being recorded.
                        var top = (t as IGH_DocumentObject)?.Attributes?.GetTopLevel?.DocObject;
                        if (top != null && set.Add(top.InstanceGuid)) next.Add(top);
                    }
            }
            frontier = next;
        }
        return set;
    }

    // -------------------- run --------------------
    public static void Run(Args a, Reply r)
    {
        var doc = GhCore.Doc(false);
        if (doc == null) { r.Line("no Grasshopper document open. gh_edit {new:true} or {open:'path.gh'} creates one; gh_edit {ops} also creates one."); return; }
        var filter = a.Str("filter");
        var objs = Select(doc, filter, out var notes);
        foreach (var n in notes) r.Line(n);
        // The level defaults to summary when no filter is given and to list otherwise. An explicit
        // level is case-insensitive.
        var level = (a.Str("level", string.IsNullOrEmpty(filter) ? "summary" : "list") ?? "list").ToLowerInvariant();
        // The detail level shows far more per object, so its default limit is 6 instead of 120.
        int limit = a.Int("limit", level == "detail" ? 6 : 120), offset = a.Int("offset", 0);
        switch (level)
        {
            case "summary": Summary(doc, r); return;
            case "list":
            {
                var page = objs.Skip(offset).Take(limit).ToList();
                // The range is shown only when the page is shorter than the full result. For
                // example, 300 objects at offset 0 with limit 120 print "300 object(s), 1-120:"
                // followed by "more: offset:120".
                r.Line($"{objs.Count} object(s){(objs.Count > page.Count ? $", {offset + 1}-{offset + page.Count}" : "")}:");
                r.Line(Writer.Write(doc, page, new WriteOptions { Messages = true, Data = a.Bool("data", false), MaxObjects = limit }));
                if (objs.Count > offset + page.Count) r.Line($"more: offset:{offset + page.Count}");
                PluginDocs.Check(page, r);
                return;
            }
            case "detail":
            {
                // per-node deep view: shorthand block + menu value + component info + code
                foreach (var o in objs.Skip(offset).Take(limit))
                {
                    r.Line(Writer.Write(doc, [o], new WriteOptions { Messages = true, Data = true, Compact = false, FullState = true }).Replace("## ", "# in group: "));
                    var menu = MenuIO.Describe(o);
                    if (menu != null) r.Line("  menu: " + menu);
                    if (o is IGH_Component c)
                    {
                        r.Line("  " + ComponentSearch.Describe(c, false));
                        r.Line("  " + ComponentSearch.Describe(c, true));
                        if (Scripts.IsScript(o)) { var code = Scripts.GetCode(c); r.Line($"  code ({Scripts.Lang(c)}):"); r.Line(Scripts.Numbered(code, a.Int("from", 1), a.Int("to", 400))); }
                    }
                }
                return;
            }
            case "data":
            {
                var port = a.Str("port");
                foreach (var o in objs.Take(limit))
                {
                    // A named port is looked up among outputs first, then inputs; only the error
                    // from the input lookup is reported. A parameter is its own port; other
                    // objects (scribbles, groups) carry no data.
                    var ports = o is IGH_Component c ? (port == null ? c.Params.Output : new List<IGH_Param> { ComponentSearch.FindPort(c, port, true, out _) ?? ComponentSearch.FindPort(c, port, false, out var e) ?? throw new ToolError(e) }) : o is IGH_Param op ? new List<IGH_Param> { op } : new List<IGH_Param>();
                    foreach (var p in ports) Data(doc, o, p, a.Int("items", 20), r);
                }
                return;
            }
            default: throw new ToolError($"level '{level}' unknown", "summary | list | detail | data");
        }
    }

    /// <summary>
    /// Prints one header line for the port and then one line per branch path. At most max items are
    /// printed in total across all branches, not per branch.
    /// </summary>
    static void Data(GH_Document d, IGH_DocumentObject o, IGH_Param p, int max, Reply r)
    {
        var data = p.VolatileData;
        r.Line($"{GhCore.Handle(d, o)}.{p.NickName}: {Writer.DataSummary(p) ?? "empty"}");
        // The total < max check stops new branches once the budget is spent. For example, with max
        // 20, a first branch of 15 items prints all 15, and the next branch prints 5 and then
        // stops.
        for (int branch = 0, total = 0; branch < data.PathCount && total < max; branch++)
        {
            var items = new List<string>();
            foreach (var v in data.get_Branch(branch))
            {
                if (total++ >= max) break;
                items.Add(v is IGH_Goo g ? Lit(g) : v?.ToString());
            }
            r.Line($"  {data.get_Path(branch)}: {string.Join(" ", items)}");
        }
    }

    static string Lit(IGH_Goo g)
    {
        var s = Writer.Lit(g);
        // A literal that starts with "<" is replaced when the value converts to geometry. The
        // replacement is the geometry's type word followed by its oriented bounding-box text in
        // brackets, with empty brackets when no box can be computed.
        if (s.StartsWith("<"))
        {
            var geo = GH_Convert.ToGeometryBase(g);
            if (geo != null) { var b = Geo.ComputeObb(geo); return Geo.TypeWord(geo) + "[" + (b != null ? b.Text() : "") + "]"; }
        }
        return s;
    }

    static void Summary(GH_Document d, Reply r)
    {
        var all = d.Objects.ToList();
        int comps = all.OfType<IGH_Component>().Count(), parms = all.Count(o => o is IGH_Param), scr = all.Count(o => o is GH_Scribble);
        var groups = all.OfType<GH_Group>().ToList();
        r.Line($"gh doc '{(d.IsFilePathDefined ? Path.GetFileName(d.FilePath) : "unsaved")}': {comps} components, {parms} params, {groups.Count} groups, {scr} scribbles");
        // Groups are listed left to right by the x position of their bounds, up to 30 of them.
        // Groups without attributes sort as if at x = 0.
        foreach (var g in groups.OrderBy(g => g.Attributes?.Bounds.X ?? 0).Take(30))
        {
            var mem = g.ObjectIDs.Select(id => d.FindObject(id, false)).Where(o => o != null).Select(o => GhCore.Handle(d, o!)).ToList();
            r.Line($"## {g.NickName} ({GhCore.Handle(d, g)}): {g.ObjectIDs.Count} members {ViewTool.Ranges(mem)}");
        }
        // Ungrouped means not listed in any group's member ids, and groups themselves are never
        // counted. Only the first 60 handles are printed, but the count covers all of them.
        var ungrouped = all.Where(o => o is not GH_Group && !groups.Any(g => g.ObjectIDs.Contains(o.InstanceGuid))).ToList();
        if (ungrouped.Count > 0) r.Line($"ungrouped: {ungrouped.Count} {ViewTool.Ranges(ungrouped.Select(o => GhCore.Handle(d, o)).Take(60))}");
        var msgs = GhCore.Messages(d);
        var errors = msgs.Where(m => m.lvl == "error").ToList();
        var warns = msgs.Where(m => m.lvl == "warn").ToList();
        // Counts distinct objects rather than messages, so one object with three errors counts
        // once. Up to 8 errors and 4 warnings are then printed, each flattened to one line and
        // truncated.
        r.Line($"errors {errors.Select(m => m.obj).Distinct().Count()}, warnings {warns.Select(m => m.obj).Distinct().Count()}");
        foreach (var m in errors.Take(8)) r.Line($" {GhCore.Handle(d, m.obj)} {m.obj.Name} ! {Fmt.Trunc(m.msg.Replace("\n", " "), 140)}");
        foreach (var m in warns.Take(4)) r.Line($" {GhCore.Handle(d, m.obj)} {m.obj.Name} ? {Fmt.Trunc(m.msg.Replace("\n", " "), 120)}");
        // Any non-empty category outside the fixed list of built-in tab names is reported as a
        // plug-in, listed once each.
        var pluginUsed = all.Where(o => !new[] { "Params", "Maths", "Sets", "Vector", "Curve", "Surface", "Mesh", "Intersect", "Transform", "Display", "Rhino", "Script" }.Contains(o.Category) && !string.IsNullOrEmpty(o.Category)).Select(o => o.Category).Distinct();
        if (pluginUsed.Any()) r.Line("plug-ins used: " + string.Join(", ", pluginUsed));
        var selected = d.SelectedObjects();
        if (selected.Count > 0) r.Line("selected: " + ViewTool.Ranges(selected.Select(o => GhCore.Handle(d, o))));
        r.Line("next: query {scope:'gh', filter:'group:Name' | 'g12' | 'errors'} (shorthand) → level:'detail'; view {target:'gh'}");
    }
}
