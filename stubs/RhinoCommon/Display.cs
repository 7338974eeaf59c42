// Stand-in for RhinoCommon's views and display (Rhino.Display: RhinoView, RhinoViewport with a real camera, zoom and
// world/camera/clip/screen transforms, display modes, conduits, pipeline; Rhino.DocObjects.ViewportInfo;
// Rhino.DocObjects.Tables.ViewTable). No renderer is rebuilt: CaptureToBitmap gives a blank bitmap of the asked size.
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    using Rhino.Display;

    /// <summary>A camera: projection kind, location, direction, up, target distance and frustum size.</summary>
    public class ViewportInfo
    {
        internal bool Parallel;
        internal Point3d Loc = new Point3d(0, 0, 100);
        internal Vector3d Dir = -Vector3d.ZAxis, Up = Vector3d.YAxis;
        internal double TargetDist = 100;
        internal double HalfHeight = 20;        // parallel: half the frustum height in world units
        internal double Lens = 50;              // perspective: 35 mm equivalent focal length
        public ViewportInfo() { }
        public ViewportInfo(RhinoViewport viewport) { CopyFrom(viewport.Cam); }
        internal ViewportInfo(ViewportInfo other) { CopyFrom(other); }
        internal void CopyFrom(ViewportInfo o) { Parallel = o.Parallel; Loc = o.Loc; Dir = o.Dir; Up = o.Up; TargetDist = o.TargetDist; HalfHeight = o.HalfHeight; Lens = o.Lens; }
        public bool IsPerspectiveProjection => !Parallel;
        public bool IsParallelProjection => Parallel;
        public Point3d CameraLocation => Loc;
        public Vector3d CameraDirection => Dir;
        public Vector3d CameraUp => Up;
        public Point3d TargetPoint => Loc + Dir * TargetDist;
        public double Camera35mmLensLength => Lens;
    }
}

namespace Rhino.Display
{
    public enum DefinedViewportProjection { None = 0, Top, Bottom, Left, Right, Front, Back, Perspective, TwoPointPerspective, ParallelReflected }
    [Flags] public enum ViewTypeFilter { None = 0, Model = 1, Page = 2, UVEditor = 4, BlockEditor = 8, ModelStyleViews = Model | UVEditor | BlockEditor, All = 15 }
    public enum PointStyle { Simple = 0, ControlPoint, RoundControlPoint, Solid, RoundSimple, Square, Circle, X }

    public class DisplayModeDescription
    {
        /// <summary>
        /// The list is fixed in this stub and each Id is computed from the mode's name, so it will
        /// not equal the id Rhino gives the mode of that name, and modes a user makes in Rhino
        /// never appear here.
        /// </summary>
        static readonly DisplayModeDescription[] All =
            new[] { "Wireframe", "Shaded", "Rendered", "Ghosted", "X-Ray", "Technical", "Artistic", "Pen", "Arctic", "Monochrome", "Raytraced" }
            .Select(n => new DisplayModeDescription(n)).ToArray();
        DisplayModeDescription(string name)
        {
            EnglishName = name;
            using var md5 = System.Security.Cryptography.MD5.Create();
            Id = new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes("display mode " + name)));
        }
        public string EnglishName { get; }
        public string LocalName => EnglishName;
        public Guid Id { get; }
        public static DisplayModeDescription[] GetDisplayModes() => (DisplayModeDescription[])All.Clone();
        public static DisplayModeDescription GetDisplayMode(Guid id) => All.FirstOrDefault(d => d.Id == id);
        public static DisplayModeDescription FindByName(string englishName) => All.FirstOrDefault(d => string.Equals(d.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));
        public override string ToString() => EnglishName;
    }

    public class RhinoViewport
    {
        internal readonly ViewportInfo Cam = new ViewportInfo();
        readonly RhinoView _view;
        internal RhinoViewport(RhinoView view, string name) { _view = view; Name = name; }
        public string Name { get; set; }
        public Guid Id { get; } = Guid.NewGuid();
        public RhinoView ParentView => _view;
        public Size Size { get; set; } = new Size(1000, 750);
        public DisplayModeDescription DisplayMode { get; set; } = DisplayModeDescription.FindByName("Wireframe");
        public bool ConstructionGridVisible { get; set; } = true;
        public bool ConstructionAxesVisible { get; set; } = true;
        public bool WorldAxesVisible { get; set; } = true;
        public bool IsParallelProjection => Cam.Parallel;
        public bool IsPerspectiveProjection => !Cam.Parallel;
        public Point3d CameraLocation => Cam.Loc;
        public Vector3d CameraDirection => Cam.Dir;
        public Point3d CameraTarget => Cam.TargetPoint;
        public Vector3d CameraUp { get => Cam.Up; set => Cam.Up = Ortho(value, Cam.Dir); }
        public double Camera35mmLensLength { get => Cam.Lens; set { if (value > 0) Cam.Lens = value; } }
        double Aspect => Size.Height <= 0 ? 1 : Size.Width / (double)Size.Height;
        double TanHalfH => 18.0 / Cam.Lens;                     // 36 mm film width
        double TanHalfV => TanHalfH / Aspect;

        static Vector3d Ortho(Vector3d up, Vector3d dir)
        {
            var u = up - dir * (up * dir);
            if (!u.Unitize()) { u = Vector3d.ZAxis - dir * dir.Z; if (!u.Unitize()) { u = Vector3d.YAxis - dir * dir.Y; u.Unitize(); } }
            return u;
        }
        void Aim(Point3d location, Vector3d dir)
        {
            double d = dir.Length; if (d <= 0) return;
            Cam.Loc = location; dir.Unitize(); Cam.Dir = dir; Cam.TargetDist = d; Cam.Up = Ortho(Cam.Up, dir);
        }
        public bool SetCameraLocations(Point3d targetLocation, Point3d cameraLocation) { if (targetLocation == cameraLocation) return false; Aim(cameraLocation, targetLocation - cameraLocation); return true; }
        public void SetCameraLocation(Point3d cameraLocation, bool updateTargetLocation)
        {
            var target = Cam.TargetPoint;
            if (updateTargetLocation || cameraLocation == target) { Cam.Loc = cameraLocation; return; }
            Aim(cameraLocation, target - cameraLocation);
        }
        public void SetCameraTarget(Point3d targetLocation, bool updateCameraLocation)
        {
            if (updateCameraLocation) Cam.Loc = targetLocation - Cam.Dir * Cam.TargetDist;
            else if (targetLocation != Cam.Loc) Aim(Cam.Loc, targetLocation - Cam.Loc);
        }
        public void SetCameraDirection(Vector3d cameraDirection, bool updateTargetLocation)
        {
            var target = Cam.TargetPoint;
            if (!cameraDirection.Unitize()) return;
            Cam.Dir = cameraDirection; Cam.Up = Ortho(Cam.Up, cameraDirection);
            // Without updating the target the camera turns about the old target, at the same distance.
            if (!updateTargetLocation) Cam.Loc = target - cameraDirection * Cam.TargetDist;
        }
        public bool ChangeToParallelProjection(bool symmetricFrustum)
        {
            if (!Cam.Parallel) { Cam.HalfHeight = Cam.TargetDist * TanHalfV; Cam.Parallel = true; }
            return true;
        }
        public bool ChangeToPerspectiveProjection(bool symmetricFrustum, double lensLength)
        {
            if (lensLength > 0) Cam.Lens = lensLength;
            if (Cam.Parallel) { var target = Cam.TargetPoint; Cam.TargetDist = Cam.HalfHeight / TanHalfV; Cam.Loc = target - Cam.Dir * Cam.TargetDist; Cam.Parallel = false; }
            return true;
        }
        /// <summary>A standard view direction about the current target; the plane views are parallel.</summary>
        public bool SetProjection(DefinedViewportProjection projection, string viewName, bool updateConstructionPlane)
        {
            Vector3d dir, up = Vector3d.ZAxis;
            switch (projection)
            {
                case DefinedViewportProjection.Top: dir = -Vector3d.ZAxis; up = Vector3d.YAxis; break;
                case DefinedViewportProjection.Bottom: dir = Vector3d.ZAxis; up = Vector3d.YAxis; break;
                case DefinedViewportProjection.Front: dir = Vector3d.YAxis; break;
                case DefinedViewportProjection.Back: dir = -Vector3d.YAxis; break;
                case DefinedViewportProjection.Left: dir = Vector3d.XAxis; break;
                case DefinedViewportProjection.Right: dir = -Vector3d.XAxis; break;
                case DefinedViewportProjection.Perspective: dir = new Vector3d(-1, 1, -0.75); break;
                default: return false;
            }
            var target = Cam.TargetPoint;
            if (projection == DefinedViewportProjection.Perspective) ChangeToPerspectiveProjection(true, Cam.Lens); else ChangeToParallelProjection(true);
            dir.Unitize(); Cam.Dir = dir; Cam.Up = Ortho(up, dir); Cam.Loc = target - dir * Cam.TargetDist;
            if (viewName != null) Name = viewName;
            return true;
        }
        public bool SetViewProjection(ViewportInfo projection, bool updateTargetLocation)
        {
            if (projection == null) return false;
            Cam.CopyFrom(projection); return true;
        }

        /// <summary>Fits the box in view, about its centre, keeping the view direction.</summary>
        public bool ZoomBoundingBox(BoundingBox box)
        {
            if (!box.IsValid) return false;
            var c = box.Center; var right = Vector3d.CrossProduct(Cam.Dir, Cam.Up); var corners = box.GetCorners();
            double ex = corners.Max(p => Math.Abs((p - c) * right)), ey = corners.Max(p => Math.Abs((p - c) * Cam.Up)), ez = corners.Max(p => Math.Abs((p - c) * Cam.Dir));
            const double pad = 1.1;
            if (Cam.Parallel)
            {
                Cam.HalfHeight = Math.Max(Math.Max(ey, ex / Aspect) * pad, 1e-6);
                Cam.TargetDist = Math.Max(ez * 2 + Cam.HalfHeight, 1e-3);
            }
            else
            {
                // Each corner must lie inside the frustum: its lateral offset over its depth within tan(half angle).
                double dist = 0;
                foreach (var p in corners)
                {
                    var v = p - c; double along = v * Cam.Dir;
                    dist = Math.Max(dist, Math.Abs(v * right) * pad / TanHalfH - along);
                    dist = Math.Max(dist, Math.Abs(v * Cam.Up) * pad / TanHalfV - along);
                    dist = Math.Max(dist, -along + 1e-3);
                }
                Cam.TargetDist = Math.Max(dist, 1e-3);
            }
            Cam.Loc = c - Cam.Dir * Cam.TargetDist;
            return true;
        }
        /// <summary>Fits every visible object of the document (and what enabled conduits add); an empty model shows 20 x 20 units.</summary>
        public bool ZoomExtents()
        {
            var bb = BoundingBox.Empty;
            var doc = _view?.Document;
            if (doc != null) foreach (var o in doc.Objects.GetObjectList(new ObjectEnumeratorSettings { VisibleFilter = true })) bb.Union(o.Geometry.GetBoundingBox(true));
            var e = new CalculateBoundingBoxEventArgs(this);
            // This stub asks each enabled conduit's CalculateBoundingBox, whereas Rhino calls
            // CalculateBoundingBoxZoomExtents when zooming to extents, so a conduit that overrides
            // only that method adds nothing here.
            DisplayConduit.ForEachEnabled(k => k.RunCalculateBoundingBox(e));
            bb.Union(e.BoundingBox);
            if (!bb.IsValid) bb = new BoundingBox(new Point3d(-10, -10, 0), new Point3d(10, 10, 0));
            return ZoomBoundingBox(bb);
        }
        public bool Magnify(double magnificationFactor, bool mode)
        {
            if (magnificationFactor <= 0) return false;
            if (Cam.Parallel) Cam.HalfHeight /= magnificationFactor;
            else { var t = Cam.TargetPoint; Cam.TargetDist /= magnificationFactor; Cam.Loc = t - Cam.Dir * Cam.TargetDist; }
            return true;
        }

        // ----- transforms -----
        Transform WorldToCamera()
        {
            var right = Vector3d.CrossProduct(Cam.Dir, Cam.Up);
            var frame = new Plane(Cam.Loc, right, Cam.Up);   // Z = -direction
            return Transform.ChangeBasis(Plane.WorldXY, frame);
        }
        Transform CameraToClip()
        {
            double n = Math.Max(Cam.TargetDist * 1e-3, 1e-6), f = Cam.TargetDist * 1e3 + 1e3;
            var m = new Transform();
            if (Cam.Parallel)
            {
                double hh = Cam.HalfHeight, hw = hh * Aspect;
                m.M00 = 1 / hw; m.M11 = 1 / hh; m.M22 = -2 / (f - n); m.M23 = -(f + n) / (f - n); m.M33 = 1;
            }
            else
            {
                m.M00 = 1 / TanHalfH; m.M11 = 1 / TanHalfV; m.M22 = -(f + n) / (f - n); m.M23 = -2 * f * n / (f - n); m.M32 = -1;
            }
            return m;
        }
        Transform ClipToScreen()
        {
            var m = Transform.Identity; double w = Size.Width, h = Size.Height;
            m.M00 = w / 2; m.M03 = w / 2; m.M11 = -h / 2; m.M13 = h / 2; m.M22 = 0.5; m.M23 = 0.5;
            return m;
        }
        Transform FromWorld(CoordinateSystem cs) => cs switch
        {
            CoordinateSystem.World => Transform.Identity,
            CoordinateSystem.Camera => WorldToCamera(),
            CoordinateSystem.Clip => CameraToClip() * WorldToCamera(),
            _ => ClipToScreen() * CameraToClip() * WorldToCamera(),
        };
        /// <summary>Maps points from one coordinate system to another (screen: pixels, y down; clip: -1..1).</summary>
        public Transform GetTransform(CoordinateSystem sourceSystem, CoordinateSystem destinationSystem)
        {
            var toWorld = Transform.Identity;
            if (sourceSystem != CoordinateSystem.World) FromWorld(sourceSystem).TryGetInverse(out toWorld);
            return FromWorld(destinationSystem) * toWorld;
        }
        public Point2d WorldToClient(Point3d world) { var p = GetTransform(CoordinateSystem.World, CoordinateSystem.Screen) * world; return new Point2d(p.X, p.Y); }
        public Line ClientToWorld(Point2d client)
        {
            var inv = GetTransform(CoordinateSystem.Screen, CoordinateSystem.World);
            return new Line(inv * new Point3d(client.X, client.Y, 0), inv * new Point3d(client.X, client.Y, 1));
        }
        public bool GetCameraFrame(out Plane frame) { frame = new Plane(Cam.Loc, Vector3d.CrossProduct(Cam.Dir, Cam.Up), Cam.Up); return true; }
    }

    public class RhinoView
    {
        internal RhinoView(RhinoDoc doc, string name, DefinedViewportProjection proj)
        {
            Document = doc;
            ActiveViewport = new RhinoViewport(this, name);
            ActiveViewport.SetProjection(proj, null, false);
            if (proj == DefinedViewportProjection.Perspective) ActiveViewport.DisplayMode = DisplayModeDescription.FindByName("Shaded");
            ActiveViewport.ZoomBoundingBox(new BoundingBox(new Point3d(-10, -10, 0), new Point3d(10, 10, 0)));
        }
        public RhinoDoc Document { get; }
        public RhinoViewport ActiveViewport { get; }
        public RhinoViewport MainViewport => ActiveViewport;
        public Guid ActiveViewportID => ActiveViewport.Id;
        public Rectangle ClientRectangle => new Rectangle(System.Drawing.Point.Empty, ActiveViewport.Size);
        public Size Size => ActiveViewport.Size;
        public bool Maximized { get; set; }
        public int RedrawCount { get; private set; }
        /// <summary>
        /// Only counts the call: nothing is drawn and no conduit's draw methods run, unlike a
        /// redraw in Rhino.
        /// </summary>
        public void Redraw() => RedrawCount++;
        public Bitmap CaptureToBitmap() => CaptureToBitmap(ActiveViewport.Size);
        public Bitmap CaptureToBitmap(Size size) => CaptureToBitmap(size, ActiveViewport.DisplayMode);
        /// <summary>No renderer: a white bitmap of the asked size, for the caller to draw on.</summary>
        public Bitmap CaptureToBitmap(Size size, DisplayModeDescription mode)
        {
            if (size.Width <= 0 || size.Height <= 0) return null;
            var bmp = new Bitmap(size.Width, size.Height);
            using (var g = Graphics.FromImage(bmp)) g.Clear(Color.White);
            return bmp;
        }
        /// <summary>
        /// grid, worldAxes and cplaneAxes are ignored and the result is the same blank bitmap,
        /// where Rhino draws or leaves out the grid and axes as asked.
        /// </summary>
        public Bitmap CaptureToBitmap(bool grid, bool worldAxes, bool cplaneAxes) => CaptureToBitmap(ActiveViewport.Size);
        public override string ToString() => ActiveViewport.Name;
    }

    public class CalculateBoundingBoxEventArgs : EventArgs
    {
        BoundingBox _bb = BoundingBox.Empty;
        internal CalculateBoundingBoxEventArgs(RhinoViewport vp) { Viewport = vp; }
        public RhinoViewport Viewport { get; }
        public BoundingBox BoundingBox => _bb;
        public void IncludeBoundingBox(BoundingBox box) => _bb.Union(box);
    }
    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(RhinoViewport vp) { Viewport = vp; Display = new DisplayPipeline(vp); }
        public RhinoViewport Viewport { get; }
        public DisplayPipeline Display { get; }
    }
    public class CullObjectEventArgs : EventArgs
    {
        internal CullObjectEventArgs(RhinoObject o) { RhinoObject = o; }
        public RhinoObject RhinoObject { get; }
        public bool CullObject { get; set; }
    }
    public class DisplayMaterial
    {
        public DisplayMaterial() { }
        public DisplayMaterial(Color diffuse) { Diffuse = diffuse; }
        public DisplayMaterial(Color diffuse, double transparency) { Diffuse = diffuse; Transparency = transparency; }
        public Color Diffuse { get; set; } = Color.White;
        public double Transparency { get; set; }
    }
    /// <summary>Draw calls of a frame; no renderer draws them, so they only count.</summary>
    public class DisplayPipeline
    {
        internal DisplayPipeline(RhinoViewport vp) { Viewport = vp; }
        public RhinoViewport Viewport { get; }
        public int DrawCallCount { get; private set; }
        public void DrawBrepShaded(Brep brep, DisplayMaterial material) => DrawCallCount++;
        public void DrawBrepWires(Brep brep, Color color, int wireDensity) => DrawCallCount++;
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) => DrawCallCount++;
        public void DrawMeshWires(Mesh mesh, Color color) => DrawCallCount++;
        public void DrawCurve(Curve curve, Color color, int thickness) => DrawCallCount++;
        public void DrawCurve(Curve curve, Color color) => DrawCallCount++;
        public void DrawLine(Line line, Color color, int thickness) => DrawCallCount++;
        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) => DrawCallCount++;
        public void DrawPoint(Point3d point, Color color) => DrawCallCount++;
        public void DrawDot(Point3d location, string text) => DrawCallCount++;
    }

    public abstract class DisplayConduit
    {
        static readonly List<DisplayConduit> _enabled = new List<DisplayConduit>();
        bool _on;
        public bool Enabled
        {
            get => _on;
            set { lock (_enabled) { _on = value; _enabled.Remove(this); if (value) _enabled.Add(this); } }
        }
        internal static void ForEachEnabled(Action<DisplayConduit> a) { DisplayConduit[] all; lock (_enabled) all = _enabled.ToArray(); foreach (var c in all) a(c); }
        internal void RunCalculateBoundingBox(CalculateBoundingBoxEventArgs e) => CalculateBoundingBox(e);
        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void CalculateBoundingBoxZoomExtents(CalculateBoundingBoxEventArgs e) { }
        /// <summary>
        /// Of the overridable methods only CalculateBoundingBox is ever called in this stub, from
        /// ZoomExtents; ObjectCulling and the draw methods never run because no frame is drawn,
        /// unlike in Rhino.
        /// </summary>
        protected virtual void ObjectCulling(CullObjectEventArgs e) { }
        protected virtual void PreDrawObjects(DrawEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
        protected virtual void DrawForeground(DrawEventArgs e) { }
        protected virtual void DrawOverlay(DrawEventArgs e) { }
    }
}

namespace Rhino.DocObjects.Tables
{
    using Rhino.Display;

    /// <summary>The document's model views: Top, Front, Right and Perspective, Perspective active.</summary>
    public class ViewTable : IEnumerable<RhinoView>
    {
        readonly RhinoDoc _doc;
        readonly List<RhinoView> _views = new List<RhinoView>();
        RhinoView _active;
        internal ViewTable(RhinoDoc doc)
        {
            _doc = doc;
            _views.Add(new RhinoView(doc, "Top", DefinedViewportProjection.Top));
            _views.Add(new RhinoView(doc, "Front", DefinedViewportProjection.Front));
            _views.Add(new RhinoView(doc, "Right", DefinedViewportProjection.Right));
            _views.Add(new RhinoView(doc, "Perspective", DefinedViewportProjection.Perspective));
            _active = _views[3];
        }
        public RhinoDoc Document => _doc;
        public int Count => _views.Count;
        public RhinoView ActiveView { get => _active; set { if (value != null && _views.Contains(value)) _active = value; } }
        public RhinoView[] GetViewList(bool includeStandardViews, bool includePageViews) => includeStandardViews ? _views.ToArray() : new RhinoView[0];
        public RhinoView[] GetViewList(ViewTypeFilter filter) => (filter & ViewTypeFilter.Model) != 0 ? _views.ToArray() : new RhinoView[0];
        public RhinoView[] GetStandardRhinoViews() => _views.ToArray();
        public RhinoView Find(string mainViewportName, bool compareCase)
            => _views.FirstOrDefault(v => string.Equals(v.ActiveViewport.Name, mainViewportName, compareCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase));
        public RhinoView Find(Guid mainViewportId) => _views.FirstOrDefault(v => v.ActiveViewport.Id == mainViewportId);
        public void Redraw() { foreach (var v in _views) v.Redraw(); }
        /// <summary>
        /// Ignores its arguments and changes nothing, whereas in Rhino passing false holds back
        /// redraws until true is passed again.
        /// </summary>
        public bool EnableRedraw(bool enable, bool redrawDocument, bool redrawLayers) => true;
        public IEnumerator<RhinoView> GetEnumerator() => _views.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
