/*
 * Parses one HTTP request from a raw stream and writes one JSON reply. Read takes header bytes up
 * to the blank line, splits out method, path and case-insensitive headers, then reads
 * Content-Length body bytes. Write sends Connection: close, so each connection carries one
 * exchange.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Zalbetro.Host;

/// <summary>
/// Minimal HTTP/1.1 over TcpClient. HttpListener needs a URL ACL (netsh); direct sockets do not.
/// </summary>
internal static class HttpLite
{
	public class Request
	{
		public string Method = "";
		public string Path = "";
		public Dictionary<string, string> Headers = new(StringComparer.OrdinalIgnoreCase);
		public string? Body;
	}

	public static Request? Read(Stream s)
	{
		// Read byte-wise until \r\n\r\n: avoids StreamReader buffering past the header boundary.
		var buf = new MemoryStream();
		int b, crlfs = 0;
		while ((b = s.ReadByte()) != -1)
		{
			buf.WriteByte((byte)b);
			// Counts alternating \r and \n; any other byte, or a repeat, resets to 0. Example:
			// "\r\n\r\n" steps 1, 2, 3, 4 and ends the header.
			crlfs = b == '\r' && crlfs % 2 == 0 ? crlfs + 1 : b == '\n' && crlfs % 2 == 1 ? crlfs + 1 : 0;
			if (crlfs == 4) break;
			if (buf.Length > 64 * 1024) throw new Exception("header too large");
		}
		// An empty buffer means the peer closed before sending a byte.
		if (buf.Length == 0) return null;
		var lines = Encoding.ASCII.GetString(buf.ToArray()).Split("\r\n");
		var first = lines[0].Split(' ');
		var req = new Request { Method = first[0], Path = first.Length > 1 ? first[1] : "/" };
		for (int i = 1; i < lines.Length; i++)
		{
			int colon = lines[i].IndexOf(':');
			if (colon > 0) req.Headers[lines[i][..colon].Trim()] = lines[i][(colon + 1)..].Trim();
		}
		if (req.Headers.TryGetValue("content-length", out var cl) && int.TryParse(cl, out var len) && len > 0)
		{
			var body = new byte[len];
			int got = 0;
			while (got < len)
			{
				int r = s.Read(body, got, len - got);
				// If the stream ends early, only the bytes received are decoded.
				if (r <= 0) break;
				got += r;
			}
			req.Body = Encoding.UTF8.GetString(body, 0, got);
		}
		return req;
	}

	public static void Write(Stream s, int code, string body)
	{
		var bytes = Encoding.UTF8.GetBytes(body ?? "");
		// Only code 200 gets "OK"; every other code gets "ERR".
		var head = $"HTTP/1.1 {code} {(code == 200 ? "OK" : "ERR")}\r\nContent-Type: application/json; charset=utf-8\r\n" +
				   $"Content-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
		var headBytes = Encoding.ASCII.GetBytes(head);
		s.Write(headBytes, 0, headBytes.Length);
		s.Write(bytes, 0, bytes.Length);
		s.Flush();
	}
}
