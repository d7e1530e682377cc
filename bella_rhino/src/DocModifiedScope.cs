using bella;
using Rhino;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.Render;
using System;
using System.Drawing;
using System.Windows.Forms;
using Rhino.Render.ChangeQueue;
using Rhino.Commands;
using Rhino.Render.Fields;

namespace bella_rhino
{
    using Color = System.Drawing.Color;

    /// <summary>
    /// Scope guard that restores RhinoDoc.Modified to false when disposed
    /// if the document was not modified when the scope was entered.
    /// </summary>
    internal class DocModifiedScope : IDisposable
    {
        public RhinoDoc Doc { get; set; }
        public bool Modified { get; set; }

        /// <summary>
        /// State is captured once here. With no doc and no active document, Doc is null and
        /// Modified is false, so Dispose changes nothing.
        /// </summary>
        public DocModifiedScope(RhinoDoc doc = null)
        {
            Doc = doc ?? RhinoDoc.ActiveDoc;
            Modified = Doc?.Modified ?? false;
        }

        /// <summary>
        /// Dispose only ever clears the flag; a document that was already modified on entry stays
        /// modified.
        /// </summary>
        public void Dispose()
        {
            // If the doc wasn't dirty when we entered and something in the scope
            // dirtied it (e.g. a render/layer color setting committed via an
            // EndChange call not wrapped in EnableRedraw), silently restore its
            // prior state rather than prompting the user to save on exit.
            if (!Modified && Doc != null)
                Doc.Modified = false;
        }
    }
}
