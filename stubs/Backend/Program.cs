namespace Backend;

/// <summary>
/// Backend.exe [port]: the backend stand-in on ws://127.0.0.1:port/ws/plugin (58101 by default, the first address the
/// plug-in tries). Each line typed on stdin is sent as a request (a JSON object, or a type then its JSON keys);
/// every message from the plug-in is printed. Exit ends.
/// </summary>
static class Program
{
	static int Main(string[] args)
	{
		int port = args.Length > 0 ? int.Parse(args[0]) : 58101;
		using var server = new BackendServer(port);
		server.Connected += path => Console.WriteLine($"connected: {path}");
		server.Received += text => Console.WriteLine($"<< {text}");
		Console.WriteLine($"Backend stand-in listening on ws://127.0.0.1:{port}/ws/plugin. Type requests; Exit ends.");
		string? line;
		while ((line = Console.ReadLine()) != null)
		{
			line = line.Trim();
			if (line.Length == 0) continue;
			if (line.Equals("Exit", StringComparison.OrdinalIgnoreCase)) break;
			try { Console.WriteLine(">> " + server.Send(line)); }
			catch (Exception ex) { Console.WriteLine("not sent: " + (ex.InnerException ?? ex).Message); }
		}
		return 0;
	}
}
