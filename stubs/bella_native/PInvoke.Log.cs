// Stand-in for the renderer's native library (not the real one): logging, the API version, versions
// and the colour transforms. Messages go to the one connected log callback (bella.LogEvent); those
// logged while none is connected wait for flushStartupMessages.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using IOPath = System.IO.Path;

namespace bella {

internal sealed class NativeVersion {
  internal ulong[] Parts = new ulong[4];
}

internal partial class PInvoke {
  const string ApiVersion = "24.1.0.0";
  static readonly object logSync = new object();
  static bella.SwigDelegateLog_0 logCallback;
  static readonly List<KeyValuePair<LogType, string>> startupMessages = new List<KeyValuePair<LogType, string>>();
  static readonly HashSet<string> unknownSpaces = new HashSet<string>();

  internal static void Log(LogType type, string msg) {
    bella.SwigDelegateLog_0 cb;
    lock (logSync) {
      cb = logCallback;
      if (cb == null) {
        startupMessages.Add(new KeyValuePair<LogType, string>(type, msg));
        if (startupMessages.Count > 1000) startupMessages.RemoveAt(0);
        return;
      }
    }
    cb((int)type, Str(msg));
  }

  internal static void bella_log_connect(bella.SwigDelegateLog_0 cb) {
    lock (logSync) logCallback = cb;
  }

  internal static void bella_flushStartupMessages() {
    KeyValuePair<LogType, string>[] msgs;
    lock (logSync) {
      if (logCallback == null) return;
      msgs = startupMessages.ToArray();
      startupMessages.Clear();
    }
    foreach (var m in msgs) Log(m.Key, m.Value);
  }

  internal static void bella_logDebug(HandleRef msg) => Log(LogType.LogDebug, Str(msg));
  internal static void bella_logInfo(HandleRef msg) => Log(LogType.LogInfo, Str(msg));
  internal static void bella_logWarning(HandleRef msg) => Log(LogType.LogWarn, Str(msg));
  internal static void bella_logError(HandleRef msg) => Log(LogType.LogError, Str(msg));

  // A progress message (LogProg) reads "state:value:text", state being begin, step or end.
  internal static string ProgressMessage(string state, double value, string text) =>
    state + ":" + value.ToString("0.###", CultureInfo.InvariantCulture) + ":" + text;

  static string[] ProgressParts(HandleRef msg) => (Str(msg) ?? "").Split(new[] { ':' }, 3);

  internal static bool bella_logIsProgressBegin(HandleRef msg) => ProgressParts(msg)[0] == "begin";
  internal static bool bella_logIsProgressEnd(HandleRef msg) => ProgressParts(msg)[0] == "end";
  internal static IntPtr bella_logProgressText(HandleRef msg) { var p = ProgressParts(msg); return Str(p.Length == 3 ? p[2] : p[0]); }
  internal static double bella_logProgressValue(HandleRef msg) {
    var p = ProgressParts(msg);
    return p.Length == 3 && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
  }

  internal static IntPtr bella_apiVersion() => Ref(ParseVersion(ApiVersion));
  internal static IntPtr bella_apiVersionString() => Str(ApiVersion);

  // Versions: up to four dot-separated numbers; missing or non-numeric parts are zero, and a null
  // version compares as 0.0.0.0.
  static NativeVersion ParseVersion(string s) {
    var v = new NativeVersion();
    var parts = (s ?? "").Split('.');
    for (int k = 0; k < 4 && k < parts.Length; k++) ulong.TryParse(parts[k].Trim(), out v.Parts[k]);
    return v;
  }

  internal static IntPtr new_Version__SWIG_0(ulong major, ulong minor, ulong patch, ulong build) =>
    Ref(new NativeVersion { Parts = new[] { major, minor, patch, build } });
  internal static IntPtr new_Version__SWIG_1(HandleRef str) => Ref(ParseVersion(Str(str)));
  internal static void delete_Version(HandleRef self) => Drop(self);
  static ulong[] VersionParts(HandleRef h) => Obj<NativeVersion>(h)?.Parts ?? new ulong[4];
  internal static ulong Version_major(HandleRef self) => VersionParts(self)[0];
  internal static ulong Version_minor(HandleRef self) => VersionParts(self)[1];
  internal static ulong Version_patch(HandleRef self) => VersionParts(self)[2];
  internal static ulong Version_build(HandleRef self) => VersionParts(self)[3];
  internal static IntPtr Version_toString(HandleRef self) => Str(string.Join(".", VersionParts(self)));
  internal static bool Version_op_LessThan(HandleRef a, HandleRef b) {
    ulong[] x = VersionParts(a), y = VersionParts(b);
    for (int k = 0; k < 4; k++) if (x[k] != y[k]) return x[k] < y[k];
    return false;
  }

  // Colour: only the built-in linear and sRGB spaces are known (names compared without case).
  internal static IntPtr ColorConfig_loadOcioConfig() {
    var env = Environment.GetEnvironmentVariable("OCIO");
    var user = IOPath.Combine(fs_UserDir(false), "config.ocio");
    var path = !string.IsNullOrEmpty(env) && File.Exists(env) ? env : File.Exists(user) ? user : null;
    return Str(path == null ? "no OCIO config found (OCIO is not set and " + user + " does not exist)"
                            : "OCIO config found at " + path + ", but only the built-in linear and sRGB spaces are used");
  }

  static double ToLinear(double v) => v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
  static double ToSrgb(double v) => v <= 0.0031308 ? v * 12.92 : 1.055 * Math.Pow(v, 1 / 2.4) - 0.055;

  internal static Rgba Transform(Rgba c, string from, string to) {
    from = (from ?? "").ToLowerInvariant();
    to = (to ?? "").ToLowerInvariant();
    if (from == to) return c;
    foreach (var s in new[] { from, to })
      if (s != "linear" && s != "srgb") {
        lock (unknownSpaces) if (unknownSpaces.Add(s)) Log(LogType.LogWarn, "unknown colour space '" + s + "': colours are left unchanged");
        return c;
      }
    Func<double, double> f = from == "linear" ? (Func<double, double>)ToSrgb : ToLinear;
    return new Rgba(f(c.r), f(c.g), f(c.b), c.a);
  }

  internal static Rgba ColorConfig_transform(Rgba c, HandleRef from, HandleRef to) => Transform(c, Str(from), Str(to));
  internal static Rgba ColorConfig_linearToColorSpace(Rgba c, HandleRef space) => Transform(c, "linear", Str(space));
}

}
