/*
 * Exercises the bella binding on its own, with no host application. Each test builds a Scene
 * through NewScene and then drives attributes, observers, progress callbacks, colour helpers or
 * the SVG proxy, checking the results with xUnit asserts. BuildScene fills one scene with many
 * value types, links and a parent chain. The round-trip theory writes that scene as .bsa and .bsz,
 * reads it into a fresh scene, and compares both the serialized text and individual values.
 * Temporary files come from TempFile and are deleted in finally blocks, and the log test removes
 * its handler there too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using bella;
using Xunit;

namespace tests {

// The binding's own parts: attribute metadata, observers, scene progress, colour maths,
// SVG proxy, and scene files written and read back (.bsa, .bsz).
public class BindingTests {
  /// <summary>
  /// Every test scene comes through here so loadDefs has run before any createNode; type names used
  /// below, such as sensor or pointLight, are looked up in those loaded definitions.
  /// </summary>
  static Scene NewScene() {
    var s = new Scene();
    s.loadDefs();
    return s;
  }

  /// <summary>
  /// The GUID in "N" form (32 hex digits, no dashes) gives each call its own file, so tests never
  /// share one; each caller deletes the file itself.
  /// </summary>
  static string TempFile(string ext) => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "bella_test_" + Guid.NewGuid().ToString("N") + ext);

  [Fact]
  public void AttributesReportTypeAndMetadata() {
    using (var scene = NewScene()) {
      // The second argument names the node, which is why the input's path reads "s1.filmFit".
      var sensor = scene.createNode("sensor", "s1");
      Attr fit = sensor["filmFit"];
      Assert.Equal(AttrType.String, fit.type());
      Assert.Equal("Film Fit", fit.label());
      Assert.Equal("s1.filmFit", fit.path());
      // info() gives the attribute's definition metadata: whether it is an enum, how many items it
      // has, and lookup of an item by name.
      var info = fit.info();
      Assert.True(info.isEnum());
      Assert.Equal(4ul, info.enumItemCount());
      Assert.Equal(2ul, info.findEnumItem("fill").index());
      // The help text is read back through a fresh indexer lookup, so the check shows it is kept
      // on the node's attribute and not only on the Attr value held in fit.
      Assert.True(fit.setHelp("How the film fits the image"));
      Assert.Equal("How the film fits the image", sensor["filmFit"].help());

      var global = scene.global(true);
      Attr world = global["world"];
      // accepts tells whether a node may be linked to the input: the world input takes an xform
      // but refuses a camera.
      Assert.True(world.accepts(scene.createNode("xform")));
      Assert.False(world.accepts(scene.createNode("camera")));
      // A default-constructed Input wraps nothing, and accepts on it throws NullReferenceException
      // rather than returning false.
      Assert.Throws<NullReferenceException>(() => new Input().accepts(sensor));
    }
  }

  /// <summary>
  /// Records scene-level events as strings in call order, so one assert can compare the whole
  /// sequence.
  /// </summary>
  class SceneEvents : SceneObserver {
    public readonly List<string> Seen = new List<string>();
    public override void onNodeAdded(Node node) => Seen.Add("added " + node.name());
    public override void onNodeRemoved(Node node) => Seen.Add("removed " + node.name());
    public override void onInputChanged(Input input) => Seen.Add("changed " + input.path());
    public override void onInputConnected(Input input) => Seen.Add("connected " + input.path());
    public override void onBeginEventGroup() => Seen.Add("begin");
    public override void onEndEventGroup() => Seen.Add("end");
  }

  /// <summary>
  /// Records events for the one node it subscribes to; input names are bare here, without the node
  /// prefix that SceneEvents gets from path().
  /// </summary>
  class NodeEvents : NodeObserver {
    public readonly List<string> Seen = new List<string>();
    public override void onInputChanged(Input input) => Seen.Add("changed " + input.name());
    public override void onRenamed(string prev) => Seen.Add("renamed from " + prev);
    public override void onRemoved() => Seen.Add("removed");
  }

  [Fact]
  public void ObserversReceiveTheEventsOfChanges() {
    using (var scene = NewScene())
    using (var sceneEvents = new SceneEvents())
    using (var nodeEvents = new NodeEvents()) {
      // The scene observer is attached before the nodes are made, so it sees both additions; the
      // node observer is attached to the light afterwards and sees no add event.
      scene.subscribe(sceneEvents);
      var light = scene.createNode("pointLight", "lamp");
      var tex = scene.createNode("checker", "tex");
      light.subscribe(nodeEvents);
      // The scope brackets the two changes, so the scene list shows "begin" and "end" around
      // exactly these two events.
      using (new Scene.EventScope(scene)) {
        light["intensity"] = 2.5;
        // Assigning a Node links the input, which the scene observer reports as "connected" rather
        // than "changed"; the node observer records nothing for it.
        light["color"] = tex;
      }
      // The rename reaches only the node observer, with the previous name; the scene list later
      // reports the removal under the new name, lamp2.
      light.setName("lamp2");
      // While events are disabled the scene observer gets nothing for the radius change, yet the
      // node observer still records "changed radius", as the expected lists show.
      scene.disableEvents();
      light["radius"] = 1.0;
      scene.enableEvents();
      scene.removeNode(light);
      Assert.Equal(new[] { "added lamp", "added tex", "begin", "changed lamp.intensity", "connected lamp.color", "end", "removed lamp2" }, sceneEvents.Seen);
      Assert.Equal(new[] { "changed intensity", "renamed from lamp", "changed radius", "removed" }, nodeEvents.Seen);
    }
  }

  /// <summary>
  /// Keeps only the progress fractions and drops the status text.
  /// </summary>
  class Progress : SceneProgress {
    public readonly List<double> Steps = new List<double>();
    public override void onProgress(string status, double progress) => Steps.Add(progress);
  }

  [Fact]
  public void SceneProgressFollowsAWrite() {
    var file = TempFile(".bsa");
    try {
      using (var scene = NewScene())
      using (var progress = new Progress()) {
        scene.createNode("camera");
        Assert.True(scene.write(file, progress));
        // For this one-camera scene the write reports exactly two steps, 0.0 at the start and 1.0
        // at the end.
        Assert.Equal(new[] { 0.0, 1.0 }, progress.Steps);
      }
    } finally { File.Delete(file); }
  }

  [Fact]
  public void ColourConversionsRoundTrip() {
    // Hue 0 with full saturation and lightness 0.5 is pure red, so the result is exactly (1, 0, 0)
    // with alpha 1.
    var red = math.hslToRgba(0, 1, 0.5);
    Assert.Equal(new Rgba(1, 0, 0, 1), red);
    // Blue is the maximum here, so hue = 60 × (4 + (r − g) / (max − min)) = 60 × (4 − 0.25 / 0.75)
    // = 60 × 11/3 = 220 degrees.
    var hsv = math.rgbToHsv(0.25, 0.5, 1);
    Assert.Equal(220, hsv.h, 6);
    var back = math.hsvToRgba(hsv.h, hsv.s, hsv.v);
    Assert.True(math.equal(back.r, 0.25) && math.equal(back.g, 0.5) && math.equal(back.b, 1));
    // Lightness is (0.75 + 0.25) / 2 = 0.5; at that lightness, s = (max − min) / (max + min) = 0.5
    // / 1 = 0.5.
    Assert.Equal(0.5, math.rgbToHsl(0.25, 0.5, 0.75).s, 6);
  }

  [Fact]
  public void SvgProxyShowsTheRenderedDocument() {
    var svg = new bella.bella.Svg(); // the type proxies.Svg wraps
    // render returns true for a valid document; with 0, 0 passed, the proxy then reports the SVG's
    // own width and height, 16 by 8.
    Assert.True(svg.render(0, 0, "<svg xmlns='http://www.w3.org/2000/svg' width='16' height='8'></svg>", 0xff0000ffu, false));
    // The proxy reads the wrapped Svg as it is now rather than a snapshot: after the later failed
    // render, ok turns false without a new proxy being made.
    var proxy = new bella.proxies.Svg(svg);
    Assert.Equal(true, proxy.ok);
    Assert.Equal(16, proxy.xres);
    Assert.Equal(8, proxy.yres);
    // The buffer holds four bytes per pixel, so 16 × 8 × 4 = 512 bytes.
    Assert.Equal(16 * 8 * 4, ((byte[])proxy.buf).Length);
    Assert.False(svg.render(4, 4, "not svg", 0u, false));
    Assert.Equal(false, proxy.ok);
  }

  /// <summary>
  /// Builds one scene that covers each value kind the round-trip test checks: vectors, matrices, a
  /// quaternion, a colour, a bool, signed and unsigned integers, a string with a newline, quotes
  /// and a non-ASCII letter, a buffer, a link, a parent chain and an added input.
  /// </summary>
  static Scene BuildScene() {
    var scene = NewScene();
    var world = scene.world(true);
    // The third argument is the display name, later read back as "Camera".
    var cam = scene.createNode("camera", "cam", "Camera");
    var xf = scene.createNode("xform", "camXform");
    var lens = scene.createNode("thinLens", "lens");
    var tex = scene.createNode("checker", "tex");
    var light = scene.createNode("pointLight", "lamp");
    var mesh = scene.createNode("mesh", "box");
    var rot = scene.createNode("rotation", "rot");
    cam["lens"] = lens;
    cam["resolution"] = new Vec2(640, 480);
    cam["pinhole"] = true;
    // Lens and xform data sit in the first element of a steps array; indexing [0] reaches that
    // element's inputs.
    lens["steps"][0]["focusDist"] = 2.5;
    // The last four values form the row that translation() later returns as (3, 4, 5).
    xf["steps"][0]["xform"] = new Mat4(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 3, 4, 5, 1);
    // The parent links make the chain camera, camXform, world; paths("camera") later reports
    // camXform as the camera's parent.
    cam.parentTo(xf);
    xf.parentTo(world);
    light["color"] = tex;                      // link to tex.outColor
    // A negative value checks that signed integers survive the file.
    light["samples"] = -3;
    light["intensity"] = 2.5;
    tex["color1"] = new Rgba(0.1, 0.2, 0.3, 1);
    tex["scale"] = new Vec2(2, 3);
    rot["quat"] = new Quat(0, 0, 1, 0);
    rot["axis"] = new Vec3(1, 0, 0);
    rot["origin"] = new Pos3(1, 2, 3);
    rot["plane"] = new Vec4(0, 0, 1, -2);
    scene.createNode("region", "reg")["offset"] = new Vec2(0.25, 0.5);
    scene.createNode("imageDome", "dome")["xform"] = new Mat3(0, -1, 0, 0, 0, 1, 1, 0, 0);
    scene.createNode("string", "notes")["value"] = "line 1\n\"quoted\" é";
    scene.createNode("global", "g")["currentState"] = 7ul;
    var pts = new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 };
    // Pin fixes pts in memory for the using statement so its address can go into the BufRef: three
    // pos3f points, each 12 bytes apart (three 4-byte floats).
    using (var pin = Util.Pin(pts)) mesh["steps"][0ul]["points"] = new BufRef((IntPtr)pin, DataType.pos3f, 3, 12);
    // createInput adds an input outside the mesh definition; the round trip checks that its value
    // comes back like the defined ones.
    mesh.createInput("tag", AttrType.String).set("extra");
    return scene;
  }

  [Theory]
  [InlineData(".bsa")]
  [InlineData(".bsz")]
  public void ScenesWrittenReadBackTheSame(string ext) {
    var file = TempFile(ext);
    try {
      using (var scene = BuildScene()) {
        Assert.True(scene.write(file));
        // The fresh scene loads the definitions before read, as NewScene does, so the node types
        // in the file can be resolved.
        using (var copy = new Scene()) {
          copy.loadDefs();
          Assert.True(copy.read(file));
          // Comparing the serialize() text covers every node at once; the value checks that follow
          // pin down particular types and links.
          Assert.Equal(scene.serialize(), copy.serialize());
          Assert.Equal(scene.nodeCount(), copy.nodeCount());
          var cam = copy.findNode("cam");
          Assert.Equal("Camera", cam.displayName());
          Assert.Equal(new Vec2(640, 480), cam["resolution"].asVec2());
          Assert.True(cam["pinhole"].asBool());
          Assert.Equal(2.5, cam["lens"]["steps"][0]["focusDist"].asReal());
          Assert.Equal(new Vec3(3, 4, 5), copy.findNode("camXform")["steps"][0]["xform"].asMat4().translation());
          // A link comes back as a connection: output() gives the linked output, and its node is
          // tex.
          Assert.Equal("tex", copy.findNode("lamp")["color"].output().node().name());
          Assert.Equal(-3, copy.findNode("lamp")["samples"].asInt());
          Assert.Equal(new Rgba(0.1, 0.2, 0.3, 1), copy.findNode("tex")["color1"].asRgba());
          Assert.Equal(new Quat(0, 0, 1, 0), copy.findNode("rot")["quat"].asQuat());
          Assert.Equal(new Pos3(1, 2, 3), copy.findNode("rot")["origin"].asPos3());
          Assert.Equal(new Mat3(0, -1, 0, 0, 0, 1, 1, 0, 0), copy.findNode("dome")["xform"].asMat3());
          Assert.Equal("line 1\n\"quoted\" é", copy.findNode("notes")["value"].asString());
          Assert.Equal(7ul, copy.findNode("g")["currentState"].asUInt());
          // The buffer's count is its number of points, 3, as built.
          Assert.Equal(3ul, copy.findNode("box")["steps"][0]["points"].asBuffer().count);
          Assert.Equal("extra", copy.findNode("box")["tag"].asString());
          Assert.Single(copy.paths("camera"));
          Assert.Equal("camXform", copy.paths("camera")[0].parent().name());
        }
      }
    } finally { File.Delete(file); }
  }

  [Fact]
  public void MalformedOrMissingFilesAreReported() {
    var file = TempFile(".bsa");
    var errors = new List<string>();
    // Only error-level messages are kept, so the count below counts failures and ignores other log
    // output.
    bella.bella.LogEventHandler onLog = e => { if (e.LogType == LogType.LogError) errors.Add(e.Message); };
    bella.bella.LogEvent += onLog;
    try {
      File.WriteAllText(file, "# bella stand-in scene 1\nnode camera cam \"\"\nset resolution 1 2 3\n");
      using (var scene = NewScene()) {
        // Three failures follow, each expected to log one error: a malformed file, a file that
        // does not exist, and parse text naming an unknown node type.
        Assert.False(scene.read(file));
        Assert.False(scene.read(file + ".missing"));
        Assert.False(scene.parse("node nosuchtype x \"\""));
      }
      Assert.Equal(3, errors.Count);
      // errors[0] belongs to the malformed file, because that file is read first.
      Assert.Contains("line 3", errors[0]);
    } finally {
      // The handler is removed in finally so that later tests do not add to this list.
      bella.bella.LogEvent -= onLog;
      File.Delete(file);
    }
  }
}

}
