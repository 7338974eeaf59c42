// Stand-in for Rhino's UI services (Rhino.UI): panels registered by plug-ins, created when opened; the Eto main
// window, which the host runner does not open.
using System.Drawing;
using Rhino.PlugIns;

namespace Rhino.UI;

public static class Panels
{
	class Entry
	{
		public Type Type = null!;
		public string Caption = "";
		public object? Instance;
	}

	static readonly List<Entry> Registered = new();

	public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, Icon? icon)
	{
		lock (Registered) Registered.Add(new Entry { Type = panelType, Caption = caption });
	}

	/// <summary>Creates the panel (once) from its type; a panel that cannot be created stays closed.</summary>
	public static void OpenPanel(Guid panelId)
	{
		Entry? e;
		lock (Registered) e = Registered.FirstOrDefault(x => x.Type.GUID == panelId);
		if (e == null || e.Instance != null) return;
		try { e.Instance = Activator.CreateInstance(e.Type); }
		catch (Exception ex) { RhinoApp.WriteLine($"Panel {e.Caption} could not be created: {(ex.InnerException ?? ex).Message}"); }
	}

	public static bool IsPanelVisible(Guid panelId)
	{
		lock (Registered) return Registered.Any(x => x.Type.GUID == panelId && x.Instance != null);
	}
}

public static class RhinoEtoApp
{
	/// <summary>The host runner opens no main window.</summary>
	public static Eto.Forms.Window? MainWindow => null;
}
