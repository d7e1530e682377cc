/*
 * Works in a started Rhino document: adds a clipping plane, runs BellaExport through a scripted
 * command, reads the written .bsa into a bella Scene, and inspects the plane's node and its xform.
 * The opaque setting is then changed in two ways, by the BellaClipPlaneProperties command and by
 * the checkbox on the properties page. The first change must show in the next export, and the
 * second in the object's user string.
 */
using System;
using System.IO;
using System.Linq;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace tests {

// Clipping planes: a clip plane of the document reaches the export through the change
// queue, BellaClipPlaneProperties marks it opaque, and its object properties page reads and edits it.
public class ClipPlaneTests {
  static Rhino.DocObjects.RhinoObject AddClipPlane(RhinoDoc doc) {
    // The plane sits at (1, 2, 3) with x axis (0, 1, 0) and y axis (0, 0, 1), so its normal is
    // their cross product, (1, 0, 0).
    var plane = new Plane(new Point3d(1, 2, 3), new Vector3d(0, 1, 0), new Vector3d(0, 0, 1));
    var id = doc.Objects.AddClippingPlane(plane, 5, 5, new[] { doc.Views.ActiveView.ActiveViewport.Id });
    // Everything is unselected and then only the new plane is selected, so
    // BellaClipPlaneProperties, which takes no object argument, finds just this plane.
    doc.Objects.Select(doc.Objects.Select(o => o.Id).ToList(), false);
    doc.Objects.Select(id);
    return doc.Objects.FindId(id);
  }

  static bella.Scene Export() {
    var dir = Path.Combine(Path.GetTempPath(), "bella_clip_" + Guid.NewGuid().ToString("N"));
    Assert.True(RhinoApp.RunScript($"BellaExport dir={dir} name=clip ext=.bsa startGUI=No Enter", true));
    var scene = new bella.Scene();
    scene.loadDefs();
    Assert.True(scene.read(Path.Combine(dir, "clip.bsa")));
    Directory.Delete(dir, true);
    return scene;
  }

  [Fact]
  public void ClipPlaneIsExportedAndMadeOpaque() {
    var doc = Program.Start();
    var clip = AddClipPlane(doc);
    // The node name is the object id with dashes turned into underscores, prefixed with id_.
    var name = "id_" + clip.Id.ToString().Replace('-', '_');
    using (var scene = Export()) {
      // A newly added plane exports as not opaque until the property is set.
      Assert.False(scene.findNode(name)["opaque"].asBool());
      var m = scene.findNode(name + "_xform")["steps"][0]["xform"].asMat4();
      Assert.Equal(new[] { 1.0, 2, 3, 1, 0, 0 }, new[] { m.v3.x, m.v3.y, m.v3.z, m.v2.x, m.v2.y, m.v2.z }); // origin, plane normal = x
    }
    Assert.True(RhinoApp.RunScript("BellaClipPlaneProperties opaque=Yes Enter", true));
    using (var scene = Export())
      Assert.True(scene.findNode(name)["opaque"].asBool());
  }

  [Fact]
  public void ClipPlanePageShowsOpaqueAndScriptsAnEdit() {
    var doc = Program.Start();
    var clip = AddClipPlane(doc);
    Assert.True(RhinoApp.RunScript("BellaClipPlaneProperties opaque=Yes Enter", true));
    var plugIn = (Rhino.PlugIns.RenderPlugIn)Rhino.PlugIns.PlugIn.LoadedPlugIns.Single(p => p is bella_rhino.PlugIn);
    var page = plugIn.PropertiesPages.Single(p => p.GetType().Name == "ClipPlanePropsPage");
    // ShowFor decides by the objects given: meshes are refused, while the clip plane is accepted
    // and its settings go into the page's controls.
    Assert.False(page.ShowFor(doc, doc.Objects.Where(o => o.ObjectType == Rhino.DocObjects.ObjectType.Mesh)));
    Assert.True(page.ShowFor(doc, new[] { clip }));
    var root = (Container)page.PageControl;
    // The checkbox taken is the first CheckBox after the control whose Text is "Opaque"; Text is
    // read by reflection, so any control with a string Text property can match.
    var opaque = root.Children.SkipWhile(c => c.GetType().GetProperty("Text", typeof(string))?.GetValue(c) as string != "Opaque").OfType<CheckBox>().First();
    Assert.True(opaque.Checked);
    // Setting Checked is followed by an explicit OnCheckedChanged through the control's callback,
    // and that call is what passes the change to the page.
    opaque.Checked = false;
    ((CheckBox.ICallback)((Eto.ICallbackSource)opaque).Callback).OnCheckedChanged(opaque, EventArgs.Empty);
    Assert.True(string.IsNullOrEmpty(clip.Attributes.GetUserString(".bella.clipPlane.opaque"))); // back to the default: cleared
  }
}
}
