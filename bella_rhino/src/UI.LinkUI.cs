/*
 * Provides a helper that keeps a control in step with the application settings, and LinkUI, a
 * drawable that paints one line of link-coloured text. Setting the text or changing the settings
 * invalidates the control, so OnPaint redraws with the current font and colour. Mouse presses
 * inside its bounds are marked handled and passed to the base class only while it is enabled.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;

namespace bella_rhino
{
    internal static partial class UI
    {
        /// <summary>
        /// Runs update whenever the application settings change while the control is loaded. The
        /// handler is added on load, after one more update, and removed on unload, so the static
        /// event does not keep a closed control alive.
        /// </summary>
        internal static void FollowAppSettings(Control control, System.Action update)
        {
            System.EventHandler handler = (s, e) => update();
            control.Load += (s, e) => { update(); RhinoApp.AppSettingsChanged += handler; };
            control.UnLoad += (s, e) => RhinoApp.AppSettingsChanged -= handler;
        }

        // label that acts as clickable link
        internal class LinkUI : Drawable
        {
            /// <summary>
            /// Hides the base Text so that each assignment triggers a repaint; OnPaint reads _text.
            /// </summary>
            new public string Text
            {
                get
                {
                    return _text;
                }
                set
                {
                    _text = value;
                    Invalidate();
                }
            }
            string _text = string.Empty;

            public Color _enabledColor;
            public Color _disabledColor;
            Font _font;

            public LinkUI()
            {
                // Colours are set at once so the control paints correctly before load;
                // FollowAppSettings repeats this on load and on each settings change.
                UpdateSettings();

                FollowAppSettings(this, UpdateSettings);
            }

            private void UpdateSettings()
            {
                Cursor = Eto.Forms.Cursors.Pointer;
                _font = ControlFontUnderline;
                _enabledColor = TextEnabledColor;
                _disabledColor = TextDisabledColor;
                // A background lightness above 0.5 on the 0–1 HSL scale counts as a light theme.
                if (PanelBackgroundColor.ToHSL().L > 0.5)
                {
                    _enabledColor = Eto.Drawing.Color.FromArgb(42, 130, 218, 255);
                }
                else
                {
                    _enabledColor = Eto.Drawing.Colors.MediumBlue;
                    _enabledColor = Eto.Drawing.Color.FromArgb(42, 130, 218, 255);
                }
                Invalidate();
            }

            private RectangleF ClientRect
            {
                get
                {
                    int left = 0;
                    int top = 0;
                    int right = left + ClientSize.Width;
                    int bottom = top + ClientSize.Height;
                    return RectangleF.FromSides(left, top, right, bottom);
                }
            }

            private bool IsMouseOver(PointF mousePos)
            {
                return ClientRect.Contains(mousePos);
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                // A disabled link raises no MouseDown and leaves the event unhandled; the repaint
                // runs either way.
                if (Enabled)
                {
                    // clicked link text row
                    if (!e.Handled && IsMouseOver(e.Location))
                    {
                        e.Handled = true;
                        base.OnMouseDown(e);
                    }
                }
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                var text = _text;
                var textSize = e.Graphics.MeasureString(_font, text);
                var x = e.ClipRectangle.Left + 2;
                // Vertical placement: for a text height of 14, the top of the text is drawn at 11
                // − 7 − 2.25 = 1.75.
                var y = 11f - textSize.Height / 2 - 2.25f;
                e.Graphics.DrawText(_font, Enabled ? _enabledColor : _disabledColor, new PointF(x, y), text);
            }

            /// <summary>
            /// The reported height is always ControlHeight; the setter passes to the base, but the
            /// getter ignores that value.
            /// </summary>
            public override int Height
            {
                get => ControlHeight;
                set => base.Height = value;
            }
        }
    }
}
