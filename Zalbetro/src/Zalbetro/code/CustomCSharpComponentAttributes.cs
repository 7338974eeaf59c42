/*
 * Lays out and draws a Grasshopper component whose parameters fall into two groups, split by
 * whether the owner's Config lists the parameter's Name: listed ones always sit on the body, and
 * the rest appear below an "Options" bar only when expanded. When collapsed, the rest are parked
 * as 1x1 boxes on the bar and their wires are hidden. Layout writes parameter pivots and bounds,
 * m_innerBounds, Bounds and _accordionBounds, and Render reads those values back to draw the
 * capsule, grips, names, icon and bar. The mouse handlers flip _isExpanded and expire the layout,
 * so Layout runs again before the next paint; a double-click elsewhere on the body opens an
 * EditorDialog.
 */
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.GUI.Canvas;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Zalbetro.code
{
    public class CustomCSharpComponentAttributes : GH_ComponentAttributes
    {
        /// <summary>
        /// One static 6pt font is used both to measure nicknames in Layout and to draw them in
        /// Render, so the measured column widths fit the drawn text.
        /// </summary>
        private static System.Drawing.Font s_paramFont = new System.Drawing.Font("Arial", 6f);
        /// <summary>
        /// Set at the end of Layout, hit-tested by both mouse handlers and drawn by Render; until
        /// Layout runs it is an empty rectangle, so no click can hit it.
        /// </summary>
        private RectangleF _accordionBounds;
        /// <summary>
        /// Starts false, so every instance begins collapsed; only a left click on the bar changes
        /// it.
        /// </summary>
        private bool _isExpanded = false;

        public CustomCSharpComponentAttributes(IGH_Component component) : base(component) { }

        protected override void Layout()
        {
            // The base layout runs first; when the owner has a Config, the code below overwrites
            // the positions and bounds it set, otherwise its result stands.
            base.Layout();

            var owner = Owner as CustomCSharpComponent;
            if (owner == null || owner.Config == null) return;

            // --- 1. Cache parameters that are visible by default ---
            var primaryInputs = new List<IGH_Param>();
            var secondaryInputs = new List<IGH_Param>();
            foreach (var param in owner.Params.Input) {
                // Attributes are created when missing so the Pivot and Bounds assignments below
                // never hit a null.
                if (param.Attributes == null) param.CreateAttributes();
                if (owner.Config.VisibleInputs.Contains(param.Name)) primaryInputs.Add(param);
                else secondaryInputs.Add(param);
            }

            var primaryOutputs = new List<IGH_Param>();
            var secondaryOutputs = new List<IGH_Param>();
            foreach (var param in owner.Params.Output) {
                if (param.Attributes == null) param.CreateAttributes();
                if (owner.Config.VisibleOutputs.Contains(param.Name)) primaryOutputs.Add(param);
                else secondaryOutputs.Add(param);
            }

            // --- 2. Calculate max text widths ---
            int maxInputWidth = 0;
            foreach (var param in owner.Params.Input)
                maxInputWidth = System.Math.Max(maxInputWidth, GH_FontServer.StringWidth(param.NickName, s_paramFont));

            int maxOutputWidth = 0;
            foreach (var param in owner.Params.Output)
                maxOutputWidth = System.Math.Max(maxOutputWidth, GH_FontServer.StringWidth(param.NickName, s_paramFont));

            int maxWidth = System.Math.Max(maxInputWidth, maxOutputWidth);
            // Both columns take the widest nickname from either side, so the body stays symmetric.
            maxInputWidth = maxOutputWidth = maxWidth;

            int iconWidth = 30; // For the "Options" button
            // Example: widest input 20 and widest output 35 give 35 + 35 + 30 = 100; if every
            // nickname is 10 wide, 50 is raised to the minimum of 80.
            int componentWidth = System.Math.Max(maxInputWidth + maxOutputWidth + iconWidth, 80);

            // --- 3. Layout PRIMARY parameters (always visible) ---
            Pivot = GH_Convert.ToPoint(Pivot);
            float x = Pivot.X;
            float topY = Pivot.Y;

            // componentWidth / 2 is integer division, so an odd width such as 101 starts 50 to the
            // left of the pivot. Height stays 0 until step 5 sets it.
            m_innerBounds = new RectangleF(x - componentWidth / 2, topY, componentWidth, 0);
            float inputY = topY;
            foreach (var param in primaryInputs)
            {
                // Each row is 30 high; the grip pivot sits at the row's vertical centre on the
                // body edge, and the label box starts 2 pixels inside.
                param.Attributes.Pivot = new PointF(m_innerBounds.Left, inputY + 15f);
                param.Attributes.Bounds = new RectangleF(m_innerBounds.Left + 2f, inputY, maxInputWidth, 30f);
                // Reset to default because an earlier collapsed layout may have left this
                // parameter hidden.
                param.WireDisplay = GH_ParamWireDisplay.@default; // Normal style
                inputY += 30f;
            }

            float outputY = topY;
            foreach (var param in primaryOutputs)
            {
                param.Attributes.Pivot = new PointF(m_innerBounds.Right, outputY + 15f);
                param.Attributes.Bounds = new RectangleF(m_innerBounds.Right - maxOutputWidth - 2f, outputY, maxOutputWidth, 30f);
                param.WireDisplay = GH_ParamWireDisplay.@default; // Normal style
                
                // For each connected component downstream (recipient)...
                foreach (var recipient in param.Recipients)
                {
                    // ...set ITS input wire to the normal style.
                    recipient.WireDisplay = GH_ParamWireDisplay.@default;
                }
                
                outputY += 30f;
            }

            // Calculate the top section height and the Y position of the accordion bar
            int topSectionBottomPadding = 60;
            // Despite the name this is an absolute Y: the lower end of the two primary columns.
            float topSectionHeight = System.Math.Max(inputY, outputY);
            // The bar sits at least 60 below the top. Example: one primary input ends at top + 30,
            // so the bar goes to top + 60; four rows end at top + 120, which wins.
            float accordionBarY = System.Math.Max(topSectionHeight, Pivot.Y + topSectionBottomPadding);
            // The bar is 15 high, so componentBottom is its lower edge while collapsed.
            float componentBottom = accordionBarY + 15f;

            // --- 4. Position SECONDARY parameters ---
            if (_isExpanded)
            {
                // If expanded, layout the secondary params below the accordion bar
                float expandedInputY = componentBottom + 5f;
                foreach (var param in secondaryInputs)
                {
                    param.Attributes.Pivot = new PointF(m_innerBounds.Left, expandedInputY + 15f);
                    param.Attributes.Bounds = new RectangleF(m_innerBounds.Left + 2f, expandedInputY, maxInputWidth, 30f);
                    param.WireDisplay = GH_ParamWireDisplay.@default;
                    expandedInputY += 30f;
                }

                float expandedOutputY = componentBottom + 5f;
                foreach (var param in secondaryOutputs)
                {
                    param.Attributes.Pivot = new PointF(m_innerBounds.Right, expandedOutputY + 15f);
                    param.Attributes.Bounds = new RectangleF(m_innerBounds.Right - maxOutputWidth - 2f, expandedOutputY, maxOutputWidth, 30f);
                    param.WireDisplay = GH_ParamWireDisplay.@default;

                    // For each connected component downstream (recipient)...
                    foreach (var recipient in param.Recipients)
                    {
                        // ...set ITS input wire to the normal style.
                        recipient.WireDisplay = GH_ParamWireDisplay.@default;
                    }
                    
                    expandedOutputY += 30f;
                }
                // Update the maximum height of the component
                componentBottom = System.Math.Max(expandedInputY, expandedOutputY) + 5f;
            }
            else
            {
                // If collapsed, move secondary params to a tiny space on the accordion bar
                float parkedInputY = accordionBarY + 7.5f;
                // Uses accordionBarY like parkedInputY, so collapsed outputs land at the same
                // height as collapsed inputs.
                float parkedOutputY = accordionBarY + 7.5f;
                foreach (var param in secondaryInputs)
                {
                    param.Attributes.Pivot = new PointF(m_innerBounds.Left, parkedInputY);
                    // A 1x1 box takes no row space and almost no hit area but still gives wires an
                    // endpoint.
                    param.Attributes.Bounds = new RectangleF(m_innerBounds.Left, parkedInputY, 1f, 1f);
                    // Hides the wires coming into this parked input.
                    param.WireDisplay = GH_ParamWireDisplay.hidden;
                }
                foreach (var param in secondaryOutputs)
                {
                    param.Attributes.Pivot = new PointF(m_innerBounds.Right, parkedOutputY);
                    param.Attributes.Bounds = new RectangleF(m_innerBounds.Right, parkedOutputY, 1f, 1f);
                    param.WireDisplay = GH_ParamWireDisplay.hidden;

                    // For each connected component downstream (recipient)...
                    foreach (var recipient in param.Recipients)
                    {
                        // ...set ITS input wire to be hidden, unless it has a source that is not
                        // parked here.
                        if (recipient.Sources.All(secondaryOutputs.Contains)) recipient.WireDisplay = GH_ParamWireDisplay.hidden;
                    }
                }
            }

            // --- 5. Finalize component and accordion bounds ---
            m_innerBounds.Height = componentBottom - m_innerBounds.Y;
            // Two pixels of padding on every side, the same rectangle Render uses for the capsule.
            Bounds = new RectangleF(m_innerBounds.X -2, m_innerBounds.Y-2, m_innerBounds.Width+4, m_innerBounds.Height+4);

            // The bar spans the full padded width, so it lies inside Bounds and the double-click
            // handler's bounds test also covers it.
            _accordionBounds = new RectangleF(Bounds.X, accordionBarY, Bounds.Width, 15f);
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            // Only the Objects channel is custom; wires and other channels use the base drawing.
            if (channel == GH_CanvasChannel.Objects)
            {
                var owner = Owner as CustomCSharpComponent;
                // Without a Config, Layout also kept the base layout, so base drawing matches it.
                if (owner == null || owner.Config == null) { base.Render(canvas, graphics, channel); return; }

                // --- Part 1: Draw the capsule only around VISIBLE parameters ---
                var capsule = GH_Capsule.CreateCapsule(
                    new RectangleF(m_innerBounds.X -2, m_innerBounds.Y-2, m_innerBounds.Width+4, m_innerBounds.Height+4),
                    GH_Palette.Normal,2,0
                );
                foreach (var param in owner.Params.Input)
                {
                    // Grips go only on parameters that Layout gave a real row; this relies on
                    // Layout having run with the current _isExpanded, since it reads the pivots
                    // Layout set.
                    if (owner.Config.VisibleInputs.Contains(param.Name) || _isExpanded)
                    {
                        capsule.AddInputGrip(param.Attributes.Pivot.Y);
                    }
                }
                foreach (var param in owner.Params.Output)
                {
                    if (owner.Config.VisibleOutputs.Contains(param.Name) || _isExpanded)
                    {
                        capsule.AddOutputGrip(param.Attributes.Pivot.Y);
                    }
                }

                // Each capsule is disposed right after it is drawn.
                capsule.Render(graphics, Selected, owner.Locked, false); 
                capsule.Dispose();
                // Names are drawn grey when the owner's Hidden flag is set.
                var paramBrush = owner.Hidden ? Brushes.Gray : Brushes.Black;
                // One StringFormat serves all text in this block: Near for inputs, then Far for
                // outputs, then Center for the nickname; it is disposed when the block ends.
                using var nameStringFormat = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center };
                
                // Draw names for visible inputs
                foreach (var param in owner.Params.Input)
                {
                    if (owner.Config.VisibleInputs.Contains(param.Name) || _isExpanded)
                    {
                        graphics.DrawString(param.NickName, s_paramFont, paramBrush, param.Attributes.Bounds, nameStringFormat);
                    }
                }

                // Draw names for visible outputs
                nameStringFormat.Alignment = StringAlignment.Far;
                foreach (var param in owner.Params.Output)
                {
                    if (owner.Config.VisibleOutputs.Contains(param.Name) || _isExpanded)
                    {
                        graphics.DrawString(param.NickName, s_paramFont, paramBrush, param.Attributes.Bounds, nameStringFormat);
                    }
                }
                
                // --- Part 3: Draw the CENTERED ICON area ---
                bool isIconDisplay = ((owner.IconDisplayMode == GH_IconDisplayMode.icon ||
                                    (owner.IconDisplayMode == GH_IconDisplayMode.application && CentralSettings.CanvasObjectIcons))
                                    && owner.Icon_24x24 != null);
                                    
                int maxInputWidth = 0;
                foreach (var param in owner.Params.Input)
                    maxInputWidth = System.Math.Max(maxInputWidth, GH_FontServer.StringWidth(param.NickName, s_paramFont));

                int maxOutputWidth = 0;
                foreach (var param in owner.Params.Output)
                    maxOutputWidth = System.Math.Max(maxOutputWidth, GH_FontServer.StringWidth(param.NickName, s_paramFont));

                int maxWidth = System.Math.Max(maxInputWidth, maxOutputWidth);

                // The centre column runs from the top of the body down to the bar and is 22 wide.
                // Example: a body 100 wide puts it 39 in from the left edge.
                float iconAreaHeight = _accordionBounds.Top - m_innerBounds.Top;
                var iconArea = new RectangleF(
                    m_innerBounds.X + (m_innerBounds.Width - (20 + 2)) / 2f,
                    m_innerBounds.Y,
                    20 + 2,
                    iconAreaHeight
                );
                
                // Without an icon, a grey capsule fills the column and the nickname is drawn over
                // it in white.
                if (!isIconDisplay)
                {
                    var iconCapsule = GH_Capsule.CreateCapsule(iconArea, GH_Palette.Grey,2,0);
                    iconCapsule.Render(graphics, Selected, owner.Locked, false);
                    iconCapsule.Dispose();
                }
                if (isIconDisplay)
                {
                    float iconSide = 24f;
                    // The 24-pixel icon is centred on the 22-wide column, so it overhangs by 1
                    // pixel on each side: X + (22 - 24) / 2 = X - 1.
                    var iconBounds = new RectangleF(
                        iconArea.X + (iconArea.Width - iconSide) / 2f,
                        iconArea.Y + (iconArea.Height - iconSide) / 2f,
                        iconSide,
                        iconSide
                    );
                    graphics.DrawImage(owner.Icon_24x24, iconBounds);
                }
                else
                {
                    nameStringFormat.Alignment = StringAlignment.Center;
                    nameStringFormat.LineAlignment = StringAlignment.Center;
                    nameStringFormat.FormatFlags = StringFormatFlags.NoWrap; // Prevent text from wrapping and hiding it
                    using var font = new System.Drawing.Font(GH_FontServer.Standard.FontFamily, 6f, FontStyle.Bold);
                    graphics.DrawString(owner.NickName, font, Brushes.White, iconArea, nameStringFormat);
                }

                // --- Part 4: ACCORDION BAR (simple text capsule, between sections) ---
                var accordionLabel = _isExpanded ? "▲ Options" : "▼ Options";
                var accordionCapsule = GH_Capsule.CreateTextCapsule(_accordionBounds, _accordionBounds, GH_Palette.Grey, accordionLabel);
                accordionCapsule.Render(graphics, Selected, owner.Locked, false);
                accordionCapsule.Dispose();
            }
            else
            {
                base.Render(canvas, graphics, channel);
            }
        }

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // First, handle clicks on our custom UI (the accordion bar)
            if (e.Button == System.Windows.Forms.MouseButtons.Left && _accordionBounds.Contains(e.CanvasLocation))
            {
                _isExpanded = !_isExpanded;
                // Expiring the layout makes the canvas run Layout again with the new state before
                // the Refresh repaint; returning Handled keeps the base handler from also treating
                // the click as a selection.
                ExpireLayout();
                sender.Refresh();
                return GH_ObjectResponse.Handled;
            }

            // If not our custom UI, fall back to the default behavior (e.g., selection)
            return base.RespondToMouseDown(sender, e);
        }
        
        public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
        {

            if (Owner is CustomCSharpComponent component &&
                component.Attributes.Bounds.Contains(e.CanvasLocation))
            {
                // A double-click on the bar goes to the base handler, so it never opens the
                // editor.
                if (_accordionBounds.Contains(e.CanvasLocation)) return base.RespondToMouseDoubleClick(sender, e);
                // Each qualifying double-click builds a new dialog and shows it without blocking,
                // owned by the main window and kept on top.
                var editor = new EditorDialog(component)
                {
                    Owner = Eto.Forms.Application.Instance.MainForm, // Owner window
                    Topmost = true                                   // Keep on top
                };
                editor.Show();
                return GH_ObjectResponse.Handled;
            }

            // All other cases go to base behavior
            return base.RespondToMouseDoubleClick(sender, e);
        }
    }
}
