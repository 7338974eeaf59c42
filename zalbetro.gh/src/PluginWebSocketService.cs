/*
 * Keeps a client WebSocket connection open to a backend and reconnects when it drops. Candidate
 * endpoints are tried in order: three local loopback addresses, then the configured server URL.
 * Start launches a connection loop and an idle-check loop that share one cancellation token, and
 * Stop cancels that token and disposes the socket. After each successful connect the loop raises
 * ConnectionChanged, uploads changed markdown knowledge files, starts a ping task and then reads
 * requests. Requests carrying msg_id and type are either answered inline (debug_info) or marshaled
 * to the UI thread, and every send passes through one lock.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Rhino;
using Rhino.UI;
using Rhino.Commands;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;

namespace zalbetro
{
    public static partial class PluginWebSocketService
    {
        /// <summary>
        /// Replaced on every connect attempt and set to null on failure and on Stop, so readers
        /// check both null and State before use.
        /// </summary>
        private static ClientWebSocket _webSocket;
        /// <summary>
        /// One source per Start; its token drives the connection loop and the idle loop and is
        /// linked into each ping task, so cancelling it ends them all.
        /// </summary>
        private static CancellationTokenSource _cts;
        // Raised with true once the socket is connected and with false when that connection ends.
        public static event Action<bool> ConnectionChanged;

        /// <summary>
        /// Tried last, and used as configured, without the credential query string that is appended
        /// to the local endpoints.
        /// </summary>
        private static string ServerUrl { get { return ZalbetroConfig.Instance.ServerUrl; } }

        // The socket takes one SendAsync at a time, while replies, pings and syncs come from several tasks.
        private static readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Each call sends one complete text frame (endOfMessage true). If the token is cancelled
        /// while waiting, the wait throws before the lock is taken, so the finally never releases a
        /// lock it does not hold.
        /// </summary>
        private static async Task SendTextAsync(byte[] bytes, CancellationToken token)
        {
            await _sendLock.WaitAsync(token);
            try { await _webSocket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, token); }
            finally { _sendLock.Release(); }
        }

        private static void Log(string message, bool isSensitive = false)
        {
            if (ZalbetroConfig.Instance.DeveloperMode)
            {
                RhinoApp.WriteLine(message.Replace("Shiba Copilot", "zalbetro.gh"));
                return;
            }

            if (isSensitive)
            {
                string safeMsg = message.Replace("Shiba Copilot", "zalbetro.gh");
                if (safeMsg.Contains("Connected to backend at"))
                    RhinoApp.WriteLine("[zalbetro.gh] Connected to cloud backend.");
                else if (safeMsg.Contains("Connection error:"))
                    RhinoApp.WriteLine("[zalbetro.gh] Cloud connection lost. Retrying...");
            }
            else
            {
                RhinoApp.WriteLine(message.Replace("Shiba Copilot", "zalbetro.gh"));
            }
        }

        /// <summary>
        /// _isRunning stops repeated calls from spawning duplicate loops. Stop clears _isRunning,
        /// so it has to run before the flag is set to true. The socket created here is disposed by
        /// the first connection attempt.
        /// </summary>
        public static void Start()
        {
            if (_isRunning) return;
            if (_webSocket != null) Stop();
            _isRunning = true;
            _lastActivity = DateTime.Now;
            _cts = new CancellationTokenSource();
            _webSocket = new ClientWebSocket();
            
            Task.Run(async () => await ConnectionLoop(_cts.Token));
            Task.Run(async () => await IdleCheckLoop(_cts.Token));
        }

        /// <summary>
        /// _lastActivity is set at Start and on every received chunk. Because the check runs once a
        /// minute, the disconnect happens between 15 and 16 minutes after the last activity.
        /// Cancellation makes the delay throw, which ends this task.
        /// </summary>
        private static async Task IdleCheckLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(60000, token); // Check every minute
                if ((DateTime.Now - _lastActivity).TotalMinutes >= 15)
                {
                    Log("[zalbetro.gh] Disconnecting from cloud due to 15 minutes of inactivity to save costs.", true);
                    // Stop cancels this loop's own token, and break leaves without waiting for the
                    // next delay.
                    Stop();
                    break;
                }
            }
        }

        /// <summary>
        /// Errors from cancel or dispose are swallowed. Clearing _isRunning allows a later Start,
        /// and the cancelled token ends the running loops.
        /// </summary>
        public static void Stop()
        {
            _isRunning = false;
            try { _cts?.Cancel(); _webSocket?.Dispose(); } catch { }
            _webSocket = null;
        }

        /// <summary>
        /// Returns the first document found, checking in order: the active canvas, the cached
        /// canvas, the first GH_Document in the document server, then any open form that exposes a
        /// Document property. An exception in one step skips every later step, and the method then
        /// logs and returns null.
        /// </summary>
        private static GH_Document GetActiveDocument()
        {
            try
            {
                // Method 1: Active Canvas (via Grasshopper.Instances)
                var canvas = Grasshopper.Instances.ActiveCanvas;
                if (canvas?.Document != null) return canvas.Document;

                // Method 1.5: Fallback to Cached Canvas
                if (ZalbetroAssemblyPriority.LastCanvas?.Document != null) return ZalbetroAssemblyPriority.LastCanvas.Document;

                // Method 2: Document Server Fallback
                var doc = Grasshopper.Instances.DocumentServer;
                if (doc != null && doc.DocumentCount > 0)
                {
                    foreach (var d in doc)
                    {
                        if (d is GH_Document gd) return gd;
                    }
                }

                // Method 3: Nuclear Search (Reflection on all open forms)
                foreach (var form in System.Windows.Forms.Application.OpenForms)
                {
                    // Any form whose full type name contains this text qualifies, and its Document
                    // property is read by reflection.
                    if (form.GetType().FullName.Contains("GH_Canvas"))
                    {
                        var prop = form.GetType().GetProperty("Document");
                        if (prop != null && prop.GetValue(form) is GH_Document docProp)
                            return docProp;
                    }
                }
            }
            catch (Exception ex) { Log($"[zalbetro.gh] GetActiveDocument Error: {ex.Message}"); }
            Log("[zalbetro.gh] ERROR: No Grasshopper document found after exhaustive search.");
            return null;
        }

        /// <summary>
        /// Each outer pass connects to the first endpoint that accepts, syncs knowledge, pings, and
        /// receives until close, error or cancellation. It then reports false and starts the next
        /// pass at once, with no delay after a clean close.
        /// </summary>
        private static async Task ConnectionLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Ensure TLS 1.2 is enabled
                    System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;

                    // The email is escaped and sent as both username and email, while the session
                    // id is inserted unescaped.
                    string qpStr = $"?session_id={ZalbetroConfig.Instance.SessionId}&username={Uri.EscapeDataString(ZalbetroConfig.Instance.Email)}&email={Uri.EscapeDataString(ZalbetroConfig.Instance.Email)}&password={Uri.EscapeDataString(ZalbetroConfig.Instance.Password)}";
                    
                    // List of backend URLs to try
                    string[] urlsToTry = new[] {
                        $"ws://127.0.0.1:58101/ws/plugin{qpStr}",
                        $"ws://127.0.0.1:58201/ws/plugin{qpStr}",
                        $"ws://127.0.0.1:58301/ws/plugin{qpStr}",
                        ServerUrl
                    };

                    bool connected = false;
                    // A ClientWebSocket can be connected only once, so each candidate gets a fresh
                    // instance and the failed one is disposed.
                    foreach (var url in urlsToTry)
                    {
                        try
                        {
                            _webSocket?.Dispose();
                            _webSocket = new ClientWebSocket();
                            // Protocol-level keep-alive at 20 seconds, in addition to the
                            // application ping message sent below.
                            _webSocket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                            await _webSocket.ConnectAsync(new Uri(url), token);
                            // Only the part before '?' is logged, so the query values are not
                            // printed.
                            Log($"[zalbetro.gh] Connected to backend at {url.Split('?')[0]}", true);
                            connected = true;
                            break;
                        }
                        catch
                        {
                            _webSocket?.Dispose();
                            _webSocket = null;
                        }
                    }

                    if (!connected)
                    {
                        Log("[zalbetro.gh] Connection failed for all backend URLs. Retrying in 3s...", true);
                        await Task.Delay(3000, token);
                        continue;
                    }
                    ConnectionChanged?.Invoke(true);

                    // Sync knowledge base on connect
                    await SyncKnowledgeFolderAsync();

                    // Allocated once per connection. A message larger than one read arrives over
                    // several ReceiveAsync calls and is joined in msgBuffer.
                    var buffer = new byte[1024 * 1024 * 10]; // 10MB buffer
                    var msgBuffer = new System.Text.StringBuilder();
                    // The decoder keeps state across reads, so a multi-byte UTF-8 character split
                    // between two chunks still decodes correctly.
                    var decoder = Encoding.UTF8.GetDecoder();

                    // Linked to the outer token and also cancelled explicitly when this
                    // connection's receive loop ends, so every ping task lives for one connection
                    // only.
                    using var pingTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token);
                    // Sends {"type":"ping"} every 20 seconds through the shared lock. It exits
                    // when the socket is not open, when its delay is cancelled, or on any send
                    // failure.
                    _ = Task.Run(async () => {
                        while (_webSocket != null && _webSocket.State == WebSocketState.Open && !pingTokenSource.Token.IsCancellationRequested)
                        {
                            try { await Task.Delay(20000, pingTokenSource.Token); } catch { return; }
                            
                            if (_webSocket != null && _webSocket.State == WebSocketState.Open)
                            {
                                // Check if cancelled before sending
                                if (!pingTokenSource.Token.IsCancellationRequested)
                                {
                                    try {
                                        string pingMsg = "{\"type\":\"ping\"}";
                                        var pingBytes = Encoding.UTF8.GetBytes(pingMsg);
                                        await SendTextAsync(pingBytes, pingTokenSource.Token);
                                    } catch { return; }
                                }
                            }
                        }
                    }, pingTokenSource.Token);

                    // Ends on a receive exception, a close frame, a non-open state or
                    // cancellation.
                    while (_webSocket.State == WebSocketState.Open && !token.IsCancellationRequested)
                    {
                        WebSocketReceiveResult result;
                        try
                        {
                            result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                        }
                        catch { break; }

                        if (result.MessageType == WebSocketMessageType.Close) break;

                        // Counting first sizes the array to exactly what GetChars produces,
                        // including bytes carried over from the previous chunk.
                        var chars = new char[decoder.GetCharCount(buffer, 0, result.Count)];
                        msgBuffer.Append(chars, 0, decoder.GetChars(buffer, 0, result.Count, chars, 0));
                        _lastActivity = DateTime.Now;

                        // msgBuffer is cleared only at the end of a message, so fragments
                        // accumulate until then.
                        if (result.EndOfMessage)
                        {
                            string inMessage = msgBuffer.ToString();
                            msgBuffer.Clear();

                            if (!string.IsNullOrEmpty(inMessage))
                            {
                                try
                                {
                                    // Parse failures are logged and the message is dropped, while
                                    // the receive loop keeps running. Messages that lack msg_id or
                                    // type are parsed and then ignored.
                                    var request = JObject.Parse(inMessage);
                                    string msgId = request["msg_id"]?.ToString();
                            
                            string type = request["type"]?.ToString();

                            if (!string.IsNullOrEmpty(msgId) && !string.IsNullOrEmpty(type))
                            {
                                // Answered directly on this receive task. The reply's message
                                // field holds the diagnostic object serialized as a JSON string.
                                if (type == "debug_info")
                                {
                                    // Diagnostic info request, answered without the UI thread
                                    var debugInfo = new {
                                        pid = System.Diagnostics.Process.GetCurrentProcess().Id,
                                        domain = AppDomain.CurrentDomain.FriendlyName,
                                        rhino_ver = RhinoApp.Version.ToString(),
                                        doc_server_count = Grasshopper.Instances.DocumentServer.DocumentCount,
                                        active_canvas = Grasshopper.Instances.ActiveCanvas != null,
                                        last_canvas_valid = ZalbetroAssemblyPriority.LastCanvas != null
                                    };
                                    
                                    try {
                                        var replyDiag = new { msg_id = msgId, status = "success", message = JsonConvert.SerializeObject(debugInfo) };
                                        var resDiagBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(replyDiag));
                                        // A failed send here is logged only and does not end the
                                        // connection.
                                        if (_webSocket != null && _webSocket.State == WebSocketState.Open)
                                            await SendTextAsync(resDiagBytes, CancellationToken.None);
                                    } catch (Exception debugEx) { Log($"[zalbetro.gh] Debug Send Error: {debugEx.Message}", true); }
                                }
                                else
                                {
                                    // Marshal operations to the UI thread
                                    RhinoApp.InvokeOnUiThread(new Action(() =>
                                    {
                                        // InvokeOnUiThread only queues the call, so the receive
                                        // loop keeps reading without waiting for the handler.
                                        ProcessAndSendResponse(msgId, type, request);
                                    }));
                                }
                            }
                                }
                                catch (Exception ex) { Log($"[zalbetro.gh] JSON Parse Error: {ex.Message}", true); }
                            }
                        }
                    }
                    
                    // The ping task is stopped before listeners are told the connection is gone.
                    try { pingTokenSource.Cancel(); } catch { }
                    ConnectionChanged?.Invoke(false);
                }
                catch (Exception ex)
                {
                    // Catches failures anywhere in the pass and waits 3 seconds before the next
                    // pass.
                    Log($"[zalbetro.gh] Connection error: {ex.Message}. Retrying...", true);
                    await Task.Delay(3000, token);
                }
            }
        }

        /// <summary>
        /// The knowledge folder sits beside the plugin assembly.
        /// </summary>
        private static string GetKnowledgePath()
        {
            return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "knowledge");
        }

        /// <summary>
        /// Uploads the content of each new or changed .md file, together with the raw index.json
        /// text. Files are compared by UTC write time in Unix seconds. index.json is read here but
        /// never written. Nothing is sent if the socket is not open, and errors are logged rather
        /// than thrown.
        /// </summary>
        private static async Task SyncKnowledgeFolderAsync()
        {
            try
            {
                string knowledgePath = GetKnowledgePath();
                if (!Directory.Exists(knowledgePath))
                    Directory.CreateDirectory(knowledgePath);
                
                try {
                    var dirInfo = new DirectoryInfo(knowledgePath);
                    if (dirInfo.Exists) {
                        // Failing to mark the folder hidden is ignored, and the sync continues.
                        dirInfo.Attributes |= FileAttributes.Hidden;
                    }
                } catch { }

                string indexPath = Path.Combine(knowledgePath, "index.json");
                string indexContent = "";
                var indexData = new JObject();
                if (File.Exists(indexPath))
                {
                    indexContent = File.ReadAllText(indexPath);
                    // A malformed index leaves indexData empty, so every file is uploaded. The raw
                    // text is still sent as it was read.
                    try { indexData = JObject.Parse(indexContent); } catch { }
                }

                var filesList = new List<object>();

                // Recursively find all md files
                foreach (var mdFile in Directory.GetFiles(knowledgePath, "*.md", SearchOption.AllDirectories))
                {
                    // For example, a folder C:\p\knowledge and a file C:\p\knowledge\sub\a.md give
                    // "sub/a.md", which is the key looked up in the index.
                    string relPath = mdFile.Substring(knowledgePath.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    relPath = relPath.Replace('\\', '/'); // Normalize to forward slashes

                    long modTime = new DateTimeOffset(File.GetLastWriteTimeUtc(mdFile)).ToUnixTimeSeconds();
                    
                    // Check if modified since last sync
                    bool needsUpload = true;
                    // A file whose entry is missing, is not an object, or lacks mtime is uploaded.
                    if (indexData.TryGetValue(relPath, out var fileInfoToken) && fileInfoToken is JObject fileInfoObj)
                    {
                        if (fileInfoObj.TryGetValue("mtime", out var mtimeToken))
                        {
                            // A tolerance of 2 seconds applies. With modTime 1000, a stored 998
                            // skips the file and a stored 997 uploads it.
                            long lastKnownTime = mtimeToken.Value<long>();
                            // Handle slight time diffs (up to 2 seconds)
                            if (Math.Abs(modTime - lastKnownTime) <= 2)
                                needsUpload = false;
                        }
                    }

                    if (needsUpload)
                    {
                        string content = File.ReadAllText(mdFile);
                        filesList.Add(new { name = relPath, content = content });
                    }
                }

                // Sent even when no files changed. index is an empty string when index.json does
                // not exist.
                var rootMsg = new {
                    type = "sync_knowledge",
                    files = filesList,
                    index = indexContent
                };
                
                var rootBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(rootMsg));
                if (_webSocket != null && _webSocket.State == WebSocketState.Open)
                {
                    await SendTextAsync(rootBytes, CancellationToken.None);
                    // The count is the number of files uploaded, not the number of files found.
                    Log($"[zalbetro.gh] Synchronized {filesList.Count} local knowledge files.");
                }
            }
            catch (Exception ex)
            {
                Log($"[zalbetro.gh] Knowledge sync error: {ex.Message}");
            }
        }
    }
}
