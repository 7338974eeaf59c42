/*
 * Applies a parsed list of ops to a Grasshopper document in fixed passes: deletes first, then
 * creation of new nodes, then a touch pass that configures each node and sets its inputs and
 * outputs, then wires, then groups. Every pass resolves ids through the same local Resolve, so an
 * id defined by a create line can be used by later lines in any pass. A failure on one line is
 * caught, recorded against that line in the BuildResult, and the remaining lines still run. The
 * thread-static LastNotes and LastPlaced point at the current result's lists so that helpers such
 * as ApplyConfig can report notes and explicit placements without taking the result as a
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Zalbetro.Engine.Gh.Shorthand;

/// <summary>Applies a parsed program to a live GH document. Failures are reported per line.</summary>
public static class Builder
{
    // Per-apply state, readable by nested helpers (e.g. ApplyConfig) that don't take them as params.
    [System.ThreadStatic] public static List<string>? LastNotes;
    // Objects whose PIVOT the program sets explicitly — the layout pass must leave
    // these where they were put.
    [System.ThreadStatic] static System.Collections.Generic.HashSet<IGH_DocumentObject>? LastPlaced;

    /// <summary>
    /// Runs the passes in order and returns the filled BuildResult; nothing is rolled back when a
    /// line fails. With freshGroups set, groups are always created new instead of being looked up
    /// on the canvas.
    /// </summary>
    public static BuildResult Apply(GH_Document d, List<Op> ops, bool freshGroups = false)
    {
        // Group lines are left out of the line count, so the count covers only deletes, nodes and
        // wires.
        var res = new BuildResult { Lines = ops.Count(o => o is not GroupOp) };
        // Both thread-static fields are re-pointed on every call, so notes and placements from an
        // earlier apply on the same thread are not mixed into this result.
        LastNotes = res.Notes;
        LastPlaced = res.Placed;
        // Maps ids defined by create lines in this program to the objects they made; Ordinal makes
        // id matching case-sensitive.
        var locals = new Dictionary<string, IGH_DocumentObject>(StringComparer.Ordinal);

        // Records a failure as "L<line> `<first raw line, passed through Fmt.Trunc with 50>`: msg"
        // and marks the line as failed, which later passes check to skip or not count it.
        void Fail(Op op, string msg)
        {
            res.Errors.Add($"L{op.Line} `{Fmt.Trunc(op.Raw.Split('\n')[0], 50)}`: {msg}");
            res.FailedLines.Add(op.Line);
        }

        // local id, then handle or guid on the canvas, then a unique nickname
        IGH_DocumentObject Resolve(string id, Op op)
        {
            // Lookup order is local id, then a GH handle or GUID on this canvas, then a nickname
            // that matches exactly one non-group object.
            if (locals.TryGetValue(id, out var hit)) return hit;
            // Anything shaped like a handle or GUID never falls back to a nickname match; if it is
            // not on the canvas it is an error at once.
            if (Handles.IsGhHandle(id) || Guid.TryParse(id, out _))
            {
                if (Handles.TryGh(d.DocumentID, id, out var gid))
                {
                    var found = d.FindObject(gid, true);
                    if (found != null) return found;
                }
                throw new ToolError("'" + id + "' does not exist on the canvas (deleted, or handle from an older document)");
            }
            // Groups are excluded, so a group whose caption matches the id does not make a node's
            // nickname ambiguous.
            var byNick = d.Objects.Where(x => x.NickName == id && x is not GH_Group).ToList();
            // A single match is accepted but noted with its handle; zero or several matches throw,
            // and the message says when the name was ambiguous.
            if (byNick.Count == 1)
            {
                res.Notes.Add("'" + id + "' resolved by nickname to " + GhCore.Handle(d, byNick[0]));
                return byNick[0];
            }
            throw new ToolError("unknown id '" + id + "'" + (byNick.Count > 1 ? " (nickname is ambiguous)" : ""),
                "use a handle (g12) or an id defined with `id = Type`; strings need quotes");
        }

        // ---------- deletes ----------
        foreach (var del in ops.OfType<DeleteOp>())
        {
            // Collects every id on the delete line that resolves, so one bad id does not stop the
            // others from being removed.
            var kill = new List<IGH_DocumentObject>();
            foreach (var id in del.Ids)
            {
                try { kill.Add(Resolve(id, del)); }
                catch (ToolError e) { Fail(del, e.Message); }
            }
            // All resolved objects are removed in one call; the Deleted counter grows by the
            // number actually removed.
            if (kill.Count > 0) { d.RemoveObjects(kill, false); res.Deleted += kill.Count; }
            // A delete line counts as OK only when none of its ids failed, even if some objects
            // were removed.
            if (!res.FailedLines.Contains(del.Line)) res.LinesOk++;
        }

        // ---------- create ----------
        var nodes = ops.OfType<NodeOp>().ToList();
        // Only create lines are handled here; lines that change existing objects wait for the
        // touch pass.
        foreach (var n in nodes.Where(x => x.Create))
        {
            // A second create line with the same local id fails and keeps the first object.
            if (locals.ContainsKey(n.Id)) { Fail(n, $"id '{n.Id}' defined twice"); continue; }
            // A new node's id that is a handle already on this canvas: say what it is.
            if (Handles.IsGhHandle(n.Id) && Handles.TryGh(d.DocumentID, n.Id, out var hg))
            {
                var existing = d.FindObject(hg, true);
                // The handle is refused only when it names an object that was not made earlier in
                // this same apply, so a re-created id still counts as already existing.
                if (existing != null && !res.Created.Contains(existing))
                { Fail(n, $"{n.Id} already exists on this canvas — change it with `{n.Id} (…) {{…}}`, or give a new node another id"); continue; }
            }
            try
            {
                // The named input ports are passed to the search so that it can use them when
                // choosing among components of that type.
                var proxy = ComponentSearch.Resolve(n.Type, n.Category, out var note,
                    n.Inputs.Select(x => x.Port).Where(x => x != null).ToList()!);
                // A search note, for example about which match was picked, is kept and tagged with
                // the line.
                if (note != null) res.Notes.Add($"L{n.Line}: {note}");
                var obj = proxy.CreateInstance() ?? throw new ToolError($"could not instantiate {n.Type}");
                if (obj.Attributes == null) obj.CreateAttributes();
                // New objects start at the origin; placing them is left to a later layout pass or
                // to an explicit pos setting.
                obj.Attributes.Pivot = new PointF(0, 0);
                d.AddObject(obj, false);
                // Registering the id here lets every later pass, including wires and groups,
                // resolve it without a canvas lookup.
                locals[n.Id] = obj;
                res.Created.Add(obj);
                // IdMap reports the handle each local id received, so the caller can refer to the
                // new object afterwards.
                res.IdMap[n.Id] = GhCore.Handle(d, obj);
            }
            catch (ToolError e) { Fail(n, e.Message + (e.Hint != null ? " — " + e.Hint : "")); }
        }

        // ---------- touch ----------
        foreach (var n in nodes)
        {
            // A create line that already failed has no object to touch; lines that name existing
            // objects still go on to Resolve.
            if (res.FailedLines.Contains(n.Line) && n.Create) continue;
            IGH_DocumentObject obj;
            try { obj = Resolve(n.Id, n); }
            catch (ToolError e) { Fail(n, e.Message + (e.Hint != null ? " — " + e.Hint : "")); continue; }
            // A bare member line only places an existing object in a group, so it counts as OK
            // without being touched.
            if (n.BareMember) { res.LinesOk++; continue; }  // group membership only — nothing to touch
            res.Touched.Add(obj);
            bool ok = true;

            // Script ports are shaped before config and inputs, because code and named inputs
            // apply to ports that must already exist.
            try { ScriptParams(obj, n); }
            catch (ToolError e) { Fail(n, e.Message); ok = false; }

            // Keys run in ConfigOrder rank and each key fails on its own; for example min (rank 0)
            // runs before nick (rank 1), which runs before code (rank 2).
            foreach (var kv in n.Config.OrderBy(kv => ConfigOrder(kv.Key)))
            {
                try { ApplyConfig(d, obj, kv.Key, kv.Value, n); }
                catch (ToolError e) { Fail(n, e.Message + (e.Hint != null ? " — " + e.Hint : "")); ok = false; }
            }
            // Keys starting with $ become script state with the $ removed, for example $seed=3
            // gives the pair ("seed", "3"), with a string value used as its raw text.
            var state = n.Config.Where(kv => kv.Key.StartsWith("$"))
                                .Select(kv => new KeyValuePair<string, string>(kv.Key[1..], kv.Value.Kind == ValKind.Str ? kv.Value.Str! : kv.Value.ToString())).ToList();
            if (state.Count > 0)
                try { StateIO.Write(obj, state); } catch (ToolError e) { Fail(n, e.Message + (e.Hint != null ? " — " + e.Hint : "")); ok = false; }

            // Only for a newly created script that is not C# and has no named input ports, unused
            // inputs are dropped; a failure there is ignored and does not fail the line.
            if (n.Create && obj is IGH_Component c0 && Scripts.IsScript(obj)
                && Scripts.Lang(c0) != "cs" && !n.Inputs.Any(p => p.Port != null && !int.TryParse(p.Port, out _)))
                try { Scripts.DropUnusedInputs(c0); } catch { }

            // Input errors keep the hint text; output modifiers below report only the message.
            foreach (var p in n.Inputs)
                try { ApplyInput(d, obj, p, false, Resolve, n, res); }
                catch (ToolError e) { Fail(n, e.Message + (e.Hint != null ? " — " + e.Hint : "")); ok = false; }

            foreach (var p in n.OutputMods)
                try { ApplyInput(d, obj, p, true, Resolve, n, res); }
                catch (ToolError e) { Fail(n, e.Message); ok = false; }

            // One line counts once as OK only when script params, every config key, state and
            // every port succeeded.
            if (ok) res.LinesOk++;
        }

        // ---------- wires ----------
        foreach (var w in ops.OfType<WireOp>())
        {
            try
            {
                // Both ends are resolved first, so an unknown id fails the wire before any port is
                // searched.
                var from = Resolve(w.From, w);
                var to = Resolve(w.To, w);
                var fp = ComponentSearch.FindPort(from, w.FromPort, output: true, out var err)
                         ?? throw new ToolError(err!);
                // grow lets the target side add an input port when the named one is missing; the
                // source side never grows.
                var tp = ComponentSearch.FindPort(to, w.ToPort, output: false, out var err2, grow: true)
                         ?? throw new ToolError(err2!);
                if (w.Remove)
                {
                    // Removing a wire that does not exist fails the line, whereas adding one that
                    // already exists is silently kept.
                    if (!tp.Sources.Contains(fp)) throw new ToolError("no such wire");
                    tp.RemoveSource(fp);
                }
                else
                {
                    // The Wires counter grows for every add line, including one whose wire was
                    // already present.
                    if (!tp.Sources.Contains(fp)) tp.AddSource(fp);
                    res.Wires++;
                }
                // Flags are applied to the target port in both the add and the remove case.
                ApplyFlags(tp, w.Flags);
                res.Touched.Add(to);
                res.LinesOk++;
            }
            catch (ToolError e) { Fail(w, e.Message + (e.Hint != null ? " — " + e.Hint : "")); }
        }

        // ---------- groups ----------
        if (freshGroups) FreshGroups(d, ops, res, Resolve);
        else Groups(d, ops, locals, res, Resolve, Fail);
        return res;
    }

    /// <summary>Fresh canvas: one new group per `g = "Name"` defined in the program (no reuse, no rename, no find —
    /// those groups don't exist yet), then each section's members.</summary>
    static void FreshGroups(GH_Document d, List<Op> ops, BuildResult res, Func<string, Op, IGH_DocumentObject> resolve)
    {
        // Keyed by the GroupOp itself, because node sections point at the op, not at a name.
        var map = new Dictionary<GroupOp, GH_Group>();
        // The colour index starts at zero here, so the first group without a colour gets the first
        // Palette entry.
        int ci = 0;
        foreach (var g in ops.OfType<GroupOp>().Where(g => !g.End))
        {
            // A group with no name gets an empty caption.
            var grp = new GH_Group { NickName = g.Name ?? "" };
            grp.CreateAttributes();
            // Palette colours cycle with alpha 150; with seven entries the eighth uncoloured group
            // gets the first colour again.
            grp.Colour = ParseColor(g.Color ?? Palette[ci++ % Palette.Length], 150);
            d.AddObject(grp, false);
            res.GroupsNew++;
            res.Created.Add(grp);
            map[g] = grp;
        }
        // Only nodes whose section is one of the groups made above are added.
        foreach (var n in ops.OfType<NodeOp>().Where(n => n.Section != null && map.ContainsKey(n.Section)))
        {
            // A node that cannot be resolved, for example because its create line failed, is
            // skipped silently because its error was already recorded.
            IGH_DocumentObject o; try { o = resolve(n.Id, n); } catch { continue; }
            var grp = map[n.Section!];
            if (!grp.ObjectIDs.Contains(o.InstanceGuid)) grp.AddObject(o.InstanceGuid);
        }
        // Expiring caches and layout lets each group recompute its outline around the members that
        // were just added.
        foreach (var grp in map.Values) { grp.ExpireCaches(); grp.Attributes?.ExpireLayout(); }
    }

    /// <summary>
    /// Finds or creates one group per distinct handle or name, updates its colour, caption and
    /// removals, then adds members. The handle takes priority as the lookup key.
    /// </summary>
    static void Groups(GH_Document d, List<Op> ops, Dictionary<string, IGH_DocumentObject> locals,
                       BuildResult res, Func<string, Op, IGH_DocumentObject> resolve, Action<Op, string> fail)
    {
        // Maps the key used by node lines (handle, or name when no handle is given) to the chosen
        // group.
        var map = new Dictionary<string, GH_Group>();
        // The colour index continues after the groups already on the canvas; with three existing
        // groups, a new group without a colour takes Palette[3].
        int ci = d.Objects.OfType<GH_Group>().Count();
        foreach (var g in ops.OfType<GroupOp>().Where(g => !g.End))
        {
            // The handle is preferred as the key, so two lines naming the same handle share one
            // group.
            var key = g.Handle ?? g.Name;
            // Only the first definition of a key is used; later lines with that key, or lines with
            // neither handle nor name, are skipped.
            if (key == null || map.ContainsKey(key)) continue;
            GH_Group? grp = null;
            if (g.Handle != null)
            {
                // A handle that resolves to a non-group object is treated as not found.
                grp = Handles.TryGh(d.DocumentID, g.Handle, out var id) ? d.FindObject(id, false) as GH_Group : null;
                // Without a name to fall back on, an unfound handle fails the line; with a name,
                // lookup by name continues.
                if (grp == null && g.Name == null)
                { fail(g, g.Handle + " is not a group"); continue; }
            }
            if (grp == null)
            {
                // a handle always means that group. A name may match several groups on a
                // canvas that holds two copies of a diagram — ask for a handle if it's not exactly one.
                var byName = d.Objects.OfType<GH_Group>()
                    .Where(x => x.NickName == g.Name && (g.Handle == null || !res.Created.Contains(x))).ToList();
                // Exactly one name match is reused; with no match a new group is made below, and
                // several matches fail the line and list their handles.
                if (byName.Count == 1) grp = byName[0];
                else if (byName.Count > 1)
                { fail(g, "several groups named '" + g.Name + "'; use its handle: ## " +
                        string.Join(" | ## ", byName.Select(x => GhCore.Handle(d, x)))); continue; }
            }
            // Reached when neither handle nor name found a group.
            if (grp == null)
            {
                grp = new GH_Group { NickName = g.Name };
                grp.CreateAttributes();
                grp.Colour = ParseColor(g.Color ?? Palette[ci++ % Palette.Length], 150);
                d.AddObject(grp, false);
                res.GroupsNew++;
                res.Created.Add(grp);
            }
            else
            {
                // An explicit colour keeps the group's existing alpha, unless the colour itself
                // carries one in #AARRGGBB form.
                if (g.Color != null) grp.Colour = ParseColor(g.Color, grp.Colour.A);
                // only replace the caption if the line actually changed it — `id = g12 {}`
                // on another group rewriting its caption is how groups got silently renamed
                if (g.Handle != null && g.Name != null && grp.NickName != g.Name
                    && GhCore.Handle(d, grp) == g.Handle) grp.NickName = g.Name;
            }
            // Listed members are removed by handle; entries that are not valid handles for this
            // document are skipped.
            foreach (var r in g.Remove)
                if (Handles.TryGh(d.DocumentID, r, out var rid)) grp.RemoveObject(rid);
            // Stored under the same key that node lines use in their Group field.
            map[key] = grp;
            // Reported as "## Name", or "## handle" when the line has no name.
            res.IdMap["## " + (g.Name ?? g.Handle)] = GhCore.Handle(d, grp);
        }
        // membership
        foreach (var n in ops.OfType<NodeOp>().Where(n => n.Group != null && (n.Create || n.BareMember)))
        {
            // A node that names a group which was never set up, for example after a failed line,
            // is skipped.
            if (!map.TryGetValue(n.Group!, out var grp)) continue;
            IGH_DocumentObject o;
            // Only created and bare-member nodes join here, so touching an existing node does not
            // change its groups.
            try { o = resolve(n.Id, n); } catch { continue; }
            if (!grp.ObjectIDs.Contains(o.InstanceGuid)) grp.AddObject(o.InstanceGuid);
        }
        // Refreshes every group that was used, including reused ones whose members may have
        // changed.
        foreach (var grp in map.Values) { grp.ExpireCaches(); grp.Attributes?.ExpireLayout(); }
    }

    /// <summary>
    /// Accepts what ColorTranslator.FromHtml accepts, plus nine-character #AARRGGBB. For
    /// "#80FF0000" the colour is built from "#FF0000" and the alpha becomes 0x80 = 128, which
    /// overrides the alpha argument.
    /// </summary>
    public static System.Drawing.Color ParseColor(string hex, int alpha)
    {
        try
        {
            // For nine characters, the first two hex digits after # are alpha, so only the
            // remaining six are passed to FromHtml.
            var c = System.Drawing.ColorTranslator.FromHtml(hex.Length == 9 ? "#" + hex[3..] : hex);
            if (hex.Length == 9) alpha = int.Parse(hex.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
            return System.Drawing.Color.FromArgb(alpha, c);
        }
        catch { throw new ToolError("bad colour '" + hex + "'", "use #RRGGBB"); }
    }

    /// <summary>Non-numeric ports on a script component are its parameter names, not IO names.</summary>
    static void ScriptParams(IGH_DocumentObject obj, NodeOp n)
    {
        // Objects that are not script components are left unchanged.
        if (obj is not IGH_Component c || !Scripts.IsScript(obj)) return;
        // Numeric port names address ports by position and are not treated as parameter names.
        var named = n.Inputs.Where(p => p.Port != null && !int.TryParse(p.Port, out _)).ToList();
        // For a new script the named ports replace its inputs at once; for an existing one,
        // missing ports are added and the access of existing ones is updated.
        if (n.Create && named.Count > 0) Scripts.SetInputs(c, named);              // new script: shape I/O now
        else foreach (var p in named)
            if (!c.Params.Input.Any(x => x.NickName == p.Port || x.Name == p.Port))
                Scripts.AddInput(c, p);                                            // existing: add if missing (coerce applies below)
            else if (p.Access != null)                                             // " and fix its access
                c.Params.Input.First(x => x.NickName == p.Port || x.Name == p.Port).Access =
                    p.Access.StartsWith("l") ? GH_ParamAccess.list : p.Access.StartsWith("t") ? GH_ParamAccess.tree : GH_ParamAccess.item;
        // Removals and output replacement apply to both new and existing scripts, after the inputs
        // are handled.
        foreach (var name in n.RemoveInputs) Scripts.RemoveInput(c, name);
        if (n.Outputs != null) Scripts.SetOutputs(c, n.Outputs);
    }

    /// <summary>Data-shaping keys first; `code"..."` last, after its params exist.</summary>
    static int ConfigOrder(string k) => k switch
    {
        "range" or "items" or "min" or "max" or "int" or "odd" or "even" or "mode"
            or "d" or "r" => 0,   // shape the data first
        "code" => 2,          // after its params exist
        _ => 1,
    };

    /// <summary>
    /// Builds the list of valid keys shown in the hint of an unknown-setting error: keys for the
    /// object's type, followed by the keys that every object accepts.
    /// </summary>
    static string Keys(IGH_DocumentObject o) => (o switch
    {
        GH_NumberSlider => "v, r=a..b, min, max, d, int|even|odd",
        GH_Panel => "text, ml, wrap",
        GH_BooleanToggle => "v",
        GH_ValueList => "items=\"A:0|B:1\", sel, mode=dropdown|checklist|sequence|cycle",
        GH_ColourSwatch => "c=#RRGGBB",
        GH_Scribble => "text, size",
        _ => Scripts.IsScript(o) ? "code=\"…\" or code=@path" : "set=…, ref=[r1,…] (params), expr=\"…\" (expression comps), graph=…",
    }) + ", nick, hide, show, lock, unlock, menu=\"Item\" (right-click menu), click=\"fx,fy\", $stateKey=value";

    /// <summary>
    /// Applies one config key: general keys first, then keys specific to the object's type, then
    /// expression and script code, then persistent values. Anything left over throws with the valid
    /// keys as hint.
    /// </summary>
    static void ApplyConfig(GH_Document d, IGH_DocumentObject o, string key, Val v, NodeOp n)
    {
        // $ keys are skipped here, because Apply writes them all in one StateIO call after config.
        if (key.StartsWith("$")) return;               // script state — handled after config, via StateIO
        // A string value is used as its raw text; any other kind uses its ToString form.
        string? s = v?.Kind == ValKind.Str ? v.Str : v?.ToString();
        switch (key)
        {
            case "menu":  // right-click-menu item by name
                // A single value clicks one menu item; a list clicks each item in order, and every
                // result is kept as a note.
                foreach (var item in (v!.Kind != ValKind.List ? new[] { s! } : v.Items.Select(x => x.Kind == ValKind.Str ? x.Str! : x.ToString()))!)
                    LastNotes?.Add($"L{n.Line}: " + MenuIO.Click(o, item));
                return;
            case "click":  // left click at a viewport fraction
                LastNotes?.Add($"L{n.Line}: " + MenuIO.ClickAt(o, s!)); return;
            case "nick": ((IGH_InstanceDescription)o).NickName = s!; return;
            case "pos":
                // Only a point value is accepted; z is ignored and x, y become the pivot.
                if (v!.Kind != ValKind.Point) throw new ToolError("pos must be {x,y}");
                Layout.SetPivot(o, new PointF((float)v.Xyz[0], (float)v.Xyz[1]));
                LastPlaced?.Add(o);     // explicit — layout pass leaves it alone
                return;
            case "hide": if (o is IGH_PreviewObject h1) h1.Hidden = true; return;
            case "show": if (o is IGH_PreviewObject h2) h2.Hidden = false; return;
            case "lock": if (o is IGH_ActiveObject a1) a1.Locked = true; return;
            case "unlock": if (o is IGH_ActiveObject a2) a2.Locked = false; return;
        }
        // Reached only for keys that the general switch above did not handle.
        switch (o)
        {
            case GH_NumberSlider sl:
            {
                var s3 = sl.Slider;
                switch (key)
                {
                    // Value, min and max take any value that Num accepts, such as a number, a bool
                    // or numeric text.
                    case "val" or "value" or "v": sl.SetSliderValue((decimal)Num(v!, key)); return;
                    case "min": s3.Minimum = (decimal)Num(v!, key); return;
                    case "max": s3.Maximum = (decimal)Num(v!, key); return;
                    // The ends may be given in either order; r=10..0 sets minimum 0 and maximum
                    // 10.
                    case "range" or "r":
                        if (v!.Kind != ValKind.Interval) throw new ToolError("r must be a..b");
                        s3.Minimum = (decimal)Math.Min(v.Xyz[0], v.Xyz[1]);
                        s3.Maximum = (decimal)Math.Max(v.Xyz[0], v.Xyz[1]);
                        // The current value is clamped into the new range, so it stays valid after
                        // the bounds change.
                        sl.SetSliderValue(Math.Clamp(s3.Value, s3.Minimum, s3.Maximum));
                        return;
                    // d switches the slider to float and sets its decimal places, for example d=3
                    // gives three places.
                    case "d": s3.Type = Grasshopper.GUI.Base.GH_SliderAccuracy.Float; s3.DecimalPlaces = (int)Num(v!, key); return;
                    case "int": s3.Type = Grasshopper.GUI.Base.GH_SliderAccuracy.Integer; s3.DecimalPlaces = 0; return;
                    case "even": s3.Type = Grasshopper.GUI.Base.GH_SliderAccuracy.Even; return;
                    case "odd": s3.Type = Grasshopper.GUI.Base.GH_SliderAccuracy.Odd; return;
                }
                break;
            }
            case GH_Panel p:
                switch (key)
                {
                    // Setting text expires the panel so that downstream components see the new
                    // text.
                    case "text" or "v": p.UserText = s!; p.ExpireSolution(false); return;
                    case "ml": p.Properties.Multiline = v!.Str != "false"; return;
                    case "wrap": p.Properties.Wrap = v!.Str != "false"; return;
                }
                break;
            case GH_BooleanToggle t:
                // Only "true" or "1" switch the toggle on; any other value switches it off.
                if (key is "v" or "val" or "value") { t.Value = s == "true" || s == "1"; t.ExpireSolution(false); return; }
                break;
            case GH_ValueList vl:
            {
                switch (key)
                {
                    case "items":
                        // items replaces the whole list rather than appending.
                        vl.ListItems.Clear();
                        // Items come from a list value or from one string split on |, as in
                        // "A:0|B:1".
                        var raw = v!.Kind != ValKind.List ? s!.Split('|').AsEnumerable()
                                  : v.Items.Select(x => x.Kind == ValKind.Str ? x.Str! : x.ToString());
                        int k = 0;
                        foreach (var it in raw)
                        {
                            // "A:0" gives label A with expression 0; "5" gives label 5 with
                            // expression 5; "Red" alone gives label Red with the quoted expression
                            // "Red".
                            var parts = it.Split(':', 2);               // label:expression — only the first ':' splits
                            var expr = parts.Length > 1 ? parts[1] : (double.TryParse(parts[0], NumberStyles.Float, C, out _) ? parts[0] : k.ToString());
                            if (parts.Length == 1 && !double.TryParse(parts[0], NumberStyles.Float, C, out _)) expr = "\"" + parts[0] + "\"";
                            vl.ListItems.Add(new GH_ValueListItem(parts[0].Trim(), expr.Trim()));
                            k++;
                        }
                        // After the list is rebuilt, the first item is selected when the list is
                        // not empty.
                        if (vl.ListItems.Count > 0) vl.SelectItem(0);
                        vl.ExpireSolution(false);
                        return;
                    // sel is a zero-based index read through Num.
                    case "sel": vl.SelectItem((int)Num(v!, key)); vl.ExpireSolution(false); return;
                    case "mode":
                        // The mode name is matched without regard to case.
                        if (Enum.TryParse<GH_ValueListMode>(s, true, out var m)) { vl.ListMode = m; return; }
                        throw new ToolError("mode: " + "dropdown | checklist | sequence | cycle");
                }
                break;
            }
            case GH_ColourSwatch cs:
                if (key is "c" or "v") { cs.SwatchColour = ParseColor(s!, 255); cs.ExpireSolution(false); return; }
                break;
            case GH_Scribble sc:
                if (key == "text") { sc.Text = s!; return; }
                // Keeps the font family and changes only its size.
                if (key == "size") { sc.Font = new Font(sc.Font.FontFamily, (float)Num(v!, key)); return; }
                break;
            case GH_GraphMapper gm:
                if (key == "graph") { SetGraph(gm, s!); return; }
                break;
        }

        // Expression components (Evaluate, Series, …): expr="…"
        if (o is IGH_Component ec)
        {
            if (key == "expr")
            {
                // Found by reflection, so any component with an Expression property accepts expr.
                var prop = ec.GetType().GetProperty("Expression");
                if (prop == null) throw new ToolError(ec.Name + " has no expression");
                prop.SetValue(ec, s);
                // Raising the parameter-changed event lets the component update its inputs to
                // match the new expression.
                ec.Params.OnParametersChanged();
                ec.ExpireSolution(false);
                return;
            }
            // code="…" or code=@file.py — script component source
            if (key == "code" && Scripts.IsScript(o))
            {
                var src = s!;
                // A value starting with @ is read as a file path, and the file's text becomes the
                // source.
                if (src.StartsWith("@"))
                {
                    var path = src[1..];
                    if (!System.IO.File.Exists(path)) throw new ToolError("code file not found: " + path);
                    src = System.IO.File.ReadAllText(path);
                }
                // Line endings are changed to \n before the code is set; a note returned by
                // SetCodeSmart is reported against the line.
                var note = Scripts.SetCodeSmart(ec, src.Replace("\r\n", "\n"));
                if (note != null) LastNotes!.Add($"L{n.Line}: {note}");
                return;
            }
        }
        // Value stream params (Number Slider, Boolean, Curve…): set/value=
        if (o is IGH_Param p2 && o is not IGH_Component)
        {
            // Only standalone params, not components, take set, v or ref as persistent data.
            if (key == "set" || key == "v") { SetPersistent(p2, v!); return; }
            if (key == "ref") { SetPersistent(p2, v!); return; }  // ref=[r1,...] sets geometry
        }
        // The hint lists the keys valid for this object type, built by Keys.
        throw new ToolError("unknown setting '" + key + "' for " + ((IGH_InstanceDescription)o).Name, "valid: " + Keys(o));
    }
    /// <summary>
    /// Replaces the graph mapper's curve with a new graph of the named type, matched without case,
    /// and expires it so the mapping reruns. "square" maps to the square-root graph, and an unknown
    /// or null name throws with the valid names.
    /// </summary>
    static void SetGraph(GH_GraphMapper gm, string type)
    {
        Grasshopper.Kernel.Graphs.IGH_Graph g = type?.ToLowerInvariant() switch
        {
            "linear" => new Grasshopper.Kernel.Graphs.GH_LinearGraph(),
            "bezier" => new Grasshopper.Kernel.Graphs.GH_BezierGraph(),
            "conic" => new Grasshopper.Kernel.Graphs.GH_ConicGraph(),
            "sine" => new Grasshopper.Kernel.Graphs.GH_SineGraph(),
            "parabola" => new Grasshopper.Kernel.Graphs.GH_ParabolaGraph(),
            "gaussian" => new Grasshopper.Kernel.Graphs.GH_GaussianGraph(),
            "power" => new Grasshopper.Kernel.Graphs.GH_PowerGraph(),
            "square" => new Grasshopper.Kernel.Graphs.GH_SquareRootGraph(),
            _ => throw new ToolError("graph '" + type + "' unknown", "linear | bezier | conic | sine | parabola | gaussian | power | square"),
        };
        gm.Container = new Grasshopper.Kernel.Graphs.GH_GraphContainer(g);
        gm.ExpireSolution(false);
    }

    /// <summary>
    /// Reads a numeric setting, for example the string "2.5" gives 2.5 under the invariant culture
    /// and a bool gives 1 or 0; any other kind throws naming the key.
    /// </summary>
    static double Num(Val v, string key)
    {
        if (v == null) throw new ToolError($"'{key}' needs a number");
        if (v.Kind == ValKind.Num) return v.Num;
        if (v.Kind == ValKind.Bool) return v.Str == "true" ? 1 : 0;
        if ((v.Kind == ValKind.Ident || v.Kind == ValKind.Str) && double.TryParse(v.Str, NumberStyles.Float, C, out var d)) return d;
        throw new ToolError($"'{key}' needs a number, got {v}");
    }
    /// <summary>
    /// The invariant culture keeps decimal points as dots, whatever the machine's locale.
    /// </summary>
    static readonly CultureInfo C = CultureInfo.InvariantCulture;

    /// <summary>
    /// Default group colours, handed out in order and wrapping around when a group gives no colour.
    /// </summary>
    static readonly string[] Palette = {
        "#DBABFF", // violet
        "#ABDBFF", // sky
        "#FFD6AB", // sand
        "#B2FAB4", // mint
        "#FFABAB", // rose
        "#E6E6A0", // butter
        "#C8C8FF", // periwinkle
    };

    /// <summary>
    /// Scalars and Shapes are the param type names compared by TypeCheck.
    /// </summary>
    static readonly HashSet<string> Scalars = new() { "Number", "Integer", "Boolean" };
    static readonly HashSet<string> Shapes = new() { "Curve", "Line", "Arc", "Circle", "Rectangle", "Polyline", "Surface", "Brep", "Mesh", "Box", "SubD", "Extrusion" };

    /// <summary>
    /// Sets one input or output port. It finds the port, then either clears it, stores Rhino
    /// references or literal values, or wires sources. Flags and an optional port expression are
    /// applied afterwards.
    /// </summary>
    static void ApplyInput(GH_Document d, IGH_DocumentObject obj, PortOp p, bool output,
                           Func<string, Op, IGH_DocumentObject> resolve, NodeOp n, BuildResult res)
    {
        // Only inputs may be added when missing; an unknown output name throws.
        var port = ComponentSearch.FindPort(obj, p.Port, output, out var err, grow: !output)
                   ?? throw new ToolError(err!);
        // Output ports take only flags and no values.
        if (output) { ApplyFlags(port, p.Flags); return; }

        var v = p.Value;
        // Geometry given directly as a value — for parameter components (Line =, Circle =…).
        // A bare object id as the value is how Grasshopper shows a param's persistent data,
        // and how a trimmed-down program still names the values — it must validate and
        // reference even without ref=.
        if (v != null && v.Kind == ValKind.Clear)
        {
            // Clearing removes both the wires and any stored persistent data.
            port.RemoveAllSources();
            port.GetType().GetMethod("Script_ClearPersistentData")?.Invoke(port, null);
        }
        else if (v != null && v.Kind == ValKind.Ref && v.Refs.All(r => Handles.IsRhHandle(r.Id) && r.Port == null))
        {
            // When every ref is a Rhino handle without a port, the value is stored as persistent
            // references rather than wires; mode "=" also drops the existing wires.
            if (p.Mode == "=") port.RemoveAllSources();
            SetPersistent(port, v);
            res.Values++;
        }
        else if (v != null && v.Kind == ValKind.Ref)
        {
            // All sources are resolved before any wiring changes, so one bad source leaves the
            // port as it was.
            var srcs = new List<IGH_Param>();
            foreach (var (id, sport) in v.Refs)
            {
                var src = resolve(id, n);
                // Wiring an object into its own input is refused.
                if (ReferenceEquals(src, obj)) throw new ToolError("cannot wire a component to itself");
                var sp = ComponentSearch.FindPort(src, sport, output: true, out var serr)
                         ?? throw new ToolError("source " + id + ": " + serr);
                srcs.Add(sp);
            }
            // Mode "=" replaces all wires, "-=" removes the listed ones, and any other mode adds
            // the sources that are not yet connected.
            if (p.Mode == "=") port.RemoveAllSources();
            foreach (var sp in srcs)
            {
                if (p.Mode == "-=") port.RemoveSource(sp);
                else if (!port.Sources.Contains(sp)) { port.AddSource(sp); res.Wires++; }
            }
            // The check only adds notes for suspicious wires and never fails the line.
            TypeCheck(port, srcs, res, n);
        }
        else if (v != null)
        {
            // Literal values are stored as persistent data; mode "=" also removes existing wires.
            if (p.Mode == "=") port.RemoveAllSources();
            SetPersistent(port, v);
            res.Values++;
        }
        ApplyFlags(port, p.Flags);
        // A port expression is set by reflection, and ports without an Expression property throw.
        if (p.Expr != null)
        {
            var pr = port.GetType().GetProperty("Expression");
            if (pr == null) throw new ToolError("input " + port.NickName + " does not support expressions");
            pr.SetValue(port, p.Expr);
        }
    }

    /// <summary>Type-compatibility check on a source→target connection.
    /// Scalar into Shape (or vice-versa) — almost always a wrong wire. Warn, don't fail.</summary>
    static void TypeCheck(IGH_Param target, List<IGH_Param> srcs, BuildResult res, NodeOp n)
    {
        // Warns when a scalar type meets a shape type in either direction; for example a Curve
        // source into a Number input adds a note.
        var tt = target.TypeName;
        foreach (var src in srcs)
        {
            var st = src.TypeName;
            if ((Scalars.Contains(tt) && Shapes.Contains(st)) || (Shapes.Contains(tt) && Scalars.Contains(st)))
                res.Notes.Add($"L{n.Line}: {src.NickName}({st}) → {target.NickName}({tt}) is probably the wrong wire");
        }
    }

    /// <summary>
    /// Applies flag letters from left to right, so later letters win; "xf" first clears everything
    /// and then flattens. An unknown letter throws after the earlier letters have already been
    /// applied.
    /// </summary>
    public static void ApplyFlags(IGH_Param p, string? flags)
    {
        if (string.IsNullOrEmpty(flags)) return;
        foreach (var ch in flags)
        {
            switch (ch)
            {
                case 'f': p.DataMapping = GH_DataMapping.Flatten; break;
                case 'g': p.DataMapping = GH_DataMapping.Graft; break;
                case 's': p.Simplify = true; break;
                case 'r': p.Reverse = true; break;
                case 'p': p.GetType().GetProperty("Reparameterize")?.SetValue(p, true); break;
                case 'i': p.GetType().GetProperty("Invert")?.SetValue(p, true); break;
                case 'h': p.WireDisplay = GH_ParamWireDisplay.hidden; break;
                case 'd': p.WireDisplay = GH_ParamWireDisplay.faint; break;
                // x resets data mapping, simplify, reverse, wire display, reparameterize and
                // invert.
                case 'x':
                    p.DataMapping = GH_DataMapping.None;
                    p.Simplify = false; p.Reverse = false; p.WireDisplay = GH_ParamWireDisplay.@default;
                    p.GetType().GetProperty("Reparameterize")?.SetValue(p, false);
                    p.GetType().GetProperty("Invert")?.SetValue(p, false);
                    break;
                // The hint lists every flag letter this switch handles.
                default: throw new ToolError($"unknown flag '^{ch}'", "flags: f flatten, g graft, s simplify, r reverse, p reparam, i invert, h hidden wire, d faint wire, x clear");
            }
        }
    }

    /// <summary>
    /// Turns one parsed value into the objects to store on a param, yielding lazily. Lists are
    /// flattened recursively, so [[1,2],3] yields 1, 2, 3.
    /// </summary>
    static IEnumerable<object> Values(Val v, IGH_Param p)
    {
        switch (v.Kind)
        {
            case ValKind.List:
                foreach (var x in v.Items) foreach (var o in Values(x, p)) yield return o; break;
            case ValKind.Num: yield return v.Num; break;
            case ValKind.Bool: yield return v.Str == "true"; break;
            case ValKind.Str:
                // A Rhino filter string into a geometry param: each match becomes a live reference
                // — one string wires the whole set, no Grasshopper list plumbing in between.
                if (IsGeoParam(p) && Regex.IsMatch(v.Str!, @"^(layer|type|name|sel|bbox|inside|cells):|^sel$"))
                {
                    // The filter runs against the active Rhino document, and each object it
                    // matches becomes a reference through Reference.
                    var objs = Rh.Filter.Parse(v.Str!).Apply(RhinoDoc.ActiveDoc);
                    // A filter with no matches throws rather than storing nothing.
                    if (objs.Count == 0) throw new ToolError($"Rhino filter '{v.Str}' matched nothing");
                    foreach (var o in objs) yield return Reference(p, o.Id, Handles.Rh(o.Id));
                }
                else yield return v.Str!;
                break;
            case ValKind.Point:
                // Points become vectors only when the param's type name is Vector.
                yield return p.TypeName == "Vector"
                    ? (object)new Vector3d(v.Xyz[0], v.Xyz[1], v.Xyz[2])
                    : new Point3d(v.Xyz[0], v.Xyz[1], v.Xyz[2]);
                break;
            case ValKind.Interval: yield return new Interval(v.Xyz[0], v.Xyz[1]); break;
            case ValKind.Color: yield return ParseColor(v.Str!, 255); break;
            case ValKind.Ref:
                foreach (var (id, _) in v.Refs)
                {
                    // Only Rhino handles can be stored as values; a GH id here throws.
                    if (!Handles.IsRhHandle(id)) throw new ToolError($"'{id}' is not a Rhino handle (r12) — only Rhino objects can be referenced as values");
                    if (!Handles.TryRh(id, out var uid) || RhinoDoc.ActiveDoc.Objects.FindId(uid) == null)
                        throw new ToolError($"Rhino object {id} not found");
                    yield return Reference(p, uid, id);
                }
                break;
            case ValKind.Ident:
                // A bare GUID is treated as a Rhino object id and must exist in the active
                // document.
                if (Guid.TryParse(v.Str, out var g))
                {
                    if (RhinoDoc.ActiveDoc.Objects.FindId(g) == null)
                        throw new ToolError($"Rhino object {g} is not in this document", "open the .3dm the definition was saved with, or set the input again");
                    yield return Reference(p, g, Handles.Rh(g));
                }
                else if (Handles.IsRhHandle(v.Str!))
                {
                    // r12 etc — means "the object with handle r12"; wire a reference
                    var w = new Val { Kind = ValKind.Ref, Refs = new() { (v.Str!, null) } };
                    foreach (var o in Values(w, p)) yield return o;
                }
                else switch (v.Str!.ToUpperInvariant())
                {
                    // XY, XZ and YZ, in any case, name world planes; XZ gives Plane.WorldZX. Any
                    // other identifier is stored as text.
                    case "XY": yield return Plane.WorldXY; break;
                    case "XZ": yield return Plane.WorldZX; break;
                    case "YZ": yield return Plane.WorldYZ; break;
                    default: yield return v.Str!; break;
                }
                break;
            default: throw new ToolError($"value {v} not supported here");
        }
    }

    /// <summary>
    /// Walks the type's base classes to the first GH_PersistentParam&lt;T&gt; and reports whether T
    /// is a geometry type; a param without such a base returns false.
    /// </summary>
    static bool IsGeoParam(IGH_Param p)
    {
        for (var t = p.GetType(); t != null; t = t.BaseType!)
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(GH_PersistentParam<>))
                return typeof(Grasshopper.Kernel.Types.IGH_GeometricGoo).IsAssignableFrom(t.GetGenericArguments()[0])
                    || t.GetGenericArguments()[0] == typeof(Grasshopper.Kernel.Types.IGH_GeometricGoo);
        return false;
    }

    /// <summary>
    /// Makes a referenced geometry value for the Rhino object id: a new instance of the param's own
    /// concrete goo type when it has one, otherwise whatever GH_Convert makes from the object's
    /// geometry.
    /// </summary>
    static object Reference(IGH_Param p, Guid id, string handle)
    {
        // Find the param's value type and create a reference of exactly that type.
        var t = p.GetType();
        // Stays null when the param has no GH_PersistentParam<T> base, which sends it to the
        // fallback at the end.
        Type? goo = null;
        for (var b = t; b != null; b = b.BaseType!)
            if (b.IsGenericType && b.GetGenericTypeDefinition() == typeof(GH_PersistentParam<>))
            { goo = b.GetGenericArguments()[0]; break; }
        var doc = RhinoDoc.ActiveDoc;
        // Generic path: the param's own value type. An abstract/interface value type
        // (GH_PersistentParam<IGH_GeometricGoo>, CurveParam, SurfaceParam…) has no constructor,
        // so it falls through to the object's geometry type.
        if (goo != null && !goo.IsAbstract && !goo.IsInterface && typeof(Grasshopper.Kernel.Types.IGH_GeometricGoo).IsAssignableFrom(goo))
        {
            // Sets the reference id and then loads the geometry from the document; a failed load
            // names the object's actual geometry type.
            var g = (Grasshopper.Kernel.Types.IGH_GeometricGoo)Activator.CreateInstance(goo)!;
            g.ReferenceID = id;
            if (!g.LoadGeometry(doc))
            {
                var ro = doc.Objects.FindId(id);
                throw new ToolError($"{handle} ({(ro == null ? "missing" : Rh.Geo.TypeWord(ro.Geometry))}) cannot be referenced as {p.TypeName}",
                        "use a param of the matching type (Curve, Brep, Mesh, Point, Geometry)");
            }
            return g;
        }
        // Filter values and params with no usable persistent type (IGH_GeometricGoo item type):
        // resolve through the object's geometry type.
        var resolved = Grasshopper.Kernel.GH_Convert.ObjRefToGeometry(new ObjRef(doc, id));
        return resolved ?? throw new ToolError($"{handle} cannot be referenced in Grasshopper");
    }

    /// <summary>
    /// Replaces a param's persistent data with the values from v, through its reflected
    /// SetPersistentData(object[]), and then checks how many values it kept.
    /// </summary>
    public static void SetPersistent(IGH_Param p, Val v)
    {
        // Values are converted before anything is cleared, so a conversion error leaves the old
        // data in place.
        var vals = Values(v, p).ToArray();
        var m = p.GetType().GetMethod("SetPersistentData", new[] { typeof(object[]) });
        if (m == null) throw new ToolError(p.Name + " (" + p.TypeName + ") cannot store values",
            "wire a component or param into it instead");
        // Clearing first makes the call a replace rather than an append; a param with no clear
        // method has its PersistentData structure cleared instead.
        var clear = p.GetType().GetMethod("Script_ClearPersistentData");
        if (clear != null) clear.Invoke(p, null);
        else if (p.GetType().GetProperty("PersistentData")?.GetValue(p) is Grasshopper.Kernel.Data.IGH_Structure st) st.Clear();
        m.Invoke(p, new object[] { vals });
        // When the param reports fewer stored items than were given, some were rejected; three
        // values with two kept throws "accepted 2/3". Without that property, all values count as
        // kept.
        int kept = p.GetType().GetProperty("PersistentDataCount")?.GetValue(p) is int pc ? pc : vals.Length;
        if (kept < vals.Length)
            throw new ToolError($"{p.NickName} ({p.TypeName}) accepted {kept}/{vals.Length} values from {v}", "give values of type " + p.TypeName);
        // Expiring the param makes downstream components recompute with the new data.
        p.ExpireSolution(false);
    }
}
