/*
 * Wraps one native pointer as an opaque handle, exposed only through getCPtr.
 */
namespace bella {

using System;
using System.Runtime.InteropServices;

public class SWIGTYPE_p_math__Vec3d {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_math__Vec3d(IntPtr cPtr, bool futureUse) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_math__Vec3d() {
    // Starts with no wrapper and a zero pointer, the same value getCPtr returns for null.
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_math__Vec3d obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

}
