/*
 * Builds and searches a reference index of the public API of the RhinoCommon, Grasshopper and
 * GH_IO assemblies loaded in this process, plus the rhinoscriptsyntax Python functions. Items() is
 * the single way to the index: it returns the list in memory, else a JSON cache whose stamp file
 * matches the current versions, else calls Build. Build reflects over each assembly, joins every
 * type and member to its XML doc entry by documentation id, and parses the Python docstrings; the
 * result is cached and exported as Markdown. Query turns a search string into a source filter, a
 * Type.Member pair, a bare type name or keywords, ranks items with Score and NsWeight, merges
 * overloads and answers with a type overview, a detail view or a paged list. The fields _items and
 * _stamp are the only shared state and are always set together.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Grasshopper.Kernel;
using Rhino;

namespace Zalbetro.Engine;

/// <summary>API reference with doc comments for whatever Rhino/Grasshopper shipped in this process (RhinoCommon, Grasshopper SDK and rhinoscriptsyntax are versioned, so they cannot ship in the package). The index is built once per Rhino version by reflection plus the assemblies' own XML doc files, cached under the app dir, then answered from memory.</summary>
public static class ApiDocs
{
    // index format version; bump to rebuild caches written by an older build
    private const int Format = 3;
    /// <summary>
    /// The index held in memory. It is reused only while _stamp equals the current Stamp(), so both
    /// fields are assigned side by side on every path that fills the index.
    /// </summary>
    private static List<ApiItem> _items;
    private static string _stamp;
    /// <summary>Tidy Markdown, one file per namespace and source. Build artifact only: the engine never reads it, queries serve from the in-memory index or the JSON cache.</summary>
    public static string Dir => Path.Combine(Entry.AppDir, "api");
    /// <summary>
    /// The stamp joins the Rhino version, the Grasshopper assembly version and Format. A change to
    /// any one of them makes stamp.txt differ, which sends Items() past the JSON cache to a
    /// rebuild.
    /// </summary>
    private static string Stamp()
    {
        // The Grasshopper version is read from its assembly, because RhinoApp.Version covers only
        // Rhino itself.
        var gh = typeof(GH_Document).Assembly.GetName().Version;
        return $"rhino {RhinoApp.Version} gh {gh} f{Format}";
    }
    /// <summary>The index for this process: memory, else the version-stamped cache, else a rebuild (also rewriting the Markdown). Null only if something goes badly wrong.</summary>
    public static List<ApiItem> Items(Reply r = null)
    {
        var stamp = Stamp();
        if (_items != null && _stamp == stamp) return _items;
        var cache = Path.Combine(Dir, "index.json");
        var stampFile = Path.Combine(Dir, "stamp.txt");
        try
        {
            // The cache counts only when both files exist and the stamp text matches after
            // trimming, so a cache without a stamp, or with an older stamp, is ignored.
            if (File.Exists(cache) && File.Exists(stampFile) && File.ReadAllText(stampFile).Trim() == stamp)
            {
                _items = JsonSerializer.Deserialize<List<ApiItem>>(File.ReadAllBytes(cache));
                _stamp = stamp;
                return _items;
            }
        }
        catch { }
        var sw = Stopwatch.StartNew();
        var items = Build(out var notes);
        Directory.CreateDirectory(Dir);
        // The cache is written before its stamp. That way a stamp naming this version appears only
        // after the cache bytes for it have been written.
        File.WriteAllBytes(cache, JsonSerializer.SerializeToUtf8Bytes(items));
        File.WriteAllText(stampFile, stamp);
        // A Markdown failure is only added to the notes, so the index is still returned and kept
        // in memory.
        try { WriteMarkdown(items, Path.Combine(Dir, "md")); }
        catch (Exception ex) { notes.Add("markdown export failed: " + ex.Message); }
        // With no Reply the note is skipped. Otherwise it reads like "API reference built once for
        // this Rhino version: 12000 items in 4.2s", followed by any notes joined with "; ".
        r?.Note($"API reference built once for this Rhino version: {items.Count} items in {sw.ElapsedMilliseconds / 1000.0:0.0}s" + (notes.Count > 0 ? "; " + string.Join("; ", notes) : ""));
        _items = items;
        _stamp = stamp;
        return items;
    }
    private static List<ApiItem> Build(out List<string> notes)
    {
        // Notes gather non-fatal problems from each source, so one broken assembly or a missing
        // Python folder still lets the others be indexed.
        notes = new List<string>();
        var all = new List<ApiItem>();
        var rc = typeof(RhinoDoc).Assembly;
        var gh = typeof(GH_Document).Assembly;
        var ghIo = typeof(GH_IO.Serialization.GH_Archive).Assembly;
        // GH_IO is tagged "gh" as well, so its types are listed and filtered together with the
        // Grasshopper SDK. Each assembly has its own try, so a failure drops only that assembly's
        // items.
        foreach (var (asm, src) in new[] { (rc, "rc"), (gh, "gh"), (ghIo, "gh") })
            try { all.AddRange(Reflect(asm, src)); }
            catch (Exception ex) { notes.Add(asm.GetName().Name + ": " + ex.Message); }
        // RhinoScript sets dir to null when no rhinoscript folder is found; that case is reported
        // as a note rather than an error.
        try { all.AddRange(RhinoScript(out var dir)); if (dir == null) notes.Add("rhinoscriptsyntax sources not found"); }
        catch (Exception ex) { notes.Add("rhinoscriptsyntax: " + ex.Message); }
        return all;
    }

    // XML doc files shipped beside the assemblies
    private static Dictionary<string, XDoc> LoadXml(Assembly asm)
    {
        // Keys are raw documentation ids such as "M:Ns.Type.Name(System.Double,System.Int32@)",
        // compared ordinally. Reflect builds the same strings with TypeId, MethodId and ParamId to
        // look entries up.
        var map = new Dictionary<string, XDoc>(StringComparer.Ordinal);
        var loc = asm.Location;
        // An assembly with no file location yields an empty map, so its items are listed without
        // docs.
        if (string.IsNullOrEmpty(loc))
            return map;
        // The doc file is looked for beside the assembly, first with a lower-case and then with an
        // upper-case extension.
        var xml = new[] { ".xml", ".XML" }.Select(e => Path.ChangeExtension(loc, e)).FirstOrDefault(File.Exists);
        if (xml == null)
            return map;
        foreach (var m in XDocument.Load(xml).Descendants("member"))
        {
            var name = (string)m.Attribute("name");
            if (name == null)
                continue;
            var d = new XDoc
            {
                Summary = Clean(m.Element("summary")),
                Returns = Clean(m.Element("returns")),
                Remarks = Clean(m.Element("remarks")),
                Value = Clean(m.Element("value")),
                Example = m.Element("example") == null ? null : CleanCode(m.Element("example")),
            };
            // Parameter docs keep their order in the XML; MemberDoc later finds them by name.
            foreach (var p in m.Elements("param"))
                d.Params.Add(((string)p.Attribute("name"), Clean(p)));
            // A later member element with the same id overwrites an earlier one.
            map[name] = d;
        }
        return map;
    }
    /// <summary>Readable text out of doc XML: inline tags become words, block tags become line breaks, so the Markdown keeps its paragraphs.</summary>
    private static string Clean(XElement e)
    {
        if (e == null)
            return null;
        var sb = new StringBuilder();
        void Walk(XNode n)
        {
            // Text nodes are appended untouched; all whitespace tidying happens after the walk.
            if (n is XText t) { sb.Append(t.Value); return; }
            if (n is not XElement el) return;
            switch (el.Name.LocalName)
            {
                case "see" or "seealso":
                    // The reference text falls back from cref to langword to href. CrefShort
                    // shortens it only when the element has no text of its own.
                    var cref = (string)el.Attribute("cref") ?? (string)el.Attribute("langword") ?? (string)el.Attribute("href");
                    sb.Append(el.Value.Length > 0 ? el.Value : CrefShort(cref));
                    break;
                case "paramref" or "typeparamref": sb.Append((string)el.Attribute("name")); break;
                // Block tags are wrapped in blank lines. The first regex below then keeps them as
                // paragraph breaks.
                case "para" or "br":
                    sb.Append("\n\n");
                    foreach (var c in el.Nodes()) Walk(c);
                    sb.Append("\n\n");
                    break;
                // Inline code is padded with spaces so it does not fuse with nearby words; the
                // later regex collapses any doubled spaces.
                case "code": sb.Append(' ').Append(el.Value.Trim()).Append(' '); break;
                // Any other tag, such as c or b, contributes only the text of its children.
                default: foreach (var c in el.Nodes()) Walk(c); break;
            }
        }
        foreach (var n in e.Nodes()) Walk(n);
        var s = sb.ToString();
        // The order of these replacements matters. Paragraph breaks are collapsed to one blank
        // line first, so the next pattern joins only the newlines that remain inside a
        // paragraph. If the two were swapped, every paragraph would run together.
        s = Regex.Replace(s, @"[ \t\r]*\n[ \t\r\n]*\n[ \t\r]*", "\n\n");    // paragraph breaks
        // Any other newline followed by text is turned into a space. para/br add blank lines, so
        // they stay paragraph breaks.
        s = Regex.Replace(s, @"(?<!\n)[ \t\r]*\n[ \t\r]*(?=\S)", m => " ");  // hard wraps in the source are just wrapping
        // Leftover runs of spaces or tabs are reduced to one. Newlines are left alone, so
        // paragraph breaks survive.
        s = Regex.Replace(s, @"[ \t]{2,}", " ").Trim();
        s = Regex.Replace(s, @"^(///\s*)+", "");                            // xml that nests its own doc lines
        // An empty result becomes null, so callers that test for null skip sections that have no
        // text.
        return s.Length == 0 ? null : s;
    }
    /// <summary>The code of an example: its C# code block (else the first one), blank edge lines dropped and the common indent stripped; without a code block, the example's text.</summary>
    private static string CleanCode(XElement ex)
    {
        // A code element with no language attribute counts as "cs". Any language that starts with
        // "c", such as "csharp", is accepted, while "vb" is skipped in favor of the first code
        // element.
        var code = ex.Descendants("code").FirstOrDefault(c => ((string)c.Attribute("language") ?? "cs").StartsWith("c", StringComparison.OrdinalIgnoreCase))
                   ?? ex.Descendants("code").FirstOrDefault();
        if (code == null)
            return Clean(ex);
        var lines = code.Value.Replace("\r", "").Split('\n').ToList();
        while (lines.Count > 0 && lines[0].Trim().Length == 0)
            lines.RemoveAt(0);
        while (lines.Count > 0 && lines[^1].Trim().Length == 0)
            lines.RemoveAt(lines.Count - 1);
        // The shared indent is the smallest leading whitespace among non-blank lines. For example,
        // lines indented 8 and 12 lose 8 characters each and keep 0 and 4.
        var indent = lines.Where(l => l.Trim().Length > 0).Select(l => l.Length - l.TrimStart().Length).DefaultIfEmpty(0).Min();
        // Lines shorter than the indent can only be blank or whitespace, so they are trimmed
        // instead of sliced.
        return string.Join("\n", lines.Select(l => l.Length >= indent ? l[indent..] : l.TrimStart()));
    }
    /// <summary>A short readable name out of a cref: Type.Member for members, the bare name for types.</summary>
    private static string CrefShort(string cref)
    {
        if (string.IsNullOrEmpty(cref))
            return "";
        // The "X:" kind prefix is dropped when present. A bare langword such as "null" has no
        // colon at index 1 and passes through whole.
        var s = cref.Length > 2 && cref[1] == ':' ? cref[2..] : cref;
        var paren = s.IndexOf('(');
        if (paren >= 0)
            s = s[..paren];
        // Worked example: "M:Ns.Curve.Offset(System.Double)" loses its parameter list and gives
        // "Curve.Offset", while "T:Ns.Curve" gives only "Curve".
        var parts = s.Split('.');
        if (!cref.StartsWith("T:") && parts.Length >= 2)
            return parts[^2] + "." + parts[^1];
        return parts[^1];
    }
    /// <summary>
    /// Returns the first sentence, cut to at most max characters.
    /// </summary>
    private static string FirstSentence(string s, int max = 110)
    {
        if (string.IsNullOrEmpty(s))
            return "";
        s = s.Replace('\n', ' ');
        // The lazy match stops at the first . ! or ? that is followed by whitespace and then a
        // capital letter or "(", or by the end. Abbreviations followed by lower-case words, like
        // "e.g. the", therefore do not end the sentence.
        var m = Regex.Match(s, @"^.*?[.!?](?=\s+[A-Z(]|\s*$)");
        var one = m.Success ? m.Value : s;
        // An over-long sentence keeps max-1 characters, loses trailing spaces and gains an
        // ellipsis. With max 110, a 150-character sentence becomes 109 characters plus "…".
        return one.Length > max ? one[..(max - 1)].TrimEnd() + "…" : one;
    }

    private static IEnumerable<Type> Exported(Assembly asm)
    {
        // When some types fail to load, the types that did load are still indexed, filtered by
        // IsPublic.
        try { return asm.GetExportedTypes(); }
        catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null && t.IsPublic); }
    }
    private static bool Hidden(MemberInfo m)
    {
        // A member is hidden only when it carries EditorBrowsable(Never). An error while reading
        // attributes counts as visible.
        try { var a = m.GetCustomAttributes(typeof(EditorBrowsableAttribute), false).FirstOrDefault() as EditorBrowsableAttribute; return a != null && a.State == EditorBrowsableState.Never; }
        catch { return false; }
    }
    private static string ObsoleteOf(MemberInfo m)
    {
        // Returns null when the member is not obsolete, "obsolete" when the attribute has no
        // message, and otherwise the message's first sentence up to 120 characters.
        try { var a = m.GetCustomAttributes(typeof(ObsoleteAttribute), false).FirstOrDefault() as ObsoleteAttribute; return a == null ? null : string.IsNullOrWhiteSpace(a.Message) ? "obsolete" : FirstSentence(a.Message, 120); }
        catch { return null; }
    }
    private static List<ApiItem> Reflect(Assembly asm, string src)
    {
        // The XML docs are loaded once per assembly and shared by every type and member lookup
        // below.
        var docs = LoadXml(asm);
        var items = new List<ApiItem>();
        foreach (var t in Exported(asm))
        {
            // Type names that contain '<' are skipped, and so are types marked as never browsable.
            if (t.Name.Contains('<') || Hidden(t))
                continue;
            var ns = t.Namespace ?? "";
            // Passing alias false keeps a type's own name, so System.Int32 is listed as Int32
            // rather than int. Member signatures still use the keyword aliases.
            var type = TypeDisplay(t, false);
            // td stays null for undocumented types, and every later use of it is null-guarded.
            docs.TryGetValue("T:" + TypeId(t), out var td);
            // Enum is tested before struct because enums are value types too; a type that is both
            // abstract and sealed is a static class.
            var kind = t.IsEnum ? "enum"
                : t.IsInterface ? "interface"
                : t.IsValueType ? "struct"
                : typeof(Delegate).IsAssignableFrom(t) ? "delegate"
                : t.IsAbstract && t.IsSealed ? "static class"
                : "class";
            var bases = new List<string>();
            // No base is shown for types deriving directly from object, ValueType or Enum, nor for
            // delegates.
            if (t.BaseType != null && t.BaseType != typeof(object) && t.BaseType != typeof(ValueType) && t.BaseType != typeof(Enum) && !typeof(Delegate).IsAssignableFrom(t))
                bases.Add(TypeDisplay(t.BaseType));
            var sig = kind + " " + type + (bases.Count > 0 ? " : " + string.Join(", ", bases) : "");
            var docEx = new StringBuilder();
            if (td?.Summary != null)
                docEx.Append(td.Summary);
            if (t.IsEnum)
            {
                var members = new List<string>();
                // Enum values that are hidden or obsolete are left out of both the signature and
                // the values list.
                foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    if (Hidden(f) || ObsoleteOf(f) != null)
                        continue;
                    object raw = null;
                    // Values are converted to Int64. An unsigned value above long.MaxValue makes
                    // the conversion throw, which leaves raw null and prints as "Name=".
                    try { raw = Convert.ToInt64(f.GetRawConstantValue()); }
                    catch { }
                    docs.TryGetValue("F:" + TypeId(t) + "." + f.Name, out var fd);
                    members.Add($"{f.Name}={raw}" + (fd?.Summary != null ? " (" + FirstSentence(fd.Summary, 60) + ")" : ""));
                }
                // The signature keeps only the text before the first space of each entry, so
                // "Red=1 (The red channel.)" contributes just "Red=1".
                sig += " { " + string.Join(", ", members.Select(v => v.Split(' ')[0])) + " }";
                if (members.Count > 0)
                    docEx.Append("\nvalues: ").Append(string.Join("; ", members));
            }
            if (typeof(Delegate).IsAssignableFrom(t))
            {
                // A delegate's signature is rebuilt from its Invoke method, replacing the
                // "delegate Name" text built above.
                var inv = t.GetMethod("Invoke");
                if (inv != null)
                    sig = $"delegate {TypeDisplay(inv.ReturnType)} {type}({Params(inv.GetParameters())})";
            }
            if (td?.Remarks != null)
                docEx.Append("\nremarks: ").Append(td.Remarks);
            // Name is the last dotted part of the display name, so a nested "Outer.Inner" is
            // listed under "Inner" but keeps "Outer.Inner" as its Type.
            items.Add(new ApiItem { Src = src, Kind = "T", Ns = ns, Type = type, Name = type.Split('.').Last(), Sig = sig, Obsolete = ObsoleteOf(t), Sum = FirstSentence(td?.Summary), Doc = docEx.ToString() });
            // Enums and delegates are described entirely by their type entry and get no member
            // items.
            if (t.IsEnum || typeof(Delegate).IsAssignableFrom(t))
                continue;
            // DeclaredOnly means inherited members are listed only under the type that declares
            // them.
            foreach (var m in t.GetMembers(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
            {
                if (Hidden(m))
                    continue;
                ApiItem it = null;
                XDoc d = null;
                switch (m)
                {
                    // Static constructors fall through every case and produce no item.
                    case ConstructorInfo c when !c.IsStatic:
                        docs.TryGetValue(MethodId(c), out d);
                        it = new ApiItem { Kind = "C", Name = type.Split('.').Last(), Sig = $"new {type.Split('.').Last()}({Params(c.GetParameters())})", Ret = type };
                        break;
                    // Special names such as property accessors and event add/remove methods are
                    // skipped because their properties and events are indexed directly; operators
                    // are the one exception kept.
                    case MethodInfo me when !me.IsSpecialName || me.Name.StartsWith("op_"):
                        if (me.DeclaringType != t) continue;
                        docs.TryGetValue(MethodId(me), out d);
                        // Generic methods show their type parameters, as in "Cast<T>". Operators
                        // are renamed by OperatorName.
                        var nm = me.Name.StartsWith("op_") ? OperatorName(me) : me.Name + (me.IsGenericMethodDefinition ? "<" + string.Join(",", me.GetGenericArguments().Select(g => g.Name)) + ">" : "");
                        it = new ApiItem { Kind = me.Name.StartsWith("op_") ? "O" : "M", Name = nm, Sig = nm + "(" + Params(me.GetParameters()) + ")", Ret = TypeDisplay(me.ReturnType), Static = me.IsStatic };
                        break;
                    case PropertyInfo p:
                        var ix = p.GetIndexParameters();
                        // An indexer's doc id adds its parameter types in ParamId form, for
                        // example "P:Ns.T.Item(System.Int32)".
                        docs.TryGetValue("P:" + TypeId(t) + "." + p.Name + (ix.Length > 0 ? "(" + string.Join(",", ix.Select(p2 => ParamId(p2.ParameterType))) + ")" : ""), out d);
                        var getter = p.GetGetMethod();
                        var setter = p.GetSetMethod();
                        // A property with no public accessor is skipped.
                        if (getter == null && setter == null) continue;
                        // Static is taken from whichever public accessor exists, the getter first.
                        it = new ApiItem { Kind = "P", Name = ix.Length > 0 ? "this[]" : p.Name, Sig = (ix.Length > 0 ? "this[" + Params(ix) + "]" : p.Name) + (setter == null ? " {get}" : getter == null ? " {set}" : " {get;set}"), Ret = TypeDisplay(p.PropertyType), Static = (getter ?? setter).IsStatic };
                        break;
                    case FieldInfo f:
                        docs.TryGetValue("F:" + TypeId(t) + "." + f.Name, out d);
                        // Fields are marked " (const)" for literals and " {get}" for readonly
                        // fields.
                        it = new ApiItem { Kind = "F", Name = f.Name, Sig = f.Name + (f.IsLiteral ? " (const)" : f.IsInitOnly ? " {get}" : ""), Ret = TypeDisplay(f.FieldType), Static = f.IsStatic };
                        break;
                    case EventInfo ev:
                        docs.TryGetValue("E:" + TypeId(t) + "." + ev.Name, out d);
                        // An event without a public add method is treated as an instance event.
                        it = new ApiItem { Kind = "E", Name = ev.Name, Sig = "event " + ev.Name, Ret = TypeDisplay(ev.EventHandlerType), Static = ev.GetAddMethod()?.IsStatic ?? false };
                        break;
                }
                // Members that match no case, such as nested types, produce no item.
                if (it == null)
                    continue;
                it.Src = src; it.Ns = ns; it.Type = type;
                it.Obsolete = ObsoleteOf(m);
                // The one-liner falls back to the value tag when the summary is missing.
                it.Sum = FirstSentence(d?.Summary ?? d?.Value);
                it.Doc = MemberDoc(d, m);
                items.Add(it);
            }
        }
        return items;
    }
    /// <summary>Builds the text kept for one member: summary, value, one line per documented parameter, returns, a Python note for out parameters, remarks and example.</summary>
    private static string MemberDoc(XDoc d, MemberInfo m)
    {
        var sb = new StringBuilder();
        if (d != null && d.Summary != null)
            sb.Append(d.Summary);
        // The value text is skipped when it repeats the summary word for word.
        if (d != null && d.Value != null && d.Value != d.Summary)
            sb.Append("\nvalue: ").Append(d.Value);
        var ps = m is MethodBase mb ? mb.GetParameters() : Array.Empty<ParameterInfo>();
        foreach (var p in ps)
        {
            // Parameter docs are matched by name. A missing entry yields a default tuple whose Txt
            // is null, so that parameter is left out.
            var txt = d == null ? null : d.Params.FirstOrDefault(x => x.Name == p.Name).Txt;
            if (txt != null)
                sb.Append("\n  ").Append(p.Name).Append(": ").Append(txt);
        }
        if (d != null && d.Returns != null)
            sb.Append("\nreturns: ").Append(d.Returns);
        // Only methods and constructors have parameters here; properties, fields and events pass
        // an empty array.
        if (ps.Any(p => p.ParameterType.IsByRef && p.IsOut))
            sb.Append("\npython: out parameters come back as extra return values, e.g. ok, x = obj.").Append(m.Name).Append("(…)");
        if (d != null && d.Remarks != null)
            sb.Append("\nremarks: ").Append(d.Remarks);
        if (!string.IsNullOrWhiteSpace(d?.Example))
            sb.Append("\nexample:\n").Append(d.Example);
        return sb.ToString();
    }
    private static string OperatorName(MethodInfo m)
    {
        var names = new Dictionary<string, string> { ["op_Addition"] = "+", ["op_Subtraction"] = "-", ["op_Multiply"] = "*", ["op_Division"] = "/", ["op_Equality"] = "==", ["op_Inequality"] = "!=", ["op_UnaryNegation"] = "-x", ["op_LessThan"] = "<", ["op_GreaterThan"] = ">", ["op_LessThanOrEqual"] = "<=", ["op_GreaterThanOrEqual"] = ">=", ["op_Implicit"] = "implicit", ["op_Explicit"] = "explicit", ["op_Modulus"] = "%", ["op_BitwiseOr"] = "|", ["op_BitwiseAnd"] = "&" };
        // An operator missing from the table shows its name without "op_", so "op_LeftShift"
        // prints as "operator LeftShift".
        return "operator " + (names.TryGetValue(m.Name, out var s) ? s : m.Name[3..]);
    }
    private static string Params(ParameterInfo[] ps)
    {
        return string.Join(", ", ps.Select(p =>
        {
            var pt = p.ParameterType;
            var pre = "";
            if (pt.IsByRef)
            {
                // A by-ref parameter is printed as "out" when marked out and as "ref" otherwise.
                // The element type is shown without the reference.
                pre = p.IsOut ? "out " : "ref ";
                pt = pt.GetElementType();
            }
            // A params array overrides any earlier prefix.
            if (p.GetCustomAttributes(typeof(ParamArrayAttribute), false).Length > 0) pre = "params ";
            var def = "";
            if (p.IsOptional && p.HasDefaultValue)
            {
                var d = p.DefaultValue;
                // A null default prints as "default" for value types and "null" otherwise. An enum
                // default prints as TypeName.MemberName. Numbers use the invariant culture, so 0.5
                // never prints as "0,5".
                var v = d == null ? (pt.IsValueType ? "default" : "null")
                    : d is bool b ? (b ? "true" : "false")
                    : d is string s ? "\"" + s + "\""
                    : pt.IsEnum ? pt.Name + "." + Enum.GetName(pt, d)
                    : Convert.ToString(d, CultureInfo.InvariantCulture);
                def = " = " + v;
            }
            return $"{pre}{TypeDisplay(pt)} {p.Name}{def}";
        }));
    }
    /// <summary>
    /// C# keyword spellings for common system types, used by TypeDisplay unless alias is turned
    /// off.
    /// </summary>
    private static readonly Dictionary<Type, string> Alias = new()
    {
        [typeof(int)] = "int", [typeof(double)] = "double", [typeof(bool)] = "bool", [typeof(string)] = "string",
        [typeof(object)] = "object", [typeof(void)] = "void", [typeof(float)] = "float", [typeof(long)] = "long",
        [typeof(uint)] = "uint", [typeof(byte)] = "byte", [typeof(short)] = "short", [typeof(ulong)] = "ulong",
        [typeof(char)] = "char", [typeof(decimal)] = "decimal", [typeof(ushort)] = "ushort",
    };
    private static string TypeDisplay(Type t, bool alias = true)
    {
        if (t == null)
            return "?";
        // A by-ref type is unwrapped, because Params writes the ref or out prefix itself.
        if (t.IsByRef)
            return TypeDisplay(t.GetElementType());
        if (t.IsArray)
            return TypeDisplay(t.GetElementType()) + "[" + new string(',', t.GetArrayRank() - 1) + "]";
        if (t.IsPointer)
            return TypeDisplay(t.GetElementType()) + "*";
        if (alias && Alias.TryGetValue(t, out var s))
            return s;
        if (t.IsGenericParameter)
            return t.Name;
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>))
            return TypeDisplay(t.GetGenericArguments()[0]) + "?";
        var name = t.Name;
        var bt = name.IndexOf('`');
        if (bt >= 0)
            name = name[..bt];
        // A nested type is prefixed with its declaring type's name, with that parent's generic
        // argument list cut off.
        if (t.IsNested && !t.IsGenericParameter)
            name = TypeDisplay(t.DeclaringType, false).Split('<')[0] + "." + name;
        if (t.IsGenericType)
        {
            var args = t.GetGenericArguments();
            if (t.IsNested)
                args = args.Skip(t.DeclaringType.GetGenericArguments().Length).ToArray();
            if (args.Length > 0)
                name += "<" + string.Join(", ", args.Select(x => TypeDisplay(x))) + ">";
        }
        return name;
    }
    /// <summary>ECMA-334 id of the declaring type (generic arguments dropped, the form member ids use).</summary>
    private static string TypeId(Type t)
    {
        // A constructed generic is mapped back to its definition. List<int> therefore becomes
        // "System.Collections.Generic.List`1", the form documentation ids use.
        var d = t.IsGenericType && !t.IsGenericTypeDefinition ? t.GetGenericTypeDefinition() : t;
        // Nested types use '.' instead of reflection's '+'. A type without a FullName falls back
        // to its bare name.
        return d.FullName?.Replace('+', '.') ?? t.Name;
    }
    /// <summary>ECMA-334 id of a method, to look the doc comment up by: type plus name plus parameter types.</summary>
    private static string MethodId(MethodBase m)
    {
        // Constructors use "#ctor", and generic methods get "``" plus their type-parameter count.
        var name = m is ConstructorInfo ? "#ctor" : m.Name;
        if (m is MethodInfo gm && gm.IsGenericMethodDefinition)
            name += "``" + gm.GetGenericArguments().Length;
        var ps = m.GetParameters();
        // A method with no parameters has no parentheses at all, matching how doc ids are written.
        var id = "M:" + TypeId(m.DeclaringType) + "." + name + (ps.Length > 0 ? "(" + string.Join(",", ps.Select(p => ParamId(p.ParameterType))) + ")" : "");
        if (m is MethodInfo op && (m.Name == "op_Implicit" || m.Name == "op_Explicit"))
            id += "~" + ParamId(op.ReturnType);
        return id;
    }
    private static string ParamId(Type t)
    {
        // In ParamId form, by-ref becomes "@" and pointers "*". A rank-2 array becomes "[0:,0:]".
        if (t.IsByRef) return ParamId(t.GetElementType()) + "@";
        if (t.IsPointer) return ParamId(t.GetElementType()) + "*";
        if (t.IsArray) return ParamId(t.GetElementType()) + (t.GetArrayRank() == 1 ? "[]" : "[" + string.Join(",", Enumerable.Repeat("0:", t.GetArrayRank())) + "]");
        // Generic parameters appear by position: "``0" for a method's own parameter and "`0" for
        // one from the type.
        if (t.IsGenericParameter) return (t.DeclaringMethod != null ? "``" : "`") + t.GenericParameterPosition;
        if (t.IsGenericType)
        {
            var def = t.GetGenericTypeDefinition().FullName ?? t.Name;
            def = def.Substring(0, def.IndexOf('`') < 0 ? def.Length : def.IndexOf('`')).Replace('+', '.');
            // A constructed generic writes its arguments in braces, so List<double> becomes
            // "System.Collections.Generic.List{System.Double}".
            return def + "{" + string.Join(",", t.GetGenericArguments().Select(ParamId)) + "}";
        }
        return (t.FullName ?? t.Name).Replace('+', '.');
    }
    /// <summary>rhinoscriptsyntax as Python sources under the user's .rhinocode folder. Signatures come from the def line, the text from the docstring's sections.</summary>
    private static IEnumerable<ApiItem> RhinoScript(out string where)
    {
        where = null;
        // Python sources are looked for under the .rhinocode folder in the user profile. If that
        // folder is absent, no items are returned and where stays null.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".rhinocode");
        if (!Directory.Exists(root))
            return Enumerable.Empty<ApiItem>();
        where = Directory.GetDirectories(root, "py3*-rh8").Concat(Directory.GetDirectories(root, "py*"))
            .Select(d => Path.Combine(d, "site-rhinopython", "rhinoscript")).FirstOrDefault(Directory.Exists);
        if (where == null)
            return Enumerable.Empty<ApiItem>();
        var items = new List<ApiItem>();
        // A match needs a def at the start of a line, its argument text and "):", then a newline
        // and an indented triple-quoted docstring, which may have an r prefix. Group 1 is the
        // name, 2 the arguments and 3 the docstring body.
        var fnRx = new Regex(@"^def ([A-Za-z]\w*)\((.*?)\):[ \t]*\r?\n[ \t]+(?:r?""""""|''')(.*?)(?:""""""|''')", RegexOptions.Multiline | RegexOptions.Singleline);
        // Files are read in sorted order, so items come out in the same order on every build.
        foreach (var f in Directory.GetFiles(where, "*.py").OrderBy(x => x))
        {
            var mod = Path.GetFileNameWithoutExtension(f);
            // Modules whose names start with "_" are skipped, and so is compat.
            if (mod.StartsWith("_") || mod == "compat")
                continue;
            var text = File.ReadAllText(f).Replace("\r\n", "\n");
            foreach (Match f2 in fnRx.Matches(text))
            {
                var name = f2.Groups[1].Value;
                // Argument lists that span lines are collapsed to single spaces.
                var args = Regex.Replace(f2.Groups[2].Value, @"\s+", " ").Trim();
                var docstring = f2.Groups[3].Value;
                // Because the split pattern captures the heading, the result alternates: summary,
                // then heading, body, heading, body. The loop below therefore steps by two from
                // index 1.
                var secs = Regex.Split(Dedent(docstring), @"^(Parameters|Returns|Example|See Also):\s*$", RegexOptions.Multiline);
                var summary = secs[0].Trim();
                string parms = null, rets = null, ex = null, see = null;
                for (var i = 1; i + 1 < secs.Length; i += 2)
                {
                    // Only newlines are trimmed here, so indentation inside the body is kept for
                    // Indent and Dedent.
                    var body = secs[i + 1].Trim('\n');
                    switch (secs[i])
                    {
                        case "Parameters": parms = body; break;
                        case "Returns": rets = body; break;
                        case "Example": ex = body; break;
                        case "See Also": see = body; break;
                    }
                }
                // The return type is the text before the first colon of the Returns section, so
                // "bool: True if ok" gives "bool". Without a colon the group is empty and Ret
                // becomes null.
                var retType = rets == null ? null : Regex.Match(rets.Trim(), @"^([^:\n]+?)\s*:").Groups[1].Value.Trim();
                var doc = new StringBuilder(summary);
                if (rets != null) doc.Append("\nreturns:\n").Append(Indent(rets));
                if (parms != null) doc.Append("\nparameters:\n").Append(Indent(parms));
                if (ex != null) doc.Append("\nexample:\n").Append(Dedent(ex));
                if (see != null) doc.Append("\nsee also: ").Append(Regex.Replace(see.Trim(), @"\s+", " "));
                items.Add(new ApiItem
                {
                    Src = "rs", Kind = "S", Ns = "rs." + mod, Type = "rs", Name = name,
                    Sig = name + "(" + args + ")", Ret = string.IsNullOrEmpty(retType) ? null : retType, Static = true,
                    Sum = FirstSentence(summary), Doc = doc.ToString(),
                });
            }
        }
        return items;
    }
    private static string Dedent(string s)
    {
        var lines = s.Replace("\r", "").Split('\n').ToList();
        // The first docstring line starts right after the quotes and carries no indent, so it is
        // trimmed on its own and the shared indent is measured from the later lines only.
        var ind = lines.Skip(1).Where(l => l.Trim().Length > 0).Select(l => l.Length - l.TrimStart().Length).DefaultIfEmpty(0).Min();
        return string.Join("\n", lines.Select((l, i) => i == 0 ? l.Trim() : l.Length >= ind ? l[ind..] : l.TrimStart())).Trim();
    }
    /// <summary>
    /// Dedents, then indents every line by two spaces, so sections nest under their "returns:" or
    /// "parameters:" label.
    /// </summary>
    private static string Indent(string s) => string.Join("\n", Dedent(s).Split('\n').Select(l => "  " + l));
    // Markdown export: one file per namespace and source. A tidy copy for humans/editors, written at build time, never read back.

    private static void WriteMarkdown(List<ApiItem> items, string dir)
    {
        Directory.CreateDirectory(dir);
        // Obsolete items are left out of the Markdown. Files go to md/<source>/<namespace>.md.
        foreach (var bySrc in items.Where(i => i.Obsolete == null).GroupBy(i => i.Src))
        {
            var sd = Path.Combine(dir, bySrc.Key);
            Directory.CreateDirectory(sd);
            foreach (var byNs in bySrc.GroupBy(i => i.Ns))
            {
                var sb = new StringBuilder();
                sb.Append("# ").Append(byNs.Key).Append('\n');
                foreach (var byType in byNs.GroupBy(i => i.Type).OrderBy(g => g.Key))
                {
                    var head = byType.FirstOrDefault(i => i.Kind == "T");
                    // rhinoscriptsyntax items all share the type "rs", so they get no type
                    // heading, only a member list.
                    if (bySrc.Key != "rs")
                    {
                        sb.Append("\n## ").Append(head?.Sig ?? byType.Key).Append('\n');
                        if (!string.IsNullOrEmpty(head?.Doc))
                            sb.Append(head.Doc.Split('\n')[0]).Append('\n');
                    }
                    foreach (var i in byType.Where(i => i.Kind != "T").OrderBy(i => KindOrder(i.Kind)).ThenBy(i => i.Name))
                        sb.Append("- ").Append(Line(i, false)).Append('\n');
                }
                File.WriteAllText(Path.Combine(sd, byNs.Key + ".md"), sb.ToString());
            }
        }
    }
    /// <summary>
    /// Sort rank for member kinds: constructors, then properties, methods and script functions,
    /// operators, events and fields.
    /// </summary>
    private static int KindOrder(string k) => k switch { "C" => 0, "P" => 1, "M" or "S" => 2, "O" => 3, "E" => 4, "F" => 5, _ => 6 };

    // query: keyword search ranked by name matches and namespace importance

    /// <summary>One index entry as a single line: the signature (prefixed with its type unless withType is off, rhinoscriptsyntax functions with rs.), the return type when not void, static/overload/obsolete markers, and the one-liner.</summary>
    private static string Line(ApiItem it, bool withType = true, int overloads = 0)
    {
        // Produces lines such as "T.M(double x) → int · static · +2 overloads — summary". Type
        // entries show their namespace in parentheses instead.
        var sb = new StringBuilder(it.Kind == "T" ? it.Sig + " (" + it.Ns + ")"
            : it.Src == "rs" ? "rs." + it.Sig
            : (withType ? it.Type + "." : "") + it.Sig);
        // No arrow is shown for types, constructors, void or a missing return type.
        if (it.Kind != "T" && !string.IsNullOrEmpty(it.Ret) && it.Ret != "void" && it.Kind != "C")
            sb.Append(" → ").Append(it.Ret);
        // The static marker is left off rhinoscriptsyntax functions, operators and constructors.
        if (it.Static && it.Src != "rs" && it.Kind != "O" && it.Kind != "C") sb.Append(" · static");
        if (overloads > 0) sb.Append($" · +{overloads} overload{(overloads > 1 ? "s" : "")}");
        if (it.Obsolete != null) sb.Append(" · OBSOLETE: ").Append(it.Obsolete);
        if (!string.IsNullOrEmpty(it.Sum)) sb.Append(" — ").Append(it.Sum);
        return sb.ToString();
    }
    /// <summary>
    /// Names compared against an item's type without its generic arguments, or against the last
    /// namespace part plus the type; "Intersect.Intersection" matches the second form.
    /// </summary>
    private static readonly HashSet<string> CoreTypes = new()
    {
        "Brep", "Curve", "Mesh", "Surface", "NurbsCurve", "NurbsSurface", "Point3d", "Vector3d", "Plane", "Line",
        "Polyline", "PolylineCurve", "Circle", "Arc", "Box", "BoundingBox", "Transform", "Interval", "Extrusion",
        "Intersect.Intersection", "AreaMassProperties", "VolumeMassProperties", "RhinoDoc", "ObjectTable", "LayerTable",
        "Layer", "ObjectAttributes", "RhinoObject", "RhinoView", "RhinoViewport", "GH_Document", "GH_Component",
        "IGH_Component", "IGH_Param", "IGH_DocumentObject", "GH_Structure", "GH_Path", "DataTree", "GH_ParamAccess",
    };
    /// <summary>Query words: camel-case splits, lowercased ("BrepFace" -> brep, face).</summary>
    private static IEnumerable<string> Words(string s) => Regex.Matches(s ?? "", @"[A-Z]?[a-z]+|[A-Z]+(?![a-z])|\d+").Select(m => m.Value.ToLowerInvariant());
    /// <summary>How "core" a match is: rhinoscriptsyntax 1.5, core types 3, the main geometry, document and kernel namespaces 2, their sub-namespaces and a few input/display ones 1, interop and UI plumbing -2.</summary>
    private static double NsWeight(ApiItem it)
    {
        var ns = it.Ns ?? "";
        if (it.Src == "rs") return 1.5;
        var type = (it.Type ?? "").Split('<')[0];
        // For example, any member of Curve or Point3d scores 3, whatever its namespace.
        if (CoreTypes.Contains(type) || CoreTypes.Contains(ns.Split('.').Last() + "." + type)) return 3;
        if (ns == "Rhino.Geometry" || ns == "Rhino.DocObjects" || ns == "Rhino" || ns == "Grasshopper.Kernel") return 2;
        if (ns.StartsWith("Rhino.Geometry.") || ns.StartsWith("Rhino.DocObjects.") || ns.StartsWith("Grasshopper.Kernel.")
            || ns == "Rhino.Display" || ns == "Rhino.Input" || ns == "Rhino.Input.Custom" || ns == "GH_IO.Serialization")
            return 1;
        if (ns.Contains("Interop") || ns.Contains("Runtime.InteropWrappers") || ns.StartsWith("Rhino.UI.Controls") || ns.StartsWith("Grasshopper.GUI"))
            return -2;
        return 0;
    }
    private static double Score(ApiItem it, List<string> toks, string member, string type)
    {
        // Returns 0 for items that do not match; Query drops every item that does not score above
        // 0.
        double s = 0;
        var n = it.Name.ToLowerInvariant();
        var ty = (it.Type ?? "").ToLowerInvariant();
        if (member != null)
        {
            // For "Type.Member" queries the item's type, less any generic parameters, must match
            // exactly or as the last dotted part. Any rhinoscriptsyntax item matches when the type
            // is "rs" or "rhinoscriptsyntax".
            ty = ty.Split('<')[0];
            if (ty != type && !ty.EndsWith("." + type) && !(it.Src == "rs" && (type == "rs" || type == "rhinoscriptsyntax")))
                return 0;
            // Member scoring: an exact name gets 100, a name prefix 40, and a substring 20. For
            // "Curve.Off", the member Offset on Curve scores 40 plus NsWeight 3, which is 43.
            if (n == member) s += 100;
            else if (n.StartsWith(member)) s += 40;
            else if (n.Contains(member)) s += 20;
            else return 0;
            return s + NsWeight(it) - (it.Obsolete != null ? 30 : 0);
        }
        if (toks.Count == 0) return 0;                                       // nothing left to match: no item matches
        var name1 = new HashSet<string>(Words(it.Name));
        var type1 = new HashSet<string>(Words(it.Type));
        var sum = (it.Sum ?? "").ToLowerInvariant();
        foreach (var t in toks)
        {
            double w = 0;
            if (n == t) w = 12;
            else if (name1.Contains(t)) w = 7;
            else if (n.StartsWith(t)) w = 6;
            else if (n.Contains(t)) w = 4;
            // A token equal to the whole type name lifts the type's own entry to 14, above any
            // name match, and its members to 5.
            if (ty == t) w = Math.Max(w, it.Kind == "T" ? 14 : 5);
            else if (type1.Contains(t)) w = Math.Max(w, 3);
            // The summary is checked only as a last resort. The token must begin a word there, and
            // it is worth just 1.5.
            if (w == 0 && Regex.IsMatch(sum, @"\b" + Regex.Escape(t))) w = 1.5;
            if (w == 0) return 0;                                            // AND across words: every keyword must match something
            s += w;
        }
        s += NsWeight(it);
        if (it.Kind == "M" || it.Kind == "S" || it.Kind == "T") s += 1;     // a callable or a type to instantiate beats a bare field
        if (it.Kind == "F" || it.Kind == "E") s -= 1;
        if (string.IsNullOrEmpty(it.Sum)) s -= 1;                           // no documentation, shown last
        if (it.Obsolete != null) s -= 20;
        return s;
    }
    public static void Query(Args a, Reply r)
    {
        // The query comes from filter, else name. Level defaults to "list", limit is clamped to
        // 1..40, and a negative offset counts as 0.
        var q = (a.Str("filter", null) ?? a.Str("name", null) ?? "").Trim();
        var level = (a.Str("level", null) ?? "list").ToLowerInvariant();
        var limit = Math.Clamp(a.Int("limit", 10), 1, 40);
        var offset = Math.Max(0, a.Int("offset", 0));
        var items = Items(r);
        if (q.Length == 0)
        {
            // An empty query reports the item count for each source and usage hints instead of
            // searching.
            r.Line("API reference: " + string.Join(", ", SrcNames.Select(s => $"{s} {items.Count(i => i.Src == s)}")) + " items (rc RhinoCommon, gh Grasshopper SDK, rs rhinoscriptsyntax).");
            r.Line("search: filter:'loft curves' · 'Brep.CreateFromLoft' · 'Brep' (type overview) · 'rs.AddLoftSrf' · 'src:gh GH_Document' · level:'detail' for full docs of one member.");
            r.Line("tidy Markdown per namespace: " + Path.Combine(Dir, "md"));
            return;
        }
        string src = null;
        var mSrc = Regex.Match(q, @"\bsrc:(rc|gh|rs)\b", RegexOptions.IgnoreCase);
        // The "src:" token is cut out of the query so it does not become a keyword.
        if (mSrc.Success) { src = mSrc.Groups[1].Value.ToLowerInvariant(); q = q.Remove(mSrc.Index, mSrc.Length).Trim(); }
        // An "rs." or "rhinoscriptsyntax." prefix forces the rhinoscriptsyntax source but stays in
        // the query, so Score can match the type "rs".
        if (Regex.IsMatch(q, @"^(rs|rhinoscriptsyntax)\.", RegexOptions.IgnoreCase)) { src = "rs"; }
        var pool = src == null ? items : items.Where(i => i.Src == src).ToList();
        // "Namespace.Type.Member" / "Type.Member": type and member, case-insensitive
        string member = null, type = null;
        // Only the last two dotted parts count. "Rhino.Geometry.Brep.CreateFromLoft" gives type
        // "brep" and member "createfromloft".
        var mName = Regex.Match(q, @"^(?:[\w]+\.)*?([\w]+)\.([\w]+)$");
        if (mName.Success && !q.Contains(' '))
        {
            type = mName.Groups[1].Value.ToLowerInvariant();
            member = mName.Groups[2].Value.ToLowerInvariant();
        }
        if (member == null && !q.Contains(' '))
        {
            // a bare type name: answer with the type's overview
            var types = pool.Where(i => i.Kind == "T" && (i.Name.Equals(q, StringComparison.OrdinalIgnoreCase) || (i.Ns + "." + i.Type).Equals(q, StringComparison.OrdinalIgnoreCase))).ToList();
            if (types.Count > 0)
            {
                TypeOverview(pool, types.OrderByDescending(NsWeight).First(), types.Count, r, level == "detail");
                return;
            }
        }
        // In member mode the token list is empty, since Score ignores it there. Otherwise the
        // tokens join the camel-case words with the raw lower-case runs, so "add_srf" gives add,
        // srf and add_srf.
        var toks = member != null ? new List<string>() : Words(q).Concat(Regex.Matches(q.ToLowerInvariant(), @"[a-z0-9_]+").Select(x => x.Value)).Distinct().ToList();
        // Single-letter tokens are dropped unless they are digits.
        toks = toks.Where(t => t.Length > 1 || char.IsDigit(t[0])).Distinct().ToList();
        // A token contained in another token that is a whole query word is dropped. For
        // "BrepFace", brep and face are removed and only "brepface" remains, which then matches
        // the type BrepFace exactly.
        toks = toks.Where(t => !toks.Any(o => o != t && o.Contains(t) && q.ToLowerInvariant().Split(new[] { ' ', '.' }).Contains(o))).ToList();
        var scored = pool.Select(i => (it: i, s: Score(i, toks, member, type))).Where(x => x.s > 0).ToList();
        if (scored.Count == 0)
        {
            r.Line("no API match for '" + q + "'" + (src != null ? " in " + src : "") + ".");
            var near = Near(pool, q);
            if (near.Count > 0)
                r.Line("did you mean: " + string.Join(", ", near));
            r.Line("try fewer or different words (e.g. 'loft', 'Curve.Offset', 'rs.AddCurve').");
            return;
        }
        // overloads (same source, type, name and kind) are one entry, led by their best-scoring one
        var ranked = scored.GroupBy(x => x.it.Src + "|" + x.it.Type + "|" + x.it.Name + "|" + x.it.Kind)
            .Select(g => (first: g.OrderByDescending(x => x.s).ThenBy(x => x.it.Obsolete != null ? 1 : 0).ThenBy(x => x.it.Sig.Length).First(), n: g.Count(), overloads: g.Select(x => x.it).ToList())).OrderByDescending(g => g.first.s).ToList();
        // The detail view is shown when it is asked for, when a single group matches, or when a
        // Type.Member query has exactly one group at 100 or more, which means one exact member
        // name.
        if (level == "detail" || ranked.Count == 1 || (member != null && ranked[0].first.s >= 100 && (ranked.Count == 1 || ranked[1].first.s < 100)))
        {
            var best = ranked[0];
            // Obsolete overloads are hidden unless every overload is obsolete; in that case the
            // group's first overload is shown.
            Detail(best.overloads.Where(x => x.Obsolete == null).DefaultIfEmpty(best.overloads[0]).ToList(), r);
            if (ranked.Count > 1)
                r.Line("(also: " + string.Join(", ", ranked.Skip(1).Take(5).Select(x => (x.first.it.Src == "rs" ? "rs." : x.first.it.Type + ".") + x.first.it.Name)) + ")");
            return;
        }
        var page = ranked.Skip(offset).Take(limit).ToList();
        // The header gives the next offset only when more matches lie beyond this page.
        r.Line($"{ranked.Count} match(es) for '{q}'" + (ranked.Count > offset + limit ? $" (showing {offset + 1}-{offset + page.Count}; offset:{offset + limit} for more)" : "") + ". Full docs: filter:'Type.Member', level:'detail'.");
        foreach (var it in page)
            r.Line(Line(it.first.it, overloads: it.n - 1));
    }
    /// <summary>Typo fallback: member/type/identifier names within a couple of edits of the query's last word, closest first.</summary>
    private static List<string> Near(List<ApiItem> pool, string q)
    {
        // Only the part after the last dot is compared, and parts shorter than three characters
        // give no suggestions.
        var last = q.Split('.').Last().ToLowerInvariant();
        if (last.Length < 3)
            return new List<string>();
        return pool.Where(i => i.Obsolete == null && (i.Kind == "T" || i.Kind == "M" || i.Kind == "S" || i.Kind == "P"))
            .Select(i => (i, d: Lev(i.Name.ToLowerInvariant(), last)))
            .Where(x => x.d <= Math.Max(2, last.Length / 4))
            .OrderBy(x => x.d).ThenByDescending(x => NsWeight(x.i))
            .Select(x => (x.i.Src == "rs" ? "rs." : x.i.Kind == "T" ? "" : x.i.Type + ".") + x.i.Name)
            .Distinct().Take(5).ToList();
    }
    private static int Lev(string a, string b)
    {
        // Names whose length differs by more than 4 return 99 without filling the table. That is
        // already past any threshold Near uses.
        if (Math.Abs(a.Length - b.Length) > 4)
            return 99;
        // Standard edit-distance table: d[i, j] is the cheapest way to turn the first i characters
        // of a into the first j of b, using insertions, deletions and substitutions that cost 1
        // each.
        var d = new int[a.Length + 1, b.Length + 1];
        for (var i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (var j = 0; j <= b.Length; j++) d[0, j] = j;
        for (var i = 1; i <= a.Length; i++)
            for (var j = 1; j <= b.Length; j++)
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
        return d[a.Length, b.Length];
    }
    private static void TypeOverview(List<ApiItem> pool, ApiItem t, int sameName, Reply r, bool full)
    {
        // one terse line per member group at list level, everything at detail level
        r.Line($"{t.Sig}  [{t.Ns}, {SrcLabel(t.Src)}]" + (t.Obsolete != null ? " OBSOLETE: " + t.Obsolete : ""));
        if (!string.IsNullOrEmpty(t.Doc))
            r.Line(Fmt.Trunc(t.Doc, full ? 1500 : 400));
        // Members are gathered by source, namespace and type name; obsolete ones are left out.
        var ms = pool.Where(i => i.Src == t.Src && i.Ns == t.Ns && i.Type == t.Type && i.Kind != "T" && i.Obsolete == null).ToList();
        var ctors = ms.Where(i => i.Kind == "C").ToList();
        if (ctors.Count > 0)
            r.Line("ctor: " + string.Join(" | ", ctors.Take(full ? 12 : 4).Select(c => c.Sig)) + (ctors.Count > (full ? 12 : 4) ? $" | +{ctors.Count - (full ? 12 : 4)}" : ""));
        // Writes one labelled line of member names with overload counts, truncated at list level
        // and skipped when empty.
        void line(string label, IEnumerable<ApiItem> xs)
        {
            var s = Names(xs); if (s.Length > 0) r.Line(label + ": " + (full ? s : Fmt.Trunc(s, 700)));
        }
        line("static", ms.Where(i => i.Static && i.Kind == "M"));
        // Static fields are listed with static properties, while instance fields appear only at
        // detail level.
        line("static props", ms.Where(i => i.Static && (i.Kind == "P" || i.Kind == "F")));
        line("props", ms.Where(i => !i.Static && i.Kind == "P"));
        line("methods", ms.Where(i => !i.Static && i.Kind == "M"));
        if (full)
        {
            line("fields", ms.Where(i => !i.Static && i.Kind == "F"));
            line("events", ms.Where(i => i.Kind == "E"));
            line("operators", ms.Where(i => i.Kind == "O"));
        }
        r.Line("(n) = overloads. Signature: filter:'" + t.Type + ".Name'"
               + (sameName > 1 ? $" · {sameName - 1} other type(s) share this name: use the namespace, e.g. '{t.Ns}.{t.Type}'" : "")
               + (full ? "" : " · all members incl. fields/events: level:'detail'"));
    }
    private static string SrcLabel(string s) => s == "rc" ? "RhinoCommon" : s == "gh" ? "Grasshopper SDK" : "rhinoscriptsyntax";
    /// <summary>Up to six overloads with their signatures and docs; doc lines already shown for an earlier overload are left out, examples are kept whole.</summary>
    private static void Detail(List<ApiItem> overloads, Reply r)
    {
        // The first overload supplies the heading for the whole group.
        var h = overloads[0];
        r.Line($"{(h.Src == "rs" ? "rhinoscriptsyntax" : h.Ns + "." + h.Type)}.{h.Name}  [{SrcLabel(h.Src)}]");
        var shown = 0;
        var seen = new HashSet<string>();
        foreach (var it in overloads.Take(6))
        {
            shown++;
            // Each signature line is built by Line with its one-liner removed, since the doc text
            // follows it.
            r.Line((overloads.Count > 1 ? $"{shown}) " : "") + Line(it).Split(" — ")[0]);
            var lines = (it.Doc ?? "").Split('\n').Where(l => l.Trim().Length > 0).ToList();
            var kept = new List<string>();
            // inEx is reset for each overload. From the "example:" line onward every line is kept,
            // even when an earlier overload showed the same line.
            var inEx = false;
            foreach (var l in lines)
            {
                if (l.StartsWith("example:")) inEx = true;
                // seen spans all overloads, so parameter or remarks lines repeated word for word
                // are shown only once.
                if (inEx || seen.Add(l)) kept.Add(l);
            }
            if (shown > 1)
                kept = kept.Where(l => !l.StartsWith("python: ")).ToList();
            var text = string.Join("\n", kept);
            if (text.Length > 0)
                r.Line(Indent2(Fmt.Trunc(text, shown == 1 ? 1600 : 500)));
        }
        if (overloads.Count > 6)
            r.Line($"(+{overloads.Count - 6} more overloads)");
    }
    private static string Indent2(string s) => string.Join("\n", s.Split('\n').Select(l => "   " + l));
    private static readonly string[] SrcNames = { "rc", "gh", "rs" };
    /// <summary>
    /// Lists names alphabetically, with an overload count in parentheses when a name repeats, as in
    /// "Offset(3) Reverse".
    /// </summary>
    internal static string Names(IEnumerable<ApiItem> xs) =>
        string.Join(" ", xs.GroupBy(x => x.Name).OrderBy(g => g.Key).Select(g => g.Key + (g.Count() > 1 ? $"({g.Count()})" : "")));
    /// <summary>
    /// Cleaned doc-comment parts for one XML member entry. Any section may be null; Params keeps
    /// the parameter order found in the XML.
    /// </summary>
    private class XDoc
    {
        public string Summary, Returns, Remarks, Example, Value;
        public List<(string Name, string Txt)> Params = new();
    }
}
