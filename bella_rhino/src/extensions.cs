/*
 * Extension methods that connect bella scene inputs to Rhino, Eto and System.Drawing types. The
 * command-line option builders read a stored value from an ArchivableDictionary through
 * UI.GetValue and fall back to the input's default. SetInput goes the other way: it pushes a
 * dictionary value into a bella input, or resets the input to its default. Serialize and
 * Deserialize turn numbers, vectors, points and colors into space-separated invariant-culture text
 * and back, and the ToX string helpers wrap Deserialize with an input's default as the fallback.
 * The other helpers cover geometry and color conversion, FieldDictionary access, light falloff and
 * intensity scaling, snapshot names, and which RenderMaterial an object resolves to.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Globalization;
using Rhino;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.Collections;
using Rhino.Render;
using Rhino.Render.Fields;
using System.IO;
using System.Drawing;
using Eto.Drawing;
using Eto.Forms;

namespace bella_rhino
{
  /// <summary>
  /// Stateless apart from the cached reflection handle below, so every method can be called as an
  /// extension without any setup order.
  /// </summary>
  internal static class Extensions
  {
    /// <summary>
    /// Cache for the MethodInfo that UseRhinoStyle looks up by reflection. It stays null while the
    /// lookup finds nothing, so the lookup is tried again on each call until it succeeds.
    /// </summary>
    private static MethodInfo useRhinoStyle;

    /// <summary>
    /// Builds a list option whose choices are the input's enum items in index order. The current
    /// choice is the string stored in dict, or the input's default string when nothing is stored or
    /// the stored value is not a string.
    /// </summary>
    internal static CommandHelpers.CommandLineOptionList CreateOptionList(this GetOption go, ArchivableDictionary dict, bella.Input input, string name = null)
    {
      // enumItemCount is unsigned, so the loop counter is ulong; a count of zero gives an empty
      // choice array.
      var opts = new List<string>();
      for (ulong i = 0; i < input.enumItemCount(); i++)
        opts.Add(input.enumItem(i).strValue());

      // The "as string" cast turns a stored value of any other type into null, so the default wins
      // in that case too.
      var value = (UI.GetValue(dict, input) as string) ?? input.defaultVal(string.Empty);

      // The option label is the caller's name when given, otherwise the input's own name; the same
      // rule holds for every builder below.
      return new CommandHelpers.CommandLineOptionList(go, input, name ?? input.name(), value, opts.ToArray());
    }

    internal static CommandHelpers.CommandLineOptionReal CreateOptionReal(this GetOption go, ArchivableDictionary dict, bella.Input input, string name = null)
    {
      // The stored value must unbox as a double. When nothing is stored, the input's default is
      // used, with 0.0 passed as defaultVal's fallback argument.
      var value = (double)(UI.GetValue(dict, input) ?? input.defaultVal(0.0));
      return new CommandHelpers.CommandLineOptionReal(go, input, name ?? input.name(), value, input.hardMin(0.0), input.hardMax(1.0));
    }

    internal static CommandHelpers.CommandLineOptionInt CreateOptionInt(this GetOption go, ArchivableDictionary dict, bella.Input input, string name = null)
    {
      // The result is unboxed straight to int, so a stored value must be a boxed int, not a long
      // or a double.
      var objValue = UI.GetValue(dict, input);
      // The default is read as a long and narrowed to int before it is boxed, so both sides of the
      // ?? below unbox as int.
      var defInt = (int)input.defaultVal(0L);
      var value = (int)(objValue ?? defInt);
      return new CommandHelpers.CommandLineOptionInt(go, input, name ?? input.name(), value, (int)input.hardMin(0L), (int)input.hardMax(1L));
    }

    internal static CommandHelpers.CommandLineOptionBool CreateOptionBool(this GetOption go, ArchivableDictionary dict, bella.Input input, string name = null)
    {
      var objValue = UI.GetValue(dict, input);
      // The stored value, or this default when nothing is stored, must unbox as a bool.
      var defBool = input.defaultVal(false);
      var value = (bool)(objValue ?? defBool);

      return new CommandHelpers.CommandLineOptionBool(go, input, name ?? input.name(), value);
    }

    internal static CommandHelpers.CommandLineOptionRgba CreateOptionRgba(this GetOption go, ArchivableDictionary dict, bella.Input input, string name = null)
    {
      // Black is the fallback handed to defaultVal. A stored value must already be a bella.Rgba
      // for the unboxing cast to work.
      var value = (bella.Rgba)(UI.GetValue(dict, input) ?? input.defaultVal(bella.Rgba.Black));
      return new CommandHelpers.CommandLineOptionRgba(go, input, name ?? input.name(), value);
    }

    internal static CommandHelpers.CommandLineOptionString CreateOptionString(this GetOption go, ArchivableDictionary dict, bella.Input input, string name = null)
    {
      // Unlike CreateOptionList, this uses a direct cast, so a stored non-string value throws
      // instead of falling back to the default.
      var value = (string)(UI.GetValue(dict, input) ?? input.defaultVal(string.Empty));
      return new CommandHelpers.CommandLineOptionString(go, input, name ?? input.name(), value);
    }

    /// <summary>
    /// If maybeDisposable is a System.IDisposable, this method calls
    /// its Dispose().
    /// </summary>
    public static void TryDispose(this object maybeDisposable)
    {
      // Null fails the type test, so passing null does nothing.
      if (maybeDisposable is IDisposable)
      {
        (maybeDisposable as IDisposable).Dispose();
      }
    }

    public static bool SupportsOutputDisable(this bella.Input input)
    {
      // Thin wrapper that exposes canDisableOutput under this name.
      return input.canDisableOutput();
    }

    /// <summary>
    /// Creates a scene node whose internal name always carries the "rh_" prefix. Example: type
    /// "sun" with no name gives name "rh_sun" and display name "Sun"; name "envMap" gives
    /// "rh_envMap" and display name "Env Map". Returns null for a blank type or a null scene.
    /// </summary>
    public static bella.Node rhCreateNode(this bella.Scene scene, string type, string name = "", string displayName = "")
    {
      if (string.IsNullOrWhiteSpace(type))
        return null;

      if (string.IsNullOrWhiteSpace(name))
        name = type;

      // The prefix is added only once, so a name that already starts with "rh_" is kept as it is.
      if (!name.StartsWith("rh_"))
        name = "rh_" + name;

      // The display name is derived from the name without its three-character "rh_" prefix, which
      // is always present at this point.
      if (string.IsNullOrWhiteSpace(displayName))
        displayName = ToTitleCase(name.Remove(0, 3));

      return scene?.createNode(type, name, displayName);
    }

    public static int CompareNoCase(this string s, string o)
    {
      // The third argument true makes the comparison ignore case; the result is negative, zero or
      // positive like string.Compare.
      return string.Compare(s, o, true);
    }

    /// <summary>
    /// Returns false when the searched-for text is null, empty or only whitespace, so searching for
    /// " " never matches. A null receiver also gives false, because the null-conditional yields -1.
    /// </summary>
    public static bool Contains(this string me, string s, StringComparison c)
    {
      return !string.IsNullOrWhiteSpace(s) && (me?.IndexOf(s, c) ?? -1) >= 0;
    }

    public static bool ContainsNoCase(this string me, string s)
    {
      // Uses ordinal, case-insensitive matching, so "ABC".ContainsNoCase("bc") is true.
      return me.Contains(s, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsNullOrEmpty(this string s)
    {
      return string.IsNullOrEmpty(s);
    }

    public static bool IsNullOrWhiteSpace(this string s)
    {
      return string.IsNullOrWhiteSpace(s);
    }

    /// <summary>
    /// Blank paths return false without touching the file system, and any exception from bella's
    /// path check is also reported as false.
    /// </summary>
    public static bool DirExists(this string s)
    {
      if (string.IsNullOrWhiteSpace(s))
        return false;

      try
      {
        return bella.fs.Path.isDir(s);
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// Same rules as DirExists, but it asks whether the path is a file.
    /// </summary>
    public static bool FileExists(this string s)
    {
      if (string.IsNullOrWhiteSpace(s))
        return false;

      try
      {
        return bella.fs.Path.isFile(s);
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// Upper-cases only the first character and leaves the rest unchanged; null or empty input
    /// gives an empty string.
    /// </summary>
    public static string Capitalized(this string s)
    {
      if (string.IsNullOrEmpty(s))
        return string.Empty;

      var a = Char.ToUpper(s[0]);
      if (s.Length == 1)
        return a.ToString();
      return a + s.Substring(1);
    }

    /// <summary>
    /// Inserts a space before each capital letter that is followed by a letter or digit, then
    /// trims, collapses doubled spaces and capitalizes. Example: "envMapColor" becomes "env Map
    /// Color" and then "Env Map Color"; "Env Map" first becomes " Env  Map", and the Trim and
    /// Replace steps turn it back into "Env Map".
    /// </summary>
    public static string ToTitleCase(this string s)
    {
      if (string.IsNullOrWhiteSpace(s))
        return string.Empty;

      return Regex.Replace(s, "([A-Z])([a-zA-Z0-9])", " $1$2").Trim().Replace("  ", " ").Capitalized();
    }

    /// <summary>
    /// Shortens text to exactly len characters by keeping its start and end around "...". Text that
    /// already fits is returned unchanged, and blank text or len below 1 gives an empty string.
    /// </summary>
    public static string Shorten(this string s, int len = 24)
    {
      if (len < 1 || s.IsNullOrWhiteSpace())
        return string.Empty;

      if (len >= s.Length)
        return s;

      // Below five characters there is no room for the ellipsis plus context on both sides, so the
      // text is simply cut.
      if (len < 5)
        return s.Substring(0, len);

      // Both halves start from (len - 3) / 2, and back takes any odd remainder. Example: len 10
      // gives front 3 and back 3; since 3 + 3 + 3 = 9 < 10, back grows to 4, giving 3 + 3 + 4 = 10
      // characters.
      var front = (len - 3) / 2;
      var back = (len - 3) / 2;
      while (front + back + 3 < len)
        back++;

      var pre = s.Substring(0, front);
      // Takes the last back characters from the end of the text.
      var post = s.Substring(s.Length - back);

      return pre + "..." + post;
    }

    /// <summary>
    /// The factor is pi / 180, so 180.0.D2R() is pi.
    /// </summary>
    public static double D2R(this double d) { return d * 0.017453292519943295; }
    public static double R2D(this double d) { return d * (180 / Math.PI); }

    /// <summary>
    /// Returns min when v is below it and max when v is above it. If min exceeds max, a v below min
    /// still returns min, because that test runs first.
    /// </summary>
    public static T Clamp<T>(this T v, T min, T max) where T : IComparable<T>
    {
      if (v.CompareTo(min) < 0) return min;
      if (v.CompareTo(max) > 0) return max;
      return v;
    }

    public static bool IsInputPathComponent(this bella.Input input)
    {
      // True only for the dir, file and ext inputs of a node of type "inputPath"; a null input
      // gives false without calling node().
      return input != null && input.node().isTypeOf("inputPath") && (input.name() == "dir" || input.name() == "file" || input.name() == "ext");
    }


    /// <summary>
    /// Goes through Eto, which scales each 0-255 channel into 0-1; for example, red 255 becomes
    /// 1.0.
    /// </summary>
    public static bella.Rgba ToRgba(this System.Drawing.Color c) { return c.ToEto().ToRgba(); }
    public static bella.Rgba8 ToRgba8(this System.Drawing.Color c) { return new bella.Rgba8(c); }

    public static bella.Rgba ToRgba(this Color4f c) { return new bella.Rgba(c.R, c.G, c.B, c.A); }
    /// <summary>
    /// Converts a linear color into the color space that util.GetDisplaySpace returns.
    /// </summary>
    public static bella.Rgba ToDisplay(this bella.Rgba c) { return bella.ColorConfig.linearToColorSpace(c, util.GetDisplaySpace()); }
    public static bella.Rgba SrgbToLinear(this bella.Rgba c) { return bella.ColorConfig.transform(c, "sRGB", "linear"); }
    public static bella.Rgba LinearToSrgb(this bella.Rgba c) { return bella.ColorConfig.transform(c, "linear", "sRGB"); }

    /// <summary>
    /// The Color4f versions round-trip through bella.Rgba, so the conversion is done in double and
    /// cast back to float.
    /// </summary>
    public static Color4f ToDisplay(this Color4f c) { return c.ToRgba().ToDisplay().ToColor4f(); }
    public static Color4f SrgbToLinear(this Color4f c) { return c.ToRgba().SrgbToLinear().ToColor4f(); }
    public static Color4f LinearToSrgb(this Color4f c) { return c.ToRgba().LinearToSrgb().ToColor4f(); }

    /// <summary>
    /// Example: alpha 0.25 becomes 0.75; the color channels are untouched.
    /// </summary>
    public static bella.Rgba InvertAlpha(this bella.Rgba c) { return new bella.Rgba(c.r, c.g, c.b, 1 - c.a); }
    public static Color4f InvertAlpha(this Color4f c) { return new Color4f(c.R, c.G, c.B, 1 - c.A); }
    public static bella.Rgba SetAlpha(this bella.Rgba c, double a) { return new bella.Rgba(c.r, c.g, c.b, a); }
    public static Color4f SetAlpha(this Color4f c, float a) { return new Color4f(c.R, c.G, c.B, a); }

    /// <summary>
    /// Returns the average of each red, green, and blue component.
    /// </summary>
    /// <returns>The average.</returns>
    public static double RgbAvg(this bella.Rgba c) { return ((c.r + c.g + c.b) / 3.0); }

    /// <summary>
    /// Returns the average of each red, green, and blue component.
    /// </summary>
    /// <returns>The average.</returns>
    public static float RgbAvg(this Color4f c) { return ((c.R + c.G + c.B) / 3f); }

    public static Color4f ToColor4f(this bella.Rgba c) { return new Color4f((float)c.r, (float)c.g, (float)c.b, (float)c.a); }
    /// <summary>
    /// Each channel is scaled by 255, clamped while still a double, then truncated by the int cast.
    /// Example: 0.5 becomes 127.5, then 127; 1.2 becomes 306, clamped to 255; -0.1 is clamped to 0.
    /// </summary>
    public static System.Drawing.Color ToColor(this bella.Rgba c) { return System.Drawing.Color.FromArgb(((int)(c.a * 255).Clamp(0, 255)), ((int)(c.r * 255).Clamp(0, 255)), ((int)(c.g * 255).Clamp(0, 255)), ((int)(c.b * 255).Clamp(0, 255))); }

    public static Eto.Drawing.Color ToEto(this bella.Rgba c) { return new Eto.Drawing.Color((float)c.r, (float)c.g, (float)c.b, (float)c.a); }
    /// <summary>
    /// Eto stores channels as floats in 0-1, so they widen into bella's double fields without
    /// rescaling.
    /// </summary>
    public static bella.Rgba ToRgba(this Eto.Drawing.Color c) { return new bella.Rgba { r = c.R, g = c.G, b = c.B, a = c.A }; }

    public static Eto.Drawing.Color ToEto(this Color4f c) { return new Eto.Drawing.Color(c.R, c.G, c.B, c.A); }
    /// <summary>
    /// Same scale-clamp-truncate steps as the bella.Rgba version, applied to float channels.
    /// </summary>
    public static System.Drawing.Color ToSys(this Color4f c) { return System.Drawing.Color.FromArgb(((int)(c.A * 255.0).Clamp(0, 255)), ((int)(c.R * 255.0).Clamp(0, 255)), ((int)(c.G * 255.0).Clamp(0, 255)), ((int)(c.B * 255.0).Clamp(0, 255))); }
    public static Color4f ToColor4f(this Eto.Drawing.Color c) { return new Color4f(c.R, c.G, c.B, c.A); }

    /// <summary>
    /// Divides each byte channel by 255 so the Eto color uses the 0-1 range; 128 becomes about
    /// 0.502.
    /// </summary>
    public static Eto.Drawing.Color ToEto(this System.Drawing.Color c) { return new Eto.Drawing.Color(c.R / 255f, c.G / 255f, c.B / 255f, c.A / 255f); }
    public static System.Drawing.Color ToSys(this Eto.Drawing.Color c) { return System.Drawing.Color.FromArgb(((int)(c.A * 255.0).Clamp(0, 255)), ((int)(c.R * 255.0).Clamp(0, 255)), ((int)(c.G * 255.0).Clamp(0, 255)), ((int)(c.B * 255.0).Clamp(0, 255))); }

    public static bella.Vec2 ToVec2(this Vector2d v) { return new bella.Vec2 { x = v.X, y = v.Y }; }
    public static bella.Vec2 ToVec2(this Vector2f v) { return new bella.Vec2 { x = v.X, y = v.Y }; }
    /// <summary>
    /// Narrowing to float can lose precision for large or very fine coordinates.
    /// </summary>
    public static bella.Vec2f ToVec2f(this Vector2d v) { return new bella.Vec2f { x = (float)v.X, y = (float)v.Y }; }
    public static bella.Vec2f ToVecf2(this Vector2f v) { return new bella.Vec2f { x = v.X, y = v.Y }; }
    public static Vector2d ToVector2d(this bella.Vec2 v) { return new Vector2d(v.x, v.y); }
    public static Vector2d ToVector2d(this bella.Vec2f v) { return new Vector2d(v.x, v.y); }
    public static Vector2f ToVector2f(this bella.Vec2 v) { return new Vector2f((float)v.x, (float)v.y); }
    public static Vector2f ToVector2f(this bella.Vec2f v) { return new Vector2f(v.x, v.y); }

    public static bella.Pos2 ToPos2(this Point2d v) { return new bella.Pos2 { x = v.X, y = v.Y }; }
    public static bella.Pos2 ToPos2(this Point2f v) { return new bella.Pos2 { x = v.X, y = v.Y }; }
    public static Point2d ToPoint2d(this bella.Pos2 v) { return new Point2d(v.x, v.y); }
    public static Point2f ToPoint2f(this bella.Pos2 v) { return new Point2f((float)v.x, (float)v.y); }

    public static bella.Vec3 ToVec3(this Vector3d v) { return new bella.Vec3 { x = v.X, y = v.Y, z = v.Z }; }
    public static bella.Vec3 ToVec3(this Vector3f v) { return new bella.Vec3 { x = v.X, y = v.Y, z = v.Z }; }
    public static bella.Vec3f ToVec3f(this Vector3d v) { return new bella.Vec3f { x = (float)v.X, y = (float)v.Y, z = (float)v.Z }; }
    public static bella.Vec3f ToVecf3(this Vector3f v) { return new bella.Vec3f { x = v.X, y = v.Y, z = v.Z }; }
    public static Vector3d ToVector3d(this bella.Vec3 v) { return new Vector3d(v.x, v.y, v.z); }
    public static Vector3d ToVector3d(this bella.Vec3f v) { return new Vector3d(v.x, v.y, v.z); }
    public static Vector3f ToVector3f(this bella.Vec3 v) { return new Vector3f((float)v.x, (float)v.y, (float)v.z); }
    public static Vector3f ToVector3f(this bella.Vec3f v) { return new Vector3f(v.x, v.y, v.z); }

    public static Point3d ToPoint3d(this bella.Vec3 v) { return new Point3d(v.x, v.y, v.z); }
    public static Point3d ToPoint3d(this bella.Vec3f v) { return new Point3d(v.x, v.y, v.z); }
    public static Point3f ToPoint3f(this bella.Vec3 v) { return new Point3f((float)v.x, (float)v.y, (float)v.z); }
    public static Point3f ToPoint3f(this bella.Vec3f v) { return new Point3f(v.x, v.y, v.z); }

    public static bella.Pos3 ToPos3(this Point3d v) { return new bella.Pos3 { x = v.X, y = v.Y, z = v.Z }; }
    public static bella.Pos3 ToPos3(this Point3f v) { return new bella.Pos3 { x = v.X, y = v.Y, z = v.Z }; }
    public static bella.Pos3f ToPos3f(this Point3d v) { return new bella.Pos3f { x = (float)v.X, y = (float)v.Y, z = (float)v.Z }; }
    public static bella.Pos3f ToPos3f(this Point3f v) { return new bella.Pos3f { x = v.X, y = v.Y, z = v.Z }; }
    public static Point3d ToPoint3d(this bella.Pos3 v) { return new Point3d(v.x, v.y, v.z); }
    public static Point3d ToPoint3d(this bella.Pos3f v) { return new Point3d(v.x, v.y, v.z); }
    public static Point3f ToPoint3f(this bella.Pos3 v) { return new Point3f((float)v.x, (float)v.y, (float)v.z); }
    public static Point3f ToPoint3f(this bella.Pos3f v) { return new Point3f(v.x, v.y, v.z); }

    public static bella.Vec4 ToVec4(this Point4d v) { return new bella.Vec4 { x = v.X, y = v.Y, z = v.Z, w = v.W }; }
    /// <summary>
    /// The four components are copied in x, y, z, w order, so the quaternion uses the same layout
    /// as the Point4d.
    /// </summary>
    public static bella.Quat ToQuat(this Point4d v) { return new bella.Quat { x = v.X, y = v.Y, z = v.Z, w = v.W }; }

    public static Point4d ToPoint4d(this bella.Vec4 v) { return new Point4d(v.x, v.y, v.z, v.w); }
    public static Point4d ToPoint4d(this bella.Quat v) { return new Point4d(v.x, v.y, v.z, v.w); }

    /// <summary>
    /// Builds a Rhino transform from a bella 3x3 matrix, transposing it on the way: bella's m01
    /// lands in Rhino's M10 and m10 in M01. The fourth row and column are those of the identity, so
    /// there is no translation or projection.
    /// </summary>
    public static Transform ToTransform(this bella.Mat3 m)
    {
      return new Transform
      {
        M00 = m.m00, M10 = m.m01, M20 = m.m02, M30 = 0,
        M01 = m.m10, M11 = m.m11, M21 = m.m12, M31 = 0,
        M02 = m.m20, M12 = m.m21, M22 = m.m22, M32 = 0,
        M03 = 0, M13 = 0, M23 = 0, M33 = 1,
      };
    }

    /// <summary>
    /// Full 4x4 version with the same transpose. ToMat4 applies the reverse mapping, so converting
    /// one way and then back gives the original matrix.
    /// </summary>
    public static Transform ToTransform(this bella.Mat4 m)
    {
      return new Transform
      {
        M00 = m.m00, M10 = m.m01, M20 = m.m02, M30 = m.m03,
        M01 = m.m10, M11 = m.m11, M21 = m.m12, M31 = m.m13,
        M02 = m.m20, M12 = m.m21, M22 = m.m22, M32 = m.m23,
        M03 = m.m30, M13 = m.m31, M23 = m.m32, M33 = m.m33,
      };
    }

    public static bella.Mat3 ToMat3(this Transform t)
    {
      // Arguments go in the order M00, M10, M20, then M01…, which reverses the transpose done by
      // ToTransform.
      return new bella.Mat3(t.M00, t.M10, t.M20, t.M01, t.M11, t.M21, t.M02, t.M12, t.M22);
    }

    public static bella.Mat4 ToMat4(this Transform t)
    {
      return new bella.Mat4(t.M00, t.M10, t.M20, t.M30, t.M01, t.M11, t.M21, t.M31, t.M02, t.M12, t.M22, t.M32, t.M03, t.M13, t.M23, t.M33);
    }


    // Serialization methods for converting string to Vector and vice versa.
    public static string Serialize(this bool v) { return v ? "true" : "false"; }
    /// <summary>
    /// Invariant culture keeps a period as the decimal point and avoids group separators in any
    /// locale, so the Deserialize overloads can read the text back.
    /// </summary>
    public static string Serialize(this int v) { return v.ToString(CultureInfo.InvariantCulture); }
    public static string Serialize(this uint v) { return v.ToString(CultureInfo.InvariantCulture); }
    public static string Serialize(this long v) { return v.ToString(CultureInfo.InvariantCulture); }
    public static string Serialize(this ulong v) { return v.ToString(CultureInfo.InvariantCulture); }
    /// <summary>
    /// Example: 0.5f becomes "0.5" even on a system that writes decimals with a comma.
    /// </summary>
    public static string Serialize(this float v) { return v.ToString(CultureInfo.InvariantCulture); }
    public static string Serialize(this double v) { return v.ToString(CultureInfo.InvariantCulture); }
    public static string Serialize(this string v) { return v; }

    /// <summary>
    /// Components are joined with single spaces; Vector2d(1.5, -2) becomes "1.5 -2". The
    /// Deserialize overloads split on spaces to read this back.
    /// </summary>
    public static string Serialize(this Vector2d v)
    {
      return string.Format("{0} {1}", v.X.ToString(CultureInfo.InvariantCulture), v.Y.ToString(CultureInfo.InvariantCulture));
    }

    public static string Serialize(this Point2d v)
    {
      return string.Format("{0} {1}", v.X.ToString(CultureInfo.InvariantCulture), v.Y.ToString(CultureInfo.InvariantCulture));
    }

    public static string Serialize(this Vector3d v)
    {
      // Example: Vector3d(1.5, -2, 0) serializes as "1.5 -2 0".
      return string.Format("{0} {1} {2}", v.X.ToString(CultureInfo.InvariantCulture), v.Y.ToString(CultureInfo.InvariantCulture), v.Z.ToString(CultureInfo.InvariantCulture));
    }

    public static string Serialize(this Point3d v)
    {
      return string.Format("{0} {1} {2}", v.X.ToString(CultureInfo.InvariantCulture), v.Y.ToString(CultureInfo.InvariantCulture), v.Z.ToString(CultureInfo.InvariantCulture));
    }

    public static string Serialize(this Point4d v)
    {
      return string.Format("{0} {1} {2} {3}", v.X.ToString(CultureInfo.InvariantCulture), v.Y.ToString(CultureInfo.InvariantCulture), v.Z.ToString(CultureInfo.InvariantCulture), v.W.ToString(CultureInfo.InvariantCulture));
    }

    public static string Serialize(this Color4f v)
    {
      // Channels are written in R G B A order, which is the order Deserialize(out Color4f)
      // expects.
      return string.Format("{0} {1} {2} {3}", v.R.ToString(CultureInfo.InvariantCulture), v.G.ToString(CultureInfo.InvariantCulture), v.B.ToString(CultureInfo.InvariantCulture), v.A.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Deserializes a String into a boolean structure.
    /// </summary>
    public static bool Deserialize(this string s, out bool v, bool def = false)
    {
      // v is set to the default first, so every failure path leaves the default in place.
      v = def;
      if (string.IsNullOrEmpty(s))
        return false;

      // Matching ignores case, so "TRUE" and "False" are accepted; any other text, such as "1", is
      // rejected.
      if (s.CompareNoCase("true") == 0)
      {
        v = true;
        return true;
      }
      else if (s.CompareNoCase("false") == 0)
      {
        v = false;
        return true;
      }

      return false;
    }

    /// <summary>
    /// Deserializes a String into a int structure.
    /// </summary>
    public static bool Deserialize(this string s, out int v, int def = 0)
    {
      // NumberStyles.Integer allows surrounding whitespace and a leading sign but no decimal
      // point; "3.0" fails and yields the default.
      if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
      {
        v = def;
        return false;
      }

      return true;
    }

    /// <summary>
    /// Deserializes a String into an uint structure.
    /// </summary>
    public static bool Deserialize(this string s, out uint v, uint def = 0)
    {
      // A leading minus sign fails here because the value does not fit a uint, so "-1" yields the
      // default and false.
      if (!uint.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
      {
        v = def;
        return false;
      }

      return true;
    }

    /// <summary>
    /// Deserializes a String into a long structure.
    /// </summary>
    public static bool Deserialize(this string s, out long v, long def = 0)
    {
      if (!long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
      {
        v = def;
        return false;
      }

      return true;
    }
    
    /// <summary>
    /// Deserializes a String into an ulong structure.
    /// </summary>
    public static bool Deserialize(this string s, out ulong v, ulong def = 0)
    {
      // Same rules as the uint overload, for 64-bit unsigned values.
      if (!ulong.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
      {
        v = def;
        return false;
      }

      return true;
    }

    /// <summary>
    /// Deserializes a String into a Real structure.
    /// </summary>
    public static bool Deserialize(this string s, out float v, float def = 0)
    {
      // NumberStyles.Float accepts a decimal point, an exponent and a sign, but no thousands
      // separator; "1e-3" parses and "1,000" fails.
      if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
      {
        v = def;
        return false;
      }
      return true;
    }

    /// <summary>
    /// Deserializes a String into a Real structure.
    /// </summary>
    public static bool Deserialize(this string s, out double v, double def = 0.0)
    {
      // Uses the same rules as the float overload; the vector and point overloads below build on
      // this method.
      if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
      {
        v = def;
        return false;
      }

      return true;
    }

    /// <summary>
    /// Deserializes a String into a String.
    /// </summary>
    public static bool Deserialize(this string s, out string v)
    {
      // Always succeeds, including when s is null.
      v = s;
      return true;
    }


    /// <summary>
    /// Falls back to the zero vector when parsing fails.
    /// </summary>
    public static bool Deserialize(this string s, out Vector2d v) { return Deserialize(s, out v, new Vector2d(0, 0)); }

    public static bool Deserialize(this string s, out Vector2d v, Vector2d def)
    {
      v = def;
      if (string.IsNullOrEmpty(s))
        return false;

      // Splitting with RemoveEmptyEntries lets repeated spaces through, so "1  2" parses.
      // Components beyond the second are ignored, so "1 2 3" gives (1, 2) and true.
      var comps = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      if (comps.Length < 2)
        return false;

      double x, y;
      // v is assigned only when both components parse. A bad second component such as "1 x" leaves
      // the default in place even though "1" was valid.
      if (Deserialize(comps[0], out x) && Deserialize(comps[1], out y))
      {
        v = new Vector2d(x, y);
        return true;
      }

      return false;
    }


    public static bool Deserialize(this string s, out Point2d v) { return Deserialize(s, out v, new Point2d(0, 0)); }

    public static bool Deserialize(this string s, out Point2d v, Point2d def)
    {
      v = def;
      if (string.IsNullOrEmpty(s))
        return false;

      // Same splitting and parsing rules as the Vector2d overload.
      var comps = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      if (comps.Length < 2)
        return false;

      double x, y;
      if (Deserialize(comps[0], out x) && Deserialize(comps[1], out y))
      {
        v = new Point2d(x, y);
        return true;
      }

      return false;
    }

    public static bool Deserialize(this string s, out Vector3d v) { return Deserialize(s, out v, new Vector3d(0, 0, 0)); }

    public static bool Deserialize(this string s, out Vector3d v, Vector3d def)
    {
      v = def;
      if (string.IsNullOrEmpty(s))
        return false;

      var comps = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      // Requires at least three space-separated components; "1 2" fails and keeps the default.
      if (comps.Length < 3)
        return false;

      double x, y, z;
      if (Deserialize(comps[0], out x) && Deserialize(comps[1], out y) && Deserialize(comps[2], out z))
      {
        v = new Vector3d(x, y, z);
        return true;
      }

      return false;
    }

    public static bool Deserialize(this string s, out Point3d v) { return Deserialize(s, out v, new Point3d(0, 0, 0)); }

    public static bool Deserialize(this string s, out Point3d v, Point3d def)
    {
      v = def;
      if (string.IsNullOrEmpty(s))
        return false;

      var comps = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      // Same rules as the Vector3d overload, but builds a Point3d.
      if (comps.Length < 3)
        return false;

      double x, y, z;
      if (Deserialize(comps[0], out x) && Deserialize(comps[1], out y) && Deserialize(comps[2], out z))
      {
        v = new Point3d(x, y, z);
        return true;
      }

      return false;
    }

    public static bool Deserialize(this string s, out Point4d v) { return Deserialize(s, out v, new Point4d(0, 0, 0, 0)); }

    public static bool Deserialize(this string s, out Point4d v, Point4d def)
    {
      v = def;
      if (string.IsNullOrEmpty(s))
        return false;

      var comps = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      // All four components must parse as doubles, or the default is kept.
      if (comps.Length < 4)
        return false;

      double x, y, z, w;
      if (Deserialize(comps[0], out x) && Deserialize(comps[1], out y) && Deserialize(comps[2], out z) && Deserialize(comps[3], out w))
      {
        v = new Point4d(x, y, z, w);
        return true;
      }

      return false;
    }

    public static bool Deserialize(this string s, out Color4f v) { return Deserialize(s, out v, Color4f.Black); }

    public static bool Deserialize(this string s, out Color4f v, Color4f def)
    {
      v = def;
      if (string.IsNullOrEmpty(s))
        return false;

      var comps = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      // The components are parsed as floats in R G B A order, matching Serialize(Color4f).
      if (comps.Length < 4)
        return false;

      float x, y, z, w;
      if (Deserialize(comps[0], out x) && Deserialize(comps[1], out y) && Deserialize(comps[2], out z) && Deserialize(comps[3], out w))
      {
        v = new Color4f(x, y, z, w);
        return true;
      }

      return false;
    }

    #region types to types
    /// <summary>
    /// Each ToX helper parses the string and, on failure, returns the input's default of the
    /// matching type, or zero or false when no input is given.
    /// </summary>
    public static bool ToBool(this string s, bella.Input i = null) { bool v; s.Deserialize(out v, i?.defaultVal(false) ?? false); return v; }
    public static int ToInt(this string s, bella.Input i = null) { int v; s.Deserialize(out v, (int)(i?.defaultVal(0L) ?? 0L)); return v; }
    /// <summary>
    /// The default is read as a ulong and narrowed to uint.
    /// </summary>
    public static uint ToUInt(this string s, bella.Input i = null) { uint v; s.Deserialize(out v, (uint)(i?.defaultVal(0UL) ?? 0UL)); return v; }
    public static long ToLong(this string s, bella.Input i = null) { long v; s.Deserialize(out v, i?.defaultVal(0L) ?? 0); return v; }
    public static ulong ToULong(this string s, bella.Input i = null) { ulong v; s.Deserialize(out v, i?.defaultVal(0UL) ?? 0); return v; }
    public static float ToFloat(this string s, bella.Input i = null) { float v; s.Deserialize(out v, (float)(i?.defaultVal(0.0) ?? 0.0)); return v; }
    /// <summary>
    /// Parses with a zero fallback, then returns the input's default when parsing fails, which has
    /// the same effect as the other helpers.
    /// </summary>
    public static double ToDouble(this string s, bella.Input i = null) { double v; if (!s.Deserialize(out v)) return i?.defaultVal(0.0) ?? 0.0; return v; }
    /// <summary>
    /// An instance ToString always takes priority over an extension method, so plain s.ToString()
    /// never reaches this method; it is reached only when an Input argument is passed or through a
    /// static call. A null string gives the input's default string, or empty.
    /// </summary>
    public static string ToString(this string s, bella.Input i = null) { return s ?? i?.defaultVal(string.Empty) ?? string.Empty; }

    /// <summary>
    /// The input's bella-typed default is converted to the Rhino type before it is passed as the
    /// fallback.
    /// </summary>
    public static Vector2d ToVector2d(this string s, bella.Input i = null) { Vector2d v; s.Deserialize(out v, i?.defaultVal(bella.Vec2.Zero).ToVector2d() ?? bella.Vec2.Zero.ToVector2d()); return v; }
    public static Point2d ToPoint2d(this string s, bella.Input i = null) { Point2d v; s.Deserialize(out v, i?.defaultVal(bella.Pos2.Zero).ToPoint2d() ?? bella.Pos2.Zero.ToPoint2d()); return v; }
    public static Vector3d ToVector3d(this string s, bella.Input i = null) { Vector3d v; s.Deserialize(out v, i?.defaultVal(bella.Vec3.Zero).ToVector3d() ?? bella.Vec3.Zero.ToVector3d()); return v; }
    public static Point3d ToPoint3d(this string s, bella.Input i = null) { Point3d v; s.Deserialize(out v, i?.defaultVal(bella.Pos3.Zero).ToPoint3d() ?? bella.Pos3.Zero.ToPoint3d()); return v; }
    public static Point4d ToPoint4d(this string s, bella.Input i = null) { Point4d v; s.Deserialize(out v, i?.defaultVal(bella.Vec4.Zero).ToPoint4d() ?? bella.Vec4.Zero.ToPoint4d()); return v; }
    /// <summary>
    /// The fallback is the input's default color, or black, converted to Color4f.
    /// </summary>
    public static Color4f ToColor4f(this string s, bella.Input i = null) { Color4f v; s.Deserialize(out v, i?.defaultVal(bella.Rgba.Black).ToColor4f() ?? bella.Rgba.Black.ToColor4f()); return v; }
    #endregion

    /// <summary>
    /// For T = float the raw channels are returned unchanged. For any other T, each channel is
    /// capped at 1, scaled by 255 and cast to byte before Convert.ChangeType. Example: R = 0.5
    /// gives byte 127; R = 1.4 gives 255.
    /// </summary>
    public static T[] ToArray<T>(this Color4f cl)
    {
      var arr = new T[4];

      if (typeof(T) == typeof(float))
      {
        // Boxing to object first is needed because C# cannot cast a float directly to an
        // unconstrained T.
        arr[0] = (T)(object)cl.R;
        arr[1] = (T)(object)cl.G;
        arr[2] = (T)(object)cl.B;
        arr[3] = (T)(object)cl.A;

        return arr;
      }

      // Convert.ChangeType needs a target type that implements IConvertible, such as int or
      // double; other types throw here.
      arr[0] = (T)Convert.ChangeType((byte)(Math.Min(cl.R, 1.0f) * 255), typeof(T));
      arr[1] = (T)Convert.ChangeType((byte)(Math.Min(cl.G, 1.0f) * 255), typeof(T));
      arr[2] = (T)Convert.ChangeType((byte)(Math.Min(cl.B, 1.0f) * 255), typeof(T));
      arr[3] = (T)Convert.ChangeType((byte)(Math.Min(cl.A, 1.0f) * 255), typeof(T));

      return arr;
    }


    /// <summary>
    /// Shows at most three units, chosen by the largest non-zero component. Example: 90.25 seconds
    /// prints "1m 30s" and 0.4 seconds prints "400ms". Hours is the hour component (0-23), so 26
    /// hours prints as "2h 0m 0s".
    /// </summary>
    public static string Format(this TimeSpan ts)
    {
      if (ts.Hours > 0)
      {
        return string.Format("{0}h {1}m {2}s", ts.Hours, ts.Minutes, ts.Seconds);
      }
      else if (ts.Minutes > 0)
      {
        return string.Format("{0}m {1}s", ts.Minutes, ts.Seconds);
      }
      else if (ts.Seconds > 0)
      {
        return string.Format("{0}s {1}ms", ts.Seconds, ts.Milliseconds);
      }
      else
      {
        return string.Format("{0}ms", ts.Milliseconds);
      }
    }

    /// <summary>
    /// Determines the type of T and calls the appropriate method(s) on
    /// FieldDictionary to set a key.
    /// </summary>
    /// <param name="fd">The FieldDictionary instance to operate on.</param>
    /// <param name="key">The key for the user field.</param>
    /// <param name="value">The value to set. Can be null.</param>
    /// <returns>True if value successfully set, false if an error.</returns>
    public static bool SafeSet<T>(this FieldDictionary fd, string key, T value)
    {
      // Both checks return false before anything is logged.
      if (fd == null || string.IsNullOrWhiteSpace(key))
        return false;

      try
      {
        // New keys are added and existing keys are overwritten; the two branches handle the same
        // list of types.
        if (!fd.ContainsField(key))
        {
          // uint, long and ulong are narrowed to int before they are stored. This is why SafeGet
          // reads those types back through an int. A null value matches no branch and reaches the
          // "Unsupported type" exception.
          if (value is string) fd.Add(key, value as string);
          else if (value is bool) fd.Add(key, (bool)(object)value);
          else if (value is int) fd.Add(key, (int)(object)value);
          else if (value is uint) fd.Add(key, (int)(uint)(object)value);
          else if (value is long) fd.Add(key, (int)(long)(object)value);
          else if (value is ulong) fd.Add(key, (int)(ulong)(object)value);
          else if (value is float) fd.Add(key, (float)(object)value);
          else if (value is double) fd.Add(key, (double)(object)value);
          else if (value is Color4f) fd.Add(key, (Color4f)(object)value);
          else if (value is System.Drawing.Color) fd.Add(key, (System.Drawing.Color)(object)value);
          else if (value is Vector2d) fd.Add(key, (Vector2d)(object)value);
          else if (value is Vector3d) fd.Add(key, (Vector3d)(object)value);
          else if (value is Point2d) fd.Add(key, (Point2d)(object)value);
          else if (value is Point3d) fd.Add(key, (Point3d)(object)value);
          else if (value is Point4d) fd.Add(key, (Point4d)(object)value);
          else if (value is Guid) fd.Add(key, (Guid)(object)value);
          else if (value is Transform) fd.Add(key, (Transform)(object)value);
          else if (value is DateTime) fd.Add(key, (DateTime)(object)value);
          else if (value is byte[]) fd.Add(key, value as byte[]);
          else
            throw new Exception(string.Format("Unsupported type: {0}", value?.GetType()));
        }
        else
        {
          // Uses the same type list and int narrowing as the Add branch above.
          if (value is string) fd.Set(key, value as string);
          else if (value is bool) fd.Set(key, (bool)(object)value);
          else if (value is int) fd.Set(key, (int)(object)value);
          else if (value is uint) fd.Set(key, (int)(uint)(object)value);
          else if (value is long) fd.Set(key, (int)(long)(object)value);
          else if (value is ulong) fd.Set(key, (int)(ulong)(object)value);
          else if (value is float) fd.Set(key, (float)(object)value);
          else if (value is double) fd.Set(key, (double)(object)value);
          else if (value is Color4f) fd.Set(key, (Color4f)(object)value);
          else if (value is System.Drawing.Color) fd.Set(key, (System.Drawing.Color)(object)value);
          else if (value is Vector2d) fd.Set(key, (Vector2d)(object)value);
          else if (value is Vector3d) fd.Set(key, (Vector3d)(object)value);
          else if (value is Point2d) fd.Set(key, (Point2d)(object)value);
          else if (value is Point3d) fd.Set(key, (Point3d)(object)value);
          else if (value is Point4d) fd.Set(key, (Point4d)(object)value);
          else if (value is Guid) fd.Set(key, (Guid)(object)value);
          else if (value is Transform) fd.Set(key, (Transform)(object)value);
          else if (value is DateTime) fd.Set(key, (DateTime)(object)value);
          else if (value is byte[]) fd.Set(key, value as byte[]);
          else
            throw new Exception(string.Format("Unsupported type: {0}", value?.GetType()));
        }

        return true;
      }
      catch (Exception e)
      {
        // Any failure, including an unsupported type, is logged with T's name and reported as
        // false instead of being rethrown.
        bella.bella.logError($"Fields.Set() error with T={typeof(T).Name}: {e}");
        return false;
      }
    }


    /// <summary>
    /// Returns false with val set to default(T) for a null dictionary, a blank key or a missing
    /// key.
    /// </summary>
    public static bool SafeGet<T>(this FieldDictionary fd, string key, out T val)
    {
      val = default(T);

      if (fd == null)
        return false;

      if (string.IsNullOrWhiteSpace(key))
        return false;

      // uint and ulongs seem to be stored as int
      if ((val is uint || val is long || val is ulong) && fd.TryGetValue(key, out int intVal))
      {
        // The type test works because default(T) of a value type boxes to a zero of that type; for
        // a reference type it is null and matches nothing. Example: a stored int of -1 reads back
        // as uint 4294967295 through the unchecked conversion.
        if (val is uint) val = (T)(object)unchecked((uint)intVal);
        else if (val is long) val = (T)(object)(long)intVal;
        else val = (T)(object)unchecked((ulong)intVal);
        return true;
      }
      else if (fd.TryGetValue(key, out val))
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// A blank key gives false. A key that is absent still gives true, so the result means "not
    /// present afterwards" rather than "was removed".
    /// </summary>
    public static bool SafeRemoveField(this FieldDictionary fd, string key)
    {
      if (string.IsNullOrWhiteSpace(key))
        return false;

      // When fd is null, the comparison is null == false, which is false, so execution continues;
      // the null-conditional removal below then does nothing and true is returned.
      if (fd?.ContainsField(key) == false)
        return true;

      fd?.RemoveField(key);
      return true;
    }

    public static T Get<T>(this FieldDictionary fd, string key, T def = default(T))
    {
      // Returns def when fd is null or the key is not found.
      return fd != null && fd.TryGetValue(key, out T result) ? result : def;
    }


    /// <summary>
    /// Loads the input's value from dict, using the key from Types.UserStringKey. If the key is
    /// found with the right type, the setter's result is returned. Otherwise the input is reset to
    /// its default and false is returned. The input must evaluate as true for anything to happen.
    /// </summary>
    public static bool SetInput(this ArchivableDictionary dict, bella.Input input)
    {
      if (dict == null || !input)
        return false;

      var key = Types.UserStringKey(input);

      switch (input.type())
      {
        case bella.AttrType.Bool:
          {
            // TryGetBool only finds a value stored as a bool, so a value stored under another type
            // falls through to the default reset.
            if (dict.TryGetBool(key, out bool v))
              return input.setBool(v);
          }
          break;

        case bella.AttrType.Int:
          {
            if (dict.TryGetInteger(key, out int v))
              return input.setInt(v);
          }
          break;

        case bella.AttrType.UInt:
          {
            // UInt inputs are read from a stored int and widened to ulong.
            if (dict.TryGetInteger(key, out int v))
              return input.setUInt((ulong)v);
          }
          break;

        case bella.AttrType.Real:
          {
            if (dict.TryGetDouble(key, out double v))
              return input.setReal(v);
          }
          break;

        case bella.AttrType.Vec2:
          {
            // The stored object must be a boxed Vector2d; an object of any other type makes the
            // unboxing cast throw an InvalidCastException.
            if (dict.TryGetValue(key, out object v))
              return input.setVec2(((Vector2d)v).ToVec2());
          }
          break;

        case bella.AttrType.Pos2:
          {
            if (dict.TryGetValue(key, out object v))
              return input.setPos2(((Point2d)v).ToPos2());
          }
          break;

        case bella.AttrType.Vec3:
          {
            if (dict.TryGetValue(key, out object v))
              return input.setVec3(((Vector3d)v).ToVec3());
          }
          break;

        case bella.AttrType.Pos3:
          {
            if (dict.TryGetValue(key, out object v))
              return input.setPos3(((Point3d)v).ToPos3());
          }
          break;

        case bella.AttrType.Vec4:
          {
            // Vec4 and Quat values are both kept in the dictionary as Point4d.
            if (dict.TryGetValue(key, out object v))
              return input.setVec4(((Point4d)v).ToVec4());
          }
          break;

        case bella.AttrType.Quat:
          {
            if (dict.TryGetValue(key, out object v))
              return input.setQuat(((Point4d)v).ToQuat());
          }
          break;

        case bella.AttrType.Rgba:
          {
            // The stored Color4f is converted to bella.Rgba without any color-space change.
            if (dict.TryGetValue(key, out object v))
              return input.setRgba(((Color4f)v).ToRgba());
          }
          break;

        case bella.AttrType.Mat3:
          {
            // Mat3 and Mat4 values are both stored as a Rhino Transform and converted, with a
            // transpose, by ToMat3 or ToMat4.
            if (dict.TryGetValue(key, out object v))
              return input.set(((Transform)v).ToMat3());
          }
          break;

        case bella.AttrType.Mat4:
          {
            if (dict.TryGetValue(key, out object v))
              return input.set(((Transform)v).ToMat4());
          }
          break;

        case bella.AttrType.String:
          {
            if (dict.TryGetString(key, out string v))
              return input.setString(v);
          }
          break;
      }

      // Reached when the key is missing or the type has no case above; each type is reset to its
      // default, with a zero, identity or black fallback.
      switch (input.type())
      {
        case bella.AttrType.Bool:
          input.set(input.defaultVal(false));
          break;

        case bella.AttrType.Int:
          // 00L is simply the long zero, which picks the long overload of defaultVal.
          input.set(input.defaultVal(00L));
          break;

        case bella.AttrType.UInt:
          input.set(input.defaultVal(0ul));
          break;

        case bella.AttrType.Real:
          input.set(input.defaultVal(0.0));
          break;

        case bella.AttrType.Vec2:
          input.set(input.defaultVal(bella.Vec2.Zero));
          break;

        case bella.AttrType.Pos2:
          input.set(input.defaultVal(bella.Pos2.Zero));
          break;

        case bella.AttrType.Vec3:
          input.set(input.defaultVal(bella.Vec3.Zero));
          break;

        case bella.AttrType.Pos3:
          input.set(input.defaultVal(bella.Pos3.Zero));
          break;

        case bella.AttrType.Vec4:
          input.set(input.defaultVal(bella.Vec4.Zero));
          break;

        case bella.AttrType.Quat:
          input.set(input.defaultVal(bella.Quat.Zero));
          break;

        case bella.AttrType.Rgba:
          input.set(input.defaultVal(bella.Rgba.Black));
          break;

        case bella.AttrType.Mat3:
          input.set(input.defaultVal(bella.Mat3.Identity));
          break;

        case bella.AttrType.Mat4:
          input.set(input.defaultVal(bella.Mat4.Identity));
          break;

        case bella.AttrType.String:
          input.set(input.defaultVal(string.Empty));
          break;
      }

      // False tells the caller that the default was applied rather than a stored value; it does
      // not mean the reset failed.
      return false;
    }


    /// <summary>
    /// The three falloff kinds that Falloff and SetFalloff map to and from a light's attenuation
    /// vector.
    /// </summary>
    public enum FalloffType
    {
      Constant,
      Linear,
      InvSquare
    }

    // In newer Rhino versions, we could use Light.LightStyle for this, but not earlier.
    public static FalloffType Falloff(this Light light)
    {
      // A null light is treated as inverse-square falloff.
      if (light == null)
        return FalloffType.InvSquare;

      var unitx = new Vector3d(1, 0, 0);
      var unity = new Vector3d(0, 1, 0);
      var unitz = new Vector3d(0, 0, 1);

      // Only exact unit vectors count: x means constant, y means linear and z means
      // inverse-square. Any other attenuation vector, such as (1, 1, 0), is also reported as
      // inverse-square.
      if (light.AttenuationVector.Equals(unitx))
        return FalloffType.Constant;
      else if (light.AttenuationVector.Equals(unity))
        return FalloffType.Linear;
      else if (light.AttenuationVector.Equals(unitz))
        return FalloffType.InvSquare;

      return FalloffType.InvSquare;
    }

    /// <summary>
    /// Stores the chosen falloff as a unit attenuation vector, using the same axes that Falloff
    /// reads.
    /// </summary>
    public static void SetFalloff(this Light light, string mode)
    {
      if (light == null)
        return;

      var unitx = new Vector3d(1, 0, 0);
      var unity = new Vector3d(0, 1, 0);
      var unitz = new Vector3d(0, 0, 1);

      // The mode strings are matched exactly and with case. Any other mode, including null or
      // "Constant", selects inverse-square.
      if (mode == "constant")
        light.AttenuationVector = unitx;
      else if (mode == "linear")
        light.AttenuationVector = unity;
      else
        light.AttenuationVector = unitz;
    }

    /// <summary>
    /// A null light reports inverse-square falloff, so it counts as needing scaling.
    /// </summary>
    public static bool NeedsIntensityScaling(this Light light)
    {
      // Constant falloff settings are not scaled. Altering them that way would not be sensible,
      // because it would be far too easy to accidentally double the intensity (hence changing the
      // color) when the constant falloff is left unchanged. The other types already change the
      // result in some subtle way, therefore sensibly scaling to match between Rhino units and
      // Bella units is less of a risk.
      return !(light.Falloff() == FalloffType.Constant);
    }

    /// <summary>
    /// Returns 1 for constant falloff and util.DocScale(doc) otherwise; this factor and the one
    /// from IntensityScaleInv multiply to 1.
    /// </summary>
    public static double IntensityScale(this Light light, RhinoDoc doc)
    {
      var scale = 1.0;
      if (light.NeedsIntensityScaling())
        scale *= util.DocScale(doc);

      return scale;
    }

    /// <summary>
    /// Reverse of IntensityScale. For example, if DocScale returns 1000, this gives 0.001 where
    /// IntensityScale gives 1000.
    /// </summary>
    public static double IntensityScaleInv(this Light light, RhinoDoc doc)
    {
      var scale = 1.0;
      if (light.NeedsIntensityScaling())
        scale /= util.DocScale(doc);

      return scale;
    }

    /// <summary>
    /// Gets the names of snapshots in a Rhino document.
    /// </summary>
    /// <returns>List of snapshot names.</returns>
    public static List<string> GetSnapshotNames(this RhinoDoc doc)
    {
      // The lookup is done by reflection, so a RhinoDoc without a public Snapshots property, or a
      // manager without Names, simply gives an empty list.
      string[] result = new string[0];
      try
      {
        var snapshotProperty = doc.GetType().GetProperty("Snapshots", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty);
        if (snapshotProperty != null)
        {
          var snapshotManager = snapshotProperty.GetValue(doc);
          if (snapshotManager != null)
          {
            var namesProperty = snapshotManager.GetType().GetProperty("Names", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty);
            if (namesProperty != null)
            {
              // Any exception here, including a Names value that is not a string array, is caught
              // below and the list stays empty.
              result = (string[])namesProperty.GetValue(snapshotManager);
            }
          }
        }
      }
      catch { }

      // The result is never null, because a null Names value also becomes an empty list.
      var l = result?.ToList();
      if (l == null)
      {
        l = new List<string>();
      }

      return l;
    }

    /// <summary>
    /// Builds the error text used when the render source view gives no view info. When the render
    /// source is a snapshot, the message also names the selected snapshot as a likely cause.
    /// </summary>
    public static string GetRenderSourceError(this RhinoDoc doc)
    {
      if (doc?.RenderSettings?.RenderSource == RenderSettings.RenderingSources.SnapShot)
      {
        return $"RenderSourceView.GetViewInfo() returned null. This may indicate the '{doc?.RenderSettings?.Snapshot}' snapshot, selected in Render Settings > View, does not have a camera.";
      }
      else
      {
        return $"RenderSourceView.GetViewInfo() returned null.";
      }
    }

    /// <summary>
    /// Calls EtoExtensions.UseRhinoStyle by reflection when that method exists. Otherwise, or if
    /// the call throws, the control is left unchanged and no error is raised.
    /// </summary>
    public static void UseRhinoStyle(this Control c)
    {
      try
      {
        if (useRhinoStyle == null)
          useRhinoStyle = typeof(EtoExtensions).GetMethod("UseRhinoStyle");

        // A null target is passed because the method is static; the control is its only argument.
        useRhinoStyle?.Invoke(null, new Object[] { c });
      }
      catch { }
    }

    public static Rhino.DocObjects.Layer GetLayer(this Rhino.DocObjects.RhinoObject obj)
    {
      // li is a nullable int, so a null object or null attributes make the li >= 0 test false and
      // the method returns null.
      var li = obj?.Attributes?.LayerIndex;
      if (li >= 0)
        return obj.Document?.Layers?.FindIndex(li.Value);

      return null;
    }

    public static bool UsesObjectMaterial(this Rhino.DocObjects.RhinoObject obj)
    {
      // Each Uses*Material check is false for a null object or null attributes, so the material
      // getters below also return null in that case.
      return obj?.Attributes != null && obj.Attributes.MaterialSource == Rhino.DocObjects.ObjectMaterialSource.MaterialFromObject;
    }

    public static bool UsesLayerMaterial(this Rhino.DocObjects.RhinoObject obj)
    {
      return obj?.Attributes != null && obj.Attributes.MaterialSource == Rhino.DocObjects.ObjectMaterialSource.MaterialFromLayer;
    }

    public static bool UsesParentMaterial(this Rhino.DocObjects.RhinoObject obj)
    {
      return obj?.Attributes != null && obj.Attributes.MaterialSource == Rhino.DocObjects.ObjectMaterialSource.MaterialFromParent;
    }

    public static RenderMaterial ObjectMaterial(this Rhino.DocObjects.RhinoObject obj)
    {
      // Returns the object's own render material only when its material source is set to the
      // object.
      return obj.UsesObjectMaterial() ? obj?.RenderMaterial : null;
    }

    public static RenderMaterial LayerMaterial(this Rhino.DocObjects.RhinoObject obj)
    {
      return obj.UsesLayerMaterial() ? obj.GetLayer()?.RenderMaterial : null;
    }

    public static RenderMaterial ParentMaterial(this Rhino.DocObjects.RhinoObject obj)
    {
      // When the source is the parent, the material is looked up through the object's layer, in
      // the same way as LayerMaterial.
      return obj.UsesParentMaterial() ? obj.GetLayer()?.RenderMaterial : null;
    }

    /// <summary>
    /// Tries object, then layer, then parent. When the source is none of these, ParentMaterial's
    /// own check fails and the result is null.
    /// </summary>
    public static RenderMaterial GetMaterial(this Rhino.DocObjects.RhinoObject obj)
    {
      if (obj.UsesObjectMaterial())
        return obj.ObjectMaterial();
      else if (obj.UsesLayerMaterial())
        return obj.LayerMaterial();
      return obj.ParentMaterial();
    }

    public static void UseObjectMaterial(this Rhino.DocObjects.RhinoObject obj)
    {
      if (obj?.Attributes == null) return;

      // CommitChanges writes the changed attributes back to the document; the new material source
      // takes effect only after it runs.
      obj.Attributes.MaterialSource = Rhino.DocObjects.ObjectMaterialSource.MaterialFromObject;
      obj.CommitChanges();
    }

    public static void UseLayerMaterial(this Rhino.DocObjects.RhinoObject obj)
    {
      if (obj?.Attributes == null) return;

      obj.Attributes.MaterialSource = Rhino.DocObjects.ObjectMaterialSource.MaterialFromLayer;
      obj.CommitChanges();
    }

    public static void UseParentMaterial(this Rhino.DocObjects.RhinoObject obj)
    {
      if (obj?.Attributes == null) return;

      obj.Attributes.MaterialSource = Rhino.DocObjects.ObjectMaterialSource.MaterialFromParent;
      obj.CommitChanges();
    }

    /// <summary>
    /// True for a BellaRefMaterial itself or for any child material whose top-level parent is one.
    /// </summary>
    public static bool IsRefMaterial(this RenderMaterial rm)
    {
      if (rm is BellaRefMaterial)
        return true;

      if (rm?.TopLevelParent is BellaRefMaterial)
        return true;

      return false;
    }


    /// <summary>
    /// Returns the material itself, or its top-level parent, as a BellaRefMaterial; null if neither
    /// is one.
    /// </summary>
    public static BellaRefMaterial AsRefMaterial(this RenderMaterial rm)
    {
      if (rm is BellaRefMaterial mat)
        return mat;

      if (rm?.TopLevelParent is BellaRefMaterial tlp)
        return tlp;

      return null;
    }


    /// <summary>
    /// Same lookup as AsRefMaterial, for BellaMaterial.
    /// </summary>
    public static BellaMaterial AsBellaMaterial(this RenderMaterial rm)
    {
      if (rm is BellaMaterial mat)
        return mat;

      if (rm?.TopLevelParent is BellaMaterial tlp)
        return tlp;

      return null;
    }


    /// <summary>
    /// A BellaMaterial counts only as itself; for a child material, only a BellaRefMaterial
    /// top-level parent makes this true.
    /// </summary>
    public static bool IsBellaMaterialOrRefMaterial(this RenderMaterial rm)
    {
      if (rm is BellaMaterial || rm is BellaRefMaterial)
        return true;

      if (rm?.TopLevelParent is BellaRefMaterial)
        return true;

      return false;
    }


    /// <summary>
    /// Reads a "MinimumSize" entry from the control's Properties and falls back to the given size,
    /// 40 by 23 unless overridden, when the entry or the Properties collection is missing.
    /// </summary>
    public static Eto.Drawing.Size MinimumSize(this Eto.Forms.Control c, int fallbackWidth = 40, int fallbackHeight = 23)
    {
      Eto.Drawing.Size defaultSize = new Eto.Drawing.Size(fallbackWidth, fallbackHeight);
      return c.Properties?.ContainsKey("MinimumSize") ?? false
        ? c.Properties.Get<Eto.Drawing.Size>("MinimumSize", defaultSize)
        : defaultSize;
    }
  }
}
