using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino;
using Rhino.Commands;
using Rhino.Render;
using Xunit;

namespace tests {

// The host's Render reaching the plug-in's ModalRenderPipeline, BellaRender with its output options,
// material previews, and the compute endpoints.
public class RenderTests {
  static Rhino.PlugIns.RenderPlugIn PlugIn => Rhino.PlugIns.RenderPlugIn.RenderPlugIns.Single(p => p is bella_rhino.PlugIn);

  [Fact]
  public void RenderFillsTheWindowWithTheAskedSize() {
    var doc = Program.Start();
    doc.RenderSettings.UseViewportSize = false;
    doc.RenderSettings.ImageSize = new Size(64, 48);
    Assert.Equal(Result.Success, PlugIn.RunRender(doc, RunMode.Scripted, false));
    var window = RenderWindow.Last;
    Assert.Equal(new Size(64, 48), window.Size());
    var rgba = window.GetChannelValues(RenderWindow.StandardChannels.RGBA);
    Assert.Equal(64 * 48 * 4, rgba.Length);
    Assert.True(rgba[3] > 0); // the engine's image reached the window

    // A document without a view: the render fails and says why.
    var output = new StringWriter();
    var console = Console.Out;
    Console.SetOut(output);
    try { Assert.Equal(Result.Failure, PlugIn.RunRender(RhinoDoc.Create(null), RunMode.Scripted, false)); }
    finally { Console.SetOut(console); }
    Assert.Contains("GetViewInfo() returned null", output.ToString());
  }

  [Fact]
  public void BellaRenderWritesTheImagesOnlyWhenAsked() {
    Program.Start();
    var dir = Path.Combine(Path.GetTempPath(), "bella_render_" + Guid.NewGuid().ToString("N"));
    try {
      Assert.True(RhinoApp.RunScript($"BellaRender dir={dir} name=off ext=.png albedoPass=enabled Enter", true));
      Assert.Empty(Directory.GetFiles(dir));
      Assert.True(RhinoApp.RunScript($"BellaRender dir={dir} name=box ext=.jpg writeToDisk=Yes albedoPass=enabled albedoExt=.png Enter", true));
      Assert.Equal(new[] { "box.jpg", "box_albedoPass.png" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f));
      using (var image = new Bitmap(Path.Combine(dir, "box.jpg")))
        Assert.Equal(RenderWindow.Last.Size(), image.Size);
      Assert.NotNull(RenderWindow.Last.GetChannelValues(RenderWindow.StandardChannels.AlbedoRGB)); // the pass reached its channel
      // the dir option picked again with no value typed keeps the directory
      Assert.True(RhinoApp.RunScript($"BellaRender dir={dir} name=again dir ext=.png writeToDisk=Yes Enter", true));
      Assert.True(File.Exists(Path.Combine(dir, "again.png")));
    } finally {
      if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }
  }

  [Fact]
  public void MaterialPreviewHasTheAskedSizeAndIsCached() {
    var doc = Program.Start();
    var args = new CreatePreviewEventArgs(doc.RenderMaterials.First(), new Size(160, 160), PreviewSceneQuality.Full);
    using (var image = PlugIn.RunCreatePreview(args)) {
      Assert.Equal(new Size(160, 160), image.Size);
      // the image the engine rendered, not the host's own preview in the material's simulated colour
      Assert.NotEqual(doc.RenderMaterials.First().SimulateMaterial(true).DiffuseColor.ToArgb(), image.GetPixel(80, 80).ToArgb());
    }
    Assert.Equal(1, args.IntermediateUpdates); // rendered by the engine
    using (var image = PlugIn.RunCreatePreview(args))
      Assert.Equal(new Size(160, 160), image.Size);
    Assert.Equal(1, args.IntermediateUpdates); // the second time from the cache
  }

  [Fact]
  public void ComputeStartImageStopGiveAPng() {
    var doc = Program.Start();
    doc.RenderSettings.UseViewportSize = false;
    doc.RenderSettings.ImageSize = new Size(32, 24);
    var compute = typeof(bella_rhino.PlugIn).GetNestedType("BellaCompute", BindingFlags.NonPublic);
    string Call(string name) => (string)compute.GetMethod(name).Invoke(null, new object[] { "out" });
    Assert.Equal("Rendering started.", Call("Start"));
    Assert.Equal("Paused rendering.", Call("Pause"));
    Assert.Equal("Denoiser enabled.", Call("ToggleDenoiser"));
    Assert.Equal("Stopped rendering.", Call("Stop"));

    Assert.Equal("Rendering started.", Call("Start"));
    // Image blocks until the image differs from the last one returned; before the first image that is the empty text.
    string Image() { var t = System.Threading.Tasks.Task.Run(() => Call("Image")); Assert.True(t.Wait(10000)); return t.Result; }
    var base64 = Image();
    if (base64 == "") base64 = Image();
    using (var image = new Bitmap(new MemoryStream(Convert.FromBase64String(base64))))
      Assert.Equal(new Size(32, 24), image.Size);
    Assert.Equal("Stopped rendering.", Call("Stop"));
    // with no renderer there is no image, and asking again does not wait for one
    Assert.Null(Image());
    Assert.Null(Image());
  }
}
}
