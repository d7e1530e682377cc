/*
 * Prints the current instance counts of Bella scenes, nodes, inputs and outputs to the Rhino
 * command line, as four labelled lines, and always reports success.
 */
#region

using System;
using bella;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Runtime;
using System.Runtime.InteropServices;
using static bella_rhino.PlugIn;
using fs = bella.fs;
using size_t = System.UInt32;

#endregion

namespace bella_rhino.Commands
{
  [Guid("75275F59-1260-4B2A-8C26-F8D7E5E18605")]
  public class BellaStats : BellaCommand
  {
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      var stats = "Scenes:  " + Scene.instanceCount() +
                  "\nNodes:   " + Node.instanceCount() +
                  "\nInputs:  " + Input.instanceCount() +
                  "\nOutputs: " + Output.instanceCount();
      RhinoApp.WriteLine(stats);
      return Result.Success;
    }
  }
}
