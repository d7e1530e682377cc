/*
 * Tests that Bella render contents reach the exported scene. Each one creates contents by their
 * registered type name and changes their fields either inside Edit or through the controls of the
 * content's Attributes section, whose callbacks the test fires by hand. It then assigns the
 * material to the document's first mesh object and runs BellaExport through a command macro into a
 * fresh temporary folder. Finally it reads content.bsa back into a bella.Scene and checks the node
 * attributes. Every test begins with Program.Start and works in the document that call returns.
 */
using System;
using System.IO;
using System.Linq;
using Eto.Forms;
using Rhino;
using Rhino.Render;
using Xunit;

namespace tests {

// The render content types: created in the example's document, a value changed,
// and found in the scene that BellaExport writes.
public class ContentTests {
  /// <summary>
  /// Fires a control's event handlers (LostFocus, Click, TextChanged, MouseDown) the way a user
  /// action would, since the headless platform has no input of its own.
  /// </summary>
  static T Callback<T>(Control c) => (T)((Eto.ICallbackSource)c).Callback;
  /// <summary>
  /// Reads a string Text property by reflection, so labels and other controls can be compared in
  /// the same way; a control without one gives null.
  /// </summary>
  static string Text(Control c) => c.GetType().GetProperty("Text", typeof(string))?.GetValue(c) as string;
  /// <summary>
  /// Skips children up to the one whose text equals the label, then takes the first control of type
  /// T after it, so the wanted control has to come after its label; First throws if there is none.
  /// </summary>
  static T After<T>(Container root, string label) where T : Control => root.Children.SkipWhile(c => Text(c) != label).OfType<T>().First();

  /// <summary>
  /// Looks the registered type up by class name; Single throws when no type, or more than one, has
  /// that name.
  /// </summary>
  static RenderContent Create(RhinoDoc doc, string typeName) =>
    RenderContent.Create(RenderContent.RegisteredTypes.Single(t => t.Name == typeName).GUID, RenderContent.ShowContentChooserFlags.None, doc);

  /// <summary>
  /// Keeps field and child changes between BeginChange and EndChange in the Program context, the
  /// pairing RenderContent requires around programmatic edits.
  /// </summary>
  static void Edit(RenderContent rc, Action edit) {
    rc.BeginChange(RenderContent.ChangeContexts.Program);
    edit();
    rc.EndChange();
  }

  /// <summary>
  /// Points the first mesh object at the render material: it adds a document material whose
  /// RenderMaterialInstanceId is the content's Id and writes duplicated attributes carrying that
  /// material index back to the object.
  /// </summary>
  static void AssignToBox(RhinoDoc doc, RenderMaterial material) {
    var box = doc.Objects.First(o => o.ObjectType == Rhino.DocObjects.ObjectType.Mesh);
    var attributes = box.Attributes.Duplicate();
    attributes.MaterialIndex = doc.Materials.Add(new Rhino.DocObjects.Material { RenderMaterialInstanceId = material.Id });
    doc.Objects.ModifyAttributes(box.Id, attributes, true);
  }

  static Rhino.UI.Controls.EtoCollapsibleSection Section(RhinoDoc doc, RenderContent rc) {
    // Single throws unless exactly one section is captioned "Attributes". Activating it with a
    // view model whose content selection holds rc is what binds the section's controls to that
    // content, so controls are read only after this step.
    var section = (Rhino.UI.Controls.EtoCollapsibleSection)rc.CreateUserInterfaceSections().Single(s => s.Caption.English == "Attributes");
    var viewModel = new Rhino.UI.Controls.DocumentViewModel(doc);
    viewModel.ContentSelection.Append(rc);
    section.Activate(viewModel);
    return section;
  }

  static string TempDir(string name) {
    // The Guid suffix gives every call its own folder, so tests and repeated runs never share
    // files; the folders are left in place.
    var dir = Path.Combine(Path.GetTempPath(), "bella_content_" + name + "_" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(dir);
    return dir;
  }

  static bella.Scene Export(RhinoDoc doc) {
    var dir = TempDir("export");
    // Each name=value token answers one option of the export prompt, and Enter ends it; the scene
    // file then sits at dir/content.bsa, as name and ext say.
    Assert.True(RhinoApp.RunScript($"BellaExport dir={dir} name=content ext=.bsa startGUI=No Enter", true));
    var scene = new bella.Scene();
    scene.loadDefs();
    Assert.True(scene.read(Path.Combine(dir, "content.bsa")));
    return scene;
  }

  /// <summary>
  /// Keeps only the nodes whose type matches exactly and requires exactly one of them.
  /// </summary>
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
    // Roughness 55 and the checker as the child in the base.color slot are set in one edit; the
    // checker's red color1 follows in an edit of its own.
    Edit(uber, () => { uber.Fields.Set("specular.roughness", 55.0); uber.SetChild(checker, "base.color"); });
    Edit(checker, () => checker.Fields.Set("color1", new Rhino.Display.Color4f(1, 0, 0, 1)));
    // a UInt input edited in the texture's section reaches its field
    var tiles = After<NumericStepper>(Section(doc, checker), "Tiles");
    tiles.Value = 5;
    // Setting Value alone is not checked against the field: the field is asserted only after
    // LostFocus is fired, the point at which the section commits the stepper.
    Callback<Control.ICallback>(tiles).OnLostFocus(tiles, EventArgs.Empty);
    Assert.Equal(5, checker.Fields.GetField("tiles").Value);
    AssignToBox(doc, uber);

    var scene = Export(doc);
    var node = Single(scene, "uber");
    Assert.Equal(55.0, node["specular"]["roughness"].asReal());
    var texture = node["base"]["color"].output().node();
    Assert.Equal("checker", texture.type());
    Assert.Equal(1.0, texture["color1"].asRgba().r);
    Assert.Equal(0.0, texture["color1"].asRgba().g);
    // The tiles count of 5 comes back as an unsigned integer, hence 5ul.
    Assert.Equal(5ul, texture["tiles"].asUInt());
  }
  [Fact]
  public void MaterialSectionAssignsPbrTexturesAndTheExportLinksThem() {
    var doc = Program.Start();
    var dir = TempDir("pbr");
    // Three one-byte files named wood_color, wood_normal and wood_roughness form the set; picking
    // the colour file alone fills all three slots below.
    foreach (var map in new[] { "color", "normal", "roughness" }) File.WriteAllBytes(Path.Combine(dir, "wood_" + map + ".png"), new byte[] { 1 });

    // the uber's section shows its attributes and "Assign PBR textures" fills its slots from the set
    var uber = (RenderMaterial)Create(doc, "BellaUber");
    var section = Section(doc, uber);
    // Before any edit the section shows the uber's roughness as 20.
    Assert.Equal(20, After<NumericStepper>(section, "Roughness").Value);
    var assign = section.Children.OfType<LinkButton>().Single(b => b.Text == "Assign PBR textures");
    // The assertions below expect the Assign step to use this colour file path: the three slots'
    // file names come from it.
    Rhino.UI.OpenFileDialog.ScriptedFileName = Path.Combine(dir, "wood_color.png");
    Callback<LinkButton.ICallback>(assign).OnClick(assign, EventArgs.Empty);
    Assert.Equal("wood_color", uber.FindChild("base.color").Fields.GetField("file").Value);
    Assert.Equal("wood_roughness", uber.FindChild("specular.roughness").Fields.GetField("file").Value);
    Assert.Equal("BellaNormalMap", uber.FindChild("normal").GetType().Name);

    // the host's material shows the colour map
    var simulated = new Rhino.DocObjects.Material();
    uber.SimulateMaterial(ref simulated, false);
    Assert.Equal(Path.Combine(dir, "wood_color.png"), simulated.GetBitmapTexture().FileName);

    // a pbr material given the set's path embeds the set's files
    var pbr = (RenderMaterial)Create(doc, "BellaPbr");
    var uberProto = ((bella_rhino.BellaMaterial)uber).Prototype; // a second material leaves the first one's node in the shared scene
    Assert.True(uberProto.scene().findNode(uberProto.name()));
    var path = After<TextBox>(Section(doc, pbr), "Path");
    path.Text = Path.Combine(dir, "wood_color.png");
    Callback<TextControl.ICallback>(path).OnTextChanged(path, EventArgs.Empty);
    // The pbr material's embedded files are the folder's three files, compared in sorted order so
    // listing order does not matter.
    Assert.Equal(Directory.GetFiles(dir).OrderBy(f => f), pbr.FilesToEmbed.OrderBy(f => f));

    AssignToBox(doc, uber);
    var texture = Single(Export(doc), "uber")["base"]["color"].output().node();
    Assert.Equal("fileTexture", texture.type());
    // The exported file texture carries the full path of the colour file, made from the slot's
    // directory, file name and extension.
    Assert.Equal(Path.Combine(dir, "wood_color.png"), texture.asPath());
  }

  [Fact]
  public void TexturePreviewsAndEmbedsItsFileAndReachesTheExport() {
    var doc = Program.Start();
    var dir = TempDir("texture");
    File.WriteAllBytes(Path.Combine(dir, "stone.png"), new byte[] { 1 });
    var texture = (RenderTexture)Create(doc, "BellaFileTexture");
    Edit(texture, () => {
      texture.Fields.Set("dir", dir); texture.Fields.Set("file", "stone"); texture.Fields.Set("ext", ".png");
      texture.Fields.Set("borderColor", new Rhino.Display.Color4f(0, 1, 0, 1));
    });
    // Joining dir, file and ext gives the one file to embed: dir/stone.png.
    Assert.Equal(new[] { Path.Combine(dir, "stone.png") }, texture.FilesToEmbed);
    var proto = ((bella_rhino.BellaTexture)texture).Prototype; // a second texture leaves the first one's node in the shared scene
    Create(doc, "BellaChecker");
    Assert.True(proto.scene().findNode(proto.name()));

    // the viewport evaluator samples the node; none while texture previews are off
    var evaluator = texture.CreateEvaluator(RenderTexture.TextureEvaluatorFlags.Normal);
    Assert.Equal(1f, evaluator.GetColor(new Rhino.Geometry.Point3d(0.5, 0.5, 0), default(Rhino.Geometry.Vector3d), default(Rhino.Geometry.Vector3d)).G);
    // The previews setting outlives the test, so the finally block switches textures back on even
    // when an assertion fails, keeping later tests' evaluators working.
    try {
      Assert.True(RhinoApp.RunScript("BellaPreviews Textures=Disabled Enter", true));
      Assert.Null(texture.CreateEvaluator(RenderTexture.TextureEvaluatorFlags.Normal));
    } finally {
      RhinoApp.RunScript("BellaPreviews Textures=Enabled Enter", true);
    }

    var material = (RenderMaterial)Create(doc, "BellaOrenNayar");
    Edit(material, () => material.SetChild(texture, "reflectance"));
    AssignToBox(doc, material);
    var node = Single(Export(doc), "orenNayar")["reflectance"].output().node();
    Assert.Equal(Path.Combine(dir, "stone.png"), node.asPath());
  }
  [Fact]
  public void SkyDomeEnvironmentExportsItsTurbidityAlbedoAndLowerDome() {
    var doc = Program.Start();
    var sky = (RenderEnvironment)Create(doc, "BellaSkyDome");
    Edit(sky, () => {
      sky.Fields.Set("turbidity", 7.5);
      sky.Fields.Set("groundAlbedo", new Rhino.Display.Color4f(0.25f, 0.5f, 0.75f, 1));
      sky.Fields.Set("lowerDome", 2);
    });
    // Both the background and the reflection slots use the sky, and the Environment background
    // style makes the export write it under the settings' environment overrides.
    doc.CurrentEnvironment.ForBackground = doc.CurrentEnvironment.ForReflectionAndRefraction = sky;
    doc.RenderSettings.BackgroundStyle = Rhino.Display.BackgroundStyle.Environment;

    var environment = Export(doc).settings()["environment"].asNode()["overrides"]["background"].asNode();
    Assert.Equal("skyDome", environment.type());
    Assert.Equal(7.5, environment["turbidity"].asReal());
    // The ground albedo is stored as a float, so 0.5 is compared to six decimal places.
    Assert.Equal(0.5, environment["groundAlbedo"].asRgba().g, 6);
    // The integer 2 set on lowerDome is exported as the string "extend".
    Assert.Equal("extend", environment["lowerDome"].asString());
  }
  [Fact]
  public void RefMaterialFollowsItsSceneNodeAndRefersToAFile() {
    var doc = Program.Start();
    // The node is created straight in the plug-in's scene with the name brass, and the display
    // name Brass is what the menu below shows.
    var uber = bella_rhino.PlugIn.GetScene(doc).createNode("uber", "brass");
    uber.setDisplayName("Brass");
    var rm = (RenderMaterial)Create(doc, "BellaRefMaterial");
    var section = Section(doc, rm);

    // the node is picked from the section's menu; its NodePanel then shows the node's attributes
    var browse = section.Children.SkipWhile(c => Text(c) != "Node").First(c => c.GetType().Name == "BrowseButton");
    // A primary-button press at (2,2) on the browse button makes the section show its menu; the
    // headless platform keeps it in ShownMenu, where the test clicks the Brass item.
    Callback<Control.ICallback>(browse).OnMouseDown(browse, new MouseEventArgs(MouseButtons.Primary, Keys.None, new Eto.Drawing.PointF(2, 2)));
    Rhino.UI.HeadlessEtoPlatform.ShownMenu.Items.Single(i => i.Text == "Brass").PerformClick();
    Assert.Equal("brass", rm.Fields.GetField("node").Value);
    // The field keeps the node's name, while the material's name is built as "ref [display name]".
    Assert.Equal("ref [Brass]", rm.Name);
    ((Rhino.UI.Controls.DocumentViewModel)section.ViewModel).Commit(Rhino.UI.Controls.DataSource.ProviderIds.ContentSelection);
    // After the content selection is committed, the section shows the uber node's metallic value,
    // 0.
    Assert.Equal(0, After<NumericStepper>(section, "Metallic").Value);

    // renaming the node renames the material (the scene observer reports on another thread)
    uber.setDisplayName("Gold");
    // The rename is reported on another thread, so the test polls up to 300 times at 10 ms (about
    // 3 s) before asserting.
    for (int k = 0; k < 300 && rm.Name != "ref [Gold]"; k++) System.Threading.Thread.Sleep(10);
    Assert.Equal("ref [Gold]", rm.Name);

    // a path typed in the section refers to a node of a scene file, which is embedded
    var file = Path.Combine(TempDir("ref"), "library.bsa");
    var library = new bella.Scene();
    library.loadDefs();
    library.createNode("uber", "libraryUber");
    Assert.True(library.write(file));
    var path = After<TextBox>(section, "Path");
    path.Text = file;
    // The path counts as typed only once TextChanged fires, after which the library file becomes
    // the one file to embed.
    Callback<TextControl.ICallback>(path).OnTextChanged(path, EventArgs.Empty);
    Assert.Equal(new[] { file }, rm.FilesToEmbed);

    AssignToBox(doc, rm);
    var node = Single(Export(doc), "refMaterial");
    // The exported reference follows the renamed node (display name Gold) and carries the library
    // file as its path.
    Assert.Equal("Gold", node["node"].asNode().displayName());
    Assert.Equal(file, node.asPath());
  }
  [Fact]
  public void RefMaterialsSceneNodeIsExportedOnce() {
    var doc = Program.Start();
    bella_rhino.PlugIn.GetScene(doc).createNode("uber", "brass");
    var rm = (RenderMaterial)Create(doc, "BellaRefMaterial");
    Edit(rm, () => rm.Fields.Set("node", "brass"));
    AssignToBox(doc, rm);
    var scene = Export(doc);
    // Only one uber node whose name starts with "brass" is allowed, so the export must not write a
    // copy of the referenced node.
    Assert.Equal(new[] { "brass" }, scene.nodes("uber").Select(n => n.name()).Where(n => n.StartsWith("brass")).ToArray());
    Assert.Equal("brass", Single(scene, "refMaterial")["node"].asNode().name());
  }
  [Fact]
  public void BoxObjectMeshFollowsItsSizeAndRoundingThroughATransform() {
    var doc = Program.Start();
    // The two numbers answer the command's prompts; the checks below read them as a rounding
    // radius of 0.5 and a Z extent of 2.
    Assert.True(RhinoApp.RunScript("BellaBox 0.5 2 Enter", true));
    var box = doc.Objects.OfType<bella_rhino.BellaBox>().Single();
    Rhino.Geometry.BoundingBox Bounds(Rhino.DocObjects.RhinoObject o) => o.GetMeshes(Rhino.Geometry.MeshType.Render)[0].GetBoundingBox(true);
    Assert.Equal(2.0, Bounds(box).Max.Z - Bounds(box).Min.Z, 6);

    // scaled and moved, the box keeps its kind and rounding, and its mesh the new size and place
    var id = doc.Objects.Transform(box.Id, Rhino.Geometry.Transform.Translation(10, 0, 0) * Rhino.Geometry.Transform.Scale(Rhino.Geometry.Point3d.Origin, 2), true);
    var moved = Assert.IsType<bella_rhino.BellaBox>(doc.Objects.FindId(id));
    Assert.Equal(4.0, Bounds(moved).Max.X - Bounds(moved).Min.X, 6);
    Assert.Equal(10.0, Bounds(moved).Center.X, 6);
    // The rounding radius is kept as the user string "0.5" and is not scaled with the box, while
    // sizeX and sizeZ are exported at the scaled 4.
    Assert.Equal("0.5", moved.Attributes.GetUserString(".bella.mesh.radius"));

    var node = Single(Export(doc), "box");
    Assert.Equal(4.0, node["sizeX"].asReal(), 6);
    Assert.Equal(4.0, node["sizeZ"].asReal(), 6);
    Assert.Equal(0.5, node["radius"].asReal(), 6);
  }
}
}
