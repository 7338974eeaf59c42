namespace HostRunner;

/// <summary>
/// HostRunner.exe plug-in.dll add-on.gh …: loads each assembly, then runs the command lines typed on stdin
/// ("ZalbetroOn", "Zalbetro On", "Exit") until Exit or the end of input.
/// </summary>
static class Program
{
	static int Main(string[] args)
	{
		using var host = Host.Current;
		foreach (var path in args)
		{
			try { host.Load(path); }
			catch (Exception ex) { Console.WriteLine($"{path}: not loaded: {ex.GetType().Name}: {ex.Message}"); }
		}
		Console.WriteLine("Ready. Type a command and its options on one line (e.g. ZalbetroOn, Zalbetro RestartServer); Exit ends.");
		string? line;
		while ((line = Console.ReadLine()) != null)
		{
			line = line.Trim();
			if (line.Length == 0) continue;
			if (line.Equals("Exit", StringComparison.OrdinalIgnoreCase)) break;
			host.Run(line);
		}
		return 0;
	}
}
