/*
 * Reshapes a Grasshopper canvas from a parsed response. It grows or shrinks a variable-parameter
 * component's inputs and outputs to requested counts, lifts scribbles above the top-left corner of
 * their group, and lays out grouped objects. Every step shares a tracker dictionary that maps
 * response ids to placed document objects. Layout runs in three passes. First each group's
 * children are placed in a local frame and measured, then the group rectangles are arranged from
 * wires that cross between groups, and finally each child is shifted by its group's offset.
 */
using Eto.Forms;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using Button = Eto.Forms.Button;
using Form = System.Windows.Forms.Form;
using Panel = Eto.Forms.Panel;
using TextBox = Eto.Forms.TextBox;
using Enum = System.Enum;
using System.Drawing;
using System.Windows.Forms;

namespace zalbetro
{
    public static partial class PluginWebSocketService
    {
        // ==========================================
        // HELPER: ZUI MANAGEMENT
        // ==========================================
        private static void HandleZUI(IGH_Component comp, ZUIData z)
        {
            // Only components that implement the variable-parameter interface are changed; any
            // other component is left as it is.
            if (comp is IGH_VariableParameterComponent vComp)
            {
                // Collects whether anything was added or removed, so maintenance and change
                // notification run once at the end and only when needed.
                bool changed = false;


                // INPUTS
                if (z.i > 0)
                {
                    // Add
                    int safe = 0;
                    // Appends at the end until the count reaches z.i. Example: with 2 inputs and
                    // z.i of 5, it inserts at indexes 2, 3 and 4. The counter caps the loop at 100
                    // rounds, and a refused insert or a null parameter stops it early.
                    while (comp.Params.Input.Count < z.i && safe++ < 100)
                    {
                        int idx = comp.Params.Input.Count;
                        if (!vComp.CanInsertParameter(GH_ParameterSide.Input, idx)) break;
                        var p = vComp.CreateParameter(GH_ParameterSide.Input, idx);
                        if (p == null) break;
                        comp.Params.RegisterInputParam(p);
                        changed = true;
                    }
                    // Remove
                    safe = 0;
                    // Removes from the last index down, so earlier parameters keep their
                    // positions. A refused removal stops the loop and leaves more inputs than
                    // requested.
                    while (comp.Params.Input.Count > z.i && safe++ < 100)
                    {
                        int idx = comp.Params.Input.Count - 1;
                        if (!vComp.CanRemoveParameter(GH_ParameterSide.Input, idx)) break;
                        vComp.DestroyParameter(GH_ParameterSide.Input, idx);
                        comp.Params.UnregisterInputParameter(comp.Params.Input[idx], true);
                        changed = true;
                    }
                }

                // OUTPUTS
                if (z.o > 0)
                {
                    // Add
                    int safe = 0;
                    // Outputs follow the same add and remove rules as inputs. A count of zero or
                    // less leaves them untouched.
                    while (comp.Params.Output.Count < z.o && safe++ < 100)
                    {
                        int idx = comp.Params.Output.Count;
                        if (!vComp.CanInsertParameter(GH_ParameterSide.Output, idx)) break;
                        var p = vComp.CreateParameter(GH_ParameterSide.Output, idx);
                        if (p == null) break;
                        comp.Params.RegisterOutputParam(p);
                        changed = true;
                    }
                    // Remove
                    safe = 0;
                    while (comp.Params.Output.Count > z.o && safe++ < 100)
                    {
                        int idx = comp.Params.Output.Count - 1;
                        if (!vComp.CanRemoveParameter(GH_ParameterSide.Output, idx)) break;
                        vComp.DestroyParameter(GH_ParameterSide.Output, idx);
                        comp.Params.UnregisterOutputParameter(comp.Params.Output[idx], true);
                        changed = true;
                    }
                }

                if (changed)
                {
                    // Lets the component refresh its parameters after the count changes, then
                    // signals that the parameter layout changed.
                    vComp.VariableParameterMaintenance();
                    comp.Params.OnParametersChanged();
                }
            }
        }

        private static void AlignScribblesToGroupTopLeft(
          List<GH_Scribble> scribbles,
          List<Node> allJsonNodes,
          Dictionary<string, IGH_DocumentObject> tracker,
          float basePadding)
        {
            // If an id is listed by several groups, the last group read wins in idToGroupId.
            Dictionary<string, string> idToGroupId = new Dictionary<string, string>();
            Dictionary<string, List<string>> groupMemberIds = new Dictionary<string, List<string>>();

            // Build mappings
            foreach (var node in allJsonNodes.Where(x => x.t == "Group"))
            {
                // A group node without an ids array records no members, so no scribble can align
                // to it.
                if (node.v != null && node.v["ids"] is JArray ids)
                {
                    List<string> members = new List<string>();
                    foreach (var id in ids)
                    {
                        string sid = id.ToString();
                        idToGroupId[sid] = node.id;
                        members.Add(sid);
                    }
                    groupMemberIds[node.id] = members;
                }
            }

            foreach (var scr in scribbles)
            {
                // 1. Find closest group
                string scribbleId = tracker.FirstOrDefault(x => x.Value == scr).Key;
                string parentGroupId = null;

                // The scribble's id comes from a reverse lookup over the tracker. A scribble that
                // is not tracked gets a null id and is not moved.
                if (scribbleId != null)
                {
                    // Listed membership takes priority. Otherwise the scribble adopts the group of
                    // the nearest tracked component.
                    if (idToGroupId.ContainsKey(scribbleId)) parentGroupId = idToGroupId[scribbleId];
                    else
                    {
                        double minDist = double.MaxValue;
                        // Only components count, ranked by squared pivot distance. If the nearest
                        // one is ungrouped, the result is null even when farther components are
                        // grouped. Example: A is ungrouped at 4 and B is in group G at 9, so A
                        // wins and the scribble stays put.
                        foreach (var k in tracker)
                        {
                            var comp = k.Value as IGH_Component;
                            if (comp == null) continue;

                            // Use simple pivot distance check
                            float dx = scr.Attributes.Pivot.X - comp.Attributes.Pivot.X;
                            float dy = scr.Attributes.Pivot.Y - comp.Attributes.Pivot.Y;
                            double dist = dx * dx + dy * dy;

                            if (dist < minDist)
                            {
                                minDist = dist;
                                parentGroupId = idToGroupId.ContainsKey(k.Key) ? idToGroupId[k.Key] : null;
                            }
                        }
                    }
                }

                // 2. Align
                if (parentGroupId != null && groupMemberIds.ContainsKey(parentGroupId))
                {
                    float minX = float.MaxValue;
                    float minY = float.MaxValue;
                    bool anyMember = false;

                    foreach (var mid in groupMemberIds[parentGroupId])
                    {
                        if (mid == scribbleId) continue; // Scribble is placed relative to the other members.

                        // Member ids that are not in the tracker are skipped.
                        if (tracker.TryGetValue(mid, out var comp))
                        {
                            // Empty bounds mean the layout has not been computed yet. Forcing it
                            // gives a real Bounds.Top to compare.
                            if (comp.Attributes.Bounds.IsEmpty) { comp.Attributes.ExpireLayout(); comp.Attributes.PerformLayout(); }

                            // STRICT: Match Component X Pivot
                            if (comp.Attributes.Pivot.X < minX) minX = comp.Attributes.Pivot.X;

                            // STRICT: Match Component Top (Bounds.Top)
                            if (comp.Attributes.Bounds.Top < minY) minY = comp.Attributes.Bounds.Top;

                            anyMember = true;
                        }
                    }

                    // When no other member is tracked, there is no anchor and the scribble stays
                    // where it is.
                    if (anyMember)
                    {
                        scr.Attributes.ExpireLayout();
                        scr.Attributes.PerformLayout();
                        float height = scr.Attributes.Bounds.Height;
                        // Falls back to a height from the font when layout gives almost none.
                        // Example: a font size of 10 gives 15.
                        if (height < 1.0f) height = scr.Font.Size * 1.5f;

                        // Position is minY - height - padding - small font-based offset
                        float verticalSep = height + basePadding + (scr.Font.Size * 0.3f);

                        // Example: minY 100, height 20, padding 10 and font 10 give a separation
                        // of 33, so the pivot Y is 67. X matches the leftmost member pivot.
                        scr.Attributes.Pivot = new PointF(minX, minY - verticalSep);
                        scr.Attributes.ExpireLayout();
                        scr.Attributes.PerformLayout();
                    }
                }
            }
        }
        private static void ApplyRecursiveLayout(Dictionary<string, IGH_DocumentObject> tracker, ZalbetroResponse response)
        {
            // Origin of the grid in which the group rectangles are arranged.
            float startX = 0;
            float startY = 0;

            // 1. Identify Nodes
            var allLayoutNodes = response.nodes.Where(n => n.t == "Group" || n.t == "Relay" || n.t == "NodeProxy").ToList();
            
            // With no Group, Relay or NodeProxy nodes, a synthetic root group holds every
            // non-scribble id, so the passes below still run.
            if (allLayoutNodes.Count == 0)
            {
                var looseIds = response.nodes.Where(n => n.t != "Scribble" && n.t != "Group").Select(n => n.id).ToList();
                if (looseIds.Count > 0)
                {
                    var rootNode = new Node { id = "root", t = "Group", v = new JObject() };
                    rootNode.v["ids"] = JArray.FromObject(looseIds);
                    allLayoutNodes.Add(rootNode);
                }
            }

            // 2. Map Children
            var parentMap = new Dictionary<string, string>();
            foreach (var cn in allLayoutNodes)
            {
                // parentMap maps each child id to the last layout node that lists it. Nodes
                // without ids contribute nothing.
                if (cn.v == null) continue;
                var ids = cn.v["ids"] as JArray;
                if (ids != null)
                {
                    foreach (var idToken in ids) 
                        parentMap[idToken.ToString()] = cn.id;
                }
            }

            // 3. Pass 1: Internal Layout
            var finalSizes = new Dictionary<string, RectangleF>();
            var finalPositions = new Dictionary<string, PointF>();
            
            foreach (var groupNode in allLayoutNodes)
            {
                // Children are found by scanning the whole parent map for this group's id.
                var childrenIds = parentMap.Where(kvp => kvp.Value == groupNode.id).Select(kvp => kvp.Key).ToList();
                // A group without children gets no size, so it drops out of the grid and the final
                // shift.
                if (!childrenIds.Any()) continue;

                var childItems = new List<LayoutItem>();
                foreach (var cid in childrenIds)
                {
                    if (tracker.TryGetValue(cid, out var obj))
                        childItems.Add(new LayoutItem(cid, obj));
                }

                // Only wires with both ends inside this group steer the local placement.
                var groupInternalWires = response.wires.Where(w => childrenIds.Contains(w.from) && childrenIds.Contains(w.to)).ToList();
                var localCycleIds = BreakCycles(childrenIds, groupInternalWires);
                // An origin of 0,0 makes RunGripLogic write each item's Pivot in a group-local
                // frame.
                RunGripLogic(childItems, localCycleIds, 0, 0, tracker); 
                
                var groupBounds = RectangleF.Empty; 
                bool first = true;
                
                foreach (var item in childItems)
                {
                    var obj = tracker[item.Id];
                    
                    // STRICT: Zero manual padding. Pivot = Component Pivot. 
                    // Bounds will naturally follow component bounds (x, y, width, height).
                    obj.Attributes.Pivot = item.Pivot;

                    obj.Attributes.ExpireLayout();
                    obj.Attributes.PerformLayout();
                    
                    finalPositions[item.Id] = item.Pivot; // Store for Pass 3
                    
                    // groupBounds is the union of the children's bounds. It stays Empty when no
                    // child is tracked.
                    if (first) { groupBounds = obj.Attributes.Bounds; first = false; }
                    else groupBounds = RectangleF.Union(groupBounds, obj.Attributes.Bounds);
                }
                // The rectangle keeps its own X and Y, which pass three treats as the group's old
                // corner.
                finalSizes[groupNode.id] = groupBounds;
            }

            // 4. Pass 2: Macro Layout (The Grid)
            var topLevelItems = new List<LayoutItem>();
            foreach (var gn in allLayoutNodes)
            {
                if (finalSizes.ContainsKey(gn.id))
                    topLevelItems.Add(new LayoutItem(gn.id, finalSizes[gn.id].Width, finalSizes[gn.id].Height));
            }

            var macroWires = new List<Wire>();
            foreach (var w in response.wires)
            {
                // A wire becomes a macro wire only when both ends have parents and those parents
                // differ. Parallel wires produce duplicate macro wires.
                if (parentMap.TryGetValue(w.from, out string pFrom) && parentMap.TryGetValue(w.to, out string pTo) && pFrom != pTo)
                    macroWires.Add(new Wire { from = pFrom, to = pTo });
            }

            var macroCycleIds = BreakCycles(allLayoutNodes.Select(n => n.id).ToList(), macroWires);
            // The group items are synthetic, so no tracker is passed.
            RunGripLogic(topLevelItems, macroCycleIds, startX, startY, null); 

            // 5. Pass 3: Global Apply
            foreach (var gItem in topLevelItems)
            {
                var finalPivot = gItem.Pivot;
                var oldBounds = finalSizes[gItem.Id];
                // delta moves the old group corner onto the new grid pivot. Example: a rectangle
                // at (-50,20) with a pivot of (300,0) gives a delta of (350,-20), so a child at
                // (-50,40) moves to (300,20).
                var delta = new PointF(finalPivot.X - oldBounds.X, finalPivot.Y - oldBounds.Y);
                
                var childrenIds = parentMap.Where(kvp => kvp.Value == gItem.Id).Select(kvp => kvp.Key).ToList();
                
                foreach (var cid in childrenIds)
                {
                    // Only children placed in pass one have a stored position, so untracked ids
                    // are skipped.
                    if (tracker.TryGetValue(cid, out var obj) && finalPositions.TryGetValue(cid, out var relativePos))
                    {
                        obj.Attributes.Pivot = new PointF(relativePos.X + delta.X, relativePos.Y + delta.Y);
                        obj.Attributes.ExpireLayout();
                        obj.Attributes.PerformLayout();
                    }
                }
            }
        }
    }
}
