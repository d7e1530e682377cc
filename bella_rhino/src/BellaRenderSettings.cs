/*
 * Shows the "Output && Solver" render-settings section: a fixed list of bella inputs from the
 * scene settings and beauty pass, kept in sync with Rhino's render-settings user dictionary under
 * keys of the form "bella." plus the input path. The constructor loads the engine definitions into
 * a private scene and builds one AttrUI row per input. OnDataChanged refreshes every control,
 * switches the target control to suit the solver, and pushes the GPU, subdivision and displacement
 * values to ChangeQueue. Edits return through ApplyChangeToModel and a ViewModel commit, and
 * WriteScene copies the same dictionary values into another scene.
 */
using Eto.Forms;
using Rhino.Render.DataSources;
using Rhino.UI.Controls;
using Rhino.UI.Controls.DataSource;
using System.Collections.Generic;
using System;

namespace bella_rhino
{
    public class BellaRenderSettings : CustomSection, IRenderSettingsUI
    {
        Panel _panel;
        UI.TableLayout _layout;

        bella.Scene _scene;
        bella.Node _settings;
        /// <summary>
        /// startRendering is added to the beauty pass here with default true; WriteScene adds it
        /// the same way when a target beauty pass lacks it.
        /// </summary>
        bella.Node _beautyPass;

        /// <summary>
        /// Row order follows this list. The two default-constructed inputs sit between groups of
        /// controls and still get their own AttrUI rows.
        /// </summary>
        List<bella.Input> _inputs;
        List<UI.AttrUI> _ctrls;

        public RhinoSettings RhinoSettings(bool forWrite)
        {
            if(ViewModel == null) return null;
            return ViewModel.GetData(ProviderIds.RhinoSettings, forWrite) as RhinoSettings;
        }

        public override Rhino.UI.LocalizeStringPair Caption => new Rhino.UI.LocalizeStringPair("Output && Solver", "Output && Solver");

        bool _disposed = false;

        public BellaRenderSettings()
        {
            _scene = new bella.Scene();
            _scene.loadDefs();
            _settings = _scene.settings();

            _beautyPass = _scene.createNode("beautyPass");
            _beautyPass.createInput("startRendering", bella.AttrType.ATTR_BOOL).setDefaultVal(true);

            _inputs = new List<bella.Input> {
                _settings["outputName"],
                _settings["threads"],
                _settings["useGpu"],
                _beautyPass["startRendering"],
                _beautyPass["denoise"],
                new bella.Input(),
                _beautyPass["solver"],
                _beautyPass["targetNoise"],
                _beautyPass["targetLevel"],
                _beautyPass["timeLimit"],
                new bella.Input(),
                _settings["maxSubdivLevel"],
                _settings["displacement"]
            };

            _ctrls = new List<UI.AttrUI>();
            foreach (var input in _inputs)
                _ctrls.Add(new UI.AttrUI(input, null, this, null, false));

            // Created in the constructor else tabs don't show up properly.
            _panel = new Panel
            {
                Padding = new Eto.Drawing.Padding(10, 0, 20, 0),
                Content = _layout = new UI.TableLayout { Spacing = UI.TableSpacing, Rows = { new Label { Height = 6 } } }
            };

            Content = _panel;

            foreach (var ctrl in _ctrls)
                _layout.Rows.Add(ctrl.Row);

            _layout.Rows.Add(new Label());

            // No initial refresh is run here; OnLoadComplete calls OnDataChanged once loading
            // finishes.
            DataChanged += OnDataChanged;
		}

        protected override void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                _disposed = true;

                DataChanged -= OnDataChanged;

                _panel = null;
                _layout = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Returns early with no settings. Each ChangeQueue call is made only when its
        /// "bella."-prefixed key exists with the expected type, so a missing key leaves that engine
        /// value untouched.
        /// </summary>
        void OnDataChanged(object sender, Rhino.UI.Controls.DataSource.EventArgs e)
        {
            if (_disposed)
                return;

            var rs = RhinoSettings(false);
            if (rs == null)
                return;

            foreach (var ctrl in _ctrls)
                UI.OnDataChanged(rs, ctrl);

            EnableControls();

            var dict = rs?.GetRenderSettings()?.UserDictionary;
            if (dict != null)
            {
                var useGpu = FindUI("useGpu");
                if (useGpu != null)
                {
                    if (dict.TryGetBool("bella." + useGpu.Input.path(), out var s))
                        ChangeQueue.UseGpu(s);
                }

                var maxSubdivLevel = FindUI("maxSubdivLevel");
                if (maxSubdivLevel != null)
                {
                    if (dict.TryGetInteger("bella." + maxSubdivLevel.Input.path(), out var s))
                        ChangeQueue.SetMaxSubdivLevel(s);
                }

                var displacement = FindUI("displacement");
                if (displacement != null)
                {
                    if (dict.TryGetString("bella." + displacement.Input.path(), out var s))
                        ChangeQueue.SetDisplacement(s);
                }
            }
        }

        /// <summary>
        /// Linear search by input name that returns the first match, or null when no control has
        /// that name.
        /// </summary>
        UI.AttrUI FindUI(string name)
        {
            foreach (var ctrl in _ctrls)
                if (ctrl.Input.name() == name)
                    return ctrl;

            return null;
        }

        /// <summary>
        /// When the stored solver is "atlas", targetNoise is hidden and targetLevel shown; any
        /// other value, or a missing key, does the reverse. If any of the three controls is
        /// missing, visibility is left unchanged.
        /// </summary>
        void EnableControls()
        {
            var dict = RhinoSettings(false)?.GetRenderSettings()?.UserDictionary;
            if (dict == null)
                return;

            var solverUI = FindUI("solver");
            var targetNoiseUI = FindUI("targetNoise");
            var targetLevelUI = FindUI("targetLevel");
            if (solverUI == null || targetNoiseUI == null || targetLevelUI == null)
                return;

            if (dict.TryGetString("bella." + solverUI.Input.path(), out var solver) && solver == "atlas")
            {
                targetNoiseUI?.Hide();
                targetLevelUI?.Show();
            }
            else
            {
                targetNoiseUI?.Show();
                targetLevelUI?.Hide();
            }
        }

        protected override void OnLoadComplete(System.EventArgs e)
        {
            if (_disposed)
                return;

            base.OnLoadComplete(e);
            UpdateHeight();
            OnDataChanged(this, null);
        }

        /// <summary>
        /// Writes the value through UI.OnApplyChangeToModel, using the write-side settings when rs
        /// is null, then commits the RhinoSettings provider so the change is stored.
        /// </summary>
        public void ApplyChangeToModel(bella.Input input, object value, RhinoSettings rs = null, bool commit = true)
        {
            if (_disposed) return;
            UI.OnApplyChangeToModel(rs == null ? RhinoSettings(true) : rs, input, value);
            ViewModel?.Commit(Rhino.UI.Controls.DataSource.ProviderIds.RhinoSettings);
        }

        /// <summary>
        /// Padding(10, 0, 20, 0) has top and bottom 0, so Vertical contributes 0 and the height
        /// comes entirely from the table.
        /// </summary>
        public override void UpdateHeight()
        {
            if (_disposed)
                return;

            _totalHeight = _panel.Padding.Vertical;
            _totalHeight += UI.RenderSettingsTableHeight(_layout);
        }

        /// <summary>
        /// Copies the stored values into another scene's settings and beauty-pass inputs via
        /// Extensions.Read; it returns without changes when the settings or dictionary is null.
        /// </summary>
        public static void WriteScene(Rhino.Render.RenderSettings rs, bella.Scene scene)
        {
            if (rs == null)
                return;

            var dict = rs.UserDictionary;
            if (dict == null)
                return;

            var s = scene.settings();
            Extensions.Read(dict, s["outputName"]);
            Extensions.Read(dict, s["threads"]);
            Extensions.Read(dict, s["useGpu"]);
            Extensions.Read(dict, s["maxSubdivLevel"]);
            Extensions.Read(dict, s["displacement"]);

            var b = scene.beautyPass();
            // startRendering must exist before it is read, so a beauty pass without it gets the
            // same default-true input the constructor adds.
            if (!b.hasInput("startRendering", bella.AttrType.ATTR_BOOL))
                b.createInput("startRendering", bella.AttrType.ATTR_BOOL).setDefaultVal(true);
            Extensions.Read(dict, b["startRendering"]);

            Extensions.Read(dict, b["solver"]);
            Extensions.Read(dict, b["timeLimit"]);
            Extensions.Read(dict, b["targetLevel"]);
            Extensions.Read(dict, b["targetNoise"]);
            Extensions.Read(dict, b["denoise"]);
        }
    }
}
