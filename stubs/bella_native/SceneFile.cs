// Stand-in for the renderer's native library (not the real one): the scene file formats. This
// stand-in has its own plain text form, used for .bsa and .bsx alike (.bsz is the same text,
// GZip-compressed), and by Scene.serialize/parse:
//   # bella stand-in scene 1
//   node <type> <name> "<display name>"
//   + <input> <type>                 an input made by createInput
//   count <path> <n>                 the element count of an array input
//   set <path> <value>               "text", true/false, numbers, @node, - (none), buf <dataType> <stride> <count> <base64>
//   link <path> <node>.<output>
//   off <path>                       the input's link is disabled
// Paths are as in Node.findInput: name, name.member, name[2].member.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace bella {

internal static class NativeSceneFile {
  const string Header = "# bella stand-in scene 1";

  internal static string Serialize(NativeScene s) {
    var sb = new StringBuilder(Header).Append('\n');
    foreach (var n in s.Nodes) sb.Append(SerializeNode(n));
    return sb.ToString();
  }

  internal static string SerializeNode(NativeNode n) {
    var sb = new StringBuilder();
    sb.Append("node ").Append(n.Type).Append(' ').Append(n.Name).Append(' ').Append(Json.Quote(n.DisplayName)).Append('\n');
    foreach (var i in n.Inputs.Where(i => i.Dynamic)) sb.Append("+ ").Append(i.Name).Append(' ').Append(i.Type).Append('\n');
    foreach (var i in NativeScene.All(n)) {
      if (!i.IsSet) continue;
      var p = i.PathInNode();
      if (i.Type == AttrType.Array) sb.Append("count ").Append(p).Append(' ').Append(i.Children.Count).Append('\n');
      else if (i.Type == AttrType.Object) continue;
      else if (i.Link != null) sb.Append("link ").Append(p).Append(' ').Append(i.Link.Node.Name).Append('.').Append(i.Link.Name).Append('\n');
      else sb.Append("set ").Append(p).Append(' ').Append(NativeValue.Text(i.Value)).Append('\n');
      if (i.OutputDisabled) sb.Append("off ").Append(p).Append('\n');
    }
    return sb.ToString();
  }

  /// <summary>Reads scene text into s (after clearing it unless merge; merging, a node of the same name and type is updated). Throws FormatException with the line number on bad text.</summary>
  internal static void Parse(NativeScene s, string text, bool merge) {
    if (s.Defs.Types.Count == 0) s.Defs.Types.AddRange(NativeDefs.Builtin.Types);
    var lines = (text ?? "").Replace("\r", "").Split('\n');
    if (!lines[0].StartsWith(Header)) throw new FormatException("line 1: not a scene text (expected '" + Header + "')");
    if (!merge) { foreach (var n in s.Nodes.ToList()) s.Remove(n); s.Removed.Clear(); }
    // pass 1: the nodes, so that values can refer to nodes defined later
    var byLine = new NativeNode[lines.Length];
    var names = new Dictionary<string, NativeNode>();
    for (int k = 1; k < lines.Length; k++) {
      var l = lines[k];
      if (!l.StartsWith("node ")) continue;
      var parts = l.Split(new[] { ' ' }, 4);
      if (parts.Length < 3) throw new FormatException($"line {k + 1}: expected 'node <type> <name>'");
      var n = merge && s.Find(parts[2]) is NativeNode same && same.Type == parts[1] ? same // merging updates the node of that name
              : s.Create(parts[1], parts[2], parts.Length > 3 ? Json.Parse(parts[3]) as string : "", true)
              ?? throw new FormatException($"line {k + 1}: unknown node type '{parts[1]}'");
      names[parts[2]] = n;
      byLine[k] = n;
    }
    NativeNode cur = null;
    var links = new List<(NativeInput, string, int)>();
    for (int k = 1; k < lines.Length; k++) {
      var l = lines[k].Trim();
      if (l == "" || l.StartsWith("#")) continue;
      if (byLine[k] != null) { cur = byLine[k]; continue; }
      if (cur == null) throw new FormatException($"line {k + 1}: '{l}' before any node");
      var sp = l.IndexOf(' ');
      var verb = sp < 0 ? l : l.Substring(0, sp);
      var rest = sp < 0 ? "" : l.Substring(sp + 1);
      var sp2 = rest.IndexOf(' ');
      var path = sp2 < 0 ? rest : rest.Substring(0, sp2);
      var arg = sp2 < 0 ? "" : rest.Substring(sp2 + 1);
      if (verb == "+") {
        var t = NativeDefs.TypeOf(arg, out var et);
        if (cur.Input(path) == null) { var d = NativeInput.Make(new NativeAttrDef { Name = path, Type = t, ElemType = et }, cur, null); d.Dynamic = true; cur.Inputs.Add(d); }
        continue;
      }
      var input = cur.ByPath(path) ?? throw new FormatException($"line {k + 1}: {cur.Type} node '{cur.Name}' has no input '{path}'");
      switch (verb) {
        case "count":
          if (!int.TryParse(arg, out var c) || input.Type != AttrType.Array) throw new FormatException($"line {k + 1}: bad count");
          while (input.Children.Count < c) input.AddElement(false);
          while (input.Children.Count > c) input.Children.RemoveAt(input.Children.Count - 1);
          input.IsSet = true;
          break;
        case "set":
          input.Value = ParseValue(arg, input.Type, names, k);
          input.IsSet = true;
          break;
        case "link":
          links.Add((input, arg, k));
          break;
        case "off":
          input.OutputDisabled = true;
          break;
        default:
          throw new FormatException($"line {k + 1}: unknown '{verb}'");
      }
    }
    foreach (var (input, target, k) in links) {
      var dot = target.LastIndexOf('.');
      NativeNode n = null;
      var o = dot > 0 && names.TryGetValue(target.Substring(0, dot), out n) ? n.Output(target.Substring(dot + 1)) : null;
      input.Link = o ?? throw new FormatException($"line {k + 1}: no output '{target}'");
      input.IsSet = true;
    }
  }

  static object ParseValue(string a, AttrType t, Dictionary<string, NativeNode> names, int k) {
    if (a == "-") return null;
    if (a.StartsWith("\"")) return Json.Parse(a) as string ?? throw new FormatException($"line {k + 1}: bad string");
    if (a.StartsWith("@")) return names.TryGetValue(a.Substring(1), out var n) ? n : throw new FormatException($"line {k + 1}: no node '{a.Substring(1)}'");
    if (a.StartsWith("buf ")) {
      var p = a.Split(' ');
      if (p.Length != 5 && p.Length != 4) throw new FormatException($"line {k + 1}: bad buffer"); // an empty buffer's data is "" (the line is trimmed)
      return new NativeBuffer { Type = (DataType)int.Parse(p[1]), Stride = int.Parse(p[2]), Count = ulong.Parse(p[3]), Data = Convert.FromBase64String(p.Length > 4 ? p[4] : "") };
    }
    if (a == "true" || a == "false") return a == "true";
    var nums = a.Split(' ').Select(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : throw new FormatException($"line {k + 1}: bad number '{x}'")).ToArray();
    if (NativeValue.Width(t) > 0 && nums.Length != NativeValue.Width(t)) throw new FormatException($"line {k + 1}: {t} needs {NativeValue.Width(t)} numbers");
    if (t == AttrType.UInt) return (ulong)nums[0];
    if (t == AttrType.Int) return (long)nums[0];
    return NativeValue.FromNums(nums, t) ?? throw new FormatException($"line {k + 1}: a number for a {t} input");
  }

  internal static void Write(NativeScene s, string path) {
    var bytes = Encoding.UTF8.GetBytes(Serialize(s));
    var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
    if (System.IO.Path.GetExtension(path).Equals(".bsz", StringComparison.OrdinalIgnoreCase)) {
      using (var f = File.Create(path)) using (var z = new GZipStream(f, CompressionLevel.Optimal)) z.Write(bytes, 0, bytes.Length);
    } else File.WriteAllBytes(path, bytes);
  }

  internal static string ReadText(string path) {
    if (System.IO.Path.GetExtension(path).Equals(".bsz", StringComparison.OrdinalIgnoreCase)) {
      using (var f = File.OpenRead(path)) using (var z = new GZipStream(f, CompressionMode.Decompress)) using (var r = new StreamReader(z, Encoding.UTF8)) return r.ReadToEnd();
    }
    return File.ReadAllText(path, Encoding.UTF8);
  }
}

internal partial class PInvoke {
  internal static bool Scene_write(HandleRef self, HandleRef path) => Scene_write(self, path, new HandleRef(null, IntPtr.Zero));

  internal static bool Scene_write(HandleRef self, HandleRef path, HandleRef progress) {
    var s = Sc(self); var p = Str(path);
    if (s == null || string.IsNullOrEmpty(p)) return Fail("write: no scene or no path");
    var prog = Obj<NativeObserver>(progress);
    try {
      prog?.Call(0, "writing " + p, 0.0);
      NativeSceneFile.Write(s, p);
      prog?.Call(0, "written " + p, 1.0);
      return true;
    } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException) {
      return Fail($"write {p}: {e.Message}");
    }
  }

  internal static bool Scene_read(HandleRef self, HandleRef path, bool merge) => Scene_read(self, path, merge, new HandleRef(null, IntPtr.Zero));

  internal static bool Scene_read(HandleRef self, HandleRef path, bool merge, HandleRef progress) {
    var s = Sc(self); var p = Str(path);
    if (s == null) return false;
    var prog = Obj<NativeObserver>(progress);
    if (string.IsNullOrEmpty(p) || !File.Exists(p)) return Fail($"read {p}: no such file");
    try {
      prog?.Call(0, "reading " + p, 0.0);
      var text = NativeSceneFile.ReadText(p);
      prog?.Call(0, "parsing " + p, 0.5);
      NativeSceneFile.Parse(s, text, merge);
      if (!merge) s.Location = p;
      prog?.Call(0, "read " + p, 1.0);
      return true;
    } catch (Exception e) when (e is IOException || e is FormatException || e is InvalidDataException || e is UnauthorizedAccessException) {
      return Fail($"read {p}: {e.Message}");
    }
  }

  internal static IntPtr Scene_serialize(HandleRef self) { var s = Sc(self); return Str(s == null ? "" : NativeSceneFile.Serialize(s)); }

  internal static bool Scene_parse(HandleRef self, HandleRef text, bool merge) {
    var s = Sc(self);
    if (s == null) return false;
    var t = Str(text) ?? "";
    if (!t.StartsWith("#")) t = "# bella stand-in scene 1\n" + t; // a node's serialize() text
    try { NativeSceneFile.Parse(s, t, merge); return true; }
    catch (FormatException e) { return Fail("parse: " + e.Message); }
  }
}

}
