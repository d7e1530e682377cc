/*
 * Gives managed code a handle on one native scene node: its identity, type definition, inputs and
 * outputs, links to other nodes, hashing, serialization and observers. Every call forwards the
 * stored handle to PInvoke. Every Node, Input, Output, Layout, Scene or vector it returns is a new
 * wrapper that owns its own native handle, so results are disposed separately from the node they
 * came from. Equality, hashing and the bool conversion all ask the native side, so two wrappers
 * over the same node compare equal. A few calls, such as createInput and the indexer setter, check
 * SWIGPendingException afterwards and rethrow a native error in managed code.
 */
using System;
using System.Runtime.InteropServices;

namespace bella {

/// <summary>
/// Managed handle over a native scene node. Each wrapper owns its own native handle; == compares the
/// nodes behind them. An empty node (Node.Empty, new Node()) is false in a condition.
/// </summary>
public class Node : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal Node(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(Node obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~Node() {
    Dispose();
  }

  /// <summary>
  /// The first call deletes the native node only when this wrapper owns it, then zeroes the handle
  /// so repeated calls and the finalizer skip the delete; the lock serializes callers on this
  /// wrapper.
  /// </summary>
  public virtual void Dispose() {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          bella.PInvoke.delete_Node(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  public Node() : this(bella.PInvoke.new_Node(), true) {
  }

  /// <summary>
  /// A property, not a shared instance: each access allocates a fresh native empty node whose
  /// wrapper the caller owns.
  /// </summary>
  public static Node Empty => new Node();

  /// <summary>
  /// Returns false for null or a non-Node, even though == null is true for an empty node; otherwise
  /// the native comparison decides.
  /// </summary>
  public override bool Equals(object o) {
    var other = o as Node;
    if (other as object == null) return false;
    return bella.PInvoke.Node_op_EqualTo(swigCPtr, getCPtr(other));
  }

  public override int GetHashCode() {
    return bella.PInvoke.Node_hashCode(swigCPtr);
  }

  /// <summary>
  /// Null-aware: two null references are equal, and a null reference equals any empty node, so
  /// Node.Empty == null is true; otherwise the native comparison in Equals decides.
  /// </summary>
  public static bool operator==(Node l, Node r) {
    if (l as object == r as object) return true;
    if (l as object == null) return r.isNull();
    if (r as object == null) return l.isNull();
    return l.Equals(r);
  }

  public static bool operator!=(Node l, Node r) {
    return !(l == r);
  }

  /// <summary>
  /// True only when the reference is non-null and the native node is not null, so if (node) rejects
  /// both null and Node.Empty.
  /// </summary>
  public static implicit operator bool(Node n) {
    return n as object != null && !n.isNull();
  }

  public override string ToString() {
    return name();
  }

  public static ulong instanceCount() {
    return bella.PInvoke.Node_instanceCount();
  }

  public virtual bool isNull() {
    return bella.PInvoke.Node_isNull(swigCPtr);
  }

  /// <summary>
  /// Getting reads through input(name); setting passes the Input's handle to the native node, then
  /// rethrows any error the native side left pending.
  /// </summary>
  public virtual Input this[string name] {
    get { return input(name); }
    set {
      bella.PInvoke.Node_setInput(swigCPtr, new PInvoke.Utf8(name).handleRef, Input.getCPtr(value));
      if (bella.PInvoke.SWIGPendingException.Pending) throw bella.PInvoke.SWIGPendingException.Retrieve();
    }
  }

  public virtual Scene scene() {
    return new Scene(bella.PInvoke.Node_scene(swigCPtr), true);
  }

  public virtual string type() {
    return bella.PInvoke.Utf8.FromNative(bella.PInvoke.Node_type(swigCPtr));
  }

  public virtual string name() {
    return bella.PInvoke.Utf8.FromNative(bella.PInvoke.Node_name(swigCPtr));
  }

  /// <summary>The node's path in the scene text: its name.</summary>
  public virtual string path() {
    // Delegates to name(), so renaming the node also changes its path.
    return name();
  }

  public virtual string id() {
    return bella.PInvoke.Utf8.FromNative(bella.PInvoke.Node_name(swigCPtr));
  }

  public virtual bool setName(string name) {
    return bella.PInvoke.Node_setName(swigCPtr, new PInvoke.Utf8(name).handleRef);
  }

  public virtual string displayName() {
    return bella.PInvoke.Utf8.FromNative(bella.PInvoke.Node_displayName(swigCPtr));
  }

  public virtual bool setDisplayName(string name) {
    return bella.PInvoke.Node_setDisplayName(swigCPtr, new PInvoke.Utf8(name).handleRef);
  }

  public virtual string label() {
    return bella.PInvoke.Utf8.FromNative(bella.PInvoke.Node_label(swigCPtr));
  }

  public virtual string help() {
    return bella.PInvoke.Utf8.FromNative(bella.PInvoke.Node_help(swigCPtr));
  }

  public virtual string svgIcon() {
    return bella.PInvoke.Utf8.FromNative(bella.PInvoke.Node_svgIcon(swigCPtr));
  }

  public virtual bool isTypeOf(string type) {
    return bella.PInvoke.Node_isTypeOf__SWIG_0(swigCPtr, new PInvoke.Utf8(type).handleRef);
  }

  /// <summary>
  /// Takes a list of type names; Scene.nodes(StringVector) uses this overload to filter nodes.
  /// </summary>
  public virtual bool isTypeOf(StringVector types) {
    return bella.PInvoke.Node_isTypeOf__SWIG_1(swigCPtr, StringVector.getCPtr(types));
  }

  public virtual StringVector bases() {
    return new StringVector(bella.PInvoke.Node_bases(swigCPtr), true);
  }

  public virtual bool isAbstract() {
    return bella.PInvoke.Node_isAbstract(swigCPtr);
  }

  public virtual bool isInternal() {
    return bella.PInvoke.Node_isInternal(swigCPtr);
  }

  public virtual bool isPath() {
    return bella.PInvoke.Node_isPath(swigCPtr);
  }

  public virtual string asPath() {
    return bella.PInvoke.Utf8.FromNative(bella.PInvoke.Node_asPath(swigCPtr));
  }

  public virtual bool setPath(string path) {
    return bella.PInvoke.Node_setPath__SWIG_0(swigCPtr, new PInvoke.Utf8(path).handleRef);
  }

  public virtual bool setPath(string dir, string file, string ext) {
    return bella.PInvoke.Node_setPath__SWIG_1(swigCPtr, new PInvoke.Utf8(dir).handleRef, new PInvoke.Utf8(file).handleRef, new PInvoke.Utf8(ext).handleRef);
  }

  public virtual ulong inputCount() {
    return bella.PInvoke.Node_inputCount(swigCPtr);
  }

  public virtual Input input(string name) {
    return new Input(bella.PInvoke.Node_input__SWIG_0(swigCPtr, new PInvoke.Utf8(name).handleRef), true);
  }

  public virtual Input input(ulong index) {
    return new Input(bella.PInvoke.Node_input__SWIG_1(swigCPtr, index), true);
  }

  public virtual Input findInput(string path) {
    return new Input(bella.PInvoke.Node_findInput(swigCPtr, new PInvoke.Utf8(path).handleRef), true);
  }

  /// <summary>
  /// Alias of findInput: the path goes to the same native lookup unchanged.
  /// </summary>
  public virtual Input parseInputPath(string path) {
    return findInput(path);
  }

  public virtual bool hasInput(string name) {
    return bella.PInvoke.Node_hasInput__SWIG_0(swigCPtr, new PInvoke.Utf8(name).handleRef);
  }

  public virtual bool hasInput(string name, AttrType type) {
    return bella.PInvoke.Node_hasInput__SWIG_1(swigCPtr, new PInvoke.Utf8(name).handleRef, (int)type);
  }

  public virtual InputVector inputs() {
    return new InputVector(bella.PInvoke.Node_inputs(swigCPtr), true);
  }

  /// <summary>
  /// Creates an input of the given attribute type and rethrows a pending native error before the
  /// wrapper is returned.
  /// </summary>
  public virtual Input createInput(string name, AttrType type) {
    Input ret = new Input(bella.PInvoke.Node_createInput(swigCPtr, new PInvoke.Utf8(name).handleRef, (int)type), true);
    if (bella.PInvoke.SWIGPendingException.Pending) throw bella.PInvoke.SWIGPendingException.Retrieve();
    return ret;
  }

  public virtual bool removeInput(string name) {
    return bella.PInvoke.Node_removeInput(swigCPtr, new PInvoke.Utf8(name).handleRef);
  }

  public virtual ulong outputCount() {
    return bella.PInvoke.Node_outputCount(swigCPtr);
  }

  public virtual Output output(string name) {
    return new Output(bella.PInvoke.Node_output(swigCPtr, new PInvoke.Utf8(name).handleRef), true);
  }

  /// <summary>
  /// Alias of output(name): outputs are looked up by name only, with no separate path form as for
  /// inputs.
  /// </summary>
  public virtual Output findOutput(string name) {
    return output(name);
  }

  public virtual bool hasOutput(string name) {
    return bella.PInvoke.Node_hasOutput__SWIG_0(swigCPtr, new PInvoke.Utf8(name).handleRef);
  }

  public virtual bool hasOutput(string name, AttrType type) {
    return bella.PInvoke.Node_hasOutput__SWIG_1(swigCPtr, new PInvoke.Utf8(name).handleRef, (int)type);
  }

  public virtual OutputVector outputs() {
    return new OutputVector(bella.PInvoke.Node_outputs(swigCPtr), true);
  }

  public virtual NodeVector dependencies(bool recursive) {
    return new NodeVector(bella.PInvoke.Node_dependencies(swigCPtr, recursive), true);
  }

  /// <summary>
  /// Defaults to the recursive walk.
  /// </summary>
  public virtual NodeVector dependencies() {
    return dependencies(true);
  }

  public virtual ulong hash(StringVector exclude) {
    return bella.PInvoke.Node_hash__SWIG_0(swigCPtr, StringVector.getCPtr(exclude));
  }

  public virtual ulong hash() {
    return bella.PInvoke.Node_hash__SWIG_1(swigCPtr);
  }

  public virtual Node meta() {
    return new Node(bella.PInvoke.Node_meta(swigCPtr), true);
  }

  /// <summary>
  /// Returns the root entry of the node type's UI layout; children are walked with
  /// Layout.layoutCount and Layout.layout.
  /// </summary>
  public virtual Layout layout() {
    return new Layout(bella.PInvoke.Node_layout(swigCPtr), true);
  }

  public virtual bool parentTo(Node parent) {
    return bella.PInvoke.Node_parentTo(swigCPtr, getCPtr(parent));
  }

  public virtual bool unparentFrom(Node parent) {
    return bella.PInvoke.Node_unparentFrom(swigCPtr, getCPtr(parent));
  }

  public virtual bool nodePrep() {
    return bella.PInvoke.Node_nodePrep(swigCPtr);
  }

  /// <summary>An error message for a mesh node whose data is incomplete; empty when it is fine.</summary>
  public virtual string checkMesh() {
    return bella.PInvoke.Utf8.FromNative(bella.PInvoke.Node_checkMesh(swigCPtr));
  }

  /// <summary>
  /// Returns the native BufRef directly, with no owning wrapper around it.
  /// </summary>
  public virtual BufRef pointCloud(double detail, int maxPoints) {
    return bella.PInvoke.Node_pointCloud(swigCPtr, detail, maxPoints);
  }

  public virtual string serialize() {
    return bella.PInvoke.Utf8.FromNative(bella.PInvoke.Node_serialize(swigCPtr));
  }

  /// <summary>
  /// Renders this node's own svgIcon text through Scene.renderSvg, which first tries the text as an
  /// icon name and otherwise renders it as SVG markup.
  /// </summary>
  public virtual Svg renderSvg(int width, int height, uint bg, bool bgr) {
    return Scene.renderSvg(svgIcon(), width, height, bg, bgr);
  }

  public virtual bool subscribe(NodeObserver observer) {
    return bella.PInvoke.Node_subscribe(swigCPtr, NodeObserver.getCPtr(observer));
  }

  public virtual bool unsubscribe(NodeObserver observer) {
    return bella.PInvoke.Node_unsubscribe(swigCPtr, NodeObserver.getCPtr(observer));
  }

}

}
