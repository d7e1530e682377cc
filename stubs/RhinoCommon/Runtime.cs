// Stand-in for the host's runtime base types (Rhino.Runtime): CommonObject (user dictionary, disposal) and
// HostUtils (platform checks); one type each in Rhino.Runtime.InProcess and Rhino.Runtime.InteropWrappers,
// which the plug-in only imports.
using System;
using System.IO;
using System.Runtime.InteropServices;
using Rhino.Collections;

namespace Rhino.Runtime
{
  public abstract class CommonObject : IDisposable
  {
    ArchivableDictionary _userDictionary;

    /// <summary>Created on first use; kept with the object (and written with the document).</summary>
    public ArchivableDictionary UserDictionary => _userDictionary ?? (_userDictionary = new ArchivableDictionary());
    internal void CopyUserDictionaryFrom(CommonObject other) =>
      _userDictionary = other._userDictionary?.Clone();
    internal void ShareUserDictionary(ArchivableDictionary dictionary) => _userDictionary = dictionary;

    public bool Disposed { get; private set; }
    public virtual bool IsValid => true;
    public bool IsValidWithLog(out string log)
    {
      bool ok = IsValid;
      log = ok ? string.Empty : GetType().Name + " is not valid.";
      return ok;
    }

    public void Dispose()
    {
      Dispose(true);
      Disposed = true;
      GC.SuppressFinalize(this);
    }
    protected virtual void Dispose(bool disposing) { }
  }

  public static class HostUtils
  {
    public static bool RunningOnWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;
    public static bool RunningOnOSX =>
      Environment.OSVersion.Platform == PlatformID.MacOSX ||
      (Environment.OSVersion.Platform == PlatformID.Unix && Directory.Exists("/System/Library/CoreServices"));
    public static bool RunningOnMono => Type.GetType("Mono.Runtime") != null;
  }
}

namespace Rhino.Runtime.InProcess
{
  /// <summary>Stands for the in-process host core; the stand-in host has nothing to start.</summary>
  public static class RhinoCore
  {
  }
}

namespace Rhino.Runtime.InteropWrappers
{
  /// <summary>Stands for the native string holder: a plain managed string.</summary>
  public class StringWrapper : IDisposable
  {
    public StringWrapper() { }
    public StringWrapper(string s) { Value = s; }
    public string Value { get; set; }
    public override string ToString() => Value;
    public void Dispose() { }
  }
}
