// Stand-in for Grasshopper's parameters (Grasshopper.Kernel params, Grasshopper.Kernel.Parameters): wires are
// sources held by the receiving param; data is collected from the sources (or stored values) each solution.
using System.Drawing;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// Declares the parameter contract and a generic parameter that keeps two linked wire lists:
    /// each source it adds also lists it as a recipient. On each solution, CollectData rebuilds the
    /// data tree by casting every item from each source's tree, keeping its path, or by copying the
    /// stored values when nothing is wired in; flatten, graft, simplify and reverse are applied
    /// after that, in that order. Saving writes only the source ids, so reading restores wires as
    /// proxy ids, which RelinkProxySources must then resolve against the document. The concrete
    /// params below fix the item type, and some of them override the cast.
    /// </summary>
    public interface IGH_Param : IGH_ActiveObject
    {
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        int SourceCount { get; }
        void AddSource(IGH_Param source);
        void AddSource(IGH_Param source, int index);
        void RemoveSource(IGH_Param source);
        void RemoveSource(Guid sourceId);
        void RemoveAllSources();
        bool HasProxySources { get; }
        bool RelinkProxySources(GH_Document document);
        void ClearProxySources();
        IGH_Structure VolatileData { get; }
        int VolatileDataCount { get; }
        void AddVolatileData(GH_Path path, int index, object data);
        void AddVolatileDataList(GH_Path path, System.Collections.IEnumerable list);
        void AddVolatileDataTree(IGH_Structure tree);
        string TypeName { get; }
        Type Type { get; }
        GH_ParamKind Kind { get; }
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        GH_DataMapping DataMapping { get; set; }
        bool Simplify { get; set; }
        bool Reverse { get; set; }
        GH_ParamWireDisplay WireDisplay { get; set; }
    }

    /// <summary>A parameter holding items of type T.</summary>
    public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param, IGH_PreviewObject, IGH_BakeAwareObject where T : class, IGH_Goo
    {
        readonly List<IGH_Param> m_sources = new();
        readonly List<IGH_Param> m_recipients = new();
        readonly List<Guid> m_proxySources = new();
        public GH_Structure<T> m_data = new();

        protected GH_Param(IGH_InstanceDescription tag) : base(tag) { }
        protected GH_Param(IGH_InstanceDescription tag, GH_ParamAccess access) : base(tag) { Access = access; }
        protected GH_Param(string name, string nickname, string description, string category, string subCategory, GH_ParamAccess access)
            : base(name, nickname, description, category, subCategory) { Access = access; }

        public IList<IGH_Param> Sources => m_sources;
        public IList<IGH_Param> Recipients => m_recipients;
        public int SourceCount => m_sources.Count;
        public GH_Structure<T> VolatileData => m_data;
        IGH_Structure IGH_Param.VolatileData => m_data;
        public int VolatileDataCount => m_data.DataCount;
        public virtual string TypeName => typeof(T).IsAbstract || typeof(T).IsInterface ? (typeof(IGH_GeometricGoo).IsAssignableFrom(typeof(T)) ? "Geometry" : "Generic Data")
                                                                                        : ((T)Activator.CreateInstance(typeof(T))).TypeName;
        public Type Type => typeof(T);
        public GH_ParamKind Kind => m_owner is IGH_Component c ? (c.Params.Input.Contains(this) ? GH_ParamKind.input : GH_ParamKind.output) : GH_ParamKind.floating;
        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public GH_DataMapping DataMapping { get; set; }
        public bool Simplify { get; set; }
        public bool Reverse { get; set; }
        public GH_ParamWireDisplay WireDisplay { get; set; }
        public bool Hidden { get; set; }
        public virtual bool IsPreviewCapable => typeof(IGH_GeometricGoo).IsAssignableFrom(typeof(T)) || typeof(T) == typeof(IGH_Goo);
        public virtual bool IsBakeCapable => m_data.AllData(true).Any(g => GH_Convert.ToGeometryBase(g) != null);

        public Rhino.Geometry.BoundingBox ClippingBox
        {
            get
            {
                var bb = Rhino.Geometry.BoundingBox.Empty;
                foreach (var g in m_data.AllData(true))
                    if (g is IGH_GeometricGoo gg) bb.Union(gg.Boundingbox);
                    else if (GH_Convert.ToGeometryBase(g) is { } gb) bb.Union(gb.GetBoundingBox(true));
                return bb;
            }
        }

        public void AddSource(IGH_Param source) => AddSource(source, m_sources.Count);
        public void AddSource(IGH_Param source, int index)
        {
            if (source == null || ReferenceEquals(source, this) || m_sources.Contains(source)) return;
            m_sources.Insert(Math.Max(0, Math.Min(index, m_sources.Count)), source);
            if (!source.Recipients.Contains(this)) source.Recipients.Add(this);
            OnObjectChanged(GH_ObjectEventType.Sources);
        }
        public void RemoveSource(IGH_Param source)
        {
            if (source == null) return;
            m_sources.Remove(source);
            source.Recipients.Remove(this);
            OnObjectChanged(GH_ObjectEventType.Sources);
        }
        public void RemoveSource(Guid sourceId) { foreach (var s in m_sources.Where(s => s.InstanceGuid == sourceId).ToList()) RemoveSource(s); }
        public void RemoveAllSources() { foreach (var s in m_sources.ToList()) RemoveSource(s); }
        public bool HasProxySources => m_proxySources.Count > 0;
        public bool RelinkProxySources(GH_Document document)
        {
            bool all = true;
            foreach (var id in m_proxySources)
                if (document.FindObject(id, false) is IGH_Param p) AddSource(p); else all = false;
            return all;
        }
        public void ClearProxySources() => m_proxySources.Clear();

        public override void CreateAttributes() => m_attributes = new Attributes.GH_FloatingParamAttributes(this);

        // ---- data ----
        public override void ClearData() { m_data.Clear(); Phase = GH_SolutionPhase.Blank; }

        /// <summary>The value as this param's type, or null when it does not cast.</summary>
        protected virtual T Convert(object value)
        {
            if (value == null) return null;
            if (value is T t) return t;
            if (typeof(T).IsAbstract || typeof(T).IsInterface)
                return GH_Convert.ToGoo(value is IGH_Goo g0 ? g0.ScriptVariable() : value) as T ?? (value as IGH_Goo) as T;
            var n = (T)Activator.CreateInstance(typeof(T));
            if (n.CastFrom(value)) return n;
            if (value is IGH_Goo g && n.CastFrom(g.ScriptVariable())) return n;
            return null;
        }

        /// <summary>Copies the sources' data (cast to T); without sources, the param's own values.</summary>
        public override void CollectData()
        {
            m_data.Clear();
            if (m_sources.Count > 0)
            {
                foreach (var s in m_sources)
                {
                    var st = s.VolatileData;
                    for (int b = 0; b < st.PathCount; b++)
                        foreach (var item in st.get_Branch(b))
                        {
                            var c = Convert(item);
                            if (c == null && item != null)
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {((IGH_Goo)item).TypeName} to {TypeName}");
                            m_data.Append(c, st.get_Path(b));
                        }
                }
            }
            else CollectVolatileData_Custom();
            PostProcessData();
        }
        protected virtual void CollectVolatileData_Custom() { }
        protected void PostProcessData()
        {
            if (DataMapping == GH_DataMapping.Flatten) m_data.Flatten();
            else if (DataMapping == GH_DataMapping.Graft) m_data.Graft();
            if (Simplify) m_data.Simplify();
            if (Reverse) m_data.Reverse();
        }
        public override void ComputeData() => Phase = GH_SolutionPhase.Computed;

        public void AddVolatileData(GH_Path path, int index, object data) => m_data.Append(Convert(data), path);
        public void AddVolatileDataList(GH_Path path, System.Collections.IEnumerable list)
        {
            var b = m_data.EnsurePath(path);
            if (list != null) foreach (var x in list) b.Add(Convert(x));
        }
        public void AddVolatileDataTree(IGH_Structure tree)
        {
            for (int i = 0; i < tree.PathCount; i++) AddVolatileDataList(tree.get_Path(i), tree.get_Branch(i));
        }

        public void BakeGeometry(Rhino.RhinoDoc doc, List<Guid> obj_ids) => BakeGeometry(doc, null, obj_ids);
        public virtual void BakeGeometry(Rhino.RhinoDoc doc, Rhino.DocObjects.ObjectAttributes att, List<Guid> obj_ids)
        {
            foreach (var g in m_data.AllData(true))
            {
                var gb = GH_Convert.ToGeometryBase(g);
                if (gb == null) continue;
                var id = doc.Objects.Add(gb, att);
                if (id != Guid.Empty) obj_ids.Add(id);
            }
        }

        // ---- archive ----
        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetInt32("Access", (int)Access);
            writer.SetBoolean("Optional", Optional);
            writer.SetInt32("Mapping", (int)DataMapping);
            writer.SetBoolean("Reverse", Reverse);
            writer.SetBoolean("Simplify", Simplify);
            if (Hidden) writer.SetBoolean("Hidden", true);
            if (WireDisplay != GH_ParamWireDisplay.@default) writer.SetInt32("WireDisplay", (int)WireDisplay);
            writer.SetInt32("SourceCount", m_sources.Count);
            for (int i = 0; i < m_sources.Count; i++) writer.SetGuid("Source", i, m_sources[i].InstanceGuid);
            return true;
        }

        /// <summary>Wires come back as proxy sources, relinked against the document afterwards.</summary>
        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            int n = 0; bool b = false;
            if (reader.TryGetInt32("Access", ref n)) Access = (GH_ParamAccess)n;
            if (reader.TryGetBoolean("Optional", ref b)) Optional = b;
            if (reader.TryGetInt32("Mapping", ref n)) DataMapping = (GH_DataMapping)n;
            if (reader.TryGetBoolean("Reverse", ref b)) Reverse = b;
            if (reader.TryGetBoolean("Simplify", ref b)) Simplify = b;
            Hidden = reader.TryGetBoolean("Hidden", ref b) && b;
            WireDisplay = reader.TryGetInt32("WireDisplay", ref n) ? (GH_ParamWireDisplay)n : GH_ParamWireDisplay.@default;
            RemoveAllSources();
            m_proxySources.Clear();
            n = 0;
            reader.TryGetInt32("SourceCount", ref n);
            for (int i = 0; i < n; i++) if (reader.ItemExists("Source", i)) m_proxySources.Add(reader.GetGuid("Source", i));
            return true;
        }
    }

    /// <summary>A parameter that also stores values of its own, used when nothing is wired in.</summary>
    public abstract class GH_PersistentParam<T> : GH_Param<T> where T : class, IGH_Goo
    {
        readonly GH_Structure<T> m_persistent = new();
        protected GH_PersistentParam(IGH_InstanceDescription tag) : base(tag) { }
        protected GH_PersistentParam(IGH_InstanceDescription tag, GH_ParamAccess access) : base(tag, access) { }
        protected GH_PersistentParam(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory, GH_ParamAccess.item) { }

        public GH_Structure<T> PersistentData => m_persistent;
        public int PersistentDataCount => m_persistent.DataCount;

        /// <summary>Replaces the stored values; values that do not cast to T are left out.</summary>
        public void SetPersistentData(params object[] values)
        {
            m_persistent.Clear();
            foreach (var v in values ?? new object[0])
            {
                var c = Convert(v);
                if (c != null) m_persistent.Append(c, new GH_Path(0));
            }
            OnObjectChanged(GH_ObjectEventType.PersistentData);
        }
        public void Script_ClearPersistentData() => m_persistent.Clear();
        protected override void CollectVolatileData_Custom()
        {
            for (int i = 0; i < m_persistent.PathCount; i++)
                m_data.AppendRange(m_persistent.get_Branch(i).Select(g => g?.Duplicate() as T), m_persistent.get_Path(i));
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            if (m_persistent.DataCount == 0) return true;
            var pd = writer.CreateChunk("PersistentData");
            for (int b = 0; b < m_persistent.PathCount; b++)
            {
                var bc = pd.CreateChunk("Branch", b);
                bc.SetString("Path", m_persistent.get_Path(b).ToString());
                var items = m_persistent.get_Branch(b);
                for (int i = 0; i < items.Count; i++)
                {
                    if (items[i] == null) continue;
                    var ic = bc.CreateChunk("Item", i);
                    ic.SetString("TypeName", items[i].GetType().FullName);
                    items[i].Write(ic);
                }
            }
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            m_persistent.Clear();
            var pd = reader.FindChunk("PersistentData");
            if (pd == null) return true;
            foreach (GH_IReader bc in pd.Chunks.OrderBy(c => c.Index))
            {
                GH_Path.TryParse(bc.GetString("Path"), out var path);
                foreach (GH_IReader ic in bc.Chunks.OrderBy(c => c.Index))
                {
                    var t = typeof(GH_Number).Assembly.GetType(ic.GetString("TypeName"))
                            ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(ic.GetString("TypeName"))).FirstOrDefault(x => x != null);
                    if (t == null) continue;
                    var g = (IGH_Goo)Activator.CreateInstance(t);
                    if (g.Read(ic) && g is T tg) m_persistent.Append(tg, path ?? new GH_Path(0));
                }
            }
            return true;
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Number : GH_PersistentParam<GH_Number>
    {
        public Param_Number() : base(new GH_InstanceDescription("Number", "Num", "Contains a collection of floating point numbers", "Params", "Primitive")) { }
        public override Guid ComponentGuid => new("3e8ca6be-fda8-4aaf-b5c0-3c54c8bb7312");
        public string Expression { get; set; } = "";
        protected override void CollectVolatileData_Custom() { base.CollectVolatileData_Custom(); }
    }

    public class Param_Integer : GH_PersistentParam<GH_Integer>
    {
        public Param_Integer() : base(new GH_InstanceDescription("Integer", "Int", "Contains a collection of integer numbers", "Params", "Primitive")) { }
        public override Guid ComponentGuid => new("2e3ab970-8545-46bb-836c-1c11e5610bce");
    }

    public class Param_Boolean : GH_PersistentParam<GH_Boolean>
    {
        public Param_Boolean() : base(new GH_InstanceDescription("Boolean", "Bool", "Contains a collection of boolean values", "Params", "Primitive")) { }
        public override Guid ComponentGuid => new("cb95db89-6165-43b6-9c41-5702bc5bf137");
    }

    public class Param_String : GH_PersistentParam<GH_String>
    {
        public Param_String() : base(new GH_InstanceDescription("Text", "Txt", "Contains a collection of text fragments", "Params", "Primitive")) { }
        public override Guid ComponentGuid => new("3ede854e-c753-40eb-84cb-b48008f14fd4");
    }

    public class Param_Colour : GH_PersistentParam<GH_Colour>
    {
        public Param_Colour() : base(new GH_InstanceDescription("Colour", "Col", "Contains a collection of colours", "Params", "Primitive")) { }
        public override Guid ComponentGuid => new("203a91c3-287a-43b6-a9c5-ebb96240a650");
    }

    public class Param_Interval : GH_PersistentParam<GH_Interval>
    {
        public Param_Interval() : base(new GH_InstanceDescription("Domain", "Dom", "Contains a collection of one-dimensional domains", "Params", "Primitive")) { }
        public override Guid ComponentGuid => new("15b7afe5-d0d0-43e1-b894-34fcfe3be384");
    }

    public class Param_Point : GH_PersistentParam<GH_Point>
    {
        public Param_Point() : base(new GH_InstanceDescription("Point", "Pt", "Contains a collection of three-dimensional points", "Params", "Geometry")) { }
        public override Guid ComponentGuid => new("fbac3e32-f100-4292-8692-77240a42fd1a");
    }

    public class Param_Vector : GH_PersistentParam<GH_Vector>
    {
        public Param_Vector() : base(new GH_InstanceDescription("Vector", "Vec", "Contains a collection of three-dimensional vectors", "Params", "Geometry")) { }
        public override Guid ComponentGuid => new("16ef3e75-e315-4899-b531-d3166b42dac9");
    }

    public class Param_Plane : GH_PersistentParam<GH_Plane>
    {
        public Param_Plane() : base(new GH_InstanceDescription("Plane", "Pln", "Contains a collection of three-dimensional planes", "Params", "Geometry")) { }
        public override Guid ComponentGuid => new("4f8984c4-7c7a-4d69-b0a2-183cbb330d20");
    }

    public class Param_Curve : GH_PersistentParam<GH_Curve>
    {
        public Param_Curve() : base(new GH_InstanceDescription("Curve", "Crv", "Contains a collection of generic curves", "Params", "Geometry")) { }
        public override Guid ComponentGuid => new("d5967b9f-e8ee-436b-a8ad-29fdcecf32d5");
    }

    public class Param_Geometry : GH_PersistentParam<IGH_GeometricGoo>
    {
        public Param_Geometry() : base(new GH_InstanceDescription("Geometry", "Geo", "Contains a collection of generic geometry", "Params", "Geometry")) { }
        public override Guid ComponentGuid => new("ac2bc2cb-70fb-4dd5-9c78-7e1ea97fe278");
        protected override IGH_GeometricGoo Convert(object value) =>
            value as IGH_GeometricGoo ?? (GH_Convert.ToGeometryBase(value) is { } g ? new GH_GeometryGoo(g) : null);
    }

    /// <summary>The generic "Data" param: carries any item as it is.</summary>
    public class Param_GenericObject : GH_PersistentParam<IGH_Goo>
    {
        public Param_GenericObject() : base(new GH_InstanceDescription("Data", "D", "Contains a collection of generic data", "Params", "Primitive")) { }
        public override Guid ComponentGuid => new("8ec86459-bf01-4409-baee-174d0d2b13d0");
        protected override IGH_Goo Convert(object value) => GH_Convert.ToGoo(value);
    }

    public interface IGH_TypeHint
    {
        Guid HintID { get; }
        string TypeName { get; }
        bool Cast(object data, out object target);
    }

    public class GH_NullHint : IGH_TypeHint
    {
        public Guid HintID => new("35915213-5534-4277-81b8-1bdc9e7383d2");
        public string TypeName => "No Type Hint";
        public bool Cast(object data, out object target) { target = data is IGH_Goo g ? g.ScriptVariable() : data; return true; }
    }

    /// <summary>An input or output of a script component.</summary>
    public class Param_ScriptVariable : GH_Param<IGH_Goo>
    {
        public Param_ScriptVariable() : base(new GH_InstanceDescription("Variable", "x", "Script variable", "Params", "Util")) { }
        public override Guid ComponentGuid => new("84fa917c-1ed8-4db3-8be1-7bdc4a6495a2");
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        public bool AllowTreeAccess { get; set; } = true;
        public bool ShowHints { get; set; }
        public IGH_TypeHint TypeHint { get; set; } = new GH_NullHint();
        protected override IGH_Goo Convert(object value) => GH_Convert.ToGoo(value);
    }
}
