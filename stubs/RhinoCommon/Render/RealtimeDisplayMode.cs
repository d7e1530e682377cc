// Stand-in for the host's realtime (in-viewport) rendering (Rhino.Render.RealtimeDisplayMode,
// RealtimeDisplayModeClassInfo): plug-ins register a class info naming their display-mode type; the host starts an
// instance of it in a view with the view's size, camera and a render window, and stops it again.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Rhino.Display;
using Rhino.DocObjects;

namespace Rhino.Render
{
    public abstract class RealtimeDisplayModeClassInfo
    {
        public abstract string Name { get; }
        public abstract Guid GUID { get; }
        public abstract Type RealtimeDisplayModeType { get; }
        public virtual bool DontRegisterAttributesOnStart => false;
        public virtual bool DrawOpenGl => true;
    }

    public abstract class RealtimeDisplayMode : IDisposable
    {
        static readonly Dictionary<Guid, RealtimeDisplayModeClassInfo> s_classes = new Dictionary<Guid, RealtimeDisplayModeClassInfo>();

        /// <summary>Registers every public, non-abstract RealtimeDisplayModeClassInfo of the assembly; returns how many.</summary>
        public static int RegisterDisplayModes(Assembly assembly, Guid pluginId)
        {
            if (assembly == null) return 0;
            int n = 0;
            foreach (var t in assembly.GetExportedTypes().Where(t => !t.IsAbstract && typeof(RealtimeDisplayModeClassInfo).IsAssignableFrom(t)
                                                                     && t.GetConstructor(Type.EmptyTypes) != null))
            {
                if (Register((RealtimeDisplayModeClassInfo)Activator.CreateInstance(t))) n++;
            }
            return n;
        }

        public static bool Register(RealtimeDisplayModeClassInfo info)
        {
            if (info == null || info.GUID == Guid.Empty) return false;
            lock (s_classes) s_classes[info.GUID] = info;
            if (DisplayModeDescription.GetDisplayMode(info.GUID) == null)
                DisplayModeDescription.Add(new DisplayModeDescription(info.GUID, info.Name));
            return true;
        }

        public static RealtimeDisplayModeClassInfo GetClassInfo(Guid id) { lock (s_classes) return s_classes.TryGetValue(id, out var i) ? i : null; }
        public static Guid[] RegisteredDisplayModes { get { lock (s_classes) return s_classes.Keys.ToArray(); } }

        /// <summary>Host side: starts the registered display mode in the view (stops the one running there).
        /// Returns the running mode, or null when the type is abstract, unknown or refuses to start.</summary>
        public static RealtimeDisplayMode StartInView(RhinoView view, Guid displayModeId, RhinoDoc doc)
        {
            var info = GetClassInfo(displayModeId);
            var type = info?.RealtimeDisplayModeType;
            if (view == null || type == null || type.IsAbstract || !typeof(RealtimeDisplayMode).IsAssignableFrom(type)) return null;
            StopInView(view);
            var mode = (RealtimeDisplayMode)Activator.CreateInstance(type);
            var vp = view.ActiveViewport;
            var viewInfo = new ViewInfo(vp);
            var window = RenderWindow.Create(vp.Size);
            mode.ClassInfo = info;
            mode.RenderWindow = window;
            mode._doc = doc;
            if (!mode.StartRenderer(vp.Size.Width, vp.Size.Height, doc, viewInfo, viewInfo.Viewport, false, window))
            {
                mode.Dispose();
                return null;
            }
            mode._started = true;
            vp.DisplayMode = DisplayModeDescription.GetDisplayMode(displayModeId) ?? vp.DisplayMode;
            view.RealtimeDisplayMode = mode;
            return mode;
        }

        /// <summary>Host side: stops the display mode running in the view.</summary>
        public static void StopInView(RhinoView view)
        {
            var mode = view?.RealtimeDisplayMode;
            if (mode == null) return;
            view.RealtimeDisplayMode = null;
            if (mode._started) mode.ShutdownRenderer();
            mode._started = false;
            mode.Dispose();
        }

        bool _started;
        bool _paused;
        RhinoDoc _doc;

        public RealtimeDisplayModeClassInfo ClassInfo { get; private set; }
        public RenderWindow RenderWindow { get; private set; }

        public abstract bool StartRenderer(int w, int h, RhinoDoc doc, ViewInfo view, ViewportInfo viewportInfo, bool forCapture, RenderWindow renderWindow);
        public abstract void ShutdownRenderer();

        public bool IsRendererStarted() => _started;

        /// <summary>The mode has a new image for its view: the host redraws the document's views.</summary>
        public void SignalRedraw() => _doc?.Views.Redraw();
        public virtual bool IsPaused() => _paused;
        public virtual void PauseRender() => _paused = true;
        public virtual void ResumeRender() => _paused = false;

        /// <summary>Host side: the view changed size.</summary>
        public virtual bool OnRenderSizeChanged(int width, int height)
        {
            RenderWindow?.SetSize(new System.Drawing.Size(width, height));
            return true;
        }

        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { }
    }
}
