/*
 * Builds and drives the Eto row for one bella input. The constructor sorts the input into a case
 * (custom, grass, displacement, render-settings material or reference material) and lays out the
 * label, editor control, link, disable-output, clear and browse buttons in nested table rows. It
 * also wires the disable-output clicks. Afterwards the LinkTo overloads show a connected output, a
 * node or a render-content child: they set the link text and Tag and the buttons' visibility, then
 * swap between editor and link through ShowCtrl and ShowLink. _link.Tag holds the current link
 * target, and together with the disable-output state it decides which view is shown.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using System.Linq;
using Rhino;
using Rhino.Render;
using static bella_rhino.UI.LinkUI;

namespace bella_rhino
{
    internal static partial class UI
    {
        // Abstraction layer for dynamically creating bella.input UI
        internal partial class AttrUI : IDisposable
        {
            private RhinoDoc _doc => RhinoDoc.ActiveDoc;

            bella.Input _input = null;
            string _path = null;
            Label _label = null;
            Control _ctrl = null;
            LinkUI _link = null;
            Panel _panel = null;
            ClearButton _clear = null;
            BrowseButton _browse = null;
            DisableOutputButton _disableOutput = null;
            /// <summary>
            /// Host interfaces. A non-null _rcUI takes the first layout branch; _opUI and _rsUI
            /// only decide whether _isRcLink may stay set; a non-null _cUI marks the input as
            /// custom.
            /// </summary>
            IContentUI _rcUI = null;
            IRenderSettingsUI _rsUI = null;
            IObjPropsPage _opUI = null;
            ICustomUI _cUI = null;
            TableRow _innerRow = null;
            TableRow _outerRow = null;
            /// <summary>
            /// Owner callbacks, cleared on dispose. In the constructor a non-null _onBrowse selects
            /// the layouts that carry a browse button.
            /// </summary>
            Action<AttrUI> _onBrowse = null;
            Action<AttrUI> _onClear = null;
            Action<AttrUI> _onChange = null;
            public bella.Input Input
            {
                get => _input;
            }
            public Control Ctrl
            {
                get => _ctrl;
            }
            public TableRow Row
            {
                get => _outerRow;
            }
            public bool IsRcLink
            {
                get => _isRcLink;
            }
            public ClearButton Clear
            {
                get => _clear;
            }
            public BrowseButton Browse
            {
                get => _browse;
            }
            public DisableOutputButton DisableOutput
            {
                get => _disableOutput;
            }
            public LinkUI Link
            {
                get => _link;
            }
            private int MidSpacerWidth
            {
                get => 6;
            }
            private int EndSpacerWidth
            {
                get => 2;
            }
            private Control MidSpacer
            {
                get => new Label { Width = MidSpacerWidth };
            }
            private Control EndSpacer
            {
                get => new Label { Width = EndSpacerWidth };
            }
            /// <summary>
            /// Classification flags, set once in the constructor. _isRcLink combines the grass,
            /// displacement, settings-material and reference-material cases.
            /// </summary>
            bool _isRcLink = false;
            bool _isGrass = false;
            bool _isDisp = false;
            bool _isRsMat = false;
            bool _isCustom = false;
            bool _isRefMat = false;
            /// <summary>
            /// Raised after either disable-output click handler has changed the state.
            /// </summary>
            public EventHandler OutputDisabledChanged;
            bool _disposed = false;
            bool inputChanging = false;

            public AttrUI(bella.Input input, ICustomUI cUI = null, IContentUI rcUI = null, IRenderSettingsUI rsUI = null, IObjPropsPage opUI = null, bool callsCommands = false, Action<AttrUI> onBrowse = null, Action<AttrUI> onClear = null, Action<AttrUI> onChange = null, string tooltip = "")
            {
                var tt = tooltip;
                // A blank tooltip falls back to "Browse" for the browse button.
                if (string.IsNullOrWhiteSpace(tt)) tt = "Browse";
                _input = input;
                _path = input.path();
                _cUI = cUI;
                _rcUI = rcUI;
                _rsUI = rsUI;
                _opUI = opUI;
                _onBrowse = onBrowse;
                _onClear = onClear;
                _onChange = onChange;
                _label = new UI.Label(_input) { AlignRight = true, Margin = 2 };
                _link = new LinkUI();
                _disableOutput = new UI.DisableOutputButton { ToolTip = "Enable/disable link" };
                _browse = new BrowseButton { CallsCommands = callsCommands, ToolTip = tt };
                _clear = new ClearButton { Visible = false };

                // determine type and add controls as appropriate
                _isCustom = _cUI != null;
                // A custom host suppresses all built-in classification. The other cases match the
                // node type plus the input name, so a mesh node's "grass" input sets _isGrass.
                _isGrass = !_isCustom && _input.node().isTypeOf("mesh") && _input.name() == "grass";
                _isDisp = !_isCustom && _input.node().isTypeOf("mesh") && _input.name() == "displacement";
                _isRsMat = !_isCustom && _input.node().isTypeOf("settings") && (_input.name() == "defaultMaterial" || _input.name() == "overrideMaterial");
                _isRefMat = !_isCustom && _input.node().isTypeOf("refMaterial") && (input.name() == "node");
                _isRcLink = _isGrass || _isDisp || _isRsMat || _isRefMat;
                // Link-style display needs an object-properties or render-settings host. Without
                // either, grass, displacement and reference material fall through to later
                // branches, while _isRsMat still takes the link branch below.
                if (_opUI == null && _rsUI == null) _isRcLink = false;
                var u = CreateCtrl();
                // The layout branches are tried in order, so the first match wins. A null _ctrl
                // gives empty rows, and a Header fills the row alone.
                if (_ctrl == null)
                {
                    _innerRow = new TableRow();
                    _outerRow = new TableRow(_innerRow);
                }
                else if (_ctrl is Header)
                {
                    _innerRow = new TableRow(_ctrl);
                    _outerRow = new TableRow(_innerRow);
                }
                else if (_rcUI != null)
                {
                    // not custom
                    // show render content, etc (eg. grass, disp, etc)
                    if (_ctrl == _link)
                    {
                        // ScaleWidth on inner cell 0 and outer cell 1 makes the link or panel take
                        // the extra width, so the label, buttons and spacer keep their natural
                        // size. The disable cell is null when the input cannot disable its output.
                        _innerRow = new TableRow(_link, (_input.SupportsOutputDisable() ? _disableOutput : null), _clear);
                        _innerRow.Cells[0].ScaleWidth = true;
                        _outerRow = new TableRow(_label, _innerRow, _browse, EndSpacer);
                        _outerRow.Cells[1].ScaleWidth = true;
                    }
                    else
                    {
                        // panel hack allows us to show/hide ctrl and link
                        // by swapping the panel's content
                        _panel = new Panel { Content = _ctrl };
                        _innerRow = new TableRow(_panel, (_input.SupportsOutputDisable() ? _disableOutput : null), _clear);
                        _innerRow.Cells[0].ScaleWidth = true;
                        _outerRow = new TableRow(_label, _innerRow, _browse, EndSpacer);
                        _outerRow.Cells[1].ScaleWidth = true;
                    }
                    // Passes the new disabled state to the render-content host, then picks the
                    // view. With a linked target (Tag set), a disabled output shows the editor and
                    // an enabled one shows the link. With no target the editor is shown.
                    _disableOutput.Click += (s, e) =>
                    {
                        _rcUI.SetLinkDisabled(_input, _disableOutput?.OutputDisabled ?? false);
                        if (_link?.Tag != null)
                        {
                            if (_disableOutput?.OutputDisabled ?? false) ShowCtrl();
                            else ShowLink();
                        }
                        else
                        {
                            ShowCtrl();
                        }
                        OutputDisabledChanged?.Invoke(this, EventArgs.Empty);
                    };
                }
                else if (_isRcLink || _isRsMat)
                {
                    // we want to show these as links but they aren't managed by us
                    _innerRow = new TableRow(_link, null, _clear);
                    _innerRow.Cells[0].ScaleWidth = true;
                    _outerRow = new TableRow(_label, _innerRow, _browse);
                    _outerRow.Cells[1].ScaleWidth = true;
                    // Text and clear visibility come from the peer at build time; this branch
                    // wires no click handler.
                    _link.Text = peerName();
                    _clear.Visible = hasPeer();
                }
                else if (_isCustom)
                {
                    if (_onBrowse != null)
                    {
                        // show link if connected, else show ctrl (eg. options, strings, colors, etc)
                        if (_input.isNode())
                        {
                            // Node inputs are shown as a link row with no disable button.
                            _innerRow = new TableRow(_link, null, _clear);
                            _innerRow.Cells[0].ScaleWidth = true;
                            _outerRow = new TableRow(_label, _innerRow, _browse, EndSpacer);
                            _outerRow.Cells[1].ScaleWidth = true;
                        }
                        else
                        {
                            // Text boxes sit directly in the row, so there is no panel whose
                            // content could be swapped. Other controls are wrapped in a panel
                            // whose content starts as the link when the input is already
                            // connected.
                            if (_ctrl is TextBox)
                            {
                                _innerRow = new TableRow(_ctrl, (_input.SupportsOutputDisable() ? _disableOutput : null), _clear);
                                _innerRow.Cells[0].ScaleWidth = true;
                                _outerRow = new TableRow(_label, _innerRow, _browse, EndSpacer);
                                _outerRow.Cells[1].ScaleWidth = true;
                            }
                            else
                            {
                                _panel = new Panel { Content = _input.connected() ? _link : _ctrl };
                                _innerRow = new TableRow(_panel, (_input.SupportsOutputDisable() ? _disableOutput : null), _clear);
                                _innerRow.Cells[0].ScaleWidth = true;
                                _outerRow = new TableRow(_label, _innerRow, _browse, EndSpacer);
                                _outerRow.Cells[1].ScaleWidth = true;
                            }
                            _link.Text = outputLinkName();
                            _clear.Visible = hasOutputLink();
                            if (_input.SupportsOutputDisable())
                            {
                                _disableOutput.Visible = hasOutputLink();
                                _disableOutput.OutputDisabled = _input.outputDisabled();
                                // Toggles the flag on the input itself and reads it back, so the
                                // button mirrors the input's stored state. The view then follows
                                // hasOutputLink: the editor when there is no link, the link
                                // otherwise, and ShowLink falls back to the editor while the
                                // output is disabled.
                                _disableOutput.Click += (s, e) =>
                                {
                                    _input.disableOutput(!_input.outputDisabled());
                                    _disableOutput.OutputDisabled = _input.outputDisabled();
                                    _link.Text = outputLinkName();

                                    if (!hasOutputLink()) ShowCtrl();
                                    else ShowLink();

                                    OutputDisabledChanged?.Invoke(this, EventArgs.Empty);
                                };
                            }
                            else
                            {
                                _disableOutput.Visible = false;
                                _disableOutput.OutputDisabled = false;
                            }
                        }
                    }
                    else
                    {
                        // custom ctrl
                        _innerRow = new TableRow(_label, MidSpacer, _ctrl);
                        _innerRow.Cells[2].ScaleWidth = true;
                        _outerRow = new TableRow(_innerRow);
                    }
                }
                else if (_isRefMat)
                {
                    // Reference-material inputs reach this branch only when _isRcLink was cleared
                    // for lack of a host. Editor, clear and browse share one row, and cell 2, the
                    // editor, stretches between the fixed spacers.
                    _innerRow = new TableRow(_label, MidSpacer, _ctrl, _clear, MidSpacer, _browse, EndSpacer);
                    _innerRow.Cells[2].ScaleWidth = true;
                    _outerRow = new TableRow(_innerRow);
                }
                else if (_onBrowse != null)
                {
                    // not grass or disp, but with browse callback
                    _innerRow = new TableRow(_label, MidSpacer, _ctrl, MidSpacer, _browse, EndSpacer);
                    _innerRow.Cells[2].ScaleWidth = true;
                    _outerRow = new TableRow(_innerRow);
                }
                else
                {
                    // not custom ctrl
                    _innerRow = new TableRow(_label, MidSpacer, _ctrl);
                    _innerRow.Cells[2].ScaleWidth = true;
                    _outerRow = new TableRow(_innerRow);
                }
            }
            /// <summary>
            /// The finalizer only marks the object disposed; managed references are released only
            /// through Dispose().
            /// </summary>
            ~AttrUI()
            {
                Dispose(false);
            }
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            /// <summary>
            /// Running it again does nothing, because the flag is set first. Managed cleanup drops
            /// the callbacks and replaces the input with bella.Input.Empty, so later calls that
            /// don't check _disposed act on the empty input instead of the old one.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!_disposed)
                {
                    _disposed = true;
                    if (disposing)
                    {
                        _onBrowse = null;
                        _onChange = null;
                        _onClear = null;
                        _input = bella.Input.Empty;
                    }
                }
            }
            /// <summary>
            /// Sizes a text-box editor by hand, and only on Rhino versions before 8. Example:
            /// panelWidth 300, LabelWidth 100 and browse width 24 give 300 − (100 + 24 + 2 + 18) =
            /// 156. A result of zero or less becomes -1, Eto's automatic size.
            /// </summary>
            public void UpdateTextboxWidth(int panelWidth)
            {
                if (RhinoApp.Version.Major < 8)
                {
                    var t = Ctrl as TextBox;
                    if (t != null)
                    {
                        var n = (panelWidth - (LabelWidth + _browse.Width + EndSpacerWidth + 18));
                        t.Width = n > 0 ? n : -1;
                    }
                }
            }
            private void EnableOrDisable(bool enabled, Control c)
            {
                if (_disposed) return;
                if (c != null) c.Enabled = enabled;
            }
            /// <summary>
            /// Covers each sub-control; the overload above skips null ones.
            /// </summary>
            public void EnableOrDisable(bool enabled)
            {
                if (_disposed) return;
                EnableOrDisable(enabled, _ctrl);
                EnableOrDisable(enabled, _link);
                EnableOrDisable(enabled, _disableOutput);
                EnableOrDisable(enabled, _clear);
                EnableOrDisable(enabled, _browse);
                EnableOrDisable(enabled, _label);
            }
            public void Enable()
            {
                EnableOrDisable(true);
            }
            public void Disable()
            {
                EnableOrDisable(false);
            }
            /// <summary>
            /// Height is also set to 0 when hidden, so the row collapses instead of keeping the
            /// control's space.
            /// </summary>
            private void ShowOrHide(bool visible, Control c)
            {
                if (_disposed) return;
                if (c != null)
                {
                    c.Visible = visible;
                    c.Height = (visible ? ControlHeight : 0);
                }
            }
            public void ShowOrHide(bool visible)
            {
                if (_disposed) return;
                ShowOrHide(visible, _label);
                ShowOrHide(visible, _ctrl);
                ShowOrHide(visible, _link);
                // The disable button is only touched when the input supports output disabling, so
                // otherwise it keeps its current state.
                ShowOrHide(visible, (_input.SupportsOutputDisable() ? _disableOutput : null));
                ShowOrHide(visible, _panel);
                ShowOrHide(visible, _clear);
                ShowOrHide(visible, _browse);
            }
            public void Show()
            {
                ShowOrHide(true);
            }
            public void Hide()
            {
                ShowOrHide(false);
            }
            public void SetTooltip(string s = "")
            {
                // Blank text clears the tooltip by assigning null.
                if (_label != null) _label.ToolTip = (s.IsNullOrWhiteSpace() ? null : s);
            }
            /// <summary>
            /// Without a panel the editor sits in the row directly, and only its width is reset; -1
            /// restores automatic sizing.
            /// </summary>
            public void ShowCtrl()
            {
                if (_disposed) return;
                if (_panel != null) _panel.Content = _ctrl;
                _ctrl.Width = -1;
            }
            public void ShowLink()
            {
                if (_disposed) return;
                // A disabled output means the input's own value is in effect, so the editor is
                // shown instead of the link.
                if (_disableOutput?.OutputDisabled ?? false)
                {
                    ShowCtrl();
                }
                else
                {
                    if (_panel != null) _panel.Content = _link;
                    _link.Width = -1;
                }
            }
            public bool LinkTo(bella.Output output)
            {
                if (_disposed) return false;
                // The double negation uses the output's own ! operator, so this branch runs when !
                // reports false. Example text: node "Checker" with output label "Color" shows
                // "Checker : Color".
                if (!!output)
                {
                    _input.connect(output);
                    _link.Text = $"{output.node().displayName()} : {output.label()}";
                    _link.Tag = output.node();
                    _link.Enabled = true;
                    _clear.Visible = true;
                    _disableOutput.Visible = _input.SupportsOutputDisable();
                    _browse.Visible = true;
                    ShowLink();
                }
                else
                {
                    _input.disconnect();
                    _link.Text = "select output";
                    _link.Tag = null;
                    _link.Enabled = true;
                    _clear.Visible = false;
                    _disableOutput.Visible = false;
                    _browse.Visible = true;
                    ShowCtrl();
                }
                // Returns true after connecting or disconnecting; false only after disposal.
                return true;
            }
            public void UpdateLinkText()
            {
                if (_disposed) return;
                // Rebuilds the text from the stored node, so a renamed node shows its new name.
                // Any other Tag, including render content, blanks the text.
                if (_input.isNode() && _link?.Tag is bella.Node n) _link.Text = n.displayName();
                else _link.Text = string.Empty;
            }
            public bool LinkTo(bella.Node node)
            {
                if (_disposed) return false;
                // Only node inputs can link to a node; value inputs return false here.
                if (!!_input && !_input.isNode()) return false;
                bool ok = true;
                // The input is written only when its node and the target share a scene. A failed
                // set drops to the placeholder state below.
                if (!!_input && _input.node().scene() == node.scene()) ok = _input.set(node);
                if (ok && !!node)
                {
                    _link.Text = node.displayName();
                    _link.Tag = node;
                    _link.Enabled = true;
                    _clear.Visible = true;
                    _disableOutput.Visible = _input.SupportsOutputDisable();
                    _browse.Visible = true;
                    ShowLink();
                }
                else
                {
                    _link.Text = "select node";
                    _link.Tag = null;
                    _link.Enabled = true;
                    _clear.Visible = false;
                    _disableOutput.Visible = false;
                    _browse.Visible = true;
                    ShowCtrl();
                }
                return true;
            }
            public bool SetLinkText(string s)
            {
                if (_link == null) return false;
                _link.Text = s;
                return true;
            }
            /// <summary>
            /// Links to a child of the first selected render content, found by the input's content
            /// key. Returns true only when a child was linked or "(varies)" was shown, and false
            /// with no render-content host or after disposal.
            /// </summary>
            public bool LinkTo(List<RenderContent> selection)
            {
                if (_disposed) return false;
                if (_rcUI == null) return false;
                bool ok = false;
                var rc = selection.Count > 0 ? selection[0] : null;
                if (rc != null)
                {
                    // handle linking to child content
                    var child = rc.FindChild(Types.ContentKey(_input));
                    if (child != null)
                    {
                        _link.Text = child.Name;
                        _link.Tag = child;
                        _link.Enabled = true;
                        _clear.Visible = true;
                        _disableOutput.Visible = _input.SupportsOutputDisable();
                        _browse.Visible = true;
                        ok = true;
                        ShowLink();
                    }
                    else
                    {
                        _link.Text = "select node";
                        _link.Tag = null;
                        _link.Enabled = true;
                        _clear.Visible = false;
                        _disableOutput.Visible = false;
                        _browse.Visible = true;
                        ShowCtrl();
                    }
                }
                else if (selection.Count > 1)
                {
                    // Mixed state: the link is greyed out and the buttons are hidden, so nothing
                    // can be browsed or cleared.
                    _link.Text = "(varies)";
                    _link.Tag = null;
                    _link.Enabled = false;
                    _clear.Visible = false;
                    _disableOutput.Visible = false;
                    _browse.Visible = false;
                    ok = true;
                    ShowLink();
                }
                else
                {
                    _link.Text = "select node";
                    _link.Tag = null;
                    _link.Enabled = true;
                    _clear.Visible = false;
                    _disableOutput.Visible = false;
                    _browse.Visible = true;
                    ShowCtrl();
                }
                return ok;
            }
            public bool SetString(string s)
            {
                // Updates only the text box; returns false when the input is not a string or the
                // editor is not a text box.
                if (!_input.isString()) return false;
                var tb = _ctrl as TextBox;
                if (tb != null)
                {
                    tb.Text = s;
                    return true;
                }
                else return false;
            }
            public bool SetBool(bool b)
            {
                // Updates only the check box; returns false when the input is not a bool or the
                // editor is not a check box.
                if (!_input.isBool()) return false;
                var cb = _ctrl as CheckBox;
                if (cb != null)
                {
                    cb.Checked = b;
                    return true;
                }
                else return false;
            }
            /// <summary>
            /// Compares Guid strings, searching materials first and then textures. The id must
            /// match Guid.ToString()'s default lowercase hyphenated form. Returns null for a blank
            /// id, no match or no active document.
            /// </summary>
            public static RenderContent FindRenderContent(string id)
            {
                if (string.IsNullOrWhiteSpace(id)) return null;
                var mat = RhinoDoc.ActiveDoc?.RenderMaterials?.FirstOrDefault(x => x.Id.ToString() == id);
                if (mat != null) return mat;
                var tex = RhinoDoc.ActiveDoc?.RenderTextures?.FirstOrDefault(x => x.Id.ToString() == id);
                if (tex != null) return tex;
                return null;
            }
        }
    }
}
