/*
 * Saves the open Grasshopper definition as ".ghs" shorthand text and opens such files into a new
 * canvas document. Save writes a comment header above the Writer output, then returns a summary.
 * The header holds counts, the source file name, and up to 30 notes of what the shorthand could
 * not hold. Open parses the text and applies it with solutions switched off. It lays out created
 * objects the builder did not position, optionally solves, and reports parse and build errors
 * together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Zalbetro.Engine.Gh.Shorthand;
using static Grasshopper.Instances;

namespace Zalbetro.Engine.Gh;

// .ghs: an editable text file of the open definition. Save writes it as shorthand; Open loads it into a new
// document and lays out the objects the file gives no position.
public static class GhsFile
{
    public const string Ext = ".ghs";

    /// <summary>
    /// Compares the extension case-insensitively; a null path yields "" and so false.
    /// </summary>
    public static bool Is(string path) => string.Equals(Path.GetExtension(path ?? ""), Ext, StringComparison.OrdinalIgnoreCase);

    public static string Save(GH_Document d, string path)
    {
        var opt = WriteOptions.ForFile();
        var objs = d.Objects.ToList();
        var text = Writer.Write(d, objs, opt);
        // Groups are counted as every object that is not a non-group object.
        int objCount = objs.Count(o => o is not GH_Group), groupCount = objs.Count - objCount;

        var sb = new StringBuilder();
        sb.Append("# ghs 1 · Grasshopper definition as Zalbetro shorthand · open: gh_edit {open:'")
          .Append(Path.GetFileName(path)).Append("'} · grammar: query {scope:'docs', filter:'shorthand'}\n");
        sb.Append($"# {objCount} objects, {groupCount} groups · saved {DateTime.Now:yyyy-MM-dd HH:mm}");
        // The source name is added only when the document came from a file that is not itself a
        // .ghs.
        if (d.IsFilePathDefined && !Is(d.FilePath)) sb.Append(" from ").Append(Path.GetFileName(d.FilePath));
        sb.Append('\n');
        foreach (var note in opt.Lost.Take(30)) sb.Append("# not stored: ").Append(note).Append('\n');
        // The shorthand's CRLF endings become LF to match the header lines.
        sb.Append('\n').Append(text.Replace("\r\n", "\n")).Append('\n');

        var dir = Path.GetDirectoryName(path);
        // A bare file name has no directory part to create.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Written as UTF-8 without a byte order mark.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        // KB rounds up from the character count: 1025 characters report 2 KB.
        var msg = $"saved {path} (.ghs text: {objCount} objects, {sb.ToString().Count(c => c == '\n')} lines, {(sb.Length + 1023) / 1024} KB)";
        if (opt.Lost.Count > 0) msg += $"\nnot stored ({opt.Lost.Count}; internalised geometry and Rhino references need a .gh): " + string.Join(" · ", opt.Lost.Take(6));
        return msg;
    }

    // Opens the file as a new document on the canvas. Returns a short summary.
    public static string Open(string path, bool solve, out GH_Document doc)
    {
        if (!File.Exists(path)) throw new ToolError("file not found: " + path);
        var text = File.ReadAllText(path);
        GhCore.EnsureEditor();
        doc = new GH_Document();
        // The document is registered and shown on the canvas before building, so built objects
        // land in the visible document.
        DocumentServer.AddDocument(doc);
        ActiveCanvas.Document = doc;
        var errors = new List<ParseError>();
        var ops = Parser.Parse(text, errors);
        bool wasEnabled = GH_Document.EnableSolutions;
        // Solutions stay off while ops are applied, so the partly built graph is not solved. The
        // finally restores the old setting even if Apply throws.
        GH_Document.EnableSolutions = false;
        BuildResult br;
        try { br = Builder.Apply(doc, ops, true); }
        finally { GH_Document.EnableSolutions = wasEnabled; }
        // Non-group objects created without a position from the file are laid out together.
        var loose = br.Created.Where(o => o is not GH_Group && !br.Placed.Contains(o)).ToList();
        if (loose.Count > 0) Layout.Place(doc, loose);

        int objCount = br.Created.Count(o => o is not GH_Group);
        var sb = new StringBuilder();
        sb.Append($"opened {Path.GetFileName(path)} (.ghs): {objCount} objects, {br.GroupsNew} groups, {br.Wires} wires");
        var problems = errors.Select(e => $"L{e.Line}: parse error: {e.Message}").Concat(br.Errors).ToList();
        // Solves only when solutions were enabled before opening; otherwise the summary says why
        // it did not solve.
        if (solve && wasEnabled)
        {
            var sw = Stopwatch.StartNew();
            doc.NewSolution(false);
            sb.Append($"; solved in {sw.ElapsedMilliseconds}ms");
        }
        else if (solve) sb.Append("; solutions are disabled in Grasshopper (not solved)");
        if (problems.Count > 0)
        {
            sb.Append($"\n{problems.Count} line(s) failed (fix the file or the canvas):");
            // At most 20 problems are listed, though the count covers them all.
            foreach (var p in problems.Take(20)) sb.Append("\n ").Append(p);
        }
        ActiveCanvas?.Refresh();
        return sb.ToString();
    }
}
