using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Eto.Forms;
using zalbetro.UI;

namespace zalbetro
{
    /// <summary>
    /// The sidebar panel "zalbetro.rhino": shows the web view of ZalbetroMainWindow (the local web UI and its page
    /// commands) and tells its page whether the worker is connected.
    /// </summary>
    [Guid("C9CC61FF-B087-4D47-B974-E35F162DA7E8")]
    public class ZalbetroPanel : Panel
    {
        private static readonly List<ZalbetroPanel> _open = new List<ZalbetroPanel>();
        public static bool WorkerConnected { get; private set; }
        private readonly WebView _webView;

        public ZalbetroPanel()
        {
            LocalUIServer.Start();
            var window = new ZalbetroMainWindow();
            _webView = (WebView)window.Content;
            window.Content = null;
            Content = _webView;
            _webView.DocumentLoaded += (s, e) => PostWorkerStatus();
            _open.Add(this);
            UnLoad += (s, e) => _open.Remove(this);
        }

        public static void BroadcastWorkerStatus(bool isConnected)
        {
            WorkerConnected = isConnected;
            Application.Instance?.AsyncInvoke(() => _open.ForEach(p => p.PostWorkerStatus()));
        }

        private void PostWorkerStatus()
        {
            try { _webView.ExecuteScript($"window.postMessage({{type:'WORKER_STATUS', connected:{(WorkerConnected ? "true" : "false")}}}, '*');"); }
            catch { }
        }
    }
}
