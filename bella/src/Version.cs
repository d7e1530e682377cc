/*
 * Wraps a native version object held by a handle. The constructors create it natively and take
 * ownership, and the finalizer calls Dispose. Accessors and the comparison operators pass the
 * handle to native entry points, with getCPtr turning a null operand into a zero handle.
 */
using System;
using System.Runtime.InteropServices;

namespace bella {

/// <summary>
/// A four-part version (major.minor.patch.build). A null Version, as default(Version) gives, counts
/// as 0.0.0.0 in comparisons.
/// </summary>
public class Version : IDisposable {
  private HandleRef swigCPtr;
  /// <summary>
  /// True only when this wrapper must delete the native object; apiVersion's result passes true.
  /// </summary>
  protected bool swigCMemOwn;

  internal Version(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(Version obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~Version() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        // Ownership is dropped and the handle zeroed, so a second Dispose or the finalizer deletes
        // nothing twice.
        if (swigCMemOwn) {
          swigCMemOwn = false;
          PInvoke.delete_Version(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  public Version(ulong major, ulong minor, ulong patch, ulong build) : this(PInvoke.new_Version__SWIG_0(major, minor, patch, build), true) {
  }

  public Version(string str) : this(PInvoke.new_Version__SWIG_1(new PInvoke.Utf8(str).handleRef), true) {
  }

  public ulong major() {
    return PInvoke.Version_major(swigCPtr);
  }

  public ulong minor() {
    return PInvoke.Version_minor(swigCPtr);
  }

  public ulong patch() {
    return PInvoke.Version_patch(swigCPtr);
  }

  public ulong build() {
    return PInvoke.Version_build(swigCPtr);
  }

  public string toString() {
    return PInvoke.Utf8.FromNative(PInvoke.Version_toString(swigCPtr));
  }

  public override string ToString() {
    return toString();
  }

  public static bool operator <(Version a, Version b) {
    return PInvoke.Version_op_LessThan(getCPtr(a), getCPtr(b));
  }

  public static bool operator >(Version a, Version b) {
    return PInvoke.Version_op_LessThan(getCPtr(b), getCPtr(a));
  }
}

}
