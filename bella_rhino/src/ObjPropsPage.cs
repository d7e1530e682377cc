/*
 * Shows a Bella properties page in Rhino's object properties panel for surfaces, breps, meshes,
 * extrusions and SubDs. A static Bella scene is loaded with JSON node definitions once, before the
 * first page is built, and its three template nodes ("mesh", "box", "renderFlags") supply the
 * inputs from which the page's section builds its controls. UpdatePage copies the first selected
 * object's stored values into those controls, then EnableControls shows or hides rows based on
 * whether the object is a BellaBox, its renderAs value and its normals mode. User edits come back
 * through ApplyChangeToModel, which runs a scripted command instead of writing to the object
 * itself. A shared _updating flag keeps control changes made by the page from being sent back as
 * user edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Display;

namespace bella_rhino
{

	/// <summary>
	/// Owns one ObjPropsSection as its page control and keeps the current selection. The Bella
	/// scene and its template nodes are static, so every instance of the page reads the same input
	/// definitions.
	/// </summary>
	class ObjPropsPage : Rhino.UI.ObjectPropertiesPage, IObjPropsPage, IDisposable
	{
		/// <summary>
		/// Builds the shared scene that only describes inputs. Events and undo are turned off
		/// before the definitions are parsed and the nodes are created, so that work runs with both
		/// disabled.
		/// </summary>
		static ObjPropsPage()
		{
			_scene = new bella.Scene();
			_scene.disableEvents();
			_scene.disableUndo();
			// Each input's type, default value, limits, enum values, labels and help text come
			// from this string. RemakeSection and EnableControls look inputs up by these names, so
			// renaming one here means renaming it at every indexer use below.
			_scene.parseDefs(@"
        {
            ""node"": {
                ""abstract"": true,
                ""inputs"": { ""name"": { ""type"": ""string"" },
                            ""_libID"": { ""type"": ""string"" },
                            ""_libPrefix"": { ""type"": ""string"" } }
            },

            ""box"": {
                ""inputs"": {
                    ""topFace"": {
                        ""type"": ""string"",
                        ""value"": ""on"",
                        ""enum"": { ""values"": [ ""on"", ""off"", ""roundingOnly"" ] },
                        ""help"": { ""en"": ""Render the top face, or not, or only the rounding."" }
                    }
                    //""rounding"": {
                    //    ""type"": ""string"",
                    //    ""value"": ""relative"",
                    //    ""enum"": { 
                    //        ""values"": [ ""relative"", ""absolute"" ],
                    //        ""labels"": { ""en"": [ ""Relative to box"", ""Use absolute units"" ] }
                    //    },
                    //    ""help"": { ""en"": ""Round the box by the Edge Softening value, relative to the box size, or by absolute units."" }
                    //}
                }
            },

            ""mesh"": {
                ""inputs"": {
                    ""renderAs"": {
                        ""type"": ""string"",
                        ""value"": ""mesh"",
                        ""enum"": {
                            ""values"": [
                                ""mesh"",
                                //""boxIfBoxlike"",
                                ""box"",
                                ""sphere"",
                                ""cylinder"",
                                ""plane"",
                                ""disk""
                                //""infinityCove""
                            ]
                        },
                        ""help"": { ""en"": ""Render this object as a mesh, an analytical box, sphere, plane, or disk, or as an infinity cove."" }
                    },
                    ""rounding"": {
                        ""type"": ""string"",
                        ""value"": ""relative"",
                        ""enum"": { 
                            ""values"": [ ""relative"", ""absolute"", ""useEdgeSoftening"" ],
                            ""labels"": { ""en"": [ ""Relative to box"", ""Use absolute units"", ""Use Edge Softening value"" ] }
                        },
                        ""help"": { ""en"": ""Round the box relative to the box size, by absolute units, or by the Edge Softening value."" }
                    },
                    ""radius"": {
                        ""type"": ""real"",
                        ""value"": 0.0,
                        ""min"": 0,
                        ""max"": 1e11,
                        ""smax"": 1,
                        ""step"": 0.01,
                        ""prec"": 3,
                        ""rt"": false,
                        ""help"": { ""en"": ""The rounding radius used in Absolute and Relative mode."" }
                    },
                    ""terminator"": {
                        ""type"": ""string"",
                        ""value"": ""smooth"",
                        ""enum"": { 
                            ""values"": [ ""smooth"", ""geometric"" ]
                        },
                        ""help"": { ""en"": ""Set to Geometric to force no smoothing of the terminator."" }
                    },
                    ""normals"": {
                        ""type"": ""string"",
                        ""value"": ""smooth"",
                        ""enum"": { 
                            ""values"": [ ""smooth"", ""flat"", ""recompute"" ]
                        },
                        ""help"": { ""en"": ""Set this to Flat to force flat shading, or Recompute to force recomputation of vertex normals according the the Smooth Angle attribute. When set to Smooth, and computatino is not otherwise required, the vertex normals from the mesh will be used, if they exist."" }
                    },
                    ""flipNormals"": {
                        ""type"": ""bool"",
                        ""value"": false,
                        ""help"": { ""en"": ""Flip the direction of mesh normals."" }
                    },
                    ""smoothAngle"": 
                    {
                        ""type"": ""real"",
                        ""value"": 40,
                        ""min"": 0,
                        ""max"": 180,
                        ""smin"": 0,
                        ""smax"": 90,
                        ""step"": 1,
                        ""prec"": 2,
                        ""rt"": false,
                        ""help"": { ""en"": ""The maximum angle between faces to be smoothed, when meshes are displaced, or when Normals is set to Recompute, to force comutation of smooth normals."" }
                    },
                    ""grass"": {
                        ""type"": ""string"",
                        ""help"": { ""en"": ""Set to the name of a Grass node in the Materials panel."" }
                    },
                    ""displacement"": {
                        ""type"": ""string"",
                        ""help"": { ""en"": ""Set to the name of a Displacement map in the Textures panel."" }
                    },
                    ""subdivisionLevel"": {
                        ""type"": ""int"",
                        ""value"": -1,
                        ""min"": -1,
                        ""max"": 64,
                        ""smin"": -1,
                        ""smax"": 6,
                        ""rt"": false,
                        ""label"": { ""en"": ""Level"" },
                        ""help"": { ""en"": ""Each level splits geometry once, so level 1 splits 1 quad into 4, level 2 splits those 4 into 16, and so on. The memory requirements therefore grow quickly. When set to -1 the value will be inherited or use the Subd Level value in settings."" }
                    },
                    ""subdivisionIprLevel"": {
                        ""type"": ""int"",
                        ""value"": -1,
                        ""min"": -1,
                        ""max"": 64,
                        ""smin"": -1,
                        ""smax"": 6,
                        ""rt"": false,
                        ""label"": { ""en"": ""IPR Level"" },
                        ""help"": { ""en"": ""The subdivision level used for IPR. At the default of -1 this will use the IPR Subd Level in settings. If that is also set to -1, the non-IPR Level value will be used, which itself will be taken from the non-IPR settings Subd Level if set to -1."" }
                    },
                    ""subdivisionScheme"": {
                        ""type"": ""string"",
                        ""value"": ""catmark"",
                        ""enum"": { ""values"": [ ""catmark"", ""bilinear"" /*, ""loop"" */ ] },
                        ""label"": { ""en"": ""Scheme"" },
                        ""help"": { ""en"": ""Determines whether to use Catmull-Clark or Bilinear subdivision. Catmull-Clark should be used with typical quad-based subdivision surfaces, while Bilinear is useful for subdividing to produce denser mesh geometry for displacement."" }
                    },
                    ""subdivisionVtxBoundaryInterp"": {
                        ""type"": ""string"",
                        ""value"": ""edgesAndCorners"",
                        ""enum"": { ""values"": [ ""none"", ""edgesOnly"", ""edgesAndCorners"" ] },
                        ""label"": { ""en"": ""Vertex Interp."" },
                        ""help"": { ""en"": ""The vertex interpolation to be used at boundaries, sharpening either edges, or edges and corners."" }
                    },
                    ""subdivisionFvarLinearInterp"": {
                        ""type"": ""string"",
                        ""value"": ""cornersPlus2"",
                        ""enum"": { 
                            ""values"": [ ""none"", ""cornersOnly"", ""cornersPlus1"", ""cornersPlus2"", ""boundaries"", ""all"" ],
                            ""help"": { ""en"": [
                                ""Smooth everywhere"",
                                ""Sharpen at corners"",
                                ""Sharpen at edges & corners"",
                                ""Sharpen at edges & corners, propagate corners"",
                                ""Sharpen at all boundaries (always sharp)"",
                                ""Bilinear interpolation""
                            ] }
                        },
                        ""label"": { ""en"": ""UV Interp."" },
                        ""help"": { ""en"": ""The UV interpolation to be used at boundaries. Default is smooth everywhere, with the other options meaning to smooth at corners, at edges & corners, at edges & corners with corner propagation, at all boundaries, or using bilinear interpolation."" }
                    },
                    ""subdivisionTriSubdiv"": {
                        ""type"": ""string"",
                        ""value"": ""smooth"",
                        ""enum"": { ""values"": [ ""smooth"", ""catmark"" ] },
                        ""label"": { ""en"": ""Tri Subdiv."" },
                        ""help"": { ""en"": ""The weighting to use for triangle subdivision. This is only used in the Catmark scheme."" }
                    },
                    ""subdivisionMaxMemory"": {
                        ""type"": ""uint"",
                        ""value"": 128,
                        ""min"": 0,
                        ""max"": 1048576,
                        ""smin"": 0,
                        ""smax"": 256,
                        ""prec"": 0,
                        ""step"": 1,
                        ""units"": ""MB"",
                        ""rt"": false,
                        ""label"": { ""en"": ""Max Memory"" },
                        ""help"": { ""en"": ""The maximum memory usage that will be allowed when subdividing this geometry."" }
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
        }");
			// These template nodes are indexed by input name, for example _mesh["renderAs"]. That
			// index is used both to build a control and to find that control again later through
			// FindAttrUI.
			_mesh = _scene?.rhCreateNode("mesh");
			_box = _scene?.rhCreateNode("box");
			_renderFlags = _scene?.rhCreateNode("renderFlags");
		}

		/// <summary>
		/// The section is built at once, so PageControl has a control as soon as the page exists.
		/// </summary>
		public ObjPropsPage()
		{
			RemakeSection(false);
		}

		/// <summary>
		/// The finalizer passes false, so only the _disposed flag is set. The section and object
		/// list are left alone on this path.
		/// </summary>
		~ObjPropsPage()
		{
			Dispose(false);
		}

		/// <summary>
		/// Disposes managed state now and skips the finalizer, since nothing is left for it to do.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The _disposed flag makes repeat calls no-ops. Every public entry point checks it, so a
		/// disposed page ignores updates and edits, and its icon becomes null.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (_disposed)
				return;
			_disposed = true;
			if (disposing)
			{
				_objects = null;
				// The section is told the page is going away before the reference to it is
				// dropped.
				_section.PageDisposing = true;
				_section = null;
			}
		}

		public override string EnglishPageTitle => "Bella";
		public override string LocalPageTitle => "Bella";
		/// <summary>
		/// After disposal this returns null instead of building an icon.
		/// </summary>
		public override System.Drawing.Icon PageIcon(System.Drawing.Size sizeInPixels) { return _disposed ? null : Images.BellaPageIcon(sizeInPixels); }

		/// <summary>
		/// Becomes null after Dispose(true), because _section is cleared there.
		/// </summary>
		public override object PageControl => _section;
		public override bool SupportsSubObjects => false;	// keep property window from asking for empty list of objects
		public override bool AllObjectsMustBeSupported => true;	// weird conflict w/ SupportsSubObjects above
		public override Rhino.UI.PropertyPageType PageType => Rhino.UI.PropertyPageType.Object;

		/// <summary>
		/// Shows the page when the selection includes at least one object of the combined geometry
		/// types. For example, a selection of only curves returns false. An empty selection returns
		/// false before any type is tested.
		/// </summary>
		public override bool ShouldDisplay(Rhino.UI.ObjectPropertiesPageEventArgs e)
		{
			if (e.ObjectCount == 0) return false;
			var type =
				Rhino.DocObjects.ObjectType.Surface |
				Rhino.DocObjects.ObjectType.Brep |
				Rhino.DocObjects.ObjectType.Mesh |
				Rhino.DocObjects.ObjectType.Extrusion |
				Rhino.DocObjects.ObjectType.SubD;
			if (e.IncludesObjectsType(type)) return true;
			return false;
		}

		/// <summary>
		/// Replaces _section with a new section. Its layout delegate adds headers and input rows in
		/// display order, and each row is keyed by its input, so FindAttrUI can find the row later.
		/// </summary>
		public void RemakeSection(bool sectionBeingDisposed)
		{
			if (sectionBeingDisposed) { }

			// Rows that only some objects need start hidden here: the box's topFace, rounding,
			// radius and the status row. EnableControls decides their visibility later from the
			// selected object.
			_section = new ObjPropsSection(this, "Object", delegate (ObjPropsSection ui)
			{
				ui.AddHeader("Attributes");
				ui.AddInputUI(_mesh["renderAs"]);
				ui.AddInputUI(_box["topFace"]).Hide();
				ui.AddInputUI(_mesh["rounding"]).Hide();
				ui.AddInputUI(_mesh["radius"]).Hide();
				// The status row holds an empty Eto Label. EnableControls fills in its text and
				// color, and finds the row by the key "status".
				ui.AddControlRow("status", new UI.ControlRow("Status\n", new Eto.Forms.Label()));

				ui.AddHeader("Render Flags");
				ui.AddInputUI(_renderFlags["visibleToCamera"]);
				ui.AddInputUI(_renderFlags["visibleInReflection"]);
				ui.AddInputUI(_renderFlags["visibleInRefraction"]);
				ui.AddInputUI(_renderFlags["visibleToIndirect"]);
				ui.AddInputUI(_renderFlags["captureShadows"]);
				ui.AddInputUI(_renderFlags["boolean"]);

				ui.AddHeader("Mesh");
				ui.AddInputUI(_mesh["terminator"]);
				ui.AddInputUI(_mesh["normals"]);
				ui.AddInputUI(_mesh["smoothAngle"]);
				ui.AddInputUI(_mesh["flipNormals"]);
				ui.AddSeparator();
				ui.AddInputUI(_mesh["grass"]);
				ui.AddInputUI(_mesh["displacement"]);

				ui.AddHeader("Subdivision");
				ui.AddInputUI(_mesh["subdivisionLevel"]);
				ui.AddInputUI(_mesh["subdivisionIprLevel"]);
				ui.AddSeparator();
				ui.AddInputUI(_mesh["subdivisionScheme"]);
				ui.AddInputUI(_mesh["subdivisionVtxBoundaryInterp"]);
				ui.AddInputUI(_mesh["subdivisionFvarLinearInterp"]);
				ui.AddInputUI(_mesh["subdivisionTriSubdiv"]);
				ui.AddSeparator();
				ui.AddInputUI(_mesh["subdivisionMaxMemory"]);
			});

			// The status row starts hidden. EnableControls shows it only when a non-box object is
			// rendered as a box or infinity cove.
			_section.FindControlRow("status").Hide();
		}

		/// <summary>
		/// Set in the constructor and cleared on Dispose(true). Methods guard with null checks or
		/// return early when it is missing.
		/// </summary>
		private ObjPropsSection _section = null;
		private bool _disposed = false;
		/// <summary>
		/// Holds the objects from the last UpdatePage. Only the first element is ever read, so a
		/// multi-selection shows and drives the first object's values.
		/// </summary>
		private List<Rhino.DocObjects.RhinoObject> _objects = null;
		/// <summary>
		/// This reads Rhino's active document on each access, not the document passed to
		/// UpdatePage.
		/// </summary>
		private Rhino.RhinoDoc _doc => Rhino.RhinoDoc.ActiveDoc;
		private static bella.Scene _scene;
		private static bella.Node _mesh;
		private static bella.Node _box;
		private static bella.Node _renderFlags;
		/// <summary>
		/// True while the page itself is writing to controls or running the edit command.
		/// ApplyChangeToModel returns at once while it is set.
		/// </summary>
		private bool _updating = false;

		/// <summary>
		/// Shows or hides headers and rows based on the first selected object's stored values. It
		/// returns early when the page is disposed, when the selection is empty or when no section
		/// exists.
		/// </summary>
		void EnableControls()
		{
			if (_disposed || _objects?.Count == 0 || _section == null) return;
			var obj = _objects[0];
			// A BellaBox gets the box controls (topFace, rounding, radius). It gets neither
			// renderAs nor the mesh and subdivision sections.
			var isBox = obj is BellaBox;

			// Values are read through a string storage wrapped around the object, so visibility
			// follows what is stored on the object.
			var so = new UI.RhinoObjectStringStorage(obj);
			var renderAsUI = _section.FindAttrUI(_mesh["renderAs"]);
			var topFaceUI = _section.FindAttrUI(_box["topFace"]);
			var roundingUI = _section.FindAttrUI(_mesh["rounding"]);
			var radiusUI = _section.FindAttrUI(_mesh["radius"]);
			var statusCtrlRow = _section.FindControlRow("status");
			var subdivLevelUI = _section.FindAttrUI(_mesh["subdivisionLevel"]);
			var subdivIprLevelUI = _section.FindAttrUI(_mesh["subdivisionIprLevel"]);
			var subdivSchemeUI = _section.FindAttrUI(_mesh["subdivisionScheme"]);
			var subdivInterpUI = _section.FindAttrUI(_mesh["subdivisionVtxBoundaryInterp"]);
			var primvarInterpUI = _section.FindAttrUI(_mesh["subdivisionFvarLinearInterp"]);
			var subdivTriUI = _section.FindAttrUI(_mesh["subdivisionTriSubdiv"]);
			var subdivMaxMemUI = _section.FindAttrUI(_mesh["subdivisionMaxMemory"]);
			var normalsUI = _section.FindAttrUI(_mesh["normals"]);
			var smoothAngleUI = _section.FindAttrUI(_mesh["smoothAngle"]);

			// Missing values fall back to the same defaults as the definitions above: "mesh",
			// "relative" and "smooth".
			var renderAs = UI.GetValue(so, renderAsUI) as string ?? "mesh";
			var rounding = UI.GetValue(so, roundingUI) as string ?? "relative";
			// For boxes the subdivision levels are not read and are set to 0. For other objects
			// the result is cast straight to int, so GetValue must return a boxed int there.
			var subdivLevel = isBox ? 0 : (int)UI.GetValue(so, subdivLevelUI);
			var subdivIprLevel = isBox ? 0 : (int)UI.GetValue(so, subdivIprLevelUI);
			var normals = UI.GetValue(so, normalsUI) as string ?? "smooth";

			// The comparison ignores case, so a stored "Box" also sets drawBox. The header checks
			// below use an exact comparison with "mesh" instead.
			bool drawBox = (String.Compare(renderAs, "box", ignoreCase: true) == 0);
			bool drawInfCove = (String.Compare(renderAs, "infinityCove", ignoreCase: true) == 0);

			// These three headers appear only for non-box objects rendered as "mesh". For example,
			// a mesh with renderAs "sphere" hides all three.
			_section.ShowHeader("Mesh", !isBox && renderAs == "mesh");
			_section.ShowHeader("Subdivision", !isBox && renderAs == "mesh");
			_section.ShowHeader("Displacement", !isBox && renderAs == "mesh");

			// The subdivision option rows follow only the box test, not renderAs, while their
			// header also needs renderAs "mesh". smoothAngle is shown only when normals is
			// "recompute".
			bool renderAsMesh = !isBox;
			subdivSchemeUI.ShowOrHide(renderAsMesh);
			subdivInterpUI.ShowOrHide(renderAsMesh);
			primvarInterpUI.ShowOrHide(renderAsMesh);
			subdivTriUI.ShowOrHide(renderAsMesh);
			subdivMaxMemUI.ShowOrHide(renderAsMesh);
			smoothAngleUI.ShowOrHide(normals == "recompute");

			// There are three cases. The first is a BellaBox. The second is any other object not
			// rendered as a box or infinity cove, such as mesh, sphere or plane. The third is a
			// non-box object rendered as a box or infinity cove, which needs the geometry check
			// below.
			if (isBox)
			{
				topFaceUI?.Show();
				renderAsUI.Hide();
				statusCtrlRow?.Hide();
				roundingUI?.Show();
				radiusUI?.Show();
			}
			else if (!drawBox && !drawInfCove)
			{
				topFaceUI?.Hide();
				renderAsUI.Show();
				statusCtrlRow?.Hide();
				roundingUI?.Hide();
				radiusUI?.Hide();
			}
			else
			{
				// The status label is reached through the row's Ctrl, which RemakeSection created
				// as an Eto Label.
				topFaceUI?.Hide();
				renderAsUI.Show();
				var label = statusCtrlRow.Ctrl as Eto.Forms.Label;
				// If IsBoxlike rejects the geometry, its reason is shown in red and the rounding
				// rows are hidden. If the geometry passes, a green note is shown and the rounding
				// rows become available.
				if (!ChangeQueue.IsBoxlike(obj, out _, out _, out var reason))
				{
					label.Text = "Cannot render as " + renderAs.ToTitleCase() + ": " + reason;
					label.TextColor = System.Drawing.Color.IndianRed.ToEto();
					statusCtrlRow?.Show();
					roundingUI?.Hide();
					radiusUI?.Hide();
				}
				else
				{
					label.Text = $"The geometry appears to be box-like.";
					label.TextColor = System.Drawing.Color.Green.ToEto();
					statusCtrlRow?.Show();
					roundingUI?.Show();
					// Radius is shown only for the "relative" and "absolute" modes. For example,
					// rounding "absolute" shows it and "useEdgeSoftening" hides it.
					radiusUI?.ShowOrHide(rounding != "useEdgeSoftening");
				}
			}
		}

		/// <summary>
		/// Called by Rhino when the selection or its data changes. The order matters: _updating is
		/// set before controls are written, so the ValueChanged events those writes raise are
		/// dropped in ApplyChangeToModel. EnableControls runs while layout is still suspended.
		/// </summary>
		public override void UpdatePage(Rhino.UI.ObjectPropertiesPageEventArgs e)
		{
			if (_disposed)
				return;

			using (var ds = new DocModifiedScope(e.Document))
			{
				// Keeps a copy of the selection for EnableControls and ApplyChangeToModel.
				_objects = e.Objects.ToList();

				_updating = true;
				_section?.SuspendLayout();

				// Every control is filled from the first object only. castShadows is special: it
				// is taken from Rhino's own CastsShadows attribute and written as "true" or
				// "false", not read from the object's string storage.
				if (_objects?.Count > 0)
					foreach (var ui in _section.AttrUIs)
						if (ui.Key == "castShadows")
							UI.SetValue(ui.Value.Ctrl, bella.AttrType.Bool, _objects[0].Attributes.CastsShadows ? "true" : "false");
						else
							UI.OnDataChanged(new UI.RhinoObjectStringStorage(_objects[0]), ui.Value);

				// Visibility is refreshed after all values are in place, because EnableControls
				// reads them back from the object.
				EnableControls();
				_section?.ResumeLayout();
				_updating = false;
			}
		}

		/// <summary>
		/// Receives an edit from a control and applies it by running the command-line form of
		/// BellaObjectProperties with the input's name and value. It does not set the value on the
		/// object here.
		/// </summary>
		public void ApplyChangeToModel(bella.Input input, object value, bool commit = true)
		{
			if (_disposed || _objects?.Count == 0 || _doc == null) return;

			// If we are in the middle of updating we swallow user commits.
			// This is mainly necessary because of how Eto triggers ValueChanged events when we set a value
			// to the control from here to adjust it to the model change.
			// Without this banning you cannot disable a checkable input because there is a fight happening 
			// between the changes done in panels or commands and the re-change of enable state from OnValueChanged.
			// Another way to solve this would be by having a counter instead of typical boolean.
			// More precisely increment counter when going into Update and decrement when leaving.
			// Comparison will be done against 1 not against 0. It would make more sense though it will require more code. 
			// Because we are already pretty deep this might have widespread changes.
			if (_updating)
				return;

			// The flag is set before the command runs, so any ValueChanged raised while the
			// command and EnableControls run is ignored by the check above.
			_updating = true;
			_section?.SuspendLayout();

			// The leading underscore makes the option name an English, non-localized name in the
			// Rhino script. For example, input "flipNormals" becomes "_flipNormals".
			string name = "_" + input.name();
			string valStr = util.GetCommandStringValue(value);
			// In the Rhino script, "!" cancels any running command, "_NoEcho" suppresses command
			// echo, "-" selects the command-line form without a dialog, and "_Enter" ends the
			// command after the single option is set.
			Rhino.RhinoApp.RunScript("!_NoEcho -_BellaObjectProperties " + name + " " + valStr + " _Enter", /*echo*/ false);
			// Visibility is rebuilt after the command, because the new value can change which rows
			// apply, for example switching renderAs to "box".
			EnableControls();

			_section?.ResumeLayout();
			_updating = false;
		}
	}
}
