// Stand-in for the backend server that commands the zalbetro add-on and plug-in: a websocket server on 127.0.0.1
// that takes the plug-in's connection (ws://127.0.0.1:<port>/ws/plugin), sends it requests and hands on every
// message the plug-in sends. It answers nothing itself.
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Backend;

public sealed class BackendServer : IDisposable
{
	readonly TcpListener _listener;
	WebSocket? _socket;
	int _lastId;

	/// <summary>The request line of each accepted connection, query left out (it carries the password).</summary>
	public event Action<string>? Connected;
	/// <summary>Every text message the plug-in sends (replies, sync_knowledge, ping).</summary>
	public event Action<string>? Received;

	public BackendServer(int port)
	{
		_listener = new TcpListener(IPAddress.Loopback, port);
		_listener.Start();
		_ = AcceptLoop();
	}

	async Task AcceptLoop()
	{
		while (true)
		{
			TcpClient client;
			try { client = await _listener.AcceptTcpClientAsync(); }
			catch { return; }
			_ = Serve(client);
		}
	}

	async Task Serve(TcpClient client)
	{
		var stream = client.GetStream();
		var head = new StringBuilder();
		var one = new byte[1];
		while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one, 0, 1) == 1) head.Append((char)one[0]);
		var lines = head.ToString().Split("\r\n");
		var key = lines.Select(l => l.Split(new[] { ':' }, 2))
			.FirstOrDefault(p => p.Length == 2 && p[0].Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))?[1].Trim();
		if (key == null)
		{
			var bad = Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\n\r\n");
			await stream.WriteAsync(bad, 0, bad.Length);
			client.Close();
			return;
		}
		var accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
		var ok = Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n");
		await stream.WriteAsync(ok, 0, ok.Length);
		// The runtime's own websocket takes over the upgraded stream (public in Mono's System.dll, not in the net48
		// reference assemblies).
		var create = typeof(WebSocket).GetMethod("CreateFromStream", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
			null, new[] { typeof(Stream), typeof(bool), typeof(string), typeof(TimeSpan) }, null)!;
		var socket = (WebSocket)create.Invoke(null, new object?[] { stream, true, null, TimeSpan.FromSeconds(30) })!;
		_socket = socket;
		Connected?.Invoke(lines[0].Split('?')[0]);
		var buffer = new byte[1 << 16];
		var message = new MemoryStream();
		try
		{
			while (socket.State == WebSocketState.Open)
			{
				var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
				if (result.MessageType == WebSocketMessageType.Close) break;
				message.Write(buffer, 0, result.Count);
				if (!result.EndOfMessage) continue;
				Received?.Invoke(Encoding.UTF8.GetString(message.ToArray()));
				message.SetLength(0);
			}
		}
		catch (Exception ex) { Received?.Invoke("(connection error: " + ex.Message + ")"); }
		if (_socket == socket) _socket = null;
		client.Close();
	}

	/// <summary>Sends one request: a JSON object, or a type name optionally followed by a JSON object of its
	/// keys ("add_component {\"type_name\":\"Addition\"}"). A msg_id is added when missing. Returns the JSON sent.</summary>
	public string Send(string line)
	{
		line = line.Trim();
		JObject request;
		if (line.StartsWith("{")) request = JObject.Parse(line);
		else
		{
			int space = line.IndexOf(' ');
			request = space < 0 ? new JObject() : JObject.Parse(line.Substring(space + 1));
			request["type"] = space < 0 ? line : line.Substring(0, space);
		}
		if (request["msg_id"] == null) request["msg_id"] = "m" + Interlocked.Increment(ref _lastId);
		var socket = _socket ?? throw new InvalidOperationException("no plug-in connected");
		var json = request.ToString(Newtonsoft.Json.Formatting.None);
		socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
		return json;
	}

	public void Dispose()
	{
		_listener.Stop();
		try { _socket?.Abort(); } catch { }
	}
}
