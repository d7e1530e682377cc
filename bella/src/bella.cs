using System;
using System.Runtime.InteropServices;

namespace bella {

/// <summary>
/// Free functions of the native library. This part: hashes, null tests, conversions and geometry
/// helpers; the logging and version members are in bella.log.cs.
/// </summary>
public static partial class bella {

  /// <summary>
  /// Inside namespace bella, the name `bella` means this class, so the binding's `bella.PInvoke.X`
  /// names this nested class, which inherits every entry point of the namespace's PInvoke.
  /// </summary>
  internal class PInvoke : global::bella.PInvoke {
    protected PInvoke() { }
  }

  /// <summary>
  /// Inside namespace bella, the name `bella` means this class, so `bella.Svg` there (proxies/svg.cs)
  /// names this nested type: the namespace's Svg under the same name.
  /// </summary>
  public class Svg : global::bella.Svg {
    public Svg() : base() { }
  }

  public static bool isNull(Node node) { return node as object == null || node.isNull(); }
  public static bool isNull(Input input) { return input as object == null || input.isNull(); }
  public static bool isNull(Output output) { return output as object == null || output.isNull(); }
  public static bool isNull(Layout layout) { return layout as object == null || layout.isNull(); }

  /// <summary>Whether a value of type from converts to type to (as Input.set would convert it).</summary>
  public static bool canConvert(AttrType from, AttrType to) {
    return PInvoke.bella_canConvert((int)from, (int)to);
  }

  /// <summary>A 64-bit hash (FNV-1a) of count bytes at data.</summary>
  public static ulong hashData(IntPtr data, int count) {
    return PInvoke.bella_hashData(data, (ulong)count);
  }

  public static ulong hashString(string s) {
    return PInvoke.bella_hashString(new PInvoke.Utf8(s).handleRef);
  }

  public static ulong hashCombine(ulong seed, string s) {
    return PInvoke.bella_hashCombine(seed, hashString(s));
  }

  public static ulong hashCombine(ulong seed, ulong hash) {
    return PInvoke.bella_hashCombine(seed, hash);
  }

  /// <summary>The MD5 of a string's UTF-8 bytes as 32 lower-case hex digits.</summary>
  public static string md5Hex(string s) {
    return PInvoke.Utf8.FromNative(PInvoke.bella_md5Hex(new PInvoke.Utf8(s).handleRef));
  }

  /// <summary>An oriented bounding box of the points in a buffer (float3/pos3f).</summary>
  public static Obb computeObb(BufRef points) {
    return PInvoke.bella_computeObb(points);
  }

}

}
