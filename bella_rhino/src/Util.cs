using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace bella_rhino
{
    static partial class util
    {
        public static Guid PlugInId => new Guid("813DE3FB-18EB-405F-BFCD-B0B4D3DA91FB");

        public static bool OnWindows()
        {
#if( MAC )
            return false;
#else
            return true;
#endif
        }
        public static bool OnMacOS()
        {
#if( MAC )
            return true;
#else
            return false;
#endif
        }
        public static bool NeedBgrSvgs()
        {
#if( MAC )
            return false;
#else
            return false;
#endif
        }

        /// <returns>An enumerable that is guaranteed not be the doc's editable copy and thus is safe to iterate over while modifying RhinoObjects.</returns>
        internal static IEnumerable<RhinoObject> ObjectList(this RhinoDoc doc)
        {
            if (doc == null)
                return new List<RhinoObject>();

            return RhinoApp.Version.Major >= 8 ?
                doc.Objects.ToList() : // creates copy.
                doc.Objects; // Tables are not editable in Rhino 7 and below and can safely be enumerated.
        }
    }
}
