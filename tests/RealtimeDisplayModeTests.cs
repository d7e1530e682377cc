using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace tests {

// The "Bella" realtime viewport mode started by the host in a view of a small document.
public class RealtimeDisplayModeTests {
  static bool WaitFor(Func<bool> done) {
    for (int k = 0; k < 500 && !done(); k++) Thread.Sleep(10);
    return done();
  }

  // The view's scene: the xform that the plug-in made for an object's instance, and the first point of its mesh node.
  static bella.Node XformOf(bella.Scene scene, Guid id) =>
    scene.nodes().First(n => n.type() == "xform" && n.hasInput("_objectID") && n["_objectID"].asString().StartsWith(id.ToString()));
  static float[] FirstPoint(bella.Scene scene, Guid id) {
    var points = scene.findNode("id_" + id.ToString().Replace("-", "_"))["steps"][0]["points"].asBuffer();
    var p = new float[3];
    System.Runtime.InteropServices.Marshal.Copy(points.ptr, p, 0, 3);
    return p;
  }

  [Fact]
  public void ViewportModeRendersRerendersOnChangesAndPauses() {
    Rhino.UI.RhinoEtoApp.Initialize();
    Assert.NotNull(Rhino.PlugIns.PlugIn.LoadPlugInAssembly(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bella_rhino.dll")));
    var doc = RhinoDoc.Create(null);
    var view = doc.Views.Add("Perspective", new Size(40, 30));
    var box = doc.Objects.AddMesh(Mesh.CreateFromBox(new BoundingBox(new Point3d(-1, -1, -1), new Point3d(1, 1, 1)), 1, 1, 1));

    var mode = Rhino.Render.RealtimeDisplayMode.StartInView(view, new Guid("712A43C1-B668-4FB6-B4B4-9C87DBB9DC64"), doc);
    Assert.IsType<bella_rhino.RealtimeDisplayMode>(mode);
    var scene = ((bella.Engine)typeof(bella_rhino.RealtimeDisplayMode).GetField("_engine", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mode)).scene();
    try {
      // The image arrives in the view's render window (opaque in the viewport) and the view is redrawn.
      var window = mode.RenderWindow;
      Assert.True(WaitFor(() => window.InvalidateCount > 0 && doc.Views.RedrawCount > 0));
      Assert.Equal(1f, window.GetChannelValues(Rhino.Render.RenderWindow.StandardChannels.RGBA)[3]);

      // A changed object: the queue flushes on idle and the render starts over.
      int images = window.InvalidateCount;
      doc.Objects.Transform(box, Transform.Translation(1, 0, 0), true);
      RhinoApp.RaiseIdle();
      Assert.True(WaitFor(() => window.InvalidateCount > images));
      Assert.Equal(new[] { 0f, -1f, -1f }, FirstPoint(scene, box));

      // Paused: a change waits; resumed: it is rendered.
      mode.PauseRender();
      Assert.True(mode.IsPaused());
      images = window.InvalidateCount;
      doc.Objects.Transform(box, Transform.Translation(0, 1, 0), true);
      RhinoApp.RaiseIdle();
      Thread.Sleep(400);
      Assert.Equal(images, window.InvalidateCount);
      mode.ResumeRender();
      Assert.False(mode.IsPaused());
      Assert.True(WaitFor(() => window.InvalidateCount > images));
      Assert.Equal(new[] { 0f, 0f, -1f }, FirstPoint(scene, box));

      // An object on a layer switched off leaves the view's scene: its xform is hidden.
      var layer = doc.Layers.Add("off", Color.Black);
      var attributes = doc.Objects.FindId(box).Attributes.Duplicate();
      attributes.LayerIndex = layer;
      doc.Objects.ModifyAttributes(box, attributes, true);
      doc.Layers[layer].IsVisible = false;
      doc.Layers.Modify(doc.Layers[layer], layer, true);
      RhinoApp.RaiseIdle();
      Assert.Equal("hidden", XformOf(scene, box)["visibility"].asString());

      // Handed again after each change, the instance's xform still holds its mesh once and stands once in the world.
      var xform = XformOf(scene, box);
      Assert.Equal(1ul, xform["children"].inputCount());
      var world = scene.world()["children"];
      Assert.Single(Enumerable.Range(0, (int)world.inputCount()), i => world[(ulong)i].asNode() == xform);
    } finally {
      Rhino.Render.RealtimeDisplayMode.StopInView(view);
    }
    Assert.Null(view.RealtimeDisplayMode);
  }
}
}
