/*
 * Converts one selected legacy Grasshopper C# script component into a new CustomCSharpComponent.
 * PerformMigration checks the selection, then tries up to three ways, in order, to get the script
 * text: a reflective deep scan (only in "C# Current" mode), the ScriptSource or CodeInput
 * properties, and finally serializing the component into a GH_Archive and reading its chunks.
 * ReplaceSubscripts rewrites subscript characters in both the code and the parameter nicknames, so
 * that identifiers in the code still match the sanitized parameter names. If the code has no
 * RunScript signature, it is wrapped in a generated Script_Instance class. Input sources and
 * output recipients are then rewired onto the new component before it is added to the document.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;

using Rhino;
using Rhino.Geometry;

namespace Zalbetro.code.Migration
{
    /// <summary>
    /// Holds no state. Every member is static, and PerformMigration is the only public entry point.
    /// </summary>
    public static class MigrationLogicCSharp
    {
        /// <summary>
        /// Maps each listed Unicode subscript to an underscore plus its ASCII character, and a run
        /// of subscripts shares a single underscore. For example, "x₁₂" becomes "x_12": 'x' is
        /// copied, '₁' gives "_1", and '₂' follows a subscript, so only "2" is added. Null or empty
        /// input is returned unchanged.
        /// </summary>
        private static string ReplaceSubscripts(string input)
        {
            if (string.IsNullOrEmpty(input)) return input;
            
            // The map is rebuilt on every call. Any character not in it, including subscripts that
            // are not listed, is copied through as is.
            var subscriptMap = new Dictionary<char, string>
            {
                {'₀', "_0"}, {'₁', "_1"}, {'₂', "_2"}, {'₃', "_3"}, {'₄', "_4"},
                {'₅', "_5"}, {'₆', "_6"}, {'₇', "_7"}, {'₈', "_8"}, {'₉', "_9"},
                {'ₐ', "_a"}, {'ₑ', "_e"}, {'ₒ', "_o"}, {'ₓ', "_x"}, {'ₕ', "_h"},
                {'ₖ', "_k"}, {'ₗ', "_l"}, {'ₘ', "_m"}, {'ₙ', "_n"}, {'ₚ', "_p"},
                {'ₛ', "_s"}, {'ₜ', "_t"}
            };

            var result = new System.Text.StringBuilder();
            bool lastWasSubscript = false;
            foreach (char c in input)
            {
                if (subscriptMap.TryGetValue(c, out string mapped))
                {
                    // Every mapped value begins with "_", so inside a run the leading underscore
                    // is dropped and the run reads as one group.
                    if (lastWasSubscript && mapped.StartsWith("_")) result.Append(mapped.Substring(1));
                    else result.Append(mapped);
                    lastWasSubscript = true;
                }
                else
                {
                    result.Append(c);
                    lastWasSubscript = false;
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Walks the object graph by reflection, depth-first. All properties are scanned before any
        /// field, and each non-string member is recursed into as soon as it is met. It returns the
        /// first string longer than 10 characters whose member name, lowercased, is in the accepted
        /// list. Depths 0 to 6 are scanned, and depth 7 returns null.
        /// </summary>
        private static string DeepScanForScript(object obj, int depth)
        {
            if (depth > 6 || obj == null) return null;
            var type = obj.GetType();
            // Primitive and simple value types cannot hold script text, so the walk ends there.
            if (type.IsPrimitive || type == typeof(Guid) || type == typeof(DateTime) || type == typeof(decimal)) return null;
            // Collection and System.Drawing types are skipped, so the contents of lists and
            // dictionaries are never searched.
            if (type.FullName.StartsWith("System.Collections") || type.FullName.StartsWith("System.Drawing")) return null;

            // 1. Properties
            foreach (var prop in type.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
            {
                // Any exception from a getter is swallowed, and the scan moves on to the next
                // member.
                try
                {
                    if (prop.PropertyType == typeof(string))
                    {
                        var val = prop.GetValue(obj) as string;
                        // Every qualifying string is logged, even when its name does not match,
                        // which helps show where the code is stored.
                        if (!string.IsNullOrEmpty(val) && val.Length > 10)
                        {
                            RhinoApp.WriteLine($"[Zalbetro Debug] D{depth} P:{type.Name}.{prop.Name} (Len: {val.Length})");
                            string propName = prop.Name.ToLower();
                            // The name match ignores case, and the field check below also accepts
                            // "_text" and "_code".
                            if (propName == "code" || propName == "text" || propName == "scriptsource" || propName == "codeinput" || propName == "source") return val;
                        }
                    }
                    else if (!prop.PropertyType.IsPrimitive && prop.PropertyType != typeof(Guid) && prop.PropertyType != typeof(DateTime) && prop.PropertyType != typeof(decimal) && !prop.PropertyType.FullName.StartsWith("System.Drawing"))
                    {
                        var val = prop.GetValue(obj);
                        // This stops only direct self-references; longer cycles are bounded by the
                        // depth limit alone.
                        if (val != null && val != obj)
                        {
                            var res = DeepScanForScript(val, depth + 1);
                            if (res != null) return res;
                        }
                    }
                }
                catch { }
            }

            // 2. Fields
            foreach (var field in type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
            {
                try
                {
                    if (field.FieldType == typeof(string))
                    {
                        var val = field.GetValue(obj) as string;
                        if (!string.IsNullOrEmpty(val) && val.Length > 10)
                        {
                            RhinoApp.WriteLine($"[Zalbetro Debug] D{depth} F:{type.Name}.{field.Name} (Len: {val.Length})");
                            string fieldName = field.Name.ToLower();
                            if (fieldName == "code" || fieldName == "text" || fieldName == "scriptsource" || fieldName == "codeinput" || fieldName == "source" || fieldName == "_text" || fieldName == "_code") return val;
                        }
                    }
                    else if (!field.FieldType.IsPrimitive && field.FieldType != typeof(Guid) && field.FieldType != typeof(DateTime) && field.FieldType != typeof(decimal) && !field.FieldType.FullName.StartsWith("System.Drawing"))
                    {
                        var val = field.GetValue(obj);
                        if (val != null && val != obj)
                        {
                            var res = DeepScanForScript(val, depth + 1);
                            if (res != null) return res;
                        }
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// The owner, which is the tool block itself, is removed from the selection so it never
        /// counts as the component to migrate. A null document returns without any message.
        /// </summary>
        public static void PerformMigration(GH_Document doc, IGH_Component owner, string mode)
        {
            if (doc == null) return;
            var selectedObjects = doc.SelectedObjects().Where(o => o != owner).ToList();
            if (selectedObjects.Count == 0) { MessageBox.Show("Please select a legacy C# component to migrate.", "Migration Error", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (selectedObjects.Count > 1) { MessageBox.Show("Please select exactly ONE legacy C# component to migrate.", "Migration Error", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            
            IGH_Component sourceComp = selectedObjects[0] as IGH_Component;
            if (sourceComp == null) { MessageBox.Show("Selected object is not a component.", "Migration Error", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            
            var cType = sourceComp.GetType().FullName;
            // A heuristic check on the type name. When the name is null or matches none of the
            // markers, the user decides whether to go on.
            if (cType == null || (!cType.Contains("CSNET") && !cType.Contains("CSharp") && !cType.Contains("C#")))
            {
                if (MessageBox.Show($"The selected component type ({cType}) doesn't appear to be a C# component. Attempt migration anyway?", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            }
        
            // DeepScanForScript can set sourceCode to null, which is why every later test uses
            // IsNullOrEmpty.
            string sourceCode = "";
            string additionalCode = "";
            
            RhinoApp.WriteLine("\n--- [Zalbetro] Starting C# Migration Scan ---");
            RhinoApp.WriteLine("Mode: " + mode);
            RhinoApp.WriteLine("Component Type: " + sourceComp.GetType().FullName);

            // Any mode other than "C# Current" skips the deep scan and starts with the reflection
            // step.
            if (mode == "C# Current")
            {
                sourceCode = DeepScanForScript(sourceComp, 0);
                if (sourceCode != null) RhinoApp.WriteLine($"[Zalbetro] Successfully extracted C# code via Deep Scan ({sourceCode.Length} chars)");
                else RhinoApp.WriteLine("[Zalbetro] Deep Scan failed to find any C# script code.");
            }

            // Reflection runs only when the deep scan was skipped or found nothing. A ScriptSource
            // property is preferred, and inside it CodeInput is tried before Code.
            if (string.IsNullOrEmpty(sourceCode))
            {
                try
                {
                    RhinoApp.WriteLine("[Zalbetro] Attempting to read 'ScriptSource' property...");
                    var compType = sourceComp.GetType();
                    var scriptSourceProp = compType.GetProperty("ScriptSource", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if (scriptSourceProp != null) {
                        var scriptSource = scriptSourceProp.GetValue(sourceComp);
                        if (scriptSource != null)
                        {
                            var ssType = scriptSource.GetType();
                            var codeProp = ssType.GetProperty("CodeInput") ?? ssType.GetProperty("Code");
                            if (codeProp != null) { var val = codeProp.GetValue(scriptSource) as string; if (val != null) { sourceCode = val; RhinoApp.WriteLine("[Zalbetro] Found 'CodeInput' inside ScriptSource."); } }
                            // Additional code is picked up only here and in the archive step; the
                            // deep scan never finds it.
                            var additionalProp = ssType.GetProperty("CodeAdditional") ?? ssType.GetProperty("AdditionalCode");
                            if (additionalProp != null) { var val = additionalProp.GetValue(scriptSource) as string; if (val != null) additionalCode = val; }
                        }
                    }
                    else {
                        // A CodeInput property directly on the component is read only when the
                        // type has no ScriptSource property.
                        var codeProp = compType.GetProperty("CodeInput", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        if (codeProp != null) { var val = codeProp.GetValue(sourceComp) as string; if (val != null) { sourceCode = val; RhinoApp.WriteLine("[Zalbetro] Found 'CodeInput' directly on component."); } }
                    }
                }
                catch (Exception ex) { RhinoApp.WriteLine("[Zalbetro] Reflection error: " + ex.Message); }
            }

            // GH_Archive fallback
            if (string.IsNullOrEmpty(sourceCode))
            {
                RhinoApp.WriteLine("[Zalbetro] Attempting GH_Archive fallback...");
                // Serializes the component into a fresh archive under the chunk name "Component",
                // so the stored items can be read back even when no property exposes them.
                var archive = new GH_IO.Serialization.GH_Archive();
                archive.AppendObject(sourceComp, "Component");
                try {
                    var cNode = archive.GetRootNode.FindChunk("Component");
                    if (cNode != null)
                    {
                        if (cNode.ItemExists("CodeInput")) { sourceCode = cNode.GetString("CodeInput"); RhinoApp.WriteLine("[Zalbetro] Found 'CodeInput' in GH_Archive."); }
                        if (cNode.ItemExists("CodeAdditional")) { additionalCode = cNode.GetString("CodeAdditional"); }
                        // Values in the ScriptSource chunk are read after the top-level items, so
                        // they win when both exist.
                        var sNode = cNode.FindChunk("ScriptSource");
                        if (sNode != null) {
                            if (sNode.ItemExists("CodeInput")) { sourceCode = sNode.GetString("CodeInput"); RhinoApp.WriteLine("[Zalbetro] Found 'CodeInput' in ScriptSource chunk inside GH_Archive."); }
                            if (sNode.ItemExists("CodeAdditional")) { additionalCode = sNode.GetString("CodeAdditional"); }
                        }
                    }
                } catch (Exception ex) { RhinoApp.WriteLine("[Zalbetro] GH_Archive error: " + ex.Message); }
            }

            if (string.IsNullOrEmpty(sourceCode))
            {
                // Answering No aborts before anything is created or changed.
                if (MessageBox.Show("Could not extract C# code from the selected component. Proceed with empty code?", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            }
            // Subscripts are replaced here and in the nicknames below, so a variable written "x₁"
            // in the code and a parameter named "x₁" both become "x_1".
            if (!string.IsNullOrEmpty(sourceCode)) sourceCode = ReplaceSubscripts(sourceCode);
            else sourceCode = "";

            // Create new component
            var targetComp = new CustomCSharpComponent();
            targetComp.CreateAttributes();
            // The new block is placed at the tool block's pivot, not at the legacy component's
            // position.
            targetComp.Attributes.Pivot = new System.Drawing.PointF(owner.Attributes.Pivot.X, owner.Attributes.Pivot.Y);

            var globalInputs = new List<string>();
            var varTypes = new List<string>();
            foreach (var p in sourceComp.Params.Input) {
                // Removes every character outside [a-zA-Z0-9_]. For example, "a b-1" becomes
                // "ab1", and "2x" becomes "var_2x" because it starts with a digit. Names that
                // clean to the same text are kept as duplicates.
                string safeName = Regex.Replace(ReplaceSubscripts(p.NickName ?? "var"), "[^a-zA-Z0-9_]", "");
                if (string.IsNullOrEmpty(safeName) || char.IsDigit(safeName[0])) safeName = "var_" + safeName;
                globalInputs.Add(safeName);
                
                // Capture variable type
                if (p is Param_ScriptVariable svp) {
                    // varTypes stays index-aligned with globalInputs because exactly one entry is
                    // added per input. Inputs without a type hint, and inputs that are not script
                    // variables, get "object".
                    if (svp.TypeHint != null) varTypes.Add(svp.TypeHint.TypeName);
                    else varTypes.Add("object");
                } else {
                    varTypes.Add("object");
                }
            }

            // Separate list copies, so the global and visible lists can change independently.
            targetComp.Config.GlobalInputs = new List<string>(globalInputs);
            targetComp.Config.VisibleInputs = new List<string>(globalInputs);
            
            var globalOuts = new List<string>();
            foreach (var p in sourceComp.Params.Output) {
                // "out" is left out because it is always added first as the fixed output below.
                if (p.NickName != "out") {
                    string safeName = Regex.Replace(ReplaceSubscripts(p.NickName ?? "var"), "[^a-zA-Z0-9_]", "");
                    if (string.IsNullOrEmpty(safeName) || char.IsDigit(safeName[0])) safeName = "out_" + safeName;
                    globalOuts.Add(safeName);
                }
            }
            // "out" is always the first output, followed by the sanitized outputs in source order.
            targetComp.Config.GlobalOutputs = new List<string> { "out" };
            targetComp.Config.VisibleOutputs = new List<string> { "out" };
            targetComp.Config.GlobalOutputs.AddRange(globalOuts);
            targetComp.Config.VisibleOutputs.AddRange(globalOuts);

            // Save the original source code verbatim.
            if (sourceCode.Contains("private void RunScript(")) {
                // Code that already declares RunScript is stored exactly as found, and
                // additionalCode is not used in this branch.
                targetComp.Config.Code = sourceCode;
            } else {
                // Wrap the code in a full script with the parameter declarations
                string paramDecls = "";
                // Builds the RunScript parameter list. For an item input x with type name double,
                // a list input pts with Point3d, and one output a, it yields "double x,
                // List<Point3d> pts, ref object a".
                for (int i = 0; i < globalInputs.Count; i++) {
                    string tName = varTypes[i];
                    string pName = globalInputs[i];
                    
                    // Indexing Params.Input by i works because globalInputs was filled from the
                    // same list in the same order.
                    var access = sourceComp.Params.Input[i].Access;
                    if (access == GH_ParamAccess.list) tName = "List<" + tName + ">";
                    else if (access == GH_ParamAccess.tree) tName = "DataTree<" + tName + ">";
                    
                    paramDecls += $"{tName} {pName}";
                    if (i < globalInputs.Count - 1) paramDecls += ", ";
                }
                
                string outDecls = "";
                for (int i = 0; i < globalOuts.Count; i++) {
                    // Every output is declared as ref object, whatever the source output's type;
                    // the fixed "out" is not declared.
                    outDecls += $"ref object {globalOuts[i]}";
                    if (i < globalOuts.Count - 1) outDecls += ", ";
                }
                
                // The joining comma is added only when both sides are non-empty, so no stray comma
                // appears.
                if (globalOuts.Count > 0 && globalInputs.Count > 0) paramDecls += ", ";
                paramDecls += outDecls;
                
                string fullScript = @"// Grasshopper Script Instance
#region Usings
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

using Rhino;
using Rhino.Geometry;

using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
#endregion

public class Script_Instance : GH_ScriptInstance
{
    private void RunScript(" + paramDecls + @")
    {
";
                // All three line-ending forms are split, and each line is indented eight spaces
                // and rejoined with "\n".
                foreach (var line in sourceCode.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None))
                {
                    fullScript += "        " + line + "\n";
                }
                
                fullScript += "    }\n";
                
                // Additional code is placed after RunScript but inside the class, as class
                // members.
                if (!string.IsNullOrEmpty(additionalCode)) {
                    fullScript += "    // --- Additional Code ---\n";
                    fullScript += additionalCode + "\n";
                }
                
                fullScript += "}\n";
                
                targetComp.Config.Code = fullScript;
            }

            // The matching below looks up targetComp.Params by nickname after this call, and any
            // name with no matching parameter is skipped without a message.
            targetComp.ApplyVisibility();

            // Transfer sources and recipients by matching NickNames
            // 1. Copy Inputs
            for (int i = 0; i < sourceComp.Params.Input.Count; i++) {
                var oldInput = sourceComp.Params.Input[i];
                string newParamName = globalInputs[i];
                // When sanitized names are duplicated, FirstOrDefault returns the first match, so
                // several old inputs can feed the same new input.
                var newInput = targetComp.Params.Input.FirstOrDefault(p => p.NickName == newParamName);
                if (newInput != null) {
                    newInput.Description = oldInput.Description;
                    // The sources are snapshotted and only added, so each upstream wire now feeds
                    // both the old input and the new one.
                    foreach (var src in oldInput.Sources.ToList()) {
                        newInput.AddSource(src);
                    }
                    newInput.Access = oldInput.Access;
                    newInput.Optional = oldInput.Optional;
                    
                    // Copy detailed CSharp script variable type hint if available
                    if (oldInput is Param_ScriptVariable oldSV && newInput is Param_ScriptVariable newSV) {
                        newSV.TypeHint = oldSV.TypeHint;
                    }
                }
            }

            // 2. Copy Outputs
            for (int i = 0; i < sourceComp.Params.Output.Count; i++) {
                var oldOutput = sourceComp.Params.Output[i];
                // Recipients of the legacy "out" output are not moved to the new fixed "out".
                if (oldOutput.NickName == "out") continue;
                
                // Recomputes exactly the sanitized name from the output loop, so the lookup finds
                // the parameter built from it.
                string safeName = Regex.Replace(ReplaceSubscripts(oldOutput.NickName ?? "var"), "[^a-zA-Z0-9_]", "");
                if (string.IsNullOrEmpty(safeName) || char.IsDigit(safeName[0])) safeName = "out_" + safeName;
                
                var newOutput = targetComp.Params.Output.FirstOrDefault(p => p.NickName == safeName);
                if (newOutput != null) {
                    newOutput.Description = oldOutput.Description;
                    foreach (var recipient in oldOutput.Recipients.ToList()) {
                        // Each downstream block is moved from the old output to the new one, so
                        // it does not receive data from both.
                        recipient.RemoveSource(oldOutput);
                        recipient.AddSource(newOutput);
                    }
                }
            }

            // Register new component and remove old
            targetComp.Attributes.ExpireLayout();
            // The new block is added and the tool block itself (owner) is removed; the selected
            // legacy block stays in the document, without the downstream links moved above.
            // Adding before removing keeps the copied wires attached while owner is taken out.
            doc.AddObject(targetComp, false, int.MaxValue);
            doc.RemoveObject(owner, false);
            
            // Force expire and solve
            targetComp.ExpireSolution(true);
        }
    }
}
