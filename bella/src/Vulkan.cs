/*
 * Wraps a native Vulkan object and static native queries in a managed class, forwarding each call
 * through PInvoke. An instance holds a native pointer and an ownership flag. Dispose, called
 * directly or from the finalizer, frees the native object only when this wrapper owns it, and then
 * clears the pointer. Static methods report load state, error and extension lists, and extension
 * versions, converting names to UTF-8 before each call.
 */
namespace bella {
using System;
using System.Runtime.InteropServices;

public class Vulkan : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal Vulkan(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(Vulkan obj) {
    // A null wrapper yields a zero handle, so native code receives a null pointer.
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~Vulkan() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
    if(swigCPtr.Handle != IntPtr.Zero) {
      if (swigCMemOwn) {
        // The flag is cleared before deleting so the native delete runs at most once for an owned
        // pointer.
        swigCMemOwn = false;
        PInvoke.delete_Vulkan(swigCPtr);
      }
      swigCPtr = new HandleRef(null, IntPtr.Zero);
    }
    GC.SuppressFinalize(this);
    }
  }

  public static bool isLoaded(bool loadIfNecessary) {
    bool ret = PInvoke.Vulkan_isLoaded__SWIG_0(loadIfNecessary);
    return ret;
  }

  public static bool isLoaded() {
    bool ret = PInvoke.Vulkan_isLoaded__SWIG_1();
    return ret;
  }

  public static StringVector errors() {
    // The wrapper is marked as owner, so disposing it frees the native list.
    StringVector ret = new StringVector(PInvoke.Vulkan_errors(), true);
    return ret;
  }

  public static StringVector extensions() {
    StringVector ret = new StringVector(PInvoke.Vulkan_extensions(), true);
    return ret;
  }

  public static int extensionVersion(string name, bool ignoreCase) {
    int ret = PInvoke.Vulkan_extensionVersion__SWIG_0(new PInvoke.Utf8(name).handleRef, ignoreCase);
    return ret;
  }

  public static int extensionVersion(string name) {
    int ret = PInvoke.Vulkan_extensionVersion__SWIG_1(new PInvoke.Utf8(name).handleRef);
    return ret;
  }

  public static bool haveExtension(string name, bool ignoreCase, int version) {
    bool ret = PInvoke.Vulkan_haveExtension__SWIG_0(new PInvoke.Utf8(name).handleRef, ignoreCase, version);
    return ret;
  }

  public static bool haveExtension(string name, bool ignoreCase) {
    bool ret = PInvoke.Vulkan_haveExtension__SWIG_1(new PInvoke.Utf8(name).handleRef, ignoreCase);
    return ret;
  }

  public static bool haveExtension(string name) {
    bool ret = PInvoke.Vulkan_haveExtension__SWIG_2(new PInvoke.Utf8(name).handleRef);
    return ret;
  }

  /// <summary>
  /// The default constructor creates a native object and takes ownership of it.
  /// </summary>
  public Vulkan() : this(PInvoke.new_Vulkan(), true) {
  }
}

}
