using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PlugIns;

namespace Zalbetro.Host;

/// <summary>
/// Everything Zalbetro is lives outside Rhino: this plug-in only starts a loopback server and hands calls to the
/// engine (EngineLoader).
/// </summary>
public class ZalbetroHostPlugIn : PlugIn
{
	public static ZalbetroHostPlugIn? Instance { get; private set; }

	public ZalbetroHostPlugIn() => Instance = this;

	public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

	protected override LoadReturnCode OnLoad(ref string errorMessage)
	{
		// Only an actual Rhino (rhino.exe) gets the server: without this check Zalbetro could also start inside
		// other hosting processes and then overwrite rhino.exe's server.json.
		var host = Process.GetCurrentProcess().ProcessName;
		// Headless runs and processes whose name does not start with "Rhino" load the plug-in but
		// start nothing.
		if (RhinoApp.IsRunningHeadless || !host.StartsWith("Rhino", StringComparison.OrdinalIgnoreCase))
			return LoadReturnCode.Success;
		// "off" in config.json survives Rhino restarts: no server, no dot; ZalbetroOn brings it back.
		if (Config.GetBool("enabled", true)) RhinoApp.Idle += StartOnce;
		else RhinoApp.WriteLine("Zalbetro: off (run ZalbetroOn to start)");
		return LoadReturnCode.Success;
	}

	private void StartOnce(object? sender, EventArgs e)
	{
		// Unhooked first so the start runs only on the first idle.
		RhinoApp.Idle -= StartOnce;   // run once
		TurnOn();
	}

	// Brings the server + status dot up (ZalbetroOn, the "on" command, or Rhino startup with enabled=true).
	public static void TurnOn()
	{
		try { DialogProbe.MainHandle = RhinoApp.MainWindowHandle(); } catch { }
		try { Server.Start(); } catch (Exception ex) { RhinoApp.WriteLine("Zalbetro: server failed to start: " + ex.Message); }
		try { StatusDot.Show(RhinoApp.MainWindowHandle()); } catch (Exception ex) { RhinoApp.WriteLine("Zalbetro: status dot failed: " + ex.Message); }
		GhDotHook.Start();
		// The user folder exists from the first start, not only after the first call.
		InitUserFolder();
	}

	// Asks the engine (loaded if needed) to set up the user folder and returns where it is.
	// Safe to call any time; returns null on failure.
	public static string? InitUserFolder()
	{
		try
		{
			EngineLoader.EnsureFresh();
			var result = (string?)JsonNode.Parse(EngineLoader.Call("memory", "{\"action\":\"init\"}"))?["text"];
			// The engine reports the folder as text starting with "user folder "; any other reply
			// is taken as failure and gives null.
			return result != null && result.StartsWith("user folder ") ? result["user folder ".Length..].Trim() : null;
		}
		catch (Exception ex)
		{
			RhinoApp.WriteLine("Zalbetro: user folder not created: " + ex.Message);
			return null;
		}
	}

	// Counterpart of TurnOn: removes dots, stops the server and unloads the engine.
	public static void TurnOff()
	{
		StatusDot.CloseDot();
		GhDotHook.Stop();
		try { Server.Stop(); } catch { }
		try { EngineLoader.Unload(); } catch { }
	}

	protected override void OnShutdown()
	{
		TurnOff();
	}
}

/// <summary>
/// "Zalbetro": shows the server and engine state and offers On, Off, ReloadEngine and RestartServer.
/// </summary>
public class ZalbetroCommand : Command
{
	public override string EnglishName => "Zalbetro";

	protected override Result RunCommand(RhinoDoc doc, RunMode mode)
	{
		var go = new GetOption();
		go.SetCommandPrompt($"Zalbetro {(Server.IsListening ? "on 127.0.0.1:" + Server.Port : "off")} (engine: {EngineLoader.Describe()})");
		int iOn = go.AddOption("On"), iOff = go.AddOption("Off"), iReload = go.AddOption("ReloadEngine"), iRestart = go.AddOption("RestartServer");
		go.AcceptNothing(true);
		if (go.Get() != GetResult.Option) return Result.Success;

		int idx = go.Option().Index;
		if (idx == iOn) ZalbetroOnCommand.Do();
		else if (idx == iOff) ZalbetroOffCommand.Do();
		else if (idx == iReload) { EngineLoader.ForceReload(); RhinoApp.WriteLine("Zalbetro: engine reloaded: " + EngineLoader.Describe()); }
		else if (idx == iRestart) { Server.Stop(); Server.Start(); }
		return Result.Success;
	}
}

/// <summary>Opens the user's Zalbetro folder (preferences, workflows, plugins).</summary>
public class ZalbetroFolderCommand : Command
{
	public override string EnglishName => "ZalbetroFolder";

	protected override Result RunCommand(RhinoDoc doc, RunMode mode)
	{
		// If the engine cannot give a folder, "user" under %APPDATA%/Zalbetro is created and opened
		// instead.
		var folder = ZalbetroHostPlugIn.InitUserFolder() ?? Path.Combine(Server.AppDir, "user");
		Directory.CreateDirectory(folder);
		try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true }); } catch { }
		RhinoApp.WriteLine("Zalbetro: your folder " + folder + " (preferences.md, workflows, plugins, scripts — see README.md there)");
		return Result.Success;
	}
}

/// <summary>"ZalbetroOn": turn the server back on after ZalbetroOff (persists in config.json across Rhino restarts).</summary>
public class ZalbetroOnCommand : Command
{
	public override string EnglishName => "ZalbetroOn";

	public static void Do()
	{
		Config.Set("enabled", true);
		ZalbetroHostPlugIn.TurnOn();
		RhinoApp.WriteLine("Zalbetro: on");
	}

	protected override Result RunCommand(RhinoDoc doc, RunMode mode) { Do(); return Result.Success; }
}

/// <summary>
/// "ZalbetroOff": turns Zalbetro off — stops the server, removes the dot, keeps Rhino otherwise untouched.
/// Persists in config.json: Rhino restarts keep it off until ZalbetroOn.
/// </summary>
public class ZalbetroOffCommand : Command
{
	public override string EnglishName => "ZalbetroOff";

	public static void Do()
	{
		Config.Set("enabled", false);
		ZalbetroHostPlugIn.TurnOff();
		RhinoApp.WriteLine("Zalbetro: off (server stopped, dots removed; ZalbetroOn to start again)");
	}

	protected override Result RunCommand(RhinoDoc doc, RunMode mode) { Do(); return Result.Success; }
}

/// <summary>
/// Loopback HTTP server exposing POST /call + GET /health. The token lives in %APPDATA%/Zalbetro/server-<pid>.json
/// so the client can find it without configuration.
/// </summary>
internal static class Server
{
	private static TcpListener? _listener;
	private static Thread? _thread;
	private static volatile bool _running;
	private static int _restarts;
	private static string? _started;
	private static bool _hooked;
	public static int Port { get; private set; }
	public static string? Token { get; private set; }
	public static bool IsListening => _running && _listener != null;
	public static string AppDir
	{
		get
		{
			var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zalbetro");
			Directory.CreateDirectory(d);
			return d;
		}
	}

	public static void Start()
	{
		if (_running) return;
		// A fresh 16-byte random token on every start, written as 32 lowercase hex characters, so
		// a client holding an old server-*.json gets 401 after any restart, including
		// RestartServer.
		Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
		// Base port comes from config.json (port); each restart shifts it by one (cycling over three),
		// then up to 20 ports are tried.
		int basePort = Config.GetInt("port", 8765) + _restarts % 3;
		_restarts++;
		for (int p = basePort; p < basePort + 20; p++)
		{
			try
			{
				_listener = new TcpListener(IPAddress.Loopback, p);
				_listener.Start();
				Port = p;
				break;
			}
			catch { _listener = null; }
		}
		// Reached only when every port in the range threw; _running stays false, so IsListening
		// reports down and a later Start can try again.
		if (_listener == null) throw new Exception($"no free port in {basePort}..{basePort + 19}");

		// started + per-pid file let multiple live Rhino versions stay distinguishable in server-*.json.
		_started = DateTime.Now.ToString("s");
		WriteInfo();
		// The document event handlers are added once per process; without the flag every restart
		// would add another copy and write the files several times per event.
		if (!_hooked)
		{
			_hooked = true;
			RhinoDoc.EndOpenDocument += (_, _) => WriteInfo();
			RhinoDoc.EndSaveDocument += (_, _) => WriteInfo();
			RhinoDoc.NewDocument += (_, _) => WriteInfo();
			RhinoDoc.ActiveDocumentChanged += (_, _) => WriteInfo();
		}
		// Set only after the listener is open, so IsListening never reports a port that is not
		// bound yet.
		_running = true;
		_thread = new Thread(AcceptLoop) { IsBackground = true, Name = "ZalbetroServer" };
		_thread.Start();
		RhinoApp.WriteLine($"Zalbetro: listening on 127.0.0.1:{Port}");
	}

	// Keeps server-<pid>.json and server.json current with the active document.
	public static void WriteInfo()
	{
		// Document events keep firing after Stop, and Port is reset to 0 there, so this guard
		// keeps a stopped server from writing a new server-<pid>.json.
		if (Port == 0 || (!_running && _listener == null)) return;   // stopped: do not resurrect a dead file
		string? file = null, path = null;
		try
		{
			var doc = RhinoDoc.ActiveDoc;
			path = doc?.Path;
			file = doc?.Name;
		}
		catch { }
		var info = new JsonObject
		{
			["port"] = Port, ["token"] = Token, ["pid"] = Environment.ProcessId, ["started"] = _started,
			["file"] = file ?? "untitled", ["path"] = path ?? ""
		};
		try
		{
			// server.json is overwritten by whichever Rhino wrote last; the per-pid file is the
			// one Stop removes.
			File.WriteAllText(Path.Combine(AppDir, $"server-{Environment.ProcessId}.json"), info.ToJsonString());
			File.WriteAllText(Path.Combine(AppDir, "server.json"), info.ToJsonString());
		}
		catch { }
	}

	public static void Stop()
	{
		// Clearing the flag before stopping the listener lets AcceptLoop treat the exception from
		// the blocked accept as a shutdown and leave the loop.
		_running = false;
		try { _listener?.Stop(); } catch { }
		_listener = null;
		Port = 0;
		try { File.Delete(Path.Combine(AppDir, $"server-{Environment.ProcessId}.json")); } catch { }
	}

	private static void AcceptLoop()
	{
		while (_running)
		{
			TcpClient client;
			try { client = _listener!.AcceptTcpClient(); }
			catch { if (!_running) break; else continue; }
			// Dedicated thread per connection would leak under parallel calls; pool keeps it bounded.
			ThreadPool.QueueUserWorkItem(_ => Handle(client));
		}
	}

	private static void Handle(TcpClient client)
	{
		using (client)
		{
			var stream = client.GetStream();
			string json;
			int status = 200;
			try
			{
				var req = HttpLite.Read(stream);
				// A connection closed before sending any bytes gets no response.
				if (req == null) return;
				// Header names are matched without regard to case; a missing header and a wrong
				// token both get 401 and never reach Route.
				if (!req.Headers.TryGetValue("x-zalbetro-token", out var tok) || tok != Token)
				{
					status = 401;
					json = "{\"ok\":false,\"text\":\"bad token: read %APPDATA%/Zalbetro/server-<pid>.json (Rhino was restarted?)\"}";
				}
				else
				{
					// Only authorised calls, including /health, count toward the green "connected"
					// state of the dot.
					LastClientCall = DateTime.Now;
					json = Route(req);
				}
			}
			catch (Exception ex)
			{
				status = 500;
				json = JsonSerializer.Serialize(new { ok = false, text = "host error: " + ex.Message });
			}
			try { HttpLite.Write(stream, status, json); } catch { }
		}
	}

	private static string Route(HttpLite.Request req)
	{
		switch (req.Path)
		{
			case "/health":
				return JsonSerializer.Serialize(new { ok = true, port = Port, engine = EngineLoader.Describe(), busy = Dispatcher.BusyText() });
			case "/reload":
				return Dispatcher.Reload();
			case "/call":
				break;
			default:
				return "{\"ok\":false,\"text\":\"unknown path; use POST /call {tool,args}\"}";
		}
		// A missing body is treated as an empty object, so the call goes out with tool "" and args
		// "{}".
		var root = JsonNode.Parse(req.Body ?? "{}");
		var tool = root?["tool"]?.GetValue<string>() ?? "";
		var args = root?["args"]?.ToJsonString() ?? "{}";
		int timeout = 60;
		// A timeout that is missing or not an integer keeps 60 s; any value is then clamped to
		// 1..1800 s and passed on in milliseconds.
		try { if (root?["timeout"] != null) timeout = root["timeout"]!.GetValue<int>(); } catch { }
		return Dispatcher.Call(tool, args, Math.Clamp(timeout, 1, 1800) * 1000);
	}

	public static DateTime LastClientCall = DateTime.MinValue;
}

/// <summary>
/// Small status dot docked at the bottom-right of Rhino's main window (overlay). Always on top while a window
/// of this Rhino process is in the foreground; hidden when the owner is minimized; hides behind other apps.
/// Left-click: status line. Left-drag: reposition (offset persisted under %APPDATA%/Zalbetro/dot.txt).
/// Green = a client called recently, amber = ready, red = server down (click to restart).
/// </summary>
internal class StatusDot : Form
{
	private static StatusDot? _instance;
	private static NativeWindow? _ownerWindow;

	public static void Show(nint owner)
	{
		// Only one dot per process; a second TurnOn does not add another.
		if (_instance != null) return;
		_instance = new StatusDot { _owner = owner };
		// Owned by Rhino's main window through a NativeWindow wrapper; ordering is managed in Follow.
		var w = _ownerWindow = new NativeWindow();
		try { w.AssignHandle(owner); } catch { }
		_instance.Show(w);
	}

	// Closing stops the timer (it would show the disposed form again) and releases the owner wrapper.
	public static void CloseDot()
	{
		try { _instance?._timer.Dispose(); _instance?.Close(); _ownerWindow?.ReleaseHandle(); } catch { }
		_instance = null;
		_ownerWindow = null;
	}

	[DllImport("user32.dll")] private static extern bool GetWindowRect(nint h, out RECT r);
	[DllImport("user32.dll")] private static extern bool IsIconic(nint h);
	[DllImport("user32.dll")] private static extern nint GetForegroundWindow();
	[DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint h, out uint pid);
	private struct RECT { public int L, T, R, B; }

	private nint _owner;
	private Point _offset;        // bottom-right relative to owner
	private readonly System.Windows.Forms.Timer _timer = new() { Interval = 300 };
	private int _tick;
	private Color _color = Color.Gray;
	private readonly ToolTip _tip = new();
	private Point _down;
	private bool _dragged;

	private StatusDot()
	{
		AutoScaleMode = AutoScaleMode.None;
		FormBorderStyle = FormBorderStyle.None;
		// Pin the 16 px size explicitly.
		MinimumSize = MaximumSize = new Size(16, 16);
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.Manual;
		Size = new Size(16, 16);
		BackColor = Color.Magenta;
		TransparencyKey = Color.Magenta;
		DoubleBuffered = true;
		_offset = LoadOffset();
		// The timer fires every 300 ms to follow the window; the status is refreshed on every
		// third tick, about every 900 ms.
		_timer.Tick += (_, _) => { Follow(); if (_tick++ % 3 == 0) Tick(); };
		_timer.Start();
		Tick();
	}

	// Keeps the dot from stealing focus when it is shown.
	protected override bool ShowWithoutActivation => true;

	private void Follow()
	{
		// Skipped while the mouse is captured, so a drag in progress is not pulled back to the
		// stored offset.
		if (_owner == nint.Zero || Capture) return;
		if (IsIconic(_owner)) { if (Visible) Hide(); return; }
		if (!Visible) Show();
		if (!GetWindowRect(_owner, out var r)) return;
		// Only on top while a window of this process is the foreground, so the dot does not sit over
		// other applications or other Rhino instances.
		GetWindowThreadProcessId(GetForegroundWindow(), out var fgPid);
		// Also true when a dialog or other window of this Rhino process is in front.
		bool rhinoForeground = fgPid == Environment.ProcessId;
		if (TopMost != rhinoForeground) TopMost = rhinoForeground;
		// The offset is relative to the owner's bottom-right corner; the default (-46,-34) puts
		// the dot 46 px left of and 34 px above that corner.
		var desired = new Point(r.R + _offset.X, r.B + _offset.Y);
		if (desired != Location) Location = desired;
	}

	private Point OwnerBottomRight()
	{
		if (!GetWindowRect(_owner, out var r)) return Point.Empty;
		return new Point(r.R, r.B);
	}

	// The dot's state: off, connected (a client call within 90 s), ready; an in-flight call is appended
	// to the tooltip text.
	public static void CurrentState(out Color color, out string text)
	{
		if (!Server.IsListening)
			{ color = Color.FromArgb(220, 50, 50); text = "Zalbetro: server down. Click to restart."; }
		else if ((DateTime.Now - Server.LastClientCall).TotalSeconds < 90)
			{ color = Color.FromArgb(40, 190, 80); text = $"Zalbetro: connected (127.0.0.1:{Server.Port})"; }
		else
			{ color = Color.FromArgb(240, 170, 30); text = $"Zalbetro: ready on 127.0.0.1:{Server.Port}, no LLM client yet"; }
		var busy = Dispatcher.BusyText();
		if (busy != null) text = text + "\nbusy: " + busy;
	}

	private void Tick()
	{
		CurrentState(out var col, out var text);
		if (col != _color) { _color = col; Invalidate(); }
		_tip.SetToolTip(this, text);
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		var g = e.Graphics;
		g.SmoothingMode = SmoothingMode.AntiAlias;
		using var brush = new SolidBrush(_color);
		using var pen = new Pen(Color.FromArgb(60, 60, 60), 1.5f);
		g.FillEllipse(brush, 2, 2, 11, 11);
		g.DrawEllipse(pen, 2, 2, 11, 11);
	}

	protected override void OnMouseDown(MouseEventArgs e)
	{
		_down = e.Location;
		_dragged = false;
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		if (e.Button != MouseButtons.Left) return;
		var delta = new Size(e.X - _down.X, e.Y - _down.Y);
		// A move of 2 px or less, counted as |dx|+|dy|, is still a click, so a small jitter does
		// not turn a click into a drag.
		if (Math.Abs(delta.Width) + Math.Abs(delta.Height) > 2) { _dragged = true; Location += delta; }
	}

	protected override void OnMouseUp(MouseEventArgs e)
	{
		if (_dragged)
		{
			var br = OwnerBottomRight();
			// Stored relative to the owner's corner, so the dot keeps its place when the main
			// window moves or is resized.
			_offset = new Point(Location.X - br.X, Location.Y - br.Y);
			SaveOffset(_offset);
		}
		else
		{
			ClickAction();
			Tick();
		}
	}

	public static void ClickAction()
	{
		if (!Server.IsListening)
		{
			try { Server.Stop(); Server.Start(); } catch (Exception ex) { RhinoApp.WriteLine("Zalbetro: restart failed: " + ex.Message); }
		}
		RhinoApp.WriteLine($"Zalbetro: {(Server.IsListening ? "listening on 127.0.0.1:" + Server.Port : "server down")}, " +
			  $"engine {EngineLoader.Describe()}, last client call {(Server.LastClientCall == DateTime.MinValue ? "never" : Server.LastClientCall.ToString("HH:mm:ss"))}");
	}

	private static string PosFile => Path.Combine(Server.AppDir, "dot.txt");

	private static Point LoadOffset()
	{
		try
		{
			var parts = File.ReadAllText(PosFile).Split(',');
			// The file must read exactly "off,X,Y"; any other content, or a parse error, falls
			// back to the default offset.
			if (parts.Length == 3 && parts[0] == "off") return new Point(int.Parse(parts[1]), int.Parse(parts[2]));
		}
		catch { }
		return new Point(-46, -34);
	}

	private static void SaveOffset(Point p)
	{
		try { File.WriteAllText(PosFile, $"off,{p.X},{p.Y}"); } catch { }
	}
}
