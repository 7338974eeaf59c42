using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;

namespace Zalbetro.Host;

/// <summary>
/// Loads Zalbetro.Engine from its bytes into a fresh load context, so a rebuild of the
/// engine dll is picked up without restarting Rhino: compare the file time against the
/// loaded one, and on change load it again.
/// </summary>
/// <remarks>
/// The bytes are read by hand, so the file stays unlocked and a build can overwrite it.
/// </remarks>
internal static class EngineLoader
{
    /// <summary>
    /// Shared by every engine generation and passed to each Call and Init, so entries survive a
    /// reload.
    /// </summary>
    public static readonly Dictionary<string, object?> State = new();

    static Func<string, string, IDictionary<string, object?>, string>? _call;
    static Action? _shutdown;
    static DateTime _stamp;
    static string? _loadedPath;
    static int _generation;

    public static string EnginePath
    {
        get
        {
            // A configured path is used only if the file exists. Otherwise the dll next to this
            // host assembly is used.
            var configured = Config.GetString("engine_path", null);
            if (!string.IsNullOrEmpty(configured) && File.Exists(configured)) return configured;
            return Path.Combine(Path.GetDirectoryName(typeof(EngineLoader).Assembly.Location)!, "Zalbetro.Engine.dll");
        }
    }

    public static string Describe() =>
        _call == null ? "not loaded" : $"gen {_generation} {Path.GetFileName(_loadedPath)} @ {_stamp.ToLocalTime():HH:mm:ss}";

    public static void EnsureFresh()
    {
        var path = EnginePath;
        if (!File.Exists(path))
            throw new FileNotFoundException("engine dll not found: " + path);

        var stamp = File.GetLastWriteTimeUtc(path);
        // Reloads when nothing is loaded, the UTC write time differs, or the resolved path
        // changed.
        if (_call == null || stamp != _stamp || path != _loadedPath)
            Load(path, stamp);
    }

    /// <summary>Force a reload even when the file has not changed (tool: reload).</summary>
    public static void ForceReload()
    {
        var path = EnginePath;
        Load(path, File.GetLastWriteTimeUtc(path));
    }

    public static string Call(string tool, string args) => _call!(tool, args, State);

    /// <summary>The engine dll may still be being written by a build. FileShare.ReadWrite
    /// clears most sharing violations; anything that still slips through is retried a
    /// few times.</summary>
    static byte[] ReadShared(string path)
    {
        // Up to 10 retries 200 ms apart, about 2 s. An IOException on the eleventh attempt
        // propagates.
        for (int attempt = 0;; attempt++)
        {
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using var ms = new MemoryStream();
                fs.CopyTo(ms);
                return ms.ToArray();
            }
            catch (IOException) when (attempt < 10)
            {
                Thread.Sleep(200);
            }
        }
    }

    static void Load(string path, DateTime stamp)
    {
        Func<string, string, IDictionary<string, object?>, string> call;
        Action? shutdown;
        MethodInfo? init;
        try
        {
            var bytes = ReadShared(path);
            var pdb = Path.ChangeExtension(path, ".pdb");
            // Symbols are optional. With them, engine stack traces carry file and line
            // information.
            byte[]? symbols = File.Exists(pdb) ? ReadShared(pdb) : null;

            // Each generation gets its own non-collectible context, so earlier generations stay in
            // memory until the process ends.
            var ctx = new EngineContext("ZalbetroEngine#" + (_generation + 1));

            var asm = symbols != null
                ? ctx.LoadFromStream(new MemoryStream(bytes), new MemoryStream(symbols))
                : ctx.LoadFromStream(new MemoryStream(bytes));
            var entry = asm.GetType("Zalbetro.Engine.Entry", true)!;

            var callM = entry.GetMethod("Call", BindingFlags.Public | BindingFlags.Static)
                ?? throw new MissingMethodException("Entry.Call");
            call = (Func<string, string, IDictionary<string, object?>, string>)
                   Delegate.CreateDelegate(typeof(Func<string, string, IDictionary<string, object?>, string>), callM);

            var shutM = entry.GetMethod("Shutdown", BindingFlags.Public | BindingFlags.Static);
            shutdown = shutM == null ? null : (Action)Delegate.CreateDelegate(typeof(Action), shutM);

            // Init is only looked up here. It runs after the old engine is shut down.
            init = entry.GetMethod("Init", BindingFlags.Public | BindingFlags.Static);
        }
        catch (Exception ex)
        {
            // Keep the one that works if the new one will not load.
            if (_call == null) throw;
            Rhino.RhinoApp.WriteLine($"Zalbetro: new engine at {path} failed to load ({ex.Message}); still using gen {_generation}");
            _stamp = stamp; // do not retry every call
            return;
        }

        // The old engine's Shutdown runs before the new one's Init.
        Unload();
        _generation++;
        _call = call;
        _shutdown = shutdown;

        // The host.* keys are rewritten on every load.
        State["host.port"] = Server.Port;
        State["host.appdir"] = Server.AppDir;
        State["host.dir"] = Path.GetDirectoryName(typeof(EngineLoader).Assembly.Location)!;
        State["host.generation"] = _generation;

        // _stamp and _loadedPath are set only after Init returns, so if Init throws, the next
        // EnsureFresh loads again.
        init?.Invoke(null, new object?[] { State });

        _stamp = stamp;
        _loadedPath = path;
    }

    public static void Unload()
    {
        try { _shutdown?.Invoke(); } catch { /* engine may already be gone */ }
        _call = null;
        _shutdown = null;
    }

    private class EngineContext : AssemblyLoadContext
    {
        public EngineContext(string name) : base(name, isCollectible: false) { }

        // Reuse the host's copies of everything we share, so the engine sees the same
        // System.Drawing / RhinoCommon types as the host.
        protected override Assembly? Load(AssemblyName name)
        {
            // Matched by simple name alone, ignoring version; the first loaded assembly with that
            // name wins.
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                if (!a.IsDynamic && string.Equals(a.GetName().Name, name.Name, StringComparison.OrdinalIgnoreCase))
                    return a;
            return null; // fall back to the default context
        }
    }
}
