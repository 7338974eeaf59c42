using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using HostRunner;
using Xunit;

namespace Zalbetro.Tests;

/// <summary>Tests that use the app folder (%APPDATA%/Zalbetro) and the host plug-in's one server share this
/// collection, so they never run at the same time.</summary>
[CollectionDefinition("AppFolder")]
public class AppFolderCollection : ICollectionFixture<HostFixture> { }

/// <summary>The host runner in this process with the built host plug-in (build/Zalbetro.Host.dll) loaded, as
/// `HostRunner.exe build/Zalbetro.Host.dll` does. The engine is a copy in a temp folder (config engine_path),
/// memory and user folders are temp folders too (memory_dir, user_dir).</summary>
public sealed class HostFixture : IDisposable
{
	public readonly string Build, Temp, AppDir, EnginePath, UserDir, MemoryDir;
	public readonly Host Host;
	public readonly bool ServerAfterLoad;
	static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

	public HostFixture()
	{
		// Mono's ApplicationData follows XDG_CONFIG_HOME: never the user's own folder.
		if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")))
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "zb-xdg-" + Guid.NewGuid().ToString("N")));
		Build = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
		Temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zb-host-" + Guid.NewGuid().ToString("N"))).FullName;
		AppDir = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zalbetro")).FullName;
		EnginePath = Path.Combine(Temp, "Zalbetro.Engine.dll");
		UserDir = Path.Combine(Temp, "user");
		MemoryDir = Path.Combine(Temp, "memory");
		File.Copy(Path.Combine(Build, "Zalbetro.Engine.dll"), EnginePath);
		var cfg = File.Exists(ConfigFile) ? JsonNode.Parse(File.ReadAllText(ConfigFile)) as JsonObject ?? new() : new JsonObject();
		cfg["engine_path"] = EnginePath;
		cfg["user_dir"] = UserDir;
		cfg["memory_dir"] = MemoryDir;
		cfg.Remove("port");
		File.WriteAllText(ConfigFile, cfg.ToJsonString());
		File.Delete(PidFile);

		Host = Host.Current;
		Host.Load(Path.Combine(Build, "Zalbetro.Host.dll"));
		Thread.Sleep(200);   // a few Idle rounds: a start hooked on Idle would have run by now
		ServerAfterLoad = File.Exists(PidFile);
	}

	public string ConfigFile => Path.Combine(AppDir, "config.json");
	public string PidFile => Path.Combine(AppDir, $"server-{System.Diagnostics.Process.GetCurrentProcess().Id}.json");
	// The host rewrites the file whenever a document opens (RhinoDoc events), so a read can meet it half written.
	public JsonObject Info()
	{
		for (var i = 0; ; i++)
			try { return (JsonObject)JsonNode.Parse(File.ReadAllText(PidFile))!; }
			catch (Exception) when (i < 20 && File.Exists(PidFile)) { Thread.Sleep(50); }
	}
	public JsonObject Config() => (JsonObject)JsonNode.Parse(File.ReadAllText(ConfigFile))!;

	/// <summary>Server on (ZalbetroOn) unless it already is.</summary>
	public void On()
	{
		if (!File.Exists(PidFile)) Assert.True(Host.Run("ZalbetroOn"));
	}

	public (int status, JsonObject body) Send(string path, object? body, string? token = "")
	{
		var info = Info();
		var req = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{(int)info["port"]!}{path}");
		if (token != null) req.Headers.Add("x-zalbetro-token", token == "" ? (string)info["token"]! : token);
		if (body != null) req.Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
		using var res = Http.SendAsync(req).Result;
		return ((int)res.StatusCode, (JsonObject)JsonNode.Parse(res.Content.ReadAsStringAsync().Result)!);
	}

	public JsonObject Call(string tool, object args, int? timeout = null) =>
		Send("/call", timeout == null ? new { tool, args } : new { tool, args, timeout }).body;

	public static string Text(JsonObject o) => (string)o["text"]!;

	/// <summary>The engine generation /health reports ("gen N …").</summary>
	public int Generation() =>
		int.Parse(System.Text.RegularExpressions.Regex.Match((string)Send("/health", null).body["engine"]!, @"gen (\d+)").Groups[1].Value);

	public bool Listening(int port)
	{
		try { using var c = new TcpClient(); c.Connect("127.0.0.1", port); return true; }
		catch (SocketException) { return false; }
	}

	/// <summary>The server goes off; the host stays up for other test classes.</summary>
	public void Dispose()
	{
		Host.Run("ZalbetroOff");
		try { Directory.Delete(Temp, true); } catch { }
	}
}

[Collection("AppFolder")]
public class HostTests(HostFixture fx)
{
	[Fact]
	public void LoadOutsideRhinoStartsNothing()
	{
		// The test process is not named Rhino…: the plug-in loads, its commands answer, no server starts.
		Assert.False(fx.ServerAfterLoad);
		Assert.True(fx.Host.Run("Zalbetro"));
	}

	[Fact]
	public void ZalbetroOnStartsServerAndUserFolder()
	{
		fx.Host.Run("ZalbetroOff");
		if (Directory.Exists(fx.UserDir)) Directory.Delete(fx.UserDir, true);
		Assert.True(fx.Host.Run("ZalbetroOn"));

		var info = fx.Info();
		Assert.InRange((int)info["port"]!, 8765, 8765 + 2 + 19);
		Assert.Matches("^[0-9a-f]{32}$", (string)info["token"]!);
		Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().Id, (int)info["pid"]!);
		Assert.Equal((string)info["token"]!, (string)JsonNode.Parse(File.ReadAllText(Path.Combine(fx.AppDir, "server.json")))!["token"]!);
		Assert.True((bool)fx.Config()["enabled"]!);
		Assert.True(File.Exists(Path.Combine(fx.UserDir, "preferences.md")));
		var (status, health) = fx.Send("/health", null);
		Assert.Equal(200, status);
		Assert.True((bool)health["ok"]!);
		Assert.Equal((int)info["port"]!, (int)health["port"]!);
	}

	[Fact]
	public void ZalbetroOffStopsServer()
	{
		fx.On();
		var port = (int)fx.Info()["port"]!;
		Assert.True(fx.Host.Run("ZalbetroOff"));
		Assert.False(File.Exists(fx.PidFile));
		Assert.False((bool)fx.Config()["enabled"]!);
		Assert.False(fx.Listening(port));

		// A config.json that does not parse is kept as it is; one that holds no object gets the setting.
		var kept = File.ReadAllText(fx.ConfigFile);
		try
		{
			File.WriteAllText(fx.ConfigFile, "{\"port\": 8800,}");
			Assert.True(fx.Host.Run("ZalbetroOff"));
			Assert.Equal("{\"port\": 8800,}", File.ReadAllText(fx.ConfigFile));
			File.WriteAllText(fx.ConfigFile, "[]");
			Assert.True(fx.Host.Run("ZalbetroOff"));
			Assert.False((bool)fx.Config()["enabled"]!);
		}
		finally { File.WriteAllText(fx.ConfigFile, kept); }
	}

	[Fact]
	public void ZalbetroCommandOptions()
	{
		fx.On();
		Assert.True(fx.Host.Run("Zalbetro Off"));
		Assert.False(File.Exists(fx.PidFile));
		Assert.True(fx.Host.Run("Zalbetro On"));
		var old = (string)fx.Info()["token"]!;

		Assert.True(fx.Host.Run("Zalbetro RestartServer"));
		Assert.NotEqual(old, (string)fx.Info()["token"]!);
		Assert.Equal(401, fx.Send("/health", null, old).status);

		var gen = fx.Generation();
		Assert.True(fx.Host.Run("Zalbetro ReloadEngine"));
		Assert.Equal(gen + 1, fx.Generation());
	}

	[Fact]
	public void ZalbetroFolderCreatesUserFolder()
	{
		// No explorer.exe here: its start fails and the command still creates the folder and succeeds.
		if (Directory.Exists(fx.UserDir)) Directory.Delete(fx.UserDir, true);
		Assert.True(fx.Host.Run("ZalbetroFolder"));
		Assert.True(File.Exists(Path.Combine(fx.UserDir, "README.md")));
	}

	[Fact]
	public void HealthCallTokenAndPaths()
	{
		fx.On();
		Assert.True((bool)fx.Send("/health", null).body["ok"]!);
		var init = fx.Call("memory", new { action = "init" });
		Assert.Equal("user folder " + fx.UserDir, HostFixture.Text(init));

		foreach (var bad in new[] { null, "0123456789abcdef0123456789abcdef" })
		{
			var (status, body) = fx.Send("/call", new { tool = "memory", args = new { action = "init" } }, bad);
			Assert.Equal(401, status);
			Assert.StartsWith("bad token", HostFixture.Text(body));
		}

		var unknown = fx.Call("nosuch", new { });
		Assert.False((bool)unknown["ok"]!);
		Assert.Contains("unknown tool 'nosuch'", HostFixture.Text(unknown));
		Assert.StartsWith("unknown path", HostFixture.Text(fx.Send("/nosuch", null).body));
	}

	[Fact]
	public void ReloadAndChangedEngineFile()
	{
		fx.On();
		var gen = fx.Generation();
		var reload = fx.Send("/reload", null).body;
		Assert.StartsWith($"engine reloaded: gen {gen + 1} Zalbetro.Engine.dll", HostFixture.Text(reload));

		// A rebuilt engine (a new write time) is loaded by the next call; an unchanged one is not.
		fx.Call("memory", new { action = "init" });
		Assert.Equal(gen + 1, fx.Generation());
		File.SetLastWriteTimeUtc(fx.EnginePath, DateTime.UtcNow.AddMinutes(1));
		Assert.True((bool)fx.Call("memory", new { action = "init" })["ok"]!);
		Assert.Equal(gen + 2, fx.Generation());
	}

	[Fact]
	public void TimeoutBusyAndLateResult()
	{
		fx.On();
		// A long computation holds the UI thread.
		using var release = new ManualResetEventSlim();
		using var started = new ManualResetEventSlim();
		var blocker = Task.Run(() => fx.Host.OnUi(() => { started.Set(); return release.Wait(20000); }));
		started.Wait(5000);

		// timeout 0 is clamped to 1 s.
		var timedOut = fx.Call("memory", new { action = "init" }, 0);
		Assert.False((bool)timedOut["ok"]!);
		Assert.StartsWith("timeout after 1s: 'memory' is still running", HostFixture.Text(timedOut));

		// The one slot is taken by the timed-out call: the next one is refused at once.
		var busy = fx.Call("memory", new { action = "list" }, 30);
		Assert.StartsWith("busy: earlier 'memory' still running", HostFixture.Text(busy));

		// The host answers a status query without the UI thread.
		var status = fx.Call("query", new { scope = "status" });
		Assert.True((bool)status["ok"]!);
		Assert.Contains("; busy: 'memory' running for", HostFixture.Text(status));

		release.Set();
		Assert.True(blocker.Wait(5000));
		for (int i = 0; i < 100 && fx.Send("/health", null).body["busy"] != null; i++) Thread.Sleep(50);
		// The late result rides on the next call, before its own text.
		var next = HostFixture.Text(fx.Call("memory", new { action = "save_pref", text = "late: yes" }));
		Assert.StartsWith("[late] 'memory' finished after", next);
		Assert.Contains("user folder " + fx.UserDir + "\n---\npref", next);
	}

	[Fact]
	public void MemoryEveryAction()
	{
		fx.On();
		string Do(object args, bool ok = true)
		{
			var r = fx.Call("memory", args);
			Assert.True(ok == (bool)r["ok"]!, HostFixture.Text(r));
			return HostFixture.Text(r);
		}
		Assert.Equal("user folder " + fx.UserDir, Do(new { action = "init" }));
		Do(new { action = "set_prefs", text = "- style: short" });
		Assert.Equal("pref added", Do(new { action = "save_pref", text = "units: mm" }));
		Assert.Equal("pref updated", Do(new { action = "save_pref", text = "units: cm" }));
		Assert.Equal("- style: short\n- units: cm\n", File.ReadAllText(Path.Combine(fx.MemoryDir, "prefs.md")));
		Assert.StartsWith("rules.md saved (", Do(new { action = "set_rules", text = "- name layers before baking" }));
		Assert.Equal("logged", Do(new { action = "log_mistake", text = "layer 'X' not found", fix = "list layers first" }));
		Do(new { action = "log_mistake", text = "layer 'X' not found" });
		Assert.Contains("- 2x [manual] layer 'X' not found", Do(new { action = "compact" }));
		Assert.StartsWith("saved " + Path.Combine(fx.UserDir, "workflows", "Box_grid.md"), Do(new { action = "save_workflow", name = "Box grid", when = "a grid of boxes is asked for", text = "1. make one box" }));
		Assert.Contains("plugin: Karamba3D", File.ReadAllText(Do(new { action = "save_guide", name = "Karamba3D", text = "units are kN" }).Substring(6)));
		Assert.Equal("saved library script 'hello.py'", Do(new { action = "save_script", name = "hello", code = "print('hi')", doc = "says hi" }));
		Assert.EndsWith("   2| print('hi')", Do(new { action = "read", name = "hello" }));

		var session = Do(new { action = "list" });
		foreach (var part in new[] { "- units: cm", "- name layers before baking", "hello", "- Box_grid: a grid of boxes is asked for", "Karamba3D", "- 2x layer 'X' not found" })
			Assert.Contains(part, session);
		Assert.Equal(session, Do(new { action = "session" }));

		Assert.StartsWith("deleted ", Do(new { action = "delete_script", name = "hello" }));
		Assert.Contains("library script 'hello' not found", Do(new { action = "read", name = "hello" }, false));
		// A harmless mistake: a workflow without a name.
		Assert.Contains("name required", Do(new { action = "save_workflow", name = "", when = "x", text = "y" }, false));
	}

	[Fact]
	public void MemoryErrorPaths()
	{
		fx.On();
		string Fail(object args)
		{
			var r = fx.Call("memory", args);
			Assert.False((bool)r["ok"]!);
			return HostFixture.Text(r);
		}
		Assert.StartsWith("ERROR: memory action 'forget' unknown\nhint: actions:", Fail(new { action = "forget" }));
		Assert.Contains("'text' is required", Fail(new { action = "save_pref" }));

		var prefs = Path.Combine(fx.MemoryDir, "prefs.md");
		var before = File.Exists(prefs) ? File.ReadAllText(prefs) : "";
		Assert.Contains("(cap 1500)", Fail(new { action = "save_pref", text = new string('x', 1600) }));
		Assert.Equal(before, File.Exists(prefs) ? File.ReadAllText(prefs) : "");
		Assert.Contains("needs a `when` line", Fail(new { action = "save_workflow", name = "w", text = "no when" }));

		// Only the memory library's scripts may be deleted, not the user's own.
		File.WriteAllText(Path.Combine(fx.UserDir, "scripts", "mine.py"), "print(1)\n");
		Assert.Contains("only scripts in the memory library can be deleted", Fail(new { action = "delete_script", name = "mine" }));
		Assert.True(File.Exists(Path.Combine(fx.UserDir, "scripts", "mine.py")));
	}
}
