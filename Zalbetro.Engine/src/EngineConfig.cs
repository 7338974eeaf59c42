/*
 * Reads settings from config.json in the application directory, re-reading the file on every
 * lookup, so edits apply without a restart; a lookup of a missing or unreadable key falls back to
 * the given default or an empty list.
 */
using System.IO;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Zalbetro.Engine;

public static class EngineConfig {
  public static JsonObject Load() {
    try { string p = Path.Combine(Entry.AppDir, "config.json");
      if (File.Exists(p)) return JsonNode.Parse(File.ReadAllText(p)) as JsonObject; } catch { }
    return new JsonObject();
  }
  public static string Str(string k, string d = null) { try { var n = Load()[k]; return n == null ? d : n.GetValue<string>(); } catch { return d; } }
  public static List<string> List(string k) {
    var l = new List<string>(); try { if (Load()[k] is JsonArray a) foreach (var n in a) l.Add(n.GetValue<string>()); } catch { }
    return l;
  }
}
