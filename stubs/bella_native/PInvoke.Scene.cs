// Stand-in for the renderer's native library (not the real one): the entry points of Scene and Node
// over the in-memory model of Model.cs, plus the per-wrapper handles (Wrap/Target/Release).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace bella {

internal partial class PInvoke {

  // ---- handles: one per wrapper, each naming a model object (or none, for empty values) ----
  internal static IntPtr Wrap<T>(T target) where T : class => Ref(new NativeHandle(target, typeof(T)));
  internal static IntPtr Wrap(object target) => target == null ? IntPtr.Zero : Ref(new NativeHandle(target, target.GetType()));
  internal static T Target<T>(HandleRef h) where T : class => Obj<NativeHandle>(h)?.Target as T;
  internal static T Target<T>(IntPtr h) where T : class => Obj<NativeHandle>(h)?.Target as T;
  static void Release(HandleRef h) => Drop(h);

  // Instance counts: the scenes that a live wrapper or engine holds, and the nodes, inputs (with their
  // members and elements) and outputs in them.
  static List<NativeScene> LiveScenes() => Live().Select(o => o as NativeScene ?? (o as NativeEngine)?.Scene).Where(s => s != null).Distinct().ToList();

  static NativeScene Sc(HandleRef h) => Target<NativeScene>(h);
  static NativeNode Nd(HandleRef h) => Target<NativeNode>(h);
  static string S(HandleRef h) => Str(h);
  static bool Fail(string msg) { bella.logError(msg); return false; }

  // ---- Scene ----
  internal static IntPtr new_Scene() => Wrap(new NativeScene());
  internal static void delete_Scene(HandleRef self) => Release(self);
  internal static ulong Scene_instanceCount() => (ulong)LiveScenes().Count;
  internal static bool Scene_op_EqualTo(HandleRef a, HandleRef b) => Sc(a) == Sc(b);
  internal static int Scene_hashCode(HandleRef a) => Sc(a)?.GetHashCode() ?? 0;

  internal static bool Scene_loadDefs(HandleRef self) {
    var s = Sc(self);
    if (s == null) return false;
    foreach (var d in NativeDefs.Builtin.Types) if (s.Defs.Get(d.Type) == null) s.Defs.Types.Add(d);
    return true;
  }

  internal static bool Scene_parseDefs(HandleRef self, HandleRef json) {
    var s = Sc(self);
    try { s?.Defs.Parse(S(json) ?? ""); return s != null; }
    catch (FormatException e) { return Fail("parseDefs: " + e.Message); }
  }

  internal static ulong Scene_defCount(HandleRef self) => (ulong)(Sc(self)?.Defs.Types.Count ?? 0);

  /// <summary>One prototype node per type (not in the scene's node list), optionally of one category.</summary>
  internal static IntPtr Scene_defs(HandleRef self, HandleRef category) {
    var s = Sc(self);
    var cat = S(category);
    var v = new List<object>();
    if (s != null)
      foreach (var d in s.Defs.Types.Where(d => string.IsNullOrEmpty(cat) || d.Category == cat))
        v.Add(Prototype(s, d));
    return Wrap(v);
  }

  static readonly System.Runtime.CompilerServices.ConditionalWeakTable<NativeNodeDef, NativeNode> prototypes = new System.Runtime.CompilerServices.ConditionalWeakTable<NativeNodeDef, NativeNode>();
  static NativeNode Prototype(NativeScene s, NativeNodeDef d) => prototypes.GetValue(d, _ => {
    var n = new NativeNode { Scene = null, Type = d.Type, Name = d.Type, Def = d };
    foreach (var a in s.Defs.AllInputs(d.Type)) n.Inputs.Add(NativeInput.Make(a, n, null));
    foreach (var a in s.Defs.AllOutputs(d.Type)) n.Outputs.Add(new NativeOutput { Name = a.Name, Type = a.Type, Node = n, Info = a.Info.Clone() });
    return n;
  });

  internal static IntPtr Scene_defCategories(HandleRef self) =>
    Wrap(new List<object>((Sc(self)?.Defs.Types ?? new List<NativeNodeDef>()).Select(d => d.Category).Where(c => c != "").Distinct()));

  internal static IntPtr Scene_createNode(HandleRef self, HandleRef type, HandleRef name, HandleRef displayName) {
    var s = Sc(self);
    var n = s?.Create(S(type), S(name), S(displayName));
    if (s != null && n == null) bella.logError($"createNode: unknown or abstract node type '{S(type)}'");
    return Wrap<NativeNode>(n);
  }

  internal static IntPtr Scene_defineNode(HandleRef self, HandleRef type) {
    var s = Sc(self); var t = S(type);
    if (s == null || string.IsNullOrEmpty(t)) return Wrap<NativeNode>(null);
    var d = s.Defs.Get(t);
    if (d == null) { d = new NativeNodeDef { Type = t }; s.Defs.Types.Add(d); }
    var n = new NativeNode { Type = t, Name = t, Def = d, IsDefinition = true };
    foreach (var a in s.Defs.AllInputs(t)) n.Inputs.Add(NativeInput.Make(a, n, null));
    return Wrap(n);
  }

  internal static IntPtr Scene_findNode(HandleRef self, HandleRef name) => Wrap<NativeNode>(Sc(self)?.Find(S(name)));
  internal static IntPtr Scene_restoreNode(HandleRef self, HandleRef name) => Wrap<NativeNode>(Sc(self)?.Restore(S(name)));

  internal static IntPtr Scene_cloneNode(HandleRef self, HandleRef node, bool deep) {
    var s = Sc(self);
    var n = Nd(node);
    if (s == null || n == null) return Wrap<NativeNode>(null);
    var map = new Dictionary<NativeNode, NativeNode>();
    NativeNode Clone(NativeNode src) {
      if (map.TryGetValue(src, out var c)) return c;
      c = s.Create(src.Type, src.Name, src.DisplayName, false);
      if (c == null) return src;
      map[src] = c;
      foreach (var i in src.Inputs) {
        var d = c.Input(i.Name);
        if (d == null) { d = NativeInput.Make(i.Def ?? new NativeAttrDef { Name = i.Name, Type = i.Type }, c, null); d.Dynamic = true; c.Inputs.Add(d); }
        d.CopyFrom(i, x => deep && x.Scene == src.Scene ? Clone(x) : x);
      }
      s.FireNode(NativeScene.Ev.NodeAdded, c);
      return c;
    }
    return Wrap<NativeNode>(Clone(n));
  }

  internal static bool Scene_removeNode(HandleRef self, HandleRef node) {
    var s = Sc(self); var n = Nd(node);
    if (s == null || n == null || n.Scene != s) return false;
    s.Remove(n);
    return true;
  }

  // Callers: clearNodes() empties a scene for reuse; clearNodes(true), after a change queue has built the scene,
  // only frees the removed nodes kept for restoreNode, leaving the built scene intact.
  internal static void Scene_clearNodes(HandleRef self, bool removedOnly) {
    var s = Sc(self);
    if (s == null) return;
    if (!removedOnly) foreach (var n in s.Nodes.ToList()) s.Remove(n);
    s.Removed.Clear();
  }

  internal static ulong Scene_nodeCount(HandleRef self) => (ulong)(Sc(self)?.Nodes.Count ?? 0);

  internal static IntPtr Scene_nodes(HandleRef self, HandleRef type) {
    var t = S(type);
    return Wrap(new List<object>((Sc(self)?.Nodes ?? new List<NativeNode>()).Where(n => string.IsNullOrEmpty(t) || n.IsTypeOf(t))));
  }

  /// <summary>Nodes reachable from the current state (settings and the world), of the given types.</summary>
  internal static IntPtr Scene_stateDependencies(HandleRef self, HandleRef types, bool recursive) {
    var s = Sc(self);
    var ts = Target<List<object>>(types)?.Cast<string>().ToList() ?? new List<string>();
    var res = new List<object>();
    if (s != null) {
      var roots = new[] { s.State(false), s.World(false) }.Where(n => n != null);
      foreach (var n in Dependencies(roots, recursive).Concat(roots).Distinct())
        if (ts.Count == 0 || ts.Any(t => n.IsTypeOf(t))) res.Add(n);
    }
    return Wrap(res);
  }

  internal static List<NativeNode> Dependencies(IEnumerable<NativeNode> roots, bool recursive) {
    var seen = new List<NativeNode>();
    var todo = new Queue<NativeNode>(roots);
    var start = new HashSet<NativeNode>(roots);
    while (todo.Count > 0) {
      var n = todo.Dequeue();
      foreach (var i in NativeScene.All(n)) {
        var d = i.AsNode();
        if (d == null || seen.Contains(d) || start.Contains(d)) continue;
        seen.Add(d);
        if (recursive) todo.Enqueue(d);
      }
    }
    return seen;
  }

  /// <summary>Every path from the world to a node of the given type, through "children" inputs.</summary>
  internal static IntPtr Scene_paths(HandleRef self, HandleRef type) {
    var s = Sc(self);
    var t = S(type);
    var res = new List<object>();
    var world = s?.World(false);
    void Walk(NativeNode n, List<NativeNode> chain) {
      if (chain.Contains(n)) return;
      var c = new List<NativeNode>(chain) { n };
      if (chain.Count > 0 && (string.IsNullOrEmpty(t) || n.IsTypeOf(t))) res.Add(c);
      var children = n.Input("children");
      if (children != null) foreach (var e in children.Children) { var k = e.AsNode(); if (k != null) Walk(k, c); }
    }
    if (world != null) Walk(world, new List<NativeNode>());
    return Wrap(res);
  }

  internal static bool Scene_reconnect(HandleRef self, HandleRef from, HandleRef to) {
    var s = Sc(self); var a = Nd(from); var b = Nd(to);
    if (s == null || a == null) return false;
    foreach (var n in s.Nodes) foreach (var i in NativeScene.All(n).ToList()) {
      if (i.Value == a) i.Set(b);
      else if (i.Link?.Node == a) i.Connect(b?.Output(i.Link.Name));
    }
    return true;
  }

  internal static bool Scene_reconnectPath(HandleRef self, HandleRef nodeName, HandleRef inputPath) {
    var s = Sc(self);
    var m = System.Text.RegularExpressions.Regex.Match(S(inputPath) ?? "", "^([^\\[]+)\\[\"([^\"]+)\"\\]$");
    var input = m.Success ? s?.Find(m.Groups[1].Value)?.ByPath(m.Groups[2].Value) : null;
    return input != null && input.Set(s.Find(S(nodeName)));
  }

  internal static IntPtr Scene_global(HandleRef self, bool create) => Wrap<NativeNode>(Sc(self)?.Global(create));
  internal static IntPtr Scene_world(HandleRef self, bool create) => Wrap<NativeNode>(Sc(self)?.World(create));
  internal static IntPtr Scene_settings(HandleRef self, bool create) => Wrap<NativeNode>(Sc(self)?.Settings(create));
  internal static IntPtr Scene_settingsNode(HandleRef self, HandleRef input) => Wrap<NativeNode>(Sc(self)?.SettingsNode(S(input)));

  internal static bool Scene_subscribe(HandleRef self, HandleRef observer) {
    var s = Sc(self); var o = Obj<NativeObserver>(observer);
    if (s == null || o == null) return false;
    if (!s.Observers.Contains(o)) s.Observers.Add(o);
    return true;
  }
  internal static bool Scene_unsubscribe(HandleRef self, HandleRef observer) => Sc(self)?.Observers.Remove(Obj<NativeObserver>(observer)) ?? false;
  internal static void Scene_unsubscribeAll(HandleRef self) => Sc(self)?.Observers.Clear();

  internal static void Scene_enableEvents(HandleRef self, bool enable) {
    var s = Sc(self);
    if (s != null) s.EventsDisabled = enable ? Math.Max(0, s.EventsDisabled - 1) : s.EventsDisabled + 1;
  }
  internal static void Scene_enableUndo(HandleRef self, bool enable) {
    var s = Sc(self);
    if (s != null) s.UndoDisabled = enable ? Math.Max(0, s.UndoDisabled - 1) : s.UndoDisabled + 1;
  }
  internal static void Scene_pushEventGroup(HandleRef self) {
    var s = Sc(self);
    if (s != null && s.EventGroups++ == 0) s.Fire(NativeScene.Ev.BeginEventGroup);
  }
  internal static void Scene_popEventGroup(HandleRef self) {
    var s = Sc(self);
    if (s != null && s.EventGroups > 0 && --s.EventGroups == 0) s.Fire(NativeScene.Ev.EndEventGroup);
  }
  internal static bool Scene_inEventGroup(HandleRef self) => (Sc(self)?.EventGroups ?? 0) > 0;
  internal static void Scene_pushUndoGroup(HandleRef self) {
    var s = Sc(self);
    if (s != null && s.UndoDisabled == 0 && s.UndoGroups++ == 0) s.Fire(NativeScene.Ev.BeginUndoGroup);
  }
  internal static void Scene_popUndoGroup(HandleRef self) {
    var s = Sc(self);
    if (s != null && s.UndoGroups > 0 && --s.UndoGroups == 0) s.Fire(NativeScene.Ev.EndUndoGroup);
  }

  internal static IntPtr Scene_location(HandleRef self) => Str(Sc(self)?.Location ?? "");
  internal static void Scene_setLocation(HandleRef self, HandleRef path) { var s = Sc(self); if (s != null) s.Location = S(path) ?? ""; }

  /// <summary>The settings' outputName (macros applied), or the location's file name; with the extension of outputExt when asked.</summary>
  internal static IntPtr Scene_outputName(HandleRef self, bool withExt) {
    var s = Sc(self);
    var st = s?.Settings(false);
    var name = st?.Input("outputName")?.Value as string;
    if (string.IsNullOrEmpty(name)) name = System.IO.Path.GetFileNameWithoutExtension(s?.Location ?? "");
    name = ApplyMacros(s, name);
    if (withExt) {
      var ext = s?.SettingsNode("beautyPass")?.Input("outputExt")?.Value as string ?? ".png";
      name += ext;
    }
    return Str(name);
  }

  internal static IntPtr Scene_applyMacros(HandleRef self, HandleRef text) => Str(ApplyMacros(Sc(self), S(text)));

  /// <summary>Replaces {file}, {dir}, {date}, {time} in a text.</summary>
  static string ApplyMacros(NativeScene s, string text) {
    if (text == null) return "";
    var loc = s?.Location ?? "";
    return text.Replace("{file}", System.IO.Path.GetFileNameWithoutExtension(loc))
               .Replace("{dir}", System.IO.Path.GetDirectoryName(loc) ?? "")
               .Replace("{date}", DateTime.Now.ToString("yyyy-MM-dd"))
               .Replace("{time}", DateTime.Now.ToString("HH-mm-ss"));
  }

  internal static IntPtr Scene_clone(HandleRef self) {
    var s = Sc(self);
    if (s == null) return Wrap<NativeScene>(null);
    var c = new NativeScene { Location = s.Location };
    c.Defs.Types.AddRange(s.Defs.Types);
    NativeSceneFile.Parse(c, NativeSceneFile.Serialize(s), true);
    return Wrap(c);
  }

  // ---- Node ----
  internal static IntPtr new_Node() => Wrap<NativeNode>(null);
  internal static void delete_Node(HandleRef self) => Release(self);
  internal static ulong Node_instanceCount() => (ulong)LiveScenes().Sum(s => s.Nodes.Count);
  internal static bool Node_isNull(HandleRef self) => Nd(self) == null;
  internal static bool Node_op_EqualTo(HandleRef a, HandleRef b) => Nd(a) == Nd(b);
  internal static int Node_hashCode(HandleRef a) => Nd(a)?.GetHashCode() ?? 0;
  internal static IntPtr Node_scene(HandleRef self) => Wrap<NativeScene>(Nd(self)?.Scene);
  internal static IntPtr Node_type(HandleRef self) => Str(Nd(self)?.Type ?? "");
  internal static IntPtr Node_name(HandleRef self) => Str(Nd(self)?.Name ?? "");
  internal static bool Node_setName(HandleRef self, HandleRef name) {
    var n = Nd(self);
    if (n == null) return false;
    if (n.Scene != null) n.Scene.Rename(n, S(name)); else n.Name = S(name);
    return true;
  }
  internal static IntPtr Node_displayName(HandleRef self) => Str(Nd(self) is NativeNode n ? (n.DisplayName != "" ? n.DisplayName : n.Name) : ""); // none set: the name
  internal static bool Node_setDisplayName(HandleRef self, HandleRef name) {
    var n = Nd(self);
    if (n == null) return false;
    if (n.DisplayName == (S(name) ?? "")) return true;
    n.DisplayName = S(name) ?? "";
    n.Input("name")?.Set(n.DisplayName); // kept in the node's "name" input too: its observers hear the rename
    return true;
  }
  internal static IntPtr Node_label(HandleRef self) {
    var n = Nd(self);
    if (n == null) return Str("");
    var l = NativeAttrInfo.Lang(n.Def?.Info.Labels ?? new Dictionary<string, string>(), "en");
    return Str(l != "" ? l : string.Concat(n.Type.Select((c, k) => k == 0 ? char.ToUpperInvariant(c).ToString() : char.IsUpper(c) ? " " + c : c.ToString())));
  }
  internal static IntPtr Node_help(HandleRef self) => Str(NativeAttrInfo.Lang(Nd(self)?.Def?.Info.Helps ?? new Dictionary<string, string>(), "en"));
  internal static IntPtr Node_svgIcon(HandleRef self) { var n = Nd(self); return Str(n == null ? "" : string.IsNullOrEmpty(n.Def?.Icon) ? n.Type : n.Def.Icon); }
  internal static bool Node_isTypeOf__SWIG_0(HandleRef self, HandleRef type) => Nd(self)?.IsTypeOf(S(type)) ?? false;
  internal static bool Node_isTypeOf__SWIG_1(HandleRef self, HandleRef types) {
    var n = Nd(self);
    return n != null && (Target<List<object>>(types) ?? new List<object>()).Any(t => n.IsTypeOf(t as string));
  }
  internal static IntPtr Node_bases(HandleRef self) => Wrap(new List<object>(Nd(self)?.Def?.Bases ?? new List<string>()));
  internal static bool Node_isAbstract(HandleRef self) => Nd(self)?.Def?.IsAbstract ?? false;
  internal static bool Node_isInternal(HandleRef self) => Nd(self)?.Def?.IsInternal ?? false;

  // nodes with dir/file/ext inputs (types based on "inputPath") name a file
  internal static bool Node_isPath(HandleRef self) { var n = Nd(self); return n != null && n.Input("dir") != null && n.Input("file") != null && n.Input("ext") != null; }
  internal static IntPtr Node_asPath(HandleRef self) => Str(PathOf(Nd(self)));
  static string PathOf(NativeNode n) {
    if (n?.Input("dir") == null || n.Input("file") == null || n.Input("ext") == null) return "";
    string dir = n.Input("dir").Value as string ?? "", file = n.Input("file").Value as string ?? "", ext = n.Input("ext").Value as string ?? "";
    if (file == "") return "";
    if (ext != "" && !ext.StartsWith(".")) ext = "." + ext;
    return dir == "" ? file + ext : System.IO.Path.Combine(dir, file + ext);
  }
  internal static bool Node_setPath__SWIG_0(HandleRef self, HandleRef path) {
    var p = S(path) ?? "";
    return Node_setPath(Nd(self), p == "" ? "" : System.IO.Path.GetDirectoryName(p) ?? "", System.IO.Path.GetFileNameWithoutExtension(p), System.IO.Path.GetExtension(p)); // "" clears the path
  }
  internal static bool Node_setPath__SWIG_1(HandleRef self, HandleRef dir, HandleRef file, HandleRef ext) => Node_setPath(Nd(self), S(dir), S(file), S(ext));
  static bool Node_setPath(NativeNode n, string dir, string file, string ext) {
    if (n?.Input("dir") == null || n.Input("file") == null || n.Input("ext") == null) return false;
    n.Input("dir").Set(dir ?? ""); n.Input("file").Set(file ?? ""); n.Input("ext").Set(ext ?? "");
    return true;
  }

  internal static ulong Node_inputCount(HandleRef self) => (ulong)(Nd(self)?.Inputs.Count ?? 0);
  internal static IntPtr Node_input__SWIG_0(HandleRef self, HandleRef name) => Wrap<NativeInput>(Nd(self)?.Input(S(name)));
  internal static IntPtr Node_input__SWIG_1(HandleRef self, ulong index) { var n = Nd(self); return Wrap<NativeInput>(n != null && index < (ulong)n.Inputs.Count ? n.Inputs[(int)index] : null); }
  internal static IntPtr Node_findInput(HandleRef self, HandleRef path) => Wrap<NativeInput>(Nd(self)?.ByPath(S(path) ?? ""));
  internal static bool Node_hasInput__SWIG_0(HandleRef self, HandleRef name) => Nd(self)?.Input(S(name)) != null;
  internal static bool Node_hasInput__SWIG_1(HandleRef self, HandleRef name, int type) => Nd(self)?.Input(S(name))?.Type == (AttrType)type;
  internal static IntPtr Node_inputs(HandleRef self) => Wrap(new List<object>(Nd(self)?.Inputs ?? new List<NativeInput>()));

  /// <summary>node["x"] = v: sets input x of the node from v; an unknown input is reported.</summary>
  internal static void Node_setInput(HandleRef self, HandleRef name, HandleRef value) {
    var n = Nd(self);
    if (n == null) { SWIGPendingException.Set(new NullReferenceException($"setting '{S(name)}' on an empty node")); return; }
    var i = n.Input(S(name));
    if (i == null) { bella.logError($"{n.Type} node '{n.Name}' has no input '{S(name)}'"); return; }
    Assign(i, Target<NativeInput>(value));
  }

  internal static IntPtr Node_createInput(HandleRef self, HandleRef name, int type) {
    var n = Nd(self);
    if (n == null) return Wrap<NativeInput>(null);
    var i = n.Input(S(name));
    if (i != null) return Wrap(i);
    i = NativeInput.Make(new NativeAttrDef { Name = S(name), Type = (AttrType)type }, n, null);
    i.Dynamic = !n.IsDefinition;
    if (n.IsDefinition) n.Def.Inputs.Add(i.Def);
    n.Inputs.Add(i);
    n.Scene?.FireInput(NativeScene.Ev.InputAdded, i);
    return Wrap(i);
  }

  internal static bool Node_removeInput(HandleRef self, HandleRef name) {
    var n = Nd(self);
    var i = n?.Input(S(name));
    if (i == null) return false;
    n.Inputs.Remove(i);
    n.Scene?.FireInput(NativeScene.Ev.InputRemoved, i);
    return true;
  }

  internal static ulong Node_outputCount(HandleRef self) => (ulong)(Nd(self)?.Outputs.Count ?? 0);
  internal static IntPtr Node_output(HandleRef self, HandleRef name) => Wrap<NativeOutput>(Nd(self)?.Output(S(name)));
  internal static bool Node_hasOutput__SWIG_0(HandleRef self, HandleRef name) => Nd(self)?.Output(S(name)) != null;
  internal static bool Node_hasOutput__SWIG_1(HandleRef self, HandleRef name, int type) => Nd(self)?.Output(S(name))?.Type == (AttrType)type;
  internal static IntPtr Node_outputs(HandleRef self) => Wrap(new List<object>(Nd(self)?.Outputs ?? new List<NativeOutput>()));
  internal static IntPtr Node_dependencies(HandleRef self, bool recursive) {
    var n = Nd(self);
    return Wrap(new List<object>(n == null ? new List<NativeNode>() : Dependencies(new[] { n }, recursive)));
  }

  /// <summary>A hash of the node's type and set values (inputs named in exclude left out).</summary>
  internal static ulong Node_hash__SWIG_0(HandleRef self, HandleRef exclude) {
    var n = Nd(self);
    if (n == null) return 0;
    var ex = Target<List<object>>(exclude)?.Cast<string>().ToList() ?? new List<string>();
    var text = new System.Text.StringBuilder(n.Type);
    foreach (var i in NativeScene.All(n).Where(i => !ex.Contains(i.Parent == null ? i.Name : i.PathInNode().Split('.', '[')[0])))
      text.Append('|').Append(i.PathInNode()).Append('=').Append(i.Link != null ? i.Link.FullPath() : NativeValue.Text(i.Value));
    return Fnv(System.Text.Encoding.UTF8.GetBytes(text.ToString()));
  }
  internal static ulong Node_hash__SWIG_1(HandleRef self) => Node_hash__SWIG_0(self, new HandleRef(null, IntPtr.Zero));

  static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, NativeNode> metas = new System.Runtime.CompilerServices.ConditionalWeakTable<object, NativeNode>();
  /// <summary>A hidden node of free inputs that carries metadata for a node or input.</summary>
  internal static NativeNode Meta(object owner) => metas.GetValue(owner, _ => new NativeNode { Type = "meta", Name = "meta", Def = new NativeNodeDef { Type = "meta" } });
  internal static IntPtr Node_meta(HandleRef self) { var n = Nd(self); return Wrap<NativeNode>(n == null ? null : Meta(n)); }

  /// <summary>Parents the node under an xform: appends it to the parent's "children".</summary>
  internal static bool Node_parentTo(HandleRef self, HandleRef parent) {
    var n = Nd(self); var p = Nd(parent);
    var ch = p?.Input("children");
    if (n == null || ch == null) return false;
    if (ch.Children.Any(e => e.AsNode() == n)) return true;
    var e2 = ch.Children.FirstOrDefault(e => e.AsNode() == null) ?? ch.AddElement();
    return e2.Set(n);
  }
  internal static bool Node_unparentFrom(HandleRef self, HandleRef parent) {
    var n = Nd(self);
    var ch = Nd(parent)?.Input("children");
    var e = ch?.Children.FirstOrDefault(x => x.AsNode() == n);
    if (n == null || e == null) return false;
    ch.RemoveChild(e.Index);
    return true;
  }

  /// <summary>Prepares a node for use: a reference/mesh node checks that its file or data is there.</summary>
  internal static bool Node_nodePrep(HandleRef self) {
    var n = Nd(self);
    if (n == null) return false;
    if (!Node_isPath(self)) return true;
    var p = Utf8.FromNative(Node_asPath(self));
    return p != "" && System.IO.File.Exists(p);
  }
  internal static IntPtr Node_checkMesh(HandleRef self) {
    var n = Nd(self);
    if (n == null) return Str("empty node");
    if (!n.IsTypeOf("mesh")) return Str("");
    var st = n.Input("steps")?.Element(0);
    if (!(st?.Member("points")?.Value is NativeBuffer b) || b.Count == 0) return Str($"mesh '{n.Name}' has no points");
    if (!(n.Input("polygons")?.Value is NativeBuffer p) || p.Count == 0) return Str($"mesh '{n.Name}' has no polygons");
    return Str("");
  }

  /// <summary>Points of the node's mesh data (steps[0].points), or of a reference's scene file (ReferencePoints); the
  /// share `detail` (0-1) of them, at most maxPoints, as a pos3f buffer that the node keeps.</summary>
  internal static BufRef Node_pointCloud(HandleRef self, double detail, int maxPoints) {
    var n = Nd(self);
    var pts = n?.IsTypeOf("reference") == true ? ReferencePoints(n) : n?.Input("steps")?.Element(0)?.Member("points")?.Value as NativeBuffer;
    if (pts == null || pts.Count == 0) return new BufRef(IntPtr.Zero, DataType.pos3f, 0, 12);
    ulong count = (ulong)Math.Max(1, Math.Ceiling(pts.Count * Math.Min(1, Math.Max(0, detail))));
    if (maxPoints > 0) count = Math.Min(count, (ulong)maxPoints);
    ulong stride = (ulong)pts.Stride, step = Math.Max(1, pts.Count / Math.Max(1, count));
    var data = new byte[count * 12];
    for (ulong k = 0; k < count; k++) Array.Copy(pts.Data, (long)(k * step * stride), data, (long)(k * 12), 12);
    var keep = Meta(n);
    var h = GCHandle.Alloc(data, GCHandleType.Pinned);
    pinnedClouds.Remove(keep);
    pinnedClouds.Add(keep, new PinnedCloud { handle = h });
    return new BufRef(h.AddrOfPinnedObject(), DataType.pos3f, count, 12);
  }
  /// <summary>The points of every mesh in the scene file that a reference names, placed by the xforms above it (from world).</summary>
  static NativeBuffer ReferencePoints(NativeNode n) {
    var path = PathOf(n);
    if (!System.IO.File.Exists(path)) return null;
    var s = new NativeScene();
    try { NativeSceneFile.Parse(s, NativeSceneFile.ReadText(path), false); } catch (FormatException) { return null; }
    var data = new List<byte>();
    void Walk(NativeNode x, Mat4 m) {
      if (x.IsTypeOf("xform")) {
        m = (x.Input("steps")?.Element(0)?.Member("xform")?.Value is Mat4 t ? t : Mat4.Identity) * m;
        foreach (var c in x.Input("children").Children) if (c.AsNode() != null) Walk(c.AsNode(), m);
      } else if (x.IsTypeOf("mesh") && x.Input("steps")?.Element(0)?.Member("points")?.Value is NativeBuffer b) {
        for (ulong k = 0; k < b.Count; k++) {
          int o = (int)k * b.Stride;
          double px = BitConverter.ToSingle(b.Data, o), py = BitConverter.ToSingle(b.Data, o + 4), pz = BitConverter.ToSingle(b.Data, o + 8);
          foreach (var v in new[] { px * m.m00 + py * m.m10 + pz * m.m20 + m.m30, px * m.m01 + py * m.m11 + pz * m.m21 + m.m31, px * m.m02 + py * m.m12 + pz * m.m22 + m.m32 })
            data.AddRange(BitConverter.GetBytes((float)v));
        }
      }
    }
    var world = s.World(false);
    if (world != null) Walk(world, Mat4.Identity);
    return new NativeBuffer { Type = DataType.pos3f, Stride = 12, Count = (ulong)data.Count / 12, Data = data.ToArray() };
  }
  sealed class PinnedCloud { internal GCHandle handle; ~PinnedCloud() { if (handle.IsAllocated) handle.Free(); } }
  static readonly System.Runtime.CompilerServices.ConditionalWeakTable<NativeNode, PinnedCloud> pinnedClouds = new System.Runtime.CompilerServices.ConditionalWeakTable<NativeNode, PinnedCloud>();

  internal static IntPtr Node_serialize(HandleRef self) { var n = Nd(self); return Str(n == null ? "" : NativeSceneFile.SerializeNode(n)); }

  internal static bool Node_subscribe(HandleRef self, HandleRef observer) {
    var n = Nd(self); var o = Obj<NativeObserver>(observer);
    if (n == null || o == null) return false;
    if (!n.Observers.Contains(o)) n.Observers.Add(o);
    return true;
  }
  internal static bool Node_unsubscribe(HandleRef self, HandleRef observer) => Nd(self)?.Observers.Remove(Obj<NativeObserver>(observer)) ?? false;

  internal static ulong Fnv(byte[] data) {
    ulong h = 14695981039346656037UL;
    foreach (var b in data) { h ^= b; h *= 1099511628211UL; }
    return h;
  }
}

}
