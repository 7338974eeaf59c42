/*
 * Drives the engine's Rhino tools through Entry.Call, each test with its own app folder, state
 * dictionary and new Rhino document. Call and Run send JSON arguments and return the reply's ok
 * flag and text. Run executes Python or C# with args {"n": 3}. Most tests first run Boxes, so
 * handles r1 to r3 are the three boxes and r4 is the line. Query, view, run, undo and the docs,
 * library and api scopes are then checked by their report text. The Filter and LabelPlacer tests
 * call those classes directly.
 */
using System.Drawing;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;
using Zalbetro.Engine;
using Zalbetro.Engine.Rh;

namespace Zalbetro.Tests;

/// <summary>The engine's Rhino tools (query, view, run, undo, docs/library/api) through Entry.Call as the host joins
/// the engine: each test has its own state and app folder, and a new Rhino document.</summary>
[Collection("Engine")]
public class EngineRhinoTests : IDisposable
{
	/// <summary>
	/// xUnit makes a new instance per test, so each test gets its own folder under the temporary
	/// path.
	/// </summary>
	readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zb-rh-" + Guid.NewGuid().ToString("N"))).FullName;
	readonly Dictionary<string, object> _state = new();

	/// <summary>
	/// Adds three 10×4×3 boxes spanning x 0–10, 12–22 and 24–34, and a 34-long line at y −5, z 3,
	/// named beam, on the new sublayer Walls::Inner. Extents are then x 0..34, y −5..4 and z 0..3.
	/// Each box has area 2(40 + 30 + 12) = 164 and volume 120.
	/// </summary>
	const string Boxes = "import Rhino.Geometry as rg\n"
		+ "for i in range(3):\n"
		+ "    doc.Objects.AddBox(rg.Box(rg.Plane.WorldXY, rg.Interval(i*12, i*12+10), rg.Interval(0,4), rg.Interval(0,3)))\n"
		+ "a = Rhino.DocObjects.ObjectAttributes(); a.LayerIndex = doc.Layers.Add('Walls::Inner', System.Drawing.Color.Red); a.Name = 'beam'\n"
		+ "doc.Objects.AddLine(rg.Line(rg.Point3d(0,-5,3), rg.Point3d(34,-5,3)), a)\n"
		+ "print(args['n'])";

	public EngineRhinoTests()
	{
		_state["host.appdir"] = _dir;
		// The folder the host plug-in is built to, where skill/ ships beside it.
		_state["host.dir"] = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
		File.WriteAllText(Path.Combine(_dir, "config.json"),
			new JsonObject { ["memory_dir"] = Path.Combine(_dir, "memory"), ["user_dir"] = Path.Combine(_dir, "user") }.ToJsonString());
		// Each test starts from a new, empty Rhino document.
		Rhino.RhinoDoc.Create(null);
	}

	public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

	(bool ok, string text, JsonObject reply) Call(string tool, JsonObject args)
	{
		var reply = (JsonObject)JsonNode.Parse(Entry.Call(tool, args.ToJsonString(), _state))!;
		return ((bool)reply["ok"]!, (string)reply["text"]!, reply);
	}

	(bool ok, string text) Run(string code, string lang = "py")
	{
		// The same args object is sent with every run. Python reads args['n'], while C# receives
		// it as JSON text.
		var r = Call("run", new JsonObject { ["code"] = code, ["lang"] = lang, ["args"] = new JsonObject { ["n"] = 3 } });
		return (r.ok, r.text);
	}

	[Fact]
	public void Query_ListsObjectsARunAdded()
	{
		Assert.True(Run(Boxes).ok);
		var sum = Call("query", new JsonObject()).text;
		Assert.Contains("4 objects", sum);
		Assert.Contains("extents (0,-5,0)..(34,4,3) size 34x9x3", sum);
		// Walls holds no objects itself, only its sublayer does, so it is reported as an empty
		// layer.
		Assert.Contains("[Walls::Inner]: 1 line (r4)", sum);
		Assert.Contains("empty layers: Walls", sum);

		var list = Call("query", new JsonObject { ["filter"] = "layer:Walls", ["level"] = "list" }).text;
		Assert.Contains("r4 line [Walls::Inner] \"beam\" len 34 (0,-5,3)->(34,-5,3)", list);
		var detail = Call("query", new JsonObject { ["filter"] = "r2", ["level"] = "detail" }).text;
		Assert.Contains("topo: 6 faces, 12 edges, 8 verts, naked edges 0", detail);
		Assert.Contains("area 164, volume 120", detail);
		var verts = Call("query", new JsonObject { ["filter"] = "r4", ["level"] = "verts" }).text;
		Assert.Contains("r4 2 pts: (0,-5,3) (34,-5,3)", verts);
		// Three breps match, and a limit of 2 shows the first two with an offset for the next
		// page.
		var page = Call("query", new JsonObject { ["filter"] = "type:brep", ["limit"] = 2 }).text;
		Assert.Contains("3 object(s), showing 1-2", page);
		Assert.Contains("more: offset:2", page);

		var bad = Call("query", new JsonObject { ["filter"] = "r99" }).text;
		Assert.StartsWith("unknown handles: r99", bad);
		Assert.Contains("0 objects match 'r99'", bad);   // a bad handle alone selects nothing, not the document
	}

	[Fact]
	public void QueryDocsLibraryAndApi_ReadShippedDocsSavedScriptsAndHostTypes()
	{
		// The docs scope reads the docs shipped under host.dir and lists them, shorthand.md among
		// them. A filter of file#heading returns one section.
		var map = Call("query", new JsonObject { ["scope"] = "docs" });
		Assert.True(map.ok, map.text);
		Assert.Contains("gh/shorthand.md", map.text);
		Assert.Contains("## Wires", Call("query", new JsonObject { ["scope"] = "docs", ["filter"] = "shorthand#Wires" }).text);

		// save_as stores the code in the library with its doc line as the description. lib runs
		// the saved script again, printing 6 × 7 = 42.
		Assert.True(Call("run", new JsonObject { ["code"] = "print(6*7)", ["save_as"] = "answer", ["doc"] = "prints the answer" }).ok);
		Assert.Contains("answer.py: prints the answer", Call("query", new JsonObject { ["scope"] = "library" }).text);
		Assert.Contains("42", Call("run", new JsonObject { ["lib"] = "answer" }).text);
		Assert.True(Call("run", new JsonObject { ["lang"] = "cs", ["code"] = "var n = 6 * 9; Console.WriteLine(n);", ["save_as"] = "answer_cs" }).ok);
		Assert.Contains("ok cs", Call("run", new JsonObject { ["lib"] = "answer_cs" }).text);   // run in the script's own language

		// An api query by type and member returns the member's signature.
		var api = Call("query", new JsonObject { ["scope"] = "api", ["filter"] = "Brep.CreateFromBox" }).text;
		Assert.Contains("Brep.CreateFromBox(BoundingBox box)", api);
		// A member of a generic type is found by the type's bare name.
		Assert.StartsWith("Grasshopper.Kernel.Data.GH_Structure<T>.Append", Call("query", new JsonObject { ["scope"] = "api", ["filter"] = "GH_Structure.Append" }).text);
	}

	[Fact]
	public void View_DrawsTaggedPngAndPutsTheUserCameraBack()
	{
		// The run also stores a named view, side, taken from the Front viewport, so the view tool
		// can be pointed at it by name.
		Assert.True(Run(Boxes + "\nv = doc.Views.Find('Front', False).ActiveViewport\ndoc.NamedViews.Add('side', v.Id)").ok);
		var vp = Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport;
		var camBefore = vp.CameraLocation;

		// A size array with one number sets the image width, 400 px. The active viewport's camera
		// must be where it was before.
		var r = Call("view", new JsonObject { ["view"] = "side", ["size"] = new JsonArray(400) });
		Assert.True(r.ok, r.text);
		Assert.Contains("4 object(s) in frame, tagged: r1-r4", r.text);
		var png = (string)r.reply["images"]![0]!;
		using (var bmp = new Bitmap(png)) Assert.Equal(400, bmp.Width);
		Assert.Equal(camBefore, vp.CameraLocation);

		// Cells of that view select by screen position: the front view shows the three boxes left to right.
		Assert.Contains("r1 polysurface", Call("query", new JsonObject { ["filter"] = "cells:A1:C8" }).text);
		Assert.DoesNotContain("r3 polysurface", Call("query", new JsonObject { ["filter"] = "cells:A1:C8" }).text);
		// focus with two handles frames just those objects, and isolate hides the rest. A filter
		// matching nothing, or an unknown view name, is reported in the text.
		var focus = Call("view", new JsonObject { ["focus"] = "r1 r4", ["isolate"] = true });
		Assert.Contains("focus 2 object(s), isolated", focus.text);
		Assert.Contains("nothing", Call("view", new JsonObject { ["focus"] = "name:none" }).text);
		Assert.Contains("view 'nosuch' not found", Call("view", new JsonObject { ["view"] = "nosuch" }).text);

		// A wall between the camera and the objects fades their tags.
		Assert.True(Run("doc.Objects.AddBox(Rhino.Geometry.Box(Rhino.Geometry.BoundingBox(-30,30,-10,60,32,30)))").ok);
		Assert.Contains("behind other geometry (faded, '*'): r1-r4", Call("view", new JsonObject { ["view"] = "back", ["tags"] = "on" }).text);
	}

	[Fact]
	public void Run_PythonAndCSharpReportOutputAndChanges()
	{
		var (ok, text) = Run(Boxes);
		Assert.True(ok, text);
		// The run reports the printed args['n'], then the Rhino objects it added. r1's centre is
		// (5, 2, 1.5).
		Assert.Contains("stdout:\n3", text);
		Assert.Contains("rhino delta +4:", text);
		Assert.Contains("+ r1 polysurface solid [Default] 10x4x3 block @(5,2,1.5)", text);

		(ok, text) = Run("var o = q(\"r1\")[0];\nConsole.WriteLine(handle(o) + \" \" + args.Length);\ndoc.Objects.Delete(o.Id, true);", "cs");
		Assert.True(ok, text);
		// The C# code finds r1 through q, prints its handle, then deletes it, so the delta shows
		// one object removed.
		Assert.Contains("r1 7", text); // args arrive as the JSON text {"n":3}
		Assert.Contains("rhino delta -1:", text);

		(ok, text) = Run("o = obb('r2')\nprint(o['shape'], o['L'])");
		// obb on r2 reports a block shape with length 10.
		Assert.Contains("block 10.0", text);
	}

	[Theory]
	[InlineData("py", "x = 1\ny = undefined_name + 1", 2, "NameError")]
	[InlineData("py", "def f(:\n  pass", 1, "SyntaxError")]
	[InlineData("cs", "int a = 1;\nint b = a + zz;", 2, "CS0103")]
	[InlineData("cs", "var l = new List<int>();\nConsole.WriteLine(l.Count);\nvar x = l[3];", 3, "ArgumentOutOfRangeException")]
	public void Run_ErrorsPointAtTheUsersLine(string lang, string code, int line, string error)
	{
		var (ok, text) = Run(code, lang);
		Assert.False(ok);
		Assert.Contains(error, text);
		// The error report must mark the user's failing line with ">", spaces, the line number and
		// "|". The theory checks this for Python runtime and syntax errors and for a C# compile
		// error and exception.
		Assert.Matches(new Regex($@"(?m)^>\s+{line}\| "), text);
	}

	[Fact]
	public void Patch_AppliesToTheLastCodeAndReportsBadFinds()
	{
		// A patch before any run has no code to apply to.
		Assert.Contains("no previous code", Call("run", new JsonObject { ["patch"] = new JsonArray(new JsonObject { ["find"] = "a", ["replace"] = "b" }) }).text);
		Assert.True(Run("n = 2\nprint(n * 10)\nprint(n * 10)").ok);
		// P builds a run request holding one find/replace patch.
		JsonObject P(string find, string rep) => new JsonObject { ["patch"] = new JsonArray(new JsonObject { ["find"] = find, ["replace"] = rep }) };
		// The patch changes n to 5 in the last run's code and runs it again, so both prints give
		// 50.
		var r = Call("run", P("n = 2", "n = 5"));
		Assert.Contains("stdout:\n50\n50", r.text);
		Assert.Contains("patched previous code", r.text);
		// The same line appears twice, so the find is not unique and is refused.
		Assert.Contains("occurs more than once", Call("run", P("print(n * 10)", "x")).text);
		var missing = Call("run", P("m = 7", "x")).text;
		Assert.Contains("find text not found", missing);
		// A missing find reports the closest line of the current code.
		Assert.Contains("closest line: 1| n = 5", missing);
		Assert.Contains("empty find", Call("run", P("", "x")).text);
		// Indentation differences are tolerated when the match is unique.
		Assert.Contains("stdout:\n7", Call("run", P("  n = 5", "n = 7\nprint(n)\nn = 0")).text);
	}

	[Fact]
	public void Undo_RevertsAddsChangesAndDeletes()
	{
		Assert.True(Run(Boxes).ok);
		// Moves r1 up 5, renames r2, deletes r3 and adds a point: one added, two changed, one
		// removed.
		var (ok, text) = Run("doc.Objects.Transform(h('r1').Id, Rhino.Geometry.Transform.Translation(0,0,5), True)\n"
			+ "a = h('r2').Attributes.Duplicate(); a.Name = 'moved'; doc.Objects.ModifyAttributes(h('r2').Id, a, True)\n"
			+ "doc.Objects.Delete(h('r3').Id, True)\n"
			+ "doc.Objects.AddPoint(Rhino.Geometry.Point3d(1,1,1))");
		Assert.True(ok, text);
		Assert.Contains("rhino delta +1 ~2 -1:", text);
		var list = Call("undo", new JsonObject { ["list"] = true }).text;
		Assert.Matches(@"c2 [\d:]+ run: .* rhino\(\+1 ~/-3\)", list);

		// Undoing the last checkpoint removes the added point and restores r1, r2 and r3 as they
		// were: r1 back at z 1.5, r2 without the new name, r3 present.
		Assert.Contains("c2: rhino: removed 1 added, restored 3", Call("undo", new JsonObject()).text);
		var now = Call("query", new JsonObject { ["filter"] = "type:brep" }).text;
		Assert.Contains("r1 polysurface solid [Default] 10x4x3 block @(5,2,1.5)", now);
		Assert.Contains("r2 polysurface solid [Default] 10x4x3", now);
		Assert.DoesNotContain("moved", now);
		Assert.Contains("r3 polysurface", now);

		// Undoing to c1 removes the four objects Boxes added, which leaves nothing more to undo.
		Assert.Contains("c1: rhino: removed 4 added", Call("undo", new JsonObject { ["checkpoint"] = "c1" }).text);
		Assert.Contains("0 objects", Call("query", new JsonObject()).text);
		Assert.Contains("nothing to undo", Call("undo", new JsonObject()).text);
		Assert.Contains("checkpoint 'c9' not found", Call("undo", new JsonObject { ["checkpoint"] = "c9" }).text);
		// A run that changes nothing leaves no checkpoint.
		Assert.True(Run("print(1)").ok);
		Assert.Equal("no checkpoints", Call("undo", new JsonObject { ["list"] = true }).text);
	}

	[Fact]
	public void Filter_ParsesEachTermAndRejectsBadOnes()
	{
		// Filter and Handles are called directly below rather than through Entry.Call, and
		// Entry.State is set to this test's state first.
		Entry.State = _state;
		Assert.True(Run(Boxes).ok);
		var doc = Rhino.RhinoDoc.ActiveDoc;
		string Names(string f) => string.Join(" ", Filter.Parse(f).Apply(doc).Select(o => Handles.Rh(o.Id)));

		// "all" parses to an empty filter, and an empty filter matches every visible object.
		Assert.True(Filter.Parse("all").IsEmpty);
		Assert.Equal("r1 r2 r3 r4", Names(""));
		Assert.Equal("r4", Names("layer:Walls"));
		Assert.Equal("r4", Names("layer:Walls::Inner"));
		Assert.Equal("r4", Names("type:curve"));
		Assert.Equal("r1 r2 r3", Names("type:solid"));
		Assert.Equal("r4", Names("name:be*"));
		Assert.Equal("r4", Names("beam"));
		// The box x 15–20, y −10–10, z 0–5 overlaps r2 at x 12–22 and the line, which runs through
		// it at y −5, z 3.
		Assert.Equal("r2 r4", Names("bbox:15,-10,0,20,10,5"));
		// inside needs the whole object within the box. Only r2, at x 12–22, y 0–4 and z 0–3, fits
		// x 11–23, y −1–5 and z −1–5.
		Assert.Equal("r2", Names("inside:11,-1,-1,23,5,5"));
		Assert.Equal("r1 r3", Names("r1 r3"));
		Assert.Equal("", Names("sel"));

		// A hidden object is left out unless the filter asks for hidden ones, which adds it back.
		doc.Objects.Hide(doc.Objects.First().Id, true);
		Assert.Equal("r2 r3 r4", Names(""));
		Assert.Equal("r1 r2 r3 r4", Names("hidden"));

		// A handle with no object is kept as a bad handle instead of raising.
		Assert.Equal(new[] { "r42" }, Filter.Parse("r42").BadHandles);
		Assert.Contains("unknown filter key 'foo'", Assert.Throws<ToolError>(() => Filter.Parse("foo:bar")).Message);
		Assert.Contains("bbox needs 6 numbers", Assert.Throws<ToolError>(() => Filter.Parse("bbox:1,2,3")).Message);
		Assert.Contains("cannot parse filter token", Assert.Throws<ToolError>(() => Filter.Parse("one two")).Message);
		Assert.Contains("no previous rhino view", Assert.Throws<ToolError>(() => Filter.Parse("cells:A1").Apply(doc)).Message);
	}

	[Fact]
	public void LabelPlacer_KeepsLabelsApartAndMarksHiddenOnes()
	{
		// At makes a label with one candidate spot at its anchor, marked hidden when asked.
		LabelItem At(string t, float x, float y, bool hidden = false) => new()
		{ Text = t, Anchor = new PointF(x, y), Color = Color.Black, Candidates = { new LabelCandidate { Pos = new PointF(x, y), Hidden = hidden } } };
		using var bmp = new Bitmap(400, 300);
		using var g = Graphics.FromImage(bmp);
		using var font = new Font("Segoe UI", 8.5f, FontStyle.Bold);

		// Two labels wanting one spot: the second moves away along the spiral.
		var roomy = new LabelPlacer(g, new RectangleF(0, 0, 400, 300), font);
		roomy.PlaceAndDraw(g, new[] { At("r1", 200, 150), At("r2", 200, 150), At("r3", 100, 100, hidden: true) });
		// r3's only spot is hidden, so it is still placed but also listed as behind.
		Assert.Equal(new[] { "r1", "r2", "r3" }, roomy.Placed);
		Assert.Equal(new[] { "r3" }, roomy.Behind);

		// No room beside the first label: the second is left out rather than drawn over it.
		var tight = new LabelPlacer(g, new RectangleF(180, 140, 40, 20), font);
		tight.PlaceAndDraw(g, new[] { At("r1", 200, 150), At("r2", 200, 150) });
		Assert.Equal(new[] { "r1" }, tight.Placed);
		Assert.Equal(new[] { "r2" }, tight.Unplaced);
	}
}
