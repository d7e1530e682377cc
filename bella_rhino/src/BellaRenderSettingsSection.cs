/*
 * Builds the Bella render settings panel shown in Rhino and copies those settings into a Bella
 * scene at export time. A static template scene supplies a settings node and a beauty pass node,
 * extended with extra inputs, whose definitions each panel instance wraps in grouped attribute
 * controls. OnDataChanged pulls the active Rhino render settings into every control and pushes
 * them to ChangeQueue. ApplyChangeToModel goes the other way: it writes one control's value into
 * the model, commits it and refreshes that control. WriteScene, called during export, reads the
 * stored values from the render settings' user dictionary into a target scene.
 */
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Render;
using Rhino.Render.DataSources;
using Rhino.Runtime;
using Rhino.UI;
using Rhino.UI.Controls.DataSource;
using System;
using System.Linq;
using UIExpander = bella_rhino.UI.Expander;
using UIAttrUI = bella_rhino.UI.AttrUI;
using Panel = Eto.Forms.Panel;

namespace bella_rhino
{
	/// <summary>
	/// Implements IRenderSettingsUI so each attribute control can route edits back through
	/// ApplyChangeToModel with this instance as its owner.
	/// </summary>
	class BellaRenderSettingsSection : CustomSection, IRenderSettingsUI, IDisposable
	{
		private Panel _panel;
		private UI.TableLayout _layout;

		/// <summary>
		/// While true, both OnDataChanged and ApplyChangeToModel return at once, so settings can be
		/// changed without the panel reacting.
		/// </summary>
		static internal bool Updating { set; get; }

		void debugout(string s)
		{
		}

		/// <summary>
		/// Returns null when no ViewModel is attached. The forWrite flag is passed to GetData
		/// unchanged.
		/// </summary>
		RhinoSettings IRenderSettingsUI.RhinoSettings(bool forWrite) {
			return (ViewModel == null) ? null : ViewModel.GetData(ProviderIds.RhinoSettings, forWrite) as RhinoSettings;
		}
		RhinoSettings GetRhinoSettings(bool forWrite) => ((IRenderSettingsUI)this).RhinoSettings(forWrite);

		public override LocalizeStringPair Caption => new LocalizeStringPair("Settings", "Settings");

		/// <summary>
		/// The template scene is shared by every instance and only supplies input definitions for
		/// the controls; it is not the scene that gets rendered.
		/// </summary>
		static bella.Scene _scene;
		static bella.Node _settings;
		static bella.Node _beautyPass;
		static internal bella.Scene Scene { get { return _scene; } }
		static internal bella.Node Settings { get { return _settings; } }
		static internal bella.Node BeautyPass { get { return _beautyPass; } }

		/// <summary>
		/// Each entry yields an input named entry plus "Multiplier", for example "spotMultiplier".
		/// ApplyChangeToModel and WriteScene derive the same names from this list, but the
		/// constructor lists the five light rows explicitly.
		/// </summary>
		static readonly List<string> lightsMultipliers = new List<string> { "all", "area", "spot", "point", "directional" };
		/// <summary>
		/// Runs once before any instance exists. loadDefs must come before rhCreateNode so the node
		/// types are known.
		/// </summary>
		static BellaRenderSettingsSection() {
			_scene = new bella.Scene();
			_scene.disableEvents();
			_scene.disableUndo();
			_scene.loadDefs();
			_settings = _scene?.rhCreateNode("settings");
			_beautyPass = _scene?.rhCreateNode("beautyPass");
			// create extra inputs
			var startRenderingInput = _beautyPass.createInput("startRendering", bella.AttrType.Bool);
			startRenderingInput.setDefaultVal(true);
			startRenderingInput.setHelp("Controls whether Bella GUI starts rendering when it comes up.");
			var strictExportInput = _settings.createInput("strictExport", bella.AttrType.Bool);
			strictExportInput.setDefaultVal(true);
			strictExportInput.setHelp("Controls whether exports skip bad paths.");
			// recreate defaultMaterial and overrideMaterial as node inputs accepting materials
			_settings.removeInput("defaultMaterial");
			_settings.createInput("defaultMaterial", bella.AttrType.Node).setAccepted(new bella.StringVector { "material" });
			_settings.removeInput("overrideMaterial");
			_settings.createInput("overrideMaterial", bella.AttrType.Node).setAccepted(new bella.StringVector { "material" });
			_settings["iprSubdivLevel"].setLabel("IPR Subd Level");

			// light multipliers are by light type, not light node
			foreach (var lightType in lightsMultipliers)
			{
				var input = _beautyPass.createInput($"{lightType}Multiplier", bella.AttrType.Real);
				input.setDefaultVal(1.0);
				input.setHardMin(0);
				input.setHardMax(100000000000); // 100 billion
				input.setSoftMin(0);
				input.setSoftMax(2);
				input.setStep(0.01);
				input.setPrecision(4);
				input.setLabel(lightType.Capitalized());
				input.setRealtime(true);
				input.setHelp($"A global multiplier for scaling the power of {lightType} lights.");
			}
		}
		/// <summary>
		/// These initial expanders are replaced in the constructor; TargetLevelUI and TargetNoiseUI
		/// read solverUI, so it must refer to the expander actually placed in the layout.
		/// </summary>
		private UIExpander solverUI = new UIExpander("", null, true);
		private UIExpander outputUI = new UIExpander("", null, true);
		private UIExpander overridesUI = new UIExpander("", null, true);
		private UIExpander lightsUI = new UIExpander("", null, true);

		/// <summary>
		/// Reads the static nodes during instance initialization, which works because the static
		/// constructor has already populated them.
		/// </summary>
		List<bella.Input> _inputs = new List<bella.Input> {
			// solver ui
			_beautyPass["solver"],
			_beautyPass["targetNoise"],
			_beautyPass["targetLevel"],
			_beautyPass["timeLimit"],
			bella.Input.Empty,
			// output ui
			_settings["outputName"],
			_beautyPass["outputExt"],
			_beautyPass["outputDepth"],
			_beautyPass["colorSpace"],
			_beautyPass["alpha"],
			bella.Input.Empty,
			// solver ui
			_settings["threads"],
			_settings["useGpu"],
			_beautyPass["denoiseImage"],
			_beautyPass["startRendering"],
			_settings["strictExport"],
			bella.Input.Empty,
			// proxy/override materials
			_settings["defaultMaterial"],
			_settings["overrideMaterial"],
			bella.Input.Empty,
			// proxy materials 
			_settings["bevel"],
			_settings["displacement"],
			_settings["subdivLevel"],
			_settings["iprSubdivLevel"],
			_settings["maxSubdivLevel"],
			bella.Input.Empty,
			// light multipliers
			_beautyPass["allMultiplier"],
			_beautyPass["areaMultiplier"],
			_beautyPass["spotMultiplier"],
			_beautyPass["pointMultiplier"],
			_beautyPass["directionalMultiplier"],
		};
		/// <summary>
		/// Filled by AddAttrUI in the order of its calls; OnDataChanged refreshes every entry and
		/// UpdateHeight counts them.
		/// </summary>
		List<UIAttrUI> _ctrls = new List<UIAttrUI>();
		private bool _disposed = false;

		#region initialize
		/// <summary>
		/// On Rhino versions above 7 the first three groups start expanded and the lights group
		/// collapsed; on earlier versions this is reversed. The constructor ends by subscribing to
		/// DataChanged and running OnDataChanged once so the controls start with the model's
		/// values.
		/// </summary>
		public BellaRenderSettingsSection()
		{
			_panel = new Panel
			{
				Padding = new Padding(left: 0, top: 0, right: 4, bottom: 0),
				Content = (_layout = new UI.TableLayout() { Spacing = UI.TableSpacing }),
			};
			_layout.Rows.Add(new Label { Height = 6 });

			bool IsExpanded = RhinoApp.Version.Major > 7;

			outputUI = new UIExpander("Output") { IsExpanded = IsExpanded };
			_layout.Rows.Add(outputUI);
			AddAttrUI(outputUI, _settings["outputName"]);
			AddAttrUI(outputUI, _beautyPass["outputExt"]);
			AddAttrUI(outputUI, _beautyPass["outputDepth"]);
			AddAttrUI(outputUI, _beautyPass["colorSpace"]);
			AddAttrUI(outputUI, _beautyPass["alpha"]);
			outputUI.AddSeparator();
			AddAttrUI(outputUI, _beautyPass["denoiseImage"]);
			AddAttrUI(outputUI, _beautyPass["startRendering"]);
			AddAttrUI(outputUI, _settings["strictExport"]);

			solverUI = new UIExpander("Solver") { IsExpanded = IsExpanded };
			_layout.Rows.Add(solverUI);
			AddAttrUI(solverUI, _beautyPass["solver"]);
			AddAttrUI(solverUI, _beautyPass["targetLevel"]);
			AddAttrUI(solverUI, _beautyPass["targetNoise"]);
			AddAttrUI(solverUI, _beautyPass["timeLimit"]);
			AddAttrUI(solverUI, _settings["threads"]);
			AddAttrUI(solverUI, _settings["useGpu"]);

			overridesUI = new UIExpander("Defaults & Overrides") { IsExpanded = IsExpanded };
			_layout.Rows.Add(overridesUI);
			AddAttrUI(overridesUI, _settings["overrideMaterial"]);
			overridesUI.AddSeparator();
			AddAttrUI(overridesUI, _settings["subdivLevel"]);
			AddAttrUI(overridesUI, _settings["iprSubdivLevel"]);
			AddAttrUI(overridesUI, _settings["maxSubdivLevel"]);
			overridesUI.AddSeparator();
			AddAttrUI(overridesUI, _settings["bevel"]);
			AddAttrUI(overridesUI, _settings["displacement"]);

			lightsUI = new UIExpander("Light Multipliers") { IsExpanded = !IsExpanded };
			_layout.Rows.Add(lightsUI);
			AddAttrUI(lightsUI, _beautyPass["allMultiplier"]);
			AddAttrUI(lightsUI, _beautyPass["areaMultiplier"]);
			AddAttrUI(lightsUI, _beautyPass["spotMultiplier"]);
			AddAttrUI(lightsUI, _beautyPass["pointMultiplier"]);
			AddAttrUI(lightsUI, _beautyPass["directionalMultiplier"]);

			_layout.Rows.Add(new Label());

			_panel.Content = _layout;
			SetContent();
			DataChanged += OnDataChanged;
			OnDataChanged(this, null);
		}
		#endregion

		/// <summary>
		/// The finalizer passes false, so only the base cleanup runs and the managed fields are
		/// left alone.
		/// </summary>
		~BellaRenderSettingsSection() { Dispose(disposing: false); }

		/// <summary>
		/// _disposed is set before cleanup, so a repeated call skips the managed part but still
		/// reaches base.Dispose. Exceptions from the base are logged rather than rethrown.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				_disposed = true;
				if (disposing)
				{
					// dispose managed state (managed objects)
					DataChanged -= OnDataChanged;
					_inputs.Clear();
					_ctrls.Clear();
					_panel = null;
					_layout = null;
				}
			}

			try { base.Dispose(disposing); }
			catch (Exception exception)
			{
				Log.ReportRhinoSdkError(string.Format("Unhandled exception in EtoCollapsibleSection.Dispose(bool): {0}", exception));
			}
		}

		// avoids triggering OnDataCHanged while we are updating UI
		private bool _changingInternal = false;
		/// <summary>
		/// Runs a with OnDataChanged unsubscribed and the flag set, so changes made inside a do not
		/// re-enter the refresh. A nested call made while one is active is dropped without running.
		/// The finally block restores the subscription even when a throws.
		/// </summary>
		private void InternalChange(Action a)
		{
			if (_disposed) return;
			if (_changingInternal) return;
			try
			{
				_changingInternal = true;
				DataChanged -= OnDataChanged;
				a();
			}
			finally
			{
				DataChanged += OnDataChanged;
				_changingInternal = false;
			}
		}

		/// <summary>
		/// Update ui controls from model and enable any that are valid
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void OnDataChanged(object sender, Rhino.UI.Controls.DataSource.EventArgs e)
		{
			// Skips while disposed, during an internal change, or while the static Updating flag
			// is set.
			if (_disposed || _changingInternal || Updating) return;
			using (new DocModifiedScope())
			{
				using (new RenderSettingsScope())
				{
					var rs = GetRhinoSettings(false);
					// Returning here leaves the method entirely, so neither EnableControls nor the
					// UpdateHeight call below runs.
					if (rs == null) return;
					InternalChange(() => {
						foreach (var x in _ctrls)
						{
							// each attrEdit must know the active rendersettings
							UI.OnDataChanged(rs, x);
						}
						// Pushes the render settings after all controls are refreshed, still
						// inside the guarded block.
						ChangeQueue.UpdateRenderSettings(rs.GetRenderSettings());
					});
					EnableControls();
				}
			}
			UpdateHeight();
		}

		/// <summary>
		/// Show/hide the solver-dependent UI
		/// </summary>
		private void EnableControls()
		{
			// The solver is looked up under "bella." plus the solver input's path. A value of
			// "atlas" shows the target level and hides the target noise; any other value, or a
			// missing key, does the opposite.
			var ud = GetRhinoSettings(false)?.GetRenderSettings()?.UserDictionary;
			if (ud == null) return;
			if (ud.TryGetString($"bella.{_beautyPass["solver"].path()}", out var val) && val == "atlas") {
				TargetNoiseUI.Visible = false;
				TargetLevelUI.Visible = true;
			} else {
				TargetNoiseUI.Visible = true;
				TargetLevelUI.Visible = false;
			}
			UpdateHeight();
		}
		
		/// <summary>
		/// Relies on the order of the AddAttrUI calls for solverUI: row 0 is solver, row 1 targetLevel,
		/// row 2 targetNoise. Reordering those calls shows or hides the wrong control. When the
		/// rows are absent, a detached Label is returned, so the visibility change has no effect.
		/// </summary>
		Control TargetLevelUI => solverUI?.CurrentRows?.ElementAt(1)?.Cells?.ElementAt(0)?.Control ?? new Label();
		Control TargetNoiseUI => solverUI?.CurrentRows?.ElementAt(2)?.Cells?.ElementAt(0)?.Control ?? new Label();
		#region content, hide/show
		private void ClearContent()
		{
			if (_disposed) return;
			Content = null;
		}
		private void SetContent()
		{
			if (_disposed) return;
			Content = _panel;
			UpdateHeight();
		}

		// Override these functions to manage when to add and remove content from
		// the panel's content control.
		// Normally, SetContent would be called from OnLoadComplete and
		// ClearContent would be called from OnUnLoad.
		protected override void OnUnLoad(System.EventArgs e)
		{
			if (_disposed) return;
			debugout("OnUnLoad");
			ClearContent();
			base.OnUnLoad(e);
		}

		/// <summary>
		/// Reattaches the panel and then refreshes it from the model, so changes made while it was
		/// unloaded are shown.
		/// </summary>
		protected override void OnLoadComplete(System.EventArgs e)
		{
			if (_disposed) return;
			debugout("OnLoadComplete");
			SetContent();
			base.OnLoadComplete(e);
			OnDataChanged(this, null);
		}
		#endregion
		#region IRenderSettingsUI Members
		/// <summary>
		/// Layout is suspended for the whole update and resumed in finally, so it is resumed even
		/// on failure. When rs is null, the writable settings are fetched for the write and the
		/// read-only ones for ChangeQueue.
		/// </summary>
		void IRenderSettingsUI.ApplyChangeToModel(bella.Input input, object value, RhinoSettings rs = null, bool commit = true)
		{
			if (_disposed || _changingInternal || Updating) return;
			try
			{
				this.SuspendLayout();
				using (new DocModifiedScope())
				{
					using (new RenderSettingsScope())
					{
						InternalChange(() =>
						{
							UI.OnApplyChangeToModel(rs ?? GetRhinoSettings(true), input, value);
							ViewModel?.Commit(ProviderIds.RhinoSettings);
							ChangeQueue.UpdateRenderSettings((rs ?? GetRhinoSettings(false)).GetRenderSettings()); // nb, necessary to pass rs in some cases
							// Only the control bound to the changed input is refreshed, from the
							// user dictionary, rather than the whole panel.
							var ctrl = _ctrls.FirstOrDefault(x => x.Input == input);
							if (ctrl != null)
							{
								// theoretically we don't need to worry about storing user data here
								var ud = GetRhinoSettings(false)?.GetRenderSettings()?.UserDictionary;
								if (ud != null) UI.OnDataChanged(ud, ctrl);
							}
						});
						// update viewport for visible, enabled lights if a light multiplier changed
						if (lightsMultipliers.Select(x => x+"Multiplier").Contains(input.name()) && RhinoDoc.ActiveDoc is RhinoDoc doc)
						{
							bool modified = false;
							foreach (var light in doc.Lights)
							{
								if (light.IsHidden) continue;
								if (!light.LightGeometry.IsEnabled) continue;
								if (Math.Abs(light.LightGeometry.Intensity) < 0.0001) continue;
								modified = true;
								util.UpdateViewport(light);
							}
							if (modified) doc.Modified = true;
						}
						EnableControls();
					}
				}
			}
			finally
			{
				UpdateHeight();
				this.ResumeLayout();
			}
		}
		public override void UpdateHeight()
		{
			if (_disposed) return;
			// From Rhino 8 on, and on macOS, the base height is used as is; the estimate below
			// applies only otherwise.
			if (RhinoApp.Version.Major > 7 || util.OnMacOS())
			{
				_totalHeight = base.Height;
				return;
			}
			// The scale falls back from the parent window's screen, to the primary screen, to 1.0.
			var scale = ParentWindow?.Screen?.LogicalPixelSize ?? Screen.PrimaryScreen?.LogicalPixelSize ?? 1.0f;
			// Because Rhino 8 and later returned above, the 7 separator rows are always added
			// here. For example, 25 controls give 32 rows, and with a spacing height of 2 and no
			// padding that is 32*22 + 32*2*1.5 = 800, or 1200 at scale 1.5.
			var numAttrs = _ctrls.Count + (RhinoApp.Version.Major < 8 ? 7 : 0) /* separators */;
			var height = numAttrs * 22 + numAttrs * _layout.Spacing.Height * 1.5 + _layout.Padding.Vertical;
			_totalHeight = (int)(height * scale);
		}
		#endregion

		/**
		 * External functions
		 */

		// called from BellaRender.WriteSceneFromSettings
		static internal void WriteScene(RenderSettings rs, bella.Scene scene)
		{
			// Hands each named input of the target scene's settings, beauty pass and sun node to
			// ud.SetInput. Returns early when the settings or their user dictionary are null.
			if (rs == null) return;
			ArchivableDictionary ud = rs.UserDictionary;
			if (ud == null) return;

			// write global settings
			bella.Node settings = scene.settings();
			ud.SetInput(settings["outputName"]);
			ud.SetInput(settings["threads"]);
			ud.SetInput(settings["useGpu"]);
			ud.SetInput(settings["defaultMaterial"]);
			ud.SetInput(settings["overrideMaterial"]);
			ud.SetInput(settings["subdivLevel"]);
			ud.SetInput(settings["iprSubdivLevel"]);
			ud.SetInput(settings["maxSubdivLevel"]);
			ud.SetInput(settings["bevel"]);
			ud.SetInput(settings["displacement"]);
			// The target scene may lack inputs that the static constructor added only to the
			// template scene, so they are created with the same defaults before being set.
			if (!settings.hasInput("strictExport", bella.AttrType.Bool)) settings.createInput("strictExport", bella.AttrType.Bool).setDefaultVal(true);
			ud.SetInput(settings["strictExport"]);

			// get beauty pass inputs
			bella.Node beautyPass = scene.beautyPass();
			if (!beautyPass.hasInput("startRendering", bella.AttrType.Bool)) beautyPass.createInput("startRendering", bella.AttrType.Bool).setDefaultVal(true);
			ud.SetInput(beautyPass["startRendering"]);
			foreach (var light in lightsMultipliers)
			{
				if (!beautyPass.hasInput(light + "Multiplier", bella.AttrType.Real)) beautyPass.createInput(light + "Multiplier", bella.AttrType.Real).setDefaultVal(1.0);
				ud.SetInput(beautyPass[light + "Multiplier"]);
			}

			// write ui inputs to scene
			ud.SetInput(beautyPass["solver"]);
			ud.SetInput(beautyPass["timeLimit"]);
			ud.SetInput(beautyPass["targetLevel"]);
			ud.SetInput(beautyPass["targetNoise"]);
			ud.SetInput(beautyPass["denoiseImage"]);
			ud.SetInput(beautyPass["outputExt"]);
			ud.SetInput(beautyPass["outputDepth"]);
			ud.SetInput(beautyPass["colorSpace"]);
			ud.SetInput(beautyPass["alpha"]);

			// write sun size
			var sun = scene.sun();
			ud.SetInput(sun["size"]);

			// write colorspace directly to settings, not beauty pass
			string space = beautyPass["colorSpace"].asString();
			var simpleTypes = new List<string> { ".PNG", ".JPG", ".BMP", ".TGA" };
			if (String.Compare(space, "auto", true) == 0)
			{
				// The extension is trimmed and upper-cased and must keep its leading dot to match
				// the list.
				var ext = (beautyPass["outputExt"].asString()?.Trim()?.ToUpperInvariant()) ?? "";
				var depth = beautyPass["outputDepth"].asUInt();
				// ldr: sRGB
				// hdr: linear
				if (depth <= 16 || simpleTypes.Contains(ext))
				{
					space = "sRGB";
				}
				else space = "linear";
			}
			settings["colorSpace"] = space;
		}



		/// <summary>
		/// Wraps an input in UI.AttrUI, registers the control
		/// and adds its row to the expander.
		/// </summary>
		private void AddAttrUI(UIExpander expander, bella.Input input, Action<UIAttrUI> onBrowse = null)
		{
			// The order of these calls sets both the row order inside the expander and the order
			// of _ctrls, which the solver row lookups depend on.
			var c = new UIAttrUI(input, onBrowse: onBrowse, rsUI: this);
			_ctrls.Add(c);
			expander.CurrentRows.Add(c.Row);
		}
	}
}
