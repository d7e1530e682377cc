/*
 * Routes native engine callbacks to managed handler overrides. The public constructor creates the
 * native observer and then runs SwigDirectorConnect. For each handler, that method uses reflection
 * to test whether the runtime type declares an override, and gives a delegate only to those
 * handlers. When native code invokes a delegate, the private SwigDirector method turns the native
 * string pointers into managed strings with Utf8.FromNative and wraps the Progress or Image
 * pointers in non-owning wrappers. It then calls the virtual handler. Calling a handler from
 * managed code uses the same reflection test to choose between the explicit base entry point and
 * the ordinary one.
 */
using System;
using System.Runtime.InteropServices;

namespace bella {

/// <summary>
/// Engine callbacks. Subclass it, override the handlers wanted and pass it to Engine.subscribe;
/// only the overridden handlers are connected to the native object. The engine calls them on its
/// render thread.
/// </summary>
public class EngineObserver : IDisposable {
  /// <summary>
  /// The native observer pointer. HandleRef names this wrapper as its owner, so the wrapper stays
  /// alive for the length of each P/Invoke call. Dispose sets it to zero.
  /// </summary>
  private HandleRef swigCPtr;
  /// <summary>
  /// True when this wrapper must delete the native observer. It is cleared before the delete, so a
  /// second Dispose or the finalizer never deletes the object twice.
  /// </summary>
  protected bool swigCMemOwn;
  // The delegates stay referenced here while the native side holds them.
  private SwigDelegateEngineObserver_0 swigDelegate0;
  /// <summary>
  /// Each delegate field stays null unless the matching handler is overridden. Null slots go to the
  /// native connect call as they are.
  /// </summary>
  private SwigDelegateEngineObserver_1 swigDelegate1;
  private SwigDelegateEngineObserver_2 swigDelegate2;
  private SwigDelegateEngineObserver_3 swigDelegate3;
  private SwigDelegateEngineObserver_4 swigDelegate4;
  private SwigDelegateEngineObserver_5 swigDelegate5;
  private SwigDelegateEngineObserver_6 swigDelegate6;
  private SwigDelegateEngineObserver_7 swigDelegate7;
  private SwigDelegateEngineObserver_8 swigDelegate8;
  private SwigDelegateEngineObserver_9 swigDelegate9;

  /// <summary>
  /// Wraps an existing native pointer, and cMemoryOwn decides whether Dispose deletes it. This
  /// constructor does not run SwigDirectorConnect, so no handler of a wrapper made here is
  /// connected.
  /// </summary>
  internal EngineObserver(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  /// <summary>
  /// A null observer gives a zero handle, so subscribe(null) passes a null native pointer.
  /// </summary>
  internal static HandleRef getCPtr(EngineObserver obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// Runs Dispose when an undisposed wrapper is collected. The delegates that native code calls
  /// live in this wrapper's fields, so the wrapper has to stay referenced for as long as it is
  /// subscribed.
  /// </summary>
  ~EngineObserver() {
    Dispose();
  }

  /// <summary>
  /// The lock orders an explicit Dispose against the finalizer. After the first call the handle is
  /// zero, so later calls only repeat SuppressFinalize.
  /// </summary>
  public virtual void Dispose() {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          PInvoke.delete_EngineObserver(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  /// <summary>
  /// SwigDirectorConnect runs inside the base constructor, but GetType already returns the derived
  /// type, so the subclass's overrides are found at this point. It runs before the derived
  /// constructor body.
  /// </summary>
  public EngineObserver() : this(PInvoke.new_EngineObserver(), true) {
    SwigDirectorConnect();
  }

  // An override that calls base must reach the native base through the explicit entry point, not
  // back through the director into itself.
  public virtual void onStarting() {
    // Example: in a subclass that overrides onStarting, the test is true, and base.onStarting()
    // reaches the explicit native entry. On a plain EngineObserver the test is false, and the
    // ordinary entry is used.
    if (SwigDerivedClassHasMethod("onStarting", swigMethodTypes0)) PInvoke.EngineObserver_onStartingSwigExplicitEngineObserver(swigCPtr); else PInvoke.EngineObserver_onStarting(swigCPtr);
  }

  public virtual void onStarted(string pass) {
    // Each string argument becomes a new native UTF-8 buffer on every call, and onStatus and
    // onError convert two of them.
    if (SwigDerivedClassHasMethod("onStarted", swigMethodTypes1)) PInvoke.EngineObserver_onStartedSwigExplicitEngineObserver(swigCPtr, new PInvoke.Utf8(pass).handleRef); else PInvoke.EngineObserver_onStarted(swigCPtr, new PInvoke.Utf8(pass).handleRef);
  }

  public virtual void onStatus(string pass, string status) {
    if (SwigDerivedClassHasMethod("onStatus", swigMethodTypes2)) PInvoke.EngineObserver_onStatusSwigExplicitEngineObserver(swigCPtr, new PInvoke.Utf8(pass).handleRef, new PInvoke.Utf8(status).handleRef); else PInvoke.EngineObserver_onStatus(swigCPtr, new PInvoke.Utf8(pass).handleRef, new PInvoke.Utf8(status).handleRef);
  }

  public virtual void onProgress(string pass, Progress progress) {
    // A null progress reaches native code as a zero handle through Progress.getCPtr.
    if (SwigDerivedClassHasMethod("onProgress", swigMethodTypes3)) PInvoke.EngineObserver_onProgressSwigExplicitEngineObserver(swigCPtr, new PInvoke.Utf8(pass).handleRef, Progress.getCPtr(progress)); else PInvoke.EngineObserver_onProgress(swigCPtr, new PInvoke.Utf8(pass).handleRef, Progress.getCPtr(progress));
  }

  public virtual void onImage(string pass, Image image) {
    if (SwigDerivedClassHasMethod("onImage", swigMethodTypes4)) PInvoke.EngineObserver_onImageSwigExplicitEngineObserver(swigCPtr, new PInvoke.Utf8(pass).handleRef, Image.getCPtr(image)); else PInvoke.EngineObserver_onImage(swigCPtr, new PInvoke.Utf8(pass).handleRef, Image.getCPtr(image));
  }

  public virtual void onError(string pass, string msg) {
    if (SwigDerivedClassHasMethod("onError", swigMethodTypes5)) PInvoke.EngineObserver_onErrorSwigExplicitEngineObserver(swigCPtr, new PInvoke.Utf8(pass).handleRef, new PInvoke.Utf8(msg).handleRef); else PInvoke.EngineObserver_onError(swigCPtr, new PInvoke.Utf8(pass).handleRef, new PInvoke.Utf8(msg).handleRef);
  }

  public virtual void onStopping(string pass) {
    if (SwigDerivedClassHasMethod("onStopping", swigMethodTypes6)) PInvoke.EngineObserver_onStoppingSwigExplicitEngineObserver(swigCPtr, new PInvoke.Utf8(pass).handleRef); else PInvoke.EngineObserver_onStopping(swigCPtr, new PInvoke.Utf8(pass).handleRef);
  }

  public virtual void onStopped(string pass) {
    // The two onStopped overloads are told apart only by swigMethodTypes7 (string) and
    // swigMethodTypes8 (none). Overriding one of them does not connect the other.
    if (SwigDerivedClassHasMethod("onStopped", swigMethodTypes7)) PInvoke.EngineObserver_onStoppedSwigExplicitEngineObserver__SWIG_0(swigCPtr, new PInvoke.Utf8(pass).handleRef); else PInvoke.EngineObserver_onStopped__SWIG_0(swigCPtr, new PInvoke.Utf8(pass).handleRef);
  }

  public virtual void onStopped() {
    if (SwigDerivedClassHasMethod("onStopped", swigMethodTypes8)) PInvoke.EngineObserver_onStoppedSwigExplicitEngineObserver__SWIG_1(swigCPtr); else PInvoke.EngineObserver_onStopped__SWIG_1(swigCPtr);
  }

  /// <summary>Called by the engine between its steps, for work that must not wait for the next callback.</summary>
  public virtual void doEvents() {
    if (SwigDerivedClassHasMethod("doEvents", swigMethodTypes9)) PInvoke.EngineObserver_doEventsSwigExplicitEngineObserver(swigCPtr); else PInvoke.EngineObserver_doEvents(swigCPtr);
  }

  private void SwigDirectorConnect() {
    // Each test below uses the same name and type array as the matching handler's own dispatch
    // test, so a handler is connected exactly when its managed call would take the explicit path.
    if (SwigDerivedClassHasMethod("onStarting", swigMethodTypes0))
      swigDelegate0 = new SwigDelegateEngineObserver_0(SwigDirectoronStarting);
    if (SwigDerivedClassHasMethod("onStarted", swigMethodTypes1))
      swigDelegate1 = new SwigDelegateEngineObserver_1(SwigDirectoronStarted);
    if (SwigDerivedClassHasMethod("onStatus", swigMethodTypes2))
      swigDelegate2 = new SwigDelegateEngineObserver_2(SwigDirectoronStatus);
    if (SwigDerivedClassHasMethod("onProgress", swigMethodTypes3))
      swigDelegate3 = new SwigDelegateEngineObserver_3(SwigDirectoronProgress);
    if (SwigDerivedClassHasMethod("onImage", swigMethodTypes4))
      swigDelegate4 = new SwigDelegateEngineObserver_4(SwigDirectoronImage);
    if (SwigDerivedClassHasMethod("onError", swigMethodTypes5))
      swigDelegate5 = new SwigDelegateEngineObserver_5(SwigDirectoronError);
    if (SwigDerivedClassHasMethod("onStopping", swigMethodTypes6))
      swigDelegate6 = new SwigDelegateEngineObserver_6(SwigDirectoronStopping);
    if (SwigDerivedClassHasMethod("onStopped", swigMethodTypes7))
      swigDelegate7 = new SwigDelegateEngineObserver_7(SwigDirectoronStopped__SWIG_0);
    if (SwigDerivedClassHasMethod("onStopped", swigMethodTypes8))
      swigDelegate8 = new SwigDelegateEngineObserver_8(SwigDirectoronStopped__SWIG_1);
    if (SwigDerivedClassHasMethod("doEvents", swigMethodTypes9))
      swigDelegate9 = new SwigDelegateEngineObserver_9(SwigDirectordoEvents);
    // The order of the delegates is the parameter order of the native connect function.
    PInvoke.EngineObserver_director_connect(swigCPtr, swigDelegate0, swigDelegate1, swigDelegate2, swigDelegate3, swigDelegate4, swigDelegate5, swigDelegate6, swigDelegate7, swigDelegate8, swigDelegate9);
  }

  /// <summary>
  /// GetMethod with the exact parameter types returns the most derived instance method of that
  /// signature, public or non-public. When nothing overrides it, DeclaringType is EngineObserver
  /// itself, and IsSubclassOf returns false. Example: a class MyObs that overrides onImage(string,
  /// Image) gives DeclaringType MyObs, so the result is true. A method onImage(string) in MyObs has
  /// another signature and is not matched. The base type declares every handler, so methodInfo is
  /// not null here.
  /// </summary>
  private bool SwigDerivedClassHasMethod(string methodName, Type[] methodTypes) {
    System.Reflection.MethodInfo methodInfo = this.GetType().GetMethod(methodName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, methodTypes, null);
    bool hasDerivedMethod = methodInfo.DeclaringType.IsSubclassOf(typeof(EngineObserver));
    return hasDerivedMethod;
  }

  /// <summary>
  /// These director methods are what the native delegates invoke. Per the class summary they run on
  /// the engine's render thread.
  /// </summary>
  private void SwigDirectoronStarting() {
    onStarting();
  }

  private void SwigDirectoronStarted(global::System.IntPtr pass) {
    // Each native string pointer is copied into a managed string before the handler sees it.
    onStarted(PInvoke.Utf8.FromNative(pass));
  }

  private void SwigDirectoronStatus(global::System.IntPtr pass, global::System.IntPtr status) {
    onStatus(PInvoke.Utf8.FromNative(pass), PInvoke.Utf8.FromNative(status));
  }

  private void SwigDirectoronProgress(global::System.IntPtr pass, global::System.IntPtr progress) {
    // The Progress wrapper is built with cMemoryOwn false, so disposing or finalizing it never
    // deletes the native object.
    onProgress(PInvoke.Utf8.FromNative(pass), new Progress(progress, false));
  }

  private void SwigDirectoronImage(global::System.IntPtr pass, global::System.IntPtr image) {
    // The Image wrapper is non-owning in the same way as Progress.
    onImage(PInvoke.Utf8.FromNative(pass), new Image(image, false));
  }

  private void SwigDirectoronError(global::System.IntPtr pass, global::System.IntPtr msg) {
    onError(PInvoke.Utf8.FromNative(pass), PInvoke.Utf8.FromNative(msg));
  }

  private void SwigDirectoronStopping(global::System.IntPtr pass) {
    onStopping(PInvoke.Utf8.FromNative(pass));
  }

  private void SwigDirectoronStopped__SWIG_0(global::System.IntPtr pass) {
    onStopped(PInvoke.Utf8.FromNative(pass));
  }

  private void SwigDirectoronStopped__SWIG_1() {
    onStopped();
  }

  private void SwigDirectordoEvents() {
    doEvents();
  }

  /// <summary>
  /// There is one delegate type per handler slot, numbered like the fields and the type arrays. The
  /// IntPtr parameters carry native string or object pointers, which the director methods convert.
  /// </summary>
  public delegate void SwigDelegateEngineObserver_0();
  public delegate void SwigDelegateEngineObserver_1(global::System.IntPtr pass);
  public delegate void SwigDelegateEngineObserver_2(global::System.IntPtr pass, global::System.IntPtr status);
  public delegate void SwigDelegateEngineObserver_3(global::System.IntPtr pass, global::System.IntPtr progress);
  public delegate void SwigDelegateEngineObserver_4(global::System.IntPtr pass, global::System.IntPtr image);
  public delegate void SwigDelegateEngineObserver_5(global::System.IntPtr pass, global::System.IntPtr msg);
  public delegate void SwigDelegateEngineObserver_6(global::System.IntPtr pass);
  public delegate void SwigDelegateEngineObserver_7(global::System.IntPtr pass);
  public delegate void SwigDelegateEngineObserver_8();
  public delegate void SwigDelegateEngineObserver_9();

  /// <summary>
  /// Parameter signatures for the reflection lookup, built once per type: array N belongs to
  /// handler N. Arrays 2 and 5 are both (string, string), and the method name tells those handlers
  /// apart.
  /// </summary>
  private static Type[] swigMethodTypes0 = new Type[] {  };
  private static Type[] swigMethodTypes1 = new Type[] { typeof(string) };
  private static Type[] swigMethodTypes2 = new Type[] { typeof(string), typeof(string) };
  private static Type[] swigMethodTypes3 = new Type[] { typeof(string), typeof(Progress) };
  private static Type[] swigMethodTypes4 = new Type[] { typeof(string), typeof(Image) };
  private static Type[] swigMethodTypes5 = new Type[] { typeof(string), typeof(string) };
  private static Type[] swigMethodTypes6 = new Type[] { typeof(string) };
  private static Type[] swigMethodTypes7 = new Type[] { typeof(string) };
  private static Type[] swigMethodTypes8 = new Type[] {  };
  private static Type[] swigMethodTypes9 = new Type[] {  };
}

}
