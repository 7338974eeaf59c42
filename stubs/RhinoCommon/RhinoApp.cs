// Stand-in for Rhino's application object (Rhino.RhinoApp): the command line is the console, and the one UI
// thread is kept by the host runner (stubs/HostRunner), which drains InvokeOnUiThread work and raises Idle.
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading;
using Rhino.Commands;
using Rhino.PlugIns;

[assembly: InternalsVisibleTo("HostRunner")]
[assembly: InternalsVisibleTo("Rhino.Runtime.Code")]

namespace Rhino;

public static class RhinoApp
{
	static readonly BlockingCollection<Action> Work = new();
	static Thread? _uiThread;

	/// <summary>Raised on the UI thread whenever it has no queued work.</summary>
	public static event EventHandler? Idle;

	/// <summary>Raised once when the program exits, before the plug-ins' OnShutdown.</summary>
	public static event EventHandler? Closing;

	/// <summary>The runner has a UI thread and a command line; it is not a headless host.</summary>
	public static bool IsRunningHeadless => false;

	public static Version Version => typeof(RhinoApp).Assembly.GetName().Version;

	/// <summary>The runner opens no main window.</summary>
	public static nint MainWindowHandle() => IntPtr.Zero;

	public static void SetFocusToMainWindow() { }

	public static void WriteLine(string message)
	{
		Console.WriteLine(message);
	}

	/// <summary>Queues the delegate for the UI thread; it runs after the work queued before it.</summary>
	public static void InvokeOnUiThread(Delegate method, params object[] args) =>
		Work.Add(() => method.DynamicInvoke(args));

	/// <summary>The object a loaded (or installed, then loaded) plug-in hands out under its name.</summary>
	public static object? GetPlugInObject(string pluginName)
	{
		var plugin = PlugIn.Find(pluginName);
		if (plugin == null)
		{
			var id = PlugIn.IdFromName(pluginName);
			if (id == Guid.Empty || !PlugIn.LoadPlugIn(id)) return null;
			plugin = PlugIn.Find(id);
		}
		return plugin?.GetPlugInObject();
	}

	/// <summary>Runs a command line: the command's English name (a leading "-" or "_" is ignored) and then
	/// the answers its prompts take, in order. Words in double quotes stay one answer.</summary>
	public static bool RunScript(string script, bool echo)
	{
		var words = Split(script);
		if (words.Count == 0) return false;
		if (echo) WriteLine("Command: " + script);
		var name = words[0].TrimStart('-', '_');
		var cmd = Command.Find(name);
		if (cmd == null) { WriteLine("Unknown command: " + name); return false; }
		var saved = Input.Custom.GetOption.Answers;
		Input.Custom.GetOption.Answers = new(words.Skip(1));
		try { return cmd.Run(RhinoDoc.ActiveDoc, RunMode.Scripted) == Result.Success; }
		catch (Exception ex)
		{
			WriteLine($"Command {cmd.EnglishName} failed: {(ex.InnerException ?? ex).GetType().Name}: {(ex.InnerException ?? ex).Message}");
			return false;
		}
		finally { Input.Custom.GetOption.Answers = saved; }
	}

	/// <summary>Host side: ends the program: Closing, then every loaded plug-in's OnShutdown.</summary>
	public static void Exit()
	{
		Closing?.Invoke(null, EventArgs.Empty);
		PlugIn.ShutdownAll();
	}

	static List<string> Split(string s)
	{
		var words = new List<string>();
		foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(s, "\"([^\"]*)\"|(\\S+)"))
			words.Add(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
		return words;
	}

	// ---- host side: the UI thread of the host runner ----

	internal static bool OnUiThread => Thread.CurrentThread == _uiThread;

	/// <summary>Runs on the calling thread, which becomes the UI thread, until the token is cancelled:
	/// queued work first, Idle (and a WinForms message pump, where a display exists) when none is queued.</summary>
	internal static void RunUiLoop(CancellationToken stop)
	{
		_uiThread = Thread.CurrentThread;
		bool pump = true;
		while (!stop.IsCancellationRequested)
		{
			if (Work.TryTake(out var job, 20))
			{
				try { job(); }
				catch (Exception ex) { WriteLine("UI thread: " + (ex.InnerException ?? ex).Message); }
				continue;
			}
			try { Idle?.Invoke(null, EventArgs.Empty); }
			catch (Exception ex) { WriteLine("Idle handler: " + (ex.InnerException ?? ex).Message); }
			if (pump)
			{
				try { System.Windows.Forms.Application.DoEvents(); }
				catch { pump = false; }
			}
		}
	}
}
