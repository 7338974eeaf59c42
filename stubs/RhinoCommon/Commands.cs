// Stand-in for Rhino's command table (Rhino.Commands): a plug-in's commands, found by English name when a
// command line is run (RhinoApp.RunScript).
namespace Rhino.Commands;

public enum Result { Success, Cancel, Nothing, Failure }

public enum RunMode { Interactive, Scripted }

public abstract class Command
{
	static readonly List<Command> Table = new();

	/// <summary>The name typed on the command line.</summary>
	public abstract string EnglishName { get; }

	protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

	internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);

	/// <summary>A second command under a name already taken is not added; the first keeps the name.</summary>
	internal static void Register(Command c)
	{
		lock (Table)
		{
			if (Table.Any(x => string.Equals(x.EnglishName, c.EnglishName, StringComparison.OrdinalIgnoreCase)))
				RhinoApp.WriteLine($"Command {c.EnglishName} of {c.GetType().FullName} not added: the name is taken");
			else Table.Add(c);
		}
	}

	internal static void Unregister(Command c)
	{
		lock (Table) Table.Remove(c);
	}

	internal static Command? Find(string englishName)
	{
		lock (Table) return Table.FirstOrDefault(x => string.Equals(x.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));
	}
}
