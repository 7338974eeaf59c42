/*
 * Turns a line-based shorthand text into objects on a Grasshopper canvas and reports runtime
 * problems afterwards. BuildGraphFromShorthand calls ParseZalbetroAssembly, which reads N, C, P,
 * W, Z and S records into nodes and wires. It then creates and configures each node, wires them,
 * lays them out, and adds scribbles and groups. Every failure is collected in BuildErrors instead
 * of being thrown, and wiring and layout each run only while that list is still empty.
 * GetCanvasErrors takes a Guid-to-id map of the same shape as BuildResult.GuidToIdMap and uses
 * GetTreeStats to summarise the data on each input.
 */
using System;
using System.Collections;
using System.Collections.Generic; 
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Drawing;
using Rhino;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Globalization;

namespace zalbetro
{
    public static partial class PluginWebSocketService
    {
        #region 运行时诊断 (Runtime Diagnostics)
        /// <summary>
        /// Scans the document once for every map entry, so the cost grows with map size times
        /// object count. A Guid that is no longer on the canvas gives null, which fails the
        /// IGH_ActiveObject test and is skipped without a report.
        /// </summary>
        public static string GetCanvasErrors(GH_Document ghDoc, Dictionary<Guid, string> guidToIdMap)
        {
            var allReports = new List<object>();
            
            foreach (var kvp in guidToIdMap)
            {
                var compObj = ghDoc.Objects.FirstOrDefault(o => o.InstanceGuid == kvp.Key);
                if (compObj is IGH_ActiveObject activeObj)
                {
                    var errors = activeObj.RuntimeMessages(GH_RuntimeMessageLevel.Error);
                    var warnings = activeObj.RuntimeMessages(GH_RuntimeMessageLevel.Warning);
                    
                    // An object appears in the report only when it has at least one error or
                    // warning, so objects with only remarks count as healthy.
                    if (errors.Count > 0 || warnings.Count > 0)
                    {
                        var paramDetails = new List<object>();
                        
                        // Only components get per-input details; a standalone parameter with
                        // messages is reported with an empty details list.
                        if (compObj is IGH_Component comp)
                        {
                            // 遍历输入参数
                            for (int i = 0; i < comp.Params.Input.Count; i++)
                            {
                                var p = comp.Params.Input[i];
                                string issue = "";
                                var sourcesInfo = new List<object>();
                                
                                foreach (var src in p.Sources)
                                {
                                    // Takes the Name of the top-level object that owns the source,
                                    // such as the component behind an output, and falls back to
                                    // the source parameter's own Name.
                                    string nickname = src.Attributes?.GetTopLevel?.DocObject?.Name ?? src.Name;
                                    sourcesInfo.Add(new { nickname = nickname, type = src.TypeName });
                                }

                                // Only the first source's TypeName is compared, and a "Generic
                                // Data" input is never flagged. For example, a Number source
                                // feeding a Curve input gives "Type Mismatch!". An unwired input
                                // counts as missing only when it holds no volatile data and is not
                                // optional.
                                if (p.SourceCount > 0)
                                {
                                    if (p.Sources[0].TypeName != p.TypeName && p.TypeName != "Generic Data")
                                        issue = "Type Mismatch!";
                                }
                                else if (p.VolatileDataCount == 0 && !p.Optional) issue = "Missing mandatory input.";
                                
                                // index is the position in Params.Input, which matches the port
                                // numbers used by the shorthand wires.
                                paramDetails.Add(new
                                {
                                    index = i,
                                    name = p.Name,
                                    type = p.TypeName,
                                    tree = GetTreeStats(p),
                                    target_issue = issue,
                                    sources = sourcesInfo
                                });
                            }
                        }

                        allReports.Add(new
                        {
                            id = kvp.Value,
                            name = compObj.Name,
                            error = errors.ToList(),
                            warning = warnings.ToList(),
                            details = paramDetails
                        });
                    }
                }
            }

            // Returns the bare word "healthy" rather than JSON, so callers must check for it
            // before parsing the result.
            if (allReports.Count == 0) return "healthy";

            var payload = new
            {
                status = "runtime_errors",
                report = allReports
            };
            return JsonConvert.SerializeObject(payload, Formatting.Indented);
        }
        #endregion

        #region 树数据统计 (Tree Stats)
        /// <summary>
        /// Summarises a parameter's volatile data tree. A single branch at path {0} holding 3 items
        /// gives "t={0}(3)". Four branches holding 12 items in total give "t=4 branches (N=12)".
        /// </summary>
        private static string GetTreeStats(IGH_Param param)
        {
            if (param.VolatileData == null || param.VolatileData.DataCount == 0) return "Empty";
            var tree = param.VolatileData;
            int branchCount = tree.PathCount;
            if (branchCount == 0) return "Empty";
            if (branchCount == 1)
            {
                var path = tree.Paths[0];
                var branch = tree.get_Branch(0);
                // A missing branch object counts as zero items instead of throwing.
                int itemCount = branch != null ? branch.Count : 0;
                return $"t={path}({itemCount})";
            }
            return $"t={branchCount} branches (N={tree.DataCount})";
        }
        #endregion

        #region NAP 解析与施工逻辑 (Build Pipeline)
        /// <summary>
        /// Runs the whole build and never throws: parse, creation, wire and layout failures all
        /// become entries in BuildErrors. Any exception that escapes the stages is recorded as
        /// "Fatal". In that case Tracker is left unset and no placement happens.
        /// </summary>
        private static BuildResult BuildGraphFromShorthand(GH_Document ghDoc, string shorthandText, bool useFallbackLocal, PointF? originalAnchor = null)
        {
            var result = new BuildResult();
            try
            {
                var response = ParseZalbetroAssembly(shorthandText);
                // Parse errors go in first. A single bad shorthand line still lets nodes be
                // created, but it blocks both wiring and layout, so the new objects stay at the
                // origin.
                result.BuildErrors.AddRange(response.errors);
                // Keyed by shorthand id. ResolveParam, the layout step and the group membership
                // check all look objects up here.
                var spawned = new Dictionary<string, IGH_DocumentObject>(); 
                var specialNodes = new List<Node>();

                foreach (var node in response.nodes)
                {
                    // Groups and scribbles are held back until the other nodes exist and are laid
                    // out, because groups take their members by Guid from spawned.
                    if (node.t == "Group" || node.t == "Scribble") { specialNodes.Add(node); continue; }
                    // Skips an id already built in this run, and also any id that MatchId finds
                    // among objects already on the canvas.
                    if (spawned.ContainsKey(node.id) || ghDoc.Objects.FirstOrDefault(o => MatchId(o, node.id)) != null) continue;

                    IGH_DocumentObject? obj = null;
                    try 
                    {
                        // 所有组件统一在 (0,0) 生成
                        var pos = new PointF(0, 0);
                        // Every object starts at the origin; ApplyRecursiveLayout and
                        // ApplyFinalPlacement set the real positions later.
                        obj = CreateObject(node, ghDoc, pos);
                        // A null result becomes a NodeCreationError through the catch below, and
                        // the node is left out of spawned.
                        if (obj == null) throw new Exception($"Component '{node.t}' not found.");
                        
                        // 强制同步 NickName
                        if (obj is IGH_Param && !(obj is IGH_Component))
                        {
                            // Standalone parameters take the shorthand id as their NickName;
                            // components keep the NickName that CreateObject gave them.
                            obj.NickName = node.id;
                        }

                        // The Guid is recorded before ApplyConfiguration runs. If configuration
                        // throws, the object stays in SpawnedGuids and GuidToIdMap but never
                        // reaches spawned.
                        result.SpawnedGuids.Add(obj.InstanceGuid);
                        result.GuidToIdMap[obj.InstanceGuid] = node.id; 
                        if (node.v != null) ApplyConfiguration(obj, node.v);
                    }
                    catch (Exception ex) { result.BuildErrors.Add(new { type = "NodeCreationError", node = node.id, detail = ex.Message }); continue; }

                    // Reached only when creation and configuration both succeeded; state and port
                    // settings below apply only to such nodes.
                    spawned[node.id] = obj;

                    // 应用状态
                    if (node.s != null) HandleState(obj, node.s);

                    // 灌入配置
                    if (obj is IGH_Component comp)
                    {
                        // Port settings are keyed by index strings such as "0". They are applied
                        // after HandleZUI has had its chance to change the port lists.
                        if (node.z != null) HandleZUI(comp, node.z);
                        if (node.i != null) ApplyParamConfig(comp.Params.Input, node.i);
                        if (node.o != null) ApplyParamConfig(comp.Params.Output, node.o);
                    }
                    else if (obj is IGH_Param param)
                    {
                        // 针对独立参数 (如 Slider 或 Panel)，尝试应用 i0 或 o0 配置
                        if (node.i != null && node.i.ContainsKey("0")) ApplySingleParamConfig(param, node.i["0"]);
                        // When both i0 and o0 are given, o0 is applied second and can overwrite
                        // what i0 set.
                        if (node.o != null && node.o.ContainsKey("0")) ApplySingleParamConfig(param, node.o["0"]);
                    }
                }

                // 连线
                if (result.BuildErrors.Count == 0)
                {
                    // Each wire is tried on its own. A failure is recorded as a WireError and the
                    // loop moves on, but any such error then blocks the layout stage.
                    foreach (var wire in response.wires)
                    {
                        try
                        {
                            // The boolean selects the output side for the source end and the input
                            // side for the target end.
                            var src = ResolveParam(ghDoc, spawned, wire.from, wire.fromPort, true);
                            var tgt = ResolveParam(ghDoc, spawned, wire.to, wire.toPort, false);
                            if (src != null && tgt != null) 
                            {
                                // AddSource adds to the target's existing sources rather than
                                // replacing them.
                                tgt.AddSource(src);
                                // "h" hides the wire and "f" makes it faint; any other state
                                // leaves the default display.
                                if (wire.state == "h") tgt.WireDisplay = GH_ParamWireDisplay.hidden;
                                else if (wire.state == "f") tgt.WireDisplay = GH_ParamWireDisplay.faint;
                            } else throw new Exception("Port not found.");
                        }
                        catch (Exception ex) { result.BuildErrors.Add(new { type = "WireError", from = wire.from, to = wire.to, detail = ex.Message }); }
                    }
                }
                
                // ==============================================================
                // 排列 (Layout)
                // ==============================================================
                if (result.BuildErrors.Count == 0)
                {
                    // 1. 记录已存在组件的位置与边界
                    var savedPivots = new Dictionary<Guid, PointF>();
                    // These start as extreme values so the first existing object sets them; they
                    // are only used when hasExisting is true.
                    float maxRight = float.MinValue;
                    float minTop = float.MaxValue;
                    bool hasExisting = false;
                    foreach (var pair in spawned)
                    {
                        // Entries whose Guid was not created by this build are objects that were
                        // on the canvas before it. Their pivots are saved because the recursive
                        // layout works over everything in spawned.
                        if (!result.SpawnedGuids.Contains(pair.Value.InstanceGuid))
                        {
                            savedPivots[pair.Value.InstanceGuid] = pair.Value.Attributes.Pivot;
                            var bounds = pair.Value.Attributes.Bounds;
                            if (bounds.Right > maxRight) maxRight = bounds.Right;
                            if (bounds.Top < minTop) minTop = bounds.Top;
                            hasExisting = true;
                        }
                    }

                    // Receives all of spawned, including objects that were already on the canvas,
                    // which is why their pivots are put back just after.
                    ApplyRecursiveLayout(spawned, response);

                    // 2. 恢复已存在组件的位置
                    foreach (var kvp in savedPivots)
                    {
                        var existing = ghDoc.Objects.FirstOrDefault(o => o.InstanceGuid == kvp.Key);
                        if (existing != null)
                        {
                            existing.Attributes.Pivot = kvp.Value;
                            // ExpireLayout makes each restored object recompute its bounds at the
                            // old pivot.
                            existing.Attributes.ExpireLayout();
                        }
                    }

                    if (hasExisting)
                    {
                        // Places new objects to the right of what was already there. For example,
                        // a rightmost edge at 400 and a top at 120 give an anchor of (450, 120).
                        // This replaces any anchor the caller passed.
                        originalAnchor = new PointF(maxRight + 50f, minTop);
                    }

                    // 3. 注释 (Scribble)
                    var scribbles = new List<GH_Scribble>();
                    foreach (var scribbleNode in specialNodes.Where(x => x.t == "Scribble"))
                    {
                        var scribble = new GH_Scribble();
                        scribble.CreateAttributes();
                        scribble.Attributes.Pivot = new PointF(0, 0);
                        // Scribble settings come from the node's C record, for example its text.
                        if (scribbleNode.v != null) ApplyConfiguration(scribble, scribbleNode.v);
                        ghDoc.AddObject(scribble, false, int.MaxValue);
                        // Stored under its shorthand id so a group's ids list can include it.
                        spawned[scribbleNode.id] = scribble;
                        scribbles.Add(scribble);
                        result.SpawnedGuids.Add(scribble.InstanceGuid);
                    }
                    // Runs before any group exists, so the alignment works from the group node
                    // definitions in response.nodes and the positions in spawned.
                    AlignScribblesToGroupTopLeft(scribbles, response.nodes, spawned, 15f);

                    // 4. 分组 (Group)
                    foreach (var groupNode in specialNodes.Where(x => x.t == "Group"))
                    {
                        var group = new GH_Group();
                        group.CreateAttributes();
                        if (groupNode.v != null)
                        {
                            // "c" goes through ColorTranslator.FromHtml, for example "#FF8800". A
                            // string it cannot read throws into the outer catch and ends the build
                            // as Fatal before placement.
                            if (groupNode.v["c"] != null) group.Colour = ColorTranslator.FromHtml((string)groupNode.v["c"]);
                            if (groupNode.v["n"] != null) group.NickName = (string)groupNode.v["n"];
                            // ids is a JArray only when it came from an "ids=" key, which the
                            // parser splits on ';'. Ids missing from spawned are skipped without
                            // an error.
                            if (groupNode.v["ids"] is JArray memberIds)
                            {
                                foreach (var token in memberIds)
                                {
                                    string memberId = token.ToString();
                                    if (spawned.ContainsKey(memberId)) group.AddObject(spawned[memberId].InstanceGuid);
                                }
                            }
                        }
                        ghDoc.AddObject(group, false, int.MaxValue);
                        group.ExpireCaches();
                        result.SpawnedGuids.Add(group.InstanceGuid);
                    }

                    // Receives every Guid this build created, including scribbles and groups,
                    // along with the anchor that may have been moved above.
                    ApplyFinalPlacement(ghDoc, spawned, response, result.SpawnedGuids, useFallbackLocal, originalAnchor);
                }
                // Set whenever the build gets this far, even when errors stopped wiring or layout,
                // so callers can still find the objects that were created.
                result.Tracker = spawned;
            }
            catch (Exception ex) { result.BuildErrors.Add(new { type = "Fatal", detail = ex.Message }); }
            return result;
        }

        /// <summary>
        /// Each record is a one-letter tag and a space, followed by fields split on '|' and
        /// trimmed. For example, "N a | Addition" declares a node, and "W a.o0 &gt; b.i1 | h" makes
        /// a hidden wire. Lines starting with '#', '```', '{' or '[' are skipped.
        /// </summary>
        private static ZalbetroResponse ParseZalbetroAssembly(string text)
        {
            var response = new ZalbetroResponse { ctx = new List<ContextNode>(), nodes = new List<Node>(), wires = new List<Wire>(), errors = new List<object>() };
            Dictionary<string, Node> nodeDict = new Dictionary<string, Node>();
            // Any record type can bring a node into being. Its first mention fixes its place in
            // response.nodes, and its type stays "Unknown" until an N line sets it.
            Node GetOrCreateNode(string id) {
                if (!nodeDict.ContainsKey(id)) { var n = new Node { id = id, t = "Unknown" }; nodeDict[id] = n; response.nodes.Add(n); }
                return nodeDict[id];
            }
            // Splitting on both '\n' and '\r' with empty entries removed handles both LF and CRLF
            // text.
            var lines = text.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var rawLine in lines)
            {
                var l = rawLine.Trim();
                if (string.IsNullOrEmpty(l) || l.StartsWith("#") || l.StartsWith("```") || l.StartsWith("{") || l.StartsWith("[")) continue;
                // Any exception inside one record (bad index, number format, missing '.' or '>')
                // is recorded as a parse error for that line, and parsing continues with the next.
                try {
                    if (l.StartsWith("N "))
                    {
                        var p = l.Substring(2).Split('|').Select(x => x.Trim()).ToArray();
                        var n = GetOrCreateNode(p[0]);
                        // The fields after the id are type, c and sc in that order; missing ones
                        // stay unset. A later N line for the same id overwrites them.
                        if (p.Length > 1) n.t = p[1]; if (p.Length > 2) n.c = p[2]; if (p.Length > 3) n.sc = p[3];
                    }
                    else if (l.StartsWith("C "))
                    {
                        var p = l.Substring(2).Split('|').Select(x => x.Trim()).ToArray();
                        var n = GetOrCreateNode(p[0]);
                        if (p.Length > 1) {
                            // Repeated C lines for one node merge into the same JObject, and a
                            // later key replaces an earlier one.
                            var kvs = ParseKV(p[1]);
                            if (n.v == null) n.v = new JObject();
                            foreach(var kv in kvs) {
                                if (kv.Key == "ids") {
                                    var arr = new JArray();
                                    // For example "ids=a; b" becomes ["a","b"]; "list" is split
                                    // the same way.
                                    foreach(var v in kv.Value.Split(';')) arr.Add(v.Trim());
                                    n.v[kv.Key] = arr;
                                } else if (kv.Key == "list") {
                                    var arr = new JArray();
                                    foreach(var v in kv.Value.Split(';')) arr.Add(v.Trim());
                                    n.v[kv.Key] = arr;
                                } else if (kv.Key == "p") {
                                    var vals = kv.Value.Split(';');
                                    // "p" needs at least two ';'-separated invariant-culture
                                    // floats, e.g. "p=10.5;20" gives {10.5f, 20f}; with fewer
                                    // parts p stays unset, and an unparsable float fails the whole
                                    // line as a parse error through the outer catch.
                                    if (vals.Length >= 2) n.p = new float[] { float.Parse(vals[0], CultureInfo.InvariantCulture), float.Parse(vals[1], CultureInfo.InvariantCulture) };
                                } else if (kv.Key == "guid") {
                                    // guid and st go into the node's own fields, not into v.
                                    n.guid = kv.Value;
                                } else if (kv.Key == "st") {
                                    n.st = kv.Value;
                                } else if (kv.Value.ToLower() == "true") {
                                    n.v[kv.Key] = true;
                                } else if (kv.Value.ToLower() == "false") {
                                    n.v[kv.Key] = false;
                                } else if (decimal.TryParse(kv.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d)) {
                                    n.v[kv.Key] = d;
                                } else {
                                    n.v[kv.Key] = kv.Value;
                                }
                            }
                        }
                    }
                    else if (l.StartsWith("P "))
                    {
                        var p = l.Substring(2).Split('|').Select(x => x.Trim()).ToArray();
                        string target = p[0];
                        // A target without '.' is ignored without an error. "b.i12" sets input key
                        // "12" on node b. A port name not starting with 'i' is treated as an
                        // output, and a repeated port replaces the earlier settings.
                        if (target.Contains(".")) {
                            var parts = target.Split('.');
                            var n = GetOrCreateNode(parts[0]);
                            
                            string pType = parts[1];
                            bool isInput = pType.StartsWith("i");
                            string pIdx = pType.Substring(1);
                            
                            var data = ParseKVtoParamData(p.Length > 1 ? p[1] : "");
                            if (isInput) {
                                if (n.i == null) n.i = new Dictionary<string, ParamData>();
                                n.i[pIdx] = data;
                            } else {
                                if (n.o == null) n.o = new Dictionary<string, ParamData>();
                                n.o[pIdx] = data;
                            }
                        }
                    }
                    else if (l.StartsWith("W "))
                    {
                        var p = l.Substring(2).Split('|').Select(x => x.Trim()).ToArray();
                        // Spaces are removed so "a.o0 > b.i1" and "a.o0>b.i1" read the same. Only
                        // the digits of each port name are kept, for example "o2" gives 2, and a
                        // name with no digits means port 0. A missing '.' throws and becomes a
                        // parse error.
                        string link = p[0].Replace(" ", ""); 
                        if (link.Contains(">")) {
                            var ends = link.Split('>');
                            var fromParts = ends[0].Split('.');
                            var toParts = ends[1].Split('.');
                            string fp = new string(fromParts[1].Where(char.IsDigit).ToArray());
                            string tp = new string(toParts[1].Where(char.IsDigit).ToArray());
                            int fromP = string.IsNullOrEmpty(fp) ? 0 : int.Parse(fp);
                            int toP = string.IsNullOrEmpty(tp) ? 0 : int.Parse(tp);
                            
                            var w = new Wire { from = fromParts[0], fromPort = fromP, to = toParts[0], toPort = toP };
                            // The second field, such as "h" or "f", is stored as-is and read by
                            // the wiring step.
                            if (p.Length > 1) w.state = p[1];
                            response.wires.Add(w);
                        }
                    }
                    else if (l.StartsWith("Z "))
                    {
                        var p = l.Substring(2).Split('|').Select(x => x.Trim()).ToArray();
                        var n = GetOrCreateNode(p[0]);
                        if (p.Length > 1) {
                            var zDict = ParseKV(p[1]);
                            if (n.z == null) n.z = new ZUIData();
                            // Z counts use int.Parse with the current culture; a non-integer
                            // throws and the whole Z line fails as a parse error.
                            if (zDict.ContainsKey("i")) n.z.i = int.Parse(zDict["i"]);
                            if (zDict.ContainsKey("o")) n.z.o = int.Parse(zDict["o"]);
                        }
                    }
                    else if (l.StartsWith("S "))
                    {
                        var p = l.Substring(2).Split('|').Select(x => x.Trim()).ToArray();
                        var n = GetOrCreateNode(p[0]);
                        if (p.Length > 1) {
                            var sDict = ParseKV(p[1]);
                            if (n.s == null) n.s = new StateData();
                            // A flag can only be switched on. "h=false" leaves an earlier true in
                            // place.
                            if (sDict.ContainsKey("h") && sDict["h"].ToLower() == "true") n.s.h = true;
                            if (sDict.ContainsKey("l") && sDict["l"].ToLower() == "true") n.s.l = true;
                        }
                    }
                } catch (Exception ex) { response.errors.Add(new { type = "ParseError", line = l, detail = ex.Message }); }
            }
            return response;
        }

        /// <summary>
        /// Splits key=value pairs on commas. A piece with no '=' after its first character is added
        /// to the previous key with its comma restored. For example, "a=1,b=2,3" gives a="1" and
        /// b="2,3". Pieces before the first key are dropped, duplicate keys keep the last value,
        /// and continuation pieces are not trimmed.
        /// </summary>
        private static Dictionary<string, string> ParseKV(string kvString)
        {
            var dict = new Dictionary<string, string>();
            if (string.IsNullOrWhiteSpace(kvString)) return dict;
            string[] pairs = kvString.Split(',');
            string currentKey = null;
            foreach (var p in pairs) {
                int eqIdx = p.IndexOf('=');
                if (eqIdx > 0) {
                    currentKey = p.Substring(0, eqIdx).Trim();
                    dict[currentKey] = p.Substring(eqIdx + 1).Trim();
                } else if (currentKey != null) {
                    dict[currentKey] += "," + p;
                }
            }
            return dict;
        }

        /// <summary>
        /// Builds the settings for one port. m, x and wd are kept as raw strings. r, s, p and inv
        /// are set only by a case-insensitive "true". val is typed as bool, then as an invariant
        /// double, and otherwise kept as a string, so numbers here become double where C records
        /// give decimal.
        /// </summary>
        private static ParamData ParseKVtoParamData(string kvString)
        {
            var p = new ParamData();
            var dict = ParseKV(kvString);
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            if (dict.ContainsKey("m")) p.m = dict["m"];
            if (dict.ContainsKey("x")) p.x = dict["x"];
            if (dict.ContainsKey("wd")) p.wd = dict["wd"];
            if (dict.ContainsKey("r") && dict["r"].ToLower() == "true") p.r = true;
            if (dict.ContainsKey("s") && dict["s"].ToLower() == "true") p.s = true;
            if (dict.ContainsKey("p") && dict["p"].ToLower() == "true") p.p = true;
            if (dict.ContainsKey("inv") && dict["inv"].ToLower() == "true") p.inv = true;
            
            if (dict.ContainsKey("val")) {
                string v = dict["val"];
                if (v.ToLower() == "true") p.val = true;
                else if (v.ToLower() == "false") p.val = false;
                else if (double.TryParse(v, NumberStyles.Any, ci, out double d)) p.val = d;
                else p.val = v;
            }
            return p;
        }
        #endregion
    }
}
