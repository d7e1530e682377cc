using System;
using System.Runtime.InteropServices;

namespace bella {

/// <summary>The kind of a log message, as the native log callback reports it.</summary>
public enum LogType {
  LogDebug = 0,
  LogInfo = 1,
  LogWarn = 2,
  LogError = 3,
  LogProg = 4
}

// The module class's logging and version part; the scene-graph helpers are in bella.cs.
public static partial class bella {
  public delegate void LogEventHandler(LogEventArgs e);
  public delegate void SwigDelegateLog_0(int type, global::System.IntPtr msg);

  public class LogEventArgs : EventArgs {
    public LogType LogType { get; }
    public string Message { get; }

    public LogEventArgs(LogType type, string message) {
      LogType = type;
      Message = message;
    }

    public override string ToString() {
      return Message;
    }

    public static explicit operator string(LogEventArgs e) {
      return e?.Message;
    }
  }

  static readonly object logLock = new object();
  static LogEventHandler logEvent;
  // Keeps the callback reachable while the native side holds it.
  static SwigDelegateLog_0 swigLogDelegate;

  /// <summary>
  /// Raised for every native log message. The native callback is connected with the first
  /// handler and disconnected with the last, so messages logged with no handler wait for
  /// flushStartupMessages.
  /// </summary>
  public static event LogEventHandler LogEvent {
    add {
      lock (logLock) {
        logEvent += value;
        if (swigLogDelegate == null && logEvent != null) {
          swigLogDelegate = new SwigDelegateLog_0(SwigDirectorLog);
          PInvoke.bella_log_connect(swigLogDelegate);
        }
      }
    }
    remove {
      lock (logLock) {
        logEvent -= value;
        if (logEvent == null && swigLogDelegate != null) {
          PInvoke.bella_log_connect(null);
          swigLogDelegate = null;
        }
      }
    }
  }

  private static void SwigDirectorLog(int type, global::System.IntPtr msg) {
    var e = new LogEventArgs((LogType)type, PInvoke.Utf8.FromNative(msg));
    logEvent?.Invoke(e);
  }

  public static void logDebug(string msg) {
    PInvoke.bella_logDebug(new PInvoke.Utf8(msg).handleRef);
  }

  public static void logInfo(string msg) {
    PInvoke.bella_logInfo(new PInvoke.Utf8(msg).handleRef);
  }

  public static void logWarning(string msg) {
    PInvoke.bella_logWarning(new PInvoke.Utf8(msg).handleRef);
  }

  public static void logError(string msg) {
    PInvoke.bella_logError(new PInvoke.Utf8(msg).handleRef);
  }

  // The formatting overloads format on the managed side, as string.Format does.
  public static void logDebug(string fmt, params object[] args) {
    logDebug(string.Format(fmt, args));
  }

  public static void logInfo(string fmt, params object[] args) {
    logInfo(string.Format(fmt, args));
  }

  public static void logWarning(string fmt, params object[] args) {
    logWarning(string.Format(fmt, args));
  }

  public static void logError(string fmt, params object[] args) {
    logError(string.Format(fmt, args));
  }

  /// <summary>Delivers the messages logged before any LogEvent handler was connected.</summary>
  public static void flushStartupMessages() {
    PInvoke.bella_flushStartupMessages();
  }

  public static bool logIsProgressBegin(string msg) {
    return PInvoke.bella_logIsProgressBegin(new PInvoke.Utf8(msg).handleRef);
  }

  public static bool logIsProgressEnd(string msg) {
    return PInvoke.bella_logIsProgressEnd(new PInvoke.Utf8(msg).handleRef);
  }

  public static string logProgressText(string msg) {
    return PInvoke.Utf8.FromNative(PInvoke.bella_logProgressText(new PInvoke.Utf8(msg).handleRef));
  }

  public static double logProgressValue(string msg) {
    return PInvoke.bella_logProgressValue(new PInvoke.Utf8(msg).handleRef);
  }

  public static Version apiVersion() {
    return new Version(PInvoke.bella_apiVersion(), true);
  }

  public static string apiVersionString() {
    return PInvoke.Utf8.FromNative(PInvoke.bella_apiVersionString());
  }
}

}
