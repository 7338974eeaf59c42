/*
 * Produces geometric summaries of Rhino objects: a best-fit oriented bounding box with a shape
 * label, and one-line or multi-line text descriptions. ComputeObb gathers candidate planes from
 * the world XY plane, the largest planar Brep face, curve planes and chords, and a
 * principal-component plane of points from SamplePoints. It keeps the plane whose bounding box has
 * the smallest padded volume, and FromBox turns that box into sorted dimensions and a label.
 * Describe builds one line per object from TypeWord, layer and state flags, and appends the OBB
 * text for curves, Breps, extrusions, meshes and other types without an early return. Detail adds
 * topology, areas and user text below that line, and Verts lists raw points up to a limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Zalbetro.Engine.Rh;

public static class Geo
{
    // --- OBB ---------------------------------------------------------------

    public static Obb? ComputeObb(GeometryBase g)
    {
        if (g is null)
        {
            return null;
        }

        // WorldXY is always the first candidate. Because a later plane must beat the current best
        // by more than 0.1%, world-aligned boxes win near-ties.
        var cands = new List<Plane> { Plane.WorldXY };
        // Up to roughly 400 sample points feed the PCA candidate below. The mesh stride in
        // SamplePoints can yield a few more than this.
        var pts = SamplePoints(g, 400);

        switch (g)
        {
            case Brep brep:
                AddFacePlanes(brep, cands);
                break;
            case Extrusion ex:
                var b = ex.ToBrep();
                if (b is not null)
                {
                    AddFacePlanes(b, cands);
                }

                break;
            case Curve c:
                // Frame aligned with the start-to-end chord inside the curve's own plane. It is
                // skipped when the chord is shorter than 1e-9 or parallel to the plane normal,
                // because the cross product would then be degenerate.
                if (c.TryGetPlane(out Plane cp) && c.PointAtEnd - c.PointAtStart is { Length: > 1e-9 } dir
                    && dir.IsParallelTo(cp.ZAxis) == 0)
                {
                    cands.Add(new(cp.Origin, dir, Vector3d.CrossProduct(cp.ZAxis, dir)));
                }

                // The curve's plane is also added unrotated, so its own X axis competes with the
                // chord-aligned frame.
                if (c.TryGetPlane(out cp))
                {
                    cands.Add(cp);
                }

                // Non-planar curves reach only this chord frame (plus WorldXY and PCA), built by
                // FrameFromAxis.
                var d = c.PointAtEnd - c.PointAtStart;
                if (d.Length > 1e-9)
                {
                    cands.Add(FrameFromAxis(c.PointAtStart, d));
                }

                break;
        }

        // PCA needs at least three points to define two axes. Pca would also fail on an empty list
        // because Average throws.
        if (pts.Count >= 3)
        {
            var pca = Pca(pts);
            if (pca.IsValid)
            {
                cands.Add(pca);
            }
        }

        Box best = Box.Unset;
        double bestV = double.MaxValue;
        foreach (Plane pl in cands)
        {
            if (!pl.IsValid)
            {
                continue;
            }

            // Candidates with an invalid plane or an invalid box are skipped, so null is returned
            // only if none of them produced a valid box.
            var bb = g.GetBoundingBox(pl, out Box box);
            if (!bb.IsValid)
            {
                continue;
            }

            double lx = box.X.Length, ly = box.Y.Length, lz = box.Z.Length;
            // Each side is padded by 0.1% of the longest side so that flat or linear boxes do not
            // all score zero volume. Example: a 10×2×0 box gives inf≈0.01 and
            // v≈10.01·2.01·0.01≈0.201, while a skewed 10×2.5×0.3 box scores far higher.
            double inf = Math.Max(Math.Max(lx, ly), lz) * 1e-3 + 1e-9;
            double v = (lx + inf) * (ly + inf) * (lz + inf);
            if (v < bestV * 0.999)
            {
                bestV = v;
                best = box;
            }
        }

        return best.IsValid ? FromBox(best) : null;
    }

    public static Obb FromBox(Box box)
    {
        // Box axes are reordered so L ≥ W ≥ H. LongAxis and ShortAxis come from the same sorted
        // entries, so they match L and H.
        var dims = new[]
            {
                (box.X.Length, box.Plane.XAxis),
                (box.Y.Length, box.Plane.YAxis),
                (box.Z.Length, box.Plane.ZAxis)
            }
            .OrderByDescending(a => a.Length)
            .ToArray();
        var o = new Obb
        {
            Box = box,
            L = dims[0].Length, W = dims[1].Length, H = dims[2].Length,
            LongAxis = dims[0].Item2, ShortAxis = dims[2].Item2,
            Center = box.Center
        };

        // den stays positive even for a zero-length box, although a box with L below 1e-6 is
        // already labelled "point".
        double den = Math.Max(o.L, 1e-12);
        if (o.L < 1e-6)
        {
            o.Shape = "point";
        }
        else if (o.W < den * 0.25 && o.H < den * 0.25)
        {
            o.Shape = "linear";
        }
        else if (o.H < o.W * 0.15)
        {
            o.Shape = "planar";
        }
        else
        {
            o.Shape = "block";
        }

        return o;
    }

    /// <summary>
    /// Builds a plane whose X axis is the given direction. A helper "up" vector is chosen that is
    /// not nearly parallel to x: world X when |x.Z|&gt;0.9, otherwise world Z. The cross product
    /// then gives a usable Y.
    /// </summary>
    private static Plane FrameFromAxis(Point3d o, Vector3d x)
    {
        x.Unitize();
        var up = Math.Abs(x.Z) > 0.9 ? Vector3d.XAxis : Vector3d.ZAxis;
        var y = Vector3d.CrossProduct(up, x);
        return new(o, x, y);
    }

    /// <summary>
    /// Finds the largest planar face among the first 200 faces by area. It adds that face's plane
    /// and, if possible, a frame rotated to the face's longest straight edge.
    /// </summary>
    private static void AddFacePlanes(Brep b, List<Plane> cands)
    {
        BrepFace? best = null;
        double ba = 0;
        int n = Math.Min(b.Faces.Count, 200);
        for (int i = 0; i < n; i++)
        {
            BrepFace f = b.Faces[i];
            if (!f.IsPlanar())
            {
                continue;
            }

            double a = AreaMassProperties.Compute(f.DuplicateFace(false))?.Area ?? 0;
            if (a > ba)
            {
                ba = a;
                best = f;
            }
        }

        if (best is null)
        {
            return;
        }

        best.TryGetPlane(out Plane fp);
        // Preferred frame: longest edge of that face + normal + cross.
        Curve? longest = null;
        double bl = 0;
        // Only linear edges bounding the chosen face are considered, keeping the longest.
        foreach (int ei in best.AdjacentEdges())
        {
            BrepEdge e = b.Edges[ei];
            if (e.GetLength() > bl && e.IsLinear())
            {
                bl = e.GetLength();
                longest = e;
            }
        }

        if (longest is not null)
        {
            var d = longest.PointAtEnd - longest.PointAtStart;
            // Removes the edge direction's component along the face normal (Vector3d * Vector3d is
            // a dot product), so the frame's X axis lies in the face plane.
            d -= d * fp.ZAxis * fp.ZAxis;
            if (d.Length > 1e-9)
            {
                cands.Add(new(fp.Origin, d, Vector3d.CrossProduct(fp.ZAxis, d)));
            }
        }

        cands.Add(fp);
    }

    // --- sampling & stats --------------------------------------------------

    public static List<Point3d> SamplePoints(GeometryBase g, int max)
    {
        var pts = new List<Point3d>();
        switch (g)
        {
            case Point p:
                pts.Add(p.Location);
                break;
            case PointCloud pc:
                pts.AddRange(pc.GetPoints().Take(max));
                break;
            case Curve c:
                if (c.TryGetPolyline(out Polyline pl))
                {
                    pts.AddRange(pl);
                }
                else
                {
                    // Smooth curves are divided into at most 64 segments with ends included,
                    // regardless of a larger max.
                    int n = Math.Min(max, 64);
                    double[]? ts = c.DivideByCount(n, true);
                    if (ts is not null)
                    {
                        pts.AddRange(ts.Select(t => c.PointAt(t)));
                    }
                }

                break;
            case Brep b:
                pts.AddRange(b.Vertices.Select(v => v.Location).Take(max));
                if (pts.Count < 8)
                {
                    pts.AddRange(b.GetBoundingBox(true).GetCorners());
                }

                break;
            case Extrusion ex:
                var eb = ex.ToBrep();
                if (eb is not null)
                {
                    pts.AddRange(eb.Vertices.Select(v => v.Location).Take(max));
                }

                break;
            case Mesh m:
                // Stride sampling: 1000 vertices with max 400 gives step 2 and 500 points, so the
                // result can exceed max.
                int step = Math.Max(1, m.Vertices.Count / max);
                for (int i = 0; i < m.Vertices.Count; i += step)
                {
                    pts.Add(m.Vertices[i]);
                }

                break;
            case SubD sd:
                // A SubD is meshed and sampled through the Mesh branch. If meshing returns null,
                // the result is empty.
                var sm = Mesh.CreateFromSubD(sd, 0);
                if (sm is not null)
                {
                    return SamplePoints(sm, max);
                }

                break;
            default:
                // Other types fall back to the 8 corners of their bounding box.
                var bb = g.GetBoundingBox(true);
                if (bb.IsValid)
                {
                    pts.AddRange(bb.GetCorners());
                }

                break;
        }

        return pts;
    }

    /// <summary>
    /// Fits a plane through the mean of the points, with X and Y along the two largest-variance
    /// directions. The scatter matrix is left unnormalized, since scaling does not change the
    /// eigenvectors.
    /// </summary>
    public static Plane Pca(List<Point3d> pts)
    {
        Point3d mean = new(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
        var cov = new double[3, 3];
        foreach (Point3d p in pts)
        {
            double[] d = { p.X - mean.X, p.Y - mean.Y, p.Z - mean.Z };
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    cov[i, j] += d[i] * d[j];
                }
            }
        }

        (double[] vals, double[,] vecs) = Jacobi(cov);
        // Eigenvalues are sorted descending, and the two largest become X and Y. The
        // smallest-variance direction therefore becomes the plane normal.
        int[] order = Enumerable.Range(0, 3).OrderByDescending(i => vals[i]).ToArray();
        var x = new Vector3d(vecs[0, order[0]], vecs[1, order[0]], vecs[2, order[0]]);
        var y = new Vector3d(vecs[0, order[1]], vecs[1, order[1]], vecs[2, order[1]]);
        if (x.Length < 1e-12 || y.Length < 1e-12)
        {
            return Plane.Unset;
        }

        return new(mean, x, y);
    }

    /// <summary>
    /// Cyclic Jacobi eigen-solver for a symmetric 3×3 matrix. Each rotation zeroes one off-diagonal
    /// entry; the diagonal converges to the eigenvalues, and the accumulated rotation matrix v
    /// holds the eigenvectors as columns.
    /// </summary>
    private static (double[] vals, double[,] vecs) Jacobi(double[,] a)
    {
        var v = new double[3, 3] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
        // Works on a copy, so the caller's covariance matrix is left unchanged.
        a = (double[,])a.Clone();
        for (int iter = 0; iter < 50; iter++)
        {
            // Stops early once the upper off-diagonal entries sum below 1e-14; otherwise at most
            // 50 sweeps run.
            if (Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]) < 1e-14)
            {
                break;
            }

            for (int p = 0; p < 2; p++)
            {
                for (int q = p + 1; q < 3; q++)
                {
                    if (Math.Abs(a[p, q]) < 1e-18)
                    {
                        continue;
                    }

                    // Angle chosen so the rotated entry a[p,q] becomes zero.
                    double th = 0.5 * Math.Atan2(2 * a[p, q], a[q, q] - a[p, p]);
                    double c = Math.Cos(th), s = Math.Sin(th);
                    // Column update followed by row update applies the rotation on both sides,
                    // which keeps the matrix symmetric.
                    for (int i = 0; i < 3; i++)
                    {
                        double aip = a[i, p], aiq = a[i, q];
                        a[i, p] = c * aip - s * aiq;
                        a[i, q] = s * aip + c * aiq;
                    }

                    for (int i = 0; i < 3; i++)
                    {
                        double api = a[p, i], aqi = a[q, i];
                        a[p, i] = c * api - s * aqi;
                        a[q, i] = s * api + c * aqi;
                    }

                    // Rotations are accumulated into v so that its columns track the eigenvectors.
                    for (int i = 0; i < 3; i++)
                    {
                        double vip = v[i, p], viq = v[i, q];
                        v[i, p] = c * vip - s * viq;
                        v[i, q] = s * vip + c * viq;
                    }
                }
            }
        }

        return (new[] { a[0, 0], a[1, 1], a[2, 2] }, v);
    }

    // --- type word & describe ----------------------------------------------

    public static string TypeWord(GeometryBase? g) => g switch
    {
        null => "null",
        Point => "point",
        PointCloud => "pointcloud",
        LineCurve => "line",
        ArcCurve a when a.IsCompleteCircle => "circle",
        ArcCurve => "arc",
        PolylineCurve => "polyline",
        PolyCurve => "polycurve",
        NurbsCurve c when c.IsPolyline() => "polyline",
        NurbsCurve c when c.IsArc() => "arc",
        NurbsCurve => "curve",
        Curve => "curve",
        Extrusion => "extrusion",
        Brep b when b.Faces.Count == 1 => "surface",
        Brep => "polysurface",
        Surface => "surface",
        Mesh => "mesh",
        SubD => "subd",
        InstanceReferenceGeometry => "block",
        TextEntity => "text",
        TextDot => "dot",
        Hatch => "hatch",
        AnnotationBase => "annotation",
        _ => g.ObjectType.ToString().ToLowerInvariant()
    };

    /// <summary>
    /// Points, lines, circles, text, dots and block instances return early with their defining data
    /// and no OBB. The remaining types get a type-specific prefix and then the OBB text. The handle
    /// parameter overrides the generated handle when given.
    /// </summary>
    public static string Describe(RhinoObject o, string? handle = null)
    {
        GeometryBase g = o.Geometry;
        var sb = new StringBuilder();
        sb.Append(handle ?? Handles.Rh(o.Id)).Append(' ').Append(TypeWord(g));

        RhinoDoc doc = o.Document;
        switch (g)
        {
            case Point p:
                sb.Append(Layer(o)).Append(' ').Append(Fmt.P(p.Location));
                return Finish(sb, o);

            case LineCurve lc:
                sb.Append(Layer(o)).Append($" len {Fmt.N(lc.GetLength())} {Fmt.P(lc.PointAtStart)}->{Fmt.P(lc.PointAtEnd)}");
                return Finish(sb, o);

            // Matches any curve that is a circle within model tolerance. It sits after LineCurve
            // and before the general Curve case, so circles never reach the sampled-OBB path.
            case Curve c when c.TryGetCircle(out Circle ci, doc.ModelAbsoluteTolerance):
                // Circles (also those stored as NurbsCurve) — as formed, no sampled points.
                sb.Append(Layer(o)).Append($" r={Fmt.N(ci.Radius)} @{Fmt.P(ci.Center)} n{Fmt.V(ci.Normal)}");
                return Finish(sb, o);

            case TextEntity te:
                sb.Append(Layer(o)).Append($" \"{Fmt.Trunc(te.PlainText, 40)}\" @{Fmt.P(te.Plane.Origin)}");
                return Finish(sb, o);

            case TextDot td:
                sb.Append(Layer(o)).Append($" \"{Fmt.Trunc(td.Text, 30)}\" @{Fmt.P(td.Point)}");
                return Finish(sb, o);

            case InstanceReferenceGeometry iref:
                InstanceDefinition? def = doc.InstanceDefinitions.FindId(iref.ParentIdefId);
                // Transforming the world origin by the instance transform gives the block's
                // insertion point.
                var origin = Point3d.Origin;
                origin.Transform(iref.Xform);
                sb.Append($" \"{def?.Name}\"").Append(Layer(o)).Append($" @{Fmt.P(origin)}");
                BoundingBox bx = o.Geometry.GetBoundingBox(true);
                if (bx.IsValid)
                {
                    sb.Append($" bbox {Fmt.Dims(bx.Diagonal.X, bx.Diagonal.Y, bx.Diagonal.Z)}");
                }

                return Finish(sb, o);

            case Curve c:
                sb.Append(c.IsClosed ? " closed" : "");
                if (c.TryGetPolyline(out Polyline pl))
                {
                    // A closed polyline repeats its first point at the end, so one is subtracted.
                    // Example: a closed square stores 5 points and prints "4v".
                    sb.Append($" {pl.Count - (c.IsClosed ? 1 : 0)}v");
                }
                else if (c is not ArcCurve)
                {
                    sb.Append($" deg{c.Degree}");
                }

                sb.Append(Layer(o)).Append($" len {Fmt.N(c.GetLength())}");
                break;

            case Brep b:
                sb.Append(b.IsSolid ? " solid" : $" open {b.Faces.Count}f").Append(Layer(o));
                break;

            case Extrusion ex:
                sb.Append(ex.IsSolid ? " solid" : " open").Append(Layer(o));
                break;

            case Mesh m:
                sb.Append($" {m.Faces.Count}f").Append(m.IsClosed ? " closed" : "").Append(Layer(o));
                break;

            default:
                sb.Append(Layer(o));
                break;
        }

        Obb? obb = ComputeObb(g);
        if (obb is not null)
        {
            sb.Append(' ').Append(obb.Text());
        }

        return Finish(sb, o);
    }

    private static string Layer(RhinoObject o)
    {
        // Layer path in brackets, or "?" when the lookup yields null, followed by the quoted
        // object name when one is set.
        Layer? layer = o.Document.Layers[o.Attributes.LayerIndex];
        var s = " [" + (layer?.FullPath ?? "?") + "]";
        if (!string.IsNullOrEmpty(o.Attributes.Name))
        {
            s += " \"" + o.Attributes.Name + "\"";
        }

        return s;
    }

    /// <summary>
    /// Appends state flags. An object that is not visible but not hidden is reported as "(layer
    /// off)".
    /// </summary>
    private static string Finish(StringBuilder sb, RhinoObject o)
    {
        if (o.IsHidden)
        {
            sb.Append(" (hidden)");
        }

        if (o.IsLocked)
        {
            sb.Append(" (locked)");
        }

        if (!o.Visible && !o.IsHidden)
        {
            sb.Append(" (layer off)");
        }

        return sb.ToString();
    }

    /// <summary>
    /// The first line is Describe's output, and indented lines follow. Extrusions are converted to
    /// Breps so they share the Brep statistics.
    /// </summary>
    public static string Detail(RhinoObject o)
    {
        var sb = new StringBuilder();
        sb.AppendLine(Describe(o));
        GeometryBase g = o.Geometry;
        double tol = o.Document.ModelAbsoluteTolerance;

        if (g is Extrusion ex)
        {
            g = ex.ToBrep()!;
        }

        switch (g)
        {
            case Brep b:
                sb.AppendLine($"  topo: {b.Faces.Count} faces, {b.Edges.Count} edges, {b.Vertices.Count} verts, naked edges {b.Edges.Count(e => e.Valence == EdgeAdjacency.Naked)}");
                // Volume is computed only for solids. Area falls back to 0 when mass properties
                // are unavailable.
                VolumeMassProperties? vm = b.IsSolid ? VolumeMassProperties.Compute(b) : null;
                AreaMassProperties? am = AreaMassProperties.Compute(b);
                sb.AppendLine("  area " + Fmt.N(am?.Area ?? 0) + (vm is not null ? ", volume " + Fmt.N(vm.Volume) : ""));
                var counts = new Dictionary<string, (int n, double a)>();
                int curved = 0;
                foreach (BrepFace f in b.Faces.Take(500))
                {
                    // Faces that are not planar within model tolerance count as curved. Only the
                    // first 500 faces are examined.
                    if (!f.TryGetPlane(out Plane fp, tol))
                    {
                        curved++;
                        continue;
                    }

                    var normal = fp.ZAxis;
                    // The normal is flipped for reversed faces, so the key reflects the face's
                    // effective orientation.
                    if (f.OrientationIsReversed)
                    {
                        normal.Reverse();
                    }

                    // Faces are grouped by the formatted normal text, so normals that format
                    // identically merge into one group with summed area.
                    var key = Fmt.V(normal);
                    double a = AreaMassProperties.Compute(f.DuplicateFace(false))?.Area ?? 0;
                    counts[key] = counts.TryGetValue(key, out (int n, double a) v) ? (v.n + 1, v.a + a) : (1, a);
                }

                if (counts.Count > 0)
                {
                    // At most 12 normal groups are shown, largest total area first.
                    sb.AppendLine("  planar faces by normal: " + string.Join(", ", counts.OrderByDescending(kv => kv.Value.a).Take(12).Select(kv => $"{kv.Key}×{kv.Value.n} A={Fmt.N(kv.Value.a)}")));
                }

                if (curved > 0)
                {
                    sb.AppendLine($"  curved faces: {curved}");
                }

                break;

            case Curve c:
                sb.AppendLine($"  start {Fmt.P(c.PointAtStart)} end {Fmt.P(c.PointAtEnd)}, closed {c.IsClosed}, planar {c.IsPlanar(tol)}");
                if (c.TryGetPolyline(out Polyline pl))
                {
                    sb.Append("  vertices: ");
                    // Only the first 24 vertices are listed, followed by a count of the remainder.
                    sb.AppendLine(string.Join(" ", pl.Take(24).Select(Fmt.P)) + (pl.Count > 24 ? $" …(+{pl.Count - 24}, use level verts)" : ""));
                }
                else if (c is PolyCurve pc)
                {
                    sb.AppendLine($"  segments: {pc.SegmentCount}");
                }

                break;

            case Mesh m:
                sb.AppendLine($"  {m.Vertices.Count} verts, {m.Faces.Count} faces, closed {m.IsClosed}, naked edges {m.GetNakedEdges()?.Length ?? 0}");
                break;
        }

        System.Collections.Specialized.NameValueCollection keys = o.Attributes.GetUserStrings();
        if (keys.Count > 0)
        {
            sb.AppendLine("  usertext: " + string.Join(", ", keys.AllKeys.Take(20).Select(k => k + "=" + Fmt.Trunc(keys[k], 40))));
        }

        // Color is printed only when the object overrides its layer color, as six-digit hex RGB.
        if (o.Attributes.ColorSource == ObjectColorSource.ColorFromObject)
        {
            System.Drawing.Color c = o.Attributes.ObjectColor;
            sb.AppendLine($"  color #{c.R:X2}{c.G:X2}{c.B:X2}");
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Lists raw points: Brep vertices, polyline vertices, NURBS control points for other curves
    /// (these need not lie on the curve), mesh vertices, or SamplePoints output. The full count is
    /// printed, then at most max points, then the overflow count.
    /// </summary>
    public static string Verts(RhinoObject o, int max)
    {
        var pts = new List<Point3d>();
        GeometryBase g = o.Geometry;
        if (g is Extrusion ex)
        {
            g = ex.ToBrep()!;
        }

        switch (g)
        {
            case Brep b:
                pts.AddRange(b.Vertices.Select(v => v.Location));
                break;
            case Curve c:
                if (c.TryGetPolyline(out Polyline pl))
                {
                    pts.AddRange(pl);
                }
                else
                {
                    NurbsCurve? nc = c.ToNurbsCurve();
                    if (nc is not null)
                    {
                        pts.AddRange(nc.Points.Select(p => p.Location));
                    }
                }

                break;
            case Mesh m:
                pts.AddRange(m.Vertices.Select(v => (Point3d)v));
                break;
            case Point p:
                pts.Add(p.Location);
                break;
            default:
                pts.AddRange(SamplePoints(g, max));
                break;
        }

        var sb = new StringBuilder();
        sb.Append($"{Handles.Rh(o.Id)} {pts.Count} pts: ");
        sb.Append(string.Join(" ", pts.Take(max).Select(Fmt.P)));
        if (pts.Count > max)
        {
            sb.Append($" …(+{pts.Count - max}; raise limit or use run)");
        }

        return sb.ToString();
    }
}
