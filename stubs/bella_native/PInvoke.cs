// Stand-in for the renderer's native library (not the real one): the static class that the SWIG
// binding calls. The real library keeps C++ objects behind the pointers; this stand-in keeps plain
// managed objects behind handles instead. This file holds the handle table, the UTF-8 string
// passing and the pending-exception slot; the entry points live in the other PInvoke.*.cs files.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace bella {

internal partial class PInvoke {
  // Not static only so that bella.bella.PInvoke can derive from it: inside namespace bella the name
  // `bella` means the class bella.bella, so the binding's `bella.PInvoke.X` reaches these members
  // through that nested class. Never instantiated.
  protected PInvoke() { }
  static readonly object handleLock = new object();
  static readonly Dictionary<long, object> handleObjects = new Dictionary<long, object>();
  static readonly ConditionalWeakTable<object, object> handleIds = new ConditionalWeakTable<object, object>();
  static long nextHandle;

  /// <summary>The handle of a stand-in object; the same object always gets the same handle, null gets zero.</summary>
  internal static IntPtr Ref(object obj) {
    if (obj == null) return IntPtr.Zero;
    lock (handleLock) {
      if (handleIds.TryGetValue(obj, out var id)) return new IntPtr((long)id);
      long h = ++nextHandle;
      handleObjects[h] = obj;
      handleIds.Add(obj, h);
      return new IntPtr(h);
    }
  }

  /// <summary>The stand-in object behind a handle, or null for zero or a handle of another kind.</summary>
  internal static T Obj<T>(IntPtr ptr) where T : class {
    if (ptr == IntPtr.Zero) return null;
    lock (handleLock) {
      return handleObjects.TryGetValue(ptr.ToInt64(), out var obj) ? obj as T : null;
    }
  }

  internal static T Obj<T>(HandleRef h) where T : class => Obj<T>(h.Handle);

  /// <summary>The objects behind the live handles: a wrapper's target, or an object held directly (an engine).</summary>
  internal static List<object> Live() {
    lock (handleLock) {
      var res = new List<object>();
      foreach (var o in handleObjects.Values) res.Add(o is NativeHandle h ? h.Target : o);
      return res;
    }
  }

  /// <summary>Forgets a handle (the delete_X entry points of objects that a wrapper owns alone).</summary>
  internal static void Drop(HandleRef h) {
    lock (handleLock) {
      if (handleObjects.TryGetValue(h.Handle.ToInt64(), out var obj)) {
        handleObjects.Remove(h.Handle.ToInt64());
        handleIds.Remove(obj);
      }
    }
  }

  /// <summary>The string behind a handle made by <see cref="Utf8"/>.</summary>
  internal static string Str(HandleRef h) => (h.Wrapper as Utf8)?.value;

  /// <summary>A returned string, as the native side hands it: UTF-8 bytes that FromNative reads and frees.</summary>
  internal static IntPtr Str(string s) {
    if (s == null) return IntPtr.Zero;
    var bytes = Encoding.UTF8.GetBytes(s);
    var p = Marshal.AllocHGlobal(bytes.Length + 1);
    Marshal.Copy(bytes, 0, p, bytes.Length);
    Marshal.WriteByte(p, bytes.Length, 0);
    return p;
  }

  /// <summary>A string argument on its way to the native side.</summary>
  public class Utf8 {
    internal readonly string value;
    public readonly HandleRef handleRef;

    public Utf8(string s) {
      value = s;
      handleRef = new HandleRef(this, s == null ? IntPtr.Zero : new IntPtr(1));
    }

    public static string FromNative(IntPtr p) {
      if (p == IntPtr.Zero) return null;
      int n = 0;
      while (Marshal.ReadByte(p, n) != 0) n++;
      var bytes = new byte[n];
      Marshal.Copy(p, bytes, 0, n);
      Marshal.FreeHGlobal(p);
      return Encoding.UTF8.GetString(bytes);
    }
  }

  /// <summary>An exception raised on the native side, thrown by the binding after the call returns.</summary>
  public class SWIGPendingException {
    [ThreadStatic] static Exception pending;

    public static bool Pending => pending != null;

    public static void Set(Exception e) {
      pending = e;
    }

    public static Exception Retrieve() {
      var e = pending;
      pending = null;
      return e;
    }
  }
}

}
