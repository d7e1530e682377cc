/*
 * Shows Rhino's content chooser through the richer ShowContentChooser overload when reflection
 * finds it. That overload takes categories and types and returns several instance ids. When it is
 * absent, the code falls back to the older overload and returns its single id as a one-element
 * array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Rhino;
using Rhino.Render;

namespace bella_rhino
{
	static class V7Interop
	{

		public static Rhino.Render.Utilities.ShowContentChooserResults ShowContentChooser(RhinoDoc doc,
			Guid defaultType,
			Guid defaultInstanceId,
			RenderContentKind kinds,
			Rhino.Render.RenderContent.ShowContentChooserFlags flags,
			string presetCategory,
			IEnumerable<string> categories,
			IEnumerable<Guid> types,
			out Guid[] instanceIdsOut)
		{

			// With no default type given, the first entry of types is used, or Guid.Empty if types
			// is null or empty.
			if (defaultType == Guid.Empty)
				defaultType = types != null ? types.FirstOrDefault() : Guid.Empty;

			MethodInfo info = typeof(Rhino.Render.Utilities).GetMethod("ShowContentChooser", new Type[]
			{
				typeof(Rhino.RhinoDoc),
				typeof(Guid), typeof(Guid),
				typeof(Rhino.Render.RenderContentKind), typeof(Rhino.Render.RenderContent.ShowContentChooserFlags),
				typeof(string),
				typeof(IEnumerable<string>),
				typeof(IEnumerable<Guid>),
				typeof(Guid[]).MakeByRefType()
			});

			if (info == null)
			{
				Guid instanceId = Guid.Empty;
				// This older overload does not take presetCategory, categories or types, so they
				// are ignored here.
				var temp = Rhino.Render.Utilities.ShowContentChooser( defaultType, defaultInstanceId, kinds, ref instanceId, flags, doc);
				instanceIdsOut = new Guid[] { instanceId };
				return temp;
			}

            // The last element fills the by-ref Guid[] parameter; Invoke writes the out value back
            // into this slot of args.
            object[] args = new object[] { doc, defaultType, defaultInstanceId, kinds, flags, presetCategory, categories, types, new Guid[] { } };
			var result = info.Invoke(null, args);

			instanceIdsOut = new Guid[] { };
			// If the slot ends up null, the caller gets an empty array rather than null.
			if (args != null && args.Length > 0 && args.Last() != null)
				instanceIdsOut = (Guid[])args.Last();

			return (Rhino.Render.Utilities.ShowContentChooserResults)result;

		}
	}
}
