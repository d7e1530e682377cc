/*
 * Lets the user toggle the opaque clip-plane setting on the current selection. The toggle starts
 * from the value stored on the first selected object. A single pick of the option writes the new
 * value to every selected object, refreshes each object's viewport and marks the document
 * modified.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using static bella_rhino.util;

namespace bella_rhino {
  [Guid("23595ABE-7999-4D35-949C-328E595A3AB4"), CommandStyle(Style.ScriptRunner)]
  public class BellaClipPlaneProperties : BellaCommand {
    static BellaClipPlaneProperties _instance;
    public BellaClipPlaneProperties() => _instance = this;
    public static BellaClipPlaneProperties Instance => _instance;

    protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
      var objs = doc.Objects.GetSelectedObjects(true, false).ToList();
      // With nothing selected, the command ends without showing a prompt.
      if (objs?.Count == 0)
        return Result.Nothing;

      var go = new GetOption();
      go.SetCommandPrompt(EnglishName.ToTitleCase());
      go.ClearCommandOptions();
      go.ClearDefault();
      go.AcceptNothing(true);

      var obj = objs.FirstOrDefault();

      // The first object's stored value, defaulting to false, seeds the toggle for the whole
      // selection.
      var opaque = UI.GetValue(obj, "bella.clipPlane.opaque", false);

      string opaqueOptionName = "opaque";
      var opaqueOption = new OptionToggle(opaque, "No", "Yes");
      var opaqueOptionIndex = go.AddOptionToggle(opaqueOptionName, ref opaqueOption);

      var valuesChanged = false;

      // Only one Get is made, so the command ends after a single option pick.
      go.Get();

      if (go.CommandResult() != Result.Success)
        return go.CommandResult();

      var getOption = go.Option();
      // Pressing Enter without picking the option ends as Cancel and writes nothing.
      if (getOption == null)
        return Result.Cancel;

      if (getOption.Index == opaqueOptionIndex) {
        valuesChanged = true;
      }

      var anyChanged = valuesChanged;
      if (anyChanged) {
        foreach (var obj2 in objs) {
          if (valuesChanged)
            UI.OnApplyChangeToModel(obj2, "bella.clipPlane.opaque", opaqueOption.CurrentValue, false);
          util.UpdateViewport(obj2);
          doc.Modified = true;
        }
      }
      return Result.Success;
    }

  }
}
