/*
 * Plug-in helpers for loading icons from embedded resources with fallbacks, detecting the .NET
 * runtime, finding or creating Bella nodes, keeping block definitions in step with Bella reference
 * files as point clouds, running work on the UI thread or a new thread, and wrapping
 * render-content edits in change and undo records. Resource loading runs from GetResBitmap to
 * GetResStream to TryGetResourceStream, trying the id before the fallback and PNG before ICO.
 * UpdatePointCloud fills a block definition from a reference node and stores the reference path in
 * the definition's user dictionary, which FindDefinitionByPath later matches; when no points are
 * available, DeletePointCloud's placeholder box is used instead. BeginChange pairs with EndChange,
 * and each undo helper closes its undo record in Dispose.
 */
using Eto.Forms;
using Rhino;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;

namespace bella_rhino
{
    static partial class util // Misc
    {
        internal static Assembly GetAssembly() => Assembly.GetExecutingAssembly();
        /// <summary>
        /// Manifest name of the PNG resource for id; IcoPath gives the matching ICO name.
        /// </summary>
        internal static string PngPath(string id) => $"bella_rhino.Resources.{id}.png";
        internal static string IcoPath(string id) => $"bella_rhino.Resources.{id}.ico";
        /// <summary>
        /// True when a PNG or ICO resource exists for id; blank ids give false.
        /// </summary>
        internal static bool HaveResource(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return false;

            List<string> res = GetAssembly().GetManifestResourceNames().ToList();
            return res.Contains(PngPath(id)) || res.Contains(IcoPath(id));
        }
        /// <summary>
        /// Trims leading and trailing dots and underscores from the name, opens that manifest
        /// resource, and if none exists retries with one underscore prefixed. s is null and the
        /// result is false when neither exists; the caller owns and disposes the stream.
        /// </summary>
        internal static bool TryGetResourceStream(string id, out Stream s)
        {
            s = null;
            if (string.IsNullOrWhiteSpace(id)) return false;
            id = id.Trim('.');
            id = id.Trim('_');
            s = GetAssembly().GetManifestResourceStream(id);
            if (s == null) s = GetAssembly().GetManifestResourceStream("_" + id);
            return s != null;
        }
        /// <summary>
        /// Tries id as PNG and then ICO, then the fallback as PNG and then ICO; the fallback is
        /// skipped when it equals id or is blank. Example: an unknown id with the default fallback
        /// ends up trying missing.png and then missing.ico, and null is returned when nothing
        /// matches.
        /// </summary>
        internal static Stream GetResStream(string id, string fallback = "missing")
        {
            if (!id.IsNullOrWhiteSpace())
            {
                if (util.TryGetResourceStream(PngPath(id), out Stream s1))
                    return s1;

                if (util.TryGetResourceStream(IcoPath(id), out Stream s2))
                    return s2;
            }

            // If we have a fallback and don't already check it, check it.
            if (id != fallback && !fallback.IsNullOrWhiteSpace())
            {
                if (util.TryGetResourceStream(PngPath(fallback), out Stream s1))
                    return s1;

                if (util.TryGetResourceStream(IcoPath(fallback), out Stream s2))
                    return s2;
            }

            return null;
        }
        internal static bool GetResBitmap(string id, Size size, out Bitmap bmp, string fallback = "missing")
        {
            bmp = null;
            using (Stream s = GetResStream(id, fallback))
            {
                // Copies the decoded image into a second Bitmap, because a Bitmap built from a
                // stream needs that stream to stay open and the copy does not. Decode errors are
                // logged and leave bmp null.
                try
                { if (s != null) using (var tmp = new Bitmap(s)) bmp = new Bitmap(tmp); }
                catch (Exception ex)
                { bella.bella.logError($"{ex}"); }
                finally
                { s?.Dispose(); }
            }

            // Bitmap was extracted from resources and loaded? Or, is there a compatible ico we can load?
            if (bmp != null)
                return true;
            // Next tries Images.GetImageForID at the requested height and converts the Eto image
            // to a System.Drawing bitmap.
            var eto = Images.GetImageForID(id, size.Height, fallback);
            if (eto != null)
            {
                bmp = eto.ToSystem();
                return bmp != null;
            }

            // Return (unloaded) fallback bitmap.
            bmp = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
            return false;
        }


        public enum DotNetVersions
        {
            NET_Framework,
            NET_Native,
            NET_Core,
            NET,
            Unknown
        }
        /// <summary>
        /// Classifies the runtime from the trimmed, lower-cased FrameworkDescription. The plain
        /// .net test comes last because .net framework, .net native and .net core descriptions also
        /// start with it; for example, .NET 8.0.1 gives NET. The description is read again on every
        /// access.
        /// </summary>
        public static DotNetVersions DotNetVersion
        {
            get
            {
                string desc = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription?.Trim()?.ToLowerInvariant() ?? string.Empty;
                if (desc.StartsWith(".net framework"))
                {
                    return DotNetVersions.NET_Framework;
                }
                else if (desc.StartsWith(".net native"))
                {
                    return DotNetVersions.NET_Native;
                }
                else if (desc.StartsWith(".net core"))
                {
                    return DotNetVersions.NET_Core;
                }
                else if (desc.StartsWith(".net"))
                {
                    return DotNetVersions.NET;
                }
                else
                {
                    return DotNetVersions.Unknown;
                }
            }
        }
        public static bool OnDotNetFramework => DotNetVersion == DotNetVersions.NET_Framework;
        /// <summary>
        /// Both modern .NET and .NET Core count as core.
        /// </summary>
        public static bool OnDotNetCore => DotNetVersion == DotNetVersions.NET || DotNetVersion == DotNetVersions.NET_Core;
        public static bool OnDotNetNative => DotNetVersion == DotNetVersions.NET_Native;
        public static bool DotNetUnknown => DotNetVersion == DotNetVersions.Unknown;

        /// <summary>
        /// Applies Rhino styling to each control and swallows any exception. Because the try wraps
        /// the whole loop, controls after a failing one are not styled.
        /// </summary>
        public static void UseRhinoStyle(params Eto.Forms.Control[] controls)
        {
            try
            {
                if (controls?.Length > 0)
                {
                    foreach (Eto.Forms.Control c in controls)
                    {
                        c.UseRhinoStyle();
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Returns the object's name, or def when the object is null or its name is blank.
        /// </summary>
        public static string DisplayName(this Rhino.DocObjects.RhinoObject obj, string def = "")
        {
            var n = obj?.Name;
            if (string.IsNullOrWhiteSpace(n))
                n = def;
            return n;
        }
        public static string DisplayName(this Rhino.DocObjects.InstanceDefinition idef, string def = "")
        {
            var n = idef?.Name;
            if (string.IsNullOrWhiteSpace(n))
                n = def;
            return n;
        }

        public static bool AffectsNodeName(this bella.Input input)
        {
            return s_watchedNames.Contains(input.name());
        }

        /// <summary>
        /// Looks up a node by name, then tries restoreNode, and only then creates a new one of
        /// type; an empty scene gives Node.Empty. A blank name defaults to the type and a blank
        /// display name to the name, so FindOrCreateNode(scene, "settings") looks for a node named
        /// settings. A found or restored node has its display name overwritten.
        /// </summary>
        public static bella.Node FindOrCreateNode(bella.Scene scene, string type, string name = "", string displayName = "")
        {
            if (!scene)
                return bella.Node.Empty;

            if (string.IsNullOrWhiteSpace(name))
                name = type;
            if (string.IsNullOrWhiteSpace(displayName))
                displayName = name;

            bella.Node node = scene.findNode(name);
            if (node)
            {
                if (!string.IsNullOrWhiteSpace(displayName))
                    node.setDisplayName(displayName);
                return node;
            }

            node = scene.restoreNode(name);
            if (node)
            {
                if (!string.IsNullOrWhiteSpace(displayName))
                    node.setDisplayName(displayName);
                return node;
            }
            return scene.createNode(type, name, displayName);
        }
        /// <summary>
        /// Replaces a block definition's geometry with one box brep around its point-set objects
        /// and tags it with the user string bella.ignore; UpdatePointCloud calls it when it cannot
        /// produce points. Errors are logged.
        /// </summary>
        public static void DeletePointCloud(Rhino.RhinoDoc doc, Rhino.DocObjects.InstanceDefinition idef)
        {
            doc = doc ?? Rhino.RhinoDoc.ActiveDoc;
            if (doc == null)
                return;

            try
            {
                // Only PointSet objects add to the bounds. When their box area stays below 1e-6, a
                // unit cube centered on the origin is used instead.
                Rhino.Geometry.BoundingBox bb = new Rhino.Geometry.BoundingBox();
                foreach (Rhino.DocObjects.RhinoObject obj in idef.GetObjects())
                    if (obj.ObjectType == Rhino.DocObjects.ObjectType.PointSet)
                           bb.Union(obj.Geometry.GetBoundingBox(true));

                // Ensure box has area.
                if (bb.Area < 1e-6)
                    bb = new Rhino.Geometry.BoundingBox(new Rhino.Geometry.Point3d(-0.5, -0.5, -0.5), new Rhino.Geometry.Point3d(0.5, 0.5, 0.5));

                // The plane is the world XY plane, so the brep spans the same extents
                // as the bounding box.
                Rhino.Geometry.Plane plane = Rhino.Geometry.Plane.WorldXY;
                Rhino.Geometry.Box box = new Rhino.Geometry.Box(plane, bb);

                var obatts = new Rhino.DocObjects.ObjectAttributes();
                obatts.SetUserString("bella.ignore", "true");
                doc.InstanceDefinitions.ModifyGeometry(
                    idef.Index,
                    new List<Rhino.Geometry.GeometryBase>(){ box.ToBrep() },
                    new List<Rhino.DocObjects.ObjectAttributes>(){ obatts });
            }
            catch (Exception ex)
            {
                bella.bella.logError($"Failed to update block definition: {ex}");
            }
        }
        /// <summary>
        /// Scans the definitions in order and returns the first one whose user dictionary holds
        /// bella.reference.path equal to path (ordinal string equality); idef is null on false.
        /// </summary>
        public static bool FindDefinitionByPath(Rhino.RhinoDoc doc, string path, out Rhino.DocObjects.InstanceDefinition idef)
        {
            idef = null;
            doc = doc ?? Rhino.RhinoDoc.ActiveDoc;
            if (doc == null)
                return false;

            foreach (Rhino.DocObjects.InstanceDefinition def in doc.InstanceDefinitions)
            {
                if (UI.GetValue(def.UserDictionary, "bella.reference.path", out string path_out, string.Empty))
                    if (path_out == path)
                    {
                        idef = def;
                        return true;
                    }
            }

            return false;
        }

        /// <summary>
        /// Rebuilds the block definition as a point cloud sampled from reference at the given
        /// detail and point limit, then stores the reference path, file time, detail, limit and
        /// point count on the definition. A missing reference or an empty sample swaps in
        /// DeletePointCloud's box instead.
        /// </summary>
        public static void UpdatePointCloud(Rhino.RhinoDoc doc, bella.Node reference, Rhino.DocObjects.InstanceDefinition idef, double detail = 1.0, int maxPoints = -1)
        {
            doc = doc ?? Rhino.RhinoDoc.ActiveDoc;
            if (doc == null)
                return;

            if (idef == null)
                return;

            if (!reference)
            {
                DeletePointCloud(doc, idef);
                return;
            }

            bella.BufRef buf = reference.pointCloud(detail, maxPoints);
            // An empty first sample gets one nodePrep and a retry; if it is still empty, the
            // placeholder box is used.
            if (buf.count == 0)
            {
                reference.nodePrep();
                buf = reference.pointCloud(detail, maxPoints);
            }
            if (buf.count == 0)
            {
                DeletePointCloud(doc, idef);
                return;
            }

            unsafe
            {
                var pc = new Rhino.Geometry.PointCloud();
                // buf.ptr is read as buf.count consecutive Pos3f values, each converted to a
                // Point3d.
                for (uint i = 0; i < buf.count; i++)
                    pc.Add((*((bella.Pos3f*)buf.ptr + i)).ToPoint3d());

                string path = reference.asPath();
                var obatts = new Rhino.DocObjects.ObjectAttributes();
                obatts.Name = bella.fs.Path.file(path);
                obatts.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromParent;
                doc.InstanceDefinitions.ModifyGeometry(
                    idef.Index,
                    new List<Rhino.Geometry.GeometryBase>() { pc },
                    new List<Rhino.DocObjects.ObjectAttributes>() { obatts });

                // The stored path is the value FindDefinitionByPath matches on.
                UI.OnApplyChangeToModel(idef.UserDictionary, "bella.reference.path", path, string.Empty);
                UI.OnApplyChangeToModel(idef.UserDictionary, "bella.reference.mtime", bella.fs.Path.mtime(path), 0UL);
                UI.OnApplyChangeToModel(idef.UserDictionary, "bella.reference.detail", detail, InstancePropsPage.DefDetail);
                UI.OnApplyChangeToModel(idef.UserDictionary, "bella.reference.maxPoints", maxPoints, InstancePropsPage.DefMaxPoints);
                UI.OnApplyChangeToModel(idef.UserDictionary, "bella.reference.numPoints", pc.Count, 0);
            }
        }

        /// <summary>
        /// Hands a to Rhino's UI thread; a null action is ignored and exceptions from the invoke
        /// call are logged.
        /// </summary>
        public static void RunOnUIThread(Action a)
        {
            try
            {
                if (a != null)
                    RhinoApp.InvokeOnUiThread(a);
            }
            catch (Exception ex)
            {
                bella.bella.logError($"{ex}");
            }
        }

        /// <summary>
        /// Runs a on a newly started thread and returns at once. The try covers only creating and
        /// starting the thread, so an exception thrown by a itself is not logged here.
        /// </summary>
        public static void RunAsync(Action a)
        {
            try
            {
                if (a != null)
                    new System.Threading.Thread(() => a()).Start();
            }
            catch (Exception ex)
            {
                bella.bella.logError($"{ex}");
            }
        }


        /// <summary>
        /// Starts a thread whose only job is to pass a to the UI thread, so the caller never waits
        /// on the invoke.
        /// </summary>
        public static void RunAsyncOnUIThread(Action a)
        {
            try
            {
                if (a != null)
                    new System.Threading.Thread(() => RhinoApp.InvokeOnUiThread(a)).Start();
            }
            catch (Exception ex)
            {
                bella.bella.logError($"{ex}");
            }
        }

        // special function that exists separate from above two for debugg purposes
        public static void RunAsyncOnUIThread2(Action a)
        {
            // Runs a at once on the calling thread and logs any exception; nothing moves to
            // another thread.
            try
            {
                if (a != null)
                    a();
            }
            catch (Exception ex)
            {
                bella.bella.logError($"{ex}");
            }
        }


        public static void RunAsyncOnUIThread3(Action a)
        {
            // Same behavior as RunAsyncOnUIThread2: a runs synchronously on the calling thread
            // with exceptions logged.
            try
            {
                if (a != null)
                    a();
            }
            catch (Exception ex)
            {
                bella.bella.logError($"{ex}");
            }
        }

        /// <summary>
        /// Opens a change on rc. Texture content with SkipTexturePreviews set, or material content
        /// with SkipMaterialPreviews set, uses the preview context; everything else uses UI. Each
        /// call needs a matching EndChange. A null rc does nothing, and exceptions are logged.
        /// </summary>
        public static void BeginChange(Rhino.Render.RenderContent rc)
        {
            try
            {
                Rhino.Render.RenderContent.ChangeContexts ctx = Rhino.Render.RenderContent.ChangeContexts.UI;
                Rhino.Render.RenderContent.ChangeContexts ctxPreview = Rhino.Render.RenderContent.ChangeContexts.UI;
                ctxPreview = Rhino.Render.RenderContent.ChangeContexts.Program;
                // The preview context is Program unless the enum defines a member with value 8, in
                // which case that member is used.
                if (Enum.IsDefined(typeof(Rhino.Render.RenderContent.ChangeContexts), 8))
                    ctxPreview = (Rhino.Render.RenderContent.ChangeContexts)8;
                if (PlugIn.SkipTexturePreviews && rc != null && rc.IsBellaNodeType("texture"))
                {
                    rc?.BeginChange(ctxPreview);
                }
                else if (PlugIn.SkipMaterialPreviews && rc != null && rc.IsBellaNodeType("material"))
                {
                    rc?.BeginChange(ctxPreview);
                }
                else
                {
                    rc?.BeginChange(ctx);
                }
            }
            catch (Exception ex)
            {
                bella.bella.logError(ex.ToString());
            }
        }

        public static void EndChange(Rhino.Render.RenderContent rc)
        {
            try { rc?.EndChange(); }
            catch (Exception ex) { bella.bella.logError(ex.ToString()); }
        }

        /// <summary>
        /// Removes the named field and returns true only when rc is non-null and the field existed.
        /// </summary>
        public static bool RemoveField(this Rhino.Render.RenderContent rc, string fieldName)
        {
            try
            {
                if (rc != null && rc.Fields?.ContainsField(fieldName) == true)
                {
                    rc.Fields.RemoveField(fieldName);
                    return true;
                }
                return false;
            }
            catch (Exception ex) { bella.bella.logError(ex.ToString()); return false; }
        }

        /// <summary>
        /// Disposable wrapper that opens an undo record on the active document in its constructor
        /// and closes it in Dispose, both only when SupportRenderContentUndo is set; BeginUIChange
        /// and EndUIChange also act only in that case. A using block closes the record even when an
        /// exception is thrown.
        /// </summary>
        internal class UndoHelper : IDisposable
        {
            /// <summary>
            /// uint.MaxValue means no undo record was begun.
            /// </summary>
            uint undoID = uint.MaxValue;

            public UndoHelper(string msg)
            {
                if (PlugIn.SupportRenderContentUndo)
                    undoID = RhinoDoc.ActiveDoc?.BeginUndoRecord(msg) ?? 0;
            }
            public void Dispose()
            {
                if (PlugIn.SupportRenderContentUndo)
                {
                    if (undoID != uint.MaxValue)
                        RhinoDoc.ActiveDoc?.EndUndoRecord(undoID);
                }
            }

            public void BeginUIChange(Rhino.Render.RenderContent rc)
            {
                if (PlugIn.SupportRenderContentUndo)
                    rc?.BeginChange(Rhino.Render.RenderContent.ChangeContexts.UI);
            }
            public void EndUIChange(Rhino.Render.RenderContent rc)
            {
                if (PlugIn.SupportRenderContentUndo)
                    rc?.EndChange();
            }
        }

        /// <summary>
        /// Works like UndoHelper, except that the undo record starts only when BeginUndo is called,
        /// and a static counter shared by all instances tracks how many are recording.
        /// </summary>
        internal class OptionalUndoHelper : IDisposable
        {
            /// <summary>
            /// True while any instance has called BeginUndo and has not yet been disposed; the
            /// count is global, not per document.
            /// </summary>
            public static bool RecordingUndo => recordingUndo > 0; // there's a more robust way to handle recording undo events per-doc.
            static int recordingUndo = 0;
            static object recordingUndoSync = new object();

            uint undoID = uint.MaxValue;
            bool begun = false;
            public OptionalUndoHelper()
            { }

            public void BeginUndo(string msg)
            {
                lock (recordingUndoSync)
                {
                    ++recordingUndo;
                    // begun makes Dispose decrement the shared counter only once, so a second
                    // Dispose leaves the count unchanged.
                    begun = true;
                    if (PlugIn.SupportRenderContentUndo)
                        undoID = RhinoDoc.ActiveDoc?.BeginUndoRecord(msg) ?? 0;
                }
            }
            public void Dispose()
            {
                lock (recordingUndoSync)
                {
                    if (PlugIn.SupportRenderContentUndo)
                    {
                        if (undoID != uint.MaxValue)
                            RhinoDoc.ActiveDoc?.EndUndoRecord(undoID);
                    }
                    if (begun) { --recordingUndo; begun = false; }
                }
            }

            public void BeginUIChange(Rhino.Render.RenderContent rc)
            {
                // Later assignments override earlier ones. The context starts as Program, becomes
                // the value-8 member if the enum defines one, returns to Program for texture or
                // material content whose previews are off, and becomes UI whenever undo is
                // supported.
                Rhino.Render.RenderContent.ChangeContexts ctx = Rhino.Render.RenderContent.ChangeContexts.Program;
                if (Enum.IsDefined(typeof(Rhino.Render.RenderContent.ChangeContexts), 8))
                    ctx = (Rhino.Render.RenderContent.ChangeContexts)8;
                if ((!PlugIn.TexturePreviews && rc != null && rc.IsBellaNodeType("texture")) ||
                    (!PlugIn.MaterialPreviews && rc != null && rc.IsBellaNodeType("material")))
                    ctx = Rhino.Render.RenderContent.ChangeContexts.Program;
                if (PlugIn.SupportRenderContentUndo)
                    ctx = Rhino.Render.RenderContent.ChangeContexts.UI;

                rc?.BeginChange(ctx);
            }
            public void EndUIChange(Rhino.Render.RenderContent rc)
            {
                rc?.EndChange();
            }
        }
    }
}
