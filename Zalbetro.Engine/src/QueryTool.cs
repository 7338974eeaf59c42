/*
 * Routes query calls by scope to their handlers and answers the Rhino scope itself. That scope
 * filters objects of the active document and reports them at summary, list, detail or verts level,
 * paged by offset and limit. The summary gives document-wide counts and extents, then a tally of
 * types for each layer. For an unfiltered call it adds empty layers and block definitions.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Zalbetro.Engine.Rh;

namespace Zalbetro.Engine;

public static class QueryTool
{
    public static void Run(Args a, Reply r)
    {
        // Scope defaults to "rhino" and is lowercased, so "Docs" routes the same way as "docs".
        string scope = (a.Str("scope", "rhino") ?? "rhino").ToLowerInvariant();
        switch (scope)
        {
            case "rhino": Rhino(a, r); break;
            case "gh": case "grasshopper": Gh.GhQuery.Run(a, r); break;
            case "components": case "plugins": case "gh_types": Gh.ComponentSearch.Run(a, r); break;
            case "docs": DocsStore.Query(a, r); break;
            case "library": Library.Query(a, r); break;
            case "rhinocommon": case "api": case "sdk": ApiDocs.Query(a, r); break;
            case "status": r.Line("engine ok; " + (RhinoDoc.ActiveDoc?.Name ?? "untitled") + "; gh " + (Gh.GhCore.Doc(false) != null ? "open" : "not open")); break;
            default: throw new ToolError("scope '" + scope + "' unknown", "scope: rhino | gh | components | api | docs | library | status");
        }
    }

    static void Rhino(Args a, Reply r)
    {
        var doc = RhinoDoc.ActiveDoc ?? throw new ToolError("no active Rhino document");
        string filter = a.Str("filter", null);
        var f = Filter.Parse(filter);
        // Unknown handles are reported, but the query still runs with the handles that were
        // recognized.
        if (f.BadHandles.Count > 0)
            r.Line("unknown handles: " + string.Join(" ", f.BadHandles) + " (deleted, or from another session; run query to re-list)");
        // The default level is summary for an empty filter and list otherwise.
        string level = (a.Str("level", f.IsEmpty ? "summary" : "list") ?? "list").ToLowerInvariant();
        // The default limit depends on the level: 10 for detail, 3 for verts, 60 for everything
        // else.
        int limit = a.Int("limit", level == "detail" ? 10 : level == "verts" ? 3 : 60);
        int offset = a.Int("offset", 0);
        var objs = f.Apply(doc);

        // The summary runs even when nothing matches, so it still shows the layers.
        if (level == "summary") { Summary(doc, objs, f.IsEmpty, r); return; }
        if (objs.Count == 0) { r.Line("0 objects match '" + filter + "'."); r.Line("hint: query level:'summary' lists layers and types."); return; }

        var page = objs.Skip(offset).Take(limit).ToList();
        string units = doc.ModelUnitSystem.ToString().ToLowerInvariant();
        // Example: 150 matches at offset 60 with limit 60 print "showing 61-120", followed by
        // "more: offset:120".
        r.Line($"{objs.Count} object(s){(objs.Count > page.Count ? $", showing {offset + 1}-{offset + page.Count}" : "")}; units {units}");
        foreach (var o in page)
        {
            switch (level)
            {
                case "detail": r.Line(Geo.Detail(o)); break;
                case "verts": r.Line(Geo.Verts(o, a.Int("max_points", 100))); break;
                default: r.Line(Geo.Describe(o)); break;
            }
        }
        if (objs.Count > offset + page.Count) r.Line($"more: offset:{offset + page.Count}");
    }

    /// <summary>The overview an agent asks for first: layers, types, extents — never a wall of objects.</summary>
    static void Summary(RhinoDoc doc, List<RhinoObject> objs, bool whole, Reply r)
    {
        // The selected count covers the whole document, not just the matched objects.
        r.Line($"doc '{doc.Name ?? "untitled"}' units {doc.ModelUnitSystem.ToString().ToLowerInvariant()} tol {Fmt.N(doc.ModelAbsoluteTolerance)}; {objs.Count} objects" + (doc.Objects.GetSelectedObjects(false, false).Any() ? $", {doc.Objects.GetSelectedObjects(false, false).Count()} selected" : ""));
        if (objs.Count > 0)
        {
            var bb = BoundingBox.Empty;
            // The extents start from an empty box and grow with each matched object.
            foreach (var o in objs) bb.Union(o.Geometry.GetBoundingBox(true));
            r.Line($"extents {Fmt.P(bb.Min)}..{Fmt.P(bb.Max)} size {Fmt.Dims(bb.Diagonal.X, bb.Diagonal.Y, bb.Diagonal.Z)}");
        }
        // Groups matches by layer index, ordered by the layer's full path.
        foreach (var g in objs.GroupBy(o => o.Attributes.LayerIndex).OrderBy(g => doc.Layers[g.Key]?.FullPath))
        {
            var layer = doc.Layers[g.Key];
            var types = g.GroupBy(o => Geo.TypeWord(o.Geometry)).OrderByDescending(t => t.Count()).Select(t => $"{t.Count()} {t.Key}");
            // Handles are listed only for layers with six or fewer matches.
            string h = g.Count() <= 6 ? " (" + ViewTool.Ranges(g.Select(o => Handles.Rh(o.Id))) + ")" : "";   // pickable refs for small layers
            r.Line($"[{layer?.FullPath}]{(layer != null && !layer.IsVisible ? " (off)" : "")}: {string.Join(", ", types)}{h}");
        }
        if (whole)
        {
            // Only for an unfiltered call: this lists undeleted layers that hold none of the
            // matched objects.
            var empty = doc.Layers.Where(l => !l.IsDeleted && !objs.Any(o => o.Attributes.LayerIndex == l.Index)).Select(l => l.FullPath).ToList();
            // At most 20 empty layers and 15 block definitions are named.
            if (empty.Count > 0) r.Line("empty layers: " + string.Join(", ", empty.Take(20)) + (empty.Count > 20 ? " …" : ""));
            var defs = doc.InstanceDefinitions.Where(d => d != null && !d.IsDeleted).Select(d => d.Name).ToList();
            if (defs.Count > 0) r.Line("block defs: " + string.Join(", ", defs.Take(15)));
        }
        r.Line("next: query filter:'layer:X' (list) → level:'detail' → level:'verts'; or view.");
    }
}
