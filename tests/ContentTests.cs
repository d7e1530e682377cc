using System;
using System.IO;
using System.Linq;
using Eto.Forms;
using Rhino;
using Rhino.Render;
using Xunit;

namespace tests {

// Jobs: the render content types (issue #15): created in the example's document, a value changed,
// and found in the scene that BellaExport writes.
public class ContentTests {
  static T Callback<T>(Control c) => (T)((Eto.ICallbackSource)c).Callback;
  static string Text(Control c) => c.GetType().GetProperty("Text", typeof(string))?.GetValue(c) as string;
  static T After<T>(Container root, string label) where T : Control => root.Children.SkipWhile(c => Text(c) != label).OfType<T>().First();

  static RenderContent Create(RhinoDoc doc, string typeName) =>
    RenderContent.Create(RenderContent.RegisteredTypes.Single(t => t.Name == typeName).GUID, RenderContent.ShowContentChooserFlags.None, doc);

  static void Edit(RenderContent rc, Action edit) {
    rc.BeginChange(RenderContent.ChangeContexts.Program);
    edit();
    rc.EndChange();
  }

  static void AssignToBox(RhinoDoc doc, RenderMaterial material) {
    var box = doc.Objects.First(o => o.ObjectType == Rhino.DocObjects.ObjectType.Mesh);
    var attributes = box.Attributes.Duplicate();
    attributes.MaterialIndex = doc.Materials.Add(new Rhino.DocObjects.Material { RenderMaterialInstanceId = material.Id });
    doc.Objects.ModifyAttributes(box.Id, attributes, true);
  }

  static Rhino.UI.Controls.EtoCollapsibleSection Section(RhinoDoc doc, RenderContent rc) {
    var section = (Rhino.UI.Controls.EtoCollapsibleSection)rc.CreateUserInterfaceSections().Single(s => s.Caption.English == "Attributes");
    var viewModel = new Rhino.UI.Controls.DocumentViewModel(doc);
    viewModel.ContentSelection.Append(rc);
    section.Activate(viewModel);
    return section;
  }

  static string TempDir(string name) {
    var dir = Path.Combine(Path.GetTempPath(), "bella_content_" + name + "_" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(dir);
    return dir;
  }

  static bella.Scene Export(RhinoDoc doc) {
    var dir = TempDir("export");
    Assert.True(RhinoApp.RunScript($"BellaExport dir={dir} name=content ext=.bsa startGUI=No Enter", true));
    var scene = new bella.Scene();
    scene.loadDefs();
    Assert.True(scene.read(Path.Combine(dir, "content.bsa")));
    return scene;
  }

  static bella.Node Single(bella.Scene scene, string type) => Assert.Single(scene.nodes(type).Where(n => n.type() == type));

  [Fact]
  public void GeneratedMaterialAndTextureReachTheExport() {
    var doc = Program.Start();
    // one class a node type, under its category, with the Guids of the legacy table
    var checkerType = RenderContent.RegisteredTypes.Single(t => t.Name == "BellaChecker");
    Assert.Equal(new Guid("be11a489-ED86-A947-8C0E-E9852E78350C"), checkerType.GUID);
    Assert.Equal("Bella Textures", ((CustomRenderContentAttribute)Attribute.GetCustomAttribute(checkerType, typeof(CustomRenderContentAttribute))).Category);

    var uber = (RenderMaterial)Create(doc, "BellaUber");
    var checker = (RenderTexture)Create(doc, "BellaChecker");
    Edit(uber, () => { uber.Fields.Set("specular.roughness", 55.0); uber.SetChild(checker, "base.color"); });
    Edit(checker, () => checker.Fields.Set("color1", new Rhino.Display.Color4f(1, 0, 0, 1)));
    AssignToBox(doc, uber);

    var scene = Export(doc);
    var node = Single(scene, "uber");
    Assert.Equal(55.0, node["specular"]["roughness"].asReal());
    var texture = node["base"]["color"].output().node();
    Assert.Equal("checker", texture.type());
    Assert.Equal(1.0, texture["color1"].asRgba().r);
    Assert.Equal(0.0, texture["color1"].asRgba().g);
  }
}
}
