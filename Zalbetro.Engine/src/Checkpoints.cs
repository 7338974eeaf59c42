using System.Text.Json.Nodes;
using Grasshopper;
using Grasshopper.Kernel;
using Zalbetro.Engine.Gh;
using Zalbetro.Engine.Rh;
using Rhino;

namespace Zalbetro.Engine;

/// Rhino has undo but Grasshopper does not, and the two are separate stacks.
/// A checkpoint captures both, so one `undo` rolls back everything the model
/// just did: the objects it added, the component it edited, whatever came
/// between. This makes graph editing safe to attempt rather than terminal.
public static class Checkpoints
{
    /// <summary>
    /// Oldest entries drop first once the list passes 30, so ids older than the last 30 can no
    /// longer be reverted to.
    /// </summary>
    const int Keep = 30;
    static List<Dictionary<string, object>> List
    {
        get
        {
            if (!Entry.State.TryGetValue("ckpt.list", out var o) || o is not List<Dictionary<string, object>> l)
            {
                l = new List<Dictionary<string, object>>();
                Entry.State["ckpt.list"] = l;
                // The counter lives in a one-element array so it can be bumped in place inside the
                // shared state without writing it back.
                Entry.State["ckpt.next"] = new int[] { 1 };
            }
            return l;
        }
    }

    /// Capture BEFORE a mutation. `presave`: pass false for pure-Rhino tools to
    /// skip the archive cost.
    public static Dictionary<string, object> Begin(string label, bool presave = true)
    {
        var list = List;
        var next = (int[])Entry.State["ckpt.next"];
        var c = new Dictionary<string, object>
        {
            ["id"] = "c" + (next[0]++),
            ["label"] = label,
            ["time"] = DateTime.Now,
        };
        if (presave)
        {
            var doc = GhCore.Doc(false);
            if (doc != null)
            {
                // The archive is tied to its document id so a restore targets the document it came
                // from.
                c["gh"] = GhCore.Archive(doc);
                c["ghdoc"] = doc.DocumentID;
            }
        }
        list.Add(c);
        while (list.Count > Keep) list.RemoveAt(0);
        return c;
    }

    public static void Complete(Dictionary<string, object> c, DeltaTracker d)
    {
        if (d == null) return;
        // Recording the Rhino document serial lets RevertTo skip these changes if a different
        // document is active.
        c["rh_doc"] = RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0u;
        c["rh_added"] = d.Added.ToList();
        c["rh_before"] = new Dictionary<Guid, object[]>(d.Before);
    }

    public static void Discard(Dictionary<string, object> c) => List.Remove(c);

    public static string Describe()
    {
        var list = List;
        if (list.Count == 0) return "no checkpoints";
        return string.Join("\n", list.AsEnumerable().Reverse().Take(15).Select(c =>
            $"{c["id"]} {(DateTime)c["time"]:HH:mm:ss} {c["label"]}"
            + (c.ContainsKey("rh_added") ? $" rhino(+{((List<Guid>)c["rh_added"]).Count} ~/-{((Dictionary<Guid, object[]>)c["rh_before"]).Count})" : "")
            + (c.ContainsKey("gh") ? " gh" : "")));
    }

    public static string RevertTo(string id, int steps)
    {
        var list = List;
        int idx;
        if (!string.IsNullOrEmpty(id))
        {
            idx = list.FindIndex(c => (string)c["id"] == id);
            if (idx < 0) throw new ToolError($"checkpoint '{id}' not found", "undo {list:true} shows available checkpoints (last 30 kept)");
        }
        else idx = Math.Max(0, list.Count - Math.Max(1, steps));
        // This check must stay before any indexing; with an empty list idx is 0 and the loop would
        // not run, so it would otherwise report success.
        if (list.Count == 0) throw new ToolError("nothing to undo");
        var rd = RhinoDoc.ActiveDoc;
        var notes = new List<string>();
        // Walk newest-first down to `idx` inclusive. Rhino changes are reverted
        // step by step; for Grasshopper only the oldest snapshot per document
        // is restored.
        var ghTarget = new Dictionary<Guid, (byte[] a, string id)>();
        for (int i = list.Count - 1; i >= idx; i--)
        {
            var c = list[i];
            if (c.ContainsKey("rh_added") && rd != null && Equals(c["rh_doc"], rd.RuntimeSerialNumber))
                notes.Add($"{c["id"]}: " + DeltaTracker.Revert(rd, (List<Guid>)c["rh_added"], (Dictionary<Guid, object[]>)c["rh_before"]));
            // Walking newest-first, each write overwrites the previous one for that document, so
            // the oldest snapshot in range wins.
            if (c.ContainsKey("gh")) ghTarget[(Guid)c["ghdoc"]] = ((byte[])c["gh"], (string)c["id"]);
        }
        foreach (var kv in ghTarget)
            notes.Add(kv.Value.id + ": " + GhCore.Restore(kv.Value.a, kv.Key));
        int count = list.Count - idx;
        // The reverted checkpoints are removed, including idx itself, so the same checkpoint
        // cannot be undone twice.
        list.RemoveRange(idx, count);
        if (notes.Count == 0) notes.Add("nothing changed in those checkpoints");
        return string.Join("\n", notes);
    }
}

public static class UndoTool
{
    public static void Run(Args a, Reply r)
    {
        if (a.Bool("list", false)) { r.Line(Checkpoints.Describe()); return; }
        // "checkpoint_id" is only read when "checkpoint" is missing, but both keys are marked as
        // used either way.
        var id = a.Str("checkpoint", a.Str("checkpoint_id"));
        int steps = a.Int("steps", 1);
        var res = Checkpoints.RevertTo(id, steps);
        r.Line("reverted:");
        r.Line(res);
    }
}
