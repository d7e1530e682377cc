/*
 * Adds a Bella camera page to the properties panel of views. The constructor creates a private
 * Bella scene with connected camera, sensor and thin lens nodes, and passes ViewPropsSection a
 * callback that groups chosen inputs of those nodes into controls. UpdatePage stores the viewport
 * and pushes it to every control. ApplyChangeToModel writes an edited value for that viewport and
 * requests an update.
 */
using System.Drawing;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;
using Rhino.DocObjects;
using Rhino.Runtime;
using Rhino.Commands;
using Rhino.Display;

namespace bella_rhino
{
    public class ViewPropsPage : ObjectPropertiesPage, IObjPropsPage
    {
        public override string EnglishPageTitle => "Bella";
        public override string LocalPageTitle => "Bella";
        public override Icon PageIcon(Size sizeInPixels)
        {
            // The bitmap constructor scales the resource to the requested pixel size before it is
            // turned into an icon handle.
            var bmp = new Bitmap(Properties.Resources.b512, sizeInPixels);
            return Icon.FromHandle(bmp.GetHicon());
        }

        public override bool SupportsSubObjects => false;
        public override PropertyPageType PageType => PropertyPageType.Other;

        private bella.Scene _scene;
        private bella.Node _camera;
        private bella.Node _sensor;
        private bella.Node _lens;
        private bella.Input _aperture;
        private ViewPropsSection _section = null;
        public override object PageControl => _section;

        public ViewPropsPage()
        {
            _scene = new bella.Scene();
            _scene.loadDefs();

            _camera = _scene.createNode("camera");
            _sensor = _scene.createNode("sensor");
            _lens = _scene.createNode("thinLens");
            // The aperture is an input of the lens, and is indexed further below for its shape,
            // blades and rotation.
            _aperture = _lens["aperture"];

            _camera["lens"] = _lens;
            _camera["sensor"] = _sensor;
            _scene.settings()["camera"] = _camera;

            _section = new ViewPropsSection(this, (ui) =>
            {
                ui.AddHeader("Exposure");
                ui.AddInputUI(_camera["exposureMode"]);
                ui.AddInputUI(_camera["ev"]);
                ui.AddInputUI(_camera["shutter"]);

                ui.AddHeader("Sensor");
                ui.AddInputUI(_sensor["iso"]);
                ui.AddInputUI(_sensor["sharpness"]);
                ui.AddInputUI(_sensor["pixelAspect"]);

                ui.AddHeader("Lens");
                // Only the first entry of the lens steps list gets an f-stop control.
                ui.AddInputUI(_lens["steps"][0]["fStop"]);
                ui.AddInputUI(_lens["shift"]);
                ui.AddInputUI(_lens["vignetting"]);

                ui.AddHeader("Aperture");
                ui.AddInputUI(_aperture["shape"]);
                ui.AddInputUI(_aperture["blades"]);
                ui.AddInputUI(_aperture["rotation"]);
            });
        }

        private RhinoViewport _viewPort = null;
        private bool _updating = false;

        public override void UpdatePage(ObjectPropertiesPageEventArgs e)
        {
            _viewPort = e.Viewport;
            // While this flag is set, ApplyChangeToModel still writes values but does not request
            // a viewport update. With no viewport, the controls are left as they were.
            _updating = true;
            if (_viewPort != null)
            {
                foreach (var pair in _section.Ctrls)
                    UI.OnDataChanged(_viewPort, pair.Value);
            }
            _updating = false;
            base.UpdatePage(e);
        }

        public void ApplyChangeToModel(bella.Input input, object value)
        {
            if (_viewPort != null)
            {
                UI.OnApplyChangeToModel(_viewPort, input, value);
                // With no stored viewport, the change is dropped.
                if (!_updating)
                    ChangeQueue.UpdateViewports(_viewPort.Id);
            }
        }

        public override bool ShouldDisplay(ObjectPropertiesPageEventArgs e)
        {
            // The page shows only when the event carries a view.
            var vp = e.View; 
            if (vp != null)
                return true;
            return false;
        }
    }
}
