using System;
using System.Runtime.InteropServices;

namespace bella {

/// <summary>The progress of an engine pass, as EngineObserver.onProgress receives it.</summary>
public class Progress : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal Progress(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(Progress obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~Progress() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          PInvoke.delete_Progress(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  /// <summary>The refinement level (sample count) reached so far.</summary>
  public ulong level() {
    return PInvoke.Progress_level(swigCPtr);
  }

  /// <summary>The fraction done, 0 to 1.</summary>
  public double progress() {
    return PInvoke.Progress_progress(swigCPtr);
  }

  public string toString() {
    return PInvoke.Utf8.FromNative(PInvoke.Progress_toString(swigCPtr));
  }
}

}
