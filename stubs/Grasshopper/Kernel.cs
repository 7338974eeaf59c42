// Stand-in for Grasshopper's document model (Grasshopper.Kernel): document objects, the document that holds
// them and their wires, solutions that run each component in wire order, and the enums they use.
using System.Drawing;
using System.Windows.Forms;
using GH_IO;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }
    public enum GH_ParamAccess { item, list, tree }
    public enum GH_DataMapping { None, Flatten, Graft }
    public enum GH_ParamWireDisplay { @default, faint, hidden }
    public enum GH_ParameterSide { Input, Output }
    public enum GH_ParamKind { unknown, floating, input, output }
    public enum GH_ObjectType { CompiledObject, UserObject }
    public enum GH_Exposure { hidden = -1, primary = 2, secondary = 4, tertiary = 8, quarternary = 16, quinary = 32, senary = 64, septenary = 128, obscure = 65536 }
    public enum GH_ObjectResponse { Ignore, Capture, Release, Handled }
    public enum GH_ObjectEventType { NickName, NickNameAccepted, Icon, IconDisplayMode, Layout, Options, Preview, Enabled, Sources, DataMatching, PersistentData }
    public enum GH_IconDisplayMode { application, icon, name }
    public enum GH_LoadingInstruction { Proceed, Abort }
    public enum GH_SolutionPhase { Blank, Collecting, Collected, Computing, Computed, Failed }

    public delegate void GH_ScheduleDelegate(GH_Document doc);

    public interface IGH_InstanceDescription
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string Category { get; set; }
        string SubCategory { get; set; }
        Guid InstanceGuid { get; }
        bool HasCategory { get; }
    }

    public class GH_InstanceDescription : IGH_InstanceDescription
    {
        Guid m_guid = Guid.NewGuid();
        public GH_InstanceDescription() { }
        public GH_InstanceDescription(string name, string nickname, string description, string category, string subCategory)
        { Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory; }
        public GH_InstanceDescription(IGH_InstanceDescription other)
            : this(other.Name, other.NickName, other.Description, other.Category, other.SubCategory) { }
        public string Name { get; set; } = "";
        public virtual string NickName { get; set; } = "";
        public string Description { get; set; } = "";
        public string Category { get; set; } = "";
        public string SubCategory { get; set; } = "";
        public Guid InstanceGuid { get => m_guid; protected set => m_guid = value; }
        public bool HasCategory => !string.IsNullOrEmpty(Category);
        public void NewInstanceGuid() => m_guid = Guid.NewGuid();
        public void NewInstanceGuid(Guid id) => m_guid = id;
    }

    public interface IGH_DocumentObject : IGH_InstanceDescription, GH_ISerializable
    {
        Guid ComponentGuid { get; }
        IGH_Attributes Attributes { get; set; }
        GH_Exposure Exposure { get; }
        bool Obsolete { get; }
        Bitmap Icon_24x24 { get; }
        GH_IconDisplayMode IconDisplayMode { get; set; }
        void CreateAttributes();
        GH_Document OnPingDocument();
        bool AppendMenuItems(ToolStripDropDown menu);
        void ExpireSolution(bool recompute);
        void OnObjectChanged(GH_ObjectEventType type);
        void AddedToDocument(GH_Document document);
        void RemovedFromDocument(GH_Document document);
    }

    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        bool Locked { get; set; }
        GH_SolutionPhase Phase { get; set; }
        GH_RuntimeMessageLevel RuntimeMessageLevel { get; }
        IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
        void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text);
        void ClearRuntimeMessages();
        void ClearData();
        void CollectData();
        void ComputeData();
    }

    public interface IGH_PreviewObject
    {
        bool Hidden { get; set; }
        bool IsPreviewCapable { get; }
        Rhino.Geometry.BoundingBox ClippingBox { get; }
    }

    public interface IGH_BakeAwareObject
    {
        bool IsBakeCapable { get; }
        void BakeGeometry(Rhino.RhinoDoc doc, List<Guid> obj_ids);
        void BakeGeometry(Rhino.RhinoDoc doc, Rhino.DocObjects.ObjectAttributes att, List<Guid> obj_ids);
    }

    /// <summary>Base of everything on the canvas: description, attributes, archive form, menu.</summary>
    public abstract class GH_DocumentObject : GH_InstanceDescription, IGH_DocumentObject
    {
        protected IGH_Attributes m_attributes;
        internal GH_Document m_document;
        /// <summary>The component a param belongs to (null for top-level objects).</summary>
        internal IGH_DocumentObject m_owner;

        protected GH_DocumentObject(IGH_InstanceDescription tag) : base(tag) { }
        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        public abstract Guid ComponentGuid { get; }
        public virtual IGH_Attributes Attributes { get => m_attributes; set => m_attributes = value; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        public virtual bool Obsolete => false;
        protected virtual Bitmap Icon => null;
        public Bitmap Icon_24x24 => Icon;
        public GH_IconDisplayMode IconDisplayMode { get; set; } = GH_IconDisplayMode.application;
        public abstract void CreateAttributes();

        public GH_Document OnPingDocument() => m_document ?? m_owner?.OnPingDocument()
            ?? (Attributes?.GetTopLevel?.DocObject is { } top && !ReferenceEquals(top, this) ? top.OnPingDocument() : null);

        public virtual bool AppendMenuItems(ToolStripDropDown menu)
        {
            // Only the additional items are added here. Grasshopper's own AppendMenuItems also
            // adds its standard entries, such as the preview and enabled toggles, before them.
            AppendAdditionalMenuItems(menu);
            return true;
        }
        public virtual bool AppendAdditionalMenuItems(ToolStripDropDown menu) => true;

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text) => Menu_AppendItem(menu, text, null, true, false);
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click) => Menu_AppendItem(menu, text, click, true, false);
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, bool enabled) => Menu_AppendItem(menu, text, click, enabled, false);
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, bool enabled, bool @checked)
        {
            var item = new ToolStripMenuItem(text) { Enabled = enabled, Checked = @checked };
            if (click != null) item.Click += click;
            menu.Items.Add(item);
            return item;
        }
        public static ToolStripSeparator Menu_AppendSeparator(ToolStrip menu)
        {
            var s = new ToolStripSeparator();
            menu.Items.Add(s);
            return s;
        }

        /// <summary>Asks the document for a new solution (when recompute is set and solutions are on).</summary>
        public virtual void ExpireSolution(bool recompute)
        {
            // Unlike Grasshopper, nothing is expired first: no data is cleared on this object or
            // downstream of it. The call only asks for a whole new solution, and with recompute
            // false it does nothing.
            if (recompute) OnPingDocument()?.NewSolution(false);
        }
        public virtual void OnObjectChanged(GH_ObjectEventType type) => ObjectChanged?.Invoke(this, type);
        public event Action<IGH_DocumentObject, GH_ObjectEventType> ObjectChanged;
        public virtual void AddedToDocument(GH_Document document) { }
        public virtual void RemovedFromDocument(GH_Document document) { }
        public virtual void ExpirePreview(bool redraw) { }

        public virtual bool Write(GH_IWriter writer)
        {
            // Only the instance id, the names, the description and the attribute pivot and bounds
            // are written. Grasshopper archives more of an object's state. Read restores the pivot
            // but not the bounds.
            writer.SetGuid("InstanceGuid", InstanceGuid);
            writer.SetString("Name", Name);
            writer.SetString("NickName", NickName);
            writer.SetString("Description", Description ?? "");
            if (Attributes != null)
            {
                var a = writer.CreateChunk("Attributes");
                a.SetDrawingPointF("Pivot", Attributes.Pivot);
                a.SetDrawingRectangleF("Bounds", Attributes.Bounds);
            }
            return true;
        }

        public virtual bool Read(GH_IReader reader)
        {
            var g = Guid.Empty;
            if (reader.TryGetGuid("InstanceGuid", ref g)) NewInstanceGuid(g);
            string s = null;
            if (reader.TryGetString("Name", ref s)) Name = s;
            if (reader.TryGetString("NickName", ref s)) NickName = s;
            if (reader.TryGetString("Description", ref s)) Description = s;
            var a = reader.FindChunk("Attributes");
            if (a != null && a.ItemExists("Pivot"))
            {
                if (Attributes == null) CreateAttributes();
                Attributes.Pivot = a.GetDrawingPointF("Pivot");
            }
            return true;
        }

        public override string ToString() => $"{Name} ({NickName})";
    }

    /// <summary>An object that takes part in solutions and carries runtime messages.</summary>
    public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        readonly List<(GH_RuntimeMessageLevel level, string text)> m_messages = new();
        protected GH_ActiveObject(IGH_InstanceDescription tag) : base(tag) { }
        protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        public bool Locked { get; set; }
        public GH_SolutionPhase Phase { get; set; }
        public GH_RuntimeMessageLevel RuntimeMessageLevel =>
            m_messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : m_messages.Max(m => m.level);
        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) =>
            m_messages.Where(m => m.level == level).Select(m => m.text).ToList();
        public virtual void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            if (!m_messages.Contains((level, text))) m_messages.Add((level, text));
        }
        public virtual void ClearRuntimeMessages() => m_messages.Clear();
        public abstract void ClearData();
        public abstract void CollectData();
        public abstract void ComputeData();

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            if (Locked) writer.SetBoolean("Locked", true);
            return true;
        }
        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            bool b = false;
            Locked = reader.TryGetBoolean("Locked", ref b) && b;
            return true;
        }
    }

    /// <summary>The definition: its objects, their wires (held by the params) and solutions.</summary>
    public class GH_Document : GH_ISerializable
    {
        readonly List<IGH_DocumentObject> m_objects = new();
        string m_path;
        public GH_Document() { DocumentID = Guid.NewGuid(); }

        /// <summary>Solutions run only while this is set.</summary>
        public static bool EnableSolutions { get; set; } = true;
        public Guid DocumentID { get; private set; }
        public string FilePath { get => m_path; set => m_path = value; }
        public bool IsFilePathDefined => !string.IsNullOrEmpty(m_path);
        public string DisplayName => IsFilePathDefined ? Path.GetFileNameWithoutExtension(m_path) : "unnamed";
        public bool IsModified { get; set; }
        public IList<IGH_DocumentObject> Objects => m_objects.AsReadOnly();
        public int ObjectCount => m_objects.Count;
        public GH_SolutionPhase SolutionState { get; private set; }

        public event EventHandler SolutionStart;
        public event EventHandler SolutionEnd;
        public event EventHandler ObjectsAdded;
        public event EventHandler ObjectsDeleted;

        public bool AddObject(IGH_DocumentObject obj, bool update) => AddObject(obj, update, m_objects.Count);
        public bool AddObject(IGH_DocumentObject obj, bool update, int index)
        {
            if (obj == null || m_objects.Contains(obj)) return false;
            if (obj.Attributes == null) obj.CreateAttributes();
            m_objects.Insert(Math.Max(0, Math.Min(index, m_objects.Count)), obj);
            if (obj is GH_DocumentObject d) d.m_document = this;
            obj.AddedToDocument(this);
            IsModified = true;
            ObjectsAdded?.Invoke(this, EventArgs.Empty);
            if (update) NewSolution(false);
            return true;
        }

        public bool RemoveObject(IGH_DocumentObject obj, bool update) => RemoveObjects(new[] { obj }, update);

        /// <summary>Removes the objects, their wires to what stays, and their places in groups.</summary>
        public bool RemoveObjects(IEnumerable<IGH_DocumentObject> objs, bool update)
        {
            var gone = objs.Where(o => o != null && m_objects.Contains(o)).Distinct().ToList();
            if (gone.Count == 0) return false;
            foreach (var o in gone)
            {
                m_objects.Remove(o);
                foreach (var p in ParamsOf(o))
                {
                    p.RemoveAllSources();
                    foreach (var r in p.Recipients.ToList()) r.RemoveSource(p);
                }
                if (o is GH_DocumentObject d) d.m_document = null;
                o.RemovedFromDocument(this);
            }
            var ids = new HashSet<Guid>(gone.Select(o => o.InstanceGuid));
            foreach (var g in m_objects.OfType<Special.GH_Group>())
                foreach (var id in g.ObjectIDs.Where(ids.Contains).ToList()) g.RemoveObject(id);
            IsModified = true;
            ObjectsDeleted?.Invoke(this, EventArgs.Empty);
            if (update) NewSolution(false);
            return true;
        }

        /// <summary>A top-level object by instance id; unless topLevelOnly, a component's param too.</summary>
        public IGH_DocumentObject FindObject(Guid id, bool topLevelOnly)
        {
            var o = m_objects.FirstOrDefault(x => x.InstanceGuid == id);
            if (o != null || topLevelOnly) return o;
            return m_objects.OfType<IGH_Component>().SelectMany(c => c.Params.Input.Concat(c.Params.Output))
                            .FirstOrDefault(p => p.InstanceGuid == id);
        }
        public IGH_DocumentObject FindObject(PointF pt, float radius) =>
            m_objects.LastOrDefault(o => o.Attributes != null && RectangleF.Inflate(o.Attributes.Bounds, radius, radius).Contains(pt));

        public List<IGH_DocumentObject> SelectedObjects() => m_objects.Where(o => o.Attributes?.Selected == true).ToList();
        public void DeselectAll() { foreach (var o in m_objects) if (o.Attributes != null) o.Attributes.Selected = false; }
        public void SelectAll() { foreach (var o in m_objects) if (o.Attributes != null) o.Attributes.Selected = true; }

        /// <summary>Moves every object of the other document into this one, ids kept.</summary>
        public bool MergeDocument(GH_Document other, bool update, bool selectNew)
        {
            var objs = other.m_objects.ToList();
            other.m_objects.Clear();
            foreach (var o in objs)
            {
                if (o is GH_DocumentObject d) d.m_document = null;
                AddObject(o, false);
                if (selectNew && o.Attributes != null) o.Attributes.Selected = true;
            }
            if (update) NewSolution(false);
            return true;
        }

        internal static IEnumerable<IGH_Param> ParamsOf(IGH_DocumentObject o) =>
            o is IGH_Component c ? c.Params.Input.Concat(c.Params.Output) : o is IGH_Param p ? new[] { p } : Enumerable.Empty<IGH_Param>();

        static IGH_DocumentObject TopOf(IGH_Param p) => p.Attributes?.GetTopLevel?.DocObject ?? (p is GH_DocumentObject d ? d.m_owner ?? p : p);

        /// <summary>Objects in wire order: every object after the ones that feed it.</summary>
        public List<IGH_DocumentObject> SolutionOrder()
        {
            var order = new List<IGH_DocumentObject>();
            var state = new Dictionary<IGH_DocumentObject, int>();
            void Visit(IGH_DocumentObject o)
            {
                if (state.TryGetValue(o, out var s)) return;   // done, or on the stack (a loop)
                state[o] = 1;
                var ins = o is IGH_Component c ? c.Params.Input : o is IGH_Param p ? new List<IGH_Param> { p } : new List<IGH_Param>();
                foreach (var src in ins.SelectMany(i => i.Sources))
                {
                    var top = TopOf(src);
                    if (top != null && m_objects.Contains(top)) Visit(top);
                }
                state[o] = 2;
                order.Add(o);
            }
            foreach (var o in m_objects) Visit(o);
            return order;
        }

        /// <summary>Recomputes every active object in wire order (nothing while solutions are off).</summary>
        public void NewSolution(bool expireAllObjects)
        {
            // Grasshopper recomputes only expired objects. Here every active object is cleared and
            // recomputed on each call, so expireAllObjects makes no difference. A call made while
            // a solution is already computing returns at once.
            if (!EnableSolutions || SolutionState == GH_SolutionPhase.Computing) return;
            SolutionState = GH_SolutionPhase.Computing;
            SolutionStart?.Invoke(this, EventArgs.Empty);
            try
            {
                foreach (var o in SolutionOrder().OfType<IGH_ActiveObject>())
                {
                    o.ClearData();
                    o.ClearRuntimeMessages();
                    if (o.Locked) continue;
                    try { o.CollectData(); o.ComputeData(); o.Phase = GH_SolutionPhase.Computed; }
                    catch (Exception e) { o.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, e.Message); o.Phase = GH_SolutionPhase.Failed; }
                }
            }
            finally { SolutionState = GH_SolutionPhase.Computed; }
            SolutionEnd?.Invoke(this, EventArgs.Empty);
        }

        public void ScheduleSolution(int delay) => ScheduleSolution(delay, null);
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            // The delay is ignored. The callback and the solution are posted to Rhino's UI thread
            // straight away, not after delay milliseconds.
            Rhino.RhinoApp.InvokeOnUiThread(new Action(() => { callback?.Invoke(this); NewSolution(false); }));
        }

        public void ExpireSolution() { }

        public bool Write(GH_IWriter writer)
        {
            writer.SetInt32("ObjectCount", m_objects.Count);
            var defs = writer.CreateChunk("DefinitionObjects");
            for (int i = 0; i < m_objects.Count; i++)
            {
                var o = m_objects[i];
                var c = defs.CreateChunk("Object", i);
                c.SetGuid("GUID", o.ComponentGuid);
                c.SetString("Name", o.Name);
                c.SetString("TypeName", o.GetType().FullName);
                o.Write(c.CreateChunk("Container"));
            }
            return true;
        }

        /// <summary>Creates each stored object through the component server, reads it, then rewires.</summary>
        public bool Read(GH_IReader reader)
        {
            var defs = reader.FindChunk("DefinitionObjects");
            if (defs == null) return false;
            foreach (GH_IReader c in defs.Chunks.Where(x => x.Name == "Object").OrderBy(x => x.Index))
            {
                var id = c.GetGuid("GUID");
                IGH_DocumentObject o = null;
                try { o = Instances.ComponentServer.EmitObjectProxy(id)?.CreateInstance(); } catch { }
                var container = c.FindChunk("Container");
                o ??= new GH_MissingObject(c.GetString("Name"), id, container);
                if (o.Attributes == null) o.CreateAttributes();
                if (container != null) o.Read(container);
                AddObject(o, false);
            }
            foreach (var p in m_objects.SelectMany(ParamsOf).ToList())
                if (p.HasProxySources) { p.RelinkProxySources(this); p.ClearProxySources(); }
            return true;
        }
    }

    /// <summary>An object whose type is not loaded: it keeps its archive and writes it back unchanged.</summary>
    public sealed class GH_MissingObject : GH_DocumentObject
    {
        readonly Guid m_component;
        readonly GH_IReader m_stored;
        public GH_MissingObject(string name, Guid componentGuid, GH_IReader stored)
            : base(name ?? "Missing", name ?? "Missing", "An object of a plug-in that is not loaded", "", "")
        { m_component = componentGuid; m_stored = stored; }
        public override Guid ComponentGuid => m_component;
        public override void CreateAttributes() => m_attributes = new Attributes.GH_FloatingObjectAttributes(this, 120, 30);
        public override bool Write(GH_IWriter writer)
        {
            if (writer is GH_Chunk w && m_stored is GH_Chunk s) { w.CopyFrom(s); return true; }
            return base.Write(writer);
        }
    }

    /// <summary>Open documents.</summary>
    public class GH_DocumentServer : IEnumerable<GH_Document>
    {
        readonly List<GH_Document> m_docs = new();
        public int DocumentCount => m_docs.Count;
        public GH_Document this[int index] => m_docs[index];
        public void AddDocument(GH_Document doc) { if (doc != null && !m_docs.Contains(doc)) m_docs.Add(doc); }
        public GH_Document AddNewDocument() { var d = new GH_Document(); AddDocument(d); return d; }
        public void RemoveDocument(GH_Document doc)
        {
            m_docs.Remove(doc);
            if (Instances.ActiveCanvas?.Document == doc) Instances.ActiveCanvas.Document = m_docs.LastOrDefault();
        }
        public IEnumerator<GH_Document> GetEnumerator() => m_docs.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Reads and writes a document file (an archive whose root holds "Definition").</summary>
    public class GH_DocumentIO
    {
        public GH_DocumentIO() { }
        public GH_DocumentIO(GH_Document doc) { Document = doc; }
        public GH_Document Document { get; private set; }

        public bool Open(string path)
        {
            var a = new GH_Archive();
            if (!a.ReadFromFile(path)) return false;
            var d = new GH_Document();
            var on = GH_Document.EnableSolutions;
            GH_Document.EnableSolutions = false;
            try { if (!a.ExtractObject(d, "Definition")) return false; }
            finally { GH_Document.EnableSolutions = on; }
            d.FilePath = Path.GetFullPath(path);
            d.IsModified = false;
            Document = d;
            return true;
        }

        public bool SaveQuiet(string path)
        {
            if (Document == null) return false;
            var a = new GH_Archive();
            if (!a.AppendObject(Document, "Definition") || !a.WriteToFile(path, true, false)) return false;
            Document.FilePath = path;
            return true;
        }
        public bool SaveQuiet() => Document?.FilePath is { } p && SaveQuiet(p);
    }

    /// <summary>Conversions between goo, plain values and Rhino geometry.</summary>
    public static class GH_Convert
    {
        public static Rhino.Geometry.GeometryBase ToGeometryBase(object data)
        {
            var v = data is IGH_Goo g ? g.ScriptVariable() : data;
            // Only geometry, points and lines convert here. Any other value gives null, including
            // goo whose script value is a circle or an arc, where Grasshopper converts more kinds.
            return v switch
            {
                Rhino.Geometry.GeometryBase gb => gb,
                Rhino.Geometry.Point3d p => new Rhino.Geometry.Point(p),
                Rhino.Geometry.Line l => new Rhino.Geometry.LineCurve(l),
                _ => null,
            };
        }

        public static IGH_GeometricGoo ObjRefToGeometry(Rhino.DocObjects.ObjRef objref)
        {
            var geo = objref?.Geometry();
            if (geo == null) return null;
            IGH_GeometricGoo goo = geo switch
            {
                Rhino.Geometry.Point p => new GH_Point(p.Location),
                Rhino.Geometry.Curve c => new GH_Curve(c),
                _ => new GH_GeometryGoo(geo),
            };
            goo.ReferenceID = objref.ObjectId;
            return goo;
        }

        /// <summary>A value as the goo Grasshopper would carry it.</summary>
        public static IGH_Goo ToGoo(object data) => data switch
        {
            null => null,
            IGH_Goo g => g,
            double d => new GH_Number(d),
            float f => new GH_Number(f),
            decimal m => new GH_Number((double)m),
            int i => new GH_Integer(i),
            long l => new GH_Integer((int)l),
            bool b => new GH_Boolean(b),
            string s => new GH_String(s),
            Color c => new GH_Colour(c),
            Rhino.Geometry.Point3d p => new GH_Point(p),
            Rhino.Geometry.Vector3d v => new GH_Vector(v),
            Rhino.Geometry.Interval iv => new GH_Interval(iv),
            Rhino.Geometry.Plane pl => new GH_Plane(pl),
            Rhino.Geometry.Curve cv => new GH_Curve(cv),
            Rhino.Geometry.Line ln => new GH_Curve(new Rhino.Geometry.LineCurve(ln)),
            Rhino.Geometry.GeometryBase gb => new GH_GeometryGoo(gb),
            _ => new GH_ObjectWrapper(data),
        };

        public static Point ToPoint(PointF p) => new((int)Math.Round(p.X), (int)Math.Round(p.Y));
        /// <summary>
        /// The conversion type is ignored. Every call goes through GH_Number.CastFrom, whether
        /// Primary, Secondary or Both was asked for.
        /// </summary>
        public static bool ToDouble(object data, out double value, GH_Conversion type) { var n = new GH_Number(); var ok = n.CastFrom(data); value = n.Value; return ok; }
    }

    public enum GH_Conversion { Primary, Secondary, Both }
}
