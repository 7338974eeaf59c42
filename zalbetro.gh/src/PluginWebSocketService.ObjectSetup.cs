/*
 * Turns node descriptions into live Grasshopper objects and configures them. CreateObject places a
 * new object on the document at a pivot point. ApplyConfiguration and ApplySingleParamConfig read
 * short JSON keys and write type-specific settings. Both hand single stored values to
 * SetPersistentDataGeneric, which is shared by the two. ResolveParam locates a parameter by object
 * id and port for wiring, adding ports to variable-parameter components when needed, and
 * HandleState applies hidden and locked flags. Most steps swallow exceptions, so one bad setting
 * leaves the remaining ones to run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace zalbetro
{
    public static partial class PluginWebSocketService
    {
        /// <summary>
        /// Writes one value as the only item of a persistent parameter's stored data, under path
        /// {0}. It finds the GH_PersistentParam&lt;T&gt; base type, builds a goo of T (or a basic
        /// goo when T can't be instantiated) and tries several casts. Only a successful cast
        /// replaces the data; any failure, including an exception, leaves the parameter unchanged.
        /// </summary>
        private static void SetPersistentDataGeneric(Grasshopper.Kernel.IGH_Param param, object rawValue)
        {
            // A null value means there is nothing to set, so the stored data stays as it was.
            if (rawValue == null) return;
            try
            {
                Type t = param.GetType();
                // Climbs base types until reaching the closed generic GH_PersistentParam<T>; for a
                // parameter deriving from GH_PersistentParam<GH_Number> the loop stops there with
                // T being GH_Number.
                while (t != null && (!t.IsGenericType || t.GetGenericTypeDefinition() != typeof(Grasshopper.Kernel.GH_PersistentParam<>)))
                {
                    t = t.BaseType!;
                }

                // Reaching the top of the hierarchy means the parameter has no persistent data to
                // write.
                if (t == null) return;

                var dataType = t.GetGenericArguments()[0];
                Grasshopper.Kernel.Types.IGH_Goo gooInstance = null;

                // Activator can't create an interface or abstract T, so a concrete goo is picked
                // from the raw value's exact CLR type. Only bool, int, double, float and decimal
                // match; any other value, such as a long, is wrapped as text.
                if (dataType.IsInterface || dataType.IsAbstract)
                {
                    if (rawValue is bool) gooInstance = new Grasshopper.Kernel.Types.GH_Boolean((bool)rawValue);
                    else if (rawValue is int) gooInstance = new Grasshopper.Kernel.Types.GH_Integer((int)rawValue);
                    else if (rawValue is double || rawValue is float || rawValue is decimal) gooInstance = new Grasshopper.Kernel.Types.GH_Number(Convert.ToDouble(rawValue));
                    else gooInstance = new Grasshopper.Kernel.Types.GH_String(rawValue.ToString());
                }
                else
                {
                    // A concrete T needs a public parameterless constructor; the empty goo it
                    // produces is filled by CastFrom below.
                    gooInstance = (Grasshopper.Kernel.Types.IGH_Goo)Activator.CreateInstance(dataType);
                }

                if (gooInstance == null) return;

                bool success = false;
                string rawStr = rawValue.ToString().Trim();

                if (gooInstance is Grasshopper.Kernel.Types.GH_Point || gooInstance is Grasshopper.Kernel.Types.GH_Vector)
                {
                    // Bare text like "1,2,3" becomes "{1,2,3}" for point and vector goo, while
                    // text that already has a brace is left as it is.
                    if (rawStr.Contains(",") && !rawStr.Contains("{")) rawStr = "{" + rawStr + "}";
                }

                // Three casts are tried in order: the raw object, the trimmed and possibly braced
                // text, then the text with each comma turned into a period, so "0,5" can still
                // parse as 0.5 for a number.
                if (gooInstance.CastFrom(rawValue)) success = true;
                else if (gooInstance.CastFrom(rawStr)) success = true;
                else if (rawStr.Contains(",")) { if (gooInstance.CastFrom(rawStr.Replace(',', '.'))) success = true; }

                if (success)
                {
                    // PersistentData is read from the generic base found above and held as
                    // dynamic, so Clear and Append bind at runtime to the concrete structure
                    // without naming T.
                    var pInfo = t.GetProperty("PersistentData");
                    if (pInfo != null)
                    {
                        dynamic tree = pInfo.GetValue(param);
                        if (tree != null) {
                            // Clearing first makes the parameter end with exactly this one item
                            // instead of adding it to older data.
                            tree.Clear();
                            tree.Append((dynamic)gooInstance, new Grasshopper.Kernel.Data.GH_Path(0));
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Applies type-specific settings from a JSON token to an object. Branches are tested in
        /// order and only the first match runs, so a component named "Expression" never reaches the
        /// script branch and no component reaches the parameter branch. Missing keys fall back to
        /// defaults in some branches and leave settings untouched in others.
        /// </summary>
        private static void ApplyConfiguration(Grasshopper.Kernel.IGH_DocumentObject obj, Newtonsoft.Json.Linq.JToken? v)
        {
            if (v == null) return;

            // Handle Grasshopper Number Sliders
            if (obj is Grasshopper.Kernel.Special.GH_NumberSlider slider)
            {
                try {
                    // Missing keys default to 2 decimals, a range of 0 to 10 and a value of 0.5,
                    // and zero decimals switches to integer accuracy. All assignments share one
                    // try, so a bad key skips every line after it.
                    int d = (int)(v["d"] ?? 2);
                    slider.Slider.DecimalPlaces = d;
                    slider.Slider.Type = d == 0 ? Grasshopper.GUI.Base.GH_SliderAccuracy.Integer : Grasshopper.GUI.Base.GH_SliderAccuracy.Float;
                    slider.Slider.Minimum = (decimal)(v["min"] ?? 0d);
                    slider.Slider.Maximum = (decimal)(v["max"] ?? 10d);
                    slider.SetSliderValue((decimal)(v["val"] ?? 0.5m));
                } catch {}
            }
            else if (obj is Grasshopper.Kernel.Special.GH_Panel panel)
            {
                if (v["wrap"] != null) { try { panel.Properties.Wrap = (bool)v["wrap"]; } catch {} }
                // Multiline is switched off when "ml" is absent, whereas Wrap stays as it was when
                // "wrap" is absent.
                if (v["ml"] != null) { try { panel.Properties.Multiline = (bool)v["ml"]; } catch {} } else { try { panel.Properties.Multiline = false; } catch {} }
                // Decodes the text's own escapes: a literal backslash-n becomes a line break, %2C
                // a comma and %3D an equals sign, so "a%2Cb\nc" ends up as "a,b", a line break,
                // then "c".
                if (v["text"] != null) { string txt = ((string)v["text"]).Replace("\\n", "\n").Replace("%2C", ",").Replace("%3D", "="); panel.UserText = txt; }
                // Raises the options-changed event and expires the solution without recomputing at
                // once, so the new text reaches downstream objects on the next solve.
                panel.OnObjectChanged(Grasshopper.Kernel.GH_ObjectEventType.Options);
                panel.ExpireSolution(false);
            }
            else if (obj is Grasshopper.Kernel.Special.GH_Scribble scribble && v["text"] != null)
            {
                scribble.Text = (string)v["text"];
                // The font family is fixed and the size defaults to 30 when "size" is missing.
                scribble.Font = new System.Drawing.Font("Arial", v["size"] != null ? (float)v["size"] : 30f);
            }
            else if (obj is Grasshopper.Kernel.Special.GH_BooleanToggle toggle && v["val"] != null)
            {
                toggle.Value = (bool)v["val"];
            }
            else if (obj is Grasshopper.Kernel.Special.GH_ValueList valList)
            {
                // A given list replaces all items. Each entry is split at its first colon into
                // name and expression, so "Big:10" gives name "Big" and expression "10", and
                // "a:b:c" gives "a" and "b:c". An entry with no colon, or with a colon at its
                // start, uses the whole string for both.
                if (v["list"] is Newtonsoft.Json.Linq.JArray lst)
                {
                    valList.ListItems.Clear();
                    foreach (var item in lst)
                    {
                        string str = item.ToString();
                        int sep = str.IndexOf(':');
                        if (sep > 0) valList.ListItems.Add(new Grasshopper.Kernel.Special.GH_ValueListItem(str.Substring(0, sep), str.Substring(sep + 1)));
                        else valList.ListItems.Add(new Grasshopper.Kernel.Special.GH_ValueListItem(str, str));
                    }
                }
                // "val" is passed to SelectItem as an item index, and any exception it raises is
                // ignored.
                if (v["val"] != null) { try { valList.SelectItem((int)v["val"]); } catch {} }
            }
            else if (obj is Grasshopper.Kernel.Special.GH_ColourSwatch swatch && v["val"] != null)
            {
                try { 
                    // "val" is HTML colour text such as "#FF0000". An optional "a" replaces only
                    // the alpha, so a=128 gives half-transparent red; an alpha outside 0 to 255
                    // throws and is swallowed.
                    var col = System.Drawing.ColorTranslator.FromHtml((string)v["val"]); 
                    if(v["a"] != null) col = System.Drawing.Color.FromArgb((int)v["a"], col.R, col.G, col.B);
                    swatch.SwatchColour = col; 
                } catch {}
            }
            else if (obj is Grasshopper.Kernel.IGH_Component eq && (eq.Name == "Expression" || eq.NickName == "Eval") && v["val"] != null)
            {
                try {
                    // The property is found by reflection, so any component exposing a public
                    // Expression works. OnParametersChanged follows so the component reacts to the
                    // new text.
                    var prop = eq.GetType().GetProperty("Expression");
                    if (prop != null) { prop.SetValue(eq, (string)v["val"]); eq.Params.OnParametersChanged(); }
                } catch {}
            }
            else if (obj is Grasshopper.Kernel.Special.GH_GraphMapper mapper && v["gt"] != null)
            {
                try {
                    string graphType = (string)v["gt"];
                    Grasshopper.Kernel.Graphs.IGH_Graph? graph = null;
                    var points = new List<GH_IO.Types.GH_Point2D>();

                    // Unknown names fall through to the sine graph, which gets no seed points and
                    // keeps whatever it starts with.
                    switch (graphType.ToLower()) {
                        case "linear": graph = new Grasshopper.Kernel.Graphs.GH_LinearGraph(); points.Add(new GH_IO.Types.GH_Point2D(0.0, 0.0)); points.Add(new GH_IO.Types.GH_Point2D(1.0, 1.0)); break;
                        case "bezier": graph = new Grasshopper.Kernel.Graphs.GH_BezierGraph(); points.Add(new GH_IO.Types.GH_Point2D(0.0, 0.0)); points.Add(new GH_IO.Types.GH_Point2D(0.3, 0.3)); points.Add(new GH_IO.Types.GH_Point2D(0.6, 0.6)); points.Add(new GH_IO.Types.GH_Point2D(1.0, 1.0)); break;
                        case "conic": graph = new Grasshopper.Kernel.Graphs.GH_ConicGraph(); points.Add(new GH_IO.Types.GH_Point2D(0.0, 0.0)); points.Add(new GH_IO.Types.GH_Point2D(0.5, 0.5)); points.Add(new GH_IO.Types.GH_Point2D(1.0, 1.0)); break;
                        case "sine": default: graph = new Grasshopper.Kernel.Graphs.GH_SineGraph(); break;
                    }

                    if (graph != null) {
                        if (points.Count > 0) {
                            // Seeds control points by round-tripping through an archive: the
                            // graph's current state is written, "Node" entries 0 to n-1 are
                            // overwritten with the chosen points, and the graph reads them back.
                            // Bezier, for example, gets (0,0), (0.3,0.3), (0.6,0.6) and (1,1).
                            var arch = new GH_IO.Serialization.GH_Archive();
                            arch.CreateNewRoot(true);
                            var rootNode = arch.GetRootNode;
                            graph.Write(rootNode);
                            
                            for (int i = 0; i < points.Count; i++) {
                                rootNode.SetPoint2D("Node", i, points[i]);
                            }
                            graph.Read(rootNode);
                        }

                        var container = new Grasshopper.Kernel.Graphs.GH_GraphContainer(graph);
                        var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
                        
                        // The new container is put into the mapper's non-public field and the
                        // graph is registered through a possibly non-public method, both by
                        // reflection; if either member isn't found that step is silently skipped.
                        var fieldContainer = typeof(Grasshopper.Kernel.Special.GH_GraphMapper).GetField("m_container", flags);
                        if (fieldContainer != null) fieldContainer.SetValue(mapper, container);
                        
                        var methodAdd = typeof(Grasshopper.Kernel.Graphs.GH_GraphContainer).GetMethod("AddGraph", flags);
                        if (methodAdd != null) methodAdd.Invoke(container, new object[] { graph });
                        
                        try {
                            // Round-trips the whole mapper through a fresh archive so it reloads
                            // from the state it now holds; a failure here doesn't stop the drawing
                            // and expiry below.
                            var arch = new GH_IO.Serialization.GH_Archive();
                            arch.CreateNewRoot(true);
                            var rootNode = arch.GetRootNode;
                            mapper.Write(rootNode);
                            mapper.Read(rootNode);
                        } catch {}

                        // Renders onto a throwaway 10×10 bitmap that is disposed at once, so these
                        // calls matter only for what they change in the graph or container.
                        using (var bmp = new System.Drawing.Bitmap(10, 10))
                        using (var g = System.Drawing.Graphics.FromImage(bmp))
                        {
                            graph.Draw_PreRenderGraph(g, container);
                            graph.Draw_PostRenderGraph(g, container);
                        }

                        mapper.ExpireSolution(false);
                    }
                } catch {}
            }
            else if (obj is Grasshopper.Kernel.IGH_Component scriptComp && (scriptComp.Name.Contains("Script") || scriptComp.ComponentGuid.ToString() == "b6ba1144-02d6-4a2d-b53c-ec62e290eeb7" || scriptComp.ComponentGuid.ToString().Equals("77E486D2-4752-44f2-95DF-CAEFDFE2CD8D", StringComparison.OrdinalIgnoreCase) || scriptComp.ComponentGuid.ToString().Equals("6C185A48-E3CE-45eb-89F1-E644A1439F57", StringComparison.OrdinalIgnoreCase)))
            {
                if (v["code"] != null) {
                    string newCode = (string)v["code"];
                    // "\n" stands for a line break, "\\n" for a \n escape that stays in the code
                    newCode = System.Text.RegularExpressions.Regex.Replace(newCode, @"\\(\\?)n", m => m.Groups[1].Length > 0 ? "\\n" : "\n");
                    
                    try {
                        // Tries a writable Code property on the component first, matched in any
                        // case. Otherwise it reaches a SourceCode object and sets its Code or
                        // ScriptCode property. If none is writable, the code stays unchanged.
                        var codeProp = scriptComp.GetType().GetProperty("Code", System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                        if (codeProp != null && codeProp.CanWrite) {
                            codeProp.SetValue(scriptComp, newCode);
                        } else {
                            var scProp = scriptComp.GetType().GetProperty("SourceCode", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                            if (scProp != null) {
                                var scVal = scProp.GetValue(scriptComp);
                                if (scVal != null) {
                                    var cp = scVal.GetType().GetProperty("Code", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                                    if (cp == null) cp = scVal.GetType().GetProperty("ScriptCode", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                                    if (cp != null && cp.CanWrite) cp.SetValue(scVal, newCode);
                                }
                            }
                        }
                    } catch {}
                }
            }
            else if (obj is Grasshopper.Kernel.IGH_Param par && par.SourceCount == 0)
            {
                object? pVal = null;
                try {
                    // Accepts either {"val": ...} or a bare JSON value. A JValue yields its CLR
                    // value, while any other token, such as an array, is passed on as its JSON
                    // text.
                    if (v is Newtonsoft.Json.Linq.JObject jo && jo["val"] != null) {
                        pVal = (jo["val"] is Newtonsoft.Json.Linq.JValue jv) ? jv.Value : jo["val"]?.ToString();
                    } else if (v is Newtonsoft.Json.Linq.JValue jval) {
                        pVal = jval.Value;
                    }
                } catch {}
                
                if (pVal != null) {
                    SetPersistentDataGeneric(par, pVal);
                }
            }
        }

        /// <summary>
        /// Keys are parameter positions written as text, so "0" and "2" configure the first and
        /// third parameters; keys that don't parse, and positions at or past the end of the list,
        /// are skipped.
        /// </summary>
        private static void ApplyParamConfig(List<Grasshopper.Kernel.IGH_Param> paramsList, Dictionary<string, ParamData> config)
        {
            foreach (var kvp in config)
            {
                if (int.TryParse(kvp.Key, out int pIdx) && pIdx < paramsList.Count)
                {
                    ApplySingleParamConfig(paramsList[pIdx], kvp.Value);
                }
            }
        }

        private static void ApplySingleParamConfig(Grasshopper.Kernel.IGH_Param param, ParamData d)
        {
            if (param == null) return;
            // Nickname, data mapping ("f" or "g") and wire display ("h" or "f") change only for a
            // non-empty or recognised value. Reverse and Simplify are always assigned, so a
            // missing r or s resets them to false.
            if (!string.IsNullOrEmpty(d.nk)) param.NickName = d.nk;
            if (d.m == "f") param.DataMapping = Grasshopper.Kernel.GH_DataMapping.Flatten;
            else if (d.m == "g") param.DataMapping = Grasshopper.Kernel.GH_DataMapping.Graft;
            param.Reverse = d.r.GetValueOrDefault();
            param.Simplify = d.s.GetValueOrDefault();
            if (d.wd == "h") param.WireDisplay = Grasshopper.Kernel.GH_ParamWireDisplay.hidden;
            else if (d.wd == "f") param.WireDisplay = Grasshopper.Kernel.GH_ParamWireDisplay.faint;
            
            var pt = param.GetType();
            // Expression, Reparameterize and Invert are set by reflection only when the parameter
            // type has them; p and inv can only switch their setting on, never off.
            if (!string.IsNullOrEmpty(d.x)) pt.GetProperty("Expression")?.SetValue(param, d.x);
            if (d.p.GetValueOrDefault()) pt.GetProperty("Reparameterize")?.SetValue(param, true);
            if (d.inv.GetValueOrDefault()) pt.GetProperty("Invert")?.SetValue(param, true);
            if (d.val != null && param.SourceCount == 0)
            {
                // A JValue is unwrapped to its CLR value, while any other token is passed on as it
                // is.
                object? rawVal = (d.val is Newtonsoft.Json.Linq.JValue jv) ? jv.Value : d.val;
                SetPersistentDataGeneric(param, rawVal);
            }
        }

        /// <summary>
        /// Finds the parameter addressed by object id and port index, returning null when nothing
        /// matches or the port is out of range. Objects in the spawned map are checked first, and
        /// only there does a variable-parameter component get new ports. Other document objects are
        /// matched through MatchId with no growth, and a standalone parameter object is returned
        /// itself, ignoring the port.
        /// </summary>
        private static Grasshopper.Kernel.IGH_Param? ResolveParam(Grasshopper.Kernel.GH_Document ghDoc, Dictionary<string, Grasshopper.Kernel.IGH_DocumentObject> spawned, string id, int port, bool isOutput)
        {
            if (spawned.ContainsKey(id))
            {
                var c = spawned[id];
                if (c is Grasshopper.Kernel.IGH_Component comp)
                {
                    var list = isOutput ? comp.Params.Output : comp.Params.Input;
                    if (port >= list.Count && comp is Grasshopper.Kernel.IGH_VariableParameterComponent vc)
                    {
                        int safety = 0;
                        var side = isOutput ? Grasshopper.Kernel.GH_ParameterSide.Output : Grasshopper.Kernel.GH_ParameterSide.Input;
                        // Insertion is checked once, at the current end. For port 3 on a component
                        // with 2 inputs, inputs are created at indices 2 and 3. The loop stops
                        // early if CreateParameter returns null or after 100 additions.
                        if (vc.CanInsertParameter(side, list.Count))
                        {
                            if (!isOutput)
                            {
                                while (comp.Params.Input.Count <= port && safety++ < 100)
                                {
                                    var p = vc.CreateParameter(Grasshopper.Kernel.GH_ParameterSide.Input, comp.Params.Input.Count);
                                    if (p == null) break;
                                    comp.Params.RegisterInputParam(p);
                                }
                            }
                            else
                            {
                                while (comp.Params.Output.Count <= port && safety++ < 100)
                                {
                                    var p = vc.CreateParameter(Grasshopper.Kernel.GH_ParameterSide.Output, comp.Params.Output.Count);
                                    if (p == null) break;
                                    comp.Params.RegisterOutputParam(p);
                                }
                            }
                            // Maintenance and the changed event run after all inserts, and the
                            // list is read again so the bounds check below sees the updated ports.
                            vc.VariableParameterMaintenance();
                            comp.Params.OnParametersChanged();
                            list = isOutput ? comp.Params.Output : comp.Params.Input;
                        }
                    }
                    return port < list.Count ? list[port] : null;
                }
                return c as Grasshopper.Kernel.IGH_Param;
            }
            else
            {
                var targetObj = ghDoc.Objects.FirstOrDefault(o => MatchId(o, id));
                if (targetObj != null)
                {
                    if (targetObj is Grasshopper.Kernel.IGH_Component comp)
                    {
                        var list = isOutput ? comp.Params.Output : comp.Params.Input;
                        return port < list.Count ? list[port] : null;
                    }
                    return targetObj as Grasshopper.Kernel.IGH_Param;
                }
            }
            return null;
        }

        /// <summary>
        /// Creates an object for a node at the pivot and adds it to the document. Sliders, panels
        /// and toggles are built directly. Other types are resolved to a proxy, by exact GUID
        /// first, then by name, category and subcategory. When no proxy yields an object, a warning
        /// goes to the Rhino command line and null is returned.
        /// </summary>
        private static Grasshopper.Kernel.IGH_DocumentObject? CreateObject(Node n, Grasshopper.Kernel.GH_Document doc, PointF pivot)
        {
            if (n.t == "Number Slider")
            {
                var slider = new Grasshopper.Kernel.Special.GH_NumberSlider();
                slider.CreateAttributes();
                slider.Attributes.Pivot = pivot;
                doc.AddObject(slider, false, int.MaxValue);
                return slider;
            }
            else if (n.t == "Panel")
            {
                var panel = new Grasshopper.Kernel.Special.GH_Panel();
                panel.CreateAttributes();
                panel.Attributes.Pivot = pivot;
                doc.AddObject(panel, false, int.MaxValue);
                return panel;
            }
            else if (n.t == "Boolean Toggle")
            {
                var toggle = new Grasshopper.Kernel.Special.GH_BooleanToggle();
                toggle.CreateAttributes();
                toggle.Attributes.Pivot = pivot;
                doc.AddObject(toggle, false, int.MaxValue);
                return toggle;
            }

            // 1. Guarantee Instantiation via GUID if provided
            var proxies = Grasshopper.Instances.ComponentServer.ObjectProxies;
            Grasshopper.Kernel.IGH_ObjectProxy? proxy = null;
            if (!string.IsNullOrEmpty(n.guid) && Guid.TryParse(n.guid, out Guid exactId))
            {
                proxy = proxies.FirstOrDefault(p => p.Guid == exactId);
            }

            Grasshopper.Kernel.IGH_ObjectProxy? FindProxy(string name, string category, string subCategory)
            {
                // 2. Exact overload matching using Name, Category, and SubCategory
                var found = proxies.FirstOrDefault(p => p.Desc.Name == name && p.Desc.Category == category && p.Desc.SubCategory == subCategory);

                // 3. Fallback for a differing SubCategory (e.g., "Spiders" instead of "Spider")
                if (found == null)
                {
                    // A null subcategory matches any subcategory, and "Spider" also matches
                    // "Spiders"; the first proxy found wins.
                    found = proxies.FirstOrDefault(p => p.Desc.Name == name && p.Desc.Category == category && (subCategory == null || p.Desc.SubCategory == subCategory || (subCategory != null && p.Desc.SubCategory == subCategory + "s")));
                }
                return found;
            }

            if (proxy == null)
            {
                proxy = FindProxy(n.t, n.c, n.sc);
            }

            if (proxy != null)
            {
                // Try creating directly on canvas first as it deeply initializes custom geometry like Sofistik block glyphs & UI settings
                var canvas = Grasshopper.Instances.ActiveCanvas;
                if (canvas != null)
                {
                    // The new object is recognised by growth in the object count and taken as the
                    // last item. If the canvas reports failure or the count didn't grow, the
                    // proxy's CreateInstance is used instead.
                    int initialCount = doc.Objects.Count;
                    if (canvas.InstantiateNewObject(proxy.Guid, pivot, false))
                    {
                        if (doc.Objects.Count > initialCount)
                        {
                            return doc.Objects[doc.Objects.Count - 1];
                        }
                    }
                }

                var component = proxy.CreateInstance();
                if (component != null)
                {
                    component.CreateAttributes();
                    component.Attributes.Pivot = pivot;
                    doc.AddObject(component, false, int.MaxValue);
                    return component;
                }
            }
            
            Rhino.RhinoApp.WriteLine("[zalbetro.gh] WARNING: Could not find component '" + n.t + "' in the Grasshopper Component Server.");
            return null;
        }

        /// <summary>
        /// "h" sets preview visibility on preview objects and "l" sets locking on active objects;
        /// an absent flag, or an object of the wrong kind, leaves that setting unchanged.
        /// </summary>
        private static void HandleState(Grasshopper.Kernel.IGH_DocumentObject obj, StateData s)
        {
            if (s == null) return;
            if (s.h.HasValue && obj is Grasshopper.Kernel.IGH_PreviewObject preview) preview.Hidden = s.h.Value;
            if (s.l.HasValue && obj is Grasshopper.Kernel.GH_ActiveObject active) active.Locked = s.l.Value;
        }
    }
}
