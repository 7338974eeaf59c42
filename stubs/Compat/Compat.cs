// Stand-in: the .NET 5+ members that the project calls and Mono's net48 profile lacks, written as
// C# 14 extension members so the calling lines stay as they are.
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace System;

public static class CompatExtensions
{
	extension(Math)
	{
		// Unlike .NET's Math.Clamp, which throws ArgumentException when min exceeds max, these
		// overloads never check; with min 5, max 1 and value 3, the test 3 < 5 holds and the
		// result is 5.
		public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
		public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
		public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
		public static decimal Clamp(decimal value, decimal min, decimal max) => value < min ? min : value > max ? max : value;
	}

	extension(Convert)
	{
		public static string ToHexString(byte[] bytes)
		{
			var sb = new StringBuilder(bytes.Length * 2);
			foreach (var b in bytes) sb.Append(b.ToString("X2"));
			return sb.ToString();
		}
	}

	extension(nint)
	{
		public static nint Zero => IntPtr.Zero;
	}

	extension(Environment)
	{
		public static int ProcessId => Diagnostics.Process.GetCurrentProcess().Id;
	}

	extension(RandomNumberGenerator)
	{
		public static byte[] GetBytes(int count)
		{
			var bytes = new byte[count];
			using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
			return bytes;
		}
	}

	extension(string s)
	{
		public string[] Split(string separator, StringSplitOptions options = StringSplitOptions.None) => s.Split(new[] { separator }, options);
		public string[] Split(char separator, StringSplitOptions options) => s.Split(new[] { separator }, options);
		public string[] Split(char separator, int count, StringSplitOptions options = StringSplitOptions.None) => s.Split(new[] { separator }, count, options);
	}

	extension(IO.Path)
	{
		public static string GetRelativePath(string relativeTo, string path)
		{
			var from = IO.Path.GetFullPath(relativeTo).TrimEnd(IO.Path.DirectorySeparatorChar) + IO.Path.DirectorySeparatorChar;
			var to = IO.Path.GetFullPath(path);
			if (to.StartsWith(from, StringComparison.Ordinal)) return to.Substring(from.Length);
			var rel = new Uri(from).MakeRelativeUri(new Uri(to));
			return Uri.UnescapeDataString(rel.ToString()).Replace('/', IO.Path.DirectorySeparatorChar);
		}
	}

	extension<T>(Collections.Generic.IEnumerable<T> source)
	{
		public Collections.Generic.IEnumerable<T> TakeLast(int count)
		{
			// The source is enumerated into a list at the call itself, whereas .NET's TakeLast
			// waits until its result is enumerated.
			var list = Linq.Enumerable.ToList(source);
			return Linq.Enumerable.Skip(list, Math.Max(0, list.Count - count));
		}
	}

	extension(MatchCollection matches)
	{
		public Collections.Generic.IEnumerable<TResult> Select<TResult>(Func<Match, TResult> selector) => Linq.Enumerable.Select(Linq.Enumerable.Cast<Match>(matches), selector);
	}
}
