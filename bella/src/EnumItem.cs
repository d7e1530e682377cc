/*
 * Wraps a native enum item. Equality compares the index and the string value, the hash is the
 * index cast to int, and the bool conversion asks the native side whether the item is valid.
 */
using System;
using System.Runtime.InteropServices;

namespace bella {

/// <summary>One item of an enum attribute: an int, real or string value with a label.</summary>
public class EnumItem : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal EnumItem(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(EnumItem obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~EnumItem() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          bella.PInvoke.delete_EnumItem(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  /// <summary>
  /// Two items are equal when they are the same reference, or when both are non-null and have the
  /// same index and strValue. Null equals only null. Items that are equal share their index, so the
  /// hash from GetHashCode stays consistent with ==.
  /// </summary>
  public static bool operator==(EnumItem l, EnumItem r) {
    if (l as object == r as object) return true;
    if (l as object == null || r as object == null) return false;
    return l.index() == r.index() && l.strValue() == r.strValue();
  }

  public static bool operator!=(EnumItem l, EnumItem r) { return !(l == r); }
  public override bool Equals(object o) { return o is EnumItem e && this == e; }
  public override int GetHashCode() { return (int)index(); }

  /// <summary>
  /// A null reference is false without any native call. Otherwise the result is the native validity
  /// check.
  /// </summary>
  public static implicit operator bool(EnumItem e) {
    return e as object != null && bella.PInvoke.EnumItem_valid(getCPtr(e));
  }

  public virtual ulong index() { return bella.PInvoke.EnumItem_index(swigCPtr); }
  public virtual long intValue() { return bella.PInvoke.EnumItem_intValue(swigCPtr); }
  public virtual double realValue() { return bella.PInvoke.EnumItem_realValue(swigCPtr); }
  public virtual string strValue() { return bella.PInvoke.Utf8.FromNative(bella.PInvoke.EnumItem_strValue(swigCPtr)); }
  public virtual string label() { return bella.PInvoke.Utf8.FromNative(bella.PInvoke.EnumItem_label(swigCPtr)); }
  public virtual string help() { return bella.PInvoke.Utf8.FromNative(bella.PInvoke.EnumItem_help(swigCPtr)); }
}

}
