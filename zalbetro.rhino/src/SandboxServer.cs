/*
 * Runs a loopback HTTP listener whose background loop answers each request with the same JSON
 * status body, whatever its path or method. Start creates the listener and hands it to the accept
 * loop; Stop closes it, which ends that loop.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Rhino;

namespace zalbetro
{
    /// <summary>
    /// The plug-in's loopback sandbox server: listens on 127.0.0.1 at the given port and answers each request with
    /// its state.
    /// </summary>
    public static class SandboxServer
    {
        private static HttpListener _listener;

        public static void Start(int port)
        {
            // While a listener is running, another Start keeps it, so a call with a different port
            // is ignored until Stop.
            if (_listener != null && _listener.IsListening) return;
            try
            {
                _listener = new HttpListener();
                _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                _listener.Start();
                RhinoApp.WriteLine($"zalbetro.rhino: Sandbox server started on port {port}");
                // The loop keeps its own reference, so a later Stop or Start that replaces the
                // field cannot change which listener it reads.
                var listener = _listener;
                Task.Run(() => AcceptRequests(listener));
            }
            catch (Exception ex)
            {
                // A failed start is only logged; the field then holds a listener that is not
                // listening, so the next Start tries again.
                RhinoApp.WriteLine("zalbetro.rhino: Sandbox server error: " + ex.Message);
            }
        }

        public static void Stop()
        {
            try { _listener?.Close(); } catch { }
            _listener = null;
        }

        private static async Task AcceptRequests(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Closing the listener makes the pending wait throw, and the loop ends here.
                try { context = await listener.GetContextAsync(); } catch { break; }
                byte[] body = Encoding.UTF8.GetBytes("{\"status\":\"running\"}");
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
