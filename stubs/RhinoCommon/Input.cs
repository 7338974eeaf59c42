// Stand-in for Rhino's command-line prompts (Rhino.Input, Rhino.Input.Custom): a prompt takes its answer from
// the words typed after the command's name on the same line (RhinoApp.RunScript); none left = Enter.
namespace Rhino.Input
{
	public enum GetResult { NoResult, Cancel, Nothing, Option }
}

namespace Rhino.Input.Custom
{
	public class CommandLineOption
	{
		internal CommandLineOption(int index, string englishName) { Index = index; EnglishName = englishName; }
		public int Index { get; }
		public string EnglishName { get; }
	}

	public class GetOption
	{
		/// <summary>The answers still to be read on this thread's current command line.</summary>
		[ThreadStatic] internal static Queue<string>? Answers;

		readonly List<CommandLineOption> _options = new();
		string _prompt = "";
		bool _acceptNothing;
		CommandLineOption? _picked;

		public void SetCommandPrompt(string prompt) => _prompt = prompt;

		/// <summary>Returns the option's index, as Option().Index gives it back when it is chosen.</summary>
		public int AddOption(string englishOption)
		{
			_options.Add(new CommandLineOption(_options.Count + 1, englishOption));
			return _options.Count;
		}

		public void AcceptNothing(bool enable) => _acceptNothing = enable;

		/// <summary>Takes the next answer: an option's name (or a prefix that fits one option only), "_" before it
		/// marking the English name.</summary>
		public GetResult Get()
		{
			RhinoApp.WriteLine($"{_prompt} ( {string.Join("  ", _options.Select(o => o.EnglishName))} )");
			var answer = Answers is { Count: > 0 } ? Answers.Dequeue().TrimStart('_') : null;
			if (answer == null) return _acceptNothing ? GetResult.Nothing : GetResult.Cancel;
			var hits = _options.Where(o => o.EnglishName.Equals(answer, StringComparison.OrdinalIgnoreCase)).ToList();
			if (hits.Count == 0) hits = _options.Where(o => o.EnglishName.StartsWith(answer, StringComparison.OrdinalIgnoreCase)).ToList();
			if (hits.Count != 1) { RhinoApp.WriteLine("Unknown command option: " + answer); return GetResult.Cancel; }
			_picked = hits[0];
			return GetResult.Option;
		}

		public CommandLineOption? Option() => _picked;
	}
}
