/*
 * Arranges a group of Grasshopper nodes into columns that follow the direction of data flow, then
 * moves newly spawned objects as one block onto free canvas space. RunGripLogic works in one of
 * two modes. With a null tracker it edits only the LayoutItem pivots and sizes. Otherwise it moves
 * the live document objects held in the tracker and copies their final pivots back into the items.
 * ApplyFinalPlacement uses MatchId to find the existing object a new block connects to.
 * DeleteNodes and BreakCycles are standalone helpers for removing objects and for removing wires
 * that close cycles.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using Newtonsoft.Json;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino.Geometry;
using Rhino.UI;
using Rhino;
using Grasshopper;

namespace zalbetro
{
    public static partial class PluginWebSocketService
    {
        /// <summary>
        /// Ranks items by data flow, places each rank as a column, aligns each node's output grip
        /// with the input it feeds, then pushes overlapping nodes apart. When tracker is not null,
        /// every item Id must be a key in it, because objects are looked up by indexer with no
        /// check. Scribbles are stacked above the column of their nearest functional node.
        /// </summary>
        private static void RunGripLogic(List<LayoutItem> items, List<Wire> wires, float startX, float startY, Dictionary<string, IGH_DocumentObject> tracker)
        {
            if (items.Count == 0) return;
            bool isMacro = (tracker == null);
            // Macro layouts use larger vertical gaps and narrower column gaps than document
            // layouts.
            float vertBuffer = isMacro ? 150f : 20f;
            float horzBuffer = isMacro ? 120f : 150f;

            List<LayoutItem> functional = items.Where(i => !i.IsScribble).ToList();
            List<LayoutItem> scribbles = items.Where(i => i.IsScribble).ToList();
            // When every item is a scribble, they are laid out as ordinary nodes and no scribble
            // stacking happens.
            if (functional.Count == 0) { functional = scribbles; scribbles = new List<LayoutItem>(); }

            // Find closest functional for scribbles
            Dictionary<string, string> scribbleToFuncMap = new Dictionary<string, string>();
            foreach (var s in scribbles)
            {
                string bestFunc = null;
                double minDist = double.MaxValue;
                foreach (var f in functional)
                {
                    // Squared distance is enough to pick the minimum. On a tie the first
                    // functional item in list order wins.
                    double d = Math.Pow(s.Pivot.X - f.Pivot.X, 2) + Math.Pow(s.Pivot.Y - f.Pivot.Y, 2);
                    if (d < minDist) { minDist = d; bestFunc = f.Id; }
                }
                if (bestFunc != null) scribbleToFuncMap[s.Id] = bestFunc;
            }

            // Constraint-based ranking (net flow direction)
            Dictionary<string, int> ranks = new Dictionary<string, int>();
            foreach (var f in functional) ranks[f.Id] = 0;

            // Relaxation: each wire lifts its source to one rank above its target, so sources get
            // higher ranks. Example: with A→B and B→C, A becomes 1 and B becomes 1 on the first
            // pass, then A becomes 2 on the second, giving C=0, B=1, A=2. With cycles the ranks
            // keep climbing, and the fixed pass count and the under-100 guard bound that.
            for(int iter=0; iter < functional.Count + 5; iter++)
            {
                foreach (var w in wires)
                {
                    if (ranks.ContainsKey(w.from) && ranks.ContainsKey(w.to))
                    {
                        if (ranks[w.from] <= ranks[w.to] && ranks[w.from] < 100)
                        {
                            ranks[w.from] = ranks[w.to] + 1;
                        }
                    }
                }
            }

            // Lock inputs left and outputs right
            int maxFlowRank = ranks.Count > 0 ? ranks.Values.Max() : 0;
            int minFlowRank = ranks.Count > 0 ? ranks.Values.Min() : 0;

            foreach (var f in functional)
            {
                // Only in document mode: loose parameters, not components, whose NickName ends in
                // "_In" get a rank above every flow rank and so form the leftmost column. Those
                // ending in "_Out" get a rank below all others and form the rightmost column.
                if (tracker != null && tracker.ContainsKey(f.Id))
                {
                    var docObj = tracker[f.Id] as IGH_Param;
                    if (docObj != null && !(tracker[f.Id] is IGH_Component))
                    {
                        if (docObj.NickName.EndsWith("_In")) ranks[f.Id] = maxFlowRank + 1;
                        else if (docObj.NickName.EndsWith("_Out")) ranks[f.Id] = minFlowRank - 1;
                    }
                }
            }

            // Recomputed because the pinned parameters may have widened the range.
            int maxRank = ranks.Count > 0 ? ranks.Values.Max() : 0;
            int minRank = ranks.Count > 0 ? ranks.Values.Min() : 0;

            // Place ranks horizontally
            Dictionary<int, float> rankX = new Dictionary<int, float>();
            float currentX = startX;
            // Columns run from the highest rank to the lowest, so sources sit left of what they
            // feed. Each column is as wide as its widest node plus horzBuffer, and empty ranks
            // take no space. Example: startX 0, widths 80 and 120 in the top rank, buffer 150:
            // that column is at 0 and the next at 270.
            for (int r = maxRank; r >= minRank; r--)
            {
                List<LayoutItem> rankNodes = functional.Where(n => ranks[n.Id] == r).ToList();
                if (rankNodes.Count == 0) continue;

                rankX[r] = currentX;
                float maxW = 0;
                foreach (var n in rankNodes)
                {
                    float w = isMacro ? n.Width : tracker[n.Id].Attributes.Bounds.Width;
                    if (w > maxW) maxW = w;
                }
                currentX += maxW + horzBuffer;
            }

            // Place Y vertically
            for (int r = minRank; r <= maxRank; r++)
            {
                List<LayoutItem> rankNodes = functional.Where(n => ranks[n.Id] == r).ToList();
                if (rankNodes.Count == 0) continue;

                float rx = rankX[r];
                
                foreach (var item in rankNodes)
                {
                    if (!isMacro)
                    {
                        var docObj = tracker[item.Id];
                        // Layout is refreshed so the pivot and grips read below reflect current
                        // geometry.
                        docObj.Attributes.ExpireLayout();
                        docObj.Attributes.PerformLayout(); // compute correct W/H before placing Y
                    }

                    float y = isMacro ? item.Pivot.Y : tracker[item.Id].Attributes.Pivot.Y;
                    // Only wires whose target belongs to this layout count. They are ordered by
                    // source port, so index 0 is the lowest output port.
                    var outgoingWires = wires.Where(w => w.from == item.Id && (isMacro ? items.Any(x => x.Id == w.to) : tracker.ContainsKey(w.to))).OrderBy(w => w.fromPort).ToList();
                    
                    if (outgoingWires.Count > 0)
                    {
                        // Only the wire from the lowest output port to a node of this layout steers
                        // the node. Any other outgoing wires are ignored for alignment.
                        var wire = outgoingWires[0];
                        float targetGripY = 0f;

                        if (isMacro) {
                            var toItem = items.FirstOrDefault(x => x.Id == wire.to);
                            if (toItem != null) targetGripY = toItem.Pivot.Y;
                        } else {
                            var targetObj = tracker[wire.to];
                            targetGripY = targetObj.Attributes.Pivot.Y;
                            // Target Y is the grip of the specific input parameter when the target
                            // is a component with that port. For a slider it is the vertical
                            // center; otherwise it is the target's pivot Y.
                            if (targetObj is IGH_Component tgt && wire.toPort < tgt.Params.Input.Count) {
                                var inParam = tgt.Params.Input[wire.toPort];
                                if (inParam.Attributes != null) targetGripY = inParam.Attributes.InputGrip.Y;
                            } else if (targetObj is GH_NumberSlider slider) {
                                targetGripY = slider.Attributes.Bounds.Top + (slider.Attributes.Bounds.Height * 0.5f);
                            }
                        }

                        // Current relative output grip offset from pivot (Center-Left origin)
                        float outputGripYOffset = 0f;
                        // The pivot is offset so that the output grip, not the pivot, lines up
                        // with the target: y = targetGripY − offset. Example: a target grip at 300
                        // and an output grip 12 below the pivot give a pivot Y of 288. In macro
                        // mode the grip is taken at half the item height.
                        if (!isMacro)
                        {
                            var comp = tracker[item.Id] as IGH_Component;
                            if (comp != null && wire.fromPort < comp.Params.Output.Count) {
                                var outParam = comp.Params.Output[wire.fromPort];
                                if (outParam.Attributes != null) outputGripYOffset = outParam.Attributes.OutputGrip.Y - comp.Attributes.Pivot.Y;
                            } else if (tracker[item.Id] is GH_NumberSlider) {
                                outputGripYOffset = tracker[item.Id].Attributes.Bounds.Height * 0.5f;
                            }
                        } else {
                            outputGripYOffset = item.Height * 0.5f;
                        }

                        y = targetGripY - outputGripYOffset;
                    }

                    // IdealY keeps the aligned position before the overlap pass moves the node.
                    item.IdealY = y;
                    if (isMacro) item.Pivot = new PointF(rx, y); 
                    else {
                        var docObj = tracker[item.Id];
                        docObj.Attributes.Pivot = new PointF(rx, y);
                        docObj.Attributes.ExpireLayout();
                        docObj.Attributes.PerformLayout();  // settle actual W/H
                    }
                }

                // Sort by ideal Y ascending
                rankNodes.Sort((a, b) => a.IdealY.CompareTo(b.IdealY));

                // Gravity solver using active bounds
                bool changed = true;
                int iterations = 0;
                // The quadratic cap bounds the restarts, since each pass fixes only one pair.
                int maxIter = rankNodes.Count * rankNodes.Count + 5;
                // Nodes are only pushed down, never up, so each stays at or below its aligned Y.
                // Each pass re-sorts by current top, moves the first pair that is too close, and
                // restarts. The loop ends when a full pass moves nothing or maxIter is reached.
                while (changed && iterations < maxIter)
                {
                    changed = false;
                    iterations++;
                    rankNodes.Sort((a, b) => {
                        float aTop = isMacro ? a.Pivot.Y : tracker[a.Id].Attributes.Bounds.Top;
                        float bTop = isMacro ? b.Pivot.Y : tracker[b.Id].Attributes.Bounds.Top;
                        return aTop.CompareTo(bTop);
                    });

                    for (int i = 0; i < rankNodes.Count - 1; i++)
                    {
                        LayoutItem top = rankNodes[i];
                        LayoutItem bottom = rankNodes[i + 1];
                        
                        // In macro mode the pivot is treated as the top-left corner of the item's
                        // box.
                        RectangleF topB = isMacro ? new RectangleF(top.Pivot.X, top.Pivot.Y, top.Width, top.Height) : tracker[top.Id].Attributes.Bounds;
                        RectangleF bottomB = isMacro ? new RectangleF(bottom.Pivot.X, bottom.Pivot.Y, bottom.Width, bottom.Height) : tracker[bottom.Id].Attributes.Bounds;

                        // Example: top bottom at 100, next top at 110, buffer 20. Since 110 <
                        // 119.9, shift = 100 + 20 − 110 = 10, and the next top moves to 120. The
                        // 0.1 tolerance stops tiny float gaps from triggering more moves.
                        if (bottomB.Top < topB.Bottom + vertBuffer - 0.1f)
                        {
                            // Shift bottom node down to eliminate overlap
                            float shift = topB.Bottom + vertBuffer - bottomB.Top;
                            if (isMacro) bottom.Pivot = new PointF(rx, bottom.Pivot.Y + shift);
                            else
                            {
                                var docObj = tracker[bottom.Id];
                                docObj.Attributes.Pivot = new PointF(rx, docObj.Attributes.Pivot.Y + shift);
                                docObj.Attributes.ExpireLayout();
                                docObj.Attributes.PerformLayout(); // settle W/H after shift
                            }
                            changed = true;
                            break; // restart pass because the order may have changed
                        }
                    }
                }
            }

            // Overlap Resolution for Scribbles
            Dictionary<int, List<LayoutItem>> scribblesByRank = new Dictionary<int, List<LayoutItem>>();
            foreach (var s in scribbles)
            {
                string closest;
                // Each scribble follows the rank of its nearest functional node. A scribble with
                // no mapping is not moved.
                if (scribbleToFuncMap.TryGetValue(s.Id, out closest) && ranks.ContainsKey(closest))
                {
                    int r = ranks[closest];
                    if (!scribblesByRank.ContainsKey(r)) scribblesByRank[r] = new List<LayoutItem>();
                    scribblesByRank[r].Add(s);
                }
            }

            foreach (var kvp in scribblesByRank)
            {
                int r = kvp.Key;
                // Sorting by descending Y and stacking upward keeps the scribbles' vertical order:
                // the lowest one ends nearest the nodes.
                List<LayoutItem> sList = kvp.Value.OrderByDescending(s => s.Pivot.Y).ToList();
                List<LayoutItem> funcRankNodes = functional.Where(n => ranks[n.Id] == r).ToList();
                
                // Without functional nodes in the rank, stacking starts from startY.
                float funcTopY = startY;
                if (funcRankNodes.Count > 0)
                {
                    funcTopY = isMacro ? funcRankNodes.Min(n => n.Pivot.Y) : funcRankNodes.Min(n => tracker[n.Id].Attributes.Bounds.Top);
                }

                // A rank with no column position falls back to startX.
                float sx = rankX.ContainsKey(r) ? rankX[r] : startX;
                float sy = funcTopY;

                // Place bottom to top
                foreach (var s in sList)
                {
                    float h = s.Height;
                    if (!isMacro) 
                    {
                        var docObj = tracker[s.Id];
                        docObj.Attributes.ExpireLayout();
                        docObj.Attributes.PerformLayout(); // compute correct H before stacking
                        h = docObj.Attributes.Bounds.Height;
                        // A near-zero measured height is replaced by 30, so stacked scribbles
                        // never sit on top of each other.
                        if (h < 1f) h = 30f;
                    }
                    float vertSpace = 15f;
                    // Each scribble's pivot goes h + 15 above the previous one. Example: column
                    // top 200 with heights 40 then 30 gives pivot Y 145, then 100.
                    sy -= (h + vertSpace);
                    s.Pivot = new PointF(sx, sy);
                    if (!isMacro) 
                    {
                        var docObj = tracker[s.Id];
                        docObj.Attributes.Pivot = s.Pivot;
                        docObj.Attributes.ExpireLayout();
                        docObj.Attributes.PerformLayout(); // settle W/H
                    }
                }
            }

            if (!isMacro)
            {
                // Copies the final document pivots into the items, so callers read positions from
                // Pivot in both modes.
                foreach (var item in items) item.Pivot = tracker[item.Id].Attributes.Pivot;
            }
        }

        /// <summary>
        /// Moves the spawned objects as a block, keeping their relative layout because all get the
        /// same delta. Only objects that are both in tracker and in spawnedGuids move. The target
        /// is next to a connected existing object, or a fallback anchor, then shifted down past
        /// overlaps.
        /// </summary>
        private static void ApplyFinalPlacement(GH_Document ghDoc, Dictionary<string, IGH_DocumentObject> tracker, ZalbetroResponse response,
            List<Guid> spawnedGuids, bool useFallbackLocal, PointF? originalAnchor)
        {
            RectangleF newBounds = RectangleF.Empty;
            bool first = true;
            
            // Layout settle so the bounds of the new nodes are exact
            foreach (var docObj in tracker.Values)
            {
                // Only objects that are both tracked and spawned contribute to the block's bounds.
                if (docObj.Attributes != null && spawnedGuids.Contains(docObj.InstanceGuid))
                {
                    docObj.Attributes.ExpireLayout();
                    docObj.Attributes.PerformLayout();
                    if (first) { newBounds = docObj.Attributes.Bounds; first = false; }
                    else newBounds = RectangleF.Union(newBounds, docObj.Attributes.Bounds);
                }
            }
            // RectangleF.IsEmpty is true when width or height is not positive, so nothing moves if
            // no spawned object had attributes.
            if (newBounds.IsEmpty) return;

            // Determine placement target
            IGH_DocumentObject targetConnectObj = null;
            bool insertAfter = true;

            // The first wire crossing between tracked and untracked objects decides placement. An
            // untracked source puts the block 150 right of it; an untracked target puts the
            // block's right edge 150 left of it. MatchId resolves the untracked id.
            foreach (var w in response.wires)
            {
                if (!tracker.ContainsKey(w.from) && tracker.ContainsKey(w.to)) {
                    targetConnectObj = ghDoc.Objects.FirstOrDefault(o => MatchId(o, w.from));
                    if (targetConnectObj != null) { insertAfter = true; break; }
                }
                if (tracker.ContainsKey(w.from) && !tracker.ContainsKey(w.to)) {
                    targetConnectObj = ghDoc.Objects.FirstOrDefault(o => MatchId(o, w.to));
                    if (targetConnectObj != null) { insertAfter = false; break; }
                }
            }

            float targetX, targetY;
            if (targetConnectObj != null && targetConnectObj.Attributes != null)
            {
                if (insertAfter) {
                    targetX = targetConnectObj.Attributes.Bounds.Right + 150f;
                    targetY = targetConnectObj.Attributes.Pivot.Y;
                } else {
                    targetX = targetConnectObj.Attributes.Bounds.Left - newBounds.Width - 150f;
                    targetY = targetConnectObj.Attributes.Pivot.Y;
                }
            }
            else if (originalAnchor.HasValue)
            {
                // Without a connected object, the caller's anchor is used.
                targetX = originalAnchor.Value.X;
                targetY = originalAnchor.Value.Y;
            }
            else
            {
                // Next come 250 right of an object named "zalbetro.gh", then the canvas viewport
                // target, then (100, 100).
                var zalbetroObj = ghDoc.Objects.FirstOrDefault(o => o.Name == "zalbetro.gh");
                if (zalbetroObj != null && zalbetroObj.Attributes != null) {
                    targetX = zalbetroObj.Attributes.Pivot.X + 250f;
                    targetY = zalbetroObj.Attributes.Pivot.Y;
                } else if (Grasshopper.Instances.ActiveCanvas != null) {
                    targetX = Grasshopper.Instances.ActiveCanvas.Viewport.Target.X;
                    targetY = Grasshopper.Instances.ActiveCanvas.Viewport.Target.Y;
                } else {
                    targetX = 100; targetY = 100;
                }
            }

            // Coordinates are clamped so the block does not start at negative canvas positions.
            if (targetX < 0) targetX = 0;
            if (targetY < 0) targetY = 0;

            // Collision prevention with existing objects
            var existingBounds = new List<RectangleF>();
            foreach (var o in ghDoc.Objects)
            {
                // Obstacles are all objects neither tracked nor spawned. Groups with empty bounds
                // get a layout pass first. Each box grows by 40 on every side as a margin.
                if (!tracker.ContainsValue(o) && !spawnedGuids.Contains(o.InstanceGuid) && o.Attributes != null)
                {
                    var b = o.Attributes.Bounds;
                    if (o is GH_Group group && b.IsEmpty) {
                        group.Attributes.ExpireLayout();
                        group.Attributes.PerformLayout(); // force geometry on collapsed groups
                        b = group.Attributes.Bounds;
                    }

                    // Inflate to keep a margin around existing objects
                    if (!b.IsEmpty) { b.Inflate(40, 40); existingBounds.Add(b); }
                }
            }

            RectangleF targetRect = new RectangleF(targetX, targetY, newBounds.Width, newBounds.Height);
            bool isOverlapping = true;
            int loops = 0;
            // On each hit the block jumps to 50 below that obstacle, keeping its X, and the scan
            // restarts. Y only increases, so the block only moves down. It stops after 500 jumps
            // even if still overlapping.
            while(isOverlapping && loops < 500)
            {
                isOverlapping = false;
                foreach(var eb in existingBounds)
                {
                    if (targetRect.IntersectsWith(eb))
                    {
                        isOverlapping = true;
                        // Jump clear of the obstacle
                        targetRect.Y = eb.Bottom + 50f;
                        break;
                    }
                }
                loops++;
            }

            // The delta moves the block's current top-left corner onto the free spot.
            float deltaX = targetRect.X - newBounds.Left;
            float deltaY = targetRect.Y - newBounds.Top;

            foreach (var docObj in tracker.Values)
            {
                if (spawnedGuids.Contains(docObj.InstanceGuid)) {
                    var pivot = docObj.Attributes.Pivot;
                    docObj.Attributes.Pivot = new PointF(pivot.X + deltaX, pivot.Y + deltaY);
                    // Layout is only expired here; it is not performed again after the move.
                    docObj.Attributes.ExpireLayout();
                }
            }
        }

        /// <summary>
        /// Tests whether id names the object. The checks run in order: a full GUID, then the
        /// segment after the first underscore as a GUID or short hex, then a friendly name.
        /// </summary>
        private static bool MatchId(IGH_DocumentObject o, string id)
        {
            Guid actualGuid;
            if (Guid.TryParse(id, out actualGuid)) return o.InstanceGuid == actualGuid;

            if (id.Contains("_"))
            {
                // Only the segment after the first underscore is tested; any later segments are
                // ignored.
                var parts = id.Split('_');
                if (parts.Length > 1)
                {
                    Guid suffix;
                    if (Guid.TryParse(parts[1], out suffix))
                        return o.InstanceGuid == suffix;

                    // Short hex suffix taken from the Guid without dashes
                    if (parts[1].Length >= 4) {
                        string shortHex = parts[1].ToLower();
                        string guidSuffix = o.InstanceGuid.ToString().Replace("-", "").ToLower();
                        if (guidSuffix.EndsWith(shortHex) || guidSuffix.StartsWith(shortHex))
                            return true;
                    }
                }
            }

            // FALLBACK: friendly name style (NickName + "_" + first 4 characters of the Guid)
            string objName = new string(o.NickName.Where(c => Char.IsLetterOrDigit(c)).ToArray());
            if (String.IsNullOrEmpty(objName)) objName = "obj"; 
            string hashHex = o.InstanceGuid.ToString().Substring(0, 4);
            string friendlyName = objName + "_" + hashHex;
            
            if (friendlyName.Equals(id, StringComparison.OrdinalIgnoreCase)) return true;

            return false;
        }

        private static void DeleteNodes(GH_Document ghDoc, List<Guid> idsToDelete)
        {
            // The matches are collected into a list first, so removal does not change the
            // collection being enumerated.
            var toDelete = ghDoc.Objects.Where(o => idsToDelete.Contains(o.InstanceGuid)).ToList();
            foreach (var o in toDelete) ghDoc.RemoveObject(o, false);
        }

        /// <summary>
        /// Returns wires without the back edges found by a depth-first search. Among wires whose
        /// ends are both in nodeIds, the result has no cycles.
        /// </summary>
        private static List<Wire> BreakCycles(List<string> nodeIds, List<Wire> wires)
        {
            var adj = new Dictionary<string, List<Wire>>();
            foreach (var id in nodeIds) adj[id] = new List<Wire>();
            // Only wires with both ends in nodeIds enter the graph. Other wires can never be back
            // edges and are returned unchanged.
            foreach (var w in wires) { if (adj.ContainsKey(w.from) && adj.ContainsKey(w.to)) adj[w.from].Add(w); }

            var visited = new HashSet<string>();
            var visiting = new HashSet<string>();
            var backEdges = new HashSet<Wire>();

            Action<string> dfs = null;
            // visiting holds nodes on the current recursion path, and visited holds finished ones.
            // An edge into a node still on the path closes a cycle and is recorded. Example: for
            // A→B and B→A starting at A, B→A is dropped and A→B kept. Recursion depth grows with
            // path length.
            dfs = (u) =>
            {
                visiting.Add(u);
                foreach (var w in adj[u])
                {
                    string v = w.to;
                    if (visiting.Contains(v)) backEdges.Add(w);
                    else if (!visited.Contains(v)) dfs(v);
                }
                visiting.Remove(u);
                visited.Add(u);
            };

            // Starting from each unvisited node reaches disconnected parts. The order of nodeIds
            // decides which wire of a cycle is dropped.
            foreach (var id in nodeIds) { if (!visited.Contains(id)) dfs(id); }

            var cleanWires = new List<Wire>();
            // Surviving wires keep their input order.
            foreach (var w in wires) { if (!backEdges.Contains(w)) cleanWires.Add(w); }
            return cleanWires;
        }
    }
}
