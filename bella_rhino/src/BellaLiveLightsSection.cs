/*
 * Builds the Live Lights panel of the render settings and keeps a bella liveLights node in step
 * with a serialized string stored under "bella.settings.liveLights" in the render settings user
 * dictionary. A static scene, loaded once with the node definitions, is shared by all instances;
 * each constructor clears it under a lock and creates a new liveLights node watched by a nested
 * Observer. Settings flow in through OnDataChanged, which parses the stored string into the scene
 * and rebuilds the controls with Update. Edits flow out through ApplyChangeToModel, which
 * serializes the node back into the dictionary under an undo record and passes changes to
 * ChangeQueue. The flags _parsing, _skipUpdate and _changingInternal stop these two paths from
 * setting each other off, and UpdateHeight estimates the section height from group and element
 * counts.
 */
using Eto.Forms;
using System;
using System.Collections.Generic;

namespace bella_rhino
{
    /// <summary>
    /// Owns one liveLights node; after structural edits and settings reloads, Update rebuilds the
    /// controls from scratch.
    /// </summary>
    class BellaLiveLightsSection : CustomSection, IRenderSettingsUI, IDisposable
    {
        Panel _panel = null;
        UI.TableLayout _layout = null;

        // to make sure things happen 1 at a time and don't collide
        static object _lock = new object();

        void debugout(string s)
        {
        }

        /// <summary>
        /// Fetches the render settings data source from the view model, asking for a writable one
        /// when forWrite is true; gives null when no view model is attached or the data is not
        /// RhinoSettings.
        /// </summary>
        public Rhino.Render.DataSources.RhinoSettings RhinoSettings(bool forWrite)
        {
            if (ViewModel == null) return null;
            return ViewModel.GetData(Rhino.UI.Controls.DataSource.ProviderIds.RhinoSettings, forWrite, true) as Rhino.Render.DataSources.RhinoSettings;
        }

        public override Rhino.UI.LocalizeStringPair Caption => new Rhino.UI.LocalizeStringPair("Live Lights", "Live Lights");

        Observer _observer = null;

        /// <summary>
        /// Shared by every instance; the static constructor replaces this first instance with a new
        /// scene that has events and undo disabled and the liveLights definitions loaded.
        /// </summary>
        static bella.Scene _scene = new bella.Scene();

        /// <summary>
        /// Runs once before first use. The definitions make liveLights a node with an enabled flag
        /// and a groups array whose items each hold a multiplier real (default 1, range 0 to 1000)
        /// and a string array of element names; GetLiveLights loads the same text into its own
        /// scene.
        /// </summary>
        static BellaLiveLightsSection()
        {
            _scene = new bella.Scene();
            _scene.disableEvents();
            _scene.disableUndo();


            // parse defs
            _scene.parseDefs(@"
        {
            ""node"": {
                ""abstract"": true,
                ""inputs"": { ""name"": { ""type"": ""string"" },
                            ""_libID"": { ""type"": ""string"" },
                            ""_libPrefix"": { ""type"": ""string"" } }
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
                                ""step"": 0.01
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
        }");
        }

        /// <summary>
        /// Node created by this instance in the shared scene; every row, serialization and height
        /// estimate reads it.
        /// </summary>
        bella.Node _liveLights = null;
        /// <summary>
        /// Buttons made by AddNewElemButton, keyed by the array input's path; Dictionary.Add throws
        /// on a repeated key, which is why Update empties both maps before rebuilding.
        /// </summary>
        Dictionary<string, Control> _addElemButtons = new Dictionary<string, Control>();
        Dictionary<string, Control> _removeElemButtons = new Dictionary<string, Control>();

        /// <summary>
        /// Clearing the shared scene drops any node left by an earlier instance, so the scene holds
        /// only this instance's liveLights node.
        /// </summary>
        public BellaLiveLightsSection()
        {
            lock (_lock)
            {
                _scene?.clearNodes();
                _observer = new Observer(this);
                _liveLights = _scene?.rhCreateNode("liveLights");
                // From here on, input changes on the node reach ApplyChangeToModel through the
                // observer.
                _liveLights.subscribe(_observer);
            }

            _panel = new Panel() { Padding = new Eto.Drawing.Padding(0, 0, 4, 0), Content = _layout = new UI.TableLayout() {
                 Spacing = UI.TableSpacing,
                 Rows = { new Label() { Height = 6 } }
            } };

            SetContent();

            DataChanged += OnDataChanged;
            // The handler is hooked first, then called once so that settings already stored in the
            // document are loaded and the rows are built right away.
            OnDataChanged(this, null);
        }

        ~BellaLiveLightsSection()
        {
            Dispose(false);
        }

        bool _disposed = false;

        /// <summary>
        /// Only the first call cleans up. With disposing true it unhooks the data handler and
        /// unsubscribes the observer from the node before shutting it down, so a late input change
        /// is ignored instead of reaching this section. base.Dispose runs on every call, and any
        /// exception from it is logged, not thrown.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;

                if (disposing)
                {
                    DataChanged -= OnDataChanged;

                    _panel = null;

                    _layout = null;

                    _liveLights.unsubscribe(_observer);
                    _observer.ShutDown();
                    _observer.TryDispose();
                    _observer = null;
                    _liveLights = null;
                }
            }

            try
            {
                base.Dispose(disposing);
            }
            catch (Exception e)
            {
                Log.ReportRhinoSdkError(string.Format("Unhandled exception in EtoCollapsibleSection.Dispose(bool): {0}", e));
            }
        }

        /// <summary>
        /// Adds a row with Add and Remove buttons that act on the end of the array input arr. The
        /// label sets the wording, the left indent (10 for Group, 40 otherwise) and how many items
        /// must remain. Both handlers call ApplyChangeToModel, whose non-multiplier branch saves
        /// the serialized node and, once the save succeeds, calls Update, which replaces the layout
        /// holding these buttons.
        /// </summary>
        public void AddNewElemButton(UI.TableLayout layout, bella.Input arr, string label)
        {
            var ctrlAdd = new Button() { Text = "Add " + label, Tag = arr };
            var btnRemove = new Button() { Text = "Remove", Tag = arr };

            ctrlAdd.Click += delegate (object s, EventArgs e)
            {
                arr.appendElement();
                ApplyChangeToModel(arr, null);
                btnRemove.Enabled = haveIt();
            };

            btnRemove.Click += delegate (object s, EventArgs e)
            {
                // Removes the last item: with three elements, index 2 is removed.
                arr.removeInput(arr.inputCount() - 1);
                ApplyChangeToModel(arr, null);
                btnRemove.Enabled = haveIt();
            };

            // Decides whether Remove is enabled. An element list may be emptied, but a group list
            // keeps at least one item: with one item, Element gives true and Group gives false;
            // with zero items both give false.
            bool haveIt()
            {
                return (label == "Element" && arr.inputCount() > 0) || arr.inputCount() > 1;
            }

            btnRemove.Enabled = haveIt();

            TableRow btnRow = new TableRow()
            {
                Cells = { ctrlAdd, btnRemove }
            };

            btnRow.Cells[0].ScaleWidth = true;
            btnRow.Cells[1].ScaleWidth = true;

            var childLayout = new TableLayout()
            {
                Padding = new Eto.Drawing.Padding(label == "Group" ? 10 : 40, 10, 10, 10), 
                Rows = { btnRow }
            };
            
            // UI.Expander is itself a UI.TableLayout here; rows added to an expander go into
            // CurrentRows instead of Rows.
            if(layout is UI.Expander expander)
                expander.CurrentRows.Add(childLayout);
            else
                layout.Rows.Add(childLayout);
            
            _addElemButtons.Add(arr.path(), ctrlAdd);
            _removeElemButtons.Add(arr.path(), btnRemove);
        }

        /// <summary>
        /// Rebuilds the section from the node: the enabled checkbox, then, while enabled, one
        /// expander per group holding its multiplier, its element rows and an Add/Remove pair,
        /// followed by a top-level Add/Remove pair for groups. It returns while _parsing is set,
        /// and OnDataChanged calls it again once parsing ends. UpdateHeight in the finally block
        /// sets _totalHeight again after the rows are built.
        /// </summary>
        void Update()
        {
            if (_disposed || _parsing) return;

            try
            {
                SuspendLayout();

                _addElemButtons.Clear();
                _removeElemButtons.Clear();

                _totalHeight = 30;// 6 + 24 (first pixel offset)

                // A new layout is filled and only swapped into the panel at the end, so the old
                // controls stay in place until the new set is complete.
                _layout = new UI.TableLayout()
                {
                    Spacing = UI.TableSpacing,
                    Rows = { new Label() { Height = 6 } }
                };

                _layout.Rows.Add(new UI.AttrUI(_liveLights["enabled"], null, null, null, null, false, null, null).Row);
                _totalHeight += 24;

                // Groups and their buttons appear only while enabled; UpdateHeight uses the same
                // test.
                if (_liveLights["enabled"].asBool())
                {
                    foreach (var group in _liveLights["groups"].inputs())
                    {
                        // The header shows the group's array index, e.g. Group 0 for the first
                        // group.
                        var exp = new UI.Expander($"Group {group.index()}");
                        _layout.Rows.Add(exp);
                        _totalHeight += 52; // expander + padding

                        exp.CurrentRows.Add(new UI.AttrUI(group["multiplier"], null, null, this, null, false, null, null).Row);
                        exp.CurrentRows.Add(new UI.Label() { Height = 2 });
                        _totalHeight += 30;

                        foreach (var elem in group["elements"].inputs())
                        {
                            // Each element row gets a delegate that opens a modal picker; choosing
                            // any entry closes the dialog and writes the chosen name into this
                            // element string.
                            exp.CurrentRows.Add(new UI.AttrUI(elem, null, null, this, null, false,
                                                            delegate (UI.AttrUI input)
                                                            {
                                                                var dlg = new UI.Dialog("Bella", 300, 400)
                                                                {
                                                                    Title = "Choose Live Lights element",
                                                                    Width = 340,
                                                                    Height = -1,
                                                                    Padding = new Eto.Drawing.Padding(10, 0, 10, 10)
                                                                };

                                                                // Three lists: scene-level sources, emitter
                                                                // materials and named lights. The same handler is
                                                                // attached to all three, so a selection in any list
                                                                // ends the dialog.
                                                                var lb1 = new UI.ListBox() { Height = 50 };
                                                                var lb2 = new UI.ListBox() { Height = 150 };
                                                                var lb3 = new UI.ListBox() { Height = 150 };
                                                                foreach (var lb in new[] { lb1, lb2, lb3 })
                                                                {
                                                                    lb.BackgroundColor = UI.PanelBackgroundColor;
                                                                    lb.SelectedIndexChanged += delegate (object s, EventArgs e)
                                                                    {
                                                                        dlg.Close();
                                                                        elem.set(lb.SelectedValue.ToString());
                                                                    };
                                                                }

                                                                lb1.Items.Add("Environment");
                                                                lb1.Items.Add("Sun");
                                                                // Only render materials whose TypeName is Bella
                                                                // Emitter or Emission are offered; with no active
                                                                // document this list stays empty.
                                                                var matTable = Rhino.RhinoDoc.ActiveDoc?.RenderMaterials;
                                                                if (matTable != null)
                                                                    if (matTable?.Count > 0)
                                                                        foreach (var mat in matTable)
                                                                            if (mat.TypeName == "Bella Emitter" ||
                                                                                mat.TypeName == "Emission")
                                                                                lb2.Items.Add(mat.Name);
                                                                // Lights with a blank name are skipped, which the
                                                                // header row above this list tells the user.
                                                                var lightTable = Rhino.RhinoDoc.ActiveDoc?.Lights;
                                                                if (lightTable != null)
                                                                    if (lightTable?.Count > 0)
                                                                        foreach (var light in lightTable)
                                                                            if (!string.IsNullOrWhiteSpace(light.Name))
                                                                                lb3.Items.Add(light.Name);

                                                                const int eh = 28;
                                                                var font = UI.ControlFontLarge;

                                                                dlg.Content = new UI.TableLayout()
                                                                {
                                                                    Spacing = UI.TableSpacing,
                                                                    Padding = UI.TablePadding,
                                                                    Rows = 
                                                                { 
                                                                    new TableRow { ScaleHeight = false , Cells = { new UI.Label() {  Height = eh, Font = font, AlignRight = false, Text = "Scene" } } },
                                                                    new TableRow { ScaleHeight = false , Cells = { lb1 } },
                                                                    new TableRow { ScaleHeight = false , Cells = { new UI.Label() {  Height = 6 } } },
                                                                    new TableRow { ScaleHeight = false , Cells = { new UI.Label() {  Height = eh, Font = font, AlignRight = false, Text = "Emitter materials" } } },
                                                                    new TableRow { ScaleHeight = false , Cells = { lb2 } },
                                                                    new TableRow { ScaleHeight = false , Cells = { new UI.Label() {  Height = 6 } } },
                                                                    new TableRow { ScaleHeight = false , Cells = { new UI.Label() {  Height = eh, Font = font, AlignRight = false, Text = "Rhino lights (must be named to appear here)" } } },
                                                                    new TableRow { ScaleHeight = false , Cells = { lb3 } },
                                                                }
                                                                };

                                                                dlg.ShowModalToRhino();
                                                            }, null, null, "").Row);

                            _totalHeight += 30;
                        }


                        // This pair edits the group's elements array; the pair added after the
                        // loop edits the groups array itself.
                        AddNewElemButton(exp, group["elements"], "Element");
                        _totalHeight += 30;
                    }

                    AddNewElemButton(_layout, _liveLights["groups"], "Group");
                    _totalHeight += 30;
                }

                _layout.Rows.Add(new Label());

                _panel.Content = _layout;
            }
            finally
            {
                UpdateHeight();
                ResumeLayout();
            }
        }

        /// <summary>
        /// Runs an action with OnDataChanged detached and _changingInternal set, so data events and
        /// model writes raised by the action are ignored. A nested call made while one is running
        /// returns without running its action. The handler is reattached in finally, even if the
        /// action throws.
        /// </summary>
        void InternalChange(Action a)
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

        bool _changingInternal = false;
        /// <summary>
        /// Last serialized string read or written; OnDataChanged reparses only when the stored
        /// string differs from it.
        /// </summary>
        string _lastBsa = string.Empty;
        /// <summary>
        /// Set while the shared scene parses a stored string; Update and ApplyChangeToModel return
        /// early during that time.
        /// </summary>
        bool _parsing = false;
        /// <summary>
        /// Set by the multiplier commit path around SetRenderSettings, so the data event that call
        /// raises neither reparses nor rebuilds.
        /// </summary>
        bool _skipUpdate = false;

        /// <summary>
        /// Reads the stored liveLights string from the read-only render settings. A new non-blank
        /// string is parsed into the shared scene, the rows are rebuilt and ChangeQueue gets the
        /// whole node. An unchanged, blank or missing string, or missing settings, only rebuilds
        /// the rows. The early return skips echoes of this section's own writes and updates made
        /// while BellaRenderSettingsSection is updating.
        /// </summary>
        void OnDataChanged(object sender, Rhino.UI.Controls.DataSource.EventArgs e)
        {
            if (_disposed || _skipUpdate || _changingInternal || BellaRenderSettingsSection.Updating)
                return;

            using (new DocModifiedScope())
                using (new RenderSettingsScope())
                {
                    if (RhinoSettings(false) is Rhino.Render.DataSources.RhinoSettings rs &&
                        rs.GetRenderSettings() is Rhino.Render.RenderSettings crs &&
                        crs.UserDictionary is Rhino.Collections.ArchivableDictionary cd)
                    {
                        if (cd.TryGetString("bella.settings.liveLights", out string bsa))
                            if (!string.IsNullOrWhiteSpace(bsa))
                                if (bsa != _lastBsa)
                                {
                                    _lastBsa = bsa;
                                    // While _parsing is set, input changes raised by the parse are
                                    // not written back to the settings, and the UI is not rebuilt
                                    // mid-parse.
                                    _parsing = true;
                                    _scene.parse(bsa);
                                    _parsing = false;
                                    Update();
                                    ChangeQueue.UpdateAllLiveLights(_liveLights);

                                    return;
                                }
                    }

                    Update();
                }
        }

        /// <summary>
        /// Detaches the panel; OnUnLoad calls this and OnLoadComplete reattaches it through
        /// SetContent.
        /// </summary>
        void ClearContent()
        {
            if (_disposed) return;

            Content = null;
        }

        void SetContent()
        {
            if (_disposed) return;

            Content = _panel;
            UpdateHeight();
        }

        protected override void OnUnLoad(EventArgs e)
        {
            if (_disposed) return;

            debugout("OnUnLoad");
            ClearContent();
            base.OnUnLoad(e);
        }

        /// <summary>
        /// Reattaches the panel, then reads the settings again, so a string stored while unloaded
        /// is parsed if it differs from _lastBsa.
        /// </summary>
        protected override void OnLoadComplete(EventArgs e)
        {
            if (_disposed) return;

            debugout("OnLoadComplete");
            SetContent();
            base.OnLoadComplete(e);

            OnDataChanged(this, null);
        }

        /// <summary>
        /// Writes an edit of input into the stored render settings. rs defaults to a writable
        /// RhinoSettings, and nothing happens without settings or a user dictionary. A multiplier
        /// edit sets the value when value is a double, updates live multipliers through ChangeQueue
        /// and serializes the node only when commit is true. Any other input is serialized and then
        /// followed by Update, since such edits can add or remove rows.
        /// </summary>
        public void ApplyChangeToModel(bella.Input input, object value, Rhino.Render.DataSources.RhinoSettings rs = null, bool commit = true)
        {
            if (_disposed || _parsing || _changingInternal || BellaRenderSettingsSection.Updating)
                return;

            if (rs == null) rs = RhinoSettings(true);
            var prs = rs?.GetRenderSettings();
            if (prs == null) return;
            var ud = prs?.UserDictionary;
            if (ud == null) return;

            // you can of course find the data type of an Input object, but it's so friggin obvious here...

            try
            {
                SuspendLayout();

                if (input.name() == "multiplier")
                {
                    if (value is double dvalue)
                        input.setReal(dvalue);

                    ChangeQueue.UpdateAllLiveLightsMultipliers(input);

                    if (commit)
                    {
                        var bsa = _liveLights.serialize();
                        // Set's result gates the undo record and the document update; on success
                        // the string is kept in _lastBsa, so a later data event carrying it is
                        // seen as unchanged.
                        if (ud.Set("bella.settings.liveLights", bsa))
                        {
                            _lastBsa = bsa;
                            var doc = Rhino.RhinoDoc.ActiveDoc;
                            if (doc != null)
                            {
                                // SkipNextRenderSettingsUpdate is called before the write, and
                                // _skipUpdate makes OnDataChanged return while SetRenderSettings
                                // runs; it is cleared right after.
                                ChangeQueue.SkipNextRenderSettingsUpdate();
                                _skipUpdate = true;
                                
                                // url to make RH do an undo that reverts custom values
                                using (new util.UndoHelper("Set " + input.label()))
                                    rs.SetRenderSettings(prs);

                                doc.Modified = true;
                                _skipUpdate = false;
                            }
                        }
                    }
                }
                else
                {
                    // Unlike the multiplier branch, _lastBsa is left as it is here, and Update
                    // rebuilds the rows directly after the write.
                    var bsa = _liveLights.serialize();
                    if (ud.Set("bella.settings.liveLights", bsa))
                    {
                        var doc = Rhino.RhinoDoc.ActiveDoc;
                        if (doc != null)
                        {
                            ChangeQueue.SkipNextRenderSettingsUpdate();

                            // url to make RH do an undo that reverts custom values
                            using (new util.UndoHelper("Set " + input.label()))
                                rs.SetRenderSettings(prs);
                            doc.Modified = true;

                            Update();
                        }
                    }
                }
            }
            finally
            {
                UpdateHeight();
                ResumeLayout();
            }
        }

        /// <summary>
        /// On Rhino 8 and later, or on macOS, the height is taken from Height as it is. Otherwise
        /// rows are counted in 22-pixel units: two for the checkbox area; per group, 3.9 plus one
        /// per element plus 0.625 (always added here, since this branch only runs below version 8);
        /// then two more for the group buttons and the trailing empty row. A disabled section is 44
        /// logical pixels, e.g. 66 at px 1.5.
        /// </summary>
        public override void UpdateHeight()
        {
            if (_disposed) return;

            if (Rhino.RhinoApp.Version.Major > 7 || util.OnMacOS())
                _totalHeight = Height; //don't do auto height calcs on accordion control for > 7 or OSX > 6 for now because they are proper controls
            else
            {
                // Logical-to-physical pixel scale: the parent window's screen, else the primary
                // screen, else 1.
                float px = ParentWindow?.Screen?.LogicalPixelSize ?? (Eto.Forms.Screen.PrimaryScreen?.LogicalPixelSize ?? 1.0f);

                if (!_liveLights["enabled"].asBool())
                    _totalHeight = (int)(44 * px);
                else
                {
                    // enabled checkbox + expander + padding
                    float elements = 2;

                    // interate through groups
                    foreach (var g in _liveLights["groups"].inputs())
                    {
                        elements++; // expander header
                        elements++; // padding
                        foreach (var e in g["elements"].inputs())
                            elements++; // element row
                        elements++; // add/remove
                        elements += 0.9f; // padding
                        if(Rhino.RhinoApp.Version.Major < 8)
                            elements += 0.625f; // custom mac padding
                    }

                    // top level add/remove
                    elements++;

                    // empty row to fix scroll issue
                    elements++;

                    // Example: one group with two elements gives 2 + 6.525 + 2 = 10.525 units;
                    // with Spacing.Height 4, Padding.Vertical 0 and px 1, this is 231.55 + 63.15 =
                    // 294.7, truncated to 294.
                    float height = elements * 22 + elements * _layout.Spacing.Height * 1.5f + _layout.Padding.Vertical;
                    _totalHeight = (int)(height * px);
                }
            }
        }

        /// <summary>
        /// Forwards node input changes to the section. ShutDown and Dispose both make it ignore
        /// further changes, and Dispose also drops the reference back to the section.
        /// </summary>
        class Observer : bella.NodeObserver, IDisposable
        {
            BellaLiveLightsSection _ll = null;
            bool _shutDown = false;
            public Observer(BellaLiveLightsSection ll)
            {
                _ll = ll;
            }
            public void ShutDown()
            {
                _shutDown = true;
            }
            public override void onInputChanged(bella.Input input)
            {
                // if ll section has been closed
                if (_disposed || _shutDown) return;

                // Multiplier changes are passed with commit false, so they reach ChangeQueue
                // without a settings write or an undo step; other inputs are saved and rebuild the
                // rows.
                if (input.name() != "multiplier")
                    _ll.ApplyChangeToModel(input, null, null, true);
                else
                    _ll.ApplyChangeToModel(input, null, null, false);
            }

            ~Observer()
            {
                Dispose(false);
            }

            public override void Dispose()
            {
                Dispose(true);
                System.GC.SuppressFinalize(this);
            }

            bool _disposed = false;

            /// <summary>
            /// The section reference is cleared only once, but base.Dispose is called on every
            /// call, including from the finalizer.
            /// </summary>
            public void Dispose(bool disposing)
            {
                if (!_disposed)
                {
                    _disposed = true;
                    _ll = null;
                }
                base.Dispose();
            }
        }

        /// <summary>
        /// Reads a liveLights node from the given render settings without touching the section's
        /// shared scene: a new scene gets the same definitions, the node is created and the stored
        /// string is parsed into it. Missing settings, dictionary or string, or a blank string,
        /// give bella.Node.Empty.
        /// </summary>
        public static bella.Node GetLiveLights(Rhino.Render.RenderSettings rs)
        {
            if (rs?.UserDictionary is Rhino.Collections.ArchivableDictionary d)
                if (d.TryGetString("bella.settings.liveLights", out string bsa))
                    if (!string.IsNullOrWhiteSpace(bsa))
                        {
                            var scene = new bella.Scene();
                            scene.parseDefs(@"
        {
            ""node"": {
                ""abstract"": true,
                ""inputs"": { ""name"": { ""type"": ""string"" },
                            ""_libID"": { ""type"": ""string"" },
                            ""_libPrefix"": { ""type"": ""string"" } }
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
                                ""step"": 0.01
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
        }");
                            var liveLights = scene.rhCreateNode("liveLights");
                            scene.parse(bsa);
                            return liveLights;
                        }

            return bella.Node.Empty;
        }

        /// <summary>
        /// A null document passes null settings, which gives bella.Node.Empty.
        /// </summary>
        public static bella.Node GetLiveLights(Rhino.RhinoDoc doc) =>
            GetLiveLights(doc?.RenderSettings);
    }
}
