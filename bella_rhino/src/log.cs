/*
 * Routes messages from the bella library to Rhino's UI. Text lines go to the command line prefixed
 * "Bella: ", progress messages drive the status-bar progress meter, and SDK error text is appended
 * to a file in the bella user directory. WriteLine and WriteProgress take one shared lock and hand
 * the actual UI calls to Rhino's UI thread. Progress output is dropped unless EnableProgress is
 * set, which ProgressEnabler turns on for the span of a using block.
 */
using System;
using System.Collections.Generic;
using Rhino;
using System.Diagnostics;
using System.IO;
using System.Reflection;

using v8_object = System.UInt64;

namespace bella_rhino
{
	static class Log
	{
		/// <summary>
		/// The reflection lookup runs once, and its result is cached in v8UpdateProgressMeter even
		/// when it is null.
		/// </summary>
		static bool checkedV8UpdateProgressMeter = false;
		static MethodInfo v8UpdateProgressMeter = null;
		static object logLock = new object();

		/// <summary>
		/// Holds the last message formatted by WriteLine so that a consecutive duplicate is
		/// dropped.
		/// </summary>
		static string previousMsg = string.Empty;

		public static bool EnableProgress = false;
		public static bool AllowRhinoAppWait = true;

		/// <summary>
		/// Dispose sets the flag to false unconditionally, so with nested enablers progress turns
		/// off as soon as the inner one is disposed.
		/// </summary>
		internal class ProgressEnabler : IDisposable
		{
			public ProgressEnabler()
			{
				Log.EnableProgress = true;
			}
			public void Dispose()
			{
				Log.EnableProgress = false;
			}
		}

		/// <summary>
		/// Calls are removed at compile time unless DEBUG or PSEUDODEBUG is defined where they are
		/// made, so their arguments are not evaluated either.
		/// </summary>
		[Conditional("DEBUG")]
		[Conditional("PSEUDODEBUG")]
		public static void Debug(string fmt, params object[] args)
		{
			WriteLine("[DEBUG] " + fmt, args);
		}

		public static void HideProgress()
		{
			Rhino.RhinoApp.InvokeOnUiThread(new Action(() => {
				Rhino.UI.StatusBar.HideProgressMeter();
			}));
		}

		public static void WriteProgress(string msg)
		{
			lock (logLock) { 
			if (!EnableProgress)
				return;

			Rhino.RhinoApp.InvokeOnUiThread(new Action(() => {

				// rhino v8 support
				// we want to use the UpdateProgressMeter that supports a generic message
				// so use reflection to find this method
				if (!checkedV8UpdateProgressMeter) {
					checkedV8UpdateProgressMeter = true;
					// Looks for an overload taking (string, int, bool). When it is absent, the
					// numeric-only overload below is used instead.
					v8UpdateProgressMeter = typeof(Rhino.UI.StatusBar).GetMethod("UpdateProgressMeter", new Type[] { typeof(string), typeof(int), typeof(bool) });
				}

				string logText = bella.bella.logProgressText(msg);
				double logValue = bella.bella.logProgressValue(msg);
				// Scales the value so that 1.0 maps to 99 on the 0–100 meter. For example, 0.5
				// gives 49.5, which the cast truncates to 49.
				int progress = (int)(logValue * 99.0);

				if (bella.bella.logIsProgressEnd(msg))
				{
					Rhino.UI.StatusBar.HideProgressMeter();
				}
				else
				{
					if (bella.bella.logIsProgressBegin(msg))
						Rhino.UI.StatusBar.ShowProgressMeter(0, 100, "Progress", /* embedded_in_status_bar */ true, /* show_cancel_button */true);

					if (v8UpdateProgressMeter != null)
						v8UpdateProgressMeter.Invoke(null, new object[] { logText, progress, /* totals_mode */ true });
					else
						Rhino.UI.StatusBar.UpdateProgressMeter(progress, /* totals_mode */ true);
				}
			}));

				// Lets Rhino process pending UI work so that the queued meter update can appear
				// while the caller keeps running. This call runs while the lock is still held.
				if (AllowRhinoAppWait)
					Rhino.RhinoApp.Wait();
			}
		}

		/// <param name="fmt">format string; escape {} as {{}} when args are given</param>
		public static void WriteLine(string fmt, params object[] args)
		{
			lock (logLock) { 
			try
			{ 
				// Formatting is applied only when args are given, so braces in a plain message
				// need no escaping.
				string msg = (args==null || args.Length==0) ? fmt : string.Format(fmt, args);
				// previousMsg is updated before the "Cannot resume" filter, so a filtered message
				// still counts as the previous one.
				if (msg == previousMsg)
					return;
				previousMsg = msg;

				// filter repeated error
				if (msg.Contains("Cannot resume"))
					return;

				// hack: convert new v8 guid format back to v7
				if (msg.Contains("id_")) {
					// Takes the 36 characters after the first "id_" and turns underscores into
					// hyphens. If the result parses as a GUID, it is substituted in hyphenated
					// form. Only the first occurrence is examined.
					int pos = msg.IndexOf("id_");
					string guidstr = msg.Substring(pos+3);
					if (guidstr.Length >= Guid.Empty.ToString().Length) { 
						string truncated = guidstr.Substring(0, Guid.Empty.ToString().Length);
						string guidstr2 = truncated.Replace("_", "-");
						if (Guid.TryParse(guidstr2, out Guid guid))
							msg = msg.Replace("id_" + truncated, guid.ToString());
					}
				}

				Rhino.RhinoApp.InvokeOnUiThread(new Action(() => {
					Rhino.RhinoApp.WriteLine("Bella: " + msg);
				}));
			}
			catch (Exception)
			{
			}

			} // lock
		}

		/// <summary>
		/// Blank input returns without touching the file system. Nothing is written when the user
		/// directory does not exist, and any I/O failure is swallowed.
		/// </summary>
		public static void ReportRhinoSdkError(string errorInfo)
		{
			if (string.IsNullOrWhiteSpace(errorInfo))
				return;

			try { 
				string udir = bella.fs.bellaUserDir(true);
				if (!bella.fs.isDir(udir))
					return;

				var logfile = Path.Combine(udir, "rhino_sdk_errors.txt");
				File.AppendAllLines(logfile, new List<string> {
					"-------------------------------------------------------------------------------",
					" " + DateTime.Now.ToLongTimeString() + " " + DateTime.Now.ToLongDateString(),
					"-------------------------------------------------------------------------------",
					errorInfo
				});
			}
			catch
			{ }
		}
	}
}
