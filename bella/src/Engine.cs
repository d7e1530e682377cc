using System;
using System.Runtime.InteropServices;

namespace bella {

/// <summary>
/// The render engine: owns a scene, renders it on its own thread and reports to the subscribed
/// observers. Licence queries are static.
/// </summary>
public class Engine : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal Engine(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(Engine obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~Engine() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        // Deleting the native engine stops a running render first.
        if (swigCMemOwn) {
          swigCMemOwn = false;
          PInvoke.delete_Engine(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  public Engine() : this(PInvoke.new_Engine(), true) {
  }

  /// <summary>The engine's own scene; every call returns a view of the same scene.</summary>
  public Scene scene() {
    return new Scene(PInvoke.Engine_scene(swigCPtr), true);
  }

  /// <summary>Starts rendering the scene; false (and failed() true) when the scene cannot be rendered.</summary>
  public bool start() {
    return PInvoke.Engine_start(swigCPtr);
  }

  /// <summary>Stops a render; with wait true it returns once the render thread has ended.</summary>
  public bool stop(bool wait) {
    return PInvoke.Engine_stop__SWIG_0(swigCPtr, wait);
  }

  public bool stop() {
    return PInvoke.Engine_stop__SWIG_1(swigCPtr);
  }

  /// <summary>Stops a render without delivering a final image.</summary>
  public void abort(bool wait) {
    PInvoke.Engine_abort(swigCPtr, wait);
  }

  public bool pause() {
    return PInvoke.Engine_pause(swigCPtr);
  }

  public bool resume() {
    return PInvoke.Engine_resume(swigCPtr);
  }

  public bool rendering() {
    return PInvoke.Engine_rendering(swigCPtr);
  }

  public bool paused() {
    return PInvoke.Engine_paused(swigCPtr);
  }

  public bool stopped() {
    return PInvoke.Engine_stopped(swigCPtr);
  }

  public bool failed() {
    return PInvoke.Engine_failed(swigCPtr);
  }

  public void enableInteractiveMode() {
    PInvoke.Engine_enableInteractiveMode(swigCPtr);
  }

  public void disableInteractiveMode() {
    PInvoke.Engine_disableInteractiveMode(swigCPtr);
  }

  /// <summary>Converts the 8-bit images from linear to the display colour space.</summary>
  public void enableDisplayTransform() {
    PInvoke.Engine_enableDisplayTransform(swigCPtr);
  }

  public void disableDisplayTransform() {
    PInvoke.Engine_disableDisplayTransform(swigCPtr);
  }

  public void subscribe(EngineObserver observer) {
    PInvoke.Engine_subscribe(swigCPtr, EngineObserver.getCPtr(observer));
  }

  public void unsubscribe(EngineObserver observer) {
    PInvoke.Engine_unsubscribe(swigCPtr, EngineObserver.getCPtr(observer));
  }

  public void unsubscribeAll() {
    PInvoke.Engine_unsubscribeAll(swigCPtr);
  }

  public static bool isLicensed() {
    return PInvoke.Engine_isLicensed();
  }

  /// <summary>The licence the engine found.</summary>
  public static LicenseInfo licenseInfo() {
    return new LicenseInfo(PInvoke.Engine_licenseInfo__SWIG_0(), true);
  }

  /// <summary>Checks a licence text without installing it.</summary>
  public static LicenseInfo licenseInfo(string text) {
    return new LicenseInfo(PInvoke.Engine_licenseInfo__SWIG_1(new PInvoke.Utf8(text).handleRef), true);
  }

  /// <summary>Prepares the meshes of the given nodes for rendering; returns how many were prepared.</summary>
  public static ulong optimizeMeshes(NodeVector nodes) {
    return PInvoke.Engine_optimizeMeshes(NodeVector.getCPtr(nodes));
  }
}

}
