/*
 * Draws a round orange button in the bottom-right corner of the Grasshopper canvas and opens or
 * hides the main UI window when the button is clicked. Render recomputes the button bounds in
 * control pixels on every paint, and Contains tests clicks against those same bounds. ToggleUI
 * keeps one window shared by all widgets, creates it on demand, and starts the WebSocket service
 * each time it is shown.
 */
using System;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper;
using Grasshopper.GUI.Widgets;
using Grasshopper.GUI.Canvas;
using System.Drawing;
using Eto.Forms;
using zalbetro.UI;

namespace zalbetro
{
    public class ZalbetroWidget : GH_Widget
    {
        private RectangleF widgetBounds;
        /// <summary>
        /// Static, so the widget on every canvas toggles the same window.
        /// </summary>
        private static ZalbetroMainWindow mainWindow;

        public override string Name => "zalbetro.gh";
        public override string Description => "Toggles the zalbetro.gh AI interface overlay.";
        
        public override Bitmap Icon_24x24 
        {
            get 
            {
                try
                {
                    var asm = typeof(ZalbetroWidget).Assembly;
                    var resName = asm.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith("zalbetro_icon.ico", StringComparison.OrdinalIgnoreCase));
                    if (resName != null)
                    {
                        using (var stream = asm.GetManifestResourceStream(resName))
                        {
                            if (stream != null)
                            {
                                using (var original = new System.Drawing.Bitmap(stream))
                                {
                                    // The 24-pixel copy is an independent bitmap, so the loaded
                                    // image and the resource stream can be disposed before it is
                                    // returned. Any failure gives null.
                                    return new System.Drawing.Bitmap(original, 24, 24);
                                }
                            }
                        }
                    }
                }
                catch { }
                return null;
            }
        }
        
        public override bool Visible { get; set; }

        public ZalbetroWidget()
        {
            Visible = true;
        }

        public void ToggleUI()
        {
            try
            {
                // A closed window has been disposed, or nulled by the Closed handler, so a new one
                // is built. A window that was only hidden is reused.
                if (mainWindow == null || mainWindow.IsDisposed)
                {
                    mainWindow = new ZalbetroMainWindow();
                    // owned by the Rhino main window
                    mainWindow.Owner = Rhino.UI.RhinoEtoApp.MainWindow;
                    mainWindow.Closed += (s, e) => { mainWindow = null; };
                }

                if (mainWindow.Visible)
                {
                    // Hiding instead of closing keeps the window and its state for the next click.
                    mainWindow.Visible = false;
                }
                else
                {
                    // Called on every show, before the window appears.
                    PluginWebSocketService.Start();
                    mainWindow.Show();
                    mainWindow.BringToFront();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to load Modern UI: " + ex.Message, "zalbetro.gh Error", MessageBoxType.Error);
            }
        }

        public override void Render(GH_Canvas canvas)
        {
            if (!Visible) return;

            // Bounds with a margin from the right-bottom edge
            int size = 55;
            int margin = 20;
            // Recomputed on each paint so the button follows resizing. With a client rectangle
            // whose right edge is at 1000, x is 1000 - 55 - 20 = 925.
            float x = canvas.ClientRectangle.Right - size - margin;
            float y = canvas.ClientRectangle.Bottom - size - margin;
            widgetBounds = new RectangleF(x, y, size, size);

            Graphics g = canvas.Graphics;
            using var oldTransform = g.Transform;
            // Drawing with the identity transform keeps the button at a fixed size and place
            // whatever the canvas zoom or pan. The saved transform is restored at the end.
            g.ResetTransform();
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // Draw rounded square
            using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath())
            {
                // A radius of 27 gives arcs 54 pixels across on a 55-pixel square, so the rounded
                // square is almost a circle.
                int radius = 27;
                path.AddArc(widgetBounds.X, widgetBounds.Y, radius * 2, radius * 2, 180, 90);
                path.AddArc(widgetBounds.Right - radius * 2, widgetBounds.Y, radius * 2, radius * 2, 270, 90);
                path.AddArc(widgetBounds.Right - radius * 2, widgetBounds.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
                path.AddArc(widgetBounds.X, widgetBounds.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
                path.CloseFigure();

                // Drop Shadow
                using (SolidBrush shadowBrush = new SolidBrush(Color.FromArgb(50, 0, 0, 0)))
                {
                    using var offsetPath = (System.Drawing.Drawing2D.GraphicsPath)path.Clone();
                    using var transform = new System.Drawing.Drawing2D.Matrix();
                    // The shadow is the same shape moved 4 pixels down and filled first, so the
                    // button covers all of it except its lower edge.
                    transform.Translate(0, 4);
                    offsetPath.Transform(transform);
                    g.FillPath(shadowBrush, offsetPath);
                }

                // Gradient background
                using (var gradBrush = new System.Drawing.Drawing2D.LinearGradientBrush(widgetBounds, Color.FromArgb(255, 180, 50), Color.FromArgb(255, 87, 34), 135f))
                {
                    g.FillPath(gradBrush, path);
                }
            }

            // Draw letter "N"
            using (var font = new System.Drawing.Font("Segoe UI", 20, System.Drawing.FontStyle.Bold))
            using (var textBrush = new System.Drawing.SolidBrush(Color.White))
            {
                using var sf = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center };
                g.DrawString("N", font, textBrush, widgetBounds, sf);
            }

            g.Transform = oldTransform;
        }

        public override bool Contains(System.Drawing.Point pt_control, System.Drawing.PointF pt_canvas)
        {
            PointF local_point = new PointF(pt_control.X, pt_control.Y);
            // Tests the control-space point, the same space the bounds were computed in. Before
            // the first paint the bounds are empty, so no click matches.
            return widgetBounds.Contains(local_point);
        }
    }
}
