/*
 * Holds the plugin's settings in one lazily created instance that loads itself on first use. Load
 * takes the backend address from backend/backend_config.json and the credentials from config.json
 * beside the assembly. The password is kept in that file as DPAPI-protected Base64, and Save
 * writes the credentials back the same way. ServerUrl turns the backend address into the WebSocket
 * address and puts the session and login data in its query.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace zalbetro
{
    public class ZalbetroConfig
    {
        private static ZalbetroConfig _instance;
        /// <summary>
        /// The private constructor runs Load, so the first read of Instance already reflects the
        /// files on disk.
        /// </summary>
        public static ZalbetroConfig Instance => _instance ?? (_instance = new ZalbetroConfig());

        public string Email { get; set; } = "";
        public string Password { get; set; } = "";
        public bool DeveloperMode { get; set; }
        public string BackendUrl { get; set; } = "https://api-service.example";
        /// <summary>
        /// Load reads no port from either file, so this default is the base that the UI server
        /// scans upward from.
        /// </summary>
        public int LocalUIPort { get; set; } = 58201;
        /// <summary>
        /// The Rhino process id, fixed for the life of the instance; it is sent as session_id by
        /// ServerUrl and by the served config.js.
        /// </summary>
        public string SessionId { get; } = Process.GetCurrentProcess().Id.ToString();
        
        public string ServerUrl
        {
            get
            {
                string baseUrl = BackendUrl.TrimEnd('/');
                string wsUrl = "";
                if (baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    wsUrl = baseUrl.Replace("https://", "wss://") + "/ws/plugin";
                }
                else if (baseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                {
                    wsUrl = baseUrl.Replace("http://", "ws://") + "/ws/plugin";
                }
                else
                {
                    // Fallback for local dev or unknown schema
                    wsUrl = "ws://127.0.0.1:58101/ws/plugin";
                }
                // Email fills both the username and the email parameter. Each value is
                // percent-escaped so characters such as @ or & don't break the query.
                return $"{wsUrl}?session_id={SessionId}&username={Uri.EscapeDataString(Email)}&email={Uri.EscapeDataString(Email)}&password={Uri.EscapeDataString(Password)}";
            }
        }

        private string ConfigPath
        {
            get
            {
                string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                return Path.Combine(assemblyDir, "config.json");
            }
        }

        private string Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText)) return "";
            try
            {
                byte[] data = System.Text.Encoding.UTF8.GetBytes(plainText);
                // CurrentUser scope means only the same Windows account can unprotect the stored
                // value.
                byte[] encrypted = System.Security.Cryptography.ProtectedData.Protect(data, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(encrypted);
            }
            catch { return ""; }
        }

        private string Decrypt(string encryptedText)
        {
            if (string.IsNullOrEmpty(encryptedText)) return "";
            try
            {
                byte[] data = Convert.FromBase64String(encryptedText);
                byte[] decrypted = System.Security.Cryptography.ProtectedData.Unprotect(data, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                // Bad Base64, or data protected for another user, returns an empty string instead
                // of throwing.
                return System.Text.Encoding.UTF8.GetString(decrypted);
            }
            catch { return ""; }
        }

        private ZalbetroConfig()
        {
            Load();
        }

        public void Load()
        {
            try
            {
                // Load backend URL from plugin directory
                var assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string backendConfigPath = Path.Combine(assemblyDir, "backend", "backend_config.json");
                if (File.Exists(backendConfigPath))
                {
                    // Errors here are caught on their own, so a broken backend file still lets
                    // config.json be read.
                    try
                    {
                        string backendJson = File.ReadAllText(backendConfigPath);
                        var backendConfig = JObject.Parse(backendJson);
                        if (backendConfig["backend_url"] != null)
                        {
                            BackendUrl = backendConfig["backend_url"].ToString();
                        }
                    }
                    catch { }
                }

            if (File.Exists(ConfigPath))
            {
                string json = File.ReadAllText(ConfigPath);
                var config = JObject.Parse(json);
                // A missing email key keeps the current value, and an empty email falls back to
                // the username key.
                Email = config["email"]?.ToString() ?? Email;
                if (string.IsNullOrEmpty(Email) && config["username"] != null)
                {
                    Email = config["username"].ToString();
                }
                string encryptedPassword = config["password"]?.ToString() ?? "";
                Password = Decrypt(encryptedPassword);
                if (string.IsNullOrEmpty(Password) && !string.IsNullOrEmpty(encryptedPassword)) Password = encryptedPassword; // backward compatibility fallback
                
            }
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine("[zalbetro.gh] Config load error: " + ex.Message);
            }
        }

        public void Save()
        {
            try
            {
                JObject config;
                // The existing file is parsed and updated so keys other than email and password
                // survive; an unparseable file is replaced by a new object.
                if (File.Exists(ConfigPath))
                {
                    try
                    {
                        string json = File.ReadAllText(ConfigPath);
                        config = JObject.Parse(json);
                    }
                    catch
                    {
                        config = new JObject();
                    }
                }
                else
                {
                    config = new JObject();
                }

                config["email"] = Email;
                // An empty password, or one that fails to protect, is stored as an empty string.
                config["password"] = Encrypt(Password);

                File.WriteAllText(ConfigPath, config.ToString(Formatting.Indented));
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine("[zalbetro.gh] Config save error: " + ex.Message);
            }
        }
    }
}
