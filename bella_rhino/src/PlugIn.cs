/*
 * Runs a Rhino render plug-in on top of the bella engine. It keeps one bella scene per open
 * document, keyed by the document's runtime serial number, and keeps global options in the plug-in
 * settings store. Saving writes a versioned chunk with box records and the scene text, passed
 * through a temporary .bsa file. Reading restores boxes and then either replaces the scene or
 * merges it, matching nodes by id and hash. OnLoad registers generated node content types and
 * wires document, command and idle events, queuing object, material and layer changes for one
 * batch per idle.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Threading;

using System.Linq;

using System.Runtime.InteropServices;
using System.Reflection;

using System.Drawing;
using System.Drawing.Imaging;


using Rhino;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Render;
using Rhino.UI;
using Rhino.UI.Controls;
using Rhino.Input.Custom;
using Rhino.FileIO;
using Rhino.Runtime;

using Eto;
using Eto.Forms;

using bella;

namespace bella_rhino
{
    /// <summary>
    /// The constructor stores the single instance in Instance. Every static setting property below
    /// reads through Instance?.Settings, so each returns its default until the constructor has run.
    /// The class is also the IGammaSource whose CurrentGamma reads the active document's linear
    /// workflow settings.
    /// </summary>
    public class PlugIn : Rhino.PlugIns.RenderPlugIn , IGammaSource
    {
        /// <summary>
        /// Written as the document chunk version and used to build CurrentDocVersion. ReadDocument
        /// only parses plug-in data when the stored major equals VERSION_MAJOR, so raising the
        /// major makes every older file skip its boxes and scene.
        /// </summary>
        const int VERSION_MAJOR = 1;
        const int VERSION_MINOR = 4;

        /// <summary>
        /// Receives the trace strings built by the document event handlers in OnLoad; its body is
        /// empty, so those strings go nowhere.
        /// </summary>
        void debugout(string s)
        {
        }

        /// <summary>
        /// singleton pattern; gets the currently loaded plugin instance
        /// </summary>
        internal static PlugIn Instance { get; private set; }
        /// <summary>
        /// boolean test for whether Bella is the current render plugin
        /// </summary>
        internal static bool IsCurrent => Rhino.Render.Utilities.DefaultRenderPlugInId == Instance?.Id;
        /// <summary>
        /// mark the Rhino document as modified
        /// </summary>
        /// <param name="modified">new modified state; default is true</param>
        internal static void SetDocModified(bool modified = true)
        {
            // Does nothing when no document is active, so callers need not check for one first.
            if (RhinoDoc.ActiveDoc != null) RhinoDoc.ActiveDoc.Modified = modified;
        }

        /// <summary>
        /// gets a bitmap image and converts it to icon
        /// </summary>
        /// <returns>System .Drawing.Icon or null</returns>
        internal static Icon GetBellaIcon(Size sizeInPixels)
        {
            // util.GetResBitmap reports through its return value whether it produced a bitmap for
            // the b512 resource at the given size. When it returns false, no icon is made and null
            // is returned.
            Bitmap bmp;
            if (util.GetResBitmap("b512", sizeInPixels, out bmp, "missing"))
                return System.Drawing.Icon.FromHandle(bmp.GetHicon());
            return null;
        }

        /// <summary>
        /// gets a bitmap image and converts it to icon
        /// </summary>
        /// <returns>System .Drawing.Icon or null</returns>
        internal static Icon GetBellaIcon(int size = 32)
        {
            // sanitize input
            size = Math.Max(10, size);
            // Sizes below 10 are raised to 10, so GetBellaIcon(0) or GetBellaIcon(-5) both yield a
            // 10x10 icon. The result is always square.
            return GetBellaIcon(new Size(size, size));
        }

        /// <summary>
        /// this version should be always visible. Internal use only.
        /// </summary>
        /// <param name="fmt">format string</param>
        /// <param name="args">strings to use in format</param>
        static void ConsoleWriteInternal(string fmt, params object[] args)
        {
            // The outer catch swallows any failure from either writer, so a logging call never
            // throws back into its caller.
            try
            {
                // A null format becomes empty so that String.Format gets a real string. A format
                // whose placeholders do not fit the arguments, e.g. "{1}" with one argument,
                // throws FormatException. The message is then replaced by one that quotes the raw
                // format.
                fmt = fmt ?? String.Empty;
                string s = String.Empty;
                try
                {
                    s = String.Format(fmt, args);
                }
                catch (Exception) { s = "Bella: bad string format: " + fmt; }

                // this is the usual method that writes to console
                System.Console.WriteLine(s);

                // this is necessary on OSX
                RhinoApp.WriteLine(s);
            }
            catch { }
        }

        /// <summary>
        /// use this method to write a line of text to the console.
        /// string will be formatted with the arguments to help with
        /// detailed debug log messages.
        /// </summary>
        /// <param name="fmt">format string</param>
        /// <param name="args">strings to use in format</param>
        internal static void ConsoleWriteLine(string fmt, params object[] args)
        {
            // Debug lines print only while _debugLoading is true. OnLoad sets it from the
            // BELLA_DEBUG_LOADING environment variable as its first step, so calls made before
            // that, such as the one in the constructor, print nothing.
            bool debug = _debugLoading;
            if (debug) ConsoleWriteInternal("Bella: " + fmt, args);
        }

        /// <summary>
        /// use this method to write a line of text to the console.
        /// string will be formatted with the arguments to help with
        /// detailed debug log messages. this version precedes the
        /// message with an ERROR: prefix.
        /// </summary>
        /// <param name="fmt">format string</param>
        /// <param name="args">strings to use in format</param>
        internal static void ConsoleWriteError(string fmt, params object[] args)
        {
            // Errors bypass the _debugLoading gate and always reach both consoles, with the
            // "Bella: [ERROR] " prefix in front of the format.
            ConsoleWriteInternal("Bella: [ERROR] " + fmt, args);
        }

        /// <summary>
        /// constructor
        /// </summary>
        public PlugIn()
        {
            ConsoleWriteLine("plugin ctor");

            // Instance has to be set before InitSettings. Until it is, every static setting
            // property sees a null Instance and returns its hard-coded default.
            Instance = this;

            InitSettings();
        }

        /// <summary>
        /// initialize persistent global settings which are stored
        /// wherever rhino stores this information.
        /// </summary>
        private void InitSettings()
        {
            // Runs two passes over the same keys. The first writes a value only when the key is
            // absent, so values already in the store from earlier sessions are kept. The second
            // registers each default with the store. One exception is logged and skips every
            // remaining key in the block.
            try
            {
                if (!Settings.Keys.Contains("iprThreads"))
                    Settings.SetInteger("iprThreads", (int)iprThreadsDefault);
                if (!Settings.Keys.Contains("iprScale"))
                    Settings.SetDouble("iprScale", iprScaleDefault);
                if (!Settings.Keys.Contains("iprDenoise"))
                    Settings.SetBool("iprDenoise", iprDenoiseDefault);
                if (!Settings.Keys.Contains("iprPreview"))
                    Settings.SetString("iprPreview", iprPreviewDefault);
                if (!Settings.Keys.Contains("MaterialPreviews"))
                    Settings.SetBool("MaterialPreviews", MaterialPreviewsDefault);
                if (!Settings.Keys.Contains("TexturePreviews"))
                    Settings.SetBool("TexturePreviews", TexturePreviewsDefault);
                if (!Settings.Keys.Contains("RealtimeSliders"))
                    Settings.SetBool("RealtimeSliders", RealtimeSlidersDefault);
                if (!Settings.Keys.Contains("MaterialPreviewMinSize"))
                    Settings.SetUnsignedInteger("MaterialPreviewMinSize", MaterialPreviewMinSizeDefault);

                if (!Settings.Keys.Contains("SupportDecals"))
                    Settings.SetBool("SupportDecals", SupportDecalsDefault);
                if (!Settings.Keys.Contains("SupportCustomObjectMappings"))
                    Settings.SetBool("SupportCustomObjectMappings", SupportCustomObjectMappingsDefault);
                if (!Settings.Keys.Contains("SupportNoRepeatTextures"))
                    Settings.SetBool("SupportNoRepeatTextures", SupportNoRepeatTexturesDefault);
                if (!Settings.Keys.Contains("DynamicObjectTransforms"))
                    Settings.SetBool("DynamicObjectTransforms", DynamicObjectTransformsDefault);
                if (!Settings.Keys.Contains("SupportRenderContentUndo"))
                    Settings.SetBool("SupportRenderContentUndo", SupportRenderContentUndoDefault);

                if (!Settings.Keys.Contains("NodesPanelPrefs"))
                    Settings.SetString("NodesPanelPrefs", NodesPanelPrefsDefault);

                // The default pass repeats the keys of the first pass. MaterialPreviewMinSize is
                // registered here as a double, while the getter reads it with
                // TryGetUnsignedInteger.
                Settings.SetDefault("iprThreads", (int)iprThreadsDefault);
                Settings.SetDefault("iprScale", iprScaleDefault);
                Settings.SetDefault("iprDenoise", iprDenoiseDefault);
                Settings.SetDefault("iprPreview", iprPreviewDefault);
                Settings.SetDefault("RealtimeSliders", RealtimeSlidersDefault);

                Settings.SetDefault("MaterialPreviews", MaterialPreviewsDefault);
                Settings.SetDefault("MaterialPreviewMinSize", (double)MaterialPreviewMinSizeDefault);
                Settings.SetDefault("TexturePreviews", TexturePreviewsDefault);

                Settings.SetDefault("SupportDecals", SupportDecalsDefault);
                Settings.SetDefault("SupportCustomObjectMappings", SupportCustomObjectMappingsDefault);
                Settings.SetDefault("SupportNoRepeatTextures", SupportNoRepeatTexturesDefault);
                Settings.SetDefault("DynamicObjectTransforms", DynamicObjectTransformsDefault);
                Settings.SetDefault("SupportRenderContentUndo", SupportRenderContentUndoDefault);

                Settings.SetDefault("NodesPanelPrefs", NodesPanelPrefsDefault);
            }
            catch (Exception e)
            {
                bella.bella.logError("Failed to initialize settings: {0}", e.ToString());
            }
        }

        // default values when setting is null or not found
        static bool _debugLoading = false;      // true to include plugin load debug statements

        /// <summary>
        /// Fallback values returned by the static properties whenever Instance is null or the key
        /// is missing or of another type. The same values seed the store in InitSettings.
        /// </summary>
        static readonly long iprThreadsDefault = 0;
        static readonly double iprScaleDefault = 100.0;
        static readonly bool iprDenoiseDefault = false;
        static readonly string iprPreviewDefault = "off";
        static readonly bool RealtimeSlidersDefault = true;
        static readonly bool MaterialPreviewsDefault = true;
        /// <summary>
        /// An edge length in pixels. CreatePreview squares it, so the default gives a threshold of
        /// 150 * 150 = 22500 pixels of preview area.
        /// </summary>
        static readonly uint MaterialPreviewMinSizeDefault = 150;
        static readonly bool TexturePreviewsDefault = true;
        static readonly bool SupportDecalsDefault = true;
        static readonly bool SupportCustomObjectMappingsDefault = false;
        static readonly bool SupportNoRepeatTexturesDefault = false;
        static readonly bool DynamicObjectTransformsDefault = false;
        static readonly bool SupportRenderContentUndoDefault = false;
        static readonly string NodesPanelPrefsDefault = "";

        /// <summary>
        /// property for rhino plugin persistent setting (maximum number of threads to use in ipr.)
        /// </summary>
        internal static long iprThreads
        {
            get
            {
                int i;
                // Falls back to the default when the plug-in is not constructed, or when the key
                // is missing or not an integer. The setter narrows long to int without a check, so
                // a value above int.MaxValue wraps before it is stored.
                return (Instance?.Settings.TryGetInteger("iprThreads", out i) ?? false) ? (long)i : iprThreadsDefault;
            }
            set
            {
                Instance?.Settings?.SetInteger("iprThreads", (int)value);
            }
        }

        /// <summary>
        /// property for rhino plugin persistent setting (initial scale percentage for new ipr.)
        /// </summary>
        internal static double iprScale
        {
            get
            {
                double d;
                // Holds a percentage; 100.0 is the full-size default. The same null-instance and
                // missing-key fallback applies as for iprThreads.
                return (Instance?.Settings.TryGetDouble("iprScale", out d) ?? false) ? d : iprScaleDefault;
            }
            set
            {
                Instance?.Settings?.SetDouble("iprScale", value);
            }
        }

        /// <summary>
        /// property for rhino plugin persistent setting (enable de-noiser in new ipr.)
        /// </summary>
        internal static bool iprDenoise
        {
            get
            {
                bool b;
                // False is returned both when the key is stored as false and when it cannot be
                // read, since the default is false too.
                return (Instance?.Settings.TryGetBool("iprDenoise", out b) ?? false) ? b : iprDenoiseDefault;
            }
            set
            {
                Instance?.Settings?.SetBool("iprDenoise", value);
            }
        }

        /// <summary>
        /// property for rhino plugin persistent setting (initial preview for all new iprs)
        /// </summary>
        internal static string iprPreview
        {
            get
            {
                string s;
                // Returns the stored string as is; the default is "off".
                return (Instance?.Settings.TryGetString("iprPreview", out s) ?? false) ? s : iprPreviewDefault;
            }
            set
            {
                Instance?.Settings?.SetString("iprPreview", value);
            }
        }

        /// <summary>
        /// property for rhino plugin persistent setting (whether to render material and texture previews or not)
        /// </summary>
        internal static bool MaterialPreviews
        {
            get
            {
                bool b;
                // SkipMaterialPreviews is the negation of this value, and CreatePreview checks it
                // on both its thumbnail path and its render path.
                return (Instance?.Settings.TryGetBool("MaterialPreviews", out b) ?? false) ? b : MaterialPreviewsDefault;
            }
            set
            {
                Instance?.Settings?.SetBool("MaterialPreviews", value);
            }
        }

        internal static bool RealtimeSliders
        {
            get
            {
                bool b;
                // Uses the same read-through-Instance pattern: the default true is returned
                // whenever the store cannot supply a bool.
                return (Instance?.Settings.TryGetBool("RealtimeSliders", out b) ?? false) ? b : RealtimeSlidersDefault;
            }
            set
            {
                Instance?.Settings?.SetBool("RealtimeSliders", value);
            }
        }

        internal static uint MaterialPreviewMinSize
        {
            get
            {
                uint u;
                // Stored as an unsigned integer. CreatePreview compares its square against a
                // preview's pixel count, so a value of 200 needs previews larger than 40000
                // pixels.
                return (Instance?.Settings.TryGetUnsignedInteger("MaterialPreviewMinSize", out u) ?? false) ? u : MaterialPreviewMinSizeDefault;
            }
            set
            {
                Instance?.Settings?.SetUnsignedInteger("MaterialPreviewMinSize", value);
            }
        }

        internal static bool TexturePreviews
        {
            get
            {
                bool b;
                // SkipTexturePreviews is derived from this value.
                return (Instance?.Settings.TryGetBool("TexturePreviews", out b) ?? false) ? b : TexturePreviewsDefault;
            }
            set
            {
                Instance?.Settings?.SetBool("TexturePreviews", value);
            }
        }

        internal static bool SupportDecals
        {
            get
            {
                bool b;
                // Each of the following support flags is a boolean persisted under its own key,
                // with the default from the block above.
                return (Instance?.Settings.TryGetBool("SupportDecals", out b) ?? false) ? b : SupportDecalsDefault;
            }
            set
            {
                Instance?.Settings?.SetBool("SupportDecals", value);
            }
        }

        internal static bool SupportCustomObjectMappings
        {
            get
            {
                bool b;
                return (Instance?.Settings.TryGetBool("SupportCustomObjectMappings", out b) ?? false) ? b : SupportCustomObjectMappingsDefault;
            }
            set
            {
                Instance?.Settings?.SetBool("SupportCustomObjectMappings", value);
            }
        }

        internal static bool SupportNoRepeatTextures
        {
            get
            {
                bool b;
                return (Instance?.Settings.TryGetBool("SupportNoRepeatTextures", out b) ?? false) ? b : SupportNoRepeatTexturesDefault;
            }
            set
            {
                Instance?.Settings?.SetBool("SupportNoRepeatTextures", value);
            }
        }

        internal static bool DynamicObjectTransforms
        {
            get
            {
                bool b;
                return (Instance?.Settings.TryGetBool("DynamicObjectTransforms", out b) ?? false) ? b : DynamicObjectTransformsDefault;
            }
            set
            {
                Instance?.Settings?.SetBool("DynamicObjectTransforms", value);
            }
        }

        internal static bool SupportRenderContentUndo
        {
            get
            {
                bool b;
                return (Instance?.Settings.TryGetBool("SupportRenderContentUndo", out b) ?? false) ? b : SupportRenderContentUndoDefault;
            }
            set
            {
                Instance?.Settings?.SetBool("SupportRenderContentUndo", value);
            }
        }

        internal static string NodesPanelPrefs
        {
            get
            {
                string islands;
                // Holds an opaque string for the nodes panel; this class only stores and returns
                // it, and the default is empty.
                return (Instance?.Settings.TryGetString("NodesPanelPrefs", out islands) ?? false) ? islands : NodesPanelPrefsDefault;
            }
            set
            {
                Instance?.Settings?.SetString("NodesPanelPrefs", value);
            }
        }

        /// <summary>
        /// Negated views of the two preview toggles, so call sites can test for skipping directly.
        /// </summary>
        internal static bool SkipMaterialPreviews => !MaterialPreviews;
        internal static bool SkipTexturePreviews => !TexturePreviews;

        /// <summary>
        /// Open or closed states of UI expanders, kept in memory and keyed by id. They are not
        /// written to Settings, so they last only as long as the process.
        /// </summary>
        static Dictionary<string, bool> _expanderStates = new Dictionary<string, bool>();

        internal static bool HaveExpanderState(string id) => _expanderStates.ContainsKey(id);
        internal static bool IsExpanderExpanded(string id)
        {
            bool result;
            // An id that was never set reports true, so expanders open by default.
            // HaveExpanderState tells that case apart from an explicit true.
            if (_expanderStates.TryGetValue(id, out result)) return result;
            return true;
        }

        /// <summary>
        /// Setting an id again replaces its earlier state.
        /// </summary>
        internal static void SetExpanderExpanded(string id, bool expanded) => _expanderStates[id] = expanded;

        // the document version is set and written to the 3dm file when a document is saved.
        // it is read back in when the document is opened. if the value is not set when the
        // document is loaded, then the file is from an older version of the bella plugin.

        // camera data is stored in the viewport user data. earlier versions of the plugin
        // stored this information elsewhere, so documents older than this version have their
        // views upgraded when they are opened.

        static bella.Version FirstVersionWithCameraDataOnViewInfo => new bella.Version(1, 1, 0, 0);

        // in version 1.3, we added new-by-default focus mode to avoid needing to shoot rays when it is not needed.
        static bella.Version FirstVersionWithDefaultPinholeCamera => new bella.Version(1, 3, 0, 0);

        // in version 1.4, the scene graph for the document is now stored in the 3dm document file.
        static bella.Version FirstVersionWithSceneInDocument => new bella.Version(1, 4, 0, 0);

        static bella.Version CurrentDocVersion => new bella.Version(VERSION_MAJOR, VERSION_MINOR, 0, 0);

        /// <summary>
        /// Maps a document runtime serial to the plug-in chunk version read from that document's
        /// file. ReadDocument fills it only for open and new operations. GetDocVersion returns a
        /// default version for any serial missing here.
        /// </summary>
        static Dictionary<uint, bella.Version> _docVersions = new Dictionary<uint, bella.Version>();

        /// <summary>
        /// One SceneObserver is created lazily under _observerSync and shared by every document
        /// scene. A value change forwards isNode() as the connecting flag, while a connection
        /// always passes true. Both paths end in OnSceneInputChanged.
        /// </summary>
        static void Subscribe(bella.Scene scene)
        {
            lock (_observerSync) {
                if (_observer == null) {
                    _observer = new SceneObserver();
                    _observer.InputChanged += (s, i) => OnSceneInputChanged(i.isNode(), i);
                    _observer.InputConnected += (s, i) => OnSceneInputChanged(true, i);
                }
                // Each call subscribes the shared observer to one more scene. ClearScenes and
                // RemoveScene undo this through unsubscribeAll.
                scene.subscribe(_observer);
            }
        }

        /// <summary>
        /// clears the static map of scenes stored by document ID
        /// </summary>
        internal static void ClearScenes()
        {
            // Unsubscribes each scene before the map is emptied, so the shared observer stops
            // hearing from scenes that are no longer stored. The dummy and prototype scenes are
            // not in the map and are left as they are.
            lock (s_docScenesLock) {
                foreach (var kv in s_docScenes)
                    kv.Value.unsubscribeAll();
                s_docScenes.Clear();
            }
        }

        /// <summary>
        /// removes scene info from the dictionory for the requested document
        /// </summary>
        /// <param name="docSerial">rhino document runtime serial ID</param>
        internal static void RemoveScene(uint docSerial)
        {
            // A serial not present in the map, including 0, is ignored.
            lock (s_docScenesLock) {
                if (s_docScenes.ContainsKey(docSerial)) {
                    s_docScenes[docSerial].unsubscribeAll();
                    s_docScenes.Remove(docSerial);
                }
            }
        }

        /// <summary>
        /// A null document maps to serial 0, which the overload treats as absent.
        /// </summary>
        internal static void RemoveScene(RhinoDoc doc) => RemoveScene(doc?.RuntimeSerialNumber ?? 0);

        /// <summary>
        /// stores the scene for the given document, replacing any previous one
        /// </summary>
        /// <param name="docSerial">rhino document runtime serial ID</param>
        /// <param name="scene">scene to store</param>
        internal static void SetScene(uint docSerial, bella.Scene scene)
        {
            // Serial 0 is rejected before anything changes. Any scene already stored is
            // unsubscribed and dropped first, so passing a null scene just removes the entry.
            // Unlike GetScene, this path neither subscribes the observer nor changes event or undo
            // settings on the scene it stores.
            lock (s_docScenesLock) {
                if (docSerial == 0) return;
                if (s_docScenes.ContainsKey(docSerial)) {
                    s_docScenes[docSerial].unsubscribeAll();
                    s_docScenes.Remove(docSerial);
                }
                if (scene == null) return;
                s_docScenes[docSerial] = scene;

            // those that have loaded from a document will not need
            // to load the default nodes so we do it here if there are no
            // nodes, which should be true if no document is being loaded.
            // this way there are always the "default" nodes present in
            // the scene and we don't have to worry about that later on.
                if (s_docScenes[docSerial].defCount() == 0)
                    s_docScenes[docSerial].loadDefs();
            }
        }

        /// <summary>
        /// A null document becomes serial 0, which SetScene rejects.
        /// </summary>
        internal static void SetScene(RhinoDoc doc, bella.Scene scene) => SetScene(doc?.RuntimeSerialNumber ?? 0, scene);

        /// <summary>
        /// Shared scene handed out for serial 0, i.e. when no document is available. Its
        /// definitions are loaded on first request so callers always see them.
        /// </summary>
        static bella.Scene s_docScenesDummy = new bella.Scene();
        /// <summary>
        /// Template for every new document scene and for the temporary scenes built during a merge.
        /// Its definitions are loaded once, before the first clone.
        /// </summary>
        static bella.Scene s_docScenesProto = new bella.Scene();

        /// <summary>
        /// gets the scene from the static dictionary by document ID
        /// </summary>
        /// <param name="docSerial">document ID (runtime serial number)</param>
        /// <returns></returns>
        public static bella.Scene GetScene(uint docSerial)
        {
            // Never returns null. A missing entry is created inside the map lock by cloning the
            // prototype, enabling events, disabling undo and subscribing the shared observer, so
            // two callers asking for the same serial get the same scene.
            lock (s_docScenesLock)
            {
                if (docSerial == 0)
                {
                    if (s_docScenesDummy.defCount() == 0)
                        s_docScenesDummy.loadDefs();
                    return s_docScenesDummy;
                }
                if (!s_docScenes.ContainsKey(docSerial))
                {
                    if (s_docScenesProto.defCount() == 0)
                        s_docScenesProto.loadDefs();

                    // The prototype's definitions are loaded before it is cloned, so the new
                    // document scene starts with them. The same holds for the scenes RestoreScene
                    // clones from it.
                    s_docScenes[docSerial] = s_docScenesProto.clone();

                    s_docScenes[docSerial].enableEvents();
                    s_docScenes[docSerial].disableUndo();

                    Subscribe(s_docScenes[docSerial]);
                }
                return s_docScenes[docSerial];
            }
        }

        /// <summary>
        /// gets the scene from the static dictionary by document pointer
        /// </summary>
        /// <param name="doc">rhino document pointer</param>
        /// <returns></returns>
        public static bella.Scene GetScene(RhinoDoc doc = null)
        {
            // A null document falls back to the active one. With neither, serial 0 selects the
            // dummy scene.
            doc = doc ?? RhinoDoc.ActiveDoc;
            return GetScene(doc?.RuntimeSerialNumber ?? 0);
        }

        /// <summary>
        /// static storage for all scene graph objects (initialized when document is loaded/changed)
        /// </summary>
        static Dictionary<uint, bella.Scene>    s_docScenes = new Dictionary<uint, bella.Scene>();

        /// <summary>
        /// Guards s_docScenes and the lazy definition loading of the dummy and prototype scenes.
        /// GetScene takes _observerSync while holding this lock, so the lock order in this class is
        /// s_docScenesLock first, then _observerSync.
        /// </summary>
        static object                           s_docScenesLock = new object();

        /// <summary>
        /// Created on the first Subscribe call and kept for the life of the process.
        /// </summary>
        static SceneObserver                    _observer = null;
        static object                           _observerSync = new object();

        /// <summary>
        /// Set to true by the RhinoApp.Closing handler in OnLoad. Preview rendering checks it so it
        /// can stop early.
        /// </summary>
        internal static bool RhinoClosing { get; private set; } = false;

        /// <summary>
        /// updates the static dictionary mapping documents to bella plugin versions.
        /// this data is stored and read from the document when the document is written/read,
        /// and this step should be always leading up to that.
        /// </summary>
        /// <param name="doc">Rhino document</param>
        /// <param name="vmajor">major version</param>
        /// <param name="vminor">minor version</param>
        internal static void AddOrUpdateDocVersion(RhinoDoc doc, int vmajor, int vminor)
        {
            // A null document is ignored. A repeated call for the same serial overwrites the
            // earlier entry. Only major and minor are kept, e.g. (1, 4) becomes version 1.4.0.0.
            if (doc == null) return;

            _docVersions[doc.RuntimeSerialNumber] = new bella.Version((ulong)vmajor, (ulong)vminor, 0, 0);
        }

        /// <summary>
        /// gets the version object stored for the given document
        /// </summary>
        /// <param name="doc">Rhino document </param>
        /// <returns>Version object. a default version (v0.0) is returned if not found.</returns>
        internal static bella.Version GetDocVersion(RhinoDoc doc)
        {
            // A null document looks up serial 0, which is never stored, so it gets the default
            // version like any unknown serial.
            if (!_docVersions.TryGetValue(doc?.RuntimeSerialNumber ?? 0, out bella.Version v))
                return default(bella.Version);
            return v;
        }

        /// <summary>
        /// tests whether the given document is from a version older than the one
        /// that stores camera data on the viewport info.
        /// </summary>
        /// <param name="doc">rhino document to test</param>
        /// <returns>true if document needs to be updated to new viewport info data</returns>
        internal static bool DocNeedsViewsUpdated(RhinoDoc doc)
        {
            return doc != null && GetDocVersion(doc) < FirstVersionWithCameraDataOnViewInfo;
        }

        /// <summary>
        /// tests whether the given document is from a version older than the one
        /// that uses the default pinhole camera focus mode.
        /// </summary>
        /// <param name="doc">rhino document to test</param>
        /// <returns>true if document views need the focus mode set</returns>
        internal static bool DocNeedsManualFocusMode(RhinoDoc doc)
        {
            return doc != null && GetDocVersion(doc) < FirstVersionWithDefaultPinholeCamera;
        }

        /// <summary>
        /// updates each view in the document with the plugin's default focus mode and the
        /// associated state, to avoid shooting rays when they are not needed for a focus.
        /// this function should be called when the document is opened and the data was
        /// not present.
        /// </summary>
        /// <param name="doc"></param>
        internal static void UpdateDocumentViews(RhinoDoc doc)
        {
            // Makes two independent passes over the views. The first writes the focus-mode default
            // for documents older than 1.3. The second upgrades viewport data for documents older
            // than 1.1. A pre-1.1 document goes through both, in that order. Any exception is
            // swallowed and ends the remaining work.
            try {
                if (doc == null) return;

                if (DocNeedsManualFocusMode(doc))
                {
                    // data inside the document is changing now, but we want the document
                    // to keep its modified state so users are not confused by it
                    using (new DocModifiedScope(doc)) {
                        foreach (var view in doc.Views) {
                            var viewport = view?.ActiveViewport;

                            if (viewport != null)
                            {
                                ViewInfo info = new ViewInfo(viewport);

                                var dict = info?.Viewport?.UserDictionary; // we don't need a clone as we will re-set it in the view
                                string fm_key = "bella.camera.focusMode";
                                // Any non-null value under the focus-mode key counts as existing
                                // camera data, and that view is skipped.
                                object o = UI.GetValue(dict, fm_key, AttrType.String);

                                if (o != null) {
                                    // the dictionary has the camera data already.
                                    continue;
                                }

                                // The default is written straight into the live viewport's user
                                // dictionary. The surrounding DocModifiedScope is meant to keep
                                // the document's modified flag as it was.
                                dict?.Set(fm_key, CameraDefaults.FocusMode);
                            }
                        }
                    }
                }

                if (DocNeedsViewsUpdated(doc))
                {
                    using (new DocModifiedScope(doc)) {
                        foreach (var view in doc.Views) {
                            var viewport = view?.ActiveViewport;

                            if (viewport != null)
                                UI.UpgradeViewportData(viewport, new ViewInfo(viewport), true);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Called from the idle handler set up in OnLoad, right after UpdateDocumentViews, for each
        /// document that finishes opening.
        /// </summary>
        internal static void UpdateDocument(RhinoDoc doc)
        {
            try {
                if (doc == null) return;
            }
            catch { }
        }

        /// <summary>
        /// override of custom content callback; returns true to write the scene into the document
        /// </summary>
        /// <param name="options"></param>
        /// <returns></returns>
        protected override bool ShouldCallWriteDocument(FileWriteOptions options)
        {
            // Always true, so WriteDocument runs on every save, including exports of selected
            // objects only.
            return true;
        }

        /// <summary>
        /// override of custom content callback; writes plugin-specific archive to the document
        /// </summary>
        /// <param name="doc">owner rhino doc</param>
        /// <param name="archive">binary archive to write data to</param>
        /// <param name="options">write options for document</param>
        protected override void WriteDocument(Rhino.RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options)
        {
            // The archive layout is: chunk version, a dictionary holding pluginVersion,
            // selectedOnly and boxes, then an int count followed by that many UTF-8 byte arrays
            // with the scene text. ReadDocument reads back in this order, so any change here must
            // be matched there.
            try {
                archive.Write3dmChunkVersion(VERSION_MAJOR, VERSION_MINOR);

                var pluginData = new Rhino.Collections.ArchivableDictionary();

                // store a string representation of the bella api version
                pluginData.Set("pluginVersion", bella.bella.apiVersionString());

                // store some global options and attributes
                pluginData.Set("selectedOnly", options.WriteSelectedObjectsOnly);

                // store a dictionary with all the rhino objects with bella box setting on them
                StoreBoxes();

                // The boxes entry is added by StoreBoxes just above. Moving that call below this
                // write would leave the boxes out of the file.
                archive.WriteDictionary(pluginData);

                // store the scene object
                bella.Scene scene = GetScene(doc);

                // Collects the scene text in chunks of up to 256K characters read back from the
                // temp file.
                var lines = new List<char[]>();

                // The scene is written by the engine's own serializer to a randomly named temp
                // .bsa file, and that file's text is then copied into the archive.
                string path = GetTempBsaPath();
                if (!scene.write(path))
                {
                    // A count of zero keeps the layout readable: RestoreScene then reads no
                    // arrays, clears the nodes on open, and returns.
                    archive.WriteInt(0);
                    bella.bella.logError("Failed to save document data.");
                }
                else
                {
                    using (FileStream fs = File.OpenRead(path))
                    {
                        using (StreamReader r = new StreamReader(fs))
                        {
                            // Chunks hold at most 262144 chars. A 600000-char file gives two full
                            // chunks and one of 75712, each trimmed by Array.Resize to the count
                            // ReadBlock actually returned.
                            const int buflen = 256 * 1024;
                            while (!r.EndOfStream) {
                                var buf = new char[buflen];
                                var n = r.ReadBlock(buf, 0, buflen);
                                Array.Resize(ref buf, n);
                                lines.Add(buf);
                            }
                        }
                    }
                    // The count is written before the arrays so the reader knows how many
                    // ReadByteArray calls to make. Each chunk is encoded to UTF-8 separately, and
                    // RestoreScene decodes each array the same way.
                    archive.WriteInt(lines.Count);
                    foreach (char[] line in lines)
                        archive.WriteByteArray(Encoding.UTF8.GetBytes(line));
                    File.Delete(path);
                }

                // each box is stored as rhinoobjectid : parentid, transform matrix
                void StoreBoxes()
                {
                    // Keyed by box object id as a string. Each value holds parentID, the id of the
                    // instance definition the box was found in or Guid.Empty for a document-level
                    // box, and the box transform.
                    var boxesDict = new Rhino.Collections.ArchivableDictionary();

                    // Boxes inside instance definitions are recorded first, then the boxes that
                    // are document objects.
                    foreach (InstanceDefinition def in doc.InstanceDefinitions)
                        StoreBoxIds(def);

                    foreach (RhinoObject obj in util.ObjectList(doc))
                    {
                        BellaBox bellaBox = obj as BellaBox;
                        if (bellaBox != null)
                            StoreBoxId(bellaBox, Guid.Empty);
                    }

                    pluginData.Set("boxes", boxesDict);

                    void StoreBoxId(BellaBox box, Guid parentID)
                    {
                        var data = new Rhino.Collections.ArchivableDictionary();
                        data.Set("parentID", parentID);
                        data.Set("xform", box.Xform);
                        // A later call for the same box id replaces the earlier record in
                        // boxesDict.
                        boxesDict.Set(box.Id.ToString(), data);
                    }

                    // recurse down a stack of instance definitions to record all bella box ids
                    void StoreBoxIds(InstanceDefinition def)
                    {
                        // Only objects that are BellaBox instances are recorded, each under the id
                        // of the definition being scanned.
                        foreach (RhinoObject obj in def.GetObjects())
                        {
                            BellaBox bellaBox = obj as BellaBox;
                            if (bellaBox != null)
                                StoreBoxId(bellaBox, def.Id);
                        }
                        // The recursion follows GetContainers, i.e. the definitions that contain
                        // this one. Their boxes are recorded under their own definition ids.
                        foreach (InstanceDefinition deeperDef in def.GetContainers())
                            StoreBoxIds(deeperDef);
                    }
                }
            }
            catch (Exception e) {
                bella.bella.logError("Error while writing document data: " + e.ToString());
            }
            // Runs after a caught exception as well, so the base class write always follows
            // whatever this method managed to write.
            base.WriteDocument(doc, archive, options);
        }

        /// <summary>
        /// helper method 
        /// </summary>
        /// <returns></returns>
        static string GetTempBsaPath()
        {
            // The file name is a random non-negative int from a fresh System.Random plus ".bsa",
            // e.g. "123456789.bsa", joined to bella's temp directory.
            string tempDir = bella.fs.tempDir();
            string tempFile = new System.Random().Next().ToString() + ".bsa";
            return bella.fs.Path.join(tempDir, tempFile);
        }

        /// <summary>
        /// override of custom content callback: reads plugin specific data from the document and restores it
        /// </summary>
        /// <param name="doc">owner rhino doc</param>
        /// <param name="archive">binary archive to read from</param>
        /// <param name="options">options for reading</param>
        protected override void ReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options)
        {
            // Opening or creating a document clears every stored scene, not only this document's,
            // before anything is read. Merges and imports keep all existing scenes.
            if (options.NewMode || options.OpenMode)
                ClearScenes();

            try {
                // The chunk version decides what follows. The dictionary exists from minor 2 of
                // the current major, and the scene arrays from minor 4. A file written as 1.3
                // therefore restores boxes but no scene. A 1.0 file reads nothing more, returns
                // early, and never records a document version.
                archive.Read3dmChunkVersion(out int major, out int minor);
                Rhino.Collections.ArchivableDictionary data = null;
                if (major == VERSION_MAJOR && minor >= 2)
                    data = archive.ReadDictionary();

                if (data == null) {
                    NodesPanel.UpdateNodeLists();
                    return;
                }

                string pluginVersionString = string.Empty;
                // A missing pluginVersion is read as empty; the value is not used further in this
                // method.
                if (!data.TryGetString("pluginVersion", out pluginVersionString))
                    pluginVersionString = string.Empty;

                bool selectedOnly = false;
                if (!data.TryGetBool("selectedOnly", out selectedOnly))
                    selectedOnly = false;

                // On open or new, this document's scene is dropped so that RestoreScene's GetScene
                // call builds a fresh one from the prototype.
                if (options.OpenMode || options.NewMode)
                    RemoveScene(doc);

                // The stored chunk version becomes the document version that UpdateDocumentViews
                // checks once the open completes.
                if (options.OpenMode || options.NewMode)
                    AddOrUpdateDocVersion(doc, major, minor);

                if (major == VERSION_MAJOR && minor >= 2)
                    RestoreBoxes(data);

                if (major == VERSION_MAJOR && minor >= 4)
                    RestoreScene(selectedOnly);

                NodesPanel.UpdateNodeLists();
                // The base read runs only on success. On an exception the warning is logged and
                // base.ReadDocument is skipped.
                base.ReadDocument(doc, archive, options);
            } catch (Exception ex) {
                bella.bella.logWarning(string.Format("Failed to read Bella data from document: {0}", ex));
            }

            // reads bella boxes from the given archivable data in a rhino document.
            void RestoreBoxes(Rhino.Collections.ArchivableDictionary boxData)
            {
                // The file keeps each box as an ordinary mesh object under the box's id. Each
                // record is matched to the object with that id, and the mesh is swapped for a new
                // BellaBox that gets the stored transform.
                try {
                    if (boxData == null) return;

                    if (!boxData.ContainsKey("boxes")) return;

                    var boxes = boxData.GetDictionary("boxes");
                    if (boxes == null) return;

                    var meshesToDelete = new List<Guid>();

                    foreach (string strGuid in boxes.Keys)
                    {
                        Guid id;
                        // Keys that do not parse as a Guid, the empty Guid, and entries whose
                        // value is not a dictionary are all skipped without a message.
                        if (!Guid.TryParse(strGuid, out id) || id == Guid.Empty) {
                            continue;
                        }

                        var obj = boxes.GetDictionary(strGuid);

                        if (obj == null) {
                            continue;
                        }

                        Guid parentID;
                        if (!obj.TryGetGuid("parentID", out parentID))
                            parentID = Guid.Empty;

                        object xformObj;
                        // A missing transform falls back to identity. The cast when the box is
                        // built assumes a Transform, so a stored value of another type throws and
                        // the outer catch ends the restore for every remaining box.
                        if (!obj.TryGetValue("xform", out xformObj))
                            xformObj = Rhino.Geometry.Transform.Identity; // note: null is not supported

                        // A box whose parentID names an existing instance definition stays a mesh,
                        // with a warning. Guid.Empty finds no definition, so document-level boxes
                        // take the else branch.
                        InstanceDefinition instDef = doc.InstanceDefinitions.FindId(parentID);
                        if (instDef != null)
                        {
                            bella.bella.logWarning(string.Format("Found Bella Box {0} in instance definition {1}, but we cannot reconstitute it, and it will just be a mesh.", id, parentID));
                        }
                        else
                        {
                            RhinoObject existingObj = doc.Objects.FindId(id);
                            if (existingObj != null) {
                                // the document holds a plain mesh for the box; replace it with a box
                                // object that takes over the mesh's attributes.
                                var bellaBox = new BellaBox((Rhino.Geometry.Transform)xformObj, "relative", 0.0, "on");
                                // The object count is compared before and after the add to tell
                                // whether AddRhinoObject succeeded. Attributes are moved and the
                                // mesh removed only when it did.
                                int count = doc.Objects.Count;
                                doc.Objects.AddRhinoObject(bellaBox, bellaBox.MeshGeometry);
                                if (doc.Objects.Count > count) {
                                    // The new box gets a duplicate of the mesh's attributes, or
                                    // defaults if it has none. The mesh is then reset to default
                                    // attributes and unlocked so the delete is not blocked by a
                                    // lock.
                                    doc.Objects.ModifyAttributes(bellaBox.Id, existingObj.Attributes?.Duplicate() ?? new ObjectAttributes(), true);

                                    doc.Objects.ModifyAttributes(existingObj.Id, new ObjectAttributes(), true);
                                    doc.Objects.Unlock(existingObj.Id, true);
                                    // Deletion can fail while the document is still being read.
                                    // Such ids are collected and retried on the next idle.
                                    if (!doc.Objects.Delete(existingObj))
                                        meshesToDelete.Add(existingObj.Id); // cannot delete while reading
                                }
                            }
                            else {
                                bella.bella.logWarning(string.Format("Failed to find Bella Box for ID {0}.", id));
                            }
                        }
                    }

                    if (meshesToDelete.Count > 0)
                    {
                        // Attached only when at least one delete failed. The handler removes
                        // itself on entry, so it runs once per restore.
                        Rhino.RhinoApp.Idle += DeleteMeshesOnIdle;
                    }

                    void DeleteMeshesOnIdle(object sender, EventArgs args)
                    {
                        Rhino.RhinoApp.Idle -= DeleteMeshesOnIdle;

                        foreach (Guid meshId in meshesToDelete)
                        {
                            doc.Objects.ModifyAttributes(meshId, new ObjectAttributes(), true);
                            doc.Objects.Unlock(meshId, true);
                            // Each leftover mesh is again reset and unlocked first. A delete that
                            // fails here is only logged at info level, and the mesh stays in the
                            // document.
                            if (!doc.Objects.Delete(meshId, true))
                            {
                                bella.bella.logInfo(string.Format("Failed to delete BellaBox dummy mesh {0}.", meshId));
                            }
                        }
                    }
                }
                catch (Exception ex) {
                    bella.bella.logWarning(string.Format("Failed to read Bella Boxes from document: {0}", ex));
                }
            }

            // reads the scene stored in the document; when merging, the nodes of the
            // incoming scene are matched against the current scene by id and hash.
            void RestoreScene(bool selectedOnlyMerge)
            {
                // Every byte array named by the count is read before any node is cleared or any
                // early return, so the archive is consumed up to the end of the scene data in all
                // cases.
                try {
                    var oldScene = GetScene(doc);

                    var count = archive.ReadInt();

                    var lines = new List<byte[]>();

                    for (int i = 0; i < count; ++i)
                        lines.Add(archive.ReadByteArray());

                    // Open and new clear the document scene's nodes even when the file holds no
                    // scene text.
                    if (options.NewMode || options.OpenMode)
                        oldScene.clearNodes();

                    if (lines.Count == 0) {
                        NodesPanel.UpdateNodeLists();
                        return;
                    }

                    string path = GetTempBsaPath();
                    // The chunks are decoded back to characters and written to a new temp .bsa
                    // file so the engine's file reader can load them.
                    using (FileStream fs = File.OpenWrite(path)) {
                        using (StreamWriter r = new StreamWriter(fs)) {
                            foreach (byte[] line in lines)
                                r.Write(Encoding.UTF8.GetChars(line));
                        }
                    }

                    if (options.NewMode || options.OpenMode) {
                        // Open or new: the file is read straight into the document's scene and the
                        // nodes panel is refreshed.
                        oldScene.read(path, true);
                        NodesPanel.UpdateNodeLists();
                    } else {
                        // Merge path. Nodes are judged equal by id plus a hash that ignores the
                        // name attribute. Global and state nodes, and each scene's world node, are
                        // left out of matching on both sides.
                        var hashExcludes = new bella.StringVector { "name" };
                        var typeExcludes = new bella.StringVector { "global", "state" };

                        // Only reference materials that arrived with this merge are processed. Ids
                        // present before the merge were captured in _existingMatIDs at
                        // BeginOpenDocument.
                        var refMats = doc.RenderMaterials
                            .ToArray()
                            .Where(x => x.IsRefMaterial() && !_existingMatIDs.Contains(x.Id))
                            .Select(x => x.AsRefMaterial());

                        // bsaScene is scratch space for rebuilding single nodes from a material's
                        // stored bsa text, and newScene holds the incoming file. Both are
                        // prototype clones and are disposed once matching is done.
                        bella.Scene bsaScene = s_docScenesProto.clone();
                        bella.Scene newScene = s_docScenesProto.clone();
                        newScene.read(path);

                        // ToDictionary throws on a repeated id, and that would end the merge
                        // through the catch below.
                        var oldNodesByID = oldScene.nodes()
                            .Where(x => x != oldScene.world(false) && !x.isTypeOf(typeExcludes))
                            .ToDictionary(x => x.id(), x => x);
                        var newNodesByID = newScene.nodes()
                            .Where(x => x != newScene.world(false) && !x.isTypeOf(typeExcludes))
                            .ToDictionary(x => x.id(), x => x);

                        // Hashes are computed once into MatchInfo records. oldInfos grows during
                        // the merge as CloneNode registers each copy it makes.
                        var oldInfos = oldNodesByID
                            .Select(x => new MatchInfo {
                                node = x.Value,
                                id = x.Value.id(),
                                hash = x.Value.hash(hashExcludes).ToString()
                            }).ToList();
                        var newInfos = newNodesByID
                            .Select(x => new MatchInfo {
                                node = x.Value,
                                id = x.Value.id(),
                                hash = x.Value.hash(hashExcludes).ToString()
                            }).ToList();

                        // for each material subject to change in this operation
                        foreach (var mat in refMats)
                        {
                            // A material takes part only when its node, nodeBsa and nodeHash
                            // fields are all present and non-blank. BeginSaveDocument calls
                            // StoreNodeInfo on every reference material before each save.
                            if (mat.Fields.SafeGet("node", out string nodeID) && !string.IsNullOrWhiteSpace(nodeID) &&
                                mat.Fields.SafeGet("nodeBsa", out string nodeBsa) && !string.IsNullOrWhiteSpace(nodeBsa) &&
                                mat.Fields.SafeGet("nodeHash", out string nodeHash) && !string.IsNullOrWhiteSpace(nodeHash))
                            {
                                // Lookups prefer the same id with the same hash, then any node
                                // with the same hash. For example, a material saved with node n1
                                // and hash H matches an old node n7 with hash H when no n1/H pair
                                // exists.
                                var oldMatched = oldInfos
                                    .FirstOrDefault(x => x.id == nodeID && x.hash == nodeHash)
                                 ?? oldInfos
                                    .FirstOrDefault(x => x.hash == nodeHash); // id might have changed if initial creation from bsa

                                var newMatched = newInfos
                                    .FirstOrDefault(x => x.id == nodeID && x.hash == nodeHash)
                                 ?? newInfos
                                    .FirstOrDefault(x => x.hash == nodeHash);

                                // Three cases. A matching node already in the document is reused.
                                // Otherwise a node found only in the incoming scene is cloned into
                                // the document once and shared by every material that matches it.
                                // Otherwise the node is rebuilt from the material's own bsa text.
                                if (oldMatched != null) {
                                    // The substitution count marks the incoming node as
                                    // represented, so the copy step for unreferenced nodes skips
                                    // it.
                                    if (newMatched != null)
                                        ++newMatched.substitutions;
                                    mat.SetNode(oldMatched.node);
                                } else if (newMatched != null) {
                                    // the node exists only in the new scene, so copy it over to the old scene
                                    ++newMatched.substitutions;

                                    if (newMatched.clone == null) {
                                        newMatched.clone = CloneNode(newMatched.node);
                                    }

                                    mat.SetNode(newMatched.clone);
                                } else {
                                    // rebuild the node from the bsa stored with the material
                                    bsaScene.clearNodes();
                                    // bsaScene is cleared before each parse, so nodes from one
                                    // material's text never remain when the next material is
                                    // parsed.
                                    bsaScene.parse(nodeBsa);

                                    var found = bsaScene.findNode(nodeID);
                                    // The node's explicit bool conversion tests whether findNode
                                    // found anything; when it found nothing, the material is left
                                    // unchanged.
                                    if ((bool)found)
                                        mat.SetNode(CloneNode(found));
                                }
                            }
                        }

                        // Objects that existed before the merge are excluded using
                        // _existingObjIDs, also captured at BeginOpenDocument.
                        var newObjects = util.ObjectList(doc)
                            .Where(x => !_existingObjIDs.Contains(x?.Id ?? Guid.Empty));

                        foreach (var obj in newObjects)
                        {
                            // Only the grass and displacement keys are remapped to document node
                            // ids.
                            FixReference(obj, "bella.mesh.grass");
                            FixReference(obj, "bella.mesh.displacement");
                        }

                        // A selected-only merge copies no unreferenced nodes. Otherwise each
                        // incoming node that was not cloned, not substituted, and has no hash twin
                        // already in the document is copied in.
                        if (!selectedOnlyMerge)
                        {
                            // bring over new nodes that nothing has substituted and that are not already present
                            foreach (var info in newInfos)
                            {
                                if (info.clone != null)
                                    continue;
                                if (info.substitutions > 0)
                                    continue;
                                // Old hashes are recomputed for each candidate. oldNodesByID also
                                // holds the clones made earlier in this merge, so a copied node
                                // blocks later twins.
                                if (oldNodesByID.Values.Any(x => info.hash == x.hash(hashExcludes).ToString()))
                                    continue;
                                CloneNode(info.node);
                            }
                        }

                        // Only the two temporary scenes are disposed; oldScene is the document's
                        // live scene from GetScene.
                        Extensions.TryDispose(bsaScene);
                        Extensions.TryDispose(newScene);

                        // Copies an incoming node into the document scene and records the incoming
                        // id on the copy as an oldID meta input. The copy goes into both
                        // oldNodesByID and oldInfos, so later lookups in this merge can match it.
                        bella.Node CloneNode(bella.Node node)
                        {
                            bella.Node clone = oldScene.cloneNode(node, true);
                            clone.meta().createInput("oldID", bella.AttrType.String).set(node.id());
                            oldNodesByID[clone.id()] = clone;
                            oldInfos.Add(new MatchInfo {
                                node = clone,
                                id = clone.id(),
                                hash = clone.hash(hashExcludes).ToString()
                            });
                            return clone;
                        }

                        // points an object's node reference at the matching node in the old scene
                        void FixReference(RhinoObject target, string key)
                        {
                            // A missing or blank value leaves the object unchanged.
                            string refId;
                            if (!UI.GetValue<string>(target, key, out refId, null) || refId.IsNullOrWhiteSpace())
                                return;

                            // references to render content in the document are left alone
                            if (doc.RenderTextures.Any(x => x.Id.ToString() == refId) ||
                                doc.RenderMaterials.Any(x => x.Id.ToString() == refId) ||
                                doc.RenderEnvironments.Any(x => x.Id.ToString() == refId))
                                return;

                            // The incoming node is found by the referenced id. A document node
                            // with the same hash is then preferred with the same id, else with any
                            // id. When the id is not in the incoming scene, both lookups fail and
                            // the reference stays as it was.
                            var newInfo = newInfos.FirstOrDefault(x => x.id == refId);
                            var oldInfo = oldInfos.FirstOrDefault(x => x.id == refId && x.hash == newInfo?.hash)
                                       ?? oldInfos.FirstOrDefault(x => x.hash == newInfo?.hash);

                            // When the hashes match, the reference is repointed at the document's
                            // existing node. Otherwise an incoming node is cloned into the
                            // document once and the reference points at that clone.
                            if (oldInfo != null && oldInfo.hash == newInfo?.hash) {
                                ++newInfo.substitutions;
                                UI.OnApplyChangeToModel<string>(target, key, oldInfo.id);
                            } else if (newInfo?.hash != oldInfo?.hash || (oldInfo == null && newInfo != null)) {
                                ++newInfo.substitutions;
                                if (newInfo.clone == null)
                                    newInfo.clone = CloneNode(newInfo.node);
                                UI.OnApplyChangeToModel<string>(target, key, newInfo.clone.id());
                            }
                        }
                    }

                    // The early return for empty text comes before the temp file is created, so on
                    // that path there is no file to delete.
                    System.IO.File.Delete(path);
                }
                catch (Exception ex) {
                    bella.bella.logWarning(string.Format("Failed to read Bella scene from document: {0}", ex));
                }
            }
        }

        /// <summary>
        /// override of plugin method to render a windowed preview in the rhino ui
        /// </summary>
        /// <param name="doc">owner doc</param>
        /// <param name="mode">silent or normal run mode</param>
        /// <param name="fastPreview">preview mode flag</param>
        /// <param name="view">2d window view</param>
        /// <param name="rect">preview container rect</param>
        /// <param name="inWindow">true if render is in window</param>
        /// <param name="blowup">render to true size (instead of the viewport size) when true</param>
        /// <returns>result of rendering</returns>
        protected override Rhino.Commands.Result RenderWindow(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode,  bool fastPreview,  Rhino.Display.RhinoView view, System.Drawing.Rectangle rect, bool inWindow, bool blowup)
        {
            // Realtime views that are running are paused for the whole render. They resume when
            // PauseIPRs is disposed, after the pipeline itself is disposed.
            using (var src = new Rhino.Render.RenderSourceView(doc)) {
                using (new PauseIPRs(doc)) {
                    var info = src.GetViewInfo();
                    // A null view info means there is no usable render source; the document's own
                    // error text is logged instead.
                    if (info == null) {
                        bella.bella.logError(doc.GetRenderSourceError());
                        return Result.Failure;
                    }
                    using (var rp = new ModalRenderPipeline(doc, mode, fastPreview, info, inWindow, blowup, true, rect)) {
                        // inWindow chooses between rendering into a separate window and into the
                        // viewport rectangle. blowup was passed to the pipeline constructor above.
                        RenderPipeline.RenderReturnCode rc = inWindow ? rp.RenderToWindow(view, rect) : rp.RenderToViewport(view, rect);

                        // Cancel maps to Result.Cancel and every other non-Ok code to
                        // Result.Failure.
                        if (rc != RenderPipeline.RenderReturnCode.Ok) {
                            if (rc == RenderPipeline.RenderReturnCode.Cancel)
                            {
                                bella.bella.logInfo("rendering cancelled.");
                                return Result.Cancel;
                            }
                            else
                            {
                                bella.bella.logError("rendering failed:" + rc.ToString());
                                return Result.Failure;
                            }
                        }
                    }
                }
            }
            return Result.Success;
        }

        /// <summary>
        /// override of plugin method to render a preview in a rhid frame buffer
        /// </summary>
        /// <param name="doc">owner rhino document</param>
        /// <param name="mode">silent or normal run mode</param>
        /// <param name="fastPreview">preview mode flag</param>
        /// <returns>result of rendering</returns>
        protected override Rhino.Commands.Result Render(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode, bool fastPreview)
        {
            // Follows the same flow as RenderWindow, but always renders into a window with an
            // empty rectangle and no blowup.
            using (var src = new Rhino.Render.RenderSourceView(doc)) {
                using (new PauseIPRs(doc)) {
                    var info = src.GetViewInfo();
                    if (info == null) {
                        bella.bella.logError(doc.GetRenderSourceError());
                        return Result.Failure;
                    }
                    using (var rp = new ModalRenderPipeline(doc, mode, fastPreview, info, true, false, true, System.Drawing.Rectangle.Empty)) {
                        RenderPipeline.RenderReturnCode rc = rp.RenderToWindow();
                        if (rc != RenderPipeline.RenderReturnCode.Ok) {
                            if (rc == RenderPipeline.RenderReturnCode.Cancel) {
                                bella.bella.logInfo("rendering cancelled.");
                                return Result.Cancel;
                            }
                            else {
                                bella.bella.logError("rendering failed:" + rc.ToString());
                                return Result.Failure;
                            }
                        }
                    }
                }
            }
            return Result.Success;
        }

        /// <summary>
        /// override of plugin preview behavior;
        /// </summary>
        /// <returns>returns Custom preview type</returns>
        protected override RenderPlugIn.PreviewRenderTypes PreviewRenderType()
        {
            // Custom preview type means Rhino asks this plug-in for material previews through
            // CreatePreview below.
            return Rhino.PlugIns.RenderPlugIn.PreviewRenderTypes.Custom;
        }

        // a cache to store generated previews so they are not computed repeatedly.
        Dictionary<int, System.Drawing.Bitmap> s_previews = new Dictionary<int, System.Drawing.Bitmap>();
        /// <summary>
        /// Lock held for every lookup, insert and removal on the preview cache.
        /// </summary>
        object s_previewsSync = new object();

        /// <summary>
        /// clears the static cache of pregenerated material and texture previews
        /// </summary>
        void ClearPreviewCache()
        {
            // Empties the map without disposing its bitmaps, unlike RemovePreviewFromCache.
            lock (s_previewsSync) {
                s_previews.Clear();
            }
        }

        /// <summary>
        /// removes the preview at the given (content) hash value
        /// </summary>
        /// <param name="hash">hash value of the content</param>
        void RemovePreviewFromCache(int hash)
        {
            // The cached bitmap is disposed before the entry goes, so no one may hold a cached
            // bitmap directly. CreatePreview hands Rhino a copy instead.
            lock (s_previewsSync) {
                if (s_previews.ContainsKey(hash)) {
                    s_previews[hash]?.Dispose();
                    s_previews.Remove(hash);
                }
            }
        }

        /// <summary>
        /// adds or updates the preview cache with the given memory bitmap
        /// </summary>
        /// <param name="hash">hash value of the content</param>
        /// <param name="size">size of the preview</param>
        /// <param name="preview">bitmap</param>
        void CachePreview(int hash, Size size, Bitmap preview)
        {
            // Any old entry is removed and disposed first. The new bitmap is stored only when it
            // is non-null and exactly the requested size, so a wrong-sized bitmap leaves no entry
            // at all.
            RemovePreviewFromCache(hash);

            if (preview != null && preview.Size == size) {
                lock (s_previewsSync) {
                    s_previews[hash] = preview;
                }
            }
        }


        // storage for resource preview images. we hold the
        // new bitmaps created to prevent gc from cleaning them up.
        Dictionary<string, 
            Dictionary<Size, Bitmap>> s_resPreviews = 
                new Dictionary<string, 
                    Dictionary<Size, Bitmap>>();
        /// <summary>
        /// Lock for s_resPreviews, the per-node-type thumbnail cache used when material previews
        /// are off.
        /// </summary>
        object s_resPreviewsSync = new object();

        object logLock = new object();

        /// <summary>
        /// computes a hash for the requested preview.
        /// </summary>
        /// <param name="e">event args create preview</param>
        /// <param name="size">size of the preview</param>
        /// <returns>hash val</returns>
        int ComputeHash(Rhino.Render.CreatePreviewEventArgs e, Size size)
        {
            // XORs the content id with both dimensions. For example, id 5 at 256x128 gives 5 ^ 256
            // ^ 128 = 389. CachePreview and CreatePreview also compare bitmap sizes.
            return e.Id ^ size.Width ^ size.Height;
        }

        /// <summary>
        /// property implementation for IGammaSource interface (corrects decal color space)
        /// </summary>
        float IGammaSource.CurrentGamma()
        {
            // Returns 1.0 when there is no active document or linear workflow, when the
            // PostProcessGammaOn property cannot be found by reflection, or when it is false. Only
            // otherwise is the document's post-process gamma returned.
            var ls = RhinoDoc.ActiveDoc?.RenderSettings?.LinearWorkflow;
            if (ls == null) return 1.0f;
            // we do some yucky nonsense because this function appears to not be defined
            // in earlier builds and we fail to compile because of it
            var prop = ls.GetType().GetProperty("PostProcessGammaOn");
            if (prop == null) return 1.0f;
            if (!(bool)prop.GetValue(ls)) return 1.0f;
            return ls.PostProcessGamma;
        }

        /// <summary>
        /// helper function for debugging preview renders
        /// </summary>
        void LogPreview(string fmt, params object[] args)
        {
        }

        /// <summary>
        /// renders a material preview with the bella engine
        /// </summary>
        /// <param name="e">event args from create preview</param>
        void RenderPreview(Rhino.Render.CreatePreviewEventArgs e, Size size, double time, int threads)
        {
            try {
                // Returns before doing any work once the application is closing.
                if (RhinoClosing)
                    return;

                LogPreview("{0} preview {1}, time: {2}, threads {3}", "saturn", size, (int)time, threads);

                // Tells Rhino this plug-in fills in the preview itself.
                e.SkipInitialisation();

                LogPreview("RenderWindow.Create", new object[] { });

                using (RenderWindow rw = Rhino.Render.RenderWindow.Create(size))
                {
                    RenderCtx rc = new RenderCtx();
                    rc.Init(e, rw);

                    using (var engine = new bella.Engine())
                    {
                        // add observer / callbacks
                        using (var observer = new EngineObserver(rc, this))
                        {
                            // Subscribed before the engine starts, so ImageUpdated sees every
                            // frame. It is unsubscribed and shut down after the render loop.
                            engine.subscribe(observer);

                            bella.Scene scene = engine.scene();

                            // Events and undo are switched off on the preview scene before
                            // util.InitScene fills it.
                            scene.disableEvents();

                            scene.disableUndo();

                            LogPreview("util.InitScene", new object[] { });
                            util.InitScene(scene, null);

                            // setup the scene object, renderer settings, etc.
                            bella.Node camera = scene.camera();

                            bella.Node settings = scene.settings();
                            bella.Node beauty = scene.beautyPass();

                            // threads comes from CreatePreview: 2 to 5, or -2 when fewer than two
                            // change queues are active. The same value goes into both thread
                            // settings, and the GPU is switched off.
                            settings["iprThreads"] = threads;
                            settings["iprScale"] = 100.0;

                            settings["threads"] = threads;
                            settings["useGpu"] = false;

                            beauty["solver"] = "saturn";
                            beauty["saveImage"] = -1;
                            beauty["saveBsi"] = -1;

                            beauty["targetNoise"] = 10;
                            // The time in seconds is divided by 60 before it is stored, e.g. 8
                            // gives about 0.133. targetNoise is set to 10 alongside it.
                            beauty["timeLimit"] = time / 60.0;

                            engine.enableDisplayTransform();

                            engine.enableInteractiveMode();

                            // Each engine image is pushed to Rhino as an intermediate update and
                            // copied into the cache under the content-and-size hash, unless the
                            // preview was cancelled or the application is closing.
                            observer.ImageUpdated += (s2, e2) => {
                                if (!e.Cancel && !RhinoClosing) {
                                    e.PreviewNotifier.NotifyIntermediateUpdate(rw);
                                    CachePreview(ComputeHash(e, size), size, rw.GetBitmap());
                                }
                            };

                            // The document scale is cut to 2.5% before it is passed to the change
                            // queue and the world builder.
                            double docScale = util.DocScale(null);
                            docScale *= 0.025;

                            using (var cq = new ChangeQueue(scene, docScale, e))
                            {
                                // The world is built inside an EventScope, and pushEventGroup is
                                // called before the scope closes.
                                using (new bella.Scene.EventScope(scene))
                                {
                                    LogPreview("CreateWorldWithLights", new object[] { });
                                    cq.CreateWorldWithLights(true, true, true, docScale);
                                    scene.pushEventGroup();
                                }
                                // The preview camera is forced to pinhole.
                                scene.camera()["pinhole"] = true;

                                LogPreview("check textures", new object[] { });

                                bella.NodeVector micro2dSkipMaterials = new bella.NodeVector();
                                bella.NodeVector micro3dRetryTextures = new bella.NodeVector();

                                // meshes without uvs cannot use surface projection for 3d textures
                                foreach (var path in scene.paths("mesh"))
                                {
                                    // Reads the uv buffer of the first step of each mesh. Meshes
                                    // with uvs are skipped, so only uv-less meshes contribute
                                    // textures below.
                                    var uvbuf = path.leaf()["steps"][0]["uvs"].asBuffer();
                                    if (uvbuf.count != 0)
                                    {
                                        continue;
                                    }

                                    var mat = path.material();
                                    if (micro2dSkipMaterials.contains(mat))
                                    {
                                        continue;
                                    }
                                    var deps = mat.dependencies();
                                    foreach (var dep in deps)
                                    {
                                        // Each 3D texture that a uv-less mesh's material depends
                                        // on is gathered once.
                                        if (dep.isTypeOf("texture3d"))
                                        {
                                            if (!micro3dRetryTextures.contains(dep))
                                                micro3dRetryTextures.Add(dep);
                                        }
                                    }
                                }

                                if (!micro3dRetryTextures.empty())
                                {
                                    foreach (var node in micro3dRetryTextures)
                                    {
                                        var projmode = node["projection"].asString();
                                        // Only textures using surface projection are switched to
                                        // cubic; other projection modes are left alone.
                                        if (projmode == "surface")
                                        {
                                            node["projection"] = "cubic";
                                        }
                                    }
                                }

                                // After a good start, the loop pumps Rhino with RhinoApp.Wait
                                // until the engine stops rendering, and aborts on cancel or
                                // application close. A failed start skips the loop.
                                if (engine.start())
                                {
                                    if (!engine.failed())
                                    {
                                        while (engine.rendering())
                                        {
                                            if (e.Cancel || RhinoClosing)
                                            {
                                                LogPreview("engine.abort 1", new object[] { });
                                                engine.abort(false);
                                                break;
                                            }
                                            RhinoApp.Wait();
                                        }
                                    }
                                }
                            }


                            engine.unsubscribe(observer);

                            LogPreview("observer.ShutDown", new object[] { });
                            observer.ShutDown();

                            LogPreview("engine.abort 2", new object[] { });
                            // abort runs again after the observer shuts down, which also covers a
                            // render that finished on its own.
                            engine.abort(false);
                        }
                    }
                }
            }
            catch (Exception ex) {
                bella.bella.logError("Error rendering preview: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// implements the RenderContent previews in Rhino, and renders them with the bella engine
        /// </summary>
        /// <param name="e">preview event args object</param>
        protected override void CreatePreview(Rhino.Render.CreatePreviewEventArgs e)
        {
            // When material previews are off, each material gets a 64x64 thumbnail of its node
            // type instead of a render. Each type's thumbnail is loaded once and cached.
            if (SkipMaterialPreviews && e.ContentKind == RenderContentKind.Material) {
                // material previews are disabled, so return the node type thumbnail instead.
                // rhino may dispose the bitmaps given to it, so a new copy is handed out each time.

                try {
                    Bitmap bmp = null;

                    string node = Types.NodeTypeFor(e.ContentTypeId);
                    Size sz = new Size(64, 64);

                    // Node types with no resource image use the generic material image.
                    if (!util.HaveResource(node))
                        node = "material";

                    lock (s_resPreviewsSync) {
                        if (!s_resPreviews.ContainsKey(node))
                            s_resPreviews[node] = new Dictionary<Size, Bitmap>();

                        var dict = s_resPreviews[node];
                        if (!dict.TryGetValue(sz, out bmp) || bmp == null) {
                            Stream str = util.GetResStream(node, "material");
                            if (str != null) {
                                // The resource is decoded and then rescaled to 64x64; the rescaled
                                // bitmap replaces the decoded one.
                                bmp = new Bitmap(str);
                                bmp = new Bitmap(bmp, sz);

                                // force alpha to opaque
                                for (int y = 0; y < bmp.Height; y++) {
                                    for (int x = 0; x < bmp.Width; x++) {
                                        var c = bmp.GetPixel(x, y);
                                        bmp.SetPixel(x, y,Color.FromArgb(255, (int)c.R, (int)c.G, (int)c.B));
                                    }
                                }

                                // Before major version 7, the image is rotated 180 degrees and
                                // flipped on X. This happens once, when the thumbnail is cached.
                                if (RhinoApp.Version.Major < 7)
                                    bmp.RotateFlip(RotateFlipType.Rotate180FlipX);

                                // Stored only when the resource stream was found. Otherwise bmp
                                // stays null and no preview image is set.
                                dict[sz] = bmp;
                            }
                        }
                    }

                    using (RenderWindow rw = Rhino.Render.RenderWindow.Create(sz))
                    {
                        e.SkipInitialisation();

                        // A fresh copy scaled to the requested size is handed out each time, so
                        // the cached thumbnail itself is never given to Rhino.
                        if (bmp != null)
                            e.PreviewImage = new Bitmap(bmp, e.PreviewImageSize);

                        e.PreviewNotifier.NotifyIntermediateUpdate(rw);
                    }
                }
                catch (Exception ex) {
                    bella.bella.logError($"{ex}");
                }
            } else {
                // Textures fall through to the base preview.
                if (e.ContentKind == RenderContentKind.Texture) {
                    // textures use the default preview
                }
                else if (e.ContentKind == RenderContentKind.Material) {
                    // Only full-quality material requests are rendered. Lower qualities return
                    // here without calling the base preview.
                    if (e.Quality != PreviewSceneQuality.Full) return;
                    if (SkipMaterialPreviews) return;

                    // skip grass nodes
                    if (Types.NodeTypeFor(e.ContentTypeId) == "grass")
                        return;

                    // minimum size is defined in global settings (150 x 150 pixels by default)

                    Size sz = e.PreviewImageSize;
                    // Area check. With the default edge of 150 the threshold is 22500, so a
                    // 150x150 request (22500 pixels) is not rendered while 151x151 (22801) is.
                    // Smaller requests fall through to the base preview.
                    int pixels = sz.Width * sz.Height;

                    int hash = ComputeHash(e, sz);

                    uint minSize = MaterialPreviewMinSize * MaterialPreviewMinSize;

                    if (pixels > minSize) {
                        LogPreview("lock (s_previewsSync)", new object[] { });
                        lock (s_previewsSync) {
                            // A cached bitmap of exactly this size is copied into the event, and
                            // the base preview runs with initialisation skipped.
                            if (s_previews.ContainsKey(hash) && s_previews[hash].Size == sz) {
                                LogPreview("SkipInitialisation", new object[] { });
                                e.SkipInitialisation();
                                e.PreviewImage = new Bitmap(s_previews[hash]);
                                LogPreview("base.CreatePreview", new object[] { });
                                base.CreatePreview(e);
                                return;
                            }
                        }

                        if (!SkipMaterialPreviews) {
                            // Time doubles and one thread is added for each threshold passed. A
                            // 250x250 preview (62500 pixels) passes only the first, giving 4
                            // seconds and 3 threads. A 500x500 preview passes all three, giving 16
                            // seconds and 5 threads.
                            int tLevel1 = 200 * 200;
                            int tLevel2 = 300 * 300;
                            int tLevel3 = 400 * 400;

                            // minimum time is calculated according to the size
                            double time = 2;
                            int threads = 2;
                            if (pixels > tLevel1) {
                                time *= 2;
                                ++threads;
                            }
                            if (pixels > tLevel2) {
                                time *= 2;
                                ++threads;
                            }
                            if (pixels > tLevel3) {
                                time *= 2;
                                ++threads;
                            }

                            // With fewer than two active change queues, the computed count is
                            // replaced by -2 before it is passed on to the engine's thread
                            // settings.
                            if (ChangeQueue.ActiveQueuesCount < 2) {
                                threads = -2;
                            }

                            LogPreview("call RenderPreview", new object[] { });
                            RenderPreview(e, sz, time, threads);
                        }
                    }
                }

                // Reached after a render, for textures, and for materials below the size
                // threshold.
                base.CreatePreview(e);
            }
        }

        private bool LoadToolbar(ref string errorMessage)
        {
            return true;
        }

        /// <summary>
        /// Builds the content-type assembly through NodeGen. A null result or an exception returns
        /// false with errorMessage set, which OnLoad turns into a failed load.
        /// </summary>
        static bool GenerateNodesAssembly(
            ref string errorMessage,
            out Assembly nodesAssembly)
        {
            nodesAssembly = null;

            try {
                nodesAssembly = NodeGen.Gen();
                if (nodesAssembly == null) {
                    errorMessage = "Failed to generate Bella node types assembly.";
                    return false;
                }
            }
            catch (Exception ex) {
                errorMessage = "unspecified error when attempting to load Bella node types: " + ex.Message;
                ConsoleWriteError("GenerateNodesAssembly failed: {0}", errorMessage);
                return false;
            }

            ConsoleWriteLine("successfully generated Bella nodes assembly: {0}", nodesAssembly);
            return true;
        }

        /// <summary>
        /// A null assembly returns false without touching errorMessage. A null or empty result from
        /// RegisterContent, or an exception, returns false with a message.
        /// </summary>
        static bool RegisterNodeTypes(
            ref string errorMessage,
            Assembly nodesAssembly)
        {
            int ntypes = 0;
            if (nodesAssembly == null)
                return false;

            try {
                var types = RenderContent.RegisterContent(nodesAssembly, util.PlugInId);
                if (types == null) {
                    errorMessage = "Failed to register Bella node types assembly (RegisterContent returned null).";
                    return false;
                }
                if (types.Length == 0) {
                    errorMessage = "Failed to register Bella node types assembly (RegisterContent returned zero types).";
                    return false;
                }
                ntypes = types.Length;
            }
            catch (Exception ex) {
                errorMessage = string.Format("Bella: exception while trying to register content: {0}", ex.ToString());
                return false;
            }

            ConsoleWriteLine("successfully registered {0} render contents.", ntypes);
            return true;
        }

        /// <summary>
        /// Does nothing when the engine is already licensed. Otherwise it reads bella.licx from the
        /// bella user directory, without creating the directory. Valid text is placed in
        /// BELLA_LICENSE_TEXT; invalid text sets that variable to empty. Any failure is swallowed.
        /// </summary>
        internal void CheckDevLicense()
        {
            try {
                if (Engine.isLicensed()) return;

                string bpath = bella.fs.bellaUserDir(false);

                if (!bella.fs.Path.isDir(bpath)) return;

                string licxpath = bella.fs.Path.join(bpath, "bella.licx");
                if (!bella.fs.Path.isFile(licxpath)) return;

                string licx = File.ReadAllText(licxpath);
                if (string.IsNullOrWhiteSpace(licx)) return;

                var levt = Engine.licenseInfo(licx);

                if (levt.valid) {
                    Environment.SetEnvironmentVariable("BELLA_LICENSE_TEXT", licx);
                    bella.bella.logInfo("dev licx valid: " + licxpath + " (licensed to " + levt.owner + ")");
                } else {
                    Environment.SetEnvironmentVariable("BELLA_LICENSE_TEXT", string.Empty);
                    bella.bella.logInfo("dev licx invalid: " + licxpath);
                }
            } catch { }
        }

        public static System.Version AssemblyVersion => (Instance?.Assembly?.GetName()?.Version ?? new System.Version(0, 0, 0, 0));

        public static DateTime BuildDate
        {
            get
            {
                // A fixed count of seconds since the Unix epoch is multiplied by 10,000,000 to get
                // 100-nanosecond ticks, then added to the epoch's ticks to give a UTC DateTime.
                int buildSeconds = 1781208935;
                DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                long ticks = buildSeconds * 10000000L;
                return new DateTime(epoch.Ticks + ticks, DateTimeKind.Utc);
            }
        }

        internal void CreateMenu()
        {
        }

        /// <summary>
        /// called on idle, after which it unsubscribes itself
        /// </summary>
        void UpdateRUI(object s, EventArgs e)
        {
            // Unsubscribes first, so it runs on the first idle only, even if CreateMenu throws.
            try {
                Rhino.RhinoApp.Idle -= UpdateRUI;
                CreateMenu();
            }
            catch (Exception ex) {
                bella.bella.logError(string.Format("updateRUI: {0}", ex));
            }
        }

        /// <summary>
        /// applies a changed scene input to every reference material that uses its node.
        /// </summary>
        internal static void OnSceneInputChanged(bool connecting, bella.Input input)
        {
            // Runs for every observed scene change. Each reference material in the active document
            // whose node is the changed input's node, or whose dependency list holds that node's
            // id ignoring case, gets a delayed change. Failures, including no active document, are
            // swallowed.
            try {
                var variants = from x in RhinoDoc.ActiveDoc?.RenderMaterials?.ToArray()
                               where x.IsRefMaterial()
                               select x.AsRefMaterial();

                foreach (var variant in variants) {
                    bella.Node node = variant.GetNode(false);

                    if (node == input.node() || variant.GetDeps().ContainsNoCase(input.node().id()))
                        variant.ApplyChangeDelayed(connecting, input);
                }
            }
            catch { }
        }

        /// <summary>
        /// Holds one node's data during a merge: its id and name-free hash for matching, how many
        /// references it satisfied, and the copy made in the document scene, if any.
        /// </summary>
        class MatchInfo
        {
            public bella.Node node = null;
            public string id = null;
            public string hash = null;
            public int substitutions = 0;
            public bella.Node clone = null;
        }

        /// <summary>
        /// Scope object. The constructor pauses each realtime view that is currently running, and
        /// Dispose resumes only those, so views that were already paused stay paused.
        /// </summary>
        internal class PauseIPRs : IDisposable
        {
            List<RealtimeDisplayMode> _iprs;

            public PauseIPRs(RhinoDoc doc)
            {
                _iprs = doc.Views.ToArray()
                    .Where(x => x.RealtimeDisplayMode is RealtimeDisplayMode)
                    .Select(x => x.RealtimeDisplayMode as RealtimeDisplayMode)
                    .Where(x => !x.IsPaused())
                    .ToList();

                foreach (var ipr in _iprs)
                    ipr.PauseRender();
            }

            public void Dispose()
            {
                foreach (var ipr in _iprs)
                    ipr.ResumeRender();
            }
        }

        /// <summary>
        /// sets up custom eto styles based on Bella theme colors and fonts
        /// </summary>
        internal void SetupEto()
        {
            // Registers the "nodePanelStyle" style name for several Eto control handlers; controls
            // opt in through that style name. Text controls keep their typeface at size 10.8. An
            // exception is swallowed and leaves the styles added before it.
            try
            {
                Eto.Style.Add<Eto.Forms.Button.IHandler>("nodePanelStyle", (h) => {
                    h.BackgroundColor = UI.PanelBackgroundColor;
                    h.TextColor = UI.TextboxTextColor;
                    h.Font = new Eto.Drawing.Font(h.Font.Typeface, 10.8f, Eto.Drawing.FontDecoration.None);
                });
                Eto.Style.Add<Eto.Forms.TextBox.IHandler>("nodePanelStyle", (h) => {
                    h.BackgroundColor = UI.PanelBackgroundColor;
                    h.TextColor = UI.TextboxTextColor;
                    h.Font = new Eto.Drawing.Font(h.Font.Typeface, 10.8f, Eto.Drawing.FontDecoration.None);
                });
                Eto.Style.Add<Eto.Forms.TextArea.IHandler>("nodePanelStyle", (h) => {
                    h.BackgroundColor = UI.PanelBackgroundColor;
                    h.TextColor = UI.TextboxTextColor;
                    h.Font = new Eto.Drawing.Font(h.Font.Typeface, 10.8f, Eto.Drawing.FontDecoration.None);
                });
                Eto.Style.Add<Eto.Forms.ListBox.IHandler>("nodePanelStyle", (h) => {
                    h.BackgroundColor = UI.PanelBackgroundColor;
                    h.TextColor = UI.TextboxTextColor;
                    h.Font = new Eto.Drawing.Font(h.Font.Typeface, 10.8f, Eto.Drawing.FontDecoration.None);
                });
                Eto.Style.Add<Eto.Forms.CheckBox.IHandler>("nodePanelStyle", (h) => {
                    h.BackgroundColor = UI.PanelBackgroundColor;
                    h.TextColor = UI.TextboxTextColor;
                    h.Font = new Eto.Drawing.Font(h.Font.Typeface, 10.8f, Eto.Drawing.FontDecoration.None);
                });

                Eto.Style.Add<Eto.Forms.ContextMenu.IHandler>("nodePanelStyle", (h) => {
                });
                Eto.Style.Add<Eto.Forms.Panel.IHandler>("nodePanelStyle", (h) => {
                    h.BackgroundColor = UI.PanelBackgroundColor;
                });
            }
            catch { }
        }

        /// <summary>
        /// Checks whether the lower-cased scheme name contains a fixed substring; a null scheme
        /// name gives false.
        /// </summary>
        internal static bool RunningInJB
        {
            get
            {
                var v = Rhino.RhinoApp.SchemeName?.ToLowerInvariant()?.Contains("jewelbeetle");
                return v ?? false == true;
            }
        }

        /// <summary>
        /// SupportsFeature and RenderSettingsSections both read this, so post effects and the
        /// wireframe settings section follow the scheme check.
        /// </summary>
        internal static bool UsePostEffects => RunningInJB;

        /// <summary>
        /// callback for plugin load or extension load
        /// </summary>
        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // Order matters. Logging is set up first. Node types are then generated and
            // registered, and a failure there aborts the load with a dialog. Panels and event
            // handlers are attached last. Any uncaught exception becomes ErrorShowDialog with its
            // text.
            try {
                try {
                    // Read first, so BELLA_DEBUG_LOADING=1 turns on ConsoleWriteLine output for
                    // the rest of the load.
                    _debugLoading = bella.os.getEnv("BELLA_DEBUG_LOADING") == "1";
                }
                catch { }

                ConsoleWriteLine("begin plugin OnLoad");
                Rhino.RhinoApp.WriteLine(string.Format("Loading Bella for Rhino {0}, {1} UTC [API version: {2}, running on {3}]", AssemblyVersion, BuildDate, bella.bella.apiVersion(), System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription));

                // Errors, warnings, info and debug messages go to Log.WriteLine, and progress
                // messages to Log.WriteProgress; any other log type is dropped.
                bella.bella.LogEvent += new bella.bella.LogEventHandler((bella.bella.LogEventArgs e) =>
                {
                    switch (e.LogType)
                    {
                        case LogType.LogError: Log.WriteLine((string)e); break;
                        case LogType.LogWarn: Log.WriteLine((string)e); break;
                        case LogType.LogInfo: Log.WriteLine((string)e); break;
                        case LogType.LogDebug: Log.WriteLine((string)e); break;
                        case LogType.LogProg: Log.WriteProgress(e.Message); break;
                    }
                });

                SetupEto();

                // this builds the bella user directory if it doesn't exist
                bella.fs.bellaUserDir(true);

                // load the ocio color config and report anything other than a missing config
                string ociomsg = bella.ColorConfig.loadOcioConfig();
                // Every message except one containing "no ocio config found", compared
                // case-insensitively, is reported.
                if (!string.IsNullOrWhiteSpace(ociomsg) && (!ociomsg.ToLowerInvariant()?.Contains("no ocio config found") ?? false))
                    bella.bella.logInfo(ociomsg);

                // this reads dev license if we have one
                CheckDevLicense();

                bella.bella.flushStartupMessages();

                ConsoleWriteLine("loading toolbar");
                string tb = string.Empty;
                if (!LoadToolbar(ref tb))
                    ConsoleWriteError(tb);

                this.PerferBasicContent = false;

                ConsoleWriteLine("generating nodes assembly");
                // dynamically generate assembly with types derived from bella node types
                Assembly nodesAssembly;
                // An empty error text from generation is replaced by a generic message before it
                // is logged and shown.
                if (!GenerateNodesAssembly(ref errorMessage, out nodesAssembly)) {
                    if (String.IsNullOrWhiteSpace(errorMessage))
						errorMessage = "An unknown error occurred while trying to generate Bella node types.";
                    ConsoleWriteError(errorMessage);
                    return LoadReturnCode.ErrorShowDialog;
                }

                if (!RegisterNodeTypes(ref errorMessage, nodesAssembly)) {
                    ConsoleWriteError(errorMessage);
                    return LoadReturnCode.ErrorShowDialog;
                }
                // Realtime display modes from this assembly are registered only after the node
                // types succeed.
                Rhino.Render.RealtimeDisplayMode.RegisterDisplayModes(Assembly, Id);

                // register the nodes panel

                bool success = false;
                try {
                    // The RegisterPanel overload that takes an embedded resource icon name is
                    // looked up by reflection. When it is absent or throws, the overload taking an
                    // Icon from GetBellaIcon(32) is used instead.
                    var method = typeof(Panels)
                        .GetMethod("RegisterPanel",
                            new Type[]
                            {
                                typeof(Rhino.PlugIns.PlugIn),
                                typeof(Type),
                                typeof(string),
                                typeof(Assembly),
                                typeof(string),
                                typeof(PanelType)
                            });
                    if (method != null)
                    {
                        method.Invoke(null, new object[] { this, typeof(NodesPanel), "Bella Nodes", typeof(NodesPanel).Assembly, "bella_rhino.Resources.b512.png", PanelType.PerDoc });
                        success = true;
                    }
                }
                catch (Exception ex)
                {
                    bella.bella.logError($"{ex}");
                }

                if (!success)
                {
                    Panels.RegisterPanel(this, typeof(NodesPanel), "Bella Nodes", GetBellaIcon(32), PanelType.PerDoc);
                }

                {
                    // Shared by both command handlers: BeginCommand takes a snapshot of the active
                    // viewport's bella.* user data for NamedView, and EndCommand compares against
                    // it afterwards.
                    var prevViewportData = new Dictionary<string, object>();

                    // monitor changes to view settings made by named views in order to apply them

                    Rhino.Commands.Command.BeginCommand += (s, e) =>
                    {
                        try {
                            // Every command sets CurrentCommand, which RecordingAnimation reads;
                            // EndCommand sets it back to empty.
                            CurrentCommand = e.CommandEnglishName;

                            if (e.CommandEnglishName == "NamedView")
                                prevViewportData = GetActiveViewportData(e.Document);

                        }
                        catch (Exception ex) {
                            bella.bella.logError($"BeginCommand: {ex}");
                        }
                    };
                    Rhino.Commands.Command.EndCommand += (s, e) =>
                    {
                        CurrentCommand = string.Empty;

                        // The end check matches any command name containing NamedView, while the
                        // begin check needs the exact name. Snapshots are compared as comma-joined
                        // value strings, e.g. "a,1" against "a,2" triggers an update of the active
                        // viewport.
                        if (e?.CommandEnglishName?.Contains("NamedView") == true) {
                            try {
                                var map = GetActiveViewportData(e.Document);
                                string strOthers = string.Join(",", map?.Values?.Select(x => x?.ToString()));
                                string strPrev = string.Join(",", prevViewportData?.Values?.Select(x => x?.ToString()));
                                if (strPrev != strOthers)
                                {
                                    // the update method calculates if the change requires a re-render and only re-renders if necessary
                                    ChangeQueue.UpdateViewports(e.Document?.Views?.ActiveView?.ActiveViewportID ?? Guid.Empty);
                                }
                            }
                            catch (Exception ex) {
                                bella.bella.logError($"EndCommand: {ex}");
                            }
                            // Cleared after each comparison, so an old snapshot is not compared
                            // against a later command.
                            prevViewportData?.Clear();
                        }
                    };
                }

                {
                    // Serial of the last opened document, set by EndOpenDocument and read on the
                    // next idle. A second open before that idle overwrites it.
                    uint docSerial = 0;

                    void UpdateDocOnIdle(object sender, EventArgs args)
                    {
                        try {
                            // The handler removes itself before doing any work.
                            RhinoApp.Idle -= UpdateDocOnIdle;

                            // The helpers called next both return at once for a null document.
                            RhinoDoc doc = RhinoDoc.FromRuntimeSerialNumber(docSerial);

                            UpdateDocumentViews(doc);

                            UpdateDocument(doc);
                        }
                        catch (Exception ex) {
                            bella.bella.logError($"updateDocOnIdle: {ex}");
                        }
                    }

                    RhinoDoc.EndOpenDocument += (s, e) =>
                    {
                        docSerial = e?.Document?.RuntimeSerialNumber ?? 0;

                        RhinoApp.Idle += UpdateDocOnIdle;
                    };
                }

                RhinoApp.Idle += UpdateRUI;

                RhinoDoc.SelectObjects += (s, e) =>
                {
                    // show the node associated with the material of the selected objects
                    try {
                        // Only selections of one to ten objects that all share one render material
                        // are handled. A reference material's node is then shown in the nodes
                        // panel.
                        if (e.Document == null || e == null || e.RhinoObjects?.Length == 0)
                            return;
                        if (e == null || e.RhinoObjects?.Length > 10)
                            return; // limit this to small selections
                        var mats = e.RhinoObjects.GroupBy(x => x.RenderMaterial);
                        if (mats.Count() != 1)
                            return;

                        var first = mats.FirstOrDefault();
                        if (first == null)
                            return;

                        if (first.Key.IsRefMaterial())
                        {
                            var node = first.Key.AsRefMaterial().GetNode(false);
                            if (node != null && (bool)node && NodesPanel.ShowNode(node))
                                return;
                        }
                    }
                    catch { }
                };

                RhinoDoc.BeginSaveDocument += (s, e) => {
                    try {
                        debugout(string.Format("BeginSaveDocument: serial={0}", e?.DocumentSerialNumber ?? 0));
                        // Before each save, every reference material stores its node info;
                        // EndSaveDocument clears it again. The info is present while the document
                        // is written, and RestoreScene reads it when merging.
                        if (e.Document == null)
                            return;

                        // update/store transient data in render content just before saving
                        var refMats = e.Document.RenderMaterials
                            .ToArray()
                            .Where(x => x.IsRefMaterial())
                            .Select(x => x.AsRefMaterial());

                        foreach (var mat in refMats)
                        {
                            // remember the node ID and some of its metadata as attributes inside the
                            // content object
                            mat.StoreNodeInfo();
                        }
                    }
                    catch (Exception ex) {
                        bella.bella.logError($"BeginSaveDocument: {ex}");
                    }
                };

                RhinoDoc.EndSaveDocument += (s, e) => {
                    try {
                        debugout(string.Format("EndSaveDocument: serial={0}", e?.DocumentSerialNumber ?? 0));
                        if (e.Document == null)
                            return;

                        // clear the node info stored just before saving

                        var refMats = e.Document.RenderMaterials
                            .ToArray()
                            .Where(x => x.IsRefMaterial())
                            .Select(x => x.AsRefMaterial());

                        foreach (var mat in refMats)
                        {
                            mat.ClearNodeInfo();
                        }
                    }
                    catch (Exception ex) {
                        bella.bella.logError($"EndSaveDocument: {ex}");
                    }
                };

                RhinoDoc.BeginOpenDocument += (s, e) => {
                    try {
                        debugout(string.Format("BeginOpenDocument: serial={0}", e?.DocumentSerialNumber ?? 0));
                        // Ids of objects and materials present before the read are captured, so
                        // that ReadDocument can tell merged items apart. EndOpenDocument clears
                        // them again afterwards.
                        _existingObjIDs.Clear();
                        _existingMatIDs.Clear();
                        if (e.Document != null) {
                            _existingObjIDs = util.ObjectList(e.Document).Select(x => x.Id).ToList();
                            _existingMatIDs = e.Document.RenderMaterials.ToList().Select(x => x.Id).ToList();
                        }
                        // A merge keeps the preview cache and the material and texture scenes; a
                        // real open clears all three.
                        if (e.Merge)
                            return;
                        ClearPreviewCache();
                        BellaMaterial.ClearScene();
                        BellaTexture.ClearScene();
                    }
                    catch (Exception ex) {
                        bella.bella.logError($"BeginOpenDocument: {ex}");
                    }
                };
                
                RhinoDoc.EndOpenDocument += (s, e) => {
                    try {
                        debugout(string.Format("EndOpenDocument: serial={0}", e?.DocumentSerialNumber ?? 0));
                        _existingObjIDs.Clear();
                        _existingMatIDs.Clear();
                    }
                    catch (Exception ex) {
                        bella.bella.logError($"EndOpenDocument: {ex}");
                    }
                };

                RhinoDoc.CloseDocument += (s, e) =>
                {
                    try {
                        debugout(string.Format("CloseDocument: serial={0}", e?.DocumentSerialNumber ?? 0));
                        // Dropping the scene on close unsubscribes it and removes its map entry. A
                        // later GetScene for that serial would build a new one.
                        RemoveScene(e?.DocumentSerialNumber ?? 0);
                    }
                    catch (Exception ex) {
                        bella.bella.logError($"CloseDocument: {ex}");
                    }
                };

                // Sets RhinoClosing, which stops preview renders and their image updates.
                RhinoApp.Closing += (s, e) => RhinoClosing = true;

                {
                    // The event handlers below only append ids or indexes under per-list locks.
                    // The idle handler takes everything out and processes it as one batch.
                    var addedObjectIDs = new List<Guid>();
                    object addedObjectIDsSync = new object();

                    var deletedObjectIDs = new List<Guid>();
                    object deletedObjectIDsSync = new object();

                    var modifiedObjectIDs = new List<Guid>();
                    object modifiedObjectIDsSync = new object();

                    var modifiedMaterialIndexes = new List<int>();
                    object modifiedMaterialIndexesSync = new object();

                    var modifiedLayerIndexes = new List<int>();
                    object modifiedLayerIndexesSync = new object();

                    var modifiedAttributesIDs = new List<Guid>();
                    object modifiedAttributesIDsSync = new object();

                    // On each idle, every queue is copied and cleared under its lock, duplicates
                    // are removed, and the changes are classified. Without an active document it
                    // returns before draining, so the queues keep their items until one exists.
                    RhinoApp.Idle += (s, e) =>
                    {
                        try {
                            RhinoDoc doc = RhinoDoc.ActiveDoc;
                            if (doc == null)
                                return;

                            var localAddedObjectIDs = new List<Guid>();

                            var localModifiedObjectIDs = new List<Guid>();

                            var localDeletedObjectIDs = new List<Guid>();

                            var localModifiedMaterialIndexes = new List<int>();

                            var localModifiedLayerIndexes = new List<int>();

                            var localModifiedAttributesIDs = new List<Guid>();

                            lock (addedObjectIDsSync) {
                                localAddedObjectIDs.AddRange(addedObjectIDs);
                                addedObjectIDs.Clear();
                            }

                            lock (modifiedObjectIDsSync) {
                                localModifiedObjectIDs.AddRange(modifiedObjectIDs);
                                modifiedObjectIDs.Clear();
                            }

                            lock (deletedObjectIDsSync) {
                                localDeletedObjectIDs.AddRange(deletedObjectIDs);
                                deletedObjectIDs.Clear();
                            }

                            lock (modifiedMaterialIndexesSync) {
                                localModifiedMaterialIndexes.AddRange(modifiedMaterialIndexes);
                                modifiedMaterialIndexes.Clear();
                            }

                            lock (modifiedLayerIndexesSync) {
                                localModifiedLayerIndexes.AddRange(modifiedLayerIndexes);
                                modifiedLayerIndexes.Clear();
                            }

                            lock (modifiedAttributesIDsSync) {
                                localModifiedAttributesIDs.AddRange(modifiedAttributesIDs);
                                modifiedAttributesIDs.Clear();
                            }

                            localAddedObjectIDs = localAddedObjectIDs.Distinct().ToList();
                            localModifiedObjectIDs = localModifiedObjectIDs.Distinct().ToList();
                            localDeletedObjectIDs = localDeletedObjectIDs.Distinct().ToList();
                            localModifiedMaterialIndexes = localModifiedMaterialIndexes.Distinct().ToList();
                            localModifiedLayerIndexes = localModifiedLayerIndexes.Distinct().ToList();
                            localModifiedAttributesIDs = localModifiedAttributesIDs.Distinct().ToList();

                            // tempIds joins added and replaced objects, and the next list also
                            // adds attribute changes. Focus-viewport refresh is gated on tempIds,
                            // while the wider list classifies instance and plain objects.
                            var tempIds = localAddedObjectIDs.Union(localModifiedObjectIDs).Distinct().ToList();
                            var localAddedOrModifiedObjectIDs = tempIds.Union(localModifiedAttributesIDs).Distinct().ToList();

                            // this makes sure we get the InstanceObject since the id isn't enough to distinguish
                            var refObjsLocalAddedOrModified = new List<RhinoObject>();
                            var instanceObjsLocalAddedOrModified = new List<InstanceObject>();
                            var localDeletedComponentsObjIds = new List<Guid>();

                            foreach (var id in localAddedOrModifiedObjectIDs)
                            {
                                // Ids no longer found in the document fall into neither list.
                                var obj = doc.Objects.FindId(id);
                                if (obj is InstanceObject inst)
                                    instanceObjsLocalAddedOrModified.Add(inst);
                                else if (obj is RhinoObject rhn)
                                    refObjsLocalAddedOrModified.Add(rhn);
                            }

                            // A deleted id is kept only if the same id was not also added or
                            // modified in this batch. For example, an object deleted and then
                            // undeleted before idle drops out of the deleted list.
                            foreach (var id in localDeletedObjectIDs)
                            {
                                // a non-instance id that is not in the modified list was possibly deleted from within an instance definition
                                if (refObjsLocalAddedOrModified.Any(x => x.Id == id))
                                    continue;
                                if (instanceObjsLocalAddedOrModified.Any(x => x.Id == id))
                                    continue;
                                
                                localDeletedComponentsObjIds.Add(id);
                            }
                            
                            // Reference processing is triggered by any instance object change or
                            // any remaining deletion. Plain object changes alone do not trigger
                            // it, but material or layer table changes run it with null lists.
                            bool addedOrModifiedReferenceObjects = instanceObjsLocalAddedOrModified.Count > 0 || localDeletedComponentsObjIds.Count > 0;
                            
                            bool addedOrModifiedLayersOrMaterials = localModifiedMaterialIndexes.Count > 0 ||
                                                                    localModifiedLayerIndexes.Count > 0;

                            // update viewport renders that focus on modified objects
                            UpdateFocusViewports(tempIds);

                            if (addedOrModifiedReferenceObjects)
                                ChangeQueue.ProcessReferences(doc, instanceObjsLocalAddedOrModified, localDeletedComponentsObjIds);
                            else if (addedOrModifiedLayersOrMaterials)
                                ChangeQueue.ProcessReferences(doc, null, null);

                            // refreshes views whose camera focuses on objects that were added or modified
                            void UpdateFocusViewports(List<Guid> modifiedIDs)
                            {
                                // Runs only when tempIds is not empty. A view is refreshed when
                                // its focus mode is objects and its comma-separated focusObjects
                                // list holds an id from the wider changed list. The first matching
                                // id ends the scan for that view.
                                var refreshUIFor = new List<Guid>();
                                if (modifiedIDs.Count > 0) {
                                    foreach (RhinoView view in doc.Views)
                                    {
                                        RhinoViewport vp = view.ActiveViewport;
                                        if (vp == null) {
                                            continue;
                                        }

                                        var info = new ViewInfo(vp);
                                        var dict = CommandHelpers.UserDictionary(info);

                                        if (dict == null) {
                                            continue;
                                        }

                                        // Missing keys fall back to the camera default focus mode
                                        // and to an empty focus list.
                                        string focusMode = UI.GetValue(dict, "bella.camera.focusMode", CameraDefaults.FocusMode);
                                        if (focusMode != "objects") {
                                            continue;
                                        }

                                        string focus = UI.GetValue(dict, "bella.camera.focusObjects", string.Empty);
                                        if (string.IsNullOrWhiteSpace(focus)) {
                                            continue;
                                        }

                                        foreach (string focusId in focus.Split(','))
                                        {
                                            if (string.IsNullOrWhiteSpace(focusId)) {
                                                continue;
                                            }

                                            Guid guid;
                                            if (!Guid.TryParse(focusId, out guid)) {
                                                continue;
                                            }

                                            if (localAddedOrModifiedObjectIDs.Contains(guid))
                                            {
                                                if (!refreshUIFor.Contains(guid))
                                                    refreshUIFor.Add(vp.Id);

                                                break;
                                            }
                                        }
                                    }
                                }

                                foreach (var viewportId in refreshUIFor)
                                {
                                    ChangeQueue.UpdateViewports(viewportId);
                                }
                            }
                        }
                        catch (Exception ex) {
                            bella.bella.logError($"processDocumentChanges: {ex}");
                        }
                    };


                    // Each handler only appends under its list's lock. Undelete is queued as an
                    // add and replace as a modify.
                    RhinoDoc.AddRhinoObject += (s, e) =>
                    {
                        try {
                            lock (addedObjectIDsSync)
                            {
                                addedObjectIDs.Add(e.ObjectId);
                            }
                        }
                        catch (Exception ex) {
                            bella.bella.logError($"AddRhinoObject: {ex}");
                        }
                    };

                    RhinoDoc.DeleteRhinoObject += (s, e) =>
                    {
                        try {
                            lock (deletedObjectIDsSync)
                            {
                                deletedObjectIDs.Add(e.ObjectId);
                            }
                        }
                        catch (Exception ex) {
                            bella.bella.logError($"DeleteRhinoObject: {ex}");
                        }
                    };

                    RhinoDoc.UndeleteRhinoObject += (s, e) =>
                    {
                        try {
                            lock (addedObjectIDsSync)
                            {
                                addedObjectIDs.Add(e.ObjectId);
                            }
                        }
                        catch (Exception ex) {
                            bella.bella.logError($"UndeleteRhinoObject: {ex}");
                        }
                    };

                    RhinoDoc.ReplaceRhinoObject += (s, e) =>
                    {
                        try {
                            lock (modifiedObjectIDsSync)
                            {
                                modifiedObjectIDs.Add(e.ObjectId);
                            }
                        }
                        catch (Exception ex) {
                            bella.bella.logError($"ReplaceRhinoObject: {ex}");
                        }
                    };

                    // Material and layer events record indexes; the idle handler only checks
                    // whether any arrived.
                    RhinoDoc.MaterialTableEvent += (s, e) =>
                    {
                        try {
                            lock (modifiedMaterialIndexesSync)
                            {
                                modifiedMaterialIndexes.Add(e.Index);
                            }
                        }
                        catch (Exception ex) {
                            bella.bella.logError($"MaterialTableEvent: {ex}");
                        }
                    };

                    RhinoDoc.LayerTableEvent += (s, e) =>
                    {
                        try {
                            lock (modifiedLayerIndexesSync)
                            {
                                modifiedLayerIndexes.Add(e.LayerIndex);
                            }
                        }
                        catch (Exception ex) {
                            bella.bella.logError($"LayerTableEvent: {ex}");
                        }
                    };

                    RhinoDoc.ModifyObjectAttributes += (s, e) =>
                    {
                        try {
                            lock (modifiedAttributesIDsSync)
                            {
                                modifiedAttributesIDs.Add(e.RhinoObject.Id);
                            }
                        }
                        catch (Exception ex) {
                            bella.bella.logError($"ModifyObjectAttributes: {ex}");
                        }
                    };

                    // On close, the added, deleted, modified-object, material and layer queues are
                    // emptied, so changes still pending from the closed document are not applied
                    // to the next active one.
                    RhinoDoc.CloseDocument += (s, e) =>
                    {
                        try {
                            lock (addedObjectIDsSync)
                            {
                                addedObjectIDs.Clear();
                            }

                            lock (deletedObjectIDsSync)
                            {
                                deletedObjectIDs.Clear();
                            }

                            lock (addedObjectIDsSync)
                            {
                                addedObjectIDs.Clear();
                            }

                            lock (modifiedObjectIDsSync)
                            {
                                modifiedObjectIDs.Clear();
                            }

                            lock (modifiedMaterialIndexesSync)
                            {
                                modifiedMaterialIndexes.Clear();
                            }

                            lock (modifiedLayerIndexesSync)
                            {
                                modifiedLayerIndexes.Clear();
                            }
                        }
                        catch (Exception ex) {
                            bella.bella.logError($"CloseDocument: {ex}");
                        }
                    };
                }

                // register the compute endpoints when the running RhinoCommon supports them

                if (Rhino.Runtime.HostUtils.RunningOnWindows)
                {
                    // RegisterComputeEndpoint is looked up by reflection and skipped when it is
                    // absent. BellaCompute is registered under the name "bella", and an exception
                    // is logged without failing the load.
                    var method = typeof(Rhino.Runtime.HostUtils).GetMethod(
                        "RegisterComputeEndpoint",
                        BindingFlags.Static | BindingFlags.Public);

                    if (method != null)
                    {
                        try
                        {
                            method.Invoke(null, new object[] {
                                "bella",
                                typeof(BellaCompute) });

                        }
                        catch (Exception ex)
                        {
                            Log.WriteLine($"RegisterComputeEndpoint threw an exception: {ex}", new object[] { });
                        }
                    }
                }

                ConsoleWriteLine("successfully completed plugin OnLoad, returning Success.");
                return LoadReturnCode.Success;
            }
            catch (Exception ex) {
                errorMessage = string.Format("unexpected failure during OnLoad: {0}", ex.ToString());
                ConsoleWriteError(errorMessage);
                return LoadReturnCode.ErrorShowDialog;
            }
        }

        static RhinoView GetActiveView(RhinoDoc doc) {
            // Any exception while reaching the active view becomes null.
            try { return doc?.Views?.ActiveView; }
            catch { }
            return null;
        }

        static RhinoViewport GetActiveViewport(RhinoDoc doc) {
            try { return GetActiveView(doc)?.ActiveViewport; }
            catch { }
            return null;
        }

        /// <summary>
        /// Collects only the user-dictionary keys that start with "bella." from the active
        /// viewport. It returns an empty map when there is no viewport or on any error.
        /// </summary>
        static Dictionary<string, object> GetActiveViewportData(RhinoDoc doc)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            try {
                var vpt = GetActiveViewport(doc);
                if (vpt == null) return result;

                ViewInfo viewInfo = new ViewInfo(vpt);

                foreach (string key in viewInfo.Viewport?.UserDictionary?.Keys ?? new string[] { })
                {
                    if (!key.StartsWith("bella.")) {
                        continue;
                    }
                    object obj;
                    if (viewInfo.Viewport.UserDictionary.TryGetValue(key, out obj))
                        result.Add(key, obj);
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// this getter and setter (plus a lock object) provide thread-safe access to the current command name
        /// </summary>
        internal static string CurrentCommand
        {
            get { lock (_currentCommandLock) { return _currentCommand; } }
            set { lock (_currentCommandLock) { _currentCommand = value; } }
        }

        static string _currentCommand = String.Empty;
        static object _currentCommandLock = new object();

        /// <summary>
        /// Uses a case-insensitive comparison, so "RecordAnimation" matches. It is false outside a
        /// command, because CurrentCommand is empty then.
        /// </summary>
        internal static bool RecordingAnimation => string.Compare(CurrentCommand, "recordanimation", true) == 0;

        /// <summary>
        /// The Bella pages are added ahead of whatever the base class adds.
        /// </summary>
        protected override void ObjectPropertiesPages(List<ObjectPropertiesPage> pages)
        {
            pages.Add(new LightPropsPage());
            pages.Add(new CameraPropsPage());
            pages.Add(new ObjPropsPage());
            pages.Add(new InstancePropsPage());
            pages.Add(new ClipPlanePropsPage());
            base.ObjectPropertiesPages(pages);
        }

        public override void SunCustomSections(List<ICollapsibleSection> sections)
        {
            sections.Add(new SunPropsSection());
            base.SunCustomSections(sections);
        }

        // ids of the built-in render settings sections, which differ per platform
        static Guid uuidRenderSettingsSection_CurrentRendererWin = new Guid("dbb37753-0cb3-4ebd-8afc-077ea9edd855");
        static Guid uuidRenderSettingsSection_ResolutionWin = new Guid("7d28112a-feee-4cfe-b820-674129dfc047");
        static Guid uuidRenderSettingsSection_BackgroundWin = new Guid("1c2f4520-58f7-4d74-a6b9-7985cecbfa0e");
        static Guid uuidRenderSettingsSection_LightingWin = new Guid("00cfff90-1e37-c20c-33c7-ffc0f201c0eb");
        static Guid uuidRenderSettingsSection_WireframeWin = new Guid("e4c4d19c-bd89-42dd-890d-4c44981fe518");
        static Guid uuidRenderSettingsSection_ColorAdjustmentWin = new Guid("26126531-70c2-42bc-b50c-3368260dc0b4");

        static Guid uuidRenderSettingsSection_CurrentRendererMac = new Guid("5B1FAC38-CE66-4319-A05F-88185FC757EE");
        static Guid uuidRenderSettingsSection_ResolutionMac = new Guid("C3CF2B4A-5F0F-499E-8E95-364F8767B8DA");
        static Guid uuidRenderSettingsSection_BackgroundMac = new Guid("A0362ACB-C595-4501-A762-82E74A994ABA");
        static Guid uuidRenderSettingsSection_LightingMac = new Guid("B72F1B11-B24B-419D-BAB5-F8678CA0B99A");
        static Guid uuidRenderSettingsSection_WireframeMac = new Guid("8A2953EE-D5BE-4AC0-ACFC-205375F26D31");
        static Guid uuidRenderSettingsSection_ColorAdjustmentMac = new Guid("5CC91669-FD25-4898-8245-89EF0DE98FCE");

        /// <summary>
        /// Returns the id for the current platform, or Guid.Empty on platforms other than Windows
        /// and macOS. The five properties below follow the same rule.
        /// </summary>
        internal static Guid UuidRenderSettingsSection_CurrentRenderer => HostUtils.RunningOnWindows ? uuidRenderSettingsSection_CurrentRendererWin : HostUtils.RunningOnOSX ? uuidRenderSettingsSection_CurrentRendererMac : Guid.Empty;
        internal static Guid UuidRenderSettingsSection_Resolution => HostUtils.RunningOnWindows ? uuidRenderSettingsSection_ResolutionWin : HostUtils.RunningOnOSX ? uuidRenderSettingsSection_ResolutionMac : Guid.Empty;
        internal static Guid UuidRenderSettingsSection_Background => HostUtils.RunningOnWindows ? uuidRenderSettingsSection_BackgroundWin : HostUtils.RunningOnOSX ? uuidRenderSettingsSection_BackgroundMac : Guid.Empty;
        internal static Guid UuidRenderSettingsSection_Lighting => HostUtils.RunningOnWindows ? uuidRenderSettingsSection_LightingWin : HostUtils.RunningOnOSX ? uuidRenderSettingsSection_LightingMac : Guid.Empty;
        internal static Guid UuidRenderSettingsSection_Wireframe => HostUtils.RunningOnWindows ? uuidRenderSettingsSection_WireframeWin : HostUtils.RunningOnOSX ? uuidRenderSettingsSection_WireframeMac : Guid.Empty;
        internal static Guid UuidRenderSettingsSection_ColorAdjustment => HostUtils.RunningOnWindows ? uuidRenderSettingsSection_ColorAdjustmentWin : HostUtils.RunningOnOSX ? uuidRenderSettingsSection_ColorAdjustmentMac : Guid.Empty;

        internal readonly List<Guid> RenderSettingsSectionsUuidsWin = new List<Guid>()
        {
            uuidRenderSettingsSection_CurrentRendererWin,
            uuidRenderSettingsSection_ResolutionWin,
            uuidRenderSettingsSection_BackgroundWin,
            uuidRenderSettingsSection_LightingWin,
            uuidRenderSettingsSection_WireframeWin,
            uuidRenderSettingsSection_ColorAdjustmentWin
        };

        internal readonly List<Guid> RenderSettingsSectionsUuidsMac = new List<Guid>()
        {
            uuidRenderSettingsSection_CurrentRendererMac,
            uuidRenderSettingsSection_ResolutionMac,
            uuidRenderSettingsSection_BackgroundMac,
            uuidRenderSettingsSection_LightingMac,
            uuidRenderSettingsSection_WireframeMac,
            uuidRenderSettingsSection_ColorAdjustmentMac
        };

        /// <summary>
        /// The static fields are initialized before any instance exists, so this instance list
        /// holds the ids for the running platform.
        /// </summary>
        internal readonly List<Guid> RenderSettingsSectionsUuids = new List<Guid>()
        {
            UuidRenderSettingsSection_CurrentRenderer,
            UuidRenderSettingsSection_Resolution,
            UuidRenderSettingsSection_Background,
            UuidRenderSettingsSection_Lighting,
            UuidRenderSettingsSection_Wireframe,
            UuidRenderSettingsSection_ColorAdjustment
        };

        /// <summary>
        /// Only the three Bella sections are added; the base method is not called.
        /// </summary>
        public override void RenderSettingsCustomSections(List<ICollapsibleSection> sections)
        {
            sections.Add(new BellaRenderSettingsSection());
            sections.Add(new BellaPassesSection());
            sections.Add(new BellaLiveLightsSection());
        }

        protected override List<Guid> RenderSettingsSections()
        {
            // Starts from the base list and drops the other platform's built-in ids. Wireframe is
            // dropped unless post effects are on, and color adjustment is always dropped. On
            // Windows from major version 8, one more fixed section id is also removed.
            List<Guid> sections = base.RenderSettingsSections();

            if (HostUtils.RunningOnWindows)
                sections = sections.Where(x => !RenderSettingsSectionsUuidsMac.Contains(x)).ToList();
            if (HostUtils.RunningOnOSX)
                sections = sections.Where(x => !RenderSettingsSectionsUuidsWin.Contains(x)).ToList();

            if (!UsePostEffects)
                if (sections.Contains(UuidRenderSettingsSection_Wireframe))
                    sections.Remove(UuidRenderSettingsSection_Wireframe);

            if (sections.Contains(UuidRenderSettingsSection_ColorAdjustment))
                sections.Remove(UuidRenderSettingsSection_ColorAdjustment);

            if (HostUtils.RunningOnWindows && RhinoApp.Version.Major >= 8)
                if (sections.Contains(new Guid("11e23f27-6d72-43e0-900c-1ddaf5f072df")))
                    sections.Remove(new Guid("11e23f27-6d72-43e0-900c-1ddaf5f072df"));

            return sections;
        }

        /// <summary>
        /// Loaded at application startup rather than on demand.
        /// </summary>
        public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

        protected override bool SupportsFeature(RenderFeature feature)
        {
            // Three features are tested by their numeric values before the switch. Any feature not
            // handled in either place is reported as unsupported.
            if ((int)feature == 22) return false;
            else if ((int)feature == 23) return true;
            else if ((int)feature == 19) return true;

            switch (feature)
            {
                case RenderFeature.CustomDecalProperties:
                    return false;
                case RenderFeature.CustomReflectionEnvironment:
                    return true;
                case RenderFeature.CustomRenderMeshes:
                    return true;
                case RenderFeature.CustomSkylightEnvironment:
                    return true;
                case RenderFeature.Decals:
                    return true;
                case RenderFeature.Environments:
                    return true;
                case RenderFeature.Exposure:
                    return false;
                case RenderFeature.GroundPlane:
                    return true;
                case RenderFeature.LinearWorkflow:
                    return false;
                case RenderFeature.Materials:
                    return true;
                case RenderFeature.PostEffects:
                    // Post effects follow UsePostEffects.
                    if (UsePostEffects) return true;
                    return false;
                case RenderFeature.RenderBlowup:
                    return true;
                case RenderFeature.RenderInWindow:
                    return true;
                case RenderFeature.RenderWindow:
                    return true;
                case RenderFeature.SkyLight:
                    return true;
                case RenderFeature.Sun:
                    return true;
                case RenderFeature.Textures:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Snapshots taken at BeginOpenDocument and cleared at EndOpenDocument. In between,
        /// ReadDocument uses them to find what a merge brought in.
        /// </summary>
        private List<Guid> _existingMatIDs = new List<Guid>();
        private List<Guid> _existingObjIDs = new List<Guid>();

        /// <summary>
        /// Holds at most one Renderer, tied to a document serial. It is replaced when the active
        /// document changes or when Start sees a different serial. Endpoints return status strings,
        /// and Image blocks until a new frame exists.
        /// </summary>
        static class BellaCompute
        {
            static Renderer _renderer;
            static string _outputName;

            /// <summary>
            /// Runs before the first endpoint call, so the image lock and the active-document hook
            /// exist before Start or Image is used.
            /// </summary>
            static BellaCompute()
            {
                _renderer = null;
                _outputName = String.Empty;

                _prevBase64 = null;
                _prevBase64Lock = new object();

                // Every switch of active document stops and disposes the current renderer, if any,
                // and builds a new one for the document that is now active.
                RhinoDoc.ActiveDocumentChanged += (s, e) => {
                    Log.WriteLine("ActiveDocumentChanged: " + RhinoDoc.ActiveDoc?.Path, new object[] { });
                    _renderer?.Stop();
                    _renderer?.TryDispose();
                    _renderer = new Renderer("blabla");
                };
            }

            /// <summary>
            /// Stops any renderer, opens the file, then starts rendering on the resulting active
            /// document, or reports that there is none.
            /// </summary>
            static string Open3dm(string path)
            {
                string message = String.Empty;
                Stop("blabla");
                bool unused;
                RhinoDoc.Open(path, out unused);
                var newdoc = RhinoDoc.ActiveDoc;

                if (newdoc != null)
                    Log.WriteLine("Opened " + newdoc.Path, new object[] { });

                if (newdoc != null) {
                    message = $"Using doc (sn: {newdoc.RuntimeSerialNumber}, {newdoc.Objects.Count} objects).";
                    Start("blabla");
                } else
                    message = "There is no active doc.";
                
                Log.WriteLine("Open3dm: " + message, new object[] { });
                return message;
            }

            public static string Open3dmA(string name)
            {
                return Open3dm("../../../../hammered-metal.3dm");
            }
            public static string Open3dmB(string name)
            {
                return Open3dm("../../../../test_plugin.3dm");
            }

            /// <summary>
            /// Builds a renderer when there is none or its serial differs from the active
            /// document's, then starts it. outputName is only used when a new renderer is built.
            /// </summary>
            public static string Start(string outputName)
            {
                string status = String.Empty;
                if (RhinoDoc.ActiveDoc == null)
                {
                    status = "Doc is null";
                    Log.WriteLine(status, new object[] { });
                    return status;
                }

                // create a new renderer when the document changes.
                if (_renderer == null)
                {
                    _renderer = new Renderer(outputName);
                }
                else if (RhinoDoc.ActiveDoc.RuntimeSerialNumber != _renderer.DocSerial)
                {
                    _renderer.Stop();
                    _renderer.TryDispose();
                    _renderer = new Renderer(outputName);
                }

                if (_renderer.Start())
                    status = "Rendering started.";
                else
                    status = "Renderer failed to start.";

                Log.WriteLine("Start: " + status, new object[] { });
                return status;
            }

            /// <summary>
            /// Stops and disposes the renderer and clears the field, so a later Image call returns
            /// at once with null.
            /// </summary>
            public static string Stop(string dummyArgBecauseOtherwiseRhinoMakesTwoIdentialEndpoints)
            {
                string status = String.Empty;
                if (_renderer == null)
                {
                    status = "There is currently no renderer.";
                }
                else
                {
                    _renderer?.Stop();
                    _renderer?.TryDispose();
                    _renderer = null;

                    status = "Stopped rendering.";
                }
                Log.WriteLine("Stop: " + status, new object[] { });
                return status;
            }

            public static string Pause(string dummyArgBecauseOtherwiseRhinoMakesTwoIdentialEndpoints)
            {
                string status = String.Empty;
                if (_renderer == null)
                {
                    status = "There is currently no renderer.";
                }
                else if (!_renderer.Pause())
                {
                    status = "Failed to pause rendering.";
                }
                else
                    status = "Paused rendering.";
                Log.WriteLine("Pause: " + status, new object[] { });
                return status;
            }

            /// <summary>
            /// Flips iprDenoise on the renderer's scene settings and reports the new state.
            /// </summary>
            public static string ToggleDenoiser(string dummyArgBecauseOtherwiseRhinoMakesTwoIdentialEndpoints)
            {
                string status = String.Empty;
                if (_renderer == null)
                {
                    status = "There is currently no renderer.";
                }
                else if (_renderer.Scene.settings()["iprDenoise"].asBool())
                {
                    _renderer.Scene.settings()["iprDenoise"] = false;
                    status = "Denoiser disabled.";
                }
                else
                {
                    _renderer.Scene.settings()["iprDenoise"] = true;
                    status = "Denoiser enabled.";
                }
                Log.WriteLine("ToggleDenoiser: " + status, new object[] { });
                return status;
            }

            static string _prevBase64;
            static object _prevBase64Lock;
            /// <summary>
            /// Poll interval for Image, in milliseconds.
            /// </summary>
            const int _imagePollInterval = 100;

            public static string Image(string dummyArgBecauseOtherwiseRhinoMakesTwoIdentialEndpoints)
            {
                // This blocks until the renderer produces a different image from the last one
                // returned, polling every 100 ms, and returns at once when there is no renderer.
                // The lock is released between polls, so other callers are not held up.
                lock (_prevBase64Lock)
                {
                    string base64 = _renderer?.OutputBase64();
                    while (_renderer != null && base64 == _prevBase64)
                    {
                        Monitor.Wait(_prevBase64Lock, _imagePollInterval);
                        base64 = _renderer?.OutputBase64();
                    }
                    // The returned frame becomes the baseline for the next call; a null result
                    // means there was no renderer.
                    _prevBase64 = base64;
                    return base64;
                }
            }

            /// <summary>
            /// Returns the sum of the three arguments, e.g. 1, 2 and 3 give 6.
            /// </summary>
            public static double Add(double x, double y, double z)
            {
                return x + y + z;
            }

            /// <summary>
            /// calculates the area of the curve and multiplies the result by the adjuster
            /// </summary>
            /// <param name="curve">a curve to calculate the area of</param>
            /// <param name="adjuster">an arbitrary double</param>
            public static double AdjustedArea(Rhino.Geometry.Curve curve, double adjuster)
            {
                return Rhino.Geometry.AreaMassProperties.Compute(curve).Area * adjuster;
            }

            /// <summary>
            /// Receives engine callbacks. Only onImage stores data; the other callbacks write log
            /// lines.
            /// </summary>
            class Observer : bella.EngineObserver
            {
                string _outputName = String.Empty;

                string _outputBase64 = String.Empty;
                /// <summary>
                /// Time of the last encoded frame, updated together with the base64 text under
                /// _outputSync.
                /// </summary>
                DateTime _outputTime = DateTime.UtcNow;

                object _outputSync = new object();

                public string OutputBase64
                {
                    get { lock (_outputSync) { return _outputBase64; } }
                }

                public DateTime OutputTime
                {
                    get { lock (_outputSync) { return _outputTime; } }
                }

                public Observer(string outputName)
                {
                    _outputName = outputName;
                }

                public override void onError(string pass, string msg)
                {
                    Log.WriteLine("onError: " + pass + " -> " + msg, new object[] { });
                }

                /// <summary>
                /// Converts the engine's 8-bit RGBA buffer into a 32bpp RGB bitmap, encodes it as
                /// PNG, and stores the result as base64 for Image to return.
                /// </summary>
                public unsafe override void onImage(string pass, bella.Image image)
                {
                    int width = (int)image.width(), height = (int)image.height();

                    using (Bitmap bmp = new Bitmap(width, height, PixelFormat.Format32bppRgb))
                    {
                        BitmapData data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly,
                            PixelFormat.Format32bppRgb);

                        byte* rgba = (byte*)(void*)image.rgba8();
                        byte* scan0 = (byte*)(void*)data.Scan0;

                        // GDI+ keeps 32bpp pixels in memory as B, G, R, X, so red and blue swap
                        // places while green stays and alpha is not copied. At 32bpp the stride is
                        // width*4, so one running pointer covers every row.
                        for (int y = 0; y < height; ++y)
                        {
                            for (int x = 0; x < width; ++x)
                            {
                                *(scan0 + 2) = *(rgba + 0);
                                *(scan0 + 1) = *(rgba + 1);
                                *(scan0 + 0) = *(rgba + 2);
                                rgba += 4;
                                scan0 += 4;
                            }
                        }

                        bmp.UnlockBits(data);

                        using (var stream = new MemoryStream())
                        {
                            bmp.Save(stream, ImageFormat.Png);

                            stream.Seek(0, SeekOrigin.Begin);

                            lock (_outputSync)
                            {
                                _outputTime = DateTime.UtcNow;
                                _outputBase64 = System.Convert.ToBase64String(stream.GetBuffer());
                            }
                        }
                    }
                }

                public override void onProgress(string pass, bella.Progress progress)
                {
                    Log.WriteLine("onProgress: " + pass + " -> " + progress.toString(), new object[] { });
                }

                public override void onStarting()
                {
                    Log.WriteLine("onStarting", new object[] { });
                }

                public override void onStarted(string pass)
                {
                    Log.WriteLine("onStarted", new object[] { });
                }

                public override void onStopping(string pass)
                {
                    Log.WriteLine("onStopping", new object[] { });
                }

                public override void onStopped(string pass)
                {
                    var doc = RhinoDoc.ActiveDoc;
                    Log.WriteLine($"onStopped: {pass} (doc: {doc?.RuntimeSerialNumber})", new object[] { });
                }

                public override void onStopped()
                {
                    var doc = RhinoDoc.ActiveDoc;
                    Log.WriteLine($"onStopped (doc: {doc?.RuntimeSerialNumber})", new object[] { });
                }

                public override void onStatus(string pass, string msg)
                {
                    Log.WriteLine("onStatus: " + pass + " -> " + msg, new object[] { });
                }
            }

            /// <summary>
            /// Owns one engine and its observer for the document active at construction. The
            /// constructor fills the engine's scene through a ChangeQueue and the render settings.
            /// Dispose unsubscribes, stops and releases the engine, then the queue.
            /// </summary>
            class Renderer : IDisposable
            {
                ChangeQueue _cq;
                ViewInfo _viewInfo;
                Engine _engine;
                Observer _observer;
                bella.Scene _scene;
                uint _docSerial = 0;

                public Renderer(string outputName)
                {
                    var doc = RhinoDoc.ActiveDoc;
                    // Serial 0 when no document is active; the scene is then only initialized and
                    // no ChangeQueue is built.
                    _docSerial = doc?.RuntimeSerialNumber ?? 0;

                    _engine = new Engine();

                    _observer = new Observer(outputName);
                    _scene = _engine.scene();

                    util.InitScene(_scene, doc);

                    _engine.subscribe(_observer);

                    _engine.enableInteractiveMode();
                    _engine.enableDisplayTransform();

                    if (doc != null)
                    {
                        using (var rs = new Rhino.Render.RenderSourceView(doc)) {
                            _viewInfo = rs.GetViewInfo();

                            _cq = new ChangeQueue(null, _scene, util.DocScale(doc), doc.RuntimeSerialNumber, _viewInfo, null, false, true);

                            _cq.CreateWorldWithLights(true, true, false, 0.0);
                            _cq.ReportExportPerf();

                            util.ApplyRenderSettingsToScene(doc, _scene, false, true);
                            BellaPassesSection.WriteScene(doc.RenderSettings, _scene);

                            BellaPassesSection.EnsureRenderChannels(doc.RenderSettings);

                            _scene.clearNodes(true);
                        }
                    }
                }

                public void Dispose()
                {
                    if (_engine != null)
                    {
                        _engine.unsubscribeAll();
                        _engine.stop();
                        _engine.TryDispose();
                        _engine = null;
                    }
                    _cq?.Dispose();
                }

                public uint DocSerial => _docSerial;
                public bella.Scene Scene => _scene;

                /// <summary>
                /// Stops and restarts the engine, then waits in 10 ms steps until it reports
                /// rendering. It returns false as soon as the engine reports failure.
                /// </summary>
                public bool Start()
                {
                    _engine.stop();
                    _engine.start();
                    while (!_engine.rendering())
                    {
                        System.Threading.Thread.Sleep(10);
                        if (_engine.failed())
                            return false;
                    }
                    return true;
                }

                public bool IsRendering()
                {
                    return _engine.rendering();
                }

                public bool IsPaused()
                {
                    return _engine.paused();
                }
                public bool Stop()
                {
                    return _engine.stop();
                }
                public bool Pause()
                {
                    return _engine.pause();
                }
                public string OutputBase64()
                {
                    return _observer.OutputBase64;
                }
            }
        }

        static class ComputeTest
        {
            public static string TestEndpoint()
            {
                return "compute test ok";
            }
        }

        /// <summary>
        /// Hooks RhinoDoc's UserStringChanged event by reflection, binding the generic OnChanged to
        /// the event's argument type. Each change is passed to all registered handlers as the key
        /// and the document's current value.
        /// </summary>
        internal static class UserTextStringChanged
        {
            static List<Action<string, string>> _handlers = new List<Action<string, string>>();
            public static void AddHandler(Action<string, string> handler)
            {
                try {
                    var ev = typeof(RhinoDoc).GetEvent("UserStringChanged");
                    var argType = ev?.EventHandlerType?.GetMethod("Invoke")?.GetParameters()[1]?.ParameterType;
                    MethodInfo mi = typeof(UserTextStringChanged).GetMethod("OnChanged", BindingFlags.Static | BindingFlags.NonPublic);
                    var de = Delegate.CreateDelegate(typeof(EventHandler<>).MakeGenericType(argType), mi?.MakeGenericMethod(argType));
                    ev?.AddEventHandler(ev, de);
                    // The handler joins the list only after the subscription calls returned
                    // without throwing.
                    _handlers.Add(handler);
                }
                catch { }
            }

            static void OnChanged<T>(object s, T e)
            {
                // Key and Document are read by reflection from the event arguments. A blank key or
                // a missing document ends the call, and a missing string value is passed on as
                // empty.
                string key = e?.GetType().GetProperty("Key").GetValue(e) as string;
                if (string.IsNullOrWhiteSpace(key))
                    return;

                var doc = e?.GetType().GetProperty("Document").GetValue(e) as RhinoDoc;
                if (doc == null)
                    return;

                string value = doc.Strings.GetValue(key) ?? string.Empty;
                foreach (var handler in _handlers)
                    handler(key, value);
            }
        }
    }
}
