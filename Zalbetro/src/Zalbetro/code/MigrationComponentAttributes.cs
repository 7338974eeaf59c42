/*
 * Draws and handles a custom canvas object: a 120×44 button with a 12-unit flap below it. Clicking
 * the flap unfolds a panel with Python and C# toggles, a dropdown of options, and a MIGRATE NOW
 * button. Layout turns the expanded, dropdown, engine and selection state into rectangles, and
 * Render draws those rectangles. RespondToMouseDown hit-tests the same rectangles, changes state,
 * and calls ExpireLayout so Layout runs again. Migrate hands the document, the owning component
 * and the selected option's text to the Python or C# migration routine.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using System.Windows.Forms;

using Zalbetro.code.Migration;

namespace Zalbetro.code
{
    public class MigrationComponentAttributes : GH_ComponentAttributes
    {
        private RectangleF m_coreBounds;
        private RectangleF m_flapBounds;

        private bool m_isExpanded = false;
        /// <summary>
        /// Holds a valid value only after a Layout run with the panel expanded; otherwise it keeps
        /// stale values.
        /// </summary>
        private RectangleF m_expandedBounds;

        private RectangleF m_btnPythonBounds;
        private RectangleF m_btnCSharpBounds;

        private RectangleF m_dropdownBoxBounds;
        private RectangleF m_dropdownArrowBounds;
        
        private bool m_isDropdownOpen = false;
        /// <summary>
        /// One row per entry of CurrentOptions, rebuilt by Layout only while the dropdown is open.
        /// When the dropdown is closed the array is left stale, so every reader first checks
        /// m_isDropdownOpen.
        /// </summary>
        private RectangleF[] m_optionBounds;

        public enum EngineType { Python, CSharp }
        private EngineType m_targetEngine = EngineType.Python;

        private string[] m_pythonOptions = { "Old Python", "Iron Python", "Python 3" };
        private string[] m_csharpOptions = { "C# Current" };
        /// <summary>
        /// Index into CurrentOptions. It is reset to 0 whenever the engine changes, because the two
        /// lists differ in length (3 and 1).
        /// </summary>
        private int m_selectedIndex = 0;

        private string[] CurrentOptions => m_targetEngine == EngineType.Python ? m_pythonOptions : m_csharpOptions;

        private RectangleF m_migrateBtnBounds;
        
        public MigrationComponentAttributes(IGH_Component component) : base(component) { }

        protected override void Layout()
        {
            base.Layout();
            // Snaps the pivot to whole units so the drawn edges land on pixel boundaries.
            Pivot = GH_Convert.ToPoint(Pivot);
            
            // 1. Core Button Layout
            int width = 120;
            int height = 44;
            // The button is centred horizontally on the pivot, with its top at Pivot.Y. For
            // example, pivot (100,50) gives core X 40 to 160 and Y 50 to 94, and the flap spans Y
            // 94 to 106.
            m_coreBounds = new RectangleF(Pivot.X - (width / 2), Pivot.Y, width, height);
            m_flapBounds = new RectangleF(m_coreBounds.X, m_coreBounds.Bottom, m_coreBounds.Width, 12f);

            if (m_isExpanded)
            {
                float currentY = m_flapBounds.Bottom + 4;
                
                // Toggles
                float halfW = (m_coreBounds.Width / 2f) - 2f;
                m_btnPythonBounds = new RectangleF(m_coreBounds.X, currentY, halfW, 22);
                m_btnCSharpBounds = new RectangleF(m_coreBounds.X + halfW + 4, currentY, halfW, 22);
                currentY += 26;

                // Dropdown
                m_dropdownBoxBounds = new RectangleF(m_coreBounds.X, currentY, m_coreBounds.Width, 22);
                // The arrow cell is the rightmost 18 units of the dropdown box.
                m_dropdownArrowBounds = new RectangleF(m_dropdownBoxBounds.Right - 18, m_dropdownBoxBounds.Y, 18, m_dropdownBoxBounds.Height);
                currentY += 26;

                float optionsHeight = 0;
                if (m_isDropdownOpen)
                {
                    var opts = CurrentOptions;
                    m_optionBounds = new RectangleF[opts.Length];
                    for (int i = 0; i < opts.Length; i++)
                    {
                        // Option rows are stacked 22 units apart directly below the dropdown box.
                        m_optionBounds[i] = new RectangleF(m_dropdownBoxBounds.X, currentY + (i * 22), m_dropdownBoxBounds.Width, 22);
                    }
                    optionsHeight = opts.Length * 22;
                    currentY += optionsHeight;
                }

                // The migrate button sticks out 4 units past the core on each side and sits 4
                // units below the last element.
                m_migrateBtnBounds = new RectangleF(m_coreBounds.X - 4, currentY + 4, m_coreBounds.Width + 8, 30);
                currentY = m_migrateBtnBounds.Bottom;

                // The panel starts at the flap bottom, with 8 units of margin on each side and
                // below. With the dropdown closed, the migrate button spans flap bottom +60 to
                // +90, so the height is 98. With the three Python options open, the height is 164.
                m_expandedBounds = new RectangleF(m_coreBounds.X - 8, m_flapBounds.Bottom, m_coreBounds.Width + 16, currentY - m_flapBounds.Bottom + 8);
                Bounds = RectangleF.Union(new RectangleF(m_coreBounds.X - 2, m_coreBounds.Y - 2, m_coreBounds.Width + 4, m_coreBounds.Height + 16), m_expandedBounds);
            }
            else
            {
                // The core is grown 2 units on each side and 16 units taller, so the bounds also
                // cover the 12-unit flap. Clicks there reach the handler.
                Bounds = new RectangleF(m_coreBounds.X - 2, m_coreBounds.Y - 2, m_coreBounds.Width + 4, m_coreBounds.Height + 16);
            }
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            // Only the Objects channel is drawn by hand; wires and other channels go to the base
            // class.
            if (channel == GH_CanvasChannel.Objects)
            {
                // 1. Core Button
                bool isLocked = Owner.Locked;
                GH_Capsule coreCapsule = GH_Capsule.CreateCapsule(new RectangleF(m_coreBounds.X - 2, m_coreBounds.Y - 2, m_coreBounds.Width + 4, m_coreBounds.Height + 4), GH_Palette.Normal, 2, 0);
                coreCapsule.Render(graphics, Selected, isLocked, false);
                coreCapsule.Dispose();

                // A 32×32 box centred in the core holds the icon or the fallback label.
                RectangleF box = new RectangleF(m_coreBounds.X + (m_coreBounds.Width - 32) / 2f, m_coreBounds.Y + (m_coreBounds.Height - 32) / 2f, 32, 32);
                GH_Capsule capsule = GH_Capsule.CreateCapsule(box, GH_Palette.Grey, 2, 0);
                capsule.Render(graphics, Selected, isLocked, false);
                capsule.Dispose();

                // Because && binds tighter than ||, this reads as icon mode, or application mode
                // with canvas icons enabled, and a non-null 24×24 icon. Otherwise the text MIG is
                // drawn.
                if ((Owner.IconDisplayMode == GH_IconDisplayMode.icon || Owner.IconDisplayMode == GH_IconDisplayMode.application && Grasshopper.CentralSettings.CanvasObjectIcons) && Owner.Icon_24x24 != null)
                {
                    RectangleF iconBox = new RectangleF(box.X + (box.Width - 24) / 2f, box.Y + (box.Height - 24) / 2f, 24, 24);
                    graphics.DrawImage(Owner.Icon_24x24, iconBox);
                }
                else
                {
                    using StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    using Font font = new Font(GH_FontServer.Standard.FontFamily, 7f, FontStyle.Bold);
                    graphics.DrawString("MIG", font, Brushes.White, box, format);
                }

                using (GraphicsPath path = new GraphicsPath())
                {
                    float r = 6;
                    path.AddArc(m_flapBounds.X, m_flapBounds.Y, r, r, 180, -90);
                    path.AddArc(m_flapBounds.Right - r, m_flapBounds.Y, r, r, 270, -90);
                    path.AddArc(m_flapBounds.Right - r, m_flapBounds.Bottom - r, r, r, 0, 90);
                    path.AddArc(m_flapBounds.X, m_flapBounds.Bottom - r, r, r, 90, 90);
                    path.CloseFigure();

                    using (SolidBrush brush = new SolidBrush(Color.FromArgb(40, 40, 40)))
                        graphics.FillPath(brush, path);
                    graphics.DrawPath(Pens.Black, path);

                    float cx = m_flapBounds.X + m_flapBounds.Width / 2f;
                    float cy = m_flapBounds.Y + m_flapBounds.Height / 2f;
                    using (Pen pen = new Pen(Color.White, 1.5f))
                    {
                        // The chevron points up when the panel is expanded and down when it is
                        // collapsed.
                        if (m_isExpanded) { graphics.DrawLine(pen, cx - 4, cy + 2, cx, cy - 2); graphics.DrawLine(pen, cx, cy - 2, cx + 4, cy + 2); }
                        else { graphics.DrawLine(pen, cx - 4, cy - 2, cx, cy + 2); graphics.DrawLine(pen, cx, cy + 2, cx + 4, cy - 2); }
                    }
                }

                // 2. Expanded Panel
                if (m_isExpanded)
                {
                    using (SolidBrush pbrush = new SolidBrush(Color.FromArgb(230, 230, 230)))
                        graphics.FillRectangle(pbrush, m_expandedBounds);
                    graphics.DrawRectangle(Pens.Gray, m_expandedBounds.X, m_expandedBounds.Y, m_expandedBounds.Width, m_expandedBounds.Height);

                    // Draw Grasshopper pill buttons (GH_Capsule)
                    var ghPython = GH_Capsule.CreateTextCapsule(m_btnPythonBounds, m_btnPythonBounds, m_targetEngine == EngineType.Python ? GH_Palette.Grey : GH_Palette.Transparent, "Python");
                    ghPython.Render(graphics, false, isLocked, false);
                    ghPython.Dispose();

                    var ghCSharp = GH_Capsule.CreateTextCapsule(m_btnCSharpBounds, m_btnCSharpBounds, m_targetEngine == EngineType.CSharp ? GH_Palette.Grey : GH_Palette.Transparent, "C#");
                    ghCSharp.Render(graphics, false, isLocked, false);
                    ghCSharp.Dispose();

                    // Draw Dropdown
                    graphics.FillRectangle(Brushes.White, m_dropdownBoxBounds);
                    graphics.DrawRectangle(Pens.Gray, m_dropdownBoxBounds.X, m_dropdownBoxBounds.Y, m_dropdownBoxBounds.Width, m_dropdownBoxBounds.Height);

                    graphics.FillRectangle(Brushes.LightGray, m_dropdownArrowBounds);
                    graphics.DrawRectangle(Pens.Gray, m_dropdownArrowBounds.X, m_dropdownArrowBounds.Y, m_dropdownArrowBounds.Width, m_dropdownArrowBounds.Height);
                    using var arrowFormat = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    graphics.DrawString(m_isDropdownOpen ? "▲" : "▼", GH_FontServer.Standard, Brushes.Black, m_dropdownArrowBounds, arrowFormat);

                    // The text area starts 4 units in and stops short of the 18-unit arrow cell.
                    RectangleF textBounds = new RectangleF(m_dropdownBoxBounds.X + 4, m_dropdownBoxBounds.Y, m_dropdownBoxBounds.Width - 22, m_dropdownBoxBounds.Height);
                    using var leftFormat = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center };
                    
                    var opts = CurrentOptions;
                    // Clamps a stale index before indexing. For example, index 2 from the Python
                    // list would fall back to 0 against the one-entry C# list.
                    if (m_selectedIndex >= opts.Length) m_selectedIndex = 0;

                    graphics.DrawString(opts[m_selectedIndex], GH_FontServer.Standard, Brushes.Black, textBounds, leftFormat);

                    if (m_isDropdownOpen && m_optionBounds != null)
                    {
                        for (int i = 0; i < opts.Length; i++)
                        {
                            var rect = m_optionBounds[i];
                            // The currently selected option row is highlighted.
                            graphics.FillRectangle(i == m_selectedIndex ? Brushes.LightBlue : Brushes.White, rect);
                            graphics.DrawRectangle(Pens.Gray, rect.X, rect.Y, rect.Width, rect.Height);
                            using var centerFormat = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                            graphics.DrawString(opts[i], GH_FontServer.Standard, Brushes.Black, rect, centerFormat);
                        }
                    }

                    using (GraphicsPath mPath = new GraphicsPath())
                    {
                        float mr = 4;
                        // Corners use arcs of diameter 8, giving a radius of 4.
                        mPath.AddArc(m_migrateBtnBounds.X, m_migrateBtnBounds.Y, mr * 2, mr * 2, 180, 90);
                        mPath.AddArc(m_migrateBtnBounds.Right - (mr * 2), m_migrateBtnBounds.Y, mr * 2, mr * 2, 270, 90);
                        mPath.AddArc(m_migrateBtnBounds.Right - (mr * 2), m_migrateBtnBounds.Bottom - (mr * 2), mr * 2, mr * 2, 0, 90);
                        mPath.AddArc(m_migrateBtnBounds.X, m_migrateBtnBounds.Bottom - (mr * 2), mr * 2, mr * 2, 90, 90);
                        mPath.CloseFigure();

                        using (LinearGradientBrush mBrush = new LinearGradientBrush(m_migrateBtnBounds, Color.FromArgb(0, 120, 215), Color.FromArgb(0, 90, 180), LinearGradientMode.Vertical))
                            graphics.FillPath(mBrush, mPath);

                        graphics.DrawPath(Pens.Black, mPath);

                        using var textFormat = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                        using var btnFont = new Font(GH_FontServer.Standard.FontFamily, 9f, FontStyle.Bold);
                        graphics.DrawString("MIGRATE NOW", btnFont, Brushes.White, m_migrateBtnBounds, textFormat);
                    }
                }
            }
            else
            {
                base.Render(canvas, graphics, channel);
            }
        }

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                // The flap is tested first. Toggling it also closes the dropdown so that a
                // reopened panel starts folded.
                if (m_flapBounds.Contains(e.CanvasLocation))
                {
                    m_isExpanded = !m_isExpanded;
                    m_isDropdownOpen = false;
                    ExpireLayout();
                    sender.Refresh();
                    return GH_ObjectResponse.Handled;
                }

                if (m_isExpanded)
                {
                    // A click on the already active engine is not handled here; it falls through
                    // to the later tests and then to the base class.
                    if (m_btnPythonBounds.Contains(e.CanvasLocation) && m_targetEngine != EngineType.Python)
                    {
                        m_targetEngine = EngineType.Python;
                        m_selectedIndex = 0;
                        m_isDropdownOpen = false;
                        ExpireLayout();
                        sender.Refresh();
                        return GH_ObjectResponse.Handled;
                    }
                    if (m_btnCSharpBounds.Contains(e.CanvasLocation) && m_targetEngine != EngineType.CSharp)
                    {
                        m_targetEngine = EngineType.CSharp;
                        m_selectedIndex = 0;
                        m_isDropdownOpen = false;
                        ExpireLayout();
                        sender.Refresh();
                        return GH_ObjectResponse.Handled;
                    }

                    if (m_dropdownBoxBounds.Contains(e.CanvasLocation) || m_dropdownArrowBounds.Contains(e.CanvasLocation))
                    {
                        m_isDropdownOpen = !m_isDropdownOpen;
                        ExpireLayout();
                        sender.Refresh();
                        return GH_ObjectResponse.Handled;
                    }

                    // Option rows are hit-tested only while the dropdown is open, matching when
                    // Layout fills m_optionBounds.
                    if (m_isDropdownOpen && m_optionBounds != null)
                    {
                        var opts = CurrentOptions;
                        for (int i = 0; i < opts.Length; i++)
                        {
                            if (m_optionBounds[i].Contains(e.CanvasLocation))
                            {
                                m_selectedIndex = i;
                                m_isDropdownOpen = false;
                                ExpireLayout();
                                sender.Refresh();
                                return GH_ObjectResponse.Handled;
                            }
                        }
                    }

                    // Closes the dropdown and runs the migration; unlike the other branches, it
                    // does not refresh the canvas here.
                    if (m_migrateBtnBounds.Contains(e.CanvasLocation))
                    {
                        m_isDropdownOpen = false;
                        ExpireLayout();
                        PerformMigration(sender.Document);
                        return GH_ObjectResponse.Handled;
                    }
                }
            }
            // Right clicks and left clicks outside every region go to the default handling.
            return base.RespondToMouseDown(sender, e);
        }

        private void PerformMigration(GH_Document doc)
        {
            // The option text itself is passed as the mode. For example, Python with index 2
            // passes "Python 3", and C# with index 0 passes "C# Current".
            var selectedMode = CurrentOptions[m_selectedIndex];

            if (m_targetEngine == EngineType.Python)
            {
                MigrationLogicPython.PerformMigration(doc, Owner, selectedMode);
            }
            else
            {
                MigrationLogicCSharp.PerformMigration(doc, Owner, selectedMode);
            }
        }
    }
}
