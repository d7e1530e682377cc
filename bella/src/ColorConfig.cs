using System;
using System.Runtime.InteropServices;

namespace bella {

/// <summary>The colour management: the OCIO config and colour-space transforms (static members only).</summary>
public class ColorConfig {
  /// <summary>Loads the OCIO config; returns a message saying what was loaded or why none was.</summary>
  public static string loadOcioConfig() {
    return PInvoke.Utf8.FromNative(PInvoke.ColorConfig_loadOcioConfig());
  }

  public static Rgba transform(Rgba c, string from, string to) {
    return PInvoke.ColorConfig_transform(c, new PInvoke.Utf8(from).handleRef, new PInvoke.Utf8(to).handleRef);
  }

  public static Rgba linearToColorSpace(Rgba c, string space) {
    return PInvoke.ColorConfig_linearToColorSpace(c, new PInvoke.Utf8(space).handleRef);
  }
}

}
