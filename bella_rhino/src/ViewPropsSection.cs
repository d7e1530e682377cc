/*
 * Builds the collapsible Eto layout for the camera page: an outer table of expanders, one per
 * header, each holding rows of input controls. The constructor runs the caller's callback to fill
 * the table while layout is suspended. It then adds a trailing stretch row and removes padding
 * from expanders left empty. Controls are also kept by key in Ctrls so the owning page can refresh
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Runtime;
using Rhino.UI;
using Rhino.Display;
using Rhino.Geometry;
using Eto.Forms;
using Eto.Drawing;

namespace bella_rhino
{
    public class ViewPropsSection: CustomSection
    {
        private string _caption = "Camera";
        public override LocalizeStringPair Caption
        {
            get { return new LocalizeStringPair(_caption, _caption); }
        }

        private UI.TableLayout _outerTable;
        private UI.Expander _currentExpander = null;
        private List<UI.Expander> _expanders = new List<UI.Expander>();

        public Dictionary<string, UI.AttrUI> Ctrls = new Dictionary<string, UI.AttrUI>();
        public IObjPropsPage Page { get; private set; }

        public ViewPropsSection(IObjPropsPage page, Action<ViewPropsSection> func)
        {
            Page = page;
            Padding = new Eto.Drawing.Padding(0);

            // A captionless first expander holds any inputs added before the first header. When
            // the callback starts with a header, as the camera page does, it stays empty and loses
            // its padding below.
            _currentExpander = new UI.Expander("");
            _expanders.Add(_currentExpander);
            _outerTable = new UI.TableLayout
            {
                Rows = { _currentExpander }
            };
            Content = _outerTable;

            _outerTable.SuspendLayout();
            _outerTable.Padding = new Padding(10);

            func(this);
            AddFinalStretch();

            // remove padding from empty expanders
            foreach (var exp in _expanders)
                if (exp.Rows.Count == 0)
                    exp.ClearPadding();

            _outerTable.ResumeLayout();
        }

        public override int SectionHeight => _outerTable.Height;

        public void AddHeader(string text)
        {
            // Headers with these captions start collapsed, and every other header starts expanded.
            var collapsed = new List<string> { "Common", "UV Space", "Filter" };
            _currentExpander = new UI.Expander(text);
            _currentExpander.IsExpanded = !collapsed.Contains(text);
            _outerTable.Rows.Add(_currentExpander);
            _expanders.Add(_currentExpander);
        }

        public void AddInputUI(bella.Input input)
        {
            var ui = new UI.AttrUI(input, null, null, Page);
            if (ui.Ctrl != null) //ignore unsupported types
            {
                // Controls are keyed by the attribute name's content key, and Dictionary.Add
                // throws if two inputs produce the same key.
                Ctrls.Add(((bella.Attr)input).name().ContentKey(), ui);
                _currentExpander.Rows.Add(ui.Row);
            }
        }

        public void AddSeparator()
        {
            _currentExpander.AddSeparator();
        }

        public void AddFinalStretch()
        {
            _outerTable.Rows.Add(new Label());
        }
    }
}
