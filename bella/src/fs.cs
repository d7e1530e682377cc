using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace bella {

/// <summary>File-system helpers (static members only); path-string helpers are in fs.Path.</summary>
public class fs {
  /// <summary>The per-user folder of the library; made first when create is true.</summary>
  public static string bellaUserDir(bool create) {
    return PInvoke.Utf8.FromNative(PInvoke.fs_bellaUserDir(create));
  }

  public static string bellaOutputDir() {
    return PInvoke.Utf8.FromNative(PInvoke.fs_bellaOutputDir());
  }

  public static string tempDir() {
    return PInvoke.Utf8.FromNative(PInvoke.fs_tempDir());
  }

  public static bool isDir(string path) {
    return PInvoke.fs_isDir(new PInvoke.Utf8(path).handleRef);
  }

  public static bool isFile(string path) {
    return PInvoke.fs_isFile(new PInvoke.Utf8(path).handleRef);
  }

  /// <summary>Makes a folder and its parents; true when the folder exists afterwards.</summary>
  public static bool mkDir(string path) {
    return PInvoke.fs_mkDir(new PInvoke.Utf8(path).handleRef);
  }

  /// <summary>The path itself when it is a file, else the first of dirs holding its file name, else the path unchanged.</summary>
  public static string resolvePath(string path, StringVector dirs) {
    return PInvoke.Utf8.FromNative(PInvoke.fs_resolvePath(new PInvoke.Utf8(path).handleRef, StringVector.getCPtr(dirs)));
  }

  public class Path {
    public static string dir(string path, bool absolute) {
      return PInvoke.Utf8.FromNative(PInvoke.fs_Path_dir(new PInvoke.Utf8(path).handleRef, absolute));
    }

    public static string dir(string path) {
      return dir(path, false);
    }

    /// <summary>The file name without its folder (withDir keeps it) and without its extension (withExt keeps it).</summary>
    public static string file(string path, bool withDir, bool withExt) {
      return PInvoke.Utf8.FromNative(PInvoke.fs_Path_file(new PInvoke.Utf8(path).handleRef, withDir, withExt));
    }

    public static string file(string path, bool withDir) {
      return file(path, withDir, false);
    }

    public static string file(string path) {
      return file(path, false, false);
    }

    /// <summary>The extension, with its leading dot when with_dot is true.</summary>
    public static string ext(string path, bool with_dot) {
      return PInvoke.Utf8.FromNative(PInvoke.fs_Path_ext(new PInvoke.Utf8(path).handleRef, with_dot));
    }

    public static string ext(string path) {
      return ext(path, false);
    }

    public static string changeExt(string path, string ext) {
      return PInvoke.Utf8.FromNative(PInvoke.fs_Path_changeExt(new PInvoke.Utf8(path).handleRef, new PInvoke.Utf8(ext).handleRef));
    }

    public static string join(string a, string b) {
      return PInvoke.Utf8.FromNative(PInvoke.fs_Path_join(new PInvoke.Utf8(a).handleRef, new PInvoke.Utf8(b).handleRef));
    }

    public static string join(IEnumerable<string> parts) {
      string path = null;
      foreach (var part in parts)
        path = (path == null) ? part : join(path, part);
      return path ?? "";
    }

    public static bool exists(string path) {
      return PInvoke.fs_Path_exists(new PInvoke.Utf8(path).handleRef);
    }

    public static bool isDir(string path) {
      return PInvoke.fs_isDir(new PInvoke.Utf8(path).handleRef);
    }

    public static bool isFile(string path) {
      return PInvoke.fs_isFile(new PInvoke.Utf8(path).handleRef);
    }

    /// <summary>The last write time in seconds since 1970 (UTC), or zero when the path does not exist.</summary>
    public static ulong mtime(string path) {
      return PInvoke.fs_Path_mtime(new PInvoke.Utf8(path).handleRef);
    }

    public static string quote(string path) {
      return PInvoke.Utf8.FromNative(PInvoke.fs_Path_quote(new PInvoke.Utf8(path).handleRef));
    }
  }
}

}
