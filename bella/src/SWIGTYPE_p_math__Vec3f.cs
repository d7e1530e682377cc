/*
 * Keeps one native pointer in a HandleRef so interop calls can receive it through getCPtr.
 */
namespace bella {

using System;
using System.Runtime.InteropServices;

public class SWIGTYPE_p_math__Vec3f {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_math__Vec3f(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_math__Vec3f() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_math__Vec3f obj) {
    // Null input yields a zero pointer, so callers can pass a missing handle.
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

}
