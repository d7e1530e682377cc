/*
 * Wraps one native layout entry so UI code can walk a node type's layout tree. A Layout from
 * Node.layout gives its kind, name, label and path. layout(index), with index counted up to
 * layoutCount(), yields the child entries, each as a new wrapper that owns its own native handle
 * and frees it in Dispose or the finalizer.
 */
using System;
using System.Runtime.InteropServices;

namespace bella {

/// <summary>One entry of a node type's UI layout (from the "layout" of its definition): a group with a header, or an attribute.</summary>
public class Layout : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal Layout(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(Layout obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~Layout() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          bella.PInvoke.delete_Layout(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  /// <summary>
  /// True only for a non-null reference whose native entry is not null, so if (l) rejects both a
  /// missing wrapper and an empty entry.
  /// </summary>
  public static implicit operator bool(Layout l) { return l as object != null && !l.isNull(); }

  public virtual bool isNull() { return bella.PInvoke.Layout_isNull(swigCPtr); }
  public virtual LayoutType type() { return (LayoutType)bella.PInvoke.Layout_type(swigCPtr); }
  public virtual string name() { return bella.PInvoke.Utf8.FromNative(bella.PInvoke.Layout_name(swigCPtr)); }
  public virtual string label() { return bella.PInvoke.Utf8.FromNative(bella.PInvoke.Layout_label(swigCPtr)); }
  public virtual string path() { return bella.PInvoke.Utf8.FromNative(bella.PInvoke.Layout_path(swigCPtr)); }
  public virtual bool isHeader() { return bella.PInvoke.Layout_isHeader(swigCPtr); }
  /// <summary>
  /// Derived from type() rather than from a separate native flag, so it always agrees with
  /// LayoutType.separator.
  /// </summary>
  public virtual bool isSeparator() { return type() == LayoutType.separator; }
  public virtual bool expand() { return bella.PInvoke.Layout_expand(swigCPtr); }
  public virtual ulong layoutCount() { return bella.PInvoke.Layout_layoutCount(swigCPtr); }
  public virtual Layout layout(ulong index) { return new Layout(bella.PInvoke.Layout_layout(swigCPtr, index), true); }
}

}
