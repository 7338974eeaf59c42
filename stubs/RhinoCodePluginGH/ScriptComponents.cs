// Stand-in for Rhino 8's Grasshopper script components (RhinoCodePluginGH, shipped with Rhino; not rebuilt):
// "C# Script" and "Python 3 Script" keep their source, take variable inputs and outputs, and run the source
// through Rhino.Runtime.Code each iteration (C#: the RunScript method of class Script_Instance; Python: the
// inputs as variables, the outputs read back). Printed text goes to the "out" output.
using System.Reflection;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Runtime.Code;
using Rhino.Runtime.Code.Execution;
using Rhino.Runtime.Code.Languages;

namespace RhinoCodePluginGH.Components
{
    public abstract class BaseScriptComponent : GH_Component, IGH_VariableParameterComponent
    {
        protected string m_source;
        Code m_code;
        string m_codeText;

        protected BaseScriptComponent(string name, string nickname, string description, string source)
            : base(name, nickname, description, "Maths", "Script") { m_source = source; }

        protected abstract LanguageSpec Language { get; }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddParameter(Variable("x")); p.AddParameter(Variable("y"));
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddGenericParameter("out", "out", "Printed output", GH_ParamAccess.list);
            p.AddParameter(Output("a"));
        }
        static ScriptVariableParam Variable(string n) => new() { Name = n, NickName = n, Description = "Script variable " + n, Optional = true, Access = GH_ParamAccess.item };
        static Param_GenericObject Output(string n) => new() { Name = n, NickName = n, Description = "Script output " + n };

        public bool TryGetSource(out string text) { text = m_source ?? ""; return true; }
        /// <summary>The source itself, as a reader of the component's members finds it.</summary>
        public string Source => m_source;
        public void SetSource(string text) { m_source = text ?? ""; }
        /// <summary>Keeps the ports as they are; the ports carry the script's variable names.</summary>
        public void SetParametersToScript() { }
        public void SetParametersFromScript() { }

        public bool CanInsertParameter(GH_ParameterSide side, int index) => side == GH_ParameterSide.Input || index > 0;
        public bool CanRemoveParameter(GH_ParameterSide side, int index) => side == GH_ParameterSide.Input || index > 0;
        public IGH_Param CreateParameter(GH_ParameterSide side, int index)
        {
            var list = side == GH_ParameterSide.Input ? Params.Input : Params.Output;
            var n = GH_ComponentParamServer.InventUniqueNickname(side == GH_ParameterSide.Input ? "xyzuvwstpqrijk" : "abcdefghijklmn", list);
            return side == GH_ParameterSide.Input ? Variable(n) : Output(n);
        }
        public bool DestroyParameter(GH_ParameterSide side, int index) => true;
        public void VariableParameterMaintenance()
        {
            foreach (var p in Params.Input.Concat(Params.Output)) if (p.Name != p.NickName) p.Name = p.NickName;
        }

        /// <summary>The input's value as the script sees it: plain values, a list, or a tree.</summary>
        protected object InputValue(IGH_DataAccess DA, int i)
        {
            var p = Params.Input[i];
            static object Plain(object o) => o is IGH_Goo g ? g.ScriptVariable() : o;
            if (p.Access == GH_ParamAccess.list)
            {
                var l = new List<object>();
                DA.GetDataList(i, l);
                return l.Select(Plain).ToList();
            }
            if (p.Access == GH_ParamAccess.tree)
            {
                DA.GetDataTree(i, out GH_Structure<IGH_Goo> st);
                var t = new DataTree<object>();
                for (int b = 0; b < st.PathCount; b++) t.AddRange(st.get_Branch(b).Select(Plain), st.get_Path(b));
                return t;
            }
            object v = null;
            return DA.GetData(i, ref v) ? (p as ScriptVariableParam)?.TypeHints.GetSelected().Cast(Plain(v)) ?? Plain(v) : null;
        }

        protected void SetOutput(IGH_DataAccess DA, int i, object value)
        {
            if (value is string || value is not System.Collections.IEnumerable e) DA.SetData(i, value);
            else if (value is IGH_DataTree tree) DA.SetDataTree(i, tree);
            else DA.SetDataList(i, e);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (m_code == null || m_codeText != m_source)
            {
                var lang = RhinoCode.Languages.QueryLatest(Language) ?? throw new InvalidOperationException(Language + " is not available");
                m_code = lang.CreateCode(RunText(m_source ?? ""));
                m_codeText = m_source;
            }
            using var stdout = new MemoryStream();
            var ctx = new RunContext(false, false) { OutputStream = stdout, ErrorStream = stdout, AutoApplyParams = true };
            try { Run(DA, ctx, m_code); }
            catch (ExecuteException e)
            {
                var line = e.Position.LineNumber > 0 ? $" (line {e.Position.LineNumber})" : "";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, e.Message + line);
            }
            finally
            {
                var text = System.Text.Encoding.UTF8.GetString(stdout.ToArray()).Replace("\r\n", "\n").TrimEnd('\n');
                int o = Params.Output.FindIndex(p => p.Name == "out");
                if (o >= 0 && text.Length > 0) DA.SetDataList(o, text.Split('\n'));
            }
        }

        protected virtual string RunText(string source) => source;
        protected abstract void Run(IGH_DataAccess DA, RunContext ctx, Code code);

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.CreateChunk("Script").SetString("Text", m_source ?? "");
            return true;
        }
        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            var c = reader.FindChunk("Script");
            if (c != null && c.ItemExists("Text")) m_source = c.GetString("Text");
            return true;
        }
    }

    public class Python3Component : BaseScriptComponent
    {
        public Python3Component() : base("Python 3 Script", "Py3", "A Python 3 script component", "a = x") { }
        public override Guid ComponentGuid => new("d2e3f4a5-0001-4c6b-9d0e-1f2a3b4c5d01");
        protected override LanguageSpec Language => LanguageSpec.Python3;

        /// <summary>Inputs become variables, outputs start as None and are read back after the run.</summary>
        protected override void Run(IGH_DataAccess DA, RunContext ctx, Code code)
        {
            for (int i = 0; i < Params.Input.Count; i++) ctx.Outputs.Set(Params.Input[i].NickName, InputValue(DA, i));
            var outs = Params.Output.Select((p, i) => (p, i)).Where(x => x.p.Name != "out").ToList();
            foreach (var (p, _) in outs) ctx.Outputs.Set(p.NickName, null);
            RhinoCode.RunScript(code, ctx);
            foreach (var (p, i) in outs) SetOutput(DA, i, ctx.Outputs.Get(p.NickName));
        }
    }

    public class CSharpComponent : BaseScriptComponent
    {
        const string Template =
            "using System;\nusing System.Collections.Generic;\nusing Rhino;\nusing Rhino.Geometry;\nusing Grasshopper;\nusing Grasshopper.Kernel;\n\n" +
            "public class Script_Instance : GH_ScriptInstance\n{\n    private void RunScript(object x, object y, ref object a)\n    {\n        a = x;\n    }\n}\n";
        public CSharpComponent() : base("C# Script", "C#", "A C# script component", Template) { }
        public override Guid ComponentGuid => new("d2e3f4a5-0002-4c6b-9d0e-1f2a3b4c5d02");
        protected override LanguageSpec Language => LanguageSpec.CSharp;

        /// <summary>The source, then one statement that hands a new Script_Instance to the component.</summary>
        protected override string RunText(string source) =>
            source.Contains("class Script_Instance") ? source + "\nRhinoCodePluginGH.Components.CSharpComponent.Current.Invoke(new Script_Instance());\n" : source;

        [ThreadStatic] static CSharpComponent s_current;
        [ThreadStatic] static IGH_DataAccess s_da;
        public static CSharpComponent Current => s_current;

        protected override void Run(IGH_DataAccess DA, RunContext ctx, Code code)
        {
            s_current = this; s_da = DA;
            try { RhinoCode.RunScript(code, ctx); }
            finally { s_current = null; s_da = null; }
        }

        /// <summary>Calls RunScript with the inputs by parameter name and sets the ref/out arguments as outputs.</summary>
        public void Invoke(GH_ScriptInstance instance)
        {
            var DA = s_da;
            instance.RhinoDocument = Rhino.RhinoDoc.ActiveDoc;
            instance.GrasshopperDocument = OnPingDocument();
            instance.Component = this;
            instance.Iteration = DA.Iteration;
            var m = instance.GetType().GetMethod("RunScript", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?? throw new InvalidOperationException("Script_Instance has no RunScript method");
            var ps = m.GetParameters();
            var args = new object[ps.Length];
            for (int k = 0; k < ps.Length; k++)
            {
                var t = ps[k].ParameterType.IsByRef ? ps[k].ParameterType.GetElementType() : ps[k].ParameterType;
                int i = Params.Input.FindIndex(p => p.NickName == ps[k].Name);
                var v = i >= 0 && !ps[k].IsOut ? InputValue(DA, i) : null;
                args[k] = Coerce(v, t);
            }
            m.Invoke(instance, args);
            for (int k = 0; k < ps.Length; k++)
            {
                if (!ps[k].ParameterType.IsByRef) continue;
                int o = Params.Output.FindIndex(p => p.NickName == ps[k].Name);
                if (o >= 0) SetOutput(DA, o, args[k]);
            }
        }

        static object Coerce(object v, Type t)
        {
            if (v == null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (t.IsInstanceOfType(v)) return v;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && v is System.Collections.IEnumerable e)
            {
                var l = (System.Collections.IList)Activator.CreateInstance(t);
                foreach (var x in e) l.Add(Coerce(x, t.GetGenericArguments()[0]));
                return l;
            }
            if (v is IConvertible) try { return Convert.ChangeType(v, t, System.Globalization.CultureInfo.InvariantCulture); } catch { }
            var g = GH_Convert.ToGoo(v);
            return g != null && g.CastTo(out object o) && t.IsInstanceOfType(o) ? o : v;
        }
    }
}

namespace RhinoCodePluginGH.Components
{
    /// <summary>A type a script input converts its values to ("No Type Hint" keeps them as they are).</summary>
    public sealed class ScriptTypeHint
    {
        readonly Type m_type;
        internal ScriptTypeHint(string name, Type type) { TypeName = name; m_type = type; }
        public string Id => TypeName;
        public string TypeName { get; }
        public object Cast(object v)
        {
            if (m_type == null || v == null || m_type.IsInstanceOfType(v)) return v;
            if (v is IConvertible && typeof(IConvertible).IsAssignableFrom(m_type))
                try { return Convert.ChangeType(v, m_type, System.Globalization.CultureInfo.InvariantCulture); } catch { }
            return v;
        }
    }

    /// <summary>The type hints a script input offers, one of them selected.</summary>
    public sealed class ScriptTypeHints
    {
        static readonly ScriptTypeHint[] All =
        {
            new("No Type Hint", null), new("object", typeof(object)), new("bool", typeof(bool)), new("int", typeof(int)),
            new("double", typeof(double)), new("string", typeof(string)), new("Color", typeof(System.Drawing.Color)),
            new("Point3d", typeof(Rhino.Geometry.Point3d)), new("Vector3d", typeof(Rhino.Geometry.Vector3d)),
            new("Plane", typeof(Rhino.Geometry.Plane)), new("Interval", typeof(Rhino.Geometry.Interval)),
            new("Line", typeof(Rhino.Geometry.Line)), new("Curve", typeof(Rhino.Geometry.Curve)), new("GeometryBase", typeof(Rhino.Geometry.GeometryBase)),
        };
        ScriptTypeHint m_selected = All[0];
        public IEnumerable<ScriptTypeHint> Hints => All;
        public ScriptTypeHint GetSelected() => m_selected;
        /// <summary>Selects the hint of that name; null when there is none.</summary>
        public ScriptTypeHint Select(string name)
        {
            var h = All.FirstOrDefault(x => string.Equals(x.TypeName, name, StringComparison.OrdinalIgnoreCase));
            if (h != null) m_selected = h;
            return h;
        }
    }

    /// <summary>A script input with its type hint (kept in the archive).</summary>
    public class ScriptVariableParam : Param_ScriptVariable
    {
        public override Guid ComponentGuid => new("d2e3f4a5-0003-4c6b-9d0e-1f2a3b4c5d03");
        public ScriptTypeHints TypeHints { get; } = new();
        public override bool Write(GH_IWriter writer) { base.Write(writer); writer.SetString("TypeHint", TypeHints.GetSelected().TypeName); return true; }
        public override bool Read(GH_IReader reader) { base.Read(reader); string h = null; if (reader.TryGetString("TypeHint", ref h)) TypeHints.Select(h); return true; }
    }
}
