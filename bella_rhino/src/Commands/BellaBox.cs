/*
 * Prompts for a corner radius (0 to 1) and a size, then builds a bella_rhino.BellaBox from a
 * uniform scale transform about the world origin. It adds the box to the document with its mesh
 * geometry, applies the radius under the "bella.mesh.radius" key and redraws the views.
 */
namespace bella_rhino.Commands
{
  using bella;
  using Rhino;
  using Rhino.Commands;
  using Rhino.Geometry;
  using Rhino.Input;
  using System.Runtime.InteropServices;

  [Guid("8CD60600-11FF-4B50-AFD2-22CE2D4D4B17")]
  public class BellaBox : BellaCommand
  {
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      var radius = 0.25;
      if (RhinoGet.GetNumber("Radius", true, ref radius, 0.0, 1.0) != Result.Success)
        radius = 0.25;

      var size = 1.0;
      if (RhinoGet.GetNumber("Size", true, ref size, 0.01, 100000.0) != Result.Success)
        size = 0.25;

      // Size becomes a uniform scale about the world origin, so a size of 2 gives a transform that
      // doubles every axis.
      var bbox = Transform.Scale(Point3d.Origin, size);

      var b = new bella_rhino.BellaBox(bbox, "relative", radius, "on");
      doc.Objects.AddRhinoObject(b, b.MeshGeometry);
      UI.OnApplyChangeToModel(b, "bella.mesh.radius", radius);
      doc.Views.Redraw();

      return Result.Success;
    }
  }
}
