/*
 * Applies JSON requests to a Grasshopper document: adding components, creating or rewriting script
 * components, and editing a component's parameters, data modifiers and grips. Each handler takes
 * the document and a WsMessage, puts its body in a lambda passed to ExecuteOnMainThread, which
 * runs it at once, and writes its result into the message's status and output. RunHandler wraps
 * this and returns the pair. Each handler body catches any exception and reports it as status
 * "error". GUIDs of newly created objects are added, without duplicates, to the shared
 * _lastSpawnedGuids and _sessionSpawnedGuids collections.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using System.Net.Sockets;

using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Parameters;
using Grasshopper.GUI;

using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Geometry.Intersect;
using Rhino.UI;

using Eto.Drawing;
using Eto.Forms;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace zalbetro
{
    public static partial class PluginWebSocketService
    {
        // A request as the handlers below read it; they leave their reply in status and output.
        private class WsMessage
        {
            /// <summary>
            /// The parsed JSON request; optional keys are read with null-conditional access so
            /// missing ones fall back to defaults.
            /// </summary>
            public JObject request;
            public string type;
            /// <summary>
            /// status starts as "success" and output as empty, so any path that never overwrites
            /// them reports success with an empty output.
            /// </summary>
            public string status = "success";
            public string output = "";
        }

        // ProcessAndSendResponse already runs on the UI thread (RhinoApp.InvokeOnUiThread), so the work runs in place.
        private static void ExecuteOnMainThread(Action<object> work) => work(null);

        /// <summary>
        /// Builds a fresh WsMessage for one request, runs the handler synchronously, then reads
        /// back whatever status and output the handler left in it.
        /// </summary>
        private static (string status, string output) RunHandler(Action<GH_Document, WsMessage> handler, GH_Document doc, string type, JObject request)
        {
            // The type is stored apart from the request because handle_modify_script_component
            // branches on it to choose between editing and creating.
            var message = new WsMessage { request = request, type = type };
            handler(doc, message);
            return (message.status, message.output);
        }

        private static void handle_add_component(GH_Document doc, WsMessage message)
        {
            ExecuteOnMainThread(d => {
                try {
                    // "type_name" is preferred and "type" is the fallback; if both are absent,
                    // ghType is null and is passed on as null.
                    string ghType = message.request["type_name"]?.ToString() ?? message.request["type"]?.ToString();
                    string category = message.request["category"]?.ToString() ?? "";
                    string subCategory = message.request["subcategory"]?.ToString() ?? "";
                    // A missing coordinate becomes 0; a value that cannot convert to float throws,
                    // and the catch below reports it.
                    float x = message.request["x"]?.ToObject<float>() ?? 0;
                    float y = message.request["y"]?.ToObject<float>() ?? 0;

                    // The lookup data goes to CreateObject inside a Node whose id is "new"; a null
                    // result is reported as "not found" below.
                    IGH_DocumentObject obj = CreateObject(new Node{ id = "new", t = ghType, c = category, sc = subCategory }, doc , new System.Drawing.PointF(x, y));
                    
                    if (obj != null)
                    {
                        var createdGuid = obj.InstanceGuid;
                        // The Contains checks keep each GUID in each collection only once, even if
                        // the same object is reported again.
                        if (!_lastSpawnedGuids.Contains(createdGuid)) {
                            _lastSpawnedGuids.Add(createdGuid);
                        }
                        if (!_sessionSpawnedGuids.Contains(createdGuid)) {
                            _sessionSpawnedGuids.Add(createdGuid);
                        }
                        // Only components and parameters are expired, with true so a new solution
                        // is requested at once; other object kinds are added without expiring.
                        if (obj is IGH_Component comp) comp.ExpireSolution(true);
                        else if (obj is IGH_Param param) param.ExpireSolution(true);
                        
                        message.status = "success";
                        message.output = createdGuid.ToString();
                    }
                    else
                    {
                        message.status = "error";
                        message.output = $"Component '{ghType}' not found.";
                    }
                }
                catch (Exception ex)
                {
                    message.status = "error";
                    message.output = "Failed to add component: " + ex.Message; 
                }
            });
        }
        private static void handle_modify_script_component(GH_Document doc, WsMessage message)
        {
            ExecuteOnMainThread(d => {
                try {
                    string lang = message.request["lang"]?.ToString() ?? "csharp";
                    string code = message.request["code"]?.ToString() ?? "";
                    
                    IGH_Component componentToHandle = null;

                    // "modify_script_component" edits an existing component found by "guid"; any
                    // other request type creates a new script component at x and y.
                    if (message.type == "modify_script_component") {
                        // A missing "guid" key makes ToString throw on null, and a malformed value
                        // makes Guid.Parse throw; both end in the catch at the bottom.
                        Guid cGuid = Guid.Parse(message.request["guid"].ToString());
                        componentToHandle = doc.FindObject(cGuid, false) as IGH_Component;
                        if (componentToHandle == null) { message.status = "error"; message.output = "Component not found."; return; }
                    } else {
                        float x = message.request["x"]?.ToObject<float>() ?? 0;
                        float y = message.request["y"]?.ToObject<float>() ?? 0;

                        // Only the exact string "csharp" picks the C# component; any other lang
                        // value, including unknown ones, picks the Python 3 component.
                        string fullTypeName = lang == "csharp" 
                            ? "RhinoCodePluginGH.Components.CSharpComponent, RhinoCodePluginGH" 
                            : "RhinoCodePluginGH.Components.Python3Component, RhinoCodePluginGH";

                        // The assembly-qualified name resolves only if the RhinoCodePluginGH
                        // assembly can be loaded; otherwise t is null and the request ends with an
                        // error.
                        Type t = Type.GetType(fullTypeName);
                        if (t == null) {
                            message.status = "error";
                            message.output = "Error: Rhino 8 " + lang + " assembly could not be resolved.";
                            return;
                        }

                        componentToHandle = (IGH_Component)Activator.CreateInstance(t);
                        if (componentToHandle != null) {
                            componentToHandle.Attributes.Pivot = new System.Drawing.PointF(x, y);
                            componentToHandle.CreateAttributes();
                            // The new component is placed in the document before its source is
                            // set, so the code and parameter edits below apply to an object that
                            // is already in the document.
                            doc.AddObject(componentToHandle, false, int.MaxValue);
                            if (!_lastSpawnedGuids.Contains(componentToHandle.InstanceGuid)) {
                                _lastSpawnedGuids.Add(componentToHandle.InstanceGuid);
                            }
                            if (!_sessionSpawnedGuids.Contains(componentToHandle.InstanceGuid)) {
                                _sessionSpawnedGuids.Add(componentToHandle.InstanceGuid);
                            }
                        }
                    }

                    if (componentToHandle != null) {
                        // SetSource is bound at run time through dynamic; a component type without
                        // that method throws, and the outer catch reports it.
                        dynamic cs = componentToHandle;
                        cs.SetSource(code);

                        if (lang == "csharp")
                        {
                            // The lazy group stops at the first ')' and Singleline lets a
                            // signature span lines. For example, "private void RunScript(object x,
                            // List<int> y, ref object a)" captures "object x, List<int> y, ref
                            // object a".
                            string signatureRegex = @"private\s+void\s+RunScript\s*\((.*?)\)";
                            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(code, signatureRegex, System.Text.RegularExpressions.RegexOptions.Singleline);
                            if (match.Success)
                            {
                                string rawArgs = match.Groups[1].Value;
                                string[] args = rawArgs.Split(',');
                                
                                int inCount = 0;
                                // Output slot 0 is skipped, so the first ref or out argument names
                                // output 1.
                                int outIndex = 1; 
                                
                                foreach (var arg in args)
                                {
                                    var cleanArg = arg.Trim();
                                    if (string.IsNullOrEmpty(cleanArg)) continue;
                                    
                                    var tokens = cleanArg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                                    // The last space-separated token is the variable name: "ref
                                    // object a" gives "a", and "List<int> y" gives "y".
                                    string varName = tokens.Last();

                                    // Only existing parameters are renamed; the counters still
                                    // advance past the current count, so extra signature arguments
                                    // are counted but no parameters are created for them.
                                    if (cleanArg.StartsWith("ref ") || cleanArg.StartsWith("out "))
                                    {
                                        if (outIndex < componentToHandle.Params.Output.Count)
                                        {
                                            componentToHandle.Params.Output[outIndex].NickName = varName;
                                            componentToHandle.Params.Output[outIndex].Name = varName;
                                        }
                                        outIndex++;
                                    }
                                    else
                                    {
                                        if (inCount < componentToHandle.Params.Input.Count)
                                        {
                                            componentToHandle.Params.Input[inCount].NickName = varName;
                                            componentToHandle.Params.Input[inCount].Name = varName;
                                        }
                                        inCount++;
                                    }
                                }

                                // Excess inputs are removed at index inCount until the count
                                // matches, capped at 100 passes. With 4 inputs and 2 signature
                                // inputs, index 2 is removed twice.
                                int safetyIn = 0;
                                while (componentToHandle.Params.Input.Count > inCount && safetyIn++ < 100)
                                    componentToHandle.Params.UnregisterInputParameter(componentToHandle.Params.Input[inCount], true);
                                
                                int safetyOut = 0;
                                while (componentToHandle.Params.Output.Count > outIndex && safetyOut++ < 100)
                                    componentToHandle.Params.UnregisterOutputParameter(componentToHandle.Params.Output[outIndex], true);
                            }
                        }
                        else if (lang == "python")
                        {
                            // For Python, parameter names come from the explicit in_grips and
                            // out_grips lists, not from parsing the code.
                            var inGrips = message.request["in_grips"]?.ToObject<List<string>>() ?? new List<string>();
                            var outGrips = message.request["out_grips"]?.ToObject<List<string>>() ?? new List<string>();

                            var varComp = componentToHandle as IGH_VariableParameterComponent;
                            int inCount = 0;
                            foreach (var inGrip in inGrips)
                            {
                                // Empty names are skipped without advancing inCount, so they take
                                // no slot.
                                if (string.IsNullOrEmpty(inGrip)) continue;
                                if (inCount < componentToHandle.Params.Input.Count)
                                {
                                    componentToHandle.Params.Input[inCount].Name = inGrip;
                                    componentToHandle.Params.Input[inCount].NickName = inGrip;
                                }
                                else if (varComp != null && varComp.CanInsertParameter(GH_ParameterSide.Input, inCount))
                                {
                                    IGH_Param p = varComp.CreateParameter(GH_ParameterSide.Input, inCount);
                                    if (p == null) { p = new Param_GenericObject { Access = GH_ParamAccess.item }; }
                                    p.Name = inGrip;
                                    p.NickName = inGrip;
                                    componentToHandle.Params.RegisterInputParam(p);
                                }
                                inCount++;
                            }

                            // As in the C# branch, output 0 is left untouched and the named
                            // outputs start at index 1.
                            int outIndex = 1;
                            foreach (var outGrip in outGrips)
                            {
                                if (string.IsNullOrEmpty(outGrip)) continue;
                                if (outIndex < componentToHandle.Params.Output.Count)
                                {
                                    componentToHandle.Params.Output[outIndex].Name = outGrip;
                                    componentToHandle.Params.Output[outIndex].NickName = outGrip;
                                }
                                else if (varComp != null && varComp.CanInsertParameter(GH_ParameterSide.Output, outIndex))
                                {
                                    IGH_Param p = varComp.CreateParameter(GH_ParameterSide.Output, outIndex);
                                    if (p == null) { p = new Param_GenericObject { Access = GH_ParamAccess.item }; }
                                    p.Name = outGrip;
                                    p.NickName = outGrip;
                                    componentToHandle.Params.RegisterOutputParam(p);
                                }
                                outIndex++;
                            }
                            
                            int safetyIn = 0;
                            // Trimming works from the last index down; the component's
                            // DestroyParameter runs before the parameter is unregistered, when the
                            // component allows removal. The 100-pass cap bounds the loop.
                            while (componentToHandle.Params.Input.Count > inCount && safetyIn++ < 100)
                            {
                                int lastIdx = componentToHandle.Params.Input.Count - 1;
                                if (varComp != null && varComp.CanRemoveParameter(GH_ParameterSide.Input, lastIdx))
                                    varComp.DestroyParameter(GH_ParameterSide.Input, lastIdx);
                                componentToHandle.Params.UnregisterInputParameter(componentToHandle.Params.Input[lastIdx], true);
                            }
                            
                            int safetyOut = 0;
                            while (componentToHandle.Params.Output.Count > outIndex && safetyOut++ < 100)
                            {
                                int lastIdx = componentToHandle.Params.Output.Count - 1;
                                if (varComp != null && varComp.CanRemoveParameter(GH_ParameterSide.Output, lastIdx))
                                    varComp.DestroyParameter(GH_ParameterSide.Output, lastIdx);
                                componentToHandle.Params.UnregisterOutputParameter(componentToHandle.Params.Output[lastIdx], true);
                            }
                        }

                        // Notifies the component once after all renames, inserts and removals,
                        // before any script-specific maintenance.
                        componentToHandle.Params.OnParametersChanged();

                        // Script components are recognised by type name. A failure in
                        // SetParametersToScript is ignored on its own so
                        // VariableParameterMaintenance still runs, and the outer catch swallows
                        // failures of either call.
                        if (componentToHandle.GetType().FullName.Contains("RhinoCodePluginGH")) {
                            try {
                                dynamic c = componentToHandle;
                                try { c.SetParametersToScript(); } catch { }
                                c.VariableParameterMaintenance();
                            } catch { }
                        }

                        // false marks the component for recomputation without starting a solution
                        // immediately.
                        componentToHandle.ExpireSolution(false);
                        message.status = "success";
                        message.output = componentToHandle.InstanceGuid.ToString();
                    }
                } catch (Exception ex) {
                    message.status = "error";
                    message.output = "Failed to manipulate component: " + ex.Message;
                }
            });
        }
        private static void handle_modify_component_variable(GH_Document doc, WsMessage message)
        {
            ExecuteOnMainThread(d => {
                try {
                    Guid cGuid = Guid.Parse(message.request["guid"].ToString());
                    // Only the exact string "Output" targets outputs; any other value targets
                    // inputs. An action other than "add" or "remove" falls through to the rename
                    // and access branch.
                    string targetMode = message.request["target_mode"]?.ToString() ?? "Input";
                    string action = message.request["action"]?.ToString() ?? "rename";
                    var indices = message.request["indices"]?.ToObject<List<int>>() ?? new List<int>();
                    var names = message.request["names"]?.ToObject<List<string>>();
                    var accessTypes = message.request["access_types"]?.ToObject<List<string>>();

                    IGH_Component component = doc.FindObject(cGuid, false) as IGH_Component;
                    if (component == null) { message.status = "error"; message.output = "Component not found."; return; }

                    bool isOutput = targetMode == "Output";
                    var paramsList = isOutput ? component.Params.Output : component.Params.Input;
                    var varComp = component as IGH_VariableParameterComponent;
                    GH_ParameterSide side = isOutput ? GH_ParameterSide.Output : GH_ParameterSide.Input;

                    if (action == "add")
                    {
                        if (varComp != null) {
                            // Indices are processed from highest to lowest.
                            indices.Sort();
                            indices.Reverse();
                            foreach (int idx in indices) {
                                // Indices are clamped to 0..Count: with 4 parameters, -3 becomes 0
                                // and 10 becomes 4, which appends.
                                int safeIndex = Math.Max(0, Math.Min(idx, paramsList.Count));
                                if (varComp.CanInsertParameter(side, safeIndex)) {
                                    IGH_Param p = varComp.CreateParameter(side, safeIndex);
                                    if (p == null) { p = new Param_GenericObject { Access = GH_ParamAccess.item }; }
                                    // New parameters are named by their clamped index, for example
                                    // "in_2" or "out_0".
                                    string newName = (isOutput ? "out_" : "in_") + safeIndex.ToString();
                                    p.Name = newName;
                                    p.NickName = newName;
                                    if (isOutput) {
                                        // Registering appends at the end, so the parameter is
                                        // taken off the end and reinserted at safeIndex. With 3
                                        // inputs and safeIndex 1, it is appended at 3, removed,
                                        // then inserted at 1. A later lower insert shifts it up
                                        // while it keeps its "in_" name.
                                        component.Params.RegisterOutputParam(p);
                                        component.Params.Output.RemoveAt(component.Params.Output.Count - 1);
                                        component.Params.Output.Insert(safeIndex, p);
                                    } else {
                                        component.Params.RegisterInputParam(p);
                                        component.Params.Input.RemoveAt(component.Params.Input.Count - 1);
                                        component.Params.Input.Insert(safeIndex, p);
                                    }
                                }
                            }
                        }
                    }
                    else if (action == "remove")
                    {
                        if (varComp != null) {
                            indices.Sort(); 
                            indices.Reverse(); // Remove from highest down
                            foreach (int idx in indices) {
                                // Out-of-range indices are ignored; going from high to low means
                                // each removal leaves the lower indices still to be processed
                                // unchanged.
                                if (idx >= 0 && idx < paramsList.Count) {
                                    if (varComp.CanRemoveParameter(side, idx)) {
                                        var p = paramsList[idx];
                                        // The parameter is captured before DestroyParameter so the
                                        // unregister call still targets the same object.
                                        varComp.DestroyParameter(side, idx);
                                        if (isOutput) component.Params.UnregisterOutputParameter(p, true); 
                                        else component.Params.UnregisterInputParameter(p, true);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // indices pairs with names and access_types by position; a missing or
                        // blank entry leaves that property of the parameter unchanged.
                        for (int i = 0; i < indices.Count; i++) {
                            int idx = indices[i];
                            if (idx >= 0 && idx < paramsList.Count) {
                                if (names != null && i < names.Count && !string.IsNullOrWhiteSpace(names[i])) {
                                    paramsList[idx].Name = names[i].Trim();
                                    paramsList[idx].NickName = names[i].Trim();
                                }
                                if (accessTypes != null && i < accessTypes.Count && !string.IsNullOrWhiteSpace(accessTypes[i])) {
                                    // Matching ignores case; any value other than "list" or "tree"
                                    // sets item access.
                                    string at = accessTypes[i].Trim().ToLower();
                                    if (at == "list") paramsList[idx].Access = GH_ParamAccess.list;
                                    else if (at == "tree") paramsList[idx].Access = GH_ParamAccess.tree;
                                    else paramsList[idx].Access = GH_ParamAccess.item;
                                }
                            }
                        }
                    }

                    component.Params.OnParametersChanged();

                    // Only VariableParameterMaintenance is attempted here, and any failure in it
                    // is ignored.
                    if (component.GetType().FullName.Contains("RhinoCodePluginGH")) {
                        try {
                            dynamic c = component;
                            c.VariableParameterMaintenance();
                        } catch { }
                    }

                    component.ExpireSolution(false);
                    message.status = "success";
                    message.output = "Variables modified.";
                } catch (Exception ex) {
                    message.status = "error";
                    message.output = ex.Message;
                }
            });
        }
        private static void handle_modify_parameter_modifiers(GH_Document doc, WsMessage message)
        {
            ExecuteOnMainThread(d => {
                try {
                    Guid cGuid = Guid.Parse(message.request["guid"].ToString());
                    string targetMode = message.request["target_mode"]?.ToString() ?? "Input";
                    var modifiers = message.request["modifiers"]?.ToObject<List<string>>();

                    IGH_Component component = doc.FindObject(cGuid, false) as IGH_Component;
                    if (component == null) { message.status = "error"; message.output = "Component not found."; return; }

                    // Every parameter on the chosen side is reset, including those with no entry
                    // in modifiers, so omitted entries clear existing modifiers.
                    var paramsList = targetMode == "Output" ? component.Params.Output : component.Params.Input;
                    for (int i = 0; i < paramsList.Count; i++) {
                        var p = paramsList[i];
                        
                        // Reset properties first
                        p.DataMapping = GH_DataMapping.None;
                        p.Simplify = false;
                        p.Reverse = false;

                        // Matching is by substring, ignoring case: "Graft,Reverse" sets Graft and
                        // Reverse. Graft wins when both graft and flatten appear.
                        if (modifiers != null && i < modifiers.Count && !string.IsNullOrWhiteSpace(modifiers[i])) {
                            string mod = modifiers[i].ToLower();
                            if (mod.Contains("graft")) p.DataMapping = GH_DataMapping.Graft;
                            else if (mod.Contains("flatten")) p.DataMapping = GH_DataMapping.Flatten;
                            
                            if (mod.Contains("simplify")) p.Simplify = true;
                            if (mod.Contains("reverse")) p.Reverse = true;
                        }
                    }

                    component.Params.OnParametersChanged();
                    component.ExpireSolution(false);
                    message.status = "success";
                    message.output = "Modifiers updated.";
                } catch (Exception ex) {
                    message.status = "error";
                    message.output = ex.Message;
                }
            });
        }
        private static void handle_modify_grips(GH_Document doc, WsMessage message)
        {
            ExecuteOnMainThread(d => {
                try
                {
                    // A missing or malformed "guid" throws here and is reported by the catch as a
                    // modify_grips failure.
                    Guid targetGuid = Guid.Parse(message.request["guid"].ToString());
                    var component = doc.FindObject(targetGuid, false) as IGH_Component;
                    if (component != null)
                    {
                        // The whole request object is deserialized into ZUIData, so the grip
                        // settings are read from the same top-level keys as "guid".
                        ZUIData zuiData = message.request.ToObject<ZUIData>();
                        HandleZUI(component, zuiData);
                        // The layout is expired and rebuilt after HandleZUI, so the attributes
                        // reflect the new parameter set before the solution is expired.
                        component.Attributes.ExpireLayout();
                        component.Attributes.PerformLayout();
                        component.ExpireSolution(false);
                        
                        message.status = "success";
                        // The counts are read after the edits and reflect the component's final
                        // number of inputs and outputs.
                        message.output = $"Grips modified. Inputs: {component.Params.Input.Count}, Outputs: {component.Params.Output.Count}";
                    }
                    else
                    {
                        // A missing object and an object that is not a component both give this
                        // same error.
                        message.status = "error";
                        message.output = "Component not found or is not a valid component.";
                    }
                }
                catch (Exception ex)
                {
                    message.status = "error";
                    message.output = "modify_grips failed: " + ex.Message;
                }
            });
        }
    }
}
