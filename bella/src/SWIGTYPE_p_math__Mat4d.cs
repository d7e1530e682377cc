/*
 * Wraps one native pointer as an opaque handle, reachable only through getCPtr for interop calls.
 */
namespace bella {

using System;
using System.Runtime.InteropServices;

public class SWIGTYPE_p_math__Mat4d {
  private HandleRef swigCPtr;

  internal SWIGTYPE_p_math__Mat4d(IntPtr cPtr, bool futureUse) {
    // Making this the HandleRef wrapper keeps the object reachable while a call uses the pointer.
    swigCPtr = new HandleRef(this, cPtr);
  }

  protected SWIGTYPE_p_math__Mat4d() {
    swigCPtr = new HandleRef(null, IntPtr.Zero);
  }

  internal static HandleRef getCPtr(SWIGTYPE_p_math__Mat4d obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }
}

}
