/*
 * Wraps one native node output, the source end of a link, on top of the Attr base class. The
 * constructor hands an upcast pointer to Attr and keeps the derived pointer for Output calls, so
 * one wrapper holds two views of the same native object. Equality, null checks and the bool
 * conversion follow the same rules as Node. sample reads a colour at a uv.
 */
using System;
using System.Runtime.InteropServices;

namespace bella {

/// <summary>Managed handle over a native node output (an Attr), the source end of a link.</summary>
public class Output : Attr {
  private HandleRef swigCPtr;

  internal Output(IntPtr cPtr, bool cMemoryOwn) : base(bella.PInvoke.Output_SWIGUpcast(cPtr), cMemoryOwn) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(Output obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~Output() {
    Dispose();
  }

  /// <summary>
  /// Deletes through the Output pointer first and clears the inherited ownership flag, so that flag
  /// is already false when base.Dispose runs.
  /// </summary>
  public override void Dispose() {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          bella.PInvoke.delete_Output(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
      base.Dispose();
    }
  }

  public Output() : this(bella.PInvoke.new_Output(), true) {
  }

  public static Output Empty => new Output();

  public override bool Equals(object o) {
    var other = o as Output;
    if (other as object == null) return false;
    return bella.PInvoke.Output_op_EqualTo(swigCPtr, getCPtr(other));
  }

  public override int GetHashCode() {
    return bella.PInvoke.Output_hashCode(swigCPtr);
  }

  public static bool operator==(Output l, Output r) {
    if (l as object == r as object) return true;
    if (l as object == null) return r.isNull();
    if (r as object == null) return l.isNull();
    return l.Equals(r);
  }

  public static bool operator!=(Output l, Output r) {
    return !(l == r);
  }

  public static implicit operator bool(Output o) {
    return o as object != null && !o.isNull();
  }

  public static ulong instanceCount() {
    return bella.PInvoke.Output_instanceCount();
  }

  public virtual bool isNull() {
    return bella.PInvoke.Output_isNull(swigCPtr);
  }

  /// <summary>The output's value at a uv: a constant colour taken from the node's colour inputs (no shading here).</summary>
  public virtual Rgba sample(Vec2 uv) {
    return bella.PInvoke.Output_sample(swigCPtr, uv);
  }

  /// <summary>
  /// Takes red and green of the sample at Vec2.Zero as x and y; a sample of (0.2, 0.7, 0, 1) gives
  /// (0.2, 0.7).
  /// </summary>
  public virtual Vec2 asVec2() {
    Rgba c = sample(Vec2.Zero);
    return new Vec2(c.r, c.g);
  }

}

}
