// Stand-in for the host's views and viewports (Rhino.Display.RhinoView, RhinoViewport): a view with one viewport that
// keeps a camera, a size, a display mode, user strings, and the realtime display mode started in it.
using System;
using System.Collections.Specialized;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class RhinoView
    {
        /// <summary>
        /// Here a view is constructed directly and holds just the one viewport made from the given
        /// name and size. In the host, views are created through the document's view table rather
        /// than constructed.
        /// </summary>
        public RhinoView(string name, System.Drawing.Size size)
        {
            ActiveViewport = new RhinoViewport(this, name, size);
        }

        public RhinoViewport ActiveViewport { get; }
        public Guid ActiveViewportID => ActiveViewport.Id;

        /// <summary>The realtime display mode running in this view (set by RealtimeDisplayMode.StartInView).</summary>
        public Rhino.Render.RealtimeDisplayMode RealtimeDisplayMode { get; set; }
    }

    public class RhinoViewport
    {
        readonly NameValueCollection _userStrings = new NameValueCollection();

        public RhinoViewport(RhinoView parent, string name, System.Drawing.Size size)
        {
            ParentView = parent;
            Name = name;
            Size = size;
        }

        public RhinoView ParentView { get; }
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public System.Drawing.Size Size { get; set; }
        public System.Drawing.Rectangle Bounds => new System.Drawing.Rectangle(0, 0, Size.Width, Size.Height);
        public DisplayModeDescription DisplayMode { get; set; } = DisplayModeDescription.Shaded;

        // camera
        public bool IsPerspectiveProjection { get; set; } = true;
        public bool IsTwoPointPerspectiveProjection { get; set; }
        public bool IsParallelProjection => !IsPerspectiveProjection && !IsTwoPointPerspectiveProjection;
        public Point3d CameraLocation { get; set; } = new Point3d(0, -10, 0);
        public Point3d CameraTarget { get; set; } = new Point3d(0, 0, 0);
        public Vector3d CameraDirection => CameraTarget - CameraLocation;
        public Vector3d CameraUp { get; set; } = new Vector3d(0, 0, 1);
        public double Camera35mmLensLength { get; set; } = 50.0;

        // user strings
        public int UserStringCount => _userStrings.Count;
        public NameValueCollection GetUserStrings() => new NameValueCollection(_userStrings);
        public string GetUserString(string key) => _userStrings[key];
        public bool SetUserString(string key, string value)
        {
            if (string.IsNullOrEmpty(value)) _userStrings.Remove(key);
            else _userStrings[key] = value;
            return true;
        }
    }
}
