using System;
using System.Runtime.InteropServices;

namespace bella {

/// <summary>
/// An SVG document rendered to an RGBA8 pixel buffer (wrapped read-only by proxies.Svg).
/// </summary>
public class Svg : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal Svg(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(Svg obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~Svg() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          bella.PInvoke.delete_Svg(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  public Svg() : this(bella.PInvoke.new_Svg(), true) {
  }

  /// <summary>Renders SVG text at width x height over the background colour bg (0xAARRGGBB), with red and blue swapped when bgr.</summary>
  public virtual bool render(int width, int height, string svg, uint bg, bool bgr) {
    return bella.PInvoke.Svg_render(swigCPtr, width, height, new PInvoke.Utf8(svg).handleRef, bg, bgr);
  }

  public virtual string svg() { return bella.PInvoke.Utf8.FromNative(bella.PInvoke.Svg_svg(swigCPtr)); }
  public virtual string status() { return bella.PInvoke.Utf8.FromNative(bella.PInvoke.Svg_status(swigCPtr)); }
  public virtual bool ok() { return bella.PInvoke.Svg_ok(swigCPtr); }
  public virtual int xres() { return bella.PInvoke.Svg_xres(swigCPtr); }
  public virtual int yres() { return bella.PInvoke.Svg_yres(swigCPtr); }
  public virtual uint bg() { return bella.PInvoke.Svg_bg(swigCPtr); }
  public virtual bool bgr() { return bella.PInvoke.Svg_bgr(swigCPtr); }

  /// <summary>The pixels, 4 bytes each, rows top to bottom.</summary>
  public virtual byte[] buf() { return bella.PInvoke.Svg_buf(swigCPtr); }

  /// <summary>The pixels as a bitmap, scaled to size when one is given.</summary>
  public virtual System.Drawing.Bitmap ToBitmap(System.Drawing.Size? size = null) {
    if (!ok()) return null;
    int w = xres(), h = yres();
    var bmp = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
    var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.WriteOnly, bmp.PixelFormat);
    byte[] px = buf();
    for (int y = 0; y < h; y++) Marshal.Copy(px, y * w * 4, data.Scan0 + y * data.Stride, w * 4);
    bmp.UnlockBits(data);
    if (size == null || size.Value == new System.Drawing.Size(w, h)) return bmp;
    var scaled = new System.Drawing.Bitmap(bmp, size.Value);
    bmp.Dispose();
    return scaled;
  }
}

}
