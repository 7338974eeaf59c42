/*
 * Answers one WebSocket request at a time: the request's type string picks a branch, which reads
 * named fields from the request JObject and acts on the active Grasshopper document, a Rhino view,
 * a script engine or a local knowledge folder. Each branch only sets a status word and an output
 * string, which are then sent back as one JSON reply tagged with the caller's message id. The
 * static lists _lastSpawnedGuids (the last successful shorthand build) and _sessionSpawnedGuids
 * (every build since the last reset) are shared state, read and changed by the build, cleanup,
 * reset and layout branches. Any exception a branch does not catch itself turns the reply into an
 * error carrying the exception text. IsWithinFolder keeps the knowledge branches' file paths under
 * the knowledge root.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Runtime;

namespace zalbetro
{
    /// <summary>
    /// Helper class to handle building/nudging graphs from shorthand on the Grasshopper canvas.
    /// </summary>
    public static partial class PluginWebSocketService
    {
        /// <summary>
        /// Runs the whole request synchronously on the caller's thread, then hands the reply to a
        /// background task and returns without waiting for it to be sent. msgId is copied into the
        /// reply unchanged so the client can pair replies with requests. request may lack any
        /// field; most branches use ?. and ?? to fill defaults, while branches that call Guid.Parse
        /// on a required field rely on the outer catch when it is missing or malformed.
        /// </summary>
        private static void ProcessAndSendResponse(string msgId, string type, JObject request)
        {
            // These defaults are what gets sent when a branch assigns nothing: a branch that skips
            // its assignments, for example when no document is open in several of the canvas
            // branches, replies "success" with an empty message.
            string output = "";
            string status = "success";

            try
            {
                // Runs the code through RhinoCommon's Python engine; whatever the script prints is
                // collected and returned as the output text.
                if (type == "execute_python")
                {
                    string code = request["code"]?.ToString();
                    // A first line starting with "#!" is dropped before execution. For
                    // "#!python3\nprint(1)" the code becomes "print(1)"; a shebang with no newline
                    // leaves an empty script.
                    if (code != null && code.StartsWith("#!"))
                    {
                        int firstNewline = code.IndexOf('\n');
                        code = firstNewline >= 0 ? code.Substring(firstNewline + 1) : "";
                    }
                    var script = PythonScript.Create();
                    var sb = new System.Text.StringBuilder();
                    // Each chunk the script writes is appended in order, so the output holds the
                    // full printed text after ExecuteScript returns.
                    script.Output = text => sb.Append(text);
                    bool success = script.ExecuteScript(code);
                    output = sb.ToString();
                    // A false result from ExecuteScript marks the reply as an error but still
                    // returns whatever the script printed before it failed.
                    if (!success) status = "error";
                }
                else if (type == "execute_csharp")
                {
                    string code = request["code"]?.ToString();

                    // Console output is redirected for the duration of the run so messages written
                    // by the script editor can be returned when the run fails; the finally block
                    // puts the previous writer back.
                    TextWriter originalOut = Console.Out;
                    var captured = new StringWriter();
                    Console.SetOut(captured);

                    try
                    {
                        // The code goes to a fixed file name in the user's temp folder and is run
                        // from there; a null code field is written as an empty file.
                        string tempPath = Path.Combine(Path.GetTempPath(), "nextragh_temp.cs");
                        File.WriteAllText(tempPath, code ?? "", System.Text.Encoding.UTF8);

                        // Run it in the RhinoCommon Script Editor
                        bool ran = RhinoApp.RunScript($@"-_ScriptEditor _Run ""{tempPath}""", false);

                        // The temp file is removed right after the run; a failure to delete it is
                        // ignored and does not affect the reply.
                        try { File.Delete(tempPath); } catch { }

                        // A failed run answers with the captured console text, which holds the reason
                        output = ran ? "C# OK" : captured.ToString();
                        if (!ran) status = "error";
                    }
                    catch (Exception csEx)
                    {
                        status = "error";
                        // When the exception wraps another, the inner message is reported since it
                        // usually carries the concrete cause.
                        output = csEx.InnerException?.Message ?? csEx.Message;
                    }
                    finally
                    {
                        // Runs on every path, including exceptions, so the process-wide
                        // Console.Out is never left pointing at the capture buffer.
                        Console.SetOut(originalOut);
                    }
                }
                else if (type == "take_screenshot")
                {
                    // The view is looked up by its name without case sensitivity; an unknown or
                    // missing name falls back to whatever view is active, and only a document with
                    // no views at all reaches the error branch.
                    string viewName = request["view"]?.ToString() ?? "Perspective";
                    var view = RhinoDoc.ActiveDoc.Views.Find(viewName, false) ?? RhinoDoc.ActiveDoc.Views.ActiveView;
                    if (view != null)
                    {
                        // Temporarily hide grid, axes, and world axes
                        bool prevGrid = view.ActiveViewport.ConstructionGridVisible;
                        bool prevAxes = view.ActiveViewport.ConstructionAxesVisible;
                        bool prevWorldAxes = view.ActiveViewport.WorldAxesVisible;
                        view.ActiveViewport.ConstructionGridVisible = false;
                        view.ActiveViewport.ConstructionAxesVisible = false;
                        view.ActiveViewport.WorldAxesVisible = false;
                        // The redraw makes the viewport repaint with the grid and axes hidden
                        // before the capture reads it.
                        view.Redraw();

                        // Capture 800x600 bitmap
                        using var bitmap = view.CaptureToBitmap(new System.Drawing.Size(800, 600));

                        // Restore grid/axes
                        view.ActiveViewport.ConstructionGridVisible = prevGrid;
                        view.ActiveViewport.ConstructionAxesVisible = prevAxes;
                        view.ActiveViewport.WorldAxesVisible = prevWorldAxes;
                        // The user's previous grid and axis settings are restored and repainted
                        // immediately after capture, so the change is visible only for the
                        // duration of the capture.
                        view.Redraw();

                        using (var ms = new MemoryStream())
                        {
                            // The image is encoded as JPEG in memory and returned as a Base64
                            // string in the message field, so the client must decode it to get the
                            // picture.
                            bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                            output = Convert.ToBase64String(ms.ToArray());
                        }
                    }
                    else
                    {
                        status = "error";
                        output = "No active view found.";
                    }
                }
                else if (type == "investigate_canvas")
                {
                    // Lists every document object that is a component or a standalone parameter;
                    // other objects, such as groups and scribbles, are left out of the JSON array.
                    var doc = GetActiveDocument();
                    if (doc != null)
                    {
                        var objects = doc.Objects;
                        var components = new List<object>();

                        foreach (var obj in objects)
                        {
                            var comp = obj as IGH_Component;
                            var param = obj as IGH_Param;

                            // Runtime state is read from any object deriving from GH_ActiveObject;
                            // for others the status stays "None" with an empty message list.
                            var activeObj = obj as GH_ActiveObject;
                            string runtimeStatus = "None";
                            List<string> runtimeMessages = new List<string>();
                            if (activeObj != null)
                            {
                                var level = activeObj.RuntimeMessageLevel;
                                runtimeStatus = level.ToString();
                                // Errors are listed before warnings, each prefixed with its level;
                                // any exception while reading messages is swallowed so one object
                                // cannot stop the listing.
                                try
                                {
                                    var errors = activeObj.RuntimeMessages(GH_RuntimeMessageLevel.Error);
                                    if (errors != null) foreach (var msg in errors) runtimeMessages.Add("Error: " + msg);
                                    var warnings = activeObj.RuntimeMessages(GH_RuntimeMessageLevel.Warning);
                                    if (warnings != null) foreach (var msg in warnings) runtimeMessages.Add("Warning: " + msg);
                                }
                                catch { }
                            }

                            // The component test comes first, so an object that were both a
                            // component and a parameter would be reported as a component.
                            if (comp != null)
                            {
                                var componentParams = new List<object>();
                                foreach (var p in comp.Params.Input)
                                {
                                    // Each input and output is reported with its current
                                    // (volatile) item count from the last solution, not a count of
                                    // connections.
                                    componentParams.Add(new { name = p.Name, nickname = p.NickName, type = p.TypeName, data_count = p.VolatileDataCount });
                                }
                                var componentOutputs = new List<object>();
                                foreach (var p in comp.Params.Output)
                                {
                                    // Outputs use the same four fields as inputs, so the client
                                    // can read both lists the same way.
                                    componentOutputs.Add(new { name = p.Name, nickname = p.NickName, type = p.TypeName, data_count = p.VolatileDataCount });
                                }
                                components.Add(new
                                {
                                    id = comp.InstanceGuid,
                                    name = comp.Name,
                                    nickname = comp.NickName,
                                    category = comp.Category,
                                    subcategory = comp.SubCategory,
                                    is_component = true,
                                    x = comp.Attributes != null ? comp.Attributes.Pivot.X : 0,
                                    y = comp.Attributes != null ? comp.Attributes.Pivot.Y : 0,
                                    width = comp.Attributes != null ? comp.Attributes.Bounds.Width : 0,
                                    height = comp.Attributes != null ? comp.Attributes.Bounds.Height : 0,
                                    inputs = componentParams,
                                    outputs = componentOutputs,
                                    runtime_status = runtimeStatus,
                                    runtime_messages = runtimeMessages,
                                    selected = obj.Attributes != null ? obj.Attributes.Selected : false
                                });
                            }
                            else if (param != null)
                            {
                                // Only number sliders, panels and boolean toggles report a value;
                                // every other parameter gets an empty string. A slider's value is
                                // its current number as text, a toggle's is "True" or "False".
                                var value = "";
                                if (param is Grasshopper.Kernel.Special.GH_NumberSlider slider)
                                {
                                    value = slider.CurrentValue.ToString();
                                }
                                else if (param is Grasshopper.Kernel.Special.GH_Panel panel)
                                {
                                    value = panel.UserText;
                                }
                                else if (param is Grasshopper.Kernel.Special.GH_BooleanToggle toggle)
                                {
                                    value = toggle.Value.ToString();
                                }
                                components.Add(new
                                {
                                    id = param.InstanceGuid,
                                    name = param.Name,
                                    nickname = param.NickName,
                                    category = param.Category,
                                    subcategory = param.SubCategory,
                                    is_component = false,
                                    x = param.Attributes != null ? param.Attributes.Pivot.X : 0,
                                    y = param.Attributes != null ? param.Attributes.Pivot.Y : 0,
                                    width = param.Attributes != null ? param.Attributes.Bounds.Width : 0,
                                    height = param.Attributes != null ? param.Attributes.Bounds.Height : 0,
                                    data_count = param.VolatileDataCount,
                                    value = value,
                                    runtime_status = runtimeStatus,
                                    runtime_messages = runtimeMessages,
                                    selected = obj.Attributes != null ? obj.Attributes.Selected : false
                                });
                            }
                        }

                        // The anonymous objects are serialized with their property names as JSON
                        // keys, so renaming a property changes the wire format.
                        output = JsonConvert.SerializeObject(components);
                    }
                    else
                    {
                        status = "error";
                        output = "No active Grasshopper document found.";
                    }
                }
                else if (type == "build_shorthand")
                {
                    var doc = GetActiveDocument();
                    var shorthand = request["shorthand"]?.ToString();
                    // The local fallback is on unless the client turns it off; cleanup of earlier
                    // builds is off unless requested.
                    var useFallbackLocal = request["use_fallback_local"]?.ToObject<bool>() ?? true;
                    var cleanPrevious = request["clean_previous"]?.ToObject<bool>() ?? false;

                    PointF? anchorPos = null;
                    // An explicit anchor is used only when both coordinates are given; a single
                    // coordinate is ignored and the default anchor logic below applies.
                    if (request["anchor_x"] != null && request["anchor_y"] != null)
                    {
                        anchorPos = new PointF(request["anchor_x"].ToObject<float>(), request["anchor_y"].ToObject<float>());
                    }

                    if (doc != null)
                    {
                        // 1. Proactive Cleanup
                        if (cleanPrevious)
                        {
                            // Cleanup removes everything spawned since the last reset, merging
                            // both tracking lists and removing duplicates so no object is removed
                            // twice; objects the user already deleted are simply not found.
                            var allIdsToClean = new List<Guid>();
                            allIdsToClean.AddRange(_lastSpawnedGuids);
                            allIdsToClean.AddRange(_sessionSpawnedGuids);
                            foreach (var guid in allIdsToClean.Distinct().ToList())
                            {
                                try
                                {
                                    var obj = doc.FindObject(guid, false);
                                    if (obj != null) doc.RemoveObject(obj, false);
                                }
                                catch { }
                            }
                            // Both lists are emptied after cleanup so later builds start tracking
                            // from scratch.
                            _lastSpawnedGuids.Clear();
                            _sessionSpawnedGuids.Clear();
                        }

                        // 2. Compute default spawn anchor if none is provided
                        if (!anchorPos.HasValue)
                        {
                            // Find selected components (excluding Groups, Scribbles, and Parameters)
                            var allCanvasComps = doc.SelectedObjects()
                                .OfType<IGH_DocumentObject>()
                                .Where(c => !(c is GH_Group) && !(c is GH_Scribble) && !(c is IGH_Param))
                                .ToList();

                            // With a selection, new objects start 50 units to the right of the
                            // selected object with the largest pivot X, at the smallest pivot Y
                            // among them. Pivots (100,200) and (300,150) give an anchor of
                            // (350,150). With no qualifying selection the anchor stays null and
                            // the builder chooses the placement.
                            if (allCanvasComps.Count > 0)
                            {
                                var rightmostX = allCanvasComps.Max(c => c.Attributes.Pivot.X);
                                var topY = allCanvasComps.Min(c => c.Attributes.Pivot.Y);
                                anchorPos = new PointF(rightmostX + 50, topY);
                            }
                        }

                        // 3. Build the shorthand with optional fallback
                        var result = BuildGraphFromShorthand(doc, shorthand, useFallbackLocal, anchorPos);

                        // If builder returned errors, roll back all spawned objects
                        if (result.BuildErrors.Count > 0)
                        {
                            // A build that reports any error is undone by removing every object it
                            // spawned, so a failed build leaves the canvas as it was; the tracking
                            // lists are not touched on this path.
                            foreach (var guid in result.SpawnedGuids)
                            {
                                try
                                {
                                    var obj = doc.FindObject(guid, false);
                                    if (obj != null) doc.RemoveObject(obj, false);
                                }
                                catch { }
                            }
                            status = "error";
                            // The reply's outer status is "error" while the message itself is JSON
                            // with status "build_failed" and the builder's error list.
                            output = JsonConvert.SerializeObject(new
                            {
                                status = "build_failed",
                                errors = result.BuildErrors
                            });
                        }
                        else
                        {

                            // After a successful build only the new objects are left selected,
                            // which later lets layout_canvas and reverse_engineer pick them up
                            // from the selection.
                            doc.DeselectAll();
                            foreach (var guid in result.SpawnedGuids)
                            {
                                var obj = doc.FindObject(guid, false);
                                if (obj != null)
                                {
                                    obj.Attributes.Selected = true;
                                }
                            }

                            // _lastSpawnedGuids is replaced with this build's objects, which
                            // clear_previous uses by default.
                            _lastSpawnedGuids.Clear();
                            _lastSpawnedGuids.AddRange(result.SpawnedGuids);

                            // The session list accumulates ids across builds without duplicates
                            // until cleanup, reset_session or a default clear_previous empties it.
                            foreach (var guid in result.SpawnedGuids)
                            {
                                if (!_sessionSpawnedGuids.Contains(guid))
                                {
                                    _sessionSpawnedGuids.Add(guid);
                                }
                            }

                            // Automatically group new objects to avoid canvas clutter
                            try
                            {
                                // Grouping is skipped when any spawned object is a standalone
                                // parameter, and when the build spawned nothing.
                                bool hasParams = result.SpawnedGuids.Any(g =>
                                {
                                    var o = doc.FindObject(g, false);
                                    return o is IGH_Param;
                                });
                                if (!hasParams && result.SpawnedGuids.Count > 0)
                                {
                                    var newGroup = new GH_Group();
                                    newGroup.CreateAttributes();
                                    newGroup.NickName = "Copilot Stage";
                                    // The group colour has alpha 80 out of 255, so it is drawn as
                                    // a translucent tint behind its members.
                                    newGroup.Colour = Color.FromArgb(80, 78, 121, 242);
                                    foreach (var guid in result.SpawnedGuids)
                                    {
                                        var obj = doc.FindObject(guid, false);
                                        // Groups and scribbles among the spawned objects are not
                                        // nested into the new group.
                                        if (obj != null && !(obj is GH_Group) && !(obj is GH_Scribble))
                                        {
                                            newGroup.AddObject(obj.InstanceGuid);
                                        }
                                    }
                                    // The group is added only if it would contain something, so no
                                    // empty group is left on the canvas.
                                    if (newGroup.ObjectIDs.Count > 0)
                                    {
                                        doc.AddObject(newGroup, false, int.MaxValue);
                                        newGroup.ExpireCaches();
                                        // The group's id joins the reply's spawned list and the
                                        // session list; _lastSpawnedGuids was already filled
                                        // above, so it does not include the group.
                                        result.SpawnedGuids.Add(newGroup.InstanceGuid);
                                        if (!_sessionSpawnedGuids.Contains(newGroup.InstanceGuid))
                                        {
                                            _sessionSpawnedGuids.Add(newGroup.InstanceGuid);
                                        }
                                    }
                                }
                            }
                            catch { }

                            // Solve the document and check for errors
                            doc.NewSolution(true);

                            // The id map from the builder is passed along so errors can be
                            // reported against the shorthand ids as well as the canvas ids.
                            var errorsList = GetCanvasErrors(doc, result.GuidToIdMap);
                            output = JsonConvert.SerializeObject(new
                            {
                                status = "success",
                                spawned_guids = result.SpawnedGuids,
                                guid_to_id_map = result.GuidToIdMap,
                                errors = errorsList
                            });
                        }
                    }
                    else
                    {
                        status = "error";
                        output = "No active Grasshopper document found.";
                    }
                }
                else if (type == "reset_session")
                {
                    // Only the tracking lists are emptied; objects already on the canvas stay
                    // there and are no longer targeted by default cleanup.
                    _lastSpawnedGuids.Clear();
                    _sessionSpawnedGuids.Clear();
                    status = "success";
                    output = "Session cleared.";
                }
                else if (type == "clear_previous")
                {
                    var doc = GetActiveDocument();
                    if (doc != null)
                    {
                        // Targets come from explicit guids, from groups matched by name, or, when
                        // neither field is present, from the last build's objects.
                        int removed = 0;
                        var idsToRemove = new List<Guid>();
                        bool hasRequestedTargets = false;

                        // 1. Extract specific guids if provided
                        if (request["guids"] != null)
                        {
                            // The presence of the guids field alone counts as a request, so an
                            // empty or all-invalid list removes nothing and skips the fallback
                            // below; strings that do not parse as GUIDs are skipped.
                            hasRequestedTargets = true;
                            foreach (var gToken in request["guids"])
                            {
                                if (Guid.TryParse(gToken.ToString(), out var g))
                                {
                                    idsToRemove.Add(g);
                                }
                            }
                        }

                        // 2. Extract components inside specific group name if provided
                        if (request["group_name"] != null)
                        {
                            hasRequestedTargets = true;
                            // Group names match ignoring case against either the nickname or the
                            // name; every matching group is removed together with all its member
                            // objects.
                            var groupName = request["group_name"].ToString().ToLower();
                            foreach (var obj in doc.Objects)
                            {
                                if (obj is GH_Group group && (group.NickName?.ToLower() == groupName || group.Name?.ToLower() == groupName))
                                {
                                    idsToRemove.Add(group.InstanceGuid);
                                    foreach (var gid in group.ObjectIDs)
                                    {
                                        idsToRemove.Add(gid);
                                    }
                                }
                            }
                        }

                        // 3. Fallback: If no targets requested, fallback to _lastSpawnedGuids
                        if (!hasRequestedTargets)
                        {
                            // Without explicit targets the objects of the most recent successful
                            // build are removed.
                            idsToRemove.AddRange(_lastSpawnedGuids);
                        }

                        // Duplicates are dropped so an object named both directly and through a
                        // group is removed once; ids not found on the canvas are skipped and not
                        // counted.
                        foreach (var guid in idsToRemove.Distinct().ToList())
                        {
                            try
                            {
                                var obj = doc.FindObject(guid, false);
                                if (obj != null)
                                {
                                    doc.RemoveObject(obj, false);
                                    removed++;

                                    // Each removed id is also dropped from both tracking lists so
                                    // later cleanups do not look for it again.
                                    _lastSpawnedGuids.Remove(guid);
                                    _sessionSpawnedGuids.Remove(guid);
                                }
                            }
                            catch { }
                        }

                        // In fallback mode both lists are cleared entirely, including session ids
                        // from earlier builds that were not removed here.
                        if (!hasRequestedTargets)
                        {
                            _lastSpawnedGuids.Clear();
                            _sessionSpawnedGuids.Clear();
                        }

                        doc.NewSolution(true);

                        status = "success";
                        // The count covers every object removed, including groups, even though the
                        // message calls them components.
                        output = $"Successfully cleaned up {removed} components from canvas.";
                    }
                    else
                    {
                        status = "error";
                        output = "No active Grasshopper document found.";
                    }
                }
                else if (type == "get_selected")
                {
                    var doc = GetActiveDocument();
                    if (doc != null)
                    {
                        // Reports the selection in canvas coordinates; objects without attributes
                        // get zero coordinates and an empty rectangle.
                        var selected = doc.SelectedObjects()
                            .OfType<IGH_DocumentObject>()
                            .ToList()
                            .Select(obj => new
                            {
                                guid = obj.InstanceGuid,
                                name = obj.Name,
                                nickname = obj.NickName,
                                x = obj.Attributes != null ? obj.Attributes.Pivot.X : 0,
                                y = obj.Attributes != null ? obj.Attributes.Pivot.Y : 0,
                                bounds = obj.Attributes != null ? obj.Attributes.Bounds : new RectangleF()
                            })
                            .ToList();
                        output = JsonConvert.SerializeObject(selected);
                        status = "success";
                    }
                    else
                    {
                        status = "error";
                        output = "No active document.";
                    }
                }
                else if (type == "layout_canvas")
                {
                    var doc = GetActiveDocument();
                    if (doc != null)
                    {
                        List<string> targetGuids = null;
                        if (request["target_guids"] != null)
                        {
                            // Explicit target ids are passed through as strings without being
                            // parsed or checked here.
                            targetGuids = request["target_guids"].ToObject<List<string>>();
                        }
                        else
                        {
                            // Without explicit targets, the layout covers everything spawned this
                            // session plus whatever is currently selected, each id counted once by
                            // the set.
                            var sessionSet = new HashSet<Guid>(_sessionSpawnedGuids);
                            foreach (var obj in doc.SelectedObjects().OfType<IGH_DocumentObject>())
                            {
                                sessionSet.Add(obj.InstanceGuid);
                            }
                            // When the union is empty, targetGuids stays null and
                            // LayoutAllCanvasObjects receives null.
                            if (sessionSet.Count > 0)
                            {
                                targetGuids = sessionSet.Select(g => g.ToString()).ToList();
                            }
                        }

                        LayoutAllCanvasObjects(doc, targetGuids);
                        status = "success";
                        output = "Successfully performed topological auto-layout on the Grasshopper canvas.";
                    }
                    else
                    {
                        status = "error";
                        output = "No active Grasshopper document found.";
                    }
                }
                else if (type == "reverse_engineer")
                {
                    var doc = GetActiveDocument();
                    if (doc != null)
                    {
                        // The depth defaults to 0 when not given; an empty or missing id list
                        // falls back to the current selection.
                        var targetGuids = request["guids"]?.ToObject<List<Guid>>();
                        var depth = request["depth"]?.ToObject<int>() ?? 0;
                        if (targetGuids == null || targetGuids.Count == 0)
                        {
                            targetGuids = doc.SelectedObjects().OfType<IGH_DocumentObject>().Select(c => c.InstanceGuid).ToList();
                        }
                        if (targetGuids.Count > 0)
                        {
                            // The shorthand text produced from the chosen objects is returned as
                            // the message.
                            output = GenerateShorthandFromGuids(doc, targetGuids, depth);
                            status = "success";
                        }
                        else
                        {
                            status = "error";
                            output = "No components selected or provided for reverse engineering.";
                        }
                    }
                    else
                    {
                        status = "error";
                        output = "No active document.";
                    }
                }
                else if (type == "examine_canvas")
                {
                    var doc = GetActiveDocument();
                    if (doc != null)
                    {
                        // The total counts every document object, including groups and parameters,
                        // while warnings and errors are counted only for components.
                        int totalElements = doc.ObjectCount;
                        int warningsCount = 0;
                        int errorsCount = 0;
                        var messages = new List<string>();

                        foreach (var obj in doc.Objects)
                        {
                            if (obj is GH_Component comp)
                            {
                                // A component is counted once by its overall message level; its
                                // message lines are added only when that level has at least one
                                // message.
                                if (comp.RuntimeMessageLevel == GH_RuntimeMessageLevel.Warning)
                                {
                                    warningsCount++;
                                    var msgs = comp.RuntimeMessages(GH_RuntimeMessageLevel.Warning);
                                    if (msgs != null && msgs.Count > 0)
                                    {
                                        // The messages are joined with " | " and line breaks
                                        // flattened to spaces, then JsonConvert.ToString turns the
                                        // text into a quoted, escaped JSON string so it can be
                                        // spliced into the hand-built JSON below.
                                        messages.Add(JsonConvert.ToString($"Warning on '{comp.Name}' ({comp.NickName}): {string.Join(" | ", msgs).Replace("\r", "").Replace("\n", " ")}"));
                                    }
                                }
                                else if (comp.RuntimeMessageLevel == GH_RuntimeMessageLevel.Error)
                                {
                                    errorsCount++;
                                    var msgs = comp.RuntimeMessages(GH_RuntimeMessageLevel.Error);
                                    if (msgs != null && msgs.Count > 0)
                                    {
                                        messages.Add(JsonConvert.ToString($"Error on '{comp.Name}' ({comp.NickName}): {string.Join(" | ", msgs).Replace("\r", "").Replace("\n", " ")}"));
                                    }
                                }
                            }
                        }

                        // The new solution is queued on the UI thread after the counting, so the
                        // counts reflect the previous solution's messages.
                        RhinoApp.InvokeOnUiThread(new Action(() => doc.NewSolution(true)));

                        status = "success";
                        // The output is built by hand as a JSON object with four fields; the
                        // detailed_messages array works only because each entry is already a JSON
                        // string literal.
                        output = $"{{\"total_elements\": {totalElements}, \"warnings\": {warningsCount}, \"errors\": {errorsCount}, \"detailed_messages\": [{string.Join(",", messages)}]}}";
                    }
                    else
                    {
                        status = "error";
                        output = "No active Grasshopper document found.";
                    }
                }
                else if (type == "group")
                {
                    var doc = GetActiveDocument();
                    if (doc != null)
                    {
                        var targetGuids = request["guids"]?.ToObject<List<Guid>>();
                        var groupName = request["name"]?.ToString() ?? "Group";
                        // The name defaults to "Group" and the colour to a light blue HTML hex
                        // code.
                        var color = request["color"]?.ToString() ?? "#ABDBFF";

                        if (targetGuids != null && targetGuids.Count > 0)
                        {
                            var group = new GH_Group();
                            group.NickName = groupName;
                            // A colour string that ColorTranslator cannot read is ignored, leaving
                            // the group's default colour.
                            try
                            {
                                group.Colour = System.Drawing.ColorTranslator.FromHtml(color);
                            }
                            catch { }

                            // Ids are added without checking that they exist on the canvas; the
                            // new group's id is returned so the client can target it later.
                            foreach (var g in targetGuids)
                            {
                                group.AddObject(g);
                            }
                            doc.AddObject(group, false, int.MaxValue);
                            status = "success";
                            output = group.InstanceGuid.ToString();
                        }
                        else
                        {
                            status = "error";
                            output = "No GUIDs provided.";
                        }
                    }
                    else
                    {
                        status = "error";
                        output = "No active document.";
                    }
                }
                else if (type == "add_to_group")
                {
                    var doc = GetActiveDocument();
                    if (doc != null)
                    {
                        var targetGuids = request["guids"]?.ToObject<List<Guid>>();
                        var groupGuidStr = request["group_guid"]?.ToString();
                        if (targetGuids != null && targetGuids.Count > 0 && !string.IsNullOrEmpty(groupGuidStr))
                        {
                            // A malformed group id throws here and is reported through the outer
                            // catch with the exception text.
                            Guid groupGuid = Guid.Parse(groupGuidStr);
                            var group = doc.FindObject(groupGuid, false) as GH_Group;
                            if (group != null)
                            {
                                foreach (var g in targetGuids)
                                {
                                    // Ids already in the group are skipped so no member is listed
                                    // twice.
                                    if (!group.ObjectIDs.Contains(g))
                                    {
                                        group.AddObject(g);
                                    }
                                }
                                // Expiring the caches makes the group recompute its outline around
                                // the added members.
                                group.ExpireCaches();
                                doc.NewSolution(true);
                                status = "success";
                                output = group.InstanceGuid.ToString();
                            }
                            else
                            {
                                status = "error";
                                output = "Group with Guid '" + groupGuidStr + "' not found.";
                            }
                        }
                        else
                        {
                            status = "error";
                            output = "Invalid Guids or Group Guid provided.";
                        }
                    }
                    else
                    {
                        status = "error";
                        output = "No active document.";
                    }
                }
                else if (type == "ungroup")
                {
                    var doc = GetActiveDocument();
                    if (doc != null)
                    {
                        var targetGuids = request["guids"]?.ToObject<List<Guid>>();
                        if (targetGuids != null)
                        {
                            foreach (var guid in targetGuids)
                            {
                                // Every group containing the id loses it, so an object in several
                                // groups leaves all of them.
                                var groups = doc.Objects.OfType<GH_Group>().Where(g => g.ObjectIDs.Contains(guid)).ToList();
                                foreach (var group in groups)
                                {
                                    group.RemoveObject(guid);
                                    // A group left with no members is removed from the document.
                                    if (group.ObjectIDs.Count == 0)
                                    {
                                        doc.RemoveObject(group, false);
                                    }
                                }
                            }
                            status = "success";
                            output = "Components removed from groups.";
                        }
                    }
                }
                else if (type == "disconnect")
                {
                    var doc = GetActiveDocument();
                    if (doc != null)
                    {
                        Guid guid = Guid.Parse(request["guid"].ToString());
                        // The port defaults to the first input when port_index or is_input is
                        // missing.
                        int portIndex = request["port_index"]?.ToObject<int>() ?? 0;
                        bool isInput = request["is_input"]?.ToObject<bool>() ?? true;

                        var obj = doc.FindObject(guid, false);
                        if (obj is IGH_Component comp)
                        {
                            // The index is checked only against the upper bound of the chosen
                            // side's list.
                            var paramsList = isInput ? comp.Params.Input : comp.Params.Output;
                            if (portIndex < paramsList.Count)
                            {
                                var p = paramsList[portIndex];
                                if (isInput)
                                {
                                    p.RemoveAllSources();
                                }
                                else
                                {
                                    // For output params, remove all recipients
                                    foreach (var recipient in p.Recipients.ToList())
                                    {
                                        // Iterates over a snapshot of the recipients, since
                                        // RemoveSource changes the recipient list while the loop
                                        // runs.
                                        recipient.RemoveSource(p);
                                    }
                                }
                                status = "success";
                            }
                            else
                            {
                                status = "error";
                                output = "Ports not found.";
                            }
                        }
                        else if (obj is IGH_Param p)
                        {
                            // A standalone parameter always loses its incoming wires, whatever
                            // port_index and is_input say.
                            p.RemoveAllSources();
                            status = "success";
                        }
                        else
                        {
                            status = "error";
                            output = "Ports not found.";
                        }
                    }
                }
                else if (type == "connect")
                {
                    var doc = GetActiveDocument();
                    if (doc != null)
                    {
                        // Both ids are required; a missing or malformed one throws and is reported
                        // through the outer catch.
                        Guid fromGuid = Guid.Parse(request["from_guid"].ToString());
                        int fromPort = request["from_port"]?.ToObject<int>() ?? 0;
                        Guid toGuid = Guid.Parse(request["to_guid"].ToString());
                        int toPort = request["to_port"]?.ToObject<int>() ?? 0;

                        var fromObj = doc.FindObject(fromGuid, false);
                        var toObj = doc.FindObject(toGuid, false);

                        IGH_Param sourceParam = null;
                        // The source side resolves to a component's output at from_port or to a
                        // standalone parameter itself; the target side resolves the same way to an
                        // input.
                        if (fromObj is IGH_Component fromComp && fromPort < fromComp.Params.Output.Count)
                        {
                            sourceParam = fromComp.Params.Output[fromPort];
                        }
                        else if (fromObj is IGH_Param fromP)
                        {
                            sourceParam = fromP;
                        }

                        IGH_Param targetParam = null;
                        if (toObj is IGH_Component toComp && toPort < toComp.Params.Input.Count)
                        {
                            targetParam = toComp.Params.Input[toPort];
                        }
                        else if (toObj is IGH_Param toP)
                        {
                            targetParam = toP;
                        }

                        if (sourceParam != null && targetParam != null)
                        {
                            // A single wire is added from source to target; no solution is started
                            // here, so data flows only on the next solve.
                            targetParam.AddSource(sourceParam);
                            status = "success";
                        }
                        else
                        {
                            status = "error";
                            output = "Ports not found.";
                        }
                    }
                }
                else if (type == "set_preview")
                {
                    var doc = GetActiveDocument();
                    if (doc != null)
                    {
                        var targetGuids = request["guids"]?.ToObject<List<Guid>>();
                        var visible = request["visible"]?.ToObject<bool>() ?? true;
                        if (targetGuids != null)
                        {
                            foreach (var guid in targetGuids)
                            {
                                var obj = doc.FindObject(guid, false);
                                if (obj is IGH_PreviewObject preview)
                                {
                                    // Hiding is the inverse of the visible flag, which defaults to
                                    // true; objects that cannot preview are skipped silently.
                                    preview.Hidden = !visible;
                                }
                            }
                            status = "success";
                        }
                    }
                }
                else if (type == "add_component")
                {
                    // These handler branches share one pattern: RunHandler produces the status and
                    // output, then a solution is scheduled about 5 milliseconds later with an
                    // empty callback so the change is solved after the current call returns.
                    var doc = GetActiveDocument();
                    if (doc != null)
                    {
                        (status, output) = RunHandler(handle_add_component, doc, type, request);
                        doc.ScheduleSolution(5, _ => { });
                    }
                    else
                    {
                        status = "error";
                        output = "No active document.";
                    }
                }
                else if (type == "add_script_component" || type == "modify_script_component")
                {
                    var doc = GetActiveDocument();
                    if (doc != null)
                    {
                        (status, output) = RunHandler(handle_modify_script_component, doc, type, request);
                        doc.ScheduleSolution(5, _ => { });
                    }
                    else
                    {
                        status = "error";
                        output = "No active document.";
                    }
                }
                else if (type == "modify_component_variables")
                {
                    var doc = GetActiveDocument();
                    if (doc != null)
                    {
                        (status, output) = RunHandler(handle_modify_component_variable, doc, type, request);
                        doc.ScheduleSolution(5, _ => { });
                    }
                    else
                    {
                        status = "error";
                        output = "No active document.";
                    }
                }
                else if (type == "modify_component_modifiers")
                {
                    var doc = GetActiveDocument();
                    if (doc != null)
                    {
                        (status, output) = RunHandler(handle_modify_parameter_modifiers, doc, type, request);
                        doc.ScheduleSolution(5, _ => { });
                    }
                    else
                    {
                        status = "error";
                        output = "No active document.";
                    }
                }
                else if (type == "remove_components")
                {
                    var doc = GetActiveDocument();
                    if (doc != null)
                    {
                        // Ids not found on the canvas are skipped; the reply is "success" with no
                        // count of what was removed.
                        var targetGuids = request["guids"]?.ToObject<List<Guid>>();
                        if (targetGuids != null)
                        {
                            foreach (var guid in targetGuids)
                            {
                                var obj = doc.FindObject(guid, false);
                                if (obj != null)
                                {
                                    doc.RemoveObject(obj, false);
                                }
                            }
                            status = "success";
                        }
                    }
                }
                else if (type == "modify_variable_parameters")
                {
                    var doc = GetActiveDocument();
                    if (doc != null)
                    {
                        Guid guid = Guid.Parse(request["guid"].ToString());
                        int count = request["count"]?.ToObject<int>() ?? 0;
                        bool isInput = request["is_input"]?.ToObject<bool>() ?? true;

                        var obj = doc.FindObject(guid, false);
                        // Only components that support variable parameters are resized; the target
                        // count defaults to 0.
                        if (obj is IGH_VariableParameterComponent varComp)
                        {
                            var comp = obj as IGH_Component;
                            if (comp != null)
                            {
                                var paramList = isInput ? comp.Params.Input : comp.Params.Output;
                                var ghSide = isInput ? GH_ParameterSide.Input : GH_ParameterSide.Output;

                                // Each loop stops after 100 iterations at most, bounding the work
                                // even if a parameter fails to register or unregister.
                                int loopGuard = 0;
                                while (paramList.Count < count && loopGuard++ < 100)
                                {
                                    // paramList is the component's live input or output list, so
                                    // its Count grows after each registration. With 2 inputs and
                                    // count 4, parameters are created at indices 2 and 3.
                                    var newParam = varComp.CreateParameter(ghSide, paramList.Count);
                                    if (isInput) comp.Params.RegisterInputParam(newParam); else comp.Params.RegisterOutputParam(newParam);
                                }

                                loopGuard = 0;
                                while (paramList.Count > count && loopGuard++ < 100)
                                {
                                    // Parameters are removed from the end, and the second argument
                                    // of the unregister call also drops their wires.
                                    var lastParam = paramList[paramList.Count - 1];
                                    varComp.DestroyParameter(ghSide, paramList.Count - 1);
                                    if (isInput) comp.Params.UnregisterInputParameter(lastParam, true); else comp.Params.UnregisterOutputParameter(lastParam, true);
                                }

                                // After resizing, the component refreshes its parameters, its
                                // layout is rebuilt, and the document is solved synchronously.
                                varComp.VariableParameterMaintenance();
                                comp.Attributes.ExpireLayout();
                                comp.Attributes.PerformLayout();
                                doc.NewSolution(true);

                                status = "success";
                                output = $"Adjusted {(isInput ? "inputs" : "outputs")} to {count} for {comp.Name}.";
                            }
                        }
                        else
                        {
                            status = "error";
                            output = "Component does not support variable parameters.";
                        }
                    }
                }
                else if (type == "get_locations")
                {
                    var doc = GetActiveDocument();
                    if (doc != null)
                    {
                        var targetGuids = request["guids"]?.ToObject<List<Guid>>();
                        var locations = new List<object>();
                        // Without an id list, every document object's location is reported;
                        // objects without attributes are left out.
                        var guidsToProcess = targetGuids ?? doc.Objects.Select(o => o.InstanceGuid).ToList();
                        foreach (var guid in guidsToProcess)
                        {
                            var obj = doc.FindObject(guid, false);
                            if (obj != null && obj.Attributes != null)
                            {
                                locations.Add(new
                                {
                                    guid = guid,
                                    name = obj.NickName,
                                    x = obj.Attributes.Pivot.X,
                                    y = obj.Attributes.Pivot.Y,
                                    width = obj.Attributes.Bounds.Width,
                                    height = obj.Attributes.Bounds.Height
                                });
                            }
                        }
                        output = JsonConvert.SerializeObject(locations);
                        status = "success";
                    }
                }
                else if (type == "move")
                {
                    var doc = GetActiveDocument();
                    if (doc != null)
                    {
                        var targetGuids = request["guids"]?.ToObject<List<Guid>>();
                        var dx = request["dx"]?.ToObject<float>() ?? 0.0f;
                        var dy = request["dy"]?.ToObject<float>() ?? 0.0f;
                        if (targetGuids != null)
                        {
                            foreach (var guid in targetGuids)
                            {
                                var obj = doc.FindObject(guid, false);
                                if (obj != null && obj.Attributes != null)
                                {
                                    // Each pivot moves by dx and dy in canvas units; expiring the
                                    // layout makes the object recompute its bounds at the new
                                    // position.
                                    obj.Attributes.Pivot = new PointF(obj.Attributes.Pivot.X + dx, obj.Attributes.Pivot.Y + dy);
                                    obj.Attributes.ExpireLayout();
                                }
                            }
                            status = "success";
                        }
                    }
                }
                else if (type == "get_port_data")
                {
                    var doc = GetActiveDocument();
                    if (doc != null)
                    {
                        Guid guid = Guid.Parse(request["guid"].ToString());
                        int portIndex = request["port_index"]?.ToObject<int>() ?? 0;
                        bool isInput = request["is_input"]?.ToObject<bool>() ?? true;

                        var obj = doc.FindObject(guid, false);
                        IGH_Param param = null;
                        if (obj is IGH_Component comp)
                        {
                            var paramsList = isInput ? comp.Params.Input : comp.Params.Output;
                            if (portIndex < paramsList.Count)
                            {
                                param = paramsList[portIndex];
                            }
                        }
                        else if (obj is IGH_Param p)
                        {
                            param = p;
                        }

                        if (param != null)
                        {
                            // Along with tree statistics, returns the item count and a preview of
                            // the items as text.
                            var treeStats = GetTreeStats(param);
                            var values = new List<string>();
                            int count = 0;
                            if (param.VolatileDataCount > 0)
                            {
                                foreach (var v in param.VolatileData.AllData(true))
                                {
                                    if (v != null)
                                    {
                                        values.Add(v.ToString());
                                        // The counter is tested after each item is added, so up to
                                        // 11 items appear: the 11th addition brings the count to
                                        // 11, which exceeds 10 and ends the loop.
                                        if (++count > 10) break;
                                    }
                                }
                            }

                            output = JsonConvert.SerializeObject(new
                            {
                                tree_stats = treeStats,
                                data_count = param.VolatileDataCount,
                                data_preview = values
                            });
                            status = "success";
                        }
                        else
                        {
                            status = "error";
                            output = "Port not found.";
                        }
                    }
                }
                else if (type == "modify_grips")
                {
                    var doc = GetActiveDocument();
                    if (doc != null)
                    {
                        (status, output) = RunHandler(handle_modify_grips, doc, type, request);
                        doc.ScheduleSolution(5, _ => { });
                    }
                    else
                    {
                        status = "error";
                        output = "No active document.";
                    }
                }
                else if (type == "get_ref_geom")
                {
                    var doc = GetActiveDocument();
                    if (doc != null)
                    {
                        Guid guid = Guid.Parse(request["guid"].ToString());
                        var obj = doc.FindObject(guid, false);
                        if (obj is IGH_Param param)
                        {
                            var refGeoms = new List<object>();
                            foreach (var v in param.VolatileData.AllData(true))
                            {
                                try
                                {
                                    // The members are read through dynamic binding; item types
                                    // without IsReferencedGeometry or ReferenceID throw, and those
                                    // items are skipped by the empty catch.
                                    dynamic goo = v;
                                    if (goo.IsReferencedGeometry)
                                    {
                                        refGeoms.Add(new
                                        {
                                            guid = goo.ReferenceID,
                                            type = v.TypeName
                                        });
                                    }
                                }
                                catch { }
                            }
                            output = JsonConvert.SerializeObject(refGeoms);
                            status = "success";
                        }
                    }
                }
                else if (type == "investigate_geometry")
                {
                    var doc = GetActiveDocument();
                    if (doc != null)
                    {
                        Guid guid = Guid.Parse(request["guid"].ToString());
                        int portIndex = request["port_index"]?.ToObject<int>() ?? 0;
                        bool isInput = request["is_input"]?.ToObject<bool>() ?? true;

                        var obj = doc.FindObject(guid, false);
                        IGH_Param param = null;
                        if (obj is IGH_Component comp)
                        {
                            var paramsList = isInput ? comp.Params.Input : comp.Params.Output;
                            if (portIndex < paramsList.Count)
                            {
                                param = paramsList[portIndex];
                            }
                        }
                        else if (obj is IGH_Param p)
                        {
                            param = p;
                        }

                        if (param != null)
                        {
                            var geoms = new List<object>();
                            foreach (var v in param.VolatileData.AllData(true))
                            {
                                if (v == null) continue;

                                // ScriptVariable unwraps a Grasshopper item to its RhinoCommon
                                // value; the type tests run in order, the first match wins, and
                                // values of other types are left out of the result.
                                var scriptVar = v.ScriptVariable();
                                if (scriptVar is Rhino.Geometry.Point3d pt)
                                {
                                    geoms.Add(new { type = "Point", x = pt.X, y = pt.Y, z = pt.Z });
                                }
                                else if (scriptVar is Rhino.Geometry.Line ln)
                                {
                                    geoms.Add(new { type = "Line", from = ln.From, to = ln.To, length = ln.Length });
                                }
                                else if (scriptVar is Rhino.Geometry.Curve crv)
                                {
                                    // The midpoint is taken at half the curve's length, not at the
                                    // middle of its parameter domain.
                                    geoms.Add(new
                                    {
                                        type = "Curve",
                                        start_pt = crv.PointAtStart,
                                        end_pt = crv.PointAtEnd,
                                        mid_pt = crv.PointAtNormalizedLength(0.5),
                                        length = crv.GetLength(),
                                        domain = new { t0 = crv.Domain.Min, t1 = crv.Domain.Max }
                                    });
                                }
                                else if (scriptVar is Rhino.Geometry.Brep brep)
                                {
                                    // The centre comes from an accurate bounding box rather than a
                                    // quick estimate.
                                    geoms.Add(new
                                    {
                                        type = "Brep",
                                        faces_count = brep.Faces.Count,
                                        edges_count = brep.Edges.Count,
                                        vertices_count = brep.Vertices.Count,
                                        center = brep.GetBoundingBox(true).Center
                                    });
                                }
                                else if (scriptVar is Rhino.Geometry.Mesh mesh)
                                {
                                    geoms.Add(new
                                    {
                                        type = "Mesh",
                                        vertices_count = mesh.Vertices.Count,
                                        faces_count = mesh.Faces.Count,
                                        center = mesh.GetBoundingBox(true).Center
                                    });
                                }
                            }
                            output = JsonConvert.SerializeObject(geoms);
                            status = "success";
                        }
                    }
                }
                else if (type == "save_knowledge")
                {
                    try
                    {
                        var title = request["title"]?.ToString();
                        var content = request["content"]?.ToString();
                        var category = request["category"]?.ToString() ?? "General";
                        var embeddingStr = request["embedding"]?.ToString();

                        if (string.IsNullOrEmpty(title) || string.IsNullOrEmpty(content))
                        {
                            status = "error";
                            output = "Title and content are required.";
                        }
                        else
                        {
                            // Target path
                            string basePath = GetKnowledgePath();
                            string categoryPath = Path.Combine(basePath, category);
                            // Characters that are not allowed in file names are replaced by
                            // underscores: the title "a/b" becomes "a_b.md".
                            string filename = string.Join("_", title.Split(Path.GetInvalidFileNameChars())) + ".md";
                            string filePath = Path.Combine(categoryPath, filename);
                            // A category such as ".." resolves outside the knowledge root; the
                            // exception is caught below and reported as a save error.
                            if (!IsWithinFolder(basePath, filePath))
                            {
                                throw new ArgumentException("Category must stay inside the knowledge folder.");
                            }
                            if (!Directory.Exists(categoryPath))
                            {
                                Directory.CreateDirectory(categoryPath);
                            }

                            try
                            {
                                var dirInfo = new DirectoryInfo(basePath);
                                if (dirInfo.Exists)
                                {
                                    // The knowledge root is marked hidden on every save; failures
                                    // to set the attribute are ignored.
                                    dirInfo.Attributes |= FileAttributes.Hidden;
                                }
                            }
                            catch { }

                            File.WriteAllText(filePath, content);

                            // Update index.json
                            string indexFile = Path.Combine(basePath, "index.json");
                            var index = new JObject();
                            if (File.Exists(indexFile))
                            {
                                // A missing or unreadable index starts as an empty object, so
                                // writing it back keeps only the entries added from this point.
                                try { index = JObject.Parse(File.ReadAllText(indexFile)); } catch { }
                            }

                            // The index key uses forward slashes whatever the platform's
                            // separator, so "Geometry" with "a_b.md" gives "Geometry/a_b.md".
                            string key = (category + "/" + filename).Replace('\\', '/');
                            JArray embJArray = null;
                            if (!string.IsNullOrEmpty(embeddingStr))
                            {
                                try
                                {
                                    embJArray = JArray.Parse(embeddingStr);
                                }
                                catch { }
                            }

                            // Each entry records the save time in Unix seconds and the embedding;
                            // a missing or unparsable embedding is stored as an empty array.
                            index[key] = new JObject
                            {
                                ["mtime"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                                ["emb"] = embJArray ?? new JArray()
                            };
                            File.WriteAllText(indexFile, index.ToString(Formatting.None));

                            status = "success";
                            output = $"Successfully saved local knowledge file: {key}";
                        }
                    }
                    catch (Exception ex)
                    {
                        status = "error";
                        output = "Save knowledge error: " + ex.Message;
                    }
                }
                else if (type == "read_knowledge")
                {
                    try
                    {
                        var path = request["path"]?.ToString();

                        if (string.IsNullOrEmpty(path))
                        {
                            status = "error";
                            output = "Path is required.";
                        }
                        else
                        {
                            string basePath = GetKnowledgePath();
                            // Paths are given with forward slashes and converted to the platform
                            // separator; a rooted path replaces the base entirely in Path.Combine,
                            // which the containment check then rejects.
                            string fullFilePath = Path.Combine(basePath, path.Replace('/', Path.DirectorySeparatorChar));
                            if (!IsWithinFolder(basePath, fullFilePath))
                            {
                                status = "error";
                                output = "Path must stay inside the knowledge folder.";
                            }
                            else if (File.Exists(fullFilePath))
                            {
                                output = File.ReadAllText(fullFilePath);
                                status = "success";
                            }
                            else
                            {
                                status = "error";
                                output = "File not found.";
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        status = "error";
                        output = "Read knowledge error: " + ex.Message;
                    }
                }
                else if (type == "manage_knowledge")
                {
                    try
                    {
                        var action = request["action"]?.ToString();
                        var filePath = request["file_path"]?.ToString();
                        var content = request["content"]?.ToString();

                        var embeddingStr = request["embedding"]?.ToString();

                        if (string.IsNullOrEmpty(action) || string.IsNullOrEmpty(filePath))
                        {
                            status = "error";
                            output = "Action and file_path are required.";
                        }
                        else
                        {
                            string basePath = GetKnowledgePath();
                            // The same containment rule as reading applies, but a failing path
                            // throws and is reported through this branch's catch.
                            string fullFilePath = Path.Combine(basePath, filePath.Replace('/', Path.DirectorySeparatorChar));
                            if (!IsWithinFolder(basePath, fullFilePath))
                            {
                                throw new ArgumentException("file_path must stay inside the knowledge folder.");
                            }
                            string indexFile = Path.Combine(basePath, "index.json");

                            var index = new JObject();
                            if (File.Exists(indexFile))
                            {
                                try { index = JObject.Parse(File.ReadAllText(indexFile)); } catch { }
                            }

                            // The index key is the caller's path with forward slashes, matching
                            // the keys written by save_knowledge.
                            string key = filePath.Replace('\\', '/');

                            if (action == "update")
                            {
                                // Update creates any missing folders, writes the content (empty
                                // when none is given), and records a fresh index entry.
                                Directory.CreateDirectory(Path.GetDirectoryName(fullFilePath));
                                File.WriteAllText(fullFilePath, content ?? "");

                                JArray embJArray = null;
                                if (!string.IsNullOrEmpty(embeddingStr))
                                {
                                    try
                                    {
                                        embJArray = JArray.Parse(embeddingStr);
                                    }
                                    catch { }
                                }

                                index[key] = new JObject
                                {
                                    ["mtime"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                                    ["emb"] = embJArray ?? new JArray()
                                };
                                File.WriteAllText(indexFile, index.ToString(Formatting.None));

                                status = "success";
                                output = $"Updated local knowledge file: {key}";
                            }
                            else if (action == "delete")
                            {
                                // Deleting a missing file is not an error; the index is rewritten
                                // only when it held the key.
                                if (File.Exists(fullFilePath)) File.Delete(fullFilePath);
                                if (index.ContainsKey(key))
                                {
                                    index.Remove(key);
                                    File.WriteAllText(indexFile, index.ToString(Formatting.None));
                                }
                                status = "success";
                                output = $"Deleted local knowledge file: {key}";
                            }
                            else
                            {
                                status = "error";
                                output = "Unknown action: " + action;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        status = "error";
                        output = "Manage knowledge error: " + ex.Message;
                    }
                }
                else if (type == "trigger_sync")
                {
                    // The reply reports only that the sync was started; its outcome is not
                    // inspected.
                    SyncKnowledgeFolderAsync();
                    status = "success";
                    output = "Local sync triggered.";
                }
                else
                {
                    status = "error";
                    output = "Unknown request type: " + type;
                }
            }
            catch (Exception ex)
            {
                status = "error";
                // Exceptions not handled inside a branch, such as malformed GUIDs or a missing
                // required field, are reported with the full exception text, including the stack
                // trace.
                output = ex.ToString();
            }

            // --- Send Response back ---
            _ = Task.Run(async () =>
            {
                try {
                    // The reply always has the same three keys; output goes in message whether it
                    // is plain text, Base64 or a JSON string.
                    var reply = new { msg_id = msgId, status = status, message = output };
                    var resBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
                    // If the socket is missing or not open, the reply is dropped without logging;
                    // failures while sending are logged.
                    if (_webSocket != null && _webSocket.State == WebSocketState.Open)
                        await SendTextAsync(resBytes, CancellationToken.None);
                } catch (Exception sendEx) { Log($"[zalbetro.gh] Send Error: {sendEx.Message}", true); }
            });
        }

        /// <summary>
        /// Decides whether a path resolves to somewhere under the base folder, after both are made
        /// absolute and any ".." segments resolved. An empty base or candidate stands for the
        /// current directory.
        /// </summary>
        private static bool IsWithinFolder(string basePath, string candidatePath)
        {
            // A single separator is appended to the root so a sibling folder sharing its prefix
            // does not match: with root "C:\kb\", the path "C:\kb2\a.md" fails while "C:\kb\a.md"
            // passes.
            string root = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(string.IsNullOrEmpty(candidatePath) ? "." : candidatePath);
            // The comparison ignores case, and the base folder itself does not pass, since "C:\kb"
            // does not start with "C:\kb\".
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
