using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zalbetro.Host;

/// <summary>
/// %APPDATA%/Zalbetro/config.json: optional, defaults if missing. Keys: port (base port, default 8765),
/// enabled (default true).
/// </summary>
internal static class Config
{
	private static JsonObject Load(bool strict = false)
	{
		try
		{
			var path = Path.Combine(Server.AppDir, "config.json");
			// A file that holds JSON but not an object reads as an empty object: the getters
			// return their default and Set writes an object in its place.
			if (File.Exists(path)) return JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject();
		}
		// Strict (Set): a file that does not parse is not read as empty, so it is not overwritten.
		catch when (!strict) { }
		return new JsonObject();
	}

	public static string? GetString(string key, string? dflt)
	{
		// A value of the wrong JSON type also gives the default instead of throwing.
		try { var n = Load()[key]; return n == null ? dflt : n.GetValue<string>(); } catch { return dflt; }
	}

	public static bool GetBool(string key, bool dflt)
	{
		try { var n = Load()[key]; return n == null ? dflt : n.GetValue<bool>(); } catch { return dflt; }
	}

	// Read-modify-write on the key's JSON value only; the other keys ("port"...) keep their values.
	// A config.json that does not parse is left as it is and the setting is not saved.
	public static void Set(string key, JsonNode value)
	{
		try
		{
			var obj = Load(strict: true);
			obj[key] = value;
			// Write errors are swallowed, so the setting then holds only until the next read of
			// the file.
			File.WriteAllText(Path.Combine(Server.AppDir, "config.json"), obj.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
		}
		catch { }
	}

	public static int GetInt(string key, int dflt)
	{
		try { var n = Load()[key]; return n == null ? dflt : n.GetValue<int>(); } catch { return dflt; }
	}
}
