using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Plugin;
using Rhino;

namespace Zalbetro.Engine.Gh;

/// <summary>
/// All access to the Grasshopper document.
///
/// The "active document" here is the one on the open Grasshopper canvas.
/// One is only created once the editor is up.
/// </summary>
public static class GhCore
{
    // Separates an object's position from the rest of its fingerprint.
    private const char MoveSep = '\u0001';

    public static GH_RhinoScriptInterface Plugin()
    {
        return Rhino.RhinoApp.GetPlugInObject("Grasshopper") as GH_RhinoScriptInterface
                 ?? throw new ToolError("Grasshopper plug-in not available");
    }

    public static void EnsureEditor()
    {
        var gh = Plugin();
        if (!gh.IsEditorLoaded()) gh.LoadEditor();
        if (Instances.ActiveCanvas is null)
            throw new ToolError("Grasshopper canvas not available after loading",
                "run GrasshopperShow once, then retry");
    }

    /// <summary>The active canvas's document; create makes one when none. null = none.</summary>
    public static GH_Document? Doc(bool create)
    {
        // Only touch Instances.* once the Grasshopper assembly is loaded.
        var gh = AppDomain.CurrentDomain.GetAssemblies()
                          .Any(a => a.GetName().Name == "Grasshopper");
        // Checking for a loaded Grasshopper assembly first keeps a plain lookup from pulling it
        // in. Without create, that case gives null; with create, EnsureEditor below loads it.
        if (!(gh && Instances.DocumentServer is not null) && !create) return null;

        if (create) EnsureEditor();
        var canvas = Instances.ActiveCanvas;
        GH_Document doc = canvas?.Document;
        if (doc is null && create)
        {
            doc = new GH_Document();
            Instances.DocumentServer.AddDocument(doc);
            canvas.Document = doc;
        }
        return doc;
    }

    public static GH_Document Require() => Doc(true)!;

    /// <summary>
    /// The object's own document anchors the handle. The active document is used next, then the
    /// empty guid if neither is known.
    /// </summary>
    public static string Handle(IGH_DocumentObject o) =>
        Handles.Gh(o.OnPingDocument()?.DocumentID ?? Doc(false)?.DocumentID ?? Guid.Empty, o.InstanceGuid);

    /// <summary>
    /// Document-anchored handle.
    /// </summary>
    public static string Handle(GH_Document d, IGH_DocumentObject o) =>
        Handles.Gh(d.DocumentID, o.InstanceGuid);

    public static string? HandleOfGuid(Guid g)
    {
        var d = Doc(false);
        if (d is null) return null;
        var o = d.FindObject(g, true);
        return o is null ? null : Handle(d, o);
    }

    /// <summary>null if the handle is stale (doc reopened) or object deleted.</summary>
    public static IGH_DocumentObject? Find(GH_Document d, string handle)
    {
        // A handle made for another document id fails here, so a reopened document yields null.
        if (!Handles.TryGh(d.DocumentID, handle, out var g)) return null;
        return d.FindObject(g, true);
    }

    // --- definition files ---------------------------------------------------

    /// <summary>
    /// Open a .gh/.ghx file - or switch to it when already open, unless reload.
    /// Solutions stay off while it loads; components of missing plug-ins are
    /// listed in the reply.
    /// </summary>
    public static string OpenFile(string path, bool solve, out GH_Document doc, bool reload = false)
    {
        if (!File.Exists(path)) throw new ToolError("file not found: " + path);
        EnsureEditor();
        var full = Path.GetFullPath(path);
        // Paths are compared fully resolved and without case, so relative or differently cased
        // paths find the same open document.
        var open = Instances.DocumentServer.FirstOrDefault(x =>
            x.IsFilePathDefined && string.Equals(Path.GetFullPath(x.FilePath), full, StringComparison.OrdinalIgnoreCase));
        if (open != null && !reload)
        {
            if (Instances.ActiveCanvas.Document != open) Instances.ActiveCanvas.Document = open;
            doc = open;
            return $"{Path.GetFileName(path)} is already open: switched to it ({open.ObjectCount} objects). reload:true re-reads it from disk";
        }

        // Solutions stay off while the file loads and the global flag is put back in the finally,
        // even when reading fails.
        var on = GH_Document.EnableSolutions;
        GH_Document.EnableSolutions = false;
        var sb = new StringBuilder();
        try
        {
            var io = new GH_DocumentIO();
            if (!io.Open(path) || io.Document is null)
                throw new ToolError("Grasshopper could not read " + path, "file may be corrupt or from a newer version");
            // On reload, the open copy is removed once the file is read, so the re-read file does
            // not sit beside it and a failed read keeps it.
            if (open != null) Instances.DocumentServer.RemoveDocument(open);
            doc = io.Document;
            Instances.DocumentServer.AddDocument(doc);
            Instances.ActiveCanvas.Document = doc;
            // Missing plug-in components are detected only by type name. Each name is listed once
            // and at most 15 are shown.
            var missing = doc.Objects
                .Where(o => o.GetType().Name.Contains("Missing") || o.GetType().Name.Contains("Placeholder"))
                .Select(o => o.Name)
                .Distinct()
                .ToList();
            sb.Append($"opened {Path.GetFileName(path)}: {doc.ObjectCount} objects");
            if (missing.Count > 0)
                sb.Append($"; MISSING plug-in components: {string.Join(", ", missing.Take(15))}");
        }
        finally { GH_Document.EnableSolutions = on; }

        // If solutions were off before the call, they are not turned on just to solve.
        if (solve && !on)
            sb.Append("; solutions are disabled in Grasshopper (not solved)");
        else if (solve)
        {
            var sw = Stopwatch.StartNew();
            doc.NewSolution(false);
            sb.Append($"; solved in {sw.ElapsedMilliseconds}ms");
        }
        else
            sb.Append("; not solved yet (gh_edit solve:true)");
        return sb.ToString();
    }

    public static byte[] Archive(GH_Document d)
    {
        var a = new GH_IO.Serialization.GH_Archive();
        a.AppendObject(d, "Definition");
        return a.Serialize_Binary();
    }

    /// <summary>Replace the document's contents from archive bytes (for batch rollback).</summary>
    public static string Restore(byte[] bytes, Guid docId)
    {
        // the current document if it is the checkpointed one; otherwise look it up by id
        var doc = Doc(false);
        // If the checkpointed document is no longer active, it is found by id among the open
        // documents.
        if (doc is null || doc.DocumentID != docId) doc = Instances.DocumentServer?.FirstOrDefault(x => x.DocumentID == docId);
        if (doc is null) return "gh: original document is closed; cannot restore";
        var a = new GH_IO.Serialization.GH_Archive();
        if (!a.Deserialize_Binary(bytes)) return "gh: checkpoint archive unreadable";
        var tmp = new GH_Document();
        // The checkpoint is read into a scratch document and merged into the existing one, so the
        // document keeps its DocumentID, which every handle is anchored on.
        a.ExtractObject(tmp, "Definition");
        // no solutions while the contents are swapped
        var on = GH_Document.EnableSolutions;
        GH_Document.EnableSolutions = false;
        // The object list is copied before removal because the collection changes while objects
        // are removed.
        try { doc.RemoveObjects(doc.Objects.ToList(), false); doc.MergeDocument(tmp, false, false); }
        finally { GH_Document.EnableSolutions = on; }
        doc.NewSolution(false);
        Instances.ActiveCanvas?.Refresh();
        return $"gh: document restored ({doc.ObjectCount} objects)";
    }

    // --- diff support -------------------------------------------------------

    /// Cheap per-object fingerprint: wiring, values and position, keyed by
    /// instance id; the empty id holds the document id.
    public static Dictionary<Guid, string> Snapshot()
    {
        var d = Doc(false);
        if (d is null) return new Dictionary<Guid, string>();
        var snap = new Dictionary<Guid, string>();
        foreach (var o in d.Objects) snap[o.InstanceGuid] = Signature(o);
        // Switching to another document changes this entry, so Changed reports a change even when
        // the object ids happen to match.
        snap[Guid.Empty] = d.DocumentID.ToString();
        return snap;
    }

    private static string Signature(IGH_DocumentObject o)
    {
        var sb = new StringBuilder(o.NickName);
        if (o is IGH_Component component)
        {
            foreach (var p in component.Params.Input)
                sb.Append('|').Append(p.NickName).Append(':').Append(string.Join(",", p.Sources.Select(s => s.InstanceGuid)));
            foreach (var p in component.Params.Output)
                sb.Append('>').Append(p.NickName);
        }
        else if (o is IGH_Param param)
            sb.Append('|').Append(string.Join(",", param.Sources.Select(s => s.InstanceGuid)));
        if (o is GH_NumberSlider slider) sb.Append('=').Append(slider.CurrentValue);
        if (o is GH_Panel panel) sb.Append('=').Append(panel.UserText);
        if (o is GH_BooleanToggle toggle) sb.Append('=').Append(toggle.Value);
        if (o is GH_Group group) sb.Append('#').Append(string.Join(",", group.ObjectIDs));
        var pivot = o.Attributes?.Pivot ?? System.Drawing.PointF.Empty;
        sb.Append(MoveSep).Append((int)pivot.X).Append(',').Append((int)pivot.Y);
        return sb.ToString();
    }

    /// Fingerprint without the position part.
    private static string Semantic(string sig)
    {
        var i = sig.LastIndexOf(MoveSep);
        return i >= 0 ? sig.Substring(0, i) : sig;
    }

    /// <summary>Same objects in the same places? Structure not look.</summary>
    public static bool Changed(Dictionary<Guid, string> before)
    {
        var now = Snapshot();
        if (now.Count != before.Count) return true;
        foreach (var kv in now)
            if (!before.TryGetValue(kv.Key, out var old) || old != kv.Value) return true;
        return false;
    }

    /// <summary>Report what a gh edit did, per object not per control:
    /// who was born, who was retired, and which STAYED BUT CHANGED; objects
    /// that were only moved are counted apart.</summary>
    public static void ReportDelta(Dictionary<Guid, string> before, Reply r)
    {
        var d = Doc(false);
        if (d is null) return;
        var now = Snapshot();
        var added = now.Keys.Where(k => k != Guid.Empty && !before.ContainsKey(k)).ToList();
        var removed = before.Keys.Where(k => k != Guid.Empty && !now.ContainsKey(k)).ToList();
        var touched = now.Keys.Where(k => k != Guid.Empty && before.TryGetValue(k, out var old) && old != now[k]).ToList();
        var changed = touched.Where(k => Semantic(before[k]) != Semantic(now[k])).ToList();
        // Touched holds every object whose fingerprint differs. Those whose fingerprint minus
        // position still differs are changed, the rest only moved. E.g. 3 touched with 1 real edit
        // gives ~1 and 2 moved.
        var moved = touched.Count - changed.Count;
        // Touched, not changed, is tested so that a pure move still gives a delta line and not "no
        // changes".
        if (added.Count + removed.Count + touched.Count == 0)
        {
            r.Line("gh: no changes");
            return;
        }
        r.Line($"gh delta +{added.Count} ~{changed.Count} -{removed.Count}"
               + (moved > 0 ? $", {moved} moved" : "")
               + (added.Count + changed.Count + removed.Count > 0 ? ":" : ""));
        var shown = added.Concat(changed).Select(g => d.FindObject(g, false)).Where(o => o != null).ToList();
        if (shown.Count > 0)
            r.Line(Shorthand.Writer.Write(d, shown, new Shorthand.WriteOptions { Messages = true, Compact = true, MaxObjects = 40 }));
        if (removed.Count > 0)
            r.Line("- " + string.Join(" ", removed.Select(g => Handles.GhPeek(d.DocumentID, g) ?? g.ToString().Substring(0, 8))));
    }

    // --- messages -----------------------------------------------------------

    /// <summary>Runtime messages of document objects (components etc.).</summary>
    public static List<(IGH_DocumentObject obj, string lvl, string msg)> Messages(GH_Document d,
        IEnumerable<IGH_DocumentObject>? objs = null)
    {
        var list = new List<(IGH_DocumentObject, string, string)>();
        foreach (var o in objs ?? (IEnumerable<IGH_DocumentObject>)d.Objects)
        {
            // Only active objects carry runtime messages. For each object, errors come before
            // warnings.
            if (o is not IGH_ActiveObject ao) continue;
            foreach (var m in ao.RuntimeMessages(GH_RuntimeMessageLevel.Error)) list.Add((o, "error", m));
            foreach (var m in ao.RuntimeMessages(GH_RuntimeMessageLevel.Warning)) list.Add((o, "warn", m));
        }
        return list;
    }
}
