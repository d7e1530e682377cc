/*
 * Shows a Rhino render-settings section for editing live-light groups. Each group holds a
 * multiplier and a list of element names, and the whole set is stored as serialized text under
 * "bella.settings.liveLights" in the render settings' user dictionary. The constructor builds a
 * private bella scene from the inline definitions and a single liveLights node. OnDataChanged
 * parses the stored text into that node, and Update then rebuilds the entire control table from
 * the node's inputs. Button clicks, element picks and observed node changes go through
 * ApplyChangeToModel, which serializes the node back into the dictionary inside an undo record,
 * while _parsing, _skipUpdate and _lastBsa keep the two directions from feeding back into each
 * other.
 */
using Eto.Forms;
using Rhino.Render.DataSources;
using Rhino.UI.Controls;
using Rhino.UI.Controls.DataSource;
using System;
using System.Collections.Generic;

namespace bella_rhino {
    public class BellaLiveLights : CustomSection, IRenderSettingsUI
    {
        /// <summary>
        /// Subscribed to _liveLights at the end of the constructor and unsubscribed in Dispose; it
        /// forwards node input changes to ApplyChangeToModel.
        /// </summary>
        Observer _observer = null;

        Panel _panel;
        /// <summary>
        /// Replaced by a new table on every Update, which then points _panel.Content at the new
        /// one.
        /// </summary>
        UI.TableLayout _layout;

        bella.Scene _scene;
        /// <summary>
        /// Created once in the constructor; later parses of stored text are read back through this
        /// same reference.
        /// </summary>
        bella.Node _liveLights;

        /// <summary>
        /// Schema for parseDefs: liveLights has an "enabled" bool and a "groups" object array,
        /// where each group has a real "multiplier" (default 1, range 0 to 1000, slider 0 to 1) and
        /// a string array "elements". GetLiveLights parses the same text so stored data can be read
        /// outside the UI.
        /// </summary>
        const string defs = @"
            {
                ""node"": {
                    ""abstract"": true,
                    ""inputs"": { ""name"": { ""type"": ""string"" } }
                },
                ""liveLights"": {
                    ""inputs"": {
                        ""enabled"": {
                            ""type"": ""bool""
                        },
                        ""groups"": {
                            ""type"": ""object[]"",
                            ""inputs"": {
                                ""multiplier"": {
                                    ""type"": ""real"",
                                    ""value"": 1,
                                    ""min"": 0,
                                    ""max"": 1000,
                                    ""smin"": 0,
                                    ""smax"": 1,
                                    ""prec"": 3,
                                    ""step"": 0.01,
                                    ""rt"": false // This could probably be true, but it is a bit sluggish, and we need to improve the engine's direct update (ev, etc).
                                },
                                ""elements"": {
                                    ""type"": ""string[]""
                                }
                            }
                        }
                    },
                    ""layout"": [
                        {
                            ""object"" : ""groups"",
                            ""layout"": [
                                ""multiplier"",
                                ""elements""
                            ]
                        }
                    ]
                }
            }";

        /// <summary>
        /// Keyed by the array input's path(); Dictionary.Add throws on a repeated key, so Update
        /// clears both maps before each rebuild re-registers the buttons.
        /// </summary>
        Dictionary<string, Control> _addElemButtons = new Dictionary<string, Control>();
        Dictionary<string, Control> _removeElemButtons = new Dictionary<string, Control>();

        /// <summary>
        /// Returns null while no ViewModel is attached; forWrite is passed straight to GetData.
        /// </summary>
        public RhinoSettings RhinoSettings(bool forWrite)
        {
            if (ViewModel == null) return null;
            return ViewModel.GetData(ProviderIds.RhinoSettings, forWrite) as RhinoSettings;
        }

        public override Rhino.UI.LocalizeStringPair Caption => new Rhino.UI.LocalizeStringPair("Live Lights", "Live Lights");

        /// <summary>
        /// Set once in Dispose; the event handlers, ApplyChangeToModel and UpdateHeight return
        /// early once it is true.
        /// </summary>
        bool _disposed = false;

        public BellaLiveLights()
        {
            _scene = new bella.Scene();
            // The definitions must be parsed before createNode, since the liveLights node type
            // comes from them.
            _scene.parseDefs(defs);

            _liveLights = _scene.createNode("liveLights");

            _panel = new Panel {
                Padding = new Eto.Drawing.Padding(10, 0, 20, 0),
                Content = _layout = new UI.TableLayout { Spacing = UI.TableSpacing, Rows = { new Label { Height = 6 } } }
            };

            Content = _panel;

            DataChanged += OnDataChanged;

            // The initial load runs before the observer is subscribed, so reading stored text here
            // does not reach onInputChanged; with no ViewModel yet, dict is null and Update builds
            // controls from the node's current values.
            OnDataChanged(this, null);

            _observer = new Observer(this);
            _liveLights.subscribe(_observer);
        }

        /// <summary>
        /// Unsubscribes the observer and detaches the handler only on the first disposing call;
        /// later calls still reach base.Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                _disposed = true;

                _liveLights.unsubscribe(_observer);

                DataChanged -= OnDataChanged;

                _panel = null;
                _layout = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Adds an Add/Remove row for array input arr. Both handlers change the array and then call
        /// ApplyChangeToModel, which writes the node and calls Update, so the table, including this
        /// row, is rebuilt after every click.
        /// </summary>
        public void AddNewElemButton(UI.TableLayout layout, bella.Input arr, string label)
        {
            var add = new Button { Text = $"Add {label}", Tag = arr };
            add.Click += (s, e) => {
                arr.appendElement();
                ApplyChangeToModel(arr, null);
            };

            var remove = new Button { Text = $"Remove", Tag = arr };
            remove.Click += (s, e) => {
                // With an empty array, Remove does nothing; otherwise it drops the last entry.
                if (arr.inputCount() == 0)
                    return;
                arr.removeInput(arr.inputCount() - 1);
                ApplyChangeToModel(arr, null);
            };
            remove.Enabled = label == "Element" ? true : arr.inputCount() > 1;

            var buttons = new Eto.Forms.TableRow {
                Cells = { add, remove },
            };

            buttons.Cells[0].ScaleWidth = true;
            buttons.Cells[1].ScaleWidth = true;

            // Group buttons are indented 10 and element buttons 40, so element buttons line up
            // under the expander's content.
            var tl = new TableLayout { Padding = new Eto.Drawing.Padding(label == "Group" ? 10 : 40, 10, 10, 10), Rows = { buttons } };

            // Inside a group the row must go into the expander's CurrentRows; at top level it goes
            // into the table's own Rows.
            if (layout is UI.Expander expander)
                expander.CurrentRows.Add(tl);
            else
                layout.Rows.Add(tl);

            _addElemButtons.Add(arr.path(), add);
            _removeElemButtons.Add(arr.path(), remove);
        }

        /// <summary>
        /// Rebuilds the whole table from _liveLights. It returns while parsing because
        /// OnDataChanged calls it itself once the parse has finished.
        /// </summary>
        void Update()
        {
            if (_parsing)
                return;

            SuspendLayout();

            _addElemButtons.Clear();
            _removeElemButtons.Clear();

            // Running height estimate. For example, with enabled on, one group and one element, it
            // is 30 + (CH+2) + (2CH+8) + (CH+8) multiplier + (CH+8) element + (CH+8) Add Element +
            // (CH+8) Add Group = 72 + 7·CH, where CH is UI.ControlHeight.
            _totalHeight = 30;

            _layout = new UI.TableLayout { Spacing = UI.TableSpacing, Rows = { new Label { Height = 6 } } };

            _layout.Rows.Add(new UI.AttrUI(_liveLights["enabled"], null, null, null, false).Row);
            _totalHeight += UI.ControlHeight + 2;

            // When enabled is false, only the checkbox row is shown; groups and their buttons are
            // left out.
            if (_liveLights["enabled"].asBool())
            {
                foreach (var group in _liveLights["groups"].inputs())
                {
                    var expander = new UI.Expander($"Group {group.index()}", null, false);
                    _layout.Rows.Add(expander);
                    _totalHeight += UI.ControlHeight * 2 + 8;

                    expander.CurrentRows.Add(new UI.AttrUI(group["multiplier"], null, this, null, false).Row);
                    expander.CurrentRows.Add(new UI.Label { Height = 2 });
                    _totalHeight += UI.ControlHeight + 8;

                    foreach (var elem in group["elements"].inputs())
                    {
                        // Each element row gets a picker callback that opens a modal list of
                        // "Environment", "Sun" and the names of document render materials whose
                        // TypeName is "Bella Emitter" or "Emission".
                        expander.CurrentRows.Add(new UI.AttrUI(elem, null, this, null, false, input => {
                            var dlg = new UI.Dialog("Choose element", 300, 400);

                            var lb = new UI.ListBox();
                            // Selecting an entry closes the dialog and sets the element's string;
                            // the change then reaches ApplyChangeToModel through the subscribed
                            // Observer.
                            lb.SelectedIndexChanged += (s, e) => { dlg.Close(); elem.set(lb.SelectedValue.ToString()); };

                            lb.Items.Add("Environment");
                            lb.Items.Add("Sun");

                            foreach (var emitter in Rhino.RhinoDoc.ActiveDoc.RenderMaterials)
                                if (emitter.TypeName == "Bella Emitter" || emitter.TypeName == "Emission")
                                    lb.Items.Add(emitter.Name);

                            dlg.Content = new UI.TableLayout() { Rows = { lb } };
                            dlg.ShowModalToRhino();
                        }).Row);
                        _totalHeight += UI.ControlHeight + 8;
                    }

                    AddNewElemButton(expander, group["elements"], "Element");
                    _totalHeight += UI.ControlHeight + 8;
                }

                AddNewElemButton(_layout, _liveLights["groups"], "Group");
                _totalHeight += UI.ControlHeight + 8;
            }

            _layout.Rows.Add(new Label());
            _panel.Content = _layout;

            ResumeLayout();

            UpdateHeight();
        }

        /// <summary>
        /// Last stored text that was parsed or written here; OnDataChanged skips text equal to it,
        /// including text this section has just written for a multiplier.
        /// </summary>
        string _lastBsa = string.Empty;
        /// <summary>
        /// True only during _scene.parse, so input changes fired while loading are ignored by
        /// Update and ApplyChangeToModel.
        /// </summary>
        bool _parsing = false;

        /// <summary>
        /// Reparses only when the key holds non-blank text that differs from _lastBsa, then
        /// rebuilds the table and hands the node to ChangeQueue.UpdateAllLiveLights. A missing,
        /// blank or unchanged key does nothing. With no dictionary at all, it only rebuilds from
        /// the current node.
        /// </summary>
        void OnDataChanged(object sender, Rhino.UI.Controls.DataSource.EventArgs e)
        {
            if (_disposed)
                return;

            // Set during a multiplier commit so the data change raised by SetRenderSettings does
            // not rebuild the table.
            if (_skipUpdate)
                return;

            var rs = RhinoSettings(false);
            var dict = rs?.GetRenderSettings()?.UserDictionary;

            if (dict != null)
            {
                if (dict.TryGetString("bella.settings.liveLights", out var ll))
                {
                    if (!string.IsNullOrWhiteSpace(ll) && ll != _lastBsa)
                    {   _lastBsa = ll;
                        _parsing = true;
                        _scene.parse(ll);
                        _parsing = false;
                        Update();
                        ChangeQueue.UpdateAllLiveLights(_liveLights);
                    }
                }
            }
            else
            {
                Update();
            }
        }

        /// <summary>
        /// Reruns OnDataChanged after loading, when a ViewModel is available to supply the stored
        /// text.
        /// </summary>
        protected override void OnLoadComplete(System.EventArgs e)
        {
            if (_disposed)
                return;

            base.OnLoadComplete(e);
            UpdateHeight();
            OnDataChanged(this, null);
        }

        /// <summary>
        /// Holds a back-reference to the section; every input change is passed on with a null
        /// value, since ApplyChangeToModel serializes the whole node rather than using the value.
        /// </summary>
        public class Observer : bella.NodeObserver {
            BellaLiveLights _ll = null;
            public Observer(BellaLiveLights ll) {
                _ll = ll;
            }

            override public void onInputChanged(bella.Input input) {
                if (input.name() != "multiplier")
                    _ll.ApplyChangeToModel(input, null);
                else
                    _ll.ApplyChangeToModel(input, null);
            }
        }

        bool _skipUpdate = false;

        /// <summary>
        /// Two paths. A multiplier change is first pushed to ChangeQueue directly; only when commit
        /// is true is it written to the dictionary, recorded in _lastBsa, and committed with both
        /// ChangeQueue and this section told to skip the resulting update. Any other input is
        /// written, committed under an undo record and followed by Update, since adding or removing
        /// entries changes the table.
        /// </summary>
        public void ApplyChangeToModel(bella.Input input, object value, RhinoSettings rs = null, bool commit = true)
        {
            if (_disposed) return;
            if (_parsing) return;

            if (rs == null) rs = RhinoSettings(true);
            var renderSettings = rs.GetRenderSettings();

            if (renderSettings == null)
                return;

            var dict = renderSettings.UserDictionary;
            if (dict == null) return;

            SuspendLayout();
            
            if (input.name() == "multiplier")
            {
                ChangeQueue.UpdateAllLiveLightsMultipliers(input);

                if (commit)
                {
                    var bsa = _liveLights.serialize();
                    // Records the written text as _lastBsa only when Set reports success, so the
                    // echo from SetRenderSettings is not reparsed.
                    if (dict.Set("bella.settings.liveLights", bsa))
                    {
                        _lastBsa = bsa;
                        var doc = Rhino.RhinoDoc.ActiveDoc;
                        // Without an active document, the dictionary has been changed but
                        // SetRenderSettings, undo and Update are skipped.
                        if (doc != null)
                        {
                            ChangeQueue.SkipNextRenderSettingsUpdate();
                            _skipUpdate = true;
                            // Wrapping SetRenderSettings in an undo record makes the edit undoable
                            // under "Set " plus the input's label.
                            var undo = doc.BeginUndoRecord("Set " + input.label());
                            rs.SetRenderSettings(renderSettings);
                            doc.EndUndoRecord(undo);
                            doc.Modified = true;
                            _skipUpdate = false;
                        }
                    }
                }
            }
            else
            { 
                if (dict.Set("bella.settings.liveLights", _liveLights.serialize()))
                {
                    var doc = Rhino.RhinoDoc.ActiveDoc;
                    if (doc != null)
                    {
                        var undo = doc.BeginUndoRecord("Set " + input.label());
                        rs.SetRenderSettings(renderSettings);
                        doc.EndUndoRecord(undo);
                        doc.Modified = true;

                        Update();
                    }
                }
            }

            ResumeLayout();
        }

        /// <summary>
        /// Only guards against disposal; the height estimate itself is accumulated in _totalHeight
        /// by Update.
        /// </summary>
        public override void UpdateHeight()
        {
            if (_disposed)
                return;
        }

        /// <summary>
        /// Builds a separate scene from the same definitions, parses the stored text and returns
        /// its liveLights node. When the settings, dictionary, key or text is missing or blank, it
        /// returns a new bella.Node() rather than null.
        /// </summary>
        public static bella.Node GetLiveLights(Rhino.Render.RenderSettings rs)
        {
            var dict = rs?.UserDictionary;
            if (dict != null)
            {
                if (dict.TryGetString("bella.settings.liveLights", out var ll))
                {
                    if (!string.IsNullOrWhiteSpace(ll))
                    {
                        var scene = new bella.Scene();
                        scene.parseDefs(defs);
                        scene.parse(ll);
                        return scene.findNode("liveLights");
                    }
                }
            }

            return new bella.Node();
        }

        /// <summary>
        /// A null doc passes null on through ?. and gets the fallback node.
        /// </summary>
        public static bella.Node GetLiveLights(Rhino.RhinoDoc doc)
        {
            return GetLiveLights(doc?.RenderSettings);
        }
    }
}
