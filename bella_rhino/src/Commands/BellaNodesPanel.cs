/*
 * Opens the Bella nodes panel, found by the GUID of the NodesPanel type, and reports success.
 */
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.UI;
using Rhino.DocObjects;
using Rhino.Input.Custom;
using Rhino.FileIO;
using bella;
using bella_rhino;
using bella_rhino.Commands;

namespace bella_rhino.Commands
{
    [Guid("5D2486D2-9F64-493F-9031-1E2E03574210")]
    public class BellaNodesPanel : BellaCommand
    {
        /// <summary>
        /// Set by the constructor, so Instance returns the most recently constructed command, or
        /// null before construction.
        /// </summary>
        static BellaNodesPanel _instance;
        public BellaNodesPanel()
        {
            _instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static BellaNodesPanel Instance
        {
            get { return _instance; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The panel is looked up by the GUID taken from the NodesPanel type.
            Panels.OpenPanel(typeof(NodesPanel).GUID);

            return Result.Success;
        }
    }
}
