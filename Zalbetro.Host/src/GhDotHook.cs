/*
 * Polls on a WinForms timer every 1.5 s until Grasshopper is loaded and GhDot attaches to the
 * active canvas. After that, each tick only asks GhDot to repaint when the status colour changed.
 * Stop disposes the timer and detaches.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Rhino;

namespace Zalbetro.Host;

internal static class GhDotHook
{
    static System.Windows.Forms.Timer? _timer;
    static bool _attached;

    public static void Start()
    {
        // A second Start while running keeps the existing timer.
        if (_timer != null) return;
        _timer = new System.Windows.Forms.Timer { Interval = 1500 };
        _timer.Tick += (_, __) => TryAttach();
        _timer.Start();
    }

    public static void Stop()
    {
        try { _timer?.Stop(); _timer?.Dispose(); } catch { }
        _timer = null;
        if (_attached) { try { GhDot.Detach(); } catch { } _attached = false; }
    }

    static void TryAttach()
    {
        // Grasshopper may not be loaded at first; the canvas does not exist until someone
        // opens it.
        var gh = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Grasshopper");
        if (gh == null) return;

        try
        {
            if (_attached) { GhDot.Refresh(); return; }
            _attached = GhDot.Attach();
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("Zalbetro: GH dot failed: " + ex.Message);
            // After a failure no tick runs again until Stop and then Start.
            _timer?.Stop();
        }
    }
}
