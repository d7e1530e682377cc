/*
 * Drives the engine directly, without the host: it builds a minimal scene, renders it and checks
 * the order of observer callbacks and the image size, checks that made-up licence text is refused,
 * and checks that a formatted warning reaches LogEvent. MakeEngine has to build the scene before
 * start is called. WaitDone then polls, because start returns while the render is still running.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using bella;
using Xunit;

namespace tests {

public class EngineTests {
  /// <summary>
  /// Keeps each callback's name in arrival order. Add locks the list so that callbacks from more
  /// than one thread cannot interleave their writes.
  /// </summary>
  class Recorder : EngineObserver {
    public readonly List<string> Calls = new List<string>();
    public ulong Width, Height;

    void Add(string s) { lock (Calls) Calls.Add(s); }
    public override void onStarting() => Add("starting");
    public override void onStarted(string pass) => Add("started");
    public override void onProgress(string pass, Progress progress) => Add("progress");
    public override void onStopped() => Add("stopped");
    public override void onImage(string pass, bella.Image image) {
      Width = image.width();
      Height = image.height();
      Add("image");
    }
  }

  // A small scene as the plug-in builds it: global -> state -> settings -> camera, beauty pass, colour dome.
  static Engine MakeEngine() {
    var engine = new Engine();
    var scene = engine.scene();
    scene.loadDefs();
    var global = scene.global(true);
    var state = scene.createNode("state");
    var settings = scene.createNode("settings");
    var camera = scene.createNode("camera");
    var beauty = scene.createNode("beautyPass");
    var dome = scene.createNode("colorDome");
    // The states array may already hold an element after loadDefs. Appending only when it is empty
    // makes index 0 exist without adding a second element.
    if (global["states"].inputCount() == 0) global["states"].appendElement();
    global["states"][0] = state;
    // Makes states[0], the state just linked, the current one.
    global["currentState"] = 0UL;
    state["settings"] = settings;
    settings["camera"] = camera;
    settings["beautyPass"] = beauty;
    settings["environment"] = dome;
    // The first test expects these 32 by 16 pixels back in onImage.
    camera["resolution"] = new Vec2(32, 16);
    return engine;
  }

  static void WaitDone(Engine engine) {
    // Polls up to 1000 times at 10 ms, about ten seconds, then fails if the render is still
    // running.
    for (int k = 0; k < 1000 && engine.rendering(); k++) Thread.Sleep(10);
    Assert.False(engine.rendering());
  }

  [Fact]
  public void RenderCallsObserversInOrderWithImageOfSceneSize() {
    using (var engine = MakeEngine())
    using (var rec = new Recorder()) {
      engine.subscribe(rec);
      Assert.True(engine.start());
      WaitDone(engine);
      var calls = string.Join(" ", rec.Calls);
      // The pattern needs one or more progress calls between started and image, and nothing after
      // stopped.
      Assert.Matches("^starting started( progress)+ image stopped$", calls);
      Assert.Equal(32UL, rec.Width);
      Assert.Equal(16UL, rec.Height);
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
        // Searches for the message instead of taking a single entry, since other log messages may
        // reach the handler while it is subscribed.
        var e = got.Find(x => x.Message == "engine test 42");
        Assert.NotNull(e);
        Assert.Equal(LogType.LogWarn, e.LogType);
        Assert.Equal("engine test 42", (string)e);
      }
    } finally {
      // Unsubscribing in finally keeps the handler from collecting events in later tests.
      bella.bella.LogEvent -= handler;
    }
  }
}

}
