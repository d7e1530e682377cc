using System;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Render;

namespace bella_rhino
{
    /// <summary>
    /// The "Bella" realtime viewport mode (RealtimeDisplayModeClassInfo). Each running mode owns an
    /// engine and a change queue over its view's document; the queue tells the mode when it flushed
    /// changes (QueueChanged), and the engine is then restarted on the updated scene. Images go into
    /// the render window the host gave, and the view is asked to redraw.
    /// </summary>
    public class RealtimeDisplayMode : Rhino.Render.RealtimeDisplayMode, IChangeQueueOwner, IGammaSource
    {
        RenderCtx _ctx;
        bella.Engine _engine;
        EngineObserver _observer;
        internal ChangeQueue Queue;
        RhinoDoc _doc;
        object _sync = new object();
        bool _running = false;
        bool _changedWhilePaused = false;
        protected bool _disposed = false;

        public override bool StartRenderer(int w, int h, RhinoDoc doc, ViewInfo view, ViewportInfo viewportInfo, bool forCapture, RenderWindow renderWindow)
        {
            if (doc == null) return false;
            _doc = doc;

            _ctx.Init(doc, RunMode.Interactive, false, false, false);
            _ctx.SetRenderRealtime(w, h, renderWindow, view, viewportInfo, forCapture);

            // The scene starts with the plug-in's IPR settings (iprThreads, iprScale, iprDenoise,
            // iprPreview, written by InitScene); unlike a final render they are not overridden.
            _engine = new bella.Engine();
            util.InitScene(_engine.scene(), doc);

            _observer = new EngineObserver(_ctx, this);
            _observer.ImageUpdated += OnImageUpdated;
            _engine.subscribe(_observer);

            // The queue follows the document's changes and reports each flush to this owner.
            Queue = new ChangeQueue(this, _engine.scene(), util.DocScale(doc), doc.RuntimeSerialNumber, view, null, false, true);
            Queue.CreateWorldWithLights(true, true, false, 0);
            Queue.ReportExportPerf();

            _engine.enableInteractiveMode();
            _engine.enableDisplayTransform();

            lock (_sync)
            {
                _running = _engine.start();
                if (!_running) bella.bella.logError("engine failed to start, viewport render aborted.");
                return _running;
            }
        }

        public override void ShutdownRenderer()
        {
            Release();
        }

        // Returns the current combined gamma, read as the final render reads it (PostProcessGammaOn
        // looked up by name, since not every host version has it).
        public float CurrentGamma()
        {
            var lw = _doc?.RenderSettings?.LinearWorkflow;
            var postOnProp = lw?.GetType().GetProperty("PostProcessGammaOn");
            if (postOnProp == null || !(bool)postOnProp.GetValue(lw))
                return 1.0f;
            return lw.PostProcessGamma;
        }

        /// <summary>
        /// The queue flushed document changes into the scene: the render starts over. While paused
        /// the restart waits for ResumeRender.
        /// </summary>
        public void QueueChanged()
        {
            lock (_sync)
            {
                if (_disposed || !_running) return;
                if (IsPaused())
                {
                    _changedWhilePaused = true;
                    return;
                }
                _engine.stop(true);
                _engine.start();
            }
        }

        public override void PauseRender()
        {
            lock (_sync)
            {
                base.PauseRender();
                _engine?.pause();
            }
        }

        public override void ResumeRender()
        {
            lock (_sync)
            {
                base.ResumeRender();
                if (_changedWhilePaused)
                {
                    _changedWhilePaused = false;
                    QueueChanged();
                }
                else
                    _engine?.resume();
            }
        }

        public override bool OnRenderSizeChanged(int width, int height)
        {
            _observer?.SetSize(width, height);
            QueueChanged();
            return true;
        }

        void OnImageUpdated(object sender, EventArgs e)
        {
            SignalRedraw();
        }

        /// <summary>
        /// Same order as the final render's teardown: detach the observer, stop the engine and
        /// wait, then dispose the queue, the engine and the observer.
        /// </summary>
        void Release()
        {
            lock (_sync)
            {
                if (_disposed) return;
                _disposed = true;
                _running = false;

                _engine?.unsubscribe(_observer);
                _observer?.ShutDown();
                _engine?.stop(true);

                Queue.TryDispose();
                Queue = null;

                _engine.TryDispose();
                _engine = null;

                if (_observer != null) _observer.ImageUpdated -= OnImageUpdated;
                _observer.TryDispose();
                _observer = null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Release();
            base.Dispose(disposing);
        }
    }
}
