// Stand-in for Grasshopper's application and GUI (Grasshopper, Grasshopper.GUI, Grasshopper.Plugin): the
// plug-in object Rhino hands out, the editor and one plain canvas (a WinForms control with a viewport that maps
// canvas to screen coordinates; it renders nothing, a renderer is not rebuilt), and the Instances registry.
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper
{
    public delegate void CanvasCreatedEventHandler(GH_Canvas canvas);

    /// <summary>The application-wide objects: editor, active canvas, open documents, component server.</summary>
    public static class Instances
    {
        static GH_ComponentServer s_server;
        public static GH_DocumentEditor DocumentEditor { get; internal set; }
        public static GH_Canvas ActiveCanvas { get; internal set; }
        public static GH_DocumentServer DocumentServer { get; } = new();
        public static GH_ComponentServer ComponentServer => s_server ??= new GH_ComponentServer();
        public static event CanvasCreatedEventHandler CanvasCreated;
        public static event EventHandler DocumentEditorCreated;

        /// <summary>Creates the editor and its canvas once; raises DocumentEditorCreated and CanvasCreated.</summary>
        internal static void LoadEditor()
        {
            if (DocumentEditor != null) return;
            try { DocumentEditor = new GH_DocumentEditor(); }
            catch (TypeInitializationException e)
            {
                // WinForms needs a display (Xvfb here); without one there is no canvas.
                Rhino.RhinoApp.WriteLine("Grasshopper: the canvas could not be created: " + (e.InnerException ?? e).Message);
                return;
            }
            ActiveCanvas = DocumentEditor.Canvas;
            DocumentEditorCreated?.Invoke(DocumentEditor, EventArgs.Empty);
            CanvasCreated?.Invoke(ActiveCanvas);
        }
    }

    public static class CentralSettings
    {
        public static bool CanvasObjectIcons { get; set; } = true;
        public static bool CanvasFancyWires { get; set; } = true;
    }
}

namespace Grasshopper.Plugin
{
    /// <summary>What RhinoApp.GetPlugInObject("Grasshopper") hands out.</summary>
    public class GH_RhinoScriptInterface
    {
        public bool IsEditorLoaded() => Instances.DocumentEditor != null;
        public void LoadEditor() => Instances.LoadEditor();
        public void ShowEditor() { Instances.LoadEditor(); Instances.DocumentEditor.Visible = true; }
        public void HideEditor() { if (Instances.DocumentEditor != null) Instances.DocumentEditor.Visible = false; }
        public bool IsEditorVisible() => Instances.DocumentEditor?.Visible == true;
        public void DisableSolver() => GH_Document.EnableSolutions = false;
        public void EnableSolver() => GH_Document.EnableSolutions = true;
    }

    /// <summary>Grasshopper as a Rhino plug-in.</summary>
    [Guid("b45a29b1-4343-4035-989e-044e8580d9cf")]
    public class GH_RhinoPlugIn : Rhino.PlugIns.PlugIn
    {
        static readonly GH_RhinoScriptInterface Script = new();
        public override object GetPlugInObject() => Script;
    }
}

namespace Grasshopper.GUI
{
    /// <summary>The editor window (kept as a plain object: no window opens here).</summary>
    public class GH_DocumentEditor
    {
        public GH_DocumentEditor() { Canvas = new GH_Canvas(); }
        public GH_Canvas Canvas { get; }
        public bool Visible { get; set; }
        public string Text { get; set; } = "Grasshopper";
        /// <summary>Runs the delegate on Rhino's UI thread.</summary>
        public IAsyncResult BeginInvoke(Delegate method, params object[] args)
        {
            // This returns null, not the IAsyncResult that Control.BeginInvoke gives, so a caller
            // cannot wait for the call or end it. The delegate is only posted to Rhino's UI
            // thread.
            Rhino.RhinoApp.InvokeOnUiThread(method, args);
            return null;
        }
        /// <summary>
        /// The delegate runs directly on the calling thread. Control.Invoke would instead marshal
        /// it to the thread that owns the control.
        /// </summary>
        public object Invoke(Delegate method, params object[] args) => method.DynamicInvoke(args);
    }

    /// <summary>A mouse event in control and canvas coordinates.</summary>
    public class GH_CanvasMouseEvent
    {
        public GH_CanvasMouseEvent(GH_Viewport vp, MouseEventArgs e)
        {
            Viewport = vp; WinFormsEventArgs = e;
            ControlLocation = e.Location;
            CanvasLocation = vp.UnprojectPoint(new PointF(e.X, e.Y));
        }
        public GH_Viewport Viewport { get; }
        public MouseEventArgs WinFormsEventArgs { get; }
        public MouseButtons Button => WinFormsEventArgs.Button;
        public Point ControlLocation { get; }
        public PointF CanvasLocation { get; }
        public float CanvasX => CanvasLocation.X;
        public float CanvasY => CanvasLocation.Y;
    }

    public static class GH_FontServer
    {
        public static Font Standard { get; } = new(FontFamily.GenericSansSerif, 8f);
        public static Font StandardBold { get; } = new(FontFamily.GenericSansSerif, 8f, FontStyle.Bold);
        public static Font Small { get; } = new(FontFamily.GenericSansSerif, 6f);
        public static Font Large { get; } = new(FontFamily.GenericSansSerif, 12f);
        public static int StringWidth(string text, Font font) => TextRenderer.MeasureText(text ?? "", font).Width;
        public static Size MeasureString(string text, Font font) => TextRenderer.MeasureText(text ?? "", font);
    }
}

namespace Grasshopper.GUI.Canvas
{
    public enum GH_CanvasChannel { First, Groups, Wires, Objects, Overlay, Last }
    public enum GH_Palette { Normal, Hidden, Locked, Warning, Error, Black, White, Grey, Pink, Brown, Blue, Transparent }

    public delegate void CanvasPrePaintEventHandler(GH_Canvas sender);
    public delegate void CanvasPostPaintEventHandler(GH_Canvas sender);

    /// <summary>Maps canvas coordinates to control pixels: zoom about a mid point.</summary>
    public class GH_Viewport
    {
        public GH_Viewport() { }
        public GH_Viewport(GH_Viewport other) { Width = other.Width; Height = other.Height; Zoom = other.Zoom; MidPoint = other.MidPoint; }
        public int Width { get; set; } = 800;
        public int Height { get; set; } = 600;
        public float Zoom { get; set; } = 1f;
        public PointF MidPoint { get; set; }
        public PointF Target { get => MidPoint; set => MidPoint = value; }
        public RectangleF VisibleRegion => new(MidPoint.X - Width / 2f / Zoom, MidPoint.Y - Height / 2f / Zoom, Width / Zoom, Height / Zoom);
        /// <summary>
        /// The body is empty in this stub. The projection methods below work from Zoom and MidPoint
        /// on every call, so nothing is cached that would need rebuilding.
        /// </summary>
        public void ComputeProjection() { }
        public PointF ProjectPoint(PointF pt) => new((pt.X - MidPoint.X) * Zoom + Width / 2f, (pt.Y - MidPoint.Y) * Zoom + Height / 2f);
        public PointF UnprojectPoint(PointF pt) => new((pt.X - Width / 2f) / Zoom + MidPoint.X, (pt.Y - Height / 2f) / Zoom + MidPoint.Y);
        public RectangleF ProjectRectangle(RectangleF r)
        {
            var a = ProjectPoint(r.Location);
            return new RectangleF(a.X, a.Y, r.Width * Zoom, r.Height * Zoom);
        }
    }

    /// <summary>The canvas: shows one document; paints only what its paint handlers draw.</summary>
    public class GH_Canvas : UserControl
    {
        GH_Document m_doc;
        public GH_Canvas() { Size = new Size(1200, 800); Viewport = new GH_Viewport { Width = 1200, Height = 800 }; }
        public GH_Viewport Viewport { get; set; }
        public GH_Document Document
        {
            get => m_doc;
            set { if (m_doc == value) return; m_doc = value; DocumentChanged?.Invoke(this, EventArgs.Empty); }
        }
        public bool IsDocument => m_doc != null;
        /// <summary>The drawing surface while a paint pass runs (a bitmap of the canvas size).</summary>
        public Graphics Graphics { get; private set; }
        public event CanvasPrePaintEventHandler CanvasPrePaintObjects;
        public event CanvasPostPaintEventHandler CanvasPostPaintObjects;
        public event CanvasPostPaintEventHandler CanvasPostPaintWidgets;
        public event EventHandler DocumentChanged;

        /// <summary>One paint pass onto an off-screen bitmap, raising the paint events.</summary>
        public override void Refresh()
        {
            // Unlike Control.Refresh, nothing reaches the screen. The bitmap is disposed when the
            // method returns, and Graphics is null again once the pass ends, so paint handlers
            // must not keep it.
            var w = Math.Max(1, ClientSize.Width); var h = Math.Max(1, ClientSize.Height);
            using var bmp = new Bitmap(w, h);
            using var g = Graphics.FromImage(bmp);
            Graphics = g;
            try
            {
                CanvasPrePaintObjects?.Invoke(this);
                CanvasPostPaintObjects?.Invoke(this);
                CanvasPostPaintWidgets?.Invoke(this);
            }
            finally { Graphics = null; }
        }

        /// <summary>A renderer is not rebuilt: the tile is the background colour only.</summary>
        public Bitmap GenerateHiResImageTile(GH_Viewport vp, Color background)
        {
            var bmp = new Bitmap(Math.Max(1, vp.Width), Math.Max(1, vp.Height));
            using var g = Graphics.FromImage(bmp);
            g.Clear(background);
            return bmp;
        }

        /// <summary>Creates the object of that component id at the canvas point and adds it to the document.</summary>
        public bool InstantiateNewObject(Guid id, PointF pivot, bool update)
        {
            var obj = Instances.ComponentServer.EmitObjectProxy(id)?.CreateInstance();
            if (obj == null || m_doc == null) return false;
            if (obj.Attributes == null) obj.CreateAttributes();
            obj.Attributes.Pivot = pivot;
            return m_doc.AddObject(obj, update);
        }
        /// <summary>
        /// The init string is ignored here. Grasshopper uses it to set up the new object.
        /// </summary>
        public bool InstantiateNewObject(Guid id, string init, PointF pivot, bool update) => InstantiateNewObject(id, pivot, update);
    }

    /// <summary>A rounded box with grips, as widgets draw them.</summary>
    public class GH_Capsule : IDisposable
    {
        GH_Capsule(RectangleF box) { Box = box; }
        public RectangleF Box { get; }
        public string Text { get; set; }
        public List<float> InputGrips { get; } = new();
        public List<float> OutputGrips { get; } = new();
        /// <summary>
        /// The palette is ignored, and in the overload below the radius and highlight are ignored
        /// too. Render draws a plain square-cornered outline, not Grasshopper's shaded rounded
        /// capsule.
        /// </summary>
        public static GH_Capsule CreateCapsule(RectangleF box, GH_Palette palette) => new(box);
        public static GH_Capsule CreateCapsule(RectangleF box, GH_Palette palette, int radius, int highlight) => new(box);
        public static GH_Capsule CreateTextCapsule(RectangleF box, RectangleF textbox, GH_Palette palette, string text) => new(box) { Text = text };
        public static GH_Capsule CreateTextCapsule(RectangleF box, RectangleF textbox, GH_Palette palette, string text, int radius, int highlight) => new(box) { Text = text };
        public void AddInputGrip(float y) => InputGrips.Add(y);
        public void AddOutputGrip(float y) => OutputGrips.Add(y);
        public void Render(Graphics g, bool selected, bool locked, bool hidden)
        {
            using var pen = new Pen(selected ? Color.DarkGreen : Color.Black);
            g.DrawRectangle(pen, Box.X, Box.Y, Box.Width, Box.Height);
            if (Text != null) g.DrawString(Text, Grasshopper.GUI.GH_FontServer.Standard, Brushes.Black, Box.X + 2, Box.Y + 2);
        }
        /// <summary>
        /// The colour argument is ignored. This draws the same black outline as an unselected
        /// capsule.
        /// </summary>
        public void Render(Graphics g, Color colour) => Render(g, false, false, false);
        public void Dispose() { }
    }
}

namespace Grasshopper.GUI.Widgets
{
    /// <summary>A canvas widget: drawn over the canvas, may take mouse events.</summary>
    public abstract class GH_Widget
    {
        public abstract string Name { get; }
        public abstract string Description { get; }
        public abstract Bitmap Icon_24x24 { get; }
        public virtual bool Visible { get; set; } = true;
        public GH_Canvas Owner { get; set; }
        public abstract void Render(GH_Canvas canvas);
        public abstract bool Contains(Point pt_control, PointF pt_canvas);
        public virtual GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual bool IsTooltipRegion(PointF canvas_coordinate) => false;
    }
}
