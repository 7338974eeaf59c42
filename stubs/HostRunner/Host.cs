// Stand-in for the Rhino program's own part (not the plug-ins): loads plug-in and add-on assemblies, keeps the
// one UI thread (RhinoApp's work queue and Idle), and runs command lines on it. Program.cs feeds it stdin;
// tests use it in-process the same way.
using System.Reflection;
using System.Threading;
using Rhino;
using Rhino.PlugIns;

namespace HostRunner;

public sealed class Host : IDisposable
{
	static readonly object Gate = new();
	static Host? _current;
	readonly CancellationTokenSource _stop = new();
	readonly Thread _ui;
	readonly HashSet<string> _loaded = new(StringComparer.Ordinal);

	/// <summary>The one host of this process (one UI thread, as Rhino has), started on first use.</summary>
	public static Host Current
	{
		get { lock (Gate) return _current ??= new Host(); }
	}

	Host()
	{
		_ui = new Thread(() => RhinoApp.RunUiLoop(_stop.Token)) { IsBackground = true, Name = "UI" };
		_ui.SetApartmentState(ApartmentState.STA);
		_ui.Start();
		Load(typeof(Rhino.Runtime.Code.RhinoCode).Assembly.Location);   // Rhino's own script editor plug-in
	}

	/// <summary>Loads an assembly as Rhino loads a plug-in (.rhp) or Grasshopper an add-on (.gha/.gh): each
	/// PlugIn class is created and loaded, then each GH_AssemblyPriority runs its PriorityLoad. Components
	/// are found by Grasshopper's component server among the loaded assemblies.</summary>
	public void Load(string path) => OnUi(() =>
	{
		// An assembly already loaded by this host is not loaded again.
		if (!_loaded.Add(Path.GetFullPath(path))) return false;
		var asm = Assembly.LoadFrom(Path.GetFullPath(path));
		var types = Types(asm);
		foreach (var t in types.Where(t => t.IsSubclassOf(typeof(PlugIn)) && !t.IsAbstract))
			if (PlugIn.LoadPlugIn(t.GUID)) RhinoApp.WriteLine($"Loaded plug-in {asm.GetName().Name} ({t.FullName})");
		// Found by name, so that Grasshopper is loaded only with an add-on that needs it, as in Rhino.
		foreach (var t in types.Where(t => !t.IsAbstract && Derives(t, "Grasshopper.Kernel.GH_AssemblyPriority")))
		{
			var result = t.GetMethod("PriorityLoad")!.Invoke(Activator.CreateInstance(t), null);
			RhinoApp.WriteLine($"Grasshopper add-on {asm.GetName().Name}: {t.Name}.PriorityLoad -> {result}");
		}
		return true;
	});

	/// <summary>Runs one command line on the UI thread: a command's English name, then its options
	/// ("Zalbetro On"). True when the command ran and succeeded.</summary>
	public bool Run(string commandLine) => OnUi(() => RhinoApp.RunScript(commandLine, false));

	/// <summary>Runs f on the UI thread and waits for it; its exception is thrown here.</summary>
	public T OnUi<T>(Func<T> f)
	{
		if (RhinoApp.OnUiThread) return f();
		T result = default!;
		Exception? error = null;
		using var done = new ManualResetEventSlim();
		RhinoApp.InvokeOnUiThread(new Action(() =>
		{
			try { result = f(); }
			catch (Exception ex) { error = ex is TargetInvocationException { InnerException: { } inner } ? inner : ex; }
			finally { done.Set(); }
		}));
		done.Wait();
		if (error != null) throw error;
		return result;
	}

	/// <summary>Closes the program: RhinoApp.Closing and the plug-ins' OnShutdown run on the UI thread.</summary>
	public void Dispose()
	{
		if (_stop.IsCancellationRequested) return;
		try { OnUi(() => { RhinoApp.Exit(); return true; }); }
		finally { _stop.Cancel(); _ui.Join(5000); }
	}

	static bool Derives(Type t, string baseName)
	{
		for (var b = t.BaseType; b != null; b = b.BaseType)
			if (b.FullName == baseName) return true;
		return false;
	}

	static Type[] Types(Assembly a)
	{
		try { return a.GetTypes(); }
		catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray()!; }
	}
}
