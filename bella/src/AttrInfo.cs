/*
 * Wraps native attribute metadata: per-language labels and help, accepted types, numeric
 * precision, step, units, a realtime flag, and enumeration items keyed by integer, real or string
 * values. Ownership and disposal follow the same pattern as Attr: delete only when swigCMemOwn is
 * set, then zero the handle. Value equality goes through the native op_EqualTo, which Equals, ==
 * and != all end in. isNull and the implicit bool conversion treat a wrapper as empty when its
 * native impl() pointer is zero. The public constructor creates a fresh native object that this
 * wrapper owns.
 */
using System;
using System.Runtime.InteropServices;

namespace bella {

public class AttrInfo : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal AttrInfo(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  // editorconfig-checker-disable-next-line
  internal static HandleRef getCPtr(AttrInfo obj) {
    // editorconfig-checker-disable-next-line
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~AttrInfo() {
    Dispose();
  }

  // editorconfig-checker-disable-next-line
  public virtual void Dispose() {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          bella.PInvoke.delete_AttrInfo(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  /// <summary>
  /// The hash comes from the address in the wrapper's handle. After Dispose that address is zero.
  /// </summary>
  public override int GetHashCode() {
    return swigCPtr.Handle.GetHashCode();
  }

  public override bool Equals(object o) {
    // The as cast yields null for a null argument or any non-AttrInfo object, which is then
    // reported as unequal.
    var other = o as AttrInfo;
    // Casting to object forces a reference null test. The overloaded == would otherwise call back
    // into Equals.
    if (other as object == null) return false;
    // The comparison itself runs on the native side, with the argument object as receiver and this
    // as operand.
    return other.op_EqualTo(this);
  }

  public static bool operator==(AttrInfo l, AttrInfo r) {
    // The object casts compare references and do not re-enter this operator. The same instance, or
    // two nulls, is equal; exactly one null is unequal; anything else goes to the native
    // comparison.
    if(l as object == r as object) return true;
    if(l as object == null || r as object == null) return false;
    return l.Equals(r);
  }

  public static bool operator!=(AttrInfo l, AttrInfo r) {
    return !(l == r);
  }

  public static bool isNull(AttrInfo o) {
    // o == null resolves through the overloaded operator, which returns true only when o is a null
    // reference. A live wrapper also counts as null when its native impl() pointer is zero.
    return o == null || o.impl() == IntPtr.Zero;
  }

  /// <summary>
  /// This conversion lets callers write if (info) to test for a usable native object.
  /// </summary>
  public static implicit operator bool(AttrInfo o) {
    return !isNull(o);
  }

  /// <summary>
  /// The native object is created here and owned by this wrapper, so Dispose deletes it.
  /// </summary>
  public AttrInfo() : this(bella.PInvoke.new_AttrInfo(), true) {
  }

  public bool accepts(string type) {
    return bella.PInvoke.AttrInfo_accepts__SWIG_0(swigCPtr, new PInvoke.Utf8(type).handleRef);
  }

  public bool accepts(Node node) {
    bool ret = bella.PInvoke.AttrInfo_accepts__SWIG_1(swigCPtr, Node.getCPtr(node));
    if (bella.PInvoke.SWIGPendingException.Pending) throw bella.PInvoke.SWIGPendingException.Retrieve();
    return ret;
  }

  public StringVector accepted() {
    return new StringVector(bella.PInvoke.AttrInfo_accepted(swigCPtr), true);
  }

  public bool setAccepted(StringVector accepted) {
    bool ret = bella.PInvoke.AttrInfo_setAccepted(swigCPtr, StringVector.getCPtr(accepted));
    if (bella.PInvoke.SWIGPendingException.Pending) throw bella.PInvoke.SWIGPendingException.Retrieve();
    return ret;
  }

  public string label(string lang) {
    return bella.PInvoke.Utf8.FromNative(bella.PInvoke.AttrInfo_label__SWIG_0(swigCPtr, new PInvoke.Utf8(lang).handleRef));
  }

  public string label() {
    return bella.PInvoke.Utf8.FromNative(bella.PInvoke.AttrInfo_label__SWIG_1(swigCPtr));
  }

  public bool setLabel(string label, string lang) {
    return bella.PInvoke.AttrInfo_setLabel__SWIG_0(swigCPtr, new PInvoke.Utf8(label).handleRef, new PInvoke.Utf8(lang).handleRef);
  }

  public bool setLabel(string label) {
    return bella.PInvoke.AttrInfo_setLabel__SWIG_1(swigCPtr, new PInvoke.Utf8(label).handleRef);
  }

  public string help(string lang) {
    return bella.PInvoke.Utf8.FromNative(bella.PInvoke.AttrInfo_help__SWIG_0(swigCPtr, new PInvoke.Utf8(lang).handleRef));
  }

  public string help() {
    return bella.PInvoke.Utf8.FromNative(bella.PInvoke.AttrInfo_help__SWIG_1(swigCPtr));
  }

  public bool setHelp(string help, string lang) {
    return bella.PInvoke.AttrInfo_setHelp__SWIG_0(swigCPtr, new PInvoke.Utf8(help).handleRef, new PInvoke.Utf8(lang).handleRef);
  }

  public bool setHelp(string help) {
    return bella.PInvoke.AttrInfo_setHelp__SWIG_1(swigCPtr, new PInvoke.Utf8(help).handleRef);
  }

  /// <summary>
  /// Precision is an unsigned count, while step below is a real increment.
  /// </summary>
  public ulong precision() {
    return bella.PInvoke.AttrInfo_precision(swigCPtr);
  }

  public bool setPrecision(ulong precision) {
    return bella.PInvoke.AttrInfo_setPrecision(swigCPtr, precision);
  }

  public double step() {
    return bella.PInvoke.AttrInfo_step(swigCPtr);
  }

  public bool setStep(double step) {
    return bella.PInvoke.AttrInfo_setStep(swigCPtr, step);
  }

  public bool realtime() {
    return bella.PInvoke.AttrInfo_realtime(swigCPtr);
  }

  public bool setRealtime(bool realtime) {
    return bella.PInvoke.AttrInfo_setRealtime(swigCPtr, realtime);
  }

  public string units() {
    return bella.PInvoke.Utf8.FromNative(bella.PInvoke.AttrInfo_units(swigCPtr));
  }

  public bool setUnits(string units) {
    return bella.PInvoke.AttrInfo_setUnits(swigCPtr, new PInvoke.Utf8(units).handleRef);
  }

  public bool isEnum() {
    return bella.PInvoke.AttrInfo_isEnum(swigCPtr);
  }

  /// <summary>
  /// Valid indices for enumItem run from 0 to enumItemCount() - 1.
  /// </summary>
  public ulong enumItemCount() {
    return bella.PInvoke.AttrInfo_enumItemCount(swigCPtr);
  }

  public EnumItem enumItem(ulong index) {
    // Each call returns a new owning EnumItem that must be disposed on its own.
    return new EnumItem(bella.PInvoke.AttrInfo_enumItem(swigCPtr, index), true);
  }

  /// <summary>
  /// C# overload resolution picks the lookup key type: findEnumItem(2) takes this long overload,
  /// findEnumItem(2.0) takes the double one, and findEnumItem("2") takes the string one.
  /// </summary>
  public EnumItem findEnumItem(long intValue) {
    return new EnumItem(bella.PInvoke.AttrInfo_findEnumItem__SWIG_0(swigCPtr, intValue), true);
  }

  public EnumItem findEnumItem(double realValue) {
    return new EnumItem(bella.PInvoke.AttrInfo_findEnumItem__SWIG_1(swigCPtr, realValue), true);
  }

  public EnumItem findEnumItem(string strValue) {
    return new EnumItem(bella.PInvoke.AttrInfo_findEnumItem__SWIG_2(swigCPtr, new PInvoke.Utf8(strValue).handleRef), true);
  }

  /// <summary>
  /// The twelve addEnumItem overloads cross a value type (long, double or string) with a trailing
  /// label, help and lang, each optional from the right. Every shape calls its own native entry
  /// point, so any value used for omitted text is decided natively. For example, addEnumItem(3,
  /// "Low") reaches _SWIG_2.
  /// </summary>
  public EnumItem addEnumItem(long value, string label, string help, string lang) {
    return new EnumItem(bella.PInvoke.AttrInfo_addEnumItem__SWIG_0(swigCPtr, value, new PInvoke.Utf8(label).handleRef, new PInvoke.Utf8(help).handleRef, new PInvoke.Utf8(lang).handleRef), true);
  }

  public EnumItem addEnumItem(long value, string label, string help) {
    return new EnumItem(bella.PInvoke.AttrInfo_addEnumItem__SWIG_1(swigCPtr, value, new PInvoke.Utf8(label).handleRef, new PInvoke.Utf8(help).handleRef), true);
  }

  public EnumItem addEnumItem(long value, string label) {
    return new EnumItem(bella.PInvoke.AttrInfo_addEnumItem__SWIG_2(swigCPtr, value, new PInvoke.Utf8(label).handleRef), true);
  }

  public EnumItem addEnumItem(long value) {
    return new EnumItem(bella.PInvoke.AttrInfo_addEnumItem__SWIG_3(swigCPtr, value), true);
  }

  public EnumItem addEnumItem(double value, string label, string help, string lang) {
    return new EnumItem(bella.PInvoke.AttrInfo_addEnumItem__SWIG_4(swigCPtr, value, new PInvoke.Utf8(label).handleRef, new PInvoke.Utf8(help).handleRef, new PInvoke.Utf8(lang).handleRef), true);
  }

  public EnumItem addEnumItem(double value, string label, string help) {
    return new EnumItem(bella.PInvoke.AttrInfo_addEnumItem__SWIG_5(swigCPtr, value, new PInvoke.Utf8(label).handleRef, new PInvoke.Utf8(help).handleRef), true);
  }

  public EnumItem addEnumItem(double value, string label) {
    return new EnumItem(bella.PInvoke.AttrInfo_addEnumItem__SWIG_6(swigCPtr, value, new PInvoke.Utf8(label).handleRef), true);
  }

  public EnumItem addEnumItem(double value) {
    return new EnumItem(bella.PInvoke.AttrInfo_addEnumItem__SWIG_7(swigCPtr, value), true);
  }

  public EnumItem addEnumItem(string value, string label, string help, string lang) {
    return new EnumItem(bella.PInvoke.AttrInfo_addEnumItem__SWIG_8(swigCPtr, new PInvoke.Utf8(value).handleRef, new PInvoke.Utf8(label).handleRef, new PInvoke.Utf8(help).handleRef, new PInvoke.Utf8(lang).handleRef), true);
  }

  public EnumItem addEnumItem(string value, string label, string help) {
    return new EnumItem(bella.PInvoke.AttrInfo_addEnumItem__SWIG_9(swigCPtr, new PInvoke.Utf8(value).handleRef, new PInvoke.Utf8(label).handleRef, new PInvoke.Utf8(help).handleRef), true);
  }

  public EnumItem addEnumItem(string value, string label) {
    return new EnumItem(bella.PInvoke.AttrInfo_addEnumItem__SWIG_10(swigCPtr, new PInvoke.Utf8(value).handleRef, new PInvoke.Utf8(label).handleRef), true);
  }

  public EnumItem addEnumItem(string value) {
    // A lone string value uses the last overload, which passes only the value.
    return new EnumItem(bella.PInvoke.AttrInfo_addEnumItem__SWIG_11(swigCPtr, new PInvoke.Utf8(value).handleRef), true);
  }

  public IntPtr impl() {
    // This returns the native implementation pointer, and isNull tests it against zero.
    return bella.PInvoke.AttrInfo_impl(swigCPtr);
  }

  public bool op_EqualTo(AttrInfo o) {
    // A null o is passed as a zero pointer through getCPtr.
    return bella.PInvoke.AttrInfo_op_EqualTo(swigCPtr, AttrInfo.getCPtr(o));
  }

}

}
