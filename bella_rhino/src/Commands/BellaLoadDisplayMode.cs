/*
 * Loads Bella's viewport display mode from "bella_rhino.ini" next to the plugin assembly and
 * registers it with Rhino. The command asks whether to force a reload and passes the answer to
 * LoadBellaDisplayMode. That method also runs with fromCommand false, which suppresses the
 * already-loaded message.
 */
namespace bella_rhino.Commands
{
  using System;
  using System.IO;
  using System.Reflection;
  using Rhino;
  using Rhino.Commands;
  using Rhino.Display;
  using Rhino.Input;
  using System.Runtime.InteropServices;
  using fs = bella.fs;

  [Guid("839ADA21-DAB3-42AA-AC80-D262AC043AEA")]
  public class BellaLoadDisplayMode : BellaCommand
  {
    public static DisplayModeDescription BellaDisplayMode
    {
      // Looks the mode up by the realtime display mode ID; null means it is not registered yet.
      get { return DisplayModeDescription.GetDisplayMode(RealtimeDisplayModeClassInfo.ID); }
    }

    // Loads Bella's viewport display mode from the plugin's ini file.
    //
    public static Result LoadBellaDisplayMode(bool forceUpdate, bool fromCommand)
    {
      try
      {
        // The file is imported only when the mode is missing or a reload is forced. Otherwise only
        // a command run gets a notice.
        if (BellaDisplayMode == null || forceUpdate)
        {
          var asmLoc = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
          var iniPath = Path.Combine(asmLoc, "bella_rhino.ini");
          if (!File.Exists(iniPath))
          {
            bella.bella.logError("failed to locate Bella display mode file: " + iniPath);
            return Result.Failure;
          }
          bella.bella.logInfo("loading Bella display mode from " + iniPath);

          // Guid.Empty signals a failed import. A different ID means the file defines some other
          // mode, so it is rejected before updating.
          var guid = DisplayModeDescription.ImportFromFile(iniPath);
          if (guid == Guid.Empty)
          {
            bella.bella.logError("DisplayModeDescription.ImportFromFile failed.");
            return Result.Failure;
          }
          if (guid != RealtimeDisplayModeClassInfo.ID)
          {
            bella.bella.logError($"the imported file's (ID: {guid}) " +
                                $"does not match Bella's realtime display mode (ID: {RealtimeDisplayModeClassInfo.ID}).");
            return Result.Failure;
          }

          var bellaMode = DisplayModeDescription.GetDisplayMode(guid);
          if (bellaMode == null)
          {
            bella.bella.logError($"GetDisplayMode({guid}) failed.");
            return Result.Failure;
          }

          // The imported description is fetched back by its ID and pushed to Rhino.
          DisplayModeDescription.UpdateDisplayMode(bellaMode);
          bella.bella.logInfo("successfully loaded Bella display mode.");
        }
        else if (fromCommand)
        {
          bella.bella.logInfo($"Bella display mode (ID {RealtimeDisplayModeClassInfo.ID}) " +
                              $"is already loaded. Use ForceUpdate=Yes to force a reload.");
        }
        return Result.Success;
      }
      catch (Exception e)
      {
        // Any exception is logged with its full text and turned into a Failure result instead of
        // escaping the command.
        bella.bella.logError("An unexpected error occurred while attempting to load the display mode: " + e.ToString());
        return Result.Failure;
      }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      var forceUpdate = false;
      // A cancelled or failed prompt is treated as No.
      if (RhinoGet.GetBool("ForceUpdate", true, "No", "Yes", ref forceUpdate) != Result.Success)
        forceUpdate = false;

      return LoadBellaDisplayMode(forceUpdate, true);
    }
  }
}
