using System;
using System.Linq;
using Eto.Forms;
using Rhino;
using Rhino.UI;
using Xunit;

namespace tests {

// Jobs: the plug-in's screens (issue #16), created for the example's document as the host shows
// them, read back, and edited by driving the handlers that the platform's events would call.
public class ScreenTests {
  static bool WaitFor(Func<bool> done) {
    for (int k = 0; k < 300 && !done(); k++) System.Threading.Thread.Sleep(10);
    return done();
  }

  // the platform's side of an event: the widget's callback, as a native control would call it
  static T Callback<T>(Control c) => (T)((Eto.ICallbackSource)c).Callback;

  static MenuItem Item(MenuItemCollection items, params string[] path) {
    var item = items.First(i => i.Text == path[0]);
    return path.Length == 1 ? item : Item(((ButtonMenuItem)item).Items, path.Skip(1).ToArray());
  }

  static string Text(Control c) => c.GetType().GetProperty("Text", typeof(string))?.GetValue(c) as string;

  // the first control of type T after the (plug-in drawn) label with this text
  static T After<T>(Container root, string label) where T : Control =>
    root.Children.SkipWhile(c => Text(c) != label).OfType<T>().First();

  static bella_rhino.NodesPanel OpenNodesPanelWithNewUber(RhinoDoc doc) {
    Assert.True(Panels.OpenPanel(bella_rhino.NodesPanel.PanelId));
    var panel = Panels.GetPanel<bella_rhino.NodesPanel>(doc);
    var create = panel.Children.OfType<Button>().First();
    Callback<Control.ICallback>(create).OnMouseDown(create, new MouseEventArgs(MouseButtons.Primary, Keys.None, default(Eto.Drawing.PointF)));
    Item(HeadlessEtoPlatform.ShownMenu.Items, "Material", "Uber").PerformClick();
    var list = panel.Children.OfType<ListBox>().Single();
    Assert.True(WaitFor(() => list.DataStore.Cast<object>().Select(x => x.ToString()).Contains("uber")));
    list.SelectedIndex = 0;
    Callback<ListControl.ICallback>(list).OnSelectedIndexChanged(list, EventArgs.Empty);
    return panel;
  }

  [Fact]
  public void NodesPanelCreatesAMaterialNodeAndAssignsItToTheSelectedObjects() {
    var doc = Program.Start();
    var panel = OpenNodesPanelWithNewUber(doc);
    var node = bella_rhino.PlugIn.GetScene(doc).findNode("uber");
    Assert.Equal("uber", node.type());

    var list = panel.Children.OfType<ListBox>().Single();
    Item(list.ContextMenu.Items, "Assign to objects").PerformClick();
    var rm = doc.RenderMaterials.OfType<bella_rhino.BellaRefMaterial>().Single();
    Assert.Equal("ref [uber]", rm.Name);
    Assert.True(rm.Fields.TryGetValue("node", out string id) && id == node.id());
    Assert.All(doc.Objects.Where(o => o.ObjectType == Rhino.DocObjects.ObjectType.Mesh), o => Assert.Same(rm, o.RenderMaterial));

    // the filter typed is applied and kept in the preferences
    var filter = panel.Children.OfType<TextBox>().First();
    filter.Text = "light";
    Callback<TextControl.ICallback>(filter).OnTextChanged(filter, EventArgs.Empty);
    Assert.Empty(list.DataStore);
    var plugIn = Rhino.PlugIns.PlugIn.LoadedPlugIns.Single(p => p is bella_rhino.PlugIn);
    Assert.Contains("set filter \"light\"", plugIn.Settings.GetString("NodesPanelPrefs", ""));
    filter.Text = "";
    Callback<TextControl.ICallback>(filter).OnTextChanged(filter, EventArgs.Empty);
  }

  [Fact]
  public void NodeEditorShowsTheNodeAndAnEditReachesItsInput() {
    var doc = Program.Start();
    var panel = OpenNodesPanelWithNewUber(doc);
    var node = bella_rhino.PlugIn.GetScene(doc).findNode("uber");
    var metallic = After<NumericStepper>(panel, "Metallic");
    Assert.Equal(0, metallic.Value);
    metallic.Value = 0.75;
    Callback<Control.ICallback>(metallic).OnLostFocus(metallic, EventArgs.Empty);
    Assert.Equal(0.75, node["base"]["metallic"].asReal());
  }
}
}
