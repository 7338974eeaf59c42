// Stand-in for Grasshopper's special objects (Grasshopper.Kernel.Special, Grasshopper.Kernel.Graphs): slider,
// panel, toggle, value list, colour swatch, scribble, group and graph mapper, keeping their values and
// handing them on in solutions.
using System.Drawing;
using System.Globalization;
using GH_IO.Serialization;
using GH_IO.Types;
using Grasshopper.GUI.Base;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Graphs;
using Grasshopper.Kernel.Types;

namespace Grasshopper.GUI.Base
{
    public enum GH_SliderAccuracy { Float, Integer, Even, Odd }

    /// <summary>The slider's range, rounding and value.</summary>
    public class GH_SliderBase
    {
        decimal m_value = 0.25m;
        public decimal Minimum { get; set; } = 0m;
        public decimal Maximum { get; set; } = 1m;
        public GH_SliderAccuracy Type { get; set; } = GH_SliderAccuracy.Float;
        public int DecimalPlaces { get; set; } = 3;
        public decimal Value { get => Round(m_value); set => m_value = Math.Max(Minimum, Math.Min(Maximum, value)); }
        decimal Round(decimal v)
        {
            switch (Type)
            {
                case GH_SliderAccuracy.Integer: return Math.Round(v, 0, MidpointRounding.AwayFromZero);
                case GH_SliderAccuracy.Even: return 2 * Math.Round(v / 2, 0, MidpointRounding.AwayFromZero);
                case GH_SliderAccuracy.Odd: return 2 * Math.Round((v - 1) / 2, 0, MidpointRounding.AwayFromZero) + 1;
                default: return Math.Round(v, Math.Max(0, DecimalPlaces), MidpointRounding.AwayFromZero);
            }
        }
    }
}

namespace Grasshopper.Kernel.Special
{
    public class GH_NumberSlider : GH_Param<GH_Number>
    {
        public GH_NumberSlider() : base(new GH_InstanceDescription("Number Slider", "Slider", "Numeric slider for single values", "Params", "Input")) { }
        /// <summary>
        /// The component ids in this file are not the ones Grasshopper gives these objects, so an
        /// object saved by Grasshopper is not matched to these types by id.
        /// </summary>
        public override Guid ComponentGuid => new("b1c2d3e4-0001-4a6b-9c1d-5e0f6a7b8c01");
        public GH_SliderBase Slider { get; } = new();
        public decimal CurrentValue => Slider.Value;
        public bool SetSliderValue(decimal value) { Slider.Value = value; return true; }
        public override void CreateAttributes() => m_attributes = new GH_FloatingObjectAttributes(this, 200, 20);
        protected override void CollectVolatileData_Custom() => m_data.Append(new GH_Number((double)CurrentValue), new GH_Path(0));
        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            var s = writer.CreateChunk("Slider");
            s.SetDecimal("Min", Slider.Minimum); s.SetDecimal("Max", Slider.Maximum); s.SetDecimal("Value", Slider.Value);
            s.SetInt32("Digits", Slider.DecimalPlaces); s.SetInt32("Interval", (int)Slider.Type);
            return true;
        }
        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            var s = reader.FindChunk("Slider");
            if (s == null) return true;
            Slider.Minimum = s.GetDecimal("Min"); Slider.Maximum = s.GetDecimal("Max");
            Slider.DecimalPlaces = s.GetInt32("Digits"); Slider.Type = (GH_SliderAccuracy)s.GetInt32("Interval");
            Slider.Value = s.GetDecimal("Value");
            return true;
        }
    }

    public class GH_PanelProperties
    {
        public bool Multiline { get; set; } = true;
        public bool Wrap { get; set; } = true;
        public bool DrawIndices { get; set; } = true;
        public bool DrawPaths { get; set; } = true;
        public Color Colour { get; set; } = Color.FromArgb(255, 255, 250, 90);
    }

    /// <summary>Shows the data wired into it, or hands on its own text.</summary>
    public class GH_Panel : GH_Param<GH_String>
    {
        public GH_Panel() : base(new GH_InstanceDescription("Panel", "Panel", "A panel for custom notes and text values", "Params", "Input")) { Optional = true; }
        public override Guid ComponentGuid => new("b1c2d3e4-0002-4a6b-9c1d-5e0f6a7b8c02");
        public string UserText { get; set; } = "";
        public GH_PanelProperties Properties { get; } = new();
        public override void CreateAttributes() => m_attributes = new GH_FloatingObjectAttributes(this, 160, 100);
        protected override void CollectVolatileData_Custom()
        {
            if (Properties.Multiline) m_data.Append(new GH_String(UserText), new GH_Path(0));
            else foreach (var line in (UserText ?? "").Replace("\r\n", "\n").Split('\n')) m_data.Append(new GH_String(line), new GH_Path(0));
        }
        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetString("UserText", UserText ?? "");
            var p = writer.CreateChunk("PanelProperties");
            p.SetBoolean("Multiline", Properties.Multiline); p.SetBoolean("Wrap", Properties.Wrap);
            p.SetDrawingColor("Colour", Properties.Colour);
            return true;
        }
        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            string t = null;
            if (reader.TryGetString("UserText", ref t)) UserText = t;
            var p = reader.FindChunk("PanelProperties");
            if (p != null) { Properties.Multiline = p.GetBoolean("Multiline"); Properties.Wrap = p.GetBoolean("Wrap"); Properties.Colour = p.GetDrawingColor("Colour"); }
            return true;
        }
    }

    public class GH_BooleanToggle : GH_Param<GH_Boolean>
    {
        public GH_BooleanToggle() : base(new GH_InstanceDescription("Boolean Toggle", "Toggle", "Boolean (true/false) toggle", "Params", "Input")) { }
        public override Guid ComponentGuid => new("b1c2d3e4-0003-4a6b-9c1d-5e0f6a7b8c03");
        public bool Value { get; set; }
        public override void CreateAttributes() => m_attributes = new GH_FloatingObjectAttributes(this, 100, 22);
        protected override void CollectVolatileData_Custom() => m_data.Append(new GH_Boolean(Value), new GH_Path(0));
        public override bool Write(GH_IWriter writer) { base.Write(writer); writer.SetBoolean("ToggleValue", Value); return true; }
        public override bool Read(GH_IReader reader) { base.Read(reader); bool b = false; if (reader.TryGetBoolean("ToggleValue", ref b)) Value = b; return true; }
    }

    public enum GH_ValueListMode { CheckList, DropDown, Sequence, Cycle }

    public class GH_ValueListItem
    {
        public GH_ValueListItem(string name, string expression) { Name = name; Expression = expression; }
        public string Name { get; set; }
        public string Expression { get; set; }
        public bool Selected { get; set; }
        /// <summary>The expression's value: a number, a quoted text, or true/false.</summary>
        public IGH_Goo Value
        {
            get
            {
                // Only a quoted text, a plain number or true/false is recognised in this stub, and
                // anything else comes back as its own text, unlike Grasshopper, which evaluates
                // item expressions with its expression parser.
                var e = (Expression ?? "").Trim();
                if (e.Length >= 2 && e.StartsWith("\"") && e.EndsWith("\"")) return new GH_String(e.Substring(1, e.Length - 2));
                if (double.TryParse(e, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return new GH_Number(d);
                if (bool.TryParse(e, out var b)) return new GH_Boolean(b);
                return new GH_String(e);
            }
        }
    }

    public class GH_ValueList : GH_Param<IGH_Goo>
    {
        public GH_ValueList() : base(new GH_InstanceDescription("Value List", "List", "Provides a list of preset values to choose from", "Params", "Input"))
        {
            ListItems.Add(new GH_ValueListItem("One", "1") { Selected = true });
            ListItems.Add(new GH_ValueListItem("Two", "2"));
            ListItems.Add(new GH_ValueListItem("Three", "3"));
            ListItems.Add(new GH_ValueListItem("Four", "4"));
        }
        public override Guid ComponentGuid => new("b1c2d3e4-0004-4a6b-9c1d-5e0f6a7b8c04");
        public List<GH_ValueListItem> ListItems { get; } = new();
        public GH_ValueListMode ListMode { get; set; } = GH_ValueListMode.DropDown;
        public IEnumerable<GH_ValueListItem> SelectedItems => ListItems.Where(i => i.Selected);
        public GH_ValueListItem FirstSelectedItem => ListItems.FirstOrDefault(i => i.Selected);
        public void SelectItem(int index)
        {
            if (index < 0 || index >= ListItems.Count) return;
            if (ListMode != GH_ValueListMode.CheckList) foreach (var i in ListItems) i.Selected = false;
            ListItems[index].Selected = true;
        }
        public override void CreateAttributes() => m_attributes = new GH_FloatingObjectAttributes(this, 130, 22);
        protected override void CollectVolatileData_Custom()
        {
            foreach (var i in SelectedItems) m_data.Append(i.Value, new GH_Path(0));
        }
        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetInt32("ListMode", (int)ListMode);
            for (int i = 0; i < ListItems.Count; i++)
            {
                var c = writer.CreateChunk("ListItem", i);
                c.SetString("Name", ListItems[i].Name); c.SetString("Expression", ListItems[i].Expression); c.SetBoolean("Selected", ListItems[i].Selected);
            }
            return true;
        }
        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            int m = 0;
            if (reader.TryGetInt32("ListMode", ref m)) ListMode = (GH_ValueListMode)m;
            var items = reader.Chunks.Where(c => c.Name == "ListItem").OrderBy(c => c.Index).Cast<GH_IReader>().ToList();
            if (items.Count == 0) return true;
            ListItems.Clear();
            foreach (var c in items) ListItems.Add(new GH_ValueListItem(c.GetString("Name"), c.GetString("Expression")) { Selected = c.GetBoolean("Selected") });
            return true;
        }
    }

    public class GH_ColourSwatch : GH_Param<GH_Colour>
    {
        public GH_ColourSwatch() : base(new GH_InstanceDescription("Colour Swatch", "Swatch", "Colour (palette) swatch", "Params", "Input")) { }
        public override Guid ComponentGuid => new("b1c2d3e4-0005-4a6b-9c1d-5e0f6a7b8c05");
        public Color SwatchColour { get; set; } = Color.FromArgb(255, 200, 0, 0);
        public override void CreateAttributes() => m_attributes = new GH_FloatingObjectAttributes(this, 80, 22);
        protected override void CollectVolatileData_Custom() => m_data.Append(new GH_Colour(SwatchColour), new GH_Path(0));
        public override bool Write(GH_IWriter writer) { base.Write(writer); writer.SetDrawingColor("SwatchColor", SwatchColour); return true; }
        public override bool Read(GH_IReader reader) { base.Read(reader); if (reader.ItemExists("SwatchColor")) SwatchColour = reader.GetDrawingColor("SwatchColor"); return true; }
    }

    /// <summary>Free text on the canvas.</summary>
    public class GH_Scribble : GH_DocumentObject
    {
        Font m_font;
        public GH_Scribble() : base("Scribble", "Scribble", "A quick note", "Params", "Util") { }
        public override Guid ComponentGuid => new("b1c2d3e4-0006-4a6b-9c1d-5e0f6a7b8c06");
        public string Text { get; set; } = "";
        public Font Font { get => m_font ??= new Font(FontFamily.GenericSansSerif, 25f); set => m_font = value; }
        public override void CreateAttributes() => m_attributes = new GH_FloatingObjectAttributes(this, 150, 40);
        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetString("Text", Text ?? "");
            writer.SetString("Font", Font.FontFamily.Name); writer.SetSingle("Size", Font.Size);
            return true;
        }
        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            string t = null;
            if (reader.TryGetString("Text", ref t)) Text = t;
            if (reader.ItemExists("Size")) Font = new Font(reader.GetString("Font"), reader.GetSingle("Size"));
            return true;
        }
    }

    /// <summary>A coloured frame around a set of objects (by instance id).</summary>
    public class GH_Group : GH_DocumentObject
    {
        public GH_Group() : base("Group", "Group", "A group of objects", "Params", "Util") { }
        public override Guid ComponentGuid => new("b1c2d3e4-0007-4a6b-9c1d-5e0f6a7b8c07");
        public Color Colour { get; set; } = Color.FromArgb(150, 170, 135, 255);
        public List<Guid> ObjectIDs { get; } = new();
        public void AddObject(Guid id) { if (!ObjectIDs.Contains(id)) ObjectIDs.Add(id); }
        public void RemoveObject(Guid id) => ObjectIDs.Remove(id);
        public void ExpireCaches() => Attributes?.ExpireLayout();
        public override void CreateAttributes() => m_attributes = new GH_GroupAttributes(this);
        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetDrawingColor("Colour", Colour);
            writer.SetInt32("ID_Count", ObjectIDs.Count);
            for (int i = 0; i < ObjectIDs.Count; i++) writer.SetGuid("ID", i, ObjectIDs[i]);
            return true;
        }
        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            if (reader.ItemExists("Colour")) Colour = reader.GetDrawingColor("Colour");
            ObjectIDs.Clear();
            int n = 0;
            reader.TryGetInt32("ID_Count", ref n);
            for (int i = 0; i < n; i++) ObjectIDs.Add(reader.GetGuid("ID", i));
            return true;
        }
    }

    /// <summary>Maps numbers in 0..1 through a graph.</summary>
    public class GH_GraphMapper : GH_Param<GH_Number>
    {
        GH_GraphContainer m_container;
        public GH_GraphMapper() : base(new GH_InstanceDescription("Graph Mapper", "Graph", "Represents a numeric mapping function", "Params", "Input")) { }
        public override Guid ComponentGuid => new("b1c2d3e4-0008-4a6b-9c1d-5e0f6a7b8c08");
        public GH_GraphContainer Container { get => m_container; set => m_container = value; }
        public override void CreateAttributes() => m_attributes = new GH_FloatingObjectAttributes(this, 160, 160);
        public override void ComputeData()
        {
            if (m_container?.Graph == null) return;
            foreach (var b in m_data.Branches)
                for (int i = 0; i < b.Count; i++) if (b[i] != null) b[i] = new GH_Number(m_container.ValueAt(b[i].Value));
        }
        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            if (m_container?.Graph is { } g)
            {
                var c = writer.CreateChunk("Graph");
                c.SetString("GraphType", g.GetType().FullName);
                g.Write(c);
            }
            return true;
        }
        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            var c = reader.FindChunk("Graph");
            if (c != null && typeof(GH_GraphMapper).Assembly.GetType(c.GetString("GraphType")) is { } t)
            {
                var g = (IGH_Graph)Activator.CreateInstance(t);
                g.Read(c);
                m_container = new GH_GraphContainer(g);
            }
            return true;
        }
    }
}

namespace Grasshopper.Kernel.Graphs
{
    public interface IGH_Graph : GH_IO.GH_ISerializable
    {
        Guid GraphTypeID { get; }
        double ValueAt(double t);
        void Draw_PreRenderGraph(Graphics g, GH_GraphContainer cnt);
        void Draw_PostRenderGraph(Graphics g, GH_GraphContainer cnt);
    }

    /// <summary>A graph shaped by control points (read from "Node" items).</summary>
    public abstract class GH_AbstractGraph : IGH_Graph
    {
        protected List<GH_Point2D> m_nodes = new();
        public abstract Guid GraphTypeID { get; }
        public abstract double ValueAt(double t);
        public virtual void Draw_PreRenderGraph(Graphics g, GH_GraphContainer cnt) { }
        public virtual void Draw_PostRenderGraph(Graphics g, GH_GraphContainer cnt) { }
        public virtual bool Write(GH_IWriter writer)
        {
            for (int i = 0; i < m_nodes.Count; i++) writer.SetPoint2D("Node", i, m_nodes[i]);
            return true;
        }
        public virtual bool Read(GH_IReader reader)
        {
            var nodes = new List<GH_Point2D>();
            for (int i = 0; reader.ItemExists("Node", i); i++) nodes.Add(reader.GetPoint2D("Node", i));
            if (nodes.Count > 0) m_nodes = nodes;
            return true;
        }
        /// <summary>Piecewise-linear through the nodes (sorted by x).</summary>
        protected double ThroughNodes(double t)
        {
            var n = m_nodes.OrderBy(p => p.x).ToList();
            if (n.Count == 0) return t;
            if (t <= n[0].x) return n[0].y;
            for (int i = 1; i < n.Count; i++)
                if (t <= n[i].x) return n[i - 1].y + (n[i].y - n[i - 1].y) * (t - n[i - 1].x) / Math.Max(1e-12, n[i].x - n[i - 1].x);
            return n[n.Count - 1].y;
        }
    }

    public class GH_LinearGraph : GH_AbstractGraph
    {
        public GH_LinearGraph() { m_nodes.Add(new GH_Point2D(0, 0)); m_nodes.Add(new GH_Point2D(1, 1)); }
        public override Guid GraphTypeID => new("c1d2e3f4-0001-4b5a-8c9d-0e1f2a3b4c01");
        public override double ValueAt(double t) => ThroughNodes(t);
    }
    /// <summary>
    /// Bezier and conic graphs evaluate as straight segments through their nodes in this stub,
    /// unlike Grasshopper, where these graphs are smooth curves.
    /// </summary>
    public class GH_BezierGraph : GH_LinearGraph { public override Guid GraphTypeID => new("c1d2e3f4-0002-4b5a-8c9d-0e1f2a3b4c02"); }
    public class GH_ConicGraph : GH_LinearGraph { public override Guid GraphTypeID => new("c1d2e3f4-0003-4b5a-8c9d-0e1f2a3b4c03"); }
    /// <summary>
    /// The sine, parabola, Gaussian, power and square-root graphs in this stub are fixed curves
    /// that ignore the stored nodes, unlike Grasshopper, where grips on the graph reshape them.
    /// </summary>
    public class GH_SineGraph : GH_AbstractGraph
    {
        public override Guid GraphTypeID => new("c1d2e3f4-0004-4b5a-8c9d-0e1f2a3b4c04");
        public override double ValueAt(double t) => 0.5 + 0.5 * Math.Sin(2 * Math.PI * t);
    }
    public class GH_ParabolaGraph : GH_AbstractGraph
    {
        public override Guid GraphTypeID => new("c1d2e3f4-0005-4b5a-8c9d-0e1f2a3b4c05");
        public override double ValueAt(double t) => 4 * t * (1 - t);
    }
    public class GH_GaussianGraph : GH_AbstractGraph
    {
        public override Guid GraphTypeID => new("c1d2e3f4-0006-4b5a-8c9d-0e1f2a3b4c06");
        public override double ValueAt(double t) => Math.Exp(-Math.Pow((t - 0.5) / 0.15, 2) / 2);
    }
    public class GH_PowerGraph : GH_AbstractGraph
    {
        public override Guid GraphTypeID => new("c1d2e3f4-0007-4b5a-8c9d-0e1f2a3b4c07");
        public override double ValueAt(double t) => t * t;
    }
    public class GH_SquareRootGraph : GH_AbstractGraph
    {
        public override Guid GraphTypeID => new("c1d2e3f4-0008-4b5a-8c9d-0e1f2a3b4c08");
        public override double ValueAt(double t) => Math.Sqrt(Math.Max(0, t));
    }

    /// <summary>A graph with its x and y domains.</summary>
    public class GH_GraphContainer
    {
        readonly List<IGH_Graph> m_graphs = new();
        public GH_GraphContainer(IGH_Graph graph) { AddGraph(graph); }
        public IGH_Graph Graph => m_graphs.LastOrDefault();
        public double X0 { get; set; } = 0;
        public double X1 { get; set; } = 1;
        public double Y0 { get; set; } = 0;
        public double Y1 { get; set; } = 1;
        void AddGraph(IGH_Graph g) { if (g != null) m_graphs.Add(g); }
        public double ValueAt(double x)
        {
            var t = (x - X0) / (X1 - X0);
            return Y0 + (Y1 - Y0) * (Graph?.ValueAt(t) ?? t);
        }
    }
}
