/*
 * Two Rhino object-properties pages, one for instance references and one for clip planes, show
 * controls built from a JSON node definition parsed into a static Scene that every instance of the
 * page shares. Rhino calls ShouldDisplay to decide whether a page appears, then UpdatePage to load
 * values from the current selection into the controls. Changes go back through ApplyChangeToModel,
 * which builds and runs a scripted Rhino command rather than editing the objects itself. The
 * _updating flag blocks that command path while UpdatePage is refreshing controls, and while a
 * change is already being applied.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using Eto.Forms;
using Rhino.Runtime;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Collections;
using Rhino.UI;
using bella;

namespace bella_rhino
{
    /// <summary>
    /// Properties page for selections that include instance references; its values are read from
    /// the user dictionary of the first distinct instance definition in the selection.
    /// </summary>
    internal class InstancePropsPage : ObjectPropertiesPage, IObjPropsPage, IDisposable
    {
        /// <summary>
        /// Static, so every page instance shares one Scene and the two template nodes below; their
        /// inputs act as descriptors for the controls.
        /// </summary>
        private static Scene _scene = new Scene();
        private static Node _reference, _renderFlags;

        /// <summary>
        /// The abstract "node" type supplies the common name and library fields. The "reference"
        /// inputs declare ranges that the static Def/Min/Max properties below repeat, so the two
        /// must be changed together.
        /// </summary>
        private const string defs =
        @"
        {
            ""node"": {
                ""abstract"": true,
                ""inputs"": { ""name"": { ""type"": ""string"" },
                              ""_libID"": { ""type"": ""string"" },
                              ""_libPrefix"": { ""type"": ""string"" } }
            },
            ""reference"": {
                ""inputs"": {
                    ""path"": {
                        ""type"": ""string"",
                        ""value"":  """",
                        ""label"": { ""en"": ""Reference Path"" },
                        ""help"": { ""en"": ""The path to a supported file to reference."" }
                    },
                    ""detail"": {
                        ""type"": ""real"",
                        ""value"": 1.0,
                        ""min"": 0.0,
                        ""max"": 1.0,
                        ""smin"": 0.0,
                        ""smax"": 1.0,
                        ""step"": 0.01,
                        ""prec"": 2,
                        ""rt"": false,
                        ""help"": { ""en"": ""The percentage of points to use."" }
                    },
                    ""maxPoints"": {
                        ""type"": ""int"",
                        ""value"": 10000,
                        ""min"": -1,
                        ""max"": 1000000000,
                        ""smin"": -1,
                        ""smax"": 100000,
                        ""step"": 1000,
                        ""rt"": false,
                        ""label"": { ""en"": ""Max. Points"" },
                        ""help"": { ""en"": ""The maximum number of points to use. Set -1 for unlimited."" }
                    }
                }
            },
            ""renderFlags"": {
                ""inputs"": {
                    ""visibleToCamera"": {
                        ""type"": ""bool"",
                        ""value"": true,
                        ""label"": {
                            ""en"": ""Visible to Camera"",
                            ""es"": ""Mostrar a Camara""
                        },
                        ""help"": { ""en"": ""When disabled, objects will not be visible to the camera."" }
                    },
                    ""visibleInReflection"": {
                        ""type"": ""bool"",
                        ""value"": true,
                        ""label"": {
                            ""en"": ""Visible in Refl."",
                            ""es"": ""Visible en Refl.""
                        },
                        ""help"": { ""en"": ""When disabled, objects will not be visible in reflections."" }
                    },
                    ""visibleInRefraction"": {
                        ""type"": ""bool"",
                        ""value"": true,
                        ""label"": {
                            ""en"": ""Visible in Refr."",
                            ""es"": ""Visible en Refr.""
                        },
                        ""help"": { ""en"": ""When disabled, objects will not be visible in refractions."" }
                    },
                    ""visibleToIndirect"": {
                        ""type"": ""bool"",
                        ""value"": true,
                        ""label"": {
                            ""en"": ""Visible to Indir."",
                            ""es"": ""Visible en Indi.""
                        },
                        ""help"": { ""en"": ""When disabled, objects will not be visible to indirect light rays."" }
                    },
                    ""castShadows"": {
                        ""type"": ""bool"",
                        ""value"": true,
                        ""label"": {
                            ""en"": ""Cast Shadows"",
                            ""es"": ""Generar Sombras""
                        },
                        ""help"": { ""en"": ""When disabled, objects will not cast shadows."" }
                    },
                    ""captureShadows"": {
                        ""type"": ""bool"",
                        ""value"": false,
                        ""label"": {
                            ""en"": ""Capture Shadows"",
                            ""es"": ""Capturar Sombras""
                        },
                        ""help"": { ""en"": ""When Enabled, object will be use only for capturing shadows in the shadow pass, will be ignored in rest of passes."" }
                    },
                    ""boolean"": {
                        ""type"": ""string"",
                        ""value"": ""off"",
                        ""enum"": {  ""values"": [ ""off"", ""cut"", ""subtract"", ""remove"" ] }
                    }
                }
            }
        }";

        /// <summary>
        /// Order matters: events and undo are turned off before anything is parsed, and parseDefs
        /// must run before rhCreateNode because the "renderFlags" and "reference" types exist only
        /// once the JSON above has been parsed.
        /// </summary>
        static InstancePropsPage()
        {
            _scene.disableEvents();
            _scene.disableUndo();
            _scene.parseDefs(defs);
            _renderFlags = _scene?.rhCreateNode("renderFlags", "", "");
            _reference = _scene?.rhCreateNode("reference", "", "");
        }

        /// <summary>
        /// The section is built at construction so PageControl already has a control when Rhino
        /// first asks for it.
        /// </summary>
        public InstancePropsPage()
        {
            RemakeSection(false);
        }

        /// <summary>
        /// The finalizer path only marks the page disposed; the managed references are cleared only
        /// through an explicit Dispose.
        /// </summary>
        ~InstancePropsPage() { Dispose(false); }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Setting PageDisposing on the section before dropping the reference lets the section see
        /// that its page is going away.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
                if (disposing)
                {
                    _objects = null;
                    _irefs = null;
                    _idefs = null;
                    _section.PageDisposing = true;
                    _section = null;
                }
            }
        }

        public override string EnglishPageTitle  { get { return "Bella"; } }
        public override string LocalPageTitle    { get { return "Bella"; } }

        /// <summary>
        /// After disposal no icon is produced and null is returned.
        /// </summary>
        public override Icon  PageIcon(Size sizeInPixels) { 
            if (_disposed)
                return null;
            return Images.BellaPageIcon(sizeInPixels); 
        }
        public override object PageControl       { get { return _section; } }
        public override bool SupportsSubObjects  { get { return false;    } }
        public override bool AllObjectsMustBeSupported { get { return true;     } }
        public override PropertyPageType PageType      { get { return PropertyPageType.Advanced; } }

        /// <summary>
        /// An empty selection hides the page; otherwise it shows when the selection includes
        /// instance references, and AllObjectsMustBeSupported above asks Rhino to require every
        /// selected object to be supported.
        /// </summary>
        public override bool ShouldDisplay(ObjectPropertiesPageEventArgs e)
        {
            if (e.ObjectCount == 0)
                return false;
            return e.IncludesObjectsType(ObjectType.InstanceReference);
        }

        /// <summary>
        /// These mirror the "detail" input's default, min and max in defs (1.0 within 0.0 to 1.0).
        /// </summary>
        public static double DefDetail { get { return 1.0; } }
        public static double MinDetail { get { return 0.0; } }
        public static double MaxDetail { get { return 1.0; } }

        /// <summary>
        /// These mirror "maxPoints" in defs, where -1 means unlimited according to its help text,
        /// so the range runs from -1 to 1000000000.
        /// </summary>
        public static int DefMaxPoints { get { return 10000; } }
        public static int MinMaxPoints { get { return -1; } }
        public static int MaxMaxPoints { get { return 1000000000; } }

        /// <summary>
        /// The argument is ignored and a fresh section is always built. Of the three reference
        /// inputs, only the path control is given an explicit callback, which sends its string
        /// value to ApplyChangeToModel.
        /// </summary>
        public void RemakeSection(bool sectionBeingDisposed)
        {
            if (sectionBeingDisposed)
            { }

            _section = new ObjPropsSection(this, "Instance", ui => {
                ui.Padding = new Eto.Drawing.Padding(0,0,4,0);
                ui.AddHeader("Reference");
                ui.AddInputUI(_reference["path"], new Action<UI.AttrUI>(attrUI => { ApplyChangeToModel(attrUI.Input, attrUI.Input?.asString()); }));
                ui.AddInputUI(_reference["detail"]);
                ui.AddInputUI(_reference["maxPoints"]);
             });
        }

        /// <summary>
        /// Always the active document, not the document carried by the event arguments.
        /// </summary>
        private Rhino.RhinoDoc _doc { get { return Rhino.RhinoDoc.ActiveDoc; } }

        private ObjPropsSection _section = null;
        private bool _disposed = false;
        private List<RhinoObject> _objects = null;
        private List<InstanceObject> _irefs = null;
        private List<InstanceDefinition> _idefs = null;
        /// <summary>
        /// Set around UpdatePage and ApplyChangeToModel so that control refreshes are not echoed
        /// back as commands.
        /// </summary>
        private bool _updating = false;

        /// <summary>
        /// If _objects is null, the Count comparison is false and execution continues; hasRefs is
        /// then false whenever _idefs is null or empty, which hides the Reference header.
        /// </summary>
        private void EnableControls()
        {
            if (_disposed || _objects?.Count == 0 || _section == null)
                return;
            var hasRefs = _idefs?.Count > 0;
            _section.ShowHeader("Reference",         hasRefs);
        }

        /// <summary>
        /// The selection is narrowed to instance objects and then to their distinct definitions.
        /// For example, three instances of block A and one of block B give four entries in _irefs
        /// and two in _idefs.
        /// </summary>
        public override void UpdatePage(ObjectPropertiesPageEventArgs e)
        {
            if (_disposed)
                return;

            using (new DocModifiedScope(e.Document))
            {
                _objects = e.Objects.ToList() ?? new List<RhinoObject>();
                _irefs   = _objects.Where(x => x is InstanceObject).Select(x => x as InstanceObject).Cast<InstanceObject>().ToList();
                _idefs   = _irefs.Select(x => x.InstanceDefinition).Distinct().ToList();

                _updating = true;

                _section?.SuspendLayout();

                // Only controls whose input belongs to the _reference node are refreshed, and all
                // of them read from _idefs[0]. With mixed blocks, the first definition in
                // selection order therefore supplies the values shown.
                if (_idefs?.Count > 0)
                {
                    foreach (var o in _section.AttrUIs)
                        if (o.Value.Input.node() == _reference)
                            UI.OnDataChanged(_idefs[0].UserDictionary, o.Value);
                }

                EnableControls();

                _section?.ResumeLayout();

                _updating = false;
            }
        }

        /// <summary>
        /// Returns without acting when the page is disposed, nothing is selected, there is no
        /// active document, or an update is in progress. The last case keeps UpdatePage's own
        /// control changes from turning into commands.
        /// </summary>
        public void ApplyChangeToModel(Input input, object value, bool commit = true)
        {
            if (_disposed || _objects == null || _objects.Count == 0 || _doc == null)
                return;

            if (_updating)
                return;

            _updating = true;

            _section?.SuspendLayout();

            // Inputs of the reference node go to the instance command and any other input goes to
            // the object command. The path input is renamed _referencePath, while others take
            // their input name, so "detail" becomes "_detail".
            var cmd = _reference.inputs().contains(input) ? "_BellaInstanceProperties" : "_BellaObjectProperties";
            var param = input == _reference["path"] ? "_referencePath" : "_" + input.name();
            var val = util.GetCommandStringValue(value);
            // In Rhino macro syntax, "!" cancels any running command, "-" runs the command-line
            // form without a dialog, _NoEcho suppresses echo, and _Enter ends the option prompt.
            // The value is formatted by util.GetCommandStringValue.
            Rhino.RhinoApp.RunScript("!_NoEcho -" + cmd + " " + param + " " + val + " _Enter", false);

            EnableControls();

            _section?.ResumeLayout();

            _updating = false;
        }
    }

    /// <summary>
    /// Properties page for clip planes with a single Bella attribute. Its values are stored as
    /// strings on the first selected object rather than on a definition.
    /// </summary>
    internal class ClipPlanePropsPage : ObjectPropertiesPage, IObjPropsPage, IDisposable
    {
        /// <summary>
        /// Shared Scene that holds only the clipPlane template node, whose "opaque" input drives
        /// the page's one control.
        /// </summary>
        private static Scene _scene = new Scene();
        private static Node _clipPlane;

        private const string defs =
        @"
        {
            ""node"": {
                ""abstract"": true,
                ""inputs"": { ""name"": { ""type"": ""string"" },
                              ""_libID"": { ""type"": ""string"" },
                              ""_libPrefix"": { ""type"": ""string"" } }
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

        /// <summary>
        /// Same order as the instance page: events and undo are off before parsing, and the
        /// clipPlane type must be parsed before its node can be created.
        /// </summary>
        static ClipPlanePropsPage()
        {
            _scene.disableEvents();
            _scene.disableUndo();
            _scene.parseDefs(defs);
            _clipPlane = _scene?.rhCreateNode("clipPlane", "", "");
        }

        public ClipPlanePropsPage()
        {
            RemakeSection(false);
        }

        ~ClipPlanePropsPage() { Dispose(false); }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only an explicit Dispose clears the selection and detaches the section; the finalizer
        /// just sets _disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
                if (disposing)
                {
                    _objects = null;
                    _section.PageDisposing = true;
                    _section = null;
                }
            }
        }

        public override string EnglishPageTitle  { get { return "Bella"; } }
        public override string LocalPageTitle    { get { return "Bella"; } }

        public override Icon  PageIcon(Size sizeInPixels) { 
            if (_disposed)
                return null;
            return Images.BellaPageIcon(sizeInPixels); 
        }
        public override object PageControl       { get { return _section; } }
        public override bool SupportsSubObjects  { get { return false;    } }
        public override bool AllObjectsMustBeSupported { get { return true;     } }
        public override PropertyPageType PageType      { get { return PropertyPageType.Advanced; } }

        /// <summary>
        /// Hidden for an empty selection; otherwise shown when clip planes are included.
        /// </summary>
        public override bool ShouldDisplay(ObjectPropertiesPageEventArgs e)
        {
            if (e.ObjectCount == 0)
                return false;
            return e.IncludesObjectsType(ObjectType.ClipPlane);
        }

        /// <summary>
        /// Builds one "Attributes" header with the opaque toggle; no explicit change callback is
        /// passed here.
        /// </summary>
        public void RemakeSection(bool sectionBeingDisposed)
        {
            if (sectionBeingDisposed)
            { }

            _section = new ObjPropsSection(this, "Clip Plane", ui => {
                ui.Padding = new Eto.Drawing.Padding(0,0,4,0);
                ui.AddHeader("Attributes");
                ui.AddInputUI(_clipPlane["opaque"]);
             });
        }

        private Rhino.RhinoDoc _doc { get { return Rhino.RhinoDoc.ActiveDoc; } }
        private ObjPropsSection _section = null;
        private bool _disposed = false;
        private RhinoObject[] _objects = null;
        private bool _updating = false;

        private void EnableControls()
        {
            if (_disposed || _objects?.Length == 0 || _section == null)
                return;
        }

        /// <summary>
        /// Unlike the instance page, the array from the event is kept as is, and every control is
        /// refreshed from string storage on _objects[0], so with several clip planes selected the
        /// first one's values are shown.
        /// </summary>
        public override void UpdatePage(ObjectPropertiesPageEventArgs e)
        {
            if (_disposed)
                return;

            using (new DocModifiedScope(e.Document))
            {
                _objects = e.Objects;

                _updating = true;

                _section?.SuspendLayout();

                if (_objects?.Length > 0)
                {
                    foreach (var o in _section.AttrUIs)
                        UI.OnDataChanged(new UI.RhinoObjectStringStorage(_objects[0]), o.Value);
                }

                EnableControls();

                _section?.ResumeLayout();

                _updating = false;
            }
        }

        /// <summary>
        /// The same guards as the instance page apply. Every input goes to
        /// _BellaClipPlaneProperties as "_" plus its name, so toggling "opaque" runs the command
        /// with the _opaque option followed by the formatted value.
        /// </summary>
        public void ApplyChangeToModel(Input input, object value, bool commit = true)
        {
            if (_disposed || _objects == null || _objects.Length == 0 || _doc == null)
                return;

            if (_updating)
                return;

            _updating = true;

            _section?.SuspendLayout();

            var param = "_" + input.name();
            var val = util.GetCommandStringValue(value);
            Rhino.RhinoApp.RunScript("!_NoEcho -_BellaClipPlaneProperties " + param + " " + val + " _Enter", false);

            EnableControls();

            _section?.ResumeLayout();

            _updating = false;
        }
    }
}
