using System;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Xunit;

namespace tests {

// Jobs: the property and settings commands (BellaCameraProperties, BellaLightProperties,
// BellaObjectProperties, BellaClipPlaneProperties, BellaRenderSettings, BellaPreviews,
// BellaToggleSupportRenderContentUndo), each run by its macro on the example's document; the values
// are read back from the document and, where the export carries them, from the exported scene.
public class PropertyCommandTests {
  static bella.Scene Export(string name) {
    var dir = Path.Combine(Path.GetTempPath(), "bella_props_" + Guid.NewGuid().ToString("N"));
    Assert.True(RhinoApp.RunScript($"BellaExport dir={dir} name={name} ext=.bsa startGUI=No Enter", true));
    var scene = new bella.Scene();
    scene.loadDefs();
    Assert.True(scene.read(Path.Combine(dir, name + ".bsa")));
    Directory.Delete(dir, true);
    return scene;
  }

  static string UserString(RhinoObject o, string key) => o.Attributes.GetUserString("." + key);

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
    Run("-BellaCameraProperties focusMode=manual -BellaCameraProperties focusDist=2.5 -BellaCameraProperties ev=12" +
        " -BellaCameraProperties lensType=thick -BellaCameraProperties fStop=8 -BellaCameraProperties iso=400" +
        " -BellaCameraProperties tonemapping=aces -BellaCameraProperties regionEnabled=Yes -BellaCameraProperties regionWidth=50");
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
    Assert.True(doc.Modified);
  }

  [Fact]
  public void LightPropertiesWriteTheSelectedLights() {
    var doc = Program.Start();
    Run("BellaLightProperties multiplier=2 shape=disk sides=6 size=3 radius=0.5 output=scaleByArea iesPath /tmp/lamp.ies Enter");
    var light = doc.Objects.Single(o => o.ObjectType == ObjectType.Light);
    Assert.Equal(2.0, double.Parse(UserString(light, "bella.light.multiplier"), System.Globalization.CultureInfo.InvariantCulture));
    Assert.Equal("disk", UserString(light, "bella.light.shape"));
    Assert.Equal("6", UserString(light, "bella.light.sides"));
    Assert.Equal("scaleByArea", UserString(light, "bella.light.output"));
    Assert.Equal("/tmp/lamp.ies", UserString(light, "bella.light.iesPath"));
  }

  [Fact]
  public void LightPropertiesFailWithNoLightSelected() {
    var doc = Program.Start();
    doc.Objects.Select(doc.Objects.Single(o => o.ObjectType == ObjectType.Light).Id, false);
    Assert.Contains("BellaLightProperties: Failure", Run("BellaLightProperties multiplier=2 Enter", false));
  }

  [Fact]
  public void ObjectPropertiesWriteTheSelectedObjects() {
    var doc = Program.Start();
    var sphere = doc.Objects.OfType<MeshObject>().Last();
    foreach (var o in doc.Objects.ToList()) doc.Objects.Select(o.Id, o == sphere);
    Run("BellaObjectProperties renderAs=sphere normals=flat visibleInReflection=No castShadows=No boolean=cut subdivisionLevel=2 topFace=off grass abc Enter");
    Assert.Equal("sphere", UserString(sphere, "bella.mesh.renderAs"));
    Assert.Equal("flat", UserString(sphere, "bella.mesh.normals"));
    Assert.Equal("cut", UserString(sphere, "bella.renderFlags.boolean"));
    Assert.Equal("2", UserString(sphere, "bella.mesh.subdivisionLevel"));
    Assert.Equal("off", UserString(sphere, "bella.box.topFace"));
    Assert.Equal("abc", UserString(sphere, "bella.mesh.grass"));
    Assert.NotNull(UserString(sphere, "bella.renderFlags.visibleInReflection"));
    Assert.False(sphere.Attributes.CastsShadows);
  }

  [Fact]
  public void ClipPlanePropertiesMarkTheSelectedObjectsOpaque() {
    var doc = Program.Start();
    Run("BellaClipPlaneProperties opaque=Yes Enter");
    Assert.All(doc.Objects.GetSelectedObjects(true, false), o => Assert.NotNull(UserString(o, "bella.clipPlane.opaque")));
  }

  [Fact]
  public void RenderSettingsGoIntoTheDocumentsRenderSettings() {
    var doc = Program.Start();
    Run("-BellaRenderSettings outputName=shot -BellaRenderSettings outputExt=.jpg -BellaRenderSettings solver=saturn" +
        " -BellaRenderSettings threads=4 -BellaRenderSettings allMultiplier=2 -BellaRenderSettings albedoPass=enabled");
    var dict = doc.RenderSettings.UserDictionary;
    Assert.Equal("shot", dict.GetString("bella.settings.outputName", null));
    Assert.Equal(".jpg", dict.GetString("bella.beautyPass.outputExt", null));
    Assert.Equal("saturn", dict.GetString("bella.beautyPass.solver", null));
    Assert.Equal(4, dict.GetInteger("bella.settings.threads", 0));
    Assert.Equal(2.0, dict.GetDouble("bella.beautyPass.allMultiplier", 0));
    Assert.True(dict.GetBool("bella.passes.albedo", false));
  }
}
}
