/*
 * Receives callbacks from a bella render engine and turns them into Rhino status text, progress
 * and framebuffer updates. The engine calls the on* overrides; each returns at once after Dispose
 * or ShutDown, and progress and image work runs under a private lock that SetSize, Lock and Unlock
 * also take. onImage hands each finished pass to the private static drawImage. That method reads
 * the pass name, copies or nearest-neighbour resamples the engine's pixel buffer into a float
 * buffer sized to the Rhino window, then writes it to the matching RenderWindow channel. A second,
 * public drawImage copies one RenderWindow's bitmap into another window in the same way.
 */
using bella;
using Rhino;
using Rhino.Render;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace bella_rhino
{
    /// <summary>
    /// Derives from the engine's observer base so the engine can call the overrides below;
    /// IDisposable lets the owner end delivery through Dispose.
    /// </summary>
    internal class EngineObserver : bella.EngineObserver, IDisposable
    {
        /// <summary>
        /// Render context holding the target RenderWindow and the inViewport flag, both read on
        /// every image callback.
        /// </summary>
        public RenderCtx Ctx { get; set; }

        /// <summary>
        /// Guards Ctx resizing, the _locked flag, the progress fields and the whole image draw.
        /// </summary>
        object _sync = new object();
        bool _disposed = false;
        /// <summary>
        /// Set by ShutDown or Dispose; once true, status, progress and image callbacks return at
        /// once.
        /// </summary>
        bool _shutDown = false;
        /// <summary>
        /// While true, onImage drops incoming images, so Lock and Unlock bracket work that must not
        /// race with a draw.
        /// </summary>
        bool _locked = false;
        /// <summary>
        /// Result of the last drawImage call; ImageUpdated is raised only when it is true.
        /// </summary>
        bool _hasImage = false;

        /// <summary>
        /// Last progress level and fraction reported by the engine; the fraction is kept clamped to
        /// the range 0 to 1.
        /// </summary>
        ulong _progressLevel = 0;
        double _progressValue = 0.0;

        /// <summary>
        /// May be null, in which case onImage passes a gamma of 1.
        /// </summary>
        IGammaSource _gammaSource = null;

        /// <summary>
        /// Float RGBA buffer for beauty passes, kept across calls and reallocated only when the
        /// window pixel count changes, so repeated frames of one size reuse it.
        /// </summary>
        float[] _scratchRGBA = null;

        /// <summary>
        /// Only stores its arguments; callbacks work with whatever Ctx holds when they fire, and
        /// SetCtx can replace it later.
        /// </summary>
        public EngineObserver(RenderCtx ctx, IGammaSource gammaSource)
        {
            Ctx = ctx;
            _gammaSource = gammaSource;
        }

        /// <summary>
        /// Sets both flags under a lock on the instance itself, so every later callback returns
        /// early before the base class is disposed.
        /// </summary>
        public override void Dispose()
        {
            lock (this)
            {
                _disposed = true;
                _shutDown = true;
            }
            base.Dispose();
        }
        /// <summary>
        /// Ignored after Dispose, so a disposed observer keeps its last context.
        /// </summary>
        public void SetCtx(RenderCtx ctx)
        {
            if (_disposed) return;

            Ctx = ctx;
        }

        /// <summary>
        /// Resizes the context under _sync so the size cannot change while onImage is copying into
        /// the window.
        /// </summary>
        public void SetSize(int w, int h)
        {
            if (_disposed) return;

            lock (_sync)
            {
                // Reads, changes and stores Ctx back, so the new size reaches the property whether
                // RenderCtx is a value or a reference type.
                var ctx = Ctx;
                ctx.SetSize(w, h);
                Ctx = ctx;
            }
        }

        /// <summary>
        /// Pause and resume image delivery; both do nothing after Dispose.
        /// </summary>
        public void Lock()
        {
            if (_disposed) return;

            lock (_sync)
            {
                _locked = true;
            }
        }
        public void Unlock()
        {
            if (_disposed) return;

            lock (_sync)
            {
                _locked = false;
            }
        }
        /// <summary>
        /// Sets the flag without taking _sync; an image draw already running sees it at its next
        /// check, because drawImage reads the field by reference.
        /// </summary>
        public void ShutDown()
        {
            _shutDown = true;
        }

        /// <summary>
        /// Clamped fraction from the last onProgress call, shown on the window progress bar.
        /// </summary>
        public double ProgressValue => _progressValue;

        public event EventHandler<string> StatusChanged;
        /// <summary>
        /// Raises StatusChanged with the message and shows it in the window's progress display
        /// together with the current fraction.
        /// </summary>
        void onMessage(Progress progress)
        {
            if (_disposed) return;
            if (_shutDown) return;

            var msg = progress.toString();
            StatusChanged?.Invoke(this, msg);
            Ctx.window?.SetProgress(msg, bella.Util.Clamp((float)ProgressValue, 0f, 1f));
        }
        void onMessage(string msg)
        {
            if (_disposed) return;
            if (_shutDown) return;

            StatusChanged?.Invoke(this, msg);
            Ctx.window?.SetProgress(msg, bella.Util.Clamp((float)ProgressValue, 0f, 1f));
        }

        /// <summary>
        /// Both start callbacks reset progress to zero, so a new render or pass does not show the
        /// previous fraction.
        /// </summary>
        public override void onStarting()
        {
            if (_disposed) return;
            if (_shutDown) return;

            _progressLevel = 0;
            _progressValue = 0d;
        }
        public override void onStarted(string pass)
        {
            if (_disposed) return;
            if (_shutDown) return;

            _progressLevel = 0;
            _progressValue = 0d;
        }
        public override void onStopping(string pass)
        {
            if (_disposed) return;
            if (_shutDown)
            {
            }
        }
        public override void onStopped(string pass)
        {
            if (_disposed) return;
            if (_shutDown)
            {
            }
        }
        public override void onStopped()
        {
            if (_disposed) return;
            if (_shutDown)
            {
            }
        }
        /// <summary>
        /// Status and error text take the same path to StatusChanged and the window, and errors are
        /// not shown any differently.
        /// </summary>
        public override void onStatus(string pass, string msg)
        {
            if (_disposed) return;
            if (_shutDown) return;

            onMessage(msg);
        }
        public override void onError(string pass, string msg)
        {
            if (_disposed) return;
            if (_shutDown) return;

            onMessage(msg);
        }
        /// <summary>
        /// Updates the level and fraction under _sync, then shows the progress text.
        /// </summary>
        public override void onProgress(string pass, Progress progress)
        {
            if (_disposed) return;
            if (_shutDown) return;

            lock (_sync)
            {
                _progressLevel = progress.level();
                // Clamps the engine's value, so a reported 1.2 is stored as 1.0 and a negative one
                // as 0.0.
                _progressValue = bella.Util.Clamp(progress.progress(), 0.0, 1.0);
                // progress.toString() returns a string, so the string overload runs here, and
                // StatusChanged handlers run while _sync is held.
                onMessage(progress.toString());
            }
        }
        public override void doEvents()
        {
            if (_disposed) return;
            if (_shutDown)
            {
            }
        }

        /// <summary>
        /// Copies srcWindow's bitmap into dstWindow's RGBA channel as floats from 0 to 1,
        /// resampling when the sizes differ; returns false if either window or the bitmap is
        /// missing.
        /// </summary>
        public static bool drawImage(RenderWindow srcWindow, RenderWindow dstWindow, float rhinoGamma)
        {
            if (srcWindow == null || dstWindow == null) return false;

            var srcBmp = srcWindow?.GetBitmap();
            if (srcBmp == null)
                return false;

            var decompressImg = false;

            // dstSize sets the size of the float buffer and of the region written to the
            // destination.
            var dstSize = dstWindow?.Size() ?? new Size();
            var dstR = new Rectangle(new Point(0, 0), dstSize);

            var imgSize = srcBmp.Size;
            var r = new Rectangle(new Point(0, 0), imgSize);
            if (r.IsEmpty)
                r.Size = imgSize;

            // Four floats per destination pixel; a 640 by 480 window gives 1,228,800 floats.
            var tmpBuff = new float[dstSize.Width * dstSize.Height * 4];
            unsafe
            {
                fixed (float* buf = tmpBuff)
                {
                    var scrPtr = buf;
                    var dstWidth = dstSize.Width;
                    var dstHeight = dstSize.Height;
                    var imgWidth = imgSize.Width;
                    var imgHeight = imgSize.Height;
                    var regLeft = r.Left;
                    var regTop = r.Top;
                    var regW = r.Width;
                    var regH = r.Height;
                    // With equal sizes, pixels are copied row by row and the pointer moves one
                    // row, imgWidth times 4 floats, after each row.
                    if (imgWidth == dstWidth && imgHeight == dstHeight)
                    {
                        for (uint h = 0; h < imgHeight; ++h)
                        {
                            for (uint w = 0; w < imgWidth; ++w)
                            {
                                var color = srcBmp.GetPixel((int)w, (int)h);
                                *(scrPtr + (w * 4) + (0)) = (float)color.R / 255f;
                                *(scrPtr + (w * 4) + (1)) = (float)color.G / 255f;
                                *(scrPtr + (w * 4) + (2)) = (float)color.B / 255f;
                                *(scrPtr + (w * 4) + (3)) = (float)color.A / 255f;
                            }
                            scrPtr += imgWidth * 4;
                        }
                    }
                    else
                    {
                        // With decompressImg false, the source rectangle is the whole bitmap.
                        var rL = decompressImg ? regLeft : 0;
                        var rT = decompressImg ? regTop : 0;
                        var rW = decompressImg ? regW : imgWidth;
                        var rH = decompressImg ? regH : imgHeight;
                        for (int h = 0; h < dstHeight; ++h)
                        {
                            for (int w = 0; w < dstWidth; ++w)
                            {
                                // Dividing by width minus 0.5 keeps u below 1 for every column;
                                // with dstWidth 4 and w 3, u is 3/3.5, about 0.857, and for a 10
                                // pixel wide source xx is 8, always inside the image.
                                var u = (double)w / (dstWidth - 0.5);
                                var v = (double)h / (dstHeight - 0.5);

                                var xx = (int)(rL + (rW * u));
                                var yy = (int)(rT + (rH * v));

                                // x works out equal to w for every w in range, because w times
                                // dstWidth over (dstWidth minus 0.5) stays below w plus 1; with
                                // dstWidth 4 and w 3 it is 3.43, truncated to 3.
                                var x = (int)(dstWidth * u);
                                var y = (int)(dstHeight * v);

                                var rgbaId = ((yy * imgWidth) + xx) * 4;
                                var pixId = ((y * dstWidth) + x) * 4;

                                var color = srcBmp.GetPixel(xx, yy);
                                scrPtr[pixId + 0] = (float)color.R / 255f;
                                scrPtr[pixId + 1] = (float)color.G / 255f;
                                scrPtr[pixId + 2] = (float)color.B / 255f;
                                scrPtr[pixId + 3] = (float)color.A / 255f;
                            }
                        }
                    }

                    // The buffer stays pinned by the fixed block while the channel copies it, and
                    // the channel is disposed before Invalidate asks for a redraw.
                    using (var drawChannel = dstWindow?.OpenChannel(RenderWindow.StandardChannels.RGBA))
                    {
                        drawChannel?.SetValues(dstR, dstSize, new PixelBuffer(new IntPtr(buf)));
                    }
                    
                    dstWindow?.Invalidate();

                    return true;
                }
            }
        }
        /// <summary>
        /// Converts one engine pass into a Rhino window channel: beauty passes become RGBA, normal
        /// and albedo become three-float channels, and material, object, z and alpha passes become
        /// one float per pixel. Returns false when the input is missing or the pass cannot be
        /// classified or lacks its buffer.
        /// </summary>
        static unsafe bool drawImage(ref bool shutDown, string pass, bella.Image image, RenderWindow window, bool inViewport, ref float[] scratchRGBA, float rhinoGamma)
        {
            if (string.IsNullOrEmpty(pass) || image == null || window == null)
                return false;

            // Pass names are matched by case-insensitive substring, so any name containing
            // "normalPass" counts as a normal pass.
            var isBeautyPass = pass.ContainsNoCase("beautyPass");
            var isNormalOrAlbedoPass = pass.ContainsNoCase("normalPass") || pass.ContainsNoCase("albedoPass");
            var isMaterialPass = pass.ContainsNoCase("materialPass") || pass.ContainsNoCase("objectPass") || pass.ContainsNoCase("zPass") || pass.ContainsNoCase("alphaPass");

            // Unrecognised names are classed by which buffer exists: 8-bit RGBA means beauty,
            // float RGB means the three-float path. In that last case the data is copied but, as
            // the name matches no channel below, only Invalidate is called.
            if (!isBeautyPass && !isNormalOrAlbedoPass && !isMaterialPass)
            {
                if (image.rgba8() != IntPtr.Zero)
                    isBeautyPass = true;
                else if (image.rgbf() != IntPtr.Zero)
                    isNormalOrAlbedoPass = true;
                else
                    return false;
            }

            if (isBeautyPass && (image.rgba8() == IntPtr.Zero))
                return false;
            if ((isNormalOrAlbedoPass || isMaterialPass) && (image.rgbf() == IntPtr.Zero))
                return false;

            var winSize = window?.Size() ?? new Size();
            var winR = new Rectangle(new Point(0, 0), winSize);

            // Width and height are raised to at least 10 before indexing, and an empty region
            // falls back to the full image.
            var imgW = Math.Max(10UL, image.width());
            var imgH = Math.Max(10UL, image.height());
            var imgSize = new Size((int)imgW, (int)imgH);
            var r = (Rectangle)image.region();
            if (r.IsEmpty)
                r.Size = imgSize;

            var winW = winSize.Width;
            var winH = winSize.Height;
            var imgWidth = imgSize.Width;
            var imgHeight = imgSize.Height;
            var regLeft = r.Left;
            var regTop = r.Top;
            var regW = r.Width;
            var regH = r.Height;
            // Copied into a local so the forEach helper below does not capture the parameter
            // itself.
            var inViewport_ = inViewport;
            // Visits every window pixel and passes the helper the source and destination offsets
            // for the given channel counts; in the viewport the sampled source is the image
            // region, otherwise the whole image.
            void forEach(int srcChannels, int dstChannels, Action<int, int> a)
            {
                var rL = inViewport_ ? regLeft : 0;
                var rT = inViewport_ ? regTop : 0;
                var rW = inViewport_ ? regW : imgWidth;
                var rH = inViewport_ ? regH : imgHeight;
                for (int h = 0; h < winH; ++h)
                {
                    for (int w = 0; w < winW; ++w)
                    {
                        // Same mapping as in the public drawImage: x equals w and y equals h,
                        // while xx and yy stay below rL plus rW and rT plus rH.
                        var u = (double)w / (winW - 0.5);
                        var v = (double)h / (winH - 0.5);

                        var xx = (int)(rL + (rW * u));
                        var yy = (int)(rT + (rH * v));

                        var x = (int)(winW * u);
                        var y = (int)(winH * v);

                        var rgbaId = ((yy * imgWidth) + xx) * srcChannels;
                        var pixId = ((y * winW) + x) * dstChannels;

                        a(rgbaId, pixId);
                    }
                }
            };
            // Runs the action once per window pixel with no index math; used when image and window
            // sizes match, with the pointers advanced inside the action.
            void forEachNS(Action a)
            {
                for (int h = 0; h < winH; ++h)
                {
                    for (int w = 0; w < winW; ++w)
                    {
                        a();
                    }
                }
            }

            if (isBeautyPass)
            {
                // Reuses the shared scratch buffer unless the window pixel count has changed.
                if (scratchRGBA == null || (scratchRGBA.Length != (winSize.Width * winSize.Height * 4)))
                    scratchRGBA = new float[(winSize.Width * winSize.Height * 4)];

                fixed (float* buf = scratchRGBA)
                {
                    var s = (byte*)(void*)image.rgba8();
                    var d = buf;
                    // The same-size path assumes the source rows are tightly packed at 4 bytes per
                    // pixel, in the same order as the window.
                    if (imgWidth == winW && imgHeight == winH)
                    {
                        forEachNS(() =>
                        {
                            *d++ = *s++ / 255f;
                            *d++ = *s++ / 255f;
                            *d++ = *s++ / 255f;
                            *d++ = *s++ / 255f;

                            // Inside the viewport alpha is forced to 1, so the render shows as
                            // opaque whatever alpha the engine wrote.
                            if (inViewport) *(d - 1) = 1f;
                        });
                    }
                    else
                    {
                        forEach(4, 4, (rgbaId, pixId) =>
                        {
                            *(d + pixId + 0) = *(s + rgbaId + 0) / 255f;
                            *(d + pixId + 1) = *(s + rgbaId + 1) / 255f;
                            *(d + pixId + 2) = *(s + rgbaId + 2) / 255f;
                            *(d + pixId + 3) = *(s + rgbaId + 3) / 255f;

                            if (inViewport) *(d + pixId + 3) = 1f;
                        });
                    }

                    // shutDown is a ref to the observer's field, so a ShutDown call during the
                    // copy stops both the upload and the redraw.
                    if (!shutDown)
                    {
                        using (var drawChannel = window?.OpenChannel(RenderWindow.StandardChannels.RGBA))
                        {
                            drawChannel?.SetValues(winR, winSize, new PixelBuffer(new IntPtr(buf)));
                        }
                    }
                    if (!shutDown)
                        window?.Invalidate();
                }
            }
            else if (isNormalOrAlbedoPass)
            {
                // A new three-float buffer each call, unlike the shared beauty scratch buffer.
                float[] buff3 = new float[(winSize.Width * winSize.Height * 3)];

                fixed (float* buf = buff3)
                {
                    var s = (float*)(void*)image.rgbf();
                    var d = buf;
                    if (imgWidth == winW && imgHeight == winH)
                    {
                        forEachNS(() =>
                        {
                            *d++ = *s++;
                            *d++ = *s++;
                            *d++ = *s++;
                        });
                    }
                    else
                    {
                        forEach(3, 3, (rgbaId, pixId) =>
                        {
                            *(d + pixId + 0) = *(s + rgbaId + 0);
                            *(d + pixId + 1) = *(s + rgbaId + 1);
                            *(d + pixId + 2) = *(s + rgbaId + 2);
                        });
                    }

                    // The channel is picked by pass name; the same buffer goes to the normal XYZ
                    // or the albedo RGB channels.
                    if (pass.ContainsNoCase("normalPass"))
                    {
                        if (!shutDown)
                        {
                            using (var drawChannel = window?.OpenChannel(RenderWindow.StandardChannels.NormalX | RenderWindow.StandardChannels.NormalY | RenderWindow.StandardChannels.NormalZ))
                            {
                                drawChannel?.SetValues(winR, winSize, new PixelBuffer(new IntPtr(buf)));
                            }
                        }
                    }
                    else if (pass.ContainsNoCase("albedoPass"))
                    {
                        if (!shutDown)
                        {
                            using (var drawChannel = window?.OpenChannel(RenderWindow.StandardChannels.AlbedoRed | RenderWindow.StandardChannels.AlbedoGreen | RenderWindow.StandardChannels.AlbedoBlue))
                            {
                                drawChannel?.SetValues(winR, winSize, new PixelBuffer(new IntPtr(buf)));
                            }
                        }
                    }
                    if (!shutDown)
                        window?.Invalidate();
                }
            }
            else if (isMaterialPass)
            {
                // One float per window pixel, holding only the first of the three source
                // components.
                float[] buff3 = new float[(winSize.Width * winSize.Height)];

                // Depth values are multiplied by 1,000,000 before reaching the distance channel;
                // the ID and alpha passes keep a factor of 1.
                var mod = pass.ContainsNoCase("zPass") ? 1000000f : 1f;

                fixed (float* buf = buff3)
                {
                    var s = (float*)(void*)image.rgbf();
                    var d = buf;
                    if (imgWidth == winW && imgHeight == winH)
                    {
                        forEachNS(() =>
                        {
                            *d++ = *s++ * mod;
                            // Skips the second and third float so s stays on the next pixel's
                            // first component.
                            ++s;
                            ++s;
                        });
                    }
                    else
                    {
                        // Source stride 3, destination stride 1: rgbaId steps in three-float
                        // pixels, pixId in single floats.
                        forEach(3, 1, (rgbaId, pixId) =>
                        {
                            *(d + pixId + 0) = *(s + rgbaId + 0) * mod;
                        });
                    }

                    // Each single-float pass goes to its own channel: material IDs, object IDs,
                    // distance from camera or alpha.
                    if (pass.ContainsNoCase("materialPass"))
                    {
                        if (!shutDown)
                        {
                            using (var drawChannel = window?.OpenChannel(RenderWindow.StandardChannels.MaterialIds))
                            {
                                drawChannel?.SetValues(winR, winSize, new PixelBuffer(new IntPtr(buf)));
                            }
                        }
                    }
                    else if (pass.ContainsNoCase("objectPass"))
                    {
                        if (!shutDown)
                        {
                            using (var drawChannel = window?.OpenChannel(RenderWindow.StandardChannels.ObjectIds))
                            {
                                drawChannel?.SetValues(winR, winSize, new PixelBuffer(new IntPtr(buf)));
                            }
                        }
                    }
                    else if (pass.ContainsNoCase("zPass"))
                    {
                        if (!shutDown)
                        {
                            using (var drawChannel = window?.OpenChannel(RenderWindow.StandardChannels.DistanceFromCamera))
                            {
                                drawChannel?.SetValues(winR, winSize, new PixelBuffer(new IntPtr(buf)));
                            }
                        }
                    }
                    else if (pass.ContainsNoCase("alphaPass"))
                    {
                        if (!shutDown)
                        {
                            using (var drawChannel = window?.OpenChannel(RenderWindow.StandardChannels.Alpha))
                            {
                                drawChannel?.SetValues(winR, winSize, new PixelBuffer(new IntPtr(buf)));
                            }
                        }
                    }
                    if (!shutDown)
                        window?.Invalidate();
                }
            }
            return true;
        }

        public event EventHandler ImageUpdated;
        /// <summary>
        /// Draws each delivered image into Ctx.window under _sync and raises ImageUpdated after a
        /// successful draw.
        /// </summary>
        public override void onImage(string pass, bella.Image image)
        {
            if (_disposed) return;
            if (_shutDown) return;

            lock (_sync)
            {
                // Images arriving between Lock and Unlock are dropped, not queued.
                if (_locked) return;

                if (Ctx.window == null)
                {
                    bella.bella.logError("render window is null.");
                    return;
                }

                try
                {
                    // If drawImage throws, the assignment is skipped and _hasImage keeps its
                    // previous value, which then decides whether ImageUpdated fires below.
                    _hasImage = drawImage(ref _shutDown, pass, image, Ctx.window, Ctx.inViewport, ref _scratchRGBA, _gammaSource?.CurrentGamma() ?? 1f);
                }
                catch (Exception e)
                {
                    bella.bella.logError($"Failed to draw image: {e}");
                }

                // Handler exceptions are logged and never reach the engine's callback thread.
                try
                {
                    if (_hasImage)
                        ImageUpdated?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception e)
                {
                    bella.bella.logError($"Failed to update image: {e}");
                }
            }
        }
    }
}
