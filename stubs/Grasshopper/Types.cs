// Stand-in for Grasshopper's data types (Grasshopper.Kernel.Types): the "goo" wrappers params carry, with the
// casts between them and their archive form.
using System.Drawing;
using System.Globalization;
using GH_IO;
using GH_IO.Serialization;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo : GH_ISerializable
    {
        bool IsValid { get; }
        string TypeName { get; }
        string TypeDescription { get; }
        IGH_Goo Duplicate();
        bool CastFrom(object source);
        bool CastTo<Q>(out Q target);
        object ScriptVariable();
    }

    public interface IGH_GeometricGoo : IGH_Goo
    {
        BoundingBox Boundingbox { get; }
        Guid ReferenceID { get; set; }
        bool IsReferencedGeometry { get; }
        bool LoadGeometry();
        bool LoadGeometry(Rhino.RhinoDoc doc);
        void ClearCaches();
        IGH_GeometricGoo DuplicateGeometry();
    }

    /// <summary>A value of type T; subclasses say how other values cast to it.</summary>
    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected static readonly CultureInfo C = CultureInfo.InvariantCulture;
        public T m_value;
        protected GH_Goo() { }
        protected GH_Goo(T value) { m_value = value; }
        public virtual T Value { get => m_value; set => m_value = value; }
        public virtual bool IsValid => m_value != null;
        public abstract string TypeName { get; }
        public virtual string TypeDescription => TypeName;
        /// <summary>
        /// Duplicate here is a shallow MemberwiseClone, so a copied GH_Curve or GH_GeometryGoo
        /// shares one geometry object with the original; Grasshopper's own geometry types copy the
        /// geometry itself.
        /// </summary>
        public virtual IGH_Goo Duplicate() { var d = (GH_Goo<T>)MemberwiseClone(); return d; }
        public virtual bool CastFrom(object source)
        {
            if (source is GH_Goo<T> g) { m_value = g.m_value; return true; }
            if (source is T t) { m_value = t; return true; }
            return false;
        }
        public virtual bool CastTo<Q>(out Q target)
        {
            object v = m_value;
            if (v is Q q) { target = q; return true; }
            if (typeof(Q).IsAssignableFrom(GetType())) { target = (Q)(object)this; return true; }
            if (typeof(IGH_Goo).IsAssignableFrom(typeof(Q)) && !typeof(Q).IsAbstract && !typeof(Q).IsInterface)
            {
                var g = (IGH_Goo)Activator.CreateInstance(typeof(Q));
                if (g.CastFrom(this)) { target = (Q)g; return true; }
            }
            if (v is IConvertible && typeof(IConvertible).IsAssignableFrom(typeof(Q)))
                try { target = (Q)Convert.ChangeType(v, typeof(Q), C); return true; } catch { }
            target = default;
            return false;
        }
        public virtual object ScriptVariable() => m_value;
        public override string ToString() => Convert.ToString(m_value, C) ?? "<null>";
        public virtual bool Write(GH_IWriter writer) => true;
        public virtual bool Read(GH_IReader reader) => true;

        /// <summary>The plain value inside a goo (or the object itself).</summary>
        protected static object Plain(object o) => o is IGH_Goo g ? g.ScriptVariable() : o;
    }

    public class GH_Number : GH_Goo<double>
    {
        public GH_Number() { }
        public GH_Number(double v) : base(v) { }
        public override string TypeName => "Number";
        public override bool CastFrom(object source)
        {
            switch (Plain(source))
            {
                case double d: m_value = d; return true;
                case int i: m_value = i; return true;
                case long l: m_value = l; return true;
                case float f: m_value = f; return true;
                case decimal m: m_value = (double)m; return true;
                case bool b: m_value = b ? 1 : 0; return true;
                case string s: return double.TryParse(s.Trim(), NumberStyles.Float, C, out m_value);
                default: return false;
            }
        }
        public override string ToString() => m_value.ToString(C);
        public override bool Write(GH_IWriter w) { w.SetDouble("number", m_value); return true; }
        public override bool Read(GH_IReader r) { m_value = r.GetDouble("number"); return true; }
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int v) : base(v) { }
        public override string TypeName => "Integer";
        public override bool CastFrom(object source)
        {
            switch (Plain(source))
            {
                case int i: m_value = i; return true;
                case long l: m_value = (int)l; return true;
                case double d: m_value = (int)Math.Round(d); return true;
                case float f: m_value = (int)Math.Round(f); return true;
                case decimal m: m_value = (int)Math.Round(m); return true;
                case bool b: m_value = b ? 1 : 0; return true;
                case string s:
                    if (int.TryParse(s.Trim(), NumberStyles.Integer, C, out m_value)) return true;
                    if (double.TryParse(s.Trim(), NumberStyles.Float, C, out var x)) { m_value = (int)Math.Round(x); return true; }
                    return false;
                default: return false;
            }
        }
        public override bool Write(GH_IWriter w) { w.SetInt32("number", m_value); return true; }
        public override bool Read(GH_IReader r) { m_value = r.GetInt32("number"); return true; }
    }

    public class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool v) : base(v) { }
        public override string TypeName => "Boolean";
        public override bool CastFrom(object source)
        {
            switch (Plain(source))
            {
                case bool b: m_value = b; return true;
                case int i: m_value = i != 0; return true;
                case double d: m_value = d != 0; return true;
                case string s:
                    var t = s.Trim().ToLowerInvariant();
                    if (t is "true" or "yes" or "1") { m_value = true; return true; }
                    if (t is "false" or "no" or "0") { m_value = false; return true; }
                    return false;
                default: return false;
            }
        }
        public override string ToString() => m_value ? "True" : "False";
        public override bool Write(GH_IWriter w) { w.SetBoolean("bool", m_value); return true; }
        public override bool Read(GH_IReader r) { m_value = r.GetBoolean("bool"); return true; }
    }

    public class GH_String : GH_Goo<string>
    {
        public GH_String() { m_value = ""; }
        public GH_String(string v) : base(v) { }
        public override string TypeName => "Text";
        public override bool CastFrom(object source)
        {
            if (source is IGH_Goo g && source is not GH_String) { m_value = g.ToString(); return true; }
            var v = Plain(source);
            if (v == null) return false;
            m_value = v is IFormattable f ? f.ToString(null, C) : v.ToString();
            return true;
        }
        public override string ToString() => m_value;
        public override bool Write(GH_IWriter w) { w.SetString("string", m_value); return true; }
        public override bool Read(GH_IReader r) { m_value = r.GetString("string"); return true; }
    }

    public class GH_Colour : GH_Goo<Color>
    {
        public GH_Colour() { }
        public GH_Colour(Color v) : base(v) { }
        public override string TypeName => "Colour";
        public override bool CastFrom(object source)
        {
            switch (Plain(source))
            {
                case Color c: m_value = c; return true;
                case int i: m_value = Color.FromArgb(i); return true;
                case string s:
                    try { m_value = ColorTranslator.FromHtml(s.Trim()); return !m_value.IsEmpty; } catch { return false; }
                default: return false;
            }
        }
        public override string ToString() => $"{m_value.R},{m_value.G},{m_value.B}";
        public override bool Write(GH_IWriter w) { w.SetDrawingColor("color", m_value); return true; }
        public override bool Read(GH_IReader r) { m_value = r.GetDrawingColor("color"); return true; }
    }

    public class GH_Interval : GH_Goo<Interval>
    {
        public GH_Interval() { }
        public GH_Interval(Interval v) : base(v) { }
        public override string TypeName => "Domain";
        public override bool CastFrom(object source)
        {
            switch (Plain(source))
            {
                case Interval i: m_value = i; return true;
                case double d: m_value = new Interval(Math.Min(0, d), Math.Max(0, d)); return true;
                case int n: m_value = new Interval(Math.Min(0, n), Math.Max(0, n)); return true;
                case string s:
                    var p = s.Split(new[] { "To", "to", ".." }, StringSplitOptions.None);
                    if (p.Length == 2 && double.TryParse(p[0].Trim(), NumberStyles.Float, C, out var a) && double.TryParse(p[1].Trim(), NumberStyles.Float, C, out var b))
                    { m_value = new Interval(a, b); return true; }
                    return false;
                default: return false;
            }
        }
        public override string ToString() => m_value.T0.ToString(C) + " To " + m_value.T1.ToString(C);
        public override bool Write(GH_IWriter w) { w.SetDouble("t0", m_value.T0); w.SetDouble("t1", m_value.T1); return true; }
        public override bool Read(GH_IReader r) { m_value = new Interval(r.GetDouble("t0"), r.GetDouble("t1")); return true; }
    }

    /// <summary>Geometry goo: a value, or a reference to a Rhino object (ReferenceID) loaded from the document.</summary>
    public abstract class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo
    {
        protected GH_GeometricGoo() { }
        protected GH_GeometricGoo(T value) : base(value) { }
        public Guid ReferenceID { get; set; }
        public bool IsReferencedGeometry => ReferenceID != Guid.Empty;
        public virtual BoundingBox Boundingbox => m_value is GeometryBase g ? g.GetBoundingBox(true) : BoundingBox.Empty;
        public bool LoadGeometry() => LoadGeometry(Rhino.RhinoDoc.ActiveDoc);
        public virtual bool LoadGeometry(Rhino.RhinoDoc doc)
        {
            var geo = doc?.Objects.FindId(ReferenceID)?.Geometry;
            return geo != null && CastFrom(geo);
        }
        public void ClearCaches() { }
        public IGH_GeometricGoo DuplicateGeometry() => (IGH_GeometricGoo)Duplicate();
        public override bool Write(GH_IWriter w) { if (IsReferencedGeometry) w.SetGuid("RefID", ReferenceID); return WriteValue(w); }
        public override bool Read(GH_IReader r)
        {
            var id = Guid.Empty;
            if (r.TryGetGuid("RefID", ref id)) { ReferenceID = id; ReadValue(r); if (!IsValid) LoadGeometry(); return true; }
            return ReadValue(r);
        }
        /// <summary>
        /// In this stub GH_Curve and GH_GeometryGoo archive only RefID and never their geometry, so
        /// an unreferenced value reads back with no geometry, unlike Grasshopper, which stores the
        /// geometry in the archive.
        /// </summary>
        protected virtual bool WriteValue(GH_IWriter w) => true;
        protected virtual bool ReadValue(GH_IReader r) => true;
        public override bool IsValid => m_value != null;
    }

    public class GH_Point : GH_GeometricGoo<Point3d>
    {
        public GH_Point() { }
        public GH_Point(Point3d v) : base(v) { }
        public override string TypeName => "Point";
        public override bool IsValid => m_value.IsValid;
        public override BoundingBox Boundingbox => new BoundingBox(m_value, m_value);
        public override bool CastFrom(object source)
        {
            switch (Plain(source))
            {
                case Point3d p: m_value = p; return true;
                case Vector3d v: m_value = new Point3d(v.X, v.Y, v.Z); return true;
                case Rhino.Geometry.Point pt: m_value = pt.Location; return true;
                case string s:
                    var n = s.Trim().Trim('{', '}', '(', ')').Split(',');
                    if (n.Length == 3 && n.All(x => double.TryParse(x.Trim(), NumberStyles.Float, C, out _)))
                    { m_value = new Point3d(double.Parse(n[0], C), double.Parse(n[1], C), double.Parse(n[2], C)); return true; }
                    return false;
                default: return false;
            }
        }
        public override string ToString() => $"{{{m_value.X.ToString(C)}, {m_value.Y.ToString(C)}, {m_value.Z.ToString(C)}}}";
        protected override bool WriteValue(GH_IWriter w) { w.SetPoint3D("point", new GH_IO.Types.GH_Point3D(m_value.X, m_value.Y, m_value.Z)); return true; }
        protected override bool ReadValue(GH_IReader r) { if (!r.ItemExists("point")) return false; var p = r.GetPoint3D("point"); m_value = new Point3d(p.x, p.y, p.z); return true; }
    }

    public class GH_Vector : GH_Goo<Vector3d>
    {
        public GH_Vector() { }
        public GH_Vector(Vector3d v) : base(v) { }
        public override string TypeName => "Vector";
        public override bool CastFrom(object source)
        {
            switch (Plain(source))
            {
                case Vector3d v: m_value = v; return true;
                case Point3d p: m_value = new Vector3d(p.X, p.Y, p.Z); return true;
                default: return false;
            }
        }
        public override string ToString() => $"{{{m_value.X.ToString(C)}, {m_value.Y.ToString(C)}, {m_value.Z.ToString(C)}}}";
        public override bool Write(GH_IWriter w) { w.SetPoint3D("vector", new GH_IO.Types.GH_Point3D(m_value.X, m_value.Y, m_value.Z)); return true; }
        public override bool Read(GH_IReader r) { var p = r.GetPoint3D("vector"); m_value = new Vector3d(p.x, p.y, p.z); return true; }
    }

    public class GH_Plane : GH_Goo<Plane>
    {
        public GH_Plane() { m_value = Plane.WorldXY; }
        public GH_Plane(Plane v) : base(v) { }
        public override string TypeName => "Plane";
        public override bool CastFrom(object source)
        {
            switch (Plain(source))
            {
                case Plane p: m_value = p; return true;
                case Point3d o: m_value = new Plane(o, Vector3d.ZAxis); return true;
                default: return false;
            }
        }
        public override string ToString() => $"O({m_value.Origin}) Z({m_value.ZAxis})";
        public override bool Write(GH_IWriter w)
        {
            var p = m_value;
            w.SetDoubleArray("plane", new[] { p.Origin.X, p.Origin.Y, p.Origin.Z, p.XAxis.X, p.XAxis.Y, p.XAxis.Z, p.YAxis.X, p.YAxis.Y, p.YAxis.Z });
            return true;
        }
        public override bool Read(GH_IReader r)
        {
            var a = r.GetDoubleArray("plane");
            m_value = new Plane(new Point3d(a[0], a[1], a[2]), new Vector3d(a[3], a[4], a[5]), new Vector3d(a[6], a[7], a[8]));
            return true;
        }
    }

    public class GH_Curve : GH_GeometricGoo<Curve>
    {
        public GH_Curve() { }
        public GH_Curve(Curve v) : base(v) { }
        public override string TypeName => "Curve";
        public override bool CastFrom(object source)
        {
            switch (Plain(source))
            {
                case Curve c: m_value = c; return true;
                case Line l: m_value = new LineCurve(l); return true;
                default: return false;
            }
        }
        public override string ToString() => m_value == null ? "Null Curve" : m_value.GetType().Name;
    }

    /// <summary>Any geometry, as geometry params hold it.</summary>
    public class GH_GeometryGoo : GH_GeometricGoo<GeometryBase>
    {
        public GH_GeometryGoo() { }
        public GH_GeometryGoo(GeometryBase v) : base(v) { }
        public override string TypeName => m_value?.GetType().Name ?? "Geometry";
        public override bool CastFrom(object source)
        {
            switch (Plain(source))
            {
                case GeometryBase g: m_value = g; return true;
                case Point3d p: m_value = new Rhino.Geometry.Point(p); return true;
                case Line l: m_value = new LineCurve(l); return true;
                default: return false;
            }
        }
        public override string ToString() => TypeName;
    }

    /// <summary>Any other object, carried as it is.</summary>
    public class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper() { }
        public GH_ObjectWrapper(object v) : base(v) { }
        public override string TypeName => m_value?.GetType().Name ?? "Null";
        public override bool CastFrom(object source) { m_value = source is GH_ObjectWrapper w ? w.m_value : source; return true; }
        public override string ToString() => m_value?.ToString() ?? "<null>";
    }
}
