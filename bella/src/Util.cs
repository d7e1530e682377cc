using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace bella {

/// <summary>Helpers for passing managed arrays to the native side.</summary>
public static class Util {

  /// <summary>Pins an array for the lifetime of the returned handle (using (var p = Util.Pin(a)) ... (IntPtr)p).</summary>
  public sealed class Pinned : IDisposable {
    GCHandle handle;
    internal Pinned(object array) { handle = GCHandle.Alloc(array, GCHandleType.Pinned); }
    public IntPtr Address => handle.IsAllocated ? handle.AddrOfPinnedObject() : IntPtr.Zero;
    public static explicit operator IntPtr(Pinned p) { return p.Address; }
    public void Dispose() { if (handle.IsAllocated) handle.Free(); }
  }

  public static Pinned Pin<T>(T[] array) where T : struct {
    return new Pinned(array);
  }

  public static T Clamp<T>(T v, T min, T max) where T : IComparable<T> {
    return v.CompareTo(min) < 0 ? min : v.CompareTo(max) > 0 ? max : v;
  }
}

}
