using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zalbetro.Engine;

/// <summary>
/// Persistent, user-owned memory with deterministic auto-logging.
///
/// prefs.md  - standing facts the AI learns about this user (capped).
/// rules.md  - lessons promoted from the mistake log (capped). Kept separate so noise never buries
///             the few rules actually learned.
/// mistakes.log - every failure is appended AUTOMATICALLY at the engine boundary (error, timeout,
///             kill switch, missing signature). The log is APPEND-ONLY: it only ever contains facts,
///             so a model hallucination cannot corrupt it. Consolidation into rules.md is the one
///             step that needs an LLM pass and the user's approval (memory compact -> model drafts
///             rules -> shown to user -> memory set_rules).
/// </summary>
public static class Memory
{
    public const int PrefsCap = 1500;
    public const int RulesCap = 2000;

    public static string Dir
    {
        get
        {
            // Creating the folders on every access means callers never have to check they exist.
            var d = EngineConfig.Str("memory_dir") ?? Path.Combine(Entry.AppDir, "memory");
            Directory.CreateDirectory(d);
            Directory.CreateDirectory(Path.Combine(d, "library"));
            return d;
        }
    }

    private static string P(string f) => Path.Combine(Dir, f);

    public static string Read(string f) => File.Exists(P(f)) ? File.ReadAllText(P(f)) : "";

    // ── deterministic auto-logging ──

    public static void AutoLog(string kind, string sig, string? note = null, string? fix = null)
    {
        // Logging must never turn a failure into a second failure, so every exception is
        // swallowed.
        try
        {
            var rec = new JsonObject
            {
                ["t"] = DateTime.Now.ToString("s"), ["kind"] = kind, ["sig"] = sig
            };
            if (note is not null) rec["note"] = note;
            if (fix is not null) rec["fix"] = fix;
            // One JSON object per line; Mistakes skips any line that does not parse, so a torn
            // write loses only that record.
            File.AppendAllText(P("mistakes.log"), rec.ToJsonString() + "\n");
            // Remembers the last signature so RecurringHint can examine it on the next response.
            Entry.State["mem.lastsig"] = sig;
        }
        catch
        {
        }
    }

    private static List<JsonObject> Mistakes()
    {
        var list = new List<JsonObject>();
        if (!File.Exists(P("mistakes.log"))) return list;
        foreach (var line in File.ReadLines(P("mistakes.log")))
            try
            {
                if (JsonNode.Parse(line) is JsonObject o) list.Add(o);
            }
            catch
            {
            }

        return list;
    }

    /// <summary>
    /// Surface a standing hint when the last failure has recurred enough times that a rule is warranted
    /// (attached to the next response by Process) — the "recurring mistake -> learn a rule" step.
    /// </summary>
    public static string? RecurringHint()
    {
        if (!Entry.State.TryGetValue("mem.lastsig", out var o) || o is not string sig) return null;
        // Consumed on read, so each logged failure is checked at most once.
        Entry.State.Remove("mem.lastsig");
        var key = "mem.hinted." + sig;
        // Hints once per signature for the lifetime of Entry.State, however often it recurs.
        if (Entry.State.ContainsKey(key)) return null;
        var n = Mistakes().Count(m => (string?)m["sig"] == sig);
        // Needs at least three logged occurrences, this one included.
        if (n < 3) return null;
        Entry.State[key] = true;
        return $"recurring mistake ({n}x): {sig}. After fixing, record the lesson: memory {{action:'log_mistake', text, fix}}; later memory {{action:'compact'}}.";
    }

    public static string Session()
    {
        var sb = new StringBuilder();
        var prefs = Read("prefs.md").Trim();
        var rules = Read("rules.md").Trim();
        try
        {
            sb.AppendLine(UserDocs.Session());
        }
        catch (Exception e)
        {
            sb.AppendLine($"(user folder unreadable: {e.Message})");
        }

        sb.AppendLine("## prefs saved by the AI\n" + (prefs.Length > 0 ? prefs : "(none)"));
        sb.AppendLine("## rules (learned, user-approved)\n" + (rules.Length > 0 ? rules : "(none)"));
        sb.AppendLine("## library");
        sb.AppendLine(Library.Index(null, 40));
        // Recurring mistakes without a rule -> surface for consolidation.
        var groups = Mistakes().GroupBy(m => (string)m["sig"]!)
            .Where(g => g.Count() >= 2 && !rules.Contains(g.Key)).OrderByDescending(g => g.Count()).Take(5).ToList();
        if (groups.Count > 0)
        {
            sb.AppendLine("## recurring mistakes not yet in rules");
            foreach (var g in groups) sb.AppendLine($"- {g.Count()}x {g.Key}");
        }

        return sb.ToString().TrimEnd();
    }

    public static string SavePref(string text)
    {
        // Leading bullet markers are stripped so the stored line always has exactly one "- "
        // prefix.
        text = text.Trim().TrimStart('-', ' ');
        var lines = Read("prefs.md").Split('\n').Select(l => l.TrimEnd()).Where(l => l.Length > 0).ToList();
        var m = System.Text.RegularExpressions.Regex.Match(text, @"^([\w \-/]{1,30}):");
        // A "key:" prefix of up to 30 characters makes the pref replace an existing line with the
        // same key, compared case-insensitively, instead of adding a duplicate.
        var idx = m.Success ? lines.FindIndex(l => l.TrimStart('-', ' ').StartsWith(m.Groups[1].Value + ":", StringComparison.OrdinalIgnoreCase)) : -1;
        if (idx >= 0) lines[idx] = "- " + text; else lines.Add("- " + text);
        var content = string.Join("\n", lines) + "\n";
        // The cap is checked on the whole new file, and nothing is written when it would be
        // exceeded.
        if (content.Length > PrefsCap)
            throw new ToolError($"prefs.md would be {content.Length} chars (cap {PrefsCap})", "merge or shorten prefs: memory {action:'set_prefs', text:'…full new prefs…'}");
        File.WriteAllText(P("prefs.md"), content);
        return idx >= 0 ? "pref updated" : "pref added";
    }

    /// <summary>Replace prefs.md/rules.md wholly (merge/cap enforced). Used for the periodic consolidation pass.</summary>
    public static string SetFile(string file, string text, int cap)
    {
        var content = (text ?? "").Trim() + "\n";
        if (content.Length > cap)
            throw new ToolError($"{file} would be {content.Length} chars (cap {cap})", "merge similar items, drop stale ones, keep each line one rule");
        // Keeps one backup, overwritten on each save, so the previous version can be restored.
        if (File.Exists(P(file))) File.Copy(P(file), P(file + ".bak"), true);
        File.WriteAllText(P(file), content);
        return $"{file} saved ({content.Length}/{cap} chars)";
    }

    /// <summary>Input for the consolidation pass: recurring mistakes + current rules, returned as text the
    /// model can turn into new imperative rules (it writes them back with memory set_rules after showing
    /// the user).</summary>
    public static string Compact()
    {
        var ms = Mistakes();
        var sb = new StringBuilder();
        sb.AppendLine($"mistakes.log: {ms.Count} entries. Grouped (count · signature · latest fix/note):");
        foreach (var g in ms.GroupBy(m => (string)m["sig"]!).OrderByDescending(g => g.Count()).Take(25))
        {
            // Log order is chronological, so the last record in a group is the most recent one.
            var latest = g.Last();
            var how = (string?)latest["fix"] ?? (string?)latest["note"];
            sb.AppendLine($"- {g.Count()}x [{latest["kind"]}] {g.Key}" + (how is not null ? " → " + Fmt.Trunc(how, 120) : ""));
        }
        sb.AppendLine("current rules.md:");
        sb.AppendLine(Read("rules.md").Trim() is { Length: > 0 } r ? r : "(empty)");
        sb.AppendLine($"Next: draft ≤ {RulesCap} chars of short imperative rules (merge with the current ones), SHOW them to the user, and only after approval call memory {{action:'set_rules', text}}. The raw log is kept.");
        return sb.ToString().TrimEnd();
    }
}

/// <summary>Explicit memory operations (auto-logging covers mistakes automatically; these are for
/// deliberate saves and the consolidation pass).</summary>
public static class MemoryTool
{
    public static void Run(Args a, Reply r)
    {
        var action = (a.Str("action", "list") ?? "list").ToLowerInvariant();
        switch (action)
        {
            case "list":
            case "session":
                Gh.PluginDocs.NewSession();
                r.Line(Memory.Session());
                return;

            case "save_pref":
                r.Line(Memory.SavePref(Req(a, "text")));
                return;

            case "set_prefs":
                r.Line(Memory.SetFile("prefs.md", Req(a, "text"), Memory.PrefsCap));
                return;

            case "set_rules":
                r.Line(Memory.SetFile("rules.md", Req(a, "text"), Memory.RulesCap));
                return;

            case "log_mistake":
                Memory.AutoLog(a.Str("kind", "manual")!, Fmt.Trunc(Req(a, "text"), 160), null, a.Str("fix"));
                r.Line("logged");
                return;

            case "compact":
                r.Line(Memory.Compact());
                return;

            case "init":
                r.Line("user folder " + UserDocs.Dir);
                return;

            case "save_workflow":
                r.Line(UserDocs.SaveWorkflow(Req(a, "name"), Req(a, "text"), a.Str("when")));
                return;

            case "save_guide":
                r.Line(UserDocs.SaveGuide(Req(a, "name"), Req(a, "text")));
                return;

            case "save_script":
                r.Line(Library.Save(Req(a, "name"), Req(a, "code"), a.Str("lang", "py")!, a.Str("doc")));
                return;

            case "read":
            case "read_script":
            {
                var path = Library.Find(Req(a, "name"), out _);
                var lines = File.ReadAllLines(path);
                // Line numbers are 1-based and clamped to the file; an inverted range prints only
                // the header.
                var from = Math.Max(1, a.Int("from", 1));
                var to = Math.Min(lines.Length, a.Int("to", lines.Length));
                r.Line($"{path} ({lines.Length} lines)");
                for (var i = from; i <= to; i++)
                    r.Line($"{i,4}| {lines[i - 1]}");
                return;
            }

            case "delete_script":
            {
                var path = Library.Find(Req(a, "name"), out _);
                // Deletion is limited to paths under the memory folder, compared
                // case-insensitively.
                if (!path.StartsWith(Memory.Dir, StringComparison.OrdinalIgnoreCase))
                    throw new ToolError("only scripts in the memory library can be deleted", path);
                File.Delete(path);
                r.Line("deleted " + path);
                return;
            }

            default:
                throw new ToolError($"memory action '{action}' unknown", "actions: list | save_pref | set_prefs | log_mistake | compact | set_rules | save_script | read_script | delete_script | save_workflow | save_guide");
        }
    }

    private static string Req(Args a, string k) => a.Str(k) ?? throw new ToolError($"'{k}' is required for this action");
}
