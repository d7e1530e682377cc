using System;
using System.Runtime.InteropServices;

namespace bella {

/// <summary>Operating-system helpers (static members only).</summary>
public class os {
  /// <summary>An environment variable, or an empty string when it is not set.</summary>
  public static string getEnv(string name) {
    return PInvoke.Utf8.FromNative(PInvoke.os_getEnv(new PInvoke.Utf8(name).handleRef));
  }

  /// <summary>
  /// Starts a program with arguments (and with env, "NAME=value" items, added to its environment).
  /// Returns zero when it started (or, when wait is true, its exit code), else -1.
  /// </summary>
  public static long execV(string path, StringVector args, bool wait, StringVector env) {
    return PInvoke.os_execV__SWIG_0(new PInvoke.Utf8(path).handleRef, StringVector.getCPtr(args), wait, StringVector.getCPtr(env));
  }

  public static long execV(string path, StringVector args, bool wait) {
    return PInvoke.os_execV__SWIG_1(new PInvoke.Utf8(path).handleRef, StringVector.getCPtr(args), wait);
  }

  /// <summary>Loads a shared library; zero when it could not be loaded.</summary>
  public static IntPtr dlOpen(string path) {
    return PInvoke.os_dlOpen(new PInvoke.Utf8(path).handleRef);
  }

  /// <summary>A symbol of a library loaded by dlOpen; zero when it is not there.</summary>
  public static IntPtr dlSym(string name, IntPtr lib) {
    return PInvoke.os_dlSym(new PInvoke.Utf8(name).handleRef, lib);
  }
}

}
