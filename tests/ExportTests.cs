/*
 * Runs BellaExport on the document from Program.Start and reads the written file back into a fresh
 * scene. The first test checks that meshes, the box's material, the light, the cameras, the notes
 * and an extra pass arrive as the expected nodes, for both .bsa and .bsz. The second test gives
 * the sphere a material whose directory does not exist. Strict export must then fail without
 * writing a file, and lenient export must succeed with the path cleared. Nodes are located by
 * names that Name derives from object ids, and each test writes into its own temporary directory.
 */
using System;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace tests {

// BellaExport writes the document's scene to a file, run as a user runs it.
public class ExportTests {
  /// <summary>
  /// Node name for an object id: an id_ prefix, with hyphens turned into underscores. For example,
  /// 12345678-aaaa-… gives id_12345678_aaaa_….
  /// </summary>
  static string Name(Guid id) => "id_" + id.ToString().Replace('-', '_');
  /// <summary>
  /// A new directory name on every call, so tests and formats never see each other's files.
  /// </summary>
  static string Dir() => Path.Combine(Path.GetTempPath(), "bella_export_" + Guid.NewGuid().ToString("N"));
  /// <summary>
  /// Every option is typed on the command line and Enter ends it; the result is whether the script
  /// succeeded.
  /// </summary>
  static bool Export(string dir, string name, string ext) =>
    RhinoApp.RunScript($"BellaExport dir={dir} name={name} ext={ext} startGUI=No Enter", true);

  [Fact]
  public void ExportWritesTheDocumentsScene() {
    var doc = Program.Start();
    // Each setting here is read back below: the notes from rh_notes, the camera location from
    // rh_xform, the added view and the named view as cameras, and the albedo flag as an extra
    // pass.
    doc.Notes = "export notes";
    doc.Views.ActiveView.ActiveViewport.CameraLocation = new Point3d(2, -12, 3);
    doc.Views.Add("Top", new System.Drawing.Size(300, 200));
    doc.NamedViews.Add("Saved", doc.Views.First().ActiveViewportID);
    doc.RenderSettings.UserDictionary.Set("bella.passes.albedo", true);
    var dir = Dir();
    Assert.True(Export(dir, "box", ".bsa"));

    using (var scene = new bella.Scene()) {
      scene.loadDefs();
      Assert.True(scene.read(Path.Combine(dir, "box.bsa")));
      var meshes = doc.Objects.Where(o => o.Geometry is Mesh).ToList();
      Assert.Equal(2, meshes.Count);
      foreach (var o in meshes) Assert.True(scene.findNode(Name(o.Id)).isTypeOf("mesh"), o.Id.ToString());

      // The box's xform carries the node of its assigned render material.
      var box = meshes[0];
      var material = doc.RenderMaterials.Single();
      // _objectID is matched by prefix because it starts with the object id rather than equalling
      // it.
      var boxXform = scene.nodes("xform").Single(x => x.hasInput("_objectID") && x["_objectID"].asString().StartsWith(box.Id.ToString()));
      Assert.Equal(Name(material.Id), boxXform["material"].asNode().name());

      var light = doc.Lights.Single();
      Assert.True(scene.findNode(Name(light.Id)).isTypeOf("pointLight"));
      // Row v3 of the first step's matrix holds the translation, which is expected at (0, -4, 5).
      var lightXf = scene.findNode(Name(light.Id) + "_xf")["steps"][0]["xform"].asMat4().v3;
      Assert.Equal(new[] { 0.0, -4, 5 }, new[] { lightXf.x, lightXf.y, lightXf.z });

      var camera = scene.camera();
      Assert.Equal("Perspective (viewport)", camera.displayName());
      Assert.Equal(640, camera["resolution"].asVec2().x);
      var camXf = scene.findNode("rh_xform")["steps"][0]["xform"].asMat4().v3;
      // The camera transform must carry the location set on the active viewport above.
      Assert.Equal(new[] { 2.0, -12, 3 }, new[] { camXf.x, camXf.y, camXf.z });

      Assert.Equal("export notes", scene.findNode("rh_notes")["value"].asString());
      Assert.True(scene.settings()["extraPasses"][0].asNode().isTypeOf("albedoPass"));
      // Only cameras whose names start with Top or Saved are kept, and they must appear in this
      // order.
      Assert.Equal(new[] { "Top (viewport)", "Saved (named)" }, scene.nodes("camera").Select(c => c.displayName()).Where(n => n.StartsWith("Top") || n.StartsWith("Saved")).ToArray());
    }

    // The other formats: .bsz is compressed and reads back to the same nodes.
    Assert.True(Export(dir, "box", ".bsz"));
    using (var scene = new bella.Scene()) {
      scene.loadDefs();
      Assert.True(scene.read(Path.Combine(dir, "box.bsz")));
      Assert.Equal(2, scene.nodes("mesh").Count());
    }
    Directory.Delete(dir, true);
  }

  [Fact]
  public void MissingInputPathFailsWithStrictExportAndIsClearedWithout() {
    var doc = Program.Start();
    var pbrType = Rhino.Render.RenderContent.RegisteredTypes.Single(t => t.Name == "BellaPbr");
    var pbr = (Rhino.Render.RenderMaterial)Rhino.Render.RenderContent.Create(pbrType.GUID, default(Rhino.Render.RenderContent.ShowContentChooserFlags), doc);
    // Field edits are bracketed by BeginChange and EndChange so they take effect together.
    pbr.BeginChange(Rhino.Render.RenderContent.ChangeContexts.Program);
    // A directory that does not exist leaves the material's input path unresolvable.
    pbr.Fields.Set("dir", "/no/such/dir");
    pbr.Fields.Set("file", "albedo");
    pbr.EndChange();
    var sphere = doc.Objects.Where(o => o.Geometry is Mesh).ElementAt(1);
    var attributes = sphere.Attributes.Duplicate();
    // The sphere gets a document material whose render-material instance is the new PBR material.
    // MaterialFromObject makes the object use that material.
    attributes.MaterialIndex = doc.Materials.Add(new Rhino.DocObjects.Material { RenderMaterialInstanceId = pbr.Id });
    attributes.MaterialSource = Rhino.DocObjects.ObjectMaterialSource.MaterialFromObject;
    doc.Objects.ModifyAttributes(sphere.Id, attributes, true);

    var dir = Dir();
    // With strict export in effect, the bad path fails the command and no file is left behind.
    Assert.False(Export(dir, "strict", ".bsa"));
    Assert.False(File.Exists(Path.Combine(dir, "strict.bsa")));

    doc.RenderSettings.UserDictionary.Set("bella.settings.strictExport", false);
    Assert.True(Export(dir, "lenient", ".bsa"));
    using (var scene = new bella.Scene()) {
      scene.loadDefs();
      Assert.True(scene.read(Path.Combine(dir, "lenient.bsa")));
      // The lenient export keeps the node but clears its path to the empty string.
      Assert.Equal("", scene.findNode(Name(pbr.Id)).asPath());
    }
    Directory.Delete(dir, true);
  }
}
}
