// Stand-in for Rhino.Runtime.Code (the host's script runner): the language registry, code objects, run contexts,
// diagnostics and execution errors as the engine (RunTool.cs) and the Zalbetro script components call them. C# is compiled
// by Roslyn, Python 3 is run by IronPython (CSharpLanguage.cs, PythonLanguage.cs).
using Rhino.Runtime.Code.Diagnostics;
using Rhino.Runtime.Code.Execution;
using Rhino.Runtime.Code.Languages;

namespace Rhino.Runtime.Code
{
    public static class RhinoCode
    {
        public static LanguageCollection Languages { get; } = new LanguageCollection();
        public static void RunScript(Code code, RunContext context) => code.Run(context);
    }

    /// <summary>Source text in one language; Run executes it, compiling first when needed.</summary>
    public abstract class Code
    {
        protected Code(ILanguage language, string text) { Language = language; Text = text ?? ""; }
        public ILanguage Language { get; }
        public string Text { get; }
        public List<Diagnostic> Diagnostics { get; } = new List<Diagnostic>();
        public abstract void Run(RunContext context);
        /// <summary>Writes to the context's streams without closing them (callers read them afterwards).</summary>
        internal static StreamWriter Writer(Stream s) => s == null ? null : new StreamWriter(s, new System.Text.UTF8Encoding(false)) { AutoFlush = true };
    }
}

namespace Rhino.Runtime.Code.Languages
{
    public sealed class LanguageIdentity
    {
        internal LanguageIdentity(string id) { Id = id; }
        public string Id { get; }
        public override string ToString() => Id;
    }

    public sealed class LanguageSpec
    {
        LanguageSpec(string id, string name) { Id = id; Name = name; }
        public string Id { get; }
        public string Name { get; }
        public static LanguageSpec Python3 { get; } = new LanguageSpec("python", "Python 3");
        public static LanguageSpec CSharp { get; } = new LanguageSpec("csharp", "C#");
        public bool Matches(LanguageIdentity identity) => identity != null && identity.Id == Id;
        public override string ToString() => Name;
    }

    public interface ILanguage
    {
        LanguageIdentity Id { get; }
        string Name { get; }
        Code CreateCode(string text);
    }

    /// <summary>The installed languages: C# and Python 3 are there from the start.</summary>
    public sealed class LanguageCollection : IEnumerable<ILanguage>
    {
        readonly List<ILanguage> _all = new List<ILanguage> { new CSharpLanguage(), new PythonLanguage() };
        public ILanguage QueryLatest(LanguageSpec spec) => _all.FirstOrDefault(l => spec.Matches(l.Id));
        public void WaitStatusComplete() { }
        public void WaitStatusComplete(LanguageSpec spec) { }
        public IEnumerator<ILanguage> GetEnumerator() => _all.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.Runtime.Code.Execution
{
    public sealed class ContextOutputs
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public void Set(string name, object value) => Values[name] = value;
        public bool TryGet(string name, out object value) => Values.TryGetValue(name, out value);
        public object Get(string name) => Values.TryGetValue(name, out var v) ? v : null;
        public IEnumerable<string> Keys => Values.Keys.ToList();
    }

    /// <summary>
    /// One execution: the streams the script's output and error text go to, and the variables handed in and read
    /// back (with AutoApplyParams the Outputs entries are script variables before the run and are refreshed after it).
    /// </summary>
    public class RunContext
    {
        public RunContext(bool captureStdout, bool captureStderr) : this("script", captureStdout, captureStderr) { }
        public RunContext(string title, bool captureStdout, bool captureStderr) { Title = title; }
        public string Title { get; }
        public Stream OutputStream { get; set; }
        public Stream ErrorStream { get; set; }
        public bool AutoApplyParams { get; set; }
        public ContextOutputs Outputs { get; } = new ContextOutputs();
    }

    public struct SourcePosition
    {
        public SourcePosition(int line, int column) { LineNumber = line; ColumnNumber = column; }
        public int LineNumber { get; }
        public int ColumnNumber { get; }
    }

    /// <summary>A script failure: the message, the position in the run text and the script-side trace.</summary>
    public class ExecuteException : Exception
    {
        readonly string _trace;
        public ExecuteException(string message, SourcePosition position, string scriptTrace, Exception inner) : base(message, inner) { Position = position; _trace = scriptTrace; }
        public SourcePosition Position { get; }
        public IEnumerable<Diagnostic> Diagnostics { get; internal set; } = new Diagnostic[0];
        public override string StackTrace => _trace;
    }
}

namespace Rhino.Runtime.Code.Diagnostics
{
    public enum DiagnosticSeverity { None = 0, Info = 1, Warning = 2, Error = 3 }

    public sealed class Diagnostic
    {
        public Diagnostic(DiagnosticSeverity severity, string message, SourcePosition position) { Severity = severity; Message = message; Position = position; }
        public DiagnosticSeverity Severity { get; }
        public string Message { get; }
        public SourcePosition Position { get; }
        public override string ToString() => Message;
    }
}
