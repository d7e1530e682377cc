/*
 * Gives managed code a handle on one native scene: its type definitions, its nodes and the paths
 * through them, observers with event and undo grouping, and file and text input and output. Most
 * methods forward the stored handle to PInvoke and wrap each returned node, path or vector as a
 * new wrapper that owns its native handle. A few build results in managed code instead, such as
 * removeNodes, nodes filtered by a type list, solarContext and cameraPath. Definitions come from
 * loadDefs or parseDefs; LibInfo calls loadDefs on a fresh scene before it reads.
 */
using System;
using System.Runtime.InteropServices;

namespace bella {

/// <summary>
/// Managed handle over a native scene: nodes of defined types, node type definitions, observers,
/// event and undo groups, and reading/writing scene files (.bsa, .bsx, .bsz).
/// </summary>
public class Scene : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal Scene(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(Scene obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~Scene() {
    Dispose();
  }

  /// <summary>
  /// Dispose also makes the bool conversion false, since it zeroes the very handle that conversion
  /// tests.
  /// </summary>
  public virtual void Dispose() {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          bella.PInvoke.delete_Scene(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  public Scene() : this(bella.PInvoke.new_Scene(), true) {
  }

  /// <summary>Pushes an event group for its lifetime (using (new Scene.EventScope(scene)) { ... }).</summary>
  public class EventScope : IDisposable {
    readonly Scene scene;
    public EventScope(Scene scene) { this.scene = scene; scene.pushEventGroup(); }
    /// <summary>
    /// Each Dispose pops one group, so a scope must be disposed exactly once to keep pushes and
    /// pops paired; nested using blocks pop in the reverse order of creation.
    /// </summary>
    public void Dispose() { scene.popEventGroup(); }
  }

  public override bool Equals(object o) {
    var other = o as Scene;
    if (other as object == null) return false;
    return bella.PInvoke.Scene_op_EqualTo(swigCPtr, getCPtr(other));
  }

  public override int GetHashCode() {
    return bella.PInvoke.Scene_hashCode(swigCPtr);
  }

  /// <summary>
  /// Unlike Node, a null reference never equals a scene here; only two nulls compare equal, and
  /// otherwise the native comparison decides.
  /// </summary>
  public static bool operator==(Scene l, Scene r) {
    if (l as object == r as object) return true;
    if (l as object == null || r as object == null) return false;
    return l.Equals(r);
  }

  public static bool operator!=(Scene l, Scene r) {
    return !(l == r);
  }

  /// <summary>
  /// Checks only that the handle is non-zero, with no native call: true for any live wrapper and
  /// false once Dispose has zeroed the handle.
  /// </summary>
  public static implicit operator bool(Scene s) {
    return s as object != null && getCPtr(s).Handle != IntPtr.Zero;
  }

  public static ulong instanceCount() {
    return bella.PInvoke.Scene_instanceCount();
  }

  // definitions
  public virtual bool loadDefs() {
    // A native error left pending is rethrown after the call; the bool result is returned only
    // when none is pending.
    bool ret = bella.PInvoke.Scene_loadDefs(swigCPtr);
    if (bella.PInvoke.SWIGPendingException.Pending) throw bella.PInvoke.SWIGPendingException.Retrieve();
    return ret;
  }

  public virtual bool parseDefs(string json) {
    bool ret = bella.PInvoke.Scene_parseDefs(swigCPtr, new PInvoke.Utf8(json).handleRef);
    if (bella.PInvoke.SWIGPendingException.Pending) throw bella.PInvoke.SWIGPendingException.Retrieve();
    return ret;
  }

  public virtual ulong defCount() { return bella.PInvoke.Scene_defCount(swigCPtr); }

  public virtual NodeVector defs(string category) {
    return new NodeVector(bella.PInvoke.Scene_defs(swigCPtr, new PInvoke.Utf8(category).handleRef), true);
  }

  public virtual NodeVector defs() { return defs(null); }

  public virtual StringVector defCategories() {
    return new StringVector(bella.PInvoke.Scene_defCategories(swigCPtr), true);
  }

  // nodes
  public virtual Node createNode(string type, string name, string displayName) {
    Node ret = new Node(bella.PInvoke.Scene_createNode(swigCPtr, new PInvoke.Utf8(type).handleRef, new PInvoke.Utf8(name).handleRef, new PInvoke.Utf8(displayName).handleRef), true);
    if (bella.PInvoke.SWIGPendingException.Pending) throw bella.PInvoke.SWIGPendingException.Retrieve();
    return ret;
  }

  /// <summary>
  /// The shorter overloads pass null for the name and the display name.
  /// </summary>
  public virtual Node createNode(string type, string name) { return createNode(type, name, null); }
  public virtual Node createNode(string type) { return createNode(type, null, null); }

  /// <summary>
  /// Returns the new node through out and reports success with the Node bool conversion, so an
  /// empty node gives false.
  /// </summary>
  public virtual bool createNode(string type, out Node node) {
    node = createNode(type);
    return node;
  }

  /// <summary>Defines a node type (if new) and returns its definition node; inputs created on it join the type.</summary>
  public virtual Node defineNode(string type) {
    return new Node(bella.PInvoke.Scene_defineNode(swigCPtr, new PInvoke.Utf8(type).handleRef), true);
  }

  public virtual Node findNode(string name) {
    return new Node(bella.PInvoke.Scene_findNode(swigCPtr, new PInvoke.Utf8(name).handleRef), true);
  }

  public virtual Node restoreNode(string name) {
    return new Node(bella.PInvoke.Scene_restoreNode(swigCPtr, new PInvoke.Utf8(name).handleRef), true);
  }

  public virtual Node cloneNode(Node node, bool deep) {
    return new Node(bella.PInvoke.Scene_cloneNode(swigCPtr, Node.getCPtr(node), deep), true);
  }

  public virtual Node cloneNode(Node node) { return cloneNode(node, false); }

  public virtual bool removeNode(Node node) {
    return bella.PInvoke.Scene_removeNode(swigCPtr, Node.getCPtr(node));
  }

  /// <summary>
  /// Looks the name up first; a name with no node passes an empty node to removeNode.
  /// </summary>
  public virtual bool removeNode(string name) {
    return removeNode(findNode(name));
  }

  /// <summary>
  /// Removes the names one at a time and returns only those whose removal succeeded, in input
  /// order; an empty list gives an empty result.
  /// </summary>
  public virtual StringVector removeNodes(StringVector names) {
    var removed = new System.Collections.Generic.List<string>();
    foreach (var n in names) if (removeNode(n)) removed.Add(n);
    return StringVector.From(removed);
  }

  public virtual void clearNodes(bool removedOnly) {
    bella.PInvoke.Scene_clearNodes(swigCPtr, removedOnly);
  }

  public virtual void clearNodes() { clearNodes(false); }

  public virtual ulong nodeCount() { return bella.PInvoke.Scene_nodeCount(swigCPtr); }

  public virtual NodeVector nodes(string type) {
    return new NodeVector(bella.PInvoke.Scene_nodes(swigCPtr, new PInvoke.Utf8(type).handleRef), true);
  }

  /// <summary>
  /// The (string)null cast picks the string overload over the StringVector one, since a bare null
  /// would be ambiguous.
  /// </summary>
  public virtual NodeVector nodes() { return nodes((string)null); }

  /// <summary>
  /// Filters in managed code: it fetches every node, then keeps each one whose isTypeOf(types) is
  /// true, so the cost grows with the whole scene rather than with the number of matches.
  /// </summary>
  public virtual NodeVector nodes(StringVector types) {
    var ret = new NodeVector();
    foreach (var n in nodes()) if (n.isTypeOf(types)) ret.Add(n);
    return ret;
  }

  public virtual NodeVector stateDependencies(StringVector types, bool recursive) {
    return new NodeVector(bella.PInvoke.Scene_stateDependencies(swigCPtr, StringVector.getCPtr(types), recursive), true);
  }

  public virtual PathVector paths(string type) {
    return new PathVector(bella.PInvoke.Scene_paths(swigCPtr, new PInvoke.Utf8(type).handleRef), true);
  }

  public virtual bool reconnect(Node from, Node to) {
    return bella.PInvoke.Scene_reconnect(swigCPtr, Node.getCPtr(from), Node.getCPtr(to));
  }

  /// <summary>Sets the input at inputPath (as node["input"]) to the node named nodeName.</summary>
  public virtual bool reconnect(string nodeName, string inputPath) {
    return bella.PInvoke.Scene_reconnectPath(swigCPtr, new PInvoke.Utf8(nodeName).handleRef, new PInvoke.Utf8(inputPath).handleRef);
  }

  // well-known nodes
  public virtual Node global(bool create) { return new Node(bella.PInvoke.Scene_global(swigCPtr, create), true); }
  /// <summary>
  /// The parameterless forms pass create as false.
  /// </summary>
  public virtual Node global() { return global(false); }
  public virtual Node world(bool create) { return new Node(bella.PInvoke.Scene_world(swigCPtr, create), true); }
  public virtual Node world() { return world(false); }
  public virtual Node settings(bool create) { return new Node(bella.PInvoke.Scene_settings(swigCPtr, create), true); }
  public virtual Node settings() { return settings(false); }
  /// <summary>
  /// These four shortcuts differ only in the name they pass to Scene_settingsNode.
  /// </summary>
  public virtual Node camera() { return new Node(bella.PInvoke.Scene_settingsNode(swigCPtr, new PInvoke.Utf8("camera").handleRef), true); }
  public virtual Node beautyPass() { return new Node(bella.PInvoke.Scene_settingsNode(swigCPtr, new PInvoke.Utf8("beautyPass").handleRef), true); }
  public virtual Node environment() { return new Node(bella.PInvoke.Scene_settingsNode(swigCPtr, new PInvoke.Utf8("environment").handleRef), true); }
  public virtual Node sun() { return new Node(bella.PInvoke.Scene_settingsNode(swigCPtr, new PInvoke.Utf8("sun").handleRef), true); }

  /// <summary>
  /// Returns the first solarContext node in the order nodes gives, or a fresh empty node when there
  /// is none.
  /// </summary>
  public virtual Node solarContext() {
    NodeVector v = nodes("solarContext");
    return v.Count > 0 ? v[0] : Node.Empty;
  }

  /// <summary>
  /// Prefers the path whose leaf equals camera() under Node ==: with camera paths A and B where
  /// only B ends at camera(), B is returned. With no match it falls back to the first camera path,
  /// and with no camera paths at all to a new empty Path.
  /// </summary>
  public virtual Path cameraPath() {
    PathVector v = paths("camera");
    Node cam = camera();
    foreach (var p in v) if (p.leaf() == cam) return p;
    return v.Count > 0 ? v[0] : new Path();
  }

  // events
  public virtual bool subscribe(SceneObserver observer) { return bella.PInvoke.Scene_subscribe(swigCPtr, SceneObserver.getCPtr(observer)); }
  public virtual bool unsubscribe(SceneObserver observer) { return bella.PInvoke.Scene_unsubscribe(swigCPtr, SceneObserver.getCPtr(observer)); }
  public virtual void unsubscribeAll() { bella.PInvoke.Scene_unsubscribeAll(swigCPtr); }
  /// <summary>
  /// Each enable and disable pair passes true or false to the same native switch.
  /// </summary>
  public virtual void enableEvents() { bella.PInvoke.Scene_enableEvents(swigCPtr, true); }
  public virtual void disableEvents() { bella.PInvoke.Scene_enableEvents(swigCPtr, false); }
  public virtual void enableUndo() { bella.PInvoke.Scene_enableUndo(swigCPtr, true); }
  public virtual void disableUndo() { bella.PInvoke.Scene_enableUndo(swigCPtr, false); }
  public virtual void pushEventGroup() { bella.PInvoke.Scene_pushEventGroup(swigCPtr); }
  public virtual void popEventGroup() { bella.PInvoke.Scene_popEventGroup(swigCPtr); }
  public virtual bool inEventGroup() { return bella.PInvoke.Scene_inEventGroup(swigCPtr); }
  public virtual void pushUndoGroup() { bella.PInvoke.Scene_pushUndoGroup(swigCPtr); }
  public virtual void popUndoGroup() { bella.PInvoke.Scene_popUndoGroup(swigCPtr); }

  // files and text
  public virtual string location() { return bella.PInvoke.Utf8.FromNative(bella.PInvoke.Scene_location(swigCPtr)); }
  public virtual void setLocation(string path) { bella.PInvoke.Scene_setLocation(swigCPtr, new PInvoke.Utf8(path).handleRef); }

  public virtual string outputName(bool withExt) {
    return bella.PInvoke.Utf8.FromNative(bella.PInvoke.Scene_outputName(swigCPtr, withExt));
  }

  /// <summary>
  /// The parameterless form includes the extension.
  /// </summary>
  public virtual string outputName() { return outputName(true); }

  public virtual string applyMacros(string text) {
    return bella.PInvoke.Utf8.FromNative(bella.PInvoke.Scene_applyMacros(swigCPtr, new PInvoke.Utf8(text).handleRef));
  }

  /// <summary>Writes the scene to a .bsa/.bsx/.bsz file; false (and a logged error) on failure.</summary>
  public virtual bool write(string path) {
    return bella.PInvoke.Scene_write(swigCPtr, new PInvoke.Utf8(path).handleRef);
  }

  /// <summary>Reads a scene file into this scene (replacing its nodes, or adding to them when merge is true); false (and a logged error) for a missing or malformed file.</summary>
  public virtual bool read(string path, bool merge) {
    return bella.PInvoke.Scene_read(swigCPtr, new PInvoke.Utf8(path).handleRef, merge);
  }

  /// <summary>
  /// Replaces the scene's nodes rather than merging into them.
  /// </summary>
  public virtual bool read(string path) { return read(path, false); }

  /// <summary>As read, reporting progress to a SceneProgress.</summary>
  public virtual bool read(string path, bool merge, SceneProgress progress) {
    return bella.PInvoke.Scene_read(swigCPtr, new PInvoke.Utf8(path).handleRef, merge, SceneProgress.getCPtr(progress));
  }

  /// <summary>As write, reporting progress to a SceneProgress.</summary>
  public virtual bool write(string path, SceneProgress progress) {
    return bella.PInvoke.Scene_write(swigCPtr, new PInvoke.Utf8(path).handleRef, SceneProgress.getCPtr(progress));
  }

  public virtual string serialize() { return bella.PInvoke.Utf8.FromNative(bella.PInvoke.Scene_serialize(swigCPtr)); }

  /// <summary>Adds the nodes of scene text (as serialize gives) to this scene; false for malformed text.</summary>
  public virtual bool parse(string text) { return bella.PInvoke.Scene_parse(swigCPtr, new PInvoke.Utf8(text).handleRef, true); }

  /// <summary>
  /// Same as parse, so imported text is added to the existing nodes.
  /// </summary>
  public virtual bool import(string text) { return parse(text); }

  public virtual Scene clone() { return new Scene(bella.PInvoke.Scene_clone(swigCPtr), true); }

  /// <summary>
  /// LibInfo keeps nothing of this scene: it loads definitions into its own new Scene and reads
  /// path there, so this scene is not changed.
  /// </summary>
  public virtual LibInfo libInfo(string path) { return new LibInfo(path, this); }

  public virtual StringVector libPaths() { return new StringVector(); }

  // icons
  public static string findSvg(string name) { return bella.PInvoke.Utf8.FromNative(bella.PInvoke.Scene_findSvg(new PInvoke.Utf8(name).handleRef)); }

  public static StringVector svgIconNames() { return new StringVector(bella.PInvoke.Scene_svgIconNames(), true); }

  /// <summary>
  /// Looks nameOrText up as an icon name first; an empty or null result means the argument itself
  /// is treated as SVG markup. For example, a known icon name renders that icon's text, while a
  /// string holding svg markup renders as given.
  /// </summary>
  public static Svg renderSvg(string nameOrText, int width, int height, uint bg, bool bgr) {
    var svg = new Svg();
    string text = findSvg(nameOrText);
    svg.render(width, height, string.IsNullOrEmpty(text) ? nameOrText : text, bg, bgr);
    return svg;
  }

}

}
