using System;
using System.Drawing;
using System.Threading;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace tests {

// Job: the "Bella" realtime viewport mode (issue #9) started by the host in a view of a small document.
public class RealtimeDisplayModeTests {
  static bool WaitFor(Func<bool> done) {
    for (int k = 0; k < 500 && !done(); k++) Thread.Sleep(10);
    return done();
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
    } finally {
      Rhino.Render.RealtimeDisplayMode.StopInView(view);
    }
    Assert.Null(view.RealtimeDisplayMode);
  }
}
}
