/*
 * Turns geometry values into short text and matches model-supplied names against filters. N rounds
 * to fewer decimals as magnitude grows, and P, P2 and Dims build on it. FilterTokens splits a
 * filter string into groups, and Match or Like then compares each group with object names.
 * LabelItem and LabelCandidate only hold data.
 */
using System.Drawing;
using System.Text.RegularExpressions;
using Rhino.Geometry;

namespace Zalbetro.Engine;

/// Compact number formatting. Keeps round-trip tokens small: 0.3333333333
/// becomes 0.3333, 12.00001 becomes 12.
public static class Fmt
{
    static readonly System.Globalization.CultureInfo C = System.Globalization.CultureInfo.InvariantCulture;
    public static string N(double x)
    {
        if (double.IsNaN(x) || double.IsInfinity(x)) return "nan";
        double a = Math.Abs(x);
        if (a < 1e-9) return "0";
        // Precision drops as size grows: 1234.56 gives "1234.6", 12.00001 gives "12", and 0.333333
        // gives "0.3333".
        string s = a >= 1000 ? x.ToString("0.#", C) :
                   a >= 1 ? x.ToString("0.###", C) :
                   x.ToString("0.####", C);
        // A small negative that rounds to zero can format as "-0", which is printed as "0".
        return s == "-0" ? "0" : s;
    }
    public static string P(Point3d p) => $"({N(p.X)},{N(p.Y)},{N(p.Z)})";
    public static string P2(double x, double y) => $"({N(x)},{N(y)})";

    public static string V(Vector3d v)
    {
        // Vector3d is a struct, so unitizing changes only this copy. The direction checks need a
        // unit vector, and the fallback prints the unit components to two decimals.
        v.Unitize();
        // A nonzero result means parallel or antiparallel within 0.02 rad. Z is tested first, then
        // X, then Y.
        if (v.IsParallelTo(Vector3d.ZAxis, 0.02) != 0) return v.Z > 0 ? "+z" : "-z";
        if (v.IsParallelTo(Vector3d.XAxis, 0.02) != 0) return v.X > 0 ? "+x" : "-x";
        if (v.IsParallelTo(Vector3d.YAxis, 0.02) != 0) return v.Y > 0 ? "+y" : "-y";
        return $"({v.X.ToString("0.##", C)},{v.Y.ToString("0.##", C)},{v.Z.ToString("0.##", C)})";
    }

    public static string Dims(double a, double b, double c) => $"{N(a)}x{N(b)}x{N(c)}";
    public static string Trunc(string s, int max)
    {
        if (s == null) return "";
        s = s.Replace("\r", "");
        // The ellipsis is added after max characters, so a cut result is max+1 long.
        return s.Length > max ? s.Substring(0, max) + "…" : s;
    }

    /// Tokenises a name/filter string. Handles three shapes: compound filters
    /// ("type:Brep name:walls*"), quoted names ("\"BBox Display\""), and
    /// comma-separated lists ("A,B,C"). Plain words after a compound token are
    /// appended to it until the next compound token, handle, GUID, list or
    /// keyword, so "name:Brep 2 type:Curve" will not split on the space in the
    /// first value. Bare names can still be comma-separated.
    public static List<string> FilterTokens(string s, params string[] keywords)
    {
        var groups = new List<string>();
        // The alternatives match, in order: key:"quoted value", a whole "quoted" run, or any run
        // without spaces. So "BBox Display" in quotes stays one token.
        var re = new Regex(@"(\w+:""[^""]*"")|(""[^""]*"")|(\S+)");
        foreach (Match m in re.Matches(s ?? ""))
        {
            var t = m.Value.Replace("\"", "");
            bool hasCompound = Regex.IsMatch(t, @"^\w+:");
            bool shapeBearing = Handles.IsGhHandle(t) || Handles.IsRhHandle(t)
                || t.Contains(',') || Guid.TryParse(t, out _);
            // The token is lowercased before lookup, so keywords must be passed in lower case to
            // match.
            bool keyword = keywords.Contains(t.ToLowerInvariant());
            // Trace "name:Brep 2 type:Curve": "2" has no colon, and the previous group starts with
            // "name:", so it becomes "name:Brep 2". "type:Curve" then opens a new group.
            if (!hasCompound && !shapeBearing && !keyword
                && groups.Count > 0 && Regex.IsMatch(groups[groups.Count - 1], @"^\w+:"))
                groups[groups.Count - 1] += " " + t;
            else
                groups.Add(t);
        }
        // Groups holding a colon stay whole; any other group is split on commas, quoted or not, so
        // "A,B" gives A and B.
        return groups.SelectMany(t => t.Contains(':') ? new[] { t }
            : t.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)).ToList();
    }

    public static bool Match(string text, string pattern)
    {
        if (pattern == null) return true;
        // Without wildcards this is whole-string, case-insensitive equality after trimming, unlike
        // Like, which tests for a substring.
        if (!pattern.Contains('*') && !pattern.Contains('?'))
            return string.Equals((text ?? "").Trim(), pattern.Trim(), StringComparison.OrdinalIgnoreCase);
        return Like(text, pattern);
    }

    public static bool Like(string text, string pattern)
    {
        if (string.IsNullOrEmpty(pattern)) return true;
        text = text ?? "";
        if (!pattern.Contains('*') && !pattern.Contains('?'))
            return text.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0;
        // Anchored to the whole text: * matches any run and ? matches one character, so "wall*"
        // matches "Walls_A".
        var re = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
        return Regex.IsMatch(text, re, RegexOptions.IgnoreCase);
    }
}

public class LabelItem
{
    public string Text;
    public Color  Color;
    public PointF Anchor;
    public float Priority;
    public List<LabelCandidate> Candidates = new();
}
public class LabelCandidate
{
    public PointF Pos;
    public float Angle;
    public PointF? Leader;
    public bool Hidden;
}
