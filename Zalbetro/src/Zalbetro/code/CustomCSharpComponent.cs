/*
 * Runs user-written C# inside a Grasshopper component through RhinoCode's C# language and exposes
 * the script's variables as ports. Config holds the code and the ordered port-name lists.
 * SyncParamsFromCode derives those lists from the RunScript signature, and ApplyVisibility
 * reshapes the component's parameters to match them. On each solve, SolveInstance redirects
 * Console output and calls ExecuteCSharp. ExecuteCSharp publishes inputs into AppDomain data slots
 * keyed by the instance GUID, wraps a Script_Instance class in generated bootstrap code, builds a
 * new code object only when the generated source differs, runs it and reads outputs back from the
 * same slots. Config travels with saved documents as JSON through Write and Read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Eto.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;

using Rhino.Runtime.Code;
using Rhino.Runtime.Code.Languages;
using Rhino.PlugIns;

namespace Zalbetro.code
{
    public class CustomCSharpComponent : GH_Component, ICustomScriptComponent, IGH_VariableParameterComponent
    {
        /// <summary>
        /// Cache key for _compiledCode. It holds the full generated source from the last time a
        /// code object was created and is compared against the new source on every run.
        /// </summary>
        private string _lastCompiledSource = null;
        /// <summary>
        /// The code object from csLang.CreateCode, reused across solves while the generated source
        /// stays identical. Its Diagnostics are read after each run and again when an exception is
        /// reported.
        /// </summary>
        private Rhino.Runtime.Code.Code _compiledCode = null;

        /// <summary>
        /// Returns the component itself for callers that reach it through ICustomScriptComponent.
        /// </summary>
        public Grasshopper.Kernel.GH_Component AsGHComponent() => this;

        /// <summary>
        /// Holds the script text, the language and the ordered port-name lists (Global*), plus the
        /// names marked visible (Visible*). The parameter methods below read and rewrite these
        /// lists, and Write and Read serialize the whole object as JSON.
        /// </summary>
        public ComponentConfig Config { get; set; } = new ComponentConfig();

        /// <summary>The code as the engine reads and sets it; set, the ports follow it as the editor's SAVE does.</summary>
        public string Code { get => Config.Code; set { Config.Code = value; SyncParamsFromCode(); ApplyVisibility(); } }

        /// <summary>
        /// Console text for the script. It is reset at the start of each solve, appended to by
        /// ExecuteCSharp with stream output and error sections, then finalized in SolveInstance and
        /// sent to the "out" port.
        /// </summary>
        public string LastConsoleOutput { get; set; } = "";

        /// <summary>
        /// Sets up a default script with inputs x and y, output a and the console port "out". The
        /// template's RunScript signature matches these lists: SyncParamsFromCode would derive
        /// inputs [x, y] and outputs [a], then keep "out" in front, giving [out, a].
        /// </summary>
        public CustomCSharpComponent()
          : base(".C#", ".C#", "A custom C# scriptable node using Monaco Editor and RhinoCode.", "Zalbetro.Code", "Script")
        {
            Config.Language = "csharp";
            Config.GlobalInputs = new List<string> { "x", "y" };
            Config.GlobalOutputs = new List<string> { "out", "a" };
            Config.VisibleInputs = new List<string> { "x", "y" };
            Config.VisibleOutputs = new List<string> { "out", "a" };
            
            // The default template is a Script_Instance deriving from GH_ScriptInstance with a
            // private RunScript. ExecuteCSharp declares that base class in the generated source
            // and calls RunScript by reflection, so the members listed in Notes are the ones that
            // generated class provides.
            Config.Code = @"// Grasshopper Script Instance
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
    #region Notes
    /* 
      Members:
        RhinoDoc RhinoDocument
        GH_Document GrasshopperDocument
        IGH_Component Component
        int Iteration

      Methods (Virtual & overridable):
        Print(string text)
        Print(string format, params object[] args)
        Reflect(object obj)
        Reflect(object obj, string method_name)
    */
    #endregion

    private void RunScript(object x, object y, ref object a)
    {
        // Write your logic here
        a = null;
    }
}";
        }

        public override void CreateAttributes()
        {
            // Installs the custom attributes class in place of the default ones.
            m_attributes = new CustomCSharpComponentAttributes(this);
        }

        /// <summary>
        /// After base registration, loads the RhinoCode plug-in so that RhinoCode.Languages can
        /// offer a C# language at solve time. The id is looked up by name first, with a fixed GUID
        /// used when the lookup returns Guid.Empty. Any exception from the lookup or load is
        /// swallowed, so adding the component still succeeds; ExecuteCSharp reports a missing
        /// engine on its own.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            try
            {
                Guid id = PlugIn.IdFromName("RhinoCodePlugin");
                if (id == Guid.Empty)
                {
                    id = new Guid("1c4da962-d4a0-4fc7-bf96-b07af0cda19c");
                }
                PlugIn.LoadPlugIn(id);
            }
            catch { }
        }

        /// <summary>
        /// Builds one optional, item-access script-variable input per name in Config.GlobalInputs,
        /// in list order. AllowTreeAccess lets a port's access be switched later, and ExecuteCSharp
        /// reads each port's access at solve time.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            foreach (var name in Config.GlobalInputs)
            {
                pManager.AddParameter(new Param_ScriptVariable
                {
                    Name = name,
                    NickName = name,
                    Description = "Input " + name,
                    Access = GH_ParamAccess.item,
                    Optional = true,
                    AllowTreeAccess = true,
                    ShowHints = true
                });
            }
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Replaces the output list with the default [out, a] in three cases: it is null, it is
            // empty, or it holds only "a". In those cases the console port exists. Any other list
            // is used as it stands, with each name becoming a generic item output and "out"
            // getting the console description.
            if (Config.GlobalOutputs == null || Config.GlobalOutputs.Count == 0 || (Config.GlobalOutputs.Count == 1 && Config.GlobalOutputs[0] == "a"))
            {
                Config.GlobalOutputs = new List<string> { "out", "a" };
                Config.VisibleOutputs = new List<string> { "out", "a" };
            }
            foreach (var name in Config.GlobalOutputs)
            {
                pManager.AddGenericParameter(name, name, name == "out" ? "Console output" : "Output " + name, GH_ParamAccess.item);
            }
        }

        /// <summary>
        /// Reshapes the live Params to match Config's Global lists. It deduplicates the config
        /// lists, drops duplicate-named params (keeping the first), unregisters params whose names
        /// left the config, registers params for new names, then reorders both sides to list order.
        /// The Visible lists are only deduplicated here. OnParametersChanged, a layout expiry and
        /// ExpireSolution(true) at the end make the canvas and the data recompute with the new
        /// ports.
        /// </summary>
        public void ApplyVisibility()
        {
            if (Config == null) return;

            // Ensure no duplicate entries in config lists
            Config.GlobalInputs = Config.GlobalInputs.Distinct().ToList();
            Config.VisibleInputs = Config.VisibleInputs.Distinct().ToList();
            Config.GlobalOutputs = Config.GlobalOutputs.Distinct().ToList();
            Config.VisibleOutputs = Config.VisibleOutputs.Distinct().ToList();

            // Just sync internal params against config
            var inputsByName = new Dictionary<string, IGH_Param>();
            // ToList snapshots the collection because unregistering changes Params.Input during
            // the loop. Example: inputs [x, x, y] leave x and y in the dictionary, and the second
            // x is unregistered.
            foreach (var p in Params.Input.ToList())
            {
                if (!inputsByName.ContainsKey(p.Name))
                    inputsByName[p.Name] = p;
                else
                    Params.UnregisterInputParameter(p, false); // Remove duplicate
            }

            var outputsByName = new Dictionary<string, IGH_Param>();
            foreach (var p in Params.Output.ToList())
            {
                if (!outputsByName.ContainsKey(p.Name))
                    outputsByName[p.Name] = p;
                else
                    Params.UnregisterOutputParameter(p, false); // Remove duplicate
            }

            // Remove parameters that are no longer in the config
            foreach (var existing in inputsByName.Values)
            {
                // Existing params whose names remain listed are kept untouched, which preserves
                // their wires, access mode and settings. Names are compared exactly, including
                // case.
                if (!Config.GlobalInputs.Contains(existing.Name))
                {
                    Params.UnregisterInputParameter(existing, false);
                }
            }

            foreach (var existing in outputsByName.Values)
            {
                if (!Config.GlobalOutputs.Contains(existing.Name))
                {
                    Params.UnregisterOutputParameter(existing, false);
                }
            }

            // Add required missing parameters
            foreach (var name in Config.GlobalInputs)
            {
                // New inputs use the same settings as RegisterInputParams. CreateAttributes runs
                // before registering so the param has canvas attributes when the layout is
                // rebuilt.
                if (!inputsByName.ContainsKey(name))
                {
                    IGH_Param newParam = new Param_ScriptVariable
                    {
                        Name = name,
                        NickName = name,
                        Description = "Input " + name,
                        Access = GH_ParamAccess.item,
                        Optional = true,
                        AllowTreeAccess = true,
                        ShowHints = true
                    };
                    newParam.CreateAttributes();
                    Params.RegisterInputParam(newParam);
                }
            }

            foreach (var name in Config.GlobalOutputs)
            {
                if (!outputsByName.ContainsKey(name))
                {
                    // New outputs are plain generic-object params, matching what
                    // RegisterOutputParams creates, rather than script variables.
                    IGH_Param newParam = new Param_GenericObject
                    {
                        Name = name,
                        NickName = name,
                        Description = name == "out" ? "Console output" : "Output " + name,
                        Access = GH_ParamAccess.item
                    };
                    newParam.CreateAttributes();
                    Params.RegisterOutputParam(newParam);
                }
            }

            // Explicit re-order: Params.Input and Params.Output collections must be sorted to EXACTLY match config lists
            var inp = Params.Input.ToList();
            Params.Input.Clear();
            foreach (var name in Config.GlobalInputs)
            {
                var p = inp.FirstOrDefault(x => x.Name == name);
                if (p != null) Params.Input.Add(p);
            }

            var outp = Params.Output.ToList();
            Params.Output.Clear();
            foreach (var name in Config.GlobalOutputs)
            {
                var p = outp.FirstOrDefault(x => x.Name == name);
                if (p != null) Params.Output.Add(p);
            }

            Params.OnParametersChanged();
            if (Attributes != null) Attributes.ExpireLayout();
            ExpireSolution(true);
        }

        /// <summary>
        /// Lets ports be added or removed anywhere on either side from the canvas. The resulting
        /// changes flow back into Config through VariableParameterMaintenance.
        /// </summary>
        public bool CanInsertParameter(GH_ParameterSide side, int index) => true;
        public bool CanRemoveParameter(GH_ParameterSide side, int index) => true;

        public IGH_Param CreateParameter(GH_ParameterSide side, int index)
        {
            // New ports on either side are script variables with item access and Optional set.
            // Their name is an unused nickname invented from the uppercase alphabet against that
            // side's current params.
            Param_ScriptVariable param = new Param_ScriptVariable
            {
                AllowTreeAccess = true,
                ShowHints = true
            };

            param.Name = GH_ComponentParamServer.InventUniqueNickname("ABCDEFGHIJKLMNOPQRSTUVWXYZ", (side == GH_ParameterSide.Input) ? Params.Input : Params.Output);
            param.NickName = param.Name;
            param.Description = "Script Variable " + param.Name;
            param.Access = GH_ParamAccess.item;
            param.Optional = true;

            return param;
        }

        /// <summary>
        /// Allows removal with no extra cleanup here; the Config lists are resynced afterwards in
        /// VariableParameterMaintenance.
        /// </summary>
        public bool DestroyParameter(GH_ParameterSide side, int index) => true;

        /// <summary>
        /// Runs after ports are edited on the canvas. It copies each nickname into Name, so
        /// renaming a port renames its variable, and resets the description. It then rewrites the
        /// Global lists from the current param order. Config.Code is not changed, so the ports can
        /// differ from the RunScript signature until SyncParamsFromCode runs again.
        /// </summary>
        public void VariableParameterMaintenance()
        {
            foreach (IGH_Param param in Params.Input)
            {
                if (param.Name != param.NickName)
                {
                    param.Name = param.NickName;
                    param.Description = "Script Variable " + param.Name;
                }
            }
            foreach (IGH_Param param in Params.Output)
            {
                if (param.Name != param.NickName)
                {
                    param.Name = param.NickName;
                    param.Description = "Script Variable " + param.Name;
                }
            }
            
            // Sync config with native parameter renames
            if (Config != null)
            {
                // Overwrites the lists wholesale, so a port removed on the canvas drops out of
                // GlobalInputs or GlobalOutputs here. The visible lists only gain new names below;
                // removed names stay in them.
                Config.GlobalInputs = Params.Input.Select(p => p.Name).ToList();
                Config.GlobalOutputs = Params.Output.Select(p => p.Name).ToList();
                
                // Make any new parameters visible
                foreach (var name in Config.GlobalInputs)
                    if (!Config.VisibleInputs.Contains(name)) Config.VisibleInputs.Add(name);
                foreach (var name in Config.GlobalOutputs)
                    if (!Config.VisibleOutputs.Contains(name)) Config.VisibleOutputs.Add(name);
            }
        }

        /// <summary>
        /// Per-iteration solve. It clears the console text and skips blank code, leaving every
        /// output unset. Console.Out is redirected to a StringWriter around ExecuteCSharp so
        /// Console writes made during the run land in customOut. The finally restores the original
        /// writer even if ExecuteCSharp throws.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            LastConsoleOutput = "";
            if (string.IsNullOrWhiteSpace(Config.Code)) return;

            var originalOut = Console.Out;
            var customOut = new StringWriter();
            Console.SetOut(customOut);

            try
            {
                ExecuteCSharp(DA);
            }
            finally
            {
                Console.SetOut(originalOut);
            }

            // Default to whatever C# printed via Console.WriteLine
            string consoleOutput = customOut.ToString().Trim();
            // Captured Console.Out text goes first, then whatever ExecuteCSharp already added to
            // LastConsoleOutput. Example: Console text "hi" with stream text "ok" gives "hi\nok".
            if (!string.IsNullOrEmpty(consoleOutput))
            {
                if (string.IsNullOrEmpty(LastConsoleOutput))
                    LastConsoleOutput = consoleOutput;
                else
                    LastConsoleOutput = consoleOutput + "\n" + LastConsoleOutput;
            }

            // Also capture any Grasshopper Runtime Messages (Errors & Warnings)
            if (RuntimeMessages(GH_RuntimeMessageLevel.Error).Count > 0)
            {
                 // Error and warning messages on the component, including those ExecuteCSharp
                 // added from diagnostics, are appended as tagged sections after the console text.
                 LastConsoleOutput += "\n[ERRORS]\n" + string.Join("\n", RuntimeMessages(GH_RuntimeMessageLevel.Error));
            }
            if (RuntimeMessages(GH_RuntimeMessageLevel.Warning).Count > 0)
            {
                 LastConsoleOutput += "\n[WARNINGS]\n" + string.Join("\n", RuntimeMessages(GH_RuntimeMessageLevel.Warning));
            }

            // Cleanup empty or whitespace-only output
            LastConsoleOutput = LastConsoleOutput.Trim();
            // Fallback text when nothing was produced, so every run with non-blank code sends a
            // non-empty string to "out".
            if (string.IsNullOrEmpty(LastConsoleOutput))
            {
                LastConsoleOutput = "Execution Successful. (No console output)";
            }

            // The console port is found by name rather than position, so it works wherever "out"
            // sits in the output list. With no "out" port, the text stays only in
            // LastConsoleOutput.
            int outIndex = Params.Output.FindIndex(p => p.Name == "out");
            if (outIndex >= 0)
            {
                DA.SetData(outIndex, LastConsoleOutput);
            }
        }

        /// <summary>
        /// Finds the C# language and publishes each input to an AppDomain slot. It builds the
        /// source, wrapping Script_Instance scripts in bootstrap code, then creates a code object
        /// when the source changed. After the run it reports diagnostics, reads the output slots
        /// back into the ports and appends stream text to LastConsoleOutput. Any exception is
        /// caught at the end and reported together with the code object's diagnostics.
        /// </summary>
        private void ExecuteCSharp(IGH_DataAccess DA)
        {
            string code = Config.Code;
            if (string.IsNullOrWhiteSpace(code)) return;

            try
            {
                // Picks the first registered language whose id matches the C# spec. Null means
                // RhinoCode offers no C# language, for example when the plug-in load in
                // AddedToDocument did not succeed.
                var csLang = RhinoCode.Languages.FirstOrDefault(l => LanguageSpec.CSharp.Matches(l.Id));
                if (csLang == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "C# Engine not found.");
                    return;
                }

                using (MemoryStream consoleStream = new MemoryStream())
                using (MemoryStream errorStream = new MemoryStream())
                {
                    // The run writes its standard output and error into these memory streams,
                    // which are read back once the script and output marshalling finish.
                    var context = new Rhino.Runtime.Code.Execution.RunContext(false, false)
                    {
                        OutputStream = consoleStream,
                        ErrorStream = errorStream,
                        AutoApplyParams = true
                    };
                    
                    // The instance GUID in "N" format (32 hex digits, no hyphens) is part of every
                    // slot name, so separate components of this type use separate slots. The slot
                    // names are __nx_in_{id}_{name}, __nx_out_{id}_{name} and __nx_comp_{id}.
                    string compId = InstanceGuid.ToString("N");
                    
                    // Marshals inputs by access mode. Item access unwraps a goo through its Value
                    // property, found by reflection; list access unwraps each element the same
                    // way; tree access copies each branch into a DataTree<object>. An input with
                    // no data leaves obj null, and the slot is still written, which replaces any
                    // value from a previous iteration.
                    for (int i = 0; i < Params.Input.Count; i++)
                    {
                        GH_ParamAccess pAccess = Params.Input[i].Access;
                        object obj = null;

                        if (pAccess == GH_ParamAccess.item)
                        {
                            object val = null;
                            if (DA.GetData(i, ref val))
                            {
                                if (val is Grasshopper.Kernel.Types.IGH_Goo goo)
                                {
                                    var prop = val.GetType().GetProperty("Value");
                                    if (prop != null) val = prop.GetValue(val);
                                }
                                obj = val;
                            }
                        }
                        else if (pAccess == GH_ParamAccess.list)
                        {
                            var list = new List<object>();
                            if (DA.GetDataList(i, list))
                            {
                                for (int k = 0; k < list.Count; k++)
                                {
                                    if (list[k] is Grasshopper.Kernel.Types.IGH_Goo goo)
                                    {
                                        var prop = list[k].GetType().GetProperty("Value");
                                        if (prop != null) list[k] = prop.GetValue(list[k]);
                                    }
                                }
                                obj = list;
                            }
                        }
                        else if (pAccess == GH_ParamAccess.tree)
                        {
                            var tree = new Grasshopper.Kernel.Data.GH_Structure<Grasshopper.Kernel.Types.IGH_Goo>();
                            if (DA.GetDataTree(i, out tree))
                            {
                                DataTree<object> target = new DataTree<object>();
                                foreach (var path in tree.Paths)
                                {
                                    var branch = tree.get_Branch(path);
                                    var objBranch = new List<object>();
                                    foreach (var item in branch)
                                    {
                                        object val = item;
                                        if (item != null)
                                        {
                                            var prop = item.GetType().GetProperty("Value");
                                            if (prop != null) val = prop.GetValue(item);
                                        }
                                        objBranch.Add(val);
                                    }
                                    // Paths are rebuilt from their indices, so branch {0;1} of the
                                    // input lands at {0;1} in the tree handed to the script.
                                    target.AddRange(objBranch, new Grasshopper.Kernel.Data.GH_Path(path.Indices));
                                }
                                obj = target;
                            }
                        }

                        AppDomain.CurrentDomain.SetData($"__nx_in_{compId}_{Params.Input[i].Name}", obj);
                    }

                    // Prepends #r references for RhinoCommon, Grasshopper and GH_IO and normalizes
                    // CRLF and CR line endings to LF. Because this string is also the cache key,
                    // line-ending differences alone do not create a new code object.
                    string codeToRun = "#r \"RhinoCommon\"\n#r \"Grasshopper\"\n#r \"GH_IO\"\n" + code.Replace("\r\n", "\n").Replace("\r", "\n");
                    
                    // Only code containing "class Script_Instance" gets the generated wrapper and
                    // RunScript call. Other code runs as written after the #r lines.
                    if (codeToRun.Contains("class Script_Instance"))
                    {
                        // Declares GH_ScriptInstance inside the generated source so the template's
                        // base class resolves. It carries the four fields the bootstrap fills;
                        // Print forwards to Console.WriteLine and both Reflect overloads do
                        // nothing.
                        string bootstrap = @"
public abstract class GH_ScriptInstance
{
    public Rhino.RhinoDoc RhinoDocument;
    public Grasshopper.Kernel.GH_Document GrasshopperDocument;
    public Grasshopper.Kernel.IGH_Component Component;
    public int Iteration;
    
    public void Print(string text) { Console.WriteLine(text); }
    public void Print(string format, params object[] args) { Console.WriteLine(string.Format(format, args)); }
    public void Reflect(object obj) { }
    public void Reflect(object obj, string method_name) { }
}
";
                        // The component reaches the script through an AppDomain slot because the
                        // generated source is plain text and cannot hold an object reference. The
                        // bootstrap reads this slot to fill Component and GrasshopperDocument.
                        AppDomain.CurrentDomain.SetData($"__nx_comp_{compId}", this);
                        string boot = $@"
var __instance = new Script_Instance();
";
                        boot += "__instance.RhinoDocument = Rhino.RhinoDoc.ActiveDoc;\n";
                        boot += $"__instance.GrasshopperDocument = (AppDomain.CurrentDomain.GetData(\"__nx_comp_{compId}\") as Grasshopper.Kernel.IGH_Component)?.OnPingDocument();\n";
                        boot += $"__instance.Component = (AppDomain.CurrentDomain.GetData(\"__nx_comp_{compId}\") as Grasshopper.Kernel.IGH_Component);\n";
                        // Iteration is written into the source as a literal, so iteration 0 and
                        // iteration 1 produce different text, for example "__instance.Iteration =
                        // 1;". The cache check below then creates a new code object whenever the
                        // iteration changes.
                        boot += $"__instance.Iteration = {DA.Iteration};\n";
                        // RunScript is looked up with NonPublic included because the template
                        // declares it private. If it is not found, the generated code skips the
                        // call.
                        boot += "var __runScriptMethod = typeof(Script_Instance).GetMethod(\"RunScript\", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);\n";
                        
                        // The script's argument list is every input plus every output except the
                        // console parameter "out". For example, inputs x and y with outputs out
                        // and a give 2 + 1 = 3 arguments.
                        int argCount = Params.Input.Count + Params.Output.Count(p => p.Name != "out");
                        // With no inputs and no outputs besides "out", RunScript is invoked with
                        // an empty argument array.
                        if (argCount == 0)
                        {
                            boot += "if (__runScriptMethod != null) __runScriptMethod.Invoke(__instance, new object[0]);\n";
                        }
                        else
                        {
                            // Arguments are positional: inputs first in Params.Input order, then
                            // the non-"out" outputs in Params.Output order. RunScript's parameters
                            // must therefore list every input before every ref or out parameter
                            // for the positions to line up.
                            boot += $"object[] __invokeArgs = new object[{argCount}];\n";
                            for (int i = 0; i < Params.Input.Count; i++)
                            {
                                boot += $"__invokeArgs[{i}] = AppDomain.CurrentDomain.GetData(\"__nx_in_{compId}_{Params.Input[i].Name}\");\n";
                            }
                            // Generic Type-Safe Marshalling Loop
                            boot += @"
                            if (__runScriptMethod != null) {
                                var __pInfos = __runScriptMethod.GetParameters();
                                for (int i=0; i<" + Params.Input.Count + @"; i++) {
                                    var pType = __pInfos[i].ParameterType;
                                    var val = __invokeArgs[i];
                                    if (val == null) continue;

                                    if (pType.IsGenericType && pType.GetGenericTypeDefinition() == typeof(System.Collections.Generic.List<>)) {
                                        var elemType = pType.GetGenericArguments()[0];
                                        var sourceList = (System.Collections.IEnumerable)val;
                                        var castMethod = typeof(System.Linq.Enumerable).GetMethod(""Cast"").MakeGenericMethod(elemType);
                                        var toListMethod = typeof(System.Linq.Enumerable).GetMethod(""ToList"").MakeGenericMethod(elemType);
                                        var casted = castMethod.Invoke(null, new object[] { sourceList });
                                        __invokeArgs[i] = toListMethod.Invoke(null, new object[] { casted });
                                    }
                                    else if (pType.IsGenericType && pType.GetGenericTypeDefinition() == typeof(Grasshopper.DataTree<>)) {
                                        var elemType = pType.GetGenericArguments()[0];
                                        var sourceTree = (Grasshopper.DataTree<object>)val;
                                        var targetTreeType = typeof(Grasshopper.DataTree<>).MakeGenericType(elemType);
                                        var targetTree = Activator.CreateInstance(targetTreeType);
                                        var addRangeMethod = targetTreeType.GetMethod(""AddRange"", new Type[] { typeof(System.Collections.Generic.IEnumerable<>).MakeGenericType(elemType), typeof(Grasshopper.Kernel.Data.GH_Path) });
                                        var castMethod = typeof(System.Linq.Enumerable).GetMethod(""Cast"").MakeGenericMethod(elemType);
                                        for (int p=0; p<sourceTree.BranchCount; p++) {
                                            var path = sourceTree.Path(p);
                                            var branch = sourceTree.Branch(path);
                                            var castedBranch = castMethod.Invoke(null, new object[] { branch });
                                            addRangeMethod.Invoke(targetTree, new object[] { castedBranch, path });
                                        }
                                        __invokeArgs[i] = targetTree;
                                    }
                                    else if (pType != typeof(object)) {
                                        try {
                                            if (!pType.IsAssignableFrom(val.GetType())) {
                                                __invokeArgs[i] = Convert.ChangeType(val, pType);
                                            }
                                        } catch {}
                                    }
                                }
                                __runScriptMethod.Invoke(__instance, __invokeArgs);
                            }
                            ";
                            // After Invoke, reflection has written the ref and out results back
                            // into __invokeArgs. The generated lines copy each one from its
                            // position after the inputs into an output slot. Example: inputs x, y
                            // with outputs out, a read a from __invokeArgs[2].
                            int argOffset = Params.Input.Count;
                            // Skip the console output parameter "out"; it is not a script argument
                            foreach (var p in Params.Output)
                            {
                                if (p.Name == "out") continue;
                                boot += $"AppDomain.CurrentDomain.SetData(\"__nx_out_{compId}_{p.Name}\", __invokeArgs[{argOffset}]);\n";
                                argOffset++;
                            }
                        }
                        
                        // Splits at the first "public class Script_Instance" and inserts the
                        // bootstrap statements and the base class just before it, keeping the
                        // script's usings ahead of them. If the declaration is written without
                        // "public", the split yields one part and the generated text is appended
                        // after the script instead.
                        string[] splitStr = codeToRun.Split(new[] { "public class Script_Instance" }, 2, StringSplitOptions.None);
                        if (splitStr.Length == 2)
                            codeToRun = splitStr[0] + "\n" + boot + "\n" + bootstrap + "\npublic class Script_Instance" + splitStr[1];
                        else
                            codeToRun = codeToRun + "\n" + boot + "\n" + bootstrap;
                    }
                            
                    // Recompile only when the generated source changed
                    if (_lastCompiledSource != codeToRun || _compiledCode == null)
                    {
                        _lastCompiledSource = codeToRun;
                        _compiledCode = csLang.CreateCode(codeToRun);
                    }
                    
                    // Execute
                    RhinoCode.RunScript(_compiledCode, context);
                    
                    // Append compilation warnings & errors natively
                    if (_compiledCode.Diagnostics != null)
                    {
                        // Diagnostics are read after every run, so each solve adds the current
                        // code object's messages again. Error and warning severities map to
                        // Grasshopper messages, and other severities are dropped.
                        foreach (var diag in _compiledCode.Diagnostics)
                        {
                            if (diag.Severity == Rhino.Runtime.Code.Diagnostics.DiagnosticSeverity.Error)
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"C# Error: {diag.Message}");
                            else if (diag.Severity == Rhino.Runtime.Code.Diagnostics.DiagnosticSeverity.Warning)
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"C# Warning: {diag.Message}");
                        }
                    }
                
                    // Output Marshalling
                    for (int i = 0; i < Params.Output.Count; i++)
                    {
                        string pName = Params.Output[i].Name;
                        if (pName == "out") continue; // Set by SolveInstance
                        
                        // These values come from the slots written by the generated bootstrap. A
                        // null value leaves the output unset. A slot is emptied once read, so a
                        // script that does not write it does not show an earlier run's value.
                        object outVal = AppDomain.CurrentDomain.GetData($"__nx_out_{compId}_{pName}");
                        AppDomain.CurrentDomain.SetData($"__nx_out_{compId}_{pName}", null);
                        if (outVal != null)
                        {
                            // Dispatches on runtime type: trees first (IGH_DataTree, then
                            // DataTree<object>), then any non-string IEnumerable as a list, else a
                            // single item. Strings are excluded because a string enumerates its
                            // characters; "abc" stays one item, while a List<Point3d> becomes a
                            // list output.
                            if (outVal is Grasshopper.Kernel.Data.IGH_DataTree tree)
                            {
                                DA.SetDataTree(i, tree);
                            }
                            else if (outVal is Grasshopper.DataTree<object> dataTree)
                            {
                                DA.SetDataTree(i, dataTree);
                            }
                            else if (outVal is System.Collections.IEnumerable enumerable && !(outVal is string))
                            {
                                DA.SetDataList(i, enumerable);
                            }
                            else
                            {
                                DA.SetData(i, outVal);
                            }
                        }
                    }
                
                    // Console Output capture
                    consoleStream.Position = 0;
                    using (var reader = new StreamReader(consoleStream, Encoding.UTF8))
                    {
                        string output = reader.ReadToEnd();
                        if (!string.IsNullOrEmpty(output))
                        {
                            LastConsoleOutput += output;
                        }
                    }
                
                    // Error Output capture
                    errorStream.Position = 0;
                    // Error stream text becomes both a runtime error on the component and a tagged
                    // section of the console text.
                    using (var reader = new StreamReader(errorStream, Encoding.UTF8))
                    {
                        string errOutput = reader.ReadToEnd().Trim();
                        if (!string.IsNullOrEmpty(errOutput))
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"C# Script Error:\n{errOutput}");
                            LastConsoleOutput += $"\n[C# ERROR]\n{errOutput}";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the language lookup, code creation, the run or output
                // marshalling lands here. The message is extended with every diagnostic message of
                // _compiledCode, whatever its severity.
                string errMsg = ex.Message;
                if (_compiledCode != null && _compiledCode.Diagnostics != null)
                {
                    errMsg += "\nDetails:\n";
                    foreach (var diag in _compiledCode.Diagnostics)
                    {
                        errMsg += diag.Message + "\n";
                    }
                }
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"C# Execution Error: {errMsg}");
                LastConsoleOutput += $"\n[C# EXECUTION ERROR]\n{errMsg}";
            }
        }

        /// <summary>
        /// Loads the embedded PNG on each access and copies it into a new Bitmap, because an image
        /// from Image.FromStream needs its stream open and the resource stream is disposed here. A
        /// missing resource or a load failure gives null.
        /// </summary>
        protected override Bitmap Icon
        {
            get
            {
                try
                {
                    var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                    using (var stream = assembly.GetManifestResourceStream("Zalbetro.code.Resources.cs_icon_modern.png"))
                    {
                        if (stream != null)
                        {
                            using (var ms = Image.FromStream(stream))
                            {
                                return new Bitmap(ms);
                            }
                        }
                    }
                }
                catch { }
                return null;
            }
        }

        /// <summary>
        /// Fixed identity stored in saved documents; a different value would make this a different
        /// component type to Grasshopper.
        /// </summary>
        public override Guid ComponentGuid => new Guid("A84B3121-CDE7-46AC-9F10-67B7808DB72B");

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // Stores Config as a JSON string under "ZalbetroConfig" before base.Write saves the
            // parameters; Read restores it under the same key.
            writer.SetString("ZalbetroConfig", JsonConvert.SerializeObject(Config));
            Params.OnParametersChanged();
            return base.Write(writer);
        }

        /// <summary>
        /// Derives port names from the RunScript signature, for C# code that contains
        /// Script_Instance. The regex captures the text between the parentheses; each
        /// comma-separated part's last word is the name, and a part containing ref or out is an
        /// output. Example: "object x, List&lt;double&gt; y, ref object a" gives inputs x, y and
        /// output a. If Script_Instance is present but no signature matches, both lists become
        /// empty apart from a kept "out".
        /// </summary>
        public void SyncParamsFromCode()
        {
            if (Config == null || string.IsNullOrWhiteSpace(Config.Code)) return;

            bool isCSharp = Config.Language.ToLower() == "csharp";
            
            List<string> inputs = new List<string>();
            List<string> outputs = new List<string>();
            bool wasParsed = false;

            if (isCSharp && Config.Code.Contains("class Script_Instance"))
            {
                wasParsed = true;
                var runMatch = System.Text.RegularExpressions.Regex.Match(Config.Code, @"void\s+RunScript\s*\(([^)]*)\)");
                if (runMatch.Success)
                {
                    string paramsStr = runMatch.Groups[1].Value;
                    var parts = paramsStr.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var part in parts)
                    {
                        string clean = part.Trim();
                        var items = clean.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (items.Length > 0)
                        {
                            string name = items.Last();
                            if (items.Contains("ref") || items.Contains("out"))
                                outputs.Add(name);
                            else
                                inputs.Add(name);
                        }
                    }
                }
            }
            
            if (wasParsed)
            {
                Config.GlobalInputs = inputs.Distinct().ToList();
                
                // Keep standard console output 'out' + parsed outputs
                bool hasOut = Config.GlobalOutputs.Contains("out");
                Config.GlobalOutputs = outputs.Distinct().ToList();
                if (hasOut && !Config.GlobalOutputs.Contains("out")) Config.GlobalOutputs.Insert(0, "out");

                // Visible lists first drop names no longer declared. A declared name that is not
                // visible is then added unless a port with that name already exists, so hidden
                // existing ports stay hidden while brand-new names become visible.
                Config.VisibleInputs = Config.VisibleInputs.Where(v => Config.GlobalInputs.Contains(v)).ToList();
                foreach (string inp in Config.GlobalInputs)
                {
                    if (!Config.VisibleInputs.Contains(inp) && !Params.Input.Any(p => p.Name == inp && !Config.VisibleInputs.Contains(p.Name)))
                    {
                        Config.VisibleInputs.Add(inp);
                    }
                }

                Config.VisibleOutputs = Config.VisibleOutputs.Where(v => Config.GlobalOutputs.Contains(v)).ToList();
                foreach (string outP in Config.GlobalOutputs)
                {
                    if (!Config.VisibleOutputs.Contains(outP) && !Params.Output.Any(p => p.Name == outP && !Config.VisibleOutputs.Contains(p.Name)))
                    {
                        Config.VisibleOutputs.Add(outP);
                    }
                }
            }
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            // Adds an "Open Editor..." item that opens EditorDialog for this component, owned by
            // the application's main Eto form.
            Menu_AppendItem(menu, "Open Editor...", (s, e) =>
            {
                var dlg = new EditorDialog(this)
                {
                    Owner = Eto.Forms.Application.Instance.MainForm,
                    Topmost = true // Make it a floating window that stays above Rhino/Grasshopper
                };
                dlg.Show(); // Non-modal so the user can see the node on canvas while editing
            });
        }

        /// <summary>
        /// Restores Config from JSON when the key exists, falling back to a fresh ComponentConfig
        /// on a null result. base.Read then restores the parameters. If those include an "out" port
        /// missing from the config, "out" is put at the front of both output lists so later
        /// ApplyVisibility calls keep that port.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            if (reader.ItemExists("ZalbetroConfig"))
            {
                string json = reader.GetString("ZalbetroConfig");
                Config = JsonConvert.DeserializeObject<ComponentConfig>(json) ?? new ComponentConfig();
            }

            bool success = base.Read(reader);

            if (!Config.GlobalOutputs.Contains("out") && Params.IndexOfOutputParam("out") >= 0)
            {
                Config.GlobalOutputs.Insert(0, "out");
                if (!Config.VisibleOutputs.Contains("out")) Config.VisibleOutputs.Insert(0, "out");
            }

            return success;
        }
    }
}
