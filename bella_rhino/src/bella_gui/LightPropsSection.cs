/*
 * Builds a collapsible properties section for lights in Rhino's object properties panel. The
 * constructor creates an outer table holding an untitled expander, then passes the section to a
 * caller-supplied callback that fills it through AddHeader, AddInputUI, AddControlRow and
 * AddSeparator. Rows always go into the most recently added expander and are also kept in two
 * dictionaries for later lookup until the section is disposed. Height is recomputed whenever an
 * expander expands or collapses, and disposal asks the owning LightPropsPage to rebuild its
 * section unless the page itself is being torn down.
 */
using bella;
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;
using System;
using System.Collections.Generic;

namespace bella_gui
{
    namespace UI
    {
        public class LightPropsSection : CustomSection
        {
            string _caption;
            TableLayout _outerTable;
            Expander _currentExpander;
            List<Expander> _expanders;
            public Dictionary<string, AttrUI> AttrUIs;
            public Dictionary<string, ControlRow> Ctrls;
            bool _disposed;

            public override LocalizeStringPair Caption { get { return new LocalizeStringPair(_caption, _caption); } }
            public IObjPropsPage Page { get; private set; }
            public bool PageDisposing { get; set; }

            public void AddHeader(string text)
            {
                // The list is empty, so every header's expander starts expanded.
                var headersFalseByDefault = new List<string>();
                _currentExpander = new Expander(text);
                _currentExpander.Expanded += (s, e) => { UpdateHeight(); };
                _currentExpander.Collapsed += (s, e) => { UpdateHeight(); };
                _currentExpander.IsExpanded = !headersFalseByDefault.Contains(text);
                _outerTable.Rows.Add(_currentExpander);
                _expanders.Add(_currentExpander);
            }
            /// <summary>
            /// Inputs are keyed by ContentKey. A repeated key is logged as an error and skipped,
            /// and a row whose AttrUI produced no control is neither stored nor shown.
            /// </summary>
            public void AddInputUI(Input input, Action<Input> onBrowse = null)
            {
                var attr = input.ContentKey();
                if (AttrUIs.ContainsKey(attr))
                {
                    bella.bella.logError("Duplicate input name '" + input.name() + "' found in node type " + input.node().type() + ".");
                }
                else
                {
                    var row = new AttrUI(input, null, null, Page, false, onBrowse);
                    if (row.Ctrl != null)
                    {
                        AttrUIs.Add(attr, row);
                        _currentExpander.CurrentRows.Add(row.Row);
                    }
                }
            }
            public void AddControlRow(string key, ControlRow row)
            {
                // Dictionary.Add throws if the key is already present, so each control key can be
                // used only once per section.
                Ctrls.Add(key, row);
                _currentExpander.CurrentRows.Add(row.Row);
            }
            public void AddSeparator()
            {
                _currentExpander.AddSeparator();
            }
            public void AddFinalStretch()
            {
                _outerTable.Rows.Add(new Label());
            }

            public LightPropsSection(IObjPropsPage page, Action<LightPropsSection> func)
                : base()
            {
                _caption = "Light";
                _currentExpander = null;
                _expanders = new List<Expander>();
                AttrUIs = new Dictionary<string, AttrUI>();
                Ctrls = new Dictionary<string, ControlRow>();
                _disposed = false;

                Page = page;
                Padding = new Padding(0);

                // An untitled expander exists from the start, so rows added before the first
                // AddHeader still have a container.
                _currentExpander = new Expander("");
                _currentExpander.Expanded += (s, e) => { UpdateHeight(); };
                _currentExpander.Collapsed += (s, e) => { UpdateHeight(); };
                _expanders.Add(_currentExpander);
                _outerTable = new TableLayout
                {
                    Rows =
                {
                    _currentExpander
                }
                };
                Content = _outerTable;
                // Layout stays suspended while the callback fills the table, and it resumes only
                // after the stretch row and the padding cleanup.
                _outerTable.SuspendLayout();
                _outerTable.Padding = new Padding(10);
                func(this);
                AddFinalStretch();
                // Expanders that received no rows have their padding cleared; an example is the
                // untitled one when the callback starts with AddHeader.
                foreach (var exp in _expanders) if (exp.CurrentRows.Count == 0) exp.ClearPadding();
                _outerTable.ResumeLayout();
            }

            protected override void Dispose(bool disposing)
            {
                // The _disposed guard makes repeated Dispose calls skip the rebuild, and
                // PageDisposing lets the page dispose its section without triggering RemakeSection
                // on itself.
                if (disposing && !_disposed)
                {
                    _disposed = true;
                    var page = Page as LightPropsPage;
                    if (page != null)
                    {
                        if (!PageDisposing)
                            page.RemakeSection();
                    }
                }
                base.Dispose(disposing);
            }

            public override void UpdateHeight()
            {
                // Example: a padding of 10 on each side gives 20, and two expanders 100 and 40
                // high bring _totalHeight to 160.
                _totalHeight = _outerTable.Padding.Vertical;
                foreach (var exp in _expanders)
                    _totalHeight += exp.Height;
            }

            public AttrUI FindAttrUI(Input input)
            {
                // Returns null once disposed, so callers must handle a missing row; otherwise the
                // lookup uses the same ContentKey as AddInputUI.
                if (_disposed) return null;
                AttrUI ret;
                return AttrUIs.TryGetValue(input.ContentKey(), out ret) ? ret : null;
            }
            public ControlRow FindControlRow(string key)
            {
                if (_disposed) return null;
                ControlRow ret;
                return Ctrls.TryGetValue(key, out ret) ? ret : null;
            }


            void OnFileUIMonitorSelectionChanged(object s, EventArgs e)
            {
                UpdateHeight();
            }
            void OnFileUIMonitorLayoutChanged(object s, EventArgs e)
            {
                UpdateHeight();
            }
        }
    }
}
