/*
 * Holds the result of an oriented box fit and renders it as text: dimensions, shape, an axis or
 * normal description, and the centre.
 */
using System;
using Rhino.Geometry;

namespace Zalbetro.Engine.Rh;

// Oriented box with its dimensions, main axes, centre and a shape class.
public class Obb {
  public Box Box;
  public double L, W, H;
  public Vector3d LongAxis, ShortAxis;       // world-space
  public Point3d Center;
  public string Shape;                        // e.g. linear | planar

  public string Text() {
    string d = Fmt.Dims(L, W, H);
    string ax = "";
    if (Shape == "linear") ax = " " + AxisWord(LongAxis);
    else if (Shape == "planar") ax = " n" + Fmt.V(ShortAxis);
    return $"{d} {Shape}{ax} @{Fmt.P(Center)}";
  }

  static string AxisWord(Vector3d v) {
    v.Unitize(); var cls = AxisClass(v);
    if (cls == "vertical") return cls;
    if (cls == "horizontal") {
      var h = new Vector3d(v.X, v.Y, 0);
      // Flips the horizontal direction so X is non-negative, using Y when X is near zero, so
      // opposite directions print the same.
      if (h.X < -1e-9 || (Math.Abs(h.X) <= 1e-9 && h.Y < 0)) h = -h;
      return "horiz" + Fmt.V(h);
    }
    return "inclined" + Fmt.V(v.Z < 0 ? -v : v);
  }

  public static string AxisClass(Vector3d v) {
    v.Unitize(); double z = Math.Abs(v.Z);
    // A unit axis whose absolute Z exceeds 0.985 counts as vertical, below 0.02 as horizontal, and
    // anything else as inclined.
    return z > 0.985 ? "vertical" : z < 0.02 ? "horizontal" : "inclined";
  }
}
