/*
 * Reads, rewrites and reshapes script components in a Grasshopper document by finding their source
 * and type-hint members by name through reflection. Lang classifies a component from its type
 * name, and GetCode and SetCode each try a method first and then property routes. SetCodeSmart
 * parses a C# RunScript signature into port declarations, rebuilds inputs and outputs from them,
 * applies type hints and then writes the code. Mirror copies a component's code to a file in a
 * scripts folder next to the document, and Numbered prefixes code lines with 1-based numbers.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Zalbetro.Engine.Gh.Shorthand;

namespace Zalbetro.Engine.Gh;

public static class Scripts {
  /// <summary>
  /// Every reflection lookup in this class uses these flags, so private instance members are found
  /// as well as public ones.
  /// </summary>
  const BindingFlags InstanceMembers = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy;

  /// <summary>
  /// Maps common type spellings to the names passed to the hint selector, ignoring case, so "int32"
  /// becomes "int". Names not listed here are passed on unchanged.
  /// </summary>
  static readonly Dictionary<string, string> HintAlias = new(StringComparer.OrdinalIgnoreCase) {
    ["Int32"] = "int", ["Integer"] = "int", ["Double"] = "double", ["Number"] = "double", ["float"] = "double",
    ["Boolean"] = "bool", ["String"] = "string", ["str"] = "string", ["Point"] = "Point3d", ["Vector"] = "Vector3d",
    ["Rectangle"] = "Rectangle3d", ["object"] = "No Type Hint", ["Any"] = "No Type Hint", ["var"] = "No Type Hint",
    ["dynamic"] = "No Type Hint", ["NurbsCurve"] = "Curve", ["PolylineCurve"] = "Curve", ["LineCurve"] = "Curve",
    ["ArcCurve"] = "Curve", ["Color"] = "Color",
  };

  // ---------- detect / read / write ----------
  public static bool IsScript(IGH_DocumentObject o) {
    return o is IGH_Component c && Lang(c) != null;
  }

  public static string? Lang(IGH_Component c) {
    // The checks run in order, so any type name containing "Python3" is "py" before the IronPython
    // tests are tried. A fixed component GUID is the last way to recognise C#, and null means the
    // component is not a script.
    string t = c.GetType().Name;
    if (t.Contains("Python3")) return "py";
    if (t.Contains("IronPython") || t.Contains("ZuiPython") || t.Contains("PythonComponent")) return "ipy";
    if (t.Contains("CSharp") || (t.Contains("ScriptComponent") && c.Name.Contains("C#"))) return "cs";
    if (c.ComponentGuid == new Guid("b6ba1144-02d6-4a2d-b53c-ec62e290eeb7")) return "cs";
    return null;
  }

  public static string GetCode(IGH_Component c) {
    // C#: TryGetSource(out string).
    MethodInfo? m = c.GetType().GetMethod("TryGetSource", InstanceMembers);
    if (m != null) {
      // The one-element array receives the out parameter, so after Invoke a[0] holds the source.
      // This result is used only when the method returns true; otherwise the property route is
      // tried.
      object?[] a = { null };
      // CRLF is turned into LF so that Numbered, which splits on '\n' only, sees clean lines.
      if ((bool)m.Invoke(c, a)!) return ((string?)a[0] ?? "").Replace("\r\n", "\n");
    }
    // fallback: Code or ScriptSource
    PropertyInfo? prop = c.GetType().GetProperty("Code", InstanceMembers) ?? c.GetType().GetProperty("ScriptSource", InstanceMembers);
    // Code takes precedence over ScriptSource. A string value is returned directly, and any other
    // object is asked for its ScriptCode.
    object? src = prop?.GetValue(c);
    if (src is string s) return s.Replace("\r\n", "\n");
    if (src != null) {
      var p = src.GetType().GetProperty("ScriptCode");
      if (p != null) return ((string?)p.GetValue(src) ?? "").Replace("\r\n", "\n");
    }
    throw new ToolError($"cannot read code of {c.Name}");
  }

  public static void SetCode(IGH_Component c, string code) {
    // Follows the same order as GetCode: SetSource(string), then a writable Code property, then
    // ScriptSource.ScriptCode. It throws only when all three are missing.
    MethodInfo? m = c.GetType().GetMethod("SetSource", InstanceMembers, null, new[] { typeof(string) }, null);
    if (m != null) { m.Invoke(c, new object[] { code }); }
    else {
      var p = c.GetType().GetProperty("Code", InstanceMembers);
      if (p != null && p.CanWrite) p.SetValue(c, code);
      else {
        object? src = c.GetType().GetProperty("ScriptSource", InstanceMembers)?.GetValue(c);
        var sp = src?.GetType().GetProperty("ScriptCode");
        if (sp == null) throw new ToolError($"cannot set code on {c.Name}");
        sp.SetValue(src, code);
      }
    }
    // Marks the component as stale without asking for an immediate recompute.
    c.ExpireSolution(false);
  }

  // Python/IronPython components: rebuild parameters from the script so they exist before values are injected.
  public static bool ParamsFromScript(IGH_Component c) {
    // Returns false when there is no parameterless method or when it throws. OnParametersChanged
    // runs only after a successful rebuild.
    MethodInfo? m = c.GetType().GetMethod("SetParametersFromScript", InstanceMembers, null, Type.EmptyTypes, null);
    if (m == null) return false;
    try {
      m.Invoke(c, null);
      c.Params.OnParametersChanged();
      return true;
    } catch {
      return false;
    }
  }

  // ---------- ports ----------
  static bool IsStdOut(IGH_Param p) => p.Name == "out" || p.NickName == "out";

  public static void SetInputs(IGH_Component c, List<PortOp> decl) {
    if (c is not IGH_VariableParameterComponent vp) throw new ToolError($"{c.Name} inputs cannot be changed");
    // Runs in two passes. The first pass unregisters every input whose nickname is not declared.
    // The second pass reuses each declared port by nickname or creates it, and applies access and
    // hint to both kinds.
    var keep = decl.Select(d => d.Port).ToList();
    foreach (var p in c.Params.Input.ToList())
      if (!keep.Contains(p.NickName)) c.Params.UnregisterInputParameter(p, true);
    for (int i = 0; i < decl.Count; i++) {
      string name = decl[i].Port;
      var ex = c.Params.Input.FirstOrDefault(x => x.NickName == name);
      if (ex == null) {
        // Worked example: decl [a,b,c] with only b left after pruning. a is created at 0, giving
        // [a,b]. b is reused. c is created at min(2,2)=2, giving [a,b,c]. Reused ports keep their
        // position, so the final order can differ from decl.
        int at = Math.Min(i, c.Params.Input.Count);
        ex = vp.CreateParameter(GH_ParameterSide.Input, at)
          ?? throw new ToolError($"{c.Name} refused a new input '{name}'");
        ex.Name = ex.NickName = ex.Description = name;
        c.Params.RegisterInputParam(ex, at);
      }
      ApplyAccess(ex, decl[i].Access, decl[i].TypeHint);
    }
    // Maintenance and the change notification run once, after all inputs are in place.
    vp.VariableParameterMaintenance();
    c.Params.OnParametersChanged();
  }

  public static void AddInput(IGH_Component c, PortOp d) {
    if (c is not IGH_VariableParameterComponent vp) throw new ToolError($"{c.Name} inputs cannot be added");
    // A new input always goes after all existing inputs.
    int at = c.Params.Input.Count;
    var p = vp.CreateParameter(GH_ParameterSide.Input, at)
      ?? throw new ToolError($"{c.Name} refused a new input '{d.Port}'");
    p.Name = p.NickName = p.Description = d.Port;
    c.Params.RegisterInputParam(p, at);
    ApplyAccess(p, d.Access, d.TypeHint);
    vp.VariableParameterMaintenance();
    c.Params.OnParametersChanged();
  }

  // Unconnected inputs whose nickname does not appear in the code are removed.
  public static void DropUnusedInputs(IGH_Component c) {
    string code = GetCode(c) ?? "";
    // Blank or whitespace-only code removes nothing, so an empty script does not lose its inputs.
    if (code.Trim().Length == 0) return;
    foreach (var p in c.Params.Input.ToList()) {
      // Wired inputs are always kept, even if the code never names them.
      if (p.SourceCount > 0) continue;
      // The nickname is matched as a whole word. Nickname "x" survives "x + 1" but not a bare
      // "max".
      if (Regex.IsMatch(code, @"\b" + Regex.Escape(p.NickName) + @"\b")) continue;
      RemoveInput(c, p.NickName);
    }
  }

  public static void RemoveInput(IGH_Component c, string name) {
    // Matches on nickname or full name and throws when neither is found.
    var p = c.Params.Input.FirstOrDefault(x => x.NickName == name || x.Name == name)
      ?? throw new ToolError($"no input '{name}' on {c.Name}");
    c.Params.UnregisterInputParameter(p, true);
    if (c is IGH_VariableParameterComponent vp) vp.VariableParameterMaintenance();
    c.Params.OnParametersChanged();
  }

  // The standard "out" output is kept untouched. Add/remove around it.
  public static void SetOutputs(IGH_Component c, List<OutDecl> decl) {
    if (c is not IGH_VariableParameterComponent vp) throw new ToolError($"{c.Name} outputs cannot be changed");
    // Undeclared outputs are removed, except those IsStdOut matches. Declared outputs that already
    // exist are left where they are and keep their settings.
    var keep = decl.Select(d => d.Name).ToList();
    foreach (var p in c.Params.Output.ToList())
      if (!IsStdOut(p) && !keep.Contains(p.NickName)) c.Params.UnregisterOutputParameter(p, true);
    int std = c.Params.Output.Count(IsStdOut);
    for (int i = 0; i < decl.Count; i++) {
      string name = decl[i].Name;
      if (c.Params.Output.Any(x => x.NickName == name)) continue;
      // New outputs go after the standard outputs. With outputs [out] and decl [a,b], std=1: a
      // goes in at min(1,1)=1 and b at min(2,2)=2.
      int at = Math.Min(i + std, c.Params.Output.Count);
      var p = vp.CreateParameter(GH_ParameterSide.Output, at)
        ?? throw new ToolError($"{c.Name} refused output '{name}'");
      p.Name = p.NickName = p.Description = name;
      c.Params.RegisterOutputParam(p, at);
    }
    vp.VariableParameterMaintenance();
    c.Params.OnParametersChanged();
  }

  static void ApplyAccess(IGH_Param p, string access, string? hint) {
    // Only the first letter counts and case matters: "l..." gives list, "t..." gives tree, and
    // anything else gives item. An empty access string leaves the current access unchanged.
    if (!string.IsNullOrEmpty(access))
      p.Access = access.StartsWith("l") ? GH_ParamAccess.list
               : access.StartsWith("t") ? GH_ParamAccess.tree : GH_ParamAccess.item;
    if (!string.IsNullOrEmpty(hint)) SetHint(p, hint);
  }

  public static string? GetHint(IGH_Param p) {
    try {
      // Reads the selected hint's TypeName through reflection. A missing member, an empty name or
      // any exception gives null.
      var ths = p.GetType().GetProperty("TypeHints", InstanceMembers)?.GetValue(p);
      var cur = ths?.GetType().GetMethod("GetSelected", Type.EmptyTypes)?.Invoke(ths, null);
      if (cur == null) return null;
      // The synthetic "ghdoc Object" stub is not a real annotation.
      if ((cur.GetType().GetProperty("Id")?.GetValue(cur)?.ToString() ?? "").StartsWith("ghdoc Object")) return null;
      var tn = cur.GetType().GetProperty("TypeName")?.GetValue(cur)?.ToString();
      return string.IsNullOrEmpty(tn) ? null : tn;
    } catch { return null; }
  }

  public static bool SetHint(IGH_Param p, string hint) {
    // Returns false when the parameter has no TypeHints. A non-null return from Select counts as
    // success, and any exception counts as failure.
    var ths = p.GetType().GetProperty("TypeHints", InstanceMembers)?.GetValue(p);
    if (ths == null) return false;
    if (HintAlias.TryGetValue(hint, out var canon)) hint = canon;
    var sel = ths.GetType().GetMethod("Select", new[] { typeof(string) });
    try { return sel?.Invoke(ths, new object[] { hint }) != null; } catch { return false; }
  }

  public static bool ParseRunScript(string? code, out List<PortOp> inputs, out List<OutDecl> outputs) {
    inputs = new();
    outputs = new();
    // Captures the text between the first "void RunScript(" and the next ')'. When there is no
    // match it returns false and both lists stay empty.
    var m = Regex.Match(code ?? "", @"void\s+RunScript\s*\(([^)]*)\)", RegexOptions.Singleline);
    if (!m.Success) return false;
    foreach (var a in SplitArgs(m.Groups[1].Value)) {
      string s = a.Trim();
      if (s.Length == 0) continue;
      // "ref " and "out " are both four characters, so s[4..] strips either one. For example, "ref
      // object A" becomes output A.
      bool isOut = s.StartsWith("ref ") || s.StartsWith("out ");
      if (isOut) s = s[4..].Trim();
      // The name is split off at the last space, so "List<Point3d> pts" gives type List<Point3d>
      // and name pts. An argument with no space is skipped.
      int sp = s.LastIndexOf(' ');
      if (sp < 0) continue;
      string type = s[..sp].Trim(), name = s[(sp + 1)..].Trim();
      if (isOut) outputs.Add(new OutDecl { Name = name });
      else {
        string access = "item", eltype = type;
        // Only an outer List, IList, IEnumerable or DataTree is unwrapped. "DataTree<object>"
        // gives access tree and hint "object", which SetHint later turns into "No Type Hint".
        var lm = Regex.Match(type, @"^(List|IList|IEnumerable|DataTree)<(.+)>$");
        if (lm.Success) { access = lm.Groups[1].Value == "DataTree" ? "tree" : "list"; eltype = lm.Groups[2].Value; }
        inputs.Add(new PortOp { Port = name, Access = access, TypeHint = eltype });
      }
    }
    return true;
  }

  static IEnumerable<string> SplitArgs(string s) {
    // Splits only on commas outside angle brackets, so "List<int> a, Dictionary<string,int> b"
    // gives two pieces. The last piece is always yielded, so empty input gives one empty string,
    // which the caller skips.
    int depth = 0, start = 0;
    for (int i = 0; i < s.Length; i++) {
      if (s[i] == '<') depth++;
      else if (s[i] == '>') depth--;
      else if (s[i] == ',' && depth == 0) { yield return s[start..i]; start = i + 1; }
    }
    yield return s[start..];
  }

  // Write code and, when it is a C# RunScript, infer ports and type hints from its signature.
  public static string? SetCodeSmart(IGH_Component c, string code) {
    string? note = null;
    // Ports are inferred only for C# components whose code contains a RunScript signature. For any
    // other component only the code is written, and the note stays null.
    if (Lang(c) == "cs" && ParseRunScript(code, out var ins, out var outs)) {
      SetInputs(c, ins);
      // Outputs are reshaped only when the signature has at least one ref or out parameter.
      // Otherwise the existing outputs are left untouched.
      if (outs.Count > 0) SetOutputs(c, outs);
      // Runs SetHint again on each declared input that still exists and collects the hints it
      // rejects, so the note can report them.
      var bad = ins.Where(i => i.TypeHint != null && c.Params.Input.FirstOrDefault(x => x.NickName == i.Port) is { } p && !SetHint(p, i.TypeHint))
        .Select(i => i.TypeHint!).ToList();
      note = $"ports from RunScript: in {string.Join(",", ins.Select(i => i.Port))} out {string.Join(",", outs.Select(o => o.Name))}"
        + (bad.Count > 0 ? $"; unknown type hints {string.Join(",", bad)} (left as object)" : "");
    }
    // The code is written after the ports are rebuilt.
    SetCode(c, code);
    return note;
  }

  // ---------- mirror files ----------
  public static string ScriptDir(GH_Document d) {
    // Uses .zalbetro/scripts next to a saved document, or under Memory.Dir/unsaved_gh for an
    // unsaved one. CreateDirectory does nothing if the folder already exists.
    string dir = Path.Combine(d.IsFilePathDefined ? Path.GetDirectoryName(d.FilePath)! : Path.Combine(Memory.Dir, "unsaved_gh"),
      ".zalbetro", "scripts");
    Directory.CreateDirectory(dir);
    return dir;
  }

  /// <summary>
  /// Any script that is not C#, IronPython included, gets .py.
  /// </summary>
  public static string Ext(IGH_Component c) => Lang(c) == "cs" ? ".cs" : ".py";

  public static string MirrorPath(GH_Document d, IGH_Component c) {
    // An unsaved document uses the first 8 hex characters of its DocumentID, so two unsaved
    // documents get different file names.
    string doc = d.IsFilePathDefined ? Path.GetFileNameWithoutExtension(d.FilePath)
      : "unsaved-" + d.DocumentID.ToString("N").Substring(0, 8);
    return Path.Combine(ScriptDir(d), doc + "_" + GhCore.Handle(d, c) + Ext(c));
  }

  public static string Mirror(GH_Document d, IGH_Component c) {
    string path = MirrorPath(d, c);
    // Overwrites any earlier mirror at the same path.
    File.WriteAllText(path, GetCode(c));
    return path;
  }

  public static string Numbered(string code, int from = 1, int to = int.MaxValue) {
    string[] lines = code.Split('\n');
    from = Math.Max(1, from);
    to = Math.Min(to, lines.Length);
    return string.Join("\n", Enumerable.Range(from, Math.Max(0, to - from + 1))
      .Select(i => $"{i,4}| {lines[i - 1]}"));
  }
}
