/*
 * Hooks the plugin into Grasshopper at load time. It starts the local UI server, stops that server
 * and the WebSocket service when Rhino closes, and gives each new canvas its own toggle widget.
 */
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;

namespace zalbetro
{
    public class ZalbetroAssemblyPriority : GH_AssemblyPriority
    {
        public static GH_Canvas LastCanvas { get; private set; }

        public override GH_LoadingInstruction PriorityLoad()
        {
            Instances.CanvasCreated += Instances_CanvasCreated;

            // Start the localhost UI server when plugin is loaded
            try
            {
                // Exceptions are swallowed so a server failure never stops the plugin from
                // loading.
                LocalUIServer.Start();
            }
            catch { }

            // Register cleanup
            Rhino.RhinoApp.Closing += (sender, e) => 
            { 
                PluginWebSocketService.Stop();
                LocalUIServer.Stop();
            };

            return GH_LoadingInstruction.Proceed;
        }

        private void Instances_CanvasCreated(GH_Canvas canvas)
        {
            LastCanvas = canvas;
            
            // Add widget
            var widget = new ZalbetroWidget();
            // Drawn after Grasshopper paints its own widgets, so the button sits on top.
            canvas.CanvasPostPaintWidgets += (sender) => {
                widget.Render(sender);
            };
            
            // Handle mouse down for widget
            canvas.MouseDown += (s, e) => {
                if (e.Button == MouseButtons.Left)
                {
                    // Both arguments get the control-space mouse location; ZalbetroWidget.Contains
                    // reads only the first.
                    PointF localPoint = e.Location;
                    if (widget.Contains(e.Location, localPoint))
                    {
                        // Invoke on UI thread
                        Eto.Forms.Application.Instance.AsyncInvoke(() => widget.ToggleUI());
                    }
                }
            };
        }
    }
}
