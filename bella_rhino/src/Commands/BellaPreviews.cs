/*
 * Runs an option loop that switches material and texture previews on, off or toggled, and sets the
 * minimum preview size. All three values are the plugin's static settings. The options are rebuilt
 * each pass so their defaults reflect the current state. The loop ends on anything other than an
 * option pick, and the command then reports success. In interactive mode it logs the final values.
 */
using bella;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using static bella_rhino.PlugIn;

namespace bella_rhino.Commands
{
  [Guid("5397FD00-C06B-4763-87F0-554D2A0DD60C")]
  public class BellaPreviews : BellaCommand
  {
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      var go = new Rhino.Input.Custom.GetOption();
      go.SetCommandPrompt(EnglishName.ToTitleCase());

      while (true)
      {
        go.ClearCommandOptions();
        // The minimum size is re-read every pass, so the MinSize option always starts from the
        // stored value.
        var minSize = (int)MaterialPreviewMinSize;
        var minOpt = new Rhino.Input.Custom.OptionInteger(minSize);

        var enableValues = new List<string> { "Disabled", "Enabled", "Toggle" };
        // The list starts on Disabled (0) or Enabled (1) to mirror the current setting; Toggle (2)
        // is never preselected.
        var enableMats = go.AddOptionList("Materials", enableValues, MaterialPreviews ? 1 : 0);
        var enableTex = go.AddOptionList("Textures", enableValues, TexturePreviews ? 1 : 0);
        var enableMin = go.AddOptionInteger("MinSize", ref minOpt);
        var disableBoth = go.AddOption("DisableBoth");
        var enableBoth = go.AddOption("EnableBoth");

        var res = go.Get();
        // Enter, Escape or any non-option result ends the loop; the command still returns Success
        // below.
        if (res != Rhino.Input.GetResult.Option) break;

        var ret = go.CommandResult();
        if (ret != Result.Success) break;

        var opt = go.Option();
        if (opt == null) break;

        if (opt.Index == enableMats)
        {
          // Index 0 disables, 1 enables and 2 flips the current value, so choosing Toggle while
          // enabled leaves previews disabled.
          if (opt.CurrentListOptionIndex == 0) MaterialPreviews = false;
          else if (opt.CurrentListOptionIndex == 1) MaterialPreviews = true;
          else if (opt.CurrentListOptionIndex == 2) MaterialPreviews = !MaterialPreviews;
        }
        else if (opt.Index == enableTex)
        {
          if (opt.CurrentListOptionIndex == 0) TexturePreviews = false;
          else if (opt.CurrentListOptionIndex == 1) TexturePreviews = true;
          else if (opt.CurrentListOptionIndex == 2) TexturePreviews = !TexturePreviews;
        }
        else if (opt.Index == disableBoth)
        {
          MaterialPreviews = false;
          TexturePreviews = false;
        }
        else if (opt.Index == enableBoth)
        {
          MaterialPreviews = true;
          TexturePreviews = true;
        }
        else if (opt.Index == enableMin)
        {
          // The entered integer goes through Clamp(0, 10000000) before the cast to uint.
          MaterialPreviewMinSize = (uint)minOpt.CurrentValue.Clamp(0, 10000000);
        }
      }

      if (mode == RunMode.Interactive) bella.bella.logInfo("MaterialPreviews={0}, TexturePreviews={1}, MaterialPreviewMinSize={2}", MaterialPreviews ? "Enabled" : "Disabled", TexturePreviews ? "Enabled" : "Disabled", MaterialPreviewMinSize);
      return Result.Success;
    }
  }
}
