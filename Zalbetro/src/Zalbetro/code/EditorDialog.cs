/*
 * Shows a web page in a WebView window and passes configuration between that page and a script
 * component. Data going to the page is UTF-8, Base64-encoded and delivered through
 * window.postMessage: the initial config plus the language list on load, console output polled
 * every half second, and the refreshed config after RUN. The page replies by changing its document
 * title. CHUNK:index:data titles fill a buffer and each is acknowledged with a request for the
 * next chunk. A CHUNK_DONE:action title decodes the buffer into a ComponentConfig and applies it
 * on Grasshopper's editor thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection; 
using System.Collections.Generic; 
using Eto.Drawing;
using Eto.Forms;
using Grasshopper;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Zalbetro.code
{
    public class EditorDialog : Form
    {
        private WebView _webView;
        private ComponentConfig _initialConfig;
        private UITimer _consoleTimer;
        /// <summary>
        /// Last console text pushed to the page. Null makes the next tick resend whatever is
        /// current, including an empty string.
        /// </summary>
        private string _lastSentConsole = null;
        private ICustomScriptComponent _component;
        /// <summary>
        /// Collects chunk payloads across title changes. It is cleared when chunk 0 arrives and
        /// after CHUNK_DONE.
        /// </summary>
        private StringBuilder _payloadBuilder = new StringBuilder();

        public EditorDialog(ICustomScriptComponent component)
        {
            _component = component;
            // Captured once here and sent to the page only when the document finishes loading.
            _initialConfig = component.Config;

            Title = "Zalbetro.code Editor";
            ClientSize = new Size(1000, 600);
            Resizable = true;

            _webView = new WebView();

            _consoleTimer = new UITimer();
            // Interval is in seconds, so the component's console output is polled twice a second.
            _consoleTimer.Interval = 0.5;
            _consoleTimer.Elapsed += ConsoleTimer_Tick;
            _consoleTimer.Start();

            // The page is expected in a WebAssets folder next to this assembly's file.
            string assemblyDir = Path.GetDirectoryName(typeof(EditorDialog).Assembly.Location);
            string assetPath = Path.Combine(assemblyDir, "WebAssets", "index.html");

            if (File.Exists(assetPath))
            {
                _webView.Url = new Uri(assetPath);
            }
            else
            {
                _webView.LoadHtml("<html><body><h2>Error: Cannot find index.html</h2></body></html>");
            }

            _webView.DocumentLoaded += WebView_DocumentLoaded;
            _webView.DocumentTitleChanged += WebView_DocumentTitleChanged;
            Content = _webView;
        }

        /// <summary>
        /// Pushes console output only when it differs from the last text sent. C# string comparison
        /// is by value, so unchanged output is never resent. The CONSOLE_OUT: prefix lets the page
        /// tell these messages apart from config messages.
        /// </summary>
        private void ConsoleTimer_Tick(object sender, EventArgs e)
        {
            string currentOut = _component.LastConsoleOutput;
            if (currentOut != _lastSentConsole)
            {
                _lastSentConsole = currentOut;
                string safeOut = currentOut ?? "";
                
                // Base64 keeps quotes and newlines from breaking the JavaScript literal. On the
                // page, escape plus decodeURIComponent turns atob's byte string back into UTF-8
                // text. For example, "é" is bytes C3 A9, escape gives %C3%A9, and
                // decodeURIComponent gives é.
                string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("CONSOLE_OUT:" + safeOut));
                string script = $"window.postMessage(decodeURIComponent(escape(window.atob('{b64}'))), '*');";
                
                // Timer ticks are marshalled to the UI thread before the script runs in the
                // WebView.
                Application.Instance.AsyncInvoke(() => _webView.ExecuteScriptAsync(script));
            }
        }

        private void WebView_DocumentLoaded(object sender, WebViewLoadedEventArgs e)
        {
            // Nothing is sent if the component had no config when the dialog was built.
            if (_initialConfig != null)
            {
                var jsonSettings = new JsonSerializerSettings
                {
                    ContractResolver = new CamelCasePropertyNamesContractResolver()
                };
                
                // Start with default engines
                var availableLangs = new List<object>
                {
                    new { id = "csharp", name = "C#" },
                    new { id = "python", name = "Python 3" }
                };

                // Use reflection to load the installed script engines without a compile-time dependency
                try
                {
                    var rhinoCodeAsm = AppDomain.CurrentDomain.GetAssemblies()
                        .FirstOrDefault(a => a.GetName().Name == "Rhino.Runtime.Code");
                        
                    if (rhinoCodeAsm != null)
                    {
                        var rhinoCodeType = rhinoCodeAsm.GetType("Rhino.Runtime.Code.RhinoCode");
                        var langsProp = rhinoCodeType.GetProperty("Languages", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                        
                        if (langsProp != null)
                        {
                            object rhinoCodeLangs = langsProp.GetValue(null);
                            if (rhinoCodeLangs != null)
                            {
                                // Calls a parameterless WaitStatusComplete if the type has one, so
                                // the language collection is queried only after it reports
                                // completion.
                                rhinoCodeLangs.GetType().GetMethod("WaitStatusComplete", new Type[] { })?.Invoke(rhinoCodeLangs, null);
                                
                                if (rhinoCodeLangs is System.Collections.IEnumerable enumLangs)
                                {
                                    foreach (var cfg in enumLangs)
                                    {
                                        string id = cfg.GetType().GetProperty("Id")?.GetValue(cfg)?.ToString();
                                        string name = cfg.GetType().GetProperty("Name")?.GetValue(cfg)?.ToString();
                                        // C# and Python are already in the starting list; only
                                        // other runtime languages are added.
                                        if (id != null && id != "csharp" && !id.StartsWith("python")) // Prevent duplicate
                                        {
                                            availableLangs.Add(new { id = id, name = name });
                                        }
                                    }
                                }
                            }
                        }
                    }
                } 
                catch
                {
                    // Ignore if the script runtime isn't present
                }

                // The camel-case resolver gives keys such as config, availableLanguages and
                // globalInputs. This wrapper shape is used only for the first message; RUN later
                // sends the bare config.
                string configJson = JsonConvert.SerializeObject(new { config = _initialConfig, availableLanguages = availableLangs }, jsonSettings);
                string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(configJson));
                string script = $"window.postMessage(decodeURIComponent(escape(window.atob('{b64}'))), '*');";
                _webView.ExecuteScriptAsync(script);
            }
        }

        private void WebView_DocumentTitleChanged(object sender, WebViewTitleEventArgs e)
        {
            // The page's document title is the channel for messages coming from the page.
            string title = _webView.DocumentTitle;

            if (string.IsNullOrEmpty(title)) return;

            if (title.StartsWith("CHUNK:"))
            {
                // Cross-bridge chunk receiver
                string[] parts = title.Split(new[] { ':' }, 3);
                if (parts.Length == 3 && int.TryParse(parts[1], out int idx))
                {
                    // Index 0 starts a new payload and discards any leftover partial data.
                    if (idx == 0) _payloadBuilder.Clear();
                    _payloadBuilder.Append(parts[2]);
                    
                    int nextIndex = idx + 1;
                    // Acknowledges the chunk by asking the page for the next index. After chunk 0
                    // it calls sendNextChunk(1), and the page decides when to send CHUNK_DONE
                    // instead.
                    Application.Instance.AsyncInvoke(() => _webView.ExecuteScriptAsync($"window.sendNextChunk({nextIndex});"));
                }
            }
            else if (title.StartsWith("CHUNK_DONE:"))
            {
                string action = title.Substring("CHUNK_DONE:".Length);
                string assembled = _payloadBuilder.ToString();
                _payloadBuilder.Clear();

                // Puts a neutral title back, so a later message with the same title as the
                // previous one is still a change.
                Application.Instance.AsyncInvoke(() => _webView.ExecuteScriptAsync("document.title = 'Ready';"));

                try
                {
                    // Malformed Base64 or JSON throws here and is handled by the catch below.
                    byte[] bytes = Convert.FromBase64String(assembled);
                    string configJson = Encoding.UTF8.GetString(bytes);
                    ComponentConfig newConfig = JsonConvert.DeserializeObject<ComponentConfig>(configJson);

                    if (action == "SAVE")
                    {
                        // The update is queued on the Grasshopper editor thread and the dialog
                        // closes at once, without waiting for it. The order is: store the config,
                        // rebuild the parameters from the code, apply visibility, then recompute.
                        Grasshopper.Instances.DocumentEditor.BeginInvoke(new Action(() =>
                        {
                            _component.Config = newConfig;
                            _component.SyncParamsFromCode();
                            _component.ApplyVisibility(); 
                            _component.ExpireSolution(true);
                        }));
                        this.Close();
                    }
                    else if (action == "RUN")
                    {
                        // Clears the last-sent text so the next tick pushes the output of this run
                        // even if it matches the old text.
                        _lastSentConsole = null;
                        Grasshopper.Instances.DocumentEditor.BeginInvoke(new Action(() =>
                        {
                            _component.Config = newConfig;
                            _component.SyncParamsFromCode();
                            _component.ApplyVisibility();
                            _component.ExpireSolution(true);
                            
                            var jsonSettings = new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() };
                            // Re-serializes the component's config after SyncParamsFromCode has
                            // run, so the page receives the config as the component now holds it.
                            string cleanJson = JsonConvert.SerializeObject(_component.Config, jsonSettings);
                            string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(cleanJson));
                            string script = $"window.postMessage(decodeURIComponent(escape(window.atob('{b64}'))), '*');";
                            _webView.ExecuteScriptAsync(script);
                        }));
                    }
                    else if (action == "SYNC")
                    {
                        // SILENT LIVE SYNC: No code compilation, no UI refresh. Just instant wire updates.
                        Grasshopper.Instances.DocumentEditor.BeginInvoke(new Action(() =>
                        {
                            // SYNC skips rebuilding parameters and recomputing; it only stores the
                            // config and applies visibility.
                            _component.Config = newConfig;
                            _component.ApplyVisibility();
                        }));
                    }
                }
                catch (Exception ex)
                {
                    // Errors during SYNC are swallowed without a message box; SAVE and RUN errors
                    // are shown.
                    if (action != "SYNC") MessageBox.Show($"Error processing configuration: {ex.Message}", "Error", MessageBoxType.Error);
                }
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            if (_consoleTimer != null)
            {
                // Stops polling the component once the window is gone.
                _consoleTimer.Stop();
                _consoleTimer.Dispose();
            }
            base.OnClosed(e);
        }
    }
}
