// Stand-in for RhinoCommon's solid and mesh geometry (Rhino.Geometry: Surface, PlaneSurface, Brep with faces/edges/
// vertices, Extrusion, Mesh, SubD, block references, text, mass properties; Rhino.Geometry.Collections lists;
// Rhino.Geometry.Intersect.Intersection): Breps are polyhedra of planar faces (boxes, planar and extruded shapes),
// with real areas, volumes, topology and ray/box tests, written from the project's callers.
using Rhino.DocObjects;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public abstract class Surface : GeometryBase
    {
        public override ObjectType ObjectType => ObjectType.Surface;
        public abstract Brep ToBrep();
        public abstract Interval Domain(int direction);
        public abstract Point3d PointAt(double u, double v);
        /// <summary>
        /// Ignores u and v and gives the Z axis from TryGetPlane, so the whole surface has one
        /// normal. RhinoCommon evaluates the normal at the given parameters, which differs on
        /// curved surfaces.
        /// </summary>
        public virtual Vector3d NormalAt(double u, double v) { TryGetPlane(out var p); return p.ZAxis; }
        public virtual bool IsPlanar() => true;
        public virtual bool IsPlanar(double tolerance) => IsPlanar();
        public abstract bool TryGetPlane(out Plane plane);
        public bool TryGetPlane(out Plane plane, double tolerance) { bool ok = TryGetPlane(out plane); return ok && IsPlanar(tolerance); }
    }

    public class PlaneSurface : Surface
    {
        public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents) { Plane = plane; X = xExtents; Y = yExtents; }
        public Plane Plane { get; private set; }
        Interval X, Y;
        public override Interval Domain(int direction) => direction == 0 ? X : Y;
        public override Point3d PointAt(double u, double v) => Plane.PointAt(u, v);
        public override bool TryGetPlane(out Plane plane) { plane = Plane; return true; }
        internal override IEnumerable<Point3d> BoxPoints() => Corners();
        Point3d[] Corners() => new[] { Plane.PointAt(X.T0, Y.T0), Plane.PointAt(X.T1, Y.T0), Plane.PointAt(X.T1, Y.T1), Plane.PointAt(X.T0, Y.T1) };
        public override Brep ToBrep() => Brep.FromPolygons(new[] { Corners().ToList() }, RhinoMath.ZeroTolerance);
        public override bool Transform(Transform xf) { var p = Plane; var px = xf * Plane.PointAt(X.T1, 0); var py = xf * Plane.PointAt(0, Y.T1); p.Transform(xf); Plane = p; X = new Interval(X.T0, X.T0 + p.Origin.DistanceTo(px) * Math.Sign(X.T1)); Y = new Interval(Y.T0, Y.T0 + p.Origin.DistanceTo(py) * Math.Sign(Y.T1)); return true; }
        protected override void CopyFrom(GeometryBase s) { }
    }

    public enum EdgeAdjacency { None = 0, Naked = 1, Interior = 2, NonManifold = 3 }

    public class BrepVertex : Point
    {
        internal BrepVertex(Brep b, int i) : base(b.V[i]) { _b = b; VertexIndex = i; }
        readonly Brep _b;
        public int VertexIndex { get; }
        public new Point3d Location => _b.V[VertexIndex];
        public int[] EdgeIndices() => Enumerable.Range(0, _b.E.Count).Where(e => _b.E[e].a == VertexIndex || _b.E[e].b == VertexIndex).ToArray();
    }

    /// <summary>A straight edge between two vertices of the polyhedron.</summary>
    public class BrepEdge : Curve
    {
        readonly Brep _b;
        internal BrepEdge(Brep b, int i) { _b = b; EdgeIndex = i; }
        public int EdgeIndex { get; }
        public Brep Brep => _b;
        Point3d A => _b.V[_b.E[EdgeIndex].a];
        Point3d B => _b.V[_b.E[EdgeIndex].b];
        internal override Interval Natural => new Interval(0, Math.Max(A.DistanceTo(B), 1e-300));
        internal override Point3d Eval(double s) => EvalSub(s, x => new Line(A, B).PointAt(x / Natural.T1));
        public override int Degree => 1;
        internal override List<Point3d> Samples() => new List<Point3d> { PointAtStart, PointAtEnd };
        public override double GetLength() => PointAtStart.DistanceTo(PointAtEnd);
        public override bool TryGetPolyline(out Polyline polyline) { polyline = new Polyline { PointAtStart, PointAtEnd }; return true; }
        public int[] AdjacentFaces() => _b.E[EdgeIndex].faces.ToArray();
        public EdgeAdjacency Valence => _b.E[EdgeIndex].faces.Count switch { 0 => EdgeAdjacency.None, 1 => EdgeAdjacency.Naked, 2 => EdgeAdjacency.Interior, _ => EdgeAdjacency.NonManifold };
        public BrepVertex StartVertex => _b.Vertices[_b.E[EdgeIndex].a];
        public BrepVertex EndVertex => _b.Vertices[_b.E[EdgeIndex].b];
        public Curve EdgeCurve => new LineCurve(A, B);
        public override bool Transform(Transform xf) => false;
    }

    /// <summary>A planar polygon face; its loop runs counter-clockwise about the outward normal.</summary>
    public class BrepFace : Surface
    {
        readonly Brep _b;
        internal BrepFace(Brep b, int i) { _b = b; FaceIndex = i; }
        public int FaceIndex { get; }
        public Brep Brep => _b;
        internal List<Point3d> Loop => _b.F[FaceIndex].Select(i => _b.V[i]).ToList();
        /// <summary>
        /// Always false in this stub, since each face's plane is built from its own loop. In
        /// RhinoCommon it reports whether the face is reversed against its underlying surface,
        /// which can be true.
        /// </summary>
        public bool OrientationIsReversed => false;
        public override bool TryGetPlane(out Plane plane) { plane = Brep.PlaneOf(Loop); return plane.IsValid; }
        public override bool IsPlanar(double tolerance) { if (!TryGetPlane(out var p)) return false; return Loop.All(q => Math.Abs(p.DistanceTo(q)) <= tolerance); }
        public override bool IsPlanar() => IsPlanar(RhinoMath.ZeroTolerance * 1000);
        public override Interval Domain(int direction)
        {
            TryGetPlane(out var p); var vals = Loop.Select(q => { p.ClosestParameter(q, out var u, out var v); return direction == 0 ? u : v; }).ToList();
            return new Interval(vals.Min(), vals.Max());
        }
        public override Point3d PointAt(double u, double v) { TryGetPlane(out var p); return p.PointAt(u, v); }
        public int[] AdjacentEdges()
        {
            var f = _b.F[FaceIndex]; var res = new List<int>();
            for (int k = 0; k < f.Length; k++) { int e = _b.EdgeOf(f[k], f[(k + 1) % f.Length]); if (e >= 0 && !res.Contains(e)) res.Add(e); }
            return res.ToArray();
        }
        public int[] AdjacentFaces() => AdjacentEdges().SelectMany(e => _b.E[e].faces).Where(x => x != FaceIndex).Distinct().ToArray();
        public Brep DuplicateFace(bool duplicateMeshes) => Brep.FromPolygons(new[] { Loop }, RhinoMath.ZeroTolerance);
        public override Brep ToBrep() => DuplicateFace(false);
        internal override IEnumerable<Point3d> BoxPoints() => Loop;
        public override bool Transform(Transform xf) => false;
        protected override void CopyFrom(GeometryBase s) { }
    }

    public class Brep : GeometryBase
    {
        internal List<Point3d> V = new List<Point3d>();
        internal List<int[]> F = new List<int[]>();
        internal List<(int a, int b, List<int> faces)> E = new List<(int, int, List<int>)>();
        public Brep() { Faces = new BrepFaceList(this); Edges = new BrepEdgeList(this); Vertices = new BrepVertexList(this); }
        public BrepFaceList Faces { get; private set; }
        public BrepEdgeList Edges { get; private set; }
        public BrepVertexList Vertices { get; private set; }
        public override ObjectType ObjectType => ObjectType.Brep;
        public bool IsSolid => F.Count > 0 && E.All(e => e.faces.Count == 2);
        public bool IsManifold => E.All(e => e.faces.Count <= 2);
        public bool IsSurface => F.Count == 1;
        /// <summary>
        /// Only checks that there is at least one face. RhinoCommon's IsValid runs full topology
        /// and geometry checks on the Brep.
        /// </summary>
        public override bool IsValid => F.Count > 0;
        Dictionary<(int, int), int> _edgeIndex;
        internal int EdgeOf(int a, int b)
        {
            if (_edgeIndex == null || _edgeIndex.Count != E.Count) { _edgeIndex = new Dictionary<(int, int), int>(); for (int i = 0; i < E.Count; i++) _edgeIndex[(Math.Min(E[i].a, E[i].b), Math.Max(E[i].a, E[i].b))] = i; }
            return _edgeIndex.TryGetValue((Math.Min(a, b), Math.Max(a, b)), out var k) ? k : -1;
        }

        /// <summary>Builds a polyhedron from polygon loops, welding vertices closer than the tolerance.</summary>
        internal static Brep FromPolygons(IEnumerable<List<Point3d>> polys, double tolerance)
        {
            var b = new Brep();
            // Vertices weld on a grid of the tolerance's size.
            var grid = new Dictionary<(long, long, long), int>();
            double cell = Math.Max(tolerance, 1e-12);
            int Vid(Point3d p)
            {
                var key = ((long)Math.Round(p.X / cell), (long)Math.Round(p.Y / cell), (long)Math.Round(p.Z / cell));
                if (grid.TryGetValue(key, out var i)) return i;
                b.V.Add(p); return grid[key] = b.V.Count - 1;
            }
            foreach (var poly in polys)
            {
                var ids = new List<int>();
                foreach (var p in poly) { int id = Vid(p); if (ids.Count == 0 || ids[ids.Count - 1] != id) ids.Add(id); }
                if (ids.Count > 1 && ids[0] == ids[ids.Count - 1]) ids.RemoveAt(ids.Count - 1);
                if (ids.Count < 3) continue;
                int fi = b.F.Count; b.F.Add(ids.ToArray());
                for (int k = 0; k < ids.Count; k++)
                {
                    int e = b.EdgeOf(ids[k], ids[(k + 1) % ids.Count]);
                    if (e < 0) { int a0 = ids[k], b0 = ids[(k + 1) % ids.Count]; b.E.Add((a0, b0, new List<int>())); e = b.E.Count - 1; b._edgeIndex[(Math.Min(a0, b0), Math.Max(a0, b0))] = e; }
                    b.E[e].faces.Add(fi);
                }
            }
            return b.F.Count == 0 ? null : b;
        }
        /// <summary>Plane of a planar loop: origin at the first vertex, X along the first edge, Z by Newell's normal.</summary>
        internal static Plane PlaneOf(List<Point3d> loop)
        {
            var n = Newell(loop);
            if (n.Length < 1e-300 || loop.Count < 3) return Plane.Unset;
            var x = loop[1] - loop[0];
            return new Plane(loop[0], x, Vector3d.CrossProduct(n, x));
        }
        internal static Vector3d Newell(List<Point3d> loop)
        {
            var n = new Vector3d();
            for (int i = 0; i < loop.Count; i++)
            {
                var a = loop[i]; var c = loop[(i + 1) % loop.Count];
                n += new Vector3d((a.Y - c.Y) * (a.Z + c.Z), (a.Z - c.Z) * (a.X + c.X), (a.X - c.X) * (a.Y + c.Y));
            }
            return n;
        }
        internal double FaceArea(int i) => Newell(F[i].Select(k => V[k]).ToList()).Length / 2;
        internal double SignedVolume()
        {
            double v = 0;
            foreach (var f in F)
                for (int k = 1; k + 1 < f.Length; k++)
                {
                    var a = new Vector3d(V[f[0]]); var b = new Vector3d(V[f[k]]); var c = new Vector3d(V[f[k + 1]]);
                    v += a * Vector3d.CrossProduct(b, c) / 6;
                }
            return v;
        }
        public double GetArea() => Enumerable.Range(0, F.Count).Sum(FaceArea);
        public double GetVolume() => IsSolid ? Math.Abs(SignedVolume()) : 0;

        public static Brep CreateFromBox(BoundingBox box) => box.IsValid ? FromCorners(box.GetCorners()) : null;
        public static Brep CreateFromBox(Box box) => box.IsValid ? FromCorners(box.GetCorners()) : null;
        public static Brep CreateFromBox(IEnumerable<Point3d> corners) { var c = corners?.ToArray(); return c != null && c.Length == 8 ? FromCorners(c) : null; }
        static Brep FromCorners(Point3d[] c)
        {
            int[][] faces = { new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 } };
            var b = FromPolygons(faces.Select(f => f.Select(i => c[i]).ToList()), RhinoMath.ZeroTolerance);
            // Corner points given in the opposite handedness give inward loops: flip them.
            if (b != null && b.SignedVolume() < 0) b.Flip();
            return b;
        }
        public void Flip() { for (int i = 0; i < F.Count; i++) F[i] = Enumerable.Reverse(F[i]).ToArray(); }
        public static Brep CreateFromCornerPoints(Point3d a, Point3d b, Point3d c, double tolerance) => FromPolygons(new[] { new List<Point3d> { a, b, c } }, tolerance);
        /// <summary>
        /// Builds one flat polygon face from the four points, so four points off one plane give a
        /// non-planar polygon face. RhinoCommon instead builds a bilinear surface through the
        /// corners.
        /// </summary>
        public static Brep CreateFromCornerPoints(Point3d a, Point3d b, Point3d c, Point3d d, double tolerance) => FromPolygons(new[] { new List<Point3d> { a, b, c, d } }, tolerance);
        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance)
        {
            if (inputLoop == null || !inputLoop.IsClosed || !inputLoop.IsPlanar(Math.Max(tolerance, 1e-9))) return null;
            // The face is the polygon through the points Vertices() returns, so its edges are
            // straight. RhinoCommon keeps the curve itself as the face's trimming boundary, so
            // arcs stay curved.
            var b = FromPolygons(new[] { inputLoop.Vertices().ToList() }, tolerance);
            return b == null ? null : new[] { b };
        }
        /// <summary>
        /// trimmedTriangles is ignored here. In RhinoCommon it chooses whether triangles become
        /// trimmed planar faces. Each mesh face becomes one planar polygon face, welded to its
        /// neighbours at shared vertices.
        /// </summary>
        public static Brep CreateFromMesh(Mesh mesh, bool trimmedTriangles)
            => FromPolygons(mesh.Faces.Select(f => (f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C }).Select(i => (Point3d)mesh.Vertices[i]).ToList()), RhinoMath.ZeroTolerance);
        public static Brep[] JoinBreps(IEnumerable<Brep> breps, double tolerance)
        {
            // All faces of all input Breps go into one Brep, even when the inputs do not touch.
            // RhinoCommon returns one Brep per group of pieces that actually join.
            var all = FromPolygons(breps.Where(x => x != null).SelectMany(x => x.F.Select(f => f.Select(i => x.V[i]).ToList())), tolerance);
            return all == null ? new Brep[0] : new[] { all };
        }
        public Brep DuplicateBrep() => (Brep)Duplicate();
        public Curve[] DuplicateEdgeCurves() => Edges.Select(e => (Curve)e.EdgeCurve).ToArray();
        /// <summary>
        /// outer and inner are ignored, so every naked edge is returned. RhinoCommon uses them to
        /// pick the edges of outer or inner boundary loops.
        /// </summary>
        public Curve[] DuplicateNakedEdgeCurves(bool outer, bool inner) => Edges.Where(e => e.Valence == EdgeAdjacency.Naked).Select(e => (Curve)e.EdgeCurve).ToArray();
        internal override IEnumerable<Point3d> BoxPoints() => V;
        public override bool Transform(Transform xf) { for (int i = 0; i < V.Count; i++) V[i] = xf * V[i]; if (xf.M00 * (xf.M11 * xf.M22 - xf.M12 * xf.M21) - xf.M01 * (xf.M10 * xf.M22 - xf.M12 * xf.M20) + xf.M02 * (xf.M10 * xf.M21 - xf.M11 * xf.M20) < 0) Flip(); return true; }
        protected override void CopyFrom(GeometryBase s)
        {
            var o = (Brep)s;
            V = new List<Point3d>(o.V); F = o.F.Select(f => (int[])f.Clone()).ToList(); E = o.E.Select(e => (e.a, e.b, new List<int>(e.faces))).ToList();
            Faces = new BrepFaceList(this); Edges = new BrepEdgeList(this); Vertices = new BrepVertexList(this);
        }
    }

    /// <summary>A planar profile swept straight along a vector, optionally capped.</summary>
    public class Extrusion : Surface
    {
        List<Point3d> _profile; Vector3d _path; bool _cap; bool _closed;
        public static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            if (planarCurve == null || !planarCurve.TryGetPlane(out var pl)) return null;
            // The profile is the polygon through the points Vertices() returns, so a curved
            // profile gives flat side faces. RhinoCommon extrudes the curve itself.
            var pts = planarCurve.Vertices().ToList();
            if (pts.Count < 2) return null;
            bool closed = planarCurve.IsClosed;
            if (closed && pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) < 1e-12) pts.RemoveAt(pts.Count - 1);
            return new Extrusion { _profile = pts, _path = pl.ZAxis * height, _cap = cap && closed, _closed = closed };
        }
        public Vector3d PathTangent { get { var v = _path; v.Unitize(); return v; } }
        public Point3d PathStart => Point3d.Origin + new Vector3d(_profile[0]);
        public Point3d PathEnd => PathStart + _path;
        public bool IsSolid => _cap && _closed;
        public bool IsCappedAtTop => _cap;
        public bool IsCappedAtBottom => _cap;
        public override ObjectType ObjectType => ObjectType.Extrusion;
        public override Brep ToBrep() => ToBrep(false);
        public Brep ToBrep(bool splitKinkyFaces)
        {
            var polys = new List<List<Point3d>>(); int n = _profile.Count;
            int segs = _closed ? n : n - 1;
            // Side faces run so that a counter-clockwise profile (about the path) gets outward normals.
            for (int i = 0; i < segs; i++) { var a = _profile[i]; var c = _profile[(i + 1) % n]; polys.Add(new List<Point3d> { a, c, c + _path, a + _path }); }
            if (_cap) { polys.Add(Enumerable.Reverse(_profile).ToList()); polys.Add(_profile.Select(p => p + _path).ToList()); }
            var b = Brep.FromPolygons(polys, RhinoMath.ZeroTolerance);
            if (b != null && _cap && b.SignedVolume() < 0) b.Flip();
            return b;
        }
        public override Interval Domain(int direction) => direction == 0 ? new Interval(0, _profile.Count - 1) : new Interval(0, _path.Length);
        public override Point3d PointAt(double u, double v) { var pl = new Polyline(_profile); var p = _path; p.Unitize(); return pl.PointAt(u) + p * v; }
        public override bool TryGetPlane(out Plane plane) { var b = ToBrep(); plane = Plane.Unset; return b != null && b.Faces.Count == 1 && b.Faces[0].TryGetPlane(out plane); }
        public override bool IsPlanar() => TryGetPlane(out _);
        internal override IEnumerable<Point3d> BoxPoints() => _profile.Concat(_profile.Select(p => p + _path));
        public override bool Transform(Transform xf) { var s = xf * _profile[0]; var e = xf * (_profile[0] + _path); _profile = _profile.Select(p => xf * p).ToList(); _path = e - s; return true; }
        protected override void CopyFrom(GeometryBase s) { _profile = new List<Point3d>(((Extrusion)s)._profile); }
    }

    public struct MeshFace
    {
        public MeshFace(int a, int b, int c) { A = a; B = b; C = c; D = c; }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        public int D { get; set; }
        public bool IsTriangle => C == D;
        public bool IsQuad => C != D;
        internal int[] Ids => IsQuad ? new[] { A, B, C, D } : new[] { A, B, C };
    }

    public class MeshingParameters
    {
        /// <summary>
        /// All four presets are the same empty object, and CreateFromBrep ignores them, so the
        /// preset does not change the mesh. In RhinoCommon the presets set different densities.
        /// </summary>
        public static MeshingParameters FastRenderMesh => new MeshingParameters();
        public static MeshingParameters Default => new MeshingParameters();
        public static MeshingParameters QualityRenderMesh => new MeshingParameters();
        public static MeshingParameters Minimal => new MeshingParameters();
    }

    public class Mesh : GeometryBase
    {
        public Mesh() { Vertices = new MeshVertexList(); Faces = new MeshFaceList(); Normals = new MeshVertexNormalList(this); }
        public MeshVertexList Vertices { get; private set; }
        public MeshFaceList Faces { get; private set; }
        public MeshVertexNormalList Normals { get; private set; }
        public override ObjectType ObjectType => ObjectType.Mesh;
        public override bool IsValid => Faces.Count > 0 && Faces.All(f => f.Ids.All(i => i >= 0 && i < Vertices.Count));
        Dictionary<(int, int), int> EdgeUse()
        {
            var use = new Dictionary<(int, int), int>();
            foreach (var f in Faces) { var ids = f.Ids; for (int k = 0; k < ids.Length; k++) { int a = ids[k], b = ids[(k + 1) % ids.Length]; var key = (Math.Min(a, b), Math.Max(a, b)); use[key] = use.TryGetValue(key, out var n) ? n + 1 : 1; } }
            return use;
        }
        public bool IsClosed => Faces.Count > 0 && EdgeUse().Values.All(n => n == 2);
        /// <summary>Naked edges (used by one face) chained into polylines; null when there are none.</summary>
        public Polyline[] GetNakedEdges()
        {
            var naked = EdgeUse().Where(kv => kv.Value == 1).Select(kv => kv.Key).ToList();
            if (naked.Count == 0) return null;
            var res = new List<Polyline>();
            while (naked.Count > 0)
            {
                var (a, b) = naked[0]; naked.RemoveAt(0);
                var chain = new List<int> { a, b };
                for (bool grew = true; grew;)
                {
                    grew = false;
                    for (int i = 0; i < naked.Count; i++)
                    {
                        var (x, y) = naked[i]; int end = chain[chain.Count - 1];
                        if (x == end) chain.Add(y); else if (y == end) chain.Add(x); else continue;
                        naked.RemoveAt(i); grew = true; break;
                    }
                }
                res.Add(new Polyline(chain.Select(i => (Point3d)Vertices[i])));
            }
            return res.ToArray();
        }
        public void Append(Mesh other)
        {
            if (other == null) return;
            int off = Vertices.Count;
            foreach (var v in other.Vertices) Vertices.Add(v);
            foreach (var f in other.Faces) Faces.AddFace(f.IsQuad ? new MeshFace(f.A + off, f.B + off, f.C + off, f.D + off) : new MeshFace(f.A + off, f.B + off, f.C + off));
        }
        public void Append(IEnumerable<Mesh> meshes) { foreach (var m in meshes) Append(m); }
        public double Area() => Faces.Sum(f => Brep.Newell(f.Ids.Select(i => (Point3d)Vertices[i]).ToList()).Length / 2);
        internal double SignedVolume()
        {
            double v = 0;
            foreach (var f in Faces)
            {
                var ids = f.Ids;
                for (int k = 1; k + 1 < ids.Length; k++)
                    v += new Vector3d(Vertices[ids[0]]) * Vector3d.CrossProduct(new Vector3d(Vertices[ids[k]]), new Vector3d(Vertices[ids[k + 1]])) / 6;
            }
            return v;
        }
        public double Volume() => IsClosed ? Math.Abs(SignedVolume()) : 0;
        /// <summary>One mesh per Brep face: each planar loop triangulated by ear clipping in its plane.</summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            // meshingParameters is ignored. Each face gives exactly its loop's vertices, as one
            // quad for a convex four-sided face and as triangles otherwise. RhinoCommon refines
            // the mesh according to the parameters.
            if (brep == null) return null;
            var res = new List<Mesh>();
            foreach (var face in brep.Faces)
            {
                var loop = face.Loop; var m = new Mesh();
                foreach (var p in loop) m.Vertices.Add(p);
                if (loop.Count == 4 && Convex(loop)) m.Faces.AddFace(0, 1, 2, 3);
                else foreach (var t in Ears(loop)) m.Faces.AddFace(t.Item1, t.Item2, t.Item3);
                res.Add(m);
            }
            return res.ToArray();
        }
        public static Mesh CreateFromBox(BoundingBox box, int xCount, int yCount, int zCount) => CreateFromBox(new Box(box), xCount, yCount, zCount);
        /// <summary>
        /// xCount, yCount and zCount are ignored, and each side of the box is one quad. RhinoCommon
        /// splits each side into the given number of faces per direction.
        /// </summary>
        public static Mesh CreateFromBox(Box box, int xCount, int yCount, int zCount) { var m = new Mesh(); m.Append(CreateFromBrep(Brep.CreateFromBox(box), MeshingParameters.Default)); return m; }
        /// <summary>
        /// Returns a copy of the control net and ignores displayDensity. RhinoCommon subdivides
        /// toward the SubD's limit surface at the given density.
        /// </summary>
        public static Mesh CreateFromSubD(SubD subd, int displayDensity) => (Mesh)subd?.ControlNet?.Duplicate();
        static bool Convex(List<Point3d> l)
        {
            var n = Brep.Newell(l); int sgn = 0;
            for (int i = 0; i < l.Count; i++)
            {
                var c = Vector3d.CrossProduct(l[(i + 1) % l.Count] - l[i], l[(i + 2) % l.Count] - l[(i + 1) % l.Count]) * n;
                int s = Math.Sign(c); if (s == 0) continue; if (sgn == 0) sgn = s; else if (s != sgn) return false;
            }
            return true;
        }
        static List<(int, int, int)> Ears(List<Point3d> loop)
        {
            var pl = Brep.PlaneOf(loop); var uv = loop.Select(p => { pl.ClosestParameter(p, out var u, out var v); return (u, v); }).ToList();
            var idx = Enumerable.Range(0, loop.Count).ToList(); var tris = new List<(int, int, int)>();
            double Cross((double u, double v) a, (double u, double v) b, (double u, double v) c) => (b.u - a.u) * (c.v - a.v) - (b.v - a.v) * (c.u - a.u);
            int guard = 0;
            while (idx.Count > 3 && guard++ < 10000)
            {
                bool cut = false;
                for (int i = 0; i < idx.Count; i++)
                {
                    int a = idx[(i + idx.Count - 1) % idx.Count], b = idx[i], c = idx[(i + 1) % idx.Count];
                    if (Cross(uv[a], uv[b], uv[c]) <= 0) continue;
                    bool inside = idx.Any(k => k != a && k != b && k != c && Cross(uv[a], uv[b], uv[k]) > 0 && Cross(uv[b], uv[c], uv[k]) > 0 && Cross(uv[c], uv[a], uv[k]) > 0);
                    if (inside) continue;
                    tris.Add((a, b, c)); idx.RemoveAt(i); cut = true; break;
                }
                if (!cut) break;
            }
            for (int k = 1; k + 1 < idx.Count; k++) tris.Add((idx[0], idx[k], idx[k + 1]));
            return tris;
        }
        internal override IEnumerable<Point3d> BoxPoints() => Vertices.Select(v => (Point3d)v);
        public override bool Transform(Transform xf) { for (int i = 0; i < Vertices.Count; i++) Vertices[i] = (Point3f)(xf * (Point3d)Vertices[i]); return true; }
        protected override void CopyFrom(GeometryBase s)
        {
            var o = (Mesh)s;
            Vertices = new MeshVertexList(); foreach (var v in o.Vertices) Vertices.Add(v);
            Faces = new MeshFaceList(); foreach (var f in o.Faces) Faces.AddFace(f);
            Normals = new MeshVertexNormalList(this);
        }
    }

    /// <summary>A subdivision object, held by its control net.</summary>
    public class SubD : GeometryBase
    {
        internal Mesh ControlNet;
        public static SubD CreateFromMesh(Mesh mesh) => mesh == null ? null : new SubD { ControlNet = (Mesh)mesh.Duplicate() };
        public override ObjectType ObjectType => ObjectType.SubD;
        internal override IEnumerable<Point3d> BoxPoints() => ControlNet?.Vertices.Select(v => (Point3d)v) ?? Enumerable.Empty<Point3d>();
        public override bool Transform(Transform xf) => ControlNet?.Transform(xf) ?? false;
        protected override void CopyFrom(GeometryBase s) { ControlNet = (Mesh)((SubD)s).ControlNet?.Duplicate(); }
    }

    public class InstanceReferenceGeometry : GeometryBase
    {
        public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform) { ParentIdefId = instanceDefinitionId; Xform = transform; }
        public Guid ParentIdefId { get; }
        public Transform Xform { get; private set; }
        public override ObjectType ObjectType => ObjectType.InstanceReference;
        /// <summary>The definition's geometry, placed by the instance transform (definitions of the active document).</summary>
        internal override IEnumerable<Point3d> BoxPoints()
        {
            var def = RhinoDoc.ActiveDoc?.InstanceDefinitions.FindId(ParentIdefId);
            if (def == null) return new[] { Xform * Point3d.Origin };
            return def.Geometry.SelectMany(g => g.BoxPoints()).Select(p => Xform * p).ToList();
        }
        public override bool Transform(Transform xf) { Xform = xf * Xform; return true; }
        protected override void CopyFrom(GeometryBase s) { }
    }

    public abstract class AnnotationBase : GeometryBase
    {
        public Plane Plane { get; set; } = Plane.WorldXY;
        public string PlainText { get => Text; set => Text = value; }
        public string Text { get; set; } = "";
        public double TextHeight { get; set; } = 1;
        public override ObjectType ObjectType => ObjectType.Annotation;
        /// <summary>Approximate text extents: 0.6 of the height per character, one height per line.</summary>
        internal override IEnumerable<Point3d> BoxPoints()
        {
            var lines = (Text ?? "").Split('\n'); double w = Math.Max(1, lines.Max(l => l.Length)) * 0.6 * TextHeight, h = lines.Length * TextHeight;
            return new[] { Plane.PointAt(0, 0), Plane.PointAt(w, 0), Plane.PointAt(w, h), Plane.PointAt(0, h) };
        }
        public override bool Transform(Transform xf) { var p = Plane; p.Transform(xf); Plane = p; return true; }
        protected override void CopyFrom(GeometryBase s) { }
    }

    public class TextEntity : AnnotationBase
    {
        public TextEntity() { }
        public static TextEntity Create(string text, Plane plane, double height) => new TextEntity { Text = text, Plane = plane, TextHeight = height };
    }

    public class TextDot : GeometryBase
    {
        public TextDot(string text, Point3d location) { Text = text; Point = location; }
        public string Text { get; set; }
        public Point3d Point { get; set; }
        public override ObjectType ObjectType => ObjectType.TextDot;
        internal override IEnumerable<Point3d> BoxPoints() { yield return Point; }
        public override bool Transform(Transform xf) { Point = xf * Point; return true; }
        protected override void CopyFrom(GeometryBase s) { }
    }

    /// <summary>A hatch held by its outer boundary.</summary>
    public class Hatch : GeometryBase
    {
        internal Curve Boundary;
        /// <summary>
        /// hatchPatternIndex, rotationRadians and scale are ignored; only a copy of the boundary is
        /// kept. RhinoCommon stores the pattern, its rotation and its scale in the hatch.
        /// </summary>
        public static Hatch[] Create(Curve curve, int hatchPatternIndex, double rotationRadians, double scale, double tolerance)
            => curve != null && curve.IsClosed && curve.IsPlanar(Math.Max(tolerance, 1e-9)) ? new[] { new Hatch { Boundary = curve.DuplicateCurve() } } : new Hatch[0];
        public override ObjectType ObjectType => ObjectType.Hatch;
        internal override IEnumerable<Point3d> BoxPoints() => Boundary?.BoxPoints() ?? Enumerable.Empty<Point3d>();
        public override bool Transform(Transform xf) => Boundary?.Transform(xf) ?? false;
        protected override void CopyFrom(GeometryBase s) { Boundary = ((Hatch)s).Boundary?.DuplicateCurve(); }
    }

    public class AreaMassProperties
    {
        public double Area { get; private set; }
        public Point3d Centroid { get; private set; }
        static AreaMassProperties Of(IEnumerable<List<Point3d>> loops)
        {
            double a = 0; var c = new Vector3d();
            foreach (var l in loops)
            {
                var n = Brep.Newell(l); double la = n.Length / 2; if (la <= 0) continue; n.Unitize();
                for (int k = 1; k + 1 < l.Count; k++)
                {
                    double ta = Vector3d.CrossProduct(l[k] - l[0], l[k + 1] - l[0]) * n / 2;
                    c += (new Vector3d(l[0]) + new Vector3d(l[k]) + new Vector3d(l[k + 1])) / 3 * ta;
                }
                a += la;
            }
            return a <= 0 ? null : new AreaMassProperties { Area = a, Centroid = new Point3d(c / a) };
        }
        public static AreaMassProperties Compute(Brep brep) => brep == null ? null : Of(brep.Faces.Select(f => f.Loop));
        public static AreaMassProperties Compute(Surface surface) => surface is BrepFace f ? Of(new[] { f.Loop }) : Compute(surface?.ToBrep());
        public static AreaMassProperties Compute(Mesh mesh) => mesh == null ? null : Of(mesh.Faces.Select(f => f.Ids.Select(i => (Point3d)mesh.Vertices[i]).ToList()));
        public static AreaMassProperties Compute(Curve closedPlanarCurve)
        {
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed || !closedPlanarCurve.IsPlanar()) return null;
            if (closedPlanarCurve is ArcCurve arc && arc.IsCompleteCircle) return new AreaMassProperties { Area = Math.PI * arc.Radius * arc.Radius, Centroid = arc.Arc.Center };
            // Except for a complete circle, area and centroid come from the polygon through the
            // points Vertices() returns, so curved spans count as straight. RhinoCommon integrates
            // over the curve itself.
            return Of(new[] { closedPlanarCurve.Vertices().ToList() });
        }
        public static AreaMassProperties Compute(Hatch hatch) => Compute(hatch?.Boundary);
    }

    public class VolumeMassProperties
    {
        public double Volume { get; private set; }
        public Point3d Centroid { get; private set; }
        static VolumeMassProperties Of(IEnumerable<int[]> faces, Func<int, Point3d> v)
        {
            double vol = 0; var c = new Vector3d();
            foreach (var f in faces)
                for (int k = 1; k + 1 < f.Length; k++)
                {
                    Vector3d a = new Vector3d(v(f[0])), b = new Vector3d(v(f[k])), d = new Vector3d(v(f[k + 1]));
                    double tv = a * Vector3d.CrossProduct(b, d) / 6; vol += tv; c += (a + b + d) / 4 * tv;
                }
            if (vol == 0) return null;
            return new VolumeMassProperties { Volume = Math.Abs(vol), Centroid = new Point3d(c / vol) };
        }
        public static VolumeMassProperties Compute(Brep brep) => brep == null || !brep.IsSolid ? null : Of(brep.F, i => brep.V[i]);
        public static VolumeMassProperties Compute(Mesh mesh) => mesh == null || !mesh.IsClosed ? null : Of(mesh.Faces.Select(f => f.Ids), i => mesh.Vertices[i]);
        public static VolumeMassProperties Compute(Extrusion extrusion) => Compute(extrusion?.ToBrep());
    }
}

namespace Rhino.Geometry.Collections
{
    public class BrepFaceList : IEnumerable<BrepFace>
    {
        readonly Brep _b; internal BrepFaceList(Brep b) { _b = b; }
        public int Count => _b.F.Count;
        public BrepFace this[int i] => i >= 0 && i < Count ? new BrepFace(_b, i) : throw new IndexOutOfRangeException();
        public IEnumerator<BrepFace> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class BrepEdgeList : IEnumerable<BrepEdge>
    {
        readonly Brep _b; internal BrepEdgeList(Brep b) { _b = b; }
        public int Count => _b.E.Count;
        public BrepEdge this[int i] => i >= 0 && i < Count ? new BrepEdge(_b, i) : throw new IndexOutOfRangeException();
        public IEnumerator<BrepEdge> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class BrepVertexList : IEnumerable<BrepVertex>
    {
        readonly Brep _b; internal BrepVertexList(Brep b) { _b = b; }
        public int Count => _b.V.Count;
        public BrepVertex this[int i] => i >= 0 && i < Count ? new BrepVertex(_b, i) : throw new IndexOutOfRangeException();
        public IEnumerator<BrepVertex> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class MeshVertexList : IEnumerable<Point3f>
    {
        readonly List<Point3f> _v = new List<Point3f>();
        public int Count => _v.Count;
        public Point3f this[int i] { get => _v[i]; set => _v[i] = value; }
        public int Add(float x, float y, float z) { _v.Add(new Point3f(x, y, z)); return _v.Count - 1; }
        public int Add(double x, double y, double z) => Add((float)x, (float)y, (float)z);
        public int Add(Point3d p) => Add(p.X, p.Y, p.Z);
        public int Add(Point3f p) { _v.Add(p); return _v.Count - 1; }
        public void AddVertices(IEnumerable<Point3d> pts) { foreach (var p in pts) Add(p); }
        public bool SetVertex(int i, Point3d p) { _v[i] = (Point3f)p; return true; }
        public Point3d[] ToPoint3dArray() => _v.Select(p => (Point3d)p).ToArray();
        public IEnumerator<Point3f> GetEnumerator() => _v.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class MeshFaceList : IEnumerable<MeshFace>
    {
        readonly List<MeshFace> _f = new List<MeshFace>();
        public int Count => _f.Count;
        public int QuadCount => _f.Count(f => f.IsQuad);
        public int TriangleCount => _f.Count(f => f.IsTriangle);
        public MeshFace this[int i] { get => _f[i]; set => _f[i] = value; }
        public int AddFace(int a, int b, int c) => AddFace(new MeshFace(a, b, c));
        public int AddFace(int a, int b, int c, int d) => AddFace(new MeshFace(a, b, c, d));
        public int AddFace(MeshFace f) { _f.Add(f); return _f.Count - 1; }
        public IEnumerator<MeshFace> GetEnumerator() => _f.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
    /// <summary>Vertex normals: area-weighted averages of the adjacent face normals.</summary>
    public class MeshVertexNormalList : IEnumerable<Vector3f>
    {
        readonly Mesh _m; List<Vector3f> _n = new List<Vector3f>();
        internal MeshVertexNormalList(Mesh m) { _m = m; }
        public int Count => _n.Count;
        public Vector3f this[int i] => _n[i];
        public bool ComputeNormals()
        {
            var acc = new Vector3d[_m.Vertices.Count];
            foreach (var f in _m.Faces) { var ids = f.Ids; var n = Brep.Newell(ids.Select(i => (Point3d)_m.Vertices[i]).ToList()); foreach (var i in ids) acc[i] += n; }
            _n = acc.Select(v => { v.Unitize(); return new Vector3f((float)v.X, (float)v.Y, (float)v.Z); }).ToList();
            return true;
        }
        public IEnumerator<Vector3f> GetEnumerator() => _n.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        /// <summary>
        /// Slab test of the line through the segment against the box grown by the tolerance. lineParameters is
        /// where the infinite line is inside the box; true when that overlaps the segment (0..1).
        /// </summary>
        public static bool LineBox(Line line, BoundingBox box, double tolerance, out Interval lineParameters)
        {
            lineParameters = Interval.Unset;
            if (!box.IsValid) return false;
            double t0 = double.NegativeInfinity, t1 = double.PositiveInfinity;
            var d = line.Direction;
            for (int k = 0; k < 3; k++)
            {
                double o = line.From[k], dk = d[k], lo = box.Min[k] - tolerance, hi = box.Max[k] + tolerance;
                if (Math.Abs(dk) < 1e-300) { if (o < lo || o > hi) return false; continue; }
                double a = (lo - o) / dk, b = (hi - o) / dk;
                if (a > b) { var t = a; a = b; b = t; }
                t0 = Math.Max(t0, a); t1 = Math.Min(t1, b);
                if (t0 > t1) return false;
            }
            lineParameters = new Interval(t0, t1);
            return t1 >= 0 && t0 <= 1;
        }
        public static bool LineBox(Line line, Box box, double tolerance, out Interval lineParameters)
        {
            var toBox = Transform.ChangeBasis(Plane.WorldXY, box.Plane);
            var l = line; l.Transform(toBox);
            return LineBox(l, new BoundingBox(new Point3d(box.X.Min, box.Y.Min, box.Z.Min), new Point3d(box.X.Max, box.Y.Max, box.Z.Max)), tolerance, out lineParameters);
        }
        /// <summary>First hit of the ray with the mesh as a ray parameter (distance in direction lengths), or -1.</summary>
        public static double MeshRay(Mesh mesh, Ray3d ray) => MeshRay(mesh, ray, out _);
        public static double MeshRay(Mesh mesh, Ray3d ray, out int[] meshFaceIndices)
        {
            double best = double.MaxValue; int bf = -1;
            var o = ray.Position; var d = ray.Direction;
            for (int fi = 0; fi < mesh.Faces.Count; fi++)
            {
                var ids = mesh.Faces[fi].Ids;
                for (int k = 1; k + 1 < ids.Length; k++)
                {
                    Point3d a = mesh.Vertices[ids[0]], b = mesh.Vertices[ids[k]], c = mesh.Vertices[ids[k + 1]];
                    // Moller-Trumbore
                    var e1 = b - a; var e2 = c - a; var p = Vector3d.CrossProduct(d, e2); double det = e1 * p;
                    if (Math.Abs(det) < 1e-300) continue;
                    double inv = 1 / det; var s = o - a; double u = (s * p) * inv; if (u < 0 || u > 1) continue;
                    var q = Vector3d.CrossProduct(s, e1); double v = (d * q) * inv; if (v < 0 || u + v > 1) continue;
                    double t = (e2 * q) * inv;
                    if (t >= 0 && t < best) { best = t; bf = fi; }
                }
            }
            meshFaceIndices = bf < 0 ? new int[0] : new[] { bf };
            return bf < 0 ? -1 : best;
        }
        public static bool LinePlane(Line line, Plane plane, out double lineParameter)
        {
            double den = line.Direction * plane.ZAxis; lineParameter = 0;
            if (Math.Abs(den) < 1e-300) return false;
            lineParameter = ((plane.Origin - line.From) * plane.ZAxis) / den; return true;
        }
    }
}
