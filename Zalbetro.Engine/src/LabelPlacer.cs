/*
 * Places text labels on a drawing so they don't overlap, draws them, and provides an 8x8 lettered
 * grid overlay. PlaceAndDraw takes items by priority, measures each and tries its candidate
 * positions as rotated quads. A quad is accepted only if it lies inside the bounds and the
 * separating-axis test finds no overlap with any quad already reserved. If no candidate fits, it
 * searches rings around the anchor and adds a leader line. Reserved quads pile up in _placed,
 * which Block also feeds, so obstacles must be blocked before calling PlaceAndDraw. GridOverlay
 * converts between A1..H8 cell names and 0..1 rectangles.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Zalbetro.Engine;

/// <summary>
/// Overlap-avoiding label placement. Labels with lower priority values are placed first; a label placed
/// away from its candidates gets a leader line to its anchor. Labels that cannot be placed are collected
/// in Unplaced.
/// </summary>
public class LabelPlacer
{
    /// <summary>
    /// Behind is a subset of Placed: the labels whose candidates were all hidden.
    /// </summary>
    public readonly List<string> Unplaced = new(), Placed = new(), Behind = new();
    /// <summary>
    /// Reserves r as an unrotated quad centred on the rectangle, so labels placed later avoid it.
    /// </summary>
    public void Block(RectangleF r) => _placed.Add(Corners(new PointF(r.X + r.Width / 2, r.Y + r.Height / 2), r.Width, r.Height, 0));

    /// <summary>
    /// Folds an angle into -90..90 in steps of 180, so text is never drawn upside down; 135 gives
    /// -45, and 270 gives 90.
    /// </summary>
    public static float NormAngle(float deg)
    {
        while (deg > 90) deg -= 180;
        while (deg < -90) deg += 180;
        return deg;
    }

    private readonly RectangleF _bounds;
    private readonly Font _font;
    private readonly Graphics _measure;
    /// <summary>
    /// Corner quads of every accepted label and blocked rectangle; the list only grows over the
    /// instance's lifetime.
    /// </summary>
    private readonly List<PointF[]> _placed = new();

    public LabelPlacer(Graphics g, RectangleF bounds, Font font)
    {
        _measure = g;
        _bounds = bounds;
        _font = font;
    }

    /// <summary>
    /// Rotates the box corners about c using the same sense as Graphics.RotateTransform. The
    /// corners come out in winding order top-left, top-right, bottom-right, bottom-left, which
    /// Overlap's edge loop relies on.
    /// </summary>
    private static PointF[] Corners(PointF c, float w, float h, float deg)
    {
        var rad = deg * Math.PI / 180;
        var cos = (float)Math.Cos(rad);
        var sin = (float)Math.Sin(rad);
        return new[] { new PointF(-w / 2, -h / 2), new PointF(w / 2, -h / 2), new PointF(w / 2, h / 2), new PointF(-w / 2, h / 2) }
            .Select(p => new PointF(c.X + p.X * cos - p.Y * sin, c.Y + p.X * sin + p.Y * cos)).ToArray();
    }

    // SAT for convex quads
    private static bool Overlap(PointF[] a, PointF[] b)
    {
        foreach (var poly in new[] { a, b })
        {
            for (var i = 0; i < 4; i++)
            {
                var e1 = poly[i];
                var e2 = poly[(i + 1) % 4];
                // (nx, ny) is perpendicular to the edge and serves as a candidate separating axis;
                // it does not need to be normalized.
                var nx = e2.Y - e1.Y;
                var ny = -(e2.X - e1.X);
                float minA = float.MaxValue, maxA = float.MinValue, minB = float.MaxValue, maxB = float.MinValue;
                foreach (var p in a)
                {
                    var pr = nx * p.X + ny * p.Y;
                    minA = Math.Min(minA, pr);
                    maxA = Math.Max(maxA, pr);
                }
                foreach (var p in b)
                {
                    var pr = nx * p.X + ny * p.Y;
                    minB = Math.Min(minB, pr);
                    maxB = Math.Max(maxB, pr);
                }
                // A gap on any one axis proves the quads are apart; projections that merely touch
                // count as overlap.
                if (maxA < minB || maxB < minA) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Every corner must be inside; RectangleF.Contains excludes the right and bottom edges.
    /// </summary>
    private bool Inside(PointF[] q) => q.All(p => _bounds.Contains(p));

    public void PlaceAndDraw(Graphics g, IEnumerable<LabelItem> items)
    {
        foreach (var item in items.OrderBy(i => i.Priority))
        {
            var size = _measure.MeasureString(item.Text, _font);
            // The collision box is 92% of the measured width and 80% of the height; the quads add
            // 2 px to the width.
            var w = size.Width * 0.92f;
            var h = size.Height * 0.8f;
            LabelCandidate? chosen = null;
            PointF[]? chosenQuad = null;
            // An empty candidate list is never occluded.
            var occluded = item.Candidates.Count > 0 && item.Candidates.All(c => c.Hidden); // nowhere visible: underdraw
            // Visible candidates are tried first; OrderBy is stable, so the given order is kept
            // within each group.
            foreach (var cand in item.Candidates.OrderBy(c => c.Hidden ? 1 : 0))
            {
                var quad = Corners(cand.Pos, w + 2, h, cand.Angle);
                if (Inside(quad) && !_placed.Any(p => Overlap(p, quad)))
                {
                    chosen = cand;
                    chosenQuad = quad;
                    break;
                }
            }
            if (chosen is null)
            {
                // spiral around the anchor
                for (float dist = 18; dist <= 90 && chosen is null; dist += 12)
                    for (var k = 0; k < 12 && chosen is null; k++)
                    {
                        // Twelve directions 30° apart, starting at -45° (up-right on screen), on
                        // rings 18, 30, ... 90, giving at most 84 tries. Adding half the box size
                        // keeps the box edge roughly dist away from the anchor.
                        var a = k * Math.PI / 6 - Math.PI / 4;
                        var c = new PointF(item.Anchor.X + (float)Math.Cos(a) * (dist + w / 2), item.Anchor.Y + (float)Math.Sin(a) * (dist + h / 2));
                        var quad = Corners(c, w + 2, h, 0);
                        if (Inside(quad) && !_placed.Any(p => Overlap(p, quad)))
                        {
                            chosen = new LabelCandidate { Pos = c, Angle = 0, Leader = item.Anchor };
                            chosenQuad = quad;
                        }
                    }
            }
            // Nothing is reserved or drawn for an unplaced label.
            if (chosen is null) { Unplaced.Add(item.Text); continue; }
            _placed.Add(chosenQuad!);
            Placed.Add(item.Text);
            if (occluded) Behind.Add(item.Text);
            // Occluded labels get a trailing "*" and alpha 140, although their box was measured
            // without the asterisk.
            Draw(g, occluded ? item.Text + "*" : item.Text, occluded ? Color.FromArgb(140, item.Color) : item.Color, chosen, w, h);
        }
    }

    private void Draw(Graphics g, string text, Color color, LabelCandidate c, float w, float h)
    {
        // Save/Restore undo the transforms and render settings, so the caller's Graphics comes
        // back unchanged.
        var state = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        if (c.Leader is { } tgt)
        {
            using var pen = new Pen(Color.FromArgb(200, color), 1f);
            // The anchor is clamped into the label's unrotated box; this is exact for ring-search
            // labels, which are always at angle 0.
            var attach = new PointF(Math.Clamp(tgt.X, c.Pos.X - w / 2, c.Pos.X + w / 2), Math.Clamp(tgt.Y, c.Pos.Y - h / 2, c.Pos.Y + h / 2));
            g.DrawLine(pen, tgt, attach); // (approximate attach point inside the label)
            using (var dot = new SolidBrush(color)) g.FillEllipse(dot, tgt.X - 1.5f, tgt.Y - 1.5f, 3f, 3f);
        }
        // Translating before rotating makes the centred path turn about the label centre.
        g.TranslateTransform(c.Pos.X, c.Pos.Y);
        g.RotateTransform(c.Angle);
        using var path = new GraphicsPath();
        // AddString takes an em size in world units, so points become pixels: 9 pt at 96 dpi gives
        // 12.
        var sizePx = g.DpiY * _font.SizeInPoints / 72f;
        using var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        path.AddString(text, _font.FontFamily, (int)_font.Style, sizePx, new PointF(0, 0), fmt);
        // The halo is stroked before the fill, so the fill covers its inner half.
        using (var halo = new Pen(Color.FromArgb(235, 255, 255, 255), 3.2f) { LineJoin = LineJoin.Round })
            g.DrawPath(halo, path);
        using (var fill = new SolidBrush(color)) g.FillPath(fill, path);
        g.Restore(state);
    }
}

/// <summary>8x8 grid overlay so the model can say WHERE the things are: "the roof is around E6"
/// instead of guessing "17% x, 23% y".</summary>
public static class GridOverlay
{
    public const int N = 8;

    /// <summary>
    /// 0 gives "A", 7 gives "H".
    /// </summary>
    public static string Col(int i) => ((char)('A' + i)).ToString();

    public static void Draw(Graphics g, int w, int h)
    {
        g.SmoothingMode = SmoothingMode.None;
        using var pen = new Pen(Color.FromArgb(70, 90, 90, 140), 1f) { DashStyle = DashStyle.Dash };
        // Only the seven interior lines are drawn each way; there is no outer border.
        for (var i = 1; i < N; i++)
        {
            g.DrawLine(pen, i * w / (float)N, 0, i * w / (float)N, h);
            g.DrawLine(pen, 0, i * h / (float)N, w, i * h / (float)N);
        }
        using var font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
        using var brush = new SolidBrush(Color.FromArgb(150, 70, 70, 120));
        for (var i = 0; i < N; i++)
        {
            g.DrawString(Col(i), font, brush, i * w / (float)N + 2, 1);
            g.DrawString((i + 1).ToString(), font, brush, 1, i * h / (float)N + 10);
        }
    }

    /// <summary>Parse "C3" or "C3:E5" into a 0..1 rectangle covering the given cells.</summary>
    public static RectangleF Parse(string cells)
    {
        var parts = cells.Trim().ToUpperInvariant().Split(':');
        // Cells may come in any order; "e5:c3" gives columns 2..4 and rows 2..4, i.e. (0.25, 0.25,
        // 0.375, 0.375).
        var (x1, y1) = Cell(parts[0]);
        var (x2, y2) = parts.Length > 1 ? Cell(parts[1]) : (x1, y1);
        var minX = Math.Min(x1, x2);
        var maxX = Math.Max(x1, x2);
        var minY = Math.Min(y1, y2);
        var maxY = Math.Max(y1, y2);
        return new RectangleF(minX / (float)N, minY / (float)N, (maxX - minX + 1) / (float)N, (maxY - minY + 1) / (float)N);
    }

    private static (int x, int y) Cell(string s)
    {
        // Accepts A–H with rows 1–8; parts after a second colon are ignored by Parse.
        if (s.Length < 2 || s[0] < 'A' || s[0] > 'H' || !int.TryParse(s[1..], out var row) || row < 1 || row > N)
            throw new ToolError($"bad cell '{s}'", "cells are A1..H8 (column letter, row number), ranges like C3:E5");
        return (s[0] - 'A', row - 1);
    }

    /// <summary>
    /// Inverse of Parse for a point; clamping maps 1.0 to H8, and (0.5, 0.3) gives E3.
    /// </summary>
    public static string CellOf(float nx, float ny) =>
        Col(Math.Clamp((int)(nx * N), 0, N - 1)) + (Math.Clamp((int)(ny * N), 0, N - 1) + 1);
}
