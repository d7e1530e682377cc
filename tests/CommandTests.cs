/*
 * Runs plug-in commands through RhinoApp.RunScript in a document from Program.Start, then checks
 * their console output, the document's contents and UI state. Run swaps Console.Out for a
 * StringWriter during each script so the command's text can be matched. Some tests feed one
 * command's result into the next: the exported scene file goes to BellaCreateReference, and the
 * block it makes is then changed by BellaInstanceProperties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace tests {

// The info, box, reference, display-mode, toolbar and panel commands, each run from the start
// with its macro as in the README.
public class CommandTests {
  static string Run(string macro) {
    var old = Console.Out;
    var text = new StringWriter();
    Console.SetOut(text);
    // The finally restores the old writer; without it a throwing script would leave all later
    // output going into this discarded StringWriter.
    try { RhinoApp.RunScript(macro, true); } finally { Console.SetOut(old); }
    return text.ToString();
  }

  /// <summary>
  /// Files that the commands load are looked up beside the plug-in assembly, so expected paths are
  /// built from its location.
  /// </summary>
  static string PlugInDir => Path.GetDirectoryName(typeof(bella_rhino.PlugIn).Assembly.Location);

  [Fact]
  public void VersionLogsTheApiVersionOrShowsTheVersionDialog() {
    Program.Start();
    Assert.Contains("Bella: " + bella.bella.apiVersionString(), Run("BellaVersion No Enter"));

    var dialogs = new List<Eto.Forms.Dialog>();
    // WidgetCreated sees each Eto widget as it is made, so the dialog the command shows can be
    // captured with no reference from the command itself.
    EventHandler<Eto.WidgetCreatedEventArgs> created = (s, e) => { if (e.Instance is Eto.Forms.Dialog d) dialogs.Add(d); };
    Eto.Platform.Instance.WidgetCreated += created;
    try { Assert.Contains("BellaVersion: Success", Run("BellaVersion Yes Enter")); }
    finally { Eto.Platform.Instance.WidgetCreated -= created; }
    // The Yes form must make exactly one dialog; the No form only logs the version line.
    var dialog = Assert.Single(dialogs);
    Assert.Equal("Bella", dialog.Title);
    // the dialog's labels are the plug-in's own (drawn) label class: their text read by name
    var labels = dialog.Children.Select(c => c.GetType().GetProperty("Text")?.GetValue(c) as string).Where(t => t != null).ToList();
    Assert.Contains(labels, t => t.StartsWith("Bella for Rhino"));
    Assert.Contains(labels, t => t.Contains("Status:") && t.Contains("unlicensed"));
  }

  [Fact]
  public void LicenseInfoPrintsTheEngineLicenceUnlicensed() {
    Program.Start();
    var text = Run("BellaLicenseInfo Enter");
    Assert.Matches(@"Type:\s+none", text);
    Assert.Matches(@"Status:\s+unlicensed", text);
    // With no licence, no owner line is printed.
    Assert.DoesNotContain("Owner:", text);
    Assert.False(bella.Engine.isLicensed());
  }

  [Fact]
  public void StatsCountTheNodesInputsAndOutputsAsNodesAreMade() {
    var doc = Program.Start();
    // Collecting and finalizing first lets scenes left by earlier tests go before anything is
    // counted.
    GC.Collect();
    GC.WaitForPendingFinalizers();
    // Parses the four totals from the BellaStats output in the order printed; index 1 is nodes and
    // index 2 is inputs.
    ulong[] Counts() => Regex.Matches(Run("BellaStats Enter"), @"(Scenes|Nodes|Inputs|Outputs):\s+(\d+)").Cast<Match>().Select(m => ulong.Parse(m.Groups[2].Value)).ToArray();
    // Scenes of earlier tests may be collected meanwhile, which changes the totals: measure again then.
    ulong[] before = null, after = null;
    bella.Node light = null;
    // a scene of its own: the document's scene is mirrored by the change queue of the compute endpoint's
    // renderer (made anew for each active document), which adds nodes on its own thread
    var scene = new bella.Scene();
    scene.loadDefs();
    // Retries up to three times until the node total has risen by exactly one; on the first pass
    // after is null, so the body always runs at least once.
    for (int attempt = 0; attempt < 3 && (after == null || after[1] != before[1] + 1); attempt++) {
      before = Counts();
      light = scene.createNode("pointLight");
      after = Counts();
    }
    Assert.Equal(4, after.Length);
    Assert.Equal(before[1] + 1, after[1]);
    // Inputs must grow by at least the light's own input count, which must be above zero.
    Assert.True(after[2] >= before[2] + light.inputCount() && light.inputCount() > 0);
    Assert.True(after[1] < after[2]);
    // KeepAlive keeps the scene, and with it the light, from being collected before the counts are
    // taken.
    GC.KeepAlive(scene);
  }

  [Fact]
  public void CreateReferenceMakesAPointCloudBlockAndInstancePropertiesRebuildsIt() {
    var doc = Program.Start();
    var dir = Path.Combine(Path.GetTempPath(), "bella_ref_" + Guid.NewGuid().ToString("N"));
    var file = Path.Combine(dir, "scene.bsa");
    Assert.Contains("BellaExport: Success", Run($"BellaExport dir={dir} name=scene ext=.bsa startGUI=No Enter"));
    Assert.Contains("BellaCreateReference: Success", Run($"BellaCreateReference referencePath={file} Enter"));
    // The reference becomes a block definition that stores the path and point count in its user
    // dictionary and holds a point cloud as its first object, with one instance placed.
    var def = doc.InstanceDefinitions.Single();
    Assert.Equal(file, def.UserDictionary["bella.reference.path"]);
    var cloud = Assert.IsType<PointCloud>(def.Object(0).Geometry);
    Assert.Equal(cloud.Count, def.UserDictionary["bella.reference.numPoints"]);
    Assert.True(cloud.Count > 3);
    var instance = Assert.Single(doc.Objects.OfType<InstanceObject>());
    Assert.Equal(def, instance.InstanceDefinition);

    doc.Objects.UnselectAll();
    doc.Objects.Select(instance.Id);
    // MaxPoints=3 rebuilds the definition's cloud with exactly three points and stores the limit
    // in the dictionary.
    Assert.Contains("BellaInstanceProperties: Success", Run("BellaInstanceProperties MaxPoints=3 Enter"));
    Assert.Equal(3, def.UserDictionary["bella.reference.maxPoints"]);
    Assert.Equal(3, Assert.IsType<PointCloud>(def.Object(0).Geometry).Count);

    // A file that does not exist fails without adding a definition.
    Assert.Contains("BellaCreateReference: Failure", Run("BellaCreateReference referencePath=/tmp/no_such_file.bsa Enter"));
    Assert.Single(doc.InstanceDefinitions);
    // a path given, then Escape: nothing is placed
    Assert.Contains("BellaCreateReference: Cancel", Run($"BellaCreateReference referencePath={file} Escape"));
    Assert.Single(doc.Objects.OfType<InstanceObject>());
    Directory.Delete(dir, true);
  }

  [Fact]
  public void LoadDisplayModeImportsTheIniBesideThePlugIn() {
    Program.Start();
    var text = Run("BellaLoadDisplayMode ForceUpdate=Yes Enter");
    Assert.Contains("successfully loaded Bella display mode", text);
    // The logged path shows the ini was taken from beside the plug-in assembly.
    Assert.Contains(Path.Combine(PlugInDir, "bella_rhino.ini"), text);
    Assert.NotNull(Rhino.Display.DisplayModeDescription.GetDisplayMode(bella_rhino.RealtimeDisplayModeClassInfo.ID));
  }

  [Fact]
  public void UpdateToolbarOpensTheRuiBesideThePlugIn() {
    Program.Start();
    var rui = Path.Combine(PlugInDir, "bella_rhino.rui");
    // Every open toolbar file is closed first, so the rui found afterwards must have been opened
    // by this command.
    foreach (var f in RhinoApp.ToolbarFiles) f.Close(false);
    // The output is passed as the assert message, so a failure shows what the command printed.
    var t = Run("BellaUpdateToolbar Yes Enter"); Assert.True(t.Contains("BellaUpdateToolbar: Success"), t);
    Assert.Equal("bella_rhino", RhinoApp.ToolbarFiles.FindByPath(rui).Name);
  }

  [Fact]
  public void NodesPanelOpensTheRegisteredPanel() {
    Program.Start();
    // The panel is registered under its class GUID, which is the key for both caption and
    // visibility.
    var id = typeof(bella_rhino.NodesPanel).GUID;
    Assert.Equal("Bella Nodes", Rhino.UI.Panels.PanelCaption(id));
    Assert.Contains("BellaNodesPanel: Success", Run("BellaNodesPanel Enter"));
    Assert.True(Rhino.UI.Panels.IsPanelVisible(id));
  }
}
}
