/*
 * Lets the user set whether the selected objects' clip planes are opaque, using a Yes/No
 * command-line toggle. The starting value is read from the first selected object only. The prompt
 * repeats until the user presses Enter. If the toggle was clicked at least once, its final value
 * is written to every selected object through UI.OnApplyChangeToModel, and each object's viewport
 * is refreshed.
 */
using System.Linq;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.Input.Custom;

using bella;

using static bella_rhino.util;
using bella_rhino;

namespace bella_rhino.Commands
{
    [Guid("23595ABE-7999-4D35-949C-328E595A3AB4")]
    [CommandStyle(Style.ScriptRunner)]
    public class BellaClipPlaneProperties : BellaCommand
    {
        /// <summary>
        /// Set by the constructor, so Instance returns the most recently constructed command, or
        /// null before any is constructed.
        /// </summary>
        static BellaClipPlaneProperties _instance;
        public BellaClipPlaneProperties()
        {
            _instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static BellaClipPlaneProperties Instance
        {
            get { return _instance; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var objs = doc.Objects.GetSelectedObjects(true, false).ToList();
            // With nothing selected the command ends without prompting.
            if (objs?.Count == 0) return Result.Nothing;
            var obj = objs.FirstOrDefault();

            // Other selected objects may hold a different value, but they all receive the toggle's
            // value if it is changed.
            var opaque = UI.GetValue<bool>(obj, "bella.clipPlane.opaque", false);
            
            string sOpaque = "opaque";
            var optionOpaque = new OptionToggle(opaque, "No", "Yes");

            bool changed = false;

            GetOption go = new GetOption();
            go.SetCommandPrompt(EnglishName.ToTitleCase());
            go.ClearCommandOptions();
            go.ClearDefault();
            // Accepting nothing lets Enter return Success with no option, which the loop treats as
            // the end of input.
            go.AcceptNothing(true);

            while (true)
            {
                // Options are re-added on each pass so the prompt shows the toggle's current
                // state.
                go.ClearCommandOptions();
                var iOpaque = go.AddOptionToggle(sOpaque, ref optionOpaque);

                go.Get();
                if (go.CommandResult() != Result.Success)
                    return go.CommandResult();

                var opt = go.Option();

                if (opt == null)
                {
                    break;
                }
                else if (opt.Index == iOpaque)
                {
                    // The toggle flips its own CurrentValue when clicked, so this only records
                    // that it was touched. Clicking it twice still counts as a change and writes
                    // the current value.
                    changed = true;
                    continue;
                }

                continue;
            }

            if (changed == true)
            {
                foreach(var model in objs)
                {
                    if (changed) UI.OnApplyChangeToModel<bool>(model, "bella.clipPlane.opaque", optionOpaque.CurrentValue, false);

                    util.UpdateViewport(model);
                    doc.Modified = true;
                }
            }

            return Result.Success;
        }
    }
}
