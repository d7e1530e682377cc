/*
 * Defines a command that only opens the Bella render panel; it keeps a static reference to its own
 * instance.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;
using System;

namespace bella_rhino
{
    [System.Runtime.InteropServices.Guid("5D2486D2-9F64-493F-9031-1E2E03574210")]
    public class BellaPanel : BellaCommand
    {
        static BellaPanel _instance;
        public BellaPanel()
        {
            // The constructor overwrites the static field, so Instance returns the most recently
            // constructed command.
            _instance = this;
        }

        ///<summary>The only instance of the BellaPanel command.</summary>
        public static BellaPanel Instance
        {
            get { return _instance; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The panel is looked up by the GUID of the RenderPanel type.
            Rhino.UI.Panels.OpenPanel(typeof(RenderPanel).GUID);
            return Result.Success;
        }
    }
}
