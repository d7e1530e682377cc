/*
 * Represents one world-to-leaf chain from Scene.paths. Its leaf, parent, node list and effective
 * material are each fetched from native code as new owned wrappers. Paths compare by their native
 * string form rather than by handle, so two separately fetched wrappers for the same chain are
 * equal.
 */
using System;
using System.Runtime.InteropServices;

namespace bella {

/// <summary>A scene path: the chain of nodes from the world down to a leaf node (Scene.paths).</summary>
public class Path : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal Path(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(Path obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~Path() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          bella.PInvoke.delete_Path(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  public Path() : this(bella.PInvoke.new_Path(), true) {
  }

  /// <summary>
  /// Two null references are equal, but a null and a non-null path are never equal, unlike Node;
  /// otherwise the ToString forms decide.
  /// </summary>
  public static bool operator==(Path l, Path r) {
    if (l as object == r as object) return true;
    if (l as object == null || r as object == null) return false;
    return l.ToString() == r.ToString();
  }

  public static bool operator!=(Path l, Path r) { return !(l == r); }
  public override bool Equals(object o) { return o is Path p && this == p; }
  /// <summary>
  /// Hashes the same string that == compares, keeping Equals and GetHashCode consistent for use as
  /// dictionary keys.
  /// </summary>
  public override int GetHashCode() { return ToString().GetHashCode(); }
  public override string ToString() { return bella.PInvoke.Utf8.FromNative(bella.PInvoke.Path_toString(swigCPtr)); }

  public virtual Node leaf() { return new Node(bella.PInvoke.Path_leaf(swigCPtr), true); }
  public virtual Node parent() { return new Node(bella.PInvoke.Path_parent(swigCPtr), true); }
  public virtual NodeVector nodes() { return new NodeVector(bella.PInvoke.Path_nodes(swigCPtr), true); }

  /// <summary>The material that applies at the leaf: the nearest "material" input set along the path, leaf first.</summary>
  public virtual Node material() { return new Node(bella.PInvoke.Path_material(swigCPtr), true); }
}

}
