/*
 * Writes the engine's license details to the Rhino command line as one multi-line message and
 * always reports success.
 */
namespace bella_rhino.Commands
{
  using System;
  using bella;
  using Rhino;
  using Rhino.Commands;
  using Rhino.Input;
  using Rhino.UI;
  using System.Runtime.InteropServices;
  using Brushes = System.Drawing.Brushes;
  using Color = System.Drawing.Color;
  using PointF = System.Drawing.PointF;
  using RectangleF = System.Drawing.RectangleF;
  using size_t = System.UInt32;

  [Guid("1EFAEDC8-6418-40A1-B1A7-E81A21F3C7C3")]
  public class BellaLicenseInfo : BellaCommand
  {
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      var info = Engine.licenseInfo();
      // Owner and Vendor lines appear only when the license has them. Type, seats, nodes, expiry,
      // path and status are always printed, each on its own line.
      RhinoApp.WriteLine((info.hasOwner()  ? "\nOwner:   " + info.owner  : "") +
                         (info.hasVendor() ? "\nVendor:  " + info.vendor : "") +
                         "\nType:    " + info.typeToString()                 +
                         "\nSeats:   " + info.seats.ToString()              +
                         "\nNodes:   " + info.nodes.ToString()              +
                         "\nExpires: " + info.expiresToString()             +
                         "\nPath:    " + info.path                          +
                         "\nStatus:  " + info.status);

      return Result.Success;
    }
  }
}
