/*
 * Drives the engine's Grasshopper tools through Entry.Call, with JSON arguments in and a JSON
 * reply out. Call serialises the arguments, passes this test's state dictionary and returns the
 * reply's ok flag and text. The constructor points host.appdir at a fresh temporary folder, writes
 * config.json with memory and user folders inside it, and opens a new document with gh_edit new.
 * Most tests build the graph in Def through Ops, then check report text from gh_edit, query, view
 * and undo, or round-trip saved .ghs and .gh files. Dispose removes the folder.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;
using Zalbetro.Engine;

namespace Zalbetro.Tests;

/// <summary>The engine's Grasshopper tools (gh_edit, query gh/components, view gh, undo) through Entry.Call,
/// as the host joins the engine: each test has its own state and app folder and starts a new document.</summary>
[Collection("Engine")]
public class EngineGhTests : IDisposable
{
	/// <summary>
	/// xUnit makes a new instance for each test, so each test gets its own folder and its own
	/// state.
	/// </summary>
	readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zb-gh-" + Guid.NewGuid().ToString("N"))).FullName;
	/// <summary>
	/// The same dictionary is passed to every Entry.Call in a test, so successive calls share
	/// whatever the engine keeps in it.
	/// </summary>
	readonly Dictionary<string, object> _state = new();

	public EngineGhTests()
	{
		_state["host.appdir"] = _dir;
		File.WriteAllText(Path.Combine(_dir, "config.json"),
			new JsonObject { ["memory_dir"] = Path.Combine(_dir, "memory"), ["user_dir"] = Path.Combine(_dir, "user") }.ToJsonString());
		Assert.True(Call("gh_edit", new JsonObject { ["new"] = true }).ok);
	}

	public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

	(bool ok, string text, JsonObject reply) Call(string tool, JsonObject args)
	{
		// The casts throw if the reply is not an object or has no ok or text member, which fails
		// the test.
		var reply = (JsonObject)JsonNode.Parse(Entry.Call(tool, args.ToJsonString(), _state))!;
		return ((bool)reply["ok"]!, (string)reply["text"]!, reply);
	}

	(bool ok, string text) Ops(string ops, bool atomic = false)
	{
		// The shorthand program goes to gh_edit as ops. When atomic is true, the edit is asked to
		// apply all lines or none.
		var r = Call("gh_edit", new JsonObject { ["ops"] = ops, ["atomic"] = atomic });
		return (r.ok, r.text);
	}

	string List() => Call("query", new JsonObject { ["scope"] = "gh", ["level"] = "list" }).text;

	/// <summary>The shorthand lines of a saved .ghs, without its comment header.</summary>
	static string Body(string path) => string.Join("\n", File.ReadAllLines(path).Where(l => !l.StartsWith("# ")));

	/// <summary>
	/// Two sliders at 3 and 4 feed Construct Point's X and Y, and a panel shows the point: four
	/// nodes and three wires. Handles follow the order of adding, so the point component is g3.
	/// </summary>
	const string Def = "a = Number Slider {v=3, r=0..10}\nb = Number Slider {v=4, r=0..10}\np = Construct Point (X=a, Y=b)\nt = Panel (=p)";

	[Fact]
	public void GhEdit_BuildsSolvesSavesAndReopens()
	{
		var (ok, text) = Ops(Def);
		Assert.True(ok, text);
		// The report counts applied lines and the nodes and wires added, then lists the results of
		// each output.
		Assert.Contains("ok: 4/4 lines applied (+4 nodes, 3 wires)", text);
		Assert.Matches(@"results: g\d+\.Pt: 1 Point", text);

		var ghs = Path.Combine(_dir, "def.ghs");
		var gh = Path.Combine(_dir, "def.gh");
		Assert.True(Call("gh_edit", new JsonObject { ["save"] = ghs }).ok);
		Assert.True(Call("gh_edit", new JsonObject { ["save"] = gh }).ok);

		var opened = Call("gh_edit", new JsonObject { ["open"] = ghs });
		Assert.True(opened.ok, opened.text);
		Assert.Contains("4 objects, 0 groups, 3 wires", opened.text);
		var again = Path.Combine(_dir, "again.ghs");
		Call("gh_edit", new JsonObject { ["save"] = again });
		// Opening the .ghs and saving it again must give the same shorthand body.
		Assert.Equal(Body(ghs), Body(again));

		// reload reopens the binary .gh, which must also save back to the same body.
		opened = Call("gh_edit", new JsonObject { ["open"] = gh, ["reload"] = true });
		Assert.Contains("opened def.gh: 4 objects", opened.text);
		Call("gh_edit", new JsonObject { ["save"] = again });
		Assert.Equal(Body(ghs), Body(again));
		// The data listing must show the solved point at 3, 4, 0.
		Assert.Contains("\"{3, 4, 0}\"", Call("query", new JsonObject { ["scope"] = "gh", ["level"] = "list", ["data"] = true }).text);

		// A string set through a state key keeps its backslashes.
		Assert.True(Ops("e = Expression {$Expression=\"C:\\\\new\"}").ok);
		Assert.Contains("expr=\"C:\\\\new\"", Call("query", new JsonObject { ["scope"] = "gh", ["level"] = "detail" }).text);
	}

	[Fact]
	public void Open_NamesComponentsOfMissingPlugIns_AndKeepsThem()
	{
		Ops(Def);
		var gh = Path.Combine(_dir, "def.gh");
		Call("gh_edit", new JsonObject { ["save"] = gh });
		// The regex takes the GUID stored just before the item naming Construct Point. Writing a
		// random GUID in its place makes that component's type unknown on open.
		var id = Regex.Match(File.ReadAllText(gh), @"type=""gh_guid"">([0-9a-f-]{36})</item>\s*<item name=""Name"" type=""gh_string"">Construct Point<").Groups[1].Value;
		var other = Path.Combine(_dir, "other.gh");
		File.WriteAllText(other, File.ReadAllText(gh).Replace(id, Guid.NewGuid().ToString()));
		var r = Call("gh_edit", new JsonObject { ["open"] = other });
		// Opening must name the unknown component and still count all 4 objects.
		Assert.Contains("opened other.gh: 4 objects; MISSING plug-in components: Construct Point", r.text);
		var again = Path.Combine(_dir, "again.gh");
		Call("gh_edit", new JsonObject { ["save"] = again });
		// Saving again keeps the unknown component in the file, nickname Pt included.
		Assert.Contains("<item name=\"NickName\" type=\"gh_string\">Pt</item>", File.ReadAllText(again));
	}

	[Fact]
	public void Query_ReportsDataAndFindsComponents()
	{
		Ops(Def);
		// Filtering on g3, the point component, at data level shows its one branch {0} holding 3,
		// 4, 0.
		var data = Call("query", new JsonObject { ["scope"] = "gh", ["filter"] = "g3", ["level"] = "data" }).text;
		Assert.Contains("{0}: {3,4,0}", data);
		var summary = Call("query", new JsonObject { ["scope"] = "gh" }).text;
		// The summary counts Construct Point as the only component, and the two sliders and the
		// panel as params.
		Assert.Contains("1 components, 3 params", summary);
		var comps = Call("query", new JsonObject { ["scope"] = "components", ["filter"] = "Construct Point" }).text;
		// The components scope lists the catalogue entry, its category path and each port with its
		// type.
		Assert.Contains("Construct Point @Vector/Point: in: X(X coordinate:Number) Y(Y coordinate:Number) Z(Z coordinate:Number) | out: Pt(Point:Point)", comps);
		Ops("n = Scribble {text=\"note\"}");
		// The scribble becomes g5. A data query on it must still reply ok.
		var note = Call("query", new JsonObject { ["scope"] = "gh", ["filter"] = "g5", ["level"] = "data" });
		Assert.True(note.ok, note.text);
	}

	[Fact]
	public void ViewGh_WritesPictureOfTheNodesAndPreview()
	{
		Ops(Def);
		var r = Call("view", new JsonObject { ["target"] = "gh" });
		Assert.True(r.ok, r.text);
		Assert.Contains("4 object(s) visible", r.text);
		// The reply's images array holds the path of the PNG that was written.
		var png = (string)r.reply["images"]![0]!;
		using var bmp = new System.Drawing.Bitmap(png);
		var colours = new HashSet<int>();
		// Every fourth pixel is sampled. More than three distinct colours shows something was
		// drawn over the background.
		for (int y = 0; y < bmp.Height; y += 4) for (int x = 0; x < bmp.Width; x += 4) colours.Add(bmp.GetPixel(x, y).ToArgb());
		Assert.True(colours.Count > 3, "the schematic drew nodes and wires");
		var preview = Call("view", new JsonObject { ["target"] = "gh_preview" });
		Assert.True(preview.ok, preview.text);
		Assert.Contains("GH preview of 1 component(s): g3", preview.text);
	}

	[Fact]
	public void Undo_RestoresTheDocumentBeforeTheEdit()
	{
		Ops(Def);
		// Adding a fifth node and undoing once must bring the count back to four.
		Ops("x = Number Slider {v=1}");
		Assert.Contains("5 object(s)", List());
		Assert.True(Call("undo", new JsonObject()).ok);
		Assert.Contains("4 object(s)", List());
	}

	[Fact]
	public void Script_SetsCodeAndPortsOfAScriptComponent()
	{
		// The assembly that provides the Python 3 Script component is loaded from the build folder
		// before the shorthand names that component.
		System.Reflection.Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "RhinoCodePluginGH.dll"));
		// The slider is g1 and the script g2. With x = 5, "a = x * 2" gives 10.
		var (ok, text) = Ops("s = Number Slider {v=5, r=0..10}\npy = Python 3 Script (x=s) -> (a) {code=\"a = x * 2\"}");
		Assert.True(ok, text);
		Assert.Contains("results: g2.a: 1 Number {0} e.g. 10", text);
		// The patch replaces one unique text in g2's code. After the solve, 5 × 3 gives 15.
		var r = Call("gh_edit", new JsonObject { ["script"] = new JsonObject { ["handle"] = "g2", ["patch"] = new JsonArray(new JsonObject { ["find"] = "x * 2", ["replace"] = "x * 3" }) } });
		Assert.True(r.ok, r.text);
		Assert.Contains("script g2: 1 lines set (py)", r.text);
		Assert.Contains("g2.a: 1 Number {0} e.g. 15", r.text);
		// Setting code that raises must report the error type with g2's name and mark the failing
		// line of the code.
		r = Call("gh_edit", new JsonObject { ["script"] = new JsonObject { ["handle"] = "g2", ["code"] = "a = 1/0" } });
		Assert.Contains("g2 Python 3 Script ! ZeroDivisionError", r.text);
		Assert.Contains(">   1| a = 1/0", r.text);
	}

	[Fact]
	public void Script_SetsCodeOfTheAddonsComponents_AndSaveKeepsIt()
	{
		_ = typeof(Zalbetro.code.CustomPythonComponent);   // the Zalbetro add-on loaded, as the runner loads it
		// Handles follow this order: g1 and g2 are the sliders, g3 is .C# and g4 is .Python.
		Assert.True(Ops("a = Number Slider {v=3, r=0..10}\nb = Number Slider {v=4, r=0..10}\ncs = .C# (x=a, y=b)\npy = .Python (x=a, y=b)").ok);
		// The new Python code adds an unwired z input and two outputs: a = 3 × 4 = 12 and b = 3 +
		// 4 = 7.
		var py = Call("gh_edit", new JsonObject { ["script"] = new JsonObject { ["handle"] = "g4",
			["code"] = "class MyComponent:\n    def RunScript(self, x, y, z):\n        a = x * y\n        b = x + y\n        return a, b\n" } });
		Assert.True(py.ok, py.text);
		// The patch finds "a = null;" in the .C# component's code and puts x − y there, so a
		// becomes 3 − 4 = −1.
		var cs = Call("gh_edit", new JsonObject { ["script"] = new JsonObject { ["handle"] = "g3",
			["patch"] = new JsonArray(new JsonObject { ["find"] = "a = null;", ["replace"] = "a = System.Convert.ToDouble(x) - System.Convert.ToDouble(y);" }) } });
		Assert.True(cs.ok, cs.text);
		Assert.True(Call("query", new JsonObject { ["scope"] = "gh", ["level"] = "detail" }).ok);

		var ghs = Path.Combine(_dir, "code.ghs");
		Call("gh_edit", new JsonObject { ["save"] = ghs });
		Assert.True(Call("gh_edit", new JsonObject { ["open"] = ghs }).ok);
		var list = Call("query", new JsonObject { ["scope"] = "gh", ["level"] = "list", ["data"] = true }).text;
		// After a save and reopen, the Python component keeps its new ports, with z listed but
		// unwired, and both components keep their results.
		Assert.Contains("g4 = .Python (x=g1, y=g2, z=) -> (a, b)", list);
		Assert.Contains("=> a: 1 Number {0} e.g. 12\n  => b: 1 Number {0} e.g. 7", list);
		Assert.Contains("=> a: 1 Number {0} e.g. -1", list);
	}

	[Fact]
	public void Ops_UnknownTypeGivesTheSearchError()
	{
		// An unknown component type fails its line with the catalogue search error, and nothing is
		// applied.
		var (ok, text) = Ops("x = Frobnicator (A=1)");
		Assert.False(ok);
		Assert.Contains("FAILED: 0/1 lines applied", text);
		Assert.Contains("L1 `x = Frobnicator (A=1)`: no component named 'Frobnicator'", text);
	}

	[Fact]
	public void Ops_ParseErrorsCarryTheirLineNumbers()
	{
		// The second line ends inside an open parenthesis, so only L2 is a parse error while L1
		// still applies. In atomic mode the same program applies nothing.
		var (ok, text) = Ops("a = Number Slider {v=1}\nb = Panel (=\n");
		Assert.False(ok);
		Assert.Matches(@"L2: parse error", text);
		Assert.DoesNotMatch(@"L1: parse error", text);
		(ok, text) = Ops("a = Number Slider {v=1}\nb = Panel (=\n", atomic: true);
		Assert.Contains("nothing applied", text);
	}

	[Fact]
	public void Wires_ResolvePortsByNameAndIndex()
	{
		// p.Y names an input and p.2 counts from zero, so it is Z, as the list shows. p.W names no
		// input, so only that line fails, and the error lists the inputs that exist.
		var (ok, text) = Ops("a = Number Slider {v=2}\np = Construct Point\na > p.Y\na > p.2\na > p.W");
		Assert.False(ok);
		Assert.Contains("L5 `a > p.W`: no input 'W' on Construct Point; inputs: X(X coordinate:Number)", text);
		Assert.Contains("partial: 4/5 lines applied (+2 nodes, 2 wires)", text);
		Assert.Matches(@"Construct Point \(Y=g1, Z=g1\)", List());
	}

	[Fact]
	public void Atomic_RollsBackTheWholeProgram()
	{
		Ops(Def);
		// The atomic program adds a slider, sets g1 to 9, then fails on an unknown type. The
		// rollback leaves four objects and g1 still at 3.
		var (ok, text) = Ops("y = Number Slider {v=1}\ng1 {v=9}\nz = Frobnicator", atomic: true);
		Assert.False(ok);
		Assert.Contains("atomic: rolled back, 1 error(s)", text);
		var list = List();
		Assert.Contains("4 object(s)", list);
		Assert.Contains("Number Slider {v=3, r=0..10}", list);
	}

	[Fact]
	public void Ghs_GroupColourWithAlphaRoundTrips()
	{
		// A group colour may carry alpha as eight hex digits, C8 then FF0000, or be six digits
		// with no alpha. The saved file keeps both forms as written, while the list shows only the
		// six-digit colour.
		Ops("## Inputs #C8FF0000\na = Number Slider {v=3}\n## end\n## Plain #00FF00\nb = Panel {text=\"hi\"}\n## end");
		var ghs = Path.Combine(_dir, "groups.ghs");
		Call("gh_edit", new JsonObject { ["save"] = ghs });
		var body = Body(ghs);
		Assert.Contains("## Inputs #C8FF0000", body);
		Assert.Contains("## Plain #00FF00", body);
		Call("gh_edit", new JsonObject { ["open"] = ghs });
		var list = List();
		Assert.Matches(@"## Inputs #FF0000 \(g\d+\)", list);
		Assert.Matches(@"## Plain #00FF00 \(g\d+\)", list);
		var again = Path.Combine(_dir, "groups2.ghs");
		Call("gh_edit", new JsonObject { ["save"] = again });
		Assert.Equal(body, Body(again));
	}

	[Fact]
	public void Tidy_PutsEachNodeRightOfWhatFeedsIt()
	{
		// The lines name p and a before defining them. Tidy then lays the three nodes out from
		// their wiring.
		Ops("t = Panel (=p)\np = Construct Point (X=a, Y=a)\na = Number Slider {v=1}");
		var r = Call("gh_edit", new JsonObject { ["layout"] = "tidy" });
		Assert.Contains("tidied 3 objects", r.text);
		var ghs = Path.Combine(_dir, "tidy.ghs");
		Call("gh_edit", new JsonObject { ["save"] = ghs });
		// X reads the first pos x value on the saved line that names the type, and the asserts
		// check that it grows along the wire chain.
		float X(string type) => float.Parse(Regex.Match(File.ReadAllText(ghs), type + @"[^\n]*pos=\{(-?\d+),").Groups[1].Value);
		Assert.True(X("Number Slider") < X("Construct Point"));
		Assert.True(X("Construct Point") < X("Panel"));
	}
}
