/*
 * Wraps a native attribute object reached through an opaque pointer held in swigCPtr, and forwards
 * every query or update to a matching bella.PInvoke entry point. Results are converted on the way
 * back: native strings through Utf8.FromNative, the type code by a cast to AttrType, and returned
 * objects by wrapping the new pointer in an owning Node, AttrInfo or StringVector. The native
 * object is freed only when this wrapper owns it, and both Dispose and the finalizer take that
 * same path. Calls that take object arguments check SWIGPendingException afterwards and rethrow
 * any exception the native side recorded.
 */
using System;
using System.Runtime.InteropServices;

namespace bella {

public class Attr : IDisposable {
  private HandleRef swigCPtr;
  /// <summary>
  /// True when this wrapper must delete the native object. Dispose clears it before deleting, so a
  /// second Dispose never frees the same pointer again.
  /// </summary>
  protected bool swigCMemOwn;

  /// <summary>
  /// cMemoryOwn decides whether Dispose deletes the native object. HandleRef ties the pointer to
  /// this wrapper, so the wrapper is not collected while a native call is still using the pointer.
  /// </summary>
  internal Attr(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  // editorconfig-checker-disable-next-line
  internal static HandleRef getCPtr(Attr obj) {
    // editorconfig-checker-disable-next-line
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  /// <summary>
  /// The finalizer uses the same Dispose path. Dispose suppresses finalization, so after an
  /// explicit Dispose this does not run again.
  /// </summary>
  ~Attr() {
    Dispose();
  }

  // editorconfig-checker-disable-next-line
  public virtual void Dispose() {
    // The lock serializes Dispose calls so the delete runs at most once per wrapper.
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          bella.PInvoke.delete_Attr(swigCPtr);
        }
        // The handle is zeroed even when the object was not owned, so later accessor calls pass a
        // zero pointer rather than a stale one.
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      // This runs on every path, including repeat calls where the handle is already zero.
      GC.SuppressFinalize(this);
    }
  }

  public virtual string name() {
    return bella.PInvoke.Utf8.FromNative(bella.PInvoke.Attr_name(swigCPtr));
  }

  public virtual AttrType type() {
    // The native integer is cast without a range check, so a code not defined in AttrType passes
    // through unchanged.
    return (AttrType)bella.PInvoke.Attr_type(swigCPtr);
  }

  public virtual string typeString() {
    return bella.PInvoke.Utf8.FromNative(bella.PInvoke.Attr_typeString(swigCPtr));
  }

  public virtual string desc() {
    return bella.PInvoke.Utf8.FromNative(bella.PInvoke.Attr_desc(swigCPtr));
  }

  public virtual bool isInput() {
    return bella.PInvoke.Attr_isInput(swigCPtr);
  }

  public virtual bool isOutput() {
    return bella.PInvoke.Attr_isOutput(swigCPtr);
  }

  public virtual Node node() {
    // Each call wraps the returned pointer in a new owning Node, so two calls give two wrappers
    // that must each be disposed.
    return new Node(bella.PInvoke.Attr_node(swigCPtr), true);
  }

  public virtual string path() {
    return bella.PInvoke.Utf8.FromNative(bella.PInvoke.Attr_path(swigCPtr));
  }

  public virtual ulong index() {
    return bella.PInvoke.Attr_index(swigCPtr);
  }

  public virtual bool isBool() {
    return bella.PInvoke.Attr_isBool(swigCPtr);
  }

  public virtual bool isInt() {
    return bella.PInvoke.Attr_isInt(swigCPtr);
  }

  public virtual bool isUInt() {
    return bella.PInvoke.Attr_isUInt(swigCPtr);
  }

  public virtual bool isReal() {
    return bella.PInvoke.Attr_isReal(swigCPtr);
  }

  public virtual bool isVec2() {
    return bella.PInvoke.Attr_isVec2(swigCPtr);
  }

  public virtual bool isVec3() {
    return bella.PInvoke.Attr_isVec3(swigCPtr);
  }

  public virtual bool isVec4() {
    return bella.PInvoke.Attr_isVec4(swigCPtr);
  }

  public virtual bool isPos2() {
    return bella.PInvoke.Attr_isPos2(swigCPtr);
  }

  public virtual bool isPos3() {
    return bella.PInvoke.Attr_isPos3(swigCPtr);
  }

  public virtual bool isQuat() {
    return bella.PInvoke.Attr_isQuat(swigCPtr);
  }

  public virtual bool isRgba() {
    return bella.PInvoke.Attr_isRgba(swigCPtr);
  }

  public virtual bool isMat3() {
    return bella.PInvoke.Attr_isMat3(swigCPtr);
  }

  public virtual bool isMat4() {
    return bella.PInvoke.Attr_isMat4(swigCPtr);
  }

  public virtual bool isString() {
    return bella.PInvoke.Attr_isString(swigCPtr);
  }

  public virtual bool isNode() {
    return bella.PInvoke.Attr_isNode(swigCPtr);
  }

  public virtual bool isBuffer(DataType ofType) {
    // The DataType value is passed to native code as its underlying int.
    return bella.PInvoke.Attr_isBuffer__SWIG_0(swigCPtr, (int)ofType);
  }

  public virtual bool isBuffer() {
    return bella.PInvoke.Attr_isBuffer__SWIG_1(swigCPtr);
  }

  public virtual AttrInfo info() {
    // The returned AttrInfo owns its native pointer and frees it when disposed.
    return new AttrInfo(bella.PInvoke.Attr_info(swigCPtr), true);
  }

  public virtual bool setInfo(AttrInfo info) {
    bool ret = bella.PInvoke.Attr_setInfo(swigCPtr, AttrInfo.getCPtr(info));
    // The native call stores an exception rather than throwing across the boundary. It is rethrown
    // here after ret is captured, so ret is dropped when an exception is pending.
    if (bella.PInvoke.SWIGPendingException.Pending) throw bella.PInvoke.SWIGPendingException.Retrieve();
    return ret;
  }

  public virtual bool accepts(string type) {
    // Unlike the Node overload below, this string overload does not check for a pending exception
    // after the call.
    return bella.PInvoke.Attr_accepts__SWIG_0(swigCPtr, new PInvoke.Utf8(type).handleRef);
  }

  public virtual bool accepts(Node node) {
    // A null node is passed as a zero pointer through Node.getCPtr.
    bool ret = bella.PInvoke.Attr_accepts__SWIG_1(swigCPtr, Node.getCPtr(node));
    if (bella.PInvoke.SWIGPendingException.Pending) throw bella.PInvoke.SWIGPendingException.Retrieve();
    return ret;
  }

  public virtual StringVector accepted() {
    return new StringVector(bella.PInvoke.Attr_accepted(swigCPtr), true);
  }

  public virtual bool setAccepted(StringVector accepted) {
    bool ret = bella.PInvoke.Attr_setAccepted(swigCPtr, StringVector.getCPtr(accepted));
    if (bella.PInvoke.SWIGPendingException.Pending) throw bella.PInvoke.SWIGPendingException.Retrieve();
    return ret;
  }

  public virtual string label(string lang) {
    // Passing lang selects the native overload for that language. The parameterless label() below
    // calls a separate entry point that takes no language.
    return bella.PInvoke.Utf8.FromNative(bella.PInvoke.Attr_label__SWIG_0(swigCPtr, new PInvoke.Utf8(lang).handleRef));
  }

  public virtual string label() {
    return bella.PInvoke.Utf8.FromNative(bella.PInvoke.Attr_label__SWIG_1(swigCPtr));
  }

  public virtual bool setLabel(string label, string lang) {
    return bella.PInvoke.Attr_setLabel__SWIG_0(swigCPtr, new PInvoke.Utf8(label).handleRef, new PInvoke.Utf8(lang).handleRef);
  }

  public virtual bool setLabel(string label) {
    return bella.PInvoke.Attr_setLabel__SWIG_1(swigCPtr, new PInvoke.Utf8(label).handleRef);
  }

  public virtual string help(string lang) {
    return bella.PInvoke.Utf8.FromNative(bella.PInvoke.Attr_help__SWIG_0(swigCPtr, new PInvoke.Utf8(lang).handleRef));
  }

  public virtual string help() {
    return bella.PInvoke.Utf8.FromNative(bella.PInvoke.Attr_help__SWIG_1(swigCPtr));
  }

  public virtual bool setHelp(string help, string lang) {
    return bella.PInvoke.Attr_setHelp__SWIG_0(swigCPtr, new PInvoke.Utf8(help).handleRef, new PInvoke.Utf8(lang).handleRef);
  }

  public virtual bool setHelp(string help) {
    return bella.PInvoke.Attr_setHelp__SWIG_1(swigCPtr, new PInvoke.Utf8(help).handleRef);
  }

}

}
