/*
 * Wraps native vectors in six managed classes, one per element type. All six follow the same
 * lifetime pattern and call the same untyped native functions for size, get, add, clear and
 * delete; only strings go through getString and addString with UTF-8 conversion. Each wrapper
 * holds a native pointer and an ownership flag, and Dispose, which the finalizer also reaches,
 * deletes the native vector only when the wrapper owns it. Indexing, enumeration, front, contains,
 * From, dup and join are built on Count, the indexer and Add, so every read goes back to the
 * native vector.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace bella {

/// <summary>Managed handle over a native vector of string.</summary>
public partial class StringVector : IDisposable, IEnumerable<string> {
  /// <summary>
  /// HandleRef ties the native pointer to this wrapper, keeping the wrapper from being finalized
  /// while a PInvoke call that received the handle is still running.
  /// </summary>
  private HandleRef swigCPtr;
  /// <summary>
  /// True when Dispose must delete the native vector; a wrapper built with false leaves the memory
  /// to whoever else holds it.
  /// </summary>
  protected bool swigCMemOwn;

  internal StringVector(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  /// <summary>
  /// A null wrapper maps to a zero handle, so native calls receive a null pointer instead of the
  /// caller throwing NullReferenceException.
  /// </summary>
  internal static HandleRef getCPtr(StringVector obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~StringVector() {
    Dispose();
  }

  public virtual void Dispose() {
    // The lock keeps an explicit Dispose and the finalizer from both freeing the vector. The flag
    // is cleared before deleting and the pointer zeroed afterwards, so a second call only
    // suppresses finalization.
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          bella.PInvoke.delete_Vector(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  /// <summary>
  /// Creates a new, empty native vector that this wrapper owns.
  /// </summary>
  public StringVector() : this(bella.PInvoke.new_Vector(), true) {
  }

  /// <summary>
  /// Asked of the native side on every access, so it reflects changes made through any wrapper of
  /// the same vector; the ulong size is cast to int.
  /// </summary>
  public int Count => (int)bella.PInvoke.Vector_size(swigCPtr);

  public string this[int index] {
    get {
      // Bounds are checked against Count here, so an index past the end throws
      // ArgumentOutOfRangeException before anything reaches native code.
      if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException(nameof(index));
      // The native UTF-8 text is converted to a new managed string on each access.
      return bella.PInvoke.Utf8.FromNative(bella.PInvoke.Vector_getString(swigCPtr, (ulong)index));
    }
  }

  public void Add(string item) {
    // The managed string is converted to UTF-8 before it is handed to the native side.
    bella.PInvoke.Vector_addString(swigCPtr, new PInvoke.Utf8(item).handleRef);
  }

  public void Clear() {
    bella.PInvoke.Vector_clear(swigCPtr);
  }

  public bool empty() { return Count == 0; }

  /// <summary>
  /// On an empty vector this throws ArgumentOutOfRangeException through the indexer.
  /// </summary>
  public string front() { return this[0]; }

  public bool contains(string item) {
    // A linear scan using string ==, so matching is exact and case-sensitive.
    foreach (var x in this) if (x == item) return true;
    return false;
  }

  public static StringVector From(IEnumerable<string> items) {
    var v = new StringVector();
    // Items are added in enumeration order, so the native vector keeps the source order.
    foreach (var x in items) v.Add(x);
    return v;
  }

  /// <summary>
  /// Builds a second native vector, owned by the new wrapper and filled one string at a time.
  /// </summary>
  public StringVector dup() { return From(this); }

  public IEnumerator<string> GetEnumerator() {
    // Count is read once, so the loop covers the size at the start: items added during enumeration
    // are skipped, and removing items makes the indexer throw.
    int n = Count;
    for (int i = 0; i < n; i++) yield return this[i];
  }

  IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
}

/// <summary>Managed handle over a native vector of Node.</summary>
public class NodeVector : IDisposable, IEnumerable<Node> {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal NodeVector(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(NodeVector obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~NodeVector() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          bella.PInvoke.delete_Vector(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  public NodeVector() : this(bella.PInvoke.new_Vector(), true) {
  }

  public int Count => (int)bella.PInvoke.Vector_size(swigCPtr);

  public Node this[int index] {
    get {
      if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException(nameof(index));
      // Each access creates a new Node wrapper around the element pointer, so two reads of the
      // same index give distinct objects.
      return new Node(bella.PInvoke.Vector_get(swigCPtr, (ulong)index), true);
    }
  }

  public void Add(Node item) {
    // Node.getCPtr supplies the element's native handle; the vector receives that handle, not the
    // managed wrapper.
    bella.PInvoke.Vector_add(swigCPtr, Node.getCPtr(item));
  }

  public void Clear() {
    bella.PInvoke.Vector_clear(swigCPtr);
  }

  public bool empty() { return Count == 0; }

  public Node front() { return this[0]; }

  public bool contains(Node item) {
    // A linear scan that compares each freshly created wrapper with item using Node's == operator.
    foreach (var x in this) if (x == item) return true;
    return false;
  }

  public static NodeVector From(IEnumerable<Node> items) {
    var v = new NodeVector();
    foreach (var x in items) v.Add(x);
    return v;
  }

  /// <summary>
  /// The copy is a separate native vector filled through Add, element by element.
  /// </summary>
  public NodeVector dup() { return From(this); }

  public IEnumerator<Node> GetEnumerator() {
    int n = Count;
    for (int i = 0; i < n; i++) yield return this[i];
  }

  IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
}

/// <summary>Managed handle over a native vector of Input.</summary>
public class InputVector : IDisposable, IEnumerable<Input> {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal InputVector(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(InputVector obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~InputVector() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          bella.PInvoke.delete_Vector(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  public InputVector() : this(bella.PInvoke.new_Vector(), true) {
  }

  public int Count => (int)bella.PInvoke.Vector_size(swigCPtr);

  public Input this[int index] {
    get {
      if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException(nameof(index));
      // Each read builds a new Input wrapper around the element pointer.
      return new Input(bella.PInvoke.Vector_get(swigCPtr, (ulong)index), true);
    }
  }

  public void Add(Input item) {
    // Only the native handle from Input.getCPtr reaches the vector.
    bella.PInvoke.Vector_add(swigCPtr, Input.getCPtr(item));
  }

  public void Clear() {
    bella.PInvoke.Vector_clear(swigCPtr);
  }

  public bool empty() { return Count == 0; }

  public Input front() { return this[0]; }

  public bool contains(Input item) {
    // Compares each freshly created Input wrapper with item using ==.
    foreach (var x in this) if (x == item) return true;
    return false;
  }

  public static InputVector From(IEnumerable<Input> items) {
    var v = new InputVector();
    foreach (var x in items) v.Add(x);
    return v;
  }

  public InputVector dup() { return From(this); }

  public IEnumerator<Input> GetEnumerator() {
    int n = Count;
    for (int i = 0; i < n; i++) yield return this[i];
  }

  IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
}

/// <summary>Managed handle over a native vector of Output.</summary>
public class OutputVector : IDisposable, IEnumerable<Output> {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal OutputVector(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(OutputVector obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~OutputVector() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          bella.PInvoke.delete_Vector(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  public OutputVector() : this(bella.PInvoke.new_Vector(), true) {
  }

  public int Count => (int)bella.PInvoke.Vector_size(swigCPtr);

  public Output this[int index] {
    get {
      if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException(nameof(index));
      // Each read builds a new Output wrapper around the element pointer.
      return new Output(bella.PInvoke.Vector_get(swigCPtr, (ulong)index), true);
    }
  }

  public void Add(Output item) {
    // Only the native handle from Output.getCPtr reaches the vector.
    bella.PInvoke.Vector_add(swigCPtr, Output.getCPtr(item));
  }

  public void Clear() {
    bella.PInvoke.Vector_clear(swigCPtr);
  }

  public bool empty() { return Count == 0; }

  public Output front() { return this[0]; }

  public bool contains(Output item) {
    foreach (var x in this) if (x == item) return true;
    return false;
  }

  public static OutputVector From(IEnumerable<Output> items) {
    var v = new OutputVector();
    foreach (var x in items) v.Add(x);
    return v;
  }

  public OutputVector dup() { return From(this); }

  public IEnumerator<Output> GetEnumerator() {
    int n = Count;
    for (int i = 0; i < n; i++) yield return this[i];
  }

  IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
}

/// <summary>Managed handle over a native vector of EnumItem.</summary>
public class EnumItemVector : IDisposable, IEnumerable<EnumItem> {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal EnumItemVector(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(EnumItemVector obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~EnumItemVector() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          bella.PInvoke.delete_Vector(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  public EnumItemVector() : this(bella.PInvoke.new_Vector(), true) {
  }

  public int Count => (int)bella.PInvoke.Vector_size(swigCPtr);

  public EnumItem this[int index] {
    get {
      if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException(nameof(index));
      // Each read builds a new EnumItem wrapper around the element pointer.
      return new EnumItem(bella.PInvoke.Vector_get(swigCPtr, (ulong)index), true);
    }
  }

  public void Add(EnumItem item) {
    // Only the native handle from EnumItem.getCPtr reaches the vector.
    bella.PInvoke.Vector_add(swigCPtr, EnumItem.getCPtr(item));
  }

  public void Clear() {
    bella.PInvoke.Vector_clear(swigCPtr);
  }

  public bool empty() { return Count == 0; }

  public EnumItem front() { return this[0]; }

  public bool contains(EnumItem item) {
    foreach (var x in this) if (x == item) return true;
    return false;
  }

  public static EnumItemVector From(IEnumerable<EnumItem> items) {
    var v = new EnumItemVector();
    foreach (var x in items) v.Add(x);
    return v;
  }

  public EnumItemVector dup() { return From(this); }

  public IEnumerator<EnumItem> GetEnumerator() {
    int n = Count;
    for (int i = 0; i < n; i++) yield return this[i];
  }

  IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
}

/// <summary>Managed handle over a native vector of Path.</summary>
public class PathVector : IDisposable, IEnumerable<Path> {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal PathVector(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(PathVector obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~PathVector() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          bella.PInvoke.delete_Vector(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  public PathVector() : this(bella.PInvoke.new_Vector(), true) {
  }

  public int Count => (int)bella.PInvoke.Vector_size(swigCPtr);

  public Path this[int index] {
    get {
      if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException(nameof(index));
      // Each read builds a new Path wrapper around the element pointer.
      return new Path(bella.PInvoke.Vector_get(swigCPtr, (ulong)index), true);
    }
  }

  public void Add(Path item) {
    // Only the native handle from Path.getCPtr reaches the vector.
    bella.PInvoke.Vector_add(swigCPtr, Path.getCPtr(item));
  }

  public void Clear() {
    bella.PInvoke.Vector_clear(swigCPtr);
  }

  public bool empty() { return Count == 0; }

  public Path front() { return this[0]; }

  public bool contains(Path item) {
    foreach (var x in this) if (x == item) return true;
    return false;
  }

  public static PathVector From(IEnumerable<Path> items) {
    var v = new PathVector();
    foreach (var x in items) v.Add(x);
    return v;
  }

  public PathVector dup() { return From(this); }

  public IEnumerator<Path> GetEnumerator() {
    int n = Count;
    // Count is read once, as in the other wrappers, so removing items during enumeration makes the
    // indexer throw.
    for (int i = 0; i < n; i++) yield return this[i];
  }

  IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
}

public partial class StringVector {
  /// <summary>
  /// Enumerates through the indexer and joins the strings with sep; an empty vector gives an empty
  /// string, and a null sep puts nothing between items.
  /// </summary>
  public string join(string sep) { return string.Join(sep, this); }
}

}
