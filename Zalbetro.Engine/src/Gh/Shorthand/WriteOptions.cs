/*
 * Holds output settings with their defaults. ForFile turns off messages and compact mode, turns on
 * File, and removes the object limit.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Rhino.Geometry;

namespace Zalbetro.Engine.Gh.Shorthand;

public class WriteOptions { public bool Messages = true, Data, Compact = true, FullState, File; public int MaxObjects = 200; public List<string> Lost = new(); public static WriteOptions ForFile() => new WriteOptions { Messages = false, Compact = false, File = true, MaxObjects = int.MaxValue }; }
