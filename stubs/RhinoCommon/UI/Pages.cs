// Stand-in for the host's object-properties pages (Rhino.UI.ObjectPropertiesPage, ObjectPropertiesPageEventArgs,
// PropertyPageType): a page says which objects it is for; the host asks it whether to show for a selection and
// updates it with that selection.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Display;
using Rhino.DocObjects;

namespace Rhino.UI
{
    public enum PropertyPageType { Material, Object, Light, Other, Advanced, View, Custom }

    public class ObjectPropertiesPageEventArgs : EventArgs
    {
        public ObjectPropertiesPageEventArgs(ObjectPropertiesPage page, RhinoDoc doc, RhinoObject[] objects, RhinoView view)
        {
            Page = page; Document = doc; Objects = objects ?? new RhinoObject[0]; View = view;
        }
        public ObjectPropertiesPage Page { get; }
        public RhinoDoc Document { get; }
        public RhinoObject[] Objects { get; }
        public int ObjectCount => Objects.Length;
        public RhinoView View { get; }
        public RhinoViewport Viewport => View?.ActiveViewport;
        public bool IncludesObjectsType(ObjectType objectTypes) => Objects.Any(o => o != null && (o.ObjectType & objectTypes) != 0);
        public bool IncludesObjectsType<T>() where T : RhinoObject => Objects.OfType<T>().Any();
    }

    public abstract class ObjectPropertiesPage
    {
        RhinoObject[] _selected = new RhinoObject[0];

        public abstract string EnglishPageTitle { get; }
        public virtual string LocalPageTitle => EnglishPageTitle;
        public virtual Icon PageIcon(Size sizeInPixels) => null;
        public abstract object PageControl { get; }
        public virtual PropertyPageType PageType => PropertyPageType.Custom;
        public virtual ObjectType SupportedTypes => ObjectType.AnyObject;
        public virtual bool SupportsSubObjects => false;
        public virtual bool AllObjectsMustBeSupported => false;
        public virtual bool ShouldDisplay(ObjectPropertiesPageEventArgs e) => true;
        public virtual void UpdatePage(ObjectPropertiesPageEventArgs e) { }

        /// <summary>The selected objects of type T that the page was last shown for.</summary>
        public T[] GetSelectedObjects<T>() where T : RhinoObject => _selected.OfType<T>().ToArray();

        /// <summary>Host side: shows the page for a selection (or a view for view pages); returns whether it is displayed.</summary>
        public bool ShowFor(RhinoDoc doc, IEnumerable<RhinoObject> selection, RhinoView view = null)
        {
            var objs = (selection ?? Enumerable.Empty<RhinoObject>()).Where(o => o != null).ToArray();
            if (PageType != PropertyPageType.View)
            {
                if (objs.Length == 0) return false;
                bool Supported(RhinoObject o) => (o.ObjectType & SupportedTypes) != 0;
                if (AllObjectsMustBeSupported ? !objs.All(Supported) : !objs.Any(Supported)) return false;
            }
            var e = new ObjectPropertiesPageEventArgs(this, doc, objs, view ?? doc?.Views?.ActiveView);
            if (!ShouldDisplay(e)) return false;
            _selected = objs;
            (PageControl as Eto.Forms.Control)?.AttachNative(); // shown in the host's properties panel (loaded once)
            UpdatePage(e);
            return true;
        }
    }
}
