/*
 * Turns line-oriented shorthand text into a list of operation objects: node creations or edits,
 * wires, deletions and group sections. Parse takes logical lines from LogicalLines, which joins
 * physical lines while brackets or triple-quoted strings stay open. It then strips trailing
 * comments and dispatches on the leading characters to ParseGroup, the delete form, ParseWire or
 * ParseNode. The current group section is carried from line to line, so each later op records the
 * section it falls in until `## end`. A line that fails adds an entry to the error list instead of
 * stopping the parse. The shared scanners (Block, SplitTop, TopLevelIndex) skip quoted text, so
 * brackets and separators inside strings don't count.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Zalbetro.Engine.Gh.Shorthand;

// ── AST ───────────────────────────────────────────────────────────────────────

public abstract class Op { public int Line; public string Raw; public string Group; public GroupOp Section; }

/// <summary>
/// Built by ParseNode. Create is set only for the `id = Type` form, and BareMember only when the
/// line is a single token with nothing after it. Outputs stays null unless `-&gt; (…)` appears.
/// </summary>
public class NodeOp : Op {
    public string Id;           // local id; may be an existing Rhino handle for WriteHints / members
    public bool   Create;       // `=` present
    public string Type;
    public string Category;
    public List<PortOp> Inputs = new();
    public List<OutDecl> Outputs;              // `-> …`
    public List<PortOp> OutputMods = new();    // `> out: …`
    public List<KeyValuePair<string, Val>> Config = new();   // { Display, Size=3 } — order preserved
    public List<string> RemoveInputs = new(); // `-Port` inside (…)
    public bool BareMember;                    // just `id` — reference existing by handle
}
/// <summary>
/// Filled from one `-&gt;` entry split at its first `^` past position 0, so `a^kp` gives Name "a"
/// and Flags "kp".
/// </summary>
public class OutDecl { public string Name; public string Flags; }   // e.g. `a^kp`

/// <summary>
/// Filled by ParseInputs. Port, Access and TypeHint come from `Port:access:hint` left of the `=`,
/// with Access lowercased.
/// </summary>
public class PortOp {
    public string Port, Access, TypeHint;
    public string Mode = "=";     // = += -=
    public Val Value;
    public string Flags = "";     // params: `{name}^mnrp`, outputs: `^kp`
    public string Expr;           // ^e(...)
}

/// <summary>
/// From and To hold node ids, and FromPort and ToPort hold the text after the first dot, or null
/// for a bare id. Remove marks the `!&gt;` form.
/// </summary>
public class WireOp : Op {
    public string From, FromPort, To, ToPort;
    public bool Remove;
    public string Flags = "";     // `(…)^fi`
}

// `- a b c`
public class DeleteOp : Op { public List<string> Ids = new(); }

// `## g1 Name #color` … `## end`
public class GroupOp : Op { public string Handle, Name, Color; public bool End; public List<string> Remove = new(); }

public enum ValKind { Num, Str, Bool, Point, List, Interval, Ref, Clear, Color, Ident, Comp, Path, Enum, Slider }

public class Val {
    public ValKind Kind;
    public double Num;          // Num value
    public string Str;          // Str / Bool / Color name
    public double[] Xyz;        // Point {x,y,z} / Interval {lo,hi}
    public List<Val> Items;     // List [a,b,c]
    public List<(string Id, string Port)> Refs;  // reference(s): `id.Port` or just `id`
    /// <summary>
    /// Writes the value back in shorthand form. An interval {2,5} prints as `2..5`, and refs
    /// (a,X),(b,null) print as `a.X+b`. Kinds without their own case fall back to Str.
    /// </summary>
    public override string ToString() => Kind switch {
        ValKind.Num => Fmt.N(Num), ValKind.Str => "\"" + Str + "\"", ValKind.Bool => Str,
        ValKind.Point => "{" + string.Join(",", Xyz.Select(Fmt.N)) + "}",
        ValKind.List => "[" + string.Join(",", Items) + "]",
        ValKind.Interval => Fmt.N(Xyz[0]) + ".." + Fmt.N(Xyz[1]),
        ValKind.Ref  => string.Join("+", Refs.Select(r => r.Port == null ? r.Id : r.Id + "." + r.Port)),
        ValKind.Color => Str, ValKind.Clear => "_",
        _ => Str
    };
}


public class ParseError { public int Line; public string Message; public ParseError(int l, string m) { Line = l; Message = m; } }

// ── Parser ────────────────────────────────────────────────────────────────────

public static class Parser {
    /// <summary>
    /// Returns ops in source order. A logical line that throws adds one error with that line's
    /// starting number and contributes no op.
    /// </summary>
    public static List<Op> Parse(string text, List<ParseError> errors) {
        // curGroup and curSec are the only state kept between lines; each `##` line replaces them,
        // and `## end` clears them.
        var ops = new List<Op>(); string curGroup = null; GroupOp curSec = null;
        // Join lines while inside (), {} or an open string — blocks may span lines
        foreach (var (ln, l0) in LogicalLines(text)) {
            // Lines opening a ``` fence are skipped, so shorthand pasted inside a fenced block
            // still parses.
            var l = l0.Trim(); if (l.Length == 0 || l.StartsWith("```")) continue;
            try {
                Op op;
                // `##` must be tested before `#`, because a line starting with a single `#` is a
                // whole-line comment.
                if (l.StartsWith("##")) { var g = ParseGroup(l.Substring(2).Trim());
                    g.Line = ln; g.Raw = l; curSec = g.End ? null : g; op = g;
                    // The section label is the handle when one was given, otherwise the name. If
                    // both are null, later ops get no group.
                    curGroup = g.End ? null : (g.Handle ?? g.Name); ops.Add(op); continue; }
                if (l.StartsWith("#")) continue;
                l = StripComment(l);
                if (l.Length == 0) continue;
                // The `->` exclusion keeps an output block from being read as a delete. Ids split
                // on spaces or commas, so `- a, b c` deletes a, b and c.
                if (l.StartsWith("-") && !l.StartsWith("->")) { var d = new DeleteOp(); d.Ids.AddRange(l.Substring(1).Split(new[] { ' ', ',' }, System.StringSplitOptions.RemoveEmptyEntries)); op = d; }
                else if (IsWire(l))   op = ParseWire(l);
                else                  op = ParseNode(l);
                // Raw holds the trimmed, comment-stripped text rather than the physical lines.
                op.Line = ln; op.Raw = l; op.Group = curGroup; op.Section = curSec; ops.Add(op);
            } catch (FormatException ex) { errors.Add(new ParseError(ln, ex.Message)); }
            catch (Exception ex) { errors.Add(new ParseError(ln, "cannot parse: " + ex.Message)); }
        }
        return ops;
    }

    // One op per "logical line" — physical newlines inside unclosed () {} and "…" are kept with the node.
    static IEnumerable<(int, string)> LogicalLines(string text) {
        // CRLF is normalised first so a stray '\r' doesn't end up inside joined blocks.
        var lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
        var sb = new StringBuilder(); int start = 0, depth = 0;
        bool inStr = false, inTriple = false;
        for (int i = 0; i < lines.Length; i++) {
            // start is the 1-based number of the block's first physical line. Joined lines keep
            // their newline, so `a = Panel (` followed by `x=1)` yields (1, "a = Panel (\nx=1)").
            if (sb.Length == 0) start = i + 1; else sb.Append('\n');
            string ln = lines[i]; sb.Append(ln);
            // The scan stops at a `#` that begins a comment at depth 0 (at line start or after a
            // space, and not a six-digit hex colour). Brackets written in a trailing comment
            // therefore never change depth, and a closing bracket never pushes depth below zero.
            for (int k = 0; k < ln.Length; k++) {
                char c = ln[k];
                if (inTriple) { if (TripleEnd(ln,k)) { inTriple=false; k+=2; } }
                else if (inStr) { if (c == '\\') k++; else if (c == '"') inStr = false; }
                else if (ln.Substring(k).StartsWith("\"\"\"")) { inTriple = true; k += 2; }
                else if (c == '"') inStr = true;
                else if (c=='#' && depth==0 && (k==0||ln[k-1]==' ') && !(k+1<ln.Length && Uri.IsHexDigit(ln[k+1]) && Regex.IsMatch(ln.Substring(k),@"^#[0-9A-Fa-f]{6}\b"))) break; // end-of-line comment in what would otherwise join
                else if (c == '(' || c == '{' || c == '[') depth++;
                else if (c == ')' || c == '}' || c == ']') depth = Math.Max(0, depth - 1);
            }
            // inStr is cleared at the end of every physical line, so only open brackets and
            // triple-quoted strings carry a block onto the next line.
            inStr = false;
            if (depth == 0 && !inTriple) { yield return (start, sb.ToString()); sb.Clear(); }
        }
        // A block still open at the end of the text is yielded anyway, so ParseNode reports the
        // missing bracket against its start line.
        if (sb.Length > 0) yield return (start, sb.ToString());
    }

    /// <summary>
    /// Cuts a trailing `#` comment that sits at top level right after a space, so `x (A=1) # note`
    /// becomes `x (A=1)`. A `#RRGGBB` or `#RRGGBBAA` colour is left in place, and a `#` inside
    /// brackets or quotes is ignored.
    /// </summary>
    static string StripComment(string l) {
        int depth = 0; bool inStr = false, inTriple = false;
        for (int i = 0; i < l.Length; i++) {
            char k = l[i];
            if (inTriple) { if (TripleEnd(l,i)) { inTriple=false; i+=2; } }
            else if (inStr) { if (k == '\\') i++; else if (k == '"') inStr = false; }
            else if (l.Substring(i).StartsWith("\"\"\"")) { inTriple = true; i += 2; }
            else if (k == '"') inStr = true;
            else if (k == '(' || k == '{' || k == '[') depth++;
            else if (k == ')' || k == '}' || k == ']') depth--;
            else if (k == '#' && depth == 0 && i > 0 && l[i - 1] == ' ' && !Regex.IsMatch(l.Substring(i),@"^#[0-9A-Fa-f]{6}([0-9A-Fa-f]{2})?\b")) return l.Substring(0, i).TrimEnd();
        }
        return l;
    }

    /// <summary>
    /// Parses the text after `##`, taking pieces out in a fixed order: a hex colour, a trailing
    /// `(gN)` handle, a leading token that Handles.IsGhHandle accepts, then `-token` removals. The
    /// words left over, unquoted, become the name, so `Walls #ff8800 (g3)` gives Color "#ff8800",
    /// Handle "g3" and Name "Walls".
    /// </summary>
    static GroupOp ParseGroup(string s) {
        var g = new GroupOp();
        if (s.Length == 0 || s == "end") { g.End = true; return g; }
        var m = Regex.Match(s, @"#([0-9A-Fa-f]{6}(?:[0-9A-Fa-f]{2})?)\b");
        if (m.Success) { g.Color = "#" + m.Groups[1].Value; s = s.Remove(m.Index, m.Length).Trim(); }
        m = Regex.Match(s, @"\((g\d+)\)\s*$");
        if (m.Success) { g.Handle = m.Groups[1].Value; s = s.Substring(0, m.Index).Trim(); }
        var parts = s.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).ToList();
        // A leading handle token overrides a `(gN)` handle found at the end.
        if (parts.Count > 0 && Handles.IsGhHandle(parts[0])) { g.Handle = parts[0]; parts.RemoveAt(0); }
        // ToList copies the matches first, because parts is modified inside the loop.
        foreach (var p in parts.Where(p => p.StartsWith("-") && Handles.IsGhHandle(p.Substring(1))).ToList()) { g.Remove.Add(p.Substring(1)); parts.Remove(p); }
        var name = string.Join(" ", parts).Trim().Trim('"');
        // An empty name is stored as null, so Parse uses Handle ?? Name to label the section.
        g.Name = name.Length > 0 ? name : null;
        return g;
    }

    /// <summary>
    /// A line counts as a wire when a top-level `&gt;` that isn't preceded by `-` appears before
    /// any top-level `=`. So `a.P &gt; b.X` is a wire, `p = Pt (X=1) -&gt; (a)` is not because `=`
    /// comes first, and `a -&gt; (o)` is not because its `&gt;` follows `-`.
    /// </summary>
    static bool IsWire(string l) {
        int depth = 0; bool inStr = false;
        for (int i = 0; i < l.Length; i++) {
            char k = l[i];
            if (inStr) { if (k == '"') inStr = false; continue; }
            if (k == '"') inStr = true; else if (k == '(' || k == '{' || k == '[') depth++; else if (k == ')' || k == '}' || k == ']') depth--;
            else if (depth == 0 && k == '=') return false;
            else if (depth == 0 && k == '>' && (i == 0 || l[i - 1] != '-')) return true;
        }
        return false;
    }

    /// <summary>
    /// Example: `pt.P &gt; ln.A ^fi` gives From "pt", FromPort "P", To "ln", ToPort "A" and Flags
    /// "fi".
    /// </summary>
    static WireOp ParseWire(string l) {
        var w = new WireOp();
        string flags = "";
        var fm = Regex.Match(l, @"\^([a-z]+)\s*$");
        // The flags are removed before splitting, so a trailing `^…` never becomes part of the
        // target port name.
        if (fm.Success) { flags = fm.Groups[1].Value; l = l.Substring(0, fm.Index).Trim(); }
        w.Flags = flags;
        string[] parts;
        if (l.Contains("!>")) { w.Remove = true; parts = l.Split(new[] { "!>" }, System.StringSplitOptions.None); }
        else parts = l.Split(new[] { '>' }, System.StringSplitOptions.None);
        // Exactly one separator is allowed, so a chain such as `a > b > c` throws.
        if (parts.Length != 2) throw new FormatException("wire must be `a.Port > b.Port` (or `!>` to remove)");
        (w.From, w.FromPort) = SplitRef(parts[0].Trim());
        (w.To, w.ToPort) = SplitRef(parts[1].Trim());
        return w;
    }

    /// <summary>
    /// Splits at the first dot only, so `a.b.c` gives ("a", "b.c").
    /// </summary>
    static (string, string) SplitRef(string s) {
        int dot = s.IndexOf('.');
        if (dot < 0) return (s, null);        // bare reference = component node (slider-id, panel, _, …)
        return (s.Substring(0, dot), s.Substring(dot + 1));
    }

    static NodeOp ParseNode(string l) {
        var n = new NodeOp(); int i = 0;
        int firstPre = FirstTopBracket(l, 0);
        int eqPre = TopLevelIndex(l, '=');          // "id = Type" — the "=" comes before any (…) or {…}
        // eqPre must be above zero and come before the first bracket, so an `=` inside `(X=1)`
        // never makes an edit line look like a creation.
        if (eqPre > 0 && (firstPre < 0 || eqPre < firstPre)) {
            n.Id = l.Substring(0, eqPre).Trim(); n.Create = true; i = eqPre + 1;
            while (i < l.Length && char.IsWhiteSpace(l[i])) i++;
            // A quoted type may contain brackets. An `@Category` is looked for only between the
            // closing quote and the first block.
            if (i < l.Length && l[i] == '"') {
                n.Type = ReadString(l, ref i);                 // "Create Surface" — display name
                var atq = l.IndexOf('@', i);
                var pq = FirstTopBracket(l, i);
                if (atq >= 0 && (pq < 0 || atq < pq)) { int e = pq < 0 ? l.Length : pq; n.Category = l.Substring(atq + 1, e - atq - 1).Trim(); i = e; }
                if (!IdRx.IsMatch(n.Id)) throw new FormatException($"bad id '{n.Id}' (letters, digits, _)");
            } else {
                // A bare type ends at the first block or at `->`, whichever comes first. For
                // example, `pt = Point @Params (X=1)` gives Type "Point" and Category "Params".
                int pTop = FirstTopBracket(l, i); int aTop = l.IndexOf("->", i, StringComparison.Ordinal);
                if (aTop >= 0 && (pTop < 0 || aTop < pTop)) pTop = aTop;
                var type = (pTop < 0 ? l.Substring(i) : l.Substring(i, pTop - i)).Trim();
                i = pTop < 0 ? l.Length : pTop;
                int at = type.LastIndexOf('@');                    // "Point @Params" — category when type is ambiguous
                if (at > 0) { n.Category = type.Substring(at + 1).Trim(); type = type.Substring(0, at).Trim(); }
                n.Type = type.Trim('"');
                if (n.Type.Length == 0) throw new FormatException("missing component type after '='");
                if (!IdRx.IsMatch(n.Id)) throw new FormatException($"bad id '{n.Id}' (letters, digits, _)");
            }
            // A new node's local id is rejected when Handles.IsRhHandle accepts it.
            if (Handles.IsRhHandle(n.Id)) throw new FormatException($"id '{n.Id}' looks like a Rhino handle; pick another local id (e.g. 'pt1')");
        } else {
            // Edit form: the id runs up to the first block or `->`, and must be non-empty with no
            // spaces.
            int end = firstPre < 0 ? l.Length : firstPre; int arrow = l.IndexOf("->", System.StringComparison.Ordinal); if (arrow >= 0 && arrow < end) end = arrow;
            n.Id = l.Substring(0, end).Trim(); i = end;
            if (n.Id.Length == 0 || n.Id.Contains(' ')) throw new FormatException($"expected `id = Type …` or `handle (…)`, got '{Fmt.Trunc(l, 60)}'");
            if (i >= l.Length) n.BareMember = true;   // just a handle — move/reference existing
        }
        // Blocks may come in any order and may repeat. `(…)` and `{…}` append to the node, a later
        // `-> (…)` replaces Outputs, and a quoted string is stored as the "nick" config entry.
        while (i < l.Length) {
            char k = l[i];
            if (char.IsWhiteSpace(k)) { i++; continue; }
            if (k == '(') { ParseInputs(Block(l, ref i, '(', ')'), n); continue; }
            if (k == '{') { ParseConfig(Block(l, ref i, '{', '}'), n); continue; }
            if (l.Substring(i).StartsWith("->")) {
                i += 2; while (i < l.Length && char.IsWhiteSpace(l[i])) i++;
                if (i < l.Length && l[i] == '(') { var body = Block(l, ref i, '(', ')'); n.Outputs = SplitTop(body, ',').Select(s => s.Trim()).Where(s => s.Length > 0).Select(s => { var f=""; int c=s.IndexOf('^'); if(c>0){f=s.Substring(c+1);s=s.Substring(0,c);} return new OutDecl { Name = s.Trim(), Flags = f }; }).ToList(); continue; }
                throw new FormatException("-> must be followed by (out1, out2)");
            }
            if (k == '"') { var nick = ReadString(l, ref i); n.Config.Add(new KeyValuePair<string, Val>("nick", new Val { Kind = ValKind.Str, Str = nick })); continue; }
            throw new FormatException($"unexpected '{l.Substring(i, Math.Min(12, l.Length - i))}'");
        }
        return n;
    }

    /// <summary>
    /// Each top-level comma piece is one of three things: `-Port` with no `=`, which removes an
    /// input; `&gt;Port=…`, which goes to OutputMods; or `Port=…`, which goes to Inputs.
    /// </summary>
    static void ParseInputs(string body, NodeOp n) {
        foreach (var raw in SplitTop(body, ',')) {
            var piece = raw.Trim(); if (piece.Length == 0) continue;
            if (piece.StartsWith("-") && !piece.Contains('=')) { n.RemoveInputs.Add(piece.Substring(1).Trim()); continue; }
            bool mod = piece.StartsWith(">"); if (mod) piece = piece.Substring(1).Trim();
            var p = new PortOp();
            int eq = TopLevelIndex(piece, '=');
            if (eq < 0) throw new FormatException($"input '{piece}' needs Port=value");
            var lhs = piece.Substring(0, eq); var val = piece.Substring(eq + 1).Trim();
            // `X+=5` leaves a left side of "X+", which gives Mode "+=" and Port "X".
            if (lhs.EndsWith("+")) { p.Mode = "+="; lhs = lhs.Substring(0, lhs.Length - 1); }
            else if (lhs.EndsWith("-")) { p.Mode = "-="; lhs = lhs.Substring(0, lhs.Length - 1); }
            var name = lhs.Trim().Split(':');
            p.Port = name[0].Trim();
            if (name.Length > 1) p.Access = name[1].Trim().ToLowerInvariant();
            if (name.Length > 2) p.TypeHint = name[2].Trim();
            // The greedy `^e(…)` match runs to the last `)` at the end and is removed before the
            // flags. So `X=5 ^r` gives Value 5 with Flags "r".
            var em = Regex.Match(val, @"\^e\((.*)\)\s*$");
            if (em.Success) { p.Expr = em.Groups[1].Value; val = val.Substring(0, em.Index).Trim(); }
            var fm = Regex.Match(val, @"\^([a-z]+)\s*$");
            if (fm.Success) { p.Flags = fm.Groups[1].Value; val = val.Substring(0, fm.Index).Trim(); }
            // An empty value such as `X=` or `X= ^r` is stored as a null Value, not as a Clear
            // value.
            p.Value = val.Length == 0 ? null : ParseValue(val);
            (mod ? n.OutputMods : n.Inputs).Add(p);
        }
    }

    // { Display, Size=3 }  — value-style settings applied through the property pipeline, in order
    static void ParseConfig(string body, NodeOp n) {
        // A key with no `=` stores Bool true, so `{ Display }` adds ("Display", true). With
        // configMode set, a name such as `Wire` stays Ident and is never read as a reference.
        foreach (var raw in SplitTop(body, ',')) {
            var piece = raw.Trim(); if (piece.Length == 0) continue;
            int eq = TopLevelIndex(piece, '=');
            if (eq < 0) { n.Config.Add(new KeyValuePair<string, Val>(piece, new Val { Kind = ValKind.Bool, Str = "true" })); continue; }
            var key = piece.Substring(0, eq).Trim();
            var vs  = piece.Substring(eq + 1).Trim();
            // {User=@someone} — whole value after @ is a name, don't parse as Ident
            Val val = vs.StartsWith("@") && vs.Length > 1 ? new Val { Kind = ValKind.Str, Str = vs } : ParseValue(vs, true);
            n.Config.Add(new KeyValuePair<string, Val>(key, val));
        }
    }

    /// <summary>
    /// The checks run in a fixed order: `_`, triple string, string, point, list, bool, colour,
    /// interval, number, reference, and finally identifier. A reference is matched only outside
    /// configMode.
    /// </summary>
    public static Val ParseValue(string s, bool configMode = false) {
        s = s.Trim();
        if (s == "_") return new Val { Kind = ValKind.Clear };
        // Leading and trailing newlines of a triple-quoted body are trimmed, and an escaped `\"""`
        // inside it becomes `"""`.
        if (s.StartsWith("\"\"\"") && s.EndsWith("\"\"\"") && s.Length >= 6) return new Val { Kind = ValKind.Str, Str = s.Substring(3, s.Length - 6).Trim('\n').Replace("\\\"\"\"", "\"\"\"") };
        // Only the first quoted string is read; any text after its closing quote is dropped.
        if (s.StartsWith("\"")) { int j = 0; return new Val { Kind = ValKind.Str, Str = ReadString(s, ref j) }; }
        if (s.StartsWith("{") && s.EndsWith("}")) {
            var p = s.Substring(1, s.Length - 2).Split(',');
            // Coordinates are zero-padded and cut to three, so `{1,2}` gives {1,2,0}. A
            // non-numeric entry makes double.Parse throw, which Parse records as an error.
            return new Val { Kind = ValKind.Point, Xyz = p.Select(x => double.Parse(x.Trim(), C)).Concat(new double[3]).Take(3).ToArray() };
        }
        if (s.StartsWith("[") && s.EndsWith("]")) return new Val { Kind = ValKind.List, Items = SplitTop(s.Substring(1, s.Length - 2), ',').Where(x => x.Trim().Length > 0).Select(x => ParseValue(x, configMode)).ToList() };
        if (s.Equals("true", System.StringComparison.OrdinalIgnoreCase) || s.Equals("false", System.StringComparison.OrdinalIgnoreCase)) return new Val { Kind = ValKind.Bool, Str = s.ToLowerInvariant() };
        if (Regex.IsMatch(s, @"^#[0-9A-Fa-f]{6}([0-9A-Fa-f]{2})?$")) return new Val { Kind = ValKind.Color, Str = s };
        var iv = Regex.Match(s, @"^([-+]?[\d.eE+-]+)\s*\.\.\s*([-+]?[\d.eE+-]+)$");
        if (iv.Success) return new Val { Kind = ValKind.Interval, Xyz = new[] { double.Parse(iv.Groups[1].Value, C), double.Parse(iv.Groups[2].Value, C) } };
        if (NumRx.IsMatch(s)) return new Val { Kind = ValKind.Num, Num = double.Parse(s, C) };
        // A port after the dot may hold spaces or operator symbols, and `+` joins several
        // references. So `a.X + b` gives [(a, X), (b, null)].
        if (Regex.IsMatch(s, @"^[A-Za-z_][\w]*(\.(?:[\w ]+|[<>=!|&*/%^~-]+))?(\s*\+\s*[A-Za-z_][\w]*(\.(?:[\w ]+|[<>=!|&*/%^~-]+))?)*$") && !configMode)
            return new Val { Kind = ValKind.Ref, Refs = s.Split('+').Select(x => SplitRef(x.Trim())).ToList() };
        return new Val { Kind = ValKind.Ident, Str = s };
    }

    static readonly CultureInfo C = CultureInfo.InvariantCulture;
    static readonly Regex IdRx = new Regex(@"^[A-Za-z_][\w]*$");
    /// <summary>
    /// Matches forms such as `3`, `3.`, `.5` and `-1e-3`. Invariant culture keeps `.` as the
    /// decimal point whatever the machine locale.
    /// </summary>
    static readonly Regex NumRx = new Regex(@"^[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?$");

    /// <summary>
    /// A triple quote preceded by a backslash does not close the string.
    /// </summary>
    static bool TripleEnd(string s, int k) => string.CompareOrdinal(s, k, "\"\"\"", 0, 3) == 0 && (k == 0 || s[k-1] != '\\');
    /// <summary>
    /// Expects i on the opening quote and leaves it just past the closing one. `\n`, `\t`, `\"` and
    /// `\\` are decoded, and any other escaped character is kept without its backslash.
    /// </summary>
    static string ReadString(string s, ref int i) {
        if (s[i] != '"') throw new FormatException("expected string");
        var sb = new StringBuilder(); i++;
        while (i < s.Length) { char c = s[i++];
            if (c == '\\' && i < s.Length) { char e = s[i++]; sb.Append(e switch { 'n' => '\n', 't' => '\t', '"' => '"', '\\' => '\\', _ => e }); continue; }
            if (c == '"') return sb.ToString(); sb.Append(c); }
        throw new FormatException("unterminated string");
    }

    /// <summary>
    /// Expects i on the opening character. It returns the inner text and leaves i just past the
    /// matching close, counting only nested brackets of the same kind and skipping quoted text. So
    /// `(A=(1), B=2) x` returns "A=(1), B=2".
    /// </summary>
    static string Block(string s, ref int i, char open, char close) {
        int d = 0; var start = i + 1; bool inStr = false, inTriple = false;
        while (i < s.Length) { char c = s[i];
            if (inTriple) { if (TripleEnd(s, i)) { inTriple = false; i += 2; } }
            else if (inStr) { if (c == '\\') i++; else if (c == '"') inStr = false; }
            else if (string.CompareOrdinal(s, i, "\"\"\"", 0, 3) == 0) { inTriple = true; i += 2; }
            else if (c == '"') inStr = true;
            else if (c == open) d++;
            else if (c == close && --d == 0) { var r = s.Substring(start, i - start); i++; return r; }
            i++; }
        throw new FormatException($"missing '{close}'");
    }

    /// <summary>
    /// Always returns at least one piece: an empty string gives [""], and a trailing separator
    /// gives a trailing empty piece, which callers skip.
    /// </summary>
    public static List<string> SplitTop(string s, char sep) {
        var outl = new List<string>(); int depth = 0, start = 0; bool inStr = false, inTriple = false;
        for (int i = 0; i < s.Length; i++) { char c = s[i];
            if (inTriple) { if (TripleEnd(s, i)) { inTriple = false; i += 2; } continue; }
            if (inStr) { if (c == '\\') { i++; continue; } if (c == '"') inStr = false; continue; }
            if (string.CompareOrdinal(s, i, "\"\"\"", 0, 3) == 0) { inTriple = true; i += 2; continue; }
            if (c == '"') inStr = true; else if (c == '(' || c == '{' || c == '[') depth++; else if (c == ')' || c == '}' || c == ']') depth--;
            else if (c == sep && depth == 0) { outl.Add(s.Substring(start, i - start)); start = i + 1; } }
        outl.Add(s.Substring(start)); return outl;
    }

    /// <summary>
    /// Returns the index of the first target character outside brackets and quotes, or -1 if there
    /// is none. ParseNode and ParseInputs use it to find the `=` that splits a piece.
    /// </summary>
    static int TopLevelIndex(string s, char target) {
        int d = 0; bool inStr = false;
        for (int i = 0; i < s.Length; i++) { char c = s[i];
            if (inStr) { if (c == '\\') { i++; continue; } if (c == '"') inStr = false; continue; }
            if (c == '"') { inStr = true; continue; }
            if (c == '(' || c == '{' || c == '[') d++; else if (c == ')' || c == '}' || c == ']') d--;
            else if (c == target && d == 0) return i; }
        return -1;
    }

    // First bracket that actually opens a block — skips ( inside "strings" like "ZZ (MQ)"
    static int FirstTopBracket(string s, int from = 0) {
        // Stops at the first `(`, `{` or quote at or after from, and returns -1 if none is found.
        // `[` does not count, so a list never ends a type name.
        bool str = false;
        for (int i = from; i < s.Length; i++) {
            char c = s[i];
            if (str) { if (c == '"') str = false; continue; }
            if (c == '"') return i;              // string comes before any bracket -> it's config value
            if (c == '(' || c == '{') return i;
        }
        return -1;
    }
}
