/*
 * Collects output settings and then starts Rhino's Render command. A scene built from the document
 * supplies the current output directory, name, extension and bit depth. A prompt loop lets the
 * user edit these, a write-to-disk toggle, and each pass's enabled, extension and depth choice.
 * Enter ends the loop, and the choices go to ModalRenderPipeline.SetOptions before _Render is run.
 */
using bella_rhino;
using Rhino;
using Rhino.Commands;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace bella_rhino {
  [Guid("A2D3C662-844E-41DE-A6D6-378080D38B54"), CommandStyle(Style.ScriptRunner)]
  public class BellaRender : BellaCommand {
    /// <summary>
    /// The string fields hold a pass's chosen values and the *Index fields their list positions.
    /// The i* fields hold the option indices Rhino assigned in the current prompt round.
    /// </summary>
    private class PassInfo {
      public string name;
      public string ext = "auto";
      public string depth = "auto";
      public string enabled = "auto";
      public int extIndex = 0;
      public int depthIndex = 0;
      public int enabledIndex = 0;
      public int iExt = -1;
      public int iDepth = -1;
      public int iEnabled = -1;
    }

    /// <summary>
    /// Enter, or any result other than a typed string, returns current unchanged.
    /// </summary>
    private static string PromptString(string prompt, string current) {
      var gs = new GetString();
      gs.SetCommandPrompt(prompt);
      gs.SetDefaultString(current);
      gs.AcceptNothing(true);
      if (gs.Get() == Rhino.Input.GetResult.String)
        return gs.StringResult();
      return current;
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
      GetOption go = new GetOption();
      go.SetCommandPrompt("Render Options");
      go.ClearCommandOptions();
      go.ClearDefault();
      go.AcceptNothing(true);

      var scene = util.CreateScene(doc);
      var settings = scene.settings();
      var beautyPass = scene.beautyPass();

      string ext = beautyPass["outputExt"].asString();
      List<string> extvalues = beautyPass["outputExt"].enumItems().Select(x => x.strValue()).ToList();
      // Depths are shown with a "bpc" suffix, so an outputDepth of 16 appears as "16bpc". The
      // current depth below is formatted the same way so IndexOf can match it.
      List<string> depthvalues = beautyPass["outputDepth"].enumItems().Select(x => x.intValue().ToString() + "bpc").ToList();
      string depth = beautyPass["outputDepth"].asUInt().ToString() + "bpc";

      var extValuesList = extvalues;
      int extIndex = extValuesList.IndexOf(ext);
      string selectedExt = extValuesList[extIndex];

      string location = scene.location();
      string name = scene.outputName(false);
      string dir = bella.fs.Path.dir(location, false);

      var depthValuesList = depthvalues;
      int depthIndex = depthValuesList.IndexOf(depth.ToString());
      string selectedDepth = depthValuesList[depthIndex];

      List<string> passopts = new List<string>() { "auto", "enabled", "disabled" };

      bool writeToDisk = false;
      OptionToggle writeToDiskOption = new OptionToggle(writeToDisk, "No", "Yes");

      List<PassInfo> passesList = new List<PassInfo>();

      // Per-pass lists put "auto" first, and Union drops duplicates so "auto" appears once. The
      // global ext and depth lists have no "auto", so their indices refer to different lists.
      var exts = new List<string>() { "auto" }.Union(extValuesList).ToList();
      var depths = new List<string>() { "auto" }.Union(depthValuesList).ToList();

      foreach (var passName in BellaPassesSection.PassNames) {
        var passObj = new PassInfo() {
          name = passName
        };
        passesList.Add(passObj);
      }

      int dirOption, nameOption, extOption, depthOption, writeToDiskIndex;

      // Every round re-adds all options, because the indices Rhino returns only match the options
      // added in that round. The loop exits only on Enter or a non-success result.
      while (true) {
        go.ClearCommandOptions();

        dirOption = go.AddOption("dir", dir);
        nameOption = go.AddOption("name", name);

        extOption = go.AddOptionList("ext", extValuesList, extIndex);
        depthOption = go.AddOptionList("depth", depthValuesList, depthIndex);
        writeToDiskIndex = go.AddOptionToggle("writeToDisk", ref writeToDiskOption);

        foreach (var passInfo in passesList) {
          // For a pass named X, the options are XPass, XExt and XDepth.
          passInfo.iEnabled = go.AddOptionList(passInfo.name + "Pass", passopts, passInfo.enabledIndex);
          passInfo.iExt = go.AddOptionList(passInfo.name + "Ext", exts, passInfo.extIndex);
          passInfo.iDepth = go.AddOptionList(passInfo.name + "Depth", depths, passInfo.depthIndex);
        }

        go.Get();

        if (go.CommandResult() != Result.Success)
          return go.CommandResult();

        var getOption = go.Option();
        // Enter with no option picked ends editing and goes on to render.
        if (getOption == null)
          break;

        if (getOption.Index == dirOption) {
          dir = PromptString("Output directory", dir);
          continue;
        } else if (getOption.Index == nameOption) {
          name = PromptString("Output name", name);
          continue;
        } else if (getOption.Index == extOption) {
          // Storing the index makes the next round show the pick, and the value is kept for
          // SetOptions.
          extIndex = go.Option().CurrentListOptionIndex;
          selectedExt = extValuesList[extIndex];
          continue;
        } else if (getOption.Index == depthOption) {
          depthIndex = go.Option().CurrentListOptionIndex;
          selectedDepth = depthValuesList[depthIndex];
          continue;
        } else if (getOption.Index == writeToDiskIndex) {
          writeToDisk = writeToDiskOption.CurrentValue;
          continue;
        } else {
          // Any other index is matched against each pass's three option indices from this round.
          foreach (var passInfo in passesList) {
            if (getOption.Index == passInfo.iExt) {
              passInfo.extIndex = go.Option().CurrentListOptionIndex;
              passInfo.ext = exts[passInfo.extIndex];
            } else if (getOption.Index == passInfo.iDepth) {
              passInfo.depthIndex = go.Option().CurrentListOptionIndex;
              passInfo.depth = depths[passInfo.depthIndex];
            } else if (getOption.Index == passInfo.iEnabled) {
              passInfo.enabledIndex = go.Option().CurrentListOptionIndex;
              passInfo.enabled = passopts[passInfo.enabledIndex];
            }
          }
        }
      }

      // Pass X is stored under "XPass" in all three maps.
      var passExts = new Dictionary<string, string>();
      var passDepths = new Dictionary<string, string>();
      var passEnabled = new Dictionary<string, string>();

      foreach (var passInfo in passesList) {
        passExts[passInfo.name + "Pass"] = passInfo.ext;
        passDepths[passInfo.name + "Pass"] = passInfo.depth;
        passEnabled[passInfo.name + "Pass"] = passInfo.enabled;
      }

      ModalRenderPipeline.SetOptions(dir, name, selectedExt, selectedDepth, passEnabled, passExts, passDepths, writeToDisk);

      // If the script returns false, this is reported and the command returns Cancel.
      var rendered = RhinoApp.RunScript("_NoEcho _Render", true);

      if (!rendered) {
        RhinoApp.WriteLine("Render failed or was cancelled.");
        return Result.Cancel;
      }

      return Result.Success;
    }
  }
}
