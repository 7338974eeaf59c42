/*
 * Collects the preview geometry of visible Grasshopper objects, from the whole document or a focus
 * selection, and passes it to a Rhino viewport capture. The union of their clipping boxes sets the
 * zoom, and each object is tagged with its handle.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

namespace Zalbetro.Engine.Gh;

/// <summary>s.view in GH geometry space: capture the focused components' preview geometry — the same data Grasshopper draws, with our relational labels + cells as overlay.</summary>
public static class GhPreviewView {
    public static void Run(Args a, Reply r) {
        var d = GhCore.Doc(false) ?? throw new ToolError("no GH document open", null);
        var focus = a.Str("focus");
        // An empty focus or a cells focus takes every document object.
        var comps = string.IsNullOrEmpty(focus) || ViewTool.IsCells(focus) ? d.Objects.ToList() : GhQuery.Select(d, focus!, out _);
        var prev = comps.OfType<IGH_PreviewObject>().Where(p => p.IsPreviewCapable && !p.Hidden && p.ClippingBox.IsValid).ToList();
        if (prev.Count == 0) throw new ToolError("no visible GH preview geometry for that focus", "check preview is on (not hidden) and the component produced geometry");
        var bb = BoundingBox.Empty;
        foreach (var p in prev) bb.Union(p.ClippingBox);
        var geo = new List<GeometryBase>();
        foreach (var p in prev) {
            // A component gives its output params, a standalone param gives itself, and anything
            // else gives nothing.
            IEnumerable<IGH_Param> ps = (p as IGH_Component)?.Params.Output ?? (p is IGH_Param single ? new[] { single } : Enumerable.Empty<IGH_Param>());
            foreach (var par in ps)
                foreach (IGH_Goo goo in par.VolatileData.AllData(true)) {
                    // Checked before each add, so at most 5001 items are kept; break exits only
                    // this param's loop, but later params stop at their first item.
                    if (geo.Count > 5000) break;
                    var gb = GH_Convert.ToGeometryBase(goo);
                    if (gb != null) geo.Add(gb);
                }
        }
        ViewTool.RhinoCapture(a, r, (RhinoDoc doc, ViewTool.CaptureContext ctx) => {
            ctx.Geometry = geo;
            if (!ViewTool.IsCells(focus)) ctx.ZoomBox = bb;            // preview geometry alone; cells are whole-canvas, so they keep the full board
            ctx.SkipRhinoTags = !a.Bool("rhino_tags", false);
            // Each tag sits at its object's clipping-box center.
            ctx.Tags = prev.Select(p => (p.ClippingBox.Center, GhCore.Handle(d, (IGH_DocumentObject)p), Color.FromArgb(0, 120, 60))).ToList();
            ctx.Text = $"GH preview of {prev.Count} component(s): " + ViewTool.Ranges(prev.Select(p => GhCore.Handle(d, (IGH_DocumentObject)p)));
        });
    }
}
