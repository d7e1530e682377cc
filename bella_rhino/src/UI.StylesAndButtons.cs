/*
 * Sets up shared layout sizes, fonts and a table of camera attribute keys with their value types,
 * plus a handful of small custom controls for the Rhino-hosted UI. The drawn buttons
 * (DisableOutputButton, BrowseButton) track a hover flag from mouse events, and each state change
 * calls Invalidate so the next paint picks a pen from the enabled, hover and toggle state.
 * BrowseButton2 is a real Button that swaps between four bitmaps built once in its static
 * constructor. Most controls register an update routine with FollowAppSettings so a change to
 * application settings re-runs it. ControlRow pairs a label with a control inside nested TableRows
 * for use in table layouts.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using Rhino.ApplicationSettings;
using Rhino.UI;

using bella;

namespace bella_rhino
{
    static partial class UI
    {
        //----------------------------------------------------

        public static readonly Size    TableSpacing     = new Size(6, 2);
        /// <summary>
        /// Eto's Padding takes left, top, right, bottom, so tables get 4 px above, 6 px below and
        /// nothing at the sides.
        /// </summary>
        public static readonly Padding TablePadding     = new Padding(0, 4, 0, 6);

        /// <summary>
        /// Each font is built from the application's default face and scaled from the system
        /// default size, so they track the user's font settings at type initialisation; e.g. a 12
        /// pt system size gives 12 pt here and 12.48 pt for the 1.04 variants below.
        /// </summary>
        public static readonly Font    ControlFontSmall = new Font(AppearanceSettings.DefaultFontFaceName, SystemFonts.Default().Size * 1.00f, FontStyle.None, FontDecoration.None);
        /// <summary>
        /// The remaining fonts share the 1.04 scale and differ only in style or decoration.
        /// </summary>
        public static readonly Font    ControlFont      = new Font(AppearanceSettings.DefaultFontFaceName, SystemFonts.Default().Size * 1.04f, FontStyle.None, FontDecoration.None);
        public static readonly Font    ControlFontBold  = new Font(AppearanceSettings.DefaultFontFaceName, SystemFonts.Default().Size * 1.04f, FontStyle.Bold, FontDecoration.None);
        public static readonly Font    ControlFontUnderline  = new Font(AppearanceSettings.DefaultFontFaceName, SystemFonts.Default().Size * 1.04f, FontStyle.None, FontDecoration.Underline);
        public static readonly Font    ControlFontItalic= new Font(AppearanceSettings.DefaultFontFaceName, SystemFonts.Default().Size * 1.04f, FontStyle.Italic, FontDecoration.None);
        public static readonly Font    ControlFontLarge = new Font(AppearanceSettings.DefaultFontFaceName, SystemFonts.Default().Size * 1.04f, FontStyle.None, FontDecoration.None);

        //----------------------------------------------------

        static readonly Dictionary<string, AttrType> CameraAttrs = new Dictionary<string, AttrType>
        {
            { "bella.camera.focusMode",                    AttrType.String   },
            { "bella.camera.focusDist",                    AttrType.Real    },
            { "bella.camera.focusObjects",                 AttrType.String   },
            { "bella.camera.exposureMode",                 AttrType.String   },
            { "bella.camera.ev",                           AttrType.Real    },
            { "bella.camera.shutter",                      AttrType.Real    },
            { "bella.camera.regionEnabled",                AttrType.Bool     },
            { "bella.camera.regionLeft",                   AttrType.Real    },
            { "bella.camera.regionTop",                    AttrType.Real    },
            { "bella.camera.regionWidth",                  AttrType.Real    },
            { "bella.camera.regionHeight",                 AttrType.Real    },
            { "bella.sensor.iso",                          AttrType.Real    },
            { "bella.sensor.sharpness",                    AttrType.Real    },
            { "bella.sensor.pixelAspect",                  AttrType.Real    },
            { "bella.sensor.tonemapping",                  AttrType.String   },
            { "bella.sensor.exposureBias",                 AttrType.Real    },
            { "bella.reinhard.burn",                       AttrType.Real    },
            { "bella.cameraResponse.model",                AttrType.String   },
            { "bella.cameraResponse.burn",                 AttrType.Real    },
            { "bella.falseColor.gamma",                    AttrType.Real    },
            { "bella.filmicHable.type",                    AttrType.String   },
            { "bella.filmicHable.whitePoint",              AttrType.Real    },
            { "bella.filmicHable.shoulder.strength",       AttrType.Real    },
            { "bella.filmicHable.linear.strength",         AttrType.Real    },
            { "bella.filmicHable.linear.angle",            AttrType.Real    },
            { "bella.filmicHable.toe.strength",            AttrType.Real    },
            { "bella.filmicHable.toe.numerator",           AttrType.Real    },
            { "bella.filmicHable.toe.denominator",         AttrType.Real    },
            { "bella.thinLens.aperture.shape",             AttrType.String   },
            { "bella.thinLens.aperture.blades",            AttrType.Int      },
            { "bella.thinLens.aperture.rotation",          AttrType.Real    },
            { "bella.thinLens.fStop",                      AttrType.Real    },
            { "bella.thinLens.shift",                      AttrType.Vec2   },
            { "bella.thinLens.vignetting.natural",         AttrType.Real    },
            { "bella.thinLens.vignetting.optical",         AttrType.Real    },
            { "bella.thickLens.aperture.shape",            AttrType.String   },
            { "bella.thickLens.aperture.blades",           AttrType.Int      },
            { "bella.thickLens.aperture.rotation",         AttrType.Real    },
            { "bella.thickLens.fStop",                     AttrType.Real    },
            { "bella.thickLens.shift",                     AttrType.Vec2   },
            { "bella.thickLens.vignetting.natural",        AttrType.Real    },
            { "bella.thickLens.vignetting.optical",        AttrType.Real    },
            { "bella.thickLens.radius",                    AttrType.Real    },
            { "bella.thickLens.thickness",                 AttrType.Real    },
            { "bella.thickLens.dispersion",                AttrType.Bool     },
            { "bella.thickLens.abbe",                      AttrType.Real    },
        };

        /// <summary>
        /// Holds the thin-lens and thick-lens fStop keys in an indexed "[0]" form; they are kept
        /// outside CameraAttrs and carry no AttrType.
        /// </summary>
        static readonly List<string> UnusedCameraAttrKeys = new List<string>
        {
            "bella.thinLens.[0].fStop",
            "bella.thickLens.[0].fStop"
        };

        //----------------------------------------------------

        internal class DisableOutputButton : Drawable
        {
            /// <summary>
            /// Two pen families, grey for normal output and red for disabled output, each with
            /// disabled, normal and hover variants that differ only in the last colour argument
            /// (200, 220, 255); OnPaint uses only the pen's Brush, so the 1.3 width plays no part
            /// there.
            /// </summary>
            public static readonly Eto.Drawing.Pen _penLinkEnabledDisabled= new Eto.Drawing.Pen(Eto.Drawing.Color.FromArgb(180, 180, 180, 200), 1.3f);
            public static readonly Eto.Drawing.Pen _penLinkEnabledNormal  = new Eto.Drawing.Pen(Eto.Drawing.Color.FromArgb(180, 180, 180, 220), 1.3f);
            public static readonly Eto.Drawing.Pen _penLinkEnabledHover   = new Eto.Drawing.Pen(Eto.Drawing.Color.FromArgb(180, 180, 180, 255), 1.3f);
            public static readonly Eto.Drawing.Pen _penLinkDisabledDisabled= new Eto.Drawing.Pen(Eto.Drawing.Color.FromArgb(200, 30, 30, 200), 1.3f);
            public static readonly Eto.Drawing.Pen _penLinkDisabledNormal  = new Eto.Drawing.Pen(Eto.Drawing.Color.FromArgb(200, 30, 30, 220), 1.3f);
            public static readonly Eto.Drawing.Pen _penLinkDisabledHover   = new Eto.Drawing.Pen(Eto.Drawing.Color.FromArgb(200, 30, 30, 255), 1.3f);

            //------------------------------------------

            public int ButtonWidth { get { return UI.ControlHeight;       } }
            /// <summary>
            /// Reads always report UI.ControlHeight, whatever was assigned; the setter still
            /// forwards to the base so Eto's layout receives the value.
            /// </summary>
            public override int Height { get { return UI.ControlHeight; } set { base.Height = value; } }

            /// <summary>
            /// Repainting on change lets CurrentPen switch to or from the disabled pen at once.
            /// </summary>
            public override bool Enabled
            {
                get => base.Enabled;
                set
                {
                    base.Enabled = value;
                    Invalidate();
                }
            }

            /// <summary>
            /// Selects the red or grey pen family; flipped by OnMouseUp and also settable from
            /// outside, with a repaint either way.
            /// </summary>
            public bool OutputDisabled
            {
                get { return _outputDisabled;   }
                set
                {
                    _outputDisabled = value;
                    Invalidate();
                }
            }

            //----------------------------------------------------

            float Radius => 4.5f;
            /// <summary>
            /// The cast applies to Radius before the multiply, so 4.5 becomes 4 and the width is 4
            /// * 2 + 9 = 17 px.
            /// </summary>
            void UpdateWidth()
            {
                Width = (int)Radius * 2 + 9;
                Invalidate();
            }

            //------------------------------------------

            bool _outputDisabled = false;
            /// <summary>
            /// Set true on enter, recomputed by hit test on move, cleared on leave; read only
            /// through CurrentPen.
            /// </summary>
            bool _isMouseOver = false;

            //----------------------------------------------------

            public DisableOutputButton()
            {
                // Height is set before UpdateWidth, and FollowAppSettings is registered last so it
                // repaints an already sized control.
                Height = UI.ControlHeight;
                CanFocus = false;
                UpdateWidth();
                UpdateSettings();
                FollowAppSettings(this, UpdateSettings);
            }

            //----------------------------------------------------

            void UpdateSettings()
            {
                Invalidate();
            }

            /// <summary>
            /// Each of these three picks the red variant when output is disabled, else the grey
            /// one.
            /// </summary>
            Pen PenDisabled => OutputDisabled ? _penLinkDisabledDisabled : _penLinkEnabledDisabled;
            Pen PenNormal   => OutputDisabled ? _penLinkDisabledNormal   : _penLinkEnabledNormal;
            Pen PenHover    => OutputDisabled ? _penLinkDisabledHover    : _penLinkEnabledHover;
            /// <summary>
            /// Disabled wins over hover: a control with Enabled false uses PenDisabled even while
            /// the mouse is over it.
            /// </summary>
            Pen CurrentPen  => (Enabled ? (_isMouseOver ? PenHover : PenNormal) : PenDisabled);

            //----------------------------------------------------

            RectangleF ClientRect
            {
                get
                {
                    // The rectangle is ButtonWidth (UI.ControlHeight) wide rather than the
                    // control's own Width of 17, and as tall as the client area.
                    int left = 0;
                    int top = 0;
                    int right = left + ButtonWidth;
                    int bottom = top + ClientSize.Height;
                    return RectangleF.FromSides(left, top, right, bottom);
                }
            }

            //------------------------------------------

            bool IsMouseOver(PointF mousePos)
            {
                // Used by OnMouseMove to decide the hover flag from the pointer position.
                return ClientRect.Contains(mousePos);
            }

            //----------------------------------------------------

            protected override void OnMouseEnter(MouseEventArgs e)
            {
                // Entering sets hover without a hit test; later moves refine it through
                // IsMouseOver.
                _isMouseOver = true;
                base.OnMouseEnter(e);
                Invalidate();
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                // Recomputes hover on every move so leaving ClientRect while still inside the
                // control drops the hover pen.
                _isMouseOver = IsMouseOver(e.Location);
                base.OnMouseEnter(e);
                Invalidate();
            }

            protected override void OnMouseLeave(MouseEventArgs e)
            {
                _isMouseOver = false;
                base.OnMouseLeave(e);
                Invalidate();
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                Invalidate();
            }

            /// <summary>
            /// A public delegate field rather than an event; raised from OnMouseUp with the
            /// MouseEventArgs passed as EventArgs.
            /// </summary>
            public EventHandler Click;

            /// <summary>
            /// The toggle happens before Click is invoked, so handlers read the new OutputDisabled
            /// value; when the control is disabled nothing toggles and only a repaint follows.
            /// </summary>
            protected override void OnMouseUp(MouseEventArgs e)
            {
                if (Enabled)
                {
                    OutputDisabled = !OutputDisabled;
                    Click?.Invoke(this, e);
                    // Marking the event handled keeps the click from being treated further up the
                    // control tree.
                    e.Handled = true;
                }
                base.OnMouseDown(e);
                Invalidate();
            }

            //----------------------------------------------------

            protected override void OnPaint(PaintEventArgs e)
            {
                // Sizes come from the clip rectangle, so the square is placed relative to the area
                // being repainted.
                base.OnPaint(e);

                var w = e.ClipRectangle.Width;
                var h = e.ClipRectangle.Height;
                // With a 17 px clip width, cx = 8.5 + 4 = 12.5, the square starts at 12.5 - 4.5 =
                // 8.0 and is 4.5 * 2.2 = 9.9 px on a side.
                float cx = w / 2.0f + 4;
                float cy = h / 2.0f;
                float r = Radius;
                float wh = r * 2.2f;
                e.Graphics.FillRectangle(CurrentPen.Brush, new RectangleF(cx - r, cy - r, wh, wh));
            }
        }

        //----------------------------------------------------

        internal class ColorButton : Drawable
        {
            /// <summary>
            /// Starts black; the value is only replaced through the Color setter.
            /// </summary>
            private Rgba _color = Rgba.Black;

            /// <summary>
            /// Static, so one raise reaches every ColorButton constructed so far, since each
            /// constructor subscribes its own Invalidate.
            /// </summary>
            public static event EventHandler ColorSpaceChanged;

            /// <summary>
            /// Any mouse-up on the swatch raises Click and is marked handled; no Enabled check is
            /// made here.
            /// </summary>
            public ColorButton()
            {
                this.Cursor = Cursors.Pointer;
                MouseUp += (s, e) =>
                {
                    Click?.Invoke(this, e);
                    e.Handled = true;
                };
                // Each instance subscribes to the shared static event and repaints when it fires.
                ColorSpaceChanged += (s,e) => Invalidate();
            }

            public EventHandler Click;

            /// <summary>
            /// Setting a colour repaints immediately; the alpha stored here is kept, but painting
            /// replaces it.
            /// </summary>
            public Rgba Color
            {
                get
                {
                    return _color;
                }
                set
                {
                    _color = value;
                    Invalidate();
                }
            }

            /// <summary>
            /// Raised with a null sender; call it after a colour-space change so all swatches
            /// redraw through their ToEto conversion.
            /// </summary>
            public static void OnColorSpaceChanged()
            {
                ColorSpaceChanged?.Invoke(null, EventArgs.Empty);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                // The alpha component is set to 1 before conversion, so the swatch shows the
                // colour without its stored transparency.
                var c = _color;
                c.a = 1;
                var col = c.ToEto();
                // Fill covers the full control with a 1.5 corner radius; the border below is
                // shrunk by 1 px so its 2 px stroke stays inside the bounds.
                e.Graphics.FillPath(col, GraphicsPath.GetRoundRect(new RectangleF(0.0f, 0.0f, this.Width, this.Height), 1.5f));
                // System.Drawing's FromArgb takes alpha first, so this is a half-transparent mid
                // grey outline.
                e.Graphics.DrawPath(new Pen(System.Drawing.Color.FromArgb(127,127,127,127).ToEto(),2.0f), GraphicsPath.GetRoundRect(new RectangleF(0.0f, 0.0f, this.Width-1, this.Height-1), 2f));
            }
        }

        //----------------------------------------------------

        internal class BrowseButton2 : Button
        {
            /// <summary>
            /// Shared by all instances; UpdateImage shows the 0 image while hovered and the 1 image
            /// otherwise.
            /// </summary>
            private static Bitmap s_FolderImage0;
            private static Bitmap s_FolderImage1;
            private static Bitmap s_BrowseImage0;
            private static Bitmap s_BrowseImage1;

            /// <summary>
            /// Builds a closed six-point folder outline with a raised tab between p1 and p2; e.g.
            /// cx = cy = 10 and r = 9 shift cy to 10.9, giving p0 (1, 5.05), p1 (8.2, 5.05), p2
            /// (11.8, 1.9), p3 (19, 1.9), p4 (19, 19.9), p5 (1, 19.9).
            /// </summary>
            private static GraphicsPath GenFolderPath(float cx, float cy, float r)
            {
                cy = cy + r * 0.1f;
                PointF p0 = new PointF(cx - r, cy - r * 0.65f);
                PointF p1 = new PointF(cx - r * 0.2f, cy - r * 0.65f);
                PointF p2 = new PointF(cx + r * 0.2f, cy - r);
                PointF p3 = new PointF(cx + r, cy - r);
                PointF p4 = new PointF(cx + r, cy + r);
                PointF p5 = new PointF(cx - r, cy + r);

                var loop = new GraphicsPath();
                loop.StartFigure();
                loop.AddLine(p0, p1);
                loop.AddLine(p1, p2);
                loop.AddLine(p2, p3);
                loop.AddLine(p3, p4);
                loop.AddLine(p4, p5);
                loop.CloseFigure();

                return loop;
            }

            /// <summary>
            /// Produces three open figures: a frame from p0 round the left and bottom to p4, open
            /// at the top-right corner; an arrowhead corner p6-p5-p7; and a diagonal from the
            /// centre to that corner; e.g. centre (10, 10) with r = 4.8 gives p0 (6.8, 5.2) and p5
            /// (14.8, 5.2).
            /// </summary>
            private static GraphicsPath GenBrowsePath(float cx, float cy, float r)
            {
                PointF p0 = new PointF(cx - r + r / 3, cy - r);
                PointF p1 = new PointF(cx - r, cy - r);
                PointF p2 = new PointF(cx - r, cy + r);
                PointF p3 = new PointF(cx + r, cy + r);
                PointF p4 = new PointF(cx + r, cy + r - r / 3);
                PointF p5 = new PointF(cx + r, cy - r);
                PointF p6 = new PointF(cx + 0, cy - r);
                PointF p7 = new PointF(cx + r, cy + 0);
                PointF p8 = new PointF(cx + 0, cy + 0);

                var loop = new GraphicsPath();
                loop.StartFigure();
                loop.AddLine(p0, p1);
                loop.AddLine(p1, p2);
                loop.AddLine(p2, p3);
                loop.AddLine(p3, p4);
                // Each StartFigure begins a separate, unclosed stroke, so DrawPath outlines these
                // figures without joining them.
                loop.StartFigure();
                loop.AddLine(p6, p5);
                loop.AddLine(p5, p7);
                loop.StartFigure();
                loop.AddLine(p8, p5);

                return loop;
            }

            /// <summary>
            /// Runs once from the static constructor; the folder uses r = 9 and the browse glyph r
            /// = 4.8 inside a 20 x 20 bitmap, both centred at (10, 10).
            /// </summary>
            private static void GenerateImages()
            {
                Size iconSize = new Size(20, 20);
                float r = 6.0f;
                var folderPath = GenFolderPath(iconSize.Width / 2.0f, iconSize.Height / 2.0f, r * 1.5f);
                var browsePath = GenBrowsePath(iconSize.Width / 2.0f, iconSize.Height / 2.0f, r * 0.8f);

                s_FolderImage0 = new Bitmap(iconSize, PixelFormat.Format32bppRgba);
                s_FolderImage1 = new Bitmap(iconSize, PixelFormat.Format32bppRgba);
                s_BrowseImage0 = new Bitmap(iconSize, PixelFormat.Format32bppRgba);
                s_BrowseImage1 = new Bitmap(iconSize, PixelFormat.Format32bppRgba);

                using (var g = new Graphics(s_FolderImage0))
                {
                    // Folder bitmaps are filled solid, the two differing only slightly in colour.
                    g.FillPath(Color.FromArgb(240, 200, 40, 255), folderPath);
                }
                using (var g = new Graphics(s_FolderImage1))
                {
                    g.FillPath(Color.FromArgb(250, 205, 30, 255), folderPath);
                }

                using (var g = new Graphics(s_BrowseImage0))
                {
                    // Browse bitmaps are stroked with TextDisabledColor at 0.5 and 0.8 opacity; as
                    // this runs once, they keep the colour value of that moment.
                    g.DrawPath(new Pen(new Color(UI.TextDisabledColor, 0.5f), 1.3f), browsePath);
                }
                using (var g = new Graphics(s_BrowseImage1))
                {
                    g.DrawPath(new Pen(new Color(UI.TextDisabledColor, 0.8f), 1.3f), browsePath);
                }
            }

            /// <summary>
            /// Square button: width equals UI.ControlHeight.
            /// </summary>
            public int ButtonWidth { get { return UI.ControlHeight; } }
            private bool _useFolderIcon = false;
            /// <summary>
            /// Changing the icon kind goes through UpdateSettings, which swaps the shown bitmap at
            /// once.
            /// </summary>
            public bool UseFolderIcon
            {
                get { return _useFolderIcon; }
                set
                {
                    _useFolderIcon = value;
                    UpdateSettings();
                }
            }

            /// <summary>
            /// Generates the shared bitmaps before any instance exists, so UpdateImage never reads
            /// them unset.
            /// </summary>
            static BrowseButton2()
            {
                GenerateImages();
            }

            void UpdateWidth()
            {
                // Makes the button square, ButtonWidth by UI.ControlHeight.
                Width = ButtonWidth;
                Invalidate();
            }

            bool _isMouseOver = false;

            /// <summary>
            /// Assigning UseFolderIcon first already calls UpdateImage; the later UpdateSettings
            /// and the FollowAppSettings registration refresh it again after sizing.
            /// </summary>
            public BrowseButton2()
            {
                UseFolderIcon = false;
                Height = UI.ControlHeight;
                Cursor = Cursors.Pointer;
                // Overlay places the icon over the button face rather than beside any text.
                ImagePosition = ButtonImagePosition.Overlay;
                UpdateWidth();
                UpdateSettings();
                FollowAppSettings(this, UpdateSettings);
            }

            void UpdateSettings()
            {
                UpdateImage();
            }

            /// <summary>
            /// Reapplies the image once the native control has finished loading, since earlier
            /// assignments may precede that.
            /// </summary>
            protected override void OnLoadComplete(EventArgs e)
            {
                base.OnLoadComplete(e);
                UpdateImage();
            }

            /// <summary>
            /// Hit area is ButtonWidth wide and as tall as the control's Size.
            /// </summary>
            RectangleF ClientRect
            {
                get
                {
                    int left = 0;
                    int top = 0;
                    int right = left + ButtonWidth;
                    int bottom = top + Size.Height;
                    return RectangleF.FromSides(left, top, right, bottom);
                }
            }

            bool IsMouseOver(PointF mousePos)
            {
                return ClientRect.Contains(mousePos);
            }

            /// <summary>
            /// Unlike the drawn buttons, entering uses a hit test too, so hover is only set when
            /// the pointer lies inside ClientRect.
            /// </summary>
            protected override void OnMouseEnter(MouseEventArgs e)
            {
                _isMouseOver = IsMouseOver(e.Location);
                UpdateImage();
                base.OnMouseEnter(e);
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                _isMouseOver = IsMouseOver(e.Location);
                UpdateImage();
                base.OnMouseMove(e);
            }

            protected override void OnMouseLeave(MouseEventArgs e)
            {
                _isMouseOver = false;
                UpdateImage();
                base.OnMouseLeave(e);
            }

            /// <summary>
            /// The hovered state selects the 0 bitmap: the darker yellow folder or the 0.5-opacity
            /// browse glyph.
            /// </summary>
            void UpdateImage()
            {
                if (UseFolderIcon)
                    Image = _isMouseOver ? s_FolderImage0 : s_FolderImage1;
                else
                    Image = _isMouseOver ? s_BrowseImage0 : s_BrowseImage1;

                Invalidate();
            }

            /// <summary>
            /// Reads report UI.ControlHeight regardless of what was set; the setter still reaches
            /// the base control.
            /// </summary>
            public override int Height { get { return UI.ControlHeight; } set { base.Height = value; } }
        }

        //----------------------------------------------------

        internal class CheckBox : Eto.Forms.CheckBox
        {
            /// <summary>
            /// Transparent background lets the parent colour show through; the text colour is
            /// re-read whenever application settings change.
            /// </summary>
            public CheckBox()
            {
                TextColor = TextEnabledColor;
                BackgroundColor = Colors.Transparent;
                FollowAppSettings(this, () => TextColor = TextEnabledColor);
            }
            /// <summary>
            /// Reads report UI.ControlHeight whatever was assigned.
            /// </summary>
            public override int Height { get { return UI.ControlHeight; } set { base.Height = value; } }
        }

        //----------------------------------------------------

        internal class Dialog : Eto.Forms.Dialog
        {
            /// <summary>
            /// A size of -1 is passed through unchanged; any other value is clamped to at least 10,
            /// so 0 or -5 become 10.
            /// </summary>
            public Dialog(string title = "Bella", int width = 300, int height = 400)
            {
                Title = title;
                Resizable = true;
                Width = width == -1 ? width : Math.Max(10, width);
                Height = height == -1 ? height : Math.Max(10, height);
                BackgroundColor = DialogBackgroundColor;
                Padding = new Padding(15);
            }

            /// <summary>
            /// Opens modally with Rhino's main window as owner, blocking until the dialog closes.
            /// </summary>
            public void ShowModalToRhino()
            {
                ShowModal(Rhino.UI.RhinoEtoApp.MainWindow);
            }

        };

        //----------------------------------------------------

        internal class ControlRow
        {
            /// <summary>
            /// Starts as bella.Input.Empty; within this class it is only set here.
            /// </summary>
            private Input _input = bella.Input.Empty;
            public Input Input { get { return _input; } }

            private AttrType _type = AttrType.Unknown;
            /// <summary>
            /// Uses the Input's own type when the Input converts to true, otherwise the type given
            /// to the three-argument constructor, else AttrType.Unknown.
            /// </summary>
            public AttrType Type { get { return _input ? _input.type() : _type; } }

            private Label _label = null;

            private Control _lstack = null;
            private Control _ctrl = null;

            private TableRow _innerRow = null;
            private TableRow _outerRow = null;

            public Control Ctrl { get { return _ctrl; } }

            public TableRow Row { get { return _outerRow; } }

            public Label Label { get { return _label; } }

            /// <summary>
            /// Stacks the label above three zero-height panels, then puts that stack and the
            /// control side by side in an inner row wrapped by the outer row that Row exposes.
            /// </summary>
            public ControlRow(string label, Control ctrl)
            {
                _ctrl = ctrl;
                _label = new Label(label);
                _lstack = new StackLayout()
                {
                    Orientation = Orientation.Vertical,
                    Items = {
                        _label,
                        new Panel(){Height=0},
                        new Panel(){Height=0},
                        new Panel(){Height=0},
                    }
                };

                // With a null control both rows are empty and the label is never placed in the
                // layout.
                if (_ctrl == null)
                {
                    _innerRow = new TableRow();
                    _outerRow = new TableRow(_innerRow);
                }
                else
                {
                    _innerRow = new TableRow(_lstack, _ctrl);
                    _outerRow = new TableRow(_innerRow);
                }
            }
            /// <summary>
            /// Same layout as the two-argument constructor, recording a type that Type reports when
            /// no Input is set.
            /// </summary>
            public ControlRow(string label, Control ctrl, AttrType type) : this(label, ctrl)
            {
                _type = type;
            }

            /// <summary>
            /// Show and Hide toggle the label and the control together, leaving the table rows in
            /// place.
            /// </summary>
            public void Show()
            {
                _label.Visible = true;
                _ctrl.Visible = true;
            }
            public void Hide()
            {
                _label.Visible = false;
                _ctrl.Visible = false;
            }
        }

        //----------------------------------------------------

        internal partial class BrowseButton : Drawable
        {
            /// <summary>
            /// Folder pens are yellow, browse pens are text-coloured at 0.3, 0.4 and 0.8 opacity;
            /// the text colours are read once when the type initialises.
            /// </summary>
            public static readonly Pen _penFolderDisabled = new Pen(Color.FromArgb(180, 180, 180, 200), 1.3f);
            public static readonly Pen _penFolderNormal   = new Pen(Color.FromArgb(240, 200, 40, 200), 1.3f);
            public static readonly Pen _penFolderHover    = new Pen(Color.FromArgb(250, 205, 30, 255), 1.3f);
            public static readonly Pen _penBrowseDisabled = new Pen(new Color(UI.TextDisabledColor, 0.3f), 1.3f);
            public static readonly Pen _penBrowseNormal   = new Pen(new Color(UI.TextEnabledColor, 0.4f), 1.3f);
            public static readonly Pen _penBrowseHover    = new Pen(new Color(UI.TextEnabledColor, 0.8f), 1.3f);

            /// <summary>
            /// Fixed 19 px; ClientRect uses this value, while UpdateWidth sets the control 7 px
            /// narrower.
            /// </summary>
            public int ButtonWidth { get { return 19; } }

            private bool     _useFolderIcon = false;
            public  bool     UseFolderIcon
            {
                get { return _useFolderIcon; }
                set
                {
                    _useFolderIcon = value;
                    UpdateSettings();
                }
            }

            /// <summary>
            /// Only stored and returned in the members shown here.
            /// </summary>
            private bool     _callsCommands = false;
            public bool      CallsCommands      { get => _callsCommands;           set => _callsCommands = value; }

            /// <summary>
            /// Reads report UI.ControlHeight whatever was assigned.
            /// </summary>
            public override int Height { get { return UI.ControlHeight; } set {base.Height = value;} }

            /// <summary>
            /// Repaints so a change of enabled state shows at once.
            /// </summary>
            public override bool Enabled
            {
                get => base.Enabled;
                set
                {
                    base.Enabled = value;
                    Invalidate();
                }
            }

            //----------------------------------------------------

            void UpdateWidth()
            {
                // 19 - 7 = 12 px wide.
                Width = ButtonWidth - 7;
                Invalidate();
            }

            //------------------------------------------

            bool       _isMouseOver = false;

            //----------------------------------------------------

            public BrowseButton()
            {
                // Width is set after the fixed height, and FollowAppSettings is registered last,
                // as in the other buttons.
                UseFolderIcon = false;
                CallsCommands = false;
                Height = UI.ControlHeight;
                CanFocus = false;
                UpdateWidth();
                UpdateSettings();
                FollowAppSettings(this, UpdateSettings);
            }

            //----------------------------------------------------

            void UpdateSettings()
            {
                Invalidate();
            }

            /// <summary>
            /// Hit rectangle spans ButtonWidth (19 px) by the client height.
            /// </summary>
            RectangleF ClientRect
            {
                get
                {
                    int left = 0;
                    int top = 0;
                    int right = left + ButtonWidth;
                    int bottom = top + ClientSize.Height;
                    return RectangleF.FromSides(left, top, right, bottom);
                }
            }

            //------------------------------------------

            bool IsMouseOver(PointF mousePos)
            {
                return ClientRect.Contains(mousePos);
            }

            //----------------------------------------------------

            protected override void OnMouseEnter(MouseEventArgs e)
            {
                // Entering sets hover without a hit test; moves then recompute it.
                _isMouseOver = true;
                base.OnMouseEnter(e);
                Invalidate();
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                // Recomputes hover from the pointer position on every move.
                _isMouseOver = IsMouseOver(e.Location);
                base.OnMouseEnter(e);
                Invalidate();
            }

            protected override void OnMouseLeave(MouseEventArgs e)
            {
                _isMouseOver = false;
                base.OnMouseLeave(e);
                Invalidate();
            }

            /// <summary>
            /// Only an enabled button with an unhandled press inside ClientRect marks the event
            /// handled and forwards it to the base, so MouseDown subscribers see just those
            /// presses.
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

            //----------------------------------------------------

            private GraphicsPath GenFolderPath(float cx, float cy, float r)
            {
                // Scales cy rather than offsetting it, raising the folder; e.g. cy = 12 becomes
                // 10.2, and the outline then follows the same six points as BrowseButton2's
                // folder.
                cy = cy * 0.85f;
                PointF p0 = new PointF(cx - r, cy - r * 0.65f);
                PointF p1 = new PointF(cx - r * 0.2f, cy - r * 0.65f);
                PointF p2 = new PointF(cx + r * 0.2f, cy - r);
                PointF p3 = new PointF(cx + r, cy - r);
                PointF p4 = new PointF(cx + r, cy + r);
                PointF p5 = new PointF(cx - r, cy + r);

                var loop = new GraphicsPath();
                loop.StartFigure();
                loop.AddLine(p0, p1);
                loop.AddLine(p1, p2);
                loop.AddLine(p2, p3);
                loop.AddLine(p3, p4);
                loop.AddLine(p4, p5);
                loop.CloseFigure();

                return loop;
            }
        }
    }
}
