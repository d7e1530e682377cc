/*
 * Builds an attribute panel for one render content type and keeps it in step with the contents
 * selected in Rhino's editor. The constructor adds a first unnamed section, then lets the content
 * prepend custom rows, lets Builder.ParseNode call back into AddHeader, AddInputUI, AddSeparator
 * and AddNewElemButton, and lets the content append its own rows. OnDataChanged runs on load and
 * whenever the section's data changes: it skips repeated identical updates, migrates old field
 * values, pushes values into the controls and refreshes the array buttons and the height. Edits go
 * the other way through ApplyChangeToModel and SetLinkDisabled, which write fields under undo and
 * mirror them into ChangeQueue. The static flags updatingUI and applyingChange keep the two
 * directions from triggering each other.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.Render;
using Rhino.UI;
using Rhino.UI.Controls;
using bella;
using util = bella_rhino.util;

namespace bella_rhino
{
  /// <summary>
  /// Section hosted by Rhino's content UI; the build callbacks below add rows to whichever expander
  /// is current.
  /// </summary>
  internal class ContentUI : CustomSection, IContentUI
  {
    // this gets messed up when min/max are set outside the initial range (for red colors)
    // but without it constructing the ui is too slow!
    readonly bool _needHeight = true;

    /// <summary>
    /// Root layout that receives expanders, array button rows and the final stretch in the order
    /// the build calls arrive.
    /// </summary>
    UI.TableLayout _outerTable = null;
    /// <summary>
    /// Target of AddInputUI, the custom UI methods and AddSeparator; it starts as the constructor's
    /// unnamed expander and is replaced by each AddHeader.
    /// </summary>
    UI.Expander _currentExpander = null;
    List<UI.Expander> _expanders = new List<UI.Expander>();
    /// <summary>
    /// Controls recorded per expander, with no duplicate entries within one list.
    /// </summary>
    Dictionary<UI.Expander, List<object>> _controlsByExpander = new Dictionary<UI.Expander, List<object>>();
    /// <summary>
    /// Keyed by Types.ContentKey(input); one key can hold several AttrUIs.
    /// </summary>
    Dictionary<string, List<UI.AttrUI>> _controls = new Dictionary<string, List<UI.AttrUI>>();
    /// <summary>
    /// Keyed by display name; Dictionary.Add throws if the same name is registered twice.
    /// </summary>
    Dictionary<string, Control> _customControls = new Dictionary<string, Control>();
    /// <summary>
    /// Keys of integer count fields that get Add/Remove buttons; OnDataChanged walks this list to
    /// set the buttons' enabled state.
    /// </summary>
    List<string> _arrayKeys = new List<string>();
    Dictionary<string, Control> _addElemButtons = new Dictionary<string, Control>();
    Dictionary<string, Control> _removeElemButtons = new Dictionary<string, Control>();
    bool _disposed = false;

    void debugout(string s)
    {
    }

    public IContent RenderContent { get; private set; }
    public string NodeType => RenderContent?.NodeType ?? string.Empty;

    public List<string> Excludes => RenderContent.Excludes;
    public override LocalizeStringPair Caption => new LocalizeStringPair("Attributes", "Attributes");

    /// <summary>
    /// True while OnDataChanged pushes values into controls, so change events raised by that push
    /// are ignored by ApplyChangeToModel and UpdateHeight; shared by every instance.
    /// </summary>
    static bool updatingUI = false;
    /// <summary>
    /// Dedupe state for OnDataChanged, also shared by every instance: last hash, how many times in
    /// a row it repeated, and a count of skipped updates.
    /// </summary>
    static ulong _prevHash = 0;
    static ulong _prevHashN = 0;
    static ulong _skipped = 0;
    static int _hashCount = 0;

    public static bool UpdatingUI => updatingUI;

    /// <summary>
    /// Reads the selection from the view model and keeps only items whose runtime type equals
    /// RenderContent's exact type, so subclasses and other types are dropped; returns an empty
    /// list, not null, when there is no data.
    /// </summary>
    public List<RenderContent> Selection(bool forWrite, bool autoChangeBracket)
    {
      var ret = new List<RenderContent>();
      var data = ViewModel.GetData(Rhino.UI.Controls.DataSource.ProviderIds.ContentSelection, forWrite, autoChangeBracket) as RenderContentCollection;
      if (data == null) return ret;
      // filter by type here, or else a longer RenderContentCollection causes updaing of controls when switching to other layers
      // whose controls list is shorter
      foreach (var o in data)
        if (o.GetType() == RenderContent.GetType())
          ret.Add(o as RenderContent);

      return ret;
    }
    public List<RenderContent> Selection(bool forWrite)
    {
        return Selection(forWrite, false);
    }

    /// <summary>
    /// Returns the raw collection, which can be null; callers wrap it in using.
    /// </summary>
    public RenderContentCollection ContentSelection(bool forWrite, bool autoChangeBracket)
    {
      var data = ViewModel.GetData(Rhino.UI.Controls.DataSource.ProviderIds.ContentSelection, forWrite, autoChangeBracket) as RenderContentCollection;
      return data;
    }

    /// <summary>
    /// Empties the writable selection, adds the given collection if it has items, and commits;
    /// returns false when there is no view model or no selection data.
    /// </summary>
    public bool SetSelection(RenderContentCollection collection)
    {
      if (ViewModel == null)
        return false;

      var data = ViewModel.GetData(Rhino.UI.Controls.DataSource.ProviderIds.ContentSelection, true, false) as RenderContentCollection;
      if (data == null)
        return false;

      data.Clear();
      if (collection?.Count() > 0)
        data.Add(collection);

      ViewModel.Commit(Rhino.UI.Controls.DataSource.ProviderIds.ContentSelection);

      return true;
    }

    /// <summary>
    /// Wraps the live dictionary, so controls added later show through the returned view.
    /// </summary>
    public ReadOnlyDictionary<string, List<UI.AttrUI>> AttrUIs => new ReadOnlyDictionary<string, List<UI.AttrUI>>(_controls);
    public List<string> HeaderNames => _expanders.Select(x => x.Text).ToList();

    /// <summary>
    /// Files the control under _currentExpander, so it must run after the control's row was added
    /// to that expander.
    /// </summary>
    void RecordControl(object ctrl)
    {
        if (!_controlsByExpander.ContainsKey(_currentExpander))
            _controlsByExpander.Add(_currentExpander, new List<object>());
        if (!_controlsByExpander[_currentExpander].Contains(ctrl))
            _controlsByExpander[_currentExpander].Add(ctrl);
    }

    /// <summary>
    /// Starts a new section; later rows go into it until the next AddHeader. Expanding it
    /// recomputes height and then asks every control that implements IUpdateSettings to refresh its
    /// settings.
    /// </summary>
    public void AddHeader(string text, bool expanded, Action onDelete)
    {
      _currentExpander = new UI.Expander(text, onDelete);
      _currentExpander.IsExpanded = expanded;
      _currentExpander.Expanded += (s,e) => {
        UpdateHeight();
      };
      _currentExpander.Collapsed += (s, e) => {
        UpdateHeight();
      };
      _outerTable.Rows.Add(_currentExpander);
      _expanders.Add(_currentExpander);

      _currentExpander.Expanded += (s,e) => {
        foreach (var kvpair in _controls)
          foreach (var ctrl in kvpair.Value)
            if (ctrl.Ctrl is UI.IUpdateSettings)
              (ctrl.Ctrl as UI.IUpdateSettings).UpdateSettings();

        _currentExpander.Invalidate(true);
      };
    }

    public void HideHeader(string text)
    {
      // Match is case-insensitive and only the first expander with that text is hidden or shown.
      var e = _expanders.FirstOrDefault(x => string.Compare(x.Text, text, ignoreCase: true) == 0);
      if (e != null)
        e.Visible = false;
    }
    public void ShowHeader(string text)
    {
      var e = _expanders.FirstOrDefault(x => string.Compare(x.Text, text, ignoreCase: true) == 0);
      if (e != null)
        e.Visible = true;
    }

    /// <summary>
    /// Adds Add and Remove buttons for an integer count field, keeping the count within 1 to 5.
    /// With a count of 5, Add changes nothing; with 1, Remove changes nothing. The key must be new,
    /// since the button dictionaries use Add.
    /// </summary>
    public void AddNewElemButton(string key)
    {
      var addButton = new Button
      {
        Text = "Add",
        Tag = key
      };
      var removeButton = new Button
      {
        Text = "Remove",
        Tag = key
      };
      addButton.Click += (s, e) => {
        var changed = false;
        if (Selection(true) is List<RenderContent> selList)
        {
          // These methods of adding and removing are temporaries for v1
          // Final solution will allow for incrementing array size without functional changes to the preview
          foreach (var rc in selList)
          {
            // A null content makes the whole test null, and ?? false skips it; contents without
            // the field are skipped too.
            if (rc?.Fields.TryGetValue(key, out int currentVal) ?? false)
            {
              if (currentVal < 5)
              {
                changed = true;
                // Each content's change gets its own undo record and is mirrored into every change
                // queue with the same new count.
                UI.CallWithUndo(rc, key, true, () => rc.Fields.SafeSet(key, currentVal + 1));
                ChangeQueue.SetArrayCountInAllQueues(rc, key, currentVal + 1);
              }
            }
          }
        }
        // Refreshes only when at least one content changed; the refresh also re-evaluates the
        // buttons' enabled state.
        if (changed)
          OnDataChanged(this, null);
      };
      removeButton.Click += (s, e) => {
        var changed = false;
        if (Selection(true) is List<RenderContent> selList)
        {
          foreach (var rc in selList)
          {
            if (rc?.Fields.TryGetValue(key, out int currentVal) ?? false)
            {
              if (currentVal > 1)
              {
                changed = true;
                UI.CallWithUndo(rc, key, true, () => rc.Fields.SafeSet(key, currentVal - 1));
                ChangeQueue.SetArrayCountInAllQueues(rc, key, currentVal - 1);
              }
            }
          }
        }
        if (changed)
          OnDataChanged(this, null);
      };
      var row = new TableRow
      {
        Cells = { addButton, removeButton }
      };
      row.Cells[0].ScaleWidth = true;
      row.Cells[1].ScaleWidth = true;
      var tbl = new Eto.Forms.TableLayout
      {
        Padding = 10,
        Rows = { row }
      };
      _outerTable.Rows.Add(tbl);
      _arrayKeys.Add(key);
      _addElemButtons.Add(key, addButton);
      _removeElemButtons.Add(key, removeButton);
    }
    /// <summary>
    /// Rows are added only when AttrUI produced a control; an input whose AttrUI has no control
    /// leaves only an empty list under its key.
    /// </summary>
    public void AddInputUI(Input input)
    {

      string contentKey = Types.ContentKey(input);

      if (!_controls.ContainsKey(contentKey))
        _controls.Add(contentKey, new List<UI.AttrUI>());
      var attrUI = new UI.AttrUI(input, null, this);
      if (attrUI.Ctrl != null)
      {
        _controls[contentKey].Add(attrUI);
        _currentExpander.CurrentRows.Add(attrUI.Row);
        RecordControl(attrUI);
        // The content's channel UI is inserted right after the uvCoord row, and only for
        // BellaTexture or BellaMaterial contents.
        if (input.name() == "uvCoord")
        {
          if (RenderContent is BellaTexture)
            RenderContent.AppendChannelUI(this);
          else if (RenderContent is BellaMaterial)
            RenderContent.AppendChannelUI(this);
        }

        // Before Rhino 8, text box widths are recalculated whenever this input's output-disabled
        // state changes.
        if (RhinoApp.Version.Major < 8 && attrUI.Ctrl is UI.TextBox)
          attrUI.OutputDisabledChanged += (s, e) => UpdateTextboxWidths();
      }

    }
    /// <summary>
    /// Row layout: name label, then the control with an empty trailing label in a scaling middle
    /// cell, then an empty label; the name must not repeat.
    /// </summary>
    public void PrependCustomUI(string name, Control ctrl)
    {
      if (ctrl != null)
      {
        var row = new TableRow(new List<TableCell>{ctrl, new UI.Label()});
        row.Cells[0].ScaleWidth = true;

        var wrapperRow = new TableRow(new List<TableCell>{new UI.Label{Text = name}, row, new UI.Label()});
        wrapperRow.Cells[1].ScaleWidth = true;

        _customControls.Add(name, ctrl);
        _currentExpander.CurrentRows.Add(wrapperRow);
        RecordControl(ctrl);
      }
    }

    /// <summary>
    /// Same row layout and uniqueness rule as PrependCustomUI; both add to the current expander at
    /// the point of the call.
    /// </summary>
    public void AppendCustomUI(string name, Control ctrl)
    {
      if (ctrl != null)
      {
        var row = new TableRow(new List<TableCell>{ctrl, new UI.Label()});
        row.Cells[0].ScaleWidth = true;

        var wrapperRow = new TableRow(new List<TableCell>{new UI.Label{Text = name}, row, new UI.Label()});
        wrapperRow.Cells[1].ScaleWidth = true;

        _customControls.Add(name, ctrl);
        _currentExpander.CurrentRows.Add(wrapperRow);
        RecordControl(ctrl);
      }
    }

    /// <summary>
    /// Returns null for a null, empty or unknown name.
    /// </summary>
    public Control GetCustomUI(string name)
    {
      if (string.IsNullOrEmpty(name)) return null;
      return _customControls.ContainsKey(name) ? _customControls[name] : null;
    }

    public void AddSeparator()
    {
      _currentExpander.AddSeparator(4);
      // A placeholder label is recorded so the expander's control list counts the separator.
      RecordControl(new Label {Text = "separator"});
    }

    public void AddFinalStretch()
    {
      // Added last by the constructor, after every section.
      _outerTable.Rows.Add(new Label{Height=2}); // this moves the edit fields way left!
    }

    /// <summary>
    /// Finalizer path: only marks the object disposed and skips unhooking events.
    /// </summary>
    ~ContentUI()
    {
      Dispose(false);
    }

    /// <summary>
    /// The first call with disposing true unhooks DataChanged and clears the control maps;
    /// _disposed is set first so event handlers and later calls stop early. base.Dispose runs on
    /// every call, and its exceptions are logged, not rethrown.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (!_disposed)
      {
        _disposed = true;
        if (disposing)
        {
          DataChanged -= OnDataChanged;
          _controls.Clear();
          _controlsByExpander.Clear();
        }
      }
      try
      {
        base.Dispose(disposing);
      }
      catch (Exception ex)
      {
        Log.ReportRhinoSdkError(string.Format("Unhandled exception in EtoCollapsibleSection.Dispose(bool): {0}", ex));
      }
    }

    /// <summary>
    /// Migrates fields saved under older API versions, then stamps the current version. Contents
    /// without an apiVersion field are left untouched. The version blocks are cumulative: content
    /// older than 23.1 passes through all three.
    /// </summary>
    public static void UpdateFields(RenderContent rc)
    {
      bella.Version curApiVersion = bella.bella.apiVersion();
      if (!rc.Fields.TryGetValue("apiVersion", out string rcVerStr))
        return;

      var rcApiVer = new bella.Version(rcVerStr);

      // after 23.0.0.0
      if (rcApiVer < new bella.Version(23, 1, 0, 0)) {
        // reimplementation may have different default parameter values from what was used in previous api version
        // previous version relied on reimplemenation to implement effective default value,
        // causing breaking changes in reimplementations
        // this requires explicit conversion of material parameters from previously saved file that has those default parameters
        // to new default parameter values, so that new version of reimplementation would produce expected result
        if (Types.IsBellaNodeType(rc, "voronoi")) {
          // Example: old scale 5 becomes 1 / (5 * 0.1) = 2.
          if (rc.Fields.TryGetValue("scale", out double scale))
            rc.Fields.SafeSet("scale", 1.0 / (scale * 0.1));
          if (rc.Fields.TryGetValue("space", out string space)) {
            // Both tests read the original value, so static becomes world and is not turned into
            // uniform afterwards.
            if (space == "world")
              rc.Fields.SafeSet("space", "uniform");
            if (space == "static")
              rc.Fields.SafeSet("space", "world");
          }
          // result color testing is showing same result as with new defaults
        } else if (Types.IsBellaNodeType(rc, "noise")) {
          // Example: old frequency 0.25 becomes scale 1 / 0.5 = 2; frequency itself is removed
          // further down.
          if (rc.Fields.TryGetValue("frequency", out double freq))
            rc.Fields.SafeSet("scale", 1.0 / (freq * 2));
          if (rc.Fields.TryGetValue("space", out string space)) {
            if (space == "world")
              rc.Fields.SafeSet("space", "uniform");
            if (space == "static")
              rc.Fields.SafeSet("space", "world");
          }
        } else if (Types.IsBellaNodeType(rc, "triplanar")) {
          if (rc.Fields.TryGetValue("space", out string space)) {
            if (space == "world")
              rc.Fields.SafeSet("space", "uniform");
            if (space == "static")
              rc.Fields.SafeSet("space", "world");
          }
        }
      }

      // after 23.3.0.0
      if (rcApiVer < new bella.Version(23, 4, 0, 0)) {
        if (Types.IsBellaNodeType(rc, "flakes")) {
          // Both old values are read before writing. Example: scale 2, size 0.1 gives size 0.2 and
          // density 0.1.
          if (rc.Fields.TryGetValue("scale", out double scale) && rc.Fields.TryGetValue("size", out double size)) {
            rc.Fields.SafeSet("size", scale * size);
            rc.Fields.SafeSet("density", size);
          }
          if (rc.Fields.TryGetValue("sizeVariation", out double sizeVariation))
            rc.Fields.SafeSet("variation", sizeVariation);
          if (rc.Fields.TryGetValue("normalStrength", out double normalStrength))
            rc.Fields.SafeSet("deviation", normalStrength);
        } else if (Types.IsBellaNodeType(rc, "scratches")) {
          // add overall scale param, leave rest from the defaults
          if (rc.Fields.TryGetValue("frequency", out double frequency) && rc.Fields.TryGetValue("thickness", out double thickness)) {
            // these values were chosen by manual comparison with old api version and matched the best
            var frq = frequency;
            var thi = thickness;
            // Example: frequency 100, thickness 0.02: frq = 1 / 2 = 0.5, thi = 0.5 * 0.02 * 0.5 =
            // 0.005, then scale = sqrt(0.5) ≈ 0.707. Width uses the reciprocal before the square
            // root.
            frq = 1.0 / (frq / 50.0);
            thi = frq * thi * 0.5;
            frq = Math.Sqrt(frq);
            rc.Fields.SafeSet("scale", frq);
            rc.Fields.SafeSet("width", thi);
          }
          // Written for every scratches content older than 23.4, whether or not the old fields
          // existed.
          rc.Fields.SafeSet("projection", "surface");
        }
      }

      // v24 after 23.5.0.0
      if (rcApiVer < new bella.Version(24, 1, 0, 0)) {
        if (Types.IsBellaNodeType(rc, "fileTexture")) {
          // invert should default to off when strict alpha on, copy old default to user fields when missing
          if (!rc.Fields.TryGetValue("strictAlpha", out bool strictAlpha))
            strictAlpha = true; // old default
          // Invert is forced off only when strict alpha is on and no borderColor child is linked.
          if (strictAlpha && rc.FindChild("borderColor") == null)
            rc.Fields.SafeSet("invert", false);

          // new border color default and legacy coloring for old content
          if (!rc.Fields.TryGetValue("borderColor", out Color4f c) )
            c = new Color4f(0.2f, 0.2f, 0.2f, 0.0f);
          // The border color is always stored with alpha 0, taken from the saved color or 0.2 grey
          // when none was saved.
          rc.Fields.SafeSet("borderColor", c.SetAlpha(0.0f));
        } else if (Types.IsBellaNodeType(rc, "grid")) {
          if (rc.Fields.TryGetValue("color", out Color4f c0))
            rc.Fields.SafeSet("color", c0.SetAlpha(c0.RgbAvg()));
          if (rc.Fields.TryGetValue("background", out Color4f c1))
            rc.Fields.SafeSet("background", c1.SetAlpha(c1.RgbAvg()));
        } else if (Types.IsBellaNodeType(rc, "checker")) {
          if (rc.Fields.TryGetValue("color1", out Color4f c0))
            rc.Fields.SafeSet("color1", c0.SetAlpha(c0.RgbAvg()));
          if (rc.Fields.TryGetValue("color2", out Color4f c1))
            rc.Fields.SafeSet("color2", c1.SetAlpha(c1.RgbAvg()));
        }
      }

      // Removes an old field if present; the calls below run at every version, so these fields
      // never remain after this method.
      void ni(string name) {
        // remove new integers
        if (rc.Fields.ContainsField(name)) {
          util.RemoveField(rc, name);
        }
      }

      if (Types.IsBellaNodeType(rc, "voronoi")) {
      } else if (Types.IsBellaNodeType(rc, "noise")) {
        ni("frequency");
      } else if (Types.IsBellaNodeType(rc, "triplanar")) {
      } else if (Types.IsBellaNodeType(rc, "flakes")) {
        ni("scale");
        ni("sizeVariation");
        ni("normalStrength");
      } else if (Types.IsBellaNodeType(rc, "scratches")) {
        ni("frequency");
        ni("thickness");
      }

      // update
      rc.Fields.SafeSet("apiVersion", curApiVersion.ToString());
    }

    /// <summary>
    /// Runs the migration only when some selected content lacks a "version" field. It reacquires
    /// the selection writable to migrate, then swaps the caller's list for a fresh read-only
    /// selection through ref.
    /// </summary>
    void UpdateFields(ref List<RenderContent> selection)
    {
      // recently added dynamic field
      if (!selection.Any(x => !x.Fields.ContainsField("version")))
        return;
      selection = Selection(true, autoChangeBracket: false);
      foreach (var rc in selection)
        UpdateFields(rc);
      selection = Selection(forWrite: false, autoChangeBracket: false);
    }

    // https://learn.microsoft.com/en-us/dotnet/api/system.diagnostics.conditionalattribute?view=net-6.0
    [System.Diagnostics.Conditional("DEBUG")]
    [System.Diagnostics.Conditional("PSEUDODEBUG")]
    static void DebugOut(string msg)
    {
      RhinoApp.InvokeOnUiThread(new Action(() => RhinoApp.WriteLine("contentui: " + msg)));
    }
    /// <summary>
    /// Main refresh. Returns early once disposed, and the whole update runs inside a
    /// DocModifiedScope.
    /// </summary>
    void OnDataChanged(object sender, Rhino.UI.Controls.DataSource.EventArgs e)
    {
      // before superclass dispose will die
      if (_disposed)
        return;

      using (new DocModifiedScope())
      {

        // collect selection

        var selection = Selection(false);
        // Selection never returns null, so this returns on an empty selection.
        if (selection?.Count == 0) return;

        // dedupe consecutive updates caused by other picked parameters, e. g. link wants to update "pattern cutoff" but it's set to zero by "enable feature" so skip one update

        bool skip = false;

        // The hash combines each content's name and RenderHash, then the sender's CppPointer or a
        // fixed string when the sender is not a ContentUI.
        ulong hsh = selection.Aggregate<RenderContent, ulong>(0, (i, rc) => i = bella.bella.hashCombine(i, rc.Name + rc.RenderHash));
        hsh = bella.bella.hashCombine(hsh, sender is ContentUI ? (sender as ContentUI).CppPointer.ToString() : "abcdefghijklmnopqrs");
        if (hsh != _prevHash)
          _prevHashN = 0;
        else
          _prevHashN++;

        // Trace: a new hash sets the count to 0 and updates; the same hash again sets 1 and still
        // updates; a third identical call sets 2 and is skipped, as are later ones until the hash
        // changes.
        if (hsh == _prevHash)
        {
          // before we had "1UL" here, but adding extra "Apply and render" caused some changes to be applied twice in viewport preview

          if (_prevHashN > 1)
          {
            skip = true;
          }
        }

        _prevHash = hsh;

        if (skip)
        {
          _skipped++;
        }
        else
        {
          // updatingUI is set only while values are pushed, so control events raised here do not
          // write back to the model.
          using (new BoolScope(() => updatingUI = true, () => updatingUI = false))
          {
            UpdateFields(ref selection);
            UI.OnDataChanged(selection, RenderContent.Prototype, this);
          }
        }

        // link button | picking a link will switch off contentui updates, so enable it back

        RenderContent.UpdateCustomUI(this);

        foreach (var key in _arrayKeys)
        {
          // The count comes from the last selected content that has the key; -1 when none does,
          // which enables Add and disables Remove. A count of 3 enables both.
          int count = -1;
          foreach (var rc in selection)
          {
            int val = 0;
            if (rc?.Fields.TryGetValue(key, out val) ?? false)
              count = val;
          }
          _addElemButtons[key].Enabled = count < 5;
          _removeElemButtons[key].Enabled = count > 1;
        }

        UpdateHeight();
      }
    }

    protected override void OnLoadComplete(EventArgs e)
    {
      if (_disposed)
        return;

      // First fill of the controls once the section has loaded.
      OnDataChanged(this, null);

      base.OnLoadComplete(e);
    }

    /// <summary>
    /// True when editing "ior" on a layer node whose first selected content's parent is a
    /// dielectric holding its own ior; value then carries that parent's ior.
    /// </summary>
    bool NeedDielectricIorFixed(List<RenderContent> sel, Input input, out RenderContent parent, out double value)
    {
      value = 1.5;
      parent = sel?.Count > 0 ? sel[0].Parent : null;
      return parent != null && input.name() == "ior" && input.node().isTypeOf("layer") && parent.TypeId == Types.TypeIDFor("dielectric") && parent.Fields.TryGetValue("ior", out value);
    }

    /// <summary>
    /// Same exact-type filtering as Selection, applied to a collection the caller already holds.
    /// </summary>
    List<RenderContent> ToList(RenderContentCollection col)
    {
        var sel0 = new List<RenderContent>();
        foreach (var o in col)
            if (o.GetType() == RenderContent.GetType())   // must filter by type manually, otherwise we crash when moving between layers because the controls
            {                                                      // won't be updated when changing content type
                sel0.Add(o as RenderContent);
            }
        return sel0;
    }

    static bool applyingChange = false;
    public static bool ApplyingChange => applyingChange;

    /// <summary>
    /// Field written with a new random number on each applied change to the selected contents.
    /// </summary>
    public static string HashBreakerKey => "___rcver___";

    /// <summary>
    /// Ignored after dispose, during a UI push, or while another change is being applied. With
    /// commit false, only the change queues are updated for live preview, with no field write or
    /// undo; otherwise fields are written under one undo record.
    /// </summary>
    public void ApplyChangeToModel(Input input, object value, RenderContent rc = null, bool commit = true)
    {
      // may not be alive during render (crash when opening historybrowervieew)
      if (_disposed)
        return;

      if (updatingUI)
      {
        return;
      }

      if (applyingChange)
        return;

      // is_undo_enabled_in_content_ui or else crash when rendering with sun color link

      using (new BoolScope(() => applyingChange = true, () => applyingChange = false))
      {
        if (!commit)
        {
          try
          {
            // Input types whose enum value is above 11 are left out of the queue update.
            bool skipFuncParams = (int)input.type() > 11;
            if (!skipFuncParams)
              using (var contents = ContentSelection(forWrite: false, autoChangeBracket: false))
              {
                ChangeQueue.UpdateInputInAllQueues(ToList(contents), input, value);
              }
          }
          catch (Exception e)
          {
            bella.bella.logError(e.ToString());
          }
          return;
        }

        using (var contents = ContentSelection(forWrite: true, autoChangeBracket: false))
        {
          if (contents == null)
            return;
          var sel = ToList(contents);

          using (var uh = new util.OptionalUndoHelper())
          {
            // we can do multi-item undo filtered by node type
            try
            {
              uh.BeginUndo("Set " + input.label());

              sel.ForEach(x => uh.BeginUIChange(x));

              // Evaluated before the write, so value2 holds the parent's ior as it was, and it is
              // restored after the layer change.
              bool needIorFixed = NeedDielectricIorFixed(sel, input, out RenderContent parent, out double value2);

              UI.OnApplyChangeToModel(sel, input, value, commit);

              if (needIorFixed)
                parent.Fields.SafeSet("ior", value2);

              ChangeQueue.UpdateInputInAllQueues(sel, input, value);

              void BreakHash(RenderContent x) { if (x == null) return; var f = x.Fields; if (f != null) f.SafeSet(HashBreakerKey, new Random().Next()); }

              sel.ForEach(BreakHash);

              // ApplyChangeToModel modifies data that does not result in model change for it can't be undone, so we skip material update after these changes
              ChangeQueue.SkipNextMaterialUpdate();

              sel.ForEach(x => uh.EndUIChange(x));

              RenderContent.UpdateCustomUI(this);

              UpdateHeight();
            }
            catch (Exception e)
            {
              bella.bella.logError(e.ToString());
            }
          }
        }
      }
    }

    /// <summary>
    /// Suffix appended to the content key to form the boolean field that marks an input's output as
    /// disabled.
    /// </summary>
    public static readonly string OutputDisabledKeyMod = "_od";

    // result meaning depends on current KEY context
    // so it can be in OR out disabled
    // KEY context can be indirectly controlled by enabling mixer, extender etc
    // i. e. by changing what is being outputted

    public static bool IsOutputDisabled(Input input, RenderContent rc) {
      // True only when the field exists and holds true; a null content or null fields gives false.
      string key = Types.ContentKey(input) + OutputDisabledKeyMod;
      bool value = false;
      return rc?.Fields?.ContainsField(key) == true && rc != null && rc.Fields?.TryGetValue(key, out value) == true && value == true;
    }

    /// <summary>
    /// Only the first selected content decides the result.
    /// </summary>
    public bool IsLinkDisabled(Input input, List<RenderContent> selection)
    {
      if (selection?.Count < 1) return false;
      return IsOutputDisabled(input, selection.FirstOrDefault());
    }

    /// <summary>
    /// Writes the disabled flag on each selected content under one undo record, mirrors it into the
    /// queues, and then follows the same hash, skip and refresh steps as ApplyChangeToModel.
    /// </summary>
    public void SetLinkDisabled(Input input, bool disabled)
    {
      using (var rc = ContentSelection(forWrite: true, autoChangeBracket: false))
      {
        if (rc == null)
          return;
        var sel0 = ToList(rc);

        using (var uh = new util.OptionalUndoHelper())
        {
          try
          {
            uh.BeginUndo((disabled ? "Disable" : "Enable") + " " + input.label() + " output");

            sel0.ForEach(x => uh.BeginUIChange(x));

            string key = Types.ContentKey(input) + OutputDisabledKeyMod;

            foreach (var i in sel0)
              i.Fields.SafeSet(key, disabled);

            ChangeQueue.UpdateInputLinkDisabledInAllQueues(sel0, input, disabled);

            void BreakHash(RenderContent x) { if (x == null) return; var f = x.Fields; if (f != null) f.SafeSet(HashBreakerKey, new Random().Next()); }

            sel0.ForEach(BreakHash);

            // ApplyChangeToModel modifies data that does not result in model change for it can't be undone, so we skip material update after these changes
            ChangeQueue.SkipNextMaterialUpdate();

            sel0.ForEach(x => uh.EndUIChange(x));

            RenderContent.UpdateCustomUI(this);

            UpdateHeight();
          }
          catch (Exception e)
          {
            bella.bella.logError(e.ToString());
          }
        }
      }
    }

    /// <summary>
    /// Skipped after dispose, during a UI push, when _needHeight is false, or when already running.
    /// </summary>
    public override void UpdateHeight()
    {
      if (!_disposed && !updatingUI && _needHeight && !updatingHeight)
      {
        try
        {
          this.SuspendLayout();
          updatingHeight = true;

          // delayed clipping it seems is the reason of uncovering the empty space
          var LogicalPixelSize = this.ParentWindow?.Screen?.LogicalPixelSize ?? Screen.PrimaryScreen?.LogicalPixelSize ?? 1.0f;
          // Padding shrinks with pixel scale: at 1.0, hgtPad is 16, hgtPad2 16 and hgtPad3 12; at
          // 1.5 they are 8, 8 and 6; at 2.0 all are 0.
          var hgtPad = ((16.0f - ((LogicalPixelSize - 1) * 16.0f)));
          int hgtPad2 = (int)hgtPad; // gradually hide the gap between controls
          int hgtPad3 = (int)(hgtPad * 0.75f);

          // Set Total Height (any AttrUI can be collapsed even while its parent section is expanded), tone down height when section collapsed

          _totalHeight = _outerTable.Padding.Vertical;
          foreach (var expander in _expanders)
            if (expander.Visible)
            {
              // Hidden expanders add nothing; an expanded Mapping section gets an extra 22 plus
              // hgtPad2, other expanded sections get hgtPad3, and collapsed ones add only their
              // height.
              if (expander.IsExpanded && expander.Text == "Mapping")
                _totalHeight += expander.Height + 22 + hgtPad2;
              else if (expander.IsExpanded)
                _totalHeight += expander.Height + hgtPad3;
              else
                _totalHeight += expander.Height;
            }

          // Each visible Add button row contributes its minimum-size height plus hgtPad2.
          foreach (var addButton in _addElemButtons)
            if (addButton.Value.Visible)
              _totalHeight += Extensions.MinimumSize(addButton.Value, 40, 23).Height + hgtPad2;

          UpdateTextboxWidths();

          debugout($"total height: {_totalHeight}");
        }
        catch (Exception ex)
        {
          bella.bella.logError($"{ex}");
        }
        finally
        {
          // Layout resumes and the reentry flag is cleared even after a logged exception.
          this.ResumeLayout();
          updatingHeight = false;
        }
      }
    }
    bool updatingHeight = false;

    void OnSizeChanged(object sender, EventArgs e)
    {
      UpdateTextboxWidths();
    }

    /// <summary>
    /// Only for Rhino 7 and earlier and only once the section has a positive width; each AttrUI
    /// receives the section width.
    /// </summary>
    public void UpdateTextboxWidths()
    {
      // per SetAutoSizing on macOS
      if (RhinoApp.Version.Major > 7)
        return;

      if (this.Width <= 0)
        return;

      foreach (var kvpair in AttrUIs)
        foreach (var attrUI in kvpair.Value)
          attrUI?.UpdateTextboxWidth(Width);
    }

    /// <summary>
    /// Build order matters: custom rows first, then the parsed node's rows, then appended custom
    /// rows, then the final stretch.
    /// </summary>
    public ContentUI(IContent renderContent)
    {
      // needheight required under conditions
      if (RhinoApp.Version.Major > 7 || util.OnMacOS())
        _needHeight = false;

      RenderContent = renderContent;
      Padding = Padding.Empty;

      // To make the code shorter, create a dummy expander instead of having a null state
      _currentExpander = new UI.Expander("", null);
      _currentExpander.Expanded += (s, e) => {
        UpdateHeight();
      };
      _currentExpander.Collapsed += (s, e) => {
        UpdateHeight();
      };
      _expanders.Add(_currentExpander);

      Content = _outerTable = new UI.TableLayout()
      {
        Rows = { _currentExpander }
      };

      // Layout stays suspended while all rows are added and resumes once at the end.
      _outerTable.SuspendLayout();

      renderContent.PrependCustomUI(this);

      Builder.ParseNode(renderContent.Prototype, Excludes, null, this);

      renderContent.AppendCustomUI(this);

      AddFinalStretch();

      // Expanders that received no rows, such as an unused unnamed one, have their padding
      // removed.
      foreach (UI.Expander expander in _expanders)
        if (expander.CurrentRows.Count == 0)
          expander.ClearPadding();

      _outerTable.ResumeLayout();

      // The DataChanged event occurs when the DataContext of a Section changes
      DataChanged += OnDataChanged;

      SizeChanged += OnSizeChanged;
    }
  }
}
