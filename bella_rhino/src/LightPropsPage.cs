/*
 * Provides the Rhino object-properties page for light objects, whose rows are built from inputs on
 * two template nodes in a private bella scene shared by every instance. The static constructor
 * parses node definitions into that scene and creates one "light" node and one "renderFlags" node.
 * RemakeSection lays out rows keyed by those inputs. When the selection changes, UpdatePage
 * collects the lights, UpdateUI fills the controls from the first light, and EnableControls shows,
 * hides, enables or disables rows according to the kinds of light selected. Edits go through
 * ApplyChangeToModel, which writes color, falloff and intensity onto the Rhino light geometry and
 * sends every other input to Rhino as a command script, while the _updating flag blocks re-entry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using Eto.Drawing;
using Eto.Forms;

namespace bella_rhino
{
    // https://developer.rhino3d.com/api/RhinoCommon/html/T_Rhino_UI_ObjectPropertiesPage.htm
    class LightPropsPage : Rhino.UI.ObjectPropertiesPage, IObjPropsPage, IDisposable
    {
        /// <summary>
        /// Both titles are the same fixed text, so the tab reads "Bella Light" whatever Rhino's
        /// language is.
        /// </summary>
        public override string EnglishPageTitle => "Bella Light";
        public override string LocalPageTitle => "Bella Light";
        /// <summary>
        /// Once the page is disposed this returns no icon; otherwise the pixel size Rhino asks for
        /// is passed on to Images.BellaPageIcon.
        /// </summary>
        public override System.Drawing.Icon PageIcon(System.Drawing.Size sizeInPixels) { if (_disposed) return null; return Images.BellaPageIcon(sizeInPixels); }
        /// <summary>
        /// This is the section that RemakeSection built; after Dispose(true) it is null.
        /// </summary>
        public override object PageControl => _section;
        public override bool SupportsSubObjects => false;
        public override bool AllObjectsMustBeSupported => true;
        public override PropertyPageType PageType => PropertyPageType.Object;
        public override ObjectType SupportedTypes => ObjectType.Light;
        /// <summary>
        /// The page shows whenever the selection includes a light; UpdatePage later drops any
        /// non-light objects from the selection.
        /// </summary>
        public override bool ShouldDisplay(ObjectPropertiesPageEventArgs e) { 
            return e.IncludesObjectsType(ObjectType.Light); 
        }
        
        /// <summary>
        /// Built by RemakeSection and set to null on disposal, which is why most uses go through ?.
        /// </summary>
        ObjPropsSection _section = null;
        bool _disposed = false;
        /// <summary>
        /// Lights from the latest UpdatePage, or null when nothing valid is selected; only element
        /// 0 supplies the values shown in the controls.
        /// </summary>
        List<LightObject> _lights = null;
        /// <summary>
        /// Re-entrancy guard that is true while UpdatePage writes controls or ApplyChangeToModel
        /// applies an edit; while it is set, ApplyChangeToModel returns at once, so control changes
        /// made by code are not written back to the lights.
        /// </summary>
        bool _updating = false;

        /// <summary>
        /// These are static, so one scene and its two nodes serve every page instance; the nodes
        /// act as row templates and lookup keys, while the values shown come from the Rhino light
        /// objects.
        /// </summary>
        static bella.Scene _scene;
        static bella.Node _light;
        static bella.Node _renderFlags;

        /// <summary>
        /// Runs once, before first use of the class. Events and undo are switched off on this scene
        /// before the definitions are parsed.
        /// </summary>
        static LightPropsPage()
        {
            _scene = new bella.Scene();
            _scene.disableEvents();
            _scene.disableUndo();
            // The order of the enum values matters: UpdateUI and EnableControls pick dropdown
            // entries by index, so falloff is quadratic 0, linear 1, constant 2, and shape index 2
            // is "polygon".
            _scene.parseDefs(@"
        {
            ""node"": {
                ""abstract"": true,
                ""inputs"": { ""name"": { ""type"": ""string"" },
                            ""_libID"": { ""type"": ""string"" },
                            ""_libPrefix"": { ""type"": ""string"" } }
            },
            ""light"": {
                ""inputs"": {
                    ""color"": {
                        ""type"": ""rgba"",
                        ""value"": {
                            ""r"": 1,
                            ""g"": 1,
                            ""b"": 1
                        },
                        ""help"": { ""en"": ""Color of the emitter. This just controls the underlying Rhino light's color, since that is inaccessible with Bella as current renderer."" }
                    },
                    ""intensity"": {
                        ""type"": ""real"",
                        ""value"": 1,
                        ""min"": 0,
                        ""max"": 1e9,
                        ""smax"": 10,
                        ""prec"": 5,
                        ""step"": 0.1,
                        ""help"": { ""en"": ""This just controls the underlying Rhino light's intensity, since that is inaccessible with Bella as current renderer."" }
                    },
                    ""multiplier"": {
                        ""type"": ""real"",
                        ""value"": 1,
                        ""min"": 0,
                        ""max"": 1e9,
                        ""smax"": 10,
                        ""prec"": 5,
                        ""step"": 0.1,
                        ""rt"": false,
                        ""help"": { ""en"": ""A value by which the intensity is scaled. This is mainly provided to allow scaling Bella light intensity such that host light intensity may be used to control both Bella, and other renderers you may be using."" }
                    },
                    ""falloff"": {
                        ""type"": ""string"",
                        ""value"": ""quadratic"",
                        ""enum"": { ""values"": [ ""quadratic"", ""linear"", ""constant"" ] },
                        ""help"": { ""en"": ""Falloff of the emitter. Quadratic mode matches the natural light behavior."" }
                    },
                    ""size"": {
                        ""type"": ""real"",
                        ""value"": 1,
                        ""units"": ""°"",
                        ""min"": 0.0,
                        ""max"": 120,
                        ""smax"": 10,
                        ""prec"": 4,
                        ""step"": 1,
                        ""rt"": false,
                        ""help"": { ""en"": ""Controls the visible size of the light with the angular size (diameter), generating harder or softer shadows. Sun is about 0.533°"" }
                    },
                    ""shape"": {
                        ""type"": ""string"",
                        ""value"": ""rectangle"",
                        ""enum"": { ""values"": [ ""rectangle"", ""disk"", ""polygon"" ] },
                        ""help"": { ""en"": ""Shape of the emitter: rectangular, or disk or polygon where radius is the smaller of sizeX or sizeY."" }
                    },
                    ""sides"": {
                        ""type"": ""uint"",
                        ""value"": 4,
                        ""min"": 2,
                        ""max"": 10000,
                        ""smin"": 2,
                        ""smax"": 12,
                        ""rt"": false,
                        ""help"": { ""en"": ""Number of sides in the regular polygon. Below 3 will show as disk."" }
                    },
                    ""radius"": {
                        ""type"": ""real"",
                        ""value"": 0,
                        ""min"": 0,
                        ""max"": 1e6,
                        ""smin"": 0,
                        ""smax"": 10,
                        ""prec"": 3,
                        ""step"": 0.1,
                        ""rt"": false,
                        ""help"": { ""en"": ""Controls the radius of light to allow harder or softer shadows."" }
                    },
                    ""output"": {
                        ""type"": ""string"",
                        ""value"": ""absolute"",
                        ""enum"": { ""values"": [ ""absolute"", ""scaleByArea"" ] },
                        ""help"": { ""en"": ""Scale by Area produces constant output energy per surface unit area. Absolute distributed total energy over all light area."" }
                    },
                    ""iesPath"": {
                        ""type"": ""string"",
                        ""value"": """",
                        ""label"": { ""en"": ""IES Path"" },
                        ""help"": { ""en"": ""Specifies to use an IES/LDT file for this light."" }
                    }
                }
            },
            ""renderFlags"": {
                ""inputs"": {
                    ""visibleToCamera"": {
                        ""type"": ""bool"",
                        ""value"": true,
                        ""label"": {
                            ""en"": ""Visible to Cam."",
                            ""es"": ""Mostrar a Cam.""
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
                    }
                }
            },
            ""iesLight"": {
                ""inputs"": {
                    ""multiplier"": {
                        ""type"": ""real"",
                        ""value"": 1,
                        ""min"": 0,
                        ""max"": 1e9,
                        ""smin"": 0,
                        ""smax"": 2,
                        ""prec"": 3,
                        ""step"": 0.1,
                        ""rt"": false,
                        ""help"": { ""en"": ""Alter the energy indicated by the IES/LDT data."" }
                    },
                    ""rotationX"": {
                        ""type"": ""real"",
                        ""min"": -360,
                        ""max"": 360,
                        ""smin"": -180,
                        ""smax"": 180,
                        ""prec"": 2,
                        ""step"": 1,
                        ""rt"": false,
                        ""units"": ""°""
                    },
                    ""rotationY"": {
                        ""type"": ""real"",
                        ""min"": -360,
                        ""max"": 360,
                        ""smin"": -180,
                        ""smax"": 180,
                        ""prec"": 2,
                        ""step"": 1,
                        ""rt"": false,
                        ""units"": ""°""
                    },
                    ""rotationZ"": {
                        ""type"": ""real"",
                        ""min"": -360,
                        ""max"": 360,
                        ""smin"": -180,
                        ""smax"": 180,
                        ""prec"": 2,
                        ""step"": 1,
                        ""rt"": false,
                        ""units"": ""°""
                    }
                }
            }
        }");

            // Only "light" and "renderFlags" get nodes; their inputs are what _light["..."] and
            // _renderFlags["..."] return throughout the class.
            _light = _scene?.rhCreateNode("light");
            _renderFlags = _scene?.rhCreateNode("renderFlags");
        }

        /// <summary>
        /// The section is built right away so that PageControl has a control before Rhino first
        /// asks for it.
        /// </summary>
        public LightPropsPage() : base() { RemakeSection(true); }
        /// <summary>
        /// The finalizer path only marks the page disposed; the managed fields are left to the
        /// garbage collector.
        /// </summary>
        ~LightPropsPage() { Dispose(false); }
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        /// <summary>
        /// The _disposed flag makes repeat calls no-ops, and PageIcon, UpdatePage, EnableControls,
        /// UpdateUI and ApplyChangeToModel all check it before doing anything.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
                if (disposing)
                {
                    _lights = null;
                    // The section is told that its page is going away before the page drops its
                    // reference to it.
                    _section.PageDisposing = true;
                    _section = null;
                }
            }
        }

        /// <summary>
        /// This reads Rhino's active document on every access, which is not necessarily the
        /// e.Document that was passed to UpdatePage.
        /// </summary>
        RhinoDoc _doc => RhinoDoc.ActiveDoc;
        /// <summary>
        /// Replaces _section with a newly built section titled "Light" whose rows are added in
        /// display order; the rows are keyed by input name, which lets FindAttrUI and AttrUIs find
        /// them later.
        /// </summary>
        public void RemakeSection(bool sectionBeingDisposed)
        {
            if (sectionBeingDisposed) {   }
            _section = new ObjPropsSection(this, "Light", (ui) => {
                ui.Padding = new Padding(0, 0, 4, 0);

                // The "status" row holds an empty Label that EnableControls fills with the
                // emissive-material warning and then shows or hides.
                ui.AddControlRow("status", new UI.ControlRow("NOTE:\n", new Label()));

                ui.AddHeader("Attributes");
                ui.AddInputUI(_light["color"]);
                ui.AddInputUI(_light["intensity"]);
                ui.AddInputUI(_light["multiplier"]);
                ui.AddSeparator();
                ui.AddInputUI(_light["shape"]);
                ui.AddInputUI(_light["sides"]);
                ui.AddInputUI(_light["size"]);
                ui.AddInputUI(_light["radius"]);
                ui.AddInputUI(_light["falloff"]);
                ui.AddInputUI(_light["output"]);
                // This row has its own handler, which passes the input's string value to
                // ApplyChangeToModel; because "iesPath" is not color, falloff or intensity, the
                // edit ends up in the command-script branch.
                ui.AddInputUI(_light["iesPath"], (attrUI) => {
                    ApplyChangeToModel(attrUI.Input, attrUI.Input?.asString(), true);
                });
                ui.AddHeader("Render Flags");
                ui.AddInputUI(_renderFlags["visibleToCamera"]);
                ui.AddInputUI(_renderFlags["visibleInReflection"]);
                ui.AddInputUI(_renderFlags["visibleInRefraction"]);
                ui.AddInputUI(_renderFlags["visibleToIndirect"]);
            });
        }

        /// <summary>
        /// Works out the visibility and enabled state of each row from the kinds of light in
        /// _lights. It runs at the end of UpdatePage and after each command-script edit, and it
        /// returns early when there are no lights or no section.
        /// </summary>
        void EnableControls()
        {
            if (_disposed || (_lights?.Count ?? 0) < 1 || _section == null) return;

            var status = _section.FindControlRow("status");
            var colorUI = _section.FindAttrUI(_light["color"]);
            var intensityUI = _section.FindAttrUI(_light["intensity"]);
            var multiplierUI = _section.FindAttrUI(_light["multiplier"]);
            var falloffUI = _section.FindAttrUI(_light["falloff"]);
            var shapeUI = _section.FindAttrUI(_light["shape"]);
            var sidesUI = _section.FindAttrUI(_light["sides"]);
            var sizeUI = _section.FindAttrUI(_light["size"]);
            var radiusUI = _section.FindAttrUI(_light["radius"]);
            var outputUI = _section.FindAttrUI(_light["output"]);
            var iesPathUI = _section.FindAttrUI(_light["iesPath"]);

            // Any and All are taken over the whole selection, and a light with null geometry
            // counts as none of the kinds. For example, with one point light and one rectangular
            // light selected, anyIsPoint and anyIsRectangular are true but allAreRectangular is
            // false.
            bool anyIsPoint = _lights?.Any(x => x.LightGeometry?.IsPointLight ?? false) ?? false;
            bool anyIsSpot = _lights?.Any(x => x.LightGeometry?.IsSpotLight ?? false) ?? false;
            bool anyIsDirectional = _lights?.Any(x => x.LightGeometry?.IsDirectionalLight ?? false) ?? false;
            bool allAreDirectional = _lights?.All(x => x.LightGeometry?.IsDirectionalLight ?? false) ?? false;
            bool anyIsRectangular = _lights?.Any(x => x.LightGeometry?.IsRectangularLight ?? false) ?? false;
            bool allAreRectangular = _lights?.All(x => x.LightGeometry?.IsRectangularLight ?? false) ?? false;

            var visibleToCamUI = _section.FindAttrUI(_renderFlags["visibleToCamera"]);
            var visibleInReflUI = _section.FindAttrUI(_renderFlags["visibleInReflection"]);
            var visibleInRefrUI = _section.FindAttrUI(_renderFlags["visibleInRefraction"]);
            var visibleToIndirUI = _section.FindAttrUI(_renderFlags["visibleToIndirect"]);

            var noteLabel = status?.Ctrl as Label;
            // Collects the names of emissive materials on rectangular lights; only the count is
            // used below.
            List<string> emissives = new List<string>();
            // The emissive check runs only when PlugIn.IsCurrent is true; otherwise the list stays
            // empty and the warning is hidden.
            if (PlugIn.IsCurrent)
            {
                foreach (var i in _lights)
                {
                    // A light counts only if its style is WorldRectangular and
                    // ChangeQueue.IsEmissive accepts its render material.
                    if (i?.LightGeometry?.LightStyle == Rhino.Geometry.LightStyle.WorldRectangular && ChangeQueue.IsEmissive(i.RenderMaterial))
                        emissives.Add(i.RenderMaterial.Name);
                }
            }
            // When the count is above zero, the row shows a red note; otherwise the row is hidden
            // and its text cleared, so stale text never lingers.
            if (emissives.Count > 0)
            {
                status.Show();
                noteLabel.TextColor = System.Drawing.Color.IndianRed.ToEto();
                noteLabel.Text = "One or more of the selected lights has an emissive material assigned, so changes to the output values here may have no effect.";
            }
            else
            {
                status.Hide();
                noteLabel.Text = string.Empty;
            }

            // Handle light type
            if (!anyIsPoint && !anyIsSpot && !anyIsDirectional && !anyIsRectangular)
            {
                // Reached when no selected light is a point, spot, directional or rectangular
                // light: color, multiplier and the render flags stay visible but disabled, and
                // every other row is hidden.
                colorUI?.Disable();
                intensityUI?.Hide();
                multiplierUI?.Disable();
                falloffUI?.Hide();
                shapeUI?.Hide();
                sidesUI?.Hide();
                sizeUI?.Hide();
                radiusUI?.Hide();
                outputUI?.Hide();
                iesPathUI.Hide();
                visibleToCamUI?.Disable();
                visibleInReflUI?.Disable();
                visibleInRefrUI?.Disable();
                visibleToIndirUI?.Disable();
            }
            else
            {
                // The IES path is read only from the first light, under the key
                // "bella.light.iesPath" with an empty default; a stored path is resolved against
                // the active document before isFile tests it, and a real file hides the intensity
                // row.
                string path;
                if (UI.GetValue(_lights[0], "bella.light.iesPath", out path, string.Empty))
                    path = util.ResolvePath(path, _doc);
                bool isFile = bella.fs.isFile(path);

                colorUI?.Enable();
                // Point and Spot lights have 'intensity'
                intensityUI?.ShowOrHide(!isFile);
                // Color and multiplier are enabled for any mix of the recognized kinds.
                multiplierUI?.Enable();
                // Point, Spot and Rectangular lights have 'falloff'
                falloffUI?.ShowOrHide(!allAreDirectional);
                // The shape row appears only when every selected light is rectangular, and sides
                // also needs the shape dropdown at index 2, which is "polygon" in the enum order.
                shapeUI?.ShowOrHide(allAreRectangular);
                sidesUI?.ShowOrHide(allAreRectangular && ((DropDown)shapeUI?.Ctrl)?.SelectedIndex == 2);
                // Directional or rectangular lights have size
                sizeUI?.ShowOrHide(anyIsDirectional);
                // Point or Spot lights have 'radius'
                radiusUI?.ShowOrHide(anyIsPoint || anyIsSpot && !isFile);
                // Rectangular lights or spot lights have output mode -- no, we had to put it on point lights too.
                outputUI?.ShowOrHide(anyIsDirectional || anyIsPoint || anyIsSpot || allAreRectangular && !isFile);
                // The IES path row appears only when the selection contains at least one spot
                // light.
                iesPathUI.ShowOrHide(anyIsSpot);
                visibleToCamUI?.Enable();
                visibleInReflUI?.Enable();
                visibleInRefrUI?.Enable();
                visibleToIndirUI?.Enable();
            }
        }

        /// <summary>
        /// Copies a single light's settings into the controls. Color comes from Diffuse, falloff is
        /// mapped to a dropdown index, intensity is shown after scaling, and every other row is
        /// refreshed through UI.OnDataChanged from a string storage on the light object.
        /// </summary>
        void UpdateUI(LightObject lo, RhinoDoc doc)
        {
            if (_disposed || lo == null || lo.LightGeometry == null || doc == null)
                return;

            foreach (KeyValuePair<string, UI.AttrUI> item in _section.AttrUIs)
            {
                if (item.Key == "color")
                {
                    (item.Value.Ctrl as UI.ColorSlider).Value = lo.LightGeometry.Diffuse.ToRgba();
                }
                else if (item.Key == "falloff")
                {
                    // The mapping follows the falloff enum order; any value other than Constant or
                    // Linear selects index 0, which is "quadratic".
                    switch (lo.LightGeometry.Falloff())
                    {
                        case Extensions.FalloffType.Constant: (item.Value.Ctrl as UI.DropDown).SelectedIndex = 2; break;
                        case Extensions.FalloffType.Linear: (item.Value.Ctrl as UI.DropDown).SelectedIndex = 1; break;
                        default: (item.Value.Ctrl as UI.DropDown).SelectedIndex = 0; break;
                    }
                }
                else if (item.Key == "intensity")
                {
                    // The value shown is the stored Intensity times IntensityScale; for example, a
                    // stored 0.5 with a scale of 4 shows 2, and ApplyChangeToModel reverses this
                    // step with IntensityScaleInv.
                    var scale = lo.LightGeometry.IntensityScale(doc);
                    (item.Value.Ctrl as UI.NumericSlider).Value = lo.LightGeometry.Intensity * scale;
                }
                else
                {
                    // This branch covers multiplier, shape, sides, size, radius, output, iesPath
                    // and the render flags, which are read from the object's string storage rather
                    // than from its geometry.
                    UI.OnDataChanged(new UI.RhinoObjectStringStorage(lo), item.Value);
                }
            }
        }

        /// <summary>
        /// On disposal, with no document, or with an empty selection, the method clears _lights and
        /// returns, so later EnableControls and ApplyChangeToModel calls do nothing.
        /// </summary>
        public override void UpdatePage(ObjectPropertiesPageEventArgs e)
        {
            if (_disposed || e?.Document == null || e?.ObjectCount < 1)
            {
                _lights = null;
                return;
            }

            using (new DocModifiedScope(e.Document))
            {
                // Non-light objects are filtered out before the Cast, so the Cast only ever meets
                // LightObject instances.
                _lights = e.Objects.ToList().Where(x => { return x != null && x.ObjectType == ObjectType.Light; }).Cast<LightObject>().ToList();
                // The guard is raised before any control is written, so change events from those
                // controls are ignored by ApplyChangeToModel; suspending layout lets the rows
                // shown or hidden by EnableControls settle in one relayout.
                _updating = true;
                _section?.SuspendLayout();

                if (_lights?.Count > 0)
                    UpdateUI(_lights[0], _doc);

                EnableControls();

                _section?.ResumeLayout();
                _updating = false;
            }
        }

        /// <summary>
        /// Writes one edited input to the selected lights: color, falloff and intensity are set
        /// directly on each light's geometry and committed, and any other input becomes a Rhino
        /// command script.
        /// </summary>
        public void ApplyChangeToModel(bella.Input input, object value, bool commit = true)
        {
            if (_disposed || _lights?.Count < 1 || _doc == null)
                return;

            // An update already in progress, from either UpdatePage or an earlier edit, makes this
            // call a no-op.
            if (_updating)
                return;

            _updating = true;
            _section?.SuspendLayout();

            // The incoming Color4f is converted to a System color, each light is committed
            // separately, and the views are redrawn once after the loop.
            if (input.name() == "color")
            {
                foreach (var i in GetSelectedObjects<LightObject>())
                {
                    i.LightGeometry.Diffuse = ((Color4f)value).ToSys();
                    i.CommitChanges();
                }
                _doc.Views.Redraw();
            }
            else if (input.name() == "falloff")
            {
                // This light stuff changes the width parameter of rectangular lights, so scale
                // back things where the actual intensity is changed.
                foreach (var i in GetSelectedObjects<LightObject>())
                {
                    // Changing the falloff can change IntensityScale, so Intensity is multiplied
                    // by oldScale/newScale to keep the displayed value the same. For example, with
                    // old scale 2, new scale 4 and Intensity 10, diffScale is 0.5 and Intensity
                    // becomes 5, and the displayed value stays 20 both before and after.
                    var oldScale = i.LightGeometry.IntensityScale(_doc);
                    i.LightGeometry.SetFalloff(value as string);
                    var newScale = i.LightGeometry.IntensityScale(_doc);
                    var diffScale = oldScale / newScale;
                    i.LightGeometry.Intensity *= diffScale;
                    i.CommitChanges();
                }
                _doc.Views.Redraw();
            }
            else if (input.name() == "intensity")
            {
                // This light stuff changes the width parameter of rectangular lights, so scale
                // back things where the actual intensity is changed.
                foreach (var i in GetSelectedObjects<LightObject>())
                {
                    // The slider value is converted back to a stored Intensity with
                    // IntensityScaleInv, the counterpart of the IntensityScale multiplication in
                    // UpdateUI.
                    var scale = i.LightGeometry.IntensityScaleInv(_doc);
                    i.LightGeometry.Intensity = (double)value * scale;
                    i.CommitChanges();
                }
                _doc.Views.Redraw();
            }
            else
            {
                // we will not commit here -- the incoming commit is for (how un)do, the changes
                // will be committed as soon as UpdatePage gets called again.

                // Otherwise, just run through the commands, they're by most definition fast.
                string type = input.name().StartsWith("visible") ? "_BellaObjectProperties" : "_BellaLightProperties";
                // Inputs whose names start with "visible" go to _BellaObjectProperties and all
                // others to _BellaLightProperties. The option name is the input name with a
                // leading underscore, for example "_visibleToCamera", and
                // util.GetCommandStringValue formats the value as text.
                string adjName = "_" + input.name();
                string val;
                val = util.GetCommandStringValue(value);
                    
                // In the Rhino macro syntax used here, the leading ! cancels any running command,
                // the dash selects the command-line form so the options can be typed as text, and
                // _Enter ends the command; the script is run without echo.
                RhinoApp.RunScript($"!_NoEcho -{type} {adjName} {val} _Enter", false);

                // Most changes won't cause more to be enabled/disabled, but,
                // going from point->rectangular selections can
                EnableControls();
            }

            // Every path that got past the guard reaches this point, so layout is always resumed
            // and _updating always cleared.
            _section?.ResumeLayout();
            _updating = false;
        }
    }
}
