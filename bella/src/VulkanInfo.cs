/*
 * Wraps a native object that reports Vulkan availability and device capabilities. Its ownership,
 * disposal and native equality follow the same pattern as AttrInfo. The static isLoaded and
 * loadErrors methods query loader state without an instance. Instance methods report errors,
 * extension support, queue kinds and a text dump.
 */
using System;
using System.Runtime.InteropServices;

namespace bella {

public class VulkanInfo : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal VulkanInfo(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  // editorconfig-checker-disable-next-line
  internal static HandleRef getCPtr(VulkanInfo obj) {
    // editorconfig-checker-disable-next-line
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~VulkanInfo() {
    Dispose();
  }

  // editorconfig-checker-disable-next-line
  public virtual void Dispose() {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          bella.PInvoke.delete_VulkanInfo(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  public override int GetHashCode() {
    return swigCPtr.Handle.GetHashCode();
  }

  public override bool Equals(object o) {
    var other = o as VulkanInfo;
    if (other as object == null) return false;
    return other.op_EqualTo(this);
  }

  public static bool operator==(VulkanInfo l, VulkanInfo r) {
    // A reference test first: the same instance or two nulls are equal, and a single null is
    // unequal. Otherwise the native comparison decides.
    if(l as object == r as object) return true;
    if(l as object == null || r as object == null) return false;
    return l.Equals(r);
  }

  public static bool operator!=(VulkanInfo l, VulkanInfo r) {
    return !(l == r);
  }

  public static bool isNull(VulkanInfo o) {
    return o == null || o.impl() == IntPtr.Zero;
  }

  public static implicit operator bool(VulkanInfo o) {
    return !isNull(o);
  }

  public VulkanInfo() : this(bella.PInvoke.new_VulkanInfo(), true) {
  }

  public static bool isLoaded(bool loadIfNecessary) {
    // The flag is forwarded to the native loader check. The parameterless overload calls a
    // separate entry point.
    return bella.PInvoke.VulkanInfo_isLoaded__SWIG_0(loadIfNecessary);
  }

  public static bool isLoaded() {
    return bella.PInvoke.VulkanInfo_isLoaded__SWIG_1();
  }

  public static StringVector loadErrors() {
    // Each call returns a new owning StringVector, which the caller should dispose.
    return new StringVector(bella.PInvoke.VulkanInfo_loadErrors(), true);
  }

  public StringVector errors() {
    return new StringVector(bella.PInvoke.VulkanInfo_errors(swigCPtr), true);
  }

  /// <summary>
  /// This lowercase method does not override Object.ToString. The indent string is passed to native
  /// code.
  /// </summary>
  public string toString(string indent) {
    return bella.PInvoke.Utf8.FromNative(bella.PInvoke.VulkanInfo_toString__SWIG_0(swigCPtr, new PInvoke.Utf8(indent).handleRef));
  }

  public string toString() {
    return bella.PInvoke.Utf8.FromNative(bella.PInvoke.VulkanInfo_toString__SWIG_1(swigCPtr));
  }

  public bool hasExtension(string name) {
    // The extension name is sent as UTF-8 through a temporary Utf8 handle.
    return bella.PInvoke.VulkanInfo_hasExtension(swigCPtr, new PInvoke.Utf8(name).handleRef);
  }

  public bool haveComputeAndGraphicsQueue() {
    return bella.PInvoke.VulkanInfo_haveComputeAndGraphicsQueue(swigCPtr);
  }

  public bool haveComputeOnlyQueue() {
    return bella.PInvoke.VulkanInfo_haveComputeOnlyQueue(swigCPtr);
  }

  public IntPtr impl() {
    return bella.PInvoke.VulkanInfo_impl(swigCPtr);
  }

  public bool op_EqualTo(VulkanInfo o) {
    return bella.PInvoke.VulkanInfo_op_EqualTo(swigCPtr, VulkanInfo.getCPtr(o));
  }

}

}
