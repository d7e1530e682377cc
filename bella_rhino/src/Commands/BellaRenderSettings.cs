/*
 * Edits the Bella render settings kept in the user dictionary of the document's render settings,
 * from the command line. Before prompting, it writes the section's scene into the render settings.
 * Each loop rebuilds option objects for general and beauty pass settings, plus one enable toggle
 * per named pass. A chosen option reads its new value. When a value or pass toggle changed, every
 * option applies itself to the dictionary and pass keys are updated, then the settings are
 * assigned back to the document. Scripted runs stop after one option, while interactive runs loop
 * until GetCommandLineOption returns something other than Success.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.UI;
using Rhino.Commands;
using Rhino.Input.Custom;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.DocObjects;
using Rhino.Collections;

using bella;

namespace bella_rhino.Commands
{
    /// <summary>
    /// Holds one pass's label, dictionary key, enabled state, toggle and option index for a single
    /// prompt.
    /// </summary>
    class Pass
    {
        public string name = string.Empty;
        public string text = string.Empty;
        public string key = string.Empty;
        public bool enabled = false;
        public int index = -1;
        public OptionToggle toggle = null;
    }

    [Guid("59EE4EDF-5F39-45A0-B2BD-F9FC2F36D4BB")]
    [CommandStyle(Style.ScriptRunner)]
    public class BellaRenderSettings : BellaCommand
    {
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Each null check logs which object was missing and fails the command.
            if (doc == null) { bella.bella.logError("RhinoDoc is null."); return Result.Failure; }
            var renderSettings = doc?.RenderSettings; if (renderSettings == null) { bella.bella.logError("RhinoDoc.RenderSettings is null."); return Result.Failure; }
            var uDict = renderSettings?.UserDictionary; if (uDict == null) { bella.bella.logError("RhinoDoc.RenderSettings.UserDictionary is null."); return Result.Failure; }

            // Option definitions come from the section's general settings node and beauty pass
            // node.
            var _scene = BellaRenderSettingsSection.Scene;
            var prefs = BellaRenderSettingsSection.Settings;
            var uPrefs = BellaRenderSettingsSection.BeautyPass;

            BellaRenderSettingsSection.WriteScene(renderSettings, _scene);

            GetOption go = new GetOption();
            go.SetCommandPrompt(EnglishName.ToTitleCase());
            go.AcceptNothing(true);
            go.AcceptPoint(true);
            go.AcceptNumber(true, true);
            go.AcceptString(true);

            while (true)
            {
                // Options are recreated on each iteration so their shown values follow the
                // dictionary after the last apply.
                go.ClearCommandOptions();
                var options = new List<CommandHelpers.IOption>
                {
                Extensions.CreateOptionString(go, uDict, prefs["outputName"]),
                Extensions.CreateOptionList(go,   uDict, uPrefs["outputExt"]),
                Extensions.CreateOptionInt(go,    uDict, uPrefs["outputDepth"]),
                Extensions.CreateOptionList(go,   uDict, uPrefs["colorSpace"]),
                Extensions.CreateOptionList(go,   uDict, uPrefs["alpha"]),
                Extensions.CreateOptionList(go,   uDict, uPrefs["denoiseImage"]),
                Extensions.CreateOptionBool(go,   uDict, uPrefs["startRendering"]),
                Extensions.CreateOptionBool(go,   uDict, prefs["strictExport"]),
                Extensions.CreateOptionList(go,   uDict, uPrefs["solver"]),
                Extensions.CreateOptionInt(go,    uDict, uPrefs["targetLevel"]),
                Extensions.CreateOptionInt(go,    uDict, uPrefs["targetNoise"]),
                Extensions.CreateOptionReal(go,   uDict, uPrefs["timeLimit"]),
                Extensions.CreateOptionInt(go,    uDict, prefs["threads"]),
                Extensions.CreateOptionBool(go,   uDict, prefs["useGpu"]),
                Extensions.CreateOptionString(go, uDict, prefs["overrideMaterial"]),
                Extensions.CreateOptionList(go,   uDict, prefs["bevel"]),
                Extensions.CreateOptionList(go,   uDict, prefs["displacement"]),
                Extensions.CreateOptionInt(go,    uDict, prefs["subdivLevel"]),
                Extensions.CreateOptionInt(go,    uDict, prefs["iprSubdivLevel"]),
                Extensions.CreateOptionInt(go,    uDict, prefs["maxSubdivLevel"]),
                Extensions.CreateOptionReal(go,   uDict, uPrefs["allMultiplier"]),
                Extensions.CreateOptionReal(go,   uDict, uPrefs["areaMultiplier"]),
                Extensions.CreateOptionReal(go,   uDict, uPrefs["spotMultiplier"]),
                Extensions.CreateOptionReal(go,   uDict, uPrefs["pointMultiplier"]),
                Extensions.CreateOptionReal(go,   uDict, uPrefs["directionalMultiplier"]),
                };

                List<Pass> passes = new List<Pass>();
                foreach (var passName in BellaPassesSection.PassNames)
                {
                    // A pass is stored as a bool key only while enabled, so a missing key reads as
                    // disabled.
                    string k = $"bella.passes.{passName}";
                    bool b = false;
                    if (uDict.TryGetBool(k, out var _b)) b = _b;
                    Pass pass = new Pass {
                        name = passName,
                        text = $"{passName}Pass",
                        key = k,
                        enabled = b,
                        toggle = new OptionToggle(b, "disabled", "enabled")
                    };
                    // AddOptionToggle takes the toggle by ref, which is why it is kept in a field
                    // of Pass.
                    pass.index = go.AddOptionToggle(pass.text, ref pass.toggle);
                    passes.Add(pass);
                }

                var r = CommandHelpers.GetCommandLineOption(go, out var opt);
                if (r != Result.Success)
                    return r;

                bool bOpenWhere = false;
                // The chosen index is matched against the general options first, then against the
                // pass toggles.
                var option = options.FirstOrDefault(x => opt.Index == x.CmdIdx);
                if (option != null)
                {
                    option.Read();
                }
                else
                {
                    foreach (var pass in passes.Where(x => x.index == opt.Index))
                    {
                        // A clicked pass toggle always triggers the write below.
                        bOpenWhere = true;
                        pass.enabled = pass.toggle.CurrentValue;
                    }
                }
                if (bOpenWhere || options.Any(x => x.Changed))
                {
                    var uSettings = renderSettings.UserDictionary;

                    // Every option applies itself, not only the one that changed.
                    foreach(var option2 in options) option2.Apply(uSettings);

                    // Enabled passes are written as true and disabled ones are removed, keeping
                    // the rule that a missing key means disabled.
                    foreach (var pass in passes)
                        if (pass.enabled)
                            uSettings.Set(pass.key, true);
                        else if (uSettings.ContainsKey(pass.key))
                            uSettings.Remove(pass.key);

                    // The edited render settings are assigned back to the document so the
                    // dictionary changes reach it.
                    doc.RenderSettings = renderSettings;
                }

                // A scripted run handles one option and returns, while an interactive run prompts
                // again.
                if (mode == RunMode.Scripted) return Result.Success;
            }
        }
    }
}
