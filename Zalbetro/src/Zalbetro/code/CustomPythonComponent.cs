/*
 * Runs user Python 3 code through Rhino's code runtime as a Grasshopper component, keeping the
 * code, language and port name lists in a Config object that is saved with the document as JSON.
 * Config's global input and output lists drive port creation in RegisterInputParams,
 * RegisterOutputParams and ApplyVisibility, while VariableParameterMaintenance and
 * SyncParamsFromCode write port or code changes back into those lists. SolveInstance redirects
 * Console output and calls ExecutePython, which places each input value into a RunContext by port
 * name, wraps the code in a prelude and an optional RunScript call, runs it and reads named values
 * back into the output ports. The text gathered in LastConsoleOutput is then sent to the output
 * port named "out".
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Reflection;
using System.Collections.Generic;
using Newtonsoft.Json;
using Rhino;
using Rhino.Runtime.Code;
using Rhino.Runtime.Code.Languages;
using Rhino.Runtime.Code.Execution;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Eto.Forms;
using System.Globalization;

namespace Zalbetro.code
{
    /// <summary>
    /// Ports and script variables are matched by parameter Name, not by index, and the output named
    /// "out" is reserved for console text, so ExecutePython never fills it from a script variable.
    /// </summary>
    public class CustomPythonComponent : GH_Component, ICustomScriptComponent, IGH_VariableParameterComponent
    {
        public GH_Component AsGHComponent() => this;

        /// <summary>
        /// Read replaces this object as a whole, so any reference to the old Config taken before a
        /// file load no longer reflects the component.
        /// </summary>
        public ComponentConfig Config { get; set; } = new ComponentConfig();

        /// <summary>The code as the engine reads and sets it; set, the ports follow it as the editor's SAVE does.</summary>
        public string Code { get => Config.Code; set { Config.Code = value; SyncParamsFromCode(); ApplyVisibility(); } }
        /// <summary>
        /// Cleared at the start of each SolveInstance and built up by ExecutePython, so it holds
        /// the text of the most recent iteration only.
        /// </summary>
        public string LastConsoleOutput { get; set; } = "";

        /// <summary>
        /// Static, so it is shared by every instance in the process; it is set only when no
        /// language was loaded yet, and the proxy trick in AddedToDocument then runs at most once.
        /// </summary>
        private static bool _rhinoCodeInitialized = false;
        /// <summary>
        /// Cache key for _compiledCode: a new code object is created only when the text to run
        /// differs from this string, so unchanged code is not recompiled on each solve.
        /// </summary>
        private string _lastCompiledSource = null;
        private Rhino.Runtime.Code.Code _compiledCode = null;

        public CustomPythonComponent()
            : base(".Python", ".Python", "A custom Python scriptable node using Monaco Editor and Python 3.", "Zalbetro.Code", "Script")
        {
            Config.Language = "python";
            // Both global lists give port order, and the visible lists start out equal to them.
            Config.GlobalInputs = new List<string> { "x", "y" };
            Config.GlobalOutputs = new List<string> { "out", "a" };
            Config.VisibleInputs = new List<string> { "x", "y" };
            Config.VisibleOutputs = new List<string> { "out", "a" };
            // The default script assigns a and prints it, so a fresh component shows text on "out"
            // and a value on "a" without any editing.
            Config.Code = "\"\"\"Grasshopper Script\"\"\"\na = \"Hello Python 3 in Grasshopper!\"\nprint(a)\n";
        }

        public override void CreateAttributes()
        {
            m_attributes = new CustomPythonComponentAttributes(this);
        }

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            
            // Workaround to force Rhino to hot-load its native .NET Code compiler by temporarily instantiating a native component
            try
            {
                // The stock component is created only when RhinoCode.Languages is still empty; the
                // flag is set before the attempt, so a failed attempt is not retried, and the
                // empty catch keeps any failure from stopping the document load.
                if (!_rhinoCodeInitialized)
                {
                    bool alreadyInitialized = RhinoCode.Languages.Any();
                    if (!alreadyInitialized)
                    {
                        _rhinoCodeInitialized = true;
                        // Takes the first registered proxy whose name matches the Python 3 or C#
                        // script component; if none is installed, nothing happens and
                        // ExecutePython later reports that the engine is missing.
                        var pyProxy = Grasshopper.Instances.ComponentServer.ObjectProxies.FirstOrDefault(p => 
                            p.Desc.Name.Equals("Python 3 Script", StringComparison.OrdinalIgnoreCase) || 
                            p.Desc.Name.Contains("Python 3 Script") ||
                            p.Desc.Name.Equals("C# Script", StringComparison.OrdinalIgnoreCase));
                        
                        if (pyProxy != null)
                        {
                            var pyComp = pyProxy.CreateInstance();
                            if (pyComp != null)
                            {
                                // The pivot is moved far off the canvas and the object is removed
                                // right after being added, so the stock component does not stay in
                                // the document.
                                pyComp.Attributes.Pivot = new System.Drawing.PointF(-100000, -100000); // Move off-screen
                                document.AddObject(pyComp, false, int.MaxValue);
                                document.RemoveObject(pyComp, false);
                            }
                        }
                    }
                }
            }
            catch { }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // One optional item-access script variable per global input name, with tree access
            // allowed; ApplyVisibility builds its new input ports with the same settings so both
            // paths give alike ports.
            foreach (var inp in Config.GlobalInputs)
            {
                var param = new Param_ScriptVariable { Name = inp, NickName = inp, Description = "Input " + inp, Access = GH_ParamAccess.item, Optional = true };
                param.AllowTreeAccess = true;
                param.ShowHints = true;
                pManager.AddParameter(param);
            }
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // A null or empty list, or one holding only "a", is replaced by ["out", "a"], so a
            // component restored with just ["a"] gets its console port back.
            if (Config.GlobalOutputs == null || Config.GlobalOutputs.Count == 0 || (Config.GlobalOutputs.Count == 1 && Config.GlobalOutputs[0] == "a"))
            {
                Config.GlobalOutputs = new List<string> { "out", "a" };
                Config.VisibleOutputs = new List<string> { "out", "a" };
            }

            foreach (var outp in Config.GlobalOutputs)
            {
                // Only the port named "out" gets the "Console output" description; every other
                // name gets "Output " plus its name.
                pManager.AddGenericParameter(outp, outp, outp == "out" ? "Console output" : "Output " + outp, GH_ParamAccess.item);
            }
        }

        /// <summary>
        /// Brings the physical ports in line with Config: it removes duplicate names, drops ports
        /// with no global name, adds ports for missing names and finally orders them like the
        /// global lists. The visible lists are only de-duplicated here.
        /// </summary>
        public void ApplyVisibility()
        {
            if (Config == null) return;

            // Remove any internal duplicates in Config first to guarantee proper behavior
            Config.GlobalInputs = Config.GlobalInputs.Distinct().ToList();
            // Distinct keeps the first occurrence of each name, so the order of the lists is
            // preserved.
            Config.VisibleInputs = Config.VisibleInputs.Distinct().ToList();
            Config.GlobalOutputs = Config.GlobalOutputs.Distinct().ToList();
            Config.VisibleOutputs = Config.VisibleOutputs.Distinct().ToList();

            // Clean up existing physical duplicates on the canvas
            var existingInputsMap = new Dictionary<string, IGH_Param>();
            // Iterates a copied list because unregistering changes Params.Input while it is being
            // walked.
            foreach (var ip in Params.Input.ToList())
            {
                // The first port with a given name is kept and later ones are removed; for ports
                // x, y, x the second x is unregistered with its wires.
                if (!existingInputsMap.ContainsKey(ip.Name))
                    existingInputsMap[ip.Name] = ip;
                else
                    Params.UnregisterInputParameter(ip, false);
            }

            var existingOutputsMap = new Dictionary<string, IGH_Param>();
            foreach (var op in Params.Output.ToList())
            {
                if (!existingOutputsMap.ContainsKey(op.Name))
                    existingOutputsMap[op.Name] = op;
                else
                    Params.UnregisterOutputParameter(op, false);
            }

            // Unregister physical parameters that are no longer in GlobalInputs/Outputs
            foreach (var physIp in existingInputsMap.Values)
            {
                // Ports are unregistered by walking the map's values, so Params.Input itself is
                // not enumerated while it changes.
                if (!Config.GlobalInputs.Contains(physIp.Name))
                {
                    Params.UnregisterInputParameter(physIp, false);
                }
            }
            foreach (var physOp in existingOutputsMap.Values)
            {
                if (!Config.GlobalOutputs.Contains(physOp.Name))
                {
                    Params.UnregisterOutputParameter(physOp, false);
                }
            }

            // Register any parameters in GlobalInputs/Outputs that do not currently exist physically
            foreach (var inp in Config.GlobalInputs)
            {
                // A name already in the map is never re-created, so a surviving port keeps its
                // existing wires and data.
                if (!existingInputsMap.ContainsKey(inp))
                {
                    var param = new Param_ScriptVariable { Name = inp, NickName = inp, Description = "Input " + inp, Access = GH_ParamAccess.item, Optional = true };
                    param.AllowTreeAccess = true;
                    param.ShowHints = true;
                    param.CreateAttributes();
                    Params.RegisterInputParam(param);
                }
            }

            foreach (var outp in Config.GlobalOutputs)
            {
                if (!existingOutputsMap.ContainsKey(outp))
                {
                    // New outputs are generic object parameters, matching what
                    // RegisterOutputParams creates through AddGenericParameter.
                    var param = new Param_GenericObject { Name = outp, NickName = outp, Description = outp == "out" ? "Console output" : "Output " + outp, Access = GH_ParamAccess.item };
                    param.CreateAttributes();
                    Params.RegisterOutputParam(param);
                }
            }

            // Re-order Params.Input collections to exactly match Config.GlobalInputs order
            var updatedInputs = Params.Input.ToList();
            Params.Input.Clear();
            foreach (var inp in Config.GlobalInputs)
            {
                var foundIp = updatedInputs.FirstOrDefault(x => x.Name == inp);
                if (foundIp != null) Params.Input.Add(foundIp);
            }

            // Re-order Params.Output collections to exactly match Config.GlobalOutputs order
            var updatedOutputs = Params.Output.ToList();
            Params.Output.Clear();
            foreach (var outp in Config.GlobalOutputs)
            {
                var foundOp = updatedOutputs.FirstOrDefault(x => x.Name == outp);
                if (foundOp != null) Params.Output.Add(foundOp);
            }

            // After the port lists change, Grasshopper is notified, the layout is redone for the
            // new port count and a new solution is requested.
            Params.OnParametersChanged();
            if (this.Attributes != null) this.Attributes.ExpireLayout();
            ExpireSolution(true);
        }

        // --- IGH_VariableParameterComponent Implementation ---
        public bool CanInsertParameter(GH_ParameterSide side, int index) => true;
        public bool CanRemoveParameter(GH_ParameterSide side, int index) => true;
        /// <summary>
        /// The name comes from InventUniqueNickname over the given letters, checked against the
        /// ports on the side being edited; both sides get a Param_ScriptVariable.
        /// </summary>
        public IGH_Param CreateParameter(GH_ParameterSide side, int index)
        {
            var param = new Param_ScriptVariable { AllowTreeAccess = true, ShowHints = true };
            param.Name = GH_ComponentParamServer.InventUniqueNickname("ABCDEFGHIJKLMNOPQRSTUVWXYZ", side == GH_ParameterSide.Input ? Params.Input : Params.Output);
            param.NickName = param.Name;
            param.Description = "Script Variable " + param.Name;
            param.Access = GH_ParamAccess.item;
            param.Optional = true;
            return param;
        }
        public bool DestroyParameter(GH_ParameterSide side, int index) => true;
        /// <summary>
        /// Copies each port's NickName into its Name, so a name typed by the user becomes the
        /// script variable name. Config's global lists are then rebuilt from the ports, and new
        /// names are added to the visible lists; names of removed ports stay in the visible lists.
        /// </summary>
        public void VariableParameterMaintenance()
        {
            foreach (var inp in Params.Input)
            {
                if (inp.Name != inp.NickName)
                {
                    inp.Name = inp.NickName;
                    inp.Description = "Script Variable " + inp.Name;
                }
            }
            foreach (var outp in Params.Output)
            {
                if (outp.Name != outp.NickName)
                {
                    outp.Name = outp.NickName;
                    outp.Description = "Script Variable " + outp.Name;
                }
            }

            // Sync Config back to the actual Grasshopper param changes
            if (Config != null)
            {
                Config.GlobalInputs = Params.Input.Select(p => p.Name).ToList();
                Config.GlobalOutputs = Params.Output.Select(p => p.Name).ToList();

                // Add any missing parameters to visible list
                foreach (var inp in Config.GlobalInputs)
                {
                    if (!Config.VisibleInputs.Contains(inp)) Config.VisibleInputs.Add(inp);
                }
                foreach (var outp in Config.GlobalOutputs)
                {
                    if (!Config.VisibleOutputs.Contains(outp)) Config.VisibleOutputs.Add(outp);
                }
            }
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Cleared before the empty-code check, so an empty script leaves both the text and the
            // output ports empty.
            LastConsoleOutput = "";

            if (string.IsNullOrWhiteSpace(Config.Code))
            {
                return;
            }
            var originalOut = System.Console.Out;
            var stringWriter = new System.IO.StringWriter();
            // Console writes by .NET code during the run go into stringWriter; the finally block
            // puts the original writer back even when ExecutePython throws.
            System.Console.SetOut(stringWriter);

            try
            {
                ExecutePython(DA);
            }
            finally
            {
                System.Console.SetOut(originalOut);
            }

            // Text caught from Console goes before what ExecutePython gathered: captured "hi" and
            // collected "x" give "hi\nx".
            string capturedOut = stringWriter.ToString().Trim();
            if (!string.IsNullOrEmpty(capturedOut))
            {
                if (string.IsNullOrEmpty(LastConsoleOutput))
                    LastConsoleOutput = capturedOut;
                else
                    LastConsoleOutput = capturedOut + "\n" + LastConsoleOutput;
            }

            // Error and warning messages recorded on the component are appended under their own
            // headers, so the console text shows them next to the output.
            if (RuntimeMessages(GH_RuntimeMessageLevel.Error).Count > 0)
            {
                LastConsoleOutput += "\n[ERRORS]\n" + string.Join("\n", RuntimeMessages(GH_RuntimeMessageLevel.Error));
            }

            if (RuntimeMessages(GH_RuntimeMessageLevel.Warning).Count > 0)
            {
                LastConsoleOutput += "\n[WARNINGS]\n" + string.Join("\n", RuntimeMessages(GH_RuntimeMessageLevel.Warning));
            }

            LastConsoleOutput = LastConsoleOutput.Trim();
            // The fallback text is used only when nothing at all was printed or reported.
            if (string.IsNullOrEmpty(LastConsoleOutput))
            {
                LastConsoleOutput = "Execution Successful. (No console output)";
            }

            // Set console output to out
            int outIdx = Params.Output.FindIndex(p => p.Name == "out");
            if (outIdx >= 0)
            {
                DA.SetData(outIdx, LastConsoleOutput);
            }
        }

        private void ExecutePython(IGH_DataAccess DA)
        {
            // Starts empty because SolveInstance merges this text with its own captured output
            // after the call returns.
            LastConsoleOutput = "";
            try
            {
                // Takes the first loaded language whose Id matches Python 3; without one, the run
                // stops with an error message.
                var language = RhinoCode.Languages.FirstOrDefault(l => LanguageSpec.Python3.Matches(l.Id));
                if (language == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Python 3 Engine not found.");
                    return;
                }

                // "\r\n" is replaced first so each Windows line break becomes a single "\n";
                // "a\r\nb\rc" becomes "a\nb\nc".
                string sourceCode = Config.Code.Replace("\r\n", "\n").Replace("\r", "\n");

                // Recompile only if code changed
                if (_lastCompiledSource != sourceCode || _compiledCode == null)
                {
                    _lastCompiledSource = sourceCode;
                    _compiledCode = language.CreateCode(sourceCode);
                }

                using (var stdoutStream = new MemoryStream())
                using (var stderrStream = new MemoryStream())
                {
                    // The script's print output and error text go to these in-memory streams,
                    // which are read back after the run.
                    var runContext = new RunContext(false, false)
                    {
                        OutputStream = stdoutStream,
                        ErrorStream = stderrStream,
                        AutoApplyParams = true
                    };

                    // Populate Inputs
                    for (int i = 0; i < Params.Input.Count; i++)
                    {
                        var access = Params.Input[i].Access;
                        string paramName = Params.Input[i].Name;
                        object val = null;
                        // Grasshopper wrapper objects are unwrapped through a public Value
                        // property found by reflection; a port with no data leaves the value null.
                        if (access == GH_ParamAccess.item)
                        {
                            object rawItem = null;
                            if (DA.GetData(i, ref rawItem))
                            {
                                if (rawItem is IGH_Goo gooItem)
                                {
                                    var prop = rawItem.GetType().GetProperty("Value");
                                    if (prop != null) rawItem = prop.GetValue(rawItem);
                                }
                                val = rawItem;
                            }
                        }
                        else if (access == GH_ParamAccess.list)
                        {
                            // List items are unwrapped in place, so item order and count match the
                            // incoming list.
                            var list = new List<object>();
                            if (DA.GetDataList(i, list))
                            {
                                for (int j = 0; j < list.Count; j++)
                                {
                                    object item = list[j];
                                    if (item is IGH_Goo gooItem)
                                    {
                                        var prop = item.GetType().GetProperty("Value");
                                        if (prop != null) list[j] = prop.GetValue(item);
                                    }
                                }
                                val = list;
                            }
                        }
                        else if (access == GH_ParamAccess.tree)
                        {
                            // The tree is rebuilt path by path as DataTree<object>; null entries
                            // are kept as null, so branch counts and item indices stay the same.
                            if (DA.GetDataTree(i, out GH_Structure<IGH_Goo> tree))
                            {
                                var dt = new DataTree<object>();
                                for (int pIdx = 0; pIdx < tree.PathCount; pIdx++)
                                {
                                    var path = tree.Paths[pIdx];
                                    var branch = tree.get_Branch(path) as System.Collections.IList;
                                    var extracted = new List<object>();
                                    foreach (var g in branch)
                                    {
                                        if (g != null)
                                        {
                                            var prop = g.GetType().GetProperty("Value");
                                            extracted.Add(prop != null ? prop.GetValue(g) : g);
                                        }
                                        else extracted.Add(null);
                                    }
                                    dt.AddRange(extracted, path);
                                }
                                val = dt;
                            }
                        }
                        // Set even when the value is null, so the name exists for the script on
                        // every run.
                        runContext.Outputs.Set(paramName, val);
                    }

                    // Ensure all Grasshopper output parameter names exist in RunContext, defaulted to a placeholder object
                    for (int i = 0; i < Params.Output.Count; i++)
                    {
                        // Each output name gets a bare object as placeholder, which the check on
                        // reading back treats as unset. An output sharing an input's name
                        // overwrites that input's value here.
                        runContext.Outputs.Set(Params.Output[i].Name, new object());
                    }
                    // Inject internal Zalbetro context
                    runContext.Outputs.Set("__zalbetro_component__", this);
                    runContext.Outputs.Set("__zalbetro_rhinodoc__", Rhino.RhinoDoc.ActiveDoc);
                    runContext.Outputs.Set("__zalbetro_iteration__", DA.Iteration);

                    // Define accessible variables for Python within Grasshopper
                    // The prelude is prepended before the user's code, so any line number the
                    // engine reports for the user's code is offset by the prelude's length.
                    string fullScript = @"
class __GhEnv:
    def __init__(self, comp):
        self.Component = comp
        self.Script = comp
        self.LocalScope = globals()
try:
    if '__zalbetro_component__' in globals():
        ghenv = __GhEnv(__zalbetro_component__)
except Exception as e:
    pass
" + sourceCode;

                    // Inject entry invocation call for C# style RunScript structured scripts
                    if (fullScript.Contains("class MyComponent"))
                    {
                        // For scripts with a MyComponent class, a tail creates it and calls
                        // RunScript with the input names in port order. With inputs x, y and
                        // outputs out, a, b the tail is "a, b = __instance.RunScript(x, y)"; with
                        // only "out" the result is discarded.
                        string invokeArgs = string.Join(", ", Params.Input.Select(p => p.Name));
                        var outNames = Params.Output.Where(p => p.Name != "out").Select(p => p.Name).ToList();
                        string outVars = string.Join(", ", outNames);
                        // Print is bound to Python's print, so scripts that call Print still write
                        // to the output stream.
                        string invokeTail = "\nPrint = print\n";
                        invokeTail += "__instance = MyComponent()\n";
                        if (outNames.Count == 1)
                        {
                            invokeTail += $"{outVars} = __instance.RunScript({invokeArgs})\n";
                        }
                        else if (outNames.Count > 1)
                        {
                            invokeTail += $"{outVars} = __instance.RunScript({invokeArgs})\n";
                        }
                        else
                        {
                            invokeTail += $"__instance.RunScript({invokeArgs})\n";
                        }
                        fullScript = fullScript + invokeTail;
                    }

                    // The cache compares the full text with prelude and tail, so a change in port
                    // names alone also yields a new code object.
                    if (_lastCompiledSource != fullScript || _compiledCode == null)
                    {
                        _lastCompiledSource = fullScript;
                        _compiledCode = language.CreateCode(fullScript);
                    }

                    // Execute script using RhinoCode API
                    RhinoCode.RunScript(_compiledCode, runContext);

                    // Extract diagnostics into Grasshopper
                    if (_compiledCode.Diagnostics != null)
                    {
                        foreach (var diag in _compiledCode.Diagnostics)
                        {
                            if (diag.Severity == Rhino.Runtime.Code.Diagnostics.DiagnosticSeverity.Error)
                            {
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Python Error: " + diag.Message);
                            }
                            else if (diag.Severity == Rhino.Runtime.Code.Diagnostics.DiagnosticSeverity.Warning)
                            {
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Python Warning: " + diag.Message);
                            }
                        }
                    }

                    // Assign Outputs back
                    for (int i = 0; i < Params.Output.Count; i++)
                    {
                        string outName = Params.Output[i].Name;
                        // Skipped because SolveInstance sets "out" after all console text is
                        // gathered.
                        if (outName == "out") continue;

                        // A missing name, a null value or the bare placeholder object all leave
                        // the port unset for this iteration.
                        if (runContext.Outputs.TryGet(outName, out object output) && output != null && output.GetType() != typeof(object))
                        {
                            // Safeguard against unconverted Python primitive types
                            var typeName = output.GetType().FullName;
                            // Values whose type name contains "Py" are converted through their
                            // text; "Float" is tested before "Int", so "2.5" becomes double 2.5
                            // using invariant culture. A failed parse keeps the original object.
                            if (typeName.Contains("Python") || typeName.Contains("Py"))
                            {
                                try
                                {
                                    if (typeName.Contains("Float"))
                                        output = double.Parse(output.ToString(), System.Globalization.CultureInfo.InvariantCulture);
                                    else if (typeName.Contains("Int"))
                                        output = int.Parse(output.ToString());
                                    else if (typeName.Contains("String"))
                                        output = output.ToString();
                                    else if (typeName.Contains("Bool"))
                                        output = bool.Parse(output.ToString());
                                }
                                catch { }
                            }

                            // Trees are tested first, then any enumerable except string, since a
                            // string would otherwise be split into characters; a three-item list
                            // gives three output items.
                            if (output is IGH_DataTree tree)
                            {
                                DA.SetDataTree(i, tree);
                            }
                            else if (output is System.Collections.IEnumerable ie && !(output is string))
                            {
                                DA.SetDataList(i, ie);
                            }
                            else
                            {
                                DA.SetData(i, output);
                            }
                        }
                    }

                    // Append stdout and stderr streams to LastConsoleOutput for the UI panel
                    stdoutStream.Position = 0;
                    using (var reader = new StreamReader(stdoutStream, System.Text.Encoding.UTF8))
                    {
                        string stdContent = reader.ReadToEnd();
                        if (!string.IsNullOrEmpty(stdContent))
                        {
                            this.LastConsoleOutput += stdContent;
                        }
                    }
                    // Error text is trimmed and, when not empty, becomes both an error message and
                    // a block in the console text.
                    stderrStream.Position = 0;
                    using (var reader = new StreamReader(stderrStream, System.Text.Encoding.UTF8))
                    {
                        string errContent = reader.ReadToEnd().Trim();
                        if (!string.IsNullOrEmpty(errContent))
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Python Script Error:\n" + errContent);
                            this.LastConsoleOutput += "\n[PYTHON ERROR]\n" + errContent;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // The message joins the exception, its inner exception and any items of a
                // "Diagnostics" property found by reflection, so compile details are shown for
                // exception types that have one.
                string excStr = exc.ToString();
                if (exc.InnerException != null) excStr += "\nInner: " + exc.InnerException.ToString();
                var diagProp = exc.GetType().GetProperty("Diagnostics");
                if (diagProp != null)
                {
                    if (diagProp.GetValue(exc) is System.Collections.IEnumerable diags)
                    {
                        foreach (var d in diags) excStr += "\nDiag: " + d.ToString();
                    }
                }
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Python Error: " + excStr);
                
                // The shown script is the user's code plus the same RunScript tail, without the
                // prelude, so line numbers reported for the run are larger than those in this text
                // by the prelude's length.
                string codeToDisplay = Config.Code;
                if (codeToDisplay.Contains("class MyComponent"))
                {
                    string invokeArgs = string.Join(", ", Params.Input.Select(p => p.Name));
                    var outNames = Params.Output.Where(p => p.Name != "out").Select(p => p.Name).ToList();
                    string outVars = string.Join(", ", outNames);
                    string invokeTail = "\nPrint = print\n";
                    invokeTail += "__instance = MyComponent()\n";
                    if (outNames.Count == 1)
                    {
                        invokeTail += $"{outVars} = __instance.RunScript({invokeArgs})\n";
                    }
                    else if (outNames.Count > 1)
                    {
                        invokeTail += $"{outVars} = __instance.RunScript({invokeArgs})\n";
                    }
                    else
                    {
                        invokeTail += $"__instance.RunScript({invokeArgs})\n";
                    }
                    codeToDisplay = codeToDisplay + invokeTail;
                }

                this.LastConsoleOutput += "\n--- FAILING SCRIPT ---\n" + codeToDisplay;
            }
        }

        protected override Bitmap Icon
        {
            get
            {
                try
                {
                    // Loaded from the embedded resource on each read; the image is copied into a
                    // new Bitmap while the stream is still open, and any failure returns null.
                    var assem = Assembly.GetExecutingAssembly();
                    using (var stream = assem.GetManifestResourceStream("Zalbetro.code.Resources.py_icon_modern.png"))
                    {
                        if (stream != null)
                        {
                            using (var img = Image.FromStream(stream))
                            {
                                return new Bitmap(img);
                            }
                        }
                    }
                }
                catch { }
                return null;
            }
        }

        /// <summary>
        /// Grasshopper uses this fixed id to match saved components to this class, so changing it
        /// stops existing files from loading them.
        /// </summary>
        public override Guid ComponentGuid => new Guid("B17E3F1F-8CD5-407B-8BA4-5DE3C25DAB6A");

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // Config goes in as JSON under "ZalbetroConfig", the same key Read looks for, before
            // the standard parameter data is written.
            writer.SetString("ZalbetroConfig", JsonConvert.SerializeObject(this.Config));
            Params.OnParametersChanged();
            return base.Write(writer);
        }

        /// <summary>
        /// For Python code with a RunScript(self ...) method, ports are derived from the code. "def
        /// RunScript(self, x, y):" gives inputs x, y, and the first line beginning with return
        /// anywhere in the code gives outputs, so "return a, b" gives a, b.
        /// </summary>
        public void SyncParamsFromCode()
        {
            if (Config == null || string.IsNullOrWhiteSpace(Config.Code))
                return;

            bool isPython = Config.Language.ToLower() == "python";

            List<string> codeInputs = new List<string>();
            List<string> codeOutputs = new List<string>();
            bool updated = false;

            if (isPython && Config.Code.Contains("def RunScript(self"))
            {
                updated = true;
                // The pattern needs a comma after self, so "def RunScript(self):" does not match
                // and leaves the input list empty.
                var mDef = System.Text.RegularExpressions.Regex.Match(Config.Code, @"def\s+RunScript\s*\(\s*self\s*,([^)]*)\):");
                if (mDef.Success)
                {
                    string argsStr = mDef.Groups[1].Value;
                    string[] argsArr = argsStr.Split(',');
                    foreach (var arg in argsArr)
                    {
                        string argName = arg.Trim();
                        if (!string.IsNullOrEmpty(argName))
                        {
                            codeInputs.Add(argName);
                        }
                    }
                }

                var mReturn = System.Text.RegularExpressions.Regex.Match(Config.Code, @"^\s*return\s+(.*)", System.Text.RegularExpressions.RegexOptions.Multiline);
                if (mReturn.Success)
                {
                    string retsStr = mReturn.Groups[1].Value;
                    string[] retsArr = retsStr.Split(',');
                    foreach (var ret in retsArr)
                    {
                        string retName = ret.Trim();
                        if (!string.IsNullOrEmpty(retName))
                        {
                            codeOutputs.Add(retName);
                        }
                    }
                }
            }

            if (updated)
            {
                // These lists replace Config's lists only when the RunScript form was found;
                // otherwise Config is left as it was.
                Config.GlobalInputs = codeInputs.Distinct().ToList();

                // "out" is put back at the front when it was there before: global outputs [out, a]
                // with code returning b become [out, b].
                bool containsOut = Config.GlobalOutputs.Contains("out");
                Config.GlobalOutputs = codeOutputs.Distinct().ToList();
                if (containsOut && !Config.GlobalOutputs.Contains("out"))
                {
                    Config.GlobalOutputs.Insert(0, "out");
                }

                // Visible names no longer global are dropped. Since inp is already absent from
                // VisibleInputs, the test reduces to whether a port of that name exists, so only
                // names without a port are made visible.
                Config.VisibleInputs = Config.VisibleInputs.Where(v => Config.GlobalInputs.Contains(v)).ToList();
                foreach (var inp in Config.GlobalInputs)
                {
                    if (!Config.VisibleInputs.Contains(inp))
                    {
                        bool existsInGH = Params.Input.Any(p => p.Name == inp && !Config.VisibleInputs.Contains(p.Name));
                        if (!existsInGH) Config.VisibleInputs.Add(inp);
                    }
                }

                Config.VisibleOutputs = Config.VisibleOutputs.Where(v => Config.GlobalOutputs.Contains(v)).ToList();
                foreach (var outP in Config.GlobalOutputs)
                {
                    if (!Config.VisibleOutputs.Contains(outP))
                    {
                        bool existsInGH = Params.Output.Any(p => p.Name == outP && !Config.VisibleOutputs.Contains(p.Name));
                        if (!existsInGH) Config.VisibleOutputs.Add(outP);
                    }
                }
            }
        }

        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            // The editor opens without blocking, owned by the main window and kept on top of it.
            Menu_AppendItem(menu, "Open Editor...", (s, e) =>
            {
                var dlg = new EditorDialog(this);
                dlg.Owner = Eto.Forms.Application.Instance.MainForm;
                dlg.Topmost = true;
                dlg.Show();
            });
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            if (reader.ItemExists("ZalbetroConfig"))
            {
                string json = reader.GetString("ZalbetroConfig");
                try
                {
                    // A null result becomes a new ComponentConfig, and a parse failure keeps the
                    // current Config through the empty catch. Saved code holding a C#
                    // Script_Instance class is replaced with the default Python script.
                    this.Config = JsonConvert.DeserializeObject<ComponentConfig>(json) ?? new ComponentConfig();
                    if (this.Config.Code.Contains("public class Script_Instance : GH_ScriptInstance"))
                    {
                        this.Config.Language = "python";
                        this.Config.Code = "\"\"\"Grasshopper Script\"\"\"\na = \"Hello Python 3 in Grasshopper!\"\nprint(a)\n";
                    }
                }
                catch { }
            }

            // Deserialize standard GH parameters natively
            bool result = base.Read(reader);

            // Corrective step: ensure that 'out' is physically registered on the Grasshopper canvas
            if (!Config.GlobalOutputs.Contains("out") && Params.IndexOfOutputParam("out") >= 0)
            {
                Config.GlobalOutputs.Insert(0, "out");
                if (!Config.VisibleOutputs.Contains("out")) Config.VisibleOutputs.Insert(0, "out");
            }

            return result;
        }
    }
}
