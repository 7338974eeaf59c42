using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Zalbetro.Engine.Gh;          // GhView.Run, GhPreviewView.Run
using Zalbetro.Engine.Rh;          // Filter, Geo, Obb

namespace Zalbetro.Engine;

public static class ViewTool
{
	private static readonly Regex CellRx = new Regex(@"^[A-Ha-h][1-8](:[A-Ha-h][1-8])?$");
	public static bool IsCells(string s) => s != null && CellRx.IsMatch(s.Trim());

	public static void Run(Args a, Reply r)
	{
		string target = (a.Str("target", "rhino") ?? "rhino").ToLowerInvariant();
		// 'gh' = canvas geometry. 'gh_preview' = live viewport render of the same components.
		if (target == "gh" || target == "grasshopper") { GhView.Run(a, r); return; }
		if (target == "gh_preview" || target == "preview") { GhPreviewView.Run(a, r); return; }
		if (target != "rhino") throw new ToolError($"target '{target}' unknown", "target: rhino | gh | gh_preview");
		RhinoCapture(a, r, null);
	}

	// ---------- shared helpers ----------

	/// <summary>Width, Height. Accepts [400] or [800, 600].</summary>
	public static (int w, int h) Size(Args a)
	{
		var s = a.Nums("size");
		if (s == null || s.Length == 0) return (800, 600);
		int w = (int)Math.Clamp(s[0], 200, 2000);
		// Without a height the image is 4:3; a width of 400 gives 300.
		int h = s.Length > 1 ? (int)Math.Clamp(s[1], 150, 2000) : (int)(w * 0.75);
		return (w, h);
	}

	public static string SaveImage(Bitmap bmp, string prefix)
	{
		string root = Path.Combine(Entry.AppDir, "captures");
		string day = Path.Combine(root, DateTime.Now.ToString("yyyyMMdd"));
		Directory.CreateDirectory(day);
		PruneOldCaptures(root);

		string stem = $"{prefix}_{DateTime.Now:HHmmss_fff}.png";
		string path = Path.Combine(day, stem);
		bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);

		// capture_copy_dir: optional second directory that receives a copy of every capture.
		string extra = EngineConfig.Str("capture_copy_dir", null);
		if (!string.IsNullOrEmpty(extra))
			try { Directory.CreateDirectory(extra); File.Copy(path, Path.Combine(extra, stem), true); } catch { }

		return path;
	}

	/// <summary>Keeps the capture folders of the last 7 days and deletes older ones. Runs at most
	/// once per process, so repeated captures do not each rescan the directory.</summary>
	private static void PruneOldCaptures(string root)
	{
		if (Entry.State.ContainsKey("captures.pruned")) return;
		Entry.State["captures.pruned"] = true;
		try
		{
			// A folder whose name is not a yyyyMMdd date is never deleted.
			var cutoff = DateTime.Now.Date.AddDays(-7);
			foreach (var dir in Directory.GetDirectories(root))
				if (DateTime.TryParseExact(Path.GetFileName(dir), "yyyyMMdd",
						System.Globalization.CultureInfo.InvariantCulture,
						System.Globalization.DateTimeStyles.None, out var day) && day < cutoff)
					Directory.Delete(dir, true);
		}
		catch { }
	}

	// ---------- RH ---------- working set

	/// <summary>rh11 rh12 rh13 rh20 rh21 -> "rh11-rh13 rh20 rh21". Only runs of 3+ are compressed.</summary>
	public static string Ranges(IEnumerable<string> handles)
	{
		var groups = handles.Where(h => !string.IsNullOrEmpty(h))
			.GroupBy(h => new string(h.TakeWhile(char.IsLetter).ToArray()));
		var parts = new List<string>();
		foreach (var g in groups)
		{
			var nums = g.Select(h => { int n; return int.TryParse(h.Substring(g.Key.Length), out n) ? n : -1; })
						.Where(n => n >= 0).Distinct().OrderBy(n => n).ToList();
			for (int i = 0; i < nums.Count; i++)
			{
				int j = i;
				while (j + 1 < nums.Count && nums[j + 1] == nums[j] + 1) j++;
				// Run of three or more gives a range, two gives both handles, one gives the handle
				// alone; duplicates were removed above.
				parts.Add(j > i + 1 ? $"{g.Key}{nums[i]}-{g.Key}{nums[j]}" : j == i + 1 ? $"{g.Key}{nums[i]} {g.Key}{nums[j]}" : $"{g.Key}{nums[i]}");
				i = j;
			}
		}
		return string.Join(" ", parts);
	}

	// ---------- zoom memory ----------

	private static Dictionary<string, object> Record
	{
		get => Entry.State.TryGetValue("view.rhino", out var v) ? v as Dictionary<string, object> : null;
		set => Entry.State["view.rhino"] = value;
	}

	/// <summary>Resolve a cells reference against the stored last-view record into a screen-space
	/// predicate, so objects can be tested against a region of the previous view without
	/// re-picking the viewport.</summary>
	public static Func<Point3d, bool> CellTest(string cells, string target)
	{
		if (target == "gh") return null; // canvas drawings are never viewport-refilterable
		var prev = Record ?? throw new ToolError("no previous rhino view", "call view first, then use cells from its grid");
		var xf = (Rhino.Geometry.Transform)prev["xform"];
		int bw = (int)prev["bw"], bh = (int)prev["bh"];
		var crop = (RectangleF)prev["crop"];
		var sub = GridOverlay.Parse(cells);
		// Cells are relative to the previous image, which may itself be a crop, so the
		// sub-rectangle is nested inside the stored crop in the full capture's 0..1 space.
		var reg = new RectangleF(crop.X + sub.X * crop.Width, crop.Y + sub.Y * crop.Height,
			sub.Width * crop.Width, sub.Height * crop.Height);
		return p =>
		{
			var sp = p;
			sp.Transform(xf);
			// The stored transform maps to the uncropped bw x bh image, so dividing by bw and bh
			// gives the same 0..1 space as the region.
			return reg.Contains((float)(sp.X / bw), (float)(sp.Y / bh));
		};
	}

	// ---------- RH ---------- viewport capture

	/// <param name="extra">Optional per-call hook that fills the capture context before the camera is set.</param>
	public static void RhinoCapture(Args a, Reply r, Action<RhinoDoc, CaptureContext> extra)
	{
		var doc = RhinoDoc.ActiveDoc ?? throw new ToolError("no active Rhino document");
		var (w, h) = Size(a);
		string focus = a.Str("focus", null)?.Trim();
		string tags = (a.Str("tags", "auto") ?? "auto").ToLowerInvariant();
		bool isolate = a.Bool("isolate", false);
		bool grid = a.Bool("grid", true);
		int tagLimit = a.Int("tag_limit", 30);

		// PickView may restore a named view into this view, so its camera is taken first.
		var rv0 = doc.Views.ActiveView ?? doc.Views.GetViewList(ViewTypeFilter.Model).FirstOrDefault();
		var before = rv0 == null ? null : new ViewportInfo(rv0.ActiveViewport);
		var rv = PickView(doc, a.Str("view", null), out var proj, out var iso);
		var vp = rv.ActiveViewport;

		// Save everything we're about to change so the user's view is restored at the end.
		var saveInfo = rv == rv0 ? before : new ViewportInfo(vp);
		var saveDisplay = vp.DisplayMode;
		var prev = Record;
		var conduit = new CaptureConduit();
		RectangleF crop = new RectangleF(0, 0, 1, 1);
		HashSet<Guid> focusIds = null;
		int zoomFactor = 1;

		// Extra data a caller may hand over for this capture; empty unless the hook fills it.
		var ctx = new CaptureContext();
		Bitmap full = null;

		try
		{
			// The display mode is shared by the document's views; mode:'current' keeps whatever is set.
			string modeName = a.Str("mode", "shaded");
			if (modeName != "current")
				SetDisplayMode(vp, modeName);

			// The hook runs after display-mode setup and before focus/zoom, so the camera choice below wins.
			if (extra != null) extra(doc, ctx);

			// ----- focus / camera -----
			if (IsCells(focus))
			{
				if (prev == null) throw new ToolError("no previous rhino view to zoom into", "call view without focus first");

				vp.SetViewProjection(prev["cam"] as ViewportInfo, true);
				var oldCrop = (RectangleF)prev["crop"];
				var sub = GridOverlay.Parse(focus);
				crop = new RectangleF(oldCrop.X + sub.X * oldCrop.Width, oldCrop.Y + sub.Y * oldCrop.Height,
					sub.Width * oldCrop.Width, sub.Height * oldCrop.Height);
				// Render more pixels when zooming into an already-cropped region. Cap so the bitmap stays sane.
				zoomFactor = (int)Math.Ceiling(1.0 / Math.Max(crop.Width, crop.Height));
				int oldW = (int)prev["bw"], oldH = (int)prev["bh"];
				// The size comes from the previous record, not from the size option, so the crop
				// coordinates stay consistent with the stored transform.
				w = oldW; h = oldH;
				// With an 800x600 previous view, factor 10 already makes an 8000-pixel-wide
				// render, so deeper nesting is refused.
				if (w * zoomFactor > 8000 || h * zoomFactor > 8000) throw new ToolError("zoom too deep for region crop",
					"focus on handles (e.g. focus:'r12 r13') or a filter instead of nested cells");
				focus = $"region {focus} of previous view (x{zoomFactor})";
				if (prev.TryGetValue("isolate", out var iv) && iv is HashSet<Guid> h0) { focusIds = h0; conduit.Show = h0; }
			}
			else
			{
				if (proj != null) vp.SetProjection(proj.Value, null, false);
				if (iso)
				{
					vp.ChangeToParallelProjection(true);
					// Camera sits on the (1,-1,1) diagonal looking back at the origin with Z up.
					vp.SetCameraLocations(Point3d.Origin, new Point3d(1, -1, 1) * 100);
					vp.SetCameraDirection(new Vector3d(-1, 1, -1), false);
					vp.CameraUp = Vector3d.ZAxis;
				}

				if (ctx.ZoomBox.HasValue) { vp.ZoomBoundingBox(ctx.ZoomBox.Value); focus = "zoom to GH preview"; }
				else if (!string.IsNullOrEmpty(focus) && focus != "all" && focus != "extents" && focus != "keep")
				{
					var objs = Filter.Parse(focus).Apply(doc);
					if (objs.Count == 0) throw new ToolError($"focus '{focus}' matched nothing",
						"use handles from query/view, a filter like 'layer:Walls', or cells like C3:E5");
					var bb = BoundingBox.Empty;
					foreach (var o in objs) bb.Union(o.Geometry.GetBoundingBox(true));
					vp.ZoomBoundingBox(bb);
					focusIds = new HashSet<Guid>(objs.Select(o => o.Id));
					focus = $"focus {objs.Count} object(s)";
				}
				else if (focus == "keep" && prev != null)
				{
					vp.SetViewProjection(prev["cam"] as ViewportInfo, true);
					focus = "previous camera";
				}
				else if (focus == "keep") focus = "user camera";
				else { vp.ZoomExtents(); focus = "zoom extents"; }

				if (isolate && focusIds != null) conduit.Show = focusIds;
			}
			// Also covers the cells branch, where isolation is otherwise only inherited from the
			// previous record.
			if (isolate && focusIds != null) conduit.Show = focusIds;

			// Let the conduit draw the handed-over geometry at capture time.
			conduit.Geometry = ctx.Geometry;

			var cam = new ViewportInfo(vp);

			// ----- viewport aspect -----
			// The Rhino viewport is not resized; the image is shrunk to match the viewport's aspect instead.
			var vpSz = vp.Size;
			double vpAspect = (double)vpSz.Width / Math.Max(1, vpSz.Height);
			// Wider request than viewport: keep h and narrow w; otherwise keep w and shorten h.
			// Example: 800x600 against a 2.0 viewport becomes 800x400.
			if ((double)w / h > vpAspect)
				w = Math.Max(100, (int)Math.Round(h * vpAspect));
			else
				h = Math.Max(100, (int)Math.Round(w / vpAspect));

			// Transform world -> image (w x h): world to viewport screen, then scaled by w / vpW and h / vpH.
			var xfBase =
				Transform.Scale(Plane.WorldXY, w / (double)vpSz.Width, h / (double)vpSz.Height, 1) *
				vp.GetTransform(CoordinateSystem.World, CoordinateSystem.Screen);

			conduit.Enabled = true;
			try
			{
				// show the construction grid only when asked; construction and world axes are always hidden.
				bool rGrid = a.Bool("rhino_grid", false);
				bool pGrid = vp.ConstructionGridVisible, pAxes = vp.ConstructionAxesVisible, pWorld = vp.WorldAxesVisible;
				vp.ConstructionGridVisible = rGrid;
				vp.ConstructionAxesVisible = false;
				vp.WorldAxesVisible = false;
				try
				{
					// aspect is already matched; capturing at the requested size directly yields native image quality
					full = rv.CaptureToBitmap(new System.Drawing.Size(w * zoomFactor, h * zoomFactor), vp.DisplayMode);
				}
				finally
				{
					vp.ConstructionGridVisible = pGrid;
					vp.ConstructionAxesVisible = pAxes;
					vp.WorldAxesVisible = pWorld;
				}
			}
			finally { conduit.Enabled = false; }
			if (full == null) throw new ToolError("capture returned nothing", "Rhino could not render offscreen; try a smaller size or another display mode");

			if (a.Bool("debug", false)) r.Note($"vp {vpSz.Width}x{vpSz.Height}, mode {vp.DisplayMode.EnglishName}, capture {full.Width}x{full.Height}");

			// Crop zoomed captures to the zoom region.
			if (zoomFactor > 1 || crop.Width < 0.999f)
			{
				var src = new RectangleF(crop.X * full.Width, crop.Y * full.Height, crop.Width * full.Width, crop.Height * full.Height);
				// Keep extracted image strictly proportional with standard viewport capture (w by h)
				float s = Math.Min(w / src.Width, h / src.Height);
				int iw = (int)Math.Round(src.Width * s), ih = (int)Math.Round(src.Height * s);
				var cropped = new Bitmap(iw, ih);
				using (var g = Graphics.FromImage(cropped))
				{
					g.InterpolationMode = InterpolationMode.HighQualityBicubic;
					g.DrawImage(full, new Rectangle(0, 0, iw, ih), src, GraphicsUnit.Pixel);
				}
				full.Dispose();
				full = cropped;
			}

			int iwF = full.Width, ihF = full.Height;
			// --- world-point -> image pixel ---
			Func<Point3d, PointF?> toImg = p =>
			{
				// In perspective, points behind the camera plane have no image position.
				if (cam.IsPerspectiveProjection && (p - cam.CameraLocation) * cam.CameraDirection <= 0) return null;
				var sp = p;
				sp.Transform(xfBase);
				// sp is now in full-image pixel space; shift to our (possibly cropped) frame
				double x = sp.X / w, y = sp.Y / h;
				return new PointF((float)((x - crop.X) / crop.Width * iwF), (float)((y - crop.Y) / crop.Height * ihF));
			};

			// ----- tags -----
			var settings = new RhinoObject.ObjectEnumeratorSettings
			{
				HiddenObjects = false, LockedObjects = true,
				NormalObjects = true, IncludeLights = false,
				IncludeGrips = false, VisibleFilter = true
			};
			var anchorHit = new List<(RhinoObject o, PointF p)>();
			var cellCount = new Dictionary<string, int>();
			var bounds = new RectangleF(0, 0, iwF, ihF);
			foreach (var o in doc.Objects.GetObjectList(settings))
			{
				if (conduit.Show != null && !conduit.Show.Contains(o.Id)) continue;

				var bb = o.Geometry.GetBoundingBox(true);
				if (!bb.IsValid) continue;

				var anchor = toImg(bb.Center);
				if (anchor == null || !bounds.Contains(anchor.Value)) continue;

				anchorHit.Add((o, anchor.Value));
				string cell = GridOverlay.CellOf(anchor.Value.X / iwF, anchor.Value.Y / ihF);
				cellCount[cell] = cellCount.TryGetValue(cell, out var pc) ? pc + 1 : 1;
			}

			var placeTags = anchorHit;
			

			// a focus without isolation tags only the focused objects
			if (focusIds != null && conduit.Show == null)
				placeTags = placeTags.Where(x => focusIds.Contains(x.o.Id)).ToList();

			bool doTags = tags == "on" || tags == "true" || tags == "all" ||
						  (tags == "auto" && placeTags.Count <= tagLimit);
			if (tags == "off" || tags == "false" || tags == "none") doTags = false;
			var placed = new List<string>(); var unplaced = new List<string>(); var behind = new List<string>();

			using (var g = Graphics.FromImage(full))
				{
				if (grid) GridOverlay.Draw(g, iwF, ihF);

				using (var font = new Font("Segoe UI", 8.5f, FontStyle.Bold))
				{
					var placer = new LabelPlacer(g, new RectangleF(1, 1, iwF - 2, ihF - 2), font);
					var items = new List<LabelItem>();
					string displayModeName = vp.DisplayMode.EnglishName.ToLowerInvariant();
						// Modes whose names contain wire, ghost or x-ray show geometry through
						// other geometry, so nothing counts as hidden there.
						Func<Point3d, Guid, bool> occ = displayModeName.Contains("wire") || displayModeName.Contains("ghost") || displayModeName.Contains("x-ray") ? (p, id) => false : Occlusion.Build(anchorHit.Select(x => x.o), cam);

					if (doTags && !ctx.SkipRhinoTags)
					foreach (var (o, p) in placeTags.Take(Math.Max(tagLimit, placeTags.Count)))
						items.Add(RhinoLabel(o, toImg, occ));

					// Tags handed over in the capture context are always drawn, regardless of the tag cap.
					if (ctx.Tags != null)
						foreach (var (pt, text, color) in ctx.Tags)
						{
							var sp = toImg(pt);
							if (sp != null) items.Add(PointLabel(text, sp.Value, color));
						}

					placer.PlaceAndDraw(g, items.Where(i => i != null && i.Candidates.Count > 0));
					placed = placer.Placed; unplaced = placer.Unplaced; behind = placer.Behind;
				}
			}

			// ----- save + remember -----
			string path = SaveImage(full, "rhino"); full.Dispose();
			r.Images.Add(path);
			// Stored after a successful save only; later cell focuses and CellTest resolve against
			// this record, including the final crop and the post-aspect w and h.
			Record = new Dictionary<string, object>
			{
				["xform"] = xfBase, ["bw"] = w, ["bh"] = h, ["crop"] = crop, ["cam"] = cam,
				["view"] = rv.ActiveViewport.Name, ["isolate"] = conduit.Show
			};

			// ----- report -----
			r.Line($"rhino view '{rv.ActiveViewport.Name}' {iwF}x{ihF}, {focus}{(conduit.Show != null ? ", isolated" : "")}. Grid A-H x 1-8.");

			if (ctx.SkipRhinoTags)
			{
				// With Rhino tags skipped, the object count line is left out and the
				// too-many-to-tag hint below is suppressed.
				doTags = true; placed = new List<string>();
			}
			else
			{
				r.Line($"{anchorHit.Count} object(s) in frame" + (doTags ? ", tagged: " + Ranges(placed.Where(Handles.IsRhHandle)) : "."));
			}
			
			if (behind.Count > 0)
				r.Line("behind other geometry (faded, '*'): " + Ranges(behind.Where(Handles.IsRhHandle)));
			if (unplaced.Count > 0)
				r.Line("no room for tags: " + Ranges(unplaced.Where(Handles.IsRhHandle)) + " (zoom with focus:cells)");
			if (!doTags && anchorHit.Count > 0)
			{
				// Sorted by row digit, then column letter, so cells read row by row.
				r.Line("cells (count): " + string.Join(" ", cellCount.OrderBy(kv => kv.Key[1]).ThenBy(kv => kv.Key[0]).Select(kv => $"{kv.Key}:{kv.Value}")));
				r.Line($"Too many to tag ({placeTags.Count} > {tagLimit}). Next: view focus:'C3:E5' (region), or focus:'layer:X', or query filter:'cells:C3:E5'.");
			}
			if (ctx.Text != null) r.Line(ctx.Text);
		}
		finally
		{
			// Released here too when drawing or saving throws.
			full?.Dispose();
			// Restore viewport state so the user's view is unchanged after capture.
			try
			{
				// Runs even when capture throws, so the user's camera and display mode are always
				// put back.
				vp.SetViewProjection(saveInfo, true);
				// Compared by id, so the mode is only set back when it actually changed.
				if (vp.DisplayMode.Id != saveDisplay.Id) vp.DisplayMode = saveDisplay;
				rv.Redraw();
			}
			catch (Exception ex) { r.Note($"viewport restore failed: {ex.Message}"); }
		}
	}

	// ---------- views and display modes ----------

	private static RhinoView PickView(RhinoDoc doc, string name, out DefinedViewportProjection? proj, out bool iso)
	{
		proj = null; iso = false;
		var rv = doc.Views.ActiveView ?? doc.Views.GetViewList(ViewTypeFilter.Model).FirstOrDefault();
		if (rv == null) throw new ToolError("no Rhino view available", "open a viewport in Rhino");
		if (string.IsNullOrEmpty(name) || name == "current" || name == "active") return rv;

		switch (name.ToLowerInvariant())
		{
			case "top": proj = DefinedViewportProjection.Top; break;
			case "bottom": proj = DefinedViewportProjection.Bottom; break;
			case "front": proj = DefinedViewportProjection.Front; break;
			case "back": proj = DefinedViewportProjection.Back; break;
			case "left": proj = DefinedViewportProjection.Left; break;
			case "right": proj = DefinedViewportProjection.Right; break;
			case "persp": case "perspective": proj = DefinedViewportProjection.Perspective; break;
			case "iso": case "isometric": iso = true; break;
			default:
				// Viewport names are tried before named views, so a viewport wins on a name clash.
				var rvExact = doc.Views.Find(name, false);
				if (rvExact != null) return rvExact;
				int nv = doc.NamedViews.FindByName(name);
				// A named view is restored into the active viewport, changing the camera before
				// the capture.
				if (nv >= 0) { doc.NamedViews.Restore(nv, rv.ActiveViewport); return rv; }
				throw new ToolError($"view '{name}' not found", "view: current | top | front | right | left | back | persp | iso | <viewport name>");
		}
		return rv;
	}

	/// <summary>Picks a display mode by exact name, then by prefix, then by substring.</summary>
	private static void SetDisplayMode(RhinoViewport vp, string mode)
	{
		if (string.IsNullOrEmpty(mode)) return;
		var all = DisplayModeDescription.GetDisplayModes();
		// Exact, then prefix, then substring, so 'shaded' cannot be captured by a longer name that
		// merely contains it.
		var m = all.FirstOrDefault(d => d.EnglishName.Equals(mode, StringComparison.OrdinalIgnoreCase))
			 ?? all.FirstOrDefault(d => d.EnglishName.StartsWith(mode, StringComparison.OrdinalIgnoreCase))
			 ?? all.FirstOrDefault(d => d.EnglishName.IndexOf(mode, StringComparison.OrdinalIgnoreCase) >= 0);
		if (m == null) throw new ToolError($"display mode '{mode}' not found", "modes: " + string.Join(", ", all.Select(d => d.EnglishName)));
		vp.DisplayMode = m;
	}

	// ---------- drawing ----------

	private sealed class CaptureConduit : DisplayConduit
	{
		public HashSet<Guid> Show;

		/// <summary>Extra geometry in world space, assigned per call from RhinoCapture; the conduit is
		/// local to a single RhinoCapture and discarded with it, so no state leaks between calls.</summary>
		public List<GeometryBase> Geometry;

		protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
		{
			// This geometry lives in no Rhino document, so its extents are added here.
			if (Geometry == null) return;
			foreach (var g in Geometry) e.IncludeBoundingBox(g.GetBoundingBox(false));
		}

		/// <summary>Red shaded material, 35% transparent.</summary>
		private readonly DisplayMaterial _mat = new DisplayMaterial(Color.FromArgb(200, 70, 70), 0.35);

		protected override void PostDrawObjects(DrawEventArgs e)
		{
			// Drawn after the document objects, so it sits on top of any overlapping Rhino geometry.
			if (Geometry == null) return;
			var wire = Color.FromArgb(150, 20, 20);
			foreach (var g in Geometry)
			{
				switch (g)
				{
					case Brep b:
						e.Display.DrawBrepShaded(b, _mat); e.Display.DrawBrepWires(b, wire, 0); break;
					case Extrusion x:
						var eb = x.ToBrep(); e.Display.DrawBrepShaded(eb, _mat); e.Display.DrawBrepWires(eb, wire, 0); break;
					case Mesh m:
						e.Display.DrawMeshShaded(m, _mat); e.Display.DrawMeshWires(m, wire); break;
					case Curve c:
						e.Display.DrawCurve(c, wire, 2); break;
					case Rhino.Geometry.Point p:
						e.Display.DrawPoint(p.Location, PointStyle.RoundSimple, 4, wire); break;
					case Surface s:
						var sb = s.ToBrep(); e.Display.DrawBrepShaded(sb, _mat); e.Display.DrawBrepWires(sb, wire, 0); break;
				}
			}
		}

		protected override void ObjectCulling(CullObjectEventArgs e)
		{
			if (Show != null && e.RhinoObject != null && !Show.Contains(e.RhinoObject.Id)) e.CullObject = true;
		}
	}

	/// <summary>
	/// Data a caller can hand to RhinoCapture through its 'extra' hook for one capture: geometry for
	/// the conduit to draw, tag points with their own colors, an extra report line and a camera fit
	/// box. Callers without a hook leave it empty, and the capture then draws and reports nothing extra.
	/// </summary>
	public sealed class CaptureContext
	{
		/// <summary>World points to tag, each with its own text and color.</summary>
		public List<(Point3d pt, string text, Color color)> Tags;
		/// <summary>Optional line appended to the report, e.g. evaluation failures.</summary>
		public string Text;
		/// <summary>Optional box the camera is fitted to instead of the focus option.</summary>
		public BoundingBox? ZoomBox;
		/// <summary>Skips tags for Rhino document objects; only the tags above are drawn.</summary>
		public bool SkipRhinoTags = false;

		/// <summary>Extra geometry in WORLD space, handed to the conduit. Optional: when null
		/// the conduit draws nothing extra.</summary>
		public List<GeometryBase> Geometry;
	}

	private static Color ColorFor(GeometryBase g)
	{
		if (g is Curve) return Color.FromArgb(20, 70, 200);
		if (g is Brep or Extrusion or Surface) return Color.FromArgb(185, 30, 30);
		if (g is Mesh or SubD) return Color.FromArgb(130, 40, 160);
		if (g is Rhino.Geometry.Point || g is PointCloud) return Color.FromArgb(20, 130, 50);
		return Color.FromArgb(40, 40, 40);
	}

	/// <summary>A tag for a single point with three candidate positions around it; the placer
	/// may still drop it against other tags.</summary>
	private static LabelItem PointLabel(string text, PointF p, Color c)
	{
		float off = 4;
		return new LabelItem
		{
			Text = text, Color = c,
			Anchor = p,
			Priority = 0f,
			Candidates = { new LabelCandidate { Pos = new PointF(p.X + off + text.Length * 3.2f, p.Y - 7) },
						   new LabelCandidate { Pos = new PointF(p.X - off - text.Length * 3.2f, p.Y - 7) },
						   new LabelCandidate { Pos = new PointF(p.X + off + text.Length * 3.2f, p.Y + 7) } }
		};
	}

	private static LabelItem RhinoLabel(RhinoObject o, Func<Point3d, PointF?> toImg, Func<Point3d, Guid, bool> hidden)
	{
		string handle = Handles.Rh(o.Id);
		var g = o.Geometry;
		var color = ColorFor(g);

		// Work on a Curve if one exists, otherwise use OBB. Points don't have a Curve.
		Curve crv = null;
		if (g is Curve c) crv = c;

		// No curve? Calculate an OBB for extrusions, breps, meshes, etc.
		Obb obb = null;
		if (crv == null && !(g is Rhino.Geometry.Point))
		{
			obb = Geo.ComputeObb(g);
			// A linear OBB is labeled like a curve along its long axis.
			if (obb != null && obb.Shape == "linear")
				crv = new LineCurve(obb.Center - obb.LongAxis * obb.L / 2,
					obb.Center + obb.LongAxis * obb.L / 2);
		}

		if (g is Rhino.Geometry.Point pt)
		{
			var sp = toImg(pt.Location);
			if (sp == null) return null;
			var itemPt = PointLabel(handle, sp.Value, color);
			if (hidden(pt.Location, o.Id))
				foreach (var cand in itemPt.Candidates) cand.Hidden = true;
			return itemPt;
		}

		// Line-type objects: stack labels along the line, with multi-candidate below/above
		var item = new LabelItem { Text = handle, Color = color };
		float halfH = 7.5f; // half text height for offset

		if (crv != null)
		{
			var dom = crv.Domain;
			float priority = 0;
			var s = toImg(crv.PointAtStart); var e2 = toImg(crv.PointAtEnd);
			if (s != null && e2 != null)
				priority = Dist(s.Value, e2.Value);
			item.Priority = priority;

			foreach (double t in new[] { 0.5, 0.35, 0.65, 0.2, 0.8 })
			{
				double param = dom.ParameterAt(t);
				var pl = crv.PointAt(param);
				var tan = crv.TangentAt(param);
				var spL = toImg(pl);
				// Tangent step is 1% of curve length, with a floor so zero-length curves still
				// give a direction.
				var sp2 = toImg(pl + tan * Math.Max(crv.GetLength() * 0.01, 1e-6));
				if (spL == null || sp2 == null) continue;
				float dx = sp2.Value.X - spL.Value.X, dy = sp2.Value.Y - spL.Value.Y;
				float len = (float)Math.Sqrt(dx * dx + dy * dy);
				// A tangent that projects to a point, e.g. a line seen end-on, falls back to a
				// horizontal label.
				if (len < 1e-6) { dx = 1; dy = 0; len = 1; }
				dx /= len; dy /= len;
				float ang = LabelPlacer.NormAngle((float)(Math.Atan2(dy, dx) * 180 / Math.PI));
				float nx = -dy, ny = dx;
				float off = halfH + 2;
				bool lh = hidden(pl, o.Id);
				item.Candidates.Add(new LabelCandidate { Pos = new PointF(spL.Value.X + nx * off, spL.Value.Y + ny * off), Angle = ang, Hidden = lh });
				item.Candidates.Add(new LabelCandidate { Pos = new PointF(spL.Value.X - nx * off, spL.Value.Y - ny * off), Angle = ang, Hidden = lh });
				// PointF.Empty doubles as unset, so the first visible sample becomes the anchor.
				if (item.Anchor == PointF.Empty) item.Anchor = spL.Value;
			}
			return item;
		}

		// No curve: use OBB or bbox, with multi-candidate along both axes
		if (obb == null) obb = Geo.ComputeObb(g);
		var center = obb != null ? obb.Center : g.GetBoundingBox(true).Center;
		// The object counts as hidden only when its center and all eight OBB corners are occluded.
		bool ch = obb != null && new[] { center }.Concat(obb.Box.GetCorners()).All(pt => hidden(pt, o.Id));
		var sp0 = toImg(center);
		if (sp0 == null) return null;
		item.Anchor = sp0.Value;
		float angle0 = 0;
		if (obb != null)
		{
			var spEnd = toImg(center + obb.LongAxis * obb.L / 2);
			if (spEnd != null)
			{
				float dx = spEnd.Value.X - sp0.Value.X, dy = spEnd.Value.Y - sp0.Value.Y;
				item.Priority = (float)Math.Sqrt(dx * dx + dy * dy) * 2;
				if (Math.Abs(dx) + Math.Abs(dy) > 8)
					angle0 = LabelPlacer.NormAngle((float)(Math.Atan2(dy, dx) * 180 / Math.PI));
				// Steeper angles than 60 degrees fall back to horizontal text.
				if (Math.Abs(angle0) > 60) angle0 = 0;
				foreach (var k in new[] { 0f, 0.3f, -0.3f })
					item.Candidates.Add(new LabelCandidate { Pos = new PointF(sp0.Value.X + dx * k, sp0.Value.Y + dy * k), Angle = angle0, Hidden = ch });
			}
		}
		item.Candidates.Add(new LabelCandidate { Pos = sp0.Value, Angle = 0, Hidden = ch });
		item.Candidates.Add(new LabelCandidate { Pos = new PointF(sp0.Value.X, sp0.Value.Y - 14), Angle = 0, Hidden = ch });
		item.Candidates.Add(new LabelCandidate { Pos = new PointF(sp0.Value.X, sp0.Value.Y + 14), Angle = 0, Hidden = ch });
		return item;
	}

	private static float Dist(PointF a, PointF b) => (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

	// ---------- occlusion ----------

	private static class Occlusion
	{
		public static Func<Point3d, Guid, bool> Build(IEnumerable<RhinoObject> objs, ViewportInfo cam)
		{
			var occ = new List<(Guid id, Mesh m, BoundingBox bb)>();
			// Only the first 400 objects act as occluders; more are ignored for occlusion tests.
			foreach (var o in objs.Take(400))
			{
				Mesh mesh = null;
				switch (o.Geometry)
				{
					case Mesh m0: mesh = m0; break;
					case Brep _: case Extrusion _: case SubD _: case Surface _:
						var ms = o.GetMeshes(MeshType.Render);
						if (ms != null && ms.Length > 0)
						{ mesh = new Mesh(); foreach (var x in ms) mesh.Append(x); }
						else
						{
							Brep b0 = o.Geometry switch { Brep b => b, Extrusion x => x.ToBrep(), Surface s => s.ToBrep(), _ => null };
							if (b0 != null)
							{
								var ms2 = Mesh.CreateFromBrep(b0, MeshingParameters.FastRenderMesh);
								if (ms2 != null) { mesh = new Mesh(); foreach (var x in ms2) mesh.Append(x); }
							}
						}
						break;
				}
				if (mesh != null && mesh.Faces.Count > 0) occ.Add((o.Id, mesh, mesh.GetBoundingBox(false)));
			}

			bool persp = cam.IsPerspectiveProjection;
			var gbb = BoundingBox.Empty;
			foreach (var t in occ) gbb.Union(t.bb);
			// Tolerance keeps a ray from counting the surface at the target point itself as an
			// occluder.
			double tolAbs = Math.Max(RhinoDoc.ActiveDoc.ModelAbsoluteTolerance * 10,
				(gbb.IsValid ? gbb.Diagonal.Length : 1) * 0.0001);

			var camLoc = cam.CameraLocation;
			var camDir = cam.CameraDirection; camDir.Unitize();

			return (pt, self) =>
			{
				Point3d orig; Vector3d dir; double targetDist;
				if (persp)
				{
					dir = pt - camLoc; targetDist = dir.Length; dir.Unitize(); orig = camLoc;
				}
				else
				{
					// parallel iso/top view: rays fire in the camera direction from a distant origin
					targetDist = 1e7; dir = camDir; orig = pt - camDir * targetDist;
				}

				var ray = new Ray3d(orig, dir);
				var seg = new Line(orig, pt);
				foreach (var (id, mesh, bb) in occ)
				{
					// An object never hides its own tag points.
					if (id == self) continue;
					// The cheap box test skips the mesh intersection for occluders off the
					// segment.
					if (!Rhino.Geometry.Intersect.Intersection.LineBox(seg, bb, 0, out _)) continue;
					double t = Rhino.Geometry.Intersect.Intersection.MeshRay(mesh, ray);
					// Only hits clearly in front of the target point count as occluding.
					if (t >= 0 && t < targetDist - tolAbs) return true;
				}
				return false;
			};
		}
	}
}
