/*
 * Drives the plug-in's Eto screens headlessly: panels, object property pages and sun or
 * render-settings sections are opened for the document from Program.Start. Controls are found by
 * the label text that precedes them. Edits are made by setting a control's value and then invoking
 * the platform callback that a native control would fire. Results are read back from the plug-in's
 * scene for the document, object user strings, viewport, instance-definition and render-settings
 * dictionaries, and once from an exported file. Menus and dialogs shown during a test are reached
 * through HeadlessEtoPlatform. WaitFor polls for changes that arrive asynchronously.
 */
using System;
using System.IO;
using System.Linq;
using Eto.Forms;
using Rhino;
using Rhino.UI;
using Xunit;

namespace tests {

// The plug-in's screens, created for the example's document as the host shows
// them, read back, and edited by driving the handlers that the platform's events would call.
public class ScreenTests {
  /// <summary>
  /// Polls up to 300 times at 10 ms, about three seconds. It returns a final check so that a change
  /// arriving after the last poll still counts.
  /// </summary>
  static bool WaitFor(Func<bool> done) {
    for (int k = 0; k < 300 && !done(); k++) System.Threading.Thread.Sleep(10);
    return done();
  }

  // the platform's side of an event: the widget's callback, as a native control would call it
  static T Callback<T>(Control c) => (T)((Eto.ICallbackSource)c).Callback;

  /// <summary>
  /// Walks a menu path by item text, recursing into submenus; ("Material", "Uber") finds Material,
  /// then Uber among its items. Every level but the last must be a ButtonMenuItem, and First throws
  /// when a text is absent.
  /// </summary>
  static MenuItem Item(MenuItemCollection items, params string[] path) {
    var item = items.First(i => i.Text == path[0]);
    return path.Length == 1 ? item : Item(((ButtonMenuItem)item).Items, path.Skip(1).ToArray());
  }

  /// <summary>
  /// Reads any string Text property by reflection so labels of different control types, including
  /// plug-in-drawn ones, can be compared. Controls without such a property give null.
  /// </summary>
  static string Text(Control c) => c.GetType().GetProperty("Text", typeof(string))?.GetValue(c) as string;

  // the first control of type T after the (plug-in drawn) label with this text
  static T After<T>(Container root, string label) where T : Control =>
    root.Children.SkipWhile(c => Text(c) != label).OfType<T>().First();

  /// <summary>
  /// Opens the nodes panel, raises the first button's menu from its mouse-down callback and picks
  /// Material &gt; item from the menu that the headless platform recorded. It then waits for the
  /// new node's name to appear and selects it, so the panel's editor shows that node.
  /// </summary>
  static bella_rhino.NodesPanel OpenNodesPanelWithNew(RhinoDoc doc, string item = "Uber", string name = "uber") {
    Assert.True(Panels.OpenPanel(bella_rhino.NodesPanel.PanelId));
    var panel = Panels.GetPanel<bella_rhino.NodesPanel>(doc);
    var create = panel.Children.OfType<Button>().First();
    Callback<Control.ICallback>(create).OnMouseDown(create, new MouseEventArgs(MouseButtons.Primary, Keys.None, default(Eto.Drawing.PointF)));
    Item(HeadlessEtoPlatform.ShownMenu.Items, "Material", item).PerformClick();
    var list = panel.Children.OfType<ListBox>().Single();
    // The new node reaches the list asynchronously, hence the wait.
    Assert.True(WaitFor(() => list.DataStore.Cast<object>().Select(x => x.ToString()).Contains(name)));
    // The index is set and then the selection callback is fired explicitly, as the platform would
    // do on a user's pick.
    list.SelectedIndex = list.DataStore.Cast<object>().Select(x => x.ToString()).ToList().IndexOf(name);
    Callback<ListControl.ICallback>(list).OnSelectedIndexChanged(list, EventArgs.Empty);
    return panel;
  }

  [Fact]
  public void NodesPanelCreatesAMaterialNodeAndAssignsItToTheSelectedObjects() {
    var doc = Program.Start();
    var panel = OpenNodesPanelWithNew(doc);
    // The node made by the panel is looked up by name in the plug-in's scene for this document.
    var node = bella_rhino.PlugIn.GetScene(doc).findNode("uber");
    Assert.Equal("uber", node.type());

    var list = panel.Children.OfType<ListBox>().Single();
    // Assigning creates one reference material whose "node" field holds the node's id, and that
    // same instance is assigned to every mesh object.
    Item(list.ContextMenu.Items, "Assign to objects").PerformClick();
    var rm = doc.RenderMaterials.OfType<bella_rhino.BellaRefMaterial>().Single();
    Assert.Equal("ref [uber]", rm.Name);
    Assert.True(rm.Fields.TryGetValue("node", out string id) && id == node.id());
    Assert.All(doc.Objects.Where(o => o.ObjectType == Rhino.DocObjects.ObjectType.Mesh), o => Assert.Same(rm, o.RenderMaterial));

    // the filter typed is applied and kept in the preferences
    var filter = panel.Children.OfType<TextBox>().First();
    // A filter of "light" hides the uber node, so the list becomes empty.
    filter.Text = "light";
    Callback<TextControl.ICallback>(filter).OnTextChanged(filter, EventArgs.Empty);
    Assert.Empty(list.DataStore);
    var plugIn = Rhino.PlugIns.PlugIn.LoadedPlugIns.Single(p => p is bella_rhino.PlugIn);
    // The filter is stored in the plug-in settings as a command text under NodesPanelPrefs.
    Assert.Contains("set filter \"light\"", plugIn.Settings.GetString("NodesPanelPrefs", ""));
    // Cleared again so the stored filter does not hide nodes when later tests open the panel.
    filter.Text = "";
    Callback<TextControl.ICallback>(filter).OnTextChanged(filter, EventArgs.Empty);
  }

  [Fact]
  public void NodesPanelListsEveryNodeMadeInTheSceneAfterItLoaded() {
    var doc = Program.Start();
    var list = OpenNodesPanelWithNew(doc).Children.OfType<ListBox>().Single();
    // Nodes are made directly in the scene, not through the panel, so the panel must pick them up
    // from the scene's events.
    for (int i = 0; i < 10; i++) bella_rhino.PlugIn.GetScene(doc).createNode("uber", "made" + i);
    // the list is read on the UI thread, where the scene's events are handled
    int shown = -1;
    // Counts only names starting with "made", so the uber node from the setup is ignored.
    Assert.True(WaitFor(() => { RhinoApp.InvokeOnUiThread(new Action(() => shown = list.DataStore.Count(x => x.ToString().StartsWith("made")))); return shown == 10; }));
  }
  [Fact]
  public void NodeEditorShowsTheNodeAndAnEditReachesItsInput() {
    var doc = Program.Start();
    var panel = OpenNodesPanelWithNew(doc);
    var node = bella_rhino.PlugIn.GetScene(doc).findNode("uber");
    var metallic = After<NumericStepper>(panel, "Metallic");
    Assert.Equal(0, metallic.Value);
    metallic.Value = 0.75;
    // The stepper commits its value on lost focus, which writes it to the node's base.metallic
    // input.
    Callback<Control.ICallback>(metallic).OnLostFocus(metallic, EventArgs.Empty);
    Assert.Equal(0.75, node["base"]["metallic"].asReal());
    metallic.Value = 3; // beyond its maximum: the control keeps it at 1
    Callback<Control.ICallback>(metallic).OnLostFocus(metallic, EventArgs.Empty);
    Assert.Equal(1, node["base"]["metallic"].asReal());

    // a type without a layout shows a control for each of its inputs
    panel = OpenNodesPanelWithNew(doc, "Oren Nayar", "orenNayar");
    Assert.Equal(50, After<NumericStepper>(panel, "Roughness").Value);
  }

  [Fact]
  public void NodeEditorShowsAMatrixInDegreesWithItsScale() {
    var doc = Program.Start();
    var panel = OpenNodesPanelWithNew(doc);
    // The dome's transform is a rotation of pi/4 about z in zyx order with a uniform scale of 2.
    var dome = bella_rhino.PlugIn.GetScene(doc).createNode("imageDome", "dome");
    dome["xform"].setMat3(new bella.Mat3(bella.Mat3.makeRotation(0, 0, Math.PI / 4, "zyx"), new bella.Vec3 { x = 2, y = 2, z = 2 }));
    var list = panel.Children.OfType<ListBox>().Single();
    // Nodes made in the scene reach the list asynchronously, so the test waits for "dome" before
    // selecting it.
    Assert.True(WaitFor(() => list.DataStore.Cast<object>().Any(x => x.ToString() == "dome")));
    list.SelectedIndex = list.DataStore.Cast<object>().Select(x => x.ToString()).ToList().IndexOf("dome");
    Callback<ListControl.ICallback>(list).OnSelectedIndexChanged(list, EventArgs.Empty);
    // a 3x3 matrix: rotation in degrees (no 0..1 limits of its own) and scale, no position
    var matrix = panel.Children.OfType<TableLayout>().Single(c => c.GetType().Name == "MatUI");
    // The row labels are Drawable controls; the third row's label is empty.
    Assert.Equal(new[] { "R", "S", "" }, matrix.Children.Where(c => c is Drawable).Select(Text));
    // The third stepper after R is the z rotation: pi/4 radians shows as 45 degrees, compared to
    // six decimals.
    Assert.Equal(45, matrix.Children.SkipWhile(c => Text(c) != "R").OfType<NumericStepper>().ElementAt(2).Value, 6);
    // The first stepper after S is the x scale, which shows 2.
    Assert.Equal(2, After<NumericStepper>(matrix, "S").Value, 6);
    // the row labels keep the small font given to them
    var small = typeof(bella_rhino.PlugIn).Assembly.GetType("bella_rhino.UI").GetField("ControlFontSmall").GetValue(null);
    var scale = matrix.Children.First(c => Text(c) == "S");
    Assert.Same(small, scale.GetType().GetProperty("Font").GetValue(scale));
  }

  static Rhino.PlugIns.RenderPlugIn PlugIn => (Rhino.PlugIns.RenderPlugIn)Rhino.PlugIns.PlugIn.LoadedPlugIns.Single(p => p is bella_rhino.PlugIn);
  /// <summary>
  /// Property pages are picked by class name; Single requires exactly one page with that name.
  /// </summary>
  static ObjectPropertiesPage Page(string type) => PlugIn.PropertiesPages.Single(p => p.GetType().Name == type);

  /// <summary>
  /// Sets the value, then fires the callback that commits it, as a native control would. A stepper
  /// commits on lost focus.
  /// </summary>
  static void Edit(NumericStepper stepper, double value) {
    stepper.Value = value;
    Callback<Control.ICallback>(stepper).OnLostFocus(stepper, EventArgs.Empty);
  }
  /// <summary>
  /// A check box commits through its checked-changed callback.
  /// </summary>
  static void Edit(CheckBox check, bool value) {
    check.Checked = value;
    Callback<CheckBox.ICallback>(check).OnCheckedChanged(check, EventArgs.Empty);
  }

  /// <summary>
  /// Unlike the command tests, this takes the full key, including its leading dot.
  /// </summary>
  static string UserString(Rhino.DocObjects.RhinoObject o, string key) => o.Attributes.GetUserString(key);

  [Fact]
  public void LightPageShowsThePointLightAndScriptsAnEdit() {
    var doc = Program.Start();
    var light = doc.Objects.Single(o => o.ObjectType == Rhino.DocObjects.ObjectType.Light);
    var page = Page("LightPropsPage");
    Assert.True(page.ShowFor(doc, new[] { light }));
    var section = (Container)page.PageControl;
    Assert.True(After<Control>(section, "Radius").Visible);   // a point light has a radius, no size
    Assert.False(After<Control>(section, "Size").Visible);
    var multiplier = After<NumericStepper>(section, "Multiplier");
    Assert.Equal(1, multiplier.Value);
    Edit(multiplier, 2.5);
    // Edits are stored as user-string text, so 2.5 is written as "2.5".
    Assert.Equal("2.5", UserString(light, ".bella.light.multiplier"));
  }

  [Fact]
  public void CameraPageShowsTheViewAndWritesItsDictionary() {
    var doc = Program.Start();
    var page = Page("CameraPropsPage");
    // The camera page gets no objects, only the active view, whose viewport dictionary it edits.
    Assert.True(page.ShowFor(doc, new Rhino.DocObjects.RhinoObject[0], doc.Views.ActiveView));
    var ev = After<NumericStepper>((Container)page.PageControl, "EV");
    Assert.Equal(15, ev.Value);
    Edit(ev, 12);
    // The edit is stored in the viewport's user dictionary as a double.
    Assert.Equal(12.0, new Rhino.DocObjects.ViewportInfo(doc.Views.ActiveView.ActiveViewport).UserDictionary["bella.camera.ev"]);
    // a tone mapping whose layout groups its curve in columns under a header shows and writes them
    Edit(After<NumericStepper>((Container)page.PageControl, "Denominator"), 0.4);
    Assert.Equal(0.4, new Rhino.DocObjects.ViewportInfo(doc.Views.ActiveView.ActiveViewport).UserDictionary["bella.filmicHable.toe.denominator"]);
  }

  [Fact]
  public void ObjectPageShowsTheMeshAndScriptsAnEdit() {
    var doc = Program.Start();
    var box = doc.Objects.First(o => o.ObjectType == Rhino.DocObjects.ObjectType.Mesh);
    var page = Page("ObjPropsPage");
    Assert.True(page.ShowFor(doc, new[] { box }));
    var visible = After<CheckBox>((Container)page.PageControl, "Visible to Camera");
    Assert.True(visible.Checked);
    Edit(visible, false);
    // Unchecking writes the text "false" under the object's render-flags key.
    Assert.Equal("false", UserString(box, ".bella.renderFlags.visibleToCamera"));
  }

  [Fact]
  public void InstancePageShowsTheBlockAndScriptsAnEdit() {
    var doc = Program.Start();
    var box = doc.Objects.First(o => o.ObjectType == Rhino.DocObjects.ObjectType.Mesh);
    // The block is defined from the box's geometry, and one instance of it is placed with the
    // identity transform.
    int idef = doc.InstanceDefinitions.Add("block", "", Rhino.Geometry.Point3d.Origin, new[] { box.Geometry });
    var instance = doc.Objects.FindId(doc.Objects.AddInstanceObject(idef, Rhino.Geometry.Transform.Identity));
    // Everything is deselected first so that only the instance is selected when the page is shown.
    doc.Objects.Select(doc.Objects.Select(o => o.Id).ToList(), false);
    doc.Objects.Select(instance.Id);
    var page = Page("InstancePropsPage");
    Assert.True(page.ShowFor(doc, new[] { instance }));
    var detail = After<NumericStepper>((Container)page.PageControl, "Detail");
    Assert.Equal(1, detail.Value);
    Edit(detail, 0.5);
    // Detail is stored on the instance definition's dictionary, not on the instance object.
    Assert.Equal(0.5, doc.InstanceDefinitions[idef].UserDictionary["bella.reference.detail"]);
  }

  /// <summary>
  /// Sun and render-settings sections are searched together by English caption; Single requires a
  /// unique match. Activating the section with a view model for doc makes it read and write that
  /// document.
  /// </summary>
  static Rhino.UI.Controls.EtoCollapsibleSection Section(RhinoDoc doc, string caption) {
    var section = PlugIn.GetSunCustomSections().Concat(PlugIn.GetRenderSettingsCustomSections())
      .Cast<Rhino.UI.Controls.EtoCollapsibleSection>().Single(s => s.Caption.English == caption);
    section.Activate(new Rhino.UI.Controls.DocumentViewModel(doc));
    return section;
  }

  [Fact]
  public void SunSectionShowsTheSizeAndWritesIt() {
    var doc = Program.Start();
    var size = After<NumericStepper>(Section(doc, "Bella Sun"), "Size");
    Assert.Equal(0.533, size.Value);
    Edit(size, 2);
    Assert.Equal(2.0, doc.RenderSettings.UserDictionary["bella.sun.size"]);
  }

  [Fact]
  public void SettingsSectionShowsTheSolverAndWritesIt() {
    var doc = Program.Start();
    var level = After<NumericStepper>(Section(doc, "Settings"), "Target Level");
    Assert.Equal(20, level.Value);
    Edit(level, 30);
    // Equal with the int 30 holds only if the value is stored as an integer, unlike the doubles
    // written by the other sections.
    Assert.Equal(30, doc.RenderSettings.UserDictionary["bella.beautyPass.targetLevel"]);

    // the override material is linked by picking the document's material in the chooser
    var browse = Section(doc, "Settings").Children.SkipWhile(c => Text(c) != "Override Material").First(c => c.GetType().Name == "BrowseButton");
    Callback<Control.ICallback>(browse).OnMouseDown(browse, new MouseEventArgs(MouseButtons.Primary, Keys.None, default(Eto.Drawing.PointF)));
    // The chooser opens as a dialog; its last list box holds the contents, and the document's
    // first material is picked by its id key.
    var contents = HeadlessEtoPlatform.ShownDialog.Children.OfType<ListBox>().Last();
    contents.SelectedKey = doc.RenderMaterials.First().Id.ToString();
    Callback<ListControl.ICallback>(contents).OnSelectedIndexChanged(contents, EventArgs.Empty);
    // The override material is stored as its id text.
    Assert.Equal(doc.RenderMaterials.First().Id.ToString(), doc.RenderSettings.UserDictionary["bella.settings.overrideMaterial"]);
  }

  [Fact]
  public void PassesSectionShowsThePassesAndWritesOne() {
    var doc = Program.Start();
    var albedo = After<CheckBox>(Section(doc, "Passes"), "Albedo");
    Assert.False(albedo.Checked);
    Edit(albedo, true);
    // The albedo pass is stored as a boolean in the render-settings dictionary.
    Assert.Equal(true, doc.RenderSettings.UserDictionary["bella.passes.albedo"]);
  }

  [Fact]
  public void LiveLightsSectionShowsAndWritesTheLiveLights() {
    var doc = Program.Start();
    var enabled = After<CheckBox>(Section(doc, "Live Lights"), "Enabled");
    Assert.False(enabled.Checked);
    Edit(enabled, true);
    // Enabling stores the live lights as text that contains "liveLights".
    Assert.Contains("liveLights", doc.RenderSettings.UserDictionary["bella.settings.liveLights"] as string);

    // a group added and its multiplier set reach the exported settings
    var section = Section(doc, "Live Lights");
    var add = section.Children.OfType<Button>().Single(b => b.Text == "Add Group");
    // The click callback adds a group, and the first Multiplier stepper after the label is then
    // edited.
    Callback<Button.ICallback>(add).OnClick(add, EventArgs.Empty);
    Edit(After<NumericStepper>(section, "Multiplier"), 2.5);
    var dir = Path.Combine(Path.GetTempPath(), "bella_ll_" + Guid.NewGuid().ToString("N"));
    // Exported as in the command tests, so the group's multiplier can be checked in the saved
    // settings.
    Assert.True(RhinoApp.RunScript($"BellaExport dir={dir} name=ll ext=.bsa startGUI=No Enter", true));
    var scene = new bella.Scene();
    scene.loadDefs();
    Assert.True(scene.read(Path.Combine(dir, "ll.bsa")));
    // The new group is the first in the groups list, and its multiplier is 2.5.
    Assert.Equal(2.5, scene.settings()["liveLights"].asNode()["groups"][0]["multiplier"].asReal());
  }
}
}
