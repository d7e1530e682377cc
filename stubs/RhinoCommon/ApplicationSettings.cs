// Stand-in for the host's appearance settings (Rhino.ApplicationSettings.AppearanceSettings, PaintColor):
// the UI font name and paint colours; changing a colour raises RhinoApp.AppSettingsChanged.
using System.Collections.Generic;
using System.Drawing;

namespace Rhino.ApplicationSettings
{
  public enum PaintColor
  {
    NormalStart = 0, NormalEnd = 1, NormalBorder = 2, HotStart = 3, HotEnd = 4, HotBorder = 5, PressedStart = 6,
    PressedEnd = 7, PressedBorder = 8, TextEnabled = 9, TextDisabled = 10, MouseOverControlStart = 11,
    MouseOverControlEnd = 12, MouseOverControlBorder = 13, ActiveCaption = 14, InactiveCaption = 15,
    PanelBackground = 16, ActiveViewportTitle = 17, InactiveViewportTitle = 18, EditBoxBackground = 19,
  }

  public static class AppearanceSettings
  {
    static readonly Dictionary<PaintColor, Color> _paint = new Dictionary<PaintColor, Color>
    {
      { PaintColor.PanelBackground, Color.FromArgb(240, 240, 240) },
      { PaintColor.TextEnabled, Color.Black },
      { PaintColor.TextDisabled, Color.FromArgb(128, 128, 128) },
      { PaintColor.EditBoxBackground, Color.White },
    };

    public static string DefaultFontFaceName { get; set; } = "Sans";

    /// <summary>The colour set for that item (unset items are the panel background).</summary>
    public static Color GetPaintColor(PaintColor whichColor) =>
      _paint.TryGetValue(whichColor, out var c) ? c : _paint[PaintColor.PanelBackground];

    public static void SetPaintColor(PaintColor whichColor, Color c)
    {
      _paint[whichColor] = c;
      RhinoApp.RaiseAppSettingsChanged();
    }
  }
}
