// Stand-in for the renderer's native library (not the real one): the in-memory scene graph behind
// Scene, Node, Input and Output. Written from the plug-in's uses; no rendering here.
//
// Main members (for the other stand-in files, e.g. the engine):
//   NativeHandle       one per wrapper: PInvoke.Wrap(target) makes a handle, PInvoke.Target<T>(HandleRef|IntPtr)
//                      reads it back, delete_X drops it. X.instanceCount() counts the scenes that live handles
//                      (wrappers, engines) hold, and their nodes, inputs and outputs.
//   NativeDefs         node type definitions (JSON as Scene.parseDefs takes it; nodes.txt is the built-in set):
//                      Get(type), IsTypeOf(type, base), Types.
//   NativeScene        Nodes (in creation order), Find(name), Create(type, name, displayName), Remove(node),
//                      Global(create), World(create), Settings(create), Camera(), BeautyPass(), Location,
//                      event/undo groups and observers (Fire*), Defs.
//   NativeNode         Scene, Type, Name, DisplayName, Def, Inputs, Outputs, Input(name), Output(name), IsTypeOf(t).
//   NativeInput        Name, Type, ElemType, Node, Parent, Index, Value (boxed bool/long/ulong/double/string/
//                      Vec2..Mat4/Rgba/NativeNode/NativeBuffer), Children (object members or array elements),
//                      Link (a NativeOutput), Set(value) (converts and fires events), AsReal()/AsNode()/....
//   NativeOutput       Name, Type, Node.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace bella {

/// <summary>What a handle stands for: one per wrapper, so disposing one wrapper leaves the others valid.</summary>
internal sealed class NativeHandle {
  internal readonly object Target;
  internal readonly Type Kind;
  internal NativeHandle(object target, Type kind) { Target = target; Kind = kind; }
}

internal sealed class NativeBuffer {
  internal DataType Type;
  internal int Stride;
  internal ulong Count;
  internal byte[] Data;
  public override bool Equals(object o) => o is NativeBuffer b && b.Type == Type && b.Count == Count && b.Data.SequenceEqual(Data);
  public override int GetHashCode() => (int)Count;
}

internal sealed class NativeEnumItem {
  internal int Index;
  internal object Value; // long, double or string
  internal string Label, Help;
}

/// <summary>Metadata of an attribute (AttrInfo): labels and help per language, ranges, enum items, accepted node types.</summary>
internal sealed class NativeAttrInfo {
  internal Dictionary<string, string> Labels = new Dictionary<string, string>(), Helps = new Dictionary<string, string>();
  internal string Units = "";
  internal ulong Precision = 3;
  internal double Step = 0.1;
  internal bool Realtime = true;
  internal double? HardMin, HardMax, SoftMin, SoftMax;
  internal List<NativeEnumItem> Items = new List<NativeEnumItem>();
  internal List<string> Accepts = new List<string>();

  internal NativeAttrInfo Clone() {
    var c = (NativeAttrInfo)MemberwiseClone();
    c.Labels = new Dictionary<string, string>(Labels); c.Helps = new Dictionary<string, string>(Helps);
    c.Items = Items.Select(i => new NativeEnumItem { Index = i.Index, Value = i.Value, Label = i.Label, Help = i.Help }).ToList();
    c.Accepts = new List<string>(Accepts);
    return c;
  }
  internal static string Lang(Dictionary<string, string> d, string lang) =>
    d.TryGetValue(string.IsNullOrEmpty(lang) ? "en" : lang, out var s) ? s : d.TryGetValue("en", out s) ? s : "";
  internal NativeEnumItem AddItem(object value, string label, string help) {
    var it = new NativeEnumItem { Index = Items.Count, Value = value, Label = label ?? value?.ToString(), Help = help ?? "" };
    Items.Add(it);
    return it;
  }
  internal NativeEnumItem Find(object value) => Items.FirstOrDefault(i =>
    value is string s ? i.Value is string t && t == s : i.Value is string ? false : Convert.ToDouble(i.Value, CultureInfo.InvariantCulture) == Convert.ToDouble(value, CultureInfo.InvariantCulture));
}

/// <summary>An attribute of a node type: its type, default, metadata, and members (object) or element template (array).</summary>
internal sealed class NativeAttrDef {
  internal string Name;
  internal AttrType Type;
  internal AttrType ElemType = AttrType.Unknown; // for Array
  internal object Value;                         // default
  internal int Count;                            // default element count of an array
  internal List<NativeAttrDef> Members = new List<NativeAttrDef>();
  internal NativeAttrInfo Info = new NativeAttrInfo();
}

internal sealed class NativeNodeDef {
  internal string Type;
  internal List<string> Bases = new List<string>();
  internal bool IsAbstract, IsInternal;
  internal string Category = "", Icon = "";
  internal NativeAttrInfo Info = new NativeAttrInfo();
  internal List<NativeAttrDef> Inputs = new List<NativeAttrDef>(), Outputs = new List<NativeAttrDef>();
  internal object Layout; // the JSON "layout" array, if any
}

/// <summary>Node type definitions, parsed from JSON of the form {"type": {"bases": [...], "abstract": true, "inputs": {...}, "outputs": {...}, "layout": [...]}}.</summary>
internal sealed class NativeDefs {
  internal readonly List<NativeNodeDef> Types = new List<NativeNodeDef>();

  internal NativeNodeDef Get(string type) => type == null ? null : Types.FirstOrDefault(t => t.Type == type);

  internal bool IsTypeOf(string type, string baseType) {
    if (type == baseType) return true;
    var d = Get(type);
    return d != null && d.Bases.Any(b => b != type && IsTypeOf(b, baseType));
  }

  /// <summary>Inputs of a type with its bases' first ("node" always counts as a base).</summary>
  internal List<NativeAttrDef> AllInputs(string type) => All(type, d => d.Inputs, new HashSet<string>());
  internal List<NativeAttrDef> AllOutputs(string type) => All(type, d => d.Outputs, new HashSet<string>());

  List<NativeAttrDef> All(string type, Func<NativeNodeDef, List<NativeAttrDef>> sel, HashSet<string> seen) {
    var res = new List<NativeAttrDef>();
    var d = Get(type);
    if (d == null || !seen.Add(type)) return res;
    var bases = d.Bases.ToList();
    if (type != "node" && !bases.Contains("node") && Get("node") != null) bases.Insert(0, "node");
    foreach (var b in bases)
      foreach (var a in All(b, sel, seen)) if (!res.Any(r => r.Name == a.Name)) res.Add(a);
    foreach (var a in sel(d)) { res.RemoveAll(r => r.Name == a.Name); res.Add(a); }
    return res;
  }

  static NativeDefs builtin;
  internal static NativeDefs Builtin {
    get {
      if (builtin == null) {
        var d = new NativeDefs();
        var asm = typeof(NativeDefs).Assembly;
        var res = asm.GetManifestResourceNames().First(n => n.EndsWith("nodes.txt"));
        using (var r = new StreamReader(asm.GetManifestResourceStream(res))) d.Parse(r.ReadToEnd());
        builtin = d;
      }
      return builtin;
    }
  }

  /// <summary>Adds (or replaces) the types in a JSON text. Throws FormatException on bad JSON.</summary>
  internal void Parse(string json) {
    var root = Json.Parse(json) as Json.Obj ?? throw new FormatException("node definitions: expected an object");
    foreach (var kv in root) {
      var o = kv.Value as Json.Obj ?? new Json.Obj();
      var d = new NativeNodeDef { Type = kv.Key };
      if (o.Get("bases") is List<object> b) d.Bases.AddRange(b.Select(x => x.ToString()));
      d.IsAbstract = o.Get("abstract") is bool ab && ab;
      d.IsInternal = o.Get("internal") is bool itl && itl;
      d.Category = o.Get("category") as string ?? "";
      d.Icon = o.Get("icon") as string ?? "";
      ReadText(o.Get("help"), d.Info.Helps);
      ReadText(o.Get("label"), d.Info.Labels);
      d.Layout = o.Get("layout");
      if (o.Get("inputs") is Json.Obj ins) foreach (var a in ins) d.Inputs.Add(ReadAttr(a.Key, a.Value as Json.Obj ?? new Json.Obj()));
      if (o.Get("outputs") is Json.Obj outs) foreach (var a in outs) d.Outputs.Add(ReadAttr(a.Key, a.Value as Json.Obj ?? new Json.Obj()));
      Types.RemoveAll(t => t.Type == d.Type);
      Types.Add(d);
    }
  }

  static void ReadText(object v, Dictionary<string, string> into) {
    if (v is string s) into["en"] = s;
    else if (v is Json.Obj o) foreach (var kv in o) into[kv.Key] = kv.Value?.ToString() ?? "";
  }

  internal static AttrType TypeOf(string s, out AttrType elem) {
    elem = AttrType.Unknown;
    if (s.EndsWith("[]")) { elem = TypeOf(s.Substring(0, s.Length - 2), out _); return AttrType.Array; }
    foreach (AttrType t in Enum.GetValues(typeof(AttrType)))
      if (string.Equals(t.ToString(), s, StringComparison.OrdinalIgnoreCase)) return t;
    return AttrType.Unknown;
  }

  static NativeAttrDef ReadAttr(string name, Json.Obj o) {
    var a = new NativeAttrDef { Name = name };
    a.Type = TypeOf(o.Get("type") as string ?? "string", out a.ElemType);
    if (o.Get("inputs") is Json.Obj ms) foreach (var m in ms) a.Members.Add(ReadAttr(m.Key, m.Value as Json.Obj ?? new Json.Obj()));
    if (a.Type == AttrType.Array && a.ElemType == AttrType.Unknown) a.ElemType = AttrType.Object;
    if (o.Get("count") is double c) a.Count = (int)c;
    var vt = a.Type == AttrType.Array ? a.ElemType : a.Type;
    if (o.Get("value") is object v && a.Type != AttrType.Array && a.Type != AttrType.Object) a.Value = NativeValue.FromJson(v, vt);
    var i = a.Info;
    ReadText(o.Get("label"), i.Labels);
    ReadText(o.Get("help"), i.Helps);
    i.Units = o.Get("units") as string ?? "";
    if (o.Get("prec") is double p) i.Precision = (ulong)p;
    if (o.Get("step") is double st) i.Step = st;
    if (o.Get("rt") is bool rt) i.Realtime = rt;
    if (o.Get("min") is double mn) i.HardMin = mn;
    if (o.Get("max") is double mx) i.HardMax = mx;
    if (o.Get("smin") is double smn) i.SoftMin = smn;
    if (o.Get("smax") is double smx) i.SoftMax = smx;
    if (o.Get("accepts") is List<object> acc) i.Accepts.AddRange(acc.Select(x => x.ToString()));
    if (o.Get("enum") is Json.Obj en && en.Get("values") is List<object> vals) {
      var labels = (en.Get("labels") as Json.Obj)?.Get("en") as List<object>;
      for (int k = 0; k < vals.Count; k++) {
        object val = vals[k] is double dv ? (vt == AttrType.Real ? (object)dv : (long)dv) : vals[k]?.ToString();
        i.AddItem(val, labels != null && k < labels.Count ? labels[k]?.ToString() : null, null);
      }
    }
    return a;
  }
}

/// <summary>A small JSON reader (objects keep their key order; // and /* */ comments and trailing commas are allowed).</summary>
internal static class Json {
  internal sealed class Obj : List<KeyValuePair<string, object>> {
    internal object Get(string k) { foreach (var kv in this) if (kv.Key == k) return kv.Value; return null; }
  }

  internal static object Parse(string s) {
    int i = 0;
    var v = Value(s, ref i);
    Skip(s, ref i);
    if (i < s.Length) throw new FormatException($"JSON: unexpected '{s[i]}' at {i}");
    return v;
  }

  static void Skip(string s, ref int i) {
    while (i < s.Length) {
      if (char.IsWhiteSpace(s[i])) i++;
      else if (s[i] == '/' && i + 1 < s.Length && s[i + 1] == '/') { while (i < s.Length && s[i] != '\n') i++; }
      else if (s[i] == '/' && i + 1 < s.Length && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2); i = e < 0 ? s.Length : e + 2; }
      else break;
    }
  }

  static object Value(string s, ref int i) {
    Skip(s, ref i);
    if (i >= s.Length) throw new FormatException("JSON: unexpected end");
    char c = s[i];
    if (c == '{') {
      var o = new Obj(); i++;
      for (;;) {
        Skip(s, ref i);
        if (i < s.Length && s[i] == '}') { i++; return o; }
        var k = Value(s, ref i) as string ?? throw new FormatException($"JSON: key expected at {i}");
        Skip(s, ref i);
        if (i >= s.Length || s[i] != ':') throw new FormatException($"JSON: ':' expected at {i}");
        i++;
        o.Add(new KeyValuePair<string, object>(k, Value(s, ref i)));
        Skip(s, ref i);
        if (i < s.Length && s[i] == ',') i++;
        else if (i >= s.Length || s[i] != '}') throw new FormatException($"JSON: ',' or '}}' expected at {i}");
      }
    }
    if (c == '[') {
      var l = new List<object>(); i++;
      for (;;) {
        Skip(s, ref i);
        if (i < s.Length && s[i] == ']') { i++; return l; }
        l.Add(Value(s, ref i));
        Skip(s, ref i);
        if (i < s.Length && s[i] == ',') i++;
        else if (i >= s.Length || s[i] != ']') throw new FormatException($"JSON: ',' or ']' expected at {i}");
      }
    }
    if (c == '"') {
      var sb = new StringBuilder(); i++;
      while (i < s.Length && s[i] != '"') {
        if (s[i] == '\\' && i + 1 < s.Length) {
          char e = s[++i];
          if (e == 'n') sb.Append('\n'); else if (e == 't') sb.Append('\t'); else if (e == 'r') sb.Append('\r');
          else if (e == 'u') { sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16)); i += 4; }
          else sb.Append(e);
          i++;
        } else sb.Append(s[i++]);
      }
      if (i >= s.Length) throw new FormatException("JSON: unterminated string");
      i++;
      return sb.ToString();
    }
    int st = i;
    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '-' || s[i] == '+' || s[i] == '.')) i++;
    var w = s.Substring(st, i - st);
    if (w == "true") return true;
    if (w == "false") return false;
    if (w == "null") return null;
    if (double.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
    throw new FormatException($"JSON: unexpected '{(w.Length > 0 ? w : c.ToString())}' at {st}");
  }

  internal static string Quote(string s) {
    var sb = new StringBuilder("\"");
    foreach (char c in s ?? "") {
      if (c == '"' || c == '\\') sb.Append('\\').Append(c);
      else if (c == '\n') sb.Append("\\n"); else if (c == '\r') sb.Append("\\r"); else if (c == '\t') sb.Append("\\t");
      else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
      else sb.Append(c);
    }
    return sb.Append('"').ToString();
  }
}

/// <summary>Value conversions between the attribute types.</summary>
internal static class NativeValue {
  static readonly CultureInfo C = CultureInfo.InvariantCulture;

  internal static int Width(AttrType t) {
    switch (t) {
      case AttrType.Vec2: case AttrType.Pos2: return 2;
      case AttrType.Vec3: case AttrType.Pos3: return 3;
      case AttrType.Vec4: case AttrType.Quat: case AttrType.Rgba: return 4;
      case AttrType.Mat3: return 9;
      case AttrType.Mat4: return 16;
      default: return 0;
    }
  }

  internal static AttrType TypeOfValue(object v) {
    switch (v) {
      case bool _: return AttrType.Bool;
      case long _: case int _: return AttrType.Int;
      case ulong _: case uint _: return AttrType.UInt;
      case double _: case float _: return AttrType.Real;
      case string _: return AttrType.String;
      case Vec2 _: return AttrType.Vec2;
      case Vec3 _: return AttrType.Vec3;
      case Vec4 _: return AttrType.Vec4;
      case Pos2 _: return AttrType.Pos2;
      case Pos3 _: return AttrType.Pos3;
      case Quat _: return AttrType.Quat;
      case Rgba _: return AttrType.Rgba;
      case Mat3 _: return AttrType.Mat3;
      case Mat4 _: return AttrType.Mat4;
      case NativeNode _: return AttrType.Node;
      case NativeBuffer _: return AttrType.Buffer;
      default: return AttrType.Unknown;
    }
  }

  internal static double[] Nums(object v) {
    switch (v) {
      case Vec2 a: return new[] { a.x, a.y };
      case Pos2 a: return new[] { a.x, a.y };
      case Vec3 a: return new[] { a.x, a.y, a.z };
      case Pos3 a: return new[] { a.x, a.y, a.z };
      case Vec4 a: return new[] { a.x, a.y, a.z, a.w };
      case Quat a: return new[] { a.w, a.x, a.y, a.z };
      case Rgba a: return new[] { a.r, a.g, a.b, a.a };
      case Mat3 a: return new[] { a.m00, a.m01, a.m02, a.m10, a.m11, a.m12, a.m20, a.m21, a.m22 };
      case Mat4 a: return a.ToArray();
      case bool b: return new[] { b ? 1.0 : 0.0 };
      case string _: case null: case NativeNode _: case NativeBuffer _: return null;
      default: return new[] { Convert.ToDouble(v, C) };
    }
  }

  internal static object FromNums(double[] n, AttrType t) {
    double g(int k, double d = 0) => k < n.Length ? n[k] : d;
    switch (t) {
      case AttrType.Bool: return g(0) != 0;
      case AttrType.Int: return (long)g(0);
      case AttrType.UInt: return (ulong)Math.Max(0, g(0));
      case AttrType.Real: return g(0);
      case AttrType.Vec2: return new Vec2(g(0), g(1));
      case AttrType.Pos2: return new Pos2(g(0), g(1));
      case AttrType.Vec3: return new Vec3(g(0), g(1), g(2));
      case AttrType.Pos3: return new Pos3(g(0), g(1), g(2));
      case AttrType.Vec4: return new Vec4(g(0), g(1), g(2), g(3));
      case AttrType.Quat: return new Quat(g(0, 1), g(1), g(2), g(3));
      case AttrType.Rgba: return new Rgba(g(0), g(1), g(2), g(3, 1));
      case AttrType.Mat3: return n.Length == 9 ? new Mat3(n[0], n[1], n[2], n[3], n[4], n[5], n[6], n[7], n[8]) : Mat3.Identity;
      case AttrType.Mat4: return n.Length == 16 ? Mat4.FromArray(n) : Mat4.Identity;
      default: return null;
    }
  }

  internal static object Default(AttrType t) {
    switch (t) {
      case AttrType.String: return "";
      case AttrType.Node: case AttrType.Buffer: case AttrType.Object: case AttrType.Array: case AttrType.Unknown: return null;
      case AttrType.Rgba: return new Rgba(0, 0, 0, 1);
      default: return FromNums(new double[0], t);
    }
  }

  /// <summary>Converts v to type t; false when it cannot.</summary>
  internal static bool TryConvert(object v, AttrType t, out object r) {
    r = null;
    var vt = TypeOfValue(v);
    if (t == AttrType.Node) { r = v as NativeNode; return v == null || v is NativeNode; }
    if (t == AttrType.Buffer) { r = v; return v == null || v is NativeBuffer; }
    if (t == AttrType.String) {
      if (v is string || v == null) { r = v ?? ""; return true; }
      if (v is NativeNode || v is NativeBuffer) return false;
      var n = Nums(v);
      r = n.Length == 1 ? (vt == AttrType.Bool ? ((bool)v ? "true" : "false") : Convert.ToString(v, C)) : string.Join(" ", n.Select(x => x.ToString("R", C)));
      return true;
    }
    if (v is string s) {
      var parts = s.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
      if (t == AttrType.Bool && bool.TryParse(s.Trim(), out var bb)) { r = bb; return true; }
      var nums = new double[parts.Length];
      for (int k = 0; k < parts.Length; k++) if (!double.TryParse(parts[k], NumberStyles.Float, C, out nums[k])) return false;
      if (nums.Length == 0) return false;
      r = FromNums(nums, t);
      return r != null;
    }
    var vn = Nums(v);
    if (vn == null) return false;
    int w = Width(t);
    if (w == 0 && vn.Length != 1) return false;
    if (w > 0 && vn.Length != w && !(vn.Length == 1) && !(t == AttrType.Rgba && vn.Length == 3)) {
      // same width of other kinds converts (Vec3 <-> Pos3, Vec4 <-> Rgba); a scalar fills every component
      return false;
    }
    if (w > 0 && vn.Length == 1 && vt != AttrType.Unknown) vn = Enumerable.Repeat(vn[0], w).ToArray();
    r = FromNums(vn, t);
    return r != null;
  }

  internal static object FromJson(object v, AttrType t) {
    if (v is Json.Obj o) {
      string[] keys = t == AttrType.Rgba ? new[] { "r", "g", "b", "a" } : t == AttrType.Quat ? new[] { "w", "x", "y", "z" } : new[] { "x", "y", "z", "w" };
      var n = keys.Where(k => o.Get(k) is double).Select(k => (double)o.Get(k)).ToList();
      if (t == AttrType.Rgba && n.Count == 3) n.Add(1);
      return FromNums(n.ToArray(), t);
    }
    if (v is List<object> l) return FromNums(l.Select(x => Convert.ToDouble(x, C)).ToArray(), t);
    return TryConvert(v, t, out var r) ? r : Default(t);
  }

  /// <summary>Text of a value for the scene file (see NativeSceneFile).</summary>
  internal static string Text(object v) {
    switch (v) {
      case null: return "-";
      case string s: return Json.Quote(s);
      case bool b: return b ? "true" : "false";
      case NativeNode n: return "@" + n.Name;
      case NativeBuffer b: return $"buf {(int)b.Type} {b.Stride} {b.Count} {Convert.ToBase64String(b.Data)}";
      default: return string.Join(" ", Nums(v).Select(x => x.ToString("R", C)));
    }
  }

  internal static bool Equal(object a, object b) => a == null ? b == null : a.Equals(b);
}

internal abstract class NativeAttr {
  internal string Name;
  internal AttrType Type;
  internal AttrType ElemType;
  internal NativeNode Node;
  internal NativeInput Parent;
  internal int Index = -1; // index within an array parent
  internal NativeAttrInfo Info = new NativeAttrInfo();
  internal abstract bool IsOutput { get; }

  /// <summary>Path within the node: name, name.member, name[2].member.</summary>
  internal string PathInNode() {
    if (Parent == null) return Name;
    return Parent.PathInNode() + (Index >= 0 ? "[" + Index + "]" : "." + Name);
  }
  internal string FullPath() => (Node?.Name ?? "") + "." + PathInNode();
}

internal sealed class NativeOutput : NativeAttr {
  internal override bool IsOutput => true;
}

internal sealed class NativeInput : NativeAttr {
  internal object Value;
  internal object Default;      // value of the definition, or of setDefaultVal
  internal bool IsSet;          // set since creation (written to scene files)
  internal bool Dynamic;        // made by createInput, not by the type definition
  internal bool OutputDisabled;
  internal List<NativeInput> Children = new List<NativeInput>();
  internal NativeOutput Link;
  internal NativeAttrDef Def;   // element template (arrays) or member list (objects)
  internal override bool IsOutput => false;

  internal static NativeInput Make(NativeAttrDef d, NativeNode node, NativeInput parent) {
    var i = new NativeInput { Name = d.Name, Type = d.Type, ElemType = d.ElemType, Node = node, Parent = parent, Def = d, Info = d.Info.Clone() };
    i.Value = i.Default = d.Value ?? NativeValue.Default(d.Type);
    if (d.Type == AttrType.Object) foreach (var m in d.Members) i.Children.Add(Make(m, node, i));
    if (d.Type == AttrType.Array) for (int k = 0; k < d.Count; k++) i.AddElement(false);
    return i;
  }

  /// <summary>A detached input that only carries a value (the binding's implicit conversions).</summary>
  internal static NativeInput Of(object v) => new NativeInput { Name = "", Type = NativeValue.TypeOfValue(v), Value = v, IsSet = true };

  internal NativeInput AddElement(bool fire = true) {
    var ed = new NativeAttrDef { Name = "", Type = ElemType == AttrType.Unknown ? AttrType.Object : ElemType, Members = Def?.Members ?? new List<NativeAttrDef>(), Info = Def?.Info ?? new NativeAttrInfo() };
    if (ed.Type == AttrType.Array) ed.ElemType = AttrType.Object;
    var e = Make(ed, Node, this);
    e.Name = Name;
    e.Index = Children.Count;
    Children.Add(e);
    if (fire) { IsSet = true; Node?.Scene?.FireInput(NativeScene.Ev.InputAdded, e); Changed(); }
    return e;
  }

  internal void RemoveChild(int index) {
    if (index < 0 || index >= Children.Count) return;
    var c = Children[index];
    Children.RemoveAt(index);
    for (int k = 0; k < Children.Count; k++) Children[k].Index = Type == AttrType.Array ? k : -1;
    IsSet = true;
    Node?.Scene?.FireInput(NativeScene.Ev.InputRemoved, c);
    Changed();
  }

  internal NativeInput Member(string name) => Children.FirstOrDefault(c => c.Index < 0 && c.Name == name);
  internal NativeInput Element(long k) => k >= 0 && k < Children.Count && Type == AttrType.Array ? Children[(int)k] : null;

  /// <summary>Sets a value converted to this input's type, or a node link for a node given to a non-node input. False when it does not convert.</summary>
  internal bool Set(object v) {
    if (v is NativeNode n && Type != AttrType.Node) {
      var o = n.Outputs.FirstOrDefault(x => x.Type == Type) ?? n.Outputs.FirstOrDefault();
      return o != null && Connect(o);
    }
    if (v == null && Type != AttrType.Node && Type != AttrType.Buffer && Type != AttrType.String) return Disconnect();
    if (!NativeValue.TryConvert(v, Type, out var r)) return false;
    bool linked = Link != null;
    Link = null;
    if (NativeValue.Equal(r, Value) && IsSet && !linked) return true;
    Value = r;
    IsSet = true;
    Changed();
    return true;
  }

  internal bool Connect(NativeOutput o) {
    if (o == null) return Disconnect();
    Link = o;
    IsSet = true;
    Node?.Scene?.FireInput(NativeScene.Ev.InputConnected, this);
    Node?.FireInput(NativeNode.Ev.InputConnected, this);
    return true;
  }

  internal bool Disconnect() {
    if (Link == null) return true;
    Link = null;
    Node?.Scene?.FireInput(NativeScene.Ev.InputConnected, this);
    Node?.FireInput(NativeNode.Ev.InputConnected, this);
    return true;
  }

  internal void Changed() {
    for (var p = Parent; p != null; p = p.Parent) p.IsSet = true;
    Node?.Scene?.FireInput(NativeScene.Ev.InputChanged, this);
    Node?.FireInput(NativeNode.Ev.InputChanged, this);
  }

  /// <summary>Copies value, link and elements from another input (cloning nodes, assigning input to input).</summary>
  internal void CopyFrom(NativeInput s, Func<NativeNode, NativeNode> map = null) {
    map = map ?? (x => x);
    if (s.Type == AttrType.Object || s.Type == AttrType.Array) {
      if (Type == AttrType.Array) { Children.Clear(); foreach (var c in s.Children) AddElement(false).CopyFrom(c, map); }
      else foreach (var c in s.Children) Member(c.Name)?.CopyFrom(c, map);
      IsSet = s.IsSet;
      return;
    }
    Value = s.Value is NativeNode n ? map(n) : s.Value;
    Link = s.Link == null ? null : map(s.Link.Node)?.Output(s.Link.Name) ?? s.Link;
    IsSet = s.IsSet;
    OutputDisabled = s.OutputDisabled;
  }

  internal NativeNode AsNode() => Link?.Node ?? Value as NativeNode;
}

/// <summary>A node of a type, with the inputs and outputs its type definition gives.</summary>
internal sealed class NativeNode {
  internal enum Ev { Removed, Renamed, Converted, InputChanged, InputConnected }
  internal NativeScene Scene;
  internal string Type, Name, DisplayName = "";
  internal NativeNodeDef Def;
  internal bool IsDefinition;   // made by Scene.defineNode: createInput adds to the type
  internal List<NativeInput> Inputs = new List<NativeInput>();
  internal List<NativeOutput> Outputs = new List<NativeOutput>();
  internal List<NativeObserver> Observers = new List<NativeObserver>();

  internal NativeInput Input(string name) => Inputs.FirstOrDefault(i => i.Name == name);
  internal NativeOutput Output(string name) => Outputs.FirstOrDefault(o => o.Name == name);
  internal bool IsTypeOf(string t) => (Scene?.Defs ?? NativeDefs.Builtin).IsTypeOf(Type, t);

  /// <summary>Finds an input by path: "a", "a.b", "a[2].b".</summary>
  internal NativeInput ByPath(string path) {
    NativeInput cur = null;
    foreach (var part in path.Replace("[", ".[").Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries)) {
      if (part.StartsWith("[")) {
        if (cur == null || !long.TryParse(part.Trim('[', ']'), out var k)) return null;
        while (cur.Type == AttrType.Array && cur.Children.Count <= k) cur.AddElement(false);
        cur = cur.Element(k);
      } else cur = cur == null ? Input(part) : cur.Member(part);
      if (cur == null) return null;
    }
    return cur;
  }

  internal void FireInput(Ev e, NativeInput i) { // a node's own observers hear its inputs even while the scene's events are off
    foreach (var o in Observers.ToArray()) o.Call((int)e, i);
  }
  internal void Fire(Ev e, object arg = null) {
    if (Scene != null && Scene.EventsDisabled > 0) return;
    foreach (var o in Observers.ToArray()) o.Call((int)e, arg);
  }
}

/// <summary>A registered NodeObserver/SceneObserver/SceneProgress: its director delegates (null where not overridden).</summary>
internal sealed class NativeObserver {
  internal Delegate[] Slots = new Delegate[0];
  internal void Call(int slot, params object[] args) {
    if (slot >= Slots.Length || Slots[slot] == null) return;
    var ps = Slots[slot].Method.GetParameters();
    var a = new object[ps.Length];
    for (int k = 0; k < ps.Length; k++) {
      var v = k < args.Length ? args[k] : null;
      a[k] = ps[k].ParameterType == typeof(IntPtr) ? (v is string s ? PInvoke.Str(s) : PInvoke.Wrap(v)) : v;
    }
    Slots[slot].DynamicInvoke(a);
  }
}

/// <summary>A scene: nodes by name, definitions, observers, event and undo groups.</summary>
internal sealed class NativeScene {
  internal enum Ev { NodeAdded, NodeRemoved, NodeRenamed, NodeConverted, InputAdded, InputRemoved, InputChanged, InputConnected, BeginEventGroup, EndEventGroup, BeginUndoGroup, EndUndoGroup }
  internal NativeDefs Defs = new NativeDefs();
  internal List<NativeNode> Nodes = new List<NativeNode>();
  internal Dictionary<string, NativeNode> Removed = new Dictionary<string, NativeNode>();
  internal List<NativeObserver> Observers = new List<NativeObserver>();
  internal int EventsDisabled, UndoDisabled, EventGroups, UndoGroups;
  internal string Location = "";

  internal NativeNode Find(string name) => name == null ? null : Nodes.FirstOrDefault(n => n.Name == name);

  internal string UniqueName(string name) {
    if (Find(name) == null) return name;
    for (int k = 1; ; k++) if (Find(name + k) == null) return name + k;
  }

  /// <summary>Creates a node of a defined, non-abstract type; null for an unknown type.</summary>
  internal NativeNode Create(string type, string name = null, string displayName = null, bool fire = true) {
    var d = Defs.Get(type);
    if (d == null || d.IsAbstract) return null;
    var n = new NativeNode { Scene = this, Type = type, Def = d, DisplayName = displayName ?? "" };
    n.Name = UniqueName(string.IsNullOrEmpty(name) ? type : name);
    foreach (var a in Defs.AllInputs(type)) n.Inputs.Add(NativeInput.Make(a, n, null));
    foreach (var a in Defs.AllOutputs(type)) n.Outputs.Add(new NativeOutput { Name = a.Name, Type = a.Type, ElemType = a.ElemType, Node = n, Info = a.Info.Clone() });
    Removed.Remove(n.Name);
    Nodes.Add(n);
    if (fire) FireNode(Ev.NodeAdded, n);
    return n;
  }

  internal void Remove(NativeNode n) {
    if (n == null || n.Scene != this || !Nodes.Remove(n)) return;
    Removed[n.Name] = n;
    // references to the node from other nodes' inputs are cleared
    foreach (var o in Nodes) foreach (var i in All(o)) {
      if (i.Value == n) i.Value = null;
      if (i.Link?.Node == n) i.Link = null;
    }
    FireNode(Ev.NodeRemoved, n);
    n.Fire(NativeNode.Ev.Removed);
  }

  internal NativeNode Restore(string name) {
    if (name == null || !Removed.TryGetValue(name, out var n) || Find(name) != null) return null;
    Removed.Remove(name);
    Nodes.Add(n);
    FireNode(Ev.NodeAdded, n);
    return n;
  }

  internal void Rename(NativeNode n, string name) {
    var prev = n.Name;
    if (prev == name || string.IsNullOrEmpty(name)) return;
    n.Name = UniqueName(name);
    FireNode(Ev.NodeRenamed, n, prev);
    n.Fire(NativeNode.Ev.Renamed, prev);
  }

  internal static IEnumerable<NativeInput> All(NativeNode n) {
    var stack = new Stack<NativeInput>(n.Inputs.AsEnumerable().Reverse());
    while (stack.Count > 0) {
      var i = stack.Pop();
      yield return i;
      for (int k = i.Children.Count - 1; k >= 0; k--) stack.Push(i.Children[k]);
    }
  }

  // the well-known nodes: global -> states[currentState] -> settings -> camera/beautyPass/environment; global.world
  internal NativeNode Global(bool create) {
    var g = Nodes.FirstOrDefault(n => n.Type == "global");
    if (g == null && create) g = Create("global", "global");
    if (g != null && create && World(false) == null) {
      var w = Find("world") ?? Create("xform", "world");
      g.Input("world")?.Set(w);
    }
    return g;
  }
  internal NativeNode World(bool create) {
    var g = create ? Global(true) : Nodes.FirstOrDefault(n => n.Type == "global");
    return g?.Input("world")?.AsNode() ?? Nodes.FirstOrDefault(n => n.Name == "world" && n.Type == "xform");
  }
  internal NativeNode State(bool create) {
    var g = Global(create);
    var states = g?.Input("states");
    if (states == null) return Nodes.FirstOrDefault(n => n.Type == "state");
    var cur = g.Input("currentState")?.Value is ulong u ? (long)u : 0;
    var s = states.Element(cur)?.AsNode() ?? Nodes.FirstOrDefault(n => n.Type == "state");
    if (s == null && create) {
      s = Create("state", "state");
      (states.Element(cur) ?? states.AddElement()).Set(s);
    }
    return s;
  }
  internal NativeNode Settings(bool create) {
    var st = State(create);
    var s = st?.Input("settings")?.AsNode() ?? Nodes.FirstOrDefault(n => n.Type == "settings");
    if (s == null && create && st != null) { s = Create("settings", "settings"); st.Input("settings")?.Set(s); }
    return s;
  }
  internal NativeNode SettingsNode(string input) => Settings(false)?.Input(input)?.AsNode();

  internal void FireNode(Ev e, NativeNode n, object extra = null) {
    if (EventsDisabled > 0) return;
    foreach (var o in Observers.ToArray()) if (extra == null) o.Call((int)e, n); else o.Call((int)e, n, extra);
  }
  internal void FireInput(Ev e, NativeInput i) {
    if (EventsDisabled > 0) return;
    foreach (var o in Observers.ToArray()) o.Call((int)e, i);
  }
  internal void Fire(Ev e) {
    if (EventsDisabled > 0) return;
    foreach (var o in Observers.ToArray()) o.Call((int)e);
  }
}

}
