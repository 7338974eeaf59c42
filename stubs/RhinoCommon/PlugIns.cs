// Stand-in for Rhino's plug-in manager (Rhino.PlugIns): a plug-in is a PlugIn subclass in an assembly the host
// runner loaded; loading it creates it and its assembly's commands, then calls OnLoad; exit calls OnShutdown.
using System.Reflection;
using Rhino.Commands;

namespace Rhino.PlugIns;

public enum PlugInLoadTime { Disabled, AtStartup, WhenNeeded }

public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

public abstract class PlugIn
{
	static readonly List<PlugIn> Loaded = new();

	/// <summary>The plug-in class's GUID (its [Guid] attribute where it has one).</summary>
	public Guid Id => GetType().GUID;

	/// <summary>The plug-in's assembly name, e.g. "Zalbetro.Host".</summary>
	public string Name => GetType().Assembly.GetName().Name;

	public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

	protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

	protected virtual void OnShutdown() { }

	/// <summary>What RhinoApp.GetPlugInObject hands out for this plug-in.</summary>
	public virtual object? GetPlugInObject() => null;

	/// <summary>Every plug-in class in the loaded assemblies, by id, with its name.</summary>
	public static Dictionary<Guid, string> GetInstalledPlugIns()
	{
		var all = new Dictionary<Guid, string>();
		foreach (var t in InstalledTypes()) all[t.GUID] = t.Assembly.GetName().Name;
		return all;
	}

	public static Guid IdFromName(string pluginName)
	{
		foreach (var t in InstalledTypes())
			if (string.Equals(t.Assembly.GetName().Name, pluginName, StringComparison.OrdinalIgnoreCase)) return t.GUID;
		return Guid.Empty;
	}

	/// <summary>Creates the plug-in and its assembly's commands and calls OnLoad; true when it is loaded.</summary>
	public static bool LoadPlugIn(Guid pluginId)
	{
		lock (Loaded) if (Loaded.Any(p => p.Id == pluginId)) return true;
		var type = InstalledTypes().FirstOrDefault(t => t.GUID == pluginId);
		if (type == null) return false;
		var plugin = (PlugIn)Activator.CreateInstance(type);
		var commands = Types(type.Assembly)
			.Where(t => typeof(Command).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
			.Select(t => (Command)Activator.CreateInstance(t)).ToList();
		foreach (var c in commands) Command.Register(c);
		var message = "";
		var code = plugin.OnLoad(ref message);
		if (code != LoadReturnCode.Success)
		{
			foreach (var c in commands) Command.Unregister(c);
			RhinoApp.WriteLine($"Plug-in {plugin.Name} failed to load: {message}");
			return false;
		}
		lock (Loaded) Loaded.Add(plugin);
		return true;
	}

	internal static PlugIn? Find(Guid id)
	{
		lock (Loaded) return Loaded.FirstOrDefault(p => p.Id == id);
	}

	internal static PlugIn? Find(string name)
	{
		lock (Loaded) return Loaded.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>Host side (RhinoApp.Exit): OnShutdown of every loaded plug-in, newest first.</summary>
	internal static void ShutdownAll()
	{
		List<PlugIn> all;
		lock (Loaded) { all = Enumerable.Reverse(Loaded).ToList(); Loaded.Clear(); }
		foreach (var p in all)
		{
			try { p.OnShutdown(); }
			catch (Exception ex) { RhinoApp.WriteLine($"Plug-in {p.Name} shutdown: {ex.Message}"); }
		}
	}

	static IEnumerable<Type> InstalledTypes() =>
		AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(Types)
			.Where(t => t.IsSubclassOf(typeof(PlugIn)) && !t.IsAbstract);

	static IEnumerable<Type> Types(Assembly a)
	{
		try { return a.GetTypes(); }
		catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
		catch { return Type.EmptyTypes; }
	}
}
