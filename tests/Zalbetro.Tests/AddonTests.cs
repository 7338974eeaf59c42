/*
 * Tests the plug-in and the add-on end to end, with both loaded into the host runner of the test
 * process. AddonFixture starts the backend server, copies the shipped frontend and backend folders
 * next to the add-on, loads the two assemblies, and waits for the plug-in's first sync_knowledge
 * message. From then on each test sends a request through the backend with Ask and matches the
 * reply by msg_id. Anything that touches the Grasshopper canvas or the Rhino document is run
 * through Host.Current.OnUi. Every test opens a new document first, so a test does not see the
 * objects another test built.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Reflection;
using Backend;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using HostRunner;
using Newtonsoft.Json.Linq;
using Xunit;
using zalbetro;

namespace Zalbetro.Tests;

/// <summary>The backend stand-in on 127.0.0.1:58101 (the first address the add-on tries), then the plug-in and the
/// add-on loaded into the host runner of this process, as `HostRunner.exe zalbetro.rhino.dll zalbetro.gh.dll`
/// does: the plug-in's worker connects and answers what the backend sends.</summary>
public sealed class AddonFixture : IDisposable
{
	public readonly BackendServer Backend = new(58101);
	/// <summary>
	/// Filled by the backend's Received handler and emptied by Next on the test thread; the
	/// blocking collection lets Next wait for messages that have not arrived yet.
	/// </summary>
	readonly BlockingCollection<JObject> _inbox = new();
	/// <summary>
	/// The plug-in's first sync_knowledge message, kept for the load test to inspect.
	/// </summary>
	public readonly JObject Sync;

	public AddonFixture()
	{
		// xunit runs a shadow copy of each assembly: what ships next to the add-on goes next to that copy.
		var addonDir = Path.GetDirectoryName(typeof(ZalbetroConfig).Assembly.Location)!;
		// Each file in the frontend and backend folders under the test base directory is copied
		// into a folder of the same name beside the add-on assembly, overwriting older copies.
		foreach (var folder in new[] { "frontend", "backend" })
			foreach (var f in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder)))
			{
				var to = Path.Combine(Directory.CreateDirectory(Path.Combine(addonDir, folder)).FullName, Path.GetFileName(f));
				// When both paths are the same file, copying it onto itself is skipped.
				if (Path.GetFullPath(f) != to) File.Copy(f, to, true);
			}
		// Only text beginning with "{" is parsed as JSON; any other frame never reaches the inbox.
		Backend.Received += text => { if (text.StartsWith("{")) _inbox.Add(JObject.Parse(text)); };
		// The plug-in assembly is loaded before the add-on, in the same order as on the runner's
		// command line.
		Host.Current.Load(typeof(ZalbetroPlugin).Assembly.Location);
		Host.Current.Load(typeof(ZalbetroAssemblyPriority).Assembly.Location);
		// The constructor blocks until the worker has connected and synced; if nothing arrives
		// within 15 seconds, Next throws and the fixture fails.
		Sync = Next(m => (string?)m["type"] == "sync_knowledge");
	}

	/// <summary>The next message from the plug-in that matches, skipping others (pings).</summary>
	public JObject Next(Func<JObject, bool> match)
	{
		while (_inbox.TryTake(out var m, 15000)) if (match(m)) return m;
		// The timeout applies per wait, so each unmatched message restarts the 15 seconds.
		// Reaching this line means the inbox stayed empty for a whole wait.
		throw new TimeoutException("no message from the plug-in");
	}

	/// <summary>Sends a request and returns its reply ({msg_id, status, message}).</summary>
	public JObject Ask(string type, object? keys = null)
	{
		// The request is the type, then a space and the keys as JSON when there are any. Send
		// returns the sent message, whose msg_id identifies the reply.
		var sent = JObject.Parse(Backend.Send(type + (keys == null ? "" : " " + JObject.FromObject(keys))));
		return Next(m => (string?)m["msg_id"] == (string?)sent["msg_id"]);
	}

	/// <summary>A new empty document on the active canvas, as Grasshopper opens one.</summary>
	public GH_Document NewDocument() => Host.Current.OnUi(() =>
	{
		new Grasshopper.Plugin.GH_RhinoScriptInterface().LoadEditor();
		var doc = Instances.DocumentServer.AddNewDocument();
		Instances.ActiveCanvas.Document = doc;
		return doc;
	});

	public void Dispose()
	{
		// The plug-in's socket service is stopped first, then the server it was connected to.
		PluginWebSocketService.Stop();
		Backend.Dispose();
	}
}

[Collection("Engine")]   // shares the one Grasshopper canvas with the engine's tests, so never at the same time
public class AddonTests(AddonFixture fx) : IClassFixture<AddonFixture>
{
	/// <summary>
	/// One client serves every test, and the 20-second timeout bounds each blocking .Result call.
	/// </summary>
	static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
	/// <summary>
	/// N lines make a node from an alias and a component name, with a category and subcategory
	/// where given. C sets a node's values, and W wires one output to one input. Traced: slider s
	/// at 3 feeds input 0 of pt, so the point comes out as {3, 0, 0}.
	/// </summary>
	const string Shorthand = "N s|Number Slider\nC s|min=0,max=10,val=3\nN pt|Construct Point|Vector|Point\nN pan|Panel\nW s.o0>pt.i0\nW pt.o0>pan.i0";

	[Fact]
	public void PluginLoad_StartsSandboxServerAndWorker_WorkerStatusReachesPanel()
	{
		// Port 57101 is the plug-in's own sandbox server, which is separate from the backend's
		// 58101.
		Assert.Equal("{\"status\":\"running\"}", Http.GetStringAsync("http://127.0.0.1:57101/").Result);
		Assert.Equal(JTokenType.Array, fx.Sync["files"]!.Type);
		Assert.True(ZalbetroPanel.WorkerConnected);
	}

	[Fact]
	public void Commands_OpenThePanel()
	{
		Assert.True(Host.Current.Run("ZalbetroRhino"));
		Assert.True(Host.Current.Run("RhinoCopilot"));
	}

	[Fact]
	public void AddonLoad_StartsUiServer_AndHooksTheWidgetOnANewCanvas()
	{
		Assert.NotEqual(0, LocalUIServer.CurrentPort);
		var canvas = Host.Current.OnUi(() => new GH_Canvas());
		// The host's private CanvasCreated delegate is read by reflection and invoked, as happens
		// when Grasshopper creates a canvas.
		var created = (Delegate)typeof(Instances).GetField("CanvasCreated", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
		Host.Current.OnUi(() => created.DynamicInvoke(canvas));
		Assert.Same(canvas, ZalbetroAssemblyPriority.LastCanvas);
		Host.Current.OnUi(() => { canvas.Refresh(); return true; });   // the widget paints without error
	}

	[Fact]
	public void UiServer_ServesPageConfigGroupsFilesAnd404()
	{
		var doc = fx.NewDocument();
		Host.Current.OnUi(() => doc.AddObject(new GH_Group { NickName = "Inputs" }, false));
		string url = $"http://127.0.0.1:{LocalUIServer.CurrentPort}/";
		Assert.Contains("<script src=\"app.js\">", Http.GetStringAsync(url).Result);
		// config.js is requested with index.html as the referrer, as the page itself loads it.
		using var config = new HttpRequestMessage(HttpMethod.Get, url + "config.js") { Headers = { Referrer = new Uri(url + "index.html") } };
		Assert.Contains($"session_id: \"{ZalbetroConfig.Instance.SessionId}\"", Http.SendAsync(config).Result.Content.ReadAsStringAsync().Result);
		Assert.Equal("[\"Inputs\"]", Http.GetStringAsync(url + "api/groups").Result);
		// A query string after a file name still serves that file, with a JavaScript content type.
		using var js = Http.GetAsync(url + "app.js?t=1").Result;
		Assert.Equal("application/javascript", js.Content.Headers.ContentType!.MediaType);
		using var missing = Http.GetAsync(url + "missing.js").Result;
		Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
	}

	[Fact]
	public void Client_BuildsShorthand_ReadsCanvasBack_AndAnswersEveryType()
	{
		fx.NewDocument();
		var built = fx.Ask("build_shorthand", new { shorthand = Shorthand });
		Assert.Equal("success", (string?)built["status"]);
		// The reply's message is itself a JSON string, so it is parsed again. It holds one guid
		// for each of the three N lines.
		var spawned = (JArray)JObject.Parse((string)built["message"]!)["spawned_guids"]!;
		Assert.Equal(3, spawned.Count);

		var canvas = JArray.Parse((string)fx.Ask("investigate_canvas")["message"]!);
		// The canvas report lists the objects in the order the shorthand created them.
		Assert.Equal(new[] { "Number Slider", "Construct Point", "Panel" }, canvas.Select(o => (string)o["name"]!));
		var point = fx.Ask("get_port_data", new { guid = spawned[1], port_index = 0, is_input = false });
		Assert.Contains("{3, 0, 0}", (string)point["message"]!);

		var added = fx.Ask("add_component", new { type_name = "Expression", category = "Maths", subcategory = "Script" });
		Assert.Equal("success", (string?)added["status"]);
		// The reply is not checked here; the new input count is confirmed from the canvas report
		// below.
		fx.Ask("modify_variable_parameters", new { guid = added["message"], count = 4, is_input = true });
		var expression = JArray.Parse((string)fx.Ask("investigate_canvas")["message"]!).Single(o => (string)o["id"]! == (string)added["message"]!);
		Assert.Equal(4, ((JArray)expression["inputs"]!).Count);

		// The reply carries everything the script printed, including its trailing newline.
		Assert.Equal("3\n", (string?)fx.Ask("execute_python", new { code = "print(1+2)" })["message"]);
		var unknown = fx.Ask("no_such_type");
		Assert.Equal("error", (string?)unknown["status"]);
		Assert.Equal("Unknown request type: no_such_type", (string?)unknown["message"]);
	}

	[Fact]
	public void RefGeom_AnswersTheReferencedRhinoObject()
	{
		var doc = fx.NewDocument();
		// Adding to the Rhino document happens on the UI thread, like every other document change
		// here.
		var id = Host.Current.OnUi(() => Rhino.RhinoDoc.ActiveDoc.Objects.AddPoint(new Rhino.Geometry.Point3d(1, 2, 3)));
		var param = new Grasshopper.Kernel.Parameters.Param_Point();
		Host.Current.OnUi(() =>
		{
			// The parameter's persistent data is a reference to that Rhino object, so get_ref_geom
			// must answer the object's own guid.
			param.SetPersistentData(GH_Convert.ObjRefToGeometry(new Rhino.DocObjects.ObjRef(Rhino.RhinoDoc.ActiveDoc, id)));
			doc.AddObject(param, false);
			doc.NewSolution(false);
			return true;
		});
		var refs = JArray.Parse((string)fx.Ask("get_ref_geom", new { guid = param.InstanceGuid })["message"]!);
		Assert.Equal(id, (Guid)refs.Single()["guid"]!);
	}

	[Fact]
	public void ExecuteCSharp_RunsTheCodeInTheRhinoDocument()
	{
		var reply = fx.Ask("execute_csharp", new { code = "using Rhino;\nRhinoDoc.ActiveDoc.Objects.AddPoint(new Rhino.Geometry.Point3d(7, 8, 9));" });
		Assert.Equal("C# OK", (string?)reply["message"]);
		Assert.Contains(Host.Current.OnUi(() => Rhino.RhinoDoc.ActiveDoc.Objects.ToList()), o => o.Geometry.GetBoundingBox(true).Min.Z == 9);
		var failed = fx.Ask("execute_csharp", new { code = "undefinedThing();" });
		Assert.Equal("error", (string?)failed["status"]);
		Assert.Contains("undefinedThing", (string?)failed["message"]);
	}

	[Fact]
	public void Dispatch_AnswersFailuresWithTheirErrors()
	{
		fx.NewDocument();
		var missing = fx.Ask("add_component", new { type_name = "No Such Component" });
		Assert.Equal("Component 'No Such Component' not found.", (string?)missing["message"]);
		Assert.Equal("error", (string?)missing["status"]);
		var grips = fx.Ask("modify_grips", new { guid = Guid.NewGuid(), i = 2 });
		Assert.Equal("Component not found or is not a valid component.", (string?)grips["message"]);
		// A relative path that climbs out of the knowledge folder is refused before anything is
		// read.
		var outside = fx.Ask("read_knowledge", new { path = "../config.json" });
		Assert.Equal("Path must stay inside the knowledge folder.", (string?)outside["message"]);
	}

	[Fact]
	public void Shorthand_UnknownNodeRollsBackTheBuild_AndMissingTextIsFatal()
	{
		var doc = fx.NewDocument();
		var failed = fx.Ask("build_shorthand", new { shorthand = "N s|Number Slider\nN x|No Such Thing|Maths|Script\nW s.o0>x.i0" });
		Assert.Equal("error", (string?)failed["status"]);
		var body = JObject.Parse((string)failed["message"]!);
		Assert.Equal("build_failed", (string?)body["status"]);
		Assert.Equal("NodeCreationError", (string?)body["errors"]![0]!["type"]);
		Assert.Equal("x", (string?)body["errors"]![0]!["node"]);
		// The slider built before the failing node is removed again, so the document is left
		// empty.
		Assert.Equal(0, Host.Current.OnUi(() => doc.ObjectCount));

		// A build_shorthand request with no shorthand key answers a Fatal error instead of a node
		// error.
		var fatal = JObject.Parse((string)fx.Ask("build_shorthand")["message"]!);
		Assert.Equal("Fatal", (string?)fatal["errors"]![0]!["type"]);
	}

	[Fact]
	public void Shorthand_WiresOntoAnObjectAlreadyOnTheCanvas()
	{
		var doc = fx.NewDocument();
		var pt = (string)JObject.Parse((string)fx.Ask("build_shorthand", new { shorthand = "N pt|Construct Point|Vector|Point" })["message"]!)["spawned_guids"]![0]!;
		// Naming the existing object's guid as the node alias makes the wire land on that object
		// instead of a new one. Here the slider goes to input 1.
		var onto = fx.Ask("build_shorthand", new { shorthand = $"N s|Number Slider\nN {pt}|Construct Point|Vector|Point\nW s.o0>{pt}.i1" });
		Assert.Equal("success", (string?)onto["status"]);
		Assert.Equal(1, Host.Current.OnUi(() => ((IGH_Component)doc.FindObject(new Guid(pt), false)).Params.Input[1].SourceCount));
	}

	[Fact]
	public void ExamineCanvas_AnswersJson_WhateverTheNicknames()
	{
		var doc = fx.NewDocument();
		fx.Ask("build_shorthand", new { shorthand = "N e|Number|Params|Primitive\nN q|Construct Point|Vector|Point\nW e.o0>q.i0" });
		// Construct Point is the only IGH_Component, because Number is a parameter. Its nickname
		// holds a backslash and quotes, and the report must still parse as JSON.
		Host.Current.OnUi(() => { doc.Objects.OfType<IGH_Component>().Single().NickName = "C:\\pts \"q\""; doc.NewSolution(false); return true; });
		var report = JObject.Parse((string)fx.Ask("examine_canvas")["message"]!);
		Assert.Equal("Warning on 'Construct Point' (C:\\pts \"q\"): Input parameter X failed to collect data", (string?)report["detailed_messages"]![0]);
	}

	[Fact]
	public void Shorthand_ReadsAndWritesNumbersWithADecimalPoint_UnderADecimalCommaCulture()
	{
		var doc = fx.NewDocument();
		// The culture is read and changed on the UI thread, where the builds run, and is restored
		// in the finally block.
		var culture = Host.Current.OnUi(() => Thread.CurrentThread.CurrentCulture);
		Host.Current.OnUi(() => Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE"));
		try
		{
			var guids = JObject.Parse((string)fx.Ask("build_shorthand", new { shorthand = "N s|Number Slider\nC s|min=0,max=10,val=2.5,d=1\nN n|Number|Params|Primitive\nC n|val=0.5" })["message"]!)["spawned_guids"];
			var text = (string)fx.Ask("reverse_engineer", new { guids })["message"]!;
			Assert.Contains("| val=2.5, min=0, max=10, d=1", text);
			Assert.Contains("| val=0.5", text);
			fx.Ask("build_shorthand", new { shorthand = "N h|Number Slider\nC h|min=0,max=10" });
			Assert.Equal(0.5m, Host.Current.OnUi(() => doc.Objects.OfType<GH_NumberSlider>().Single(o => o.NickName == "h").CurrentValue));
		}
		finally { Host.Current.OnUi(() => Thread.CurrentThread.CurrentCulture = culture); }
	}

	[Fact]
	public void Config_SavesAndLoads_KeepingOtherKeys()
	{
		var cfg = ZalbetroConfig.Instance;
		var file = Path.Combine(Path.GetDirectoryName(typeof(ZalbetroConfig).Assembly.Location)!, "config.json");
		var before = File.Exists(file) ? File.ReadAllText(file) : null;
		var (email, password) = (cfg.Email, cfg.Password);
		try
		{
			// The file is seeded with a key the config does not own, so Save must keep it while
			// adding its own keys.
			File.WriteAllText(file, "{\"theme\":\"dark\"}");
			cfg.Email = "ana@example.com";
			cfg.Password = "pw 1";
			cfg.Save();
			var saved = JObject.Parse(File.ReadAllText(file));
			Assert.Equal("dark", (string?)saved["theme"]);
			Assert.Equal("ana@example.com", (string?)saved["email"]);
			cfg.Email = cfg.Password = "";
			cfg.Load();
			Assert.Equal(("ana@example.com", "pw 1"), (cfg.Email, cfg.Password));
			Assert.Equal("http://127.0.0.1:58101", cfg.BackendUrl);   // backend/backend_config.json next to the add-on
		}
		finally
		{
			// The file is restored exactly, or deleted if it did not exist, and the in-memory
			// credentials are put back.
			if (before == null) File.Delete(file); else File.WriteAllText(file, before);
			(cfg.Email, cfg.Password) = (email, password);
		}
	}

	[Fact]
	public void Config_ServerUrlFollowsTheBackendScheme()
	{
		var cfg = ZalbetroConfig.Instance;
		var (backend, email) = (cfg.BackendUrl, cfg.Email);
		try
		{
			cfg.Email = "a b@c";
			// The email "a b@c" is percent-encoded, with the space as %20 and the at sign as %40.
			// It is sent as both username and email, followed by an empty password.
			string query = $"?session_id={cfg.SessionId}&username=a%20b%40c&email=a%20b%40c&password=";
			cfg.BackendUrl = "https://api.example/";
			// An https backend gives a wss address, and the backend's trailing slash is not
			// doubled before /ws/plugin.
			Assert.StartsWith("wss://api.example/ws/plugin" + query, cfg.ServerUrl);
			cfg.BackendUrl = "http://127.0.0.1:9000";
			Assert.StartsWith("ws://127.0.0.1:9000/ws/plugin?", cfg.ServerUrl);
			// A scheme other than http or https falls back to the local backend on port 58101.
			cfg.BackendUrl = "ftp://elsewhere";
			Assert.StartsWith("ws://127.0.0.1:58101/ws/plugin?", cfg.ServerUrl);
		}
		finally { (cfg.BackendUrl, cfg.Email) = (backend, email); }
	}
}
