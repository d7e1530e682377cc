// The start: does the host's part and no more. Sets up the host stand-in, loads bella_rhino.dll as
// the host would (PlugIn created, OnLoad run), makes a document with a few objects, selects them,
// runs the macro given on the command line and raises Idle once. The console shows what the host's
// command line would.
using System;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.Render;

public static class Program
{
  static int Main(string[] args)
  {
    if (Start() == null) return 1;
    var ok = args.Length == 0 || RhinoApp.RunScript(string.Join(" ", args), true);
    RhinoApp.RaiseIdle();
    return ok ? 0 : 2;
  }

  /// <summary>The host's part: the plug-in loaded (once) and a new active document with its objects selected; null when loading fails.</summary>
  public static RhinoDoc Start()
  {
    Rhino.UI.RhinoEtoApp.Initialize();
    var doc = RhinoDoc.Create(null);
    doc.Views.Add("Perspective", new System.Drawing.Size(640, 480));

    var plugIn = PlugIn.LoadPlugInAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bella_rhino.dll"));
    if (plugIn == null) return null;

    var box = doc.Objects.AddMesh(Mesh.CreateFromBox(new BoundingBox(new Point3d(-1, -1, 0), new Point3d(1, 1, 2)), 1, 1, 1));
    var sphere = doc.Objects.AddMesh(Mesh.CreateFromSphere(new Sphere(new Point3d(3, 0, 1), 1), 16, 16));
    doc.Lights.Add(new Light { LightStyle = LightStyle.WorldPoint, Location = new Point3d(0, -4, 5) });
    var materialType = RenderContent.RegisteredTypes.FirstOrDefault(t => t.Name == "BellaUber");
    if (materialType != null && RenderContent.Create(materialType.GUID, default(RenderContent.ShowContentChooserFlags), doc) is RenderMaterial material)
    {
      var index = doc.Materials.Add(new Rhino.DocObjects.Material { RenderMaterialInstanceId = material.Id });
      var attributes = doc.Objects.FindId(box).Attributes.Duplicate();
      attributes.MaterialIndex = index;
      attributes.MaterialSource = Rhino.DocObjects.ObjectMaterialSource.MaterialFromObject;
      doc.Objects.ModifyAttributes(box, attributes, true);
    }
    doc.Objects.Select(doc.Objects.Select(o => o.Id).ToList());
    return doc;
  }
}
