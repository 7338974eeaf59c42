/*
 * Loads a Rhino plug-in that adds a sidebar panel, starts a sandbox server and connects a
 * background worker client. OnLoad loads the panel icon, registers the panel and hooks Idle so the
 * panel opens once. It then starts the sandbox server and hands off to InitializeWorker.
 * InitializeWorker runs on a pool thread, may launch a local Python backend, and then creates the
 * WorkerClient. The static Worker is shared with ReinitializeWorker, which replaces it after a
 * login, and WorkerLock guards that handover. OnShutdown stops the current worker and the servers.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Linq;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Diagnostics;

namespace zalbetro
{
    /// <summary>
    /// ZALBETRO Rhino Plugin — Entry point.
    /// </summary>
    [System.Runtime.InteropServices.Guid("A1B2C3D4-E5F6-4A7B-8C9D-0E1F2A3B4C5D")]
    public class ZalbetroPlugin : PlugIn
    {
        /// <summary>
        /// Rhino creates the plug-in object, so keeping it in Instance gives static code a way to
        /// reach the loaded plug-in.
        /// </summary>
        public ZalbetroPlugin()
        {
            Instance = this;
        }

        /// <summary>Get singleton instance.</summary>
        public static ZalbetroPlugin Instance { get; private set; }

        /// <summary>Get WorkerClient instance.</summary>
        public static WorkerClient Worker { get; private set; }
        /// <summary>
        /// Serializes the check-and-assign of Worker between the startup task and
        /// ReinitializeWorker, so only one of their clients becomes the current Worker.
        /// </summary>
        private static readonly object WorkerLock = new object();

        /// <summary>
        /// AtStartup makes OnLoad run while Rhino boots rather than on first use, so the panel,
        /// sandbox server and worker exist from the start.
        /// </summary>
        public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // Retrieve the panel icon from embedded resources
            Icon customIcon = null;
            // Icon problems are only logged; customIcon then stays null and the panel is still
            // registered.
            try
            {
                var currentAssembly = Assembly.GetExecutingAssembly();
                // Manifest resource names carry a namespace prefix, so the match is by
                // case-insensitive suffix and either icon file name is accepted; Array.Find
                // returns null when nothing matches, which IsNullOrEmpty catches.
                var resourceName = System.Array.Find(currentAssembly.GetManifestResourceNames(),
                    r => r.EndsWith("ZalbetroIcon.ico", System.StringComparison.OrdinalIgnoreCase) || 
                         r.EndsWith("RhinoCopilotIcon.ico", System.StringComparison.OrdinalIgnoreCase));

                if (string.IsNullOrEmpty(resourceName))
                {
                    RhinoApp.WriteLine("zalbetro.rhino: Icon resource not found.");
                }
                else
                {
                    using (var stream = currentAssembly.GetManifestResourceStream(resourceName))
                    {
                        if (stream != null)
                        {
                            customIcon = new Icon(stream);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("zalbetro.rhino icon error: " + ex.Message);
            }

            // Register panel in the standard Rhino Sidebar under category "zalbetro.rhino"
            Panels.RegisterPanel(this, typeof(ZalbetroPanel), "zalbetro.rhino", customIcon);

            // Open the panel on the first idle cycle
            RhinoApp.Idle += OnRhinoIdle;

            // Start sandbox server on port 57101
            SandboxServer.Start(57101);

            // Initialize WorkerClient
            InitializeWorker();

            // Success is returned at once; worker failures happen later on the background task and
            // show up only as command-line messages.
            return LoadReturnCode.Success;
        }

        // Start the worker in the background
        private void InitializeWorker()
        {
            // Running on the thread pool keeps OnLoad from waiting on process launch and
            // connection; nothing awaits this task, so every exception is caught and logged here.
            Task.Run(async () =>
            {
                try
                {
                    // This assembly's folder
                    var dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    var backendUrl = ZalbetroConfig.Instance.BackendUrl;
                    
                    // Only a backend URL containing a loopback host name or address leads to a
                    // local server launch; for other hosts nothing is started. The worker itself
                    // connects to ServerUrl, not BackendUrl.
                    if (backendUrl.Contains("localhost") || backendUrl.Contains("127.0.0.1"))
                    {
                        EnsureLocalPythonServerRunning(dllDir, backendUrl);
                    }
                    
                    // An empty or null configured email becomes "default", which is also the name
                    // shown in the log.
                    var email = string.IsNullOrEmpty(ZalbetroConfig.Instance.Email) ? "default" : ZalbetroConfig.Instance.Email;
                    var worker = new WorkerClient(ZalbetroConfig.Instance.ServerUrl, email, dllDir, ZalbetroConfig.Instance.Password);
                    // A login meanwhile has already started its own worker: that one stays.
                    lock (WorkerLock) { if (Worker != null) return; Worker = worker; }
                    
                    // Subscribe to connection status changes
                    worker.OnConnectionChanged += (isConnected) => {
                        // Each connection change reported by the client is forwarded to the panel
                        // as a bool.
                        ZalbetroPanel.BroadcastWorkerStatus(isConnected);
                    };
                    
                    RhinoApp.WriteLine($"zalbetro.rhino: Starting worker for {email}...");
                    await worker.Start();
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"zalbetro.rhino Worker Error: {ex.Message}");
                }
            });
        }

        /// <summary>Dynamic re-initialization when user logs in/saves config.</summary>
        public static async Task ReinitializeWorker(string email, string password)
        {
            try
            {
                // The previous worker is stopped before a new one is created with the caller's
                // credentials rather than the configured password.
                lock (WorkerLock)
                {
                    if (Worker != null)
                    {
                        Worker.Stop();
                    }
                    var dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    Worker = new WorkerClient(ZalbetroConfig.Instance.ServerUrl, email, dllDir, password);
                }
                
                // Subscribe to connection status changes
                Worker.OnConnectionChanged += (isConnected) => {
                    ZalbetroPanel.BroadcastWorkerStatus(isConnected);
                };
                
                RhinoApp.WriteLine($"zalbetro.rhino: Starting worker for {email}...");
                await Worker.Start();
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"zalbetro.rhino Worker Error: {ex.Message}");
            }
        }

        private void EnsureLocalPythonServerRunning(string projectRoot, string backendUrl)
        {
            try
            {
                var portStr = backendUrl.Split(':').Last().Split('/')[0];
                if (!int.TryParse(portStr, out int port))
                {
                    port = 8082;
                }

                // If any active TCP listener on this machine, on any address, already has the
                // port, the server counts as running and no process is launched.
                if (System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(l => l.Port == port))
                {
                    return;
                }

                // projectRoot is the assembly folder, so backend/agent.py must sit beside the DLL;
                // without it the launch is silently skipped.
                var agentFile = Path.Combine(projectRoot, "backend", "agent.py");
                if (!File.Exists(agentFile))
                {
                    return;
                }

                // "python" is found through PATH and runs uvicorn on backend.agent:app from the
                // assembly folder, bound to loopback on the parsed port, with no window.
                var psi = new ProcessStartInfo
                {
                    FileName = "python",
                    Arguments = $"-m uvicorn backend.agent:app --host 127.0.0.1 --port {port}",
                    WorkingDirectory = projectRoot,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // The started process is neither kept nor awaited, so this method does not wait
                // for the server to accept connections.
                Process.Start(psi);
                RhinoApp.WriteLine($"zalbetro.rhino: Triggered local Python server on port {port}");
            }
            catch (Exception ex)
            {
                // Launch failures, for example no python on PATH, are only logged, and worker
                // creation goes on regardless.
                RhinoApp.WriteLine($"zalbetro.rhino: Local server start skip: {ex.Message}");
            }
        }

        /// <summary>
        /// Idle fires repeatedly, so the handler unsubscribes first; it stays one-shot even when
        /// opening the panel throws.
        /// </summary>
        private void OnRhinoIdle(object sender, EventArgs e)
        {
            // RUN ONLY ONCE at the very first idle cycle during application boot
            RhinoApp.Idle -= OnRhinoIdle;

            try
            {
                // The panel is identified by the GUID of the ZalbetroPanel type, the same type
                // registered in OnLoad.
                var panelId = typeof(ZalbetroPanel).GUID;
                if (!Panels.IsPanelVisible(panelId))
                {
                    // Programmatically open the panel; Rhino handles docking it in the right Sidebar automatically
                    Panels.OpenPanel(panelId);
                    RhinoApp.WriteLine("zalbetro.rhino: Panel auto-opened and docked in sidebar.");
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("zalbetro.rhino: Error auto-opening panel: " + ex.Message);
            }
        }

        /// <summary>
        /// The worker is stopped before the servers are stopped, and the base shutdown runs last.
        /// </summary>
        protected override void OnShutdown()
        {
            if (Worker != null)
            {
                Worker.Stop();
            }
            SandboxServer.Stop();
            LocalUIServer.Stop();
            base.OnShutdown();
        }
    }
}
