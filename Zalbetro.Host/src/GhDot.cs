using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI.Canvas;

namespace Zalbetro.Host;

#pragma warning disable CA1416 // this whole feature is Grasshopper (WinForms), Windows by definition

/// <summary>
/// Paints the status dot on the Grasshopper canvas itself, bottom-right, a disc of the
/// colour StatusDot computes. CanvasPostPaintWidgets receives the canvas Graphics; the
/// transform is reset so the dot is drawn in control pixels.
/// </summary>
/// <remarks>
/// A left click on the dot runs StatusDot's click action and repaints the canvas.
/// </remarks>
internal static class GhDot
{
    static GH_Canvas? _canvas;
    static Color _last;

    /// <summary>
    /// A 12×12 dot whose right and bottom edges sit 10 px inside the client area. For an 800×600
    /// canvas it is (778, 578, 12, 12).
    /// </summary>
    static Rectangle DotRect(Control c) => new(c.ClientSize.Width - 22, c.ClientSize.Height - 22, 12, 12);

    public static bool Attach()
    {
        var c = Instances.ActiveCanvas;
        if (c == null) return false;
        _canvas = c;
        c.CanvasPostPaintWidgets += OnPaint;
        c.MouseDown += OnMouseDown;
        c.Refresh();
        return true;
    }

    public static void Detach()
    {
        if (_canvas == null) return;
        _canvas.CanvasPostPaintWidgets -= OnPaint;
        _canvas.MouseDown -= OnMouseDown;
        _canvas.Refresh();
        _canvas = null;
    }

    public static void Refresh()
    {
        StatusDot.CurrentState(out var color, out _);
        // Repaints only when the colour has changed, so the 1.5 s polling does not redraw the
        // canvas each time.
        if (color == _last || _canvas == null) return;
        _last = color;
        _canvas.Invalidate(DotRect(_canvas));
    }

    static void OnPaint(GH_Canvas sender)
    {
        var g = sender.Graphics;
        if (g == null) return;

        // The canvas transform is restored afterwards, so painting after this handler keeps the
        // canvas zoom and pan.
        using var matrix = g.Transform;
        g.ResetTransform();

        StatusDot.CurrentState(out var color, out _);
        // Records the painted colour, so Refresh compares against what is actually on screen.
        _last = color;
        var rect = DotRect(sender);
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var fill = new SolidBrush(color))
            g.FillEllipse(fill, rect);
        using (var rim = new Pen(Color.FromArgb(60, 60, 60), 1.5f))
            g.DrawEllipse(rim, rect);
        // The smoothing mode is restored for the same reason as the transform.
        g.SmoothingMode = smoothing;

        g.Transform = matrix;
    }

    static void OnMouseDown(object? sender, MouseEventArgs e)
    {
        if (sender is not Control c || e.Button != MouseButtons.Left) return;
        var rect = DotRect(c);
        rect.Inflate(3, 3); // easier target than 12px of pixels
        if (!rect.Contains(e.Location)) return;
        StatusDot.ClickAction();
        // Invalidates the whole control, not just DotRect.
        c.Invalidate(); // recolour right away
    }
}
#pragma warning restore CA1416
