/*
 * Couples a numeric stepper and a slider into one value editor, with Value as the single source.
 * Its setter rounds, ignores unchanged values and pushes the result to both controls. It raises
 * ValueChanged, or ValueChanging during a realtime drag. Stepper edits apply after a half-second
 * pause or on focus loss, and slider drags commit with ValueChanged on mouse up. _updatingSlider,
 * _updatingStepper and _settingValueInternal stop the controls' own events from feeding back into
 * the setter.
 */
using System;
using Eto.Forms;
using static bella_rhino.UI.LinkUI;

namespace bella_rhino
{
    internal static partial class UI
    {
        internal partial class NumericSlider : TableLayout, IUpdateSettings
        {
            protected override void OnLoadComplete(EventArgs e)
            {
                // Handlers are attached only on the first load so repeated loads don't stack them;
                // the refresh below runs every time.
                if (!_loaded)
                {
                    _loaded = true;
                    _timer = new UITimer((s2, e2) => { _timer.Stop(); SetValueFromStepper(); });
                    _timer.Interval = 0.5;
                    // Each stepper change restarts the timer, so the value is applied 0.5 s after
                    // the last change.
                    _stepper.ValueChanged += (s2, e2) => { _timer.Stop(); _timer.Start(); };
                    _stepper.LostFocus += (s2, e2) => { _timer.Stop(); SetValueFromStepper(); };
                    _slider.MouseDown += (s2, e2) => { _tracking = true; };
                    // Committing before _tracking is cleared keeps the setter from raising
                    // ValueChanged itself; SetValueFromSlider(true) then raises it once.
                    _slider.MouseUp += (s2, e2) => { SetValueFromSlider(true); _tracking = false; };
                    _slider.MouseMove += (s3, e3) => { if (_tracking) SetValueFromSlider(); };
                }
                UpdateStepper();
                UpdateSlider();
                UpdateSettings();

                base.OnLoadComplete(e);
            }

            private void SetValueFromStepper()
            {
                Value = (double)_stepper.Value;
            }

            private void SetValueFromSlider(bool commit = false)
            {
                double t = SoftMin + _slider.Value / _sliderTickCount * SoftRange;
                if (Precision > 0)
                {
                    if (Step > 0)
                    {
                        // Snaps t to the step grid while keeping the current value's offset from
                        // it. Example: Step 0.5, Value 1.2, t 3.37 gives 3.37 − 0.37 = 3.0, plus
                        // 0.2 = 3.2, then rounded to Precision.
                        t -= t % Step;
                        t += Value % Step;
                    }
                    t = Math.Round(t, Precision);
                }
                Value = t;
                if (commit) ValueChanged?.Invoke(this, EventArgs.Empty);
            }

            public override void UpdateSettings()
            {
                _stepper.TextColor = TextboxTextColor;
                _stepper.BackgroundColor = TextboxBackColor;
                base.UpdateSettings();
            }

            protected override void OnStyleChanged(EventArgs e)
            {
                base.OnStyleChanged(e);
                UpdateSettings();
                Invalidate();
            }

            private void UpdateSlider(double? tempVal = null)
            {
                if (_updatingSlider) return;
                double t;
                // A temporary value is mapped without clamping; a stored value outside
                // SoftMin..SoftMax is pinned to the slider's end.
                if (tempVal != null) t = (double)((tempVal - SoftMin) / SoftRange * _sliderTickCount);
                else if (_value < SoftMin) t = _slider.MinValue;
                else if (_value > SoftMax) t = _slider.MaxValue;
                else t = (_value - SoftMin) / SoftRange * _sliderTickCount;
                // While this flag is set, the Value setter ignores events the slider raises from
                // this assignment.
                _updatingSlider = true;
                _slider.Value = (int)t;
                _updatingSlider = false;
            }

            private void UpdateStepper()
            {
                if (_updatingStepper) return;
                _updatingStepper = true;
                _stepper.Value = _value;
                _updatingStepper = false;
            }

            /// <summary>
            /// A Precision of 0 or less still rounds to one decimal, so 2.46 becomes 2.5.
            /// </summary>
            public double Round(double v) => Math.Round(v, Precision > 0 ? Precision : 1);

            public double Value
            {
                get
                {
                    return _value;
                }
                set
                {
                    if (_settingValueInternal) return;
                    if (_updatingSlider || _updatingStepper) return;
                    value = Round(value);
                    // Values equal under bella.math.equal return early, so no event fires.
                    if (bella.math.equal(value, _value)) return;
                    _settingValueInternal = true;
                    _value = value;
                    UpdateStepper();
                    // During a drag the slider is left alone and only ValueChanging may fire;
                    // ValueChanged waits for mouse up.
                    if (!_tracking)
                    {
                        UpdateSlider();
                        ValueChanged?.Invoke(this, EventArgs.Empty);
                    }
                    else if (Realtime)
                    {
                        ValueChanging?.Invoke(this, EventArgs.Empty);
                    }
                    _settingValueInternal = false;
                }
            }

            public override int Height
            {
                get => TableHeight(this);
                set => base.Height = value;
            }
        }
    }
}
