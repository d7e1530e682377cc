using System;
using System.Linq;
using Rhino.Commands;
using Rhino.Render;
using Xunit;

namespace tests {

// The start. The plug-in loads through the example host's path: OnLoad runs, its commands are
// registered, the node types are generated and registered as render contents, its pages are found.
public class StartTests {
  [Fact]
  public void PlugInLoadsWithCommandsContentTypesAndPages() {
    var doc = Program.Start();
    Assert.NotNull(doc);
    var plugIn = Rhino.PlugIns.PlugIn.LoadedPlugIns.Single(p => p is bella_rhino.PlugIn);
    foreach (var name in new[] { "BellaExport", "BellaRender", "BellaVersion", "BellaNodesPanel", "BellaCreateReference" })
      Assert.True(Command.IsCommand(name), name);
    Assert.Contains(RenderContent.RegisteredTypes, t => typeof(RenderMaterial).IsAssignableFrom(t) && t.Assembly != plugIn.Assembly);
    Assert.Contains(RenderContent.RegisteredTypes, t => t == typeof(bella_rhino.BellaSkyDome));
    Assert.NotEmpty(plugIn.PropertiesPages);
  }
}
}
