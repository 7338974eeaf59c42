// Stand-in for Grasshopper's canvas attributes (Grasshopper.Kernel.Attributes): where each object sits
// (pivot), its box (bounds), the wire grips of its params, and the layout that derives them. Nothing is drawn.
using System.Drawing;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Special;

namespace Grasshopper.Kernel
{
    public interface IGH_Attributes
    {
        PointF Pivot { get; set; }
        RectangleF Bounds { get; set; }
        bool Selected { get; set; }
        IGH_Attributes Parent { get; set; }
        IGH_Attributes GetTopLevel { get; }
        bool IsTopLevel { get; }
        IGH_DocumentObject DocObject { get; }
        Guid InstanceGuid { get; }
        bool HasInputGrip { get; }
        bool HasOutputGrip { get; }
        PointF InputGrip { get; }
        PointF OutputGrip { get; }
        void ExpireLayout();
        void PerformLayout();
        bool IsPickRegion(PointF point);
        GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e);
    }
}

namespace Grasshopper.Kernel.Attributes
{
    /// <summary>Attributes of one owner; the bounds follow the pivot, laid out again when either changes.</summary>
    public abstract class GH_Attributes<T> : IGH_Attributes where T : IGH_DocumentObject
    {
        protected PointF m_pivot;
        protected RectangleF m_bounds;
        bool m_dirty = true;
        protected GH_Attributes(T owner) { Owner = owner; }
        public T Owner { get; }
        public IGH_DocumentObject DocObject => Owner;
        public Guid InstanceGuid => Owner.InstanceGuid;
        /// <summary>
        /// Setting the pivot here marks the layout stale, and the Bounds getter below runs the
        /// layout again on the next read, so bounds follow a moved pivot by themselves.
        /// Grasshopper's own attributes only store the pivot, and their Bounds getter just returns
        /// the stored rectangle, leaving layout to explicit ExpireLayout and PerformLayout calls.
        /// </summary>
        public virtual PointF Pivot { get => m_pivot; set { m_pivot = value; m_dirty = true; } }
        public virtual RectangleF Bounds
        {
            get { if (m_dirty) PerformLayout(); return m_bounds; }
            set { m_bounds = value; m_dirty = false; }
        }
        public bool Selected { get; set; }
        public IGH_Attributes Parent { get; set; }
        public IGH_Attributes GetTopLevel => Parent?.GetTopLevel ?? this;
        public bool IsTopLevel => Parent == null;
        public virtual bool HasInputGrip => true;
        public virtual bool HasOutputGrip => true;
        public virtual PointF InputGrip { get { var b = Bounds; return new PointF(b.Left, b.Top + b.Height / 2); } }
        public virtual PointF OutputGrip { get { var b = Bounds; return new PointF(b.Right, b.Top + b.Height / 2); } }
        public virtual void ExpireLayout() => m_dirty = true;
        public void PerformLayout() { m_dirty = false; Layout(); }
        protected virtual void Layout() { }
        public virtual bool IsPickRegion(PointF point) => Bounds.Contains(point);
        public virtual GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel) { }
        public void RenderToCanvas(GH_Canvas canvas, GH_CanvasChannel channel) { if (canvas?.Graphics != null) Render(canvas, canvas.Graphics, channel); }

        /// <summary>Rough text width in canvas units.</summary>
        internal static float TextWidth(string s) => 6.5f * (s ?? "").Length + 8;
    }

    /// <summary>A top-level box of a fixed size around the pivot (params, widgets, notes).</summary>
    public class GH_FloatingObjectAttributes : GH_Attributes<IGH_DocumentObject>
    {
        readonly float m_w, m_h;
        public GH_FloatingObjectAttributes(IGH_DocumentObject owner, float width, float height) : base(owner) { m_w = width; m_h = height; }
        protected override void Layout() => m_bounds = new RectangleF(m_pivot.X - m_w / 2, m_pivot.Y - m_h / 2, m_w, m_h);
    }

    public class GH_FloatingParamAttributes : GH_Attributes<IGH_Param>
    {
        public GH_FloatingParamAttributes(IGH_Param owner) : base(owner) { }
        protected override void Layout()
        {
            float w = Math.Max(50, TextWidth(Owner.NickName));
            m_bounds = new RectangleF(m_pivot.X - w / 2, m_pivot.Y - 10, w, 20);
        }
    }

    /// <summary>A param drawn on the side of its component; the component lays it out.</summary>
    public class GH_LinkedParamAttributes : GH_Attributes<IGH_Param>
    {
        public GH_LinkedParamAttributes(IGH_Param owner, IGH_Attributes parent) : base(owner) { Parent = parent; }
        public override RectangleF Bounds
        {
            get { if (Parent is IGH_Attributes p) _ = p.Bounds; return base.Bounds; }
            set => base.Bounds = value;
        }
        protected override void Layout() { if (m_bounds.IsEmpty) m_bounds = new RectangleF(m_pivot.X - 15, m_pivot.Y - 10, 30, 20); }
    }

    /// <summary>The body in the middle, inputs on the left, outputs on the right, one row each.</summary>
    public class GH_ComponentAttributes : GH_Attributes<IGH_Component>
    {
        protected RectangleF m_innerBounds;
        public GH_ComponentAttributes(IGH_Component owner) : base(owner)
        {
            foreach (var p in owner.Params.Input.Concat(owner.Params.Output))
                if (p.Attributes == null || p.Attributes.Parent != this) p.Attributes = new GH_LinkedParamAttributes(p, this);
        }
        public override PointF InputGrip => new(Bounds.Left, Bounds.Top + Bounds.Height / 2);
        public override PointF OutputGrip => new(Bounds.Right, Bounds.Top + Bounds.Height / 2);

        protected override void Layout()
        {
            var ins = Owner.Params.Input; var outs = Owner.Params.Output;
            int rows = Math.Max(1, Math.Max(ins.Count, outs.Count));
            float h = Math.Max(40, rows * 20);
            float wi = ins.Count == 0 ? 0 : Math.Max(20, ins.Max(p => TextWidth(p.NickName)));
            float wo = outs.Count == 0 ? 0 : Math.Max(20, outs.Max(p => TextWidth(p.NickName)));
            float wb = Math.Max(24, Owner.NickName.Length > 0 ? 24 : 24);
            m_innerBounds = new RectangleF(m_pivot.X - wb / 2, m_pivot.Y - h / 2, wb, h);
            m_bounds = new RectangleF(m_innerBounds.Left - wi, m_innerBounds.Top, wi + wb + wo, h);
            LayoutInputParams(Owner, m_innerBounds);
            LayoutOutputParams(Owner, m_innerBounds);
        }

        public static void LayoutInputParams(IGH_Component owner, RectangleF box) => Side(owner.Params.Input, box, true);
        public static void LayoutOutputParams(IGH_Component owner, RectangleF box) => Side(owner.Params.Output, box, false);
        static void Side(List<IGH_Param> ps, RectangleF box, bool input)
        {
            if (ps.Count == 0) return;
            float w = Math.Max(20, ps.Max(p => TextWidth(p.NickName)));
            float step = box.Height / ps.Count;
            for (int i = 0; i < ps.Count; i++)
            {
                var a = ps[i].Attributes;
                if (a == null) continue;
                var r = new RectangleF(input ? box.Left - w : box.Right, box.Top + i * step, w, step);
                a.Pivot = new PointF(r.X + r.Width / 2, r.Y + r.Height / 2);
                a.Bounds = r;
            }
        }
        public static RectangleF LayoutBounds(IGH_Component owner, RectangleF bounds) => bounds;
    }

    /// <summary>The box around the group's members.</summary>
    public class GH_GroupAttributes : GH_Attributes<GH_Group>
    {
        public GH_GroupAttributes(GH_Group owner) : base(owner) { }
        public override bool HasInputGrip => false;
        public override bool HasOutputGrip => false;
        protected override void Layout()
        {
            var doc = Owner.OnPingDocument();
            var rects = Owner.ObjectIDs.Select(id => doc?.FindObject(id, true)).Where(o => o?.Attributes != null && !ReferenceEquals(o, Owner))
                             .Select(o => o.Attributes.Bounds).ToList();
            if (rects.Count == 0) { m_bounds = new RectangleF(m_pivot.X, m_pivot.Y, 0, 0); return; }
            var r = rects.Aggregate(RectangleF.Union);
            r.Inflate(10, 10);
            r.Y -= 10; r.Height += 10;
            m_bounds = r;
        }
        public override RectangleF Bounds { get { PerformLayout(); return m_bounds; } set => m_bounds = value; }
    }
}
