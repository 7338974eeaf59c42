/*
 * Records the net adds, modifications and deletes on one Rhino document through the static
 * RhinoDoc object events, snapshotting each pre-existing object the first time it changes. Report
 * prints the three sets, collapsing large ones into grouped lines, while Revert uses the added ids
 * and the snapshots to undo. A tracker stays subscribed until it is disposed, either directly or
 * through DetachAll.
 */
using System; using System.IO; using System.Linq; using System.Collections.Generic;
using Rhino; using Rhino.Geometry; using Rhino.DocObjects;

namespace Zalbetro.Engine.Rh;

// DeltaTracker records changes to one RhinoDoc. The global add/delete/
// replace/attr events carry their document, so events from any other
// document are ignored.
public class DeltaTracker : IDisposable {
  /// <summary>
  /// Holds every undisposed tracker so DetachAll can reach them; the static events would otherwise
  /// keep firing into them.
  /// </summary>
  static readonly List<DeltaTracker> Active = new();
  readonly RhinoDoc _doc;
  public readonly HashSet<Guid> Added = new(), Modified = new(), Deleted = new();
  public readonly Dictionary<Guid, object[]> Before = new();   // [geometry, attrs, liveObj]

  public DeltaTracker(RhinoDoc doc) {
    _doc = doc;
    RhinoDoc.AddRhinoObject += OnAdd;
    RhinoDoc.UndeleteRhinoObject += OnAdd;
    RhinoDoc.DeleteRhinoObject += OnDelete;
    RhinoDoc.ReplaceRhinoObject += OnReplace;
    RhinoDoc.ModifyObjectAttributes += OnAttr;
    Active.Add(this);
  }
  /// <summary>
  /// Iterates a copy because Dispose removes the tracker from Active.
  /// </summary>
  public static void DetachAll() { foreach (var t in Active.ToList()) t.Dispose(); }
  public void Dispose() {
    RhinoDoc.AddRhinoObject -= OnAdd;
    RhinoDoc.UndeleteRhinoObject -= OnAdd;
    RhinoDoc.DeleteRhinoObject -= OnDelete;
    RhinoDoc.ReplaceRhinoObject -= OnReplace;
    RhinoDoc.ModifyObjectAttributes -= OnAttr;
    Active.Remove(this);
  }

  void Remember(RhinoObject o) {
    // Keeps only the first snapshot per id, so Before holds the baseline state; objects created
    // inside the delta need none because Revert simply deletes them.
    if (o == null || Added.Contains(o.Id) || Before.ContainsKey(o.Id)) return;
    Before[o.Id] = new object[] { o.Geometry?.Duplicate(), (ObjectAttributes)o.Attributes?.Duplicate(), o };
  }
  void OnAdd(object s, RhinoObjectEventArgs e) {
    if (e.TheObject?.Document != _doc) return;
    var id = e.ObjectId;
    if (Deleted.Remove(id)) { Modified.Add(id); return; }   // undo of an earlier delete
    // An id with a snapshot existed at baseline, so it is not counted as added.
    if (!Before.ContainsKey(id)) Added.Add(id);
  }
  void OnDelete(object s, RhinoObjectEventArgs e) {
    if (e.TheObject?.Document != _doc) return;
    var id = e.ObjectId;
    if (Added.Remove(id)) return;                            // add+delete within the delta: net nothing
    // Snapshot first so Revert can undelete it; dropping it from Modified makes it count only as
    // deleted.
    Remember(e.TheObject); Modified.Remove(id); Deleted.Add(id);
  }
  void OnReplace(object s, RhinoReplaceObjectEventArgs e) {
    if (e.Document != _doc || Added.Contains(e.ObjectId)) return;
    Remember(e.OldRhinoObject); Modified.Add(e.ObjectId);
  }
  void OnAttr(object s, RhinoModifyObjectAttributesEventArgs e) {
    if (e.Document != _doc || Added.Contains(e.RhinoObject.Id)) return;
    // Takes OldAttributes because the object already carries the new ones; an attribute edit
    // leaves geometry unchanged, so the current geometry serves as the baseline.
    if (!Before.ContainsKey(e.RhinoObject.Id)) Before[e.RhinoObject.Id] = new object[] { e.RhinoObject.Geometry?.Duplicate(), (ObjectAttributes)e.OldAttributes?.Duplicate(), e.RhinoObject };
    Modified.Add(e.RhinoObject.Id);
  }

  // grouping key: change mark, [layer], type, rounded dims, shape and axis class
  string Summary(RhinoObject o) {
    string lay = _doc.Layers[o.Attributes.LayerIndex]?.FullPath ?? "?";
    var b = Geo.ComputeObb(o.Geometry);
    // Rounding the dimensions lets near-identical objects share a key; linear shapes also carry
    // their axis class.
    string dims = b == null ? "" : " " + Fmt.Dims(R(b.L), R(b.W), R(b.H)) + " " + b.Shape + (b.Shape == "linear" ? " " + Obb.AxisClass(b.LongAxis) : "");
    return (Added.Contains(o.Id) ? "+ " : "~ ") + $"[{lay}] {Geo.TypeWord(o.Geometry)}{dims}";
  }
  /// <summary>
  /// Rounds to three significant digits: 1234.5 gives m = 10 and 1230. The 1e-9 floor keeps Log10
  /// away from zero.
  /// </summary>
  static double R(double v) { double m = Math.Pow(10, Math.Floor(Math.Log10(Math.Max(Math.Abs(v), 1e-9))) - 2); return Math.Round(v / m) * m; }

  public bool Empty { get { return Added.Count == 0 && Modified.Count == 0 && Deleted.Count == 0; } }

  public void Report(Reply r, int max = 40) {
    if (Empty) { r.Line("rhino: no changes"); return; }
    var parts = new List<string>();
    if (Added.Count > 0) parts.Add($"+{Added.Count}");
    if (Modified.Count > 0) parts.Add($"~{Modified.Count}");
    if (Deleted.Count > 0) parts.Add($"-{Deleted.Count}");
    r.Line("rhino delta " + string.Join(" ", parts) + ":");

    // Deleted objects are no longer in the document, so only added and modified ids are looked up,
    // and ids that cannot be found are dropped.
    var objs = Added.Concat(Modified).Select(id => _doc.Objects.FindId(id)).Where(o => o != null).ToList();
    if (objs.Count <= 12) {
      foreach (var o in objs) r.Line((Added.Contains(o.Id) ? "+ " : "~ ") + Geo.Describe(o, null));
    } else {
      // collapse runs: same summary key -> one aggregate line
      foreach (var g in objs.GroupBy(o => Summary(o)).OrderBy(g => g.Key)) {
        var hs = g.Select(o => Handles.Rh(o.Id)).ToList();
        // Union of each group's boxes gives the z range shown for the group.
        var bb = BoundingBox.Empty; foreach (var o in g) bb.Union(o.Geometry.GetBoundingBox(true));
        r.Line($"{g.Key} ×{g.Count()} {ViewTool.Ranges(hs)} z {Fmt.N(bb.Min.Z)}..{Fmt.N(bb.Max.Z)}");
      }
      r.Line("(details: query filter:'r12 r13' or 'layer:X')");
    }
    if (Deleted.Count > 0) r.Line("- " + ViewTool.Ranges(Deleted.Select(Handles.Rh)));
  }

  // Undo everything recorded since the delta baseline.
  public static string Revert(RhinoDoc doc, IEnumerable<Guid> added, Dictionary<Guid, object[]> before) {
    int rm = 0, rs = 0, fail = 0;
    // Removes the objects created since the baseline, with the quiet flag set.
    foreach (var id in added) if (doc.Objects.Delete(id, true)) rm++;
    foreach (var kv in before) {
      var geo = kv.Value[0] as GeometryBase; var attrs = kv.Value[1] as ObjectAttributes; var obj = kv.Value[2] as RhinoObject;
      bool ok;
      if (doc.Objects.FindId(kv.Key) != null) {
        // A null snapshot geometry counts as restored; if the generic Replace fails, the
        // type-specific overloads are tried.
        ok = geo == null || doc.Objects.Replace(kv.Key, geo, true) || ReplaceAny(doc, kv.Key, geo);
        // The attribute restore does not affect the success count.
        if (attrs != null) doc.Objects.ModifyAttributes(kv.Key, attrs, true);
      } else {
        // The object is gone, so the stored live object is undeleted; failing that, the snapshot
        // geometry is added again under its original id.
        ok = obj != null && doc.Objects.Undelete(obj);
        if (!ok && geo != null) { var a = attrs?.Duplicate() ?? new ObjectAttributes(); a.ObjectId = kv.Key; ok = doc.Objects.Add(geo, a) != Guid.Empty; }
      }
      if (ok) rs++; else fail++;
    }
    doc.Views.Redraw();
    return $"rhino: removed {rm} added, restored {rs}" + (fail > 0 ? $", {fail} failed" : "");
  }
  static bool ReplaceAny(RhinoDoc doc, Guid id, GeometryBase g) {
    // Selects the typed Replace overload; a point is replaced by its location, and any other type
    // fails.
    switch (g) {
      case Brep b: return doc.Objects.Replace(id, b);
      case Curve c: return doc.Objects.Replace(id, c);
      case Mesh m: return doc.Objects.Replace(id, m);
      case Point p: return doc.Objects.Replace(id, p.Location);
      case Extrusion e: return doc.Objects.Replace(id, e);
      case SubD d: return doc.Objects.Replace(id, d);
      default: return false;
    }
  }
}
