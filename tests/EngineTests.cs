using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using bella;
using Xunit;
using Path = System.IO.Path;

namespace tests {

public class EngineTests {
  class Recorder : EngineObserver {
    public readonly List<string> Calls = new List<string>();
    public ulong Width, Height;
    public byte[] Pixel;

    void Add(string s) { lock (Calls) Calls.Add(s); }
    public override void onStarting() => Add("starting");
    public override void onStarted(string pass) => Add("started");
    public override void onProgress(string pass, Progress progress) => Add("progress");
    public override void onStopped() => Add("stopped");
    public override void onImage(string pass, bella.Image image) {
      Width = image.width();
      Height = image.height();
      Pixel = new byte[4];
      Marshal.Copy(image.rgba8(), Pixel, 0, 4);
      Add("image");
    }
  }

  // A small scene as the plug-in builds it: global -> state -> settings -> camera, beauty pass, colour dome.
  static Engine MakeEngine(out Node settings, out Node beauty) {
    var engine = new Engine();
    var scene = engine.scene();
    scene.loadDefs();
    var global = scene.global(true);
    var state = scene.createNode("state");
    settings = scene.createNode("settings");
    var camera = scene.createNode("camera");
    beauty = scene.createNode("beautyPass");
    var dome = scene.createNode("colorDome");
    if (global["states"].inputCount() == 0) global["states"].appendElement();
    global["states"][0] = state;
    global["currentState"] = 0UL;
    state["settings"] = settings;
    settings["camera"] = camera;
    settings["beautyPass"] = beauty;
    settings["environment"] = dome;
    camera["resolution"] = new Vec2(32, 16);
    dome["zenith"] = new Rgba(1, 0.5, 0, 1);
    return engine;
  }

  static void WaitDone(Engine engine) {
    for (int k = 0; k < 1000 && engine.rendering(); k++) Thread.Sleep(10);
    Assert.False(engine.rendering());
  }

  [Fact]
  public void RenderCallsObserversInOrderWithImageOfSceneSizeAndColour() {
    using (var engine = MakeEngine(out _, out _))
    using (var rec = new Recorder()) {
      engine.subscribe(rec);
      Assert.True(engine.start());
      WaitDone(engine);
      var calls = string.Join(" ", rec.Calls);
      Assert.Matches("^starting started( progress)+ image stopped$", calls);
      Assert.Equal(32UL, rec.Width);
      Assert.Equal(16UL, rec.Height);
      Assert.Equal(new byte[] { 255, 128, 0, 255 }, rec.Pixel);
    }
  }

  [Fact]
  public void StopDuringRunEndsIt() {
    using (var engine = MakeEngine(out _, out _))
    using (var rec = new Recorder()) {
      engine.subscribe(rec);
      Assert.True(engine.start());
      Assert.True(engine.rendering());
      Assert.True(engine.stop(true));
      Assert.False(engine.rendering());
      Assert.True(engine.stopped());
      Assert.Equal("stopped", rec.Calls[rec.Calls.Count - 1]);
      Assert.True(rec.Calls.FindAll(c => c == "progress").Count < 10);
    }
  }

  [Fact]
  public void SavedImageSettingsWriteAPng() {
    var dir = Path.Combine(Path.GetTempPath(), "engine_test_" + Guid.NewGuid().ToString("N"));
    try {
      using (var engine = MakeEngine(out var settings, out var beauty)) {
        settings["outputDir"] = dir;
        settings["outputName"] = "frame";
        beauty["outputExt"] = ".png";
        Assert.True(engine.start());
        WaitDone(engine);
      }
      var png = Path.Combine(dir, "frame.png");
      Assert.True(File.Exists(png));
      using (var bmp = new System.Drawing.Bitmap(png)) {
        Assert.Equal(32, bmp.Width);
        Assert.Equal(16, bmp.Height);
        var c = bmp.GetPixel(5, 5);
        Assert.Equal((255, 128, 0), (c.R, c.G, c.B));
      }
    } finally {
      if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }
  }

  [Fact]
  public void LicenceCheckRefusesAMadeUpText() {
    Assert.False(Engine.isLicensed());
    using (var li = Engine.licenseInfo("owner: test\nseats: 5\nkey: 0123-4567-89AB-CDEF")) {
      Assert.False(li.valid);
      Assert.Contains("invalid", li.status);
    }
    Assert.False(Engine.licenseInfo().valid);
  }

  [Fact]
  public void LogCallsReachLogEvent() {
    var got = new List<bella.bella.LogEventArgs>();
    bella.bella.LogEventHandler handler = e => { lock (got) got.Add(e); };
    bella.bella.LogEvent += handler;
    try {
      bella.bella.logWarning("engine test {0}", 42);
      lock (got) {
        var e = got.Find(x => x.Message == "engine test 42");
        Assert.NotNull(e);
        Assert.Equal(LogType.LogWarn, e.LogType);
        Assert.Equal("engine test 42", (string)e);
      }
    } finally {
      bella.bella.LogEvent -= handler;
    }
  }
}

}
