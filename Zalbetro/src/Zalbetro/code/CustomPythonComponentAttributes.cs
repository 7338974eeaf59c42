/*
 * Lays out and draws a Grasshopper component body that shows only the parameters whose names
 * appear in the owner's config, and folds the rest behind a clickable "Options" bar. Layout sizes
 * the body from the widest parameter nickname and stacks visible inputs and outputs in 30-unit
 * rows. It then places the bar below them and either lists the hidden parameters beneath it or
 * parks them at a 1x1 spot with hidden wires. Render reads the pivots, bounds and _accordionBounds
 * that Layout stored, so it depends on Layout having run for the current expansion state. A left
 * click on the bar flips _isExpanded and expires the layout, and a double click elsewhere on the
 * body opens an editor dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Eto.Forms;
using Rhino;
using Newtonsoft.Json;

namespace Zalbetro.code
{
    public class CustomPythonComponentAttributes : GH_ComponentAttributes
    {
        /// <summary>
        /// Shared by every instance and used both to measure nicknames in Layout and to draw labels
        /// in Render, so the measured widths match the drawn text.
        /// </summary>
        private static Font s_paramFont = new Font("Arial", 6);
        /// <summary>
        /// Rectangle of the Options bar, set at the end of Layout and read by Render for drawing
        /// and by both mouse handlers for hit-testing; it stays empty until the first Layout.
        /// </summary>
        private RectangleF _accordionBounds;
        /// <summary>
        /// Per-instance toggle that starts collapsed and is only flipped by a left click on the
        /// bar.
        /// </summary>
        private bool _isExpanded = false;

        public CustomPythonComponentAttributes(IGH_Component component) : base(component) { }

        protected override void Layout()
        {
            // The base layout runs first, so when the owner is not a CustomPythonComponent or has
            // no Config, its default placement is left untouched.
            base.Layout();

            var comp = Owner as CustomPythonComponent;
            if (comp == null || comp.Config == null) return;

            // 1. Separate visible and hidden inputs/outputs dynamically
            var visibleInputs = new List<IGH_Param>();
            var hiddenInputs = new List<IGH_Param>();
            foreach (var p in comp.Params.Input)
            {
                // Later steps assign Pivot and Bounds to p.Attributes, so parameters without
                // attributes get them created here.
                if (p.Attributes == null) p.CreateAttributes();
                // Matching uses Name, not NickName, and any parameter not listed falls into the
                // hidden group.
                if (comp.Config.VisibleInputs.Contains(p.Name)) visibleInputs.Add(p);
                else hiddenInputs.Add(p);
            }

            var visibleOutputs = new List<IGH_Param>();
            var hiddenOutputs = new List<IGH_Param>();
            foreach (var p in comp.Params.Output)
            {
                if (p.Attributes == null) p.CreateAttributes();
                if (comp.Config.VisibleOutputs.Contains(p.Name)) visibleOutputs.Add(p);
                else hiddenOutputs.Add(p);
            }

            int maxLeftWidth = 0;
            // Widths are measured over all parameters, hidden ones included, so the body keeps its
            // width when the bar is expanded.
            foreach (var p in comp.Params.Input)
                maxLeftWidth = Math.Max(maxLeftWidth, GH_FontServer.StringWidth(p.NickName, s_paramFont));

            int maxRightWidth = 0;
            foreach (var p in comp.Params.Output)
                maxRightWidth = Math.Max(maxRightWidth, GH_FontServer.StringWidth(p.NickName, s_paramFont));

            // Both columns take the widest nickname overall; e.g. widest input 20 and widest
            // output 35 give both 35, and centerWidth = max(35 + 35 + 30, 80) = 100.
            maxRightWidth = maxLeftWidth = Math.Max(maxLeftWidth, maxRightWidth);
            int centerWidth = Math.Max(maxLeftWidth + maxRightWidth + 30, 80);

            // Snaps the pivot to whole-number coordinates before the body is positioned from it.
            Pivot = GH_Convert.ToPoint(Pivot);
            PointF pivot = Pivot;

            float topY = pivot.Y;
            // The body is centred horizontally on the pivot with its top at the pivot's Y; its
            // height stays 0 until the end of Layout.
            m_innerBounds = new RectangleF(pivot.X - centerWidth / 2, topY, centerWidth, 0);

            // 2. Layout VISIBLE Parameters Only First
            float currentY = topY;
            foreach (var p in visibleInputs)
            {
                // The grip sits on the body's left edge at the middle of a 30-unit row, and the
                // label box is inset by 2.
                p.Attributes.Pivot = new PointF(m_innerBounds.Left, currentY + 15);
                p.Attributes.Bounds = new RectangleF(m_innerBounds.Left + 2, currentY, maxLeftWidth, 30);
                p.WireDisplay = GH_ParamWireDisplay.@default;
                currentY += 30;
            }

            float rightY = topY;
            foreach (var p in visibleOutputs)
            {
                p.Attributes.Pivot = new PointF(m_innerBounds.Right, rightY + 15);
                p.Attributes.Bounds = new RectangleF(m_innerBounds.Right - maxRightWidth - 2, rightY, maxRightWidth, 30);
                p.WireDisplay = GH_ParamWireDisplay.@default;
                // Restores the default wire display on recipients, undoing the hidden state set
                // when this output was last parked.
                foreach (var r in p.Recipients) r.WireDisplay = GH_ParamWireDisplay.@default;
                rightY += 30;
            }

            int minBodyHeight = 60; // Minimum body height above the accordion bar
            float contentBottom = Math.Max(currentY, rightY);
            // The bar sits under the taller column but never less than 60 below the pivot; e.g.
            // three visible inputs put it at topY + 90, while one input puts it at topY + 60.
            float accordionY = Math.Max(contentBottom, pivot.Y + minBodyHeight);
            // The bar is 15 units tall, so collapsed bodies end at its lower edge.
            float bottomY = accordionY + 15f;

            // 3. Layout hidden parameters below the accordion bar (if expanded)
            if (_isExpanded)
            {
                // Hidden rows start 5 units below the bar, with the same 30-unit spacing as the
                // visible ones.
                float hiddenLeftY = bottomY + 5f;
                foreach (var p in hiddenInputs)
                {
                    p.Attributes.Pivot = new PointF(m_innerBounds.Left, hiddenLeftY + 15);
                    p.Attributes.Bounds = new RectangleF(m_innerBounds.Left + 2, hiddenLeftY, maxLeftWidth, 30);
                    p.WireDisplay = GH_ParamWireDisplay.@default;
                    hiddenLeftY += 30;
                }

                float hiddenRightY = bottomY + 5f;
                foreach (var p in hiddenOutputs)
                {
                    p.Attributes.Pivot = new PointF(m_innerBounds.Right, hiddenRightY + 15);
                    p.Attributes.Bounds = new RectangleF(m_innerBounds.Right - maxRightWidth - 2, hiddenRightY, maxRightWidth, 30);
                    p.WireDisplay = GH_ParamWireDisplay.@default;
                    foreach (var r in p.Recipients) r.WireDisplay = GH_ParamWireDisplay.@default;
                    hiddenRightY += 30;
                }

                // Bottom is 5 units below whichever hidden column is longer.
                bottomY = Math.Max(hiddenLeftY, hiddenRightY) + 5f;
            }
            else
            {
                // Park hidden parameters at a collapsed 1x1 spot inside the accordion bar
                // and hide their wires.
                float parkLeftY = accordionY + 7.5f;
                // Parked parameters all share one point at the vertical middle of the bar, on the
                // body's left or right edge.
                float parkRightY = accordionY + 7.5f;
                foreach (var p in hiddenInputs)
                {
                    p.Attributes.Pivot = new PointF(m_innerBounds.Left, parkLeftY);
                    p.Attributes.Bounds = new RectangleF(m_innerBounds.Left, parkLeftY, 1, 1);
                    p.WireDisplay = GH_ParamWireDisplay.hidden;
                }
                foreach (var p in hiddenOutputs)
                {
                    p.Attributes.Pivot = new PointF(m_innerBounds.Right, parkRightY);
                    p.Attributes.Bounds = new RectangleF(m_innerBounds.Right, parkRightY, 1, 1);
                    p.WireDisplay = GH_ParamWireDisplay.hidden;
                    // A recipient's wire is hidden only when every one of its sources is a hidden
                    // output of this component; a single other source keeps it shown.
                    foreach (var r in p.Recipients) if (r.Sources.All(hiddenOutputs.Contains)) r.WireDisplay = GH_ParamWireDisplay.hidden;
                }
            }

            // Height runs from the body's top to bottomY, which is the bar's bottom when collapsed
            // or the end of the hidden rows when expanded.
            m_innerBounds.Height = bottomY - m_innerBounds.Y;
            // Outer bounds pad the inner box by 2 on every side, and the bar spans that full
            // padded width.
            Bounds = new RectangleF(m_innerBounds.X - 2f, m_innerBounds.Y - 2f, m_innerBounds.Width + 4f, m_innerBounds.Height + 4f);
            _accordionBounds = new RectangleF(Bounds.X, accordionY, Bounds.Width, 15);
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            // Only the Objects channel is custom-drawn; other channels, such as wires, go to the
            // base renderer.
            if (channel != GH_CanvasChannel.Objects)
            {
                base.Render(canvas, graphics, channel);
                return;
            }

            var comp = Owner as CustomPythonComponent;
            if (comp == null || comp.Config == null)
            {
                base.Render(canvas, graphics, channel);
                return;
            }

            // Draw Body Capsule
            var cap = GH_Capsule.CreateCapsule(new RectangleF(m_innerBounds.X - 2f, m_innerBounds.Y - 2f, m_innerBounds.Width + 4f, m_innerBounds.Height + 4f), GH_Palette.Normal, 2, 0);
            foreach (var p in comp.Params.Input)
            {
                // Grips are added only for shown parameters, and for all parameters when expanded,
                // matching the labels drawn below.
                if (comp.Config.VisibleInputs.Contains(p.Name) || _isExpanded) cap.AddInputGrip(p.Attributes.Pivot.Y);
            }
            foreach (var p in comp.Params.Output)
            {
                if (comp.Config.VisibleOutputs.Contains(p.Name) || _isExpanded) cap.AddOutputGrip(p.Attributes.Pivot.Y);
            }
            cap.Render(graphics, Selected, Owner.Locked, false);
            cap.Dispose();

            // Draw Parameter Labels based on Expansion state
            var brush = comp.Hidden ? Brushes.Gray : Brushes.Black;
            // One StringFormat is reused for input labels, output labels and the title, with its
            // alignment changed between uses.
            using var format = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center };
            foreach (var p in comp.Params.Input)
            {
                if (comp.Config.VisibleInputs.Contains(p.Name) || _isExpanded)
                    graphics.DrawString(p.NickName, s_paramFont, brush, p.Attributes.Bounds, format);
            }
            format.Alignment = StringAlignment.Far;
            foreach (var p in comp.Params.Output)
            {
                if (comp.Config.VisibleOutputs.Contains(p.Name) || _isExpanded)
                    graphics.DrawString(p.NickName, s_paramFont, brush, p.Attributes.Bounds, format);
            }

            // Icon or nickname in the title area
            bool showIcons = (Owner!.IconDisplayMode == GH_IconDisplayMode.icon || (Owner.IconDisplayMode == GH_IconDisplayMode.application && Grasshopper.CentralSettings.CanvasObjectIcons)) && comp.Icon_24x24 != null;
            // The title strip is 22 wide, centred in the body, and spans from the body's top down
            // to the bar.
            float availableHeight = _accordionBounds.Top - m_innerBounds.Top;
            RectangleF titleRect = new RectangleF(m_innerBounds.X + (m_innerBounds.Width - 22f) / 2f, m_innerBounds.Y, 22f, availableHeight);

            if (!showIcons)
            {
                // Draw Title background capsule only if NO icon
                GH_Capsule title = GH_Capsule.CreateCapsule(titleRect, GH_Palette.Black, 2, 0);
                title.Render(graphics, Selected, Owner.Locked, false);
                title.Dispose();
            }

            // Paint the icon directly onto the canvas
            if (showIcons)
            {
                // The 24x24 icon is centred in the title strip.
                RectangleF iconRect = new RectangleF(titleRect.X + (titleRect.Width - 24f) / 2f, titleRect.Y + (titleRect.Height - 24f) / 2f, 24f, 24f);
                graphics.DrawImage(comp.Icon_24x24!, iconRect);
            }
            else
            {
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;
                // Without an icon, the nickname is drawn vertically in white over the black title
                // capsule.
                format.FormatFlags = StringFormatFlags.DirectionVertical;
                using Font titleFont = new Font(GH_FontServer.Standard.FontFamily, 6f, FontStyle.Bold);
                graphics.DrawString(comp.NickName, titleFont, Brushes.White, titleRect, format);
            }

            // Draw the accordion bar
            string accordionText = _isExpanded ? "▲ Options" : "▼ Options";
            // The bar is drawn as a text capsule whose arrow reflects _isExpanded.
            GH_Capsule accordion = GH_Capsule.CreateTextCapsule(_accordionBounds, _accordionBounds, GH_Palette.Black, accordionText);
            accordion.Render(graphics, Selected, Owner.Locked, false);
            accordion.Dispose();
        }

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // A left click on the bar toggles the state, and ExpireLayout makes Layout rerun so
            // parameters move before the canvas redraw.
            if (e.Button == System.Windows.Forms.MouseButtons.Left && _accordionBounds.Contains(e.CanvasLocation))
            {
                _isExpanded = !_isExpanded;
                ExpireLayout();
                sender.Refresh();
                return GH_ObjectResponse.Handled;
            }
            return base.RespondToMouseDown(sender, e);
        }

        public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            var comp = Owner as CustomPythonComponent;
            // Only double clicks inside the body's bounds are handled; those on the bar are passed
            // to the base handler.
            if (comp != null && comp.Attributes.Bounds.Contains(e.CanvasLocation))
            {
                if (_accordionBounds.Contains(e.CanvasLocation))
                {
                    return base.RespondToMouseDoubleClick(sender, e);
                }

                // A new EditorDialog is created on each double click, shown with Show, parented to
                // the Eto main form and kept on top.
                var dialog = new EditorDialog(comp)
                {
                    Owner = Eto.Forms.Application.Instance.MainForm,
                    Topmost = true
                };
                dialog.Show();
                return GH_ObjectResponse.Handled;
            }
            return base.RespondToMouseDoubleClick(sender, e);
        }
    }
}
