/*
 * Tests the add-on's script components and migration inside an in-memory Grasshopper document,
 * with no canvas. Each script test follows the same order: Doc adds the component and wires number
 * sliders into it, SetCode stores code and rebuilds the ports from it, NewSolution solves, and Out
 * reads the first value of a named output. The migration tests add a legacy script component, a
 * panel and a MigrationComponent to one document, then call PerformMigration and check the
 * component that replaces the legacy one. The console tests copy the built assemblies into a
 * scratch folder, run an executable under mono there and check what it prints.
 */
using System.Diagnostics;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Xunit;
using Zalbetro.code;
using Zalbetro.code.Migration;

namespace Zalbetro.Tests;

/// <summary>The Zalbetro add-on as the host joins it: its components added to a document, wired from sliders and
/// solved; the Migrate component's run; the two console programs started as stubs/consoles.sh starts them.</summary>
[Collection("Engine")]
public class CodeTests
{
	/// <summary>
	/// A RunScript with two double inputs and one ref output, a. The Print call gives the tests
	/// text to find in the "out" output. With sliders at 3 and 4, a is 12 and "out" holds "product
	/// 12".
	/// </summary>
	const string CsCode = @"using System;
public class Script_Instance : GH_ScriptInstance
{
    private void RunScript(double x, double y, ref object a)
    {
        a = x * y;
        Print(""product "" + a);
    }
}";

	/// <summary>A new document holding the component, with a slider wired into each of its first inputs.</summary>
	static GH_Document Doc(IGH_Component comp, params double[] values)
	{
		// Every slider goes into the same document as the component, so one NewSolution solves the
		// whole chain.
		var doc = new GH_Document();
		doc.AddObject(comp, false);
		for (int i = 0; i < values.Length; i++)
		{
			var s = new GH_NumberSlider();
			// Maximum is raised to 100 before the value is set, so test values up to 100 fall
			// inside the slider's range.
			s.Slider.Maximum = 100;
			s.SetSliderValue((decimal)values[i]);
			doc.AddObject(s, false);
			// Slider i feeds input i, so there can be no more values than the component has
			// inputs; an extra value fails on the index.
			comp.Params.Input[i].AddSource(s);
		}
		return doc;
	}

	static object? Out(IGH_Component comp, string name)
	{
		// First throws when no output has that name. AllData(true) skips nulls, and FirstOrDefault
		// makes an empty output come back as null, which is what the assertions after a failed
		// compile rely on.
		var goo = comp.Params.Output.First(p => p.Name == name).VolatileData.AllData(true).FirstOrDefault();
		// ScriptVariable unwraps the goo into the plain value the assertions compare, such as a
		// double.
		return goo?.ScriptVariable();
	}

	static void SetCode(ICustomScriptComponent comp, string code)
	{
		// The order matters: the code is stored first, the ports are then rebuilt from its
		// signature, and visibility is applied to the ports that now exist.
		comp.Config.Code = code;
		comp.SyncParamsFromCode();
		comp.ApplyVisibility();
	}

	[Fact]
	public void CSharp_ComputesFromWiredSlidersAndPrints_CompileErrorIsARuntimeMessage()
	{
		var comp = new CustomCSharpComponent();
		var doc = Doc(comp, 3, 4);
		SetCode(comp, CsCode);
		doc.NewSolution(false);
		Assert.Equal(12.0, Out(comp, "a"));
		Assert.Contains("product 12", (string)Out(comp, "out")!);

		// Removing the right operand makes a syntax error, CS1525. It must appear as an Error
		// runtime message prefixed "C# ", and a must stay empty rather than keep the 12 from the
		// earlier run.
		SetCode(comp, CsCode.Replace("a = x * y;", "a = x * ;"));
		doc.NewSolution(false);
		Assert.Contains(comp.RuntimeMessages(GH_RuntimeMessageLevel.Error), m => m.StartsWith("C# ") && m.Contains("error CS1525"));
		Assert.Null(Out(comp, "a"));
	}

	[Fact]
	public void CSharp_SyncsParametersFromRunScriptSignature()
	{
		var comp = new CustomCSharpComponent();
		new GH_Document().AddObject(comp, false);
		// The new signature has two plain parameters, which become inputs, and one ref and one out
		// parameter, which become outputs. The console output "out" stays first among the outputs,
		// ahead of sum and count.
		SetCode(comp, CsCode.Replace("double x, double y, ref object a", "List<double> pts, int n, ref object sum, out object count"));
		Assert.Equal(new[] { "pts", "n" }, comp.Params.Input.Select(p => p.Name));
		Assert.Equal(new[] { "out", "sum", "count" }, comp.Params.Output.Select(p => p.Name));
		Assert.Equal(new[] { "pts", "n" }, comp.Config.VisibleInputs);
	}

	[Fact]
	public void CSharp_CompilesOnceForUnchangedCode_AndAgainWhenTheCodeChanges()
	{
		var comp = new CustomCSharpComponent();
		var doc = Doc(comp, 2, 5);
		SetCode(comp, CsCode);
		// The private compiled-code field is read by reflection. Comparing its object across
		// solutions shows whether the code was compiled again.
		var field = typeof(CustomCSharpComponent).GetField("_compiledCode", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
		doc.NewSolution(false);
		var first = field.GetValue(comp);
		// NewSolution(true) forces every object to recompute, yet the compiled object must be the
		// same instance while the code is unchanged.
		doc.NewSolution(true);
		Assert.Same(first, field.GetValue(comp));

		// Changing the code must replace the compiled object. With sliders at 2 and 5, x + y gives
		// 7.
		SetCode(comp, CsCode.Replace("x * y", "x + y"));
		doc.NewSolution(false);
		Assert.NotSame(first, field.GetValue(comp));
		Assert.Equal(7.0, Out(comp, "a"));
	}

	[Fact]
	public void CSharp_CodeWithoutScriptInstanceRunsAsItIs_NotTheEarlierScript()
	{
		var comp = new CustomCSharpComponent();
		var doc = Doc(comp, 3, 4);
		SetCode(comp, CsCode);
		doc.NewSolution(false);
		// Code with no Script_Instance class runs as written. Its console text, "plain 3", lands
		// in "out", and a is null, so nothing from the earlier script is left behind.
		SetCode(comp, "System.Console.WriteLine(\"plain \" + (1 + 2));");
		doc.NewSolution(false);
		Assert.Contains("plain 3", (string)Out(comp, "out")!);
		Assert.Null(Out(comp, "a"));
	}

	[Fact]
	public void CSharp_RunsWithTheConsoleOutputRemoved()
	{
		var comp = new CustomCSharpComponent();
		var doc = Doc(comp, 3, 4);
		SetCode(comp, CsCode);
		// The "out" console output is unregistered and the parameters are maintained again. The
		// script must still run with no error, and a is still 12.
		comp.Params.UnregisterOutputParameter(comp.Params.Output[0]);
		comp.VariableParameterMaintenance();
		doc.NewSolution(true);
		Assert.Empty(comp.RuntimeMessages(GH_RuntimeMessageLevel.Error));
		Assert.Equal(12.0, Out(comp, "a"));
	}

	/// <summary>The component's face as its attributes draw it on the canvas, in that icon display mode.</summary>
	static byte[] Face(CustomCSharpComponent comp, GH_IconDisplayMode mode)
	{
		// The display mode is set before CreateAttributes so the new attributes lay out for that
		// mode. The pivot puts the face inside the 200×120 bitmap.
		comp.IconDisplayMode = mode;
		comp.CreateAttributes();
		comp.Attributes.Pivot = new System.Drawing.PointF(100, 20);
		comp.Attributes.PerformLayout();
		using var bmp = new System.Drawing.Bitmap(200, 120);
		using (var g = System.Drawing.Graphics.FromImage(bmp))
			comp.Attributes.GetType().GetMethod("Render", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
				.Invoke(comp.Attributes, new object?[] { null, g, Grasshopper.GUI.Canvas.GH_CanvasChannel.Objects });
		using var ms = new MemoryStream();
		// Saving as BMP turns each face into bytes, so two faces can be compared byte for byte.
		bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
		return ms.ToArray();
	}

	/// <summary>A .C# component without an icon, which always shows its name.</summary>
	class IconlessCSharp : CustomCSharpComponent { protected override System.Drawing.Bitmap Icon => null!; }

	[Fact]
	public void CSharp_IconModeDrawsTheIcon_NameModeTheName()
	{
		// An iconless component in icon mode draws its name. Its face must differ from the normal
		// icon face and match the normal component's face in name mode.
		var name = Face(new IconlessCSharp(), GH_IconDisplayMode.icon);
		Assert.NotEqual(name, Face(new CustomCSharpComponent(), GH_IconDisplayMode.icon));
		Assert.Equal(name, Face(new CustomCSharpComponent(), GH_IconDisplayMode.name));
	}

	[Fact]
	public void Python_ClassMyComponentIsCalledWithWiredInputs()
	{
		var comp = new CustomPythonComponent();
		var doc = Doc(comp, 3, 4);
		// Sliders 3 and 4 reach the MyComponent class's RunScript as x and y. It prints "sum 7"
		// into "out" and returns a, which becomes the a output, 7.0.
		SetCode(comp, "class MyComponent:\n    def RunScript(self, x, y):\n        Print('sum %s' % (x + y))\n        a = x + y\n        return a\n");
		doc.NewSolution(false);
		Assert.Equal(7.0, Out(comp, "a"));
		Assert.Contains("sum 7", (string)Out(comp, "out")!);
	}

	[Fact]
	public void Python_PlainScriptReadsInputsAndSetsOutputs_ErrorIsARuntimeMessage()
	{
		var comp = new CustomPythonComponent();
		var doc = Doc(comp, 6, 2);
		// A plain script sees its inputs as variables and sets outputs by assigning them: 6 / 2
		// gives a = 3.0, and print text goes to "out".
		SetCode(comp, "a = x / y\nprint('done')\n");
		doc.NewSolution(false);
		Assert.Equal(3.0, Out(comp, "a"));
		Assert.Contains("done", (string)Out(comp, "out")!);

		// Dividing by zero raises an error in the script, which must surface as an Error runtime
		// message.
		SetCode(comp, "a = x / 0\n");
		doc.NewSolution(false);
		Assert.NotEmpty(comp.RuntimeMessages(GH_RuntimeMessageLevel.Error));
	}

	[Fact]
	public void Python_SyncsParametersFromRunScriptAndReturn()
	{
		var comp = new CustomPythonComponent();
		new GH_Document().AddObject(comp, false);
		// Inputs come from RunScript's parameters after self. Output names come from the names in
		// the return statement and follow "out".
		SetCode(comp, "class MyComponent:\n    def RunScript(self, pts, n):\n        return total, count\n");
		Assert.Equal(new[] { "pts", "n" }, comp.Params.Input.Select(p => p.Name));
		Assert.Equal(new[] { "out", "total", "count" }, comp.Params.Output.Select(p => p.Name));
	}

	[Fact]
	public void Migrate_CSharp_ReplacesMigrateComponentWithScriptHoldingLegacyCodeHintsAndWires()
	{
		// A legacy C# script component with code in CodeInput. Sliders 9 and 4 feed x and y, and
		// its output 1, A, feeds a panel.
		var legacy = new ScriptComponents.Component_CSNET_Script { CodeInput = "A = x - y;" };
		var doc = Doc(legacy, 9, 4);
		var panel = new GH_Panel();
		doc.AddObject(panel, false);
		panel.AddSource(legacy.Params.Output[1]);
		var migrate = new MigrationComponent();
		doc.AddObject(migrate, false);
		legacy.Attributes.Selected = true;

		// The legacy component is selected before this call, and "C# Current" names the kind of
		// component to make.
		MigrationLogicCSharp.PerformMigration(doc, migrate, "C# Current");

		var made = doc.Objects.OfType<CustomCSharpComponent>().Single();
		Assert.DoesNotContain(migrate, doc.Objects);
		// The legacy body is wrapped in a RunScript whose signature is built from the legacy
		// ports: x and y as double, and A as a ref object.
		Assert.Contains("private void RunScript(double x, double y, ref object A)\n    {\n        A = x - y;", made.Config.Code);
		// The type hint object itself is carried over, not a copy of it.
		Assert.Same(((Grasshopper.Kernel.Parameters.Param_ScriptVariable)legacy.Params.Input[0]).TypeHint, ((Grasshopper.Kernel.Parameters.Param_ScriptVariable)made.Params.Input[0]).TypeHint);
		Assert.Equal(new[] { "out", "A" }, made.Params.Output.Select(p => p.Name));
		// Each new input keeps the same slider source as the matching legacy input.
		Assert.Equal(legacy.Params.Input.Select(p => p.Sources.Single()), made.Params.Input.Select(p => p.Sources.Single()));
		// The panel is rewired from the legacy A output to the new A output, and loses the old
		// wire.
		Assert.Contains(made.Params.Output[1], panel.Sources);
		Assert.DoesNotContain(legacy.Params.Output[1], panel.Sources);
		doc.NewSolution(false);
		// Solving the migrated component gives 9 − 4 = 5.
		Assert.Equal(5.0, Out(made, "A"));
	}

	[Fact]
	public void Migrate_CSharp_KeepsAnOutputNamedA()
	{
		var legacy = new ScriptComponents.Component_CSNET_Script { CodeInput = "a = x - y;" };
		// The output's nickname is changed to lowercase a to match the code. The migrated
		// component must keep that name and still give 9 − 4 = 5.
		legacy.Params.Output[1].NickName = "a";
		var doc = Doc(legacy, 9, 4);
		var migrate = new MigrationComponent();
		doc.AddObject(migrate, false);
		legacy.Attributes.Selected = true;

		MigrationLogicCSharp.PerformMigration(doc, migrate, "C# Current");

		var made = doc.Objects.OfType<CustomCSharpComponent>().Single();
		doc.NewSolution(false);
		Assert.Equal(5.0, Out(made, "a"));
	}

	/// <summary>A legacy Python script component as Migrate finds it: code in CodeInput, x wired.</summary>
	public class LegacyPythonScript : GH_Component
	{
		/// <summary>
		/// Has one optional script-variable input, x, and outputs "out" and a name with a subscript
		/// character, which the migration renames to b_1.
		/// </summary>
		public LegacyPythonScript() : base("Python Script", "Py", "legacy", "Maths", "Script") { }
		public string CodeInput { get; set; } = "";
		public override Guid ComponentGuid => new("0d1b9e2c-4f3a-4c5e-8a7b-6e5d4c3b2a19");
		protected override void RegisterInputParams(GH_InputParamManager p) => p.AddParameter(new Grasshopper.Kernel.Parameters.Param_ScriptVariable { Name = "x", NickName = "x", Optional = true });
		protected override void RegisterOutputParams(GH_OutputParamManager p) { p.AddGenericParameter("out", "out", "", GH_ParamAccess.item); p.AddGenericParameter("b₁", "b₁", "", GH_ParamAccess.item); }
		protected override void SolveInstance(IGH_DataAccess DA) { }
	}

	[Fact]
	public void Migrate_Python_FindsCodeWrapsItIntoMyComponentAndWires()
	{
		var legacy = new LegacyPythonScript { CodeInput = "b_1 = x * 2\n" };
		var doc = Doc(legacy, 8);
		var panel = new GH_Panel();
		doc.AddObject(panel, false);
		panel.AddSource(legacy.Params.Output[1]);
		var migrate = new MigrationComponent();
		doc.AddObject(migrate, false);
		legacy.Attributes.Selected = true;

		MigrationLogicPython.PerformMigration(doc, migrate, "Python 3");

		var made = doc.Objects.OfType<CustomPythonComponent>().Single();
		// The legacy code becomes the body of MyComponent.RunScript, with one parameter per legacy
		// input.
		Assert.StartsWith("class MyComponent:\n    def RunScript(self, x):\n        b_1 = x * 2", made.Config.Code);
		Assert.Equal(new[] { "out", "b_1" }, made.Params.Output.Select(p => p.Name));
		Assert.Same(made.Params.Output[1], panel.Sources.Single());
		doc.NewSolution(false);
		// The panel is moved to the renamed b_1 output. The slider value 8 gives 8 × 2 = 16.
		Assert.Equal(16.0, Out(made, "b_1"));
	}

	/// <summary>Runs a console program as stubs/consoles.sh does: the stand-ins copied under the host's Windows
	/// paths (one file name each on Linux) into a scratch folder that is the working folder.</summary>
	static string RunConsole(string exe, params (string from, string to)[] files)
	{
		// The build folder is the parent of the test assembly's folder, where the program
		// executables and host assemblies sit side by side.
		var build = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
		var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zb-code-" + Guid.NewGuid().ToString("N"))).FullName;
		try
		{
			// Every assembly in the build folder is copied next to the executable, so it can load
			// them from its working folder.
			foreach (var f in Directory.GetFiles(build, "*.dll").Append(Path.Combine(build, exe)))
				File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
			foreach (var (from, to) in files)
			{
				// The folder for each target path is created first. For targets that mix
				// separators, this is a folder named by the backslash part, and the file goes
				// inside it.
				Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, to))!);
				File.Copy(Path.Combine(build, from), Path.Combine(dir, to));
			}
			// Standard output is redirected so the printed text can be returned. ReadToEnd runs
			// before WaitForExit, so the child cannot block on a full output pipe.
			var p = Process.Start(new ProcessStartInfo("mono", exe) { WorkingDirectory = dir, RedirectStandardOutput = true, UseShellExecute = false })!;
			var text = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			return text;
		}
		finally { Directory.Delete(dir, true); }
	}

	[Fact]
	public void Program_PrintsParamScriptVariableProperties()
	{
		// The three host assemblies are placed under their Windows install paths for
		// Zalbetro.Program.exe.
		var text = RunConsole("Zalbetro.Program.exe",
			("Grasshopper.dll", @"C:\Program Files\Rhino 8\Plug-ins\Grasshopper\Grasshopper.dll"),
			("GH_IO.dll", @"C:\Program Files\Rhino 8\Plug-ins\Grasshopper\GH_IO.dll"),
			("RhinoCommon.dll", @"C:\Program Files\Rhino 8\System\RhinoCommon.dll"));
		// The program prints the full type name first, then its properties indented with their
		// types, including TypeHint.
		Assert.StartsWith("Grasshopper.Kernel.Parameters.Param_ScriptVariable", text);
		Assert.Contains("  TypeHint (IGH_TypeHint)", text);
	}

	[Fact]
	public void Inspector_PrintsLegacyComponentArchiveWithMarkerCode()
	{
		var gh = @"C:\Program Files\Rhino 8\Plug-ins\Grasshopper";
		// The Inspector also needs ScriptComponents.dll from the Components subfolder, and it uses
		// '/' before each file name.
		var text = RunConsole("Zalbetro.Inspector.exe",
			("Grasshopper.dll", gh + "/Grasshopper.dll"), ("GH_IO.dll", gh + "/GH_IO.dll"),
			("ScriptComponents.dll", gh + "/Components/ScriptComponents.dll"));
		Assert.StartsWith("C# Script XML:", text);
		// The printed archive must carry the legacy component's CodeInput item holding the text
		// MY_CS_CODE.
		Assert.Contains("<item name=\"CodeInput\" type=\"gh_string\">MY_CS_CODE</item>", text);
	}
}
