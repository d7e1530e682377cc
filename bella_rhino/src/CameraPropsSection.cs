/*
 * Builds a camera properties section that shows bella node inputs as controls grouped under
 * collapsible expanders. The constructor creates an untitled expander and suspends layout. It then
 * runs the caller's builder, which calls AddHeader, AddInputUI and AddSeparator in order, each
 * call adding to the most recent expander. Controls are registered in Ctrls under a
 * node-type-plus-content key so FindUI can return them later. Disposing clears that registry and
 * asks a CameraPropsPage to rebuild the section unless PageDisposing is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using Rhino.Render;
using Rhino.Runtime.InteropWrappers;
using Rhino.UI;
using Rhino.UI.Forms;


using Eto.Forms;
using Eto.Drawing;

namespace bella_rhino
{
    internal class CameraPropsSection : CustomSection, IDisposable
    {
        /// <summary>
        /// The same text serves as both strings of the pair.
        /// </summary>
        public override Rhino.UI.LocalizeStringPair Caption { get => new Rhino.UI.LocalizeStringPair(_caption, _caption); }
        public IObjPropsPage Page { get; private set; }
        /// <summary>
        /// When true, Dispose does not ask the page to rebuild this section.
        /// </summary>
        public bool PageDisposing { get; set; }
        string _caption = "Camera";
        UI.TableLayout _outerTable;
        UI.Expander _currentExpander = null;
        List<UI.Expander> _expanders = new List<UI.Expander>();
        public Dictionary<string, UI.AttrUI> Ctrls = new Dictionary<string, UI.AttrUI>();

        public void AddHeader(string text, bool invisible = false)
        {
            // Only headers whose text exactly matches one of these start collapsed; every other
            // header starts expanded.
            List<string> collapsedHeaders = new List<string> { "Common", "UV Space", "Filter" };
            // Starts a new group; later AddInputUI and AddSeparator calls fill this expander until
            // the next AddHeader.
            _currentExpander = new UI.Expander(text, null, true, invisible);
            _currentExpander.IsExpanded = !collapsedHeaders.Contains(text);
            // Expanding or collapsing changes the section's height, so it is recomputed.
            _currentExpander.Expanded += (s, e) => { UpdateHeight(); };
            _currentExpander.Collapsed += (s, e) => { UpdateHeight(); };
            _outerTable.Rows.Add(_currentExpander);
            _expanders.Add(_currentExpander);
        }

        public void ShowHeader(string text, bool show)
        {
            // Matches by displayed text; only the first expander with that text is changed, and
            // unknown text does nothing.
            var expander = _expanders.FirstOrDefault(x => x.Text == text);
            if (expander != null)
                expander.Visible = show;
        }

        /// <summary>
        /// Prefixing the node type keeps equal content keys from different node types apart.
        /// </summary>
        string InputKey(bella.Input input) => input.node().type() + "." + Types.ContentKey(input);
        public void AddInputUI(
            bella.Input input,
            bool callsCommands = false,
            Action<UI.AttrUI> onBrowse = null,
            string tooltip = ""
        )
        {
            string key = InputKey(input);
            // On a repeated key the error is logged and the first control stays registered; no
            // second control is shown.
            if (Ctrls.ContainsKey(key))
            {
                bella.bella.logError($"Duplicate input name '{input.name()}' found in node type {input.node().type()}.");
            }
            else
            {
                var ctrl = new UI.AttrUI(input, null, null, null, Page, callsCommands, onBrowse, null, null, tooltip);
                // Controls with no Ctrl are neither registered nor added, so FindUI returns null
                // for them.
                if (ctrl.Ctrl != null)
                {
                    Ctrls.Add(key, ctrl);
                    _currentExpander.CurrentRows.Add(ctrl.Row);
                }
            }
        }

        public void AddSeparator()
        {
            _currentExpander.AddSeparator(4);
        }

        public void AddFinalStretch()
        {
            // Adds empty row that stretches height to avoid vertical centering on ui
            _outerTable.Rows.Add(new Label());
        }

        public CameraPropsSection(IObjPropsPage page, Action<CameraPropsSection> func)
            : base()
        {
            Page = page;
            Padding = Padding.Empty;

            // Gives inputs added before any AddHeader a container to go into.
            _currentExpander = new UI.Expander("", null, true, false);
            _currentExpander.Expanded += (s, e) => { UpdateHeight(); };
            _currentExpander.Collapsed += (s, e) => { UpdateHeight(); };
            _expanders.Add(_currentExpander);

            UI.TableLayout tl = new UI.TableLayout()
            {
                Rows = { _currentExpander }
            };
            Content = _outerTable = tl;

            // Layout stays suspended while the builder adds rows and is resumed once the whole
            // section is built.
            _outerTable.SuspendLayout();
            _outerTable.Padding = new Padding(0, 0, 4, 0);

            func(this);

            AddFinalStretch();

            // Empty expanders, such as the untitled one when the builder starts with a header,
            // lose their padding so they take no space.
            foreach(var expander in _expanders)
                if (expander.CurrentRows.Count == 0)
                    expander.ClearPadding();

            _outerTable.ResumeLayout();
        }

        ~CameraPropsSection()
        {
            // The finalizer path skips clearing controls and the rebuild request.
            Dispose(false);
        }

        bool _disposed = false;

        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // Marked first so repeated Dispose calls skip this block; base.Dispose below still
                // runs on every call.
                _disposed = true;

                if (disposing)
                {
                    Ctrls.Clear();
                    // Ask the page to recreate this section,
                    // for instance because apply has been clicked
                    // or the selection has changed
                    if (Page is CameraPropsPage page && !PageDisposing)
                        page.RemakeSection(true);
                }
            }

            // Exceptions from base disposal are logged, not rethrown.
            try
            {
                base.Dispose(disposing);
            }
            catch (Exception ex)
            {
                Log.ReportRhinoSdkError(
                    string.Format(@"Unhandled exception in EtoCollapsibleSection.Dispose(bool): {0}", ex)
                );
            }
        }

        public override void UpdateHeight()
        {
            if (_disposed) return;
            // On Rhino versions above 7, or on macOS, the control's own Height is used. Otherwise
            // the height is the table's vertical padding plus each expander's height.
            if (RhinoApp.Version.Major > 7 || util.OnMacOS())
            {
                _totalHeight = Height;
            }
            else
            {
                _totalHeight = _outerTable.Padding.Vertical;
                foreach (var expander in _expanders)
                    _totalHeight += expander.Height;
            }
        }

        public UI.AttrUI FindUI(bella.Input input)
        {
            // After disposal no control is returned.
            if (_disposed) return null;
            return Ctrls.TryGetValue(InputKey(input), out var c) ? c : null;
        }
    }
}
