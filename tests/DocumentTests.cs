using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino;
using Rhino.FileIO;
using Rhino.Render;
using Xunit;

namespace tests {

// The plug-in's data in the document (WriteDocument/ReadDocument through the host's save, open and
// merge) and the document and object event handlers that OnLoad subscribes.
public class DocumentTests {
  static string TempFile(string name) => Path.Combine(Path.GetTempPath(), "bella_doc_" + Guid.NewGuid().ToString("N") + name);

  // A reference material pointing at a doc-scene node, assigned to the given objects.
  static RenderMaterial RefMaterial(RhinoDoc doc, string nodeId, params Guid[] objects) {
    var rm = (RenderMaterial)RenderContent.Create(typeof(bella_rhino.BellaRefMaterial).GUID, default(RenderContent.ShowContentChooserFlags), doc);
    rm.Fields.Set("node", nodeId);
    int index = doc.Materials.Add(new Rhino.DocObjects.Material { RenderMaterialInstanceId = rm.Id });
    foreach (var id in objects) {
      var a = doc.Objects.FindId(id).Attributes.Duplicate();
      a.MaterialIndex = index;
      a.MaterialSource = Rhino.DocObjects.ObjectMaterialSource.MaterialFromObject;
      doc.Objects.ModifyAttributes(id, a, true);
    }
    return rm;
  }

  static Guid FirstMesh(RhinoDoc doc) => doc.Objects.First(o => o is Rhino.DocObjects.MeshObject).Id;

  // The camera lens of the scene that a realtime viewport renders (the mode keeps its engine private).
  static bella.Node Lens(Rhino.Render.RealtimeDisplayMode mode) {
    var engine = (bella.Engine)mode.GetType().GetField("_engine", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mode);
    return engine.scene().camera()["lens"].asNode();
  }

  static Rhino.Render.RealtimeDisplayMode StartRealtime(RhinoDoc doc) =>
    Rhino.Render.RealtimeDisplayMode.StartInView(doc.Views.ActiveView, new Guid("712A43C1-B668-4FB6-B4B4-9C87DBB9DC64"), doc);

  [Fact]
  public void SavedSceneAndBellaBoxComeBackInANewDocument() {
    var doc = Program.Start();
    bella_rhino.PlugIn.GetScene(doc).createNode("grass", "myGrass")["material"] = bella_rhino.PlugIn.GetScene(doc).createNode("orenNayar", "myMat");
    Assert.True(RhinoApp.RunScript("BellaBox 0.1 2 Enter", true));
    var path = TempFile(".3dm");
    Assert.True(doc.Write3dmFile(path, new FileWriteOptions()));
    doc.Dispose();

    var opened = RhinoDoc.Open(path, out bool wasOpen);
    Assert.False(wasOpen);
    var grass = bella_rhino.PlugIn.GetScene(opened).findNode("myGrass");
    Assert.True((bool)grass);
    Assert.Equal("myMat", grass["material"].asNode().name());
    var box = Assert.Single(opened.Objects.OfType<bella_rhino.BellaBox>());
    Assert.Equal(2.0, box.MeshGeometry.GetBoundingBox(true).Max.X - box.MeshGeometry.GetBoundingBox(true).Min.X, 6);
    Assert.Equal(4, opened.Objects.Count()); // the box's stand-in mesh is replaced, not kept
    File.Delete(path);
  }

  [Fact]
  public void MergeMatchesNodesAndRepointsReferences() {
    // the file: a material node used by a reference material, and a grass node used by a mesh
    var a = Program.Start();
    var sa = bella_rhino.PlugIn.GetScene(a);
    sa.createNode("orenNayar", "matA")["reflectance"] = new bella.Rgba(0.1, 0.2, 0.3, 1);
    sa.createNode("grass", "shared")["material"] = sa.findNode("matA");
    RefMaterial(a, "matA");
    var mesh = FirstMesh(a);
    var attrs = a.Objects.FindId(mesh).Attributes.Duplicate();
    attrs.SetUserString(".bella.mesh.grass", "shared");
    a.Objects.ModifyAttributes(mesh, attrs, true);
    var path = TempFile(".3dm");
    Assert.True(a.Write3dmFile(path, new FileWriteOptions()));

    // the document merged into: the same material under another name, another node named "shared"
    var b = Program.Start();
    var sb = bella_rhino.PlugIn.GetScene(b);
    sb.createNode("orenNayar", "matB")["reflectance"] = new bella.Rgba(0.1, 0.2, 0.3, 1);
    sb.createNode("quickMaterial", "shared");
    var nodes = sb.nodeCount();
    Assert.True(b.Import(path));

    var merged = b.RenderMaterials.Single(m => m is bella_rhino.BellaRefMaterial);
    Assert.Equal("matB", merged.Fields.GetField("node").Value); // matched by content, not name
    var merge = b.Objects.Single(o => o.Id == mesh);
    var grassId = merge.Attributes.GetUserString(".bella.mesh.grass");
    Assert.NotEqual("shared", grassId);                            // the name is taken by another node
    var grass = sb.findNode(grassId);
    Assert.Equal("grass", grass.type());
    Assert.Equal("orenNayar", grass["material"].asNode().type());      // cloned with what it links to
    Assert.Equal(nodes + 2UL, sb.nodeCount());                         // the grass and its material, no more
    File.Delete(path);
  }

  [Fact]
  public void NamedViewWithOtherBellaValuesRefreshesTheViewport() {
    var doc = Program.Start();
    var mode = StartRealtime(doc);
    try {
      var vp = doc.Views.ActiveView.ActiveViewport;
      new Rhino.DocObjects.ViewportInfo(vp).UserDictionary.Set("bella.thinLens.fStop", 5.6);
      doc.NamedViews.Add("same", vp.Id);
      doc.NamedViews.Add("open", vp.Id);
      doc.NamedViews[doc.NamedViews.FindByName("open")].Viewport.UserDictionary.Set("bella.thinLens.fStop", 2.0);

      Lens(mode)["steps"][0]["fStop"] = 8.0;
      Assert.True(RhinoApp.RunScript("NamedView same Enter", true));
      Assert.Equal(8.0, Lens(mode)["steps"][0]["fStop"].asReal()); // nothing of bella's changed: no refresh
      Assert.True(RhinoApp.RunScript("NamedView open Enter", true));
      Assert.Equal(2.0, Lens(mode)["steps"][0]["fStop"].asReal());
    } finally {
      Rhino.Render.RealtimeDisplayMode.StopInView(doc.Views.ActiveView);
    }
  }

  [Fact]
  public void SelectingObjectsOfOneRefMaterialShowsItsNode() {
    var doc = Program.Start();
    bella_rhino.PlugIn.GetScene(doc).createNode("orenNayar", "shown", "The shown one");
    bella_rhino.PlugIn.GetScene(doc).createNode("orenNayar", "another", "Another");
    var meshes = doc.Objects.Where(o => o is Rhino.DocObjects.MeshObject).Select(o => o.Id).ToArray();
    RefMaterial(doc, "shown", meshes);
    Assert.True(RhinoApp.RunScript("BellaNodesPanel Enter", true));
    var list = Rhino.UI.Panels.GetPanel<bella_rhino.NodesPanel>(doc).Children.OfType<Eto.Forms.ListBox>().First();
    doc.Objects.UnselectAll();
    Assert.Equal("Another", list.SelectedValue?.ToString()); // the first node, selected when the panel loads
    doc.Objects.Select(meshes);
    Assert.Equal("The shown one", list.SelectedValue?.ToString());
  }

  [Fact]
  public void SaveOpenAndCloseHandlers() {
    var doc = Program.Start();
    var scene = bella_rhino.PlugIn.GetScene(doc);
    scene.createNode("uber", "saved")["base"]["color"] = new bella.Rgba(1, 0, 0, 1);
    var rm = RefMaterial(doc, "saved");

    // save: the reference material carries its node's text in the file only
    var path = TempFile(".3dm");
    Assert.True(doc.Write3dmFile(path, new FileWriteOptions()));
    Assert.Equal("", rm.Fields.GetField("nodeBsa").Value);

    // close: the document's scene goes
    uint serial = doc.RuntimeSerialNumber;
    doc.Dispose();
    Assert.False((bool)bella_rhino.PlugIn.GetScene(serial).findNode("saved"));

    // open: the stored node text comes back; this document's views keep their data
    var opened = RhinoDoc.Open(path, out _);
    var reopened = opened.RenderMaterials.Single(m => m is bella_rhino.BellaRefMaterial);
    Assert.Contains("saved", reopened.Fields.GetField("nodeBsa").Value as string);
    Assert.Equal(255, reopened.SimulateMaterial(false).DiffuseColor.R); // it finds its node in the new scene
    opened.Views.Add("Perspective", new System.Drawing.Size(64, 48));
    RhinoApp.RaiseIdle();
    Assert.Empty(new Rhino.DocObjects.ViewportInfo(opened.Views.ActiveView.ActiveViewport).UserDictionary.Keys);

    // a document without the plug-in's data counts as older: its views get the camera defaults on Idle
    var older = TempFile(".3dm");
    Assert.True(opened.Write3dmFile(older, new FileWriteOptions { WriteUserData = false }));
    opened.Dispose();
    var old = RhinoDoc.Open(older, out _);
    old.Views.Add("Perspective", new System.Drawing.Size(64, 48));
    RhinoApp.RaiseIdle();
    Assert.Equal("pinhole", new Rhino.DocObjects.ViewportInfo(old.Views.ActiveView.ActiveViewport).UserDictionary["bella.camera.focusMode"]);
    File.Delete(path);
    File.Delete(older);
  }

  [Fact]
  public void ObjectChangesRefreshViewportsFocusingOnThemOnIdle() {
    var doc = Program.Start();
    var mode = StartRealtime(doc);
    try {
      var box = FirstMesh(doc);
      RhinoApp.RaiseIdle(); // the document's own additions are handled
      var data = new Rhino.DocObjects.ViewportInfo(doc.Views.ActiveView.ActiveViewport).UserDictionary;
      data.Set("bella.camera.focusMode", "objects");
      data.Set("bella.camera.focusObjects", box.ToString());
      data.Set("bella.thinLens.fStop", 3.0);
      RhinoApp.RaiseIdle();
      Assert.NotEqual(3.0, Lens(mode)["steps"][0]["fStop"].asReal());

      doc.Objects.Transform(box, Rhino.Geometry.Transform.Translation(0, 0, 1), true);
      RhinoApp.RaiseIdle();
      Assert.Equal(3.0, Lens(mode)["steps"][0]["fStop"].asReal());
    } finally {
      Rhino.Render.RealtimeDisplayMode.StopInView(doc.Views.ActiveView);
    }
  }
}
}
