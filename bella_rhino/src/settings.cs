using System.Collections.Generic;

using Rhino;
using Rhino.UI;
using Eto.Forms;
using System.Runtime.InteropServices;
using System;
using System.Reflection;
using System.Linq;
using Rhino.Render;
using Rhino.UI.Controls;
using Rhino.DocObjects;
using Rhino.Render.ChangeQueue;
using bella;
using System.Drawing;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.ApplicationSettings;
using System.IO.Compression;
using Rhino.PlugIns;
using Rhino.Commands;

namespace bella_rhino
{
    /// <summary>
    /// Final-render pipeline for Bella. Render options are static, so every instance shares them
    /// and the next window render that starts consumes them.
    /// </summary>
    internal class ModalRenderPipeline : RenderPipeline, IGammaSource
    {
        static int s_instances = 0;

        const Rhino.Render.RenderWindow.StandardChannels DefaultChannels =
            Rhino.Render.RenderWindow.StandardChannels.RGBA |
            Rhino.Render.RenderWindow.StandardChannels.DistanceFromCamera |
            Rhino.Render.RenderWindow.StandardChannels.NormalXYZ |
            Rhino.Render.RenderWindow.StandardChannels.MaterialIds |
            Rhino.Render.RenderWindow.StandardChannels.ObjectIds |
            Rhino.Render.RenderWindow.StandardChannels.AlbedoRGB;

        RenderCtx _ctx;
        bella.Engine _engine;
        EngineObserver _observer;
        ViewInfo _viewInfo;
        ChangeQueue _changeQueue;
        RhinoDoc _doc;
        int _instance = 0;
        protected bool _disposed = false;

        /// <summary>
        /// ClearOptions replaces this whole object, and StartRendering clears it after applying it,
        /// so one SetOptions call affects one render only.
        /// </summary>
        static RenderOptions Options { get; set; } = new RenderOptions();
        class RenderOptions
        {
            public string dir { get; set; }
            public string name { get; set; }
            public string ext { get; set; }
            public bool writeToDisk { get; set; } = false;
            /// <summary>
            /// Depths are in bits per channel. In passDepths, 0 means "use the main depth".
            /// </summary>
            public ulong depth { get; set; } = 8;
            public Dictionary<string, string> passesEnabled { get; set; } = new Dictionary<string, string>();
            public Dictionary<string, string> passExts { get; set; } = new Dictionary<string, string>();
            public Dictionary<string, ulong> passDepths { get; set; } = new Dictionary<string, ulong>();
            public bool OptionsSet { get; set; } = false;
        }

        // Constructor
        public ModalRenderPipeline(
            RhinoDoc doc,
            RunMode mode,
            bool fastPreview,
            ViewInfo viewInfo,
            bool inWindow,
            bool blowUp,
            bool adjustRegion,
            Rectangle renderWindowRegion)
            : base(doc, mode, bella_rhino.PlugIn.Instance, RenderSize(doc), "Bella", DefaultChannels, false, false)
        {
            _doc = doc;
            _viewInfo = viewInfo;
            _instance = s_instances++;

            _ctx.Init(doc, mode, fastPreview, inWindow, blowUp);

            _engine = new bella.Engine();
            util.InitScene(_engine.scene(), doc);

            var scene = _engine.scene();
            _observer = new EngineObserver(_ctx, this);
            _engine.subscribe(_observer);

            // Initialize ChangeQueue with current document settings only.
            // Object syncing is done later, after SetRenderToWindow has been called.
            _changeQueue = new ChangeQueue(null, scene, util.DocScale(doc), doc.RuntimeSerialNumber, _viewInfo, null, false, false);
            _changeQueue.CreateWorldWithLights(true, true, false, 0);
            _changeQueue.ReportExportPerf();
        }

        // Returns the current combined gamma used for the final image output.
        public float CurrentGamma()
        {
            // SDK property takes care of Rhino 8 vs Rhino 7 storage internally
            LinearWorkflow lw = _doc?.RenderSettings?.LinearWorkflow;

            // If LinearWorkflow object is missing entirely             
            if (lw == null)
                return 1.0f;

            // Access the new(8) / oldgamma(7) feature flags
            var postOnProp = lw.GetType().GetProperty("PostProcessGammaOn");

            // The property is looked up by name so that a RhinoCommon without PostProcessGammaOn
            // still returns 1.0 instead of failing.
            if (postOnProp == null)
                return 1.0f;

            // With post-process gamma off, the reported gamma is 1.0 whatever PostProcessGamma
            // holds.
            if (!(bool)postOnProp.GetValue(lw))
                return 1.0f;
            else
                return lw.PostProcessGamma;
        }

        /// <summary>
        /// The finalizer passes false, so only base cleanup runs; the engine, observer and change
        /// queue are released only through Dispose(true).
        /// </summary>
        ~ModalRenderPipeline()
        {
            // just in case Dispose isn't called
            this.Dispose(false);
        }

        protected override void Dispose(bool disposing)
        {

            if (!_disposed)
            {
                // This is set before teardown so that a second Dispose call skips the managed
                // cleanup.
                _disposed = true;

                if (disposing)
                {

                    // Teardown order is: detach the observer, stop the engine and wait, then
                    // dispose. Objects are disposed only after the engine using them has stopped.
                    _engine?.unsubscribe(_observer);
                    _observer?.ShutDown();
                    _engine?.stop(true);

                    _changeQueue.TryDispose();
                    _changeQueue = null;

                    _engine.TryDispose();
                    _engine = null;

                    _observer.TryDispose();
                    _observer = null;
                }
            }


            // Base dispose runs on every call, even when already disposed. Its exceptions are
            // logged rather than thrown, which also keeps them off the finalizer thread, where an
            // unhandled exception ends the process.
            try
            {
                base.Dispose(disposing);
            }
            catch (Exception ex)
            {
                Log.ReportRhinoSdkError($"Unhandled exception in RenderPipeline.Dispose(bool): {ex}");
            }
        }


        #region SetOptions


        // These options are used when the application save button is clicked.
        public static void SetOptions(string dir, string name, string ext, string depth, Dictionary<string, string> passesEnabled, Dictionary<string, string> passExts, Dictionary<string, string> passDepths, bool writeToDisk)
        {

            // Start from fresh defaults so that pass depths from an earlier call do not linger,
            // because passDepths is filled key by key.
            ClearOptions();

            Options.dir = dir;
            Options.name = name;
            Options.ext = ext;
            Options.writeToDisk = writeToDisk;

            // Remove the letters "bpc" for the depth.
            depth = depth?.Replace("bpc", "") ?? "8";
            // For example, "16bpc" gives 16 and null gives 8. Text that does not parse leaves the
            // default of 8.
            if (ulong.TryParse(depth, out var depth_u64))
                Options.depth = depth_u64;

            // The caller's dictionaries are kept by reference, so changes the caller makes before
            // the render starts are seen here.
            Options.passesEnabled = passesEnabled;
            Options.passExts = passExts;

            foreach (var x in passDepths)
            {

                // "auto" or null stores 0, which is read later as "inherit the main depth". A
                // value that does not parse stores nothing, so that pass keeps its scene depth.
                var _depth = x.Value?.Replace("bpc", "") ?? "auto";
                if (_depth == "auto")
                    Options.passDepths[x.Key] = 0;
                else if (ulong.TryParse(_depth, out var _depth_u64))
                    Options.passDepths[x.Key] = _depth_u64;
            }

            // Only this flag makes StartRendering apply the options; ClearOptions resets it.
            Options.OptionsSet = true;
        }

        public static void ClearOptions()
        {
            Options = new RenderOptions();
        }

        #endregion


        #region OverRides

        /// <summary>
        /// Shared by every render entry point. Returns false to cancel the render when the engine
        /// fails to start or is not rendering after about 60 seconds.
        /// </summary>
        bool StartRendering()
        {
            // hit just before rendering begins...

            _observer.Ctx = _ctx;

            var scene = _engine.scene();
            var camera = scene.camera();
            var settings = scene.settings();
            var beautyPass = scene.beautyPass();

            // scene's camera resolution might be wrong if a non-standard aspect ratio is used, this fixes it
            camera["resolution"] = new bella.Vec2(_ctx.resolution.Width, _ctx.resolution.Height);

            // Manually set the iprThreads equal to threads to support 3pd updating during viewport rendering.
            settings["iprThreads"].set(settings["threads"]);
            settings["iprScale"] = 100.0;

            if (!Options.writeToDisk)
            {
                beautyPass["saveImage"] = -1;
                beautyPass["saveBsi"] = -1;
            }

            if (_ctx.DoRegionRender)
            {
                // CRUCIAL:  We have to set these here, otherwise,  the "save bsi" doesn't get  the right size!
                camera["region"] = scene.rhCreateNode("region");
                camera["region"]["offset"] = new bella.Vec2(_ctx.region.Left, _ctx.region.Top);
                camera["region"]["size"] = new bella.Vec2(_ctx.region.Width, _ctx.region.Height);
                camera["region"]["blowUp"].setBool(_ctx.isBlowUp);
            }

            // Fast preview and viewport renders skip the document settings, passes and output
            // options below, and those options stay set for a later window render.
            if (_ctx.fastPreview || _ctx.inViewport)
            {
                // Optimized mode for fast interactive updates.
                _engine.enableInteractiveMode();
            }
            else
            {
                // For when the bella render window is open.

                var noRegion = !_ctx.DoRegionRender;
                util.ApplyRenderSettingsToScene(_ctx.doc, scene, adjustRegion: noRegion, inViewport: false);
                BellaPassesSection.WriteScene(_ctx.doc.RenderSettings, scene); // << specifically writes the pass lights
                BellaPassesSection.EnsureRenderChannels(_ctx.doc.RenderSettings);


                // Override the default "sync" behavior of "auto".
                var displayColorSpace = _engine.scene().settings()["colorSpace"].asString();
                var buffercolorSpace = _engine.scene().beautyPass()["colorSpace"].asString();
                // The comparison ignores case. Any beauty-pass colour space other than "auto"
                // overrides the display colour space.
                if (string.Compare(buffercolorSpace, "auto", true) != 0)
                    _engine.scene().settings()["colorSpace"].set(buffercolorSpace);

                if (Options.OptionsSet)
                {
                    // A failed directory creation is only logged; the render still starts with
                    // this output directory.
                    if (!fs.mkDir(Options.dir))
                        bella.bella.logInfo("failed to create output dir: {0}", Options.dir);

                    settings["outputDir"] = Options.dir;
                    settings["outputName"] = Options.name;
                    beautyPass["outputExt"] = Options.ext;
                    beautyPass["outputDepth"] = Options.depth;

                    // A pass type whose value is neither "enabled" nor "disabled" is left as the
                    // scene has it.
                    var disabled = Options.passesEnabled.Where(x => x.Value == "disabled").Select(x => x.Key).ToList();
                    var enabled = Options.passesEnabled.Where(x => x.Value == "enabled").Select(x => x.Key).ToList();
                    var passes = settings["extraPasses"].inputs().Where(x => x.asNode()).Select(x => x.asNode()).ToList();
                    passes.RemoveAll(x => disabled.Contains(x.type()));
                    // Only types not already present are added, so a pass is not added twice. New
                    // passes go after the existing ones, in dictionary order.
                    enabled.ForEach(x =>
                    {
                        if (!passes.Any(y => x == y.type()))
                            passes.Add(scene.createNode(x));
                    });

                    // The input list is rebuilt from scratch so removed passes drop out and kept
                    // ones stay in their previous order.
                    settings["extraPasses"].clearInputs();
                    foreach (var x in passes)
                        settings["extraPasses"].appendElement().set(x);

                    foreach (var x in settings["extraPasses"].inputs())
                    {
                        var type = x.asNode().type();
                        // For example, with a main setting of "png" at 16, a pass set to "auto"
                        // and "32bpc" is written as png at 32 bits. Pass types missing from either
                        // dictionary keep their own setting.
                        if (Options.passExts.ContainsKey(type))
                            if (Options.passExts[type] == "auto")
                                x["outputExt"] = Options.ext;
                            else
                                x["outputExt"] = Options.passExts[type];

                        if (Options.passDepths.ContainsKey(type))
                            if (Options.passDepths[type] == 0)
                                x["outputDepth"] = Options.depth;
                            else
                                x["outputDepth"] = Options.passDepths[type];
                    }

                    // Options apply to this one render; the next window render uses scene settings
                    // unless SetOptions runs again.
                    ClearOptions();
                }


                _engine.disableInteractiveMode();

            }

            // Apply tonemapping and LUT configuration to the Engine's display pipeline
            _engine.enableDisplayTransform();

            // Start the render. On failure abort; otherwise proceed to the running-state loop.
            bool renderArmed;

            // A start failure and a start timeout both return false, which cancels the render.
            if (!_engine.start())
            {
                bella.bella.logError("engine failed to start, render aborted.");

                renderArmed = false;
            }
            else
            {
                Log.HideProgress();

                // Wait up to 60 seconds, polling at 1 ms, for the engine to transition into its running state.
                // The polling breaks early as soon as the engine reports it is rendering.
                for (int second = 1; second <= 60; ++second)
                {
                    // The break leaves only this inner loop. Once the engine is rendering, each
                    // remaining outer pass costs one check and no sleep, so the wait ends within
                    // about 60 checks.
                    for (int ms = 0; ms < 1000; ++ms)
                    {
                        if (_engine.rendering())
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(1);
                    }
                }

                Log.HideProgress();

                if (!_engine.rendering())
                {
                    bella.bella.logError("engine failed to start within 60 seconds, render aborted.");

                    renderArmed = false;
                }
                else
                {
                    renderArmed = true;
                }
            }

            return renderArmed;

        }

        public RenderReturnCode RenderToWindow()
        {
            // Window renders follow the plug-in's post-effects setting.
            _ctx.SetRenderToWindow(GetRenderWindow(bella_rhino.PlugIn.UsePostEffects));

            return Render();
        }

        public RenderReturnCode RenderToWindow(RhinoView view, Rectangle rectangle)
        {
            _ctx.SetRenderToWindow(GetRenderWindow(bella_rhino.PlugIn.UsePostEffects), view, rectangle);

            return Render();
        }

        public RenderReturnCode RenderToViewport(RhinoView view, Rectangle rectangle)
        {
            // Post effects are always off for viewport renders.
            _ctx.SetRenderToViewport(GetRenderWindow(false), view, rectangle);

            return RenderWindow(view, rectangle, false);
        }


        /// <summary>
        /// Fires right before rendering begins, after the many possible render paths have determined
        /// that this is the preferred RenderPipeline.
        /// </summary>
        protected override bool RenderPreCreateWindow()
        {
            return base.RenderPreCreateWindow();
        }

        // Called when rendering begins. We return true on success or false to cancel the render.
        protected override bool OnRenderBegin()
        {

            return StartRendering();
        }

        protected override bool OnRenderBeginQuiet(Size imageSize)
        {

            return StartRendering();
        }

        protected override bool OnRenderWindowBegin(RhinoView view, Rectangle rectangle)
        {
            return StartRendering();
        }

        // Called when rendering is done for normal or tiled rendering.
        protected override void OnRenderEnd(RenderEndEventArgs e)
        {

            // Rhino renders backwards here.
            // In that it will force a "RenderEnd" call before the user knows the rendering is done.
            // We don't want that so we run our own loop.
            bool _stop = _engine.stop(true);
        }

        // Called when render enters modal loop for normal or tiled rendering. This is where we launch a modal loop and a thread for the renderer's render function.
        protected override bool RenderEnterModalLoop()
        {
            return base.RenderEnterModalLoop();
        }


        // Called when render exits modal loop for normal or tiled rendering. This is where we stop the modal loop and shut down the render thread for normal or tiled rendering.
        protected override bool RenderExitModalLoop()
        {

            return base.RenderExitModalLoop();
        }

        protected override bool ContinueModal()
        {
            // The modal loop runs only while the engine is rendering and has not been stopped;
            // either condition ending closes it.
            var ret = _engine.rendering() && !_engine.stopped();

            return ret;
        }

        public override bool SupportsPause()
        {
            return false;
        }

        public override void PauseRendering()
        {
            _engine.pause();
        }

        public override void ResumeRendering()
        {
            _engine.resume();
        }

        #endregion

    }

    

    public class RealtimeDisplayModeClassInfo : Rhino.Render.RealtimeDisplayModeClassInfo
    {
        /// <summary>
        /// Rhino registers this display mode under this fixed GUID, so changing it makes a
        /// different mode.
        /// </summary>
        public static Guid ID => new Guid("712A43C1-B668-4FB6-B4B4-9C87DBB9DC64");

        public override string Name
        {
            get { return "Bella"; }
        }

        public override Guid GUID
        {
            get { return ID; }
        }

        public override Type RealtimeDisplayModeType
        {
            get { return typeof(RealtimeDisplayMode); }
        }

        public override bool DontRegisterAttributesOnStart
        {
            get { return false; }
        }

        public override bool DrawOpenGl
        {
            get { return false; }
        }
    }

}
