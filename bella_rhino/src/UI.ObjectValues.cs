/*
 * Moves Bella attribute values between Rhino storage and Eto controls. Rhino storage here means
 * object, light and attribute user strings, plus viewport and render-settings user dictionaries.
 * On the read path, GetValue parses a stored string by its AttrType into Bella or Eto types, and
 * the OnDataChanged overloads fetch the string under an AttrUI's Input key and hand it to
 * SetValue, which updates the matching control. On the write path, the OnApplyChangeToModel
 * overloads resolve key and type, clear the key when the value is null or equals its default, and
 * otherwise serialize it. UpgradeViewportData migrates viewport user strings into a view's user
 * dictionary, and EditIprSettings edits IPR settings in a modal dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using bella;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Collections;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.Render.DataSources;
using Rhino.Runtime;

namespace bella_rhino
{
  internal static partial class UI
  {
    /// <summary>
    /// Copies camera attributes held as user strings on a viewport into the view's user dictionary,
    /// parsing each by the type CameraAttrs lists for its key, and returns how many moved. A key
    /// counts, and its source string is blanked, only when a Set call was reached. So keys of
    /// Unknown, Node or Mat4 type, or a view without a user dictionary, keep their old string. Any
    /// exception is swallowed and the count reached so far is returned.
    /// </summary>
    public static int UpgradeViewportData(RhinoViewport from, ViewInfo to, bool updateIPR)
    {
      int found = 0;

      try
      {
        using (new DocModifiedScope())
        {
          // No user strings or no keys means nothing to migrate, so the method returns 0 before
          // touching either side.
          if (from?.UserStringCount == 0) return 0;
          var query = from?.GetUserStrings();
          if (query?.HasKeys() == false) return 0;

          foreach(var key in query.AllKeys)
          {
            // Keys listed as unused are blanked on the viewport and skipped without being counted,
            // so they never reach the view dictionary.
            if (UnusedCameraAttrKeys.Contains(key))
            {
              from.SetUserString(key, string.Empty);
              continue;
            }

            if (!CameraAttrs.ContainsKey(key))
              continue;

            // Null means no Set call was made for this key; a true or false result from Set both
            // count as migrated.
            var set = default(bool?);
            var value = query.Get(key);
            switch (CameraAttrs[key])
            {
              case AttrType.Unknown:
                break;
              case AttrType.Bool:
                set = CommandHelpers.UserDictionary(to)?.Set(key, value.ToBool());
                break;
              case AttrType.Int:
                set = CommandHelpers.UserDictionary(to)?.Set(key, value.ToInt());
                break;
              case AttrType.UInt:
                set = CommandHelpers.UserDictionary(to)?.Set(key, value.ToUInt());
                break;
              case AttrType.Real:
                set = CommandHelpers.UserDictionary(to)?.Set(key, value.ToDouble());
                break;
              case AttrType.Vec2:
                set = CommandHelpers.UserDictionary(to)?.Set(key, value.ToVector2d());
                break;
              case AttrType.Pos2:
                set = CommandHelpers.UserDictionary(to)?.Set(key, value.ToPoint2d());
                break;
              case AttrType.Vec3:
                set = CommandHelpers.UserDictionary(to)?.Set(key, value.ToVector3d());
                break;
              case AttrType.Pos3:
                set = CommandHelpers.UserDictionary(to)?.Set(key, value.ToPoint3d());
                break;
              // Vec4 and Quat share Point4d parsing, so both are stored in the dictionary as
              // Point4d.
              case AttrType.Vec4:
                set = CommandHelpers.UserDictionary(to)?.Set(key, value.ToPoint4d());
                break;
              case AttrType.Quat:
                set = CommandHelpers.UserDictionary(to)?.Set(key, value.ToPoint4d());
                break;
              // Colours are parsed as Color4f and stored in their system colour form via ToSys.
              case AttrType.Rgba:
                set = CommandHelpers.UserDictionary(to)?.Set(key, value.ToColor4f().ToSys());
                break;
              case AttrType.Node:
                break;
              case AttrType.String:
                set = CommandHelpers.UserDictionary(to)?.Set(key, value); 
                break;
              case AttrType.Mat4:
                break;
            }

            if (set != null)
            {
              found++;
              from.SetUserString(key, string.Empty); // Remove the old RhinoViewport user string.
            }
          }

          // The viewport refresh is queued, keyed by the viewport's Id, only when at least one key
          // moved and the caller asked for it.
          if(found> 0)
          {
            if(updateIPR )
              ChangeQueue.UpdateViewports(from?.Id ?? Guid.Empty);
          }
        }
      }
      catch { }

      return found;
    }

    /// <summary>
    /// Follows settings, render settings and user dictionary; a null at any step makes this a
    /// no-op, otherwise the control is refreshed from the dictionary overload.
    /// </summary>
    internal static void OnDataChanged(RhinoSettings data, AttrUI ui)
    {
      if (data == null) return;
      var rs = data.GetRenderSettings();
      if (rs == null) return;
      var ud = rs.UserDictionary;
      if (ud == null) return;

      OnDataChanged(ud, ui);
    }
    /// <summary>
    /// The render settings are handed back with SetRenderSettings only when the dictionary write
    /// reports success, so an unsupported type or failed write leaves them as they were.
    /// </summary>
    internal static void OnApplyChangeToModel(RhinoSettings data, Input input, object value)
    {
      if (data == null) return;
      var rs = data.GetRenderSettings();
      if (rs == null) return;
      var ud = rs.UserDictionary;
      if (ud == null) return;

      if (OnApplyChangeToModel(ud, input, value))
        data.SetRenderSettings(rs);
    }

    internal static void OnDataChanged(ViewportInfo info, AttrUI ui)
    {
      if (info == null) return;
      var ud = info.UserDictionary;
      if (ud == null) return;

      OnDataChanged(ud, ui);
    }
    /// <summary>
    /// Unlike the RhinoSettings overload there is no write-back step, and the write result is
    /// discarded.
    /// </summary>
    internal static void OnApplyChangeToModel(ViewportInfo info, Input input, object value)
    {
      if (info == null) return;
      var ud = info.UserDictionary;
      if (ud == null) return;

      OnApplyChangeToModel(ud, input, value);
    }

    /// <summary>
    /// Parses the user string under key into the value type the UI works with, passing input to
    /// each converter. Null storage, Unknown, Node, Mat4 and unlisted types give null. String
    /// returns the stored text unparsed, which may be null or empty.
    /// </summary>
    internal static object GetValue(IStringStorage ent, string key, AttrType type, Input input = null)
    {
      if (ent == null) return null;

      var value = ent.GetUserString(key);
      switch (type)
      {
        case AttrType.Unknown:
          return null;
        case AttrType.Bool:
          return value.ToBool(input);
        case AttrType.Int:
          return value.ToInt(input);
        case AttrType.UInt:
          return value.ToUInt(input);
        case AttrType.Real:
          return value.ToDouble(input);
        case AttrType.Vec2:
          // Vector kinds are parsed into Rhino geometry and then turned into Bella tuple types,
          // and Rgba comes back as an Eto colour. These differ from the Rhino Vector2d, Point3d or
          // Color4f values that OnApplyChangeToModel casts to on the write path.
          return value.ToVector2d(input).ToVec2();
        case AttrType.Pos2:
          return value.ToPoint2d(input).ToPos2();
        case AttrType.Vec3:
          return value.ToVector3d(input).ToVec3();
        case AttrType.Pos3:
          return value.ToPoint3d(input).ToPos3();
        case AttrType.Vec4:
          return value.ToPoint4d(input).ToVec4();
        case AttrType.Quat:
          return value.ToPoint4d(input).ToQuat();
        case AttrType.Rgba:
          return value.ToColor4f(input).ToEto();
        case AttrType.Node:
          return null;
        case AttrType.String:
          return value;
        case AttrType.Mat4:
          return null;
        default: return null;
      }
    }

    /// <summary>
    /// Maps a CLR type to an attribute type. Long and ulong map to the same kinds as int and uint.
    /// Any type not listed stays AttrType.Unknown, which callers treat as unsupported.
    /// </summary>
    internal static AttrType GetAttrType<T>()
    {
      // Each test compares T exactly, so at most one matches. A nullable or derived type falls
      // through; for example, T = int? stays Unknown because typeof(int?) differs from
      // typeof(int).
      var type = AttrType.Unknown; // Invalid
      if (typeof(T) == typeof(bool)) type = AttrType.Bool;

      if (typeof(T) == typeof(int)) type = AttrType.Int;
      if (typeof(T) == typeof(long)) type = AttrType.Int;

      if (typeof(T) == typeof(uint)) type = AttrType.UInt;
      if (typeof(T) == typeof(ulong)) type = AttrType.UInt;

      if (typeof(T) == typeof(float)) type = AttrType.Real;
      if (typeof(T) == typeof(double)) type = AttrType.Real;

      if (typeof(T) == typeof(Vec2)) type = AttrType.Vec2;
      if (typeof(T) == typeof(Pos2)) type = AttrType.Pos2;

      if (typeof(T) == typeof(Vec3)) type = AttrType.Vec3;
      if (typeof(T) == typeof(Pos3)) type = AttrType.Pos3;

      if (typeof(T) == typeof(Vec4)) type = AttrType.Vec4;
      if (typeof(T) == typeof(Quat)) type = AttrType.Quat;
      if (typeof(T) == typeof(Rgba)) type = AttrType.Rgba;

      if (typeof(T) == typeof(string)) type = AttrType.String;
      return type;
    }

    internal static bool GetValue<T>(RhinoObject o, string key, out T value, T fallback = default)
    {
      // The out value is set to fallback before any check, so every false return leaves it at
      // fallback.
      value = fallback;
      if (o == null) return false;

      var type = GetAttrType<T>();
      if (type == AttrType.Unknown)
      {
        bella.bella.logError("Could not determine Bella type for type " + typeof(T).Name + ".");
        return false;
      }

      var ss = new RhinoObjectStringStorage(o);
      // An absent key returns false instead of parsing a missing string, so a converter's default
      // is never reported as a stored value.
      if (!ss.HasUserString(key)) return false;

      // No Input is passed here, so the parsers run with a null Input.
      var v = GetValue(ss, key, type);
      if (v != null)
      {
        // Vector types come back as Vec2, Pos3 and so on, and colours as an Eto colour. Numbers
        // and colours are converted to T when the stored type differs.
        value = ConvertValue<T>(v);
        return true;
      }

      return false;
    }
    internal static bool GetValue<T>(ArchivableDictionary dict, string key, out T value, T fallback = default)
    {
      value = fallback;
      if (dict == null) return false;

      var type = GetAttrType<T>();
      if (type == AttrType.Unknown)
      {
        bella.bella.logError("Could not determine Bella type for type " + typeof(T).Name + ".");
        return false;
      }

      // Same flow as the RhinoObject overload, but presence is tested with ContainsKey and parsing
      // goes through the dictionary overload of GetValue.
      if (!dict.ContainsKey(key)) return false;

      var v = GetValue(dict, key, type);
      if (v != null)
      {
        value = ConvertValue<T>(v);
        return true;
      }

      return false;
    }

    /// <summary>
    /// Tries three steps in order: an exact type match, the Eto colour to Rgba case, then
    /// Convert.ChangeType. For example, a number read as Real for T = float fails the first test
    /// and is narrowed by ChangeType. ChangeType throws InvalidCastException for pairs it cannot
    /// convert and OverflowException when a number does not fit, and the GetValue callers do not
    /// catch either.
    /// </summary>
    private static T ConvertValue<T>(object v)
    {
      if (v is T t) return t;
      // Eto colour channels are floats, passed straight into a Color4f and then turned into Rgba.
      if (v is Eto.Drawing.Color c && typeof(T) == typeof(Rgba))
        return (T)(object)new Color4f(c.R, c.G, c.B, c.A).ToRgba();
      return (T)Convert.ChangeType(v, typeof(T));
    }

    internal static T GetValue<T>(RhinoObject o, string key, T fallback = default)
    {
      // On failure the out value already equals fallback, so either branch yields the same result
      // in that case.
      return GetValue(o, key, out T value, fallback) ? value : fallback;
    }
    internal static T GetValue<T>(ArchivableDictionary dict, string key, T fallback = default)
    {
      return GetValue(dict, key, out T value, fallback) ? value : fallback;
    }

    /// <summary>
    /// Key and type come from ui.Input, and the Input itself is passed on to the parsers; null
    /// storage or ui gives null.
    /// </summary>
    internal static object GetValue(IStringStorage ent, AttrUI ui)
    {
      if (ent == null || ui == null) return null;
      return GetValue(ent, ui.Input.UserStringKey(), ui.Input.type(), ui.Input);
    }
    /// <summary>
    /// Wraps the object in its string storage adapter so the shared IStringStorage path does the
    /// parsing.
    /// </summary>
    internal static object GetValue(RhinoObject obj, AttrUI ui)
    {
      return GetValue(new RhinoObjectStringStorage(obj), ui);
    }
    internal static object GetValue(ObjectAttributes attrs, AttrUI ui)
    {
      return GetValue(new ObjectAttributesStringStorage(attrs), ui);
    }
    /// <summary>
    /// Pushes a stored string into a control chosen by type, without an Input, and assigns without
    /// comparing to the current value. For Int and UInt the parsed integer doubles as a DropDown
    /// index, and for String it becomes the DropDown's SelectedValue. A mismatched control logs an
    /// error with its ID; Unknown, Node and Mat4 do nothing.
    /// </summary>
    internal static void SetValue(Control ctrl, AttrType type, string data)
    {
      var id = ctrl.ID;
      switch (type)
      {
        case AttrType.Unknown:
          break;
        case AttrType.Bool:
          if (ctrl is CheckBox chk)
            chk.Checked = data.ToBool();
          else
            bella.bella.logError("expected {0} to be a CheckBox.", id);
          break;
        case AttrType.Int:
        case AttrType.UInt:
          if (ctrl is DropDown dd)
            dd.SelectedIndex = data.ToInt();
          else if (ctrl is NumericSlider ns)
            ns.Value = data.ToInt();
          else
            bella.bella.logError("expected {0} to be a DropDown or NumericSlider.", id);
          break;
        case AttrType.Real:
          if (ctrl is NumericSlider real)
            real.Value = data.ToDouble();
          else
            bella.bella.logError("expected {0} to be a NumericSlider.", id);
          break;
        case AttrType.Vec2:
        case AttrType.Vec3:
        case AttrType.Vec4:
        case AttrType.Pos2:
        case AttrType.Pos3:
        case AttrType.Quat:
          if (ctrl is TupleUI tui)
          {
            switch (type)
            {
              case AttrType.Vec2:
                tui.Vec2 = data.ToVector2d().ToVec2();
                break;
              case AttrType.Pos2:
                tui.Pos2 = data.ToPoint2d().ToPos2();
                break;
              case AttrType.Vec3:
                tui.Vec3 = data.ToVector3d().ToVec3();
                break;
              case AttrType.Pos3:
                tui.Pos3 = data.ToPoint3d().ToPos3();
                break;
              case AttrType.Vec4:
                tui.Vec4 = data.ToPoint4d().ToVec4();
                break;
              case AttrType.Quat:
                tui.Quat = data.ToPoint4d().ToQuat();
                break;
            }
          }
          else
            bella.bella.logError("expected {0} to be a TupleUI.", id);
          break;
        case AttrType.Rgba:
          if (ctrl is ColorSlider clrs)
            clrs.Value = data.ToColor4f().ToRgba();
          else
            bella.bella.logError("expected {0} to be a ColorSlider.", id);
          break;
        case AttrType.Node:
          break;
        case AttrType.String:
          if (ctrl is DropDown ddStr)
            ddStr.SelectedValue = data;
          else if (ctrl is TextControl txt)
            txt.Text = data;
          else
            bella.bella.logError("expected {0} to be a DropDown or TextControl.", id);
          break;
        case AttrType.Mat4:
          break;
      }
    }
    /// <summary>
    /// Input-aware counterpart of the overload above. It parses with the Input, maps enum values to
    /// DropDown positions, assigns only when the control's current value differs, and logs
    /// mismatches with the key rather than the control ID.
    /// </summary>
    internal static void SetValue(string key, string data, AttrUI ui)
    {
      var input = ui.Input;
      var ctrl = ui.Ctrl;
      switch (input.type())
      {
        case AttrType.Bool:
          if (ctrl is CheckBox chk)
          {
            var value = data.ToBool(input);
            if (chk.Checked != value)
              chk.Checked = value;
          }
          else
            bella.bella.logError("expected {0} to be a CheckBox.", key);
          break;
        case AttrType.Int:
        case AttrType.UInt:
          // For enum inputs the parsed number is passed to findEnumItem, and the index of the
          // returned item becomes the DropDown selection, rather than using the number as the
          // index directly.
          if (input.isEnum())
          {
            if (ctrl is DropDown auto)
            {
              var selectedItem = input.enumItem((ulong)auto.SelectedIndex);

              var value = data.ToInt(input);
              var index = (int)input.findEnumItem(value).index();
              if (auto.SelectedIndex != index)
                auto.SelectedIndex = index;
            }
            else
              bella.bella.logError("expected {0} to be a DropDown.", key);
          }
          else
          {
            if (ctrl is NumericSlider ns)
            {
              var value = data.ToInt(input);
              if (ns.Value != value)
                ns.Value = value;
            }
            else
              bella.bella.logError("expected {0} to be a NumericSlider.", key);
          }
          break;
        case AttrType.Real:
          if (input.isEnum())
          {
            if (ctrl is DropDown dd)
            {
              var selectedItem = input.enumItem((ulong)dd.SelectedIndex);

              var value = data.ToDouble(input);
              var index = (int)input.findEnumItem(value).index();
              if (dd.SelectedIndex != index)
                dd.SelectedIndex = index;
            }
            else
              bella.bella.logError("expected {0} to be a DropDown.", key);
          }
          else
          {
            if (ctrl is NumericSlider real)
            {
              var value = data.ToDouble(input);
              if (real.Value != value)
                real.Value = value;
            }
            else
              bella.bella.logError("expected {0} to be a NumericSlider.", key);
          }
          break;
        case AttrType.Vec2:
        case AttrType.Vec3:
        case AttrType.Vec4:
        case AttrType.Pos2:
        case AttrType.Pos3:
        case AttrType.Quat:
          if (ctrl is TupleUI tui)
          {
            switch (input.type())
            {
              case AttrType.Vec2:
                var vec2 = data.ToVector2d(input).ToVec2();
                if (tui.Vec2 != vec2)
                  tui.Vec2 = vec2;
                break;
              case AttrType.Pos2:
                var pos2 = data.ToPoint2d(input).ToPos2();
                if (tui.Pos2 != pos2)
                  tui.Pos2 = pos2;
                break;
              case AttrType.Vec3:
                var vec3 = data.ToVector3d(input).ToVec3();
                if (tui.Vec3 != vec3)
                  tui.Vec3 = vec3;
                break;
              case AttrType.Pos3:
                var pos3 = data.ToPoint3d(input).ToPos3();
                if (tui.Pos3 != pos3)
                  tui.Pos3 = pos3;
                break;
              case AttrType.Vec4:
                var vec4 = data.ToPoint4d(input).ToVec4();
                if (tui.Vec4 != vec4)
                  tui.Vec4 = vec4;
                break;
              case AttrType.Quat:
                var quat = data.ToPoint4d(input).ToQuat();
                if (tui.Quat != quat)
                  tui.Quat = quat;
                break;
            }
          }
          else
            bella.bella.logError("expected {0} to be a TupleUI.", key);
          break;
        case AttrType.Rgba:
          if (ctrl is ColorSlider clrs)
          {
            var rgba = data.ToColor4f(input).ToRgba();
            if (clrs.Value != rgba)
              clrs.Value = rgba;
          }
          else
            bella.bella.logError("expected {0} to be a ColorSlider.", key);
          break;
        case AttrType.Node:
          break;
        case AttrType.String:
          if (input.isEnum())
          {
            if (ctrl is DropDown dd)
            {
              var selectedItem = input.enumItem((ulong)dd.SelectedIndex);

              // An unset or empty string is replaced by the input's default before the enum
              // lookup, so a missing key selects the default item.
              if (string.IsNullOrEmpty(data))
                data = input.defaultVal(string.Empty);

              var index = (int)input.findEnumItem(data).index();
              if (dd.SelectedIndex != index)
                dd.SelectedIndex = index;
            }
            else
              bella.bella.logError("expected {0} to be a DropDown.", key);
          }
          else
          {
            // Link text is resolved in order: render content matched by data, then a scene node
            // matched by data, else the raw text with a null Tag. Tag carries the content Id
            // string or the node id.
            if (ctrl is LinkUI link)
            {
              var content = AttrUI.FindRenderContent(data);
              if (content != null)
              {
                link.Text = content.Name;
                link.Tag = content.Id.ToString();
              }
              else
              {
                var scene = PlugIn.GetScene();
                var node = scene.findNode(data);
                if (node)
                {
                  link.Text = node.displayName();
                  link.Tag = node.id();
                }
                else
                {
                  link.Text = data;
                  link.Tag = null;
                }
              }
              // Clear button visibility is decided before the placeholder is substituted, so the
              // "select node" text never makes the clear button visible.
              if (ui.Clear != null) ui.Clear.Visible = !string.IsNullOrWhiteSpace(link.Text);
              if (string.IsNullOrWhiteSpace(link.Text))
              {
                link.Text = "select node";
                link.Tag = null;
              }
            }
            else if(ctrl is TextControl text)
            {
              // A field counts as an IES path when its key mentions iesPath, or when it is the
              // path input of a reference node.
              var ies = key.Contains("iesPath") || (input.name() == "path" && input.node().isTypeOf("reference"));
              if(ies)
              {
                // Only a non-blank path that does not exist as given is resolved, and the resolved
                // form replaces data only when that file exists; otherwise the original text is
                // kept.
                if (!data.IsNullOrWhiteSpace() && !data.FileExists())
                {
                  // Rhino has difficulties with relative paths to IES files inside referenced instances.
                  // So we save the full path before sending to the manifest.
                  var resolve = util.ResolvePath(data);
                  if (resolve.FileExists())
                    data = resolve;
                }
              }

              // Workaround for subscribeValueChanged failures.
              if (text.Text != data)
                text.Text = data;

              // A blank or existing path keeps the normal text colour; any other IES path is shown
              // in IndianRed.
              if (ies)
              {
                // Show in red if the file is missing when ies.
                if (text.Text.IsNullOrWhiteSpace() || text.Text.FileExists())
                  text.TextColor = TextEnabledColor;
                else
                  text.TextColor = System.Drawing.Color.IndianRed.ToEto();
              }
              else if(key.Contains("displacementPath"))
              {
                // A displacement path is valid if it names a render texture in the active document
                // or is an existing file; with no active document only the file test applies.
                var active = RhinoDoc.ActiveDoc;
                var ct = active?.RenderTextures.FirstOrDefault(x => x.Name == text.Text);
                if (ct != null || text.Text.FileExists())
                  text.TextColor = TextEnabledColor;
                else
                  text.TextColor = System.Drawing.Color.IndianRed.ToEto();
              }
            }
            else
            {
              bella.bella.logError("expected {0} to be a LinkUI or TextControl.", key);
            }
          }
          break;
        case AttrType.Mat4:
          break;
        case AttrType.Unknown:
          for (uint i = 0; i < input.inputCount(); i++)
          {
            var child = input.input(i);
            SetValue(ctrl, input.type(), data);
          }
          break;
      }
    }

    /// <summary>
    /// Reads the user string from the object's attributes under the Input's key and hands it to the
    /// Input-aware SetValue; a null object or ui does nothing.
    /// </summary>
    internal static void OnDataChanged(RhinoObject obj, AttrUI ui)
    {
      if (obj == null || ui == null) return;

      var input = ui.Input;
      var key = input.UserStringKey();
      var data = obj.Attributes.GetUserString(key);

      SetValue(key, data, ui);
    }
    /// <summary>
    /// Same as the RhinoObject overload, but the string is read from the light itself.
    /// </summary>
    internal static void OnDataChanged(Light obj, AttrUI ui)
    {
      if (obj == null || ui == null) return;

      var input = ui.Input;
      var key = input.UserStringKey();
      var data = obj.GetUserString(key);

      SetValue(key, data, ui);
    }
    internal static void OnDataChanged(IStringStorage ent, AttrUI ui)
    {
      if (ent == null || ui == null) return;

      var input = ui.Input;
      var key = input.UserStringKey();
      var data = ent.GetUserString(key);

      SetValue(key, data, ui);
    }
    /// <summary>
    /// Uses the simpler control-level SetValue with an explicit key and type, so no enum mapping or
    /// change comparison applies.
    /// </summary>
    internal static void OnDataChanged(RhinoObject obj, Control ctrl, string key, AttrType type)
    {
      if (obj == null || ctrl == null) return;
      SetValue(ctrl, type, obj.Attributes.GetUserString(key));
    }

    /// <summary>
    /// Core write for all string-storage overloads. The active document is marked modified first,
    /// even when the write then fails or the type is unsupported. A null value clears the key with
    /// an empty string. Otherwise the boxed value must be exactly the cast type, for example int
    /// for Int and Rhino Vector2d for Vec2; a boxed long for Int throws InvalidCastException.
    /// </summary>
    internal static bool OnApplyChangeToModel(IStringStorage ss, string key, AttrType type, object value)
    {
      // Ensure we update the ActiveDoc if the user have changed the setting.
      var active = RhinoDoc.ActiveDoc;
      if (active != null) active.Modified = true;

      if (value == null)
      {
        return ss.SetUserString(key, string.Empty);
      }

      switch (type)
      {
        case AttrType.Unknown:
          break;
        case AttrType.Bool:
          return ss.SetUserString(key, ((bool)value).Serialize());
        case AttrType.Int:
          return ss.SetUserString(key, ((int)value).Serialize());
        // Convert.ToInt32 accepts a boxed uint such as 7, but a uint above int.MaxValue, for
        // example 3000000000, throws OverflowException.
        case AttrType.UInt:
          // UInt values are stored in the int form, so the boxed value is converted to int.
          return ss.SetUserString(key, Convert.ToInt32(value).Serialize());
        case AttrType.Real:
          return ss.SetUserString(key, ((double)value).Serialize());
        case AttrType.Vec2:
          return ss.SetUserString(key, ((Vector2d)value).Serialize());
        case AttrType.Pos2:
          return ss.SetUserString(key, ((Point2d)value).Serialize());
        case AttrType.Vec3:
          return ss.SetUserString(key, ((Vector3d)value).Serialize());
        case AttrType.Pos3:
          return ss.SetUserString(key, ((Point3d)value).Serialize());
        case AttrType.Vec4:
        case AttrType.Quat:
          return ss.SetUserString(key, ((Point4d)value).Serialize());
        case AttrType.Rgba:
          return ss.SetUserString(key, ((Color4f)value).Serialize());
        // Will never be serialized to a Rhino user string:
        case AttrType.Node:
          break;
        case AttrType.String:
          return ss.SetUserString(key, ((string)value).Serialize());
        case AttrType.Mat4:
          break;
      }
      // Unknown, Node and Mat4 reach this point without writing anything and report false.
      return false;
    }
    internal static bool OnApplyChangeToModel(IStringStorage ss, Input input, object value)
    {
      if (ss == null) return false;
      return OnApplyChangeToModel(ss, input.UserStringKey(), input.type(), value);
    }
    /// <summary>
    /// Static Equals is true when both are null or value.Equals(defVal) holds, so the boxed types
    /// must match. A boxed int 1 against a boxed double 1.0 is unequal and gets written. A value
    /// equal to the default clears the key, so defaults are never stored.
    /// </summary>
    internal static bool OnApplyChangeToModel(IStringStorage ss, Input input, object value, object defVal)
    {
      if (ss == null) return false;

      if (Equals(value, defVal))
      {
        return ss.SetUserString(input.UserStringKey(), string.Empty);
      }
      return OnApplyChangeToModel(ss, input.UserStringKey(), input.type(), value);
    }
    internal static bool OnApplyChangeToModel<T>(RhinoObject obj, string key, T value)
    {
      return OnApplyChangeToModel(new RhinoObjectStringStorage(obj), key, GetAttrType<T>(), value);
    }
    /// <summary>
    /// The comparison is against defVal, not the stored value, so a value equal to the default is
    /// removed. A null value skips the comparison and reaches the core write, which clears the key
    /// for null as well.
    /// </summary>
    internal static bool OnApplyChangeToModel<T>(RhinoObject obj, string key, T value, T defVal) where T : IComparable<T>
    {
      var ssobj = new RhinoObjectStringStorage(obj);

      // Check whether the new value is the same as the existing value.
      if (value?.CompareTo(defVal) == 0)
      {
        // Remove it from the object, if it exists.
        return ssobj.SetUserString(key, string.Empty);
      }
      
      return OnApplyChangeToModel(ssobj, key, GetAttrType<T>(), value);
    }
    /// <summary>
    /// Key and type come from the Input rather than from T, so the boxed value must match the
    /// Input's type.
    /// </summary>
    internal static bool OnApplyChangeToModel<T>(Light obj, Input input, T value)
    {
      return OnApplyChangeToModel(new RhinoLightStringStorage(obj), input.UserStringKey(), input.type(), value);
    }
    /// <summary>
    /// ArchivableDictionary.Remove returns false when the key was absent, so writing a default to a
    /// missing key reports false even though no value is stored.
    /// </summary>
    internal static bool OnApplyChangeToModel<T>(ArchivableDictionary dict, string key, T value, T defVal) where T : IComparable<T>
    {
      // Check whether the new value is the same as the existing value.
      if (value?.CompareTo(defVal) == 0)
      {
        // Remove it from the object, if it exists.
        return dict.Remove(key);
      }

      return OnApplyChangeToModel(dict, key, GetAttrType<T>(), value);
    }

    /// <summary>
    /// Lets the user edit the four IPR settings in a modal dialog and optionally keep them as
    /// plug-in defaults.
    /// </summary>
    internal static void EditIprSettings(Scene scene)
    {
      // Seeds the scene's settings inputs from the plug-in fields, so the dialog opens showing the
      // current defaults.
      var settings = scene.settings();
      settings["iprThreads"] = PlugIn.iprThreads;
      settings["iprScale"] = PlugIn.iprScale;
      settings["iprDenoise"] = PlugIn.iprDenoise;
      settings["iprPreview"] = PlugIn.iprPreview;

      var checkbox_cache = new CheckBox { Checked = true };

      var pixelHeight = -1;
      // Rhino versions before 7 get a fixed 210-pixel height; later versions pass -1.
      if (Rhino.RhinoApp.Version.Major < 7)
        pixelHeight = 210;
      var d = new Dialog("Bella IPR Settings", 340, pixelHeight)
      {
        Content = new TableLayout
        {
          Spacing = TableSpacing,
          Rows =
          {
            new AttrUI(settings["iprThreads"]).Row,
            new AttrUI(settings["iprScale"]).Row,
            new Label { Height = 4},
            new AttrUI(settings["iprDenoise"]).Row,
            new AttrUI(settings["iprPreview"]).Row,
            new Label { Height = 12},
            new ControlRow("Set as defaults", checkbox_cache).Row,
            new Label(),
          }
        },
      };
      // Blocks until the dialog closes; the values are then read from the same settings inputs the
      // AttrUI rows were built on.
      d.ShowModalToRhino();

      // Apply as global scene defaults.
      if (checkbox_cache.Checked == true)
      {
        // Reached only while the box, ticked by default, is still checked. Eto's Checked is a
        // nullable bool, which is why the test compares with true.
        PlugIn.iprThreads = settings["iprThreads"].asInt();
        PlugIn.iprScale = settings["iprScale"].asReal();
        PlugIn.iprDenoise = settings["iprDenoise"].asBool();
        PlugIn.iprPreview = settings["iprPreview"].asString();
      }
    }
  }
}
