// Stand-in for the renderer's native library (not the real one): the file-system and operating-system
// helpers behind fs, fs.Path and os, done with System.IO and System.Diagnostics.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using IOPath = System.IO.Path;

namespace bella {

internal partial class PInvoke {
  // The user folder: "bella" in the user's application-data folder (the temp folder without one).
  internal static string fs_UserDir(bool create) {
    var root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    var dir = IOPath.Combine(string.IsNullOrEmpty(root) ? IOPath.GetTempPath() : root, "bella");
    if (create) Directory.CreateDirectory(dir);
    return dir;
  }

  internal static IntPtr fs_bellaUserDir(bool create) => Str(fs_UserDir(create));
  internal static IntPtr fs_bellaOutputDir() => Str(IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "bella"));
  internal static IntPtr fs_tempDir() => Str(IOPath.GetTempPath().TrimEnd(IOPath.DirectorySeparatorChar));
  internal static bool fs_isDir(HandleRef path) => Directory.Exists(Str(path) ?? "");
  internal static bool fs_isFile(HandleRef path) => File.Exists(Str(path) ?? "");

  internal static bool fs_mkDir(HandleRef path) {
    try { Directory.CreateDirectory(Str(path)); } catch (Exception) { }
    return Directory.Exists(Str(path) ?? "");
  }

  internal static IntPtr fs_resolvePath(HandleRef path, HandleRef dirs) {
    var p = Str(path) ?? "";
    if (File.Exists(p)) return Str(p);
    var name = IOPath.GetFileName(p);
    foreach (var dir in StringsOf(dirs)) {
      var q = IOPath.Combine(dir ?? "", name);
      if (File.Exists(q)) return Str(q);
    }
    return Str(p);
  }

  internal static IntPtr fs_Path_dir(HandleRef path, bool absolute) {
    var p = Str(path) ?? "";
    if (p == "") return Str("");
    if (absolute) p = IOPath.GetFullPath(p);
    return Str(IOPath.GetDirectoryName(p) ?? "");
  }

  internal static IntPtr fs_Path_file(HandleRef path, bool withDir, bool withExt) {
    var p = Str(path) ?? "";
    if (withDir) return Str(withExt ? p : p.Substring(0, p.Length - IOPath.GetExtension(p).Length));
    return Str(withExt ? IOPath.GetFileName(p) : IOPath.GetFileNameWithoutExtension(p));
  }

  internal static IntPtr fs_Path_ext(HandleRef path, bool withDot) {
    var e = IOPath.GetExtension(Str(path) ?? "");
    return Str(withDot || e == "" ? e : e.Substring(1));
  }

  internal static IntPtr fs_Path_changeExt(HandleRef path, HandleRef ext) {
    var e = Str(ext);
    return Str(IOPath.ChangeExtension(Str(path) ?? "", string.IsNullOrEmpty(e) ? null : e));
  }

  internal static IntPtr fs_Path_join(HandleRef a, HandleRef b) => Str(IOPath.Combine(Str(a) ?? "", Str(b) ?? ""));
  internal static bool fs_Path_exists(HandleRef path) => File.Exists(Str(path) ?? "") || Directory.Exists(Str(path) ?? "");

  internal static ulong fs_Path_mtime(HandleRef path) {
    var p = Str(path) ?? "";
    if (!File.Exists(p) && !Directory.Exists(p)) return 0;
    return (ulong)(File.GetLastWriteTimeUtc(p) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
  }

  internal static IntPtr fs_Path_quote(HandleRef path) {
    var p = Str(path) ?? "";
    return Str(p.Length > 1 && p.StartsWith("\"") && p.EndsWith("\"") ? p : "\"" + p + "\"");
  }

  /// <summary>The strings of a StringVector handle (none for a null vector).</summary>
  static string[] StringsOf(HandleRef v) {
    if (v.Handle == IntPtr.Zero) return new string[0];
    return Enumerable.Range(0, (int)Vector_size(v)).Select(i => Utf8.FromNative(Vector_getString(v, (ulong)i))).ToArray();
  }

  internal static IntPtr os_getEnv(HandleRef name) => Str(Environment.GetEnvironmentVariable(Str(name) ?? "") ?? "");

  internal static long os_execV__SWIG_1(HandleRef path, HandleRef args, bool wait) => os_execV__SWIG_0(path, args, wait, new HandleRef(null, IntPtr.Zero));

  internal static long os_execV__SWIG_0(HandleRef path, HandleRef args, bool wait, HandleRef env) {
    // Each argument reaches the program unchanged (as execv passes it): quoted and escaped for the command line.
    var psi = new ProcessStartInfo(Str(path) ?? "") { UseShellExecute = false };
    psi.Arguments = string.Join(" ", StringsOf(args).Select(QuoteArg));
    foreach (var kv in StringsOf(env)) {
      int eq = kv.IndexOf('=');
      if (eq > 0) psi.EnvironmentVariables[kv.Substring(0, eq)] = kv.Substring(eq + 1);
    }
    try {
      using (var p = Process.Start(psi)) {
        if (!wait) return 0;
        p.WaitForExit();
        return p.ExitCode;
      }
    } catch (Exception e) {
      Log(LogType.LogError, "execV: cannot start " + psi.FileName + ": " + e.Message);
      return -1;
    }
  }

  static string QuoteArg(string a) {
    if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return a;
    var sb = new System.Text.StringBuilder("\"");
    for (int i = 0, bs = 0; i <= a.Length; i++) {
      if (i < a.Length && a[i] == '\\') { bs++; continue; }
      // backslashes are doubled before a quote (and before the closing quote), kept as they are elsewhere
      sb.Append('\\', i == a.Length || a[i] == '"' ? bs * 2 : bs);
      bs = 0;
      if (i < a.Length) sb.Append(a[i] == '"' ? "\\\"" : a[i].ToString());
    }
    return sb.Append('"').ToString();
  }

  // Shared libraries through the system loader (libdl on Unix, kernel32 on Windows).
  [DllImport("libdl.so.2", EntryPoint = "dlopen")] static extern IntPtr dlopen2(string path, int flags);
  [DllImport("libdl.so.2", EntryPoint = "dlsym")] static extern IntPtr dlsym2(IntPtr lib, string name);
  [DllImport("libdl", EntryPoint = "dlopen")] static extern IntPtr dlopen(string path, int flags);
  [DllImport("libdl", EntryPoint = "dlsym")] static extern IntPtr dlsym(IntPtr lib, string name);
  [DllImport("kernel32", CharSet = CharSet.Unicode)] static extern IntPtr LoadLibrary(string path);
  [DllImport("kernel32", CharSet = CharSet.Ansi)] static extern IntPtr GetProcAddress(IntPtr lib, string name);
  static bool Windows => Environment.OSVersion.Platform == PlatformID.Win32NT;

  internal static IntPtr os_dlOpen(HandleRef path) {
    if (Windows) return LoadLibrary(Str(path));
    try { return dlopen2(Str(path), 2); } catch (DllNotFoundException) { return dlopen(Str(path), 2); }
  }

  internal static IntPtr os_dlSym(HandleRef name, IntPtr lib) {
    if (lib == IntPtr.Zero) return IntPtr.Zero;
    if (Windows) return GetProcAddress(lib, Str(name));
    try { return dlsym2(lib, Str(name)); } catch (DllNotFoundException) { return dlsym(lib, Str(name)); }
  }
}

}
