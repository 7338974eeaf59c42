// Stand-in for RhinoCommon's GeometryBase, points and curves (Rhino.Geometry: Point, PointCloud, Curve, LineCurve,
// PolylineCurve, ArcCurve, PolyCurve, NurbsCurve) and Rhino.Runtime.CommonObject: real evaluation, lengths, bounding
// boxes and plane tests, written from the project's callers.
using System.Collections.Specialized;
using Rhino.DocObjects;

namespace Rhino.Runtime
{
    public abstract class CommonObject : IDisposable
    {
        /// <summary>
        /// This stub reports every object as valid, unlike RhinoCommon, where IsValid checks the
        /// underlying native geometry.
        /// </summary>
        public virtual bool IsValid => true;
        public bool IsDocumentControlled { get; internal set; }
        /// <summary>
        /// Dispose does nothing in this stub, unlike RhinoCommon, where it releases the native
        /// object behind the managed wrapper.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Rhino.Geometry
{
    public abstract class GeometryBase : Rhino.Runtime.CommonObject
    {
        readonly NameValueCollection _user = new NameValueCollection();
        public abstract ObjectType ObjectType { get; }
        /// <summary>Points whose box is the geometry's box (exact for straight-edged geometry, sampled for curved).</summary>
        internal abstract IEnumerable<Point3d> BoxPoints();
        internal virtual BoundingBox BoxIn(Plane p)
        {
            var bb = BoundingBox.Empty;
            foreach (var q in BoxPoints()) { p.RemapToPlaneSpace(q, out var l); bb.Union(l); }
            return bb;
        }
        /// <summary>
        /// The accurate flag is ignored in this stub, and curved geometry's box comes from samples.
        /// RhinoCommon computes a tight box when the flag is true and may return a looser one when
        /// it is false.
        /// </summary>
        public BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(BoxPoints());
        public BoundingBox GetBoundingBox(Transform xform) => new BoundingBox(BoxPoints().Select(p => xform * p));
        /// <summary>Box aligned to the plane: returns the box in plane coordinates, and the world box.</summary>
        public BoundingBox GetBoundingBox(Plane plane, out Box worldBox)
        {
            var bb = BoxIn(plane);
            worldBox = bb.IsValid ? new Box(plane, new Interval(bb.Min.X, bb.Max.X), new Interval(bb.Min.Y, bb.Max.Y), new Interval(bb.Min.Z, bb.Max.Z)) : Box.Unset;
            return bb;
        }
        public BoundingBox GetBoundingBox(Plane plane) => BoxIn(plane);
        public abstract bool Transform(Transform xform);
        public bool Translate(Vector3d v) => Transform(Geometry.Transform.Translation(v));
        public bool Translate(double x, double y, double z) => Translate(new Vector3d(x, y, z));
        public bool Rotate(double angle, Vector3d axis, Point3d center) => Transform(Geometry.Transform.Rotation(angle, axis, center));
        public bool Scale(double s) => Transform(Geometry.Transform.Scale(Point3d.Origin, s));
        public GeometryBase Duplicate() { var g = (GeometryBase)MemberwiseClone(); g.CopyFrom(this); g.IsDocumentControlled = false; return g; }
        /// <summary>Deep-copies the mutable data after a shallow clone.</summary>
        protected abstract void CopyFrom(GeometryBase source);
        public bool SetUserString(string key, string value) { if (value == null) _user.Remove(key); else _user[key] = value; return true; }
        public string GetUserString(string key) => _user[key];
        public NameValueCollection GetUserStrings() => new NameValueCollection(_user);
        public int UserStringCount => _user.Count;
    }

    public class Point : GeometryBase
    {
        public Point(Point3d location) { Location = location; }
        public Point3d Location { get; set; }
        public override ObjectType ObjectType => ObjectType.Point;
        internal override IEnumerable<Point3d> BoxPoints() { yield return Location; }
        public override bool Transform(Transform xf) { Location = xf * Location; return true; }
        protected override void CopyFrom(GeometryBase s) { }
    }

    public class PointCloud : GeometryBase
    {
        List<Point3d> _pts = new List<Point3d>();
        public PointCloud() { }
        public PointCloud(IEnumerable<Point3d> points) { _pts.AddRange(points); }
        public int Count => _pts.Count;
        public void Add(Point3d p) => _pts.Add(p);
        public void AddRange(IEnumerable<Point3d> pts) => _pts.AddRange(pts);
        public Point3d[] GetPoints() => _pts.ToArray();
        public override ObjectType ObjectType => ObjectType.PointSet;
        internal override IEnumerable<Point3d> BoxPoints() => _pts;
        public override bool Transform(Transform xf) { for (int i = 0; i < _pts.Count; i++) _pts[i] = xf * _pts[i]; return true; }
        protected override void CopyFrom(GeometryBase s) { _pts = new List<Point3d>(((PointCloud)s)._pts); }
    }

    /// <summary>
    /// A curve evaluated on its own natural parameter range; Domain maps linearly onto it (reversed when the
    /// curve was reversed), so reparameterising or reversing works the same for every kind.
    /// </summary>
    public abstract class Curve : GeometryBase
    {
        Interval? _domain;
        bool _reversed;
        internal abstract Interval Natural { get; }
        internal abstract Point3d Eval(double s);
        internal virtual int SampleCount => 200;

        public override ObjectType ObjectType => ObjectType.Curve;
        public Interval Domain { get => _domain ?? Natural; set => _domain = value; }
        double ToNatural(double t)
        {
            var d = Domain; var n = Natural;
            double u = d.Length == 0 ? 0 : (t - d.T0) / d.Length;
            if (_reversed) u = 1 - u;
            return n.T0 + u * n.Length;
        }
        public Point3d PointAt(double t) => Eval(ToNatural(t));
        public Point3d PointAtStart => PointAt(Domain.T0);
        public Point3d PointAtEnd => PointAt(Domain.T1);
        public Point3d PointAtNormalizedLength(double s) => NormalizedLengthParameter(s, out var t) ? PointAt(t) : Point3d.Unset;
        public Point3d PointAtLength(double len) => LengthParameter(len, out var t) ? PointAt(t) : Point3d.Unset;
        public Vector3d TangentAt(double t)
        {
            var d = Domain; double h = Math.Max(Math.Abs(d.Length) * 1e-6, 1e-12);
            double a = Math.Max(d.Min, t - h), b = Math.Min(d.Max, t + h);
            var v = PointAt(b) - PointAt(a);
            if (d.T0 > d.T1) v = -v;
            v.Unitize(); return v;
        }
        public Vector3d TangentAtStart => TangentAt(Domain.T0);
        public Vector3d TangentAtEnd => TangentAt(Domain.T1);
        public virtual int Degree => 3;
        public virtual bool IsClosed => PointAtStart.DistanceTo(PointAtEnd) <= RhinoMath.ZeroTolerance * 1000;
        /// <summary>
        /// This stub always reports false. In RhinoCommon, periodic curves report true, such as
        /// those built by NurbsCurve.Create with periodic set.
        /// </summary>
        public bool IsPeriodic => false;

        /// <summary>Samples along the curve, ends included (exact vertices for straight kinds).</summary>
        internal virtual List<Point3d> Samples()
        {
            int n = SampleCount; var d = Domain; var pts = new List<Point3d>(n + 1);
            for (int i = 0; i <= n; i++) pts.Add(PointAt(d.ParameterAt(i / (double)n)));
            return pts;
        }
        internal override IEnumerable<Point3d> BoxPoints() => Samples();
        /// <summary>Exact for polylines; otherwise chord sums at n and 2n samples, extrapolated (chord error falls as 1/n²).</summary>
        public virtual double GetLength()
        {
            if (TryGetPolyline(out var pl)) return pl.Length;
            double Chords(int n) { var d = Domain; double l = 0; var prev = PointAt(d.T0); for (int i = 1; i <= n; i++) { var p = PointAt(d.ParameterAt(i / (double)n)); l += prev.DistanceTo(p); prev = p; } return l; }
            double a = Chords(SampleCount), b = Chords(2 * SampleCount);
            return (4 * b - a) / 3;
        }
        public double GetLength(Interval sub) { int n = 400; double l = 0; var prev = PointAt(sub.T0); for (int i = 1; i <= n; i++) { var p = PointAt(sub.ParameterAt(i / (double)n)); l += prev.DistanceTo(p); prev = p; } return l; }

        /// <summary>Parameters and cumulative chord lengths at 1000 even steps of the domain.</summary>
        (double[] t, double[] len) ChordTable()
        {
            const int n = 1000; var d = Domain; var t = new double[n + 1]; var len = new double[n + 1];
            var prev = PointAt(d.T0); t[0] = d.T0;
            for (int i = 1; i <= n; i++) { t[i] = d.ParameterAt(i / (double)n); var p = PointAt(t[i]); len[i] = len[i - 1] + prev.DistanceTo(p); prev = p; }
            return (t, len);
        }
        static bool ParamAt((double[] t, double[] len) tab, double length, out double t)
        {
            var (ts, ls) = tab; int n = ts.Length - 1;
            t = ts[0];
            if (length <= 0) return length >= -1e-12;
            if (length >= ls[n]) { t = ts[n]; return length <= ls[n] + 1e-9; }
            int i = Array.BinarySearch(ls, length); if (i < 0) i = ~i;
            double seg = ls[i] - ls[i - 1], f = seg == 0 ? 0 : (length - ls[i - 1]) / seg;
            t = ts[i - 1] + f * (ts[i] - ts[i - 1]);
            return true;
        }
        /// <summary>Parameter at an arc length from the start, found on a fine chord table.</summary>
        public bool LengthParameter(double length, out double t) => ParamAt(ChordTable(), length, out t);
        public bool NormalizedLengthParameter(double s, out double t) { var tab = ChordTable(); return ParamAt(tab, s * tab.len[tab.len.Length - 1], out t); }
        public double[] DivideByCount(int segmentCount, bool includeEnds)
        {
            if (segmentCount < 1) return null;
            var tab = ChordTable(); double len = tab.len[tab.len.Length - 1]; if (len <= 0) return null;
            var res = new List<double>();
            for (int i = includeEnds ? 0 : 1; i <= (includeEnds ? segmentCount : segmentCount - 1); i++)
            {
                if (i == 0) { res.Add(Domain.T0); continue; }
                if (i == segmentCount) { res.Add(Domain.T1); continue; }
                ParamAt(tab, len * i / segmentCount, out var t); res.Add(t);
            }
            return res.ToArray();
        }
        public double[] DivideByLength(double segmentLength, bool includeEnds)
        {
            if (segmentLength <= 0) return null;
            var tab = ChordTable();
            int n = (int)Math.Floor(tab.len[tab.len.Length - 1] / segmentLength + 1e-9);
            var res = new List<double>(); if (includeEnds) res.Add(Domain.T0);
            for (int i = 1; i <= n; i++) { if (ParamAt(tab, i * segmentLength, out var t)) res.Add(t); }
            return res.ToArray();
        }
        public bool ClosestPoint(Point3d p, out double t)
        {
            var d = Domain; int n = 400; double best = double.MaxValue; int bi = 0;
            for (int i = 0; i <= n; i++) { double dd = PointAt(d.ParameterAt(i / (double)n)).DistanceToSquared(p); if (dd < best) { best = dd; bi = i; } }
            double lo = d.ParameterAt(Math.Max(0, bi - 1) / (double)n), hi = d.ParameterAt(Math.Min(n, bi + 1) / (double)n);
            for (int k = 0; k < 60; k++)
            {
                double m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
                if (PointAt(m1).DistanceToSquared(p) < PointAt(m2).DistanceToSquared(p)) hi = m2; else lo = m1;
            }
            t = (lo + hi) / 2; return true;
        }
        public bool Reverse() { _reversed = !_reversed; return true; }

        /// <summary>Best-fit plane of the samples; a straight curve gets a plane holding it.</summary>
        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.ZeroTolerance * 1000);
        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Plane.Unset;
            var pts = Samples(); if (pts.Count < 2) return false;
            var a = pts[0]; Vector3d x = Vector3d.Zero; Vector3d n = Vector3d.Zero; double best = 0;
            foreach (var p in pts) { var v = p - a; if (v.Length > best) { best = v.Length; x = v; } }
            if (best <= 0) return false;
            best = 0;
            foreach (var p in pts) { var c = Vector3d.CrossProduct(x, p - a); if (c.Length > best) { best = c.Length; n = c; } }
            if (best <= 1e-12 * x.Length * x.Length)
            {
                var up = Math.Abs(x.Z) / x.Length > 0.9 ? Vector3d.XAxis : Vector3d.ZAxis;
                plane = new Plane(a, x, Vector3d.CrossProduct(up, x)); return true;
            }
            var pl = new Plane(a, x, Vector3d.CrossProduct(n, x));
            foreach (var p in pts) if (Math.Abs(pl.DistanceTo(p)) > tolerance) return false;
            plane = pl; return true;
        }
        public bool IsPlanar() => TryGetPlane(out _);
        public bool IsPlanar(double tolerance) => TryGetPlane(out _, tolerance);
        public bool IsLinear() => IsLinear(RhinoMath.ZeroTolerance * 1000);
        public bool IsLinear(double tolerance)
        {
            var s = Samples(); var ln = new Line(PointAtStart, PointAtEnd);
            if (ln.Length <= tolerance) return false;
            return s.All(p => ln.DistanceTo(p, true) <= tolerance);
        }
        public virtual bool TryGetPolyline(out Polyline polyline) { polyline = null; return false; }
        public bool IsPolyline() => TryGetPolyline(out _);
        public bool IsArc() => TryGetArc(out _, RhinoMath.ZeroTolerance * 1000);
        public bool IsArc(double tolerance) => TryGetArc(out _, tolerance);
        public bool IsCircle() => TryGetCircle(out _, RhinoMath.ZeroTolerance * 1000);
        public bool IsCircle(double tolerance) => TryGetCircle(out _, tolerance);
        public bool TryGetCircle(out Circle circle) => TryGetCircle(out circle, RhinoMath.ZeroTolerance * 1000);
        public virtual bool TryGetCircle(out Circle circle, double tolerance)
        {
            circle = new Circle();
            if (!IsClosed || IsLinear(tolerance)) return false;
            var d = Domain;
            var c = new Circle(PointAt(d.ParameterAt(0)), PointAt(d.ParameterAt(1 / 3.0)), PointAt(d.ParameterAt(2 / 3.0)));
            if (!c.IsValid || !FitsCircle(c, tolerance)) return false;
            circle = c; return true;
        }
        public bool TryGetArc(out Arc arc) => TryGetArc(out arc, RhinoMath.ZeroTolerance * 1000);
        public virtual bool TryGetArc(out Arc arc, double tolerance)
        {
            arc = new Arc();
            if (IsLinear(tolerance) || TryGetPolyline(out _)) return false;
            var d = Domain;
            var a = new Arc(PointAtStart, PointAt(d.Mid), PointAtEnd);
            if (!a.IsValid || !FitsCircle(new Circle(a.Plane, a.Radius), tolerance)) return false;
            arc = a; return true;
        }
        bool FitsCircle(Circle c, double tol)
        {
            foreach (var p in Samples())
            {
                if (Math.Abs(c.Plane.DistanceTo(p)) > tol) return false;
                if (Math.Abs(c.Center.DistanceTo(c.Plane.ClosestPoint(p)) - c.Radius) > tol) return false;
            }
            return true;
        }
        /// <summary>
        /// For curved kinds other than NurbsCurve and ArcCurve, this stub returns a degree-1
        /// polyline through samples. RhinoCommon returns an exact NURBS form, so a PolyCurve with
        /// arc segments stays curved there.
        /// </summary>
        public virtual NurbsCurve ToNurbsCurve()
        {
            if (TryGetPolyline(out var pl)) return NurbsCurve.FromPolyline(pl);
            // Any other curve: a degree-1 approximation through dense samples.
            return NurbsCurve.FromPolyline(new Polyline(Samples()));
        }
        /// <summary>The polyline itself, or one through dense samples of a curved curve.</summary>
        internal Polyline Vertices() => TryGetPolyline(out var pl) ? pl : new Polyline(Samples());
        public Curve DuplicateCurve() => (Curve)Duplicate();
        public Curve[] Split(double t)
        {
            var d = Domain; if (t <= d.Min || t >= d.Max) return null;
            var a = (Curve)Duplicate(); a.Trim0(d.T0, t); var b = (Curve)Duplicate(); b.Trim0(t, d.T1);
            return new[] { a, b };
        }
        public Curve Trim(double t0, double t1) { var c = (Curve)Duplicate(); c.Trim0(t0, t1); return c; }
        public Curve Trim(Interval i) => Trim(i.T0, i.T1);
        /// <summary>Keeps the part between two parameters by wrapping this curve.</summary>
        void Trim0(double t0, double t1) { var inner = (Curve)Duplicate(); _sub = (inner, t0, t1); _reversed = false; _domain = new Interval(t0, t1); }
        (Curve c, double t0, double t1)? _sub;

        protected override void CopyFrom(GeometryBase s) { }

        public static Curve CreateControlPointCurve(IEnumerable<Point3d> points, int degree) => NurbsCurve.Create(false, degree, points);
        public static Curve CreateControlPointCurve(IEnumerable<Point3d> points) => NurbsCurve.Create(false, 3, points);
        public static Curve[] JoinCurves(IEnumerable<Curve> curves) => JoinCurves(curves, RhinoMath.ZeroTolerance * 1000);
        public static Curve[] JoinCurves(IEnumerable<Curve> curves, double tolerance)
        {
            var pool = curves.Where(c => c != null).Select(c => c.DuplicateCurve()).ToList(); var res = new List<Curve>();
            // This stub grows each joined chain only at its end. A curve that meets the chain's
            // start is not joined to it, unlike RhinoCommon, which joins curves at either end of
            // the growing chain.
            while (pool.Count > 0)
            {
                var pc = new PolyCurve(); pc.Append(pool[0]); pool.RemoveAt(0);
                for (bool grew = true; grew;)
                {
                    grew = false;
                    for (int i = 0; i < pool.Count; i++)
                    {
                        var c = pool[i];
                        if (c.PointAtStart.DistanceTo(pc.PointAtEnd) <= tolerance) { pc.Append(c); }
                        else if (c.PointAtEnd.DistanceTo(pc.PointAtEnd) <= tolerance) { c.Reverse(); pc.Append(c); }
                        else continue;
                        pool.RemoveAt(i); grew = true; break;
                    }
                }
                res.Add(pc.SegmentCount == 1 ? pc.SegmentCurve(0) : pc);
            }
            return res.ToArray();
        }

        // A trimmed copy evaluates through its wrapped source.
        internal Point3d EvalSub(double s, Func<double, Point3d> own)
        {
            if (_sub is not { } w) return own(s);
            var n = Natural; double u = n.Length == 0 ? 0 : (s - n.T0) / n.Length;
            return w.c.PointAt(w.t0 + u * (w.t1 - w.t0));
        }
    }

    public class LineCurve : Curve
    {
        public LineCurve(Line line) { Line = line; }
        public LineCurve(Point3d from, Point3d to) : this(new Line(from, to)) { }
        public Line Line { get; set; }
        internal override Interval Natural => new Interval(0, Math.Max(Line.Length, 1e-300));
        internal override Point3d Eval(double s) => EvalSub(s, x => Line.PointAt(x / Natural.T1));
        public override int Degree => 1;
        internal override List<Point3d> Samples() => new List<Point3d> { PointAtStart, PointAtEnd };
        public override double GetLength() => PointAtStart.DistanceTo(PointAtEnd);
        public override bool TryGetPolyline(out Polyline polyline) { polyline = new Polyline { PointAtStart, PointAtEnd }; return true; }
        public override bool Transform(Transform xf) { var l = Line; l.Transform(xf); Line = l; return true; }
    }

    public class PolylineCurve : Curve
    {
        Polyline _pl;
        public PolylineCurve() { _pl = new Polyline(); }
        public PolylineCurve(IEnumerable<Point3d> points) { _pl = new Polyline(points); }
        public int PointCount => _pl.Count;
        public Point3d Point(int i) => _pl[i];
        public void SetPoint(int i, Point3d p) => _pl[i] = p;
        public Polyline ToPolyline() => _pl.Duplicate();
        internal override Interval Natural => new Interval(0, Math.Max(1, _pl.Count - 1));
        internal override Point3d Eval(double s) => EvalSub(s, x => _pl.PointAt(x));
        internal override int SampleCount => Math.Max(1, _pl.Count - 1);
        public override int Degree => 1;
        internal override List<Point3d> Samples() => TryGetPolyline(out var pl) ? pl.ToList() : base.Samples();
        public override double GetLength() => TryGetPolyline(out var pl) ? pl.Length : base.GetLength();
        public override bool TryGetPolyline(out Polyline polyline)
        {
            // Vertices in the current direction and domain, so a reversed copy lists them reversed.
            var d = Domain; polyline = new Polyline();
            int n = Math.Max(1, _pl.Count - 1);
            for (int i = 0; i <= n; i++) polyline.Add(PointAt(d.ParameterAt(i / (double)n)));
            return _pl.Count >= 2;
        }
        public override bool Transform(Transform xf) { _pl.Transform(xf); return true; }
        protected override void CopyFrom(GeometryBase s) { _pl = ((PolylineCurve)s)._pl.Duplicate(); }
    }

    public class ArcCurve : Curve
    {
        public ArcCurve(Circle circle) { Arc = new Arc(circle, new Interval(0, 2 * Math.PI)); }
        public ArcCurve(Arc arc) { Arc = arc; }
        public Arc Arc { get; private set; }
        public double Radius => Arc.Radius;
        public double AngleRadians => Arc.Angle;
        public bool IsCompleteCircle => Arc.IsCircle;
        internal override Interval Natural => Arc.AngleDomain;
        internal override Point3d Eval(double s) => EvalSub(s, Arc.PointAt);
        public override int Degree => 2;
        public override double GetLength() => Arc.Length;
        internal override BoundingBox BoxIn(Plane p)
        {
            // Extremes along each axis of p: the ends, plus the angles where that axis is tangent to the arc.
            var bb = BoundingBox.Empty;
            void Add(Point3d q) { p.RemapToPlaneSpace(q, out var l); bb.Union(l); }
            Add(PointAtStart); Add(PointAtEnd);
            var a = Arc; var dom = a.AngleDomain;
            foreach (var ax in new[] { p.XAxis, p.YAxis, p.ZAxis })
            {
                double th = Math.Atan2(ax * a.Plane.YAxis, ax * a.Plane.XAxis);
                for (int k = -2; k <= 3; k++)
                {
                    double t = th + k * Math.PI;
                    if (t >= dom.Min - 1e-12 && t <= dom.Max + 1e-12) Add(a.PointAt(t));
                }
            }
            return bb;
        }
        internal override IEnumerable<Point3d> BoxPoints() { var bb = BoxIn(Plane.WorldXY); return bb.IsValid ? new[] { bb.Min, bb.Max } : new Point3d[0]; }
        public override bool TryGetCircle(out Circle circle, double tolerance)
        {
            circle = new Circle(Arc.Plane, Arc.Radius);
            return IsCompleteCircle;
        }
        public override bool TryGetArc(out Arc arc, double tolerance) { arc = Arc; return !IsCompleteCircle; }
        public override bool Transform(Transform xf)
        {
            var a = Arc; var pl = a.Plane; var px = xf * pl.PointAt(a.Radius, 0);
            pl.Transform(xf); a.Plane = pl; a.Radius = pl.Origin.DistanceTo(px); Arc = a; return true;
        }
        /// <summary>Exact rational quadratic form, one span per quarter turn or less.</summary>
        public override NurbsCurve ToNurbsCurve()
        {
            var a = Arc; var dom = a.AngleDomain; int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(dom.Length) / (Math.PI / 2) - 1e-9));
            double step = dom.Length / n, half = step / 2, w = Math.Cos(half);
            var nc = new NurbsCurve(2, 2 * n + 1);
            for (int i = 0; i < n; i++)
            {
                double t0 = dom.T0 + i * step;
                nc.Points[2 * i] = new ControlPoint(a.PointAt(t0), 1);
                var mid = a.Plane.PointAt(a.Radius / w * Math.Cos(t0 + half), a.Radius / w * Math.Sin(t0 + half));
                nc.Points[2 * i + 1] = new ControlPoint(mid, w);
            }
            nc.Points[2 * n] = new ControlPoint(a.PointAt(dom.T1), 1);
            for (int i = 0; i <= n; i++) { nc.Knots[2 * i] = dom.T0 + i * step; nc.Knots[2 * i + 1] = dom.T0 + i * step; }
            return nc;
        }
    }

    public class PolyCurve : Curve
    {
        List<Curve> _segs = new List<Curve>();
        public int SegmentCount => _segs.Count;
        public Curve SegmentCurve(int i) => _segs[i];
        public Curve[] Explode() => _segs.Select(c => c.DuplicateCurve()).ToArray();
        public bool Append(Curve c) { if (c == null) return false; if (c is PolyCurve p) _segs.AddRange(p._segs.Select(x => x.DuplicateCurve())); else _segs.Add(c.DuplicateCurve()); return true; }
        public bool Append(Line l) => Append(new LineCurve(l));
        public bool Append(Arc a) => Append(new ArcCurve(a));
        /// <summary>
        /// Each segment takes a parameter span of exactly one in this stub. In RhinoCommon, a
        /// polycurve's domain chains the segments' own domains one after another.
        /// </summary>
        internal override Interval Natural => new Interval(0, Math.Max(1, _segs.Count));
        internal override Point3d Eval(double s) => EvalSub(s, x =>
        {
            if (_segs.Count == 0) return Point3d.Unset;
            int i = Math.Min(_segs.Count - 1, Math.Max(0, (int)Math.Floor(x)));
            return _segs[i].PointAt(_segs[i].Domain.ParameterAt(x - i));
        });
        internal override List<Point3d> Samples()
        {
            var res = new List<Point3d>(); var d = Domain; int n = Math.Max(1, _segs.Count);
            for (int i = 0; i < n; i++)
            {
                int k = (i < _segs.Count && _segs[i].TryGetPolyline(out var pl)) ? pl.Count - 1 : 64;
                for (int j = (i == 0 ? 0 : 1); j <= k; j++) res.Add(PointAt(d.ParameterAt((i + j / (double)k) / n)));
            }
            return res;
        }
        public override int Degree => _segs.Count == 0 ? 1 : _segs.Max(s => s.Degree);
        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = null;
            if (_segs.Count == 0 || !_segs.All(s => s.TryGetPolyline(out _))) return false;
            polyline = new Polyline(Samples()); return true;
        }
        public override bool Transform(Transform xf) { foreach (var s in _segs) s.Transform(xf); return true; }
        protected override void CopyFrom(GeometryBase s) { _segs = ((PolyCurve)s)._segs.Select(c => c.DuplicateCurve()).ToList(); }
    }

    public struct ControlPoint
    {
        public ControlPoint(Point3d location) { Location = location; Weight = 1; }
        public ControlPoint(Point3d location, double weight) { Location = location; Weight = weight; }
        public ControlPoint(double x, double y, double z) : this(new Point3d(x, y, z)) { }
        public Point3d Location { get; set; }
        public double Weight { get; set; }
    }

    public class NurbsCurvePointList : IEnumerable<ControlPoint>
    {
        internal ControlPoint[] P;
        internal NurbsCurvePointList(int n) { P = new ControlPoint[n]; }
        public int Count => P.Length;
        public ControlPoint this[int i] { get => P[i]; set => P[i] = value; }
        public bool SetPoint(int i, Point3d p) { P[i] = new ControlPoint(p, P[i].Weight == 0 ? 1 : P[i].Weight); return true; }
        public bool SetPoint(int i, Point3d p, double w) { P[i] = new ControlPoint(p, w); return true; }
        public IEnumerator<ControlPoint> GetEnumerator() => ((IEnumerable<ControlPoint>)P).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Knots without the two outer end knots: count = points + degree - 1.</summary>
    public class NurbsCurveKnotList : IEnumerable<double>
    {
        internal double[] K;
        internal NurbsCurveKnotList(int n) { K = new double[n]; }
        public int Count => K.Length;
        public double this[int i] { get => K[i]; set => K[i] = value; }
        public IEnumerator<double> GetEnumerator() => ((IEnumerable<double>)K).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class NurbsCurve : Curve
    {
        int _degree;
        public NurbsCurve(int degree, int pointCount)
        {
            _degree = degree; Points = new NurbsCurvePointList(pointCount); Knots = new NurbsCurveKnotList(pointCount + degree - 1);
            for (int i = 0; i < pointCount; i++) Points[i] = new ControlPoint(Point3d.Origin, 1);
        }
        public NurbsCurvePointList Points { get; private set; }
        public NurbsCurveKnotList Knots { get; private set; }
        public override int Degree => _degree;
        public int Order => _degree + 1;
        public bool IsRational => Points.Any(p => Math.Abs(p.Weight - 1) > 1e-12);
        /// <summary>Clamped curve with uniform knots 0..spans.</summary>
        public static NurbsCurve Create(bool periodic, int degree, IEnumerable<Point3d> points)
        {
            // The periodic argument is ignored, so the result is always a clamped open curve.
            // RhinoCommon builds a closed periodic curve when periodic is true.
            var pts = points.ToList();
            if (pts.Count < 2) return null;
            degree = Math.Max(1, Math.Min(degree, pts.Count - 1));
            var nc = new NurbsCurve(degree, pts.Count);
            for (int i = 0; i < pts.Count; i++) nc.Points[i] = new ControlPoint(pts[i], 1);
            int spans = pts.Count - degree;
            for (int i = 0; i < nc.Knots.Count; i++) nc.Knots[i] = Math.Max(0, Math.Min(spans, i - degree + 1));
            return nc;
        }
        internal static NurbsCurve FromPolyline(Polyline pl)
        {
            var nc = new NurbsCurve(1, pl.Count);
            for (int i = 0; i < pl.Count; i++) { nc.Points[i] = new ControlPoint(pl[i], 1); nc.Knots[i] = i; }
            return nc;
        }
        double[] FullKnots()
        {
            var k = Knots.K; var f = new double[k.Length + 2];
            f[0] = k[0]; Array.Copy(k, 0, f, 1, k.Length); f[f.Length - 1] = k[k.Length - 1];
            return f;
        }
        internal override Interval Natural => new Interval(Knots[_degree - 1], Knots[Points.Count - 1]);
        internal override int SampleCount => Math.Max(8, (Points.Count - _degree) * 32);
        internal override Point3d Eval(double s) => EvalSub(s, DeBoor);
        Point3d DeBoor(double t)
        {
            int p = _degree, n = Points.Count; var U = FullKnots();
            int k = p;
            while (k < n - 1 && t >= U[k + 1]) k++;
            var d = new double[p + 1, 4];
            for (int j = 0; j <= p; j++)
            {
                var cp = Points[j + k - p]; double w = cp.Weight;
                d[j, 0] = cp.Location.X * w; d[j, 1] = cp.Location.Y * w; d[j, 2] = cp.Location.Z * w; d[j, 3] = w;
            }
            for (int r = 1; r <= p; r++)
                for (int j = p; j >= r; j--)
                {
                    double den = U[j + 1 + k - r] - U[j + k - p];
                    double a = den == 0 ? 0 : (t - U[j + k - p]) / den;
                    for (int c = 0; c < 4; c++) d[j, c] = (1 - a) * d[j - 1, c] + a * d[j, c];
                }
            double ww = d[p, 3] == 0 ? 1 : d[p, 3];
            return new Point3d(d[p, 0] / ww, d[p, 1] / ww, d[p, 2] / ww);
        }
        internal override IEnumerable<Point3d> BoxPoints() => Samples();
        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = null;
            if (_degree != 1) return false;
            polyline = new Polyline(); var d = Domain; var nat = Natural;
            // Vertices at the interior knots, in the current direction.
            var ts = new List<double>();
            for (int i = 0; i < Points.Count; i++) ts.Add(Knots[i]);
            foreach (var tk in ts.Distinct())
            {
                double u = nat.Length == 0 ? 0 : (tk - nat.T0) / nat.Length;
                var p = PointAt(d.ParameterAt(u));
                if (polyline.Count == 0 || polyline[polyline.Count - 1].DistanceTo(p) > 0) polyline.Add(p);
            }
            if (PointAtStart.DistanceTo(polyline[0]) > 1e-9) polyline.Reverse();
            return polyline.Count >= 2;
        }
        public override bool Transform(Transform xf)
        {
            for (int i = 0; i < Points.Count; i++) Points[i] = new ControlPoint(xf * Points[i].Location, Points[i].Weight);
            return true;
        }
        public override NurbsCurve ToNurbsCurve() => (NurbsCurve)Duplicate();
        protected override void CopyFrom(GeometryBase s)
        {
            var o = (NurbsCurve)s;
            Points = new NurbsCurvePointList(o.Points.Count); Array.Copy(o.Points.P, Points.P, o.Points.Count);
            Knots = new NurbsCurveKnotList(o.Knots.Count); Array.Copy(o.Knots.K, Knots.K, o.Knots.Count);
        }
    }
}
