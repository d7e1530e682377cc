/*
 * Provides the "Bella" tab in Rhino's object properties for selections that include clip planes,
 * showing a single opaque flag. A static constructor builds a scratch scene, parses the inline
 * definitions into it and creates one "clipPlane" node whose "opaque" input backs the panel.
 * UpdatePage fills each attribute control from the first selected object. ApplyChangeToModel sends
 * edits back as a scripted Rhino command. The shared _updating flag keeps the two from triggering
 * each other.
 */
using System;
using System.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.UI;
using bella;

namespace bella_rhino
{
    public class ClipPlanePage : ObjectPropertiesPage, IObjPropsPage, IDisposable
    {
        // Creating a node initializes a node in the current scene,
        // so create a temporary one for use in populating the UI.
        // http://stackoverflow.com/questions/24078631/how-to-create-a-scene-instance-not-attached-to-the-current-scene#24098449
        static Scene _scene;
        static Node _clipPlane;

        /// <summary>
        /// Runs once, before the page is first used. Events and undo are switched off before the
        /// definitions are parsed and the node is created, so building this scratch scene goes
        /// through neither.
        /// </summary>
        static ClipPlanePage()
        {
            _scene = new Scene();
            _scene.disableEvents();
            _scene.disableUndo();
            _scene.parseDefs(defs);
            _clipPlane = _scene?.createNode("clipPlane");
        }

        /// <summary>
        /// An abstract "node" type supplies a string "name". "clipPlane" adds one bool input,
        /// "opaque", which defaults to false and is the only input given a UI row.
        /// </summary>
        const string defs =
            @"
            {
                ""node"": {
                    ""abstract"": true,
                    ""inputs"": { ""name"": { ""type"": ""string"" } }
                },
                ""clipPlane"": {
                    ""inputs"": {
                        ""opaque"": {
                            ""type"": ""bool"",
                            ""value"": false,
                            ""help"": { ""en"": ""Allow light to enter through the clip plane."" }
                        }
                    }
                }
            }";

        ObjPropsSection _section = null;
        bool _disposed = false;
        RhinoDoc _doc = null;
        RhinoObject[] _objects = null;
        bool _updating = false; // Guards against reentrancy.

        // This is the page's title
        public override string EnglishPageTitle { get { return "Bella"; } }
        // This is the page's title translated into the system's language
        public override string LocalPageTitle { get { return "Bella"; } }
        /// <summary>
        /// Scales the embedded image to the requested pixel size, then wraps the bitmap's HICON
        /// handle as the icon.
        /// </summary>
        public override Icon PageIcon(Size sizeInPixels)
        {
            var bitmap = new Bitmap(bella_rhino.Properties.Resources.b512, sizeInPixels);
            return Icon.FromHandle(bitmap.GetHicon());
        }

        // Add our nice UI panel
        public override object PageControl { get { return _section; } }
        public override bool SupportsSubObjects { get { return false; } }
        public override bool AllObjectsMustBeSupported { get { return true; } }
        public override PropertyPageType PageType { get { return PropertyPageType.Object; } }

        /// <summary>
        /// An empty selection never shows the page. Otherwise it needs at least one clip plane in
        /// the selection, and AllObjectsMustBeSupported further restricts mixed selections.
        /// </summary>
        public override bool ShouldDisplay(ObjectPropertiesPageEventArgs e)
        {
            if (0 == e.ObjectCount) return false;
            if (e.IncludesObjectsType(ObjectType.ClipPlane)) return true;
            return false;
        }

        public void RemakeSection(bool sectionBeingDisposed)
        {
            // The layout lambda adds one header and a single input row bound to the scratch node's
            // "opaque" input.
            _section = new ObjPropsSection(this, "Clip Plane", ui =>
            {
                ui.AddHeader("Attributes");
                ui.AddInputUI(_clipPlane["opaque"], null);
            });
        }

        public ClipPlanePage()
        {
            RemakeSection(false);
        }
        ~ClipPlanePage()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// _disposed is set first, so a second call does nothing, whether it comes from Dispose or
        /// the finalizer. The finalizer passes false, so it only sets the flag. The section is
        /// marked PageDisposing before its reference is dropped.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;
            _disposed = true;
            if (disposing)
            {
                // Get rid of managed resources.
                _doc = null;
                _objects = null;
                _section.PageDisposing = true;
                _section = null;
            }
        }

        private void EnableControls()
        {
            if (_disposed || 0 == _objects?.Length || null == _section) return;
        }

        public override void UpdatePage(ObjectPropertiesPageEventArgs e)
        {
            if (_disposed) return;
            using (new DocModifiedScope(e.Document))
            {
                _doc = e.Document;
                _objects = e.Objects;
                // While this is true, change callbacks raised by refreshing the controls hit the
                // guard in ApplyChangeToModel and are not sent back to the model.
                _updating = true;
                _section?.SuspendLayout();

                if (_objects?.Length > 0)
                {
                    // Values are read only from the first selected object; each stored attribute
                    // UI is refreshed from that object's string storage.
                    foreach (var tuple in _section.AttrUIs)
                        UI.OnDataChanged(new UI.RhinoObjectStringStorage(_objects[0]), tuple.Value);
                }

                EnableControls();
                _section?.ResumeLayout();
                _updating = false;
            }
        }

        public void ApplyChangeToModel(Input input, object value, bool commit = true)
        {
            if (_disposed || null == _objects || 0 == _objects.Length || null == _doc) return;
            // Blocks re-entry while an update or an earlier edit is still running.
            if (_updating) return;
            _updating = true;
            _section?.SuspendLayout();

            // The input name and value are formatted into command text. For example, opaque set to
            // true gives "!_NoEcho -_BellaClipPlaneProperties opaque True _Enter". The false
            // argument runs the script without echo.
            RhinoApp.RunScript($"!_NoEcho -_BellaClipPlaneProperties {input.name()} {value} _Enter", false);

            EnableControls();
            _section?.ResumeLayout();
            _updating = false;
        }
    }
}
