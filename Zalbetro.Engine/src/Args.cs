/*
 * Wraps one JSON object of tool arguments and reads it leniently. Every accessor goes through Raw,
 * which records the key as read, so ReportUnused can later list the keys no accessor asked for.
 * The typed readers (Int, Num, Bool) try the JSON type first, then fall back to the string that
 * Str produces. Blank input or a non-object root gives an empty object, but malformed JSON still
 * throws from JsonNode.Parse; Entry.Call turns that into a failed reply.
 */
using System.Text.Json.Nodes;

namespace Zalbetro.Engine;

/// Lenient JSON arguments. LLMs hand us numbers as strings ("1"), points as
/// "0,0,10" strings, booleans as "true". Every accessor here absorbs that.
public class Args
{
    private readonly JsonObject _o;
    private readonly HashSet<string> _used = new();

    private Args(JsonObject o) { _o = o ?? new JsonObject(); }

    public static Args Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new Args(new JsonObject());
        return new Args(JsonNode.Parse(json) as JsonObject ?? new JsonObject());
    }
    public static Args From(JsonObject o) => new(o);

    /// <summary>
    /// A key whose value is JSON null counts as absent here, yet it is still marked as read.
    /// </summary>
    public bool Has(string k) { _used.Add(k); return _o.ContainsKey(k) && _o[k] != null; }
    public JsonNode Raw(string k) { _used.Add(k); return _o.ContainsKey(k) ? _o[k] : null; }

    public string Str(string k, string d = null)
    {
        var n = Raw(k);
        if (n == null) return d;
        if (n is JsonValue jv)
        {
            if (jv.TryGetValue<string>(out var s)) return s;
            // Non-string scalars become their JSON text, so 10 gives "10" and true gives "true".
            return jv.ToJsonString();
        }
        // arrays: "0,0,10" or ["0","0"]
        if (n is JsonArray arr)
            return string.Join(",", arr.Select(x => x is JsonValue vv && vv.TryGetValue<string>(out var ss) ? ss : x?.ToJsonString()));
        return n.ToJsonString();
    }
    public int Int(string k, int d)
    {
        var n = Raw(k);
        if (n == null) return d;
        // A fractional JSON number fails the int read and falls to the double read, where the cast
        // truncates (2.7 gives 2). A string such as "1.9" fails both reads and the int.TryParse,
        // so it returns the default.
        try { return n.GetValue<int>(); } catch { }
        try { return (int)n.GetValue<double>(); } catch { }
        return int.TryParse(Str(k), out var i) ? i : d;
    }
    public double Num(string k, double d)
    {
        var n = Raw(k);
        if (n == null) return d;
        try { return n.GetValue<double>(); } catch { }
        return double.TryParse(Str(k), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : d;
    }
    public bool Bool(string k, bool d = false)
    {
        var n = Raw(k);
        if (n == null) return d;
        try { return n.GetValue<bool>(); } catch { }
        // Case and padding are ignored, so " Yes " reads as true; any unrecognised word such as
        // "maybe" gives the default.
        var s = (Str(k) ?? "").Trim().ToLowerInvariant();
        if (s is "true" or "1" or "yes" or "on") return true;
        if (s is "false" or "0" or "no" or "off") return false;
        return d;
    }
    public List<string> List(string k)
    {
        var n = Raw(k); var outp = new List<string>();
        if (n == null) return outp;
        if (n is JsonArray arr)
        {
            foreach (var x in arr)
                if (x != null)
                    outp.Add(x is JsonValue jv && jv.TryGetValue<string>(out var s) ? s.Trim() : x.ToJsonString());
            return outp;
        }
        var raw = Str(k);
        if (string.IsNullOrWhiteSpace(raw)) return outp;
        // Commas, spaces and semicolons all separate items, so "a, b;c" gives ["a","b","c"].
        outp.AddRange(raw.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()));
        return outp;
    }
    /// Accepts [0,0,10] (JSON) or "0,0,10" (string).
    public double[] Nums(string k)
    {
        // An absent key returns null rather than an empty array, so callers can tell "not given"
        // from "given".
        var n = Raw(k);
        if (n == null) return null;
        try
        {
            // Any non-numeric element, including null, ends up as the ToolError below rather than an
            // internal error.
            if (n is JsonArray arr) return arr.Select(x => x.GetValue<double>()).ToArray();
            // Spaces count as separators too, so "0 0 10" and "0, 0,10" both give [0,0,10].
            return Str(k).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        }
        catch { throw new ToolError($"'{k}' must be a list of numbers"); }
    }
    public JsonArray Arr(string k) => Raw(k) as JsonArray;
    public JsonObject Obj(string k) => Raw(k) as JsonObject;

    /// Called at the end so tools can warn about args the model sent but we
    /// never read (usually a typo).
    public void ReportUnused(Reply r)
    {
        var extra = _o.Select(kv => kv.Key).Where(x => !_used.Contains(x)).ToList();
        if (extra.Count > 0) r.Note("ignored args: " + string.Join(", ", extra));
    }
}
