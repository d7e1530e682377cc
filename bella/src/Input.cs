/*
 * Input extends Attr and keeps its own pointer to the native Input, while the base gets the upcast
 * pointer. Implicit conversions build detached, owning inputs that set() copies into a real input.
 * Native exceptions raised during set and connect are rethrown as managed exceptions. The
 * indexers, parent, input and asNode each return a new owning wrapper per call. Metadata calls go
 * either through a short-lived AttrInfo or straight to native functions. Default values go through
 * the private Default helper.
 */
using System;
using System.Runtime.InteropServices;

namespace bella {

/// <summary>
/// Managed handle over a native node input (an Attr). Values of every kind convert implicitly to an
/// Input, so `node["x"] = v` sets x to v; a Node given to a non-node input links it. == compares the
/// inputs behind the wrappers; an empty input is false in a condition.
/// </summary>
public class Input : Attr {
  /// <summary>
  /// This pointer is separate from Attr's. Both wrappers share the inherited swigCMemOwn flag.
  /// </summary>
  private HandleRef swigCPtr;

  /// <summary>
  /// The base is given Input_SWIGUpcast(cPtr), so Attr calls act on the same native object through
  /// its base view.
  /// </summary>
  internal Input(IntPtr cPtr, bool cMemoryOwn) : base(bella.PInvoke.Input_SWIGUpcast(cPtr), cMemoryOwn) {
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(Input obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~Input() {
    Dispose();
  }

  /// <summary>
  /// delete_Input runs first and clears swigCMemOwn. base.Dispose then sees the flag false and only
  /// zeroes its handle, so the object is not deleted a second time through the Attr view.
  /// </summary>
  public override void Dispose() {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          bella.PInvoke.delete_Input(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
      base.Dispose();
    }
  }

  public Input() : this(bella.PInvoke.new_Input(), true) {
  }

  /// <summary>
  /// Every read makes a new native input, so Empty is never one shared instance, and a reference
  /// comparison with it never matches.
  /// </summary>
  public static Input Empty => new Input();

  /// <summary>
  /// Compares the native inputs behind the wrappers. Any object that is not an Input gives false.
  /// </summary>
  public override bool Equals(object o) {
    var other = o as Input;
    if (other as object == null) return false;
    return bella.PInvoke.Input_op_EqualTo(swigCPtr, getCPtr(other));
  }

  public override int GetHashCode() {
    return bella.PInvoke.Input_hashCode(swigCPtr);
  }

  /// <summary>
  /// A null reference compared with a non-null input falls back to isNull(). A null Input therefore
  /// equals any input whose isNull() is true.
  /// </summary>
  public static bool operator==(Input l, Input r) {
    if (l as object == r as object) return true;
    if (l as object == null) return r.isNull();
    if (r as object == null) return l.isNull();
    return l.Equals(r);
  }

  public static bool operator!=(Input l, Input r) {
    return !(l == r);
  }

  /// <summary>
  /// Null is false, and so is an input whose isNull() is true.
  /// </summary>
  public static implicit operator bool(Input i) {
    return i as object != null && !i.isNull();
  }

  // Values as detached inputs, for assignment (node["x"] = v, input.set(v)).
  public static implicit operator Input(string v) { return new Input(bella.PInvoke.Input_fromString(new PInvoke.Utf8(v).handleRef), true); }
  public static implicit operator Input(bool v) { return new Input(bella.PInvoke.Input_fromBool(v), true); }
  public static implicit operator Input(int v) { return new Input(bella.PInvoke.Input_fromInt(v), true); }
  public static implicit operator Input(long v) { return new Input(bella.PInvoke.Input_fromInt(v), true); }
  public static implicit operator Input(uint v) { return new Input(bella.PInvoke.Input_fromUInt(v), true); }
  public static implicit operator Input(ulong v) { return new Input(bella.PInvoke.Input_fromUInt(v), true); }
  public static implicit operator Input(float v) { return new Input(bella.PInvoke.Input_fromReal(v), true); }
  public static implicit operator Input(double v) { return new Input(bella.PInvoke.Input_fromReal(v), true); }
  public static implicit operator Input(Vec2 v) { return new Input(bella.PInvoke.Input_fromVec2(v), true); }
  public static implicit operator Input(Vec3 v) { return new Input(bella.PInvoke.Input_fromVec3(v), true); }
  public static implicit operator Input(Vec4 v) { return new Input(bella.PInvoke.Input_fromVec4(v), true); }
  public static implicit operator Input(Pos2 v) { return new Input(bella.PInvoke.Input_fromPos2(v), true); }
  public static implicit operator Input(Pos3 v) { return new Input(bella.PInvoke.Input_fromPos3(v), true); }
  public static implicit operator Input(Quat v) { return new Input(bella.PInvoke.Input_fromQuat(v), true); }
  public static implicit operator Input(Rgba v) { return new Input(bella.PInvoke.Input_fromRgba(v), true); }
  public static implicit operator Input(Mat3 v) { return new Input(bella.PInvoke.Input_fromMat3(v), true); }
  public static implicit operator Input(Mat4 v) { return new Input(bella.PInvoke.Input_fromMat4(v), true); }
  public static implicit operator Input(BufRef v) { return new Input(bella.PInvoke.Input_fromBuffer(v), true); }
  public static implicit operator Input(Node v) { return new Input(bella.PInvoke.Input_fromNode(Node.getCPtr(v)), true); }

  public static ulong instanceCount() {
    return bella.PInvoke.Input_instanceCount();
  }

  public virtual bool isNull() {
    return bella.PInvoke.Input_isNull(swigCPtr);
  }

  /// <summary>
  /// The getter returns a new owning wrapper for the named member. The setter goes through
  /// Set(name, value) and drops its bool, so call Set directly when the result matters.
  /// </summary>
  public virtual Input this[string name] {
    get { return new Input(bella.PInvoke.Input_member(swigCPtr, new PInvoke.Utf8(name).handleRef), true); }
    set { Set(name, value); }
  }

  /// <summary>
  /// The setter fetches the element wrapper and calls set on it, and set's result is dropped.
  /// </summary>
  public virtual Input this[ulong index] {
    get { return new Input(bella.PInvoke.Input_element(swigCPtr, index), true); }
    set { this[index].set(value); }
  }

  /// <summary>
  /// A negative index is cast to ulong, so -1 becomes 18446744073709551615.
  /// </summary>
  public virtual Input this[long index] {
    get { return this[(ulong)index]; }
    set { this[(ulong)index] = value; }
  }

  public virtual Input this[uint index] {
    get { return this[(ulong)index]; }
    set { this[(ulong)index] = value; }
  }

  public virtual Input this[int index] {
    get { return this[(ulong)index]; }
    set { this[(ulong)index] = value; }
  }

  /// <summary>Sets the value (or link, for a node) of this input from another input's value; false when it does not convert.</summary>
  public virtual bool set(Input value) {
    // The native call may record a managed exception while it runs. The exception is rethrown
    // here, after the call returns, and before the result is used.
    bool ret = bella.PInvoke.Input_set(swigCPtr, getCPtr(value));
    if (bella.PInvoke.SWIGPendingException.Pending) throw bella.PInvoke.SWIGPendingException.Retrieve();
    return ret;
  }

  /// <summary>
  /// The verbatim name lets Set(value) sit next to the Set(member, value) overload, and it does the
  /// same as set.
  /// </summary>
  public virtual bool @Set(Input value) {
    return set(value);
  }

  public virtual bool Set(string member, Input value) {
    Input m = this[member];
    return m.set(value);
  }

  public virtual bool setBool(bool v) { return set(v); }
  public virtual bool setInt(long v) { return set(v); }
  public virtual bool setUInt(ulong v) { return set(v); }
  public virtual bool setReal(double v) { return set(v); }
  public virtual bool setVec2(Vec2 v) { return set(v); }
  public virtual bool setVec3(Vec3 v) { return set(v); }
  public virtual bool setVec4(Vec4 v) { return set(v); }
  public virtual bool setPos2(Pos2 v) { return set(v); }
  public virtual bool setPos3(Pos3 v) { return set(v); }
  public virtual bool setQuat(Quat v) { return set(v); }
  public virtual bool setRgba(Rgba v) { return set(v); }
  public virtual bool setMat3(Mat3 v) { return set(v); }
  public virtual bool setMat4(Mat4 v) { return set(v); }
  public virtual bool setString(string v) { return set(v); }
  /// <summary>
  /// A null node is replaced by Node.Empty, so the implicit Node conversion never receives null.
  /// </summary>
  public virtual bool setNode(Node v) { return set(v ?? Node.Empty); }
  public virtual bool setBuffer(BufRef v) { return set(v); }

  public virtual bool asBool() { return bella.PInvoke.Input_asBool(swigCPtr); }
  public virtual long asInt() { return bella.PInvoke.Input_asInt(swigCPtr); }
  public virtual ulong asUInt() { return bella.PInvoke.Input_asUInt(swigCPtr); }
  public virtual double asReal() { return bella.PInvoke.Input_asReal(swigCPtr); }
  public virtual Vec2 asVec2() { return bella.PInvoke.Input_asVec2(swigCPtr); }
  public virtual Vec3 asVec3() { return bella.PInvoke.Input_asVec3(swigCPtr); }
  public virtual Vec4 asVec4() { return bella.PInvoke.Input_asVec4(swigCPtr); }
  public virtual Pos2 asPos2() { return bella.PInvoke.Input_asPos2(swigCPtr); }
  public virtual Pos3 asPos3() { return bella.PInvoke.Input_asPos3(swigCPtr); }
  public virtual Quat asQuat() { return bella.PInvoke.Input_asQuat(swigCPtr); }
  public virtual Rgba asRgba() { return bella.PInvoke.Input_asRgba(swigCPtr); }
  public virtual Mat3 asMat3() { return bella.PInvoke.Input_asMat3(swigCPtr); }
  public virtual Mat4 asMat4() { return bella.PInvoke.Input_asMat4(swigCPtr); }
  public virtual BufRef asBuffer() { return bella.PInvoke.Input_asBuffer(swigCPtr); }

  public virtual string asString() {
    return bella.PInvoke.Utf8.FromNative(bella.PInvoke.Input_asString(swigCPtr));
  }

  public virtual Node asNode() {
    return new Node(bella.PInvoke.Input_asNode(swigCPtr), true);
  }

  public virtual bool isArray() { return bella.PInvoke.Input_isArray(swigCPtr); }
  public virtual bool isObject() { return bella.PInvoke.Input_isObject(swigCPtr); }
  /// <summary>
  /// True only for an array whose element type is Object.
  /// </summary>
  public virtual bool isObjectArray() { return isArray() && arrayType() == AttrType.Object; }
  public virtual bool isArrayElement() { return bella.PInvoke.Input_isArrayElement(swigCPtr); }
  public virtual bool isEnum() { return bella.PInvoke.Input_isEnum(swigCPtr); }

  public virtual AttrType arrayType() {
    return (AttrType)bella.PInvoke.Input_arrayType(swigCPtr);
  }

  public virtual Input parent() {
    return new Input(bella.PInvoke.Input_parent(swigCPtr), true);
  }

  public virtual ulong inputCount() {
    return bella.PInvoke.Input_inputCount(swigCPtr);
  }

  public virtual Input input(ulong index) {
    return new Input(bella.PInvoke.Input_input__SWIG_0(swigCPtr, index), true);
  }

  public virtual Input input(string name) {
    return this[name];
  }

  public virtual InputVector inputs() {
    return new InputVector(bella.PInvoke.Input_inputs(swigCPtr), true);
  }

  public virtual bool hasInput(string name) {
    return bella.PInvoke.Input_hasInput(swigCPtr, new PInvoke.Utf8(name).handleRef);
  }

  public virtual Input appendElement() {
    return new Input(bella.PInvoke.Input_appendElement(swigCPtr), true);
  }

  public virtual bool removeInput(ulong index) {
    return bella.PInvoke.Input_removeInput__SWIG_0(swigCPtr, index);
  }

  public virtual bool removeInput(long index) {
    return removeInput((ulong)index);
  }

  public virtual bool removeInput(string name) {
    return bella.PInvoke.Input_removeInput__SWIG_1(swigCPtr, new PInvoke.Utf8(name).handleRef);
  }

  /// <summary>
  /// The n &gt; 0 guard keeps n - 1 from wrapping below zero. With n = 0 it returns false without a
  /// native call, and with n = 3 it removes index 2.
  /// </summary>
  public virtual bool removeLastInput() {
    ulong n = inputCount();
    return n > 0 && removeInput(n - 1);
  }

  public virtual bool clearInputs() {
    return bella.PInvoke.Input_clearInputs(swigCPtr);
  }

  public virtual Output output() {
    return new Output(bella.PInvoke.Input_output(swigCPtr), true);
  }

  public virtual bool connected() {
    return bella.PInvoke.Input_connected(swigCPtr);
  }

  public virtual bool canConnect(Output output) {
    return bella.PInvoke.Input_canConnect(swigCPtr, Output.getCPtr(output));
  }

  public virtual bool connect(Output output) {
    bool ret = bella.PInvoke.Input_connect(swigCPtr, Output.getCPtr(output));
    if (bella.PInvoke.SWIGPendingException.Pending) throw bella.PInvoke.SWIGPendingException.Retrieve();
    return ret;
  }

  /// <summary>
  /// Short-circuits: an input that is already connected keeps its link, and connect is called only
  /// when it is not connected.
  /// </summary>
  public virtual bool orInput(Output output) {
    return connected() || connect(output);
  }

  public virtual bool disconnect() {
    return bella.PInvoke.Input_disconnect(swigCPtr);
  }

  public virtual bool canDisableOutput() {
    return bella.PInvoke.Input_canDisableOutput(swigCPtr);
  }

  public virtual bool outputDisabled() {
    return bella.PInvoke.Input_outputDisabled(swigCPtr);
  }

  public virtual bool disableOutput(bool disable) {
    return bella.PInvoke.Input_disableOutput(swigCPtr, disable);
  }

  /// <summary>
  /// Output.Empty when the output is not disabled, otherwise the connected output.
  /// </summary>
  public virtual Output disabledOutput() {
    return outputDisabled() ? output() : Output.Empty;
  }

  /// <summary>
  /// Returns this same wrapper rather than a new one, so disposing the result disposes this input.
  /// </summary>
  public virtual Input disabledInput() {
    return outputDisabled() ? this : Empty;
  }

  /// <summary>
  /// This is outputDisabled() under another name.
  /// </summary>
  public virtual bool isDisabledOutputMeta() {
    return outputDisabled();
  }

  public virtual Node meta() {
    return new Node(bella.PInvoke.Input_meta(swigCPtr), true);
  }

  // Metadata, through this input's AttrInfo.
  public virtual ulong enumItemCount() { using (var i = info()) return i.enumItemCount(); }
  /// <summary>
  /// Each call fetches a fresh AttrInfo and disposes it at the end of the using block, so repeated
  /// calls repeat the native lookup.
  /// </summary>
  public virtual EnumItem enumItem(ulong index) { using (var i = info()) return i.enumItem(index); }
  public virtual EnumItem findEnumItem(string value) { using (var i = info()) return i.findEnumItem(value); }
  public virtual EnumItem findEnumItem(double value) { using (var i = info()) return i.findEnumItem(value); }
  public virtual EnumItem findEnumItem(long value) { using (var i = info()) return i.findEnumItem(value); }

  /// <summary>
  /// The list comes straight from the native input, without going through info().
  /// </summary>
  public virtual EnumItemVector enumItems() {
    return new EnumItemVector(bella.PInvoke.Input_enumItems(swigCPtr), true);
  }

  public virtual EnumItem addEnumItem(string value, string label) {
    return new EnumItem(bella.PInvoke.Input_addEnumItem(swigCPtr, new PInvoke.Utf8(value).handleRef, new PInvoke.Utf8(label).handleRef), true);
  }

  /// <summary>
  /// The value doubles as the label.
  /// </summary>
  public virtual EnumItem addEnumItem(string value) {
    return addEnumItem(value, value);
  }

  public virtual ulong precision() { return bella.PInvoke.Input_precision(swigCPtr); }
  public virtual bool setPrecision(ulong v) { return bella.PInvoke.Input_setPrecision(swigCPtr, v); }
  public virtual double step() { return bella.PInvoke.Input_step(swigCPtr); }
  public virtual bool setStep(double v) { return bella.PInvoke.Input_setStep(swigCPtr, v); }
  public virtual bool realtime() { return bella.PInvoke.Input_realtime(swigCPtr); }
  public virtual bool setRealtime(bool v) { return bella.PInvoke.Input_setRealtime(swigCPtr, v); }
  public virtual string units() { return bella.PInvoke.Utf8.FromNative(bella.PInvoke.Input_units(swigCPtr)); }
  public virtual bool setUnits(string v) { return bella.PInvoke.Input_setUnits(swigCPtr, new PInvoke.Utf8(v).handleRef); }

  /// <summary>The limits; the argument is returned when the input has none.</summary>
  public virtual double hardMin(double d) { return bella.PInvoke.Input_limit(swigCPtr, 0, d); }
  /// <summary>
  /// Limit index 0 is hardMin, 1 is hardMax, 2 is softMin and 3 is softMax. The getters and setters
  /// must use the same numbering.
  /// </summary>
  public virtual double hardMax(double d) { return bella.PInvoke.Input_limit(swigCPtr, 1, d); }
  public virtual double softMin(double d) { return bella.PInvoke.Input_limit(swigCPtr, 2, d); }
  public virtual double softMax(double d) { return bella.PInvoke.Input_limit(swigCPtr, 3, d); }
  public virtual bool setHardMin(double v) { return bella.PInvoke.Input_setLimit(swigCPtr, 0, v); }
  public virtual bool setHardMax(double v) { return bella.PInvoke.Input_setLimit(swigCPtr, 1, v); }
  public virtual bool setSoftMin(double v) { return bella.PInvoke.Input_setLimit(swigCPtr, 2, v); }
  public virtual bool setSoftMax(double v) { return bella.PInvoke.Input_setLimit(swigCPtr, 3, v); }

  /// <summary>The input's default value (from its definition or setDefaultVal) as the type of d; d when it has none.</summary>
  public virtual bool defaultVal(bool d) { return Default(d).asBool(); }
  /// <summary>
  /// d is converted to an Input and passed to the native call, which returns either the default or
  /// d, and the result is read back as the requested type. Example: defaultVal(2.5) on a real input
  /// with no default returns 2.5.
  /// </summary>
  public virtual long defaultVal(long d) { return Default(d).asInt(); }
  public virtual ulong defaultVal(ulong d) { return Default(d).asUInt(); }
  public virtual double defaultVal(double d) { return Default(d).asReal(); }
  public virtual string defaultVal(string d) { return Default(d).asString(); }
  public virtual Vec2 defaultVal(Vec2 d) { return Default(d).asVec2(); }
  public virtual Vec3 defaultVal(Vec3 d) { return Default(d).asVec3(); }
  public virtual Vec4 defaultVal(Vec4 d) { return Default(d).asVec4(); }
  public virtual Pos2 defaultVal(Pos2 d) { return Default(d).asPos2(); }
  public virtual Pos3 defaultVal(Pos3 d) { return Default(d).asPos3(); }
  public virtual Quat defaultVal(Quat d) { return Default(d).asQuat(); }
  public virtual Rgba defaultVal(Rgba d) { return Default(d).asRgba(); }
  public virtual Mat3 defaultVal(Mat3 d) { return Default(d).asMat3(); }
  public virtual Mat4 defaultVal(Mat4 d) { return Default(d).asMat4(); }

  /// <summary>
  /// Returns a new owning wrapper on every call, which each defaultVal overload reads once and does
  /// not dispose.
  /// </summary>
  private Input Default(Input d) {
    return new Input(bella.PInvoke.Input_defaultVal(swigCPtr, getCPtr(d)), true);
  }

  /// <summary>
  /// The value is given as an Input, so any of the implicit conversions above can supply it.
  /// </summary>
  public virtual bool setDefaultVal(Input value) {
    return bella.PInvoke.Input_setDefaultVal(swigCPtr, getCPtr(value));
  }

}

}
