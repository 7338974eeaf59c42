using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zalbetro.Engine;

/// Tool results reach the model as plain text, so anything we need to keep for
/// later turns (object handles, view bounds, suggested next calls) has to ride
/// in the text itself. Keep it terse: every token is paid on every later turn.
public class Reply
{
    public bool Ok = true;
    private readonly StringBuilder _sb = new();
    private readonly List<string> _notes = new();
    public readonly List<string> Images = new(); // data: URIs the host attaches

    public Reply Line(string s) { _sb.AppendLine(s); return this; }
    public Reply Add(string s) { _sb.Append(s); return this; }
    public void Note(string s) => _notes.Add(s);
    public int Length => _sb.Length;

    /// Returning an error (rather than throwing) lets the model retry within
    /// the same turn instead of waiting on a re-prompt.
    public void Fail(string msg, string hint = null)
    {
        Ok = false;
        _sb.AppendLine("ERROR: " + msg);
        if (!string.IsNullOrEmpty(hint)) _sb.AppendLine("hint: " + hint);
    }

    public string ToJson()
    {
        // Notes go after the body in one parenthesised line, e.g. "(ignored args: foo; bar)".
        var t = _sb.ToString().TrimEnd();
        if (_notes.Count > 0) t += "\n(" + string.Join("; ", _notes) + ")";
        var o = new JsonObject { ["ok"] = Ok, ["text"] = t };
        if (Images.Count > 0)
            o["images"] = new JsonArray(Images.Select(x => (JsonNode)JsonValue.Create(x)).ToArray());
        return o.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }
}
