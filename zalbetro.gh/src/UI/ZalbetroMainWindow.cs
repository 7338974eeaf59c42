/*
 * Hosts the page served by the local UI server inside an Eto window and lets that page drive the
 * plugin by setting its document title to commands of the form "zalbetro-<command>|<payload>". The
 * title-changed handler matches the prefix and then acts on the stored config, the active
 * Grasshopper canvas or files in the workspace. It answers by posting JSON into the page through
 * window.postMessage, queued on the UI thread. Several commands find a workspace root by walking
 * up from the assembly location to the first folder that holds a "backend" directory, then read or
 * write under its "_rule_workflow" or "knowledge" subfolders. After rules are saved, deleted or
 * requested, BroadcastRules re-reads the rules folder and sends the whole list, through the window
 * held in the static _instance.
 */
using System;
using System.Linq;
using Eto.Forms;
using Eto.Drawing;
using System.Drawing;
using Newtonsoft.Json.Linq;
using Grasshopper;
using Rhino;

namespace zalbetro.UI
{
    public class ZalbetroMainWindow : Form
    {
        /// <summary>
        /// The one browser control that fills the window and carries every reply to the page; it
        /// stays null until the constructor reaches InitializeWebView.
        /// </summary>
        private WebView webView;
        /// <summary>
        /// Overwritten by every constructor call, so it refers to the most recently built window;
        /// the rule commands broadcast through it rather than through this.
        /// </summary>
        private static ZalbetroMainWindow _instance;

        public ZalbetroMainWindow()
        {
            _instance = this;
            this.Title = "zalbetro.gh";
            this.ClientSize = new Eto.Drawing.Size(480, 750);
            this.Minimizable = true;
            this.Maximizable = true;
            this.Resizable = true;
            
            // Icon setup
            try 
            {
                var asm = this.GetType().Assembly;
                // Matched by suffix, ignoring case, because a manifest resource name carries a
                // dotted namespace and folder prefix; when nothing matches the window keeps its
                // default icon, and the empty catch below keeps a failed icon load from stopping
                // construction.
                var resourceName = asm.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith("zalbetro_icon.ico", StringComparison.OrdinalIgnoreCase));
                if (resourceName != null)
                {
                    using (var stream = asm.GetManifestResourceStream(resourceName))
                    {
                        if (stream != null)
                        {
                            this.Icon = new Eto.Drawing.Icon(stream);
                        }
                    }
                }
            }
            catch {}

            // Runs last; until it returns webView is null, so a broadcast cannot reach a page
            // before the window is built.
            InitializeWebView();
        }

        /// <summary>
        /// Reads every *.md file in the rules folder, classifies each as a rule or workflow by its
        /// file name, and posts {type:"LOCAL_RULES", rules:[{name,type,content}]} to the page. If
        /// no workspace root or rules folder is found, an empty array is still sent, so the page
        /// can clear its list. A failed read aborts the whole broadcast and is logged to the Rhino
        /// command line.
        /// </summary>
        public void BroadcastRules()
        {
            try
            {
                // Find workspace root
                string assemblyLocation = typeof(ZalbetroMainWindow).Assembly.Location;
                string rulesDir = null;
                string currentDir = assemblyLocation;
                // The first GetDirectoryName strips the file name and each later one climbs a
                // level; at the drive root it yields null and the loop ends. Example: for
                // C:\ws\bin\p.gha it checks C:\ws\bin, then C:\ws, and if C:\ws\backend exists the
                // rules folder is C:\ws\_rule_workflow.
                while (!string.IsNullOrEmpty(currentDir))
                {
                    currentDir = System.IO.Path.GetDirectoryName(currentDir);
                    if (currentDir != null && System.IO.Directory.Exists(System.IO.Path.Combine(currentDir, "backend")))
                    {
                        rulesDir = System.IO.Path.Combine(currentDir, "_rule_workflow");
                        break;
                    }
                }

                var rulesArray = new JArray();
                if (rulesDir != null && System.IO.Directory.Exists(rulesDir))
                {
                    // Searches only the top level of the folder, not its subfolders.
                    var files = System.IO.Directory.GetFiles(rulesDir, "*.md");
                    foreach (var file in files)
                    {
                        // Only the last extension is removed, so "stairs.workflow.md" gives
                        // "stairs.workflow", which the suffix check below turns into name "stairs"
                        // with type "workflow". A file with neither suffix keeps its full name and
                        // counts as a workflow if "workflow" appears anywhere in it, in any case.
                        string filename = System.IO.Path.GetFileNameWithoutExtension(file);
                        string content = System.IO.File.ReadAllText(file);
                        
                        string type = "rule";
                        string ruleName = filename;
                        
                        if (filename.EndsWith(".workflow"))
                        {
                            type = "workflow";
                            ruleName = filename.Substring(0, filename.Length - ".workflow".Length);
                        }
                        else if (filename.EndsWith(".rule"))
                        {
                            type = "rule";
                            ruleName = filename.Substring(0, filename.Length - ".rule".Length);
                        }
                        else
                        {
                            type = filename.ToLower().Contains("workflow") ? "workflow" : "rule";
                        }

                        var ruleObj = new JObject
                        {
                            ["name"] = ruleName,
                            ["type"] = type,
                            ["content"] = content
                        };
                        // "a.rule.md" and "a.workflow.md" both yield the name "a" and are sent as
                        // two separate entries.
                        rulesArray.Add(ruleObj);
                    }
                }

                var wsMsg = new JObject
                {
                    ["type"] = "LOCAL_RULES",
                    ["rules"] = rulesArray
                };
                // Serialized without indentation so it can be inlined as a single object literal
                // in the script text.
                string json = wsMsg.ToString(Newtonsoft.Json.Formatting.None);

                // Queued onto the Eto UI thread, so the method returns before the script runs;
                // errors from the script call are dropped.
                Application.Instance.AsyncInvoke(() =>
                {
                    try
                    {
                        // postMessage with target '*' raises a message event on the page's own
                        // window, which is how the page receives the data.
                        webView.ExecuteScript($"window.postMessage({json}, '*');");
                    }
                    catch {}
                });
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine("Failed to broadcast rules: " + ex.Message);
            }
        }

        /// <summary>
        /// Resolves both paths to full form, so ".." segments are applied before comparing, then
        /// checks that the candidate starts with the base plus one trailing separator, ignoring
        /// case. Example: base C:\ws\_rule_workflow and name "..\x" resolve to C:\ws\x.rule.md,
        /// which does not start with "C:\ws\_rule_workflow\", so the result is false. The added
        /// separator also keeps a sibling such as "_rule_workflow2" from passing.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            string root = System.IO.Path.GetFullPath(baseDir).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            string full = System.IO.Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private void InitializeWebView()
        {
            webView = new WebView();
            webView.DocumentTitleChanged += WebView_DocumentTitleChanged;

            // A port of 0 means the server did not start, so an inline HTML message is shown
            // instead of a URL that cannot load.
            if (LocalUIServer.CurrentPort == 0)
            {
                webView.Url = new Uri("data:text/html,<html><body style='font-family:sans-serif;padding:20px'><h2>Server Error</h2><p>The local UI server failed to start. Port was 0.</p></body></html>");
            }
            else
            {
                // The ticks value differs on each load, so the web view requests index.html again
                // instead of showing a cached copy; the reload and home commands build the same
                // URL.
                string url = $"http://127.0.0.1:{LocalUIServer.CurrentPort}/index.html?t={DateTime.Now.Ticks}";
                webView.Url = new Uri(url);
            }

            this.Content = webView;
        }

        /// <summary>
        /// The page sends commands by changing document.title; each branch matches a prefix ending
        /// in "|" and reads the text after it as the payload. The branches are tried in order and
        /// only the first match runs. Any exception that no inner try catches is swallowed by the
        /// outer catch, so a failed command has no visible effect.
        /// </summary>
        private void WebView_DocumentTitleChanged(object sender, EventArgs e)
        {
            try
            {
                string title = webView.DocumentTitle;
                if (title == null) return;

                if (title.StartsWith("zalbetro-login|"))
                {
                    var parts = title.Substring("zalbetro-login|".Length).Split('|');
                    if (parts.Length >= 1)
                    {
                        var username = parts[0];
                        var password = parts.Length > 1 ? parts[1] : "";

                        if (!string.IsNullOrEmpty(username))
                        {
                            ZalbetroConfig.Instance.Email = username;
                            ZalbetroConfig.Instance.Password = password;
                            ZalbetroConfig.Instance.Save();
                        }
                    }
                }
                else if (title.StartsWith("zalbetro-config|"))
                {
                    // Send credentials and backend URL to the loaded web app
                    var config = new Newtonsoft.Json.Linq.JObject
                    {
                        ["type"] = "CONFIG_LOADED",
                        ["email"] = ZalbetroConfig.Instance.Email,
                        ["username"] = ZalbetroConfig.Instance.Email,
                        ["password"] = ZalbetroConfig.Instance.Password,
                        ["backend_url"] = ZalbetroConfig.Instance.BackendUrl,
                        ["session_id"] = ZalbetroConfig.Instance.SessionId
                    };

                    // The stored email goes out under both "email" and "username", along with the
                    // password, backend URL and session id; the payload after the prefix is
                    // ignored.
                    Application.Instance.AsyncInvoke(() =>
                    {
                        try
                        {
                            webView.ExecuteScript($"window.postMessage({config.ToString(Newtonsoft.Json.Formatting.None)}, '*');");
                        }
                        catch {}
                    });
                }
                else if (title.StartsWith("zalbetro-connect|"))
                {
                    // The payload is ignored; only the prefix matters.
                    PluginWebSocketService.Start();
                }
                else if (title.StartsWith("zalbetro-reload|"))
                {
                    string url = $"http://127.0.0.1:{LocalUIServer.CurrentPort}/index.html?t={DateTime.Now.Ticks}";
                    webView.Url = new Uri(url);
                }
                else if (title.StartsWith("zalbetro-account|"))
                {
                    // Clear current logged in state
                    ZalbetroConfig.Instance.Email = "";
                    ZalbetroConfig.Instance.Password = "";
                    // Saving the blanks means the next "zalbetro-config|" request returns empty
                    // credentials.
                    ZalbetroConfig.Instance.Save();
                }
                else if (title.StartsWith("zalbetro-home|"))
                {
                    string url = $"http://127.0.0.1:{LocalUIServer.CurrentPort}/index.html?t={DateTime.Now.Ticks}";
                    webView.Url = new Uri(url);
                }
                else if (title.StartsWith("zalbetro-request-groups|"))
                {
                    // ActiveCanvas is null when no canvas is open; doc is then null and an empty
                    // group list is still sent.
                    var doc = Instances.ActiveCanvas?.Document;
                    var groupsList = new System.Collections.Generic.List<string>();
                    if (doc != null)
                    {
                        foreach (var obj in doc.Objects)
                        {
                            if (obj is Grasshopper.Kernel.Special.GH_Group group)
                            {
                                // Groups without a nickname are skipped, and a repeated nickname
                                // is sent once, in the order of its first appearance in the
                                // document.
                                if (!string.IsNullOrEmpty(group.NickName) && !groupsList.Contains(group.NickName))
                                {
                                    groupsList.Add(group.NickName);
                                }
                            }
                        }
                    }

                    var response = new Newtonsoft.Json.Linq.JObject
                    {
                        ["type"] = "groups_list",
                        ["groups"] = new Newtonsoft.Json.Linq.JArray(groupsList.ToArray())
                    };

                    string json = response.ToString(Newtonsoft.Json.Formatting.None);

                    Eto.Forms.Application.Instance.AsyncInvoke(() =>
                    {
                        try
                        {
                            // The script call's returned task is not awaited; the catch covers
                            // only errors raised while starting the call.
                            webView.ExecuteScriptAsync($"window.postMessage({json}, '*');");
                        }
                        catch { }
                    });
                }
                else if (title.StartsWith("zalbetro-request-targets|"))
                {
                    // "@selection" targets the objects selected on the canvas, and "@Name" targets
                    // the members of every group whose nickname equals Name exactly, with case;
                    // any other key yields an empty list. Example: "@Walls" with two groups named
                    // Walls collects both groups' object IDs one after the other.
                    var selectionKey = title.Substring("zalbetro-request-targets|".Length).Trim();
                    var doc = Instances.ActiveCanvas?.Document;
                    var targetList = new System.Collections.Generic.List<string>();
                    if (doc != null)
                    {
                        // Tested before the general "@" case, so "@selection" always means the
                        // current selection.
                        if (selectionKey == "@selection")
                        {
                            var selected = doc.SelectedObjects();
                            foreach (var obj in selected)
                            {
                                targetList.Add(obj.InstanceGuid.ToString());
                            }
                        }
                        else if (selectionKey.StartsWith("@"))
                        {
                            var groupName = selectionKey.Substring(1);
                            foreach (var obj in doc.Objects)
                            {
                                if (obj is Grasshopper.Kernel.Special.GH_Group group && group.NickName == groupName)
                                {
                                    foreach (var id in group.ObjectIDs)
                                    {
                                        targetList.Add(id.ToString());
                                    }
                                }
                            }
                        }
                    }

                    try
                    {
                        string assemblyLocation = typeof(ZalbetroMainWindow).Assembly.Location;
                        string targetDir = null;
                        string currentDir = assemblyLocation;
                        while (!string.IsNullOrEmpty(currentDir))
                        {
                            currentDir = System.IO.Path.GetDirectoryName(currentDir);
                            if (currentDir != null && System.IO.Directory.Exists(System.IO.Path.Combine(currentDir, "backend")))
                            {
                                // The same upward search as in BroadcastRules, ending at the
                                // "knowledge" folder instead.
                                targetDir = System.IO.Path.Combine(currentDir, "knowledge");
                                break;
                            }
                        }

                        if (targetDir != null)
                        {
                            System.IO.Directory.CreateDirectory(targetDir);
                            // Overwrites the file on each request with one GUID per line; an empty
                            // list leaves an empty file, so IDs from an earlier request are gone.
                            // No reply is sent to the page.
                            System.IO.File.WriteAllLines(System.IO.Path.Combine(targetDir, "temp_modifiable_guids.txt"), targetList);
                        }
                    }
                    catch (Exception ex)
                    {
                        RhinoApp.WriteLine("Failed to write temp targets: " + ex.Message);
                    }
                }
                else if (title.StartsWith("zalbetro-external|"))
                {
                    var url = title.Substring("zalbetro-external|".Length);
                    // Only absolute http, https or mailto URIs get through; anything else returns
                    // without action.
                    if (!Uri.TryCreate(url, UriKind.Absolute, out var externalUri) ||
                        (externalUri.Scheme != Uri.UriSchemeHttp && externalUri.Scheme != Uri.UriSchemeHttps && externalUri.Scheme != Uri.UriSchemeMailto))
                    {
                        return;
                    }
                    // Run off the UI thread so starting the system's default handler through the
                    // shell does not block the window; a failed launch is dropped.
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        try
                        {
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
                        }
                        catch {}
                    });
                }
                else if (title.StartsWith("zalbetro-focus|"))
                {
                    Eto.Forms.Application.Instance.AsyncInvoke(() =>
                    {
                        try
                        {
                            // Queued on the UI thread, this hands keyboard focus back to Rhino's
                            // main window.
                            Rhino.RhinoApp.SetFocusToMainWindow();
                        }
                        catch {}
                    });
                }
                else if (title.StartsWith("zalbetro-save-rule|"))
                {
                    try
                    {
                        // A limit of 3 keeps everything after the second "|" as one piece, so the
                        // name and type cannot contain "|". Invalid Base64 throws, is logged
                        // below, and skips the broadcast because that call sits inside this try; a
                        // payload with fewer parts saves nothing but still broadcasts.
                        var parts = title.Substring("zalbetro-save-rule|".Length).Split(new[] { '|' }, 3);
                        if (parts.Length == 3)
                        {
                            string nameRaw = parts[0];
                            string type = parts[1];
                            string base64 = parts[2];
                            
                            byte[] data = Convert.FromBase64String(base64);
                            string contentStr = System.Text.Encoding.UTF8.GetString(data);

                            // Find workspace root
                            string assemblyLocation = typeof(ZalbetroMainWindow).Assembly.Location;
                            string rulesDir = null;
                            string currentDir = assemblyLocation;
                            while (!string.IsNullOrEmpty(currentDir))
                            {
                                currentDir = System.IO.Path.GetDirectoryName(currentDir);
                                if (currentDir != null && System.IO.Directory.Exists(System.IO.Path.Combine(currentDir, "backend")))
                                {
                                    rulesDir = System.IO.Path.Combine(currentDir, "_rule_workflow");
                                    break;
                                }
                            }

                            if (rulesDir != null)
                            {
                                System.IO.Directory.CreateDirectory(rulesDir);
                                string ruleFile = System.IO.Path.Combine(rulesDir, nameRaw + ".rule.md");
                                string workflowFile = System.IO.Path.Combine(rulesDir, nameRaw + ".workflow.md");
                                // The type text becomes the middle extension as given; with "rule"
                                // or "workflow" the file comes back through BroadcastRules with
                                // the same name and type.
                                string newFile = System.IO.Path.Combine(rulesDir, nameRaw + "." + type + ".md");

                                // All three paths must stay inside the rules folder, or nothing is
                                // deleted or written.
                                if (IsInsideFolder(rulesDir, ruleFile) && IsInsideFolder(rulesDir, workflowFile) && IsInsideFolder(rulesDir, newFile))
                                {
                                    // Removing both suffixed variants first means switching an
                                    // entry between rule and workflow leaves only the newly
                                    // written file.
                                    if (System.IO.File.Exists(ruleFile)) System.IO.File.Delete(ruleFile);
                                    if (System.IO.File.Exists(workflowFile)) System.IO.File.Delete(workflowFile);

                                    System.IO.File.WriteAllText(newFile, contentStr);
                                }
                            }
                        }
                        _instance.BroadcastRules();
                    }
                    catch (Exception ex)
                    {
                        RhinoApp.WriteLine("Failed to save rule: " + ex.Message);
                    }
                }
                else if (title.StartsWith("zalbetro-delete-rule|"))
                {
                    try
                    {
                        // Removes name.rule.md, name.workflow.md and the unsuffixed name.md, so
                        // the entry goes away whichever form it was stored in; files that do not
                        // exist are skipped.
                        string nameRaw = title.Substring("zalbetro-delete-rule|".Length).Trim();

                        // Find workspace root
                        string assemblyLocation = typeof(ZalbetroMainWindow).Assembly.Location;
                        string rulesDir = null;
                        string currentDir = assemblyLocation;
                        while (!string.IsNullOrEmpty(currentDir))
                        {
                            currentDir = System.IO.Path.GetDirectoryName(currentDir);
                            if (currentDir != null && System.IO.Directory.Exists(System.IO.Path.Combine(currentDir, "backend")))
                            {
                                rulesDir = System.IO.Path.Combine(currentDir, "_rule_workflow");
                                break;
                            }
                        }

                        if (rulesDir != null)
                        {
                            string ruleFile = System.IO.Path.Combine(rulesDir, nameRaw + ".rule.md");
                            string workflowFile = System.IO.Path.Combine(rulesDir, nameRaw + ".workflow.md");
                            string legacyFile = System.IO.Path.Combine(rulesDir, nameRaw + ".md");

                            if (IsInsideFolder(rulesDir, ruleFile) && IsInsideFolder(rulesDir, workflowFile) && IsInsideFolder(rulesDir, legacyFile))
                            {
                                if (System.IO.File.Exists(ruleFile)) System.IO.File.Delete(ruleFile);
                                if (System.IO.File.Exists(workflowFile)) System.IO.File.Delete(workflowFile);
                                if (System.IO.File.Exists(legacyFile)) System.IO.File.Delete(legacyFile);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        RhinoApp.WriteLine("Failed to delete rule: " + ex.Message);
                    }
                    // Sent whether or not the delete worked, so the page shows the rules as they are.
                    _instance.BroadcastRules();
                }
                else if (title.StartsWith("zalbetro-request-rules|"))
                {
                    // The payload is ignored; this only resends the current list from disk.
                    _instance.BroadcastRules();
                }
            }
            catch
            {
                // Gracefully handle WebView errors
            }
        }
    }
}
