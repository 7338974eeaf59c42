// Part of the Rhino.Runtime.Code stand-in: C# scripts compiled by Roslyn in script mode (top-level statements,
// local functions, `#r "Name"` references) against the loaded assemblies, run in this process.
using System.Reflection;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using Rhino.Runtime.Code.Execution;
using RcDiagnostic = Rhino.Runtime.Code.Diagnostics.Diagnostic;
using RcSeverity = Rhino.Runtime.Code.Diagnostics.DiagnosticSeverity;

namespace Rhino.Runtime.Code.Languages
{
    sealed class CSharpLanguage : ILanguage
    {
        public LanguageIdentity Id { get; } = new LanguageIdentity("csharp");
        public string Name => "C#";
        public Code CreateCode(string text) => new CSharpCode(this, text);
    }

    sealed class CSharpCode : Code
    {
        const string SourcePath = "script.cs";
        Assembly _asm;
        ExecuteException _compileError;
        byte[] _pdb;
        bool _compiled;
        public CSharpCode(ILanguage language, string text) : base(language, text) { }

        /// <summary>A loaded assembly by simple name, else a file of that name beside RhinoCommon or in the runtime folder.</summary>
        internal static string Locate(string name)
        {
            name = name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 4) : name;
            if (File.Exists(name)) return Path.GetFullPath(name);
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => !a.IsDynamic && a.GetName().Name.Equals(name, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(a.Location));
            if (asm != null) return asm.Location;
            foreach (var dir in new[] { Path.GetDirectoryName(typeof(Rhino.RhinoDoc).Assembly.Location), System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory() })
            {
                var p = Path.Combine(dir ?? "", name + ".dll");
                if (File.Exists(p)) return p;
            }
            return null;
        }

        sealed class Resolver : MetadataReferenceResolver
        {
            public override bool Equals(object other) => other is Resolver;
            public override int GetHashCode() => 1;
            public override System.Collections.Immutable.ImmutableArray<PortableExecutableReference> ResolveReference(string reference, string baseFilePath, MetadataReferenceProperties properties)
            {
                var p = Locate(reference);
                return p == null ? System.Collections.Immutable.ImmutableArray<PortableExecutableReference>.Empty
                    : System.Collections.Immutable.ImmutableArray.Create(MetadataReference.CreateFromFile(p, properties));
            }
        }

        static List<MetadataReference> References()
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var refs = new List<MetadataReference>();
            void Add(string path) { if (path != null && File.Exists(path) && seen.Add(Path.GetFileNameWithoutExtension(path))) refs.Add(MetadataReference.CreateFromFile(path)); }
            Add(typeof(object).Assembly.Location);
            Add(typeof(Rhino.RhinoDoc).Assembly.Location);
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                if (!a.IsDynamic) { try { Add(a.Location); } catch { } }
            foreach (var n in new[] { "System", "System.Core", "System.Drawing", "Microsoft.CSharp" }) Add(Locate(n));
            var facades = Path.Combine(System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory(), "Facades");
            foreach (var n in new[] { "netstandard", "System.Runtime" }) Add(Path.Combine(facades, n + ".dll"));
            return refs;
        }

        static string Format(Microsoft.CodeAnalysis.Diagnostic d)
        {
            var p = d.Location.GetLineSpan().StartLinePosition;
            return $"({p.Line + 1},{p.Character + 1}): {d.Severity.ToString().ToLowerInvariant()} {d.Id}: {d.GetMessage()}";
        }

        void Compile()
        {
            _compiled = true;
            var tree = CSharpSyntaxTree.ParseText(Text, new CSharpParseOptions(LanguageVersion.Latest, kind: SourceCodeKind.Script), SourcePath, System.Text.Encoding.UTF8);
            var options = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, metadataReferenceResolver: new Resolver(), allowUnsafe: true);
            var comp = CSharpCompilation.CreateScriptCompilation("zalbetro_script_" + Guid.NewGuid().ToString("N"), tree, References(), options);
            using var pe = new MemoryStream();
            using var pdb = new MemoryStream();
            var res = comp.Emit(pe, pdb, options: new EmitOptions(debugInformationFormat: DebugInformationFormat.PortablePdb));
            foreach (var d in res.Diagnostics.Where(x => x.Severity >= Microsoft.CodeAnalysis.DiagnosticSeverity.Warning))
            {
                var p = d.Location.GetLineSpan().StartLinePosition;
                this.Diagnostics.Add(new RcDiagnostic(d.Severity == Microsoft.CodeAnalysis.DiagnosticSeverity.Error ? RcSeverity.Error : RcSeverity.Warning, Format(d), new SourcePosition(p.Line + 1, p.Character + 1)));
            }
            if (!res.Success)
            {
                var errs = this.Diagnostics.Where(x => x.Severity == RcSeverity.Error).ToList();
                _compileError = new ExecuteException(string.Join("\n", errs.Select(x => x.Message)), errs.FirstOrDefault()?.Position ?? default, null, null) { Diagnostics = errs };
                return;
            }
            _pdb = pdb.ToArray();
            _asm = Assembly.Load(pe.ToArray(), _pdb);
        }

        /// <summary>Source position of a stack frame: the last sequence point at or before its IL offset.</summary>
        SourcePosition Position(System.Diagnostics.StackFrame f)
        {
            try
            {
                using var provider = System.Reflection.Metadata.MetadataReaderProvider.FromPortablePdbStream(new MemoryStream(_pdb));
                var reader = provider.GetMetadataReader();
                var h = System.Reflection.Metadata.Ecma335.MetadataTokens.MethodDefinitionHandle(f.GetMethod().MetadataToken & 0xFFFFFF);
                var sp = reader.GetMethodDebugInformation(h).GetSequencePoints().Where(p => !p.IsHidden && p.Offset <= f.GetILOffset()).LastOrDefault();
                return sp.StartLine > 0 ? new SourcePosition(sp.StartLine, sp.StartColumn) : default;
            }
            catch { return default; }
        }

        public override void Run(RunContext context)
        {
            if (!_compiled) Compile();
            if (_compileError != null)
                throw new ExecuteException(_compileError.Message, _compileError.Position, null, null) { Diagnostics = _compileError.Diagnostics };
            var factory = _asm.GetTypes().Select(t => t.GetMethod("<Factory>", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)).First(m => m != null);
            TextWriter oldOut = Console.Out, oldErr = Console.Error;
            var outW = Writer(context.OutputStream); var errW = Writer(context.ErrorStream);
            if (outW != null) Console.SetOut(outW);
            if (errW != null) Console.SetError(errW);
            try
            {
                var task = (System.Threading.Tasks.Task<object>)factory.Invoke(null, new object[] { new object[2] });
                task.GetAwaiter().GetResult();
            }
            catch (Exception ex) when (!(ex is ExecuteException))
            {
                if (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
                // The script's own frame closest to the throw gives the position (from the portable pdb).
                // The script's own frame closest to the throw gives the position, from its IL offset and the pdb.
                var pos = new System.Diagnostics.StackTrace(ex, false).GetFrames()?
                    .Where(f => f.GetMethod()?.DeclaringType?.Assembly == _asm).Select(Position).FirstOrDefault(p => p.LineNumber > 0) ?? default;
                string trace = pos.LineNumber == 0 ? null : $"file:///{SourcePath}:[{pos.LineNumber}:{pos.ColumnNumber}]";
                throw new ExecuteException($"{ex.GetType().Name}: {ex.Message}", pos, trace, ex);
            }
            finally
            {
                outW?.Flush(); errW?.Flush();
                Console.SetOut(oldOut); Console.SetError(oldErr);
            }
        }
    }
}
