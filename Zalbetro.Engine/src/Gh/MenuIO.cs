using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;


namespace Zalbetro.Engine.Gh {
    /// <summary>Walk and press context-menu items of any Grasshopper object. The only way to drive widget modes (Shuffle/Dispatch/plugin toggles) that the SDK does not expose: plugins add their clicks to AppendMenuItems. Items with further options are shown as 'Name>Option' paths so they can be clicked at any depth.</summary>
    public static class MenuIO {
        /// <summary>Rendered item text without mnemonic '&amp;' characters and surrounding whitespace, so labels and paths compare cleanly.</summary>
        static string Clean(string t) => (t ?? "").Replace("&", "").Trim();
        /// <summary>
        /// Builds into a throwaway menu that nobody disposes; callers that keep the items alive
        /// pass their own menu inside a using block instead.
        /// </summary>
        static List<(ToolStripMenuItem Item, string Path)> Items(IGH_DocumentObject o) => Items(o, new ToolStripDropDownMenu());
        static List<(ToolStripMenuItem Item, string Path)> Items(IGH_DocumentObject o, ToolStripDropDownMenu menu) {
            // Plugin menu code can throw anything, so the failure is rethrown as ToolError naming
            // the object and the message.
            try { o.AppendMenuItems(menu); } catch (Exception e) { throw new ToolError($"{o.Name} menu could not be built: {e.Message}"); }
            var res = new List<(ToolStripMenuItem, string)>();
            void Walk(ToolStripItemCollection items, string prefix) {
                foreach (ToolStripItem it in items) {
                    // Separators and other non-menu items are skipped, and so are blank labels,
                    // which would otherwise give empty path segments.
                    var m = it as ToolStripMenuItem; if (m == null || string.IsNullOrWhiteSpace(m.Text)) continue;
                    var path = prefix + Clean(m.Text);
                    res.Add((m, path));
                    // Children get the parent path plus '>', e.g. "Mode>Fast", so nested options
                    // can be addressed at any depth.
                    if (m.DropDownItems.Count > 0) Walk(m.DropDownItems, path + ">");
                }
            }
            Walk(menu.Items, "");
            return res;
        }
        static readonly HashSet<string> Std = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "Preview","Enabled","Bake","Bake...","Help","Help...","Wire Display","Reverse","Flatten","Graft","Simplify",
              "Expression...","Manage Params","Extract parameter","Degrees","Principal","Data Viewer","Set one","Set Multiple",
              "Clear values","Internalise data","Extract parameter","Copy Data Only","Save Default Values","Show Name","Set dashes",
              "Default","Faint","Hidden","Dispatch","Invert","Reparameterize","Runtime warnings","Runtime errors","Sort","Cluster" };

        /// <summary>Short one-line label of the non-standard actions. Enough to know there IS a behaviour switch without reading the whole menu into context. Null when the object has none.</summary>
        public static string Describe(IGH_DocumentObject o) {
            using (var menu = new ToolStripDropDownMenu()) try {
                // Std, wire-display, Input:/Output: and Help entries are dropped, as are disabled
                // items. Only plugin-specific switches are left.
                var live = Items(o, menu).Where(x => !Std.Contains(Clean(x.Item.Text)) && !x.Path.Contains("Wire Display>") && x.Item.Enabled && !x.Path.StartsWith("Input:") && !x.Path.StartsWith("Output:") && !x.Path.Contains(">Help")).ToList();
                if (live.Count == 0) return null;
                // Capped at 30 entries to keep the line short. Checkable items get a "[x] " or "[
                // ] " prefix. The " (disabled)" suffix never shows here because the filter above
                // already removed disabled items.
                return string.Join(" | ", live.Take(30).Select(x => (x.Item.CheckOnClick || x.Item.Checked ? (x.Item.Checked ? "[x] " : "[ ] ") : "") + x.Path + (x.Item.Enabled ? "" : " (disabled)")));
            } catch { return null; }
        }

        /// <summary>Click one item specified as "Path" or "Path:on|off" (matched by full path or item name first, then by path substring).</summary>
        public static string Click(IGH_DocumentObject o, string spec) {
            // The lazy group with a trailing anchor takes only the last ":on|off|true|false" as
            // the state. "Mode:Fast:on" becomes spec "Mode:Fast" with want "on".
            string want = null; var m = Regex.Match(spec, @"^(.*?)\s*:\s*(on|off|true|false)$", RegexOptions.IgnoreCase);
            if (m.Success) { spec = m.Groups[1].Value; want = m.Groups[2].Value.ToLowerInvariant(); }
            using (var menu = new ToolStripDropDownMenu()) {
                var all = Items(o, menu);
                // An exact path or bare label match wins. A substring match is only tried when
                // nothing matched exactly, so a short label does not become ambiguous with longer
                // paths that contain it.
                var hits = all.Where(x => x.Path.Equals(spec, StringComparison.OrdinalIgnoreCase) || Clean(x.Item.Text).Equals(spec, StringComparison.OrdinalIgnoreCase)).ToList();
                if (hits.Count == 0) hits = all.Where(x => x.Path.IndexOf(spec, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                if (hits.Count == 0) throw new ToolError($"no menu item '{spec}' on {o.Name}", "menu: " + (Describe(o) ?? "(only standard items)"));
                if (hits.Count > 1) throw new ToolError($"menu item '{spec}' is ambiguous", string.Join(" | ", hits.Select(x => x.Path)));
                var it = hits[0].Item;
                // Labels ending in an ellipsis usually open modal dialogs. Those are refused
                // before the click.
                if (it.Text.EndsWith("...") || it.Text.EndsWith("…")) throw new ToolError($"'{hits[0].Path}' opens a dialog (would block Rhino)", "use $state keys or inputs instead, or ask the user to do this one by hand");
                if (!it.Enabled) throw new ToolError($"'{hits[0].Path}' is disabled right now");
                bool? wantOn = want == null ? null : (want == "on" || want == "true");
                // With an explicit state, a click is skipped when the item is already in that
                // state, because PerformClick would toggle it the other way.
                if (wantOn != null && it.Checked == wantOn) return $"menu '{hits[0].Path}' already {((bool)wantOn ? "on" : "off")}";
                it.PerformClick();
                (o as IGH_ActiveObject)?.ExpireSolution(false);
                o.Attributes?.ExpireLayout();
                return $"menu '{hits[0].Path}' clicked";
            }
        }

        /// <summary>Simulate a left-click inside a custom Attributes widget (buttons, mode strips, toggles) at canvas fractions 0..1 across the component box. Goes through RespondToMouseDown + RespondToMouseUp.</summary>
        public static string ClickAt(IGH_DocumentObject o, string spec) {
            var ab = spec.Split(',');
            float fx, fy;
            // Parsing uses the invariant culture so "0.3" reads the same under any locale. Values
            // outside 0..1 are not rejected and land outside the box.
            if (ab.Length != 2 || !float.TryParse(ab[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out fx) || !float.TryParse(ab[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out fy)) throw new ToolError("click needs 'fx,fy' fractions of the component box, e.g. click=\"0.3,0.85\"", "view {target:'gh', focus:'gN'} first to see where the widget is");
            var canvas = Instances.ActiveCanvas ?? throw new ToolError("no GH canvas");
            var bounds = o.Attributes.Bounds;
            var pt = new PointF(bounds.X + fx * bounds.Width, bounds.Y + fy * bounds.Height);
            // Attribute bounds are in canvas coordinates, but the mouse event expects control
            // pixels, so the point is projected through the viewport. For bounds X=100, W=50,
            // fx=0.3 the canvas X is 115.
            var loc = canvas.Viewport.ProjectPoint(pt);
            var ms = new MouseEventArgs(MouseButtons.Left, 1, (int)Math.Round(loc.X), (int)Math.Round(loc.Y), 0);
            var ge = new GH_CanvasMouseEvent(canvas.Viewport, ms);
            // The same event is sent as both down and up, which is a press and release at one
            // spot. The responses are reported so a miss can be seen.
            var down = o.Attributes.RespondToMouseDown(canvas, ge);
            var up = o.Attributes.RespondToMouseUp(canvas, ge);
            (o as IGH_ActiveObject)?.ExpireSolution(false);
            return $"clicked {o.Name.Trim()} at ({fx:0.##},{fy:0.##}) → {down}/{up}" + (down == GH_ObjectResponse.Ignore && up == GH_ObjectResponse.Ignore ? " (nothing there reacted: check the spot with a zoomed view)" : "");
        }
    }
}
