/*
 * Runs one edit request against the active Grasshopper definition. It can open or create a
 * document, then apply a shorthand op batch, replace a script component's code and tidy the
 * layout. It then solves and reports, and can also bake into the Rhino document and save. Run
 * keeps these steps in a fixed order so that tidy sees the nodes created by the ops and a single
 * solve covers every change. Mutating requests take a checkpoint first, which serves atomic
 * rollback and is discarded when the batch changed nothing. Objects touched along the way decide
 * which solver messages are shown and which result nodes get value summaries.
 */
using System.Windows.Forms;
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Zalbetro.Engine.Gh.Shorthand;
using Zalbetro.Engine.Rh;

namespace Zalbetro.Engine.Gh;

public static class GhEditTool
{
    /// <summary>
    /// Open and new come before Require, so a document opened or created here is the one edited
    /// below; r.Ok is cleared on a failed .ghs open, aborted parsing, atomic rollback or any
    /// builder error.
    /// </summary>
    public static void Run(Args a, Reply r)
    {
        if (a.Has("open"))
        {
            var path = a.Str("open")!;
            if (GhsFile.Is(path))
            {
                var opened = GhsFile.Open(Path.GetFullPath(path), a.Bool("solve", true), out _);
                r.Line(opened);
                // GhsFile.Open returns text rather than a status, so failure is detected only by
                // the word "failed" in it.
                if (opened.Contains("failed")) r.Ok = false;
            }
            else r.Line(GhCore.OpenFile(path, a.Bool("solve", true), out _, a.Bool("reload")));
        }
        if (a.Bool("new"))
        {
            // The editor is ensured before the canvas is used, and the code then asserts
            // ActiveCanvas is non-null when it hands the new document to it.
            GhCore.EnsureEditor();
            var doc = new GH_Document();
            Instances.DocumentServer.AddDocument(doc);
            Instances.ActiveCanvas!.Document = doc;
            r.Line("new GH document");
        }
        var d = GhCore.Require();
        if (a.Has("show"))
        {
            var plugin = GhCore.Plugin();
            if (a.Bool("show", true)) plugin.ShowEditor(); else plugin.HideEditor();
        }

        bool hasOps = a.Has("ops"), hasScript = a.Has("script"), hasBake = a.Has("bake");
        // Layout is "auto", "none", "tidy" or "tidy <selector>"; for example "tidy g3-g9" gives
        // the selector "g3-g9" via layout[5..], which skips "tidy" and one separator.
        var layout = (a.Str("layout", "auto") ?? "auto").ToLowerInvariant();
        bool layoutTidy = layout.StartsWith("tidy");
        // Tidy counts as mutating because it moves objects, so it gets a checkpoint and a solve
        // too.
        bool mutating = hasOps || hasScript || layoutTidy;
        Dictionary<string, object?>? cp = null;
        // checkpoint only when contents will change; read-only calls don't litter the history
        // Errors already present before the edit: an edit deletes inputs, so a downstream error
        // is otherwise indistinguishable from a pre-existing problem. Only new errors and
        // messages on touched nodes are reported.
        var errBefore = GhCore.Messages(d).Where(m => m.lvl == "error")
            .Select(m => m.obj.InstanceGuid).ToHashSet();
        if (mutating) cp = Checkpoints.Begin("gh_edit");
        var touched = new List<IGH_DocumentObject>();
        BuildResult? br = null;
        // With atomic set, any parse or build error undoes the whole batch instead of keeping the
        // lines that worked.
        bool atomic = a.Bool("atomic"), solve = a.Bool("solve", true);

        if (hasOps)
        {
            var errs = new List<ParseError>();
            var ops = Parser.Parse(a.Str("ops"), errs);
            if (errs.Count > 0)
            {
                foreach (var e in errs) r.Line($"L{e.Line}: parse error: {e.Message}");
                // A non-atomic batch with parse errors still applies the lines that did parse; it
                // aborts only when atomic or when nothing parsed, and then drops the unused
                // checkpoint.
                if (atomic || ops.Count == 0) { r.Ok = false; r.Line("nothing applied. Grammar: query {scope:'docs', filter:'shorthand'}"); if (cp != null) Checkpoints.Discard(cp); return; }
            }
            // solutions are suspended during the batch so that each wire or value
            // doesn't trigger a solve of its own
            bool was = GH_Document.EnableSolutions;
            GH_Document.EnableSolutions = false;
            // The finally block restores the solution flag even if Apply throws.
            try { br = Builder.Apply(d, ops); } finally { GH_Document.EnableSolutions = was; }
            if (atomic && br.Errors.Count > 0)
            {
                // cp cannot be null here because ops make the call mutating; the stored "gh" bytes
                // and document id put the definition back as it was before the batch.
                GhCore.Restore((byte[])cp!["gh"]!, (Guid)cp["ghdoc"]!);
                Checkpoints.Discard(cp);
                r.Ok = false;
                r.Line($"atomic: rolled back, {br.Errors.Count} error(s):");
                foreach (var e in br.Errors) r.Line(" " + e);
                return;
            }
            touched.AddRange(br.Touched);
            // Parse errors go first in the error list, so they are reported ahead of build errors
            // and count towards a partial or failed mark.
            if (errs.Count > 0) br.Errors.InsertRange(0, errs.Select(e => $"L{e.Line}: parse error: {e.Message}"));
            // Automatic placement covers only created non-group objects the builder did not place
            // itself, and is skipped under tidy, which lays things out afterwards.
            if (layout != "none" && br.Created.Count > 0 && !layoutTidy)
                Layout.Place(d, br.Created.Where(o => o is not GH_Group && !br.Placed.Contains(o)).ToList());
        }
        string? scriptNote = null; IGH_Component? scriptComp = null;
        if (hasScript)
            scriptNote = EditScript(d, a.Obj("script"), out scriptComp);
        if (scriptComp != null) touched.Add(scriptComp);

        if (layoutTidy)
        {
            var scope = layout == "tidy" ? d.Objects.ToList() : GhQuery.Select(d, layout[5..], out _).ToList();
            if (a.Bool("relays"))
            {
                int rl = Layout.AddRelays(d, scope.Where(o => o is not GH_Group).ToList());
                r.Line($"relays: {rl} boundary params added (<name>_In left / <name>_Out right of each group)");
                // tidy the relays too: they must line up with what they connect
                scope = layout == "tidy" ? d.Objects.ToList() : scope.Concat(d.Objects.Where(Layout.IsRelay)).Distinct().ToList();
            }
            r.Line(Layout.Tidy(d, scope));
        }
        long solveMs = 0; if (solve && mutating)
        {
            var sw = Stopwatch.StartNew();
            // The single solve runs after ops, script and tidy; false asks Grasshopper not to
            // expire every object first.
            d.NewSolution(false);
            solveMs = sw.ElapsedMilliseconds;
        }
        Instances.ActiveCanvas?.Refresh();
        if (br != null)
        {
            var nodes = br.Created.Count(o => o is not GH_Group);
            var added = new List<string>();
            if (nodes > 0) added.Add($"+{nodes} nodes");
            if (br.Wires > 0) added.Add($"{br.Wires} wires");
            if (br.Values > 0) added.Add($"{br.Values} values");
            if (br.GroupsNew > 0) added.Add($"+{br.GroupsNew} groups");
            if (br.Deleted > 0) added.Add($"-{br.Deleted} deleted");
            // For example, 5 lines with 3 applied and 2 errors gives "partial: 3/5 lines applied";
            // 0 applied gives "FAILED".
            var mark = br.Errors.Count == 0 ? "ok" : br.LinesOk == 0 ? "FAILED" : "partial";
            r.Ok = br.Errors.Count == 0;
            // nothing applied, deleted, scripted or tidied -- the checkpoint is not reported
            bool quiet = br.LinesOk == 0 && br.Deleted == 0 && !hasScript && !layoutTidy;
            r.Line($"{mark}: {br.LinesOk}/{br.Lines} lines applied ({string.Join(", ", added)}){(cp != null && !quiet ? ", checkpoint " + cp["id"] : "")}");
            var nameIds = br.IdMap.Where(kv => !kv.Key.StartsWith("## ")).Select(kv => kv.Key + "=" + kv.Value).ToList();
            if (nameIds.Count > 0) r.Line("ids: " + string.Join(" ", nameIds));
            // IdMap keys starting with "## " name groups; "## Inputs" is reported as "Inputs=<id>"
            // after the three-character prefix is cut.
            var groupIds = br.IdMap.Where(kv => kv.Key.StartsWith("## ")).Select(kv => kv.Key[3..] + "=" + kv.Value).ToList();
            if (groupIds.Count > 0) r.Line("groups: " + string.Join(" ", groupIds));
            if (br.Errors.Count > 0)
            {
                r.Line("errors (fix only these lines; use handles above for nodes that were created):");
                // Only the first 20 errors are shown, but every one is logged; the regex strips a
                // leading "L<n> `...`: " so the logged signature does not vary with the line
                // number or the line text.
                foreach (var e in br.Errors.Take(20)) r.Line(" " + e);
                foreach (var e in br.Errors) Memory.AutoLog("gh_edit", RunTool.Signature(Regex.Replace(e, @"^L\d+ `[^`]*`: ", "")));
            }
            foreach (var n in br.Notes.Take(8)) r.Line("note: " + n);
        }
        if (scriptNote != null) r.Line(scriptNote);
        if (mutating)
        {
            var msgs = GhCore.Messages(d);
            var tset = new HashSet<Guid>(touched.Select(o => o.InstanceGuid));
            // Affected means any message on a touched node, plus errors on nodes that had none
            // before; a downstream node broken by a deleted wire is untouched but still reported.
            var aff = msgs.Where(m => tset.Contains(m.obj.InstanceGuid) || (m.lvl == "error" && !errBefore.Contains(m.obj.InstanceGuid))).ToList();
            r.Line(solve ? $"solved {solveMs}ms{(aff.Count == 0 ? ", no errors/warnings on affected nodes" : ":")}" : "not solved (solve:false)");
            // Several nodes reporting "failed to collect data" usually share one upstream
            // cause; they are listed together on one line instead of one line each.
            var blank = aff.Where(m => m.lvl == "warn" && m.msg.Contains("failed to collect data")).ToList();
            // A single "failed to collect data" warning stays on its own line; only two or more
            // are merged.
            if (blank.Count > 1)
            {
                aff = aff.Except(blank).ToList();
                r.Line($" no input data downstream ({blank.Select(m => m.obj).Distinct().Count()}): {ViewTool.Ranges(blank.Select(m => GhCore.Handle(d, m.obj)).Distinct())}");
            }
            foreach (var m in aff.Take(15))
            {
                // "!" marks errors and "?" other levels; the message is flattened to one line and
                // cut to 170 characters.
                r.Line($" {GhCore.Handle(d, m.obj)} {m.obj.Name} {(m.lvl == "error" ? "!" : "?")} {Fmt.Trunc(m.msg.Replace("\n", " "), 170)}");
                if (m.lvl == "error") Memory.AutoLog("gh.runtime." + m.obj.Name, RunTool.Signature(m.msg));
                // For script components, a line number found in the message is turned into
                // surrounding code context.
                if (Scripts.IsScript(m.obj)) { var ctx = ScriptLineContext((IGH_Component)m.obj, m.msg); if (ctx != null) r.Line(ctx); }
            }
            // The values at the result nodes are summarised so the caller doesn't have to
            // query the definition again to see what the edit produced.
            var res = ResultNodes(touched);
            if (solve && res.Count > 0)
            {
                var vals = new List<string>();
                foreach (var o in res) switch (o)
                {
                        // Components show at most two outputs, skipping any named "out"; sliders
                        // and panels are excluded from the param case.
                        case IGH_Component c: foreach (var p in c.Params.Output.Where(p => p.NickName != "out").Take(2)) vals.Add($"{GhCore.Handle(d, o)}.{p.NickName}: {Writer.DataSummary(p)}"); break;
                        case IGH_Param p when o is not GH_NumberSlider and not GH_Panel: vals.Add(GhCore.Handle(d, o) + ": " + Writer.DataSummary(p)); break;
                    }
                if (vals.Count > 0) r.Line("results: " + string.Join(" · ", vals));
            }
            if (a.Bool("echo") && touched.Count > 0)
                r.Line(Writer.Write(d, touched.Distinct(), new WriteOptions { Messages = false }));
            // This is the same condition as quiet above: an ops-only batch that applied and
            // deleted nothing leaves no checkpoint behind.
            if (cp != null && br != null && br.LinesOk == 0 && br.Deleted == 0 && !hasScript && !layoutTidy)
                Checkpoints.Discard(cp);
        }

        var cats = touched.Select(o => o.Category).ToList();
        // Plugin names written as @Name in the ops text are collected next to the touched objects'
        // categories; "@MyPlugin(x)" yields "MyPlugin", since the lazy match stops at the first
        // space, "(", "/" or "{".
        if (hasOps) cats.AddRange(Regex.Matches(a.Str("ops") ?? "", @"@([\w\.\- ]+?)(?=[\s(/{]|$)")
            .Select(m => m.Groups[1].Value.Trim()));
        PluginDocs.Check(cats, r, a.Str("plugin_docs"));

        // Baking runs after the solve, so it takes the geometry of the new solution.
        if (hasBake) Bake(d, a, r);

        if (a.Has("save"))
        {
            var path = Path.GetFullPath(a.Str("save")!);
            // .ghs paths are written as shorthand; any other path is serialised as a GH_Archive
            // under the key "Definition".
            if (GhsFile.Is(path)) r.Line(GhsFile.Save(d, path));
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var ar = new GH_Archive();
                if (!ar.AppendObject(d, "Definition")) throw new ToolError("could not serialise the GH document");
                if (!ar.WriteToFile(path, true, false)) throw new ToolError("save failed: " + path, "check the path is writable / not open elsewhere");
                // The document keeps the path it was saved to.
                d.FilePath = path;
                r.Line("saved " + path);
            }
        }
        var hint = Memory.RecurringHint();
        if (hint != null) r.Line(hint);
        // An empty reply means no option produced output, so the caller gets the list of accepted
        // options instead.
        if (r.Length == 0) r.Line("nothing to do: give ops, script, layout:'tidy', open, new, save or bake");
    }

    // Result nodes = touched nodes that feed nothing else of this edit.
    // Walking downstream until something has no downstream of its own gives the
    // things worth reading off after solving. Params count too: a param that nothing
    // is wired to still carries the values the reply should show.
    private static bool IsDisplay(IGH_DocumentObject o) => o is GH_Panel or GH_Scribble or GH_Group
        || (o is IGH_Component comp && comp.Params.Output.Count == 0);
    /// <summary>
    /// Input widgets are never reported as results; a panel counts as both display and input.
    /// </summary>
    private static bool IsInput(IGH_DocumentObject o) => o is GH_NumberSlider or GH_BooleanToggle
        or GH_ValueList or GH_ColourSwatch or GH_Panel;
    /// <summary>
    /// At most six result nodes are returned, in the order they were found.
    /// </summary>
    private static List<IGH_DocumentObject> ResultNodes(List<IGH_DocumentObject> touched)
    {
        var tset = new HashSet<Guid>(touched.Select(o => o.InstanceGuid));
        var res = new List<IGH_DocumentObject>();
        // Add filters out display and input nodes and skips any already listed.
        void Add(IGH_DocumentObject o) { if (!IsDisplay(o) && !IsInput(o) && !res.Contains(o)) res.Add(o); }
        foreach (var leaf in touched.Where(o => !IsDisplay(o)).Distinct())
        {
            var downs = Downstream(leaf).Where(o => !IsDisplay(o)).Distinct().ToList();
            // For a touched chain A→B, A is skipped because B is touched and downstream of it; B,
            // with nothing downstream, is added as its own terminal.
            if (downs.Any(o => tset.Contains(o.InstanceGuid))) continue;     // part of this definition
            if (downs.Count == 0) { Add(leaf); continue; }                   // terminal itself
            // Walk downstream until something has no downstream of its own; display
            // nodes such as panels are skipped along the way.
            var queue = new Queue<IGH_DocumentObject>(downs);
            var seen = new HashSet<Guid>();
            int guard = 0;
            // The guard caps each leaf's walk at 400 dequeues, and the seen set skips objects
            // reached by several paths.
            while (queue.Count > 0 && guard++ < 400)
            {
                var o = queue.Dequeue();
                if (!seen.Add(o.InstanceGuid)) continue;
                var kids = Downstream(o).Where(x => !IsDisplay(x)).ToList();
                if (kids.Count == 0) Add(o);
                else foreach (var k in kids) queue.Enqueue(k);
            }
        }
        return res.Take(6).ToList();
    }

    private static IEnumerable<IGH_DocumentObject> Downstream(IGH_DocumentObject o)
    {
        // A component yields through its outputs and a param through itself; each recipient maps
        // to its top-level object, so a component's input param yields that component.
        List<IGH_Param> outs = o is IGH_Component c ? c.Params.Output : o is IGH_Param p ? [p] : [];
        foreach (var op in outs) foreach (var rp in op.Recipients)
            { var d = rp.Attributes?.GetTopLevel?.DocObject; if (d != null) yield return d; }
    }

    /// <summary>
    /// The source is chosen in the order code, patch, file, from_mirror, mirror; mirror on its own
    /// only writes the file and returns without setting any code.
    /// </summary>
    private static string EditScript(GH_Document d, JsonObject? s, out IGH_Component? comp)
    {
        comp = null;
        if (s == null) throw new ToolError("script must be an object {handle, code|patch|file|mirror}");
        var a = Args.From(s);
        var handle = a.Str("handle") ?? throw new ToolError("script.handle required (e.g. g7)");
        comp = GhCore.Find(d, handle) as IGH_Component;
        if (comp == null || !Scripts.IsScript(comp)) throw new ToolError(handle + " is not a script component");

        var cur = Scripts.GetCode(comp);
        string code;
        if (a.Has("code")) code = a.Str("code")!;
        else if (a.Has("patch")) code = Patch.Apply(cur, a.Arr("patch"));
        else if (a.Has("file"))
        {
            var p = a.Str("file")!;
            if (!File.Exists(p)) throw new ToolError("file not found: " + p);
            code = File.ReadAllText(p);
        }
        else if (a.Bool("from_mirror"))
        {
            var p = Scripts.MirrorPath(d, comp);
            if (!File.Exists(p)) throw new ToolError("no mirror file " + p, "script {handle, mirror:true} writes it first");
            code = File.ReadAllText(p);
        }
        else if (a.Bool("mirror")) return "mirror: " + Scripts.Mirror(d, comp) + " (edit the file, then script {handle, from_mirror:true})";
        else throw new ToolError("script needs code | patch [{find,replace}] | file | from_mirror | mirror");

        // Line endings are normalised before setting, so "a\r\nb\n" counts as 3 lines, the
        // trailing empty piece included.
        code = code.Replace("\r\n", "\n");
        var note = Scripts.SetCodeSmart(comp, code);
        // The mirror is rewritten after every set so the file matches the component's new code.
        var mirror = Scripts.Mirror(d, comp);
        var n = code.Split('\n').Length;
        return $"script {handle}: {n} lines set ({Scripts.Lang(comp)}){(note != null ? "; " + note : "")}, mirrored to {Path.GetFileName(mirror)}; ports {ComponentSearch.Describe(comp, false)} | {ComponentSearch.Describe(comp, true)}";
    }

    public static string? ScriptLineContext(IGH_Component c, string msg)
    {
        var m = Regex.Match(msg ?? "", @"line (\d+)|\((\d+),\d+\)|\[(\d+):\d+\]");
        if (!m.Success) return null;
        int ln = int.Parse(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
        // Any failure while building the context gives null, so the message is still reported
        // without it.
        try { return RunTool.Context(Scripts.GetCode(c), new List<int> { ln }); } catch { return null; }
    }

    private static void Bake(GH_Document d, Args a, Reply r)
    {
        // The layer is resolved or created before the checkpoint begins.
        var doc = Rhino.RhinoDoc.ActiveDoc;
        var layer = a.Str("layer");
        var attr = new Rhino.DocObjects.ObjectAttributes();
        if (layer != null)
        {
            var li = doc.Layers.FindByFullPath(layer, -1);
            // A missing layer is created along the given full path, one level under the other,
            // since a layer name cannot hold "::"; the lookup passes -1 as the not-found value.
            if (li < 0)
            {
                var parent = Guid.Empty; var path = "";
                // For "A::B::C", "A", "A::B" and "A::B::C" are looked up in turn, and each missing
                // level is added under the previous level's Id.
                foreach (var part in layer.Split(new[] { "::" }, StringSplitOptions.None))
                {
                    path = path.Length == 0 ? part : path + "::" + part;
                    li = doc.Layers.FindByFullPath(path, -1);
                    if (li < 0) li = doc.Layers.Add(new Rhino.DocObjects.Layer { Name = part, ParentLayerId = parent, Color = System.Drawing.Color.Black });
                    if (li < 0) throw new ToolError($"cannot add layer '{layer}'");
                    parent = doc.Layers[li].Id;
                }
            }
            attr.LayerIndex = li;
        }
        var cp = Checkpoints.Begin("bake " + string.Join(" ", a.List("bake")), presave: false);
        using var tr = new DeltaTracker(doc);
        foreach (var spec in a.List("bake"))
        {
            // A spec such as "g4.Out" bakes only that output port of component g4, while "g4"
            // bakes the whole object; an unknown port throws and ends the bake.
            var bits = spec.Split('.');
            var o = GhCore.Find(d, bits[0]);
            if (o == null) { r.Line("bake: " + bits[0] + " not found"); continue; }
            var ids = new List<Guid>();
            if (bits.Length > 1 && o is IGH_Component c)
            {
                var port = ComponentSearch.FindPort(c, bits[1], true, out var err) ?? throw new ToolError(err!);
                if (port is IGH_BakeAwareObject p) p.BakeGeometry(doc, attr, ids);
                continue;
            }
            if (o is IGH_BakeAwareObject b) b.BakeGeometry(doc, attr, ids);
            else r.Line("bake: " + bits[0] + " has nothing bakeable");
        }
        doc.Views.Redraw();
        // The tracker records the Rhino document changes made while baking, and they are completed
        // into the bake checkpoint before its id is reported.
        Checkpoints.Complete(cp, tr); tr.Report(r, 40);
        r.Line("checkpoint " + cp["id"]);
    }
}
