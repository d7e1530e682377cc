/*
 * Exposes the engine's licence record read-only. Every property and method calls into the native
 * object on each access, so nothing is cached and each value reflects the native state at the time
 * of the call. Strings come back through PInvoke.Utf8.FromNative. The wrapper frees the native
 * record in Dispose only when it owns it, and the finalizer calls the same Dispose.
 */
using System;
using System.Runtime.InteropServices;

namespace bella {

/// <summary>What the engine knows about its licence: the fields are read-only properties.</summary>
public class LicenseInfo : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal LicenseInfo(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(LicenseInfo obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~LicenseInfo() {
    Dispose();
  }

  /// <summary>
  /// Can run more than once: after the first call the handle is zero, so later calls skip the
  /// delete and only suppress finalization; the lock keeps two callers on this wrapper from
  /// deleting at the same time.
  /// </summary>
  public virtual void Dispose() {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          PInvoke.delete_LicenseInfo(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  public bool valid {
    get { return PInvoke.LicenseInfo_valid_get(swigCPtr); }
  }

  public string owner {
    get { return PInvoke.Utf8.FromNative(PInvoke.LicenseInfo_owner_get(swigCPtr)); }
  }

  public string vendor {
    get { return PInvoke.Utf8.FromNative(PInvoke.LicenseInfo_vendor_get(swigCPtr)); }
  }

  public ulong seats {
    get { return PInvoke.LicenseInfo_seats_get(swigCPtr); }
  }

  public ulong nodes {
    get { return PInvoke.LicenseInfo_nodes_get(swigCPtr); }
  }

  public string path {
    get { return PInvoke.Utf8.FromNative(PInvoke.LicenseInfo_path_get(swigCPtr)); }
  }

  public string status {
    get { return PInvoke.Utf8.FromNative(PInvoke.LicenseInfo_status_get(swigCPtr)); }
  }

  public bool hasOwner() {
    return PInvoke.LicenseInfo_hasOwner(swigCPtr);
  }

  public bool hasVendor() {
    return PInvoke.LicenseInfo_hasVendor(swigCPtr);
  }

  public string typeToString() {
    return PInvoke.Utf8.FromNative(PInvoke.LicenseInfo_typeToString(swigCPtr));
  }

  public string expiresToString() {
    return PInvoke.Utf8.FromNative(PInvoke.LicenseInfo_expiresToString(swigCPtr));
  }
}

}
