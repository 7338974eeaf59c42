/*
 * Indexes, reads and stores reusable .py and .cs scripts. Dirs() gathers the candidate folders,
 * Files() walks them, and Summary() takes a one-line description from each script's opening lines,
 * which Index() filters and lists for Query(). Find() resolves a name either as a path inside
 * those folders or by file stem. Save() always writes into the memory library folder and keeps a
 * .bak of the previous version. Every call scans the disk again; nothing is cached.
 */
using System.Text;
using Rhino;

namespace Zalbetro.Engine;

/// <summary>Human-made, reusable scripts. Any .py/.cs under the library dirs is offered:
/// its first docstring line becomes searchable; we never need declared metadata in it.</summary>
public static class Library
{
    public static List<string> Dirs()
    {
        // The order here is the search priority, because Find takes the first stem match in Dirs()
        // order.
        var d = new List<string> { Path.Combine(Memory.Dir, "library") };
        // If UserDocs.Scripts throws, that folder is skipped.
        try { d.Add(UserDocs.Scripts); } catch { }
        d.AddRange(EngineConfig.List("library_dirs"));
        string p = RhinoDoc.ActiveDoc?.Path;
        // For an unsaved document the path is empty, so the two model-relative folders are left
        // out.
        if (!string.IsNullOrEmpty(p))
        {
            string mp = Path.GetDirectoryName(p);
            d.Add(Path.Combine(mp, ".zalbetro", "library"));
            d.Add(Path.Combine(mp, "scripts"));
        }
        // Folders that don't exist are dropped, and duplicates are removed case-insensitively,
        // keeping the first occurrence.
        return d.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The extension check is case-sensitive, so ".PY" files are skipped; the 400-file cap applies
    /// to each folder separately.
    /// </summary>
    static IEnumerable<string> Files() => Dirs().SelectMany(d =>
        Directory.EnumerateFiles(d, "*.*", SearchOption.AllDirectories)
            .Where(f => f.EndsWith(".py") || f.EndsWith(".cs")).Take(400));

    /// <summary>First docstring/comment line of the script, read off disk only.</summary>
    public static string Summary(string path)
    {
        try
        {
            // Only the first 25 lines are examined.
            foreach (string raw in File.ReadLines(path).Take(25))
            {
                // Trimming strips quotes, '#', '/', '*' and spaces from both ends, so both
                // "\"\"\"Loft rails\"\"\"" and "// Loft rails" yield "Loft rails".
                string l = raw.Trim().Trim('"', '\'', '#', '/', '*', ' ');
                // Skips lines of three characters or fewer and lines starting with the listed
                // prefixes; the first line that survives is cut to 90 characters.
                if (l.Length > 3 && !l.StartsWith("!") && !l.StartsWith("r:") && !l.StartsWith("import") && !l.StartsWith("using") && !l.StartsWith("from ") && !l.StartsWith("venv") && !l.StartsWith("requirements") && !l.StartsWith("env"))
                    return Fmt.Trunc(l, 90);
            }
        }
        catch { }
        // An unreadable file, or one with no qualifying line, yields an empty string.
        return "";
    }

    /// <summary>Searchable index line for each library script.</summary>
    public static string Index(string filter, int max)
    {
        var sb = new StringBuilder();
        int n = 0;
        foreach (string f in Files())
        {
            string stem = Path.GetFileNameWithoutExtension(f), sum = Summary(f);
            // Both the stem and the summary are matched against the filter through Fmt.Like.
            if (!string.IsNullOrEmpty(filter) && !Fmt.Like(stem + " " + sum, filter)) continue;
            // Example: with max 60 and 61 matches, 60 lines are printed, then "…", and the loop
            // stops.
            if (n++ >= max) { sb.AppendLine("…"); break; }
            sb.AppendLine($"- {stem}{Path.GetExtension(f)}: {sum}");
        }
        // With no matches, an empty filter reports the folders that were searched; otherwise it
        // reports the filter that missed.
        if (n == 0) sb.Append(string.IsNullOrEmpty(filter) ? "(empty) dirs: " + string.Join("; ", Dirs()) : "(no script matches '" + filter + "')");
        return sb.ToString().TrimEnd();
    }

    public static void Query(Args a, Reply r)
    {
        string name = a.Str("name", null);
        if (name != null)
        {
            // Find throws a ToolError when nothing matches; the language it returns is not needed
            // here.
            string f = Find(name, out string _);
            r.Line(f + "\n" + File.ReadAllText(f));                 // the code itself
            return;
        }
        r.Line("library dirs: " + string.Join("; ", Dirs()));
        r.Line(Index(a.Str("filter", null), a.Int("limit", 60)));
        r.Line("run one: run {lib:'name', args:{…}} · read: query {scope:'library', name}");
    }

    public static string Find(string name, out string lang)
    {
        // A direct path is accepted only if the file exists, ends in .py or .cs, and lies inside
        // one of Dirs().
        if (File.Exists(name) && (name.EndsWith(".py") || name.EndsWith(".cs")) && InDirs(name)) { lang = name.EndsWith(".cs") ? "cs" : "py"; return name; }
        string stem = Path.GetFileNameWithoutExtension(name);
        // The stem match ignores case, and the first hit in Dirs() order wins, so a memory-library
        // script shadows a same-named script elsewhere.
        var hits = Files().Where(f => Path.GetFileNameWithoutExtension(f).Equals(stem, StringComparison.OrdinalIgnoreCase)).ToList();
        if (hits.Count == 0)
        {
            // Suggests up to five stems where either the stem or the request contains the other.
            var near = Files().Select(Path.GetFileNameWithoutExtension).Where(x => x.IndexOf(stem, StringComparison.OrdinalIgnoreCase) >= 0 || stem.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0).Take(5);
            throw new ToolError($"library script '{name}' not found", "similar: " + string.Join(", ", near) + " · list: query {scope:'library'}");
        }
        lang = hits[0].EndsWith(".cs") ? "cs" : "py";
        return hits[0];
    }

    static bool InDirs(string path)
    {
        string full = Path.GetFullPath(path);
        return Dirs().Any(d =>
        {
            // The trailing separator keeps a root such as "C:\lib" from matching
            // "C:\library\x.py".
            string root = Path.GetFullPath(d).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        });
    }

    public static string Save(string name, string code, string lang, string doc)
    {
        // Every character other than word characters and '-' becomes '_', e.g. "my script.v2"
        // becomes "my_script_v2".
        name = System.Text.RegularExpressions.Regex.Replace(name.Trim(), @"[^\w\-]", "_");
        string ext = lang == "cs" ? ".cs" : ".py";
        string file = Path.Combine(Memory.Dir, "library", name + ext);
        // The doc is prepended only when the code doesn't already open with "//" or a triple
        // quote; for C#, each doc line gets its own "// " prefix.
        if (!string.IsNullOrEmpty(doc) && !code.TrimStart().StartsWith(lang == "cs" ? "//" : "\"\"\""))
            code = lang == "cs" ? "// " + doc.Replace("\n", "\n// ") + "\n" + code : "\"\"\"" + doc + "\"\"\"\n" + code;
        bool existed = File.Exists(file);
        // Any older .bak is overwritten, so only one previous version is kept.
        if (existed) File.Copy(file, file + ".bak", true);
        File.WriteAllText(file, code);
        // The tip is added only when no doc was passed and Summary finds nothing in the saved
        // file.
        return $"{(existed ? "updated" : "saved")} library script '{name}{ext}'" + (string.IsNullOrEmpty(doc) && Summary(file).Length == 0 ? " (tip: add a one-line docstring so the index can describe it)" : "");
    }
}
