// Stand-in for the host's render pipeline (Rhino.Render.RenderPipeline, RenderEndEventArgs): the modal render loop that
// the host runs for a render plug-in, with its render window and channels; and for previews
// (Rhino.Render.CreatePreviewEventArgs, PreviewSceneQuality).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using Rhino.Commands;
using Rhino.Display;
using Rhino.PlugIns;

namespace Rhino.Render
{
    public class RenderEndEventArgs : EventArgs { }

    public abstract class RenderPipeline : IDisposable
    {
        public enum RenderReturnCode { Ok = 0, EmptyScene = 1, Cancel = 2, NoActiveView = 3, OnPreCreateWindow = 4, NoFloatingViewport = 5, ExitRhino = 6, Failed = 7 }

        readonly RhinoDoc _doc;
        readonly RunMode _mode;
        readonly RenderPlugIn _plugIn;
        readonly Size _size;
        readonly RenderWindow.StandardChannels _channels;
        RenderWindow _window;

        /// <summary>How long the modal loop waits at most for ContinueModal to turn false.</summary>
        public static TimeSpan ModalTimeout { get; set; } = TimeSpan.FromMinutes(10);

        /// <summary>
        /// The reuseRenderWindow and clearLastRendering arguments are ignored in this stub, and
        /// each pipeline makes its own window on first use. In Rhino, they decide whether an
        /// existing render window is reused and whether its last image is cleared.
        /// </summary>
        protected RenderPipeline(RhinoDoc doc, RunMode mode, RenderPlugIn plugin, Size sizeRendering, string caption,
            RenderWindow.StandardChannels channels, bool reuseRenderWindow, bool clearLastRendering)
        {
            _doc = doc; _mode = mode; _plugIn = plugin; _size = sizeRendering; Caption = caption; _channels = channels;
        }

        public string Caption { get; }

        /// <summary>The image size for a document: the active viewport's size, or the render settings' size.</summary>
        public static Size RenderSize(RhinoDoc doc)
        {
            var rs = doc?.RenderSettings;
            if (rs == null) return new Size(640, 480);
            if (rs.UseViewportSize)
            {
                var vp = doc.Views?.ActiveView?.ActiveViewport;
                if (vp != null && vp.Size.Width > 0 && vp.Size.Height > 0) return vp.Size;
            }
            return rs.ImageSize;
        }

        /// <summary>The pipeline's frame buffer, made with the pipeline's size and channels on first use.</summary>
        public RenderWindow GetRenderWindow() => GetRenderWindow(false);
        /// <summary>
        /// The withWireframeChannel argument is ignored in this stub, so no wireframe channel is
        /// ever added. Rhino adds one when the argument is true.
        /// </summary>
        public RenderWindow GetRenderWindow(bool withWireframeChannel)
        {
            if (_window == null)
            {
                _window = Rhino.Render.RenderWindow.Create(_size);
                _window.AddChannel(_channels);
            }
            return _window;
        }

        public RenderReturnCode Render()
        {
            if (!RenderPreCreateWindow()) return RenderReturnCode.OnPreCreateWindow;
            GetRenderWindow();
            bool begun = _mode == RunMode.Scripted ? OnRenderBeginQuiet(_size) : OnRenderBegin();
            return begun ? RunModal() : RenderReturnCode.Failed;
        }

        public RenderReturnCode RenderWindow(RhinoView view, Rectangle rect, bool inPopupWindow)
        {
            if (view == null) return RenderReturnCode.NoActiveView;
            if (!RenderPreCreateWindow()) return RenderReturnCode.OnPreCreateWindow;
            GetRenderWindow();
            return OnRenderWindowBegin(view, rect) ? RunModal() : RenderReturnCode.Failed;
        }

        RenderReturnCode RunModal()
        {
            var rc = RenderReturnCode.Ok;
            if (RenderEnterModalLoop())
            {
                var until = DateTime.UtcNow + ModalTimeout;
                while (ContinueModal())
                {
                    // In Rhino, the modal loop runs until ContinueModal returns false. This stub
                    // instead polls every 5 ms and stops after ModalTimeout, returning Cancel.
                    // After the break, RenderExitModalLoop and OnRenderEnd still run.
                    if (DateTime.UtcNow > until) { rc = RenderReturnCode.Cancel; break; }
                    Thread.Sleep(5);
                }
                RenderExitModalLoop();
            }
            OnRenderEnd(new RenderEndEventArgs());
            return rc;
        }

        protected virtual bool RenderPreCreateWindow() => true;
        protected abstract bool OnRenderBegin();
        protected abstract bool OnRenderBeginQuiet(Size imageSize);
        protected abstract bool OnRenderWindowBegin(RhinoView view, Rectangle rectangle);
        protected abstract void OnRenderEnd(RenderEndEventArgs e);
        protected virtual bool RenderEnterModalLoop() => true;
        protected virtual bool RenderExitModalLoop() => true;
        protected abstract bool ContinueModal();
        public virtual bool SupportsPause() => false;
        public virtual void PauseRendering() { }
        public virtual void ResumeRendering() { }

        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool isDisposing) { }
    }

    public enum PreviewSceneQuality { None = 0, Low = 1, Medium = 2, IntermediateProgressive = 3, Full = 4, RealtimeQuick = 5 }

    /// <summary>What the host asks a preview for: the content, its size and quality, and the preview scene (an object,
    /// lights, an environment).</summary>
    public class CreatePreviewEventArgs : EventArgs
    {
        static int s_ids;

        public CreatePreviewEventArgs(RenderContent content, Size previewImageSize, PreviewSceneQuality quality)
        {
            Content = content;
            PreviewImageSize = previewImageSize;
            Quality = quality;
            Id = Interlocked.Increment(ref s_ids);
            PreviewNotifier = new PreviewNotification(this);
            Lights = new List<Rhino.Geometry.Light>
            {
                new Rhino.Geometry.Light { Name = "preview key light", LightStyle = Rhino.Geometry.LightStyle.WorldPoint, Location = new Rhino.Geometry.Point3d(-5, -5, 10) },
            };
        }

        public RenderContent Content { get; }
        public int Id { get; }
        public Size PreviewImageSize { get; }
        public PreviewSceneQuality Quality { get; }
        public bool Cancel { get; set; }
        public RenderEnvironment Environment { get; set; }
        public List<Rhino.Geometry.Light> Lights { get; }
        public PreviewNotification PreviewNotifier { get; }
        public Bitmap PreviewImage { get; set; }

        public RenderContentKind ContentKind =>
            Content is RenderMaterial ? RenderContentKind.Material : Content is RenderTexture ? RenderContentKind.Texture :
            Content is RenderEnvironment ? RenderContentKind.Environment : RenderContentKind.None;
        public Guid ContentTypeId => Content?.TypeId ?? Guid.Empty;

        /// <summary>True once the plug-in said it makes the preview itself.</summary>
        public bool InitialisationSkipped { get; private set; }
        public void SkipInitialisation() { InitialisationSkipped = true; }

        /// <summary>Intermediate images the plug-in reported (host side).</summary>
        public int IntermediateUpdates { get; internal set; }
        /// <summary>The render window's image at the last intermediate update (host side).</summary>
        public Bitmap IntermediateImage { get; internal set; }
    }
}

namespace Rhino.PlugIns
{
    /// <summary>The host side of a preview: takes intermediate images from a render window.</summary>
    public class PreviewNotification
    {
        readonly Rhino.Render.CreatePreviewEventArgs _args;
        internal PreviewNotification(Rhino.Render.CreatePreviewEventArgs args) { _args = args; }

        public void NotifyIntermediateUpdate(Rhino.Render.RenderWindow rw)
        {
            _args.IntermediateUpdates++;
            var bmp = rw?.GetBitmap();
            if (bmp != null) _args.IntermediateImage = bmp;
        }
    }
}
