/*
 * Three diagnostic commands that print read-only information from the bella library: its API
 * version, its license details and counts of its scene objects. Each one derives from
 * BellaCommand, ignores the document and run mode it is given, and always returns Success.
 */
using System;
using System.Windows.Forms;

using bella;

using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.UI;

namespace bella_rhino
{
    /// <summary>
    /// The fixed Guid gives Rhino a stable identity for this command, so it must stay unique and
    /// unchanged.
    /// </summary>
    [System.Runtime.InteropServices.Guid("DAB19AE6-5565-47F1-820F-FE6169585DFA")]
    public class BellaVersion : BellaCommand
    {
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The version goes through Log, while the other two commands write straight to
            // RhinoApp.
            Log.WriteLine(bella.bella.apiVersionString());

            return Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("1EFAEDC8-6418-40A1-B1A7-E81A21F3C7C3")]
    public class BellaLicenseInfo : BellaCommand
    {
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The license data comes from a static call on Engine, so no engine instance or
            // document is needed.
            LicenseInfo info = Engine.licenseInfo();

            RhinoApp.WriteLine(
                        "Owner:   " + info.owner +
                "\nType:    " + info.typeToString() +
                "\nSeats:   " + info.seats.ToString() +
                "\nNodes:   " + info.nodes.ToString() +
                "\nExpires: " + info.expiresToString() +
                "\nPath:    " + info.path +
                "\nStatus:  " + info.status);
            return Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("75275F59-1260-4B2A-8C26-F8D7E5E18605")]
    public class BellaStats : BellaCommand
    {
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Each count comes from a static call on its bella type, so the totals do not depend
            // on doc.
            RhinoApp.WriteLine("Scenes:  " + Scene.instanceCount().ToString() +
                            "\nNodes:   " + Node.instanceCount().ToString() +
                            "\nInputs:  " + Input.instanceCount().ToString() +
                            "\nOutputs: " + Output.instanceCount().ToString());

            return Result.Success;
        }
    }
}
