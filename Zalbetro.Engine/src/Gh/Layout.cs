using System.Drawing;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;

namespace Zalbetro.Engine.Gh;

/// <summary>
/// Place new sub-graphs on the canvas and tidy them into flow layers.
///
/// GH_Component.Pivot and the param grips are separate runtime properties:
/// SetPivot translates every param grip along with the pivot, then expires
/// and performs layout.
/// </summary>
public static class Layout
{
    // Grip-to-grip spacing between bundle stages (micro graph).
    public const float MicroX = 90f;

    public const float MicroY = 22f;

    // Macro spacing between group blocks.
    public const float MacroX = 120f;

    public const float MacroY = 70f;

    public const float GroupPad = 12f;

    public const float GroupTitle = 22f;

    /// <summary>
    /// Description a relay Param carries, so relays can be told apart from
    /// the sub-graph's own params. Relay nicknames end in "_In" or "_Out".
    /// </summary>
    public const string RelayTag = "zalbetro-relay";

    /// <summary>
    /// Per object, the leftmost column (X / 50, rounded) and the topmost Y
    /// of its consumers; orders nodes that have no wires in their group.
    /// </summary>
    private static Dictionary<Guid, (float k, float y)> _consumerKeys = new();

    /// <summary>
    /// Param pivot offsets of a freshly created instance, per component
    /// type; null where no instance could be made.
    /// </summary>
    private static readonly Dictionary<Guid, List<PointF>> FreshOffsets = new();

    /// <summary>
    /// Lay out newly created objects: those that joined an existing group
    /// are laid out with that group, which is then pushed clear of its
    /// neighbours; the rest are laid out as one block beside what they
    /// connect to, pushed clear of anything already on the canvas.
    /// </summary>
    public static string? Place(GH_Document d, List<IGH_DocumentObject> created)
    {
        created = created.Where(o => o is not GH_Group && o.Attributes != null).ToList();
        if (created.Count == 0) return null;

        var newSet = new HashSet<Guid>(created.Select(o => o.InstanceGuid));

        // Pre-existing clusters that received some of the new nodes: park the
        // new nodes beside the cluster, lay it out node-for-node, and keep the
        // cluster's old top-left corner.
        var joined = new HashSet<Guid>();
        foreach (var g in d.Objects.OfType<GH_Group>())
        {
            var members = g.ObjectIDs.Select(id => d.FindObject(id, false))
               .Where(o => o != null && o is not GH_Group && o.Attributes != null).ToList();
            // A group counts as joined only when it holds both existing and new objects; groups
            // made up wholly of new or wholly of old objects are skipped.
            var pre = members.Where(o => !newSet.Contains(o!.InstanceGuid)).ToList();
            var fresh = members.Where(o => newSet.Contains(o!.InstanceGuid)).ToList();
            if (pre.Count == 0 || fresh.Count == 0) continue;

            // The new nodes are parked one MicroX gap to the right of the existing members, at
            // their top edge. They then take part in the layout from there, rather than from
            // wherever they were created.
            var old = Bounds(pre!);
            float x = old.Right + MicroX;
            foreach (var n in fresh) SetPivot(n!, new PointF(x, old.Y));

            Arrange(d, members!, out var arranged);
            // The layout may drift the cluster, so it is shifted back until its top-left matches
            // the old members' top-left corner.
            Shift(members!, old.X - arranged.X, old.Y - arranged.Y);
            // Recorded so that these nodes are not placed a second time as part of the loose
            // block.
            foreach (var n in fresh) joined.Add(n!.InstanceGuid);

            g.ExpireCaches();
            g.Attributes?.ExpireLayout();
            PushAway(d, g, members!);
        }

        var loose = created.Where(o => !joined.Contains(o.InstanceGuid)).ToList();
        if (loose.Count > 0) PlaceBlock(d, loose);

        // Runs last so that any param grips left stretched by the moves above are put back at
        // their fresh offsets.
        RepairBounds(d);
        return null;
    }

    /// <summary>Slide whatever a laid-out cluster lands on down and clear of it.</summary>
    private static void PushAway(GH_Document d, GH_Group g, List<IGH_DocumentObject> members)
    {
        var moved = new HashSet<Guid>(members.Select(m => m.InstanceGuid));
        var queue = new Queue<RectangleF>([Inflate(GroupRect(d, g), 15)]);

        // Capped at 200 passes, so a chain of pushes that keeps finding new overlaps stops rather
        // than running on; any overlap left after the cap stays.
        for (int iter = 0; queue.Count > 0 && iter++ < 200;)
        {
            var hit = queue.Dequeue();
            var others = new List<List<IGH_DocumentObject>>();
            // Starts from everything already moved, so a cluster that has been pushed once is
            // never pushed again in the same run; this is what makes the cascade end.
            var seen = new HashSet<Guid>(moved);

            // Each other group becomes one unit, so its members slide together and keep their
            // internal layout. A member already claimed by an earlier group is not counted twice.
            foreach (var o in d.Objects.OfType<GH_Group>())
            {
                if (o == g) continue;
                var ms = o.ObjectIDs.Select(id => d.FindObject(id, false))
                   .Where(x => x != null && x is not GH_Group && x.Attributes != null
                               && !seen.Contains(x.InstanceGuid))
                   .ToList();
                if (ms.Count == 0) continue;
                foreach (var m in ms) seen.Add(m!.InstanceGuid);
                others.Add(ms!);
            }

            // Objects in no group (or already claimed) are pushed one by one.
            foreach (var o in d.Objects.Where(o =>
                         o is not GH_Group && o.Attributes != null && !seen.Contains(o.InstanceGuid)))
                others.Add([o]);

            foreach (var om in others)
            {
                var r = Inflate(Bounds(om), 16);
                // The unit's box is raised by the title height so a group title above its members
                // is treated as part of the group when testing for overlap.
                r.Y -= GroupTitle;
                if (!r.IntersectsWith(hit)) continue;
                // Moves the unit so its raised top lands 10 units below the obstacle's bottom. For
                // example, hit.Bottom = 300 and r.Y = 250 give a push of 60.
                var push = hit.Bottom + 10 - r.Y;
                Shift(om, 0, push);
                foreach (var x in om) moved.Add(x.InstanceGuid);
                r.Y += push;
                // The pushed unit's new box becomes an obstacle in turn, so whatever it now lands
                // on is pushed as well.
                queue.Enqueue(r);
            }
        }
        // Every group is expired, because any of them may hold an object that was pushed.
        ExpireGroups(d, new HashSet<Guid>(d.Objects.Select(o => o.InstanceGuid)));
    }

    private static string? PlaceBlock(GH_Document d, List<IGH_DocumentObject> moving)
    {
        Arrange(d, moving, out var block);

        var set = new HashSet<Guid>(moving.Select(o => o.InstanceGuid));
        var upstreamRefs = new List<IGH_DocumentObject>();
        var downstreamRefs = new List<IGH_DocumentObject>();

        foreach (var o in moving)
        {
            foreach (var inp in InputsOf(o))
            foreach (var src in inp.Sources)
            {
                var top = Top(src);
                // References are stored per wire, so one outside object can appear several times.
                // Max and Min below give the same result either way.
                if (top != null && !set.Contains(top.InstanceGuid)) upstreamRefs.Add(top);
            }
            foreach (var outp in OutputsOf(o))
            foreach (var r in outp.Recipients)
            {
                var top = Top(r);
                if (top != null && !set.Contains(top.InstanceGuid)) downstreamRefs.Add(top);
            }
        }
        var others = d.Objects.Where(o => !set.Contains(o.InstanceGuid)
                                          && o is not GH_Group && o.Attributes != null).ToList();

        // Right of what feeds the block, else left of what it feeds, else
        // below everything on the canvas.
        PointF anchor;
        // Upstream takes precedence: the block goes MacroX to the right of the rightmost source,
        // level with the highest one.
        if (upstreamRefs.Count > 0)
            anchor = new PointF(upstreamRefs.Max(o => o.Attributes!.Bounds.Right) + MacroX,
                                upstreamRefs.Min(o => o.Attributes!.Bounds.Top));
        else if (downstreamRefs.Count > 0)
            anchor = new PointF(downstreamRefs.Min(o => o.Attributes!.Bounds.Left) - block.Width - MacroX,
                                downstreamRefs.Min(o => o.Attributes!.Bounds.Top));
        else if (others.Count > 0)
        {
            var b = Bounds(others);
            // Leaves 105 units of clearance below the lowest object on the canvas.
            anchor = new PointF(b.Left, b.Bottom + 105);
        }
        else anchor = new PointF(60, 60);

        Shift(moving, anchor.X - block.X, anchor.Y - block.Y);

        var obstacles = others
           .Select(o => Inflate(o.Attributes!.Bounds, 25))
           .ToList();
        // Groups that already hold any moving object are not obstacles, so the block is not pushed
        // out of its own group.
        obstacles.AddRange(d.Objects.OfType<GH_Group>()
           .Where(g => !g.ObjectIDs.Any(set.Contains) && g.ObjectIDs.Count > 0)
           .Select(g => Inflate(GroupRect(d, g), 15)));

        var cur = Bounds(moving);
        cur = Inflate(cur, 16);
        // Raised by the title height, to leave room for a group title above the block.
        cur.Y -= GroupTitle;
        // Each pass pushes the block just below the lowest obstacle it touches, plus 10. It stops
        // when nothing overlaps, or after 400 passes.
        for (int iter = 0; iter < 400; iter++)
        {
            var hits = obstacles.Where(o => o.IntersectsWith(cur)).ToList();
            if (hits.Count == 0) break;
            float push = hits.Max(o => o.Bottom) + 10 - cur.Y;
            cur.Y += push;
            Shift(moving, 0, push);
        }

        // Groups holding the moved objects need their caches reissued.
        ExpireGroups(d, set);
        return null;
    }

    /// <summary>Tidy a selection or group into flow layers.</summary>
    public static string? Tidy(GH_Document d, List<IGH_DocumentObject> scope)
    {
        var objs = scope.Where(o => o is not GH_Group && o.Attributes != null).ToList();
        if (objs.Count == 0) return "nothing to tidy";
        // Runs before the old bounds are measured, so the size reported afterwards is based on
        // repaired components.
        int fixedCount = RepairBounds(d);

        var oldBounds = Bounds(objs);
        Arrange(d, objs, out var block);

        // Keep the selection's old top-left corner, then push the block down
        // until it clears everything outside the selection.
        Shift(objs, oldBounds.X - block.X, oldBounds.Y - block.Y);

        // The clear-of-others pass is skipped when the scope already covers every non-group
        // object, since nothing outside it could be overlapped.
        if (objs.Count < d.Objects.Count(o => o is not GH_Group))
        {
            var set = new HashSet<Guid>(objs.Select(o => o.InstanceGuid));
            var obstacles = d.Objects
               .Where(o => !set.Contains(o.InstanceGuid) && o is not GH_Group && o.Attributes != null)
               .Select(o => Inflate(o.Attributes!.Bounds, 25))
               .ToList();
            var cur = Inflate(Bounds(objs), GroupPad);

            for (int iter = 0; iter < 400; iter++)
            {
                var hits = obstacles.Where(o => o.IntersectsWith(cur)).ToList();
                if (hits.Count == 0) break;
                float push = hits.Max(o => o.Bottom) + 10 - cur.Y;
                cur.Y += push;
                Shift(objs, 0, push);
            }
        }
        ExpireGroups(d, new HashSet<Guid>(objs.Select(o => o.InstanceGuid)));

        var newBounds = Bounds(objs);
        string prefix = fixedCount > 0 ? $"repaired {fixedCount} stretched component(s); " : "";
        return $"{prefix}tidied {objs.Count} objects ({Fmt.N(oldBounds.Width)}x{Fmt.N(oldBounds.Height)} → " +
               $"{Fmt.N(newBounds.Width)}x{Fmt.N(newBounds.Height)} canvas units)";
    }

    // ------------------------------------------------------------ relays

    /// <summary>A free-standing Param that carries the relay tag.</summary>
    public static bool IsRelay(IGH_DocumentObject o) =>
        o is IGH_Param p && o is not IGH_Component && p.Description == RelayTag;

    private static bool IsRelayIn(IGH_DocumentObject o) => IsRelay(o) && o.NickName.EndsWith("_In");

    private static bool IsRelayOut(IGH_DocumentObject o) => IsRelay(o) && o.NickName.EndsWith("_Out");

    /// <summary>
    /// Route every wire that crosses a group edge through a relay Param
    /// inside the group: one "_In" relay per outside source feeding the
    /// group, one "_Out" relay per output feeding outside it. Returns the
    /// number of relays made.
    /// </summary>
    public static int AddRelays(GH_Document d, List<IGH_DocumentObject> scope)
    {
        var groups = d.Objects.OfType<GH_Group>().ToList();
        var owner = new Dictionary<Guid, GH_Group>();
        // Groups are visited largest first, so smaller groups overwrite the entry and each object
        // ends up owned by the smallest group that holds it.
        foreach (var g in groups.OrderByDescending(g => g.ObjectIDs.Count))
        foreach (var id in g.ObjectIDs)
            owner[id] = g;

        int made = 0;

        Guid GroupOf(IGH_DocumentObject? o) =>
            o != null && owner.TryGetValue(o.InstanceGuid, out var g) ? g.InstanceGuid : Guid.Empty;

        IGH_Param MakeRelay(IGH_Param like, string nick, GH_Group? grp, PointF near)
        {
            var relay = RelayFor(like.TypeName);
            relay.NickName = nick;
            relay.Name = nick;
            relay.Description = RelayTag;
            relay.CreateAttributes();
            relay.Attributes.Pivot = near;
            // int.MaxValue as the index appends the relay at the end of the object list.
            d.AddObject(relay, false, int.MaxValue);
            grp?.AddObject(relay.InstanceGuid);
            // The relay is registered at once, so later GroupOf checks treat it as inside the
            // group and do not relay it again.
            if (grp != null) owner[relay.InstanceGuid] = grp;
            made++;
            return relay;
        }

        var ins = new Dictionary<string, IGH_Param>();
        var outs = new Dictionary<string, IGH_Param>();

        foreach (var o in scope.ToList())
        {
            if (IsRelay(o) || o is not IGH_Component c) continue;
            var gid = GroupOf(o);
            if (gid == Guid.Empty) continue;
            var grp = owner[o.InstanceGuid];
            foreach (var inp in c.Params.Input)
            foreach (var src in inp.Sources.ToList())
            {
                var top = Top(src);
                if (top == null || GroupOf(top) == gid) continue;
                // Keyed by group plus source param, so every input in one group fed by the same
                // outside source shares a single "_In" relay.
                string key = $"{gid}_{src.InstanceGuid}";
                if (!ins.TryGetValue(key, out var relay))
                {
                    // A component source is named after its output param; a free-standing param is
                    // named after itself.
                    string name = top is IGH_Component ? src.NickName : top.NickName;
                    // Falls back to the component pivot when the input has no attributes.
                    float y = inp.Attributes?.InputGrip.Y ?? o.Attributes.Pivot.Y;
                    relay = MakeRelay(src, name + "_In", grp,
                        new PointF(o.Attributes.Bounds.Left - MacroX, y));
                    relay.AddSource(src);
                    ins[key] = relay;
                }
                // The direct wire is swapped for one from the relay; the relay itself holds the
                // original source.
                inp.RemoveSource(src);
                inp.AddSource(relay);
            }
        }

        foreach (var o in scope.ToList())
        {
            if (IsRelay(o)) continue;
            var gid = GroupOf(o);
            if (gid == Guid.Empty) continue;
            var grp = owner[o.InstanceGuid];
            foreach (var outp in OutputsOf(o).ToList())
            {
                var targets = outp.Recipients.Where(rc =>
                {
                    var top = Top(rc);
                    // Recipients that are already "_Out" relays are left alone, so a second run
                    // does not stack a relay onto an existing relay.
                    return top != null && GroupOf(top) != gid && !IsRelayOut(top);
                }).ToList();
                if (targets.Count == 0) continue;
                // Keyed by group plus output param: one "_Out" relay per output, whichever outside
                // objects it feeds.
                string key = $"{gid}_{outp.InstanceGuid}";
                if (!outs.TryGetValue(key, out var relay))
                {
                    string name = (o is IGH_Component ? outp.NickName : o.NickName) + "_Out";
                    relay = MakeRelay(outp, name, grp,
                        new PointF(o.Attributes.Bounds.Right + 60, o.Attributes.Pivot.Y));
                    relay.AddSource(outp);
                    outs[key] = relay;
                }
                foreach (var t in targets)
                {
                    t.RemoveSource(outp);
                    t.AddSource(relay);
                }
            }
        }

        foreach (var g in groups) g.ExpireCaches();
        return made;
    }

    /// <summary>
    /// A Params-category param matching the type name, falling back to the
    /// generic Data param; sliders and panels are never used as relays.
    /// </summary>
    private static IGH_Param RelayFor(string typeName)
    {
        var server = Instances.ComponentServer;
        // "Generic Data" is looked up under the name "Data".
        string t = typeName == "Generic Data" ? "Data" : typeName;
        var proxy = server.ObjectProxies.FirstOrDefault(p =>
                        p.Desc.Category == "Params" && p.Desc.Name.Equals(t, StringComparison.OrdinalIgnoreCase)
                                                    && !p.Obsolete)
                    ?? server.ObjectProxies.FirstOrDefault(p =>
                        p.Desc.Category == "Params" && p.Desc.Name.Equals("Data", StringComparison.OrdinalIgnoreCase));
        var param = proxy?.CreateInstance() as IGH_Param;
        // Sliders and panels can match a Params name but are not suitable as relays, so they fall
        // back to the generic object param.
        if (param == null || param is GH_NumberSlider || param is GH_Panel)
            param = new Param_GenericObject();
        return param;
    }

    // ------------------------------------------------------------ micro

    private class Item
    {
        public string Id = "";
        public IGH_DocumentObject? Obj;
        public float W, H, X, Y;
        public int Rank;
        public bool Scribble;
        public RectangleF Rect => new(X, Y, W, H);
    }

    private class Edge
    {
        public string From = "";
        public string To = "";
        public int FromPort, ToPort;
    }

    /// <summary>Where things point, for ordering: first consumer's column then Y.</summary>
    private static (float k, float y) ConsumerKey(Item i)
    {
        if (i.Obj == null || !_consumerKeys.TryGetValue(i.Obj.InstanceGuid, out var k)) return (float.MaxValue, i.Y);
        return k;
    }

    private static void SnapshotConsumers(List<IGH_DocumentObject> objs)
    {
        // Replaced on every Arrange, so ordering in Layer always reflects the objects being
        // arranged now.
        _consumerKeys = new Dictionary<Guid, (float, float)>();
        foreach (var o in objs)
        {
            var recips = OutputsOf(o)
               .SelectMany(p => p.Recipients)
               .Select(r => r.Attributes)
               .Where(a => a != null)
               .ToList();
            if (recips.Count == 0) continue;
            _consumerKeys[o.InstanceGuid] = (
                recips.Min(a => (float)Math.Round(a!.Bounds.X / 50)),
                recips.Min(a => a!.Bounds.Y));
        }
    }

    private static void Arrange(GH_Document d, List<IGH_DocumentObject> objs, out RectangleF block)
    {
        var set = new HashSet<Guid>(objs.Select(o => o.InstanceGuid));
        foreach (var o in objs)
        {
            // Layout is refreshed first, so the bounds read below are current.
            o.Attributes.ExpireLayout();
            o.Attributes.PerformLayout();
        }

        SnapshotConsumers(objs);
        var edges = Edges(objs, set);

        // Each object belongs to the smallest group holding it; objects in
        // no group stand alone. Groups are laid out inside first, then moved
        // as blocks.
        var groups = d.Objects.OfType<GH_Group>()
           .Where(g => g.ObjectIDs.Any(set.Contains))
           .OrderBy(g => g.ObjectIDs.Count).ToList();
        var ownerOf = new Dictionary<Guid, string>();
        foreach (var g in groups)
        foreach (var id in g.ObjectIDs)
            if (set.Contains(id) && !ownerOf.ContainsKey(id)) ownerOf[id] = "G" + g.InstanceGuid;

        var units = new List<Item>();
        var loc = new Dictionary<Guid, PointF>();
        var unitOf = new Dictionary<Guid, string>();

        // The keys "G"+group and "S"+object keep grouped and standalone units distinct from each
        // other.
        foreach (var unit in objs.GroupBy(o => ownerOf.TryGetValue(o.InstanceGuid, out var c) ? c : "S" + o.InstanceGuid))
        {
            var ms = unit.ToList();
            var items = ms.Select(o => new Item
            {
                Id = o.InstanceGuid.ToString(), Obj = o,
                W = o.Attributes.Bounds.Width, H = o.Attributes.Bounds.Height,
                X = o.Attributes.Bounds.X, Y = o.Attributes.Bounds.Y,
                Scribble = o is GH_Scribble,
            }).ToList();

            // A single-object unit needs no inner layout.
            if (ms.Count > 1)
            {
                var ids = new HashSet<string>(items.Select(i => i.Id));
                Layer(items, edges.Where(e => ids.Contains(e.From) && ids.Contains(e.To)).ToList(),
                    MicroX, MicroY, micro: true);
            }

            var span = Bounds(ms);
            bool g = unit.Key.StartsWith("G");
            // Groups reserve GroupPad on each side, and GroupTitle+GroupPad above their members,
            // so the macro block is the size of the drawn group.
            float pw = g ? GroupPad : 0, th = g ? GroupTitle + GroupPad : 0;
            foreach (var o in ms)
            {
                // The offset of each object inside its unit is stored relative to the unit's box,
                // so it can be replayed after the unit is moved.
                loc[o.InstanceGuid] = new PointF(
                    o.Attributes.Pivot.X - span.X + pw, o.Attributes.Pivot.Y - span.Y + th);
                unitOf[o.InstanceGuid] = unit.Key;
            }
            units.Add(new Item
            {
                Id = unit.Key,
                W = span.Width + 2 * pw,
                H = span.Height + th + (g ? GroupPad : 0),
                X = span.X, Y = span.Y,
            });
        }

        var unitEdges = new List<Edge>();
        foreach (var e in edges)
        {
            var cf = unitOf[Guid.Parse(e.From)]; var ct = unitOf[Guid.Parse(e.To)];
            // Wires inside a unit are dropped; only wires between units drive the macro layout.
            if (cf != ct) unitEdges.Add(new Edge { From = cf, To = ct, FromPort = e.FromPort, ToPort = e.ToPort });
        }

        Layer(units, unitEdges, MacroX, MacroY, micro: false);

        var byUnit = units.ToDictionary(i => i.Id);
        foreach (var o in objs)
        {
            var c = byUnit[unitOf[o.InstanceGuid]];
            var l = loc[o.InstanceGuid];
            SetPivot(o, new PointF(c.X + l.X, c.Y + l.Y));
        }
        block = Bounds(objs);
    }

    /// <summary>
    /// One backward longest-path pass. Sinks take rank 0; everything else
    /// sits one rank further from the objects it feeds. The deepest rank is
    /// the leftmost column. Each node lines up with the points its consumers
    /// read it at (grip to grip in micro mode, centres in macro mode), then
    /// sinks line up with what feeds them. Unwired nodes are stacked in
    /// consumer order, and scribbles stack above their nearest node's column.
    /// </summary>
    private static void Layer(List<Item> items, List<Edge> edgesIn, float xGap, float yGap, bool micro)
    {
        var std = items.Where(i => !i.Scribble).ToList();
        var scr = items.Where(i => i.Scribble).ToList();
        // When every item is a scribble, the scribbles are laid out as ordinary nodes.
        if (std.Count == 0) { std = scr; scr = []; }
        var ids = new HashSet<string>(std.Select(i => i.Id));
        var edges = BreakCycles(std.Select(i => i.Id).ToList(),
            edgesIn.Where(e => ids.Contains(e.From) && ids.Contains(e.To)).ToList());
        var byId = std.ToDictionary(i => i.Id);
        // Each scribble follows the column of the node nearest to it.
        var scrTo = scr.ToDictionary(s => s, s => std
           .OrderBy(i => Sq(i.X - s.X) + Sq(i.Y - s.Y)).FirstOrDefault());

        foreach (var i in std) i.Rank = 0;
        // Longest-path relaxation. Because cycles have been removed, the ranks settle within node
        // count plus two passes.
        for (int pass = 0; pass < std.Count + 2; pass++)
        {
            bool changed = false;
            foreach (var e in edges)
                if (byId[e.From].Rank < byId[e.To].Rank + 1)
                {
                    byId[e.From].Rank = byId[e.To].Rank + 1;
                    changed = true;
                }
            if (!changed) break;
        }

        // Micro columns keep flow direction even with no wires between them:
        // relay-ins lead the block, relay-outs trail it, whatever the Y.
        if (micro)
        {
            // Relay-ins go one rank deeper than the deepest node, so they become the leftmost
            // column. Relay-outs go to rank -1, which is then shifted back to 0, so they become
            // the rightmost column.
            int maxR = std.Max(i => i.Rank), minR = 0;
            foreach (var i in std)
            {
                if (i.Obj != null && IsRelayIn(i.Obj)) i.Rank = maxR + 1;
                else if (i.Obj != null && IsRelayOut(i.Obj)) i.Rank = minR - 1;
            }
            int shift = std.Min(i => i.Rank);
            if (shift < 0) foreach (var i in std) i.Rank -= shift;
        }

        int deepest = std.Max(i => i.Rank);
        var xOf = new Dictionary<int, float>();
        float x = std.Min(i => i.X);
        // Columns are filled from the deepest rank, starting at the leftmost original X. Each
        // column is as wide as its widest item, plus xGap.
        for (int r = deepest; r >= 0; r--)
        {
            var col = std.Where(i => i.Rank == r).ToList();
            if (col.Count == 0) continue;
            xOf[r] = x;
            x += col.Max(i => i.W) + xGap;
        }

        // The original top is kept, so the block can be moved back to it after alignment.
        float y = std.Min(i => i.Y);
        // Rank 0 is placed first, so every node's consumers already have their final Y when the
        // node is aligned to them.
        for (int r = 0; r <= deepest; r++)
        {
            var col = std.Where(i => i.Rank == r).ToList();
            if (col.Count == 0) continue;
            foreach (var it in col)
            {
                var outs = edges.Where(e => e.From == it.Id).ToList();
                float want = it.Y;
                if (outs.Count > 0)
                    // Line the node's first output up with the average of
                    // the points its consumers read it at.
                    want = outs.Average(e => InY(byId[e.To], e.ToPort, micro))
                           - OutOffset(it, outs[0].FromPort, micro);
                Move(it, xOf[r], want, micro);
            }
            Resolve(col, yGap, micro);
        }

        // Sinks line their first input up with the average of the points
        // their sources write from.
        var sinks = std.Where(i => i.Rank == 0).ToList();
        foreach (var it in sinks)
        {
            var ins = edges.Where(e => e.To == it.Id).ToList();
            if (ins.Count == 0) continue;
            float want = ins.Average(e => OutY(byId[e.From], e.FromPort, micro))
                         - InOffset(it, ins[0].ToPort, micro);
            Move(it, it.X, want, micro);
        }
        Resolve(sinks, yGap, micro);

        // Nodes without wires are stacked in consumer order, then overlaps
        // are cleared column by column.
        var loose = std.Where(i => !edges.Any(e => e.From == i.Id || e.To == i.Id))
           .OrderBy(ConsumerKey).ThenBy(i => i.Y).ToList();
        if (loose.Count > 1)
        {
            float ly = loose[0].Y;
            foreach (var i in loose)
            {
                Move(i, i.X, ly, micro);
                ly = i.Y + i.H + yGap;
            }
            // Columns are first cleared without the loose nodes, then cleared again with them, so
            // that wired nodes keep their alignment ahead of the stacked loose ones.
            foreach (var rk in std.Where(i => !loose.Contains(i)).GroupBy(i => i.Rank))
                Resolve(rk.ToList(), yGap, micro);
            foreach (var rk in std.GroupBy(i => i.Rank))
                Resolve(rk.ToList(), yGap, micro);
        }

        // Move the block back so its top sits where the topmost node started.
        float newTop = std.Min(i => i.Y);
        // This shifts the block so its top returns to y.
        foreach (var i in std) Move(i, i.X, i.Y - newTop + y, micro);

        // Scribbles stack upward, above the top of their column.
        foreach (var grp in scr.GroupBy(s => scrTo[s]?.Rank ?? 0))
        {
            var col = std.Where(i => i.Rank == grp.Key).ToList();
            // ty starts at the column top and decreases, so scribbles stack upward, with GroupPad
            // between them.
            float ty = col.Count > 0 ? col.Min(i => i.Y) : y;
            float tx = xOf.TryGetValue(grp.Key, out var cx) ? cx : std.Min(i => i.X);
            foreach (var s in grp.OrderByDescending(i => i.Y))
            {
                ty -= s.H + GroupPad;
                Move(s, tx, ty, micro);
            }
        }
    }

    /// <summary>Where an edge leaves its source, relative to the source's top.</summary>
    private static float OutOffset(Item s, int port, bool micro)
    {
        return OutY(s, port, micro) - s.Y;
    }

    /// <summary>Where an edge enters its target, relative to the target's top.</summary>
    private static float InOffset(Item t, int port, bool micro)
    {
        return InY(t, port, micro) - t.Y;
    }

    private static float InY(Item t, int port, bool micro)
    {
        // Macro mode and objects other than documents use the item's centre.
        if (!micro || t.Obj == null) return t.Y + t.H / 2;
        if (t.Obj is IGH_Component c && port >= 0 && port < c.Params.Input.Count
                                     && c.Params.Input[port].Attributes != null)
            return c.Params.Input[port].Attributes.InputGrip.Y;
        return t.Y + t.H / 2;
    }

    private static float OutY(Item s, int port, bool micro)
    {
        if (!micro || s.Obj == null) return s.Y + s.H / 2;
        if (s.Obj is IGH_Component c && port >= 0 && port < c.Params.Output.Count
                                     && c.Params.Output[port].Attributes != null)
            return c.Params.Output[port].Attributes.OutputGrip.Y;
        return s.Y + s.H / 2;
    }

    private static float Sq(float v) => v * v;

    /// <summary>
    /// Push each item of a column down below the one above it where they overlap.
    /// </summary>
    private static void Resolve(List<Item> col, float gap, bool micro)
    {
        // Sorting by Y keeps the items' order in the column. Only downward moves are made, so a
        // push can cascade down the column.
        col.Sort((a, b) => a.Y.CompareTo(b.Y));
        for (int i = 1; i < col.Count; i++)
        {
            var a = col[i - 1];
            var b = col[i];
            float limit = a.Y + a.H + gap;
            if (b.Y < limit) Move(b, b.X, limit, micro);
        }
    }

    private static void Move(Item i, float x, float y, bool micro)
    {
        i.X = x;
        i.Y = y;
        // In macro mode only the item's numbers change; real objects are moved later, through the
        // stored offsets.
        if (!micro || i.Obj == null) return;
        var a = i.Obj.Attributes.Bounds;
        var p = i.Obj.Attributes.Pivot;
        // The pivot is moved by the change in the bounds' corner, because pivot and bounds corner
        // differ.
        SetPivot(i.Obj, new PointF(p.X + (x - a.X), p.Y + (y - a.Y)));
        // Values are read back after layout, since bounds can change size once the pivot moves.
        var r = i.Obj.Attributes.Bounds;
        i.W = r.Width;
        i.H = r.Height;
        i.X = r.X;
        i.Y = r.Y;
    }

    /// <summary>
    /// Union of the objects' bounds; empty when none has attributes.
    /// </summary>
    public static RectangleF Bounds(IEnumerable<IGH_DocumentObject> objs)
    {
        RectangleF u = RectangleF.Empty;
        bool first = true;
        foreach (var o in objs)
            if (o.Attributes != null)
            {
                var b = o.Attributes.Bounds;
                u = first ? b : RectangleF.Union(u, b);
                first = false;
            }
        return u;
    }

    /// <summary>
    /// A group's box, falling back to its members' (saved caches are empty).
    /// </summary>
    public static RectangleF GroupRect(GH_Document d, GH_Group g)
    {
        g.Attributes?.ExpireLayout();
        g.Attributes?.PerformLayout();
        var r = g.Attributes?.Bounds ?? RectangleF.Empty;
        // Width 1 or less means the cache is empty, so the members' bounds plus padding are used
        // instead.
        if (r.Width > 1) return r;
        return Inflate(Bounds(g.ObjectIDs.Select(id => d.FindObject(id, false)).Where(o => o != null)!),
                       GroupPad);
    }

    /// <summary>
    /// Give every component param linked attributes parented to its own
    /// component. Returns the number of components relinked.
    /// </summary>
    public static int RelinkParams(GH_Document d)
    {
        int n = 0;
        foreach (var c in d.Objects.OfType<IGH_Component>())
        {
            var a = c.Attributes;
            if (a == null) continue;
            bool dirty = false;
            foreach (var p in c.Params.Input.Concat<IGH_Param>(c.Params.Output))
                if (p.Attributes == null || p.Attributes.Parent != a)
                {
                    p.Attributes = new GH_LinkedParamAttributes(p, a);
                    dirty = true;
                }
            if (dirty)
            {
                a.ExpireLayout();
                a.PerformLayout();
                n++;
            }
        }
        return n;
    }

    /// <summary>
    /// Relink params, then put each component's param pivots back at the
    /// offsets a freshly created instance of the same component gets, where
    /// any has drifted more than 3 units. Returns the number of components
    /// relinked or repaired.
    /// </summary>
    public static int RepairBounds(GH_Document d)
    {
        int n = RelinkParams(d);
        foreach (var comp in d.Objects.OfType<IGH_Component>())
        {
            var a = comp.Attributes;
            if (a == null) continue;
            // The offsets of a fresh instance are cached per component type, and a null result is
            // cached as well, so types that fail to build are not attempted again.
            if (!FreshOffsets.TryGetValue(comp.ComponentGuid, out var expected))
            {
                expected = null;
                try
                {
                    var fresh = Instances.ComponentServer.EmitObjectProxy(comp.ComponentGuid)
                                ?.CreateInstance() as IGH_Component;
                    if (fresh != null)
                    {
                        if (fresh.Attributes == null) fresh.CreateAttributes();
                        // Laying out the fresh instance at the origin gives each param's pivot as
                        // an offset from the component pivot.
                        fresh.Attributes.Pivot = PointF.Empty;
                        fresh.Attributes.PerformLayout();
                        expected = fresh.Params.Input.Concat<IGH_Param>(fresh.Params.Output)
                                        .Select(p => p.Attributes?.Pivot
                                                     ?? PointF.Empty)
                                        .ToList();
                    }
                }
                catch
                {
                    // Leave expected null: no fresh offsets for this component.
                }
                FreshOffsets[comp.ComponentGuid] = expected!;
            }

            var prms = comp.Params.Input.Concat<IGH_Param>(comp.Params.Output).ToList();
            // The layout is skipped if the param count differs from the fresh instance, for
            // example when params have been added or removed.
            if (expected == null || expected.Count != prms.Count) continue;

            bool drifted = false;
            for (int i = 0; i < prms.Count; i++)
            {
                var attrs = prms[i].Attributes;
                if (attrs == null) continue;
                float dx = attrs.Pivot.X - a.Pivot.X;
                float dy = attrs.Pivot.Y - a.Pivot.Y;
                // A 3-unit tolerance ignores rounding; a single param beyond it marks the
                // component as drifted.
                if (Math.Abs(dx - expected[i].X) > 3 || Math.Abs(dy - expected[i].Y) > 3)
                {
                    drifted = true;
                    break;
                }
            }
            if (!drifted) continue;

            for (int i = 0; i < prms.Count; i++)
            {
                var attrs = prms[i].Attributes;
                if (attrs == null) continue;
                var tgt = new PointF(a.Pivot.X + expected[i].X, a.Pivot.Y + expected[i].Y);
                float dx = tgt.X - attrs.Pivot.X;
                float dy = tgt.Y - attrs.Pivot.Y;
                attrs.Pivot = tgt;
                var r = attrs.Bounds;
                // Bounds are moved together with the pivot, so the grips and hit areas follow it.
                r.Offset(dx, dy);
                attrs.Bounds = r;
            }
            a.ExpireLayout();
            a.PerformLayout();
            n++;
        }
        return n;
    }

    /// <summary>
    /// Component params carry their position in their own attributes, so a
    /// component moved alone would leave them behind: they are shifted by the
    /// same amount as the pivot.
    /// </summary>
    public static void SetPivot(IGH_DocumentObject o, PointF target)
    {
        var a = o.Attributes;
        float dx = target.X - a.Pivot.X, dy = target.Y - a.Pivot.Y;
        // Changes of 0.01 or less leave the params alone, though the pivot is still set and the
        // layout performed.
        if (o is IGH_Component c && (Math.Abs(dx) > 0.01f || Math.Abs(dy) > 0.01f))
            foreach (var p in c.Params.Input.Concat<IGH_Param>(c.Params.Output))
            {
                var pa = p.Attributes;
                if (pa == null) continue;
                pa.Pivot = new PointF(pa.Pivot.X + dx, pa.Pivot.Y + dy);
                var b = pa.Bounds;
                b.Offset(dx, dy);
                pa.Bounds = b;
            }
        a.Pivot = target;
        a.ExpireLayout();
        a.PerformLayout();
    }

    /// <summary>
    /// A component's input params, or a free-standing param itself.
    /// </summary>
    private static IEnumerable<IGH_Param> InputsOf(IGH_DocumentObject o)
    {
        if (o is IGH_Component c) return c.Params.Input;
        return o is IGH_Param p ? [p] : [];
    }

    private static IEnumerable<IGH_Param> OutputsOf(IGH_DocumentObject o)
    {
        if (o is IGH_Component c) return c.Params.Output;
        return o is IGH_Param p ? [p] : [];
    }

    /// <summary>
    /// The top-level canvas object a param belongs to.
    /// </summary>
    private static IGH_DocumentObject? Top(IGH_Param? p) => p?.Attributes?.GetTopLevel?.DocObject;

    /// <summary>
    /// Wires between the given objects, read from each input's sources,
    /// with the source's output index and the target's input index.
    /// </summary>
    private static List<Edge> Edges(List<IGH_DocumentObject> objs, HashSet<Guid> set)
    {
        var es = new List<Edge>();
        foreach (var o in objs)
        {
            var inputs = InputsOf(o).ToList();
            for (int slot = 0; slot < inputs.Count; slot++)
                foreach (var src in inputs[slot].Sources)
                {
                    var top = Top(src);
                    // Self-wires and wires from outside the set are dropped. Because edges are
                    // read from inputs, each wire appears exactly once.
                    if (top == null || !set.Contains(top.InstanceGuid) || top == o) continue;
                    int from = top is IGH_Component ti
                        ? Math.Max(0, ti.Params.Output.IndexOf(src))
                        : 0;
                    es.Add(new Edge
                    {
                        From = top.InstanceGuid.ToString(), To = o.InstanceGuid.ToString(),
                        FromPort = from, ToPort = o is IGH_Component ? slot : 0,
                    });
                }
        }
        return es;
    }

    /// <summary>Drop the back edges a depth-first walk finds.</summary>
    private static List<Edge> BreakCycles(List<string> nodes, List<Edge> edges)
    {
        var adj = nodes.ToDictionary(n => n, _ => new List<Edge>());
        foreach (var e in edges) adj[e.From].Add(e);
        var visited = new HashSet<string>();
        var onStack = new HashSet<string>();
        var back = new HashSet<Edge>();
        void Dfs(string u)
        {
            onStack.Add(u);
            foreach (var e in adj[u])
            {
                // A back edge goes to a node still on the stack; removing only those edges leaves
                // the graph acyclic.
                if (onStack.Contains(e.To)) back.Add(e);
                else if (!visited.Contains(e.To)) Dfs(e.To);
            }
            onStack.Remove(u);
            visited.Add(u);
        }
        foreach (var n in nodes)
            if (!visited.Contains(n)) Dfs(n);
        return edges.Where(e => !back.Contains(e)).ToList();
    }

    /// <summary>Expire the caches and layout of groups holding any moved object.</summary>
    private static void ExpireGroups(GH_Document d, HashSet<Guid> moved)
    {
        foreach (var g in d.Objects.OfType<GH_Group>())
            if (g.ObjectIDs.Any(moved.Contains))
            {
                g.ExpireCaches();
                g.Attributes?.ExpireLayout();
            }
    }

    private static RectangleF Inflate(RectangleF r, float v)
    {
        r.Inflate(v, v);
        return r;
    }

    private static void Shift(List<IGH_DocumentObject> objs, float dx, float dy)
    {
        // Movements below 0.01 in both axes are skipped.
        if (Math.Abs(dx) < 0.01 && Math.Abs(dy) < 0.01) return;
        foreach (var o in objs)
        {
            var p = o.Attributes.Pivot;
            SetPivot(o, new PointF(p.X + dx, p.Y + dy));
        }
    }
}
