// Part of the Rhino.Runtime.Code stand-in: Rhino's script editor plug-in, loaded with the program (HostRunner),
// with its command `ScriptEditor` and the option `_Run <file>`: runs the file through RhinoCode, the language from
// the file's extension (.cs C#, else Python 3). The script's printed text goes to the program's console.
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime.Code.Execution;
using Rhino.Runtime.Code.Languages;

namespace Rhino.Runtime.Code
{
    [System.Runtime.InteropServices.Guid("a7d60374-07da-4913-baf4-a1e9321e3218")]
    public sealed class ScriptEditorPlugIn : Rhino.PlugIns.PlugIn { }

    public sealed class ScriptEditorCommand : Command
    {
        public override string EnglishName => "ScriptEditor";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetOption();
            go.SetCommandPrompt("Script editor");
            go.AddOption("Run");
            if (go.Get() != GetResult.Option) return Result.Cancel;
            var file = GetOption.Answers is { Count: > 0 } answers ? answers.Dequeue() : null;
            if (file == null || !File.Exists(file)) { RhinoApp.WriteLine("Script file not found: " + file); return Result.Failure; }
            var spec = Path.GetExtension(file).Equals(".cs", StringComparison.OrdinalIgnoreCase) ? LanguageSpec.CSharp : LanguageSpec.Python3;
            var code = RhinoCode.Languages.QueryLatest(spec).CreateCode(File.ReadAllText(file));
            using var console = Console.OpenStandardOutput();
            try { RhinoCode.RunScript(code, new RunContext(false, false) { OutputStream = console, ErrorStream = console }); }
            catch (ExecuteException e) { RhinoApp.WriteLine(e.Message); return Result.Failure; }
            return Result.Success;
        }
    }
}
