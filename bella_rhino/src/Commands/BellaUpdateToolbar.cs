/*
 * Opens the plugin's "bella_rhino.rui" toolbar file from the assembly's directory. It first offers
 * to close any open toolbar file whose path contains that name. If the file is already open from
 * the same path, nothing is reopened and the command succeeds.
 */
namespace bella_rhino.Commands
{
  using System;
  using System.IO;
  using System.Linq;
  using System.Reflection;
  using Rhino;
  using Rhino.Commands;
  using Rhino.Input;
  using Rhino.UI;
  using System.Runtime.InteropServices;
  using fs = bella.fs;

  [Guid("A734004C-59B1-45A2-B441-ED8FD22C2559")]
  public class BellaUpdateToolbar : BellaCommand
  {
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      var asmLoc = Assembly.GetExecutingAssembly().Location;
      var dir = fs.Path.dir(asmLoc, true);
      var path = fs.Path.join(dir, "bella_rhino.rui");

      // Without the file beside the assembly there is nothing to open, so the command fails early.
      if (!File.Exists(path))
      {
        bella.bella.logInfo("current plugin toolbar file not found: " + path);
        return Result.Failure;
      }

      var closeAny = false;
      // A cancelled prompt is treated as No.
      if (RhinoGet.GetBool("Close any existing Bella toolbars?", true, "No", "Yes", ref closeAny) != Result.Success)
        closeAny = false;

      if (closeAny)
      {
        // Works over a list copy, so closing files does not change the sequence being enumerated.
        foreach (var tb in RhinoApp.ToolbarFiles.ToList())
        {
          var name = tb.Name;
          var thisPath = tb.Path;
          // The match is case-insensitive on the full path. A toolbar with a null path yields null
          // rather than false, so it is not skipped here.
          if (thisPath?.ToLowerInvariant()?.Contains("bella_rhino.rui") == false)
            continue;

          if (tb.Close(false))
            bella.bella.logInfo("closed toolbar '" + name + "' from " + thisPath + ".");
          else
            bella.bella.logInfo("failed to close toolbar '" + name + "' located at " + thisPath + ".");
        }
      }

      // Checking by path stops the same file being opened twice.
      var existing = RhinoApp.ToolbarFiles.FindByPath(path);
      if (existing != null)
      {
        bella.bella.logInfo("toolbar '" + existing.Name + "' is already open from " + path + ".");
        return Result.Success;
      }

      var opened = RhinoApp.ToolbarFiles.Open(path);
      if (opened != null)
      {
        bella.bella.logInfo("opened toolbar '" + opened.Name + "' from " + path + ".");
        return Result.Success;
      }

      bella.bella.logError("failed to open toolbar from " + path + ".");
      return Result.Failure;
    }
  }
}
