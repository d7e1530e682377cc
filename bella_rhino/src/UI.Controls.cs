/*
 * Custom Eto controls for the plug-in's panels: icon buttons drawn as vector paths, colour
 * sliders, a collapsible section header, themed text and list inputs, and a zero-spacing table
 * layout that the Expander builds on. Most controls set their colours in an UpdateSettings method,
 * call it once in the constructor and pass it to FollowAppSettings. The two colour sliders share
 * one pattern: the slider edits only HSL lightness, a _tracking flag marks a drag in progress, and
 * the Value setter picks which event to raise from that flag and the Realtime setting. Header
 * handles clicks and turns them into HeaderClicked or DeleteClicked, and Expander keeps its header
 * arrow and inner layout visibility in step with its own expanded state.
 */
namespace bella_rhino
{
    using bella_rhino.Properties;
    using Eto.Drawing;
    using Eto.Forms;
    using Rhino;
    using System;
    using System.Linq;
    static partial class UI
    {
        internal partial class BrowseButton : Drawable
        {
            /// <summary>
            /// Builds the browse glyph inside a square of half-size r centred on (cx, cy) as three
            /// open figures. The first runs from a third of the way along the top edge, round the
            /// top-left, bottom-left and bottom-right corners, and up a third of the right edge,
            /// leaving the top-right corner open. The second is a bracket from top-middle to the
            /// top-right corner and down to right-middle. The third is a diagonal from the centre
            /// to that corner, forming an arrow pointing out of the box.
            /// </summary>
            private GraphicsPath GenBrowsePath(float cx, float cy, float r)
            {
                PointF A = new PointF(cx - r + r / 3, cy - r);
                PointF B = new PointF(cx - r, cy - r);
                PointF C = new PointF(cx - r, cy + r);
                PointF D = new PointF(cx + r, cy + r);
                PointF E = new PointF(cx + r, cy + r - r / 3);
                PointF F = new PointF(cx + r, cy - r);
                PointF G = new PointF(cx, cy - r);
                PointF H = new PointF(cx + r, cy);
                PointF I = new PointF(cx , cy);

                // Each StartFigure begins a new sub-path, so the three parts are stroked
                // separately and are not joined to one another by connecting lines.
                var path = new GraphicsPath();
                path.StartFigure();
                path.AddLine(A, B);
                path.AddLine(B, C);
                path.AddLine(C, D);
                path.AddLine(D, E);

                path.StartFigure();
                path.AddLine(G, F);
                path.AddLine(F, H);
                path.StartFigure();
                path.AddLine(I, F);
                return path;
            }
            private Pen PenDisabled { get => UseFolderIcon ? _penFolderDisabled : _penBrowseDisabled; }
            private Pen PenNormal { get => UseFolderIcon ? _penFolderNormal : _penBrowseNormal; }
            private Pen PenHover { get => UseFolderIcon ? _penFolderHover : _penBrowseHover; }
            /// <summary>
            /// Disabled wins over hover: when Enabled is false the disabled pen is used even if the
            /// pointer is over the control; otherwise hover picks the hover pen and anything else
            /// gets the normal pen.
            /// </summary>
            private Pen CurrentPen { get => Enabled ? _isMouseOver ? PenHover : PenNormal : PenDisabled; }
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                // The glyph is centred on the middle of the paint clip rectangle, measured from
                // its own origin.
                float cx = e.ClipRectangle.Width / 2f;
                float cy = e.ClipRectangle.Height / 2f;
                float r = 6;
                if (_useFolderIcon)
                {
                    // The folder icon is filled rather than stroked, using the brush of the chosen
                    // pen, and is drawn 2 pixels below centre.
                    e.Graphics.FillPath(CurrentPen.Brush, GenFolderPath(cx, cy + 2, r));
                }
                else
                {
                    // The browse glyph uses 0.8 of the radius, so with r = 6 it spans 9.6 pixels
                    // square around the centre.
                    e.Graphics.DrawPath(CurrentPen, GenBrowsePath(cx, cy, r * .8f));
                }
            }
        }
        /// <summary>
        /// Colour editor made of a lightness slider and a colour button that opens a chooser; Value
        /// holds a bella.Rgba, and ValueChanging or ValueChanged fire depending on whether a drag
        /// or chooser session is in progress and whether realtime sliders are enabled.
        /// </summary>
        internal class ColorSlider : TableLayout
        {
            public Slider _slider;
            public ColorButton _button;
            bella.Rgba _value;
            /// <summary>
            /// Read from PlugIn.RealtimeSliders on every access, so a settings change applies to
            /// the next drag without recreating the control.
            /// </summary>
            public bool Realtime => PlugIn.RealtimeSliders;
            public EventHandler ValueChanging;
            public EventHandler ValueChanged;
            bool _tracking = false;
            public ColorSlider()
            {
                // The slider range 0..10000 maps onto lightness 0..1, giving four decimal places
                // of resolution.
                _slider = new Slider() { MinValue = 0, MaxValue = 10000, Height = ControlHeight, Width = -1  };
                _button = new ColorButton() { Height = ControlHeight, Width = 80 };
                _button.Click += (s, e) => {
                    ShowColorChooser();
                };
                // A press starts a drag; while _tracking is true the Value setter does not move
                // the slider back and does not raise ValueChanged.
                _slider.MouseDown += (s, e) => {
                    _tracking = true;
                };
                // Tracking is cleared before committing, so the final SetValueFromSlider goes
                // through the non-tracking path and ValueChanged is raised.
                _slider.MouseUp += (s, e) => {
                    _tracking = false;
                    SetValueFromSlider(true);
                };
                _slider.MouseMove += (s, e) => {
                    // While dragging, the colour is updated on every move; raiseValueChanged
                    // follows Realtime but has no effect during a drag because the check below
                    // also needs _tracking to be false.
                    if (_tracking) SetValueFromSlider(Realtime);
                };
                // The 4-pixel empty label acts as a gap between slider and button, and only the
                // slider cell scales with the row width.
                var slider_row = new TableRow(_slider, new Label() { Width = 4 }, _button);
                slider_row.Cells[0].ScaleWidth = true;
                Rows.Add(slider_row);
            }
            /// <summary>
            /// Keeps the current hue and saturation and replaces only lightness with the slider
            /// position: a slider value of 7500 gives L = 0.75. The result is pushed through the
            /// Value setter, so its equality check and event logic apply.
            /// </summary>
            void SetValueFromSlider(bool raiseValueChanged)
            {
                var hsl = Value.ToEto().ToHSL();
                var edit = hsl;
                edit.L = _slider.Value / 10000f;
                Value = edit.ToColor().ToRgba();
                // The non-short-circuit & evaluates both operands; the event fires only when the
                // drag has ended and the caller asked for it.
                if (!_tracking & raiseValueChanged) ValueChanged?.Invoke(this, EventArgs.Empty);
            }
            /// <summary>
            /// Reverse of SetValueFromSlider: lightness 0.25 gives position 2500. The slider is
            /// only written when the position differs, which avoids a redundant set.
            /// </summary>
            void UpdateSlider()
            {
                var hsl = Value.ToEto().ToHSL();
                int pos = (int)(hsl.L * 10000d);
                if (_slider.Value != pos)
                    _slider.Value = pos;
            }
            void UpdateButton()
            {
                _button.Color = Value;
            }
            public bella.Rgba Value
            {
                get
                {
                    return _value;
                }
                set
                {
                    // Channels are compared one by one with bella.math.equal; when all four match,
                    // the setter returns early, with no UI update and no event, which also stops
                    // feedback loops between the controls and the value.
                    if (bella.math.equal(value.r, _value.r) && bella.math.equal(value.g, _value.g) && bella.math.equal(value.b, _value.b) && bella.math.equal(value.a, _value.a))
                        return;
                    _value = value;
                    // The button always shows the new colour, even mid-drag, so it previews the
                    // slider position.
                    UpdateButton();
                    // Outside a drag, the slider is synced and listeners are told the value is
                    // final; during a drag, the slider is left alone because the user is moving
                    // it, and only ValueChanging is raised, and only in realtime mode.
                    if (!_tracking) {
                        UpdateSlider();
                        ValueChanged?.Invoke(this, EventArgs.Empty);
                    }
                    else if (Realtime) {
                        ValueChanging?.Invoke(this, EventArgs.Empty);
                    }
                }
            }

            /// <summary>
            /// Reports the fixed ControlHeight regardless of what was set; the setter still passes
            /// the value to the base control.
            /// </summary>
            public override int Height
            {
                get
                {
                    return ControlHeight;
                }

                set
                {
                    base.Height = value;
                }
            }
            /// <summary>
            /// Holds the colour the chooser opened with, so the first callback that merely echoes
            /// it back can be ignored; null means no echo is expected.
            /// </summary>
            Rhino.Display.Color4f? _chooserInitialColor = null;
            private void OnChooserColorChanged(Rhino.Display.Color4f c)
            {
                // Within 0.02 on every channel counts as the same colour: with an initial R of
                // 0.50, a callback R of 0.51 is ignored, but 0.53 is applied. The marker is
                // cleared either way, so only one callback can be skipped.
                if (_chooserInitialColor.HasValue)
                {
                    var ic = _chooserInitialColor.Value;
                    var tr = 0.02;
                    if (Math.Abs(ic.R - c.R) < tr && Math.Abs(ic.G - c.G) < tr && Math.Abs(ic.B - c.B) < tr && Math.Abs(ic.A - c.A) < tr)
                    {
                        _chooserInitialColor = null;
                        return;
                    }
                }
                _chooserInitialColor = null;
                // While the chooser is open _tracking is true, so this assignment only refreshes
                // the button and raises ValueChanging in realtime mode; the slider is therefore
                // synced explicitly on the next line.
                Value = c.ToRgba();
                UpdateSlider();
            }
            private void ShowColorChooser()
            {
                // The local copy captures the colour before the chooser opens so a cancel can
                // restore it.
                var _value = Value;
                // Before Rhino 7 the Windows Forms dialog is used, and the value is applied only
                // on OK. If Version were null the lifted comparison is false and the Rhino dialog
                // path is taken.
                if (Rhino.RhinoApp.Version?.Major < 7)
                {
                    var dialog = new System.Windows.Forms.ColorDialog();
                    dialog.Color = _value.ToColor();
                    dialog.FullOpen = true;
                    dialog.SolidColorOnly = false;
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        Value = dialog.Color.ToRgba();
                    }
                } else {
                    if (PlugIn.RealtimeSliders)
                    {
                        // Setting _tracking makes the live callbacks raise ValueChanging instead
                        // of ValueChanged, so listeners see a preview until the dialog closes.
                        _tracking = true;
                        var ic = _value.ToColor4f();
                        _chooserInitialColor = ic;
                        // ShowColorDialog blocks until the dialog closes, calling
                        // OnChooserColorChanged with each colour the user picks along the way.
                        var result = Rhino.UI.Dialogs.ShowColorDialog((Control)_button, ref ic, true, OnChooserColorChanged);
                        _chooserInitialColor = null;
                        if (result)
                        {
                            UpdateSlider();
                            // On OK a single ValueChanged reports the final colour; _tracking is
                            // still true here and is cleared only afterwards.
                            ValueChanged?.Invoke(this, EventArgs.Empty);
                            _tracking = false;
                        }
                        else
                        {
                            // On cancel, tracking is cleared first so restoring the old colour
                            // takes the non-tracking path, which resyncs the slider and raises
                            // ValueChanged if the previewed colour differed.
                            _tracking = false;
                            Value = _value;
                        }
                    }
                    else
                    {
                        // Without realtime sliders there are no live callbacks; the value changes
                        // once, through the normal setter, only when the dialog returns success.
                        var cf = Value.ToColor4f();
                        var success = Rhino.UI.Dialogs.ShowColorDialog(_button, ref cf, true);
                        if (success) Value = cf.ToRgba();
                    }
                }
            }
        }
        /// <summary>
        /// Same lightness-slider design as ColorSlider, but it stores an Eto Color and pairs the
        /// slider with an Eto ColorPicker instead of a button and modal chooser.
        /// </summary>
        internal class ColorSliderEto : TableLayout
        {
            public Slider _slider;
            public ColorPicker _picker;
            Color _value;
            public bool Realtime => PlugIn.RealtimeSliders;
            public EventHandler ValueChanging;
            public EventHandler ValueChanged;
            bool _tracking = false;
            public ColorSliderEto()
            {
                _slider = new Slider() { MinValue = 0, MaxValue = 10000, Height = ControlHeight, Width = -1  };
                _picker = new ColorPicker() { Height = ControlHeight, Width = SpinnerWidth };
                // A picker change goes through the Value setter; its early return on equal colours
                // and UpdatePicker's own check stop the picker and the setter from re-triggering
                // each other.
                _picker.ValueChanged += (s, e) => {
                    Value = _picker.Value;
                };
                _slider.MouseDown += (s, e) => {
                    _tracking = true;
                };
                _slider.MouseUp += (s, e) => {
                    _tracking = false;
                    SetValueFromSlider(true);
                };
                _slider.MouseMove += (s, e) => {
                    if (_tracking) SetValueFromSlider(Realtime);
                };
                var slider_row = new TableRow(_slider, new Label() { Width = 4 }, _picker);
                slider_row.Cells[0].ScaleWidth = true;
                Rows.Add(slider_row);
            }
            /// <summary>
            /// Replaces only lightness with the slider position (5000 gives L = 0.5) and keeps hue,
            /// saturation and alpha from the current Eto colour.
            /// </summary>
            void SetValueFromSlider(bool raiseValueChanged)
            {
                var hsl = Value.ToHSL();
                var edit = hsl;
                edit.L = _slider.Value / 10000f;
                Value = edit.ToColor();
                if (!_tracking & raiseValueChanged) ValueChanged?.Invoke(this, EventArgs.Empty);
            }
            void UpdateSlider()
            {
                int pos = (int)(_value.ToHSL().L * 10000f);
                if (_slider.Value != pos)
                    _slider.Value = pos;
            }
            /// <summary>
            /// The picker is written only when its colour differs, so setting it does not raise a
            /// needless picker ValueChanged.
            /// </summary>
            void UpdatePicker()
            {
                if (_picker.Value != _value)
                    _picker.Value = _value;
            }
            public Color Value
            {
                get
                {
                    return _value;
                }
                set
                {
                    // An unchanged colour returns early with no updates or events; otherwise the
                    // picker always follows, and the slider and ValueChanged are handled by the
                    // same tracking rules as ColorSlider.
                    if (bella.math.equal(value.R, _value.R) && bella.math.equal(value.G, _value.G) && bella.math.equal(value.B, _value.B) && bella.math.equal(value.A, _value.A))
                        return;
                    _value = value;
                    UpdatePicker();
                    if (!_tracking) {
                        UpdateSlider();
                        ValueChanged?.Invoke(this, EventArgs.Empty);
                    }
                    else if (Realtime) {
                        ValueChanging?.Invoke(this, EventArgs.Empty);
                    }
                }
            }

            public override int Height
            {
                get
                {
                    return ControlHeight;
                }

                set
                {
                    base.Height = value;
                }
            }
        }
        /// <summary>
        /// Small red X button of fixed width that responds to clicks only inside its drawn area.
        /// </summary>
        internal class ClearButton : Drawable
        {
            /// <summary>
            /// Fixed at 19 pixels; UpdateWidth and ClientRect both use it for the hit area and
            /// control width.
            /// </summary>
            public int ButtonWidth { get => 19;  }

            void UpdateWidth()
            {
                this.Width = ButtonWidth;
                Invalidate(); // Invalidate to draw properly at expected width
            }
            void UpdateSettings()
            {
                Invalidate();
            }
            public ClearButton()
            {
                Height = ControlHeight;
                this.Cursor = Cursors.Pointer;
                UpdateWidth();
                UpdateSettings();
                FollowAppSettings(this, UpdateSettings);
            }
            /// <summary>
            /// Hit area is from x = 0 to ButtonWidth across the full client height, so a control
            /// wider than 19 pixels ignores clicks to the right of it.
            /// </summary>
            RectangleF ClientRect
            {
                get
                {
                    int x = 0;
                    int y = 0;
                    int r = x + ButtonWidth;
                    int b = y + ClientSize.Height;
                    return RectangleF.FromSides(x, y, r, b);
                }
            }
            bool _isMouseOver = false;

            bool IsMouseOver(PointF mousePos)
            {
                return ClientRect.Contains(mousePos);
            }


            protected override void OnMouseEnter(MouseEventArgs e)
            {
                _isMouseOver = IsMouseOver(e.Location);
                base.OnMouseEnter(e);
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                _isMouseOver = IsMouseOver(e.Location);
                base.OnMouseMove(e);
            }

            protected override void OnMouseLeave(MouseEventArgs e)
            {
                _isMouseOver = false;
                base.OnMouseLeave(e);
            }
            /// <summary>
            /// The press is passed to the base handler, and so to MouseDown subscribers, only when
            /// enabled, not already handled and inside the hit area; marking it handled keeps it
            /// from being processed again. The repaint happens in every case.
            /// </summary>
            protected override void OnMouseDown(MouseEventArgs e)
            {
                if (Enabled && !e.Handled && IsMouseOver(e.Location))
                {
                    e.Handled = true;
                    base.OnMouseDown(e);
                }
                Invalidate();
            }
            /// <summary>
            /// Normal X is red at 85% opacity; the hover pen is fully opaque, both 2 pixels wide.
            /// </summary>
            readonly static Pen _pen = new Pen(new Color(Colors.Red, .85f), 2);
            readonly static Pen _pen2 = new Pen(new Color(Colors.Red, 1), 2);
            /// <summary>
            /// Two separate diagonals through the square of half-size r at (cx, cy) form the X;
            /// separate figures keep the strokes from being joined.
            /// </summary>
            GraphicsPath GenPath(float cx, float cy, float r)
            {
                PointF A = new PointF(cx - r, cy - r);
                PointF B = new PointF(cx + r, cy + r);
                PointF C = new PointF(cx + r, cy - r);
                PointF D = new PointF(cx - r, cy + r);
                var path = new GraphicsPath();
                path.StartFigure();
                path.AddLine(A, B);
                path.StartFigure();
                path.AddLine(C, D);
                return path;
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                float cx = e.ClipRectangle.Width / 2f;
                float cy = e.ClipRectangle.Height / 2f;
                float r = 6;
                var p = _isMouseOver ? _pen2 : _pen;
                // The X is shifted 3 pixels right of centre and uses 0.7 of the radius, so with r
                // = 6 it spans 8.4 pixels.
                e.Graphics.DrawPath(p, GenPath(cx + 3, cy, r * .7f));
            }
            public override int Height
            {
                get
                {
                    return ControlHeight;
                }

                set
                {
                    base.Height = value;
                }
            }
        }
        /// <summary>
        /// Drop-down that reapplies the textbox text and background colours whenever its style
        /// changes, it is shown or its selection changes.
        /// </summary>
        internal class DropDown : Eto.Forms.DropDown, IUpdateSettings
        {
            public DropDown()
            {
            }
            public virtual void UpdateSettings()
            {
                TextColor = TextboxTextColor;
                BackgroundColor = TextboxBackColor;
            }
            protected override void OnStyleChanged(EventArgs e)
            {
                base.OnStyleChanged(e);
                UpdateSettings();
                Invalidate();
            }
            protected override void OnShown(EventArgs e)
            {
                base.OnShown(e);
                UpdateSettings();
                Invalidate();
            }
            protected override void OnSelectedIndexChanged(EventArgs e)
            {
                base.OnSelectedIndexChanged(e);
                UpdateSettings();
            }
        }
        /// <summary>
        /// Section header that draws its title, an expand arrow, a rule to the right of the title
        /// and an optional delete X, and turns mouse releases into HeaderClicked or DeleteClicked.
        /// </summary>
        internal class Header : Drawable
        {
            string _text;
            bool _isExpandable = true;
            bool _isExpanded = true;
            bool _isInvisible = false;
            Font _font;
            Color _textColor;
            Color _lineColor;
            Pen _linePen;
            Color _sepColor;
            Pen _sepPen;
            readonly static Pen _pen = new Pen(new Color(Colors.Red, .85f), 1.5f);
            readonly static Pen _pen2 = new Pen(new Color(Colors.Red, 1), 1.5f);

            /// <summary>
            /// Decides whether an expanded header with no set height falls back to ControlHeight.
            /// </summary>
            static readonly bool _needHeight;
            static Header()
            {
                _needHeight = true; 
                // The fallback is kept only on Rhino 7 or earlier and when not on macOS.
                if (RhinoApp.Version.Major > 7 || util.OnMacOS()) _needHeight = false;
            }
            public Header(bool showDeleteButton = false, bool expandable = true, bool invisible = false)
            {
                _isExpandable = expandable;
                _isInvisible = invisible;
                ShowDeleteButton = showDeleteButton;
                // An invisible header takes no space; the Height getter also reports 0 for it.
                if (_isInvisible)
                {
                    Height = 0;
                } else
                {
                }
                UpdateSettings();

                FollowAppSettings(this, UpdateSettings);
            }
            void UpdateSettings()
            {
                var cf = UI.ControlFont;
                // The title font is 1.1 times the control font size; text and arrow use the
                // enabled text colour at 50% opacity, and the title rule and separator use it at
                // 10%, 2 and 1 pixels wide.
                _font = new Font(cf.FamilyName, cf.Size * 1.1f);
                _textColor = new Color(TextEnabledColor, .5f);
                _lineColor = new Color(TextEnabledColor, .1f);
                _linePen = new Pen(_lineColor, 2);
                _sepColor = new Color(TextEnabledColor, .1f);
                _sepPen = new Pen(_sepColor, 1);
                Invalidate();
            }
            protected override void OnSizeChanged(EventArgs e)
            {
                base.OnSizeChanged(e);
                Invalidate(true);
            }
            protected override void OnLoadComplete(EventArgs e)
            {
                base.OnLoadComplete(e);
                Invalidate(true);
            }

            public string Text
            {
                get
                {
                    return _text;
                }
                set
                {
                    if (_text != value)
                    {
                        _text = value;
                        Invalidate(true);
                    }
                }
            }
            public bool IsExpanded
            {
                get
                {
                    // A non-expandable header always reports expanded, and its setter forces true,
                    // so it can never show a collapsed state.
                    return _isExpandable ? _isExpanded : true;
                }
                set
                {
                    if (!_isExpandable) value = true;
                    _isExpanded = value;
                    Invalidate(true);
                }
            }
            /// <summary>
            /// Invisible headers report 0 and collapsed ones report ControlHeight; expanded ones
            /// report the base height, except where _needHeight is set and the base height is 0 or
            /// less, in which case ControlHeight is used.
            /// </summary>
            public override int Height
            {
                get
                {
                    if (_isInvisible) return 0;
                    if (!_isExpanded) return ControlHeight;
                    var h = base.Height;
                    return _needHeight ? (h > 0 ? h : ControlHeight) : h;
                }

                set
                {
                    base.Height = value;
                    // Only a clickable header (expandable and visible) gets the pointer cursor,
                    // and only once a height is assigned.
                    if (_isExpandable && !_isInvisible) Cursor = Cursors.Pointer;
                }
            }


            /// <summary>
            /// The clickable title area spans the full width and client height; with the delete
            /// button shown, a square of side Height is removed from the right.
            /// </summary>
            RectangleF HeaderRect
            {
                get
                {
                    int x = 0;
                    int y = 0;
                    int r = x + Width;
                    int b = y + ClientSize.Height;
                    var rect = RectangleF.FromSides(x, y, r, b);
                    if (ShowDeleteButton) rect.Width -= Height;
                    return rect;
                }
            }
            public bool ShowDeleteButton { get; set; }

            /// <summary>
            /// The delete square sits to the right of the title area: with Width 200 and Height 24,
            /// the title area covers 0 to 176 and the delete square starts at x = 176 and is 24
            /// wide. When hidden it is an empty rectangle.
            /// </summary>
            RectangleF DeleteButtonRect
            {
                get
                {
                    if (!ShowDeleteButton) return new RectangleF(0, 0, 0, 0);
                    var rect = HeaderRect;
                    rect.Left = rect.Width ;
                    rect.Width = Height;
                    // make a square btn
                    return rect;
                }
            }
            bool _isMouseOverHeader = false;
            bool _isMouseOverDelete = false;
            bool IsMouseOverHeader(PointF mousePos)
            {
                return HeaderRect.Contains(mousePos);
            }
            bool IsMouseOverDelete(PointF mousePos)
            {
                return DeleteButtonRect.Contains(mousePos);
            }
            bool _isMouseDown = false;
            protected override void OnMouseEnter(MouseEventArgs e)
            {
                _isMouseOverHeader = IsMouseOverHeader(e.Location);
                _isMouseOverDelete = IsMouseOverDelete(e.Location);
                Invalidate();
                base.OnMouseEnter(e);
            }
            protected override void OnMouseMove(MouseEventArgs e)
            {
                _isMouseOverHeader = IsMouseOverHeader(e.Location);
                _isMouseOverDelete = IsMouseOverDelete(e.Location);
                Invalidate();
                base.OnMouseMove(e);
            }
            protected override void OnMouseLeave(MouseEventArgs e)
            {
                _isMouseOverHeader = false;
                _isMouseOverDelete = false;
                Invalidate();
                base.OnMouseLeave(e);
            }
            protected override void OnMouseDown(MouseEventArgs e)
            {
                // Records that the press began on this header, so a release here only counts as a
                // click if the press did too.
                _isMouseDown = true;
                base.OnMouseDown(e);
            }

            bool _clicking = false;
            /// <summary>
            /// The release is marked handled; a click fires only if the press started here and the
            /// header is enabled. _clicking blocks a nested release from firing another click while
            /// a handler is still running.
            /// </summary>
            protected override void OnMouseUp(MouseEventArgs e)
            {
                e.Handled = true;
                base.OnMouseUp(e);
                bool wasMouseDown = _isMouseDown;
                _isMouseDown = false;

                if (wasMouseDown && Enabled && !_clicking)
                {
                    // The delete state comes from the last mouse move, so a release over the X
                    // raises DeleteClicked and anywhere else raises HeaderClicked.
                    if (_isMouseOverDelete)
                    {
                        _clicking = true;
                        DeleteClicked?.Invoke(this, e);
                        _clicking = false;
                    } else
                    {
                        _clicking = true;
                        HeaderClicked?.Invoke(this, e);
                        _clicking = false;
                    }

                }
            }


            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                // Invisible headers and those with blank or whitespace-only text draw nothing.
                if (_isInvisible) return;
                if (string.IsNullOrWhiteSpace(_text))
                    return;

                float textWidth = 0;
                if (!string.IsNullOrEmpty(_text))
                    textWidth = e.Graphics.MeasureString(_font, _text).Width + 8;

                float cy = e.ClipRectangle.Height / 2f;
                var left = new PointF(e.ClipRectangle.Left + 15 + textWidth, cy);
                var right = new PointF(e.ClipRectangle.Right, cy);
                // Text and rule start 15 pixels in, leaving room for the expand arrow drawn around
                // x = 5.
                var textPos = new PointF(e.ClipRectangle.Left + 15, 0);
                if (!string.IsNullOrEmpty(_text))
                {
                    if (ShowDeleteButton)
                    {
                        right = new PointF(e.ClipRectangle.Right, cy);
                        var rect = DeleteButtonRect;
                        // The delete X is inset from the edges of the delete square so it draws
                        // smaller than the square, using the brighter pen while hovered.
                        rect.Left += 5;
                        rect.Top += 6;
                        rect.Width -= 8;
                        rect.Height -= 7;
                        var path = new GraphicsPath();
                        path.StartFigure();
                        path.AddLine(rect.TopLeft, rect.BottomRight);
                        path.StartFigure();
                        path.AddLine(rect.BottomLeft, rect.TopRight);
                        e.Graphics.DrawPath(_isMouseOverDelete ? _pen2 : _pen, path);
                    }

                    if (_isExpandable)
                    {
                        var x = (float)e.ClipRectangle.Left + 5;
                        var y = (float)e.ClipRectangle.Height / 2f - 1;
                        // Expanded draws a downward-pointing triangle 10 wide and 8 tall;
                        // collapsed draws a right-pointing one 8 wide and 10 tall, both centred 1
                        // pixel above the vertical middle.
                        if (_isExpanded)
                        {
                            e.Graphics.FillPolygon(_textColor, new PointF[] {
                            new PointF(x - 5, y - 4),
                            new PointF(x , y + 4),
                            new PointF(x + 5, y - 4),
                            });

                        }
                        else
                        {
                            e.Graphics.FillPolygon(_textColor, new PointF[] {
                            new PointF(x - 4, y - 5),
                            new PointF(x + 4, y),
                            new PointF(x - 4, y + 5),
                            });
                        }
                    } else
                    {
                        // Without an arrow, text starts at the left edge and the rule starts right
                        // after the text.
                        left = new PointF(e.ClipRectangle.Left + textWidth, cy);
                        right = new PointF(e.ClipRectangle.Right, cy);
                        textPos = new PointF(e.ClipRectangle.Left, 0);
                    }

                    e.Graphics.DrawText(_font, _textColor, textPos, _text);
                    e.Graphics.DrawLine(_linePen, left, right);
                } else
                {
                    left.X = left.X + 4;
                    right.X = right.X ;
                    e.Graphics.DrawLine(_sepPen, left, right);
                }
            }

            public EventHandler HeaderClicked;
            public EventHandler DeleteClicked;
        }
        /// <summary>
        /// List box using the panel background and textbox text colour.
        /// </summary>
        internal class ListBox : Eto.Forms.ListBox
        {
            public ListBox()
            {
                BackgroundColor = PanelBackgroundColor;
                TextColor = TextboxTextColor;
            }
        }

        /// <summary>
        /// Text box fixed at ControlHeight that reapplies the textbox colours on settings, size,
        /// style and parent size changes.
        /// </summary>
        internal class TextBox : Eto.Forms.TextBox
        {
            public override int Height
            {
                get
                {
                    return ControlHeight;
                }

                set
                {
                    base.Height = value;
                }
            }

            Control _parent = null;
            public TextBox()
            {
                UpdateSettings();

                FollowAppSettings(this, UpdateSettings);
            }
            public void UpdateSettings()
            {
                TextColor = TextboxTextColor;
                BackgroundColor = TextboxBackColor;
                Invalidate();
            }
            void UpdateWidth()
            {
                UpdateSettings();
            }
            void OnParentSizeChanged(object sender, EventArgs e)
            {
                UpdateWidth();
            }
            protected override void OnSizeChanged(EventArgs e)
            {
                UpdateWidth();
                base.OnSizeChanged(e);
            }
            protected override void OnStyleChanged(EventArgs e)
            {
                base.OnStyleChanged(e);
                UpdateSettings();
                Invalidate();
            }
            /// <summary>
            /// When the parent has changed since the last load, the handler is detached from the
            /// old parent before attaching to the new one, so each parent holds at most one
            /// subscription from this control.
            /// </summary>
            protected override void OnLoadComplete(EventArgs e)
            {
                if (_parent != Parent)
                {
                    if (_parent != null) _parent.SizeChanged -= OnParentSizeChanged;
                    _parent = Parent;
                    if (_parent != null) _parent.SizeChanged += OnParentSizeChanged;
                }
                UpdateWidth();
                base.OnLoadComplete(e);
            }
        }
        internal class TextArea : Eto.Forms.TextArea
        {
            /// <summary>
            /// Reports LabelWidth as its height whatever was set; the setter still passes the value
            /// to the base control.
            /// </summary>
            public override int Height
            {
                get
                {
                    return LabelWidth;
                }

                set
                {
                    base.Height = value;
                }
            }

            Control _parent = null;
            public TextArea()
            {
                UpdateSettings();

                FollowAppSettings(this, UpdateSettings);
            }
            public void UpdateSettings()
            {
                TextColor = TextboxTextColor;
                BackgroundColor = TextboxBackColor;
                Invalidate();
            }
            void UpdateWidth()
            {
                // Matches the width to the parent's width and writes it only when different, then
                // reapplies colours.
                if (_parent != null) if (Width != _parent.Width) Width = _parent.Width;
                UpdateSettings();
            }
            void OnParentSizeChanged(object sender, EventArgs e)
            {
                UpdateWidth();
            }
            protected override void OnSizeChanged(EventArgs e)
            {
                UpdateWidth();
                base.OnSizeChanged(e);
            }
            protected override void OnLoadComplete(EventArgs e)
            {
                // Moves the parent SizeChanged subscription to the current parent, detaching from
                // any previous one, so the width keeps following whichever parent the control is
                // loaded into.
                if (_parent != Parent)
                {
                    if (_parent != null) _parent.SizeChanged -= OnParentSizeChanged;
                    _parent = Parent;
                    if (_parent != null) _parent.SizeChanged += OnParentSizeChanged;
                }
                UpdateWidth();
                base.OnLoadComplete(e);
            }
        }
        internal class TableLayout : Eto.Forms.TableLayout, IUpdateSettings
        {
            public TableLayout()
            {
                // Spacing and padding start at zero, so nested layouts add no gaps unless a caller
                // sets them.
                Spacing = Size.Empty;
                Padding = Padding.Empty;
                UpdateSettings();
                FollowAppSettings(this, UpdateSettings);
            }

            public virtual void UpdateSettings()
            {
                BackgroundColor = PanelBackgroundColor;
                // Invalidate(true) also repaints child controls so they pick up the new
                // background.
                Invalidate(true);
            }

            public virtual void ClearPadding()
            {
                Padding = Padding.Empty;
            }

            public override int Height
            {
                get
                {
                    // Height is computed by TableHeight for this layout rather than taken from the
                    // base control.
                    return TableHeight(this);
                }

                set
                {
                    base.Height = value;
                }
            }

            /// <summary>
            /// Gives access to the base control's stored height, which the overridden Height getter
            /// hides.
            /// </summary>
            public int BaseHeight => base.Height;
        }

        internal partial class Expander : TableLayout, IUpdateSettings
        {
            Header _header;
            TableLayout _innerLayout;
            TableLayout _currentLayout;
            public EventHandler Expanded;
            public EventHandler Collapsed;
            public EventHandler DeleteClicked;
            public Header Header => _header;
            /// <summary>
            /// Returns an empty string instead of failing when no header exists.
            /// </summary>
            public string HeaderText => _header == null ? "" : _header.Text;
            public bool IsExpanded
            {
                get
                {
                    return _isExpandable ? _isExpanded : true;
                }
                // A non-expandable expander is forced to true; nothing happens unless the state
                // actually changes.
                set
                {
                    if (!_isExpandable) value = true;
                    if (_isExpanded != value)
                    {
                        _isExpanded = value;
                        // The header arrow and the inner layout visibility are kept in step with
                        // the expander's own state before listeners are told.
                        _header.IsExpanded = _isExpanded;
                        _innerLayout.Visible = _isExpanded;
                        Invalidate(true);
                        _header.Invalidate(true);
                        _innerLayout.Invalidate(true);
                        if (_isExpanded) Expanded?.Invoke(this, EventArgs.Empty);
                        else Collapsed?.Invoke(this, EventArgs.Empty);
                        // The repaint is repeated after Expanded or Collapsed have run, so any
                        // content changes made by those handlers are also drawn.
                        Invalidate(true);
                        _header.Invalidate(true);
                        _innerLayout.Invalidate(true);
                    }
                }
            }
            public string Text { get; set; }
        }
    }
}
