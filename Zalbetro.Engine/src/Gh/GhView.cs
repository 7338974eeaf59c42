/*
 * Renders the open Grasshopper canvas, or part of it, to a PNG for the reply. If the canvas
 * renderer throws, returns null or gives a uniform image, a GDI schematic is drawn instead. Run
 * picks a region (cells of the previous view, the objects a focus query matches, or the whole
 * canvas with its groups), fits it to the page aspect and caps the zoom at 1.6. It then renders
 * and overlays a grid, group labels and handle tags placed around the object bodies. The final
 * region and page size are kept in the shared Entry.State under "view.gh". CellRect reads them
 * back, so a cell reference only resolves after some view has run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using static Grasshopper.Instances;

namespace Zalbetro.Engine.Gh;

// `view {target:"gh", focus?, size?, grid?, tags?}`: a PNG of the canvas, with a schematic fallback when the canvas
// renderer fails or returns a blank image. The region of the last view is recorded so later calls can address its cells.
public static class GhView
{
    /// <summary>
    /// Null when nothing is stored under the key or the stored value is not a dictionary, which
    /// CellRect turns into a ToolError.
    /// </summary>
    static Dictionary<string, object> Record
    {
        get => Entry.State.TryGetValue("view.gh", out var r) ? r as Dictionary<string, object> : null;
        set => Entry.State["view.gh"] = value;
    }

    // Canvas rect of cells in the last gh view, for "C3:E5"-style refs
    public static RectangleF CellRect(string cells)
    {
        var rec = Record ?? throw new ToolError("no previous gh view", "view {target:'gh'} first");
        // The cast relies on Run having stored a RectangleF under "region".
        var r = (RectangleF)rec["region"];
        var g = GridOverlay.Parse(cells);
        // The parsed cells are scaled by the region's size, so they act as fractions of the last
        // view: with region X=100, Width=800 and a cell span at X=0.25, Width=0.125, the result
        // starts at 300 and is 100 wide.
        return new RectangleF(r.X + g.X * r.Width, r.Y + g.Y * r.Height, g.Width * r.Width, g.Height * r.Height);
    }

    public static void Run(Args a, Reply r)
    {
        var doc = GhCore.Doc(false);
        // Returns before the editor is opened when there is nothing to draw.
        if (doc == null || doc.ObjectCount == 0) { r.Line("GH canvas is empty or not open."); return; }
        GhCore.EnsureEditor();
        var canvas = ActiveCanvas;
        // These sizes only survive when "size" is given; otherwise the block below replaces them.
        var (w, h) = ViewTool.Size(a);
        string focus = a.Str("focus")?.Trim();
        // A missing or null tags value falls back to "auto".
        string tags = (a.Str("tags", "auto") ?? "auto").ToLowerInvariant();
        int tagLimit = a.Int("tag_limit", 45);
        bool grid = a.Bool("grid", true);

        // region: whole canvas by default, focus cells or a handle set, with margin and the view's aspect
        List<IGH_DocumentObject> focusObjs = null;
        RectangleF region;
        string label;
        // Cell refs resolve against the previous view's region, not the current canvas, so they
        // follow what the caller last saw.
        if (ViewTool.IsCells(focus)) { region = CellRect(focus); label = "region " + focus; }
        else if (!string.IsNullOrEmpty(focus) && focus != "all")
        {
            var objs = GhQuery.Select(doc, focus, out _);
            if (objs.Count == 0) throw new ToolError($"focus '{focus}' matched nothing on the canvas");
            focusObjs = objs;
            region = Layout.Bounds(objs);
            // Only groups whose members all lie in the focus set widen the region. A group that is
            // only partly focused does not pull in the area of its other members.
            foreach (var g in doc.Objects.OfType<GH_Group>().Where(g => g.ObjectIDs.Any(id => objs.Any(o => o.InstanceGuid == id))))
                if (g.ObjectIDs.All(id => objs.Any(o => o.InstanceGuid == id))) region = RectangleF.Union(region, Layout.GroupRect(doc, g));
            label = $"focus {objs.Count} object(s)";
        }
        else
        {
            region = Layout.Bounds(doc.Objects);
            // Group frames are unioned in because a frame can reach past the bounds of its
            // members.
            foreach (var g in doc.Objects.OfType<GH_Group>()) region = RectangleF.Union(region, Layout.GroupRect(doc, g));
            label = "whole canvas";
        }
        // Adds a 30-unit canvas margin on every side before the aspect fit.
        region.Inflate(30, 30);

        // No size given (the default)? Match the region's aspect, capped at 1000x750 and floored so it stays legible, so a wide
        // cluster is not cut off on the sides and a tall one is not a sliver.
        if (!a.Has("size"))
        {
            // np is the width/height ratio, guarded against a zero height. For a 2000x500 region,
            // np=4 and 1000/4=250 is floored to 260, giving 1000x260. For a 500x1000 region,
            // np=0.5 is taller than 4:3, so h=750 and w=375 is raised to 400.
            float np = region.Width / System.Math.Max(1f, region.Height);
            w = 1000;
            h = (int)System.Math.Clamp(1000f / np, 260f, 750f);
            if (np < 1000f / 750f) { h = 750; w = (int)System.Math.Clamp(750f * np, 400f, 1000f); }
        }

        float pageAspect = (float)w / h;
        // Pads the shorter side, keeping the region centred, so it matches the page aspect. For a
        // 1000x750 page (1.333) and a 400x200 region, nh=300 and Y moves up by 50.
        if (region.Width / region.Height > pageAspect)
        {
            float nh = region.Width / pageAspect;
            region.Y -= (nh - region.Height) / 2;
            region.Height = nh;
        }
        else
        {
            float nw = region.Height * pageAspect;
            region.X -= (nw - region.Width) / 2;
            region.Width = nw;
        }
        // After the aspect fit, one zoom (pixels per canvas unit) serves both axes.
        float zoom = w / region.Width;
        // Small regions would be enlarged too far. The region is shrunk about its centre to what
        // the page shows at 1.6. With w=1000 and a 400-wide region (zoom 2.5), the region becomes
        // 625 wide.
        if (zoom > 1.6f)
        {
            float nw = w / 1.6f, nh = h / 1.6f;
            region = new RectangleF(region.X + region.Width / 2 - nw / 2, region.Y + region.Height / 2 - nh / 2, nw, nh);
            zoom = 1.6f;
        }

        Bitmap img = null;
        string modality = "gh";
        // modality names the renderer that produced the image, with the exception type when the
        // canvas render threw.
        try { img = RenderGh(canvas, region, w, h, zoom); }
        catch (Exception ex) { modality = "schematic (" + ex.GetType().Name + ")"; }
        if (img == null || IsBlank(img))
        {
            img?.Dispose();
            img = RenderSchematic(doc, region, w, h, zoom);
            if (modality == "gh") modality = "schematic";
        }

        // Maps canvas coordinates to page pixels; it is the same mapping the schematic applies
        // through its transforms.
        Func<PointF, PointF> toPage = p => new((p.X - region.X) * zoom, (p.Y - region.Y) * zoom);
        // all holds every non-group object touching the region. visible narrows it to the focus
        // objects only for a handle focus; cell and whole-canvas views leave focusObjs null.
        var all = doc.Objects.Where(o => o is not GH_Group && o.Attributes != null && region.IntersectsWith(o.Attributes.Bounds)).ToList();
        var visible = focusObjs == null ? all : all.Where(o => focusObjs.Contains(o)).ToList();
        bool legible = zoom >= 0.45f;
        // "on"/"all" force tags, and "auto" tags only when at most tagLimit objects are visible
        // and zoom is at least 0.45. "off"/"none" suppress tags, as does any other value.
        bool tag = tags == "on" || tags == "all" || (tags == "auto" && visible.Count <= tagLimit && legible);
        if (tags == "off" || tags == "none") tag = false;
        var cellCount = new Dictionary<string, int>();
        // Counts objects per grid cell by each object's centre as a page fraction; the reply uses
        // the counts when it does not tag.
        foreach (var o in all) { var p = toPage(new PointF(o.Attributes.Bounds.X + o.Attributes.Bounds.Width / 2, o.Attributes.Bounds.Y + o.Attributes.Bounds.Height / 2)); var cell = GridOverlay.CellOf(p.X / w, p.Y / h); cellCount[cell] = cellCount.TryGetValue(cell, out var n) ? n + 1 : 1; }

        List<string> placed;
        using (var g = Graphics.FromImage(img))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (grid) GridOverlay.Draw(g, w, h);
            using (var f = new Font("Segoe UI", 8, FontStyle.Bold))
            {
                // Object bodies are blocked first so that labels are placed around them rather than over them.
                var placer = new LabelPlacer(g, new RectangleF(1, 1, w - 2, h - 2), f);
                foreach (var o in all)
                {
                    var bb = o.Attributes.Bounds; var p = toPage(bb.Location);
                    // Each body is blocked at its scaled page rectangle from its top-left corner.
                    placer.Block(new RectangleF(p.X, p.Y, bb.Width * zoom, bb.Height * zoom));
                }
                var items = new List<LabelItem>();
                foreach (var grp in doc.Objects.OfType<GH_Group>())
                {
                    var rect = Layout.GroupRect(doc, grp);
                    if (!region.IntersectsWith(rect)) continue;
                    var p = toPage(rect.Location);
                    string txt = GhCore.Handle(doc, grp) + " " + grp.NickName;
                    // Candidates sit above and below the group's top-left corner, shifted right by
                    // an estimate of the text width (3.3 px per character plus 4).
                    var item = new LabelItem { Text = txt, Color = Color.FromArgb(40, 40, 40), Anchor = p, Priority = -1 };
                    item.Candidates.Add(new LabelCandidate { Pos = new PointF(p.X + txt.Length * 3.3f + 4, p.Y - 8) });
                    item.Candidates.Add(new LabelCandidate { Pos = new PointF(p.X + txt.Length * 3.3f + 4, p.Y + 9) });
                    items.Add(item);
                }
                if (tag)
                {
                    foreach (var o in visible)
                    {
                        var bb = o.Attributes.Bounds; var p = toPage(bb.Location);
                        var rp = toPage(new PointF(bb.Right, bb.Bottom));
                        string handle = GhCore.Handle(doc, o);
                        Color tc = Color.FromArgb(20, 60, 170);
                        // Tags are red for error objects, orange for warnings and blue otherwise.
                        if (o is IGH_ActiveObject ao)
                        {
                            if (ao.RuntimeMessageLevel == GH_RuntimeMessageLevel.Error) tc = Color.FromArgb(200, 20, 20);
                            else if (ao.RuntimeMessageLevel == GH_RuntimeMessageLevel.Warning) tc = Color.FromArgb(200, 110, 0);
                        }
                        // tw estimates width from the character count. The four candidates are
                        // above the left corner, above the right corner, below the left corner and
                        // left of the vertical middle.
                        float tw = handle.Length * 3.4f + 2;
                        var item = new LabelItem { Text = handle, Color = tc, Anchor = new PointF(p.X, p.Y), Priority = 0 };
                        item.Candidates.Add(new LabelCandidate { Pos = new PointF(p.X + tw, p.Y - 7) });
                        item.Candidates.Add(new LabelCandidate { Pos = new PointF(rp.X - tw, p.Y - 7) });
                        item.Candidates.Add(new LabelCandidate { Pos = new PointF(p.X + tw, rp.Y + 7) });
                        item.Candidates.Add(new LabelCandidate { Pos = new PointF(p.X - tw - 2, (p.Y + rp.Y) / 2) });
                        items.Add(item);
                    }
                }
                placer.PlaceAndDraw(g, items);
                placed = placer.Placed;
            }
        }
        string path = ViewTool.SaveImage(img, "gh");
        // The image is disposed once saved; only the file path goes into the reply.
        img.Dispose();
        r.Images.Add(path);
        // Record for cells refs
        Record = new Dictionary<string, object> { ["region"] = region, ["w"] = w, ["h"] = h };
        // Errors are taken from all, so they include objects in the region outside the focus.
        var errs = all.Where(o => o is IGH_ActiveObject ao && ao.RuntimeMessageLevel == GH_RuntimeMessageLevel.Error).Select(o => GhCore.Handle(doc, o)).ToList();
        r.Line($"gh canvas {w}x{h}, {label}, zoom {zoom:0.##} ({modality}). Grid A-H x 1-8. {all.Count} object(s) visible.");
        // Only placed labels that pass Handles.IsGhHandle are listed.
        if (tag) r.Line("tagged: " + ViewTool.Ranges(placed.Where(Handles.IsGhHandle)));
        else
        {
            // Ordered by the second character, then the first, so "C3"-style cells list row by
            // row.
            r.Line("cells (count): " + string.Join(" ", cellCount.OrderBy(k => k.Key[1]).ThenBy(k => k.Key[0]).Select(kv => $"{kv.Key}:{kv.Value}")));
            r.Line(legible ? $"too many to tag ({visible.Count}); next: view {{target:'gh', focus:'C3:E5'}} or focus:'group:Name'" : "zoomed out (text unreadable); next: view {target:'gh', focus:'C3:E5'} or focus a group handle");
        }
        if (errs.Count > 0) r.Line("errors (red): " + ViewTool.Ranges(errs));
    }

    static Bitmap RenderGh(GH_Canvas canvas, RectangleF region, int w, int h, float zoom)
    {
        // Builds a viewport from the canvas's own, sized to the page, zoomed and centred on the
        // region. The background colour matches the schematic's.
        var vp = new GH_Viewport(canvas.Viewport) { Width = w, Height = h, Zoom = zoom, MidPoint = new PointF(region.X + region.Width / 2, region.Y + region.Height / 2) };
        vp.ComputeProjection();
        return canvas.GenerateHiResImageTile(vp, Color.FromArgb(212, 208, 200));
    }

    // A uniform image counts as a failed render, so the schematic fallback covers it as well as a null or a throw
    static bool IsBlank(Bitmap b)
    {
        // Samples about a 24x24 grid against the top-left pixel. The step of at least 1 keeps
        // images under 24 px from looping forever.
        var c0 = b.GetPixel(0, 0);
        for (int y = 0; y < b.Height; y += System.Math.Max(1, b.Height / 24))
            for (int x = 0; x < b.Width; x += System.Math.Max(1, b.Width / 24))
                if (b.GetPixel(x, y).ToArgb() != c0.ToArgb()) return false;
        return true;
    }

    // GDI schematic of nicknamed rects, param-linking wires and sliders/panels, for when the real renderer is
    // unavailable. Wires come from the Sources of each component input or standalone param.
    static Bitmap RenderSchematic(GH_Document d, RectangleF region, int w, int h, float zoom)
    {
        var bmp = new Bitmap(w, h);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.FromArgb(212, 208, 200));
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Scale then translate yields (p - region) * zoom, the same mapping as toPage, so all
        // drawing below uses canvas coordinates.
        g.ScaleTransform(zoom, zoom);
        g.TranslateTransform(-region.X, -region.Y);
        foreach (var grp in d.Objects.OfType<GH_Group>())
        {
            var rr = Layout.GroupRect(d, grp);
            using var gb = new SolidBrush(Color.FromArgb(90, grp.Colour));
            g.FillRectangle(gb, rr);
            using (var gf = new Font("Segoe UI", 10, FontStyle.Bold)) g.DrawString(grp.NickName, gf, Brushes.Black, rr.X + 4, rr.Y + 2);
        }
        using (var pen = new Pen(Color.FromArgb(120, 0, 0, 0), 1.5f))
            foreach (var o in d.Objects)
            {
                var comp = o as IGH_Component;
                // Components draw wires into each input, and a standalone param into itself; other
                // objects have no inputs here.
                IEnumerable<IGH_Param> inputs = comp != null ? comp.Params.Input : o is IGH_Param p ? new[] { p } : Array.Empty<IGH_Param>();
                foreach (var inp in inputs)
                    foreach (var src in inp.Sources)
                    {
                        // A wire is skipped when either end lacks attributes, since it has no grip
                        // to draw from.
                        if (src.Attributes == null || inp.Attributes == null) continue;
                        var from = src.Attributes.OutputGrip; var to = inp.Attributes.InputGrip;
                        // The control points sit half the horizontal span out, at least 20, so
                        // wires running right to left still bend outwards.
                        float dx = System.Math.Max(20, (to.X - from.X) / 2);
                        g.DrawBezier(pen, from, new PointF(from.X + dx, from.Y), new PointF(to.X - dx, to.Y), to);
                    }
            }
        using var font = new Font("Segoe UI", 8);
        foreach (var o in d.Objects.Where(o => o is not GH_Group && o.Attributes != null))
        {
            var b = o.Attributes.Bounds;
            var c = o is IGH_ActiveObject ao && ao.RuntimeMessageLevel == GH_RuntimeMessageLevel.Error ? Color.FromArgb(240, 140, 120)
                  : o is IGH_ActiveObject aw && aw.RuntimeMessageLevel == GH_RuntimeMessageLevel.Warning ? Color.FromArgb(250, 200, 110) : Color.FromArgb(235, 235, 235);
            using (var br = new SolidBrush(c)) g.FillRectangle(br, b);
            g.DrawRectangle(Pens.Black, b.X, b.Y, b.Width, b.Height);
            // Sliders show their current value and panels their text cut to 40 characters;
            // everything else shows its nickname.
            string text = o is GH_NumberSlider slider ? $"{o.NickName} = {slider.CurrentValue}" : o is GH_Panel panel ? Fmt.Trunc(panel.UserText, 40) : o.NickName;
            g.DrawString(text, font, Brushes.Black, b.X + 3, b.Y + 2);
            if (o is not IGH_Component cm) continue;
            // Param names are drawn at the params' own bounds, inside the component rectangle.
            foreach (var prm in cm.Params.Input)
                if (prm.Attributes != null) g.DrawString(prm.NickName, font, Brushes.DimGray, prm.Attributes.Bounds.X + 1, prm.Attributes.Bounds.Y);
            foreach (var prm in cm.Params.Output)
                if (prm.Attributes != null) g.DrawString(prm.NickName, font, Brushes.DimGray, prm.Attributes.Bounds.X + 1, prm.Attributes.Bounds.Y);
        }
        return bmp;
    }
}
