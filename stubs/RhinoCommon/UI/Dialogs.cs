// Stand-in for the host's dialogs and status bar (Rhino.UI.Dialogs, OpenFileDialog, SaveFileDialog, StatusBar,
// ShowMessage enums): nothing is shown; a message answers its default ("No"/"OK"/"Cancel"), the colour dialog cancels,
// file dialogs cancel unless the host scripted a file name. The status bar keeps its state.
using System;
using Rhino.Display;

namespace Rhino.UI
{
    public enum ShowMessageButton { OK = 0, OKCancel = 1, AbortRetryIgnore = 2, YesNoCancel = 3, YesNo = 4, RetryCancel = 5 }
    public enum ShowMessageIcon { None = 0, Error = 0x10, Question = 0x20, Exclamation = 0x30, Information = 0x40 }
    public enum ShowMessageResult { None = 0, OK = 1, Cancel = 2, Abort = 3, Retry = 4, Ignore = 5, Yes = 6, No = 7 }

    public static class Dialogs
    {
        /// <summary>The last message shown (host side).</summary>
        public static string LastMessage { get; private set; }

        /// <summary>
        /// Unlike Rhino, which shows a modal message box and returns the button the user clicks,
        /// this stub shows nothing, writes the message to the command line and returns a fixed
        /// answer: OK for OK, No for YesNo, Abort for AbortRetryIgnore, Cancel for the rest.
        /// </summary>
        public static ShowMessageResult ShowMessage(string message, string title, ShowMessageButton buttons, ShowMessageIcon icon)
        {
            LastMessage = message;
            RhinoApp.WriteLine($"[{title}] {message}");
            switch (buttons)
            {
                case ShowMessageButton.OK: return ShowMessageResult.OK;
                case ShowMessageButton.YesNo: return ShowMessageResult.No;
                case ShowMessageButton.AbortRetryIgnore: return ShowMessageResult.Abort;
                default: return ShowMessageResult.Cancel;
            }
        }

        /// <summary>
        /// No colour picker opens here, and both overloads always return false, as a cancel would
        /// in Rhino, leaving the colour and callback untouched.
        /// </summary>
        public static bool ShowColorDialog(object parent, ref Color4f color, bool allowAlpha) => false;
        public static bool ShowColorDialog(object parent, ref Color4f color, bool allowAlpha, Action<Color4f> colorCallback) => false;
    }

    public class OpenFileDialog
    {
        /// <summary>Host side: the file the next open dialog answers with; null answers "cancel". Used once.</summary>
        public static string ScriptedFileName { get; set; }

        public string Filter { get; set; } = string.Empty;
        public string DefaultExt { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;

        public bool ShowOpenDialog()
        {
            var f = ScriptedFileName; ScriptedFileName = null;
            if (f == null) return false;
            FileName = f;
            return true;
        }
    }

    public class SaveFileDialog
    {
        /// <summary>Host side: the file the next save dialog answers with; null answers "cancel". Used once.</summary>
        public static string ScriptedFileName { get; set; }

        public string Filter { get; set; } = string.Empty;
        public string DefaultExt { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;

        public bool ShowSaveDialog()
        {
            var f = ScriptedFileName; ScriptedFileName = null;
            if (f == null) return false;
            FileName = f;
            return true;
        }
    }

    public static class StatusBar
    {
        public static bool ProgressMeterVisible { get; private set; }
        public static int ProgressPosition { get; private set; }
        public static int ProgressLower { get; private set; }
        public static int ProgressUpper { get; private set; } = 100;
        public static string ProgressLabel { get; private set; } = string.Empty;
        public static string MessagePane { get; private set; } = string.Empty;

        public static int ShowProgressMeter(int lowerLimit, int upperLimit, string label, bool embedLabel, bool showPercentComplete)
        {
            ProgressLower = lowerLimit; ProgressUpper = upperLimit; ProgressLabel = label ?? string.Empty;
            ProgressPosition = lowerLimit; ProgressMeterVisible = true;
            return 1;
        }

        public static int UpdateProgressMeter(int position, bool absolute)
        {
            if (!ProgressMeterVisible) return 0;
            ProgressPosition = absolute ? position : ProgressPosition + position;
            return 1;
        }

        public static int UpdateProgressMeter(string label, int position, bool absolute)
        {
            if (label != null) ProgressLabel = label;
            return UpdateProgressMeter(position, absolute);
        }

        public static void HideProgressMeter() { ProgressMeterVisible = false; }
        public static void SetMessagePane(string message) { MessagePane = message ?? string.Empty; }
    }
}
