// Stand-in for RhinoCommon's document model (Rhino.RhinoDoc and its events, Rhino.UnitSystem; Rhino.DocObjects:
// RhinoObject, ObjectAttributes, Layer, InstanceDefinition, ObjRef, ViewInfo, event args, enums; Rhino.DocObjects.Tables:
// ObjectTable, LayerTable, InstanceDefinitionTable, NamedViewTable; Rhino.FileIO): a document that holds objects,
// raises the add/delete/undelete/replace/attribute events, keeps undo records that undo, written from the callers.
using System.Collections.Specialized;
using System.Drawing;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public enum UnitSystem { None = 0, Microns, Millimeters, Centimeters, Meters, Kilometers, Microinches, Mils, Inches, Feet, Miles, CustomUnits, Unset }

    public class DocumentEventArgs : EventArgs
    {
        internal DocumentEventArgs(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }
        public uint DocumentSerialNumber => Document?.RuntimeSerialNumber ?? 0;
    }
    public class DocumentOpenEventArgs : DocumentEventArgs
    {
        internal DocumentOpenEventArgs(RhinoDoc doc, string file) : base(doc) { FileName = file; }
        public string FileName { get; }
        /// <summary>
        /// Fixed false in this stub, since nothing here merges or references a file; Rhino sets
        /// these when a file is imported or attached as a reference.
        /// </summary>
        public bool Merge => false;
        public bool Reference => false;
    }
    public class DocumentSaveEventArgs : DocumentEventArgs
    {
        internal DocumentSaveEventArgs(RhinoDoc doc, string file) : base(doc) { FileName = file; }
        public string FileName { get; }
        /// <summary>
        /// Fixed false in this stub, whereas Rhino sets it when only the selected objects are
        /// exported.
        /// </summary>
        public bool ExportSelected => false;
    }

    public class RhinoDoc
    {
        static uint _serials;
        static RhinoDoc _active;
        static readonly List<RhinoDoc> _open = new List<RhinoDoc>();

        /// <summary>The document Rhino shows; a new untitled one exists from the first use on, as in a started Rhino.</summary>
        public static RhinoDoc ActiveDoc
        {
            get { if (_active == null) { _active = new RhinoDoc(); NewDocument?.Invoke(null, new DocumentEventArgs(_active)); } return _active; }
            set { if (value == _active) return; _active = value; ActiveDocumentChanged?.Invoke(null, new DocumentEventArgs(value)); }
        }
        /// <summary>A new empty document, made active.</summary>
        public static RhinoDoc Create(string modelTemplateFileName)
        {
            var d = new RhinoDoc();
            NewDocument?.Invoke(null, new DocumentEventArgs(d));
            ActiveDoc = d;
            return d;
        }
        public static RhinoDoc FromRuntimeSerialNumber(uint serial) => _open.FirstOrDefault(d => d.RuntimeSerialNumber == serial);
        public static RhinoDoc[] OpenDocuments() => _open.ToArray();

        RhinoDoc()
        {
            RuntimeSerialNumber = ++_serials;
            _open.Add(this);
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            Layers.Add(new Layer { Name = "Default" });
            InstanceDefinitions = new InstanceDefinitionTable(this);
            Views = new ViewTable(this);
            NamedViews = new NamedViewTable(this);
        }

        public uint RuntimeSerialNumber { get; }
        public Guid DocumentId { get; } = Guid.NewGuid();
        public string Name => string.IsNullOrEmpty(Path) ? null : System.IO.Path.GetFileName(Path);
        public string Path { get; set; }
        public bool Modified { get; set; }
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public double ModelAngleToleranceRadians { get; set; } = RhinoMath.ToRadians(1);
        public double ModelAngleToleranceDegrees { get => RhinoMath.ToDegrees(ModelAngleToleranceRadians); set => ModelAngleToleranceRadians = RhinoMath.ToRadians(value); }
        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public ViewTable Views { get; }
        public NamedViewTable NamedViews { get; }

        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> UndeleteRhinoObject;
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
        public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
        public static event EventHandler<DocumentEventArgs> NewDocument;
        public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;
        public static event EventHandler<DocumentSaveEventArgs> EndSaveDocument;
        public static event EventHandler<DocumentEventArgs> ActiveDocumentChanged;
        internal static void RaiseAdd(RhinoObject o) => AddRhinoObject?.Invoke(o.Document, new RhinoObjectEventArgs(o));
        internal static void RaiseDelete(RhinoObject o) => DeleteRhinoObject?.Invoke(o.Document, new RhinoObjectEventArgs(o));
        internal static void RaiseUndelete(RhinoObject o) => UndeleteRhinoObject?.Invoke(o.Document, new RhinoObjectEventArgs(o));
        internal static void RaiseReplace(RhinoDoc d, RhinoObject oldObj, RhinoObject newObj) => ReplaceRhinoObject?.Invoke(d, new RhinoReplaceObjectEventArgs(d, oldObj, newObj));
        internal static void RaiseAttr(RhinoDoc d, RhinoObject o, ObjectAttributes oldA) => ModifyObjectAttributes?.Invoke(d, new RhinoModifyObjectAttributesEventArgs(d, o, oldA));

        // ----- undo: each record holds the inverse actions of the changes made while it was open -----
        sealed class UndoRecord { public uint Serial; public string Name; public readonly List<Action> Inverse = new List<Action>(); }
        readonly List<UndoRecord> _undo = new List<UndoRecord>();
        UndoRecord _openRecord; int _depth; bool _undoing; uint _undoSerial;
        public bool UndoRecordingEnabled { get; set; } = true;
        public bool UndoRecordingIsActive => _openRecord != null;
        public uint BeginUndoRecord(string description)
        {
            if (_openRecord == null) _openRecord = new UndoRecord { Serial = ++_undoSerial, Name = description };
            _depth++;
            return _openRecord.Serial;
        }
        public bool EndUndoRecord(uint undoRecordSerialNumber)
        {
            if (_openRecord == null || undoRecordSerialNumber != _openRecord.Serial) return false;
            if (--_depth > 0) return true;
            if (_openRecord.Inverse.Count > 0) _undo.Add(_openRecord);
            _openRecord = null;
            return true;
        }
        /// <summary>Changes made outside an open record get a record of their own, as a command's would.</summary>
        internal void RecordUndo(Action inverse)
        {
            Modified = true;
            if (_undoing || !UndoRecordingEnabled) return;
            if (_openRecord != null) _openRecord.Inverse.Add(inverse);
            else { var r = new UndoRecord { Serial = ++_undoSerial, Name = "" }; r.Inverse.Add(inverse); _undo.Add(r); }
        }
        public string[] GetUndoRecordNames() => _undo.AsEnumerable().Reverse().Select(r => r.Name).ToArray();
        /// <summary>Reverts the newest closed undo record.</summary>
        public bool Undo()
        {
            if (_undo.Count == 0) return false;
            var r = _undo[_undo.Count - 1]; _undo.RemoveAt(_undo.Count - 1);
            _undoing = true;
            try { for (int i = r.Inverse.Count - 1; i >= 0; i--) r.Inverse[i](); }
            finally { _undoing = false; }
            return true;
        }
        /// <summary>
        /// purgeDeletedObjects is ignored: deleted objects stay in the object table's deleted set,
        /// so Undelete still finds them, where Rhino purges them when asked.
        /// </summary>
        public void ClearUndoRecords(bool purgeDeletedObjects) => _undo.Clear();

        internal void RaiseOpened(string path) { Path = path; EndOpenDocument?.Invoke(this, new DocumentOpenEventArgs(this, path)); }
        internal void RaiseSaved(string path) { Path = path; Modified = false; EndSaveDocument?.Invoke(this, new DocumentSaveEventArgs(this, path)); }
        public override string ToString() => Name ?? "Untitled";
    }
}

namespace Rhino.FileIO
{
    /// <summary>The 3dm file model: imported by the engine, no member called (no file format is rebuilt).</summary>
    public sealed class File3dm { }
}

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0, Point = 1, PointSet = 2, Curve = 4, Surface = 8, Brep = 0x10, Mesh = 0x20, Light = 0x100, Annotation = 0x200,
        InstanceDefinition = 0x800, InstanceReference = 0x1000, TextDot = 0x2000, Grip = 0x4000, Hatch = 0x10000, SubD = 0x40000,
        Extrusion = 0x40000000, AnyObject = 0xFFFFFFFF
    }
    public enum MeshType { Default = 0, Render = 1, Analysis = 2, Preview = 3, Any = 4 }
    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }
    public enum ObjectMode { Normal = 0, Hidden = 1, Locked = 2, InstanceDefinitionObject = 3 }
    public enum CoordinateSystem { World = 0, Camera = 1, Clip = 2, Screen = 3 }

    public class ObjectAttributes
    {
        NameValueCollection _user = new NameValueCollection();
        public string Name { get; set; }
        public int LayerIndex { get; set; }
        public Guid ObjectId { get; set; }
        public ObjectColorSource ColorSource { get; set; } = ObjectColorSource.ColorFromLayer;
        public Color ObjectColor { get; set; } = Color.Black;
        public ObjectMode Mode { get; set; } = ObjectMode.Normal;
        public bool Visible { get => Mode != ObjectMode.Hidden; set => Mode = value ? (Mode == ObjectMode.Hidden ? ObjectMode.Normal : Mode) : ObjectMode.Hidden; }
        public bool SetUserString(string key, string value) { if (value == null) _user.Remove(key); else _user[key] = value; return true; }
        public string GetUserString(string key) => _user[key];
        public NameValueCollection GetUserStrings() => new NameValueCollection(_user);
        public bool DeleteUserString(string key) { bool had = _user[key] != null; _user.Remove(key); return had; }
        public void DeleteAllUserStrings() => _user.Clear();
        public int UserStringCount => _user.Count;
        public ObjectAttributes Duplicate() { var a = (ObjectAttributes)MemberwiseClone(); a._user = new NameValueCollection(_user); return a; }
        internal string Key() => string.Join("|", Name, LayerIndex, ColorSource, ObjectColor.ToArgb(), Mode, string.Join(";", _user.AllKeys.Select(k => k + "=" + _user[k])));
    }

    public class ObjectEnumeratorSettings
    {
        public bool NormalObjects { get; set; } = true;
        public bool LockedObjects { get; set; } = true;
        public bool HiddenObjects { get; set; }
        public bool DeletedObjects { get; set; }
        public bool IncludeLights { get; set; }
        public bool IncludeGrips { get; set; }
        public bool IncludePhantoms { get; set; }
        public bool ReferenceObjects { get; set; } = true;
        public bool ActiveObjects { get; set; } = true;
        public bool VisibleFilter { get; set; }
        public bool SelectedObjectsFilter { get; set; }
        public ObjectType ObjectTypeFilter { get; set; } = ObjectType.AnyObject;
        public string NameFilter { get; set; }
        public int LayerIndexFilter { get; set; } = -1;
    }

    public class RhinoObject
    {
        /// <summary>The settings type as also reached through RhinoObject.</summary>
        public class ObjectEnumeratorSettings : Rhino.DocObjects.ObjectEnumeratorSettings { }

        ObjectAttributes _committed;
        internal RhinoObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = doc; Geometry = geometry; Attributes = attributes; _committed = attributes.Duplicate();
        }
        public RhinoDoc Document { get; }
        public Guid Id => Attributes.ObjectId;
        public GeometryBase Geometry { get; internal set; }
        public ObjectAttributes Attributes { get; set; }
        public ObjectType ObjectType => Geometry?.ObjectType ?? ObjectType.None;
        public string Name => Attributes.Name;
        public bool IsDeleted { get; internal set; }
        internal int SelectState;
        Layer OwnLayer => Document.Layers[Attributes.LayerIndex];
        public bool IsHidden => Attributes.Mode == ObjectMode.Hidden;
        public bool IsLocked => Attributes.Mode == ObjectMode.Locked || (OwnLayer?.IsLocked ?? false);
        public bool IsNormal => Attributes.Mode == ObjectMode.Normal;
        /// <summary>Shown: not hidden, not deleted, and its layer (with every parent) is on.</summary>
        public bool Visible => !IsHidden && !IsDeleted && (OwnLayer?.ShownWithParents ?? true);
        public bool IsSelectable() => Visible && !IsLocked;
        /// <summary>0 not selected, 1 selected (2 would be highlighted sub-objects).</summary>
        public int IsSelected(bool checkSubObjects) => SelectState;
        public int Select(bool on) { if (on && !IsSelectable()) return 0; SelectState = on ? 1 : 0; return 1; }
        public int Select(bool on, bool syncHighlight) => Select(on);
        /// <summary>
        /// meshType is ignored and each call meshes the geometry anew with fast render settings,
        /// whereas Rhino returns the meshes already stored on the object, which can be none before
        /// it has been displayed.
        /// </summary>
        public Mesh[] GetMeshes(MeshType meshType)
        {
            switch (Geometry)
            {
                case Brep b: return Mesh.CreateFromBrep(b, MeshingParameters.FastRenderMesh);
                case Extrusion x: return Mesh.CreateFromBrep(x.ToBrep(), MeshingParameters.FastRenderMesh);
                case Surface s: return Mesh.CreateFromBrep(s.ToBrep(), MeshingParameters.FastRenderMesh);
                case SubD d: var m = Mesh.CreateFromSubD(d, 0); return m == null ? new Mesh[0] : new[] { m };
                default: return new Mesh[0];
            }
        }
        /// <summary>
        /// Lowercases the type name and adds an s, so a brep reads brep or breps, whereas Rhino
        /// gives its own word for each kind, such as polysurface.
        /// </summary>
        public string ShortDescription(bool plural) => ObjectType.ToString().ToLowerInvariant() + (plural ? "s" : "");
        /// <summary>Writes attribute edits made on Attributes back through the table, with its event and undo.</summary>
        public bool CommitChanges()
        {
            if (IsDeleted) return false;
            if (Attributes.Key() == _committed.Key()) return true;
            var newA = Attributes; Attributes = _committed;
            return Document.Objects.ModifyAttributes(this, newA, true);
        }
        internal void Committed() => _committed = Attributes.Duplicate();
        public override string ToString() => ObjectType + " " + Id;
    }

    public class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs(RhinoObject o) { TheObject = o; }
        public RhinoObject TheObject { get; }
        public Guid ObjectId => TheObject.Id;
    }
    public class RhinoReplaceObjectEventArgs : EventArgs
    {
        internal RhinoReplaceObjectEventArgs(RhinoDoc doc, RhinoObject oldObj, RhinoObject newObj) { Document = doc; OldRhinoObject = oldObj; NewRhinoObject = newObj; }
        public RhinoDoc Document { get; }
        public Guid ObjectId => OldRhinoObject.Id;
        public RhinoObject OldRhinoObject { get; }
        public RhinoObject NewRhinoObject { get; }
    }
    public class RhinoModifyObjectAttributesEventArgs : EventArgs
    {
        internal RhinoModifyObjectAttributesEventArgs(RhinoDoc doc, RhinoObject o, ObjectAttributes oldA) { Document = doc; RhinoObject = o; OldAttributes = oldA; NewAttributes = o.Attributes; }
        public RhinoDoc Document { get; }
        public RhinoObject RhinoObject { get; }
        public ObjectAttributes OldAttributes { get; }
        public ObjectAttributes NewAttributes { get; }
    }

    public class Layer
    {
        internal LayerTable Table;
        public string Name { get; set; } = "";
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public Guid ParentLayerId { get; set; }
        public int Index { get; internal set; } = -1;
        public Color Color { get; set; } = Color.Black;
        public bool IsVisible { get; set; } = true;
        public bool IsLocked { get; set; }
        public bool IsDeleted { get; internal set; }
        public string FullPath
        {
            get
            {
                var parent = ParentLayerId == Guid.Empty ? null : Table?.FindId(ParentLayerId);
                return parent == null ? Name : parent.FullPath + "::" + Name;
            }
        }
        internal bool ShownWithParents
        {
            get
            {
                if (!IsVisible) return false;
                var parent = ParentLayerId == Guid.Empty ? null : Table?.FindId(ParentLayerId);
                return parent == null || parent.ShownWithParents;
            }
        }
        /// <summary>
        /// Does nothing in this stub and raises no event; the table holds the same Layer instance a
        /// caller edits, so changes act at once, while in Rhino a layer taken from the table needs
        /// this call before its edits reach the document.
        /// </summary>
        public bool CommitChanges() => true;
        public override string ToString() => FullPath;
    }

    public class InstanceDefinition
    {
        internal List<GeometryBase> Geometry = new List<GeometryBase>();
        public string Name { get; internal set; }
        public string Description { get; internal set; }
        public Guid Id { get; } = Guid.NewGuid();
        public int Index { get; internal set; }
        public bool IsDeleted { get; internal set; }
        public int ObjectCount => Geometry.Count;
    }

    /// <summary>A named camera.</summary>
    public class ViewInfo
    {
        internal ViewInfo(string name, ViewportInfo vp) { Name = name; Viewport = vp; }
        public string Name { get; set; }
        public ViewportInfo Viewport { get; }
    }

    public class ObjRef
    {
        readonly RhinoDoc _doc;
        public ObjRef(RhinoDoc doc, Guid id) { _doc = doc; ObjectId = id; }
        public ObjRef(RhinoObject obj) { _doc = obj.Document; ObjectId = obj.Id; }
        public Guid ObjectId { get; }
        public RhinoDoc Document => _doc;
        public RhinoObject Object() => _doc?.Objects.FindId(ObjectId);
        public GeometryBase Geometry() => Object()?.Geometry;
        public Curve Curve() => Geometry() as Curve;
        public Brep Brep() => Geometry() switch { Brep b => b, Extrusion x => x.ToBrep(), Surface s => s.ToBrep(), _ => null };
        public Mesh Mesh() => Geometry() as Mesh;
        public Rhino.Geometry.Point Point() => Geometry() as Rhino.Geometry.Point;
        public Surface Surface() => Geometry() as Surface;
        public TextDot TextDot() => Geometry() as TextDot;
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc _doc;
        readonly List<RhinoObject> _live = new List<RhinoObject>();
        readonly Dictionary<Guid, RhinoObject> _deleted = new Dictionary<Guid, RhinoObject>();
        internal ObjectTable(RhinoDoc doc) { _doc = doc; }
        public RhinoDoc Document => _doc;
        public int Count => _live.Count;

        readonly Dictionary<Guid, RhinoObject> _byId = new Dictionary<Guid, RhinoObject>();
        public RhinoObject FindId(Guid id) => _byId.TryGetValue(id, out var o) ? o : null;
        public RhinoObject Find(Guid id) => FindId(id);
        public RhinoObject[] FindByLayer(string layerName) { var l = _doc.Layers.FindName(layerName); return l == null ? new RhinoObject[0] : FindByLayer(l); }
        public RhinoObject[] FindByLayer(Layer layer) => _live.Where(o => o.Attributes.LayerIndex == layer.Index).ToArray();
        public RhinoObject[] FindByObjectType(ObjectType t) => _live.Where(o => (o.ObjectType & t) != 0).ToArray();

        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings s)
        {
            var pool = s.DeletedObjects ? _live.Concat(_deleted.Values) : _live;
            foreach (var o in pool.ToList())
            {
                // IncludeLights, IncludeGrips, IncludePhantoms, ReferenceObjects and ActiveObjects
                // are never read in this method, so they filter nothing, unlike in Rhino.
                if (o.IsHidden ? !s.HiddenObjects : o.IsLocked ? !s.LockedObjects : !s.NormalObjects) continue;
                if (s.VisibleFilter && !o.Visible) continue;
                if (s.SelectedObjectsFilter && o.SelectState == 0) continue;
                if ((o.ObjectType & s.ObjectTypeFilter) == 0) continue;
                if (s.NameFilter != null && !string.Equals(o.Name, s.NameFilter, StringComparison.OrdinalIgnoreCase)) continue;
                if (s.LayerIndexFilter >= 0 && o.Attributes.LayerIndex != s.LayerIndexFilter) continue;
                yield return o;
            }
        }
        public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter) => GetObjectList(new ObjectEnumeratorSettings { ObjectTypeFilter = typeFilter });
        public IEnumerable<RhinoObject> GetObjectList(Type type) => _live.Where(o => type.IsInstanceOfType(o) || type.IsInstanceOfType(o.Geometry)).ToList();
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => _live.Where(o => o.SelectState != 0).ToList();
        public bool Select(Guid id) => Select(id, true);
        public bool Select(Guid id, bool select) => FindId(id)?.Select(select) == 1;
        public int Select(IEnumerable<Guid> ids) => ids.Count(id => Select(id, true));
        public int UnselectAll() { int n = 0; foreach (var o in _live) if (o.SelectState != 0) { o.SelectState = 0; n++; } return n; }

        // ----- adding -----
        public Guid Add(GeometryBase geometry) => Add(geometry, null);
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null) return Guid.Empty;
            var a = attributes?.Duplicate() ?? new ObjectAttributes { LayerIndex = _doc.Layers.CurrentLayerIndex };
            if (a.LayerIndex < 0 || _doc.Layers[a.LayerIndex] == null) a.LayerIndex = _doc.Layers.CurrentLayerIndex;
            var id = a.ObjectId;
            // A requested id is kept unless a live object has it; a deleted object holding it is dropped.
            if (id == Guid.Empty || FindId(id) != null) id = Guid.NewGuid();
            _deleted.Remove(id);
            a.ObjectId = id;
            var g = geometry.Duplicate(); g.IsDocumentControlled = true;
            var o = new RhinoObject(_doc, g, a);
            _live.Add(o); _byId[id] = o;
            RhinoDoc.RaiseAdd(o);
            _doc.RecordUndo(() => Delete(o, true));
            return id;
        }
        public Guid AddPoint(Point3d p) => Add(new Rhino.Geometry.Point(p), null);
        public Guid AddPoint(Point3d p, ObjectAttributes a) => Add(new Rhino.Geometry.Point(p), a);
        public Guid AddPoint(double x, double y, double z) => AddPoint(new Point3d(x, y, z));
        public Guid[] AddPoints(IEnumerable<Point3d> pts) => pts.Select(AddPoint).ToArray();
        public Guid AddPointCloud(IEnumerable<Point3d> pts) => Add(new PointCloud(pts), null);
        public Guid AddLine(Point3d from, Point3d to) => Add(new LineCurve(from, to), null);
        public Guid AddLine(Point3d from, Point3d to, ObjectAttributes a) => Add(new LineCurve(from, to), a);
        public Guid AddLine(Line line) => Add(new LineCurve(line), null);
        public Guid AddLine(Line line, ObjectAttributes a) => Add(new LineCurve(line), a);
        public Guid AddPolyline(IEnumerable<Point3d> pts) => Add(new PolylineCurve(pts), null);
        public Guid AddPolyline(IEnumerable<Point3d> pts, ObjectAttributes a) => Add(new PolylineCurve(pts), a);
        public Guid AddCurve(Curve c) => Add(c, null);
        public Guid AddCurve(Curve c, ObjectAttributes a) => Add(c, a);
        public Guid AddCircle(Circle c) => Add(new ArcCurve(c), null);
        public Guid AddCircle(Circle c, ObjectAttributes a) => Add(new ArcCurve(c), a);
        public Guid AddArc(Arc arc) => Add(new ArcCurve(arc), null);
        public Guid AddArc(Arc arc, ObjectAttributes a) => Add(new ArcCurve(arc), a);
        public Guid AddBrep(Brep b) => Add(b, null);
        public Guid AddBrep(Brep b, ObjectAttributes a) => Add(b, a);
        public Guid AddBox(Box box) => Add(Brep.CreateFromBox(box), null);
        public Guid AddExtrusion(Extrusion e) => Add(e, null);
        public Guid AddExtrusion(Extrusion e, ObjectAttributes a) => Add(e, a);
        public Guid AddSurface(Surface s) => Add(s, null);
        public Guid AddSurface(Surface s, ObjectAttributes a) => Add(s, a);
        public Guid AddMesh(Mesh m) => Add(m, null);
        public Guid AddMesh(Mesh m, ObjectAttributes a) => Add(m, a);
        public Guid AddSubD(SubD s) => Add(s, null);
        public Guid AddTextDot(string text, Point3d p) => Add(new TextDot(text, p), null);
        public Guid AddTextDot(string text, Point3d p, ObjectAttributes a) => Add(new TextDot(text, p), a);
        public Guid AddTextDot(TextDot dot) => Add(dot, null);
        public Guid AddText(string text, Plane plane, double height) => Add(TextEntity.Create(text, plane, height), null);
        public Guid AddText(TextEntity text) => Add(text, null);
        public Guid AddHatch(Hatch h) => Add(h, null);
        public Guid AddInstanceObject(int idefIndex, Transform xform) => AddInstanceObject(idefIndex, xform, null);
        public Guid AddInstanceObject(int idefIndex, Transform xform, ObjectAttributes a)
        {
            var def = _doc.InstanceDefinitions[idefIndex];
            return def == null ? Guid.Empty : Add(new InstanceReferenceGeometry(def.Id, xform), a);
        }

        // ----- delete / undelete -----
        public bool Delete(Guid id, bool quiet) { var o = FindId(id); return o != null && Delete(o, quiet); }
        public bool Delete(RhinoObject obj, bool quiet)
        {
            if (obj == null || !_live.Remove(obj)) return false;
            _byId.Remove(obj.Id);
            obj.IsDeleted = true; obj.SelectState = 0;
            _deleted[obj.Id] = obj;
            RhinoDoc.RaiseDelete(obj);
            _doc.RecordUndo(() => Undelete(obj));
            return true;
        }
        public bool Delete(ObjRef r, bool quiet) => Delete(r.ObjectId, quiet);
        public int Delete(IEnumerable<Guid> ids, bool quiet) => ids.Count(id => Delete(id, quiet));
        public bool Undelete(RhinoObject obj)
        {
            if (obj == null || !_deleted.TryGetValue(obj.Id, out var d) || d != obj || FindId(obj.Id) != null) return false;
            _deleted.Remove(obj.Id);
            obj.IsDeleted = false;
            _live.Add(obj); _byId[obj.Id] = obj;
            RhinoDoc.RaiseUndelete(obj);
            _doc.RecordUndo(() => Delete(obj, true));
            return true;
        }

        // ----- replace -----
        public bool Replace(Guid id, GeometryBase geometry, bool ignoreModes)
        {
            var old = FindId(id);
            if (old == null || geometry == null) return false;
            var g = geometry.Duplicate(); g.IsDocumentControlled = true;
            var fresh = new RhinoObject(_doc, g, old.Attributes) { SelectState = old.SelectState };
            return Swap(old, fresh);
        }
        bool Swap(RhinoObject old, RhinoObject fresh)
        {
            int i = _live.IndexOf(old);
            if (i < 0) return false;
            _live[i] = fresh; _byId[fresh.Id] = fresh;
            RhinoDoc.RaiseReplace(_doc, old, fresh);
            _doc.RecordUndo(() => Swap(fresh, old));
            return true;
        }
        public bool Replace(Guid id, GeometryBase geometry) => Replace(id, geometry, false);
        public bool Replace(Guid id, Brep brep) => Replace(id, brep, false);
        public bool Replace(Guid id, Curve curve) => Replace(id, curve, false);
        public bool Replace(Guid id, Mesh mesh) => Replace(id, mesh, false);
        public bool Replace(Guid id, Extrusion extrusion) => Replace(id, extrusion, false);
        public bool Replace(Guid id, SubD subd) => Replace(id, subd, false);
        public bool Replace(Guid id, Surface surface) => Replace(id, surface, false);
        public bool Replace(Guid id, Point3d point) => Replace(id, new Rhino.Geometry.Point(point), false);
        public bool Replace(Guid id, Line line) => Replace(id, new LineCurve(line), false);
        public bool Replace(Guid id, Circle circle) => Replace(id, new ArcCurve(circle), false);
        public bool Replace(Guid id, Polyline polyline) => Replace(id, new PolylineCurve(polyline), false);
        public bool Replace(Guid id, TextDot dot) => Replace(id, dot, false);
        public bool Replace(ObjRef r, GeometryBase geometry) => Replace(r.ObjectId, geometry, false);
        /// <summary>Moves an object by replacing its geometry with a transformed copy (or adds the copy).</summary>
        public Guid Transform(Guid id, Transform xform, bool deleteOriginal)
        {
            var o = FindId(id); if (o == null) return Guid.Empty;
            var g = o.Geometry.Duplicate(); if (!g.Transform(xform)) return Guid.Empty;
            if (deleteOriginal) return Replace(id, g, true) ? id : Guid.Empty;
            var a = o.Attributes.Duplicate(); a.ObjectId = Guid.Empty; return Add(g, a);
        }
        public Guid Transform(RhinoObject obj, Transform xform, bool deleteOriginal) => Transform(obj.Id, xform, deleteOriginal);
        public Guid Duplicate(Guid id) => Transform(id, Rhino.Geometry.Transform.Identity, false);

        // ----- attributes -----
        public bool ModifyAttributes(Guid id, ObjectAttributes newAttributes, bool quiet) { var o = FindId(id); return o != null && ModifyAttributes(o, newAttributes, quiet); }
        public bool ModifyAttributes(ObjRef r, ObjectAttributes newAttributes, bool quiet) => ModifyAttributes(r.ObjectId, newAttributes, quiet);
        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            if (obj == null || newAttributes == null || obj.IsDeleted) return false;
            var old = obj.Attributes;
            var a = newAttributes.Duplicate(); a.ObjectId = obj.Id;
            if (_doc.Layers[a.LayerIndex] == null) a.LayerIndex = old.LayerIndex;
            obj.Attributes = a; obj.Committed();
            if (a.Mode == ObjectMode.Hidden) obj.SelectState = 0;
            RhinoDoc.RaiseAttr(_doc, obj, old);
            _doc.RecordUndo(() => ModifyAttributes(obj, old, true));
            return true;
        }
        bool SetMode(Guid id, ObjectMode mode) { var o = FindId(id); if (o == null) return false; var a = o.Attributes.Duplicate(); a.Mode = mode; return ModifyAttributes(o, a, true); }
        public bool Hide(Guid id, bool ignoreLayerMode) => SetMode(id, ObjectMode.Hidden);
        public bool Show(Guid id, bool ignoreLayerMode) => SetMode(id, ObjectMode.Normal);
        public bool Lock(Guid id, bool ignoreLayerMode) => SetMode(id, ObjectMode.Locked);
        public bool Unlock(Guid id, bool ignoreLayerMode) => SetMode(id, ObjectMode.Normal);

        public IEnumerator<RhinoObject> GetEnumerator() => _live.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LayerTable : IEnumerable<Layer>
    {
        readonly RhinoDoc _doc;
        readonly List<Layer> _layers = new List<Layer>();
        internal LayerTable(RhinoDoc doc) { _doc = doc; }
        public RhinoDoc Document => _doc;
        public int Count => _layers.Count;
        public int ActiveCount => _layers.Count(l => !l.IsDeleted);
        /// <summary>The layer at an index, or null when there is none.</summary>
        public Layer this[int index] => index >= 0 && index < _layers.Count ? _layers[index] : null;
        public Layer FindIndex(int index) => this[index];
        public Layer FindId(Guid id) => _layers.FirstOrDefault(l => l.Id == id);
        public Layer FindName(string name) => _layers.FirstOrDefault(l => !l.IsDeleted && string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
        public int FindByFullPath(string fullPath, int notFoundReturnValue)
        {
            var l = _layers.FirstOrDefault(x => !x.IsDeleted && string.Equals(x.FullPath, fullPath, StringComparison.OrdinalIgnoreCase));
            return l?.Index ?? notFoundReturnValue;
        }
        public int CurrentLayerIndex { get; private set; }
        public Layer CurrentLayer => this[CurrentLayerIndex];
        public bool SetCurrentLayerIndex(int index, bool quiet) { var l = this[index]; if (l == null || l.IsDeleted) return false; CurrentLayerIndex = index; return true; }
        /// <summary>Adds a layer; -1 when a layer of that name already sits under the same parent.</summary>
        public int Add(Layer layer)
        {
            if (layer == null || string.IsNullOrEmpty(layer.Name)) return -1;
            if (_layers.Any(l => !l.IsDeleted && l.ParentLayerId == layer.ParentLayerId && string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase))) return -1;
            layer.Table = this; layer.Index = _layers.Count; if (FindId(layer.Id) != null) layer.Id = Guid.NewGuid();
            _layers.Add(layer);
            _doc.RecordUndo(() => layer.IsDeleted = true);
            return layer.Index;
        }
        /// <summary>Adds a layer by name; a "Parent::Child" path creates the missing parents too.</summary>
        public int Add(string layerName, Color layerColor)
        {
            var parts = (layerName ?? "").Split(new[] { "::" }, StringSplitOptions.None);
            Guid parent = Guid.Empty; int idx = -1;
            for (int i = 0; i < parts.Length; i++)
            {
                var path = string.Join("::", parts.Take(i + 1));
                idx = FindByFullPath(path, -1);
                if (idx < 0) idx = Add(new Layer { Name = parts[i], ParentLayerId = parent, Color = layerColor });
                if (idx < 0) return -1;
                parent = this[idx].Id;
            }
            return idx;
        }
        public int Add() => Add("Layer " + (_layers.Count + 1).ToString("00"), Color.Black);
        public bool Delete(int index, bool quiet)
        {
            var l = this[index];
            if (l == null || l.IsDeleted || index == CurrentLayerIndex || _doc.Objects.Any(o => o.Attributes.LayerIndex == index)) return false;
            l.IsDeleted = true; return true;
        }
        public IEnumerator<Layer> GetEnumerator() => _layers.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
    {
        readonly RhinoDoc _doc;
        readonly List<InstanceDefinition> _defs = new List<InstanceDefinition>();
        internal InstanceDefinitionTable(RhinoDoc doc) { _doc = doc; }
        public int Count => _defs.Count;
        public InstanceDefinition this[int index] => index >= 0 && index < _defs.Count ? _defs[index] : null;
        public InstanceDefinition FindId(Guid id) => _defs.FirstOrDefault(d => d.Id == id);
        public InstanceDefinition Find(string name) => _defs.FirstOrDefault(d => !d.IsDeleted && string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
        /// <summary>Adds a block definition; its geometry is kept relative to the base point.</summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry) => Add(name, description, basePoint, geometry, null);
        /// <summary>
        /// attributes is ignored and only geometry is stored, so the names, layers and colours
        /// Rhino would keep for each object of the definition are lost.
        /// </summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            if (string.IsNullOrEmpty(name) || Find(name) != null || geometry == null) return -1;
            var shift = Transform.Translation(Point3d.Origin - basePoint);
            var def = new InstanceDefinition { Name = name, Description = description, Index = _defs.Count };
            foreach (var g in geometry) { var c = g.Duplicate(); c.Transform(shift); def.Geometry.Add(c); }
            _defs.Add(def);
            return def.Index;
        }
        /// <summary>
        /// deleteReferences is ignored: only the flag is set and instance references stay in the
        /// object table, whereas in Rhino passing true deletes them as well.
        /// </summary>
        public bool Delete(int index, bool deleteReferences, bool quiet) { var d = this[index]; if (d == null) return false; d.IsDeleted = true; return true; }
        public IEnumerator<InstanceDefinition> GetEnumerator() => _defs.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class NamedViewTable : IEnumerable<ViewInfo>
    {
        readonly RhinoDoc _doc;
        readonly List<ViewInfo> _views = new List<ViewInfo>();
        internal NamedViewTable(RhinoDoc doc) { _doc = doc; }
        public int Count => _views.Count;
        public ViewInfo this[int index] => index >= 0 && index < _views.Count ? _views[index] : null;
        /// <summary>Saves the camera of the viewport with that id under a name (replacing one of the same name).</summary>
        public int Add(string name, Guid viewportId)
        {
            var vp = _doc.Views.Select(v => v.ActiveViewport).FirstOrDefault(v => v.Id == viewportId);
            if (vp == null || string.IsNullOrEmpty(name)) return -1;
            int i = FindByName(name);
            var info = new ViewInfo(name, new ViewportInfo(vp));
            if (i >= 0) { _views[i] = info; return i; }
            _views.Add(info); return _views.Count - 1;
        }
        public int FindByName(string name) => _views.FindIndex(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
        public bool Restore(int index, RhinoViewport viewport) => Restore(index, viewport, false);
        public bool Restore(int index, RhinoViewport viewport, bool backgroundAnimation)
        {
            var v = this[index];
            return v != null && viewport != null && viewport.SetViewProjection(v.Viewport, true);
        }
        public bool Delete(int index) { if (this[index] == null) return false; _views.RemoveAt(index); return true; }
        public bool Delete(string name) => Delete(FindByName(name));
        public IEnumerator<ViewInfo> GetEnumerator() => _views.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
