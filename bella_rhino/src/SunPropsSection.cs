/*
 * Shows a property section with one control, for the "size" input of a bella sun node. The sun
 * node lives in a helper scene built once by the static constructor, and all instances share it.
 * When a control changes, OnDataChanged passes the active document's render-settings user
 * dictionary and each control to UI.OnDataChanged. InternalChange stops the DataChanged event from
 * re-entering during that pass. ApplyChangeToModel and WriteScene write into the same dictionary,
 * from a single input or from another scene's sun.
 */
using System;
using System.Collections.Generic;

using Eto.Forms;
using Eto.Drawing;

using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.UI;
using Rhino.UI.Controls;
using Rhino.UI.Gumball;
using Rhino.Geometry;
using Rhino.Collections;
using Rhino.Render;
using Rhino.PlugIns;

namespace bella_rhino
{
  internal class SunPropsSection : CustomSection, IObjPropsPage
  {
    #region vars
    Panel _panel;
    UI.TableLayout _layout;

    /// <summary>
    /// Shared by every instance and created once in the static constructor, so each section's
    /// inputs refer to this same sun node.
    /// </summary>
    static bella.Scene _scene;
    static bella.Node _sun;

    /// <summary>
    /// Inputs shown by the section; _ctrls holds one AttrUI per input, in the same order.
    /// </summary>
    readonly List<bella.Input> _inputs;
    readonly List<UI.AttrUI> _ctrls;

    bool _disposed;
    /// <summary>
    /// True while InternalChange runs its action; OnDataChanged and nested InternalChange calls
    /// return early while it is set.
    /// </summary>
    bool _changingInternal;
    #endregion

    public override Rhino.UI.LocalizeStringPair Caption { get => new Rhino.UI.LocalizeStringPair("Bella Sun", "Bella Sun"); }

    #region static
    static SunPropsSection() {
      _scene = new bella.Scene();
      _scene.disableEvents();
      _scene.disableUndo();
      // Definitions are loaded before the node is created from the "sun" type name.
      _scene.loadDefs();
      _sun = _scene.rhCreateNode("sun");
    }

    /// <summary>
    /// Static, so setting it makes OnDataChanged ignore control changes in every instance at once.
    /// </summary>
    public static bool Updating { get; set; }
    #endregion

    #region ctor
    public SunPropsSection() {
      _disposed = false;
      _changingInternal = false;

      // Only the sun's "size" input is exposed; each input added here gets its own control row
      // below.
      _inputs = new List<bella.Input> { _sun["size"] };
      _ctrls = new List<UI.AttrUI>();

      foreach (var input in _inputs) _ctrls.Add(new UI.AttrUI(input, null, null, null, this));

      _panel = new Panel { Padding = new Padding(0, 0, 4, 0) };
      _panel.Content = _layout = new UI.TableLayout { Spacing = UI.TableSpacing };
      Content = _panel;

      _layout.Rows.Add(new Label { Height = 6 });
      foreach (var ctrl in _ctrls) _layout.Rows.Add(ctrl.Row);
      _layout.Rows.Add(new Label { }); // pad the bottom of the controls

      DataChanged += OnDataChanged;
    }

    ~SunPropsSection() {
      Dispose(false);
    }

    /// <summary>
    /// _disposed makes the managed cleanup run at most once; the finalizer passes false, so only
    /// base disposal runs there. Exceptions from base disposal are logged, not rethrown.
    /// </summary>
    protected override void Dispose(bool disposing) {
      if (!_disposed) {
        _disposed = true;
        if (disposing) {
          DataChanged -= OnDataChanged;
          _inputs.Clear();
          _ctrls.Clear();

          _panel = null;
          _layout = null;
        }
      }
      try {
        base.Dispose(disposing);
      } catch (Exception ex) {
        Log.ReportRhinoSdkError(string.Format("Unhandled exception in EtoCollapsibleSection.Dispose(bool): {0}", ex));
      }
    }

    public void RemakeSection(bool sectionBeingDisposed) {
      if (sectionBeingDisposed) return;
    }
    #endregion

    // avoids cyclic data validation calls
    private void InternalChange(Action a) {
      if (_disposed) return;
      if (_changingInternal) return;

      try {
        _changingInternal = true;
        DataChanged -= OnDataChanged;
        a();
      } finally {
        DataChanged += OnDataChanged;
        _changingInternal = false;
      }
    }

    private void OnDataChanged(object sender, Rhino.UI.Controls.DataSource.EventArgs e) {
      // Events are ignored after disposal, during an internal change, or while Updating is set.
      if (_disposed || _changingInternal || Updating) return;
      using (var docMod = new DocModifiedScope()) {
        var dict = RhinoDoc.ActiveDoc?.RenderSettings?.UserDictionary;
        // Without an active document or render-settings user dictionary nothing is written.
        if (dict == null) return;

        InternalChange(() => {
          foreach (var ctrl in _ctrls) {
            UI.OnDataChanged(dict, ctrl);
          }
        });

        // any logic that depends on changes to the controls can go here
        EnableControls();
      }
    }

    private UI.AttrUI FindUI(string name) {
      foreach (var ctrl in _ctrls) if (ctrl.Input.name() == name) return ctrl;
      return null;
    }

    private void EnableControls() {
    }
 
    protected override void OnLoadComplete(EventArgs e) {
      if (_disposed) return;

      base.OnLoadComplete(e);
      // Height is computed before the first OnDataChanged pass, which is called with null event
      // args.
      UpdateHeight();
      OnDataChanged(this, null);
    }

    public override void UpdateHeight() {
      if (_disposed) return;

      // on WIP versions the control is rendered correctly
      if (RhinoApp.Version.Major > 7 || util.OnMacOS()) {
        _totalHeight = base.Height;
        return;
      }

      // on release this approximation seems to work well
      _totalHeight = _panel.Padding.Vertical;
      _totalHeight += UI.RenderSettingsTableHeight(_layout) + 20;
    }

    /// <summary>
    /// Reads the sun of the given scene, not the static helper scene, and stores its size input in
    /// the active document's user dictionary.
    /// </summary>
    public static void WriteScene(bella.Scene scene) {
      var dict = RhinoDoc.ActiveDoc?.RenderSettings?.UserDictionary;
      if (dict == null) return;

      var sun = scene.sun();
      // Update first with the user data we received
      dict.SetInput(sun["size"]);
    }

    public void ApplyChangeToModel(bella.Input input, object value, bool commit = true) {
      var dict = RhinoDoc.ActiveDoc?.RenderSettings?.UserDictionary;
      if (dict == null) return;

      // ChangeQueue.UpdateSunInAllQueues runs only when UI.OnApplyChangeToModel returns true, and
      // nothing runs during a re-entrant call.
      InternalChange(() => { if (UI.OnApplyChangeToModel(dict, input, value)) ChangeQueue.UpdateSunInAllQueues(); });
    }
  }
}
