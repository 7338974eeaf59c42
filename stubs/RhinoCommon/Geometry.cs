// Stand-in for RhinoCommon's value geometry (Rhino.Geometry points, vectors, planes, transforms, intervals,
// boxes, lines, circles, polylines; Rhino.Collections.Point3dList; Rhino.RhinoMath): real arithmetic,
// written from the project's callers.
using System.Collections;
using System.Globalization;

namespace Rhino
{
    public static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321E+308;
        public const double ZeroTolerance = 2.3283064365386963E-10;
        public const double SqrtEpsilon = 1.490116119385E-08;
        public const double DefaultAngleTolerance = Math.PI / 180.0;
        public static double ToRadians(double d) => d * Math.PI / 180.0;
        public static double ToDegrees(double r) => r * 180.0 / Math.PI;
        public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);
        public static bool EpsilonEquals(double a, double b, double eps) => Math.Abs(a - b) <= eps;
        public static double Clamp(double v, double lo, double hi) => v < lo ? lo : v > hi ? hi : v;
        public static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
    }
}

namespace Rhino.Collections
{
    public class Point3dList : List<Rhino.Geometry.Point3d>
    {
        public Point3dList() { }
        public Point3dList(int capacity) : base(capacity) { }
        public Point3dList(IEnumerable<Rhino.Geometry.Point3d> pts) : base(pts) { }
        public Rhino.Geometry.Point3d First => this[0];
        public Rhino.Geometry.Point3d Last => this[Count - 1];
        public Rhino.Geometry.BoundingBox BoundingBox => new Rhino.Geometry.BoundingBox(this);
        public void Transform(Rhino.Geometry.Transform xf) { for (int i = 0; i < Count; i++) { var p = this[i]; p.Transform(xf); this[i] = p; } }
    }
}

namespace Rhino.Geometry
{
    static class Num
    {
        public static string F(double v) => v.ToString("0.###############", CultureInfo.InvariantCulture);
    }

    public struct Point3d : IEquatable<Point3d>
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Vector3d v) { X = v.X; Y = v.Y; Z = v.Z; }
        public Point3d(Point3f p) { X = p.X; Y = p.Y; Z = p.Z; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public double this[int i] { get => i == 0 ? X : i == 1 ? Y : Z; set { if (i == 0) X = value; else if (i == 1) Y = value; else Z = value; } }
        public double DistanceTo(Point3d o) => (this - o).Length;
        public double DistanceToSquared(Point3d o) => (this - o).SquareLength;
        public void Transform(Transform xf) => this = xf * this;
        public bool EpsilonEquals(Point3d o, double eps) => Math.Abs(X - o.X) <= eps && Math.Abs(Y - o.Y) <= eps && Math.Abs(Z - o.Z) <= eps;
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator +(Point3d p, Point3d q) => new Point3d(p.X + q.X, p.Y + q.Y, p.Z + q.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d p, Point3d q) => new Vector3d(p.X - q.X, p.Y - q.Y, p.Z - q.Z);
        public static Point3d operator -(Point3d p) => new Point3d(-p.X, -p.Y, -p.Z);
        public static Point3d operator *(Point3d p, double s) => new Point3d(p.X * s, p.Y * s, p.Z * s);
        public static Point3d operator *(double s, Point3d p) => p * s;
        public static Point3d operator /(Point3d p, double s) => new Point3d(p.X / s, p.Y / s, p.Z / s);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public static implicit operator Point3d(Point3f p) => new Point3d(p.X, p.Y, p.Z);
        public static explicit operator Vector3d(Point3d p) => new Vector3d(p.X, p.Y, p.Z);
        public static Point3d Add(Point3d p, Vector3d v) => p + v;
        public static Point3d Subtract(Point3d p, Vector3d v) => p - v;
        public bool Equals(Point3d o) => this == o;
        public override bool Equals(object o) => o is Point3d p && this == p;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public override string ToString() => Num.F(X) + "," + Num.F(Y) + "," + Num.F(Z);
    }

    public struct Point3f
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static explicit operator Point3f(Point3d p) => new Point3f((float)p.X, (float)p.Y, (float)p.Z);
        public override string ToString() => Num.F(X) + "," + Num.F(Y) + "," + Num.F(Z);
    }

    public struct Point2d
    {
        public double X { get; set; }
        public double Y { get; set; }
        public Point2d(double x, double y) { X = x; Y = y; }
        public override string ToString() => Num.F(X) + "," + Num.F(Y);
    }

    public struct Vector3f
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static implicit operator Vector3d(Vector3f v) => new Vector3d(v.X, v.Y, v.Z);
    }

    public struct Vector3d : IEquatable<Vector3d>
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(Point3d p) { X = p.X; Y = p.Y; Z = p.Z; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double SquareLength => X * X + Y * Y + Z * Z;
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public bool IsZero => X == 0 && Y == 0 && Z == 0;
        public bool IsTiny(double tol = RhinoMath.ZeroTolerance) => Math.Abs(X) <= tol && Math.Abs(Y) <= tol && Math.Abs(Z) <= tol;
        public bool IsUnitVector => Math.Abs(Length - 1) <= 1e-9;
        public double this[int i] { get => i == 0 ? X : i == 1 ? Y : Z; set { if (i == 0) X = value; else if (i == 1) Y = value; else Z = value; } }
        public bool Unitize()
        {
            double l = Length;
            if (l <= 0 || double.IsNaN(l)) return false;
            X /= l; Y /= l; Z /= l; return true;
        }
        public bool Reverse() { X = -X; Y = -Y; Z = -Z; return true; }
        public void Transform(Transform xf)
        {
            double x = xf.M00 * X + xf.M01 * Y + xf.M02 * Z, y = xf.M10 * X + xf.M11 * Y + xf.M12 * Z, z = xf.M20 * X + xf.M21 * Y + xf.M22 * Z;
            X = x; Y = y; Z = z;
        }
        public bool Rotate(double angle, Vector3d axis) { Transform(Geometry.Transform.Rotation(angle, axis, Point3d.Origin)); return true; }
        /// <summary>1 parallel, -1 anti-parallel, 0 neither (angle tolerance in radians).</summary>
        public int IsParallelTo(Vector3d other) => IsParallelTo(other, RhinoMath.DefaultAngleTolerance);
        public int IsParallelTo(Vector3d other, double angleTolerance)
        {
            double la = Length, lb = other.Length;
            if (la <= RhinoMath.ZeroTolerance || lb <= RhinoMath.ZeroTolerance) return 0;
            double c = (this * other) / (la * lb), ct = Math.Cos(angleTolerance);
            return c >= ct ? 1 : c <= -ct ? -1 : 0;
        }
        public bool IsPerpendicularTo(Vector3d other) => IsPerpendicularTo(other, RhinoMath.DefaultAngleTolerance);
        public bool IsPerpendicularTo(Vector3d other, double angleTolerance)
        {
            double la = Length, lb = other.Length;
            if (la <= RhinoMath.ZeroTolerance || lb <= RhinoMath.ZeroTolerance) return false;
            return Math.Abs((this * other) / (la * lb)) <= Math.Sin(angleTolerance);
        }
        public bool PerpendicularTo(Vector3d v)
        {
            var a = Math.Abs(v.X) < 0.9 ? XAxis : YAxis;
            var p = CrossProduct(v, a);
            if (!p.Unitize()) return false;
            this = p; return true;
        }
        public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static double Multiply(Vector3d a, Vector3d b) => a * b;
        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            double la = a.Length, lb = b.Length;
            if (la == 0 || lb == 0) return RhinoMath.UnsetValue;
            return Math.Acos(Math.Max(-1, Math.Min(1, (a * b) / (la * lb))));
        }
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator *(Vector3d a, double s) => new Vector3d(a.X * s, a.Y * s, a.Z * s);
        public static Vector3d operator *(double s, Vector3d a) => a * s;
        public static Vector3d operator /(Vector3d a, double s) => new Vector3d(a.X / s, a.Y / s, a.Z / s);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public bool Equals(Vector3d o) => this == o;
        public override bool Equals(object o) => o is Vector3d v && this == v;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public override string ToString() => Num.F(X) + "," + Num.F(Y) + "," + Num.F(Z);
    }

    public struct Interval
    {
        public double T0 { get; set; }
        public double T1 { get; set; }
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public static Interval Unset => new Interval(RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public double Mid => (T0 + T1) / 2;
        public double Length => T1 - T0;
        public bool IsValid => RhinoMath.IsValidDouble(T0) && RhinoMath.IsValidDouble(T1);
        public bool IsIncreasing => T0 < T1;
        public bool IsDecreasing => T0 > T1;
        public bool IsSingleton => T0 == T1;
        public double ParameterAt(double normalized) => T0 + normalized * (T1 - T0);
        public double NormalizedParameterAt(double t) => T1 == T0 ? 0 : (t - T0) / (T1 - T0);
        public bool IncludesParameter(double t) => t >= Min && t <= Max;
        public void Swap() { var t = T0; T0 = T1; T1 = t; }
        public void MakeIncreasing() { if (T0 > T1) Swap(); }
        public void Grow(double v) { if (v < Min) { if (T0 <= T1) T0 = v; else T1 = v; } else if (v > Max) { if (T0 <= T1) T1 = v; else T0 = v; } }
        public static bool operator ==(Interval a, Interval b) => a.T0 == b.T0 && a.T1 == b.T1;
        public static bool operator !=(Interval a, Interval b) => !(a == b);
        public override bool Equals(object o) => o is Interval i && this == i;
        public override int GetHashCode() => T0.GetHashCode() ^ (T1.GetHashCode() * 397);
        public override string ToString() => Num.F(T0) + "," + Num.F(T1);
    }

    /// <summary>A 4x4 matrix acting on homogeneous points (projective when the last row is not 0,0,0,1).</summary>
    public struct Transform : IEquatable<Transform>
    {
        public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;
        public Transform(double diagonal) : this() { M00 = M11 = M22 = M33 = diagonal; }
        public static Transform Identity => new Transform(1);
        public static Transform ZeroTransformation => new Transform(0);
        /// <summary>
        /// Only the diagonal is set to RhinoMath.UnsetValue in this stub and the other twelve
        /// entries stay 0, whereas RhinoCommon's Transform.Unset fills every entry with UnsetValue;
        /// IsValid is still false either way.
        /// </summary>
        public static Transform Unset { get { var t = new Transform(RhinoMath.UnsetValue); return t; } }
        public double this[int r, int c]
        {
            get => r switch
            {
                0 => c == 0 ? M00 : c == 1 ? M01 : c == 2 ? M02 : M03,
                1 => c == 0 ? M10 : c == 1 ? M11 : c == 2 ? M12 : M13,
                2 => c == 0 ? M20 : c == 1 ? M21 : c == 2 ? M22 : M23,
                _ => c == 0 ? M30 : c == 1 ? M31 : c == 2 ? M32 : M33,
            };
            set
            {
                switch (r * 4 + c)
                {
                    case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break;
                    case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break;
                    case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break;
                    case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; default: M33 = value; break;
                }
            }
        }
        public bool IsValid { get { for (int i = 0; i < 16; i++) if (!RhinoMath.IsValidDouble(this[i / 4, i % 4])) return false; return true; } }
        public bool IsIdentity => this == Identity;
        public static Transform Translation(Vector3d v) { var t = Identity; t.M03 = v.X; t.M13 = v.Y; t.M23 = v.Z; return t; }
        public static Transform Translation(double x, double y, double z) => Translation(new Vector3d(x, y, z));
        public static Transform Scale(Point3d anchor, double s) => Scale(new Plane(anchor, Vector3d.XAxis, Vector3d.YAxis), s, s, s);
        public static Transform Scale(Plane plane, double x, double y, double z)
        {
            var s = Identity; s.M00 = x; s.M11 = y; s.M22 = z;
            return ChangeBasis(plane, Plane.WorldXY) * s * ChangeBasis(Plane.WorldXY, plane);
        }
        public static Transform Rotation(double angle, Point3d center) => Rotation(angle, Vector3d.ZAxis, center);
        public static Transform Rotation(double angle, Vector3d axis, Point3d center)
        {
            axis.Unitize();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c, x = axis.X, y = axis.Y, z = axis.Z;
            var r = Identity;
            r.M00 = t * x * x + c; r.M01 = t * x * y - s * z; r.M02 = t * x * z + s * y;
            r.M10 = t * x * y + s * z; r.M11 = t * y * y + c; r.M12 = t * y * z - s * x;
            r.M20 = t * x * z - s * y; r.M21 = t * y * z + s * x; r.M22 = t * z * z + c;
            return Translation(new Vector3d(center)) * r * Translation(-new Vector3d(center));
        }
        public static Transform Rotation(Vector3d from, Vector3d to, Point3d center)
        {
            from.Unitize(); to.Unitize();
            var axis = Vector3d.CrossProduct(from, to);
            double ang = Vector3d.VectorAngle(from, to);
            if (axis.Length < 1e-12) { if (from * to > 0) return Identity; axis.PerpendicularTo(from); }
            return Rotation(ang, axis, center);
        }
        /// <summary>Maps coordinates in plane0 to coordinates in plane1 (both orthonormal).</summary>
        public static Transform ChangeBasis(Plane plane0, Plane plane1)
        {
            // world point of plane0 coords: O0 + u X0 + v Y0 + w Z0; then expressed in plane1.
            var t = Identity;
            Vector3d[] a0 = { plane0.XAxis, plane0.YAxis, plane0.ZAxis }, a1 = { plane1.XAxis, plane1.YAxis, plane1.ZAxis };
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++) t[r, c] = a1[r] * a0[c];
                t[r, 3] = a1[r] * (plane0.Origin - plane1.Origin);
            }
            return t;
        }
        public static Transform PlaneToPlane(Plane from, Plane to) => ChangeBasis(to, Plane.WorldXY) * ChangeBasis(Plane.WorldXY, from);
        public static Transform Mirror(Plane p)
        {
            var n = p.ZAxis; n.Unitize();
            var t = Identity;
            for (int r = 0; r < 3; r++) for (int c = 0; c < 3; c++) t[r, c] = (r == c ? 1 : 0) - 2 * n[r] * n[c];
            var o = new Vector3d(p.Origin);
            double d = 2 * (o * n);
            t.M03 = d * n.X; t.M13 = d * n.Y; t.M23 = d * n.Z;
            return t;
        }
        public static Transform operator *(Transform a, Transform b)
        {
            var m = new Transform();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
            return m;
        }
        public static Point3d operator *(Transform t, Point3d p)
        {
            double x = t.M00 * p.X + t.M01 * p.Y + t.M02 * p.Z + t.M03;
            double y = t.M10 * p.X + t.M11 * p.Y + t.M12 * p.Z + t.M13;
            double z = t.M20 * p.X + t.M21 * p.Y + t.M22 * p.Z + t.M23;
            double w = t.M30 * p.X + t.M31 * p.Y + t.M32 * p.Z + t.M33;
            if (w != 1 && w != 0) { x /= w; y /= w; z /= w; }
            return new Point3d(x, y, z);
        }
        public static Vector3d operator *(Transform t, Vector3d v) { v.Transform(t); return v; }
        public Transform Transpose() { var m = new Transform(); for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) m[r, c] = this[c, r]; return m; }
        public bool TryGetInverse(out Transform inverse)
        {
            // Gauss-Jordan with partial pivoting on [A | I].
            var a = new double[4, 8];
            for (int r = 0; r < 4; r++) { for (int c = 0; c < 4; c++) a[r, c] = this[r, c]; a[r, r + 4] = 1; }
            for (int c = 0; c < 4; c++)
            {
                int piv = c;
                for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[piv, c])) piv = r;
                if (Math.Abs(a[piv, c]) < 1e-300) { inverse = ZeroTransformation; return false; }
                if (piv != c) for (int k = 0; k < 8; k++) { var tmp = a[c, k]; a[c, k] = a[piv, k]; a[piv, k] = tmp; }
                double d = a[c, c];
                for (int k = 0; k < 8; k++) a[c, k] /= d;
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    double f = a[r, c];
                    if (f != 0) for (int k = 0; k < 8; k++) a[r, k] -= f * a[c, k];
                }
            }
            inverse = new Transform();
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) inverse[r, c] = a[r, c + 4];
            return true;
        }
        public static bool operator ==(Transform a, Transform b) { for (int i = 0; i < 16; i++) if (a[i / 4, i % 4] != b[i / 4, i % 4]) return false; return true; }
        public static bool operator !=(Transform a, Transform b) => !(a == b);
        public bool Equals(Transform o) => this == o;
        public override bool Equals(object o) => o is Transform t && this == t;
        public override int GetHashCode() => M00.GetHashCode() ^ M11.GetHashCode() ^ M03.GetHashCode() ^ M13.GetHashCode();
        public override string ToString() { var t = this; return string.Join(";", Enumerable.Range(0, 4).Select(r => string.Join(",", Enumerable.Range(0, 4).Select(c => Num.F(t[r, c]))))); }
    }

    /// <summary>An orthonormal frame.</summary>
    public struct Plane : IEquatable<Plane>
    {
        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Origin = origin;
            var x = xDirection; x.Unitize();
            var z = Vector3d.CrossProduct(xDirection, yDirection); z.Unitize();
            var y = Vector3d.CrossProduct(z, x); y.Unitize();
            XAxis = x; YAxis = y; ZAxis = z;
        }
        public Plane(Point3d origin, Vector3d normal)
        {
            Origin = origin;
            var z = normal; z.Unitize();
            var x = new Vector3d(); x.PerpendicularTo(z);
            var y = Vector3d.CrossProduct(z, x);
            XAxis = x; YAxis = y; ZAxis = z;
        }
        public Plane(Point3d origin, Point3d xPoint, Point3d yPoint) : this(origin, xPoint - origin, yPoint - origin) { }
        public Plane(Plane other) { this = other; }
        public static Plane WorldXY => new Plane { Origin = Point3d.Origin, XAxis = Vector3d.XAxis, YAxis = Vector3d.YAxis, ZAxis = Vector3d.ZAxis };
        public static Plane WorldYZ => new Plane { Origin = Point3d.Origin, XAxis = Vector3d.YAxis, YAxis = Vector3d.ZAxis, ZAxis = Vector3d.XAxis };
        public static Plane WorldZX => new Plane { Origin = Point3d.Origin, XAxis = Vector3d.ZAxis, YAxis = Vector3d.XAxis, ZAxis = Vector3d.YAxis };
        public static Plane Unset => new Plane { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };
        public Vector3d Normal => ZAxis;
        public bool IsValid => Origin.IsValid && XAxis.IsValid && YAxis.IsValid && ZAxis.IsValid
            && Math.Abs(XAxis.Length - 1) < 1e-6 && Math.Abs(YAxis.Length - 1) < 1e-6 && Math.Abs(ZAxis.Length - 1) < 1e-6
            && Math.Abs(XAxis * YAxis) < 1e-6 && Math.Abs(XAxis * ZAxis) < 1e-6 && Math.Abs(YAxis * ZAxis) < 1e-6;
        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
        public Point3d PointAt(double u, double v, double w) => Origin + XAxis * u + YAxis * v + ZAxis * w;
        public bool ClosestParameter(Point3d p, out double s, out double t) { var d = p - Origin; s = d * XAxis; t = d * YAxis; return true; }
        public Point3d ClosestPoint(Point3d p) { ClosestParameter(p, out var s, out var t); return PointAt(s, t); }
        public double DistanceTo(Point3d p) => (p - Origin) * ZAxis;
        public bool RemapToPlaneSpace(Point3d p, out Point3d local) { var d = p - Origin; local = new Point3d(d * XAxis, d * YAxis, d * ZAxis); return true; }
        public bool Flip() { var x = XAxis; XAxis = YAxis; YAxis = x; ZAxis = -ZAxis; return true; }
        public bool Transform(Transform xf)
        {
            var o = xf * Origin; var px = xf * (Origin + XAxis); var py = xf * (Origin + YAxis);
            this = new Plane(o, px - o, py - o);
            return IsValid;
        }
        public static bool operator ==(Plane a, Plane b) => a.Origin == b.Origin && a.XAxis == b.XAxis && a.YAxis == b.YAxis && a.ZAxis == b.ZAxis;
        public static bool operator !=(Plane a, Plane b) => !(a == b);
        public bool Equals(Plane o) => this == o;
        public override bool Equals(object o) => o is Plane p && this == p;
        public override int GetHashCode() => Origin.GetHashCode() ^ ZAxis.GetHashCode();
        public override string ToString() => $"Origin={Origin} XAxis={XAxis} YAxis={YAxis} ZAxis={ZAxis}";
    }

    public struct BoundingBox
    {
        public Point3d Min { get; set; }
        public Point3d Max { get; set; }
        /// <summary>
        /// This stub sorts each coordinate between the two corners, so new
        /// BoundingBox((5,0,0),(1,2,3)) becomes Min (1,0,0), Max (5,2,3) and is valid. RhinoCommon
        /// stores min and max as given, so reversed corners there give an invalid box until
        /// MakeValid is called.
        /// </summary>
        public BoundingBox(Point3d min, Point3d max)
        {
            Min = new Point3d(Math.Min(min.X, max.X), Math.Min(min.Y, max.Y), Math.Min(min.Z, max.Z));
            Max = new Point3d(Math.Max(min.X, max.X), Math.Max(min.Y, max.Y), Math.Max(min.Z, max.Z));
        }
        public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ) : this(new Point3d(minX, minY, minZ), new Point3d(maxX, maxY, maxZ)) { }
        public BoundingBox(IEnumerable<Point3d> points) : this() { this = Empty; foreach (var p in points) Union(p); }
        public static BoundingBox Empty => new BoundingBox { Min = new Point3d(1, 0, 0), Max = new Point3d(-1, 0, 0) };
        public static BoundingBox Unset => new BoundingBox { Min = Point3d.Unset, Max = Point3d.Unset };
        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Point3d Center => new Point3d((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);
        public Vector3d Diagonal => Max - Min;
        public double Volume => IsValid ? Diagonal.X * Diagonal.Y * Diagonal.Z : 0;
        public double Area { get { var d = Diagonal; return IsValid ? 2 * (d.X * d.Y + d.Y * d.Z + d.Z * d.X) : 0; } }
        /// <summary>Eight corners: the bottom four counter-clockwise from Min, then the top four.</summary>
        public Point3d[] GetCorners()
        {
            if (!IsValid) return null;
            double x0 = Min.X, y0 = Min.Y, z0 = Min.Z, x1 = Max.X, y1 = Max.Y, z1 = Max.Z;
            return new[] { new Point3d(x0, y0, z0), new Point3d(x1, y0, z0), new Point3d(x1, y1, z0), new Point3d(x0, y1, z0),
                           new Point3d(x0, y0, z1), new Point3d(x1, y0, z1), new Point3d(x1, y1, z1), new Point3d(x0, y1, z1) };
        }
        public void Union(Point3d p)
        {
            if (!p.IsValid) return;
            if (!IsValid) { Min = p; Max = p; return; }
            Min = new Point3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
            Max = new Point3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
        }
        public void Union(BoundingBox b) { if (!b.IsValid) return; Union(b.Min); Union(b.Max); }
        public static BoundingBox Union(BoundingBox a, BoundingBox b) { var r = a; r.Union(b); return r; }
        public static BoundingBox Union(BoundingBox a, Point3d p) { var r = a; r.Union(p); return r; }
        public static BoundingBox Intersection(BoundingBox a, BoundingBox b)
        {
            if (!a.IsValid || !b.IsValid) return Empty;
            var r = new BoundingBox
            {
                Min = new Point3d(Math.Max(a.Min.X, b.Min.X), Math.Max(a.Min.Y, b.Min.Y), Math.Max(a.Min.Z, b.Min.Z)),
                Max = new Point3d(Math.Min(a.Max.X, b.Max.X), Math.Min(a.Max.Y, b.Max.Y), Math.Min(a.Max.Z, b.Max.Z))
            };
            return r.IsValid ? r : Empty;
        }
        public bool Contains(Point3d p) => Contains(p, false);
        public bool Contains(Point3d p, bool strict) => IsValid && (strict
            ? p.X > Min.X && p.X < Max.X && p.Y > Min.Y && p.Y < Max.Y && p.Z > Min.Z && p.Z < Max.Z
            : p.X >= Min.X && p.X <= Max.X && p.Y >= Min.Y && p.Y <= Max.Y && p.Z >= Min.Z && p.Z <= Max.Z);
        public bool Contains(BoundingBox b) => b.IsValid && Contains(b.Min) && Contains(b.Max);
        public void Inflate(double d) => Inflate(d, d, d);
        public void Inflate(double x, double y, double z) { if (!IsValid) return; Min = Min - new Vector3d(x, y, z); Max = Max + new Vector3d(x, y, z); }
        public Point3d ClosestPoint(Point3d p) => new Point3d(Math.Max(Min.X, Math.Min(Max.X, p.X)), Math.Max(Min.Y, Math.Min(Max.Y, p.Y)), Math.Max(Min.Z, Math.Min(Max.Z, p.Z)));
        public bool Transform(Transform xf) { if (!IsValid) return false; this = new BoundingBox(GetCorners().Select(c => xf * c)); return true; }
        public Brep ToBrep() => Brep.CreateFromBox(this);
        public override string ToString() => Min + " - " + Max;
    }

    /// <summary>A box oriented by a plane, spanning three intervals of plane coordinates.</summary>
    public struct Box
    {
        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }
        public Interval Z { get; set; }
        public Box(Plane basePlane, Interval x, Interval y, Interval z) { Plane = basePlane; X = x; Y = y; Z = z; }
        public Box(BoundingBox bbox) : this(Plane.WorldXY, new Interval(bbox.Min.X, bbox.Max.X), new Interval(bbox.Min.Y, bbox.Max.Y), new Interval(bbox.Min.Z, bbox.Max.Z)) { }
        public Box(Plane basePlane, IEnumerable<Point3d> points) : this()
        {
            var bb = BoundingBox.Empty;
            foreach (var p in points) { basePlane.RemapToPlaneSpace(p, out var l); bb.Union(l); }
            Plane = basePlane;
            X = new Interval(bb.Min.X, bb.Max.X); Y = new Interval(bb.Min.Y, bb.Max.Y); Z = new Interval(bb.Min.Z, bb.Max.Z);
        }
        public static Box Unset => new Box(Plane.Unset, Interval.Unset, Interval.Unset, Interval.Unset);
        public bool IsValid => Plane.IsValid && X.IsValid && Y.IsValid && Z.IsValid && X.T0 <= X.T1 && Y.T0 <= Y.T1 && Z.T0 <= Z.T1;
        public Point3d Center => Plane.PointAt(X.Mid, Y.Mid, Z.Mid);
        public double Volume => Math.Abs(X.Length * Y.Length * Z.Length);
        public double Area => 2 * (Math.Abs(X.Length * Y.Length) + Math.Abs(Y.Length * Z.Length) + Math.Abs(Z.Length * X.Length));
        public Point3d PointAt(double x, double y, double z) => Plane.PointAt(X.ParameterAt(x), Y.ParameterAt(y), Z.ParameterAt(z));
        /// <summary>Eight corners in the same order as BoundingBox.GetCorners, in plane coordinates.</summary>
        public Point3d[] GetCorners()
        {
            var pl = Plane;
            double x0 = X.Min, y0 = Y.Min, z0 = Z.Min, x1 = X.Max, y1 = Y.Max, z1 = Z.Max;
            return new[] { pl.PointAt(x0, y0, z0), pl.PointAt(x1, y0, z0), pl.PointAt(x1, y1, z0), pl.PointAt(x0, y1, z0),
                           pl.PointAt(x0, y0, z1), pl.PointAt(x1, y0, z1), pl.PointAt(x1, y1, z1), pl.PointAt(x0, y1, z1) };
        }
        public BoundingBox BoundingBox => new BoundingBox(GetCorners());
        public bool Contains(Point3d p) { Plane.RemapToPlaneSpace(p, out var l); return X.IncludesParameter(l.X) && Y.IncludesParameter(l.Y) && Z.IncludesParameter(l.Z); }
        public bool Transform(Transform xf) { var p = Plane; if (!p.Transform(xf)) return false; Plane = p; return true; }
        public Brep ToBrep() => Brep.CreateFromBox(this);
        public override string ToString() => $"Box {Plane.Origin} [{X}] [{Y}] [{Z}]";
    }

    public struct Line
    {
        public Point3d From { get; set; }
        public Point3d To { get; set; }
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Line(Point3d start, Vector3d span) { From = start; To = start + span; }
        public Line(Point3d start, Vector3d direction, double length) { var d = direction; d.Unitize(); From = start; To = start + d * length; }
        public Line(double x0, double y0, double z0, double x1, double y1, double z1) : this(new Point3d(x0, y0, z0), new Point3d(x1, y1, z1)) { }
        public static Line Unset => new Line(Point3d.Unset, Point3d.Unset);
        public double Length => From.DistanceTo(To);
        public Vector3d Direction => To - From;
        public Vector3d UnitTangent { get { var d = Direction; d.Unitize(); return d; } }
        public bool IsValid => From.IsValid && To.IsValid && From != To;
        public Point3d PointAt(double t) => From + (To - From) * t;
        public double ClosestParameter(Point3d p) { var d = Direction; double l2 = d.SquareLength; return l2 == 0 ? 0 : ((p - From) * d) / l2; }
        public Point3d ClosestPoint(Point3d p, bool limitToFiniteSegment)
        {
            double t = ClosestParameter(p);
            if (limitToFiniteSegment) t = Math.Max(0, Math.Min(1, t));
            return PointAt(t);
        }
        public double DistanceTo(Point3d p, bool limitToFiniteSegment) => p.DistanceTo(ClosestPoint(p, limitToFiniteSegment));
        public BoundingBox BoundingBox => new BoundingBox(From, To);
        public bool Transform(Transform xf) { From = xf * From; To = xf * To; return true; }
        public void Flip() { var f = From; From = To; To = f; }
        public NurbsCurve ToNurbsCurve() => new LineCurve(this).ToNurbsCurve();
        public override string ToString() => From + "," + To;
    }

    public struct Ray3d
    {
        public Point3d Position { get; }
        public Vector3d Direction { get; }
        public Ray3d(Point3d position, Vector3d direction) { Position = position; Direction = direction; }
        public Point3d PointAt(double t) => Position + Direction * t;
    }

    public struct Circle
    {
        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Circle(double radius) : this(Plane.WorldXY, radius) { }
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
        public Circle(Point3d center, double radius) : this(new Plane(center, Vector3d.XAxis, Vector3d.YAxis), radius) { }
        public Circle(Plane plane, Point3d center, double radius) { var p = plane; p.Origin = center; Plane = p; Radius = radius; }
        /// <summary>Circle through three points.</summary>
        public Circle(Point3d a, Point3d b, Point3d c) : this()
        {
            var ab = b - a; var ac = c - a; var n = Vector3d.CrossProduct(ab, ac);
            double d = 2 * n.SquareLength;
            if (d < 1e-24) { Plane = Plane.Unset; Radius = 0; return; }
            var center = a + (Vector3d.CrossProduct(n, ab) * ac.SquareLength + Vector3d.CrossProduct(ac, n) * ab.SquareLength) / d;
            Plane = new Plane(center, a - center, Vector3d.CrossProduct(n, a - center));
            Radius = center.DistanceTo(a);
        }
        public Point3d Center { get => Plane.Origin; set { var p = Plane; p.Origin = value; Plane = p; } }
        public Vector3d Normal => Plane.ZAxis;
        public double Diameter => 2 * Radius;
        public double Circumference => 2 * Math.PI * Radius;
        public bool IsValid => Plane.IsValid && Radius > 0;
        public BoundingBox BoundingBox => new ArcCurve(this).GetBoundingBox(true);
        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
        public Vector3d TangentAt(double t) { var v = Plane.YAxis * Math.Cos(t) - Plane.XAxis * Math.Sin(t); v.Unitize(); return v; }
        public NurbsCurve ToNurbsCurve() => new ArcCurve(this).ToNurbsCurve();
        public bool Transform(Transform xf) { var p = Plane; var px = xf * (p.Origin + p.XAxis * Radius); if (!p.Transform(xf)) return false; Radius = p.Origin.DistanceTo(px); Plane = p; return true; }
    }

    public struct Arc
    {
        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Interval AngleDomain { get; set; }
        public Arc(Plane plane, double radius, double angleRadians) { Plane = plane; Radius = radius; AngleDomain = new Interval(0, angleRadians); }
        public Arc(Circle circle, double angleRadians) : this(circle.Plane, circle.Radius, angleRadians) { }
        public Arc(Circle circle, Interval angleIntervalRadians) { Plane = circle.Plane; Radius = circle.Radius; AngleDomain = angleIntervalRadians; }
        /// <summary>Arc from start through interior to end: on the circle through the three points, counted
        /// counter-clockwise about (interior-start)x(end-start), the interior comes before the end.</summary>
        public Arc(Point3d start, Point3d interior, Point3d end) : this()
        {
            var c = new Circle(start, interior, end);
            Plane = c.Plane; Radius = c.Radius;
            AngleDomain = new Interval(0, Ang(c.Plane, end));
        }
        static double Ang(Plane p, Point3d q) { p.ClosestParameter(q, out var u, out var v); var a = Math.Atan2(v, u); return a < 0 ? a + 2 * Math.PI : a; }
        public Point3d Center => Plane.Origin;
        public double Angle => AngleDomain.Length;
        public double Length => Math.Abs(Angle) * Radius;
        public bool IsValid => Plane.IsValid && Radius > 0 && Angle != 0;
        public bool IsCircle => Math.Abs(Math.Abs(Angle) - 2 * Math.PI) < 1e-9;
        public Point3d StartPoint => PointAt(AngleDomain.T0);
        public Point3d EndPoint => PointAt(AngleDomain.T1);
        public Point3d MidPoint => PointAt(AngleDomain.Mid);
        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
        public NurbsCurve ToNurbsCurve() => new ArcCurve(this).ToNurbsCurve();
    }

    public class Polyline : Rhino.Collections.Point3dList
    {
        public Polyline() { }
        public Polyline(int capacity) : base(capacity) { }
        public Polyline(IEnumerable<Point3d> pts) : base(pts) { }
        /// <summary>
        /// This stub only asks for two or more points. RhinoCommon's Polyline.IsValid also rejects
        /// invalid points and zero-length segments, so a polyline with a repeated vertex passes
        /// here but not there.
        /// </summary>
        public bool IsValid => Count >= 2;
        public bool IsClosed => Count > 2 && this[0].DistanceTo(this[Count - 1]) <= RhinoMath.ZeroTolerance;
        public int SegmentCount => Math.Max(0, Count - 1);
        public double Length { get { double l = 0; for (int i = 1; i < Count; i++) l += this[i - 1].DistanceTo(this[i]); return l; } }
        public Line SegmentAt(int i) => new Line(this[i], this[i + 1]);
        public Line[] GetSegments() => Enumerable.Range(0, SegmentCount).Select(SegmentAt).ToArray();
        public Point3d PointAt(double t)
        {
            if (Count == 0) return Point3d.Unset;
            int i = (int)Math.Floor(t); if (i < 0) i = 0; if (i >= Count - 1) return i == 0 ? this[0] : t >= Count - 1 ? this[Count - 1] : this[Count - 1];
            return SegmentAt(i).PointAt(t - i);
        }
        public Point3d CenterPoint() { var c = new Vector3d(); int n = IsClosed ? Count - 1 : Count; for (int i = 0; i < n; i++) c += new Vector3d(this[i]); return n == 0 ? Point3d.Unset : new Point3d(c / n); }
        public PolylineCurve ToPolylineCurve() => new PolylineCurve(this);
        public NurbsCurve ToNurbsCurve() => new PolylineCurve(this).ToNurbsCurve();
        public Polyline Duplicate() => new Polyline(this);
    }
}
