using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Render;
using Rhino.Display;
using System;

namespace bella_rhino // ░░░░ context struct with a number of helper functions ░░░░
{
    /// <summary>
    /// A super "context" where lots of things about the current render and view are stored.
    /// For convenience/efficiency, many parameters are calculated once here.
    /// This allows accessing changing calculations in only a few places within the code.
    /// </summary>
    struct RenderCtx
    {
        #region members
        public RhinoDoc doc;

        public RunMode runMode;
        public ViewInfo viewInfo;
        public ViewportInfo viewportInfo;
        public RenderWindow window;

        public Size resolution;
        public Rectangle region;
        public bool inViewport;
        public bool isRegion;
        public bool isBlowUp;
        public bool forCapture;
        public bool recordingAnim;
        public bool fastPreview;
        #endregion
        /// <summary>
        /// Resets every field so values from a previous render do not leak; the view and window are
        /// filled in later by a SetRender call.
        /// </summary>
        public void Init(RhinoDoc doc, RunMode runMode, bool fastPreview,
            bool inSameWindow, bool blowUp) // called when rendering
        {
            this.doc = doc;
            this.runMode = runMode;
            viewInfo = null;
            viewportInfo = null;
            window = null;

            resolution = new Size(0, 0);
            region = new Rectangle(0, 0, 0, 0);
            inViewport = false;
            isRegion = false;
            isBlowUp = blowUp;
            forCapture = false;
            // Read from the plug-in each time so a recording that started or stopped since the
            // last render is picked up.
            recordingAnim = PlugIn.RecordingAnimation;
            this.fastPreview = fastPreview;
        }
        /// <summary>
        /// Preview setup has no document, so doc stays null and the region always covers the whole
        /// preview.
        /// </summary>
        public void Init(CreatePreviewEventArgs e, RenderWindow renderWindow) // called by CreatePreview
        {
            doc = null; // called from CreatePreview where there is no document to access
            runMode = RunMode.Interactive; // called from CreatePreview, a fixed value
            viewInfo = null; // use rhinoView being passed instead
            viewportInfo = null; // use rhinoView being passed instead
            window = renderWindow;

            resolution = renderWindow?.Size() ?? new Size(0, 0); // resolution = preview size
            region = new Rectangle(new Point(0, 0), resolution);
            inViewport = false;
            isRegion = false;
            isBlowUp = false;
            forCapture = false;
            recordingAnim = PlugIn.RecordingAnimation;
            fastPreview = true; // called from CreatePreview, a fixed value
        }
        public void SetRenderToWindow(RenderWindow renderWindow)
        {
            // Channels are added before the window is stored so the renderer can write them; each
            // call is skipped when no window is given.
            renderWindow?.AddChannel(RenderWindow.StandardChannels.MaterialIds);
            renderWindow?.AddChannel(RenderWindow.StandardChannels.ObjectIds);
            renderWindow?.AddChannel(RenderWindow.StandardChannels.DistanceFromCamera);
            renderWindow?.AddChannel(RenderWindow.StandardChannels.Alpha);
            renderWindow?.AddChannel(RenderWindow.StandardChannels.AlbedoRGB);
            renderWindow?.AddChannel(RenderWindow.StandardChannels.NormalXYZ);

            viewInfo = null;
            viewportInfo = null;
            window = renderWindow;

            // Null window yields a 0x0 resolution and region, which DoRegionRender treats as no
            // region.
            resolution = renderWindow?.Size() ?? new Size(0, 0); // res = size of physical window
            // isBlowUp and fastPreview are kept from Init; only the window-related fields are
            // reset here.
            region = new Rectangle(new Point(0, 0), resolution); ; // default region covers the entire window
            inViewport = false;
            isRegion = false;
            forCapture = false;
            recordingAnim = PlugIn.RecordingAnimation; // must be set accurately for capturing view to file
        }
        public void SetRenderToWindow(RenderWindow renderWindow, RhinoView rhinoView, Rectangle rectangle)
        {
            viewInfo = null;
            viewportInfo = null;
            window = renderWindow;

            // this is the physical render-window get the viewport size
            resolution = renderWindow?.Size() ?? new Size(0, 0);

            // this is the actual region to be rendered
            region = rectangle;
            inViewport = false;
            // A rectangle anchored at the origin with exactly the window size counts as no region;
            // any offset or size difference sets isRegion.
            isRegion = (rectangle != new Rectangle(new Point(0, 0), resolution));

            forCapture = false;
            recordingAnim = PlugIn.RecordingAnimation;

            // Only a blow-up or a region whose size differs from the window needs remapping; a
            // full-window render with region equal to resolution is left as is.
            if ((isBlowUp || isRegion) && resolution != region.Size)
                util.AdjustRegion(rhinoView.ActiveViewport.Size, resolution, ref region);
        }
        public void SetRenderToViewport(RenderWindow renderWindow, RhinoView rhinoView, Rectangle rectangle)
        {
            viewInfo = null;
            viewportInfo = null;
            window = renderWindow; // this allows the render to be blocked on Mac

            // this is the physical render-window get the viewport size
            resolution = rhinoView?.ActiveViewport?.Size ?? renderWindow?.Size() ?? new Size(0, 0);

            // this is the actual region to be rendered
            region = rectangle;
            inViewport = (true); ;
            // Compared against the viewport size, so a rectangle covering the whole viewport is
            // not treated as a region.
            isRegion = (rectangle != new Rectangle(new Point(0, 0), resolution));
            forCapture = false;
            recordingAnim = PlugIn.RecordingAnimation; // must be set accurately for capturing view to file
        }
        public void SetRenderRealtime(int w, int h, RenderWindow renderWindow,
            ViewInfo viewInfo, ViewportInfo viewportInfo, bool forCapture) // called when rendering realtime to a viewport
        {
            // Clamps each side to at least 10 pixels, so a 0x0 or negative request becomes 10x10.
            w = Math.Max(10, w); h = Math.Max(10, h); // avoid viewports that are too small

            this.viewInfo = viewInfo;
            this.viewportInfo = viewportInfo;
            window = renderWindow;

            resolution = new Size(w, h);
            region = new Rectangle(0, 0, w, h);
            inViewport = true;
            isRegion = false;
            this.forCapture = forCapture;
            recordingAnim = PlugIn.RecordingAnimation; // must be set accurately for capturing view to file
        }
        public void SetSize(int w, int h)
        {
            // Resets the region to the full new size, so any earlier region or blow-up adjustment
            // is dropped.
            w = Math.Max(10, w); h = Math.Max(10, h); // avoid rendering units that are too small

            resolution = new Size(w, h);
            region = new Rectangle(0, 0, w, h);
            // Pushes the clamped size to the window when one is set; with no window only the
            // context changes.
            window?.SetSize(resolution);
        }

        /// <summary>
        /// True only when the region is a strict, non-empty sub-rectangle on both axes; a region
        /// equal to the full resolution, e.g. 800x600 in 800x600, is not a region render.
        /// </summary>
        public bool DoRegionRender => (region.Width > 0 && region.Width < resolution.Width &&
                                    region.Height > 0 && region.Height < resolution.Height);
    }
}
