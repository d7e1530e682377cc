using System;
using System.Runtime.InteropServices;

namespace bella {

/// <summary>
/// An engine image, as EngineObserver.onImage receives it. The pixel pointers stay valid during
/// the callback only; a beauty image has 8-bit RGBA pixels, other passes have float RGB pixels.
/// </summary>
public class Image : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal Image(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(Image obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~Image() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          PInvoke.delete_Image(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  public ulong width() {
    return PInvoke.Image_width(swigCPtr);
  }

  public ulong height() {
    return PInvoke.Image_height(swigCPtr);
  }

  /// <summary>Width*height*4 bytes (R, G, B, A), or zero when the image has no 8-bit buffer.</summary>
  public IntPtr rgba8() {
    return PInvoke.Image_rgba8(swigCPtr);
  }

  /// <summary>Width*height*3 floats (R, G, B), or zero when the image has no float buffer.</summary>
  public IntPtr rgbf() {
    return PInvoke.Image_rgbf(swigCPtr);
  }

  /// <summary>The part of the image that was rendered; empty when it is the whole image.</summary>
  public Region region() {
    return PInvoke.Image_region(swigCPtr);
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct Region {
    public int x, y, w, h;

    public Region(int x, int y, int w, int h) { this.x = x; this.y = y; this.w = w; this.h = h; }

    public static explicit operator System.Drawing.Rectangle(Region r) {
      return new System.Drawing.Rectangle(r.x, r.y, r.w, r.h);
    }
  }
}

}
