using System;
using System.Runtime.InteropServices;

namespace bella {

/// <summary>
/// Wraps a native progress object; when a subclass overrides onProgress, native progress reports
/// are routed to that override.
/// </summary>
public class SceneProgress : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;
  private SwigDelegateSceneProgress_0 swigDelegate0;

  /// <summary>
  /// When cMemoryOwn is true, Dispose deletes the native object; otherwise it only drops the
  /// handle.
  /// </summary>
  internal SceneProgress(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(SceneProgress obj) {
    if (obj != null)
      return obj.swigCPtr;
    return new HandleRef(null, IntPtr.Zero);
  }

  ~SceneProgress() {
    Dispose();
  }

  /// <summary>
  /// Zeroing the handle under the lock makes a second Dispose, including the finalizer's call, do
  /// nothing.
  /// </summary>
  public virtual void Dispose() {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          PInvoke.delete_SceneProgress(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  public virtual void onProgress(string status, double progress) {
    // When a subclass overrides this, the base call uses the explicit native entry point;
    // otherwise it uses the ordinary one.
    if (SwigDerivedClassHasMethod("onProgress", swigMethodTypes0)) PInvoke.SceneProgress_onProgressSwigExplicitSceneProgress(swigCPtr, new PInvoke.Utf8(status).handleRef, progress); else PInvoke.SceneProgress_onProgress(swigCPtr, new PInvoke.Utf8(status).handleRef, progress);
  }

  public SceneProgress() : this(PInvoke.new_SceneProgress(), true) {
    SwigDirectorConnect();
  }

  private void SwigDirectorConnect() {
    // The delegate is kept in a field so it stays reachable while native code may call it.
    if (SwigDerivedClassHasMethod("onProgress", swigMethodTypes0))
      swigDelegate0 = new SwigDelegateSceneProgress_0(SwigDirectoronProgress);
    PInvoke.SceneProgress_director_connect(swigCPtr, swigDelegate0);
  }

  private bool SwigDerivedClassHasMethod(string methodName, Type[] methodTypes) {
    System.Reflection.MethodInfo methodInfo = this.GetType().GetMethod(methodName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, methodTypes, null);
    // GetMethod returns the most-derived declaration, so this is false unless a subclass declares
    // the method.
    bool hasDerivedMethod = methodInfo.DeclaringType.IsSubclassOf(typeof(SceneProgress));
    return hasDerivedMethod;
  }

  /// <summary>
  /// Native code calls this with a UTF-8 string pointer, which is converted before the virtual
  /// call.
  /// </summary>
  private void SwigDirectoronProgress(global::System.IntPtr status, double progress) {
    onProgress(PInvoke.Utf8.FromNative(status), progress);
  }

  private static Type[] swigMethodTypes0 = new Type[] { typeof(string), typeof(double) };
  public delegate void SwigDelegateSceneProgress_0(global::System.IntPtr status, double progress);
}

}
