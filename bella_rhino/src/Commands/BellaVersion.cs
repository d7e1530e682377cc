/*
 * Asks whether to show a dialog. Yes opens the version dialog, while No or a cancelled prompt
 * writes the Bella API version string to the log.
 */
namespace bella_rhino.Commands
{
    using Rhino;
    using Rhino.Commands;
    using Rhino.Input;
    using System.Runtime.InteropServices;

    [Guid("DAB19AE6-5565-47F1-820F-FE6169585DFA")]
    public class BellaVersion : BellaCommand
    {
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var result = false;
            if (RhinoGet.GetBool("ShowDialog", true, "No", "Yes", ref result) == Result.Success && result)
            {
                UI.ShowVersionDialog();
            }
            else
            {
                Log.WriteLine(bella.bella.apiVersionString());
            }
            return Result.Success;
        }
    }
}
