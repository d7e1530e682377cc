/*
 * Runs the plug-in's property and settings commands as macros on the document that Program.Start
 * returns. It then reads the stored values back from the viewport, object attributes, the
 * render-settings user data and, for some tests, from a scene exported to a temporary directory
 * and parsed again. Run captures what the command prints and checks its success flag, so tests can
 * assert failure messages. Out-of-range inputs are run expecting failure, and each is followed by
 * a check that the earlier value survived. Plug-in settings tests go through KeptAcrossReload,
 * which saves the settings before the test and restores them afterwards.
 */
using System;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Xunit;

namespace tests {

// The property and settings commands (BellaCameraProperties, BellaLightProperties,
// BellaObjectProperties, BellaRenderSettings, BellaPreviews,
// BellaToggleSupportRenderContentUndo), each run by its macro on the example's document; the values
// are read back from the document and, where the export carries them, from the exported scene.
public class PropertyCommandTests {
  /// <summary>
  /// Each export goes to a new directory named with a fresh GUID, so repeated or concurrent tests
  /// never read each other's files. loadDefs runs before read so the node types in the file are
  /// known. The directory is deleted once the file is read, and tests then query only the returned
  /// scene.
  /// </summary>
  static bella.Scene Export(string name) {
    var dir = Path.Combine(Path.GetTempPath(), "bella_props_" + Guid.NewGuid().ToString("N"));
    // The trailing Enter ends the command's option prompt so the scripted export runs without
    // waiting for input.
    Assert.True(RhinoApp.RunScript($"BellaExport dir={dir} name={name} ext=.bsa startGUI=No Enter", true));
    var scene = new bella.Scene();
    scene.loadDefs();
    Assert.True(scene.read(Path.Combine(dir, name + ".bsa")));
    Directory.Delete(dir, true);
    return scene;
  }

  /// <summary>
  /// Object properties are stored under user-string keys with a leading dot, so callers pass the
  /// key without it; "bella.light.shape" is looked up as ".bella.light.shape".
  /// </summary>
  static string UserString(RhinoObject o, string key) => o.Attributes.GetUserString("." + key);

  /// <summary>
  /// The command's printed text is captured by swapping Console.Out. The finally restores the
  /// previous writer even when the result assertion throws. ok is the expected RunScript result, so
  /// cancelled or failing macros are asserted with false.
  /// </summary>
  static string Run(string macro, bool ok = true) {
    var was = Console.Out;
    var text = new StringWriter();
    Console.SetOut(text);
    try { Assert.Equal(ok, RhinoApp.RunScript(macro, true)); }
    finally { Console.SetOut(was); }
    return text.ToString();
  }

  [Fact]
  public void CameraPropertiesWriteTheActiveViewport() {
    var doc = Program.Start();
    // Each value is set by its own scripted run of the dashed command, and the runs are chained in
    // one macro.
    Run("-BellaCameraProperties focusMode=manual -BellaCameraProperties focusDist=2.5 -BellaCameraProperties ev=12" +
        " -BellaCameraProperties lensType=thick -BellaCameraProperties fStop=8 -BellaCameraProperties iso=400" +
        " -BellaCameraProperties tonemapping=aces -BellaCameraProperties regionEnabled=Yes -BellaCameraProperties regionWidth=50 -BellaCameraProperties regionHeight=25");
    // Camera properties are kept in the active viewport's user dictionary, reached here through a
    // ViewInfo built from that viewport.
    var dict = new ViewInfo(doc.Views.ActiveView.ActiveViewport).Viewport.UserDictionary;
    Assert.Equal("manual", dict.GetString("bella.camera.focusMode", null));
    Assert.Equal(2.5, dict.GetDouble("bella.camera.focusDist", 0));
    Assert.Equal(12, dict.GetDouble("bella.camera.ev", 0));
    Assert.Equal("thick", dict.GetString("bella.camera.lensType", null));
    Assert.Equal(8, dict.GetDouble("bella.thickLens.fStop", 0));
    Assert.Equal(400, dict.GetDouble("bella.sensor.iso", 0));
    Assert.Equal("aces", dict.GetString("bella.sensor.tonemapping", null));
    Assert.True(dict.GetBool("bella.camera.regionEnabled", false));
    Assert.Equal(50, dict.GetDouble("bella.camera.regionWidth", 0));
    // The commands must mark the document modified so the new values are saved with it.
    Assert.True(doc.Modified);
    Run("-BellaCameraProperties ev=99", false); // beyond the input's limits: cancelled, nothing written
    Assert.Equal(12, dict.GetDouble("bella.camera.ev", 0));

    var scene = Export("camera");
    var camera = scene.camera();
    // With lensType=thick, the camera's lens input links a thickLens node whose first step carries
    // fStop and focusDist.
    var lens = camera["lens"].asNode();
    Assert.True(lens.isTypeOf("thickLens"));
    Assert.Equal(8, lens["steps"][0]["fStop"].asReal());
    Assert.True(lens["steps"][0]["focusDist"].asReal() > 0);
    Assert.Equal(400, camera["sensor"].asNode()["iso"].asReal());
    Assert.True(camera["sensor"].asNode()["tonemapping"].output().node().isTypeOf("aces"));
    Assert.Equal(new bella.Vec2 { x = 320, y = 120 }, camera["region"].asNode()["size"].asVec2());
  }

  [Fact]
  public void LightPropertiesWriteTheSelectedLights() {
    var doc = Program.Start();
    // The command acts on the selected light, so this relies on the example's single light being
    // selected at start. iesPath is picked as an option and its text is typed as the next input,
    // unlike the name=value options.
    Run("BellaLightProperties multiplier=2 shape=disk sides=6 size=3 radius=0.5 output=scaleByArea iesPath /tmp/lamp.ies Enter");
    var light = doc.Objects.Single(o => o.ObjectType == ObjectType.Light);
    // User strings hold text, so the multiplier is parsed with the invariant culture; a
    // comma-decimal locale would otherwise misread "2.0".
    Assert.Equal(2.0, double.Parse(UserString(light, "bella.light.multiplier"), System.Globalization.CultureInfo.InvariantCulture));
    Assert.Equal("disk", UserString(light, "bella.light.shape"));
    Assert.Equal("6", UserString(light, "bella.light.sides"));
    Assert.Equal("scaleByArea", UserString(light, "bella.light.output"));
    Assert.Equal("/tmp/lamp.ies", UserString(light, "bella.light.iesPath"));

    var scene = Export("light");
    var lamp = scene.nodes().Single(n => n.isTypeOf("pointLight"));
    Assert.Equal(2, lamp["multiplier"].asReal());
    Assert.Equal(0.5, lamp["radius"].asReal());
  }

  [Fact]
  public void LightPropertiesFailWithNoLightSelected() {
    var doc = Program.Start();
    // Passing false deselects the document's only light, so the command finds nothing to act on
    // and prints its failure.
    doc.Objects.Select(doc.Objects.Single(o => o.ObjectType == ObjectType.Light).Id, false);
    Assert.Contains("BellaLightProperties: Failure", Run("BellaLightProperties multiplier=2 Enter", false));
  }

  [Fact]
  public void ObjectPropertiesWriteTheSelectedObjects() {
    var doc = Program.Start();
    var sphere = doc.Objects.OfType<MeshObject>().Last();
    // Only the last mesh object stays selected, so the command writes to it and to no other
    // object.
    foreach (var o in doc.Objects.ToList()) doc.Objects.Select(o.Id, o == sphere);
    // grass is picked as an option and "abc" is typed as its text. topFace is stored even though
    // the mesh renders as a sphere.
    Run("BellaObjectProperties renderAs=sphere normals=flat visibleInReflection=No castShadows=No boolean=cut subdivisionLevel=2 topFace=off grass abc Enter");
    Assert.Equal("sphere", UserString(sphere, "bella.mesh.renderAs"));
    Assert.Equal("flat", UserString(sphere, "bella.mesh.normals"));
    Assert.Equal("cut", UserString(sphere, "bella.renderFlags.boolean"));
    Assert.Equal("2", UserString(sphere, "bella.mesh.subdivisionLevel"));
    Assert.Equal("off", UserString(sphere, "bella.box.topFace"));
    Assert.Equal("abc", UserString(sphere, "bella.mesh.grass"));
    // Only the presence of this key is checked here; the export below confirms that it became
    // false.
    Assert.NotNull(UserString(sphere, "bella.renderFlags.visibleInReflection"));
    // castShadows is written to the host's own attribute, not to a user string.
    Assert.False(sphere.Attributes.CastsShadows);
    Run("BellaObjectProperties subdivisionLevel=65 Enter", false); // above 64: cancelled, nothing written
    Assert.Equal("2", UserString(sphere, "bella.mesh.subdivisionLevel"));

    var scene = Export("object");
    var nodes = scene.nodes();
    // The mesh node and the renderFlags node are each matched by the value just set, so other
    // example objects in the scene do not match.
    var mesh = nodes.Single(n => n.isTypeOf("mesh") && n["renderAs"].asString() == "sphere");
    Assert.Equal("flat", mesh["normals"].asString());
    Assert.Equal(2, mesh["subdivision"]["level"].asInt());
    var flags = nodes.Single(n => n.isTypeOf("renderFlags") && n["boolean"].asString() == "cut");
    Assert.False(flags["visibleInReflection"].asBool());
    Assert.False(flags["castShadows"].asBool());
  }

  [Fact]
  public void RenderSettingsGoIntoTheDocumentsRenderSettings() {
    var doc = Program.Start();
    Run("-BellaRenderSettings outputName=shot -BellaRenderSettings outputExt=.jpg -BellaRenderSettings solver=saturn" +
        " -BellaRenderSettings threads=4 -BellaRenderSettings allMultiplier=2 -BellaRenderSettings albedoPass=enabled");
    // Render settings are kept in the document's render-settings user dictionary, not in a
    // viewport's.
    var dict = doc.RenderSettings.UserDictionary;
    Assert.Equal("shot", dict.GetString("bella.settings.outputName", null));
    Assert.Equal(".jpg", dict.GetString("bella.beautyPass.outputExt", null));
    Assert.Equal("saturn", dict.GetString("bella.beautyPass.solver", null));
    Assert.Equal(4, dict.GetInteger("bella.settings.threads", 0));
    Assert.Equal(2.0, dict.GetDouble("bella.beautyPass.allMultiplier", 0));
    Assert.True(dict.GetBool("bella.passes.albedo", false));
    Run("-BellaRenderSettings threads=2000", false); // above the input's limit: cancelled, nothing written
    Assert.Equal(4, dict.GetInteger("bella.settings.threads", 0));
    Run("BellaRenderSettings outputName Enter", false); // the text option picked with no value typed keeps its text
    Assert.Equal("shot", dict.GetString("bella.settings.outputName", null));

    var scene = Export("settings");
    Assert.Equal("shot", scene.settings()["outputName"].asString());
    Assert.Equal(4, scene.settings()["threads"].asInt());
    Assert.Equal("saturn", scene.beautyPass()["solver"].asString());
    Assert.Equal(2, scene.beautyPass()["allMultiplier"].asReal());
    // albedoPass=enabled becomes the first node of the settings' extraPasses.
    Assert.True(scene.settings()["extraPasses"][0].asNode().isTypeOf("albedoPass"));
  }
  // Runs macro, then the host keeps the plug-in's settings (written to a file), another macro changes
  // them in memory and the next session reads the file back; the settings from before are restored after.
  static void KeptAcrossReload(string macro, string otherMacro, Action check) {
    var plugIn = Rhino.PlugIns.PlugIn.LoadedPlugIns.Single(p => p is bella_rhino.PlugIn);
    string before = Path.GetTempFileName(), kept = Path.GetTempFileName();
    plugIn.SaveSettings(before);
    try {
      Run(macro);
      plugIn.SaveSettings(kept);
      Run(otherMacro);
      // Loading kept undoes otherMacro, so check sees only what macro set and proves that the
      // values came back from the file.
      plugIn.LoadSettings(kept);
      check();
    } finally {
      // The restore runs even when check fails, so later tests start from the settings that were
      // in place before.
      plugIn.LoadSettings(before);
      File.Delete(before);
      File.Delete(kept);
    }
  }

  [Fact]
  public void PreviewsChangeThePlugInSettings() {
    Program.Start();
    // Textures=Toggle flips the current value, so the expected text depends on it; when the key is
    // missing, true is assumed.
    var textures = Rhino.PlugIns.PlugIn.LoadedPlugIns.Single(p => p is bella_rhino.PlugIn).Settings.GetBool("TexturePreviews", true);
    // The other macro changes both preview flags and sets MinSize=150, so the check passes only if
    // the file was reloaded.
    KeptAcrossReload("BellaPreviews Materials=Disabled Textures=Toggle MinSize=64 Enter", "BellaPreviews EnableBoth MinSize=150 Enter", () =>
    {
      // BellaPreviews with no options prints the current settings, which the check searches.
      Assert.Contains($"MaterialPreviews=Disabled, TexturePreviews={(textures ? "Disabled" : "Enabled")}, MaterialPreviewMinSize=64", Run("BellaPreviews Enter"));
      Assert.Contains("MaterialPreviewMinSize=0", Run("BellaPreviews MinSize=-5 Enter")); // a negative size is clamped to 0
    });
  }

  [Fact]
  public void ToggleSupportRenderContentUndoFlipsThePlugInSetting() {
    Program.Start();
    var settings = Rhino.PlugIns.PlugIn.LoadedPlugIns.Single(p => p is bella_rhino.PlugIn).Settings;
    // The macro toggles once and otherMacro toggles again; after the reload only the first flip
    // remains, so !undo is expected.
    var undo = settings.GetBool("SupportRenderContentUndo", false);
    KeptAcrossReload("BellaToggleSupportRenderContentUndo", "BellaToggleSupportRenderContentUndo", () =>
      Assert.Equal(!undo, settings.GetBool("SupportRenderContentUndo", undo)));
  }
}
}
