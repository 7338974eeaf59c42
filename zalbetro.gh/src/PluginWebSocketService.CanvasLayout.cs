/*
 * Rearranges Grasshopper canvas objects, either the whole document or only the objects whose
 * instance GUIDs are passed in. Each group with selected members becomes one block, and each other
 * object becomes a block of its own. Each group's interior is laid out first to find its size;
 * then the blocks are laid out together. The result is placed beside an unmoved object wired into
 * the selection, lifted into non-negative coordinates and pushed downward until it clears the
 * other objects. A separate breadth-first helper collects the objects wired within a given number
 * of hops of a start object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
namespace zalbetro {
    public static partial class PluginWebSocketService {
        /// <summary>
        /// Does nothing for a null or empty document. When targetGuids is null or empty, every
        /// object that has attributes is laid out; otherwise only the matching objects are moved.
        /// </summary>
        private static void LayoutAllCanvasObjects(GH_Document doc, List<string> targetGuids = null) {
            if (doc == null || doc.ObjectCount == 0) return;
            // Group objects are skipped here because a group is handled through its members, never
            // laid out as an item of its own.
            IEnumerable<IGH_DocumentObject> objsToConsider = doc.Objects.OfType<IGH_DocumentObject>().Where(obj => obj.Attributes != null && !(obj is Grasshopper.Kernel.Special.GH_Group));
            if (targetGuids != null && targetGuids.Count > 0) {
                // The comparison ignores case: both the requested GUID strings and each object's
                // GUID string are lowered before matching.
                var targetGuidSet = new HashSet<string>(targetGuids.Select(g => g.ToLower()));
                objsToConsider = objsToConsider.Where(o => targetGuidSet.Contains(o.InstanceGuid.ToString().ToLower()));
            }
            List<IGH_DocumentObject> allObjs = objsToConsider.ToList();
            if (allObjs.Count == 0) return;
            // The top-left-most pivot of the selection is the default origin for the block layout
            // and the reference for later offsets. If no wired anchor is found, the layout
            // therefore starts where the selection already started.
            float globalMinX = allObjs.Min(o => o.Attributes.Pivot.X);
            float globalMinY = allObjs.Min(o => o.Attributes.Pivot.Y);
            // 1. Identify "Green Boxes" (Groups)
            var allGroups = doc.Objects.OfType<Grasshopper.Kernel.Special.GH_Group>().ToList();
            var macroNodes = new List<MacroNode>();
            var guidToMacro = new Dictionary<Guid, MacroNode>();

            // First, create MacroNodes for each Group
            foreach (var grp in allGroups) {
                // Group membership comes from the group's ObjectIDs, limited to objects already in
                // the selection. A group with no selected members gets no block.
                var membersInGroup = allObjs.Where(o => grp.ObjectIDs.Contains(o.InstanceGuid)).ToList();
                if (membersInGroup.Count == 0) continue;
                var macro = new MacroNode { Id = grp.InstanceGuid.ToString(), IsGroup = true, GroupObject = grp };
                foreach (var m in membersInGroup) {
                    macro.MemberIds.Add(m.InstanceGuid.ToString());
                    // Each member is mapped to its block so the next loop can tell grouped objects
                    // from standalone ones.
                    guidToMacro[m.InstanceGuid] = macro;
                }

                macroNodes.Add(macro);
            }

            // Second, create MacroNodes for standalone objects
            foreach (var obj in allObjs) {
                // An object already mapped to a group block is skipped, so only ungrouped objects
                // get single-object blocks.
                if (!guidToMacro.ContainsKey(obj.InstanceGuid)) {
                    var macro = new MacroNode { Id = obj.InstanceGuid.ToString(), IsGroup = false, SingleObject = obj };
                    macro.MemberIds.Add(obj.InstanceGuid.ToString());
                    guidToMacro[obj.InstanceGuid] = macro;
                    macroNodes.Add(macro);
                }
            }

            if (macroNodes.Count == 0) return;

            // Identify all wires in document
            var allDocWires = new List<Wire>();
            // Builds one Wire per connection into a selected object, keyed by GUID strings. Input
            // wires of components and of free parameters are both collected.
            foreach (var o in allObjs) {
                if (o is IGH_Component comp) {
                    for (int i = 0; i < comp.Params.Input.Count; i++) {
                        foreach (var src in comp.Params.Input[i].Sources) {
                            if (src != null && src.Attributes != null) {
                                // A source parameter may belong to a component, so the wire starts
                                // at its top-level owner rather than at the parameter itself.
                                var srcObj = src.Attributes.GetTopLevel.DocObject;
                                if (srcObj != null) {
                                    int srcPort = 0;
                                    if (srcObj is IGH_Component srcComp) {
                                        // For a component source the port is the output's index.
                                        // IndexOf gives -1 when the source is not among that
                                        // component's outputs, and that is mapped to 0; a free
                                        // parameter source is also port 0.
                                        srcPort = srcComp.Params.Output.IndexOf(src);
                                        if (srcPort < 0) srcPort = 0;
                                    }

                                    allDocWires.Add(new Wire { from = srcObj.InstanceGuid.ToString(), to = comp.InstanceGuid.ToString(), fromPort = srcPort, toPort = i });
                                }
                            }
                        }
                    }
                }
                else if (o is IGH_Param param) {
                    foreach (var src in param.Sources) {
                        if (src != null && src.Attributes != null) {
                            var srcObj = src.Attributes.GetTopLevel.DocObject;
                            if (srcObj != null) {
                                int srcPort = 0;
                                if (srcObj is IGH_Component srcComp) {
                                    srcPort = srcComp.Params.Output.IndexOf(src);
                                    if (srcPort < 0) srcPort = 0;
                                }

                                // A free parameter has a single input, so its wires always use
                                // toPort 0.
                                allDocWires.Add(new Wire { from = srcObj.InstanceGuid.ToString(), to = o.InstanceGuid.ToString(), fromPort = srcPort, toPort = 0 });
                            }
                        }
                    }
                }
            }

            // Store Original Absolute Pivots for interior group restoration
            var originalGuidToPivot = new Dictionary<string, PointF>();
            var originalGuidToBounds = new Dictionary<string, RectangleF>();
            // Lays out each group's members on their own, with origin 0,0 and only the wires that
            // run between members. Each member's resulting pivot is stored, and the union of their
            // bounds becomes the group's size.
            foreach (var grp in macroNodes.Where(n => n.IsGroup)) {
                var grpObjDict = new Dictionary<string, IGH_DocumentObject>();
                var innerItems = new List<LayoutItem>();
                foreach (var mId in grp.MemberIds) {
                    if (Guid.TryParse(mId, out var g)) {
                        var foundObj = doc.FindObject(g, false);
                        if (foundObj != null) {
                            grpObjDict[mId] = foundObj;
                            innerItems.Add(new LayoutItem(mId, foundObj));
                        }
                    }
                }

                if (innerItems.Count == 0) continue;
                var grpWires = allDocWires.Where(w => grp.MemberIds.Contains(w.from) && grp.MemberIds.Contains(w.to)).ToList();
                // BreakCycles and RunGripLogic are shared with the block-level pass below.
                // RunGripLogic sets each item's Pivot, which the next loop reads.
                var grpForest = BreakCycles(grp.MemberIds, grpWires);
                RunGripLogic(innerItems, grpForest, 0, 0, grpObjDict);
                RectangleF bounds = RectangleF.Empty;
                bool isFirst = true;
                foreach (var item in innerItems) {
                    var obj = grpObjDict[item.Id];
                    // Members are moved now, and their layout is refreshed, so their real bounds
                    // after the move can be measured.
                    obj.Attributes.Pivot = item.Pivot;
                    obj.Attributes.ExpireLayout();
                    obj.Attributes.PerformLayout();
                    // These pivots are in the group's local frame, not final canvas positions.
                    // Step 3 adds the block offset to them.
                    originalGuidToPivot[item.Id] = item.Pivot;
                    if (isFirst) {
                        bounds = obj.Attributes.Bounds;
                        isFirst = false;
                    }
                    else {
                        // The first member seeds the rectangle because a union with
                        // RectangleF.Empty would wrongly include the point 0,0.
                        bounds = RectangleF.Union(bounds, obj.Attributes.Bounds);
                    }
                }

                grp.Width = bounds.Width;
                grp.Height = bounds.Height;
                grp.LocalBounds = bounds;
                originalGuidToBounds[grp.Id] = bounds;
            }

            foreach (var macro in macroNodes.Where(n => !n.IsGroup)) {
                var obj = macro.SingleObject;
                var bds = obj.Attributes.Bounds;
                // A width under 1 is taken to mean the attributes have no valid bounds yet, so
                // layout is forced before the size is read.
                if (bds.Width < 1) {
                    obj.Attributes.ExpireLayout();
                    obj.Attributes.PerformLayout();
                }

                bds = obj.Attributes.Bounds;
                macro.Width = bds.Width;
                macro.Height = bds.Height;
                macro.LocalBounds = obj.Attributes.Bounds;
            }

            var layoutItems = new List<LayoutItem>();
            foreach (var macro in macroNodes) {
                // Each block becomes one layout item sized by its measured width and height.
                layoutItems.Add(new LayoutItem(macro.Id, macro.Width, macro.Height));
            }

            // Maps every wire onto the blocks of its two ends. Wires inside one block are dropped,
            // as are wires whose end lies outside the selection; port numbers are not carried
            // over.
            var macroWires = new List<Wire>();
            var macroGuidsList = macroNodes.Select(n => n.Id).ToList();
            foreach (var w in allDocWires) {
                string fromMacro = null, toMacro = null;
                foreach (var macro in macroNodes) {
                    // The scan does not stop at the first match, so an id listed by several blocks
                    // resolves to the last such block.
                    if (macro.MemberIds.Contains(w.from)) fromMacro = macro.Id;
                    if (macro.MemberIds.Contains(w.to)) toMacro = macro.Id;
                }

                if (fromMacro != null && toMacro != null && fromMacro != toMacro) {
                    macroWires.Add(new Wire { from = fromMacro, to = toMacro });
                }
            }

            var forest = BreakCycles(macroGuidsList, macroWires);
            // The block layout starts at the selection's original top-left. No object dictionary
            // is passed, because blocks are not canvas objects.
            RunGripLogic(layoutItems, forest, globalMinX, globalMinY, null);
            // All member GUIDs of every block; these are the objects that count as moved from here
            // on.
            HashSet<Guid> movedGuids = new();
            foreach (var macro in macroNodes) {
                foreach (var mId in macro.MemberIds) {
                    if (Guid.TryParse(mId, out var g)) {
                        movedGuids.Add(g);
                    }
                }
            }

            // Each block's rectangle reduces to its laid-out pivot with the block's size. For
            // example, lb at (120,40) sized 200x80 with pivot (400,300) gives (400,300,200,80).
            // Their union supplies the width used for placement to the left of an anchor.
            RectangleF localMainExtents = RectangleF.Empty;
            bool extFirst = true;
            foreach (var gItem in layoutItems) {
                var macro = macroNodes.FirstOrDefault(n => n.Id == gItem.Id);
                if (macro != null) {
                    var px = gItem.Pivot;
                    var lb = macro.LocalBounds;
                    float offX = px.X - lb.X;
                    float offY = px.Y - lb.Y;
                    var ext = new RectangleF(lb.X + offX, lb.Y + offY, lb.Width, lb.Height);
                    if (extFirst) {
                        localMainExtents = ext;
                        extFirst = false;
                    }
                    else {
                        localMainExtents = RectangleF.Union(localMainExtents, ext);
                    }
                }
            }

            // 2. Identify directional spatial plane
            IGH_DocumentObject anchorObj = null;
            bool insertAfter = true;
            // The first wire that crosses the selection boundary picks the anchor. If an unmoved
            // object feeds the selection, the blocks go after it; if the selection feeds an
            // unmoved object, they go before it.
            foreach (var w in allDocWires) {
                bool isFromMoving = movedGuids.Contains(Guid.Parse(w.from));
                bool isToMoving = movedGuids.Contains(Guid.Parse(w.to));
                if (!isFromMoving && isToMoving) {
                    anchorObj = doc.FindObject(Guid.Parse(w.from), false);
                    if (anchorObj != null) {
                        insertAfter = true;
                        break;
                    }
                }

                if (isFromMoving && !isToMoving) {
                    anchorObj = doc.FindObject(Guid.Parse(w.to), false);
                    if (anchorObj != null) {
                        insertAfter = false;
                        break;
                    }
                }
            }

            float planeTargetX = globalMinX;
            float planeTargetY = globalMinY;
            if (anchorObj != null && anchorObj.Attributes != null) {
                if (insertAfter) {
                    // Incoming anchor drives execution: target to the right
                    planeTargetX = anchorObj.Attributes.Bounds.Right + 150;
                    planeTargetY = anchorObj.Attributes.Pivot.Y;
                }
                else {
                    // Outgoing anchor receives results: target to the left
                    planeTargetX = anchorObj.Attributes.Bounds.Left - localMainExtents.Width - 150;
                    planeTargetY = anchorObj.Attributes.Pivot.Y;
                }
            }


            // 3. Apply translations
            foreach (var gItem in layoutItems) {
                var macro = macroNodes.FirstOrDefault(n => n.Id == gItem.Id);
                if (macro == null) continue;
                PointF boxPivot = gItem.Pivot;
                var lb = macro.LocalBounds;
                // The offset takes a block's local-bounds corner to its laid-out pivot, shifted
                // from the default origin to the anchor plane. For example, pivot X 400, lb.X 120,
                // target 650 and globalMinX 200 give 280 + 450 = 730.
                float bOffX = boxPivot.X - lb.X + (planeTargetX - globalMinX);
                float bOffY = boxPivot.Y - lb.Y + (planeTargetY - globalMinY);
                if (macro.IsGroup) {
                    foreach (var mId in macro.MemberIds) {
                        if (Guid.TryParse(mId, out var g)) {
                            var obj = doc.FindObject(g, false);
                            if (obj != null && originalGuidToPivot.TryGetValue(mId, out var origAbsPivot)) {
                                // Each member's pivot from the group pass gets the same offset, so
                                // the group keeps its internal arrangement and moves as one piece.
                                obj.Attributes.Pivot = new PointF(origAbsPivot.X + bOffX, origAbsPivot.Y + bOffY);
                                obj.Attributes.ExpireLayout();
                                obj.Attributes.PerformLayout();
                            }
                        }
                    }

                    if (macro.GroupObject != null) {
                        // Clears the group's cached data after its members move.
                        macro.GroupObject.ExpireCaches();
                    }
                }
                else {
                    var obj = macro.SingleObject;
                    if (obj != null) {
                        // A standalone object's pivot is set to its old bounds corner plus the
                        // offset.
                        obj.Attributes.Pivot = new PointF(lb.X + bOffX, lb.Y + bOffY);
                        obj.Attributes.ExpireLayout();
                        obj.Attributes.PerformLayout();
                    }
                }
            }

            // 4. Run collision check for moved cluster to prevent overlaps
            if (movedGuids.Count > 0) {
                float movedMinX = float.MaxValue;
                float movedMinY = float.MaxValue;
                bool hasMoved = false;
                foreach (var g in movedGuids) {
                    var obj = doc.FindObject(g, false);
                    if (obj != null && obj.Attributes != null) {
                        movedMinX = Math.Min(movedMinX, obj.Attributes.Pivot.X);
                        movedMinY = Math.Min(movedMinY, obj.Attributes.Pivot.Y);
                        hasMoved = true;
                    }
                }

                if (hasMoved) {
                    if (movedMinX < 0 || movedMinY < 0) {
                        float dX = movedMinX < 0 ? -movedMinX : 0;
                        float dY = movedMinY < 0 ? -movedMinY : 0;
                        foreach (var g in movedGuids) {
                            var obj = doc.FindObject(g, false);
                            if (obj != null && obj.Attributes != null) {
                                var p = obj.Attributes.Pivot;
                                obj.Attributes.Pivot = new PointF(p.X + dX, p.Y + dY);
                                obj.Attributes.ExpireLayout();
                                obj.Attributes.PerformLayout();
                            }
                        }

                        planeTargetX += dX;
                        planeTargetY += dY;
                    }
                }
            }

            // Measures the moved set's combined bounds and compares it with every other non-group
            // object, each grown by 40 units on every side.
            if (movedGuids.Count > 0) {
                RectangleF movedExtents = RectangleF.Empty;
                bool mExtFirst = true;
                foreach (var g in movedGuids) {
                    var obj = doc.FindObject(g, false);
                    if (obj != null && obj.Attributes != null) {
                        if (mExtFirst) {
                            movedExtents = obj.Attributes.Bounds;
                            mExtFirst = false;
                        }
                        else {
                            movedExtents = RectangleF.Union(movedExtents, obj.Attributes.Bounds);
                        }
                    }
                }

                if (!movedExtents.IsEmpty) {
                    var otherExtents = doc.Objects.Where(o => !movedGuids.Contains(o.InstanceGuid) && !(o is Grasshopper.Kernel.Special.GH_Group)).Select(o => o.Attributes.Bounds).ToList();
                    for (int i = 0; i < otherExtents.Count; i++) {
                        var e = otherExtents[i];
                        e.Inflate(40, 40);
                        otherExtents[i] = e;
                    }

                    var targetExt = movedExtents;
                    bool collision = true;
                    // Each overlap drops the target rectangle to 50 below the bottom of the box it
                    // hit, then checks again from the first box. It stops after 500 tries even if
                    // an overlap remains. Only Y changes here, so the horizontal shift stays 0.
                    for (int iter = 0; collision && iter < 500; iter++) {
                        collision = false;
                        foreach (var oext in otherExtents) {
                            if (targetExt.IntersectsWith(oext)) {
                                collision = true;
                                targetExt.Y = oext.Bottom + 50;
                                break;
                            }
                        }
                    }

                    float pdX = targetExt.X - movedExtents.X;
                    float pdY = targetExt.Y - movedExtents.Y;
                    // Shifts of 1 unit or less in both directions are ignored, and the objects
                    // stay where they are.
                    if (Math.Abs(pdX) > 1f || Math.Abs(pdY) > 1f) {
                        foreach (var g in movedGuids) {
                            var obj = doc.FindObject(g, false);
                            if (obj != null) {
                                var p = obj.Attributes.Pivot;
                                obj.Attributes.Pivot = new PointF(p.X + pdX, p.Y + pdY);
                                obj.Attributes.ExpireLayout();
                            }
                        }
                    }
                }
            }

            // Starts a new solution so the document is recomputed after the moves.
            doc.NewSolution(true);
        }

        /// <summary>
        /// BFS radiating spider web neighborhood discovery expanding N-levels (size 2) from any given node.
        /// </summary>
        private static List<IGH_DocumentObject> GetSpiderWebNeighborhood(IGH_DocumentObject startObj, int depth = 2) {
            // Tracks each object reached so far; this set is also the result, so the start object
            // is always included.
            var visited = new HashSet<IGH_DocumentObject>();
            var queue = new Queue<(IGH_DocumentObject obj, int d)>();
            queue.Enqueue((startObj, 0));
            visited.Add(startObj);
            while (queue.Count > 0) {
                var (currentObj, currentDepth) = queue.Dequeue();
                // Objects at the depth limit are kept in the result but not expanded. With the
                // default of 2, the result reaches objects two wires away.
                if (currentDepth >= depth) continue;
                var connected = new List<IGH_DocumentObject>();
                // For a component, neighbours are the top-level owners of its inputs' sources and
                // of its outputs' recipients, so wires in both directions count.
                if (currentObj is IGH_Component comp) {
                    foreach (var inputParam in comp.Params.Input) {
                        foreach (var source in inputParam.Sources) {
                            if (source.Attributes?.GetTopLevel.DocObject != null)
                                connected.Add(source.Attributes.GetTopLevel.DocObject);
                        }
                    }

                    foreach (var outputParam in comp.Params.Output) {
                        foreach (var recipient in outputParam.Recipients) {
                            if (recipient.Attributes?.GetTopLevel.DocObject != null)
                                connected.Add(recipient.Attributes.GetTopLevel.DocObject);
                        }
                    }
                }
                else if (currentObj is IGH_Param param) {
                    // A free parameter's neighbours come straight from its own sources and
                    // recipients.
                    foreach (var source in param.Sources) {
                        if (source.Attributes?.GetTopLevel.DocObject != null)
                            connected.Add(source.Attributes.GetTopLevel.DocObject);
                    }

                    foreach (var recipient in param.Recipients) {
                        if (recipient.Attributes?.GetTopLevel.DocObject != null)
                            connected.Add(recipient.Attributes.GetTopLevel.DocObject);
                    }
                }

                foreach (var neighbor in connected) {
                    // Checking visited before enqueueing keeps cycles and duplicate wires from
                    // adding an object twice.
                    if (!visited.Contains(neighbor)) {
                        visited.Add(neighbor);
                        queue.Enqueue((neighbor, currentDepth + 1));
                    }
                }
            }

            return visited.ToList();
        }
    }
}
