/*
 * Helpers for exporting to Bella: converting model units to meters, building stable node names
 * from Rhino ids, a per-document display color space, building a new Bella scene with state,
 * settings, camera and environment nodes, and mapping Rhino render settings and the active
 * viewport onto that camera. CreateScene calls InitScene, which reads DocScale and passes the
 * document's render settings to BellaRenderSettingsSection. ApplyRenderSettingsToScene can then
 * run on that scene to set resolution, sensor and render region, using AdjustRegion to convert a
 * viewport rectangle into image pixels. Path searching, file dialogs, command-string quoting and a
 * forced viewport refresh complete the set.
 */
using Eto.Forms;
using Rhino;
using Rhino.Display;
using System;
using System.IO;

using Point3d = Rhino.Geometry.Point3d;
using Vector3d = Rhino.Geometry.Vector3d;

namespace bella_rhino
{
    #region Misc
    static partial class util
    {
        public static void Swap<T>(ref T l, ref T r)
        {
            T t = l;
            l = r;
            r = t;
        }
        /// <summary>
        /// Returns meters per model unit, used as a uniform scale from Rhino model space into
        /// meters; with no doc it uses the active document, and with no document at all it returns
        /// 1.0. Example: a Feet document gives 0.3048, so 10 model units become 3.048 meters.
        /// </summary>
        public static double DocScale(RhinoDoc doc = null)
        {
            if (doc == null)
                doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return 1.0;

            // Meters per model unit.
            switch (doc.ModelUnitSystem)
            {
                case UnitSystem.Inches: return 0.0254;
                case UnitSystem.Feet: return 0.3048;
                case UnitSystem.Microinches: return 2.54E-08;

                case UnitSystem.Millimeters: return 0.001;
                case UnitSystem.Centimeters: return 0.01;
                case UnitSystem.Meters: return 1.0;

                case UnitSystem.Kilometers: return 1000.0;

                case UnitSystem.Mils: return 2.54E-05;
                case UnitSystem.Microns: return 1e-06;

                case UnitSystem.PrinterPoints: return 0.00035277777777777776;
                case UnitSystem.PrinterPicas: return 0.004233333333333333;

                case UnitSystem.Miles: return 1609.344;

                // Custom units, None, Unset and any value not listed in this switch all map to
                // 1.0, so model units are treated as meters.
                case UnitSystem.CustomUnits: return 1.0;

                case UnitSystem.Angstroms: return 1e-10;
                case UnitSystem.Nanometers: return 1e-09;
                case UnitSystem.Decimeters: return 0.1;
                case UnitSystem.Dekameters: return 10.0;
                case UnitSystem.Hectometers: return 100.0;
                case UnitSystem.Megameters: return 1e6;
                case UnitSystem.Gigameters: return 1e9;

                case UnitSystem.Yards: return 0.9144;
                case UnitSystem.NauticalMiles: return 1852.0;

                case UnitSystem.AstronomicalUnits: return 149597870000.0;
                case UnitSystem.LightYears: return 9460730472580800.0;
                case UnitSystem.Parsecs: return 30856775800000000.0;

                case UnitSystem.None: return 1.0;
                case UnitSystem.Unset: return 1.0;
            }


            return 1.0;
        }

        public static string NameFromID(Guid id)
        {
            // Each hyphen in the Guid's printed form becomes an underscore and an id_ prefix is
            // added, so the same Guid always maps to the same node name.
            return $"id_{id.ToString().Replace("-", "_")}";
        }
        public static string NameFromHash(uint id)
        {
            // Hash names share the id_ prefix with Guid names, but a decimal number has no
            // underscores, so the two forms cannot produce the same name.
            return $"id_{id}";
        }
        public static string NameFromContent(Rhino.Render.RenderContent rc)
        {
            if (rc == null)
                return $"id_null_render_content";
            // Prefers GroupId when it is set, so contents sharing a group resolve to one node
            // name; otherwise the content's own Id is used. Null content gets a fixed name.
            return NameFromID(rc.GroupId != Guid.Empty ? rc.GroupId : rc.Id);
        }
    }
    #endregion

    #region Scene
    static partial class util
    {
        /// <summary>
        /// Display color space per document, keyed by the document's runtime serial number; every
        /// read and write of it goes through s_colorSpacesLock.
        /// </summary>
        static System.Collections.Generic.Dictionary<uint, string> s_colorSpaces = new System.Collections.Generic.Dictionary<uint, string>();
        static object s_colorSpacesLock = new object();
        public static void SetDisplaySpace(RhinoDoc doc = null, string colorSpace = "sRGB")
        {
            doc = doc ?? RhinoDoc.ActiveDoc;
            if (doc == null)
                return;

            lock (s_colorSpacesLock)
            {
                s_colorSpaces[doc.RuntimeSerialNumber] = colorSpace;
            }
            // Color buttons are told to refresh only after the new value is stored, so any read
            // they make sees it.
            UI.ColorButton.OnColorSpaceChanged();
        }
        /// <summary>
        /// Returns sRGB when there is no document or when no color space was ever set for it.
        /// </summary>
        public static string GetDisplaySpace(RhinoDoc doc = null)
        {
            doc = doc ?? RhinoDoc.ActiveDoc;
            if (doc == null)
                return "sRGB";

            lock (s_colorSpacesLock)
            {
                if (!s_colorSpaces.ContainsKey(doc.RuntimeSerialNumber))
                    return "sRGB";

                return s_colorSpaces[doc.RuntimeSerialNumber];
            }
        }
        /// <summary>
        /// Builds the standard node graph on scene. It loads node definitions if none exist yet,
        /// sets where the scene file will be written, creates and wires the state, settings,
        /// camera, lens, sensor, transform, beauty pass and environment nodes, then applies the
        /// world scale and the document's render settings.
        /// </summary>
        public static void InitScene(bella.Scene scene, RhinoDoc doc = null)
        {
            if (scene.defs().Count == 0)
                scene.loadDefs();

            // A saved document that exists on disk gives a scene path next to it with a .bsx
            // extension, for example model.3dm gives model.bsx. An unsaved or missing document
            // falls back to Untitled.bsx in Bella's output directory.
            if (doc != null && !string.IsNullOrEmpty(doc.Path) && File.Exists(doc.Path))
            {
                scene.setLocation(Path.ChangeExtension(doc.Path, "bsx"));
            }
            else scene.setLocation(Path.Combine(bella.fs.bellaOutputDir(), "Untitled.bsx"));

            bella.Node global = scene.global(true);

            bella.Node state = scene.rhCreateNode("state");
            bella.Node settings = scene.rhCreateNode("settings");
            bella.Node camera = scene.rhCreateNode("camera");
            bella.Node xform = scene.rhCreateNode("xform");
            bella.Node lens = scene.rhCreateNode("thinLens");
            bella.Node sensor = scene.rhCreateNode("sensor");
            bella.Node region = camera["region"].asNode();
            bella.Node beauty = scene.rhCreateNode("beautyPass");
            bella.Node env = scene.rhCreateNode("skyDome");
            bella.Node dome = scene.rhCreateNode("imageDome");

            // must make sure global node "states" input is explicitly initialized
            if (global["states"].inputCount() == 0)
                global["states"].appendElement();

            // Slot 0 is guaranteed to exist at this point, so the state node is placed there and
            // currentState 0 selects it.
            global["states"][0] = state;
            global["currentState"] = 0UL;
            state["settings"] = settings;
            camera["lens"] = lens;
            camera["sensor"] = sensor;
            settings["camera"] = camera;
            settings["environment"] = dome;
            settings["beautyPass"] = beauty;
            settings["iprNavigation"] = "rhino";

            // IPR options are copied from the plug-in's values at the moment the scene is built.
            settings["iprThreads"] = PlugIn.iprThreads;
            settings["iprScale"] = PlugIn.iprScale;
            settings["iprDenoise"] = PlugIn.iprDenoise;
            settings["iprPreview"] = PlugIn.iprPreview;

            // Camera sits under xform, which sits under the world, so the camera's placement is
            // carried by xform.
            camera.parentTo(xform);
            xform.parentTo(scene.world());

            // World transform scales uniformly by meters per model unit. In a millimeter document
            // s is 0.001, so an object 1000 units wide comes out 1 meter wide. With no document
            // the scale stays 1.
            double s = doc == null ? 1.0 : util.DocScale(doc);
            scene.world()["steps"][0]["xform"] = new bella.Mat4(s, 0, 0, 0,
                                                                0, s, 0, 0,
                                                                0, 0, s, 0,
                                                                0, 0, 0, 1);

            // When doc is null, null render settings are passed.
            BellaRenderSettingsSection.WriteScene(doc?.RenderSettings, scene);
        }

        public static bella.Scene CreateScene(RhinoDoc doc)
        {
            bella.Scene scene = new bella.Scene();
            InitScene(scene, doc);
            return scene;
        }
    }
    #endregion

    #region Viewport
    static partial class util
    {
        /// <summary>
        /// Sets the camera's resolution, sensor size and fit, a focus distance for parallel views,
        /// and optionally remaps the render region, using the document render settings and the
        /// active viewport. Nothing changes when doc or its render settings are null.
        /// </summary>
        public static void ApplyRenderSettingsToScene(RhinoDoc doc, bella.Scene scene, bool adjustRegion, bool inViewport)
        {
            if (doc == null)
                return;

            Rhino.Render.RenderSettings rs = doc.RenderSettings;
            if (rs == null)
                return;

            // Rhino viewport.
            Rhino.DocObjects.ViewportInfo vpi = null;
            // Starts from the render-settings image size; when UseViewportSize is on and an active
            // viewport exists, that viewport's pixel size replaces it.
            System.Drawing.Size resolution = rs.ImageSize;
            RhinoViewport rvp = doc.Views?.ActiveView?.ActiveViewport;
            if (rvp != null)
            {
                vpi = new Rhino.DocObjects.ViewportInfo(rvp);
                if (rs.UseViewportSize)
                    resolution = rvp.Size;
            }

            // The method logs and returns without touching the camera only when both sides are
            // under 32 pixels; 20 x 600 still passes.
            if (resolution.Width < 32 && resolution.Height < 32)
            {
                bella.bella.logError("render settings reports image size of {0} x {1}, using viewport resolution instead.",
                                  resolution.Width, resolution.Height);
                return;
            }

            int width = resolution.Width;
            int height = resolution.Height;
            double aspect = (double)width / (double)height;
            var res = new bella.Vec2(width, height);
            string filmFit = width > height ? "vertical" : "horizontal";
            // The sensor keeps 24 on its short side. Example: 1920 x 1080 (aspect 1.778) gives
            // 42.67 x 24, 1080 x 1920 gives 24 x 42.67, and a square image gives 24 x 24.
            var film = width > height ? new bella.Vec2(aspect * 24.0, 24.0) : width < height ? new bella.Vec2(24.0, 24.0 / aspect) : new bella.Vec2(24.0, 24.0);
            // -1 means no focus distance is written.
            double focusDist = -1.0;

            double scale = DocScale(doc);
            if (vpi != null)
            {
                Rhino.Geometry.Point3d p = vpi.CameraLocation;
                Rhino.Geometry.Vector3d d = vpi.CameraDirection;

                // For a parallel projection outside the live viewport, the film comes from the
                // viewport's parallel extents and the focus distance is 1 divided by DocScale,
                // e.g. 1000 in a millimeter document.
                if (!inViewport && vpi.IsParallelProjection)
                {
                    focusDist = 1.0 / scale;

                    film = ChangeQueue.GetParallelViewportFilmSize(vpi, doc);
                    double filmAspect = film.x / film.y;
                    // When the film and the image disagree about being wider than tall, the film's
                    // sides are swapped to match the image.
                    if ((filmAspect > 1.0) != (aspect > 1.0))
                        film = new bella.Vec2(film.y, film.x);
                }
            }
            scene.camera()["resolution"] = res;
            scene.camera()["sensor"]["size"] = film;
            scene.camera()["sensor"]["filmFit"] = filmFit;
            if (focusDist > 0)
                scene.camera()["lens"]["steps"][0]["focusDist"] = focusDist;

            bella.Node region = scene.camera()["region"].asNode();
            // Region is remapped only for a render outside the viewport, only when the caller
            // asks, and only if a viewport exists to measure against.
            if (region && !inViewport && adjustRegion && rvp != null)
            {
                bella.Vec2 size = region["size"].asVec2();
                bella.Vec2 offset = region["offset"].asVec2();
                util.AdjustRegion(rvp.Size.Width, rvp.Size.Height, res.x, res.y,
                    ref offset.x, ref offset.y, ref size.x, ref size.y);
                region["size"] = size;
                region["offset"] = offset;
            }
        }

        /// <summary>
        /// Converts a region given in viewport pixels into render-image pixels, assuming the image
        /// is fitted and centered in the viewport. It picks scaleFactor (image pixel to viewport
        /// pixel), finds how far the scaled image is inset or overhangs on each axis, shifts x and
        /// y by that, then divides all four values by scaleFactor.
        /// </summary>
        public static void AdjustRegion(double vpW, double vpH,
                                                double resW, double resH,
                                                ref double x, ref double y,
                                                ref double w, ref double h)
        {
            double vpAspect = vpW / vpH;
            double resAspect = resW / resH;
            // A landscape viewport scales by its height and a portrait one by its width, and the
            // image's orientation picks which image side is divided. An exactly square viewport
            // matches none of the four cases and uses vpW / resW.
            double scaleFactor = vpAspect > 1.0 && resAspect <= 1.0 ? vpH / resW
                                : vpAspect > 1.0 && resAspect >= 1.0 ? vpH / resH
                                : vpAspect < 1.0 && resAspect <= 1.0 ? vpW / resW
                                : vpAspect < 1.0 && resAspect >= 1.0 ? vpW / resH
                                : vpW / resW;
            var resScaled = new bella.Vec2(resW * scaleFactor, resH * scaleFactor);
            // Example: 800 x 600 viewport, 1920 x 1080 image. scaleFactor is 600/1080 = 0.5556,
            // scaled image 1066.7 x 600, insetX -133.3, insetY 0. A region at x 100 and width 200
            // becomes x (100 + 133.3) / 0.5556 = 420 and width 360.
            double insetX = (vpW - resScaled.x) / 2.0;
            // Both axes end up adding half of the scaled image's overhang past the viewport,
            // because x subtracts (vpW - scaledW) / 2 while y adds (scaledH - vpH) / 2.
            double insetY = (resScaled.y - vpH) / 2.0;
            x -= insetX;
            y += insetY;
            x = x * (1.0 / scaleFactor);
            y = y * (1.0 / scaleFactor);
            w = w * (1.0 / scaleFactor);
            h = h * (1.0 / scaleFactor);
        }

        /// <summary>
        /// Copies the rectangle into doubles, converts it, then casts back to int, so fractions are
        /// truncated toward zero (420.9 becomes 420).
        /// </summary>
        public static void AdjustRegion(bella.Vec2 vp,
                                                bella.Vec2 res,
                                                ref System.Drawing.Rectangle region)
        {
            double x = region.X, y = region.Y, w = region.Width, h = region.Height;
            util.AdjustRegion(vp.x, vp.y, res.x, res.y, ref x, ref y, ref w, ref h);
            region.X = (int)x;
            region.Y = (int)y;
            region.Width = (int)w;
            region.Height = (int)h;
        }

        public static void AdjustRegion(System.Drawing.Size vp,
                                                System.Drawing.Size res,
                                                ref System.Drawing.Rectangle region)
        {
            // Same conversion for Size pairs, forwarded through Vec2 values.
            var vp_ = new bella.Vec2(vp.Width, vp.Height);
            var res_ = new bella.Vec2(res.Width, res.Height);
            util.AdjustRegion(vp_, res_, ref region);
        }

        /// <returns>True if viewport is valid.</returns>
        public static bool GetViewport(Rhino.DocObjects.ViewInfo info, out RhinoViewport vp, RhinoDoc doc = null)
        {
            // vp is null on every false return.
            vp = null;
            if (doc == null)
                doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return false; // Something is wrong if this happens.

            // Finds the open view by info's viewport id and returns that view's active viewport.
            RhinoView view = doc.Views.Find(info.Viewport.Id);
            if (view == null)
                return false; // Rendering closed viewport?

            RhinoViewport viewport = view.ActiveViewport;
            if (viewport == null)
                return false;
            vp = viewport;
            return true;
        }


        /// <returns>True if viewport is valid and was found.</returns>
        public static bool GetView(RhinoViewport vp, out RhinoView view, RhinoDoc doc = null)
        {
            // view is null on every false return, including a null vp.
            view = null;
            if (vp == null)
                return false;
            if (doc == null)
                doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return false; // Something is wrong if this happens.

            RhinoView v = doc.Views.Find(vp.Id);
            if (v == null)
                return false; // Rendering closed viewport?

            view = v;
            return true;
        }
    }
    #endregion

    #region Misc
    static partial class util
    {
        #region Paths
        /// <summary>
        /// Searches in this order: dir joined with file plus ext, the document's FindFile, the
        /// document folder together with its _embedded_files and res folders through
        /// bella.fs.resolvePath, then the process's current directory. Returns the first path that
        /// is an existing file, or an empty string. An empty file name returns empty at once.
        /// </summary>
        public static string ResolvePath(string dir, string file, string ext, RhinoDoc doc = null)
        {
            if (string.IsNullOrEmpty(file))
                return string.Empty;

            if (string.IsNullOrEmpty(ext))
                ext = string.Empty;
            // Makes the extension start with a dot, so png and .png both give file.png.
            if (!string.IsNullOrEmpty(ext) && !ext.StartsWith("."))
                ext = "." + ext;

            // First, check if it's valid on its own.
            string path = bella.fs.Path.join(dir, file + ext);
            if (bella.fs.Path.isFile(path))
                return path;

            if (doc == null)
                doc = RhinoDoc.ActiveDoc;
            if (doc != null)
            {
                // If found by Rhino, that path is valid.
                string found = doc.FindFile(path);
                if (!string.IsNullOrEmpty(found) && bella.fs.Path.isFile(found))
                {
                    return found;
                }

                // Check embedded and relative directories relative to the Rhino document.
                if (!string.IsNullOrEmpty(doc.Path))
                {
                    string bare = bella.fs.Path.file(doc.Path);
                    string docDir = bella.fs.Path.dir(doc.Path);
                    string embedded = bella.fs.Path.join(docDir, $"{bare}_embedded_files");
                    string relative = bella.fs.Path.join(docDir, $"res");

                    // Check paths.
                    var dirs = new bella.StringVector() { embedded, docDir, relative };
                    // The candidate folders are passed embedded first, then the document folder,
                    // then res.
                    path = bella.fs.resolvePath(path, dirs);
                    if (bella.fs.Path.isFile(path))
                    {
                        return path;
                    }
                }
            }

            // This isn't any different but could be sometime in future (this is only called as fallback of FindFile).
            dir = Directory.GetCurrentDirectory();
            path = bella.fs.Path.join(dir, file + ext);
            if (bella.fs.Path.isFile(path))
            {
                return path;
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns path unchanged if it already names a file; otherwise splits it into folder, name
        /// and extension and runs the four-argument search.
        /// </summary>
        public static string ResolvePath(string path, RhinoDoc doc = null)
        {
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            if (bella.fs.Path.isFile(path))
                return path;

            string dir = bella.fs.Path.dir(path, false);
            string file = bella.fs.Path.file(path, false);
            string ext = bella.fs.Path.ext(path);

            return ResolvePath(dir, file, ext, doc);
        }

        public static bool BrowseForDir(out string dir)
        {
            var fd = new SelectFolderDialog();
            // Cancel leaves dir empty; the result is true only when a non-blank folder was chosen.
            dir = fd.ShowDialog(Rhino.UI.RhinoEtoApp.MainWindow) == DialogResult.Ok ? fd.Directory : string.Empty;
            return !string.IsNullOrWhiteSpace(dir);
        }

        /// <summary>
        /// Filter index from the last accepted IES dialog, kept for the session; -1 until first
        /// use.
        /// </summary>
        static int s_selectedIesPathFilterIndex = -1;
        public static bool BrowseForIES(out string path)
        {
            var fd = new OpenFileDialog();

            string[] iesExts = { ".ies", ".ldt" };
            foreach (string iesExt in iesExts)
                fd.Filters.Add(new FileFilter(iesExt.ToUpper() + " Files", iesExt));

            fd.Filters.Add(new FileFilter("All Supported", iesExts));
            fd.Filters.Add(new FileFilter("All Files", "*.*"));

            // On first use this selects All Supported: the filters are .IES, .LDT, All Supported
            // and All Files, so Count - 2 is index 2. A cancelled dialog keeps the previous
            // choice.
            if (s_selectedIesPathFilterIndex < 0)
                s_selectedIesPathFilterIndex = fd.Filters.Count - 2;
            fd.CurrentFilterIndex = s_selectedIesPathFilterIndex;
            if (fd.ShowDialog(Rhino.UI.RhinoEtoApp.MainWindow) == DialogResult.Ok)
            {
                s_selectedIesPathFilterIndex = fd.CurrentFilterIndex;
                path = fd.FileName;
                return true;
            }

            path = string.Empty;
            return false;
        }

        static int s_selectedRefPathFilterIndex = -1;
        public static bool BrowseForReference(out string path)
        {
            var fd = new OpenFileDialog();

            // Each of these 14 extensions gets its own filter; adding All Supported and All Files
            // makes 16, so the first-use index 14 is All Supported.
            string[] exts = { ".bsa", ".bsx", ".bsz",
                              ".usd", ".usda", ".usdc", ".usdz", ".abc",
                              ".obj", ".fbx", ".3ds", ".dae", ".stl", ".blend" };
            foreach (string ext in exts)
                fd.Filters.Add(new FileFilter(ext.ToUpper() + " Files", ext));

            fd.Filters.Add(new FileFilter("All Supported", exts));
            fd.Filters.Add(new FileFilter("All Files", "*.*"));

            if (s_selectedRefPathFilterIndex < 0)
                s_selectedRefPathFilterIndex = fd.Filters.Count - 2;
            fd.CurrentFilterIndex = s_selectedRefPathFilterIndex;
            if (fd.ShowDialog(Rhino.UI.RhinoEtoApp.MainWindow) == DialogResult.Ok)
            {
                s_selectedRefPathFilterIndex = fd.CurrentFilterIndex;
                path = fd.FileName;
                return true;
            }

            path = string.Empty;
            return false;
        }
        #endregion
    }
    #endregion

    #region Misc
    static partial class util
    {

        /// <summary>
        /// Input names that AffectsNodeName reports as changing a node's name.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> s_watchedNames = new System.Collections.Generic.HashSet<string>() { "name", "dir", "file", "ext" };

        /// <summary>
        /// Formats a value for a command line. Null, empty or whitespace becomes a pair of double
        /// quotes, text containing a space is wrapped in quotes (my file becomes "my file"), and
        /// anything else passes through. Only the space character triggers quoting.
        /// </summary>
        public static string GetCommandStringValue(object o)
        {
            string s = o?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(s))
                return "\"\"";
            return s.Contains(" ") ? ($"\"{s}\"") : s;
        }

        /// <summary>
        /// Forces Rhino to redraw obj by changing one attribute and committing, then restoring it
        /// and committing again, all on the UI thread. Rhino before 7 and light objects toggle
        /// ReceivesShadows; all other objects briefly take the name ---.
        /// </summary>
        public static void UpdateViewport(Rhino.DocObjects.RhinoObject obj)
        {
            if (obj == null || obj.Attributes == null)
                return;

            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                if (RhinoApp.Version?.Major < 7 ||
                    obj is Rhino.DocObjects.LightObject)
                {
                    // indirectly update viewport through some action that does the most nothing
                    bool val = obj.Attributes.ReceivesShadows;
                    // finally restores the original value even if the first commit throws, so the
                    // object does not keep the toggled attribute.
                    try
                    {
                        obj.Attributes.ReceivesShadows = !val;
                        obj.CommitChanges();
                    }
                    finally
                    {
                        obj.Attributes.ReceivesShadows = val;
                        obj.CommitChanges();
                    }
                }
                else
                {
                    string n = obj.Attributes.Name;
                    try
                    {
                        obj.Attributes.Name = @"---";
                        obj.CommitChanges();
                    }
                    finally
                    {
                        obj.Attributes.Name = n;
                        obj.CommitChanges();
                    }
                }
            }));
        }
    }
    #endregion
}
