/*
 * Flips the plug-in's SupportRenderContentUndo flag each time it runs and logs whether
 * RenderContent undo is now enabled or disabled.
 */
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;

namespace bella_rhino.Commands {
  [Guid("4E0829D7-919A-45B2-BCE6-AE86C2A797D8")]
  public class BellaToggleSupportRenderContentUndo : BellaCommand {
    protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
      bella_rhino.PlugIn.SupportRenderContentUndo = !bella_rhino.PlugIn.SupportRenderContentUndo;
      bella.bella.logInfo("RenderContent undo {0}.", bella_rhino.PlugIn.SupportRenderContentUndo ? "enabled" : "disabled");
      return Result.Success;
    }
  }
}
