// Stand-in for the host's render frame buffer (Rhino.Render.RenderWindow, its channels, PixelBuffer): keeps one float
// array per channel (RGBA, depth, normals, albedo, ids, alpha ...) that the plug-in fills, and gives the image back as a
// bitmap or a PNG file.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;

namespace Rhino.Render
{
    /// <summary>A pointer to pixel data handed to a channel.</summary>
    public class PixelBuffer
    {
        public PixelBuffer(IntPtr buffer) { Buffer = buffer; }
        public IntPtr Buffer { get; }
    }

    public class RenderWindow : IDisposable
    {
        [Flags]
        public enum StandardChannels
        {
            None = 0,
            Red = 0x1, Green = 0x2, Blue = 0x4, Alpha = 0x8,
            RGBA = Red | Green | Blue | Alpha,
            RGB = Red | Green | Blue,
            DistanceFromCamera = 0x10,
            NormalX = 0x20, NormalY = 0x40, NormalZ = 0x80,
            NormalXYZ = NormalX | NormalY | NormalZ,
            LuminanceRed = 0x100, LuminanceGreen = 0x200, LuminanceBlue = 0x400,
            BackgroundLuminanceRed = 0x800, BackgroundLuminanceGreen = 0x1000, BackgroundLuminanceBlue = 0x2000,
            MaterialIds = 0x4000, ObjectIds = 0x8000, Wireframe = 0x10000,
            AlbedoRed = 0x20000, AlbedoGreen = 0x40000, AlbedoBlue = 0x80000,
            AlbedoRGB = AlbedoRed | AlbedoGreen | AlbedoBlue,
        }

        /// <summary>A stable id for a channel (or combination of channels).</summary>
        public static Guid ChannelId(StandardChannels channel) =>
            new Guid((int)channel, 0x52d3, 0x4c1a, 0x9e, 0x10, 0x6b, 0x3a, 0x2f, 0x71, 0x0c, 0x55);

        /// <summary>Floats per pixel of a channel opened for these flags.</summary>
        internal static int Components(StandardChannels c)
        {
            if ((c & StandardChannels.RGBA) == StandardChannels.RGBA) return 4;
            if ((c & StandardChannels.NormalXYZ) != 0) return 3;
            if ((c & StandardChannels.AlbedoRGB) != 0) return 3;
            return 1;
        }

        public class Channel : IDisposable
        {
            readonly RenderWindow _w;
            internal Channel(RenderWindow w, StandardChannels id) { _w = w; Id = id; Components = RenderWindow.Components(id); Data = new float[w._size.Width * w._size.Height * Components]; }
            public StandardChannels Id { get; }
            public int Components { get; }
            internal float[] Data;

            /// <summary>Copies the rectangle's pixels from a buffer of size bufferSize (rows of Components floats per pixel).</summary>
            public void SetValues(Rectangle rectangle, Size bufferSize, PixelBuffer buffer)
            {
                if (buffer == null || buffer.Buffer == IntPtr.Zero) return;
                lock (_w._sync)
                {
                    var size = _w._size;
                    int w = Math.Min(rectangle.Width, bufferSize.Width), h = Math.Min(rectangle.Height, bufferSize.Height);
                    var row = new float[Math.Max(0, w) * Components];
                    for (int y = 0; y < h; y++)
                    {
                        int dy = rectangle.Y + y;
                        Marshal.Copy(IntPtr.Add(buffer.Buffer, (y * bufferSize.Width) * Components * sizeof(float)), row, 0, row.Length);
                        if (dy < 0 || dy >= size.Height) continue;
                        for (int x = 0; x < w; x++)
                        {
                            int dx = rectangle.X + x;
                            if (dx < 0 || dx >= size.Width) continue;
                            Array.Copy(row, x * Components, Data, (dy * size.Width + dx) * Components, Components);
                        }
                    }
                }
            }

            public void Dispose() { }
        }

        readonly object _sync = new object();
        readonly Dictionary<StandardChannels, Channel> _channels = new Dictionary<StandardChannels, Channel>();
        StandardChannels _added = StandardChannels.RGBA;
        Size _size;

        internal RenderWindow(Size size)
        {
            _size = size;
            _channels[StandardChannels.RGBA] = new Channel(this, StandardChannels.RGBA);
            Last = this;
        }

        /// <summary>The render window created most recently (what the host shows); host side.</summary>
        public static RenderWindow Last { get; private set; }

        public static RenderWindow Create(Size size) => new RenderWindow(size);

        public Size Size() => _size;

        public void SetSize(Size size)
        {
            lock (_sync)
            {
                _size = size;
                foreach (var k in _channels.Keys.ToList()) _channels[k] = new Channel(this, k);
            }
        }

        public bool AddChannel(StandardChannels channel) { lock (_sync) _added |= channel; return true; }

        /// <summary>The channels added so far.</summary>
        public StandardChannels Channels => _added;

        /// <summary>A channel for these flags; null when one of them was never added.</summary>
        public Channel OpenChannel(StandardChannels id)
        {
            lock (_sync)
            {
                if ((id & _added) != id) return null;
                if (!_channels.TryGetValue(id, out var c)) _channels[id] = c = new Channel(this, id);
                return c;
            }
        }

        /// <summary>A copy of a channel's floats (host side); null when it was never opened.</summary>
        public float[] GetChannelValues(StandardChannels id)
        {
            lock (_sync) return _channels.TryGetValue(id, out var c) ? (float[])c.Data.Clone() : null;
        }

        public string ProgressText { get; private set; } = string.Empty;
        public float Progress { get; private set; }
        public int InvalidateCount { get; private set; }

        public void SetProgress(string text, float progress) { ProgressText = text; Progress = progress; }
        public void Invalidate() { InvalidateCount++; }

        /// <summary>The RGBA channel as a 32-bit bitmap.</summary>
        public Bitmap GetBitmap()
        {
            float[] d; Size s;
            lock (_sync) { d = (float[])_channels[StandardChannels.RGBA].Data.Clone(); s = _size; }
            if (s.Width <= 0 || s.Height <= 0) return null;
            var bmp = new Bitmap(s.Width, s.Height, PixelFormat.Format32bppArgb);
            var bits = new byte[s.Width * s.Height * 4];
            byte B(float f) => (byte)Math.Round(Math.Max(0f, Math.Min(1f, f)) * 255f);
            for (int i = 0; i < s.Width * s.Height; i++)
            {
                bits[i * 4 + 0] = B(d[i * 4 + 2]);
                bits[i * 4 + 1] = B(d[i * 4 + 1]);
                bits[i * 4 + 2] = B(d[i * 4 + 0]);
                bits[i * 4 + 3] = B(d[i * 4 + 3]);
            }
            var data = bmp.LockBits(new Rectangle(0, 0, s.Width, s.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < s.Height; y++)
                Marshal.Copy(bits, y * s.Width * 4, IntPtr.Add(data.Scan0, y * data.Stride), s.Width * 4);
            bmp.UnlockBits(data);
            return bmp;
        }

        /// <summary>Saves the RGBA channel as a PNG file (host side).</summary>
        public bool SaveImage(string fileName)
        {
            using (var bmp = GetBitmap())
            {
                if (bmp == null) return false;
                bmp.Save(fileName, ImageFormat.Png);
                return true;
            }
        }

        public void Dispose() { }
    }
}
