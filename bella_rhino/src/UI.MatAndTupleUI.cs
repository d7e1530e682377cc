/*
 * Builds the Eto editor controls used by the Rhino plugin's settings UI. Expander is a collapsible
 * section whose header toggles an inner stack of table blocks. Label is a custom-drawn label,
 * MatUI edits a 3x3 or 4x4 matrix as position, rotation and scale steppers, TupleUI stacks one
 * NumericSlider per tuple component, and the NumericSlider constructors appear here too. Each
 * editor reads its starting value and limits from an Input, holds the edited numbers in its own
 * controls, and returns them through typed properties that owners read when ValueChanged fires.
 * Theme colours are reapplied through UpdateSettings on load, resize or style change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using bella;
using Eto.Drawing;
using Eto.Forms;
using Rhino;

namespace bella_rhino
{
    internal static partial class UI
    {
        // expander for collapsing an area of UI...
        internal partial class Expander : TableLayout, IUpdateSettings
        {
            /// <summary>
            /// Read only in the constructor: when false, no HeaderClicked handler is attached, so
            /// clicking the header never changes the expanded state.
            /// </summary>
            private bool _isExpandable = true;
            /// <summary>
            /// Read by Height: a collapsed section reports only its header height. Starts true, so
            /// a new section opens expanded.
            /// </summary>
            private bool _isExpanded = true;

            /// <summary>
            /// The header is built only when text is non-empty; otherwise a 4-pixel Header spacer
            /// takes its row. Passing null for onDelete hides the delete button. Content goes into
            /// _currentLayout, which sits inside _innerLayout so that AddSeparator can append more
            /// blocks below it.
            /// </summary>
            public Expander(
                string text = "",
                System.Action onDelete = null,
                bool expandable = true,
                bool invisible = false
            )
            {
                _isExpandable = expandable;
                Text = text;
                // The outer table has no spacing or padding, so header and content sit flush;
                // TableSpacing and TablePadding apply only inside each content block.
                Spacing = Size.Empty;
                Padding = Padding.Empty;
                // _currentLayout is the block that callers fill through CurrentRows; _innerLayout
                // holds every block and separator and is the part Height measures when expanded.
                _currentLayout = new TableLayout { Spacing = TableSpacing, Padding = TablePadding };
                _innerLayout = new TableLayout
                {
                    Spacing = Size.Empty,
                    Padding = Padding.Empty,
                    Rows = { _currentLayout }
                };

                if (!string.IsNullOrEmpty(text))
                {
                    _header = new Header(false, _isExpandable, invisible)
                    {
                        Text = text,
                        Height = ControlHeight,
                        ShowDeleteButton = onDelete != null
                    };

                    // An invisible header still exists and still raises its events, but adds 0 to
                    // Height apart from the DPI offset.
                    if (invisible)
                        _header.Height = 0;

                    if (_isExpandable)
                        _header.HeaderClicked += (s, e) => IsExpanded = !IsExpanded;

                    // On a delete click, DeleteClicked subscribers are notified first and then the
                    // constructor's onDelete callback runs, so both see the same click.
                    _header.DeleteClicked += (s, e) =>
                    {
                        DeleteClicked?.Invoke(this, EventArgs.Empty);
                        onDelete?.Invoke();
                    };

                    Rows.Add(_header);
                }
                else
                    Rows.Add(new Header(false, true, false) { Height = 4 });

                // The inner layout is added after the header row, so it always sits below it.
                Rows.Add(_innerLayout);
            }

            // adds a separator and starts a new inner layout...
            public void AddSeparator(int height = 4)
            {
                // A new block replaces _currentLayout, so rows added through CurrentRows
                // afterwards land below the separator; earlier blocks keep their rows in
                // _innerLayout.
                _currentLayout = new TableLayout { Spacing = TableSpacing, Padding = TablePadding };
                _innerLayout.Rows.Add(new Header(false, true, false) { Height = height });
                _innerLayout.Rows.Add(_currentLayout);
            }

            /// <summary>
            /// Removes spacing and padding at all three levels, whereas ClearPadding clears only
            /// padding and leaves spacing in place.
            /// </summary>
            public void SetZeroSize()
            {
                Spacing = Size.Empty;
                Padding = Padding.Empty;
                _currentLayout.Spacing = Size.Empty;
                _currentLayout.Padding = Padding.Empty;
                _innerLayout.Spacing = Size.Empty;
                _innerLayout.Padding = Padding.Empty;
            }

            public override void ClearPadding()
            {
                base.ClearPadding();
                _currentLayout.Padding = Padding.Empty;
            }

            /// <summary>
            /// Always points to the newest block. A reference kept from before an AddSeparator call
            /// keeps adding to the older block.
            /// </summary>
            public Collection<TableRow> CurrentRows => _currentLayout.Rows;

            /// <summary>
            /// Computed rather than measured: header height, plus the inner table height when
            /// expanded, each with a DPI offset added. For example, at LogicalPixelSize 1.5 the
            /// offset is 16, so a 24-pixel header counts as 40. The setter reaches the base
            /// control, but the getter ignores the stored value.
            /// </summary>
            public override int Height
            {
                get
                {
                    // Falls back from the window's screen to the primary screen, and then to 1.0
                    // when neither is available. At 1.0 the offset below is 0.
                    var pixelScale =
                        ParentWindow?.Screen?.LogicalPixelSize ??
                        Screen.PrimaryScreen?.LogicalPixelSize ?? 1.0f;
                    // The int casts below truncate: 1.25 gives 8 pixels, while 1.02 gives 0.64 and
                    // adds nothing.
                    var scale = (pixelScale - 1.0f) * 32.0f;
                    var height = 0;
                    if (_header != null) height += _header.Height + (int)scale;
                    if (_isExpanded) height += TableHeight(_innerLayout) + (int)scale;

                    return height;
                }
                set { base.Height = value; }
            }
        }


        // better looking labels with consistent sizing and tooltips...
        internal class Label : Drawable
        {
            /// <summary>
            /// Refreshed from the theme by UpdateSettings; OnPaint chooses between the two colours
            /// by Enabled.
            /// </summary>
            public Color _enabledColor;
            public Color _disabledColor;
            /// <summary>
            /// OnPaint measures text with this field directly, while the Font getter falls back to
            /// _backupFont when it is null.
            /// </summary>
            private Font _font = null;

            /// <summary>
            /// The setter invalidates, so a new text is repainted straight away.
            /// </summary>
            public string Text
            {
                get { return _text; }
                set
                {
                    _text = value;
                    Invalidate();
                }
            }

            /// <summary>
            /// Overridden only to repaint, because the text colour depends on Enabled.
            /// </summary>
            public override bool Enabled
            {
                get { return base.Enabled; }
                set
                {
                    base.Enabled = value;
                    Invalidate();
                }
            }

            /// <summary>
            /// Reading returns the explicitly set font, or else the backup captured from
            /// ControlFont at construction.
            /// </summary>
            public Font Font
            {
                get { return _font ?? _backupFont; }
                set
                {
                    _font = value;
                    // A font assigned explicitly is kept; assigning null goes back to the backup
                    // font, which UpdateSettings restores only while _useAutoFont is set.
                    _useAutoFont = value == null;
                }
            }

            /// <summary>
            /// Shown both in the help context menu and in the Rhino status bar pane on mouse up.
            /// The Input constructor fills it with the tooltip, units included.
            /// </summary>
            public string StatusText { get; set; }

            private string _text = string.Empty;
            public bool AlignRight { get; set; } = true;
            private bool _useAutoFont = true;
            /// <summary>
            /// Captured once at construction; UpdateSettings restores this stored font and does not
            /// re-read ControlFont.
            /// </summary>
            private Font _backupFont = null;
            /// <summary>
            /// Gap in pixels between the right edge and the text; used only when AlignRight is
            /// true.
            /// </summary>
            public float Margin { get; set; } = 6;

            /// <summary>
            /// UpdateSettings runs once here so the colours are set before the first paint, and is
            /// then handed to FollowAppSettings.
            /// </summary>
            public Label()
            {
                _font = ControlFont;
                _backupFont = _font;
                UpdateSettings();
                FollowAppSettings(this, UpdateSettings);
            }

            /// <summary>
            /// Sets a fixed size, although the Height getter reports ControlHeight whatever is
            /// assigned.
            /// </summary>
            public Label(string label) : this()
            {
                Text = label;
                Height = ControlHeight;
                Width = LabelWidth;
            }

            /// <summary>
            /// The tooltip is the attribute help plus a units suffix when units are non-blank, e.g.
            /// help "Light power" with units "W" gives "Light power (Units: W)". Only this
            /// constructor hooks MouseDown, so only attribute labels open the help menu.
            /// </summary>
            public Label(Input input) : this()
            {
                Text = input.label().ToTitleCase();
                ToolTip = input.help();
                Height = ControlHeight;
                Width = LabelWidth;
                if (!string.IsNullOrWhiteSpace(input.units()))
                    ToolTip += $" (Units: {input.units()})";
                StatusText = ToolTip;
                MouseDown += Label_MouseDown;
            }

            private void Label_MouseDown(object sender, MouseEventArgs e)
            {
                ShowTooltip(e, true);
            }

            private void Label_MouseUp(object sender, MouseEventArgs e)
            {
                ShowTooltip(e, true);
            }

            private void Label_MouseDoubleClick(object sender, MouseEventArgs e)
            {
                ShowTooltip(e, false);
            }

            /// <summary>
            /// With rightOnly set, only the Alternate (right) button opens the menu; otherwise any
            /// button does. The menu holds a single info item that shows StatusText, or a
            /// placeholder sentence when StatusText is blank.
            /// </summary>
            private void ShowTooltip(MouseEventArgs e, bool rightOnly)
            {
                if (rightOnly && e.Buttons != MouseButtons.Alternate)
                    return;

                var context = new ContextMenu
                {
                    Items =
                    {
                        {
                            new Command
                            {
                                Image = Images.GetImageForID("info", 32, "missing"),
                                MenuText = StatusText.IsNullOrWhiteSpace() ? "There is not yet help for this attribute." : StatusText
                            },
                            0
                        }
                    }
                };

                context.Show();
            }

            /// <summary>
            /// The backup font is restored only in auto mode, so an explicitly assigned font
            /// survives theme changes. The colours are re-read every time, and the label then
            /// repaints.
            /// </summary>
            private void UpdateSettings()
            {
                if (_useAutoFont)
                {
                    _font = _backupFont;
                }
                _enabledColor = TextEnabledColor;
                _disabledColor = TextDisabledColor;
                Invalidate();
            }

            /// <summary>
            /// Theme colours are re-read on every resize and again on load complete below.
            /// </summary>
            protected override void OnSizeChanged(EventArgs e)
            {
                base.OnSizeChanged(e);
                UpdateSettings();
            }

            protected override void OnLoadComplete(EventArgs e)
            {
                base.OnLoadComplete(e);
                UpdateSettings();
            }

            /// <summary>
            /// Any button release posts StatusText to the status bar when it is non-empty, before
            /// base handling runs.
            /// </summary>
            protected override void OnMouseUp(MouseEventArgs e)
            {
                if (!String.IsNullOrEmpty(StatusText))
                    Rhino.UI.StatusBar.SetMessagePane(StatusText);

                base.OnMouseUp(e);
            }

            /// <summary>
            /// Text is measured with _font but drawn with Font, falling back to ControlFont. The
            /// vertical position centres on y = 11 whatever the control height: text 14 high gives
            /// 11 - 7 - 0.75 = 3.25. Right alignment takes x from the paint clip rectangle: right
            /// edge 120, text width 50 and Margin 6 give x = 64.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);

                if (AlignRight)
                {
                    var textSize = e.Graphics.MeasureString(_font, _text);
                    var x = e.ClipRectangle.Right - (textSize.Width + Margin);
                    var y = 11 - (textSize.Height / 2) - 0.75f;
                    e.Graphics.DrawText(Font ?? ControlFont, Enabled ? _enabledColor : _disabledColor, new PointF(x, y), _text);
                }
                else
                {
                    var textSize = e.Graphics.MeasureString(_font, _text);
                    var x = e.ClipRectangle.Left;
                    var y = 11 - (textSize.Height / 2) - 0.75f;
                    e.Graphics.DrawText(Font ?? ControlFont, Enabled ? _enabledColor : _disabledColor, new PointF(x, y), _text);
                }
            }

            /// <summary>
            /// Always reports ControlHeight, so layouts size every label the same.
            /// </summary>
            public override int Height
            {
                get { return ControlHeight; }
                set { base.Height = value; }
            }
        }

        // the control for 3x3 and 4x4 matrices...
        internal class MatUI : TableLayout, IUpdateSettings
        {
            // control members...
            private TableLayout _upperLayout;
            private TableLayout _lowerLayout;
            /// <summary>
            /// All rows are kept as fields. _posRow is built for both matrix sizes but added to the
            /// layout only for 4x4.
            /// </summary>
            private TableRow _posRow;
            private TableRow _rotRow;
            private TableRow _scaRow;
            private TableRow _lowerRow;
            private Button _resetBtn;

            /// <summary>
            /// If the input is neither size, no stepper rows are built, Reset does nothing, and
            /// Height counts four rows.
            /// </summary>
            private bool _isMat3;
            private bool _isMat4;
            /// <summary>
            /// Raised after the debounce timer, on stepper focus loss, and after Reset; owners read
            /// Mat3 or Mat4 at that point.
            /// </summary>
            public EventHandler ValueChanged;
            public EventHandler ValueChanging;

            private Label _posLabel = new Label();
            private Label _rotLabel = new Label();
            private Label _scaLabel = new Label();
            private Label _resetLabel = new Label();

            private NumericStepper _posX = new NumericStepper();
            private NumericStepper _posY = new NumericStepper();
            private NumericStepper _posZ = new NumericStepper();
            private NumericStepper _rotX = new NumericStepper();
            private NumericStepper _rotY = new NumericStepper();
            private NumericStepper _rotZ = new NumericStepper();
            private NumericStepper _scaX = new NumericStepper();
            private NumericStepper _scaY = new NumericStepper();
            private NumericStepper _scaZ = new NumericStepper();

            /// <summary>
            /// Filled in the order position, rotation, scale. It drives the limits loop, the theme
            /// colours and the event hookup in OnLoadComplete.
            /// </summary>
            private List<NumericStepper> _steppers = new List<NumericStepper>();

            // internal values...
            private bool _block = false;
            /// <summary>
            /// These defaults are replaced in the constructor by the input's limits, or by the full
            /// double range when it has none.
            /// </summary>
            private double _hardMin = 0.0;
            private double _hardMax = 1.0;
            private double _step = 0.1;
            private int _precision = 2;
            /// <summary>
            /// OnLoadComplete can run more than once; this flag limits timer and handler creation
            /// to the first run, so a later load does not add a second set of handlers.
            /// </summary>
            private bool _loaded = false;

            // constructor...
            public MatUI(Input input)
            {
                // The upper table holds the stepper rows and the lower one holds the reset row;
                // both have zero spacing so the rows stack tightly.
                _upperLayout = new TableLayout
                {
                    Spacing = new Size(0, 0)
                };

                _lowerLayout = new TableLayout
                {
                    Spacing = new Size(0, 0)
                };

                _isMat3 = input.isMat3();
                _isMat4 = input.isMat4();
                // A matrix without limits of its own leaves its steppers unbounded: positions and
                // rotations in degrees go beyond 0..1.
                _hardMin = input.hardMin(double.MinValue);
                _hardMax = input.hardMax(double.MaxValue);
                _step = input.step();
                // Precision arrives as a non-int and is cast for DecimalPlaces.
                _precision = (int)input.precision();
                // The starting value goes through the Mat3 or Mat4 setter, which decomposes it
                // into stepper values under _block. No ValueChanged handlers exist yet at this
                // point.
                if (_isMat3)
                    Mat3 = input.asMat3();
                else if (_isMat4)
                    Mat4 = input.asMat4();

                // Position and scale move by the attribute step, while rotation always moves by 1
                // degree.
                _posX.Increment = _step;
                _posY.Increment = _step;
                _posZ.Increment = _step;
                _rotX.Increment = 1;
                _rotY.Increment = 1;
                _rotZ.Increment = 1;
                _scaX.Increment = _step;
                _scaY.Increment = _step;
                _scaZ.Increment = _step;

                // Rotation and scale rows are shown for both matrix sizes, and position only for
                // 4x4, as a 3x3 matrix carries no translation. The steppers list holds all nine
                // entries either way.
                if (input.isMat3() || input.isMat4())
                {
                    // add the position steppers to the list of steppers...
                    _steppers.AddRange(new NumericStepper[] { _posX, _posY, _posZ});

                    // set the position steppers' widths...
                    _posX.Width = 3;
                    _posY.Width = 3;
                    _posZ.Width = 3;

                    // position row...
                    _posLabel = new Label()
                    {
                        Text = "P",
                        ToolTip = "Position",
                        Width = 20,
                        Font = ControlFontSmall
                    };
                    _posRow = new TableRow(_posLabel, _posX, _posY, _posZ);
                    // Only stepper cells scale, so the 20-pixel letter label keeps its width and
                    // the three steppers share the rest equally. The width of 3 is just a starting
                    // size.
                    _posRow.Cells.ToList().ForEach(x => x.ScaleWidth = x.Control is NumericStepper);

                    // add layout rows...
                    if (_isMat4)
                        _upperLayout.Rows.Add(_posRow);

                    // Rotation steppers hold degrees; the Mat3 and Mat4 getters convert them to
                    // radians.
                    _steppers.AddRange(new NumericStepper[] { _rotX, _rotY, _rotZ });
                    _rotX.Width = 3;
                    _rotY.Width = 3;
                    _rotZ.Width = 3;
                    _rotLabel = new Label()
                    {
                        Text = "R",
                        ToolTip = "Rotation",
                        Width = 20,
                        Font = ControlFontSmall
                    };
                    _rotRow = new TableRow(_rotLabel, _rotX, _rotY, _rotZ);
                    _rotRow.Cells.ToList().ForEach(x => x.ScaleWidth = x.Control is NumericStepper);
                    _upperLayout.Rows.Add(_rotRow);
                }

                // Uses the same condition as above, so the scale row appears whenever the rotation
                // row does.
                if (input.isMat3() || input.isMat4())
                {
                    _steppers.AddRange(new NumericStepper[] { _scaX, _scaY, _scaZ});
                    _scaX.Width = 3;
                    _scaY.Width = 3;
                    _scaZ.Width = 3;
                    _scaLabel = new Label()
                    {
                        Text = "S",
                        ToolTip = "Scale",
                        Width = 20,
                        Font = ControlFontSmall
                    };
                    _scaRow = new TableRow(_scaLabel, _scaX, _scaY, _scaZ);
                    _scaRow.Cells.ToList().ForEach(x => x.ScaleWidth = x.Control is NumericStepper);
                    _upperLayout.Rows.Add(_scaRow);
                }

                _resetBtn = new Button()
                {
                    Text = "Reset to identity", ToolTip = "Reset to the identity matrix.",
                    Height = 20
                };
                // Reset writes the identity directly into the Input captured here, as well as into
                // the steppers.
                _resetBtn.Click += (s, e) => Reset(input);
                // The empty 20-pixel label lines the button up with the stepper columns under the
                // letter column.
                _resetLabel = new Label()
                {
                    Text = "",
                    ToolTip = "",
                    Width = 20,
                    Font = ControlFontSmall
                };
                _lowerRow = new TableRow(_resetLabel, _resetBtn);
                // The button cell takes all remaining width.
                _lowerRow.Cells[1].ScaleWidth = true;
                _lowerLayout.Rows.Add(_lowerRow);

                Rows.Add(_upperLayout);
                Rows.Add(_lowerLayout);

                // Covers all nine steppers, including position steppers that a 3x3 editor never
                // shows.
                foreach (var stepper in _steppers)
                {
                    // Every stepper, including rotation, is clamped to the attribute's hard
                    // limits, where it has any.
                    stepper.MinValue = _hardMin;
                    stepper.MaxValue = _hardMax;
                    stepper.DecimalPlaces = _precision;
                    // Typed values can keep up to 10 decimals even though only _precision decimals
                    // are shown.
                    stepper.MaximumDecimalPlaces = 10;
                }
            }

            protected override void OnLoadComplete(EventArgs e)
            {
                if (!_loaded)
                {
                    _loaded = true;

                    // Edits are debounced. Every stepper edit restarts a half-second timer, and
                    // ValueChanged is raised only once the steppers have been still for that long,
                    // or at once when a stepper loses focus.
                    var timer = new UITimer();
                    timer.Interval = 0.5;
                    timer.Elapsed += (s2, e2) =>
                    {
                        // Stopping here makes each burst of edits produce exactly one
                        // ValueChanged.
                        timer.Stop();
                        if (!_block)
                            ValueChanged?.Invoke(this, EventArgs.Empty);
                    };

                    _steppers?.ForEach(x =>
                    {
                        x.ValueChanged += (s2, e2) =>
                        {
                            // Values written from code under _block start no timer.
                            if (_block)
                                return;
                            // Stop then Start restarts the full interval: edits at 0.0, 0.3 and
                            // 0.6 seconds give one ValueChanged at about 1.1 seconds.
                            timer.Stop();
                            timer.Start();
                        };

                        x.LostFocus += (s, e2) =>
                        {
                            // Focus loss cancels any pending tick and raises ValueChanged at once,
                            // even when no value changed.
                            timer.Stop();
                            if (!_block)
                                ValueChanged?.Invoke(this, EventArgs.Empty);
                        };
                    });
                }

                // Runs on every load, not only the first, so stepper colours follow the current
                // theme.
                UpdateSettings();
                base.OnLoadComplete(e);
            }

            /// <summary>
            /// Pushes the textbox colours to every stepper, then defers to the base implementation.
            /// </summary>
            public override void UpdateSettings()
            {
                _steppers?.ForEach(x =>
                {
                    x.TextColor = TextboxTextColor;
                    x.BackgroundColor = TextboxBackColor;
                });
                base.UpdateSettings();
            }

            /// <summary>
            /// A style change reapplies the colours and repaints.
            /// </summary>
            protected override void OnStyleChanged(EventArgs e)
            {
                base.OnStyleChanged(e);
                UpdateSettings();
                Invalidate();
            }

            // reset the input and the editor to the identity matrix...
            private void Reset(Input input)
            {
                // The order matters: the identity goes to the input first, the steppers are then
                // written under _block so their handlers start no timer, and ValueChanged fires
                // once after _block is cleared. Both branches write the same stepper values, so
                // position also reads zero for 3x3.
                if (_isMat3)
                {
                    input.setMat3(Mat3.Identity);
                    _block = true;
                    _posX.Value = 0;
                    _posY.Value = 0;
                    _posZ.Value = 0;
                    _rotX.Value = 0;
                    _rotY.Value = 0;
                    _rotZ.Value = 0;
                    _scaX.Value = 1;
                    _scaY.Value = 1;
                    _scaZ.Value = 1;
                    _block = false;
                    ValueChanged?.Invoke(this, EventArgs.Empty);
                }
                else if (_isMat4)
                {
                    input.setMat4(Mat4.Identity);
                    _block = true;
                    _posX.Value = 0;
                    _posY.Value = 0;
                    _posZ.Value = 0;
                    _rotX.Value = 0;
                    _rotY.Value = 0;
                    _rotZ.Value = 0;
                    _scaX.Value = 1;
                    _scaY.Value = 1;
                    _scaZ.Value = 1;
                    _block = false;
                    ValueChanged?.Invoke(this, EventArgs.Empty);
                }
            }

            /// <summary>
            /// Rebuilt from rotation degrees converted to radians with order "zyx", plus scale; the
            /// position steppers are ignored. The Mat4 getter uses the same rotation construction.
            /// </summary>
            public Mat3 Mat3
            {
                get
                {
                    var rx = Mat3.makeRotation(_rotX.Value.D2R(), _rotY.Value.D2R(), _rotZ.Value.D2R(), "zyx");
                    var scale = new Vec3(_scaX.Value, _scaY.Value, _scaZ.Value);
                    return new Mat3(rx, scale);
                }
                // Position is zeroed because a 3x3 matrix has none. _block keeps these writes from
                // starting the debounce timer.
                set
                {
                    _block = true;
                    var eulers = value.eulers();
                    var scale = value.scale();
                    _posX.Value = 0;
                    _posY.Value = 0;
                    _posZ.Value = 0;
                    _rotX.Value = eulers.x.R2D();
                    _rotY.Value = eulers.y.R2D();
                    _rotZ.Value = eulers.z.R2D();
                    _scaX.Value = scale.x;
                    _scaY.Value = scale.y;
                    _scaZ.Value = scale.z;
                    _block = false;
                }
            }

            public Mat4 Mat4
            {
                get
                {
                    var t = new Pos3(_posX.Value, _posY.Value, _posZ.Value);
                    var r = Mat3.makeRotation(_rotX.Value.D2R(), _rotY.Value.D2R(), _rotZ.Value.D2R(), "zyx");
                    var s = new Vec3(_scaX.Value, _scaY.Value, _scaZ.Value);
                    return new Mat4(t, r, s);
                }
                set
                {
                    _block = true;
                    // The matrix's v3 component supplies the translation shown in the position
                    // steppers.
                    var translation = value.v3;
                    var eulers = value.rotation().eulers();
                    var scale = value.scale();

                    _posX.Value = translation.x;
                    _posY.Value = translation.y;
                    _posZ.Value = translation.z;
                    _rotX.Value = eulers.x.R2D();
                    _rotY.Value = eulers.y.R2D();
                    _rotZ.Value = eulers.z.R2D();
                    _scaX.Value = scale.x;
                    _scaY.Value = scale.y;
                    _scaZ.Value = scale.z;
                    _block = false;
                }
            }

            /// <summary>
            /// Matrix rows plus 8 pixels of gaps plus one row for the reset button. With a
            /// ControlHeight of 22, 3x3 gives 66 + 8 + 22 = 96 and 4x4 gives 88 + 8 + 22 = 118.
            /// </summary>
            public override int Height
            {
                get => (_isMat3 ? 3 : 4) * ControlHeight + (2 * 4) + ControlHeight;
                set => base.Height = value;
            }
        }

        // the tuple editor...
        internal class TupleUI : TableLayout
        {
            /// <summary>
            /// _z and _w stay null for two-component types, and _w stays null for three-component
            /// types. Callers must use the property that matches the input type.
            /// </summary>
            private NumericSlider _x;
            private NumericSlider _y;
            private NumericSlider _z;
            private NumericSlider _w;
            /// <summary>
            /// Forwarded from whichever component slider raised it, with this control as sender, so
            /// the owner cannot tell which component changed.
            /// </summary>
            public EventHandler ValueChanged;
            public EventHandler ValueChanging;

            /// <summary>
            /// Builds one NumericSlider per component from the same input, so all components share
            /// its limits, step and precision. Each slider then receives its starting value through
            /// Value.
            /// </summary>
            public TupleUI(Input input)
            {
                Spacing = TableSpacing;

                // Types not listed leave every slider null, which produces an empty table.
                switch (input.type())
                {
                    case AttrType.Vec2:
                        var vec2 = input.asVec2();
                        _x = new NumericSlider(input) { Value = vec2.x };
                        _y = new NumericSlider(input) { Value = vec2.y };
                        break;

                    case AttrType.Pos2:
                        var pos2 = input.asPos2();
                        _x = new NumericSlider(input) { Value = pos2.x };
                        _y = new NumericSlider(input) { Value = pos2.y };
                        break;

                    case AttrType.Vec3:
                        var vec3 = input.asVec3();
                        _x = new NumericSlider(input) { Value = vec3.x };
                        _y = new NumericSlider(input) { Value = vec3.y };
                        _z = new NumericSlider(input) { Value = vec3.z };
                        break;

                    case AttrType.Pos3:
                        var pos3 = input.asPos3();
                        _x = new NumericSlider(input) { Value = pos3.x };
                        _y = new NumericSlider(input) { Value = pos3.y };
                        _z = new NumericSlider(input) { Value = pos3.z };
                        break;

                    case AttrType.Vec4:
                        var vec4 = input.asVec4();
                        _x = new NumericSlider(input) { Value = vec4.x };
                        _y = new NumericSlider(input) { Value = vec4.y };
                        _z = new NumericSlider(input) { Value = vec4.z };
                        _w = new NumericSlider(input) { Value = vec4.w };
                        break;


                    case AttrType.Quat:
                        var quat = input.asQuat();
                        _x = new NumericSlider(input) { Value = quat.x };
                        _y = new NumericSlider(input) { Value = quat.y };
                        _z = new NumericSlider(input) { Value = quat.z };
                        _w = new NumericSlider(input) { Value = quat.w };
                        break;
					
                    // Rgba is read as a Vec4, and there is no Rgba property, so owners read it
                    // back through Vec4.
                    case AttrType.Rgba:
                        var rgba = input.asVec4();
                        _x = new NumericSlider(input) { Value = rgba.x };
                        _y = new NumericSlider(input) { Value = rgba.y };
                        _z = new NumericSlider(input) { Value = rgba.z };
                        _w = new NumericSlider(input) { Value = rgba.w };
                        break;
                }

                // Rows are added in x, y, z, w order, so component order on screen matches the
                // tuple.
                if (_x != null)
                {
                    Rows.Add(new TableRow(_x));
                    _x.ValueChanged += (s, e) =>
                    {
                        ValueChanged?.Invoke(this, EventArgs.Empty);
                    };
                    _x.ValueChanging += (s, e) =>
                    {
                        ValueChanging?.Invoke(this, EventArgs.Empty);
                    };
                }

                if (_y != null)
                {
                    Rows.Add(new TableRow(_y));
                    _y.ValueChanged += (s, e) =>
                    {
                        ValueChanged?.Invoke(this, EventArgs.Empty);
                    };
                    _y.ValueChanging += (s, e) =>
                    {
                        ValueChanging?.Invoke(this, EventArgs.Empty);
                    };
                }

                if (_z != null)
                {
                    Rows.Add(new TableRow(_z));
                    _z.ValueChanged += (s, e) =>
                    {
                        ValueChanged?.Invoke(this, EventArgs.Empty);
                    };
                    _z.ValueChanging += (s, e) =>
                    {
                        ValueChanging?.Invoke(this, EventArgs.Empty);
                    };
                }

                if (_w != null)
                {
                    Rows.Add(new TableRow(_w));
                    _w.ValueChanged += (s, e) =>
                    {
                        ValueChanged?.Invoke(this, EventArgs.Empty);
                    };
                    _w.ValueChanging += (s, e) =>
                    {
                        ValueChanging?.Invoke(this, EventArgs.Empty);
                    };
                }
            }

            /// <summary>
            /// Vec2 and Pos2 read and write the same two sliders; the input type decides which
            /// property an owner should use.
            /// </summary>
            public Vec2 Vec2
            {
                get { return new Vec2(_x.Value, _y.Value); }
                set
                {
                    _x.Value = value.x;
                    _y.Value = value.y;
                }
            }

            public Pos2 Pos2
            {
                get { return new Pos2(_x.Value, _y.Value); }
                set
                {
                    _x.Value = value.x;
                    _y.Value = value.y;
                }
            }

            public Vec3 Vec3
            {
                get { return new Vec3(_x.Value, _y.Value, _z.Value); }
                set
                {
                    _x.Value = value.x;
                    _y.Value = value.y;
                    _z.Value = value.z;
                }
            }

            public Pos3 Pos3
            {
                get { return new Pos3(_x.Value, _y.Value, _z.Value); }
                set
                {
                    _x.Value = value.x;
                    _y.Value = value.y;
                    _z.Value = value.z;
                }
            }

            public Vec4 Vec4
            {
                get { return new Vec4(_x.Value, _y.Value, _z.Value, _w.Value); }
                set
                {
                    _x.Value = value.x;
                    _y.Value = value.y;
                    _z.Value = value.z;
                    _w.Value = value.w;
                }
            }

            public Quat Quat
            {
                get { return new Quat(_x.Value, _y.Value, _z.Value, _w.Value); }
                set
                {
                    _x.Value = value.x;
                    _y.Value = value.y;
                    _z.Value = value.z;
                    _w.Value = value.w;
                }
            }

            /// <summary>
            /// Measured from the rows actually built, so it grows from two to four slider rows with
            /// the type.
            /// </summary>
            public override int Height
            {
                get { return TableHeight(this); }
                set { base.Height = value; }
            }
        }

        // NumericSlider control does stepper and slider...
        internal partial class NumericSlider : TableLayout, IUpdateSettings
        {
            /// <summary>
            /// The slider works on an integer scale from 0 to _sliderTickCount, while the stepper
            /// carries the real value.
            /// </summary>
            public Slider _slider = new Slider();
            public NumericStepper _stepper = new NumericStepper();
            public new EventHandler ValueChanging;
            public new EventHandler ValueChanged;

            /// <summary>
            /// Set from the argument in the first constructor; the Input constructor starts at 0
            /// and relies on the caller assigning Value.
            /// </summary>
            private double _value = 0;
            private double _step = 0.1;
            private int _precision = 2;
            /// <summary>
            /// The soft limits are only stored, while the hard limits below are also pushed to the
            /// stepper.
            /// </summary>
            private double _softMin = 0.0;
            private double _softMax = 1.0;
            private double _hardMin = 0.0;
            private double _hardMax = 1.0;
            private bool _tracking = false;
            private bool _inputRealtime = true;
            private bool _loaded = false;
            private bool _updatingSlider = false;
            private bool _updatingStepper = false;
            /// <summary>
            /// The slider's MaxValue, giving 10001 integer positions.
            /// </summary>
            private double _sliderTickCount = 10000;
            private UITimer _timer = null;
            private bool _settingValueInternal = false;

            /// <summary>
            /// Kept in step with the stepper's Increment.
            /// </summary>
            public double Step
            {
                get { return _step; }
                set
                {
                    _step = value;
                    _stepper.Increment = value;
                }
            }

            /// <summary>
            /// Sets the shown decimals; MaximumDecimalPlaces is fixed at 10 unless a precision of 0
            /// overrides it in a constructor.
            /// </summary>
            public int Precision
            {
                get { return _precision; }
                set
                {
                    _precision = value;
                    _stepper.DecimalPlaces = value;
                    _stepper.MaximumDecimalPlaces = 10;
                }
            }

            /// <summary>
            /// Stored only; no control here reads SoftMin or SoftMax.
            /// </summary>
            public double SoftMin
            {
                get { return _softMin; }
                set { _softMin = value; }
            }

            public double SoftMax
            {
                get { return _softMax; }
                set { _softMax = value; }
            }

            /// <summary>
            /// Also becomes the stepper's MinValue, so values typed into the stepper are limited by
            /// it.
            /// </summary>
            public double HardMin
            {
                get { return _hardMin; }
                set
                {
                    _hardMin = value;
                    _stepper.MinValue = value;
                }
            }

            public double HardMax
            {
                get { return _hardMax; }
                set
                {
                    _hardMax = value;
                    _stepper.MaxValue = value;
                }
            }

            /// <summary>
            /// For example, soft limits 0 and 1 give a range of 1, and hard limits -10 and 10 give
            /// a HardRange of 20.
            /// </summary>
            public double SoftRange => SoftMax - SoftMin;

            public double HardRange => HardMax - HardMin;

            /// <summary>
            /// True only when both the input's realtime flag and the plugin-wide RealtimeSliders
            /// setting are on.
            /// </summary>
            public bool Realtime => _inputRealtime && PlugIn.RealtimeSliders;

            /// <summary>
            /// Limits, step and precision go through their properties so the stepper is configured
            /// along with the fields.
            /// </summary>
            public NumericSlider(double value, double hardMin, double hardMax,
                double softMin, double softMax, double step, int precision)
            {
                _inputRealtime = true;
                _value = value;
                Step = step;
                Precision = precision;
                SoftMin = softMin;
                SoftMax = softMax;
                HardMin = hardMin;
                HardMax = hardMax;

                // Precision 0 caps both decimal settings, making the stepper integer-only and
                // overriding the 10 set by Precision.
                if (precision == 0)
                {
                    _stepper.DecimalPlaces = 0;
                    _stepper.MaximumDecimalPlaces = 0;
                }

                // setup the slider...
                _slider.MinValue = 0;
                _slider.MaxValue = (int)_sliderTickCount;
                _slider.Height = ControlHeight;
                // Width -1 leaves sizing to the layout; the row below gives the slider cell all
                // spare width, with a 4-pixel label as a spacer before the stepper.
                _slider.Width = -1;
                _slider.TabIndex = -1;
                
                // create the row...
                var row = new TableRow(_slider, new Label { Width = 4 }, _stepper);
                row.Cells[0].ScaleWidth = true;
                Rows.Add(row);
            }

            /// <summary>
            /// Missing soft or hard limits default to 0 and 1, and realtime comes from the input
            /// rather than being forced on.
            /// </summary>
            public NumericSlider(Input input)
            {
                _inputRealtime = input.realtime();
                _value = 0;
                Step = input.step();
                Precision = (int)input.precision();
                SoftMin = input.softMin(0.0);
                SoftMax = input.softMax(1.0);
                HardMin = input.hardMin(0.0);
                HardMax = input.hardMax(1.0);

                if (input.precision() == 0)
                {
                    _stepper.DecimalPlaces = 0;
                    _stepper.MaximumDecimalPlaces = 0;
                }

                // setup the slider...
                _slider.MinValue = 0;
                _slider.MaxValue = (int)_sliderTickCount;
                _slider.Height = ControlHeight;
                _slider.Width = -1;
                _slider.TabIndex = -1;
                
                // create the row...
                var row = new TableRow(_slider, new Label { Width = 4 }, _stepper);
                row.Cells[0].ScaleWidth = true;
                Rows.Add(row);
            }
        }
    }
}
