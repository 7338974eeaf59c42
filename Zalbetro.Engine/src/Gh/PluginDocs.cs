/*
 * Finds markdown guides for plugins across several folders, pulls out each one's Rules section,
 * and writes it into a Reply the first time a touched object's category matches. Check drives the
 * flow: it resolves the mode, gathers categories, then calls Load, which rescans every folder on
 * each call and keeps only the first file to claim a category. A set of already-shown names lives
 * in Entry.State under "plugindocs.shown" and is cleared after more than 30 minutes without a
 * read. Mode "hint", or a guide with no Rules section, gives only a pointer to the full guide.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using Grasshopper.Kernel;


namespace Zalbetro.Engine.Gh {
    /// <summary>Authoritative per-plugin guidance. skill/plugins/&lt;Name&gt;.md goes back out to the agent whenever one of that plugin's components is touched, instead of relying on the agent having read it. First match wins: a guide in an earlier folder shadows a later one covering the same categories. Files starting with '_' are skipped. Each name is shown once per session (a gap of more than 30 minutes, or NewSession, starts a new one).</summary>
    public static class PluginDocs {
        /// <summary>
        /// Categories falls back to the file name when the file has no plugin metadata.
        /// </summary>
        class Guide { public string Path, Name, Rules; public List<string> Categories = new List<string>(); }

        static List<Guide> Load() {
            var dirs = new List<string>();
            var skill = EngineConfig.Str("skill_dir") ?? Path.Combine(Entry.AppDir, "skill");
            // If the configured or default skill folder is missing, the host directory's skill
            // folder is used instead.
            if (!Directory.Exists(skill) && Entry.State.TryGetValue("host.dir", out var hd) && hd is string hdir) skill = Path.Combine(hdir, "skill");
            // Folder order is priority order; a failure resolving the user folder is swallowed so
            // the other tiers still load.
            try { dirs.Add(UserDocs.Plugins); } catch { }  // user tier wins
            dirs.Add(Path.Combine(Memory.Dir, "plugins")); dirs.Add(Path.Combine(skill, "plugins"));
            try { dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "skills", "zalbetro-rhinogh", "plugins")); } catch { }
            var res = new List<Guide>(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var dir in dirs.Where(Directory.Exists)) foreach (var f in Directory.EnumerateFiles(dir, "*.md")) {
                var name = Path.GetFileNameWithoutExtension(f); if (name.StartsWith("_")) continue;
                var text = File.ReadAllText(f);
                var g = new Guide { Path = f, Name = name };
                var meta = UserDocs.Meta(text, "plugin");
                if (meta != null) g.Categories.AddRange(meta.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0));
                if (g.Categories.Count == 0) g.Categories.Add(name);
                // A file is dropped only when every one of its categories is already claimed, so
                // "Kangaroo, Physics" survives an earlier "Kangaroo" guide and both can match
                // Kangaroo objects.
                if (g.Categories.All(seen.Contains)) continue; // file shadowed by an earlier tier
                foreach (var c in g.Categories) seen.Add(c);
                g.Rules = Section(text, "Rules");
                res.Add(g);
            }
            return res;
        }
        static string Section(string text, string head) {
            var lines = text.Replace("\r", "").Split('\n');
            // Picks the first '#' line whose text, after leading '#' and spaces, starts with head
            // case-insensitively, so "## Rules of thumb" also counts.
            int i = Array.FindIndex(lines, l => l.TrimStart('#', ' ').StartsWith(head, StringComparison.OrdinalIgnoreCase) && l.StartsWith("#"));
            if (i < 0) return null;
            int level = lines[i].TakeWhile(c => c == '#').Count();
            var body = new List<string>();
            // The body stops at the next heading with the same or fewer '#': under "## Rules",
            // "### Sub" is kept but "## Examples" ends it.
            for (int k = i + 1; k < lines.Length; k++) { if (lines[k].StartsWith("#") && lines[k].TakeWhile(c => c == '#').Count() <= level) break; body.Add(lines[k]); }
            return string.Join("\n", body).Trim();
        }
        static HashSet<string> Shown {
            get {
                var now = DateTime.UtcNow;
                // Every read stamps the time, so the set resets only when more than 30 minutes
                // pass between two reads.
                if (Entry.State.TryGetValue("plugindocs.last", out var l) && l is DateTime lt && (now - lt).TotalMinutes > 30) Entry.State.Remove("plugindocs.shown"); // session gap
                Entry.State["plugindocs.last"] = now;
                if (Entry.State.TryGetValue("plugindocs.shown", out var v) && v is HashSet<string> h) return h;
                var fresh = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                Entry.State["plugindocs.shown"] = fresh;
                return fresh;
            }
        }
        public static void NewSession() { Entry.State.Remove("plugindocs.shown"); }
        public static void Check(IEnumerable<string> categories, Reply r, string modeOverride = null) {
            // "off" disables output and "hint" gives pointers only; any other value prints the
            // rules.
            var mode = (modeOverride ?? EngineConfig.Str("plugin_docs", "auto") ?? "auto").ToLowerInvariant();
            if (mode == "off") return;
            var cats = new HashSet<string>(categories.Where(c => !string.IsNullOrEmpty(c)), StringComparer.OrdinalIgnoreCase);
            if (cats.Count == 0) return;
            // Any load failure, such as an unreadable file, quietly produces no guidance.
            List<Guide> gs; try { gs = Load(); } catch { return; }
            foreach (var g in gs) {
                // The name is recorded before writing, so each guide appears once per session
                // however many checks follow.
                if (!g.Categories.Any(cats.Contains) || Shown.Contains(g.Name)) continue;
                Shown.Add(g.Name);
                if (mode == "hint" || string.IsNullOrEmpty(g.Rules)) r.Line($"plugin guide: {g.Name} → query {{scope:'docs', filter:'plugins/{g.Name}'}}");
                else r.Line($"plugin rules ({g.Name}, shown once; full guide: query {{scope:'docs', filter:'plugins/{g.Name}'}}):\n{g.Rules}");
            }
        }
        /// <summary>
        /// Null objects are dropped here; empty categories are filtered by the other overload.
        /// </summary>
        public static void Check(IEnumerable<IGH_DocumentObject> objs, Reply r, string modeOverride = null) => Check(objs.Where(o => o != null).Select(o => o.Category), r, modeOverride);
    }
}
