/*
 * Makes Eto images for bella node types and scene icon ids by rendering SVGs through the bella
 * library, and converts between System.Drawing and Eto bitmaps by round-tripping PNG data through
 * a memory stream. GetImageForID and GetImageForNode first check the bitmap cache, then the SVG
 * cache, then render. They store the SVG, convert it, and store the bitmap. Failures fall back to
 * the "missing" or "node" icon or to a blank square from GetNullImage. All caches are static
 * dictionaries keyed by id and pixel size and shared by every caller.
 */
using Eto.Drawing;
using Rhino;
using System;
using System.Collections.Generic;
using System.Linq;

namespace bella_rhino {
  internal static class Images {

    private const int s_nodeImageSize = 32;

    /// <summary>
    /// Blank ids and sizes below 1 always miss, and SetCachedImage never stores them, so such
    /// lookups are never cached.
    /// </summary>
    private static bool GetCachedImage(string id, int size, out Image img) {
      img = null!;
      if (string.IsNullOrWhiteSpace(id)) return false;
      if (size < 1) return false;
      if (!_imagesByID.ContainsKey(id)) return false;
      if (!_imagesByID[id].ContainsKey(size)) return false;
      img = _imagesByID[id][size];
      return true;
    }

    /// <summary>
    /// Creates the inner per-size dictionary on first use and returns the image so callers can
    /// cache and return in one expression; a blank id or size below 1 passes the image through
    /// unstored.
    /// </summary>
    private static Image SetCachedImage(string id, int size, Image img) {
      if (string.IsNullOrWhiteSpace(id) || size < 1) return img;
      if (!_imagesByID.ContainsKey(id)) _imagesByID[id] = new();
      _imagesByID[id][size] = img;
      return img;
    }

    /// <summary>
    /// Same lookup rules as GetCachedImage, for the rendered SVG kept alongside each bitmap.
    /// </summary>
    private static bool GetCachedSvg(string id, int size, out bella.Svg svg) {
      svg = null!;
      if (string.IsNullOrWhiteSpace(id)) return false;
      if (size < 1) return false;
      if (!_svgsByID.ContainsKey(id)) return false;
      if (!_svgsByID[id].ContainsKey(size)) return false;
      svg = _svgsByID[id][size];
      return true;
    }

    private static bella.Svg SetCachedSvg(string id, int size, bella.Svg svg) {
      if (string.IsNullOrWhiteSpace(id) || size < 1) return svg;
      if (!_svgsByID.ContainsKey(id)) _svgsByID[id] = new();
      _svgsByID[id][size] = svg;
      return svg;
    }

    /// <summary>
    /// Falls back to a blank 32-pixel image scaled to the requested size when the "b512" resource
    /// can't be loaded; returns null if no icon handle is obtained or anything throws, which is
    /// logged.
    /// </summary>
    public static System.Drawing.Icon? BellaPageIcon(System.Drawing.Size sizeInPixels) {
      try {
        if (!util.GetResBitmap("b512", sizeInPixels, out var bmp, "missing")) bmp = ToSystem(GetNullImage(s_nodeImageSize), sizeInPixels);
        var hicon = bmp?.GetHicon();
        if (!(hicon is null || hicon == System.IntPtr.Zero)) {
          return System.Drawing.Icon.FromHandle(bmp!.GetHicon());
        }
      } catch (Exception e) {
        bella.bella.logError($"{e}");
      }
      return null;
    }

    /// <summary>
    /// Rescales only when a size is given and differs, e.g. a 64x64 image with size 32x32 yields a
    /// new 32x32 bitmap, while a matching size returns the decoded bitmap as is.
    /// </summary>
    public static Eto.Drawing.Bitmap? ToEto(this System.Drawing.Image img, System.Drawing.Size? size = null) {
      if (img is null) return null;
      try {
        using (var ms = new System.IO.MemoryStream()) {
          img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
          ms.Seek(0, System.IO.SeekOrigin.Begin);
          var bitmap = new Eto.Drawing.Bitmap(ms);
          var result = (size is not null && new System.Drawing.Size(bitmap.Size.Width, bitmap.Size.Height) != size.Value) ? new Eto.Drawing.Bitmap(bitmap, size.Value.Width, size.Value.Height) : bitmap;
          return result;
        }
      } catch (Exception e) {
        bella.bella.logError($"{e}");
      }
      return null;
    }

    /// <summary>
    /// Unlike ToEto, any given size always produces a resized copy, even when it already matches.
    /// </summary>
    public static System.Drawing.Bitmap? ToSystem(this Eto.Drawing.Image img, System.Drawing.Size? size = null) {
      if (img is null) return null;
      try {
        using (var ms = new System.IO.MemoryStream()) {
          using (var bitmap = new Eto.Drawing.Bitmap(img)) {
            bitmap.Save(ms, Eto.Drawing.ImageFormat.Png);
            ms.Seek(0, System.IO.SeekOrigin.Begin);
            var result = new System.Drawing.Bitmap(ms);
            return size is null ? result : new System.Drawing.Bitmap(result, size.Value);
          }
        }
      } catch (Exception e) {
        bella.bella.logError($"{e}");
      }
      return null;
    }

    public static System.Drawing.Bitmap? ToSystem(this bella.Svg svg, System.Drawing.Size? size = null) => svg?.ToBitmap(size);

    /// <summary>
    /// Converts at the bitmap's natural size; yields null if the SVG is null or produces no bitmap.
    /// </summary>
    public static Eto.Drawing.Image? ToEto(this bella.Svg svg, System.Drawing.Size? size = null) =>
      svg is null ? null : svg.ToBitmap(size) is System.Drawing.Bitmap bmp ? ToEto(bmp, null) : null;

    /// <summary>
    /// Renders raw SVG text into a square of at least 10 pixels, uncached; returns null when
    /// rendering fails.
    /// </summary>
    public static Image GetImageFromSvg(string text, int size = s_nodeImageSize) {
      size = Math.Max(10, size);
      var svg = new bella.Svg();
      if (!svg.render(size, size, text, 0u, util.NeedBgrSvgs())) return null!;
      return svg.ToEto();
    }

    /// <summary>
    /// Size is clamped before caching, so requests for 4 and 10 share one entry. An unknown id
    /// becomes the fallback, and an unknown fallback becomes "missing", e.g. "foo" with fallback
    /// "bar", both absent, resolves to "missing".
    /// </summary>
    public static Image GetImageForID(string? id, int size = s_nodeImageSize, string fallback = "missing") {
      id ??= string.Empty;
      size = Math.Max(10, size);
      if (!s_sceneSvgNames.Contains(id)) id = fallback;
      if (!s_sceneSvgNames.Contains(id)) id = "missing";
      if (GetCachedImage(id, size, out var cached)) return cached;
      // A cached SVG is reused when only the bitmap is absent, so it is not rendered again.
      if (!GetCachedSvg(id, size, out var svg)) svg = bella.Scene.renderSvg(id, size, size, 0u, util.NeedBgrSvgs());
      if (svg?.ok() ?? false) {
        SetCachedSvg(id, size, svg);
        var bitmap = svg.ToEto() as Eto.Drawing.Bitmap;
        if (bitmap?.Width > 0 && bitmap?.Height > 0)
          return SetCachedImage(id, size, bitmap);
        else
          return GetImageFromSvg("missing", size);
      }
      // The render failed or the SVG reported not ok.
      return GetNullImage(size);
    }

    /// <summary>
    /// A transparent 32-bit RGBA square per size, shared by all callers. Size is not clamped here.
    /// </summary>
    public static Image GetNullImage(int size = s_nodeImageSize) {
      if (!s_nullImages.ContainsKey(size)) {
        s_nullImages[size] = new Eto.Drawing.Bitmap(size, size, Eto.Drawing.PixelFormat.Format32bppRgba);
      }
      return s_nullImages[size];
    }

    /// <summary>
    /// Caches are keyed by node type, so every node of one type shares one image per size, and the
    /// first node rendered decides it.
    /// </summary>
    public static Image GetImageForNode(bella.Node node, int size = s_nodeImageSize) {
      size = Math.Max(10, size);
      if (node is null || bella.bella.isNull(node)) return GetNullImage(size);
      var id = node.type();
      if (GetCachedImage(id, size, out var cached)) return cached;
      if (!GetCachedSvg(id, size, out var svg)) svg = node.renderSvg(size, size, 0u, util.NeedBgrSvgs());
      if (svg?.ok() ?? false) {
        SetCachedSvg(id, size, svg);
        var bitmap = svg.ToEto() as Eto.Drawing.Bitmap;
        if (bitmap?.Width > 0 && bitmap?.Height > 0)
          return SetCachedImage(id, size, bitmap);
        else
          return GetImageForID("node", size, "missing");
      }
      return GetNullImage(size);
    }

    static Dictionary<string, Dictionary<int, Image>> _imagesByID = new();
    static Dictionary<string, Dictionary<int, bella.Svg>> _svgsByID = new();
    /// <summary>
    /// Read once when the class is first used; it decides which ids GetImageForID accepts.
    /// </summary>
    static HashSet<string> s_sceneSvgNames = bella.Scene.svgIconNames().ToHashSet();
    static Dictionary<int, Image> s_nullImages = new();
  }
}
