using System.Text.Json.Nodes;

namespace Zalbetro.Engine;

/// Single entry point, crossed once per tool call.
///
/// The host hands in strings and the shared state dictionary and gets a JSON
/// string back; no host types cross this boundary.
///
/// Strings also ride the MCP wire as-is, so results never need an extra
/// escape/unescape round-trip through a host language.
public static class Entry
{
    public static IDictionary<string, object> State;

    /// Bootstrap key: falls back to a default folder when no state is set.
    public static string AppDir =>
        State != null && State.TryGetValue("host.appdir", out var d) ? (string)d
            : System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Zalbetro");
    public static void Init(IDictionary<string, object> state) => State = state;

    /// Detaches document event handlers before the assembly is unloaded.
    public static void Shutdown()
    {
        try { Rh.DeltaTracker.DetachAll(); } catch { }
    }

    public static string Call(string tool, string argsJson, IDictionary<string, object> state)
    {
        // State is reset on every call so that static helpers read the dictionary for this call.
        State = state;
        var r = new Reply();
        Args a;
        try { a = Args.Parse(argsJson); }
        catch (Exception e) { r.Fail("args are not valid JSON: " + e.Message); return r.ToJson(); }
        try
        {
            switch (tool)
            {
                case "view":   ViewTool.Run(a, r); break;
                case "query":  QueryTool.Run(a, r); break;
                case "run":    RunTool.Run(a, r); break;
                case "gh_edit":  Gh.GhEditTool.Run(a, r); break;
                case "undo":   UndoTool.Run(a, r); break;
                case "memory": MemoryTool.Run(a, r); break;
                default: r.Fail("unknown tool '" + tool + "'. Tools: view, query, run, gh_edit, undo, memory."); break;
            }
            // Skipped when a tool throws, so an error reply carries no ignored-args note.
            a.ReportUnused(r);
        }
        catch (ToolError e) { r.Fail(e.Message, e.Hint); }
        catch (Exception e)
        {
            // Exceptions raised through reflection are unwrapped so the log and message show the
            // real error type.
            var ex = e is System.Reflection.TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : e;
            // Reproducible lines go to disk; the model gets a hint, not a stack trace.
            Log.Write("internal", tool + " " + argsJson + "\n" + ex);
            r.Fail($"internal engine error in '{tool}': {ex.GetType().Name}: {ex.Message}",
                "Engine bug, not your input. Retry once with simpler args; otherwise fall back to `run` with code.");
        }
        return r.ToJson();
    }
}

/// Errors the model can act on.
public class ToolError : Exception
{
    public string Hint;
    public ToolError(string msg, string hint = null) : base(msg) { Hint = hint; }
}

internal static class Log
{
    public static void Write(string kind, string text)
    {
        try
        {
            var dir = System.IO.Path.Combine(Entry.AppDir, "logs");
            System.IO.Directory.CreateDirectory(dir);
            System.IO.File.AppendAllText(System.IO.Path.Combine(dir, $"engine-{DateTime.Now:yyyyMMdd}.log"),
                $"[{DateTime.Now:HH:mm:ss}] {kind}: {text}\n");
        }
        catch { }
    }
}
