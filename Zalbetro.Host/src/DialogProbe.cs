using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows.Automation;
using Rhino;

namespace Zalbetro.Host;

#pragma warning disable CA1416 // Windows-only by design

/// <summary>
/// Finds, describes and closes the modal dialogs of this process without using the UI
/// thread, so a host that is blocked by a dialog can still report what blocks it.
/// Win32 window enumeration comes first; UI Automation, on a bounded background thread,
/// is only used when a dialog has no readable child windows.
/// </summary>
internal static class DialogProbe
{
    /// <summary>
    /// Window messages and commands are posted, never sent, so a hung dialog cannot block the
    /// caller.
    /// </summary>
    const uint WM_CLOSE = 0x0010;
    const uint WM_COMMAND = 0x0111;
    const int IDCANCEL = 2;
    const uint GW_OWNER = 4;

    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, nint l);
    [DllImport("user32.dll")] static extern bool EnumChildWindows(nint parent, EnumProc cb, nint l);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(nint h);
    [DllImport("user32.dll")] static extern bool IsWindowEnabled(nint h);
    [DllImport("user32.dll")] static extern bool IsWindow(nint h);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int InternalGetWindowText(nint h, StringBuilder s, int n);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(nint h, StringBuilder s, int n);
    [DllImport("user32.dll")] static extern nint GetLastActivePopup(nint h);
    [DllImport("user32.dll")] static extern nint GetWindow(nint h, uint cmd);
    [DllImport("user32.dll")] static extern bool PostMessage(nint h, uint msg, nint w, nint l);

    /// <summary>The host's main window when known; otherwise the process main window is used.</summary>
    public static nint MainHandle;
    private delegate bool EnumProc(nint h, nint l);

    /// <summary>
    /// InternalGetWindowText reads the stored title without sending a message to the window, so a
    /// hung window cannot stall it. Titles longer than 511 characters are cut.
    /// </summary>
    static string Text(nint h) { var b = new StringBuilder(512); InternalGetWindowText(h, b, 512); return b.ToString(); }
    static string Cls(nint h) { var b = new StringBuilder(128); GetClassName(h, b, 128); return b.ToString(); }
    static nint MainWindow()
    {
        if (MainHandle != IntPtr.Zero && IsWindow(MainHandle)) return MainHandle;
        try { return System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; }
        catch { return IntPtr.Zero; }
    }

    /// <summary>Visible windows of this process that look modal: the last active popup of
    /// any disabled window, plus dialog-class windows and owned windows titled like a
    /// dialog.</summary>
    static List<nint> Modals()
    {
        var res = new List<nint>();
        // Only windows of this process count; other applications' dialogs are never listed or
        // closed.
        var me = (uint)Environment.ProcessId;
        var main = MainWindow();

        EnumWindows((nint h, nint l) =>
        {
            GetWindowThreadProcessId(h, out var p);
            if (p != me || !IsWindowVisible(h)) return true;
            // A disabled top-level window is treated as an owner, not as a candidate. Only its
            // last active popup is collected.
            if (!IsWindowEnabled(h))
            {
                // Every modal root parks the owner DISABLED, so whatever the UI framework
                // or thread model, the owner's active popup is the modal. Cross-thread
                // popups included.
                var popup = GetLastActivePopup(h);
                // GetLastActivePopup returns the window itself when it has no popup, so that case
                // is skipped. Several disabled owners can share one popup, hence the duplicate
                // check.
                if (popup != IntPtr.Zero && popup != h && IsWindowVisible(popup) && !res.Contains(popup))
                    res.Add(popup);
                return true;
            }
            // A window already collected as some owner's popup is not added a second time.
            if (h == main || res.Contains(h)) return true;
            var t = Text(h);
            // Untitled windows and the main Grasshopper and Rhino frames are never treated as
            // dialogs.
            if (t.Length == 0 || t.StartsWith("Grasshopper") || t.Contains(" - Rhino 8")) return true;
            // "#32770" is the standard Win32 dialog box class.
            var dialog = Cls(h) == "#32770";
            var owned = GetWindow(h, GW_OWNER) != IntPtr.Zero;
            // An owned window of another class counts only if its title contains one of these
            // words, in any case. For example "Save changes?" matches "save".
            if (dialog || (owned && System.Text.RegularExpressions.Regex.IsMatch(t, @"error|warning|problem|exception|save|confirm|license|update",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase)))
                res.Add(h);
            return true;
        }, IntPtr.Zero);

        return res;
    }

    /// <summary>Texts of the visible child windows of a dialog, trimmed and without
    /// duplicates.</summary>
    static List<string> ChildTexts(nint dlg)
    {
        var parts = new List<string>();
        // Blank and one-character texts are dropped, and a repeated text keeps its first position.
        void add(string s) { s = s.Trim(); if (s.Length > 1 && !parts.Contains(s)) parts.Add(s); }
        EnumChildWindows(dlg, (nint c, nint l) => { if (IsWindowVisible(c)) add(Text(c)); return true; }, IntPtr.Zero);
        return parts;
    }

    /// <summary>
    /// Reads names through UI Automation on a worker thread and splits them into button names and
    /// other texts. Returns two empty lists when the worker has not finished within 1500 ms.
    /// </summary>
    private static (List<string> texts, List<string> buttons) Uia(nint h)
    {
        var texts = new List<string>();
        var buttons = new List<string>();
        // A background thread, so a worker left stuck does not keep the process alive at exit.
        var t = new Thread(() =>
        {
            try
            {
                foreach (AutomationElement e in AutomationElement.FromHandle(h).FindAll(TreeScope.Descendants, Condition.TrueCondition))
                {
                    var n = (e.Current.Name ?? "").Trim();
                    if (n.Length == 0) continue;
                    var list = e.Current.ControlType == ControlType.Button ? buttons : texts;
                    lock (list) if (!list.Contains(n)) list.Add(n);
                }
            }
            catch { }
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.MTA);
        t.Start();
        // If it wedged inside a COM call it may never return: NEVER wait unbounded, that
        // just swaps "host frozen" for "host that now refuses to answer at all".
        if (!t.Join(1500)) return (new(), new());
        lock (texts) lock (buttons)
        {
            // A name that is also a button's name is listed only under buttons.
            texts.RemoveAll(buttons.Contains);
            return (texts.ToList(), buttons.ToList());
        }
    }

    static string DescribeDialog(nint h)
    {
        var title = Text(h);
        var kids = ChildTexts(h);
        var b = new List<string>();
        // UI Automation runs only when Win32 finds no child texts, so the buttons part is filled
        // only on that path.
        if (kids.Count == 0) (kids, b) = Uia(h);
        var labels = string.Join(" | ", kids);
        if (labels.Length > 400) labels = labels[..400] + "…";
        // An untitled dialog is shown by its class name. Example: "'Title': label one | label two
        // [buttons: OK, Cancel]".
        return $"'{(title.Length > 0 ? title : Cls(h))}'" + (labels.Length > 0 ? $": {labels}" : "")
            + (b.Count > 0 ? " [buttons: " + string.Join(", ", b) + "]" : "");
    }

    /// <summary>
    /// Returns null when no modal is open. A probe failure becomes a message string instead of an
    /// exception.
    /// </summary>
    public static string? Describe()
    {
        try
        {
            var ms = Modals();
            return ms.Count == 0 ? null : "Modal dialog open: " + string.Join(" ; ", ms.Select(DescribeDialog));
        }
        catch (Exception ex) { return "dialog probe failed: " + ex.Message; }
    }

    /// <summary>
    /// IDCANCEL is what a dialog's Cancel button sends. PostMessage returns without waiting for the
    /// dialog to act on it.
    /// </summary>
    static void Close(nint h)
    {
        // Dialog boxes get IDCANCEL first; every window then gets WM_CLOSE.
        if (Cls(h) == "#32770") PostMessage(h, WM_COMMAND, IDCANCEL, IntPtr.Zero);
        PostMessage(h, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>Close only the modals whose title contains one of the config.json
    /// auto_dismiss strings (by default the Karamba3D compatibility warning). The title is
    /// read before closing and reported.</summary>
    public static string? AutoDismiss()
    {
        var titleParts = new List<string>();
        try
        {
            // The config is read on every call. A missing or unparsable file, or an auto_dismiss
            // that is not an array, falls back to the default title. An empty array dismisses
            // nothing.
            var cfg = JsonNode.Parse(File.ReadAllText(Path.Combine(Server.AppDir, "config.json"))) as JsonObject;
            if (cfg?["auto_dismiss"] is JsonArray a) foreach (var x in a) titleParts.Add((string)x!);
            else titleParts.Add("Karamba3D compatibility problem");
        }
        catch { titleParts.Add("Karamba3D compatibility problem"); }

        var closed = new List<string>();
        foreach (var m in Modals())
        {
            var t = Text(m);
            // A case-insensitive substring of the title is enough to match.
            if (!titleParts.Any(x => t.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
            Close(m);
            closed.Add(t);
        }
        return closed.Count > 0 ? "auto-dismissed: " + string.Join(", ", closed) : null;
    }

    /// <summary>Close every modal of the process and wait until they are actually gone.</summary>
    public static string Dismiss()
    {
        var ms = Modals();
        if (ms.Count == 0) return "nothing dismissed";
        // Titles are read before closing, because closed windows no longer have a readable title.
        var titles = ms.ConvertAll(h => Text(h).Length > 0 ? Text(h) : Cls(h));
        foreach (var h in ms) Close(h);
        // WM_CLOSE only REQUESTS: a dialog can hold out (a confirmation with two clicks).
        // Wait for them to actually go; survivors are reported, never faked as closed.
        var stillOpen = new List<string>();
        // Polls at most 10 × 150 ms, about 1.5 s in total.
        for (int i = 0; i < 10; i++)
        {
            Thread.Sleep(150);
            // A destroyed or hidden window counts as gone.
            stillOpen = ms.Where(h => IsWindow(h) && IsWindowVisible(h)).Select(Text).ToList();
            if (stillOpen.Count == 0) break;
        }
        return stillOpen.Count == 0
            ? $"closed {ms.Count} dialog(s): " + string.Join(", ", titles)
            : $"asked {ms.Count} dialog(s) to close; still open: " +
              string.Join(", ", stillOpen) + " — ask the user to answer it in Rhino";
    }
}
