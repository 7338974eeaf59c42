/*
 * Replaces one selected legacy Python script component with a CustomPythonComponent that carries
 * its script, parameters and wiring. PerformMigration checks the selection and then pulls the
 * script text by the route the mode selects: a reflective walk over the component's members, a
 * CodeInput property, or a GH_Archive item. ReplaceSubscripts converts Unicode subscripts in the
 * code and in parameter nicknames, which are then stripped to identifier characters. Code without
 * a RunScript or MyComponent marker is wrapped in a class, wires are moved by matching the cleaned
 * names, and the new component takes the owner's place.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel.Expressions;
using GH_IO;
using GH_IO.Serialization;
using System.Reflection;
using Rhino;

namespace Zalbetro.code.Migration
{
    public static class MigrationLogicPython
    {
        /// <summary>
        /// Rewrites Unicode subscript digits and letters as ASCII, with one underscore before each
        /// run of subscripts rather than before each character. For example, "x₁₂" gives "x_12":
        /// '₁' appends "_1" and sets lastWasSub, then '₂' appends only "2". Any character outside
        /// the map is copied unchanged and ends the run. Null and empty input come back as they
        /// were.
        /// </summary>
        private static string ReplaceSubscripts(string input)
        {
            if (string.IsNullOrEmpty(input)) return input;
            
            // Map of subscript numbers to standard chars
            var subScripts = new Dictionary<char, string>
            {
                { '₀', "_0" }, { '₁', "_1" }, { '₂', "_2" }, { '₃', "_3" }, { '₄', "_4" },
                { '₅', "_5" }, { '₆', "_6" }, { '₇', "_7" }, { '₈', "_8" }, { '₉', "_9" },
                { 'ₐ', "_a" }, { 'ₑ', "_e" }, { 'ₒ', "_o" }, { 'ₓ', "_x" }, { 'ₕ', "_h" },
                { 'ₖ', "_k" }, { 'ₗ', "_l" }, { 'ₘ', "_m" }, { 'ₙ', "_n" }, { 'ₚ', "_p" },
                { 'ₛ', "_s" }, { 'ₜ', "_t" }
            };

            var sb = new System.Text.StringBuilder();
            bool lastWasSub = false;
            foreach (char c in input)
            {
                if (subScripts.TryGetValue(c, out string repl))
                {
                    if (lastWasSub) 
                        sb.Append(repl.Substring(1)); // Strip the leading underscore if part of a sequence
                    else 
                        sb.Append(repl);
                    lastWasSub = true;
                }
                else
                {
                    sb.Append(c);
                    lastWasSub = false;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Searches obj depth-first by reflection over public and non-public instance members,
        /// properties before fields, recursing into each non-simple member value. It returns the
        /// first string longer than 10 characters whose lower-cased member name is in the accepted
        /// set, so a match inside a nested property wins over a matching field on obj itself. It
        /// returns null when nothing matches.
        /// </summary>
        private static string DeepScanForScript(object obj, int depth)
        {
            // Depths 0 to 6 are scanned, seven levels in all. The only cycle check below is the
            // direct self-reference test, so this cap is what ends recursion through longer loops
            // of objects.
            if (depth > 6 || obj == null) return null;
            
            Type t = obj.GetType();
            // Simple value types and any type in the System.Collections or System.Drawing
            // namespaces are not descended into.
            if (t.IsPrimitive || t == typeof(Guid) || t == typeof(DateTime) || t == typeof(decimal)) return null;
            var fullName = t.FullName;
            if (fullName.StartsWith("System.Collections") || fullName.StartsWith("System.Drawing")) return null;

            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            // Scan Properties
            PropertyInfo[] props = t.GetProperties(flags);
            foreach (var p in props)
            {
                // Getters that throw, including indexed properties that GetValue cannot read
                // without an index, are caught so the scan moves on to the next member.
                try
                {
                    if (p.PropertyType == typeof(string))
                    {
                        string val = p.GetValue(obj) as string;
                        // Every string over 10 characters is logged to the Rhino command line with
                        // its depth, type and member name, whether or not the name matches.
                        if (!string.IsNullOrEmpty(val) && val.Length > 10)
                        {
                            RhinoApp.WriteLine($"[Zalbetro Debug] D{depth} P:{t.Name}.{p.Name} (Len: {val.Length})");
                            string n = p.Name.ToLower();
                            if (n == "code" || n == "text" || n == "scriptsource" || n == "codeinput" || n == "source") 
                                return val;
                        }
                    }
                    else if (!p.PropertyType.IsPrimitive && p.PropertyType != typeof(Guid) && p.PropertyType != typeof(DateTime) && p.PropertyType != typeof(decimal) && !p.PropertyType.FullName.StartsWith("System.Drawing"))
                    {
                        object propVal = p.GetValue(obj);
                        // Only a member pointing straight back to obj is skipped; other repeats
                        // are bounded by the depth cap.
                        if (propVal != null && propVal != obj)
                        {
                            string res = DeepScanForScript(propVal, depth + 1);
                            if (res != null) return res;
                        }
                    }
                }
                catch {}
            }

            // Scan Fields
            FieldInfo[] fields = t.GetFields(flags);
            foreach (var f in fields)
            {
                try
                {
                    if (f.FieldType == typeof(string))
                    {
                        string val = f.GetValue(obj) as string;
                        if (!string.IsNullOrEmpty(val) && val.Length > 10)
                        {
                            RhinoApp.WriteLine($"[Zalbetro Debug] D{depth} F:{t.Name}.{f.Name} (Len: {val.Length})");
                            string n = f.Name.ToLower();
                            // Fields also accept "_text" and "_code", which the property check
                            // does not.
                            if (n == "code" || n == "text" || n == "scriptsource" || n == "codeinput" || n == "source" || n == "_text" || n == "_code")
                                return val;
                        }
                    }
                    else if (!f.FieldType.IsPrimitive && f.FieldType != typeof(Guid) && f.FieldType != typeof(DateTime) && f.FieldType != typeof(decimal) && !f.FieldType.FullName.StartsWith("System.Drawing"))
                    {
                        object fieldVal = f.GetValue(obj);
                        if (fieldVal != null && fieldVal != obj)
                        {
                            string res = DeepScanForScript(fieldVal, depth + 1);
                            if (res != null) return res;
                        }
                    }
                }
                catch {}
            }

            return null;
        }

        /// <summary>
        /// owner is the component running the migration, and it is the one removed at the end.
        /// Modes "Iron Python" and "Python 3" run the deep scan first. "Old Python" always runs the
        /// property and archive fallback, and any other mode reaches the fallback too because code
        /// starts empty. Each rejection shows a message box and returns before the document
        /// changes.
        /// </summary>
        public static void PerformMigration(GH_Document doc, IGH_Component owner, string mode)
        {
            if (doc == null) return;

            // The owner is left out, so it may be selected together with the legacy component.
            var selected = doc.SelectedObjects().Where(o => o != owner).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("Please select a legacy GhPython component to migrate.", "Migration Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (selected.Count > 1)
            {
                MessageBox.Show("Please select exactly ONE legacy GhPython component to migrate.", "Migration Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A selected parameter, group or other non-component object fails this cast.
            IGH_Component legacy = selected[0] as IGH_Component;
            if (legacy == null)
            {
                MessageBox.Show("Selected object is not a component.", "Migration Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string typeName = legacy.GetType().FullName;
            // Because "GhPython" contains "Python", the prompt appears only for a null type name
            // or one without "Python"; any answer but Yes aborts.
            if (typeName == null || !typeName.Contains("GhPython") && !typeName.Contains("Python"))
            {
                var result = MessageBox.Show($"The selected component type ({typeName}) doesn't appear to be a GhPython component. Attempt migration anyway?", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (result != DialogResult.Yes) return;
            }

            string code = "";
            RhinoApp.WriteLine("\n--- [Zalbetro] Starting Python Migration Scan ---");
            RhinoApp.WriteLine("Mode: " + mode);
            RhinoApp.WriteLine("Component Type: " + legacy.GetType().FullName);

            if (mode == "Iron Python" || mode == "Python 3")
            {
                // A failed scan leaves code null, which the IsNullOrEmpty test below treats like
                // an empty result.
                code = DeepScanForScript(legacy, 0);
                if (code != null)
                    RhinoApp.WriteLine($"[Zalbetro] Successfully extracted code via Deep Scan ({code.Length} chars)");
                else
                    RhinoApp.WriteLine("[Zalbetro] Deep Scan failed to find any script code.");
            }

            if (mode == "Old Python" || string.IsNullOrEmpty(code))
            {
                try 
                {
                    RhinoApp.WriteLine("[Zalbetro] Attempting to read 'CodeInput' property...");
                    var prop = legacy.GetType().GetProperty("CodeInput", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (prop != null)
                    {
                        // A property of another type yields null here and leaves code as it was.
                        string val = prop.GetValue(legacy) as string;
                        if (val != null) 
                        {
                            code = val;
                            RhinoApp.WriteLine("[Zalbetro] Found 'CodeInput' via Reflection.");
                        }
                    }
                }
                catch (Exception ex) 
                { 
                    RhinoApp.WriteLine("[Zalbetro] Reflection error: " + ex.Message);
                }

                if (string.IsNullOrEmpty(code))
                {
                    RhinoApp.WriteLine("[Zalbetro] Attempting GH_Archive fallback...");
                    GH_Archive archive = new GH_Archive();
                    // AppendObject sits outside the try below, so an exception it throws is not
                    // caught here.
                    archive.AppendObject(legacy, "Component");
                    try 
                    {
                        // The item "CodeInput" is tried before "Code"; if the chunk has neither,
                        // code stays empty.
                        var chunk = archive.GetRootNode.FindChunk("Component");
                        if (chunk != null)
                        {
                            if (chunk.ItemExists("CodeInput")) 
                            {
                                code = chunk.GetString("CodeInput");
                                RhinoApp.WriteLine("[Zalbetro] Found 'CodeInput' in GH_Archive.");
                            }
                            else if (chunk.ItemExists("Code"))
                            {
                                code = chunk.GetString("Code");
                                RhinoApp.WriteLine("[Zalbetro] Found 'Code' in GH_Archive.");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        RhinoApp.WriteLine("[Zalbetro] GH_Archive error: " + ex.Message);
                    }
                }
            }

            if (string.IsNullOrEmpty(code))
            {
                // Declining returns before the new component is built, leaving the document
                // untouched.
                if (MessageBox.Show("Could not extract Python code from the selected component. Proceed with empty code?", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
            }

            // Fix subscripts in code
            code = ReplaceSubscripts(code ?? "");

            CustomPythonComponent zalbetro = new CustomPythonComponent();
            // Attributes are created before Pivot is set. The pivot is copied from the owner, not
            // from the legacy component, so the new component appears where the owner sits.
            zalbetro.CreateAttributes();
            zalbetro.Attributes.Pivot = new PointF(owner.Attributes.Pivot.X, owner.Attributes.Pivot.Y);

            var inputs = new List<string>();
            foreach (var param in legacy.Params.Input)
            {
                // Subscripts are converted first, then every character except ASCII letters,
                // digits and underscore is removed, and an empty or digit-led result gets a "var_"
                // prefix. For example, "a₁ b" becomes "a_1b", "2x" becomes "var_2x", and a null
                // nickname becomes "var". The list keeps one entry per legacy input, in order,
                // which the transfer loop relies on by index.
                string name = System.Text.RegularExpressions.Regex.Replace(ReplaceSubscripts(param.NickName ?? "var"), @"[^a-zA-Z0-9_]", "");
                if (string.IsNullOrEmpty(name) || char.IsDigit(name[0])) name = "var_" + name;
                inputs.Add(name);
            }
            
            // These are separate copies, so changing one list does not change the other.
            zalbetro.Config.GlobalInputs = new List<string>(inputs);
            zalbetro.Config.VisibleInputs = new List<string>(inputs);

            var outputs = new List<string>();
            foreach (var param in legacy.Params.Output)
            {
                // A legacy output named "out" is dropped because the new component always has its
                // own "out"; the rest are cleaned as inputs are, with an "out_" prefix.
                if (param.NickName != "out")
                {
                    string name = System.Text.RegularExpressions.Regex.Replace(ReplaceSubscripts(param.NickName ?? "var"), @"[^a-zA-Z0-9_]", "");
                    if (string.IsNullOrEmpty(name) || char.IsDigit(name[0])) name = "out_" + name;
                    outputs.Add(name);
                }
            }
            
            // "out" comes first, followed by the cleaned legacy outputs: legacy outputs out, a, b
            // give out, a, b with a single "out".
            zalbetro.Config.GlobalOutputs = new List<string> { "out" };
            zalbetro.Config.VisibleOutputs = new List<string> { "out" };
            zalbetro.Config.GlobalOutputs.AddRange(outputs);
            zalbetro.Config.VisibleOutputs.AddRange(outputs);

            // Code with neither marker is wrapped. With inputs x and y, output a and code "a = x +
            // y", the result is a MyComponent class whose RunScript(self, x, y) holds the code
            // indented eight spaces and ends with "return a". With no outputs besides "out", it
            // ends with pass instead.
            if (!code.Contains("def RunScript") && !code.Contains("class MyComponent"))
            {
                // Wrap naked code
                string inputVars = string.Join(", ", inputs);
                string outputVars = string.Join(", ", outputs);
                
                string wrapped = "class MyComponent:\n";
                wrapped += $"    def RunScript(self, {inputVars}):\n";
                
                // Splitting on all three line-ending forms leaves the wrapped code with "\n" only;
                // blank lines are kept and indented too.
                var lines = code.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                foreach (var line in lines)
                {
                    wrapped += "        " + line + "\n";
                }
                
                if (outputs.Count > 0)
                {
                    wrapped += $"\n        return {outputVars}\n";
                }
                else
                {
                    wrapped += "\n        pass\n";
                }
                
                zalbetro.Config.Code = wrapped;
            }
            else
            {
                zalbetro.Config.Code = code;
            }

            // The wiring loops below look up parameters in zalbetro.Params by nickname after this
            // call; a name with no matching parameter leaves that wire where it was.
            zalbetro.ApplyVisibility();

            // Transfer connections
            for (int i = 0; i < legacy.Params.Input.Count; i++)
            {
                IGH_Param oldParam = legacy.Params.Input[i];
                // inputs[i] is the cleaned name of legacy input i. If two inputs clean to the same
                // name, FirstOrDefault gives both the same new parameter.
                string newParamName = inputs[i];
                
                var newParam = zalbetro.Params.Input.FirstOrDefault(p => p.NickName == newParamName);
                if (newParam != null)
                {
                    newParam.Description = oldParam.Description;
                    // Sources are added to the new input without being removed from the old one.
                    // The type hint is copied only when both parameters are script variables.
                    foreach (var source in oldParam.Sources.ToList()) newParam.AddSource(source);
                    newParam.Access = oldParam.Access;
                    newParam.Optional = oldParam.Optional;
                    
                    if (oldParam is Grasshopper.Kernel.Parameters.Param_ScriptVariable oldSV)
                    {
                        if (newParam is Grasshopper.Kernel.Parameters.Param_ScriptVariable newSV)
                            newSV.TypeHint = oldSV.TypeHint;
                    }
                }
            }

            for (int i = 0; i < legacy.Params.Output.Count; i++)
            {
                IGH_Param oldParam = legacy.Params.Output[i];
                if (oldParam.NickName == "out") continue;
                
                // The name is rebuilt exactly as for the outputs list, so the nickname lookup
                // finds the matching parameter.
                string safeName = ReplaceSubscripts(oldParam.NickName ?? "var");
                safeName = System.Text.RegularExpressions.Regex.Replace(safeName, @"[^a-zA-Z0-9_]", "");
                if (string.IsNullOrEmpty(safeName) || char.IsDigit(safeName[0])) safeName = "out_" + safeName;

                var newParam = zalbetro.Params.Output.FirstOrDefault(p => p.NickName == safeName);
                if (newParam != null)
                {
                    newParam.Description = oldParam.Description;
                    // Each downstream recipient is moved from the old output to the new one.
                    foreach (var recipient in oldParam.Recipients.ToList()) { recipient.RemoveSource(oldParam); recipient.AddSource(newParam); }
                }
            }

            // The layout is expired so the attributes are rebuilt for the new parameter set before
            // the component is added.
            zalbetro.Attributes.ExpireLayout();
            // The owner is removed, not the legacy component, which stays in the document without
            // the downstream links moved above.
            doc.AddObject(zalbetro, false, int.MaxValue);
            doc.RemoveObject(owner, false);
            // Asks for a new solution so the migrated script runs with its transferred inputs.
            zalbetro.ExpireSolution(true);
        }
    }
}
