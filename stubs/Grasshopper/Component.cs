// Stand-in for Grasshopper's components (Grasshopper.Kernel): params registered on the component, and a solve
// that calls SolveInstance once per iteration, matching inputs item by item (longest list), through
// IGH_DataAccess. Two stock components named by the project's callers stand in for the built-in library.
using System.Collections;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public interface IGH_Component : IGH_ActiveObject
    {
        GH_ComponentParamServer Params { get; }
        string Message { get; set; }
        bool Hidden { get; set; }
    }

    public interface IGH_VariableParameterComponent
    {
        bool CanInsertParameter(GH_ParameterSide side, int index);
        bool CanRemoveParameter(GH_ParameterSide side, int index);
        IGH_Param CreateParameter(GH_ParameterSide side, int index);
        bool DestroyParameter(GH_ParameterSide side, int index);
        void VariableParameterMaintenance();
    }

    public interface IGH_DataAccess
    {
        int Iteration { get; }
        bool GetData<T>(int index, ref T destination);
        bool GetData<T>(string name, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataList<T>(string name, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool SetData(int index, object data);
        bool SetData(string name, object data);
        bool SetDataList(int index, IEnumerable data);
        bool SetDataList(string name, IEnumerable data);
        bool SetDataTree(int index, IGH_DataTree tree);
        bool SetDataTree(int index, IGH_Structure tree);
        void AbortComponentSolution();
    }

    /// <summary>The inputs and outputs of one component.</summary>
    public class GH_ComponentParamServer
    {
        public GH_ComponentParamServer(IGH_Component owner) { Owner = owner; }
        public IGH_Component Owner { get; }
        public List<IGH_Param> Input { get; } = new();
        public List<IGH_Param> Output { get; } = new();
        public IEnumerable<IGH_Param> AllParams => Input.Concat(Output);

        void Adopt(IGH_Param p)
        {
            if (p is GH_DocumentObject d) d.m_owner = Owner;
            if (Owner.Attributes != null && (p.Attributes == null || p.Attributes.Parent != Owner.Attributes))
                p.Attributes = new Attributes.GH_LinkedParamAttributes(p, Owner.Attributes);
        }
        public bool RegisterInputParam(IGH_Param p) => RegisterInputParam(p, Input.Count);
        public bool RegisterInputParam(IGH_Param p, int index)
        {
            if (p == null || Input.Contains(p)) return false;
            Input.Insert(Math.Max(0, Math.Min(index, Input.Count)), p);
            Adopt(p);
            return true;
        }
        public bool RegisterOutputParam(IGH_Param p) => RegisterOutputParam(p, Output.Count);
        public bool RegisterOutputParam(IGH_Param p, int index)
        {
            if (p == null || Output.Contains(p)) return false;
            Output.Insert(Math.Max(0, Math.Min(index, Output.Count)), p);
            Adopt(p);
            return true;
        }
        public bool UnregisterInputParameter(IGH_Param p) => UnregisterInputParameter(p, true);
        public bool UnregisterInputParameter(IGH_Param p, bool isolate)
        {
            if (!Input.Remove(p)) return false;
            if (isolate) p.RemoveAllSources();
            return true;
        }
        public bool UnregisterOutputParameter(IGH_Param p) => UnregisterOutputParameter(p, true);
        public bool UnregisterOutputParameter(IGH_Param p, bool isolate)
        {
            if (!Output.Remove(p)) return false;
            if (isolate) foreach (var r in p.Recipients.ToList()) r.RemoveSource(p);
            return true;
        }
        public bool UnregisterParameter(IGH_Param p) => UnregisterInputParameter(p) || UnregisterOutputParameter(p);
        /// <summary>Re-links every param to the component and lays it out again.</summary>
        public void OnParametersChanged()
        {
            foreach (var p in AllParams) Adopt(p);
            Owner.Attributes?.ExpireLayout();
            ParameterChanged?.Invoke(this, EventArgs.Empty);
        }
        public event EventHandler ParameterChanged;
        public int IndexOfInputParam(string name) => Input.FindIndex(p => p.Name == name);
        public int IndexOfOutputParam(string name) => Output.FindIndex(p => p.Name == name);
        public int IndexOfInputParam(Guid id) => Input.FindIndex(p => p.InstanceGuid == id);
        public int IndexOfOutputParam(Guid id) => Output.FindIndex(p => p.InstanceGuid == id);

        /// <summary>The first candidate character not yet used as a nickname; then numbered ones.</summary>
        public static string InventUniqueNickname(string candidates, IList<IGH_Param> existing)
        {
            var used = new HashSet<string>(existing.Select(p => p.NickName));
            foreach (var ch in candidates) if (!used.Contains(ch.ToString())) return ch.ToString();
            for (int i = 1; ; i++) foreach (var ch in candidates) if (!used.Contains(ch.ToString() + i)) return ch.ToString() + i;
        }
        public static string InventUniqueNickname(string candidates, IEnumerable<string> existing)
        {
            var used = new HashSet<string>(existing);
            foreach (var ch in candidates) if (!used.Contains(ch.ToString())) return ch.ToString();
            for (int i = 1; ; i++) foreach (var ch in candidates) if (!used.Contains(ch.ToString() + i)) return ch.ToString() + i;
        }
    }

    /// <summary>Adds params to a component while it registers them.</summary>
    public abstract class GH_ParamManager
    {
        protected readonly GH_Component m_owner;
        readonly bool m_input;
        protected GH_ParamManager(GH_Component owner, bool input) { m_owner = owner; m_input = input; }
        List<IGH_Param> List => m_input ? m_owner.Params.Input : m_owner.Params.Output;
        public int ParamCount => List.Count;
        public IGH_Param this[int index] => List[index];
        public int AddParameter(IGH_Param p)
        {
            if (m_input) m_owner.Params.RegisterInputParam(p); else m_owner.Params.RegisterOutputParam(p);
            return List.Count - 1;
        }
        public int AddParameter(IGH_Param p, string name, string nickname, string description, GH_ParamAccess access)
        {
            p.Name = name; p.NickName = nickname; p.Description = description; p.Access = access;
            return AddParameter(p);
        }
        protected int Add<T>(T p, string name, string nickname, string description, GH_ParamAccess access, params object[] defaults) where T : IGH_Param
        {
            int i = AddParameter(p, name, nickname, description, access);
            if (defaults != null && defaults.Length > 0 && p.GetType().GetMethod("SetPersistentData", new[] { typeof(object[]) }) is { } m)
                m.Invoke(p, new object[] { defaults });
            return i;
        }
        public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_GenericObject(), name, nickname, description, access);
        public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Number(), name, nickname, description, access);
        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Integer(), name, nickname, description, access);
        public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Boolean(), name, nickname, description, access);
        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_String(), name, nickname, description, access);
        public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Point(), name, nickname, description, access);
        public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Vector(), name, nickname, description, access);
        public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Plane(), name, nickname, description, access);
        public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Curve(), name, nickname, description, access);
        public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Geometry(), name, nickname, description, access);
        public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Colour(), name, nickname, description, access);
        public int AddIntervalParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Interval(), name, nickname, description, access);
    }

    public class GH_InputParamManager : GH_ParamManager
    {
        public GH_InputParamManager(GH_Component owner) : base(owner, true) { }
        public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) => Add(new Param_Number(), name, nickname, description, access, @default);
        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default) => Add(new Param_Integer(), name, nickname, description, access, @default);
        public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) => Add(new Param_Boolean(), name, nickname, description, access, @default);
        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default) => Add(new Param_String(), name, nickname, description, access, @default);
    }

    public class GH_OutputParamManager : GH_ParamManager
    {
        public GH_OutputParamManager(GH_Component owner) : base(owner, false) { }
    }

    /// <summary>A component: registers its params once, then solves per iteration.</summary>
    public abstract class GH_Component : GH_ActiveObject, IGH_Component, IGH_PreviewObject, IGH_BakeAwareObject
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            Params = new GH_ComponentParamServer(this);
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
            try { CreateAttributes(); } catch { }
        }

        public GH_ComponentParamServer Params { get; }
        public string Message { get; set; }
        public bool Hidden { get; set; }
        public bool IsPreviewCapable => Params.Output.OfType<IGH_PreviewObject>().Any(p => p.IsPreviewCapable);
        public bool IsBakeCapable => Params.Output.OfType<IGH_BakeAwareObject>().Any(p => p.IsBakeCapable);
        public Rhino.Geometry.BoundingBox ClippingBox
        {
            get
            {
                var bb = Rhino.Geometry.BoundingBox.Empty;
                foreach (var p in Params.Output.OfType<IGH_PreviewObject>()) bb.Union(p.ClippingBox);
                return bb;
            }
        }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void BeforeSolveInstance() { }
        protected virtual void AfterSolveInstance() { }

        public override void CreateAttributes() => m_attributes = new Attributes.GH_ComponentAttributes(this);
        public override IGH_Attributes Attributes
        {
            get => m_attributes;
            set { m_attributes = value; if (value != null) Params.OnParametersChanged(); }
        }

        public override void ClearData()
        {
            foreach (var p in Params.AllParams) { p.ClearData(); p.ClearRuntimeMessages(); }
            Phase = GH_SolutionPhase.Blank;
        }
        public override void CollectData()
        {
            foreach (var p in Params.Input)
            {
                p.CollectData();
                foreach (var m in p.RuntimeMessages(GH_RuntimeMessageLevel.Error)) AddRuntimeMessage(GH_RuntimeMessageLevel.Error, p.NickName + ": " + m);
            }
        }

        /// <summary>Runs SolveInstance per iteration; a required input without data stops it with a warning.</summary>
        public override void ComputeData()
        {
            var missing = Params.Input.Where(p => !p.Optional && p.VolatileDataCount == 0).ToList();
            foreach (var p in missing) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {p.NickName} failed to collect data");
            if (missing.Count > 0) { Phase = GH_SolutionPhase.Computed; return; }
            BeforeSolveInstance();
            var da = new GH_DataAccess(this);
            try
            {
                foreach (var _ in da.Iterations())
                {
                    try { SolveInstance(da); }
                    catch (Exception e) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + (e.InnerException ?? e).Message); }
                    if (da.Aborted) break;
                }
            }
            finally { AfterSolveInstance(); }
            Phase = GH_SolutionPhase.Computed;
        }

        public override bool AppendMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendItem(menu, "Preview", (s, e) => Hidden = !Hidden, IsPreviewCapable, !Hidden);
            Menu_AppendItem(menu, "Enabled", (s, e) => Locked = !Locked, true, !Locked);
            // "Bake..." and "Help..." carry no click handler in this stub, so choosing them does
            // nothing. In Grasshopper these items bake the component's output and open its help.
            Menu_AppendItem(menu, "Bake...", null, IsBakeCapable);
            AppendAdditionalComponentMenuItems(menu);
            Menu_AppendItem(menu, "Help...");
            return true;
        }
        protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }

        public void BakeGeometry(Rhino.RhinoDoc doc, List<Guid> obj_ids) => BakeGeometry(doc, null, obj_ids);
        public void BakeGeometry(Rhino.RhinoDoc doc, Rhino.DocObjects.ObjectAttributes att, List<Guid> obj_ids)
        {
            foreach (var p in Params.Output.OfType<IGH_BakeAwareObject>()) p.BakeGeometry(doc, att, obj_ids);
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            if (Hidden) writer.SetBoolean("Hidden", true);
            void Side(string name, List<IGH_Param> list)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    var c = writer.CreateChunk(name, i);
                    c.SetString("ParamType", list[i].GetType().FullName);
                    list[i].Write(c);
                }
            }
            Side("param_input", Params.Input);
            Side("param_output", Params.Output);
            return true;
        }

        /// <summary>Params are read into the existing ones; missing ones are created from their stored type, extra ones dropped.</summary>
        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            bool b = false;
            Hidden = reader.TryGetBoolean("Hidden", ref b) && b;
            void Side(string name, List<IGH_Param> list, bool input)
            {
                var chunks = reader.Chunks.Where(c => c.Name == name).OrderBy(c => c.Index).Cast<GH_IReader>().ToList();
                for (int i = 0; i < chunks.Count; i++)
                {
                    if (i >= list.Count)
                    {
                        var tn = chunks[i].GetString("ParamType");
                        var t = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(tn)).FirstOrDefault(x => x != null);
                        if (t == null || Activator.CreateInstance(t) is not IGH_Param np) continue;
                        if (input) Params.RegisterInputParam(np); else Params.RegisterOutputParam(np);
                    }
                    list[i].Read(chunks[i]);
                }
                while (list.Count > chunks.Count)
                {
                    var p = list[list.Count - 1];
                    if (input) Params.UnregisterInputParameter(p); else Params.UnregisterOutputParameter(p);
                }
            }
            Side("param_input", Params.Input, true);
            Side("param_output", Params.Output, false);
            Params.OnParametersChanged();
            return true;
        }
    }

    /// <summary>Longest-list matching: per branch, as many iterations as the longest item input has items.</summary>
    internal sealed class GH_DataAccess : IGH_DataAccess
    {
        readonly GH_Component m_comp;
        int m_branch, m_item;
        GH_Path m_path = new(0);
        public bool Aborted;
        public GH_DataAccess(GH_Component comp) { m_comp = comp; }
        public int Iteration { get; private set; }

        List<IGH_Param> Ins => m_comp.Params.Input;
        List<IGH_Param> Outs => m_comp.Params.Output;

        public IEnumerable<int> Iterations()
        {
            var matched = Ins.Where(p => p.Access != GH_ParamAccess.tree && p.VolatileDataCount > 0).ToList();
            if (matched.Count == 0) { Iteration = 0; yield return 0; yield break; }
            int branches = matched.Max(p => p.VolatileData.PathCount);
            var driver = matched.First(p => p.VolatileData.PathCount == branches);
            for (m_branch = 0; m_branch < branches; m_branch++)
            {
                m_path = driver.VolatileData.get_Path(m_branch);
                var items = matched.Where(p => p.Access == GH_ParamAccess.item).Select(p => Branch(p).Count).ToList();
                if (items.Any(n => n == 0)) continue;
                int n = items.Count == 0 ? 1 : items.Max();
                for (m_item = 0; m_item < n; m_item++) { yield return Iteration; Iteration++; }
            }
        }

        IList Branch(IGH_Param p)
        {
            var st = p.VolatileData;
            return st.PathCount == 0 ? new ArrayList() : st.get_Branch(Math.Min(m_branch, st.PathCount - 1));
        }

        static bool As<T>(object item, out T value)
        {
            value = default;
            if (item == null) return false;
            if (item is T t) { value = t; return true; }
            if (item is IGH_Goo g)
            {
                if (g.CastTo(out T q)) { value = q; return true; }
                var plain = g.ScriptVariable();
                if (plain is T pt) { value = pt; return true; }
            }
            if (typeof(IGH_Goo).IsAssignableFrom(typeof(T)) && !typeof(T).IsAbstract && !typeof(T).IsInterface)
            {
                var n = (IGH_Goo)Activator.CreateInstance(typeof(T));
                if (n.CastFrom(item)) { value = (T)n; return true; }
            }
            return false;
        }

        public bool GetData<T>(int index, ref T destination)
        {
            if (index < 0 || index >= Ins.Count) return false;
            var b = Branch(Ins[index]);
            if (b.Count == 0) return false;
            var item = b[Math.Min(m_item, b.Count - 1)];
            if (!As(item, out T v))
            {
                if (item != null) m_comp.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Input {Ins[index].NickName}: {((IGH_Goo)item).TypeName} cannot be used as {typeof(T).Name}");
                return false;
            }
            destination = v;
            return true;
        }
        public bool GetData<T>(string name, ref T destination) => GetData(Ins.FindIndex(p => p.Name == name || p.NickName == name), ref destination);

        public bool GetDataList<T>(int index, List<T> list)
        {
            if (index < 0 || index >= Ins.Count) return false;
            var b = Branch(Ins[index]);
            foreach (var item in b) list.Add(As(item, out T v) ? v : default);
            return b.Count > 0;
        }
        public bool GetDataList<T>(string name, List<T> list) => GetDataList(Ins.FindIndex(p => p.Name == name || p.NickName == name), list);

        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            tree = new GH_Structure<T>();
            if (index < 0 || index >= Ins.Count) return false;
            var st = Ins[index].VolatileData;
            for (int b = 0; b < st.PathCount; b++)
            {
                var br = tree.EnsurePath(st.get_Path(b));
                foreach (var item in st.get_Branch(b)) br.Add(As(item, out T v) ? v : default);
            }
            return true;
        }

        public bool SetData(int index, object data)
        {
            if (index < 0 || index >= Outs.Count) return false;
            Outs[index].AddVolatileData(m_path, m_item, data);
            return true;
        }
        public bool SetData(string name, object data) => SetData(Outs.FindIndex(p => p.Name == name || p.NickName == name), data);
        public bool SetDataList(int index, IEnumerable data)
        {
            if (index < 0 || index >= Outs.Count) return false;
            Outs[index].AddVolatileDataList(m_path, data);
            return true;
        }
        public bool SetDataList(string name, IEnumerable data) => SetDataList(Outs.FindIndex(p => p.Name == name || p.NickName == name), data);
        public bool SetDataTree(int index, IGH_Structure tree)
        {
            if (index < 0 || index >= Outs.Count) return false;
            Outs[index].AddVolatileDataTree(tree);
            return true;
        }
        public bool SetDataTree(int index, IGH_DataTree tree)
        {
            if (tree is IGH_Structure st) return SetDataTree(index, st);
            if (index < 0 || index >= Outs.Count) return false;
            var branches = (IList)tree.GetType().GetProperty("Branches")?.GetValue(tree);
            for (int b = 0; b < tree.BranchCount; b++) Outs[index].AddVolatileDataList(tree.Paths[b], (IEnumerable)branches[b]);
            return true;
        }
        public void AbortComponentSolution() => Aborted = true;
    }
}

namespace Grasshopper.Kernel.Components
{
    /// <summary>Builds points from X, Y and Z.</summary>
    public class Component_ConstructPoint : GH_Component
    {
        public Component_ConstructPoint() : base("Construct Point", "Pt", "Construct a point from {xyz} coordinates.", "Vector", "Point") { }
        public override Guid ComponentGuid => new("a6f1f0a4-3c6e-4a0b-9b53-2f5d0c7e1e01");
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddNumberParameter("X coordinate", "X", "{x} coordinate", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Y coordinate", "Y", "{y} coordinate", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Z coordinate", "Z", "{z} coordinate", GH_ParamAccess.item, 0.0);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p) => p.AddPointParameter("Point", "Pt", "Point coordinate", GH_ParamAccess.item);
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double x = 0, y = 0, z = 0;
            DA.GetData(0, ref x); DA.GetData(1, ref y); DA.GetData(2, ref z);
            DA.SetData(0, new Rhino.Geometry.Point3d(x, y, z));
        }
    }

    /// <summary>Evaluates an arithmetic expression of its inputs x and y.</summary>
    public class Component_Expression : GH_Component, IGH_VariableParameterComponent
    {
        public Component_Expression() : base("Expression", "Expression", "Evaluate an expression", "Maths", "Script") { }
        public override Guid ComponentGuid => new("a6f1f0a4-3c6e-4a0b-9b53-2f5d0c7e1e02");
        public string Expression { get; set; } = "x";
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Variable x", "x", "Expression variable", GH_ParamAccess.item);
            p.AddGenericParameter("Variable y", "y", "Expression variable", GH_ParamAccess.item);
            foreach (var q in Params.Input) q.Optional = true;
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p) => p.AddGenericParameter("Result", "R", "Result of expression", GH_ParamAccess.item);
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var parser = new Expressions.GH_ExpressionParser();
            for (int i = 0; i < Params.Input.Count; i++)
            {
                object v = null;
                DA.GetData(i, ref v);
                parser.AddVariable(Params.Input[i].NickName, v is IGH_Goo g ? g.ScriptVariable() : v);
            }
            DA.SetData(0, parser.Evaluate(Expression ?? ""));
        }
        public override bool Write(GH_IWriter writer) { base.Write(writer); writer.SetString("Expression", Expression); return true; }
        public override bool Read(GH_IReader reader) { base.Read(reader); string e = null; if (reader.TryGetString("Expression", ref e)) Expression = e; return true; }
        public bool CanInsertParameter(GH_ParameterSide side, int index) => side == GH_ParameterSide.Input;
        public bool CanRemoveParameter(GH_ParameterSide side, int index) => side == GH_ParameterSide.Input;
        public IGH_Param CreateParameter(GH_ParameterSide side, int index)
        {
            var n = GH_ComponentParamServer.InventUniqueNickname("xyzuvwabcdefgh", Params.Input);
            return new Param_GenericObject { Name = "Variable " + n, NickName = n, Description = "Expression variable", Optional = true };
        }
        public bool DestroyParameter(GH_ParameterSide side, int index) => true;
        public void VariableParameterMaintenance() { }
    }
}

namespace Grasshopper.Kernel.Expressions
{
    /// <summary>Evaluates arithmetic and comparisons over named variables.</summary>
    public sealed class GH_ExpressionParser
    {
        readonly Dictionary<string, object> m_vars = new();
        public void AddVariable(string name, object value) => m_vars[name] = value;
        public void ClearVariables() => m_vars.Clear();
        public object Evaluate(string expression)
        {
            var expr = expression;
            foreach (var kv in m_vars.OrderByDescending(k => k.Key.Length))
            {
                var c = System.Globalization.CultureInfo.InvariantCulture;
                var text = kv.Value is IFormattable f ? f.ToString(null, c)
                         : kv.Value is string s && double.TryParse(s, System.Globalization.NumberStyles.Float, c, out var d) ? d.ToString("R", c)
                         : "'" + (kv.Value?.ToString() ?? "").Replace("'", "''") + "'";
                expr = System.Text.RegularExpressions.Regex.Replace(expr, @"\b" + System.Text.RegularExpressions.Regex.Escape(kv.Key) + @"\b", "(" + text + ")");
            }
            // Before this call, each variable is pasted into the text in parentheses: formattable
            // values in invariant culture, numeric strings as numbers, and anything else as a
            // quoted string with its quotes doubled. The text is then evaluated by System.Data's
            // DataTable.Compute, so only that syntax works, with its operators and few functions
            // such as IIF, LEN and CONVERT, and whole-number results come back as double.
            // Grasshopper's own expression parser also knows maths functions such as Sin and Sqrt,
            // which fail here.
            var result = new System.Data.DataTable().Compute(expr, null);
            return result is DBNull ? null : result is int or long or decimal or float ? Convert.ToDouble(result) : result;
        }
    }
}

namespace Grasshopper.Kernel
{
    /// <summary>Base of a C# script's Script_Instance: the documents, the component and the iteration it runs in.</summary>
    public abstract class GH_ScriptInstance
    {
        public Rhino.RhinoDoc RhinoDocument;
        public GH_Document GrasshopperDocument;
        public IGH_Component Component;
        public int Iteration;
        /// <summary>
        /// Text goes to the console in this stub. In a Grasshopper script component, Print adds the
        /// line to the component's out output.
        /// </summary>
        public void Print(string text) => Console.WriteLine(text);
        public void Print(string format, params object[] args) => Console.WriteLine(format, args);
        /// <summary>
        /// Only the type name, with the method name in the overload below, is written, and it goes
        /// to the console. Grasshopper's Reflect writes the object's member signatures to the
        /// script component's out output.
        /// </summary>
        public void Reflect(object obj) => Console.WriteLine(obj?.GetType().FullName ?? "null");
        public void Reflect(object obj, string method_name) => Console.WriteLine((obj?.GetType().FullName ?? "null") + "." + method_name);
    }
}
