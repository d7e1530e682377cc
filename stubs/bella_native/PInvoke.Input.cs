// Stand-in for the renderer's native library (not the real one): the entry points of Input, Output,
// Attr, AttrInfo and EnumItem over the model of Model.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace bella {

internal partial class PInvoke {
  static NativeInput In(HandleRef h) => Target<NativeInput>(h);
  static NativeAttr At(HandleRef h) => Target<NativeAttr>(h);
  static NativeAttrInfo Inf(HandleRef h) => Target<NativeAttrInfo>(h);

  /// <summary>Sets dst from a value input (node["x"] = v), a link, or another input's value; failures are logged.</summary>
  internal static bool Assign(NativeInput dst, NativeInput src) {
    if (dst == null) return false;
    if (src == null) return dst.Set(null);
    if (src.Type == AttrType.Object || src.Type == AttrType.Array) { dst.CopyFrom(src); dst.Changed(); return true; }
    if (src.Link != null && dst.Type != AttrType.Node) return dst.Connect(src.Link);
    if (dst.Set(src.Link != null ? src.AsNode() : src.Value)) return true;
    bella.logError($"cannot set {dst.FullPath()} ({dst.Type}) from a {src.Type} value");
    return false;
  }

  static T As<T>(HandleRef h, AttrType t) {
    var i = In(h);
    object v = i?.Link != null && t != AttrType.Node ? null : i?.Value;
    if (v != null && NativeValue.TryConvert(v, t, out var r) && r is T x) return x;
    return NativeValue.Default(t) is T d ? d : default(T);
  }

  // ---- values as detached inputs ----
  static IntPtr Val(object v) => Wrap(NativeInput.Of(v));
  internal static IntPtr Input_fromString(HandleRef v) => Val(Str(v));
  internal static IntPtr Input_fromBool(bool v) => Val(v);
  internal static IntPtr Input_fromInt(long v) => Val(v);
  internal static IntPtr Input_fromUInt(ulong v) => Val(v);
  internal static IntPtr Input_fromReal(double v) => Val(v);
  internal static IntPtr Input_fromVec2(Vec2 v) => Val(v);
  internal static IntPtr Input_fromVec3(Vec3 v) => Val(v);
  internal static IntPtr Input_fromVec4(Vec4 v) => Val(v);
  internal static IntPtr Input_fromPos2(Pos2 v) => Val(v);
  internal static IntPtr Input_fromPos3(Pos3 v) => Val(v);
  internal static IntPtr Input_fromQuat(Quat v) => Val(v);
  internal static IntPtr Input_fromRgba(Rgba v) => Val(v);
  internal static IntPtr Input_fromMat3(Mat3 v) => Val(v);
  internal static IntPtr Input_fromMat4(Mat4 v) => Val(v);
  internal static IntPtr Input_fromNode(HandleRef n) => Wrap(new NativeInput { Name = "", Type = AttrType.Node, Value = Nd(n), IsSet = true });
  internal static IntPtr Input_fromBuffer(BufRef b) {
    var size = (long)b.count * b.stride;
    var data = new byte[b.ptr == IntPtr.Zero || size < 0 ? 0 : size];
    if (data.Length > 0) Marshal.Copy(b.ptr, data, 0, data.Length);
    return Val(new NativeBuffer { Type = b.type, Stride = b.stride, Count = data.Length == 0 ? 0 : b.count, Data = data });
  }

  // ---- Input ----
  internal static IntPtr new_Input() => Wrap<NativeInput>(null);
  internal static void delete_Input(HandleRef self) => Release(self);
  internal static IntPtr Input_SWIGUpcast(IntPtr p) => p;
  internal static ulong Input_instanceCount() => (ulong)LiveScenes().Sum(s => s.Nodes.Sum(n => NativeScene.All(n).Count()));
  internal static bool Input_isNull(HandleRef self) => In(self) == null;
  internal static bool Input_op_EqualTo(HandleRef a, HandleRef b) => In(a) == In(b);
  internal static int Input_hashCode(HandleRef a) => In(a)?.GetHashCode() ?? 0;

  internal static bool Input_set(HandleRef self, HandleRef value) {
    var i = In(self);
    if (i == null) { SWIGPendingException.Set(new NullReferenceException("setting an empty input")); return false; }
    return Assign(i, In(value));
  }

  /// <summary>input["m"]: a member of an object input, or an input of the node that a node input refers to.</summary>
  internal static IntPtr Input_member(HandleRef self, HandleRef name) {
    var i = In(self);
    if (i == null) return Wrap<NativeInput>(null);
    if (i.Type == AttrType.Object) return Wrap<NativeInput>(i.Member(Str(name)));
    return Wrap<NativeInput>(i.AsNode()?.Input(Str(name)));
  }

  /// <summary>input[k]: element k of an array input (the array grows to hold it).</summary>
  internal static IntPtr Input_element(HandleRef self, ulong k) {
    var i = In(self);
    if (i == null || i.Type != AttrType.Array || k > 100000) return Wrap<NativeInput>(null);
    while ((ulong)i.Children.Count <= k) i.AddElement();
    return Wrap(i.Children[(int)k]);
  }

  internal static bool Input_asBool(HandleRef self) => As<bool>(self, AttrType.Bool);
  internal static long Input_asInt(HandleRef self) => As<long>(self, AttrType.Int);
  internal static ulong Input_asUInt(HandleRef self) => As<ulong>(self, AttrType.UInt);
  internal static double Input_asReal(HandleRef self) => As<double>(self, AttrType.Real);
  internal static Vec2 Input_asVec2(HandleRef self) => As<Vec2>(self, AttrType.Vec2);
  internal static Vec3 Input_asVec3(HandleRef self) => As<Vec3>(self, AttrType.Vec3);
  internal static Vec4 Input_asVec4(HandleRef self) => As<Vec4>(self, AttrType.Vec4);
  internal static Pos2 Input_asPos2(HandleRef self) => As<Pos2>(self, AttrType.Pos2);
  internal static Pos3 Input_asPos3(HandleRef self) => As<Pos3>(self, AttrType.Pos3);
  internal static Quat Input_asQuat(HandleRef self) => As<Quat>(self, AttrType.Quat);
  internal static Rgba Input_asRgba(HandleRef self) => As<Rgba>(self, AttrType.Rgba);
  internal static Mat3 Input_asMat3(HandleRef self) => As<Mat3>(self, AttrType.Mat3);
  internal static Mat4 Input_asMat4(HandleRef self) => As<Mat4>(self, AttrType.Mat4);
  internal static IntPtr Input_asString(HandleRef self) {
    var i = In(self);
    if (i?.Value is NativeNode n) return Str(n.Name);
    return Str(As<string>(self, AttrType.String) ?? "");
  }
  internal static IntPtr Input_asNode(HandleRef self) => Wrap<NativeNode>(In(self)?.AsNode());

  /// <summary>The buffer's bytes, pinned for as long as the buffer value lives.</summary>
  internal static BufRef Input_asBuffer(HandleRef self) {
    var b = In(self)?.Value as NativeBuffer;
    if (b == null || b.Data.Length == 0) return new BufRef(IntPtr.Zero, b?.Type ?? DataType.unknown, 0, b?.Stride ?? 0);
    var pin = pinnedBuffers.GetValue(b, x => new PinnedCloud { handle = GCHandle.Alloc(x.Data, GCHandleType.Pinned) });
    return new BufRef(pin.handle.AddrOfPinnedObject(), b.Type, b.Count, b.Stride);
  }
  static readonly System.Runtime.CompilerServices.ConditionalWeakTable<NativeBuffer, PinnedCloud> pinnedBuffers = new System.Runtime.CompilerServices.ConditionalWeakTable<NativeBuffer, PinnedCloud>();

  internal static bool Input_isArray(HandleRef self) => In(self)?.Type == AttrType.Array;
  internal static bool Input_isObject(HandleRef self) => In(self)?.Type == AttrType.Object;
  internal static bool Input_isArrayElement(HandleRef self) => (In(self)?.Index ?? -1) >= 0;
  internal static bool Input_isEnum(HandleRef self) => (In(self)?.Info.Items.Count ?? 0) > 0;
  internal static int Input_arrayType(HandleRef self) => (int)(In(self)?.ElemType ?? AttrType.Unknown);
  internal static IntPtr Input_parent(HandleRef self) => Wrap<NativeInput>(In(self)?.Parent);
  internal static ulong Input_inputCount(HandleRef self) => (ulong)(In(self)?.Children.Count ?? 0);
  internal static IntPtr Input_input__SWIG_0(HandleRef self, ulong k) { var i = In(self); return Wrap<NativeInput>(i != null && k < (ulong)i.Children.Count ? i.Children[(int)k] : null); }
  internal static IntPtr Input_inputs(HandleRef self) => Wrap(new List<object>(In(self)?.Children ?? new List<NativeInput>()));
  internal static bool Input_hasInput(HandleRef self, HandleRef name) => In(self)?.Member(Str(name)) != null;
  internal static IntPtr Input_appendElement(HandleRef self) { var i = In(self); return Wrap<NativeInput>(i?.Type == AttrType.Array ? i.AddElement() : null); }
  internal static bool Input_removeInput__SWIG_0(HandleRef self, ulong k) {
    var i = In(self);
    if (i == null || k >= (ulong)i.Children.Count) return false;
    i.RemoveChild((int)k);
    return true;
  }
  internal static bool Input_removeInput__SWIG_1(HandleRef self, HandleRef name) {
    var i = In(self); var m = i?.Member(Str(name));
    if (m == null) return false;
    i.RemoveChild(i.Children.IndexOf(m));
    return true;
  }
  internal static bool Input_clearInputs(HandleRef self) {
    var i = In(self);
    if (i == null || i.Type != AttrType.Array) return false;
    while (i.Children.Count > 0) i.RemoveChild(i.Children.Count - 1);
    return true;
  }

  internal static IntPtr Input_output(HandleRef self) => Wrap<NativeOutput>(In(self)?.Link);
  internal static bool Input_connected(HandleRef self) => In(self)?.Link != null;
  internal static bool Input_canConnect(HandleRef self, HandleRef output) {
    var i = In(self); var o = Target<NativeOutput>(output);
    return i != null && o != null && o.Node != i.Node && (o.Type == i.Type || bella_canConvert((int)o.Type, (int)i.Type));
  }
  internal static bool Input_connect(HandleRef self, HandleRef output) {
    var i = In(self);
    if (i == null) { SWIGPendingException.Set(new NullReferenceException("connecting an empty input")); return false; }
    return i.Connect(Target<NativeOutput>(output));
  }
  internal static bool Input_disconnect(HandleRef self) => In(self)?.Disconnect() ?? false;
  internal static bool Input_canDisableOutput(HandleRef self) { var i = In(self); return i != null && i.Link != null && i.Type != AttrType.Node; }
  internal static bool Input_outputDisabled(HandleRef self) => In(self)?.OutputDisabled ?? false;
  internal static bool Input_disableOutput(HandleRef self, bool disable) {
    var i = In(self);
    if (i == null || i.OutputDisabled == disable) return i != null;
    i.OutputDisabled = disable;
    i.Changed();
    return true;
  }
  internal static IntPtr Input_meta(HandleRef self) { var i = In(self); return Wrap<NativeNode>(i == null ? null : Meta(i)); }
  internal static IntPtr Input_enumItems(HandleRef self) => Wrap(new List<object>(In(self)?.Info.Items ?? new List<NativeEnumItem>()));
  internal static IntPtr Input_addEnumItem(HandleRef self, HandleRef value, HandleRef label) => Wrap<NativeEnumItem>(In(self)?.Info.AddItem(Str(value), Str(label), null));
  internal static ulong Input_precision(HandleRef self) => In(self)?.Info.Precision ?? 0;
  internal static bool Input_setPrecision(HandleRef self, ulong v) { var i = In(self); if (i == null) return false; i.Info.Precision = v; return true; }
  internal static double Input_step(HandleRef self) => In(self)?.Info.Step ?? 0;
  internal static bool Input_setStep(HandleRef self, double v) { var i = In(self); if (i == null) return false; i.Info.Step = v; return true; }
  internal static bool Input_realtime(HandleRef self) => In(self)?.Info.Realtime ?? false;
  internal static bool Input_setRealtime(HandleRef self, bool v) { var i = In(self); if (i == null) return false; i.Info.Realtime = v; return true; }
  internal static IntPtr Input_units(HandleRef self) => Str(In(self)?.Info.Units ?? "");
  internal static bool Input_setUnits(HandleRef self, HandleRef v) { var i = In(self); if (i == null) return false; i.Info.Units = Str(v) ?? ""; return true; }

  /// <summary>Limit k: 0 hard min, 1 hard max, 2 soft min, 3 soft max (a soft limit falls back to the hard one).</summary>
  internal static double Input_limit(HandleRef self, int k, double d) {
    var f = In(self)?.Info;
    if (f == null) return d;
    double? v = k == 0 ? f.HardMin : k == 1 ? f.HardMax : k == 2 ? f.SoftMin ?? f.HardMin : f.SoftMax ?? f.HardMax;
    return v ?? d;
  }
  internal static bool Input_setLimit(HandleRef self, int k, double v) {
    var f = In(self)?.Info;
    if (f == null) return false;
    if (k == 0) f.HardMin = v; else if (k == 1) f.HardMax = v; else if (k == 2) f.SoftMin = v; else f.SoftMax = v;
    return true;
  }

  internal static IntPtr Input_defaultVal(HandleRef self, HandleRef d) {
    var i = In(self); var f = In(d);
    object r = f?.Value;
    if (i?.Default != null && f != null && NativeValue.TryConvert(i.Default, f.Type, out var c)) r = c;
    return Val(r);
  }
  internal static bool Input_setDefaultVal(HandleRef self, HandleRef v) {
    var i = In(self); var src = In(v);
    if (i == null || src == null || !NativeValue.TryConvert(src.Value, i.Type, out var c)) return false;
    i.Default = c;
    if (!i.IsSet) i.Value = c;
    return true;
  }

  // ---- Output ----
  internal static IntPtr new_Output() => Wrap<NativeOutput>(null);
  internal static void delete_Output(HandleRef self) => Release(self);
  internal static IntPtr Output_SWIGUpcast(IntPtr p) => p;
  internal static ulong Output_instanceCount() => (ulong)LiveScenes().Sum(s => s.Nodes.Sum(n => n.Outputs.Count));
  internal static bool Output_isNull(HandleRef self) => Target<NativeOutput>(self) == null;
  internal static bool Output_op_EqualTo(HandleRef a, HandleRef b) => Target<NativeOutput>(a) == Target<NativeOutput>(b);
  internal static int Output_hashCode(HandleRef a) => Target<NativeOutput>(a)?.GetHashCode() ?? 0;

  /// <summary>No shading here: the node's "color" (or first colour) input, or mid grey.</summary>
  internal static Rgba Output_sample(HandleRef self, Vec2 uv) {
    // The uv argument is never read, so every uv gives the same colour, whereas the native library
    // samples the output at the uv it is given.
    var n = Target<NativeOutput>(self)?.Node;
    var c = n?.Input("color") ?? n?.Inputs.FirstOrDefault(i => i.Type == AttrType.Rgba);
    return c?.Value is Rgba r ? r : new Rgba(0.5, 0.5, 0.5, 1);
  }

  // ---- Attr (inputs and outputs) ----
  internal static void delete_Attr(HandleRef self) => Release(self);
  static string Words(string name) {
    if (string.IsNullOrEmpty(name)) return "";
    var sb = new System.Text.StringBuilder();
    for (int k = 0; k < name.Length; k++) {
      char c = name[k];
      if (k == 0) sb.Append(char.ToUpperInvariant(c));
      else if (char.IsUpper(c) && !char.IsUpper(name[k - 1])) sb.Append(' ').Append(c);
      else sb.Append(c);
    }
    return sb.ToString().TrimStart('_');
  }
  internal static IntPtr Attr_name(HandleRef self) => Str(At(self)?.Name ?? "");
  internal static int Attr_type(HandleRef self) => (int)(At(self)?.Type ?? AttrType.Unknown);
  internal static IntPtr Attr_typeString(HandleRef self) {
    var a = At(self);
    if (a == null) return Str("");
    var t = a.Type == AttrType.Array ? a.ElemType.ToString().ToLowerInvariant() + "[]" : a.Type.ToString().ToLowerInvariant();
    return Str(t);
  }
  internal static IntPtr Attr_desc(HandleRef self) { var a = At(self); return Str(a == null ? "" : $"{a.FullPath()} : {Utf8.FromNative(Attr_typeString(self))}"); }
  internal static IntPtr Attr_path(HandleRef self) => Str(At(self)?.FullPath() ?? "");
  internal static bool Attr_isInput(HandleRef self) { var a = At(self); return a != null && !a.IsOutput; }
  internal static bool Attr_isOutput(HandleRef self) => At(self)?.IsOutput ?? false;
  static bool Is(HandleRef self, AttrType t) => At(self)?.Type == t;
  internal static bool Attr_isBool(HandleRef self) => Is(self, AttrType.Bool);
  internal static bool Attr_isInt(HandleRef self) => Is(self, AttrType.Int);
  internal static bool Attr_isUInt(HandleRef self) => Is(self, AttrType.UInt);
  internal static bool Attr_isReal(HandleRef self) => Is(self, AttrType.Real);
  internal static bool Attr_isVec2(HandleRef self) => Is(self, AttrType.Vec2);
  internal static bool Attr_isVec3(HandleRef self) => Is(self, AttrType.Vec3);
  internal static bool Attr_isVec4(HandleRef self) => Is(self, AttrType.Vec4);
  internal static bool Attr_isPos2(HandleRef self) => Is(self, AttrType.Pos2);
  internal static bool Attr_isPos3(HandleRef self) => Is(self, AttrType.Pos3);
  internal static bool Attr_isQuat(HandleRef self) => Is(self, AttrType.Quat);
  internal static bool Attr_isRgba(HandleRef self) => Is(self, AttrType.Rgba);
  internal static bool Attr_isMat3(HandleRef self) => Is(self, AttrType.Mat3);
  internal static bool Attr_isMat4(HandleRef self) => Is(self, AttrType.Mat4);
  internal static bool Attr_isString(HandleRef self) => Is(self, AttrType.String);
  internal static bool Attr_isNode(HandleRef self) => Is(self, AttrType.Node);
  internal static bool Attr_isBuffer__SWIG_1(HandleRef self) => Is(self, AttrType.Buffer);
  internal static bool Attr_isBuffer__SWIG_0(HandleRef self, int type) => Is(self, AttrType.Buffer) && (At(self) as NativeInput)?.Value is NativeBuffer b && b.Type == (DataType)type;
  internal static IntPtr Attr_node(HandleRef self) => Wrap<NativeNode>(At(self)?.Node);
  internal static ulong Attr_index(HandleRef self) {
    var a = At(self);
    if (a == null) return 0;
    if (a.Index >= 0) return (ulong)a.Index;
    if (a.Parent != null) return (ulong)a.Parent.Children.IndexOf((NativeInput)a);
    return (ulong)(a.IsOutput ? a.Node.Outputs.IndexOf((NativeOutput)a) : a.Node?.Inputs.IndexOf((NativeInput)a) ?? 0);
  }
  internal static IntPtr Attr_info(HandleRef self) => Wrap<NativeAttrInfo>(At(self)?.Info);
  internal static bool Attr_setInfo(HandleRef self, HandleRef info) {
    var a = At(self); var f = Inf(info);
    if (a == null) { SWIGPendingException.Set(new NullReferenceException("setInfo on an empty attribute")); return false; }
    if (f == null) return false;
    a.Info = f.Clone();
    return true;
  }
  internal static bool Attr_accepts__SWIG_0(HandleRef self, HandleRef type) => Accepts(At(self)?.Info, At(self)?.Node?.Scene, Str(type));
  internal static bool Attr_accepts__SWIG_1(HandleRef self, HandleRef node) {
    var a = At(self); var n = Nd(node);
    if (a == null) { SWIGPendingException.Set(new NullReferenceException("accepts on an empty attribute")); return false; }
    return n != null && Accepts(a.Info, n.Scene, n.Type);
  }
  static bool Accepts(NativeAttrInfo f, NativeScene s, string type) =>
    f != null && type != null && (f.Accepts.Count == 0 || f.Accepts.Any(t => (s?.Defs ?? NativeDefs.Builtin).IsTypeOf(type, t)));
  internal static IntPtr Attr_accepted(HandleRef self) => Wrap(new List<object>(At(self)?.Info.Accepts ?? new List<string>()));
  internal static bool Attr_setAccepted(HandleRef self, HandleRef types) {
    var a = At(self);
    if (a == null) { SWIGPendingException.Set(new NullReferenceException("setAccepted on an empty attribute")); return false; }
    a.Info.Accepts = (Target<List<object>>(types) ?? new List<object>()).Cast<string>().ToList();
    return true;
  }
  internal static IntPtr Attr_label__SWIG_0(HandleRef self, HandleRef lang) { var a = At(self); if (a == null) return Str(""); var l = NativeAttrInfo.Lang(a.Info.Labels, Str(lang)); return Str(l != "" ? l : Words(a.Name)); }
  internal static IntPtr Attr_label__SWIG_1(HandleRef self) => Attr_label__SWIG_0(self, new HandleRef(null, IntPtr.Zero));
  internal static IntPtr Attr_help__SWIG_0(HandleRef self, HandleRef lang) => Str(NativeAttrInfo.Lang(At(self)?.Info.Helps ?? new Dictionary<string, string>(), Str(lang)));
  internal static IntPtr Attr_help__SWIG_1(HandleRef self) => Attr_help__SWIG_0(self, new HandleRef(null, IntPtr.Zero));
  internal static bool Attr_setLabel__SWIG_0(HandleRef self, HandleRef label, HandleRef lang) => SetText(At(self)?.Info.Labels, label, lang);
  internal static bool Attr_setLabel__SWIG_1(HandleRef self, HandleRef label) => SetText(At(self)?.Info.Labels, label, new HandleRef(null, IntPtr.Zero));
  internal static bool Attr_setHelp__SWIG_0(HandleRef self, HandleRef help, HandleRef lang) => SetText(At(self)?.Info.Helps, help, lang);
  internal static bool Attr_setHelp__SWIG_1(HandleRef self, HandleRef help) => SetText(At(self)?.Info.Helps, help, new HandleRef(null, IntPtr.Zero));
  static bool SetText(Dictionary<string, string> d, HandleRef text, HandleRef lang) {
    if (d == null) return false;
    var l = Str(lang);
    d[string.IsNullOrEmpty(l) ? "en" : l] = Str(text) ?? "";
    return true;
  }

  // ---- AttrInfo ----
  internal static IntPtr new_AttrInfo() => Wrap(new NativeAttrInfo());
  internal static void delete_AttrInfo(HandleRef self) => Release(self);
  internal static IntPtr AttrInfo_impl(HandleRef self) => Inf(self) == null ? IntPtr.Zero : self.Handle;
  internal static bool AttrInfo_op_EqualTo(HandleRef a, HandleRef b) => Inf(a) == Inf(b);
  internal static bool AttrInfo_accepts__SWIG_0(HandleRef self, HandleRef type) => Accepts(Inf(self), null, Str(type));
  internal static bool AttrInfo_accepts__SWIG_1(HandleRef self, HandleRef node) {
    var f = Inf(self); var n = Nd(node);
    if (f == null) { SWIGPendingException.Set(new NullReferenceException("accepts on an empty AttrInfo")); return false; }
    return n != null && Accepts(f, n.Scene, n.Type);
  }
  internal static IntPtr AttrInfo_accepted(HandleRef self) => Wrap(new List<object>(Inf(self)?.Accepts ?? new List<string>()));
  internal static bool AttrInfo_setAccepted(HandleRef self, HandleRef types) {
    var f = Inf(self);
    if (f == null) { SWIGPendingException.Set(new NullReferenceException("setAccepted on an empty AttrInfo")); return false; }
    f.Accepts = (Target<List<object>>(types) ?? new List<object>()).Cast<string>().ToList();
    return true;
  }
  internal static IntPtr AttrInfo_label__SWIG_0(HandleRef self, HandleRef lang) => Str(NativeAttrInfo.Lang(Inf(self)?.Labels ?? new Dictionary<string, string>(), Str(lang)));
  internal static IntPtr AttrInfo_label__SWIG_1(HandleRef self) => AttrInfo_label__SWIG_0(self, new HandleRef(null, IntPtr.Zero));
  internal static IntPtr AttrInfo_help__SWIG_0(HandleRef self, HandleRef lang) => Str(NativeAttrInfo.Lang(Inf(self)?.Helps ?? new Dictionary<string, string>(), Str(lang)));
  internal static IntPtr AttrInfo_help__SWIG_1(HandleRef self) => AttrInfo_help__SWIG_0(self, new HandleRef(null, IntPtr.Zero));
  internal static bool AttrInfo_setLabel__SWIG_0(HandleRef self, HandleRef label, HandleRef lang) => SetText(Inf(self)?.Labels, label, lang);
  internal static bool AttrInfo_setLabel__SWIG_1(HandleRef self, HandleRef label) => SetText(Inf(self)?.Labels, label, new HandleRef(null, IntPtr.Zero));
  internal static bool AttrInfo_setHelp__SWIG_0(HandleRef self, HandleRef help, HandleRef lang) => SetText(Inf(self)?.Helps, help, lang);
  internal static bool AttrInfo_setHelp__SWIG_1(HandleRef self, HandleRef help) => SetText(Inf(self)?.Helps, help, new HandleRef(null, IntPtr.Zero));
  internal static ulong AttrInfo_precision(HandleRef self) => Inf(self)?.Precision ?? 0;
  internal static bool AttrInfo_setPrecision(HandleRef self, ulong v) { var f = Inf(self); if (f == null) return false; f.Precision = v; return true; }
  internal static double AttrInfo_step(HandleRef self) => Inf(self)?.Step ?? 0;
  internal static bool AttrInfo_setStep(HandleRef self, double v) { var f = Inf(self); if (f == null) return false; f.Step = v; return true; }
  internal static bool AttrInfo_realtime(HandleRef self) => Inf(self)?.Realtime ?? false;
  internal static bool AttrInfo_setRealtime(HandleRef self, bool v) { var f = Inf(self); if (f == null) return false; f.Realtime = v; return true; }
  internal static IntPtr AttrInfo_units(HandleRef self) => Str(Inf(self)?.Units ?? "");
  internal static bool AttrInfo_setUnits(HandleRef self, HandleRef v) { var f = Inf(self); if (f == null) return false; f.Units = Str(v) ?? ""; return true; }
  internal static bool AttrInfo_isEnum(HandleRef self) => (Inf(self)?.Items.Count ?? 0) > 0;
  internal static ulong AttrInfo_enumItemCount(HandleRef self) => (ulong)(Inf(self)?.Items.Count ?? 0);
  internal static IntPtr AttrInfo_enumItem(HandleRef self, ulong k) { var f = Inf(self); return Wrap<NativeEnumItem>(f != null && k < (ulong)f.Items.Count ? f.Items[(int)k] : null); }
  internal static IntPtr AttrInfo_findEnumItem__SWIG_0(HandleRef self, long v) => Wrap<NativeEnumItem>(Inf(self)?.Find(v));
  internal static IntPtr AttrInfo_findEnumItem__SWIG_1(HandleRef self, double v) => Wrap<NativeEnumItem>(Inf(self)?.Find(v));
  internal static IntPtr AttrInfo_findEnumItem__SWIG_2(HandleRef self, HandleRef v) => Wrap<NativeEnumItem>(Inf(self)?.Find(Str(v) ?? ""));
  static IntPtr AddItem(HandleRef self, object v, HandleRef label, HandleRef help) {
    var f = Inf(self);
    if (f == null) return Wrap<NativeEnumItem>(null);
    var it = f.AddItem(v, Str(label), Str(help));
    return Wrap(it);
  }
  static readonly HandleRef none = new HandleRef(null, IntPtr.Zero);
  /// <summary>
  /// The lang argument of this overload and of the other two five-argument overloads is dropped, so
  /// the label and help are stored with no language, whereas the native library uses the language
  /// it is passed.
  /// </summary>
  internal static IntPtr AttrInfo_addEnumItem__SWIG_0(HandleRef self, long v, HandleRef label, HandleRef help, HandleRef lang) => AddItem(self, v, label, help);
  internal static IntPtr AttrInfo_addEnumItem__SWIG_1(HandleRef self, long v, HandleRef label, HandleRef help) => AddItem(self, v, label, help);
  internal static IntPtr AttrInfo_addEnumItem__SWIG_2(HandleRef self, long v, HandleRef label) => AddItem(self, v, label, none);
  internal static IntPtr AttrInfo_addEnumItem__SWIG_3(HandleRef self, long v) => AddItem(self, v, none, none);
  internal static IntPtr AttrInfo_addEnumItem__SWIG_4(HandleRef self, double v, HandleRef label, HandleRef help, HandleRef lang) => AddItem(self, v, label, help);
  internal static IntPtr AttrInfo_addEnumItem__SWIG_5(HandleRef self, double v, HandleRef label, HandleRef help) => AddItem(self, v, label, help);
  internal static IntPtr AttrInfo_addEnumItem__SWIG_6(HandleRef self, double v, HandleRef label) => AddItem(self, v, label, none);
  internal static IntPtr AttrInfo_addEnumItem__SWIG_7(HandleRef self, double v) => AddItem(self, v, none, none);
  internal static IntPtr AttrInfo_addEnumItem__SWIG_8(HandleRef self, HandleRef v, HandleRef label, HandleRef help, HandleRef lang) => AddItem(self, Str(v), label, help);
  internal static IntPtr AttrInfo_addEnumItem__SWIG_9(HandleRef self, HandleRef v, HandleRef label, HandleRef help) => AddItem(self, Str(v), label, help);
  internal static IntPtr AttrInfo_addEnumItem__SWIG_10(HandleRef self, HandleRef v, HandleRef label) => AddItem(self, Str(v), label, none);
  internal static IntPtr AttrInfo_addEnumItem__SWIG_11(HandleRef self, HandleRef v) => AddItem(self, Str(v), none, none);

  // ---- EnumItem ----
  static NativeEnumItem Ei(HandleRef h) => Target<NativeEnumItem>(h);
  internal static void delete_EnumItem(HandleRef self) => Release(self);
  internal static bool EnumItem_valid(HandleRef self) => Ei(self) != null;
  internal static ulong EnumItem_index(HandleRef self) => (ulong)(Ei(self)?.Index ?? 0);
  internal static long EnumItem_intValue(HandleRef self) { var v = Ei(self)?.Value; return v is string s ? (long.TryParse(s, out var x) ? x : Ei(self).Index) : Convert.ToInt64(v ?? 0L); }
  internal static double EnumItem_realValue(HandleRef self) { var v = Ei(self)?.Value; return v is string s ? (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x) ? x : 0) : Convert.ToDouble(v ?? 0.0); }
  internal static IntPtr EnumItem_strValue(HandleRef self) => Str(Convert.ToString(Ei(self)?.Value ?? "", System.Globalization.CultureInfo.InvariantCulture));
  internal static IntPtr EnumItem_label(HandleRef self) => Str(Ei(self)?.Label ?? "");
  internal static IntPtr EnumItem_help(HandleRef self) => Str(Ei(self)?.Help ?? "");
}

}
