/*
 * Prompts for output options for one render and then runs Rhino's Render command. A scene built
 * from the document supplies the current beauty pass extension and depth, their allowed values,
 * and the default output directory and name. The user edits these, plus per-pass enable, extension
 * and depth choices, in a loop that Enter ends. The choices are handed to
 * ModalRenderPipeline.SetOptions before the render script runs, so the pipeline can use them
 * during that render.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.UI;
using Rhino.Commands;
using Rhino.Input.Custom;
using fs = bella.fs;
using bella;
namespace bella_rhino.Commands
{
    [Guid("A2D3C662-844E-41DE-A6D6-378080D38B54")]
    [CommandStyle(Style.ScriptRunner)]
    public class BellaRender : BellaCommand
    {
        /// <summary>
        /// Command used to render the current scene.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            GetOption go = new GetOption();
            go.SetCommandPrompt("Render Options");
            go.ClearCommandOptions();
            go.ClearDefault();
            go.AcceptNothing(true);

            // The scene is used here only to read current values and enum lists.
            var scene = util.CreateScene(doc);
            var settings = scene.settings();
            var beauty = scene.beautyPass();

            var current_ext = beauty["outputExt"].asString();
            var output_ext = beauty["outputExt"].enumItems().Select(x => x.strValue()).ToList<string>();
            // Depth enum values become labels such as 16bpc, the same form built for the current
            // depth below, so IndexOf can match them.
            var output_depth = beauty["outputDepth"].enumItems().Select(x => x.intValue().ToString() + "bpc").ToList<string>();
            var selected_depth = $"{beauty["outputDepth"].asUInt()}bpc";

            var output_exts = output_ext;
            // The current extension is expected to appear in the enum list. Its index is used both
            // as the list default and to read the value back.
            var current_ext_index = output_exts.IndexOf(current_ext);
            var current_ext_value = output_exts[current_ext_index];

            var location = scene.location();
            var file = scene.outputName(false);
            var dir = fs.Path.dir(location, false);

            var output_depths = output_depth;
            var current_depth_index = output_depths.IndexOf(selected_depth.ToString());
            var current_depth_value = output_depths[current_depth_index];

            // Each pass can be auto, enabled or disabled, and index 0 (auto) is the PassInfo
            // default.
            var options = new List<string>() { "auto", "enabled", "disabled" };
            bool write = false;
            var write_option = new OptionToggle(write, "No", "Yes");

            List<PassInfo> passes = new List<PassInfo>();
            // Auto is put first so index 0 matches the PassInfo defaults. Union also drops
            // duplicates from the list.
            var op_p_exts = new List<string>() { "auto" }.Union(output_exts).ToList();
            var op_p_depths = new List<string>() { "auto" }.Union(output_depths).ToList();
            foreach (var passName in BellaPassesSection.PassNames)
            {
                passes.Add(new PassInfo { name = passName });
            }

            while (true)
            {
                // Options are rebuilt on every pass so list options show their latest choice and
                // each pass gets fresh option indices.
                go.ClearCommandOptions();
                // iFile is the option labelled dir and edits dir; iDir is labelled name and edits
                // file.
                var iFile = go.AddOption("dir", dir);
                var iDir = go.AddOption("name", file);
                var iExt = go.AddOptionList("ext", output_exts, current_ext_index);
                var iDepth = go.AddOptionList("depth", output_depths, current_depth_index);
                var iRead = go.AddOptionToggle("writeToDisk", ref write_option);

                foreach(var pass in passes)
                {
                    pass.iEnabled = go.AddOptionList($"{pass.name}Pass", options, pass.enabledIndex);
                    pass.iExt = go.AddOptionList($"{pass.name}Ext", op_p_exts, pass.extIndex);
                    pass.iDepth = go.AddOptionList($"{pass.name}Depth", op_p_depths, pass.depthIndex);
                }

                go.Get();
                if (go.CommandResult() != Result.Success)
                    return go.CommandResult();

                var opt = go.Option();

                // Enter with no option ends the loop; a cancel was already returned above.
                if (opt == null)
                {
                    break;
                }
                else if (opt.Index == iFile)
                {
                    // The ?? keeps the previous value when StringOptionValue is null.
                    dir = opt.StringOptionValue ?? dir;
                }
                else if (opt.Index == iDir)
                {
                    file = opt.StringOptionValue ?? file;
                }
                else if (opt.Index == iExt)
                {
                    current_ext_index = go.Option().CurrentListOptionIndex;
                    current_ext_value = output_exts[current_ext_index];
                }
                else if (opt.Index == iDepth)
                {
                    current_depth_index = go.Option().CurrentListOptionIndex;
                    current_depth_value = output_depths[current_depth_index];
                }
                else if (opt.Index == iRead)
                {
                    // The toggle has already flipped its own value, which is copied into write.
                    write = write_option.CurrentValue;
                    continue;
                }
                else
                {
                    // Any other option is matched against every pass's three option indices.
                    foreach(var pass in passes)
                    {
                        if (opt.Index == pass.iExt)
                        {
                            pass.extIndex = go.Option().CurrentListOptionIndex;
                            pass.ext = op_p_exts[pass.extIndex];
                        }
                        else if (opt.Index == pass.iDepth)
                        {
                            pass.depthIndex = go.Option().CurrentListOptionIndex;
                            pass.depth = op_p_depths[pass.depthIndex];
                        }
                        else if (opt.Index == pass.iEnabled)
                        {
                            pass.enabledIndex = go.Option().CurrentListOptionIndex;
                            pass.enabled = options[pass.enabledIndex];
                        }
                    }
                }
            }
            // Keys are the pass name plus Pass; for example, a pass named foo gives fooPass.
            Dictionary<string, string> exts = new Dictionary<string, string>() { };
            Dictionary<string, string> depths = new Dictionary<string, string>() { };
            Dictionary<string, string> enables = new Dictionary<string, string>() { };

            foreach(var pass in passes)
            {
                exts[pass.name + "Pass"] = pass.ext;
                depths[pass.name + "Pass"] = pass.depth;
                enables[pass.name + "Pass"] = pass.enabled;
            }
            ModalRenderPipeline.SetOptions(dir, file, current_ext_value, current_depth_value, enables, exts, depths, write);
            // In the macro, ! cancels any running command, _NoEcho suppresses echo, and -_Render
            // runs the scripted Render command after the options above were set.
            var result = RhinoApp.RunScript("!_NoEcho -_Render", true);

            // RunScript returns false when the script fails or is cancelled.
            if (!result) { RhinoApp.WriteLine("Render failed or was cancelled."); return Result.Failure; }
            return Result.Success;
        }

        /// <summary>
        /// Per-pass state for one run: the chosen values, their list indices, and the option
        /// indices from the latest prompt.
        /// </summary>
        class PassInfo
        {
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
    }
}
