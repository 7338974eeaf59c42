/*
 * Runs Python 3 or C# snippets inside Rhino through RhinoCode and reports the result as text lines
 * on a Reply. Run picks the source (inline code, a patch against the last code run in that
 * language, a file or a library entry) and passes it to Execute. Before each script, SetHelpers
 * stores delegates and the argument JSON in AppDomain data slots, which the language prelude reads
 * back as helper functions. Execute wraps the script in an undo record, a checkpoint and a
 * DeltaTracker, then decides success from the exception and stderr. Failures are reported with
 * line numbers shifted back past the prelude, nearby source lines and a normalized signature.
 * Entry.State keeps the last code for each language, so a full `code` run must come before any
 * `patch`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Grasshopper.Kernel;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.PlugIns;
using Rhino.Runtime.Code;
using Rhino.Runtime.Code.Execution;
using Rhino.Runtime.Code.Languages;
using Zalbetro.Engine.Gh;
using Zalbetro.Engine.Rh;

namespace Zalbetro.Engine
{
    public static class RunTool
    {
        /// <summary>
        /// Returned by Execute with the success flag and the decoded stdout; Run only reads `ok`.
        /// </summary>
        public class Result { public bool ok; public string output; }

        private const string PyPrelude =
"import System, Rhino, scriptcontext as sc, Rhino.Geometry as rg\n"
+ "doc = sc.doc\n"
+ "try:\n"
+ "    import Grasshopper\n"
+ "except Exception:\n"
+ "    pass\n"
+ "_nx = System.AppDomain.CurrentDomain\n"
+ "def h(x): return _nx.GetData('zalbetro.resolve').Invoke(str(x))\n"
+ "def handle(o): return _nx.GetData('zalbetro.handle').Invoke(o)\n"
+ "def ghdoc(): return _nx.GetData('zalbetro.ghdoc').Invoke()\n"
+ "def q(f): return list(_nx.GetData('zalbetro.select').Invoke(str(f)))\n"
+ "def obb(o):\n"
+ "    d = _nx.GetData('zalbetro.obb').Invoke(o)\n"
+ "    return None if d is None else {k: d[k] for k in d.Keys}\n"
+ "import json as _json; args = _json.loads(str(_nx.GetData('zalbetro.args') or '{}'))\n";

        /// <summary>
        /// C# prelude with 7 lines and the same helpers except `obb`. Unlike Python, `args` stays a
        /// raw JSON string here.
        /// </summary>
        private const string CsPrelude =
"using System; using System.Linq; using System.Collections.Generic; using Rhino; using Rhino.Geometry; using Rhino.DocObjects;\n"
+ "var doc = RhinoDoc.ActiveDoc;\n"
+ "object h(string x) => ((Func<string, object>)AppDomain.CurrentDomain.GetData(\"zalbetro.resolve\"))(x);\n"
+ "string handle(object o) => ((Func<object, string>)AppDomain.CurrentDomain.GetData(\"zalbetro.handle\"))(o);\n"
+ "object ghdoc() => ((Func<object>)AppDomain.CurrentDomain.GetData(\"zalbetro.ghdoc\"))();\n"
+ "List<RhinoObject> q(string f) => ((Func<string, List<RhinoObject>>)AppDomain.CurrentDomain.GetData(\"zalbetro.select\"))(f);\n"
+ "var args = (string)AppDomain.CurrentDomain.GetData(\"zalbetro.args\") ?? \"{}\";\n";

        public static void Run(Args a, Reply r)
        {
            // Language aliases are folded to `py` or `cs` before validation, so "Python3" and "C#"
            // are both accepted.
            var lang = (a.Str("lang", "py") ?? "py").ToLowerInvariant();
            if (lang == "python" || lang == "python3" || lang == "py3") lang = "py";
            if (lang == "c#" || lang == "csharp") lang = "cs";
            if (lang != "py" && lang != "cs")
                throw new ToolError("lang '" + lang + "' unsupported", "lang: py | cs");
            // Source may replace `lang` with a library entry's language, which is why it is passed
            // by ref.
            var code = Source(a, ref lang, out var origin);
            var label = a.Str("label", null) ?? FirstLine(code);
            var argsJson = a.Raw("args")?.ToJsonString() ?? "{}";
            // The code is stored before execution, so even a failing script becomes the base for
            // the next `patch` in that language.
            Entry.State["run.last." + lang] = code;
            var ok = Execute(code, lang, argsJson, label, r).ok;
            if (ok)
            {
                var saveAs = a.Str("save_as", null);
                // Library saving happens only after a successful run.
                if (!string.IsNullOrEmpty(saveAs)) r.Line(Library.Save(saveAs, code, lang, a.Str("doc", null)));
            }
            if (origin != null) r.Note(origin);
        }

        static string FirstLine(string code)
        {
            // Skips blank, import and using lines, then strips leading comment marks: "import
            // rhino\n# move boxes" gives "move boxes". Falls back to "run" and truncates to 40
            // characters.
            return Fmt.Trunc((code.Split('\n').Select(x => x.Trim()).FirstOrDefault(x => x.Length > 0 && !x.StartsWith("import") && !x.StartsWith("using")) ?? "run").TrimStart('#', '/', ' '), 40);
        }
        static string Source(Args a, ref string lang, out string origin)
        {
            origin = null;
            // Keys are checked in a fixed order (code, patch, file, lib), so the first one present
            // wins and the rest are ignored. CRLF becomes LF so patch find text and line counts
            // match.
            if (a.Has("code")) return a.Str("code", null).Replace("\r\n", "\n");
            if (a.Has("patch"))
            {
                object prev;
                // The previous code is looked up under the current language, so patching Python
                // after a C# run fails.
                var last = Entry.State.TryGetValue("run.last." + lang, out prev) ? prev as string : null;
                if (last == null) throw new ToolError("no previous code to patch for lang " + lang, "send full `code` first");
                var patched = Patch.Apply(last, a.Arr("patch"));
                origin = "patched previous code";
                return patched;
            }
            if (a.Has("file"))
            {
                var f = a.Str("file", null);
                if (!System.IO.File.Exists(f)) throw new ToolError("file not found: " + f);
                origin = "file " + f;
                return System.IO.File.ReadAllText(f).Replace("\r\n", "\n");
            }
            if (a.Has("lib"))
            {
                string libLang;
                var lf = Library.Find(a.Str("lib", null), out libLang);
                // A library entry's language applies only when the caller gave no explicit `lang`.
                if (!a.Has("lang")) lang = libLang;
                origin = "library " + lf;
                return System.IO.File.ReadAllText(lf).Replace("\r\n", "\n");
            }
            throw new ToolError("nothing to run", "give one of: code, patch [{find,replace}], file, lib");
        }
        public static Result Execute(string code, string lang, string argsJson, string label, Reply r)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) throw new ToolError("no active Rhino document");
            // Grasshopper tracking is enabled only when the text mentions Grasshopper, calls
            // ghdoc( or resolves a handle such as h('g1'). Only then is a GH snapshot taken and
            // the checkpoint told to include GH.
            var ghRef = Regex.IsMatch(code, @"Grasshopper|ghdoc\(|h\(\s*['""]g\d", RegexOptions.IgnoreCase);
            var ghBefore = ghRef ? (Dictionary<Guid, string>)Gh.GhCore.Snapshot() : null;
            // The checkpoint is opened before running and completed with the tracker afterwards.
            // It is discarded at the end if nothing changed.
            var cp = Checkpoints.Begin("run: " + label, ghRef);

            // Slots are rewritten on every run so `args` reflects this call.
            SetHelpers(argsJson);

            var prelude = lang == "py" ? PyPrelude : CsPrelude;
            // Number of prelude lines, used to convert host line numbers into user line numbers
            // (15 for Python, 7 for C#).
            var pad = prelude.Count(ch => ch == '\n');
            var full = prelude + code;

            var ms = new MemoryStream();
            var err = new MemoryStream();
            Exception thrown = null;

            // The tracker is disposed and the undo record closed in `finally`, so changes made
            // before an exception still land in one undoable step and are counted.
            var undo = doc.BeginUndoRecord("Zalbetro " + label);
            var tracker = new DeltaTracker(doc);
            var sw = Stopwatch.StartNew();
            try
            {
                var spec = lang == "py" ? LanguageSpec.Python3 : LanguageSpec.CSharp;
                var script = Language(spec).CreateCode(full);
                var rc = new RunContext("zalbetro", false, false)
                {
                    OutputStream = ms,
                    ErrorStream = err,
                    AutoApplyParams = true
                };
                script.Run(rc);
            }
            catch (Exception ex) { thrown = ex; }
            finally
            {
                tracker.Dispose();
                doc.EndUndoRecord(undo);
                doc.Views.Redraw();
            }
            sw.Stop();
            Checkpoints.Complete(cp, tracker);

            var stdout = Decode(ms);
            var stderr = Decode(err);
            // Success needs no exception and a stderr that is blank once "Warning" is removed. The
            // next check also accepts any stderr lacking Error, Exception or Traceback:
            // "DeprecationNotice: x" is ok, "NameError: y" is not.
            bool ok = thrown == null && string.IsNullOrWhiteSpace(stderr.Replace("Warning", ""));
            if (thrown == null && !string.IsNullOrWhiteSpace(stderr) && !Regex.IsMatch(stderr, @"Error|Exception|Traceback"))
                ok = true;
            r.Ok = ok;
            // A change is either Rhino object deltas or a GH document that differs from the
            // snapshot. Only then is a checkpoint id printed and the checkpoint kept.
            bool changed = !tracker.Empty || (ghBefore != null && Gh.GhCore.Changed(ghBefore));
            r.Line((ok ? "ok" : "FAILED") + " " + lang + " " + sw.ElapsedMilliseconds + "ms" + (changed ? ", checkpoint " + cp["id"] : ""));
            if (!string.IsNullOrWhiteSpace(stdout)) r.Line("stdout:\n" + Clip(stdout, 2500));
            if (!ok)
            {
                // The error pipeline builds text with ErrorText, shifts lines with Remap and clips
                // to 1200 characters. It then shows up to two source excerpts and logs a
                // normalized signature for recurring-error hints.
                var msg = Remap(ErrorText(thrown, stderr), pad);
                r.Line("error: " + Clip(msg, 1200));
                var lines = ErrorLines(msg, thrown, pad);
                if (lines.Count > 0) r.Line(Context(code, lines));
                Memory.AutoLog("run." + lang, Signature(msg));
                if (!tracker.Empty) r.Line("note: partial changes were made before the error (undo " + cp["id"] + " reverts them)");
            }
            tracker.Report(r, 40);
            if (ghBefore != null) Gh.GhCore.ReportDelta(ghBefore, r);
            if (!changed) Checkpoints.Discard(cp);
            var hint = Memory.RecurringHint();
            if (hint != null) r.Line(hint);
            return new Result { ok = ok, output = stdout };
        }
        static ILanguage Language(LanguageSpec spec)
        {
            // If the language is missing, RhinoCode plug-ins are loaded, startup is awaited and
            // the query is repeated. Exceptions from waiting are swallowed so that the second
            // query decides. If it still fails, the error lists the installed plug-ins with "code"
            // in their names.
            var lang = RhinoCode.Languages.QueryLatest(spec);
            if (lang != null) return lang;
            foreach (var p in PlugIn.GetInstalledPlugIns())
                if (p.Value.StartsWith("RhinoCodePlugin", StringComparison.OrdinalIgnoreCase) || p.Value.Equals("RhinoCode", StringComparison.OrdinalIgnoreCase))
                    PlugIn.LoadPlugIn(p.Key);
            try { RhinoCode.Languages.WaitStatusComplete(spec); } catch { /* fall through to error */ }
            lang = RhinoCode.Languages.QueryLatest(spec);
            if (lang != null) return lang;
            var names = string.Join(", ", PlugIn.GetInstalledPlugIns().Values.Where(n => n.IndexOf("code", StringComparison.OrdinalIgnoreCase) >= 0));
            throw new ToolError("RhinoCode language " + spec + " not available (plug-ins: " + names + ")",
                "run the ScriptEditor command once so Rhino initialises Python 3 / C#, then retry");
        }
        static void SetHelpers(string argsJson)
        {
            // The slots are process-wide and overwritten on each run. `select` parses the filter
            // and applies it to whatever document is active when the script calls `q`.
            var ad = AppDomain.CurrentDomain;
            ad.SetData("zalbetro.args", argsJson);
            ad.SetData("zalbetro.resolve", (Func<string, object>)Resolve);
            ad.SetData("zalbetro.handle", (Func<object, string>)HandleOf);
            ad.SetData("zalbetro.ghdoc", (Func<object>)(() => Gh.GhCore.Doc(true)));
            ad.SetData("zalbetro.obb", (Func<object, Dictionary<string, object>>)ObbOf);
            ad.SetData("zalbetro.select", (Func<string, List<RhinoObject>>)(f => Filter.Parse(f).Apply(RhinoDoc.ActiveDoc)));
        }
        public static Dictionary<string, object> ObbOf(object o)
        {
            // Accepts a handle string (resolved, which may throw), a RhinoObject (its Geometry is
            // used) or a GeometryBase. Anything else reaches Geo.ComputeObb as null.
            var ro = o as string;
            if (ro != null) o = Resolve(ro);
            var ob = o as RhinoObject;
            var b = Geo.ComputeObb(ob != null ? ob.Geometry : o as Rhino.Geometry.GeometryBase);
            if (b == null) return null;
            // These key names are what the Python `obb` helper copies into its dict.
            return new Dictionary<string, object>
            {
                { "shape", b.Shape }, { "L", b.L }, { "W", b.W }, { "H", b.H },
                { "axis", b.LongAxis }, { "short", b.ShortAxis }, { "center", b.Center }, { "box", b.Box }
            };
        }
        public static object Resolve(string h)
        {
            // Null becomes "" before lookup. GH handles need an open Grasshopper document and map
            // through its DocumentID; all other handles are looked up in the active Rhino
            // document.
            h = (h ?? "").Trim();
            if (Handles.IsGhHandle(h))
            {
                var ghd = Gh.GhCore.Doc(false);
                if (ghd == null) throw new Exception("Grasshopper document not open");
                Guid gid;
                if (!Handles.TryGh(ghd.DocumentID, h, out gid)) throw new Exception("unknown GH handle " + h);
                // Failures throw a plain Exception whose message surfaces in the script's error
                // output.
                return ghd.FindObject(gid, true) ?? throw new Exception("GH object " + h + " no longer exists");
            }
            Guid id;
            if (!Handles.TryRh(h, out id)) throw new Exception("unknown handle '" + h + "'");
            var o = RhinoDoc.ActiveDoc.Objects.FindId(id);
            return o ?? throw new Exception("object " + h + " no longer exists (deleted?)");
        }
        public static string HandleOf(object o)
        {
            if (o is Guid)
            {
                var g = (Guid)o;
                // A Guid not found in the Rhino document is tried as a Grasshopper object first.
                // If GH has no handle either, a Rhino handle is still returned.
                if (RhinoDoc.ActiveDoc.Objects.FindId(g) == null)
                {
                    var orh = Gh.GhCore.HandleOfGuid(g);
                    if (orh != null) return orh;
                }
                return Handles.Rh(g);
            }
            var ro = o as RhinoObject;
            if (ro != null) return Handles.Rh(ro.Id);
            var dl = o as IGH_DocumentObject;
            if (dl != null) return Gh.GhCore.Handle(dl);
            Guid tg;
            // Any value whose text parses as a Guid is retried as that Guid; unrecognized values
            // give null.
            if (o != null && Guid.TryParse(o.ToString(), out tg)) return HandleOf(tg);
            return null;
        }

        static string Decode(MemoryStream ms)
        {
            // Decodes as UTF-8, normalizes line endings and trims the end. Any decoding failure
            // yields "".
            try { return Encoding.UTF8.GetString(ms.ToArray()).Replace("\r\n", "\n").TrimEnd(); }
            catch { return ""; }
        }
        public static string Clip(string s, int max)
        {
            if (s.Length <= max) return s;
            // Keeps the first two thirds and the last third. For a 2000-character string with max
            // 1200, that is 800 head and 400 tail characters with "…[800 chars cut]…" between
            // them.
            int head = max * 2 / 3, tail = max - head;
            return s.Substring(0, head) + "\n…[" + (s.Length - max) + " chars cut]…\n" + s.Substring(s.Length - tail);
        }
        static string ErrorText(Exception e, string err)
        {
            var sb = new StringBuilder();
            if (e != null)
            {
                // Set when a ToolError was found, which skips the generic unwrapping below.
                bool own = false;
                // Our own ToolError anywhere in the inner chain wins: its message and hint are
                // reported in place of the host's wrapper text.
                for (var cur = e; cur != null; cur = cur.InnerException)
                {
                    var ne = cur as ToolError;
                    if (ne != null)
                    {
                        sb.Append(ne.Message);
                        if (ne.Hint != null) sb.Append(" (hint: ").Append(ne.Hint).Append(')');
                        err = PyOnly(err);
                        own = true;
                        break;
                    }
                }
                if (!own)
                {
                    var inner = e;
                    // Walks past TargetInvocationException wrappers and messages under 5
                    // characters to reach a message worth showing.
                    while (inner.InnerException != null && (inner is System.Reflection.TargetInvocationException || inner.Message.Length < 5))
                        inner = inner.InnerException;
                    sb.Append(inner.Message);
                    var ex = inner as ExecuteException;
                    // The filtered stack trace is appended only when the message carries no
                    // "line", so that a location is still given.
                    if (ex != null && ex.StackTrace != null && !inner.Message.Contains("line"))
                        sb.Append(" | ").Append(Fmt.Trunc(PyOnly(ex.StackTrace), 600));
                }
            }
            // Stderr is appended after the exception text, on its own line.
            if (!string.IsNullOrWhiteSpace(err))
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(err.Trim());
            }
            // Drops traceback frames from site-packages or lib/python paths, leaving frames from
            // the user's script.
            return PyOnly(Regex.Replace(sb.ToString(), @"\s*File ""[^""]*(site-packages|lib[\\/]python)[^""]*"", line \d+[^\n]*\n?", "")).Trim();
        }
        static string PyOnly(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Drops .NET frame lines ("at ...", "--- End of", "---> ") and collapses runs of
            // identical adjacent lines.
            var lines = s.Split('\n').Where(l => !Regex.IsMatch(l, @"^\s+at |^\s*--- End of|^\s*---> ")).ToList();
            var dedup = new List<string>();
            foreach (var l in lines) if (dedup.Count == 0 || dedup[dedup.Count - 1] != l) dedup.Add(l);
            var joined = string.Join("\n", dedup);
            var idx = joined.IndexOf("Traceback (most recent call last):", StringComparison.Ordinal);
            // Searching from idx + 10 skips the first header. Everything from a second "Traceback"
            // onward is cut, keeping only the first traceback.
            var idx2 = idx < 0 ? -1 : joined.IndexOf("Traceback (most recent call last):", idx + 10, StringComparison.Ordinal);
            if (idx2 > 0) joined = joined.Substring(0, idx2).TrimEnd();
            return joined;
        }
        // Map host line numbers (which include Zalbetro's prelude) back to the code the agent wrote.
        static string Remap(string s, int prelude)
        {
            if (string.IsNullOrEmpty(s)) return s;
            Func<string, int> sub = n => Math.Max(1, int.Parse(n) - prelude);
            s = Regex.Replace(s, @"file:///\S*?:\[(\d+):(\d+)\]", m => "[line " + sub(m.Groups[1].Value) + ":" + m.Groups[2].Value + "]");
            s = Regex.Replace(s, @"File ""[^""]*(?:stage|<string>)[^""]*"", line (\d+)", m => "line " + sub(m.Groups[1].Value));
            s = Regex.Replace(s, @"\((\d+),(\d+)\)(?=:? ?(?:error|warning) CS)", m => "(line " + sub(m.Groups[1].Value) + "," + m.Groups[2].Value + ")");
            var kept = new List<string>();
            // Trailing spaces and pipes are removed, then blank and repeated lines are dropped
            // anywhere in the text.
            foreach (var l in s.Split('\n').Select(x => x.TrimEnd(' ', '|')))
                if (l.Trim().Length > 0 && !kept.Contains(l)) kept.Add(l);
            return string.Join("\n", kept);
        }
        // Line numbers (user coordinates) from an error.
        static List<int> ErrorLines(string msg, Exception e, int prelude)
        {
            var lines = new List<int>();
            var ee = e as ExecuteException;
            // The exception's own position comes first and is converted only if it lies past the
            // prelude. Numbers matched from the message are already in user coordinates from
            // Remap.
            if (ee != null) { try { int l = ee.Position.LineNumber; if (l > prelude) lines.Add(l - prelude); } catch { } }
            foreach (Match m in Regex.Matches(msg ?? "", @"\[line (\d+):\d+\]|\bline (\d+)|\(line (\d+),\d+\)"))
            {
                int l = int.Parse((m.Groups[1].Success ? m.Groups[1] : m.Groups[2].Success ? m.Groups[2] : m.Groups[3]).Value);
                if (l > 0 && !lines.Contains(l)) lines.Add(l);
            }
            // Only the last two distinct line numbers are kept.
            return lines.Where(n => n > 0).Distinct().TakeLast(2).ToList();
        }
        public static string Context(string code, List<int> lines)
        {
            var src = code.Split('\n');
            var sb = new StringBuilder();
            foreach (var n in lines)
            {
                if (n < 1 || n > src.Length) continue;
                for (int i = Math.Max(1, n - 2); i <= Math.Min(src.Length, n + 1); i++)
                    sb.AppendLine((i == n ? ">" : " ") + i.ToString().PadLeft(4) + "| " + src[i - 1]);
            }
            return sb.ToString().TrimEnd();
        }
        public static string Signature(string msg)
        {
            // Prefers the first line mentioning Error or Exception. Quoted text of up to 60
            // characters and all numbers are masked, so "NameError: name 'box2' is not defined"
            // becomes "NameError: name '…' is not defined".
            var line = (msg ?? "").Split('\n').FirstOrDefault(l => Regex.IsMatch(l, @"Error|Exception")) ?? (msg ?? "").Split('\n')[0];
            line = Regex.Replace(line, @"'[^']{0,60}'|""[^""]{0,60}""", "'…'");
            line = Regex.Replace(line, @"\d+(\.\d+)?", "N");
            return Fmt.Trunc(line.Trim(), 120);
        }
    }

    public static class Patch
    {
        /// <summary>
        /// Edits apply in order, each to the result of the previous one, and any failing edit
        /// aborts the whole patch. A missing `replace` deletes the found text.
        /// </summary>
        public static string Apply(string src, JsonArray patches)
        {
            if (patches == null || patches.Count == 0) throw new ToolError("patch must be a list of {find, replace}");
            int n = 0;
            foreach (var pn in patches)
            {
                n++;
                var find = (string)pn?["find"];
                var rep = (string)(pn?["replace"]) ?? "";
                if (string.IsNullOrEmpty(find)) throw new ToolError("patch #" + n + ": empty find");
                find = find.Replace("\r\n", "\n");
                rep = rep.Replace("\r\n", "\n");
                int at = src.IndexOf(find, StringComparison.Ordinal);
                if (at < 0)
                {
                    // whitespace-tolerant fallback: unique match ignoring indentation of the find text
                    var pat = string.Join("\\s*\\n\\s*", find.Trim().Split('\n').Select(l => Regex.Escape(l).Replace("\\ ", "\\s+")));
                    var m = new Regex(pat).Matches(src);
                    // The fallback edits only when it finds exactly one match; zero or several
                    // matches fall through to the not-found error.
                    if (m.Count == 1)
                    {
                        src = src.Substring(0, m[0].Index) + rep + src.Substring(m[0].Index + m[0].Length);
                        continue;
                    }
                    throw new ToolError("patch #" + n + ": find text not found", "closest line: " + Closest(src, find) + " — copy the exact text, or send full code");
                }
                // Uniqueness is checked by searching again from the end of the first match.
                if (src.IndexOf(find, at + find.Length, StringComparison.Ordinal) >= 0)
                    throw new ToolError("patch #" + n + ": find text occurs more than once", "include more surrounding text to make it unique");
                src = src.Substring(0, at) + rep + src.Substring(at + find.Length);
            }
            return src;
        }
        static string Closest(string src, string find)
        {
            // show the source line most similar (by edit distance) to the find text's first line
            var key = find.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? find;
            var lines = src.Split('\n');
            int best = -1, score = int.MaxValue;
            for (int i = 0; i < lines.Length; i++)
            {
                int d = Lev(lines[i].Trim(), key);
                if (d < score) { score = d; best = i; }
            }
            if (best >= 0) return (best + 1) + "| " + lines[best].Trim();
            return "(none)";
        }
        static int Lev(string a, string b)
        {
            // Both strings are capped at 200 characters, which bounds the table at 201×201. This
            // is the classic edit distance: "kitten" against "sitting" gives 3.
            if (a.Length > 200) a = a.Substring(0, 200);
            if (b.Length > 200) b = b.Substring(0, 200);
            var d = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) d[0, j] = j;
            for (int i = 1; i <= a.Length; i++)
                for (int j = 1; j <= b.Length; j++)
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            return d[a.Length, b.Length];
        }
    }
}
