/*
 * Serves the plugin's web front end over HTTP on the loopback address through one static listener.
 * Start finds the frontend folder beside the plugin, binds the first free port from the configured
 * base upward, and hands the listener to AcceptRequests on a background task. Each incoming
 * request then runs ProcessRequest on its own task. ProcessRequest answers config.js and
 * api/groups from memory, and maps every other path to a file under the frontend folder, with
 * IsInsideFrontend keeping lookups inside it. Stop cancels the loop and releases the listener,
 * after which Start can bind again.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Grasshopper;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel;
using Rhino;
using Rhino.UI;

namespace zalbetro
{
    public static class LocalUIServer
    {
        /// <summary>
        /// Start, Stop and AcceptRequests all use this field. After a failed bind it may hold a
        /// closed listener rather than null, and Start's guard treats that as not running.
        /// </summary>
        private static HttpListener _listener;
        private static CancellationTokenSource _cts;
        private static string FrontendDirectory;
        public static int CurrentPort { get; private set; }

        public static void Start()
        {
            // A second call while the server is listening does nothing, so the load path can call
            // Start without checking first.
            if (_listener != null && _listener.IsListening) return;

            // Resolve directory relative to plugin
            string pluginDir = "";
            // This GUID equals ZalbetroAssemblyInfo.Id, so the lookup finds this plugin's own
            // loaded assembly. The executing assembly's folder is used only when that lookup fails
            // or has no location.
            var info = Grasshopper.Instances.ComponentServer.FindAssembly(new Guid("7b134d11-8e9a-4f51-b8f2-1a2b3c4d5e6f"));
            if (info != null && !string.IsNullOrEmpty(info.Location))
            {
                pluginDir = Path.GetDirectoryName(info.Location);
            }
            else
            {
                pluginDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            }

            FrontendDirectory = Path.Combine(pluginDir, "frontend");
            // A missing folder is reported, but the server still starts; every file request then
            // ends in the 404 page.
            if (!Directory.Exists(FrontendDirectory))
            {
                RhinoApp.WriteLine("[zalbetro.gh] Warning: UI directory not found at " + FrontendDirectory);
            }

            int basePort = ZalbetroConfig.Instance.LocalUIPort;
            bool success = false;

            // Tries 100 consecutive ports and keeps the first that binds, e.g. 58201 through 58300
            // with the default base. Each attempt makes a fresh listener because a failed one is
            // closed in the catch.
            for (int port = basePort; port < basePort + 100; port++)
            {
                try
                {
                    _listener = new HttpListener();
                    string prefix = $"http://127.0.0.1:{port}/";
                    _listener.Prefixes.Clear();
                    _listener.Prefixes.Add(prefix);
                    _listener.Start();
                    
                    CurrentPort = port;
                    success = true;
                    RhinoApp.WriteLine("[zalbetro.gh] Local UI server started on " + prefix);
                    break;
                }
                catch
                {
                    if (_listener != null)
                    {
                        try { _listener.Close(); } catch { }
                    }
                }
            }

            if (!success)
            {
                RhinoApp.WriteLine($"[zalbetro.gh] Error: Could not bind local UI server on any port between {basePort} and {basePort+99}");
                return;
            }

            // AcceptRequests reads _listener directly rather than taking it as an argument, so the
            // listener must already be set when this task starts.
            _cts = new CancellationTokenSource();
            Task.Run(() => AcceptRequests(_cts.Token));
        }

        public static void Stop()
        {
            try
            {
                // The token is cancelled first so that, when closing the listener makes the
                // pending GetContextAsync fail, the loop condition in AcceptRequests ends the loop
                // whichever exception branch ran.
                _cts?.Cancel();
                _listener?.Stop();
                _listener?.Close();
            }
            catch { }
            finally
            {
                // Cleared even if stopping threw, so a later Start builds a new listener instead
                // of returning early.
                _listener = null;
            }
        }

        private static async Task AcceptRequests(CancellationToken token)
        {
            // These checks read the static field, so Stop setting it to null also ends the loop.
            while (!token.IsCancellationRequested && _listener != null && _listener.IsListening)
            {
                try
                {
                    var context = await _listener.GetContextAsync();
                    // Not awaited, so one slow response never holds up accepting the next request.
                    // The token only stops the task from starting once it is cancelled.
                    _ = Task.Run(() => ProcessRequest(context), token);
                }
                catch (HttpListenerException)
                {
                    break; // Listener was closed or disposed
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("[zalbetro.gh] Local UI Request error: " + ex.Message);
                }
            }
        }

        private static bool IsInsideFrontend(string fileSystemPath)
        {
            try
            {
                // GetFullPath resolves any '..' segments first, so a request like ../config.json
                // lands outside root and fails the check. The trailing separator stops a sibling
                // folder such as frontend2 from matching by prefix. The comparison ignores case.
                // Any path that GetFullPath rejects returns false.
                string root = Path.GetFullPath(FrontendDirectory).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                return Path.GetFullPath(fileSystemPath).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static void ProcessRequest(HttpListenerContext context)
        {
            var req = context.Request;
            var res = context.Response;

            try
            {
                // RawUrl still carries the query string, which is cut off below.
                string path = req.RawUrl;
                if (path == "/") path = "/index.html";
                
                // Strip query parameters
                int qIndex = path.IndexOf('?');
                if (qIndex != -1) path = path.Substring(0, qIndex);
                
                // Leading slashes are dropped so Path.Combine appends the path to the frontend
                // folder instead of treating it as rooted.
                string relativePath = path.TrimStart('/');
                
                // Map to file system path
                string fileSystemPath = Path.Combine(FrontendDirectory, relativePath.Replace('/', '\\'));
                
                // Serve config.js dynamically, to the UI's own pages only: a page of any other site could
                // include it as a script and read the credentials
                if (relativePath.ToLower() == "config.js" && req.UrlReferrer?.Authority == req.Url.Authority)
                {
                    // JsonConvert.ToString yields a quoted, escaped string literal, so each value
                    // is valid JavaScript whatever characters it holds. A config.js request
                    // without a matching Referer skips this branch and is looked up as an ordinary
                    // file.
                    string jsContent = $"const ZALBETRO_CONFIG = {{\n" +
                                       $"    email: {JsonConvert.ToString(ZalbetroConfig.Instance.Email)},\n" +
                                       $"    password: {JsonConvert.ToString(ZalbetroConfig.Instance.Password)},\n" +
                                       $"    session_id: {JsonConvert.ToString(ZalbetroConfig.Instance.SessionId)}\n" +
                                       $"}};\n";
                    byte[] buffer = System.Text.Encoding.UTF8.GetBytes(jsContent);
                    res.ContentType = "application/javascript";
                    res.StatusCode = 200;
                    res.ContentLength64 = buffer.Length;
                    res.OutputStream.Write(buffer, 0, buffer.Length);
                    res.Close();
                    return;
                }

                // Serve virtual API endpoints
                if (relativePath.ToLower() == "api/groups")
                {
                    // Answers with the nicknames of the groups on the active canvas document as a
                    // JSON array of strings. Unnamed groups are skipped, and with no open document
                    // the answer is [].
                    res.AddHeader("Access-Control-Allow-Origin", "*");
                    res.ContentType = "application/json";
                    res.StatusCode = 200;

                    try
                    {
                        var groups = new List<string>();
                        if (Grasshopper.Instances.ActiveCanvas != null && Grasshopper.Instances.ActiveCanvas.Document != null)
                        {
                            foreach (var obj in Grasshopper.Instances.ActiveCanvas.Document.Objects)
                            {
                                if (obj is GH_Group group && !string.IsNullOrEmpty(group.NickName))
                                {
                                    groups.Add(group.NickName);
                                }
                            }
                        }
                        string jsonResponse = JsonConvert.SerializeObject(groups);
                        byte[] buffer = System.Text.Encoding.UTF8.GetBytes(jsonResponse);
                        res.ContentLength64 = buffer.Length;
                        res.OutputStream.Write(buffer, 0, buffer.Length);
                    }
                    catch (Exception ex)
                    {
                        // Failures still answer 200, with a one-element array holding the message,
                        // so the client gets a string list either way.
                        string errorJson = JsonConvert.SerializeObject(new[] { "Error: " + ex.Message });
                        byte[] buffer = System.Text.Encoding.UTF8.GetBytes(errorJson);
                        res.ContentLength64 = buffer.Length;
                        res.OutputStream.Write(buffer, 0, buffer.Length);
                    }
                    res.Close();
                    return;
                }

                // Every path other than the two virtual endpoints reaches this check. A path
                // outside the frontend folder gets the same 404 as a missing file.
                if (!IsInsideFrontend(fileSystemPath) || !File.Exists(fileSystemPath))
                {
                    res.StatusCode = 404;
                    res.ContentType = "text/html";
                    string errorPage = $"<html><body style='background:white;color:black;padding:20px;font-family:sans-serif;'>" +
                                       $"<h2>404 Not Found</h2><p>Could not find file: {relativePath}</p>" +
                                       $"<p>Ensure the <b>frontend</b> folder is copied next to the .gha file.</p></body></html>";
                    byte[] buffer = System.Text.Encoding.UTF8.GetBytes(errorPage);
                    res.OutputStream.Write(buffer, 0, buffer.Length);
                    res.Close();
                    return;
                }

                byte[] content = File.ReadAllBytes(fileSystemPath);
                string ext = Path.GetExtension(fileSystemPath).ToLowerInvariant();
                
                // The content type comes from the extension alone; any unlisted extension is sent
                // as application/octet-stream.
                switch (ext)
                {
                    case ".html": res.ContentType = "text/html"; break;
                    case ".js": res.ContentType = "application/javascript"; break;
                    case ".css": res.ContentType = "text/css"; break;
                    case ".svg": res.ContentType = "image/svg+xml"; break;
                    case ".json": res.ContentType = "application/json"; break;
                    case ".png": res.ContentType = "image/png"; break;
                    case ".jpeg":
                    case ".jpg": res.ContentType = "image/jpeg"; break;
                    default: res.ContentType = "application/octet-stream"; break;
                }

                res.StatusCode = 200;
                res.ContentLength64 = content.Length;
                // Caching is turned off so an edited frontend file shows up on the next reload.
                res.AddHeader("Cache-Control", "no-store, no-cache, must-revalidate, max-age=0");
                res.AddHeader("Pragma", "no-cache");
                res.OutputStream.Write(content, 0, content.Length);
                res.Close();
            }
            catch (Exception ex)
            {
                // Setting the status can throw once headers have been sent, so that step is
                // wrapped on its own and the error is still logged.
                try { res.StatusCode = 500; res.Close(); } catch { }
                RhinoApp.WriteLine("[zalbetro.gh] Local UI Server error serving file: " + ex.Message);
            }
        }
    }
}
