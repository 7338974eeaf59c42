using Rhino.Commands;
using System.Runtime.InteropServices;

namespace zalbetro
{
	[Guid("23CA912A-B981-4FE9-8260-3E7F8DA77C39")]
	public class ZalbetroCommand : Command
	{
		public ZalbetroCommand()
		{
			// Holds the most recently constructed command. It stays null until the constructor has
			// run.
			Instance = this;
		}

		public static ZalbetroCommand Instance
		{
			get; private set;
		}

		public override string EnglishName => "Zalbetro";

		protected override Result RunCommand(Rhino.RhinoDoc doc, RunMode mode)
		{
			// Opens the panel by ZalbetroPanel's type GUID, so the panel must be registered under
			// that same GUID.
			Rhino.UI.Panels.OpenPanel(typeof(ZalbetroPanel).GUID);
			Rhino.RhinoApp.WriteLine("zalbetro.rhino: Panel opened in sidebar.");
			return Result.Success;
		}
	}
}
