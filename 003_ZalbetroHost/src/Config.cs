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
	private static JsonObject Load()
	{
		try
		{
			var path = Path.Combine(Server.AppDir, "config.json");
			// A file that holds JSON but not an object makes the cast null; the indexers below
			// then throw and the getters return their default.
			if (File.Exists(path)) return JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
		}
		catch { }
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
	public static void Set(string key, JsonNode value)
	{
		try
		{
			var obj = Load();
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
