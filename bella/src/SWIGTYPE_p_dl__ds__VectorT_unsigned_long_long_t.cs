/*
 * Holds one native pointer as an opaque handle that managed code passes along but cannot read;
 * getCPtr hands it to interop calls.
 */
namespace bella {

using System;
using System.Runtime.InteropServices;

public class SWIGTYPE_p_dl__ds__VectorT_unsigned_long_long_t {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_dl__ds__VectorT_unsigned_long_long_t(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_dl__ds__VectorT_unsigned_long_long_t() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_dl__ds__VectorT_unsigned_long_long_t obj) {
    // A null wrapper maps to a zero pointer rather than throwing on the field access.
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

}
