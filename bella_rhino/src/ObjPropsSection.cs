/*
 * Builds a collapsible properties panel for an object page. The constructor creates an untitled
 * first expander, then passes the section to a caller-supplied builder that adds headers and rows.
 * Each added row goes into the most recently added expander. Input rows are indexed by content key
 * and control rows by a key the caller gives, for later lookup. Both lookups return null after
 * disposal, and disposal asks the page to remake the section unless the page itself is being
 * disposed.
 */
using bella;
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using static bella_rhino.UI;
using TableLayout = bella_rhino.UI.TableLayout;
using Expander = bella_rhino.UI.Expander;

namespace bella_rhino
{
    class ObjPropsSection : CustomSection
    {
        public override LocalizeStringPair Caption => new LocalizeStringPair(_caption, _caption);
        public IObjPropsPage Page { get; private set; }
        public bool PageDisposing { get; set; } = false;

        string _caption = "Object";
        TableLayout _outerTable;
        Expander _currentExpander = null;
        List<Expander> _expanders = new List<Expander>();
        public Dictionary<string, AttrUI> AttrUIs = new Dictionary<string, AttrUI>();
        public Dictionary<string, ControlRow> Ctrls = new Dictionary<string, ControlRow>();
        bool _disposed = false;

        public void AddHeader(string text)
        {
            var settings = new List<string>();

            // Each header starts a new expander that later rows fall into, and expanding or
            // collapsing it recomputes the section height.
            _currentExpander = new Expander(text, null, true, false);
            _currentExpander.IsExpanded = !settings.Contains(text);
            _currentExpander.Expanded += (s, e) => UpdateHeight();
            _currentExpander.Collapsed += (s, e) => UpdateHeight();
            _outerTable.Rows.Add(_currentExpander);
            _expanders.Add(_currentExpander);
        }

        /// <summary>
        /// Logs and returns null for a duplicate key; when the built row has no control, returns
        /// the AttrUI without registering or showing it.
        /// </summary>
        public AttrUI AddInputUI(Input input, Action<AttrUI> onBrowse = null, Action<AttrUI> onClear = null, Action<AttrUI> onChange = null)
        {
            var key = Types.ContentKey(input);
            if (AttrUIs.ContainsKey(key)) { bella.bella.logError($"Duplicate input name '{input.name()}' found in node type {input.node().type()}."); return null; }
            var attrUI = new AttrUI(input, null, null, null, Page, false, onBrowse, onClear, onChange);
            if (attrUI.Ctrl != null)
            {
                AttrUIs.Add(key, attrUI);
                _currentExpander.CurrentRows.Add(attrUI.Row);
            }
            return attrUI;
        }

        public void AddControlRow(string key, ControlRow row)
        {
            // Dictionary.Add throws on a duplicate key, unlike AddInputUI, which logs and returns
            // null.
            Ctrls.Add(key, row);
            _currentExpander.CurrentRows.Add(row.Row);
        }

        public void AddSeparator() => _currentExpander.AddSeparator(4);

        public void AddLabel() => _currentExpander.AddSeparator(4);

        public void AddFinalStretch() => _outerTable.Rows.Add(new Eto.Forms.Label());

        public ObjPropsSection(IObjPropsPage page, string caption, Action<ObjPropsSection> func)
        {
            _caption = caption;
            Page = page;

            Padding = Padding.Empty;
            // Holds any rows added before the builder first calls AddHeader.
            _currentExpander = new Expander("", null, true, false);
            _currentExpander.Expanded += (s, e) => UpdateHeight();
            _currentExpander.Collapsed += (s, e) => UpdateHeight();
            _expanders.Add(_currentExpander);
            Content = _outerTable = new TableLayout { Rows = { _currentExpander } };

            // Layout is suspended while the builder adds rows, so the table is laid out once at
            // ResumeLayout.
            _outerTable.SuspendLayout();
            _outerTable.Padding = new Padding(0, 0, 4, 0);
            func(this);
            AddFinalStretch();
            // Expanders left without rows have their padding cleared, such as the leading untitled
            // one when the builder starts with AddHeader.
            foreach (var header in _expanders) if (header.CurrentRows.Count == 0) header.ClearPadding();
            _outerTable.ResumeLayout();
        }

        protected override void Dispose(bool disposing)
        {
            // The flag stops a second Dispose from running, and the find methods and UpdateHeight
            // check it too.
            if (!_disposed)
            {
                _disposed = true;
                if (disposing)
                {
                    AttrUIs.Clear();
                    var page = Page;
                    if (page != null && !PageDisposing)
                        page.RemakeSection(true);
                }
                base.Dispose(disposing);
            }
        }

        public override void UpdateHeight()
        {
            if (_disposed)
                return;

            // On Rhino versions above 7 or on macOS, the section's own Height is used. Otherwise
            // the height is the table's vertical padding plus each expander's height; for example,
            // padding 0 with expanders of 120 and 40 gives 160.
            if (Rhino.RhinoApp.Version.Major > 7 || util.OnMacOS())
            {
                _totalHeight = Height;
                return;
            }

            _totalHeight = _outerTable.Padding.Vertical;
            foreach (var header in _expanders)
                _totalHeight += header.Height;
        }

        public AttrUI FindAttrUI(Input input) => _disposed ? null : AttrUIs.TryGetValue(Types.ContentKey(input), out var attrUI) ? attrUI : null;
        public ControlRow FindControlRow(string key) => _disposed ? null : Ctrls.TryGetValue(key, out var ctrl) ? ctrl : null;
        public void ShowHeader(string text, bool show)
        {
            // Matches the first expander whose text equals the given text; an unknown text does
            // nothing.
            var expander = _expanders.FirstOrDefault(x => x.Text == text);
            if (expander != null) expander.Visible = show;
        }
    }
}
