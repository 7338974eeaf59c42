/*
 * Manages a per-user folder of markdown files that the AI reads and writes. It resolves the folder
 * from config or a default under the app folder, then seeds a readme, a preferences starter and
 * two templates without overwriting anything. Reading builds the session-start text from filtered
 * preferences, a workflow list and the plug-in guide categories, using `Meta` to pull `key: value`
 * front-matter lines. Writing turns names into file names with `Slug`, adds any missing front
 * matter and saves through `Write`, which keeps one `.bak` copy of the previous file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Zalbetro.Engine
{
    /// <summary>
    /// Your own knowledge base: a folder (by default `user` in the app folder) whose files the AI reads through the same documentation tool.
    ///   user/preferences.md        -> standing instructions (units, layers, naming…), always shown at session start
    ///   user/workflows/*.md        -> step-by-step procedures, first line `when:` decides when they apply
    ///   user/plugins/Something.md  -> your rules for one plug-in; its `## Rules` section is attached when that plug-in's components are used
    /// Files whose name starts with `_` are templates and ignored.
    /// </summary>
    public static class UserDocs
    {
        /// <summary>
        /// Maximum number of preference characters placed in `Session`; longer text is cut there
        /// and followed by a note giving the full length.
        /// </summary>
        public const int PrefsShowCap = 2500;
        const string Readme = @"# Zalbetro — your folder

Everything here is **yours**: Zalbetro (the Rhino plug-in) reads it and hands it to the AI through its tools.
It works the same whether the Zalbetro skill was uploaded as a .zip on claude.ai, installed in Claude Code,
or used from another AI app. Zalbetro never overwrites your files. Files whose name starts with `_` are templates
and are ignored.

| file / folder | what the AI does with it |
|---|---|
| `preferences.md` | read at the start of every session; treated as your standing instructions (units, layers, naming, style) |
| `workflows/*.md` | the list (file name + its `when:` line) is shown at session start; the AI opens a workflow when your request matches its `when:` |
| `plugins/*.md` | guide for one Grasshopper plug-in; its `## Rules` section is attached automatically the first time that plug-in's components are used in a session |
| `scripts/` | your Python / C# scripts; the AI can list and run them (`run {lib:'name'}`) — put a one-line docstring at the top |

## How to write a workflow (`workflows/facade_panels.md`)
- **File name** = short name, lowercase, underscores: it is how the AI refers to it.
- **First lines** = a `when:` line: one sentence saying when to use it. This is the only part the AI always sees,
  so make it specific (""when the user asks for a facade panel definition in Grasshopper"", not ""facade"").
- **Body** = numbered steps, rules, preferred components, checks. Keep it short; it costs tokens when used.
See `workflows/_TEMPLATE.md`.

## How to write a plug-in guide (`plugins/Karamba3D.md`)
- **`plugin:` line** = the plug-in's component category exactly as Grasshopper shows it (ask the AI:
  ""query components @Karamba3D"" lists categories). Several categories: `plugin: Kangaroo2, K2Goals`.
- **`## Rules`** = up to ~12 short lines that must always be followed with this plug-in (units, which components,
  typical mistakes). Only this section is attached automatically.
- Anything else (examples, port lists) is read on demand.
- A guide here **replaces** the built-in guide for the same plug-in.
See `plugins/_TEMPLATE.md`.

## preferences.md
Plain lines, e.g. `- units: mm for architecture, m for structural work`. Lines starting with `//` and
`<!-- comments -->` are ignored.

You can also ask the AI: ""save this as my workflow"" / ""save these as my Karamba rules"" — it writes here
(the previous version is kept as `.bak`).

This folder is created by the Zalbetro plug-in the first time Rhino starts after installing it. Open it any time
with the Rhino command `ZalbetroFolder`. It lives outside the plug-in's install folder, so updates never touch it.
To use another folder (e.g. a synced or shared one for your team), set `user_dir` in %APPDATA%\Zalbetro\config.json.
";
        /// <summary>
        /// Every sample line starts with `//`, and the heading and HTML comment are stripped as
        /// well, so an untouched starter makes `PreferencesText` return "" and `Session` show
        /// "(none yet)".
        /// </summary>
        const string PrefsStarter = @"# My preferences
<!-- One line per preference. The AI reads this at the start of every session. Lines starting with // are ignored. -->
// - units: mm for architecture, m for structural models
// - layers: put new geometry on layers named by element type (Columns, Beams, Slabs)
// - grasshopper: always group by purpose and add a short Scribble per group
";
        const string WorkflowTemplate = @"---
when: one sentence — when should the AI use this workflow? (be specific: the request, the context, the plug-in)
---
# <Workflow name>

1. First step (what to check / ask / read first)
2. Main steps (components or scripts to use, in order)
3. Checks before saying it is done (counts, units, view)

Rules
- Things that must always / never be done in this workflow.
";
        /// <summary>
        /// Inline `# …` notes after a value are removed by `Meta`, so the `plugin:` line here reads
        /// back as just `CategoryName`.
        /// </summary>
        const string PluginTemplate = @"---
plugin: CategoryName            # component category as Grasshopper shows it; several: A, B
when: CategoryName components are used
---
# <Plug-in> guide

## Rules
- Units / tolerances the plug-in assumes.
- Which components to use (and which outdated ones to avoid).
- Settings that are easy to get wrong ($state keys, dropdowns, menu items).
- How to check the result (which output, what range is plausible).

## Example (shorthand)
```
x = Some Component @CategoryName (In=…) {$Key=""Option""}
```
";

        // ---------------------------------------------------------------
        //  Locations and seeding
        // ---------------------------------------------------------------

        public static string Dir
        {
            // Config is re-read and `Ensure` runs on every access; errors from `Ensure` are
            // swallowed, so a path is returned even when the folder cannot be created.
            get
            {
                var d = EngineConfig.Str("user_dir", null);
                // A missing or empty `user_dir` setting falls back to a `user` folder under
                // `Entry.AppDir`.
                if (string.IsNullOrEmpty(d)) d = Path.Combine(Entry.AppDir, "user");
                try { Ensure(d); } catch { }
                return d;
            }
        }
        /// <summary>
        /// Each of these paths goes through `Dir`, so touching any of them also creates and seeds
        /// the folder.
        /// </summary>
        public static string Workflows => Path.Combine(Dir, "workflows");
        public static string Plugins   => Path.Combine(Dir, "plugins");
        public static string Scripts   => Path.Combine(Dir, "scripts");
        public static string Preferences => Path.Combine(Dir, "preferences.md");

        /// <summary>
        /// `CreateDirectory` does nothing for folders that already exist, and `Seed` writes a file
        /// only when it is absent, so repeated calls leave user edits untouched.
        /// </summary>
        static void Ensure(string d)
        {
            Directory.CreateDirectory(d);
            foreach (var sub in new[] { "workflows", "plugins", "scripts" })
                Directory.CreateDirectory(Path.Combine(d, sub));
            void Seed(string rel, string text)
            {
                var f = Path.Combine(d, rel);
                // Line endings are normalized to `\n` because verbatim strings keep whatever line
                // endings the source file has.
                if (!File.Exists(f)) File.WriteAllText(f, text.Replace("\r\n", "\n"));
            }
            Seed("README.md", Readme);
            Seed("preferences.md", PrefsStarter);
            Seed(Path.Combine("workflows", "_TEMPLATE.md"), WorkflowTemplate);
            Seed(Path.Combine("plugins", "_TEMPLATE.md"), PluginTemplate);
        }

        // ---------------------------------------------------------------
        //  Reading
        // ---------------------------------------------------------------

        /// <summary>Value of a `key: value` line; only looked for in the first 12 lines (the front matter area).</summary>
        public static string Meta(string text, string key)
        {
            // Carriage returns are dropped and only the first 12 lines are scanned, so a matching
            // line lower in the file is not found; the first matching line wins.
            foreach (var line in text.Replace("\r", "").Split('\n').Take(12))
            {
                // The key is matched case-insensitively at line start and must be followed by a
                // colon, so `whenever:` does not match `when`; the lazy capture excludes trailing
                // spaces.
                var m = Regex.Match(line, @"^\s*" + Regex.Escape(key) + @"\s*:\s*(.+?)\s*$", RegexOptions.IgnoreCase);
                // A trailing comment needs whitespace before `#`: "when: panels  # draft" gives
                // "panels", while "a#b" stays as it is.
                if (m.Success) return Regex.Replace(m.Groups[1].Value, @"\s+#.*$", "").Trim();
            }
            return null;
        }

        public static string PreferencesText()
        {
            if (!File.Exists(Preferences)) return "";
            // HTML comments are removed before splitting, so a comment spanning several lines
            // disappears whole; then `//` lines (even indented) and `# ` headings are dropped,
            // while `## ` lines are kept.
            var lines = Regex.Replace(File.ReadAllText(Preferences).Replace("\r", ""), @"<!--.*?-->", "", RegexOptions.Singleline)
                             .Split('\n').Where(l => !l.TrimStart().StartsWith("//") && !l.StartsWith("# ")).ToList();
            // Runs of three or more newlines left by removed lines collapse to one blank line.
            return Regex.Replace(string.Join("\n", lines), @"\n{3,}", "\n\n").Trim();
        }

        public static IEnumerable<string> WorkflowFiles()
        {
            if (!Directory.Exists(Workflows)) return Enumerable.Empty<string>();
            // Files starting with `_` (the templates) are skipped; results are sorted by path so
            // the session list is stable.
            return Directory.EnumerateFiles(Workflows, "*.md")
                            .Where(f => !Path.GetFileName(f).StartsWith("_")).OrderBy(f => f);
        }
        public static IEnumerable<string> PluginFiles()
        {
            if (!Directory.Exists(Plugins)) return Enumerable.Empty<string>();
            // Same filtering and ordering as `WorkflowFiles`, applied to the plug-in guides
            // folder.
            return Directory.EnumerateFiles(Plugins, "*.md")
                            .Where(f => !Path.GetFileName(f).StartsWith("_")).OrderBy(f => f);
        }

        /// <summary>Text the AI sees at the start of a session: preferences + workflow list + plug-in guides.</summary>
        public static string Session()
        {
            var sb = new StringBuilder();
            var pref = PreferencesText();
            sb.AppendLine($"## your preferences ({Preferences})");
            // Example: 3000 characters of preferences give the first 2500 plus a note saying "full
            // file 3000 chars"; the doubled braces print literal braces in the query hint.
            sb.AppendLine(pref.Length == 0 ? "(none yet)"
                : pref.Length > PrefsShowCap ? pref.Substring(0, PrefsShowCap) + $"\n…(cut; full file {pref.Length} chars: query {{scope:'docs', filter:'preferences'}})"
                : pref);

            var wfs = WorkflowFiles().ToList();
            if (wfs.Count > 0)
            {
                sb.AppendLine("## your workflows (follow the matching one; read it: query {scope:'docs', filter:'workflows/<name>'})");
                // At most 40 workflows are listed; the rest are left out of the session text.
                foreach (var w in wfs.Take(40))
                {
                    var name = Path.GetFileNameWithoutExtension(w);
                    var content = SafeRead(w);
                    // The description falls back from `when:` to `description:` to the first plain
                    // line; an unreadable file yields "" through `SafeRead` and `FirstLine`.
                    var when = Meta(content, "when") ?? Meta(content, "description") ?? FirstLine(content);
                    // The description is passed through `Fmt.Trunc` with a limit of 110 to keep
                    // the list short.
                    sb.AppendLine($"- {name}: {Fmt.Trunc(when, 110)}");
                }
            }
            var pls = PluginFiles().ToList();
            if (pls.Count > 0)
            {
                // Each guide shows its `plugin:` value as written, so "A, B" appears as one entry;
                // without that line the file name is used.
                var cats = pls.Select(f => Meta(SafeRead(f), "plugin") ?? Path.GetFileNameWithoutExtension(f)).ToList();
                sb.AppendLine($"## your plug-in guides (rules attach automatically when used): " + string.Join(", ", cats));
            }
            // `TrimEnd` removes the newline left by the last `AppendLine`.
            return sb.ToString().TrimEnd();
        }

        static string SafeRead(string f) { try { return File.ReadAllText(f); } catch { return ""; } }
        /// <summary>
        /// Leading `#` and spaces are stripped, and `---` and lines with a colon are skipped, so "#
        /// Facade panels" after front matter gives "Facade panels".
        /// </summary>
        static string FirstLine(string text) => text.Replace("\r", "").Split('\n').Select(l => l.Trim().TrimStart('#', ' ')).FirstOrDefault(l => l.Length > 0 && l != "---" && !l.Contains(':')) ?? "";

        // ---------------------------------------------------------------
        //  Writing (from the AI's memory tool)
        // ---------------------------------------------------------------

        public static string SaveWorkflow(string name, string text, string when)
        {
            name = Slug(name);
            var path = Path.Combine(Workflows, name + ".md");
            text = (text ?? "").Replace("\r\n", "\n").Trim();
            // The `when` argument is used only when the text has no `when:` line in its first 12
            // lines; otherwise it is ignored.
            if (Meta(text, "when") == null)
            {
                if (string.IsNullOrWhiteSpace(when))
                    throw new ToolError("a workflow needs a `when` line (one sentence: when should it be used?)", "memory {action:'save_workflow', name, when:'…', text}");
                text = "---\nwhen: " + when.Trim() + "\n---\n" + text;
            }
            return Write(path, text + "\n");
        }

        public static string SaveGuide(string plugin, string text)
        {
            if (string.IsNullOrWhiteSpace(plugin))
                throw new ToolError("plugin category required (as shown by query {scope:'components', filter:'@Name'})", null);
            // The file name comes from the slug of the category, so "A, B" is saved as `A_B.md`,
            // while the front matter keeps the original text.
            var path = Path.Combine(Plugins, Slug(plugin) + ".md");
            text = (text ?? "").Replace("\r\n", "\n").Trim();
            // Front matter is added only when no `plugin:` line is found; it uses the trimmed
            // category for both the `plugin` and `when` lines.
            if (Meta(text, "plugin") == null) text = $"---\nplugin: {plugin.Trim()}\nwhen: {plugin.Trim()} components are used\n---\n" + text;
            // The `## Rules` check is anchored to the start of any line; if no such heading
            // exists, a placeholder section is appended so the file still has one to attach.
            if (!Regex.IsMatch(text, @"^##\s+Rules", RegexOptions.Multiline))
                text += "\n\n## Rules\n- (add short rules here; they are attached automatically)";
            return Write(path, text + "\n");
        }

        static string Write(string p, string text)
        {
            bool existed = File.Exists(p);
            // The backup is overwritten on every save, so only the version just before the last
            // save survives.
            if (existed) File.Copy(p, p + ".bak", true);
            File.WriteAllText(p, text);
            // The returned message says whether the file was new or updated and where it was
            // written.
            return (existed ? "updated" : "saved") + " " + p + (existed ? " (previous version: .bak)" : "");
        }

        static string Slug(string s)
        {
            // Each run of characters other than word characters or hyphens becomes a single
            // underscore, and outer underscores are trimmed: " My Flow! " becomes "My_Flow"; case
            // is kept as given.
            var n = Regex.Replace((s ?? "").Trim(), @"[^\w\-]+", "_").Trim('_');
            // A null name, or one made only of separators, ends up empty and raises a `ToolError`.
            if (n.Length == 0) throw new ToolError("name required", null);
            return n;
        }
    }
}
