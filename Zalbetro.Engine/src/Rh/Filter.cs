using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Zalbetro.Engine.Rh;

/// <summary>
/// Selection list for `rh select` and `rh filter`. A term containing `:` after its
/// first character (and not a GUID) is read as key:value. Terms (all must match):
///   r3,r4,...            specific objects (from rh find names / rh select)
///   sel | selected       whatever is currently selected in the viewport
///   hidden
///   all | *              everything
///   layer:<gh-path>      on that layer — exact or underneath (Acc::Struct::Pier)
///   type:curve| surface | breps | solid | mesh | block | text | point
///   name:<application name>   Rhino object NAME attribute
///   cells:<cells>              centre of the object's box lies in those view cells
///   bbox:x0,y0,z0,x1,y1,z1     intersecting that box
///   inside:x0,...              wholly inside that box
/// </summary>
public class Filter
{
    public List<Guid> Ids = new List<Guid>();
    public List<string> BadHandles = new List<string>();
    public string Layer, Type, Name, Cells;
    public BoundingBox? Box;
    public bool Selected, IncludeHidden, Inside;

    static bool Exact(string text, string pattern) => Fmt.Match(text, pattern);
    static bool LayerMatches(Layer l, string pattern) => Exact(l.FullPath, pattern) || Exact(l.Name, pattern)
        || l.FullPath.StartsWith(pattern + "::", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Inside and IncludeHidden alone never make a filter non-empty, and "all" sets nothing, so
    /// "all" parses as empty.
    /// </summary>
    public bool IsEmpty => Ids.Count == 0 && BadHandles.Count == 0 && Layer == null && Type == null
        && Name == null && Cells == null && Box == null && !Selected;

    static readonly string[] Keywords = { "sel", "selected", "hidden", "all", "*" };

    public static Filter Parse(string s)
    {
        var f = new Filter();
        if (string.IsNullOrWhiteSpace(s)) return f;
        foreach (var tok0 in Fmt.FilterTokens(s, Keywords))
        {
            var tok = tok0.Trim();
            int c = tok.IndexOf(':');
            // A GUID such as a braced or hyphenated form may contain no colon, but this keeps any
            // GUID-shaped token out of key:value parsing; c > 0 also means a leading colon is not
            // a key.
            if (c > 0 && !Guid.TryParse(tok, out _))
            {
                string key = tok.Substring(0, c).ToLowerInvariant();
                string val = tok.Substring(c + 1);
                switch (key)
                {
                    case "layer": f.Layer = val; break;
                    case "type": f.Type = val.ToLowerInvariant(); break;
                    case "name": f.Name = val; break;
                    case "cells": case "cell": f.Cells = val; break;
                    case "bbox": f.Box = ParseBox(val); break;
                    // bbox and inside share Box; the later term wins, and Inside stays true once
                    // any inside term was seen.
                    case "inside": case "in": f.Box = ParseBox(val); f.Inside = true; break;
                    default: throw new ToolError($"unknown filter key '{key}'",
                        "filter keys: layer: type: name: cells: bbox: inside: plus handles (r3), 'sel', 'hidden'");
                }
                continue;
            }
            if (tok == "sel" || tok == "selected") f.Selected = true;
            else if (tok == "hidden") f.IncludeHidden = true;
            else if (tok == "all" || tok == "*") { /* everything */ }
            else if (Handles.TryRh(tok, out var g)) f.Ids.Add(g);
            else if (Handles.IsRhHandle(tok)) f.BadHandles.Add(tok);
            else if (c < 0 && f.Name == null) f.Name = tok;
            else throw new ToolError($"cannot parse filter token '{tok}'", null);
        }
        return f;
    }

    static BoundingBox ParseBox(string v)
    {
        var p = v.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                 .Select(x => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        // Exactly six numbers are required; double.Parse throws on a non-numeric part before this
        // check. Corners may be given in either order.
        if (p.Length != 6) throw new ToolError("bbox needs 6 numbers: x0,y0,z0,x1,y1,z1", null);
        return new BoundingBox(new[] { new Point3d(p[0], p[1], p[2]), new Point3d(p[3], p[4], p[5]) });
    }

    /// <summary>Rhino object type matcher: curve, surface, brep, solid, mesh, block, text, point.</summary>
    public static bool TypeMatches(GeometryBase g, string type)
    {
        if (type == null) return true;
        string w = Geo.TypeWord(g);
        switch (type)
        {
            case "curve": case "curves": return g is Curve;
            case "breps": case "solid": case "brep": return g is Brep || g is Extrusion;
            // A single-face brep counts as a surface, so such an object also matches "brep".
            case "surface": return g is Surface || (g is Brep bb && bb.Faces.Count == 1);
            case "mesh": return g is Mesh;
            case "point": case "points": return g is Point || g is PointCloud;
            case "block": return g is InstanceReferenceGeometry;
            case "text": case "annotation": return g is AnnotationBase || g is TextDot;
            // Any other type word matches by prefix of the geometry's type word, so "ext" matches
            // whatever TypeWord begins with it.
            default: return w.StartsWith(type, StringComparison.OrdinalIgnoreCase);
        }
    }

    public List<RhinoObject> Apply(RhinoDoc doc)
    {
        IEnumerable<RhinoObject> pool;
        // Explicit handles, good or bad, replace the document scan, so hidden objects named by handle
        // are still found; ids no longer in the document are dropped silently.
        if (Ids.Count > 0 || BadHandles.Count > 0) pool = Ids.Select(id => doc.Objects.FindId(id)).Where(o => o != null);
        else
        {
            var en = new ObjectEnumeratorSettings
            {
                HiddenObjects = IncludeHidden, LockedObjects = true, NormalObjects = true,
                IncludeLights = false, IncludeGrips = false, DeletedObjects = false, ReferenceObjects = true
            };
            pool = doc.Objects.GetObjectList(en);
        }
        var outp = new List<RhinoObject>();
        var cellTest = Cells != null ? ViewTool.CellTest(Cells, "rhino") : null;
        foreach (var o in pool)
        {
            // IsSelected returns 0 when not selected; any nonzero state is kept.
            if (Selected && o.IsSelected(false) == 0) continue;
            if (Layer != null)
            {
                var lay = doc.Layers[o.Attributes.LayerIndex];
                if (lay == null || !LayerMatches(lay, Layer)) continue;
            }
            if (Name != null && !Exact(o.Attributes.Name, Name)) continue;
            if (!TypeMatches(o.Geometry, Type)) continue;
            if (Box != null || cellTest != null)
            {
                var bb = o.Geometry.GetBoundingBox(true);
                if (Box != null)
                {
                    // Inside tests only the two corners of the object's box; since the filter box
                    // is axis-aligned, both corners inside means the whole box is inside.
                    bool ok = Inside ? Box.Value.Contains(bb.Min) && Box.Value.Contains(bb.Max)
                                     : BoundingBox.Intersection(bb, Box.Value).IsValid;
                    if (!ok) continue;
                }
                // Cells test the box centre, so an object straddling cells matches only the cell
                // holding its centre.
                if (cellTest != null && !cellTest(bb.Center)) continue;
            }
            outp.Add(o);
        }
        return outp;
    }
}
