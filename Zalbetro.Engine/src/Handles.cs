using Grasshopper.Kernel;
using Rhino;

namespace Zalbetro.Engine;

/// Stable short IDs for objects the model will refer to in later calls.
/// Rhino and Grasshopper each keep their own table, scoped to a document.
public static class Handles
{
    static Dictionary<string, object> Table(string prefix, object docKey)
    {
        // Keys embed the document, so handles from one document never resolve in another.
        var key = "handles." + prefix + "." + docKey;
        if (!Entry.State.TryGetValue(key, out var o) || o is not Dictionary<string, object> d)
        {
            d = new Dictionary<string, object> {
                ["doc"] = docKey,
                ["h2g"] = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase),
                ["g2h"] = new Dictionary<Guid, string>(),
                ["next"] = new int[] { 1 },
            };
            Entry.State[key] = d;
        }
        return d;
    }

    static string Get(string prefix, object docKey, Guid g)
    {
        var d = Table(prefix, docKey);
        var g2h = (Dictionary<Guid, string>)d["g2h"];
        if (g2h.TryGetValue(g, out var h)) return h;
        var next = (int[])d["next"];
        // Numbers only grow and are never reused, so a handle keeps pointing at one object for the
        // life of the table.
        h = prefix + (next[0]++);
        g2h[g] = h;
        ((Dictionary<string, Guid>)d["h2g"])[h] = g;
        return h;
    }
    static bool TryGuid(string prefix, object docKey, string h, out Guid g)
    {
        g = Guid.Empty;
        if (string.IsNullOrWhiteSpace(h)) return false;
        h = h.Trim();
        // A raw GUID is accepted as-is without checking it against the table or the document.
        if (Guid.TryParse(h, out g)) return true;
        var d = Table(prefix, docKey);
        return ((Dictionary<string, Guid>)d["h2g"]).TryGetValue(h, out g);
    }

    /// <summary>
    /// With no active document, key 0 gives one shared fallback table.
    /// </summary>
    static object RhDocKey => RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0u;
    public static string Rh(Guid g) => Get("r", RhDocKey, g);
    public static bool TryRh(string h, out Guid g) => TryGuid("r", RhDocKey, h, out g);
    /// <summary>
    /// Only the letter plus digits counts, e.g. "r12"; a bare "r" is not a handle.
    /// </summary>
    public static bool IsRhHandle(string s) => s != null && s.Length > 1 && (s[0] == 'r' || s[0] == 'R') && s.Skip(1).All(char.IsDigit);

    // Grasshopper handles are keyed by the document key the caller passes in.
    public static string Gh(object ghDocKey, Guid g) => Get("g", ghDocKey, g);
    public static bool TryGh(object ghDocKey, string h, out Guid g) => TryGuid("g", ghDocKey, h, out g);
    public static bool IsGhHandle(string s) => s != null && s.Length > 1 && (s[0] == 'g' || s[0] == 'G') && s.Skip(1).All(char.IsDigit);

    /// Existing handle only; never mints a new one. Used when formatting
    /// connections that may point at objects the model never handled.
    public static string GhPeek(object ghDocKey, Guid g)
        => ((Dictionary<Guid, string>)Table("g", ghDocKey)["g2h"]).TryGetValue(g, out var h) ? h : null;
}
