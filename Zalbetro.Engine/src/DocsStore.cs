/*
 * Serves a markdown knowledge base. It finds a docs folder, puts the user's preference, workflow
 * and plugin notes into the same file list ahead of the bundled files, then answers a topic query.
 * With no topic it prints a one-line map of the files. When the topic names a file it prints that
 * whole file; otherwise it prints up to three header sections whose header line contains the key.
 * Labels for the user's files come from the relOf map, which must be built before any lookup.
 */
using Rhino;

namespace Zalbetro.Engine;

/// <summary>Markdown knowledge base with section search: query {scope:'docs', filter}</summary>
public static class DocsStore
{
    /// <summary>
    /// Tries the configured skill_dir, then a "skill" folder beside the app, then a "skill" folder
    /// under the host.dir state value; null means none of them exists, and Query turns that into a
    /// ToolError.
    /// </summary>
    static string Dir()
    {
        string cfg = EngineConfig.Str("skill_dir", null);
        if (!string.IsNullOrEmpty(cfg) && Directory.Exists(cfg)) return cfg;
        string baked = Path.Combine(Entry.AppDir, "skill");
        if (Directory.Exists(baked)) return baked;
        if (Entry.State != null && Entry.State.TryGetValue("host.dir", out var hd) && hd is string hs && Directory.Exists(Path.Combine(hs, "skill")))
            return Path.Combine(hs, "skill");
        return null;
    }

    public static void Query(Args a, Reply r)
    {
        string dir = Dir() ?? throw new ToolError("docs folder not found", "set skill_dir in %APPDATA%/Zalbetro/config.json");
        var files = Directory.EnumerateFiles(dir, "*.md", SearchOption.AllDirectories).ToList();
        // The user's files join the same search, tagged so a match tells you where it lives.
        var rel = new List<(string path, string label)>();
        // Any exception from the UserDocs lookups is swallowed, so entries added before it stay
        // and the bundled docs remain searchable.
        try
        {
            if (File.Exists(UserDocs.Preferences)) rel.Add((UserDocs.Preferences, "preferences.md"));
            rel.AddRange(UserDocs.WorkflowFiles().Select(f => (f, "workflows/" + Path.GetFileName(f))));
            rel.AddRange(UserDocs.PluginFiles().Select(f => (f, "plugins/" + Path.GetFileName(f))));
        }
        catch { }
        // Plugin notes kept in memory are searched too
        string mem = Path.Combine(Memory.Dir, "plugins");
        if (Directory.Exists(mem)) rel.AddRange(Directory.EnumerateFiles(mem, "*.md").Select(f => (f, "plugins/" + Path.GetFileName(f))));
        var relOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A repeated path keeps its last label; paths are compared case-insensitively.
        foreach (var (path, label) in rel) relOf[path] = label;
        files.InsertRange(0, rel.Select(u => u.path));                          // yours are searched first
        // User files show their tag, and bundled files show their path relative to the docs folder
        // with forward slashes, e.g. "gh\shorthand.md" becomes "gh/shorthand.md".
        string LabelOf(string f) => relOf.TryGetValue(f, out var l) ? l : Path.GetRelativePath(dir, f).Replace('\\', '/');
        // filter takes precedence, and topic is only the fallback.
        string topic = a.Str("filter", a.Str("topic", null));
        // Files whose name begins with "_" are left out of the map.
        if (string.IsNullOrEmpty(topic))
        {
            // No topic: return the map — every file with a one-liner. Keeps an empty/rejected call from dumping the whole base.
            foreach (string f in files.Where(f => !Path.GetFileName(f).StartsWith("_")))
            {
                // The one-liner is the description meta, else the when meta, else the first "# "
                // heading, else empty, and it is cut to 100 characters.
                string head = File.ReadAllText(f);
                string d = UserDocs.Meta(head, "description") ?? UserDocs.Meta(head, "when")
                    ?? head.Split('\n').FirstOrDefault(l => l.StartsWith("# ")) ?? "";
                r.Line($"- {LabelOf(f)}{(relOf.ContainsKey(f) ? " (yours)" : "")}: {Fmt.Trunc(d.TrimStart('#', ' '), 100)}");
            }
            r.Line("read: query {scope:'docs', filter:'shorthand'} or 'shorthand#Slider' or a keyword · API reference: query {scope:'api'}");
            return;
        }
        // handle#section syntax
        string section = null;
        // "shorthand#Slider" splits into topic "shorthand" and section "Slider"; only the first
        // '#' splits, so any later '#' stays in the section.
        if (topic.Contains('#')) { section = topic[(topic.IndexOf('#') + 1)..]; topic = topic[..topic.IndexOf('#')]; }
        // Labels of user files carry a folder prefix such as "workflows/x.md", so the first lookup
        // needs that prefix, while the fallback matches the bare file stem.
        string t2 = topic.EndsWith(".md") ? topic : topic + ".md";
        // exact topic name first, else first file containing it
        string whole = files.FirstOrDefault(f => LabelOf(f).Equals(t2, StringComparison.OrdinalIgnoreCase))
                    ?? files.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(topic, StringComparison.OrdinalIgnoreCase));
        // A file hit with a section narrows the section search below to that single file.
        if (whole != null && section == null) { r.Line(File.ReadAllText(whole)); return; }
        // extract sections containing the filter
        string key = section ?? topic;
        int found = 0;
        foreach (string f in whole != null ? new List<string> { whole } : files)
        {
            string[] lines = File.ReadAllLines(f);
            for (int i = 0; i < lines.Length; i++)
            {
                // Any line starting with '#' counts as a header, and the key may appear anywhere
                // in it, case-insensitively.
                if (!lines[i].StartsWith("#") || lines[i].IndexOf(key, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // section = until next header of same or higher level
                int lvl = lines[i].TakeWhile(c => c == '#').Count();
                int j = i + 1;
                while (j < lines.Length && !(lines[j].StartsWith("#") && lines[j].TakeWhile(c => c == '#').Count() <= lvl)) j++;
                // Each hit is prefixed with its file name and capped at 60 lines.
                r.Line($"[{Path.GetFileName(f)}]\n" + string.Join("\n", lines.Skip(i).Take(Math.Min(j - i, 60))));
                // The count spans all files, so the search stops at the third match overall.
                if (++found >= 3) return;
            }
        }
        // Lists the stems of every searched file so the caller can retry with a valid name.
        if (found == 0) r.Line("no doc section matches '" + key + "'. Files: " + string.Join(", ", files.Select(Path.GetFileNameWithoutExtension)));
    }
}
