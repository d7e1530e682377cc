/*
 * Builds and keeps in sync the editing control for a single attribute row of AttrUI. CreateCtrl
 * picks a control from the attribute's type (separator, enum, slider, tuple, colour, matrix, text
 * or link) and wires its events. Those events write the edited value into _input, forward it
 * through ApplyChangeToModel and notify _onChange. The _clear, _browse and _link buttons are wired
 * to ClearContent or BrowseContent with a content kind that depends on the type. OnInputChanged
 * does the reverse and pushes _input's current value into the control already built.
 * UpdateOutputLink switches the row between that control and a link label, depending on whether
 * the input is connected to an output.
 */
using System;
using System.IO;
using Rhino.Geometry;

using Eto.Forms;
using Eto.Drawing;

using Rhino;
using Rhino.Render;
using Rhino.UI;

namespace bella_rhino
{
  static partial class UI
  {
    internal partial class AttrUI : IDisposable
    {
      #region METHODS

      /// <summary>
      /// Returns whether a control was assigned to _ctrl. The null check must come before any call
      /// on _input. The enum check must come before the type switch, because enum attributes also
      /// report Int, UInt, Real or String and would otherwise get a slider or text box.
      /// </summary>
      bool CreateCtrl()
      {
        if (_disposed)
          return false;

        // A separator is hit only when _input is null
        if(bella.bella.isNull(_input))
          return CreateSeparator();

        // Enum
        if (_input.isEnum())
          return CreateEnum();

        // Normal attr
        switch (_input.type())
        {
          // Nothing is assigned here, so the result depends only on whatever _ctrl already holds.
          case bella.AttrType.Unknown:
            break;
          case bella.AttrType.Bool:
            // A toggle is a single discrete edit, so the handler below commits at once rather than
            // sending a preview first.
            _ctrl = new CheckBox { Checked = _input.asBool(), Height = ControlHeight };
            ((CheckBox)_ctrl).CheckedChanged += (s, e) =>
            {
              // Checked is a nullable bool; comparing with true turns the indeterminate (null)
              // state into false.
              _input.setBool(((CheckBox)_ctrl).Checked == true);
              ApplyChangeToModel(((CheckBox)_ctrl).Checked, commit: true);
              _onChange?.Invoke(this);
            };

            // Even a checkbox row gets clear, browse and link handlers, so a material can be
            // linked in place of the value.
            _clear.MouseDown += (s, e) => { ClearContent(); };
            _browse.MouseDown += (s, e) => { BrowseContent(RenderContentKind.Material); };
            _link.MouseDown += (s, e) => { BrowseContent(RenderContentKind.Material, open: true); };

            break;
          case bella.AttrType.Int:
            // While dragging, ValueChanging sends uncommitted previews (commit: false), and the
            // final ValueChanged commits. In this Int case _onChange fires on both events. In the
            // UInt and Real cases it fires only on commit.
            _ctrl = new NumericSlider(_input) { Value = (int)_input.asInt(), Height = ControlHeight };
            ((NumericSlider)_ctrl).ValueChanging += (s, e) => { _input.setInt((long)((NumericSlider)_ctrl).Value); ApplyChangeToModel((int)((NumericSlider)_ctrl).Value, commit: false); _onChange?.Invoke(this); };
            ((NumericSlider)_ctrl).ValueChanged  += (s, e) => { _input.setInt((long)((NumericSlider)_ctrl).Value); ApplyChangeToModel((int)((NumericSlider)_ctrl).Value, commit: true ); _onChange?.Invoke(this); };

            _clear.MouseDown += (s, e) => { ClearContent(); };
            _browse.MouseDown += (s, e) => { BrowseContent(RenderContentKind.Material); };
            _link.MouseDown += (s, e) => { BrowseContent(RenderContentKind.Material, open: true); };

            break;
          case bella.AttrType.UInt:
            // Same preview/commit pair as Int. The stored unsigned value is shown through an
            // int-valued slider.
            _ctrl = new NumericSlider(_input) { Value = (int)_input.asUInt(), Height = ControlHeight };
            ((NumericSlider)_ctrl).ValueChanging += (s, e) => { _input.setUInt((ulong)((NumericSlider)_ctrl).Value); ApplyChangeToModel((int)((NumericSlider)_ctrl).Value, commit: false); };
            ((NumericSlider)_ctrl).ValueChanged  += (s, e) => { _input.setUInt((ulong)((NumericSlider)_ctrl).Value); ApplyChangeToModel((int)((NumericSlider)_ctrl).Value, commit: true ); _onChange?.Invoke(this); };

            _clear.MouseDown += (s, e) => { ClearContent(); };
            _browse.MouseDown += (s, e) => { BrowseContent(RenderContentKind.Material); };
            _link.MouseDown += (s, e) => { BrowseContent(RenderContentKind.Material, open: true); };

            break;
          case bella.AttrType.Real:
            // A Real attribute named "map" gets no slider and is shown only as a link, so it is
            // edited only by linking content to it.
            if (_input.name() == "map")
            {
              _ctrl = _link;
            }
            else
            {
              // Real values are passed to the model as double, with no integer cast.
              _ctrl = new NumericSlider(_input) { Value = (double)_input.asReal(), Height = ControlHeight };
              ((NumericSlider)_ctrl).ValueChanging += (s, e) => { _input.setReal(((NumericSlider)_ctrl).Value); ApplyChangeToModel(((NumericSlider)_ctrl).Value, commit: false); };
              ((NumericSlider)_ctrl).ValueChanged  += (s, e) => { _input.setReal(((NumericSlider)_ctrl).Value); ApplyChangeToModel(((NumericSlider)_ctrl).Value, commit: true ); _onChange?.Invoke(this); };
            }

            // Real attributes browse textures rather than materials, unlike Bool, Int and UInt.
            _clear.MouseDown += (s, e) => { ClearContent(); };
            _browse.MouseDown += (s, e) => { BrowseContent(RenderContentKind.Texture); };
            _link.MouseDown += (s, e) => { BrowseContent(RenderContentKind.Texture, open: true); };

            break;
          case bella.AttrType.Vec2:
          case bella.AttrType.Vec3:
          case bella.AttrType.Vec4:
          case bella.AttrType.Pos2:
          case bella.AttrType.Pos3:
          case bella.AttrType.Quat:
          
            // These three names are treated as link-only. OnInputChanged checks the same names and
            // skips them.
            if (_input.name() == "uvCoord" || _input.name() == "normal" || _input.name() == "map")
            {
              _ctrl = _link;
            }
            else
            {
              // TupleChange holds the tuple control and this row together, so its OnChanging and
              // OnCommit handlers can reach both.
              _ctrl = new TupleUI(_input);
              var tc = new TupleChange { tupleUI = (TupleUI)_ctrl, attr = this };
              ((TupleUI)_ctrl).ValueChanging += tc.OnChanging; ((TupleUI)_ctrl).ValueChanged += tc.OnCommit;
            }

            _clear.MouseDown += (s, e) => { ClearContent(); };
            _browse.MouseDown += (s, e) => { BrowseContent(RenderContentKind.Texture); };
            _link.MouseDown += (s, e) => { BrowseContent(RenderContentKind.Texture, open: true); };

            break;

          case bella.AttrType.Rgba:
            // The slider shows the sRGB form of the stored linear colour. OnInputChanged applies
            // the same conversion before comparing, so both sides compare in the same space.
            _ctrl = new ColorSlider { Value = _input.asRgba().LinearToSrgb(), Height = ControlHeight };
            var csc = new ColorSliderChange { slider = (ColorSlider)_ctrl, attr = this };
            ((ColorSlider)_ctrl).ValueChanging += csc.OnChanging; ((ColorSlider)_ctrl).ValueChanged += csc.OnCommit;

            _clear.MouseDown += (s, e) => { ClearContent(); };
            _browse.MouseDown += (s, e) => { BrowseContent(RenderContentKind.Texture); };
            _link.MouseDown += (s, e) => { BrowseContent(RenderContentKind.Texture, open: true); };

            break;
          case bella.AttrType.Mat3:
          case bella.AttrType.Mat4:
            // Matrix rows wire no clear, browse or link handlers, so they cannot be linked from
            // this row.
            _ctrl = new MatUI(_input);
            var mc = new MatChange { matUI = (MatUI)_ctrl, attr = this };
            ((MatUI)_ctrl).ValueChanging += mc.OnChanging; ((MatUI)_ctrl).ValueChanged += mc.OnCommit;
            break;

          case bella.AttrType.Node:
            // A node attribute has no value of its own to edit, so the link label is the control.
            // Browsing accepts either a material or a texture.
            _ctrl = _link;

            _clear.MouseDown += (s, e) => { ClearContent(); };
            _browse.MouseDown += (s, e) => { BrowseContent(RenderContentKind.Material | RenderContentKind.Texture); };
            _link.MouseDown += (s, e) => { BrowseContent(RenderContentKind.Material | RenderContentKind.Texture, open: true); };

            break;
          case bella.AttrType.String:
            // For a render-content link string, RenderContentKind.None is passed as the content
            // kind to BrowseContent.
            if (_isRcLink)
            {
              _ctrl = _link;

              _clear.MouseDown += (s, e) => { ClearContent(); };
              _browse.MouseDown += (s, e) => { BrowseContent(RenderContentKind.None); };
              _link.MouseDown += (s, e) => { BrowseContent(RenderContentKind.None, open: true); };
            }
            else
            {
              // Each special case needs both the attribute name and a property of its node, so a
              // "path" attribute on a node of another type falls through to the plain text
              // handling below.
              bool isDir0 = _input.name() == "dir" && _input.node().isTypeOf("dir");
              bool isPath0 = _input.name() == "iesPath" && _input.isString();
              bool isRef0 = _input.name() == "path" && _input.node().isTypeOf("reference");

              TextControl textCtrl = null;

              // The "data" attribute gets a multi-line area that accepts Return and Tab, sized by
              // LabelWidth rather than ControlHeight.
              if (_input.name() == "data")
              {
                textCtrl = new TextArea { Text = _input.asString(), Height = LabelWidth, AcceptsReturn = true, AcceptsTab = true, Wrap = false, SpellCheck = false };
              }
              else
              {
                textCtrl = new TextBox { Text = _input.asString(), Height = ControlHeight };
              }

              _ctrl = textCtrl;

              // Edits reach the attribute only when the box loses focus, so typing does not send a
              // change for each keystroke.
              textCtrl.LostFocus += (s, e) => { _input.setString(textCtrl.Text); ApplyChangeToModel(textCtrl.Text, commit: true); _onChange?.Invoke(this); };

              // In the three path branches, a chosen path goes straight into _input through set.
              // _onBrowse runs before _onChange, and no clear or link handler is wired.
              if (isPath0) // Is iesPath
              {
                _browse.UseFolderIcon = true;
                _browse.MouseDown += (s, e) => {
                  if (util.BrowseForIES(out string path))
                  {
                    _input.set(path);
                    _onBrowse?.Invoke(this);
                    _onChange?.Invoke(this);
                  }
                };
              }
              else if (isDir0) // Is grass dir
              {
                _browse.UseFolderIcon = true;
                _browse.MouseDown += (s, e) => {
                  if (util.BrowseForDir(out string path))
                  {
                    _input.set(path);
                    _onBrowse?.Invoke(this);
                    _onChange?.Invoke(this);
                  }
                };
              }
              else if (isRef0) // Is reference node path
              {
                _browse.UseFolderIcon = true;
                _browse.MouseDown += (s, e) => {
                  if (util.BrowseForReference(out string path))
                  {
                    _input.set(path);
                    _onBrowse?.Invoke(this);
                    _onChange?.Invoke(this);
                  }
                };
              }
              else
              {
                // All other strings get the default wiring with the material kind.
                _clear.MouseDown += (s, e) => { ClearContent(); };
                _browse.MouseDown += (s, e) => { BrowseContent(RenderContentKind.Material); };
                _link.MouseDown += (s, e) => { BrowseContent(RenderContentKind.Material, open: true); };
              }
            }



            break;


          default:
            break;
        }

        // False here means the type produced no control, for example Unknown.
        return _ctrl != null;
      }

      bool CreateSeparator()
      {
        if (_disposed)
          return false;

        // A thin header 6 units high serves as the visual divider between groups of rows.
        _ctrl = new Header(false, true, false) { Height = 6 };

        return true;
      }

      bool CreateEnum()
      {
        if (_disposed)
          return false;

        // The "ext" enum of an inputPath node is shown as one editable full path rather than as a
        // dropdown of extensions.
        bool isPath = _input.name() == "ext" && _input.node().isTypeOf(new bella.StringVector { "inputPath" });
        if (isPath)
        {
          // If the node's "file" value is blank, the box starts empty instead of showing the
          // node's composed path.
          string file = _input.node()["file"].asString();
          var pathText = new TextBox
          {
            Text = string.IsNullOrWhiteSpace(file) ? string.Empty : _input.node().asPath(),
            Height = ControlHeight
          };
          _ctrl = pathText;
          // Unlike plain text boxes, this writes on every text change, not on lost focus.
          pathText.TextChanged += (s, e) =>
          {
            _input.node().setPath(pathText.Text);
            ApplyChangeToModel(pathText.Text, commit: true);
            _onChange?.Invoke(this);
          };

          // The row label is renamed because the box now shows a whole path, not the extension.
          _label.Text = "Path";

          _browse.UseFolderIcon = true;
          _browse.MouseDown += (s, e) => {
            Rhino.UI.OpenFileDialog dlg = new Rhino.UI.OpenFileDialog();
            SetDialogFilter(_input, dlg);
            // Assigning pathText.Text below raises TextChanged, so a chosen file also passes
            // through ApplyChangeToModel and _onChange.
            if (dlg.ShowOpenDialog())
            {
              _input.node().setPath(dlg.FileName);
              pathText.Text = dlg.FileName;
            }
          };
        }
        else
        {
          // Items are added in enumItem order, so a dropdown index equals the enum item index. The
          // selection handler and matchingEnumIndex both rely on this.
          var combo = new DropDown { Height = ControlHeight };
          _ctrl = combo;

          for (uint i = 0; i < _input.enumItemCount(); ++i)
          {
            var item = _input.enumItem(i);
            switch (_input.type())
            {
              case bella.AttrType.Int:
                // Each entry's key is the item's value as text, so SelectedKey can select the
                // entry whose value equals the current attribute. If none matches, nothing is
                // selected.
                combo.Items.Add(item.label(), item.intValue().ToString());
                if (item.intValue() == _input.asInt())
                  combo.SelectedKey = item.intValue().ToString();
                break;
              case bella.AttrType.UInt:
                combo.Items.Add(item.label(), item.intValue().ToString());
                if (item.intValue() == (long)_input.asUInt())
                  combo.SelectedKey = item.intValue().ToString();
                break;
              case bella.AttrType.Real:
                combo.Items.Add(item.label(), item.realValue().ToString());
                if (item.realValue() == _input.asReal())
                  combo.SelectedKey = item.realValue().ToString();
                break;
              case bella.AttrType.String:
                combo.Items.Add(item.label(), item.strValue());
                if (item.strValue() == _input.asString())
                  combo.SelectedKey = item.strValue();
                break;
              default:
                break;
            }
          }

          combo.SelectedIndexChanged += (s, e) =>
          {
            // The selected position is mapped back to the enum item, following the order kept when
            // the items were added.
            var item = _input.enumItem((ulong)combo.SelectedIndex);
            switch (_input.type())
            {
              case bella.AttrType.Int:
                _input.setInt(item.intValue());
                ApplyChangeToModel((int)item.intValue(), commit: true);
                _onChange?.Invoke(this);
                break;
              case bella.AttrType.UInt:
                // UInt enums store the item's integer value converted to unsigned.
                _input.setUInt((ulong)item.intValue());
                ApplyChangeToModel((int)item.intValue(), commit: true);
                _onChange?.Invoke(this);
                break;
              case bella.AttrType.Real:
                _input.setReal(item.realValue());
                ApplyChangeToModel(item.realValue(), commit: true);
                _onChange?.Invoke(this);
                break;
              case bella.AttrType.String:
                _input.setString(item.strValue());
                ApplyChangeToModel(item.strValue(), commit: true);
                _onChange?.Invoke(this);
                break;
              default:
                break;
            }
          };

          _clear.MouseDown += (s, e) => { ClearContent(); };
          _browse.MouseDown += (s, e) => { BrowseContent(RenderContentKind.Material); };
          _link.MouseDown += (s, e) => { BrowseContent(RenderContentKind.Material, open: true); };
        }

        return true;
      }

      /// <summary>
      /// Rows whose input does not support output disabling are left unchanged. Otherwise the clear
      /// button and disable toggle are shown only while an output link exists, and the row shows
      /// either the link name or the normal control.
      /// </summary>
      public void UpdateOutputLink()
      {
        if (!Extensions.SupportsOutputDisable(_input))
          return;

        _clear.Visible = hasOutputLink();
        _disableOutput.Visible = hasOutputLink();
        _disableOutput.OutputDisabled = _input.outputDisabled();
        _link.Text = outputLinkName();

        if (!hasOutputLink())
        {
          ShowCtrl();
        }
        else
        {
          ShowLink();
        }
      }

      /// <summary>
      /// Returns true when the existing control matched the attribute type and was brought up to
      /// date. It returns false for separators, re-entry, link-only attributes, render-content
      /// strings and mismatched controls.
      /// </summary>
      public bool OnInputChanged()
      {
        if (_disposed)
          return false;

        // A separator is hit only when _input is null
        if (bella.bella.isNull(_input))
          return false;

        // Guards against re-entry while an update is already running.
        if (inputChanging)
          return false;

        // The scope sets the flag on entry and clears it on exit of the using block, including
        // through each early return inside it.
        using (new BoolScope(enter: () => inputChanging = true, exit: () => inputChanging = false))
        {
          switch (_input.type())
          {
            case bella.AttrType.Unknown:
              break;
            case bella.AttrType.Bool:
              if (_ctrl is CheckBox cb1)
              {
                // The control is assigned only when its value differs, so an unchanged value
                // leaves it alone.
                if (cb1.Checked != _input.asBool())
                  cb1.Checked = _input.asBool();
                return true;
              }
              break;
            case bella.AttrType.Int:
              if (_ctrl is NumericSlider ns1)
              {
                if (ns1.Value != _input.asInt())
                  ns1.Value = _input.asInt();
                return true;
              }
              else if (_ctrl is DropDown dd1)
              {
                // An Int attribute can also be an enum shown in a dropdown. A result of -1 means
                // no item matched, and the current selection is then left as it is.
                int index1 = matchingEnumIndex();
                if (index1 > -1 && dd1.SelectedIndex != index1)
                  dd1.SelectedIndex = index1;
                return true;
              }
              break;
            case bella.AttrType.UInt:
              if (_ctrl is NumericSlider ns2)
              {
                if (ns2.Value != _input.asUInt())
                  ns2.Value = _input.asUInt();
                return true;
              }
              else if (_ctrl is DropDown dd2)
              {
                int index2 = matchingEnumIndex();
                if (index2 > -1 && dd2.SelectedIndex != index2)
                  dd2.SelectedIndex = index2;
                return true;
              }
              break;
            case bella.AttrType.Real:
              if (_ctrl is NumericSlider ns3)
              {
                if (ns3.Value != _input.asReal())
                  ns3.Value = _input.asReal();
                return true;
              }
              else if (_ctrl is DropDown dd3)
              {
                int index3 = matchingEnumIndex();
                if (index3 > -1 && dd3.SelectedIndex != index3)
                  dd3.SelectedIndex = index3;
                return true;
              }
              break;
            case bella.AttrType.Vec2:
            case bella.AttrType.Vec3:
            case bella.AttrType.Vec4:
            case bella.AttrType.Pos2:
            case bella.AttrType.Pos3:
            case bella.AttrType.Quat:
              {
                // These names got a link instead of a TupleUI in CreateCtrl, so there is no tuple
                // control to update.
                if (_input.name() == "uvCoord" || _input.name() == "normal" || _input.name() == "map")
                {
                  return false;
                }

                if (_ctrl is TupleUI tctrl)
                {
                  switch (_input.type())
                  {
                    case bella.AttrType.Vec2:
                      if (tctrl.Vec2 != _input.asVec2())
                        tctrl.Vec2 = Input.asVec2();
                      return true;
                    case bella.AttrType.Pos2:
                      if (tctrl.Pos2 != _input.asPos2())
                        tctrl.Pos2 = Input.asPos2();
                      return true;
                    case bella.AttrType.Vec3:
                      if (tctrl.Vec3 != _input.asVec3())
                        tctrl.Vec3 = Input.asVec3();
                      return true;
                    case bella.AttrType.Pos3:
                      if (tctrl.Pos3 != _input.asPos3())
                        tctrl.Pos3 = Input.asPos3();
                      return true;
                    case bella.AttrType.Vec4:
                      if (tctrl.Vec4 != _input.asVec4())
                        tctrl.Vec4 = Input.asVec4();
                      return true;
                    case bella.AttrType.Quat:
                      if (tctrl.Quat != _input.asQuat())
                        tctrl.Quat = Input.asQuat();
                      return true;
                    default:
                      break;
                  };
                }
              }
              break;
            case bella.AttrType.Rgba:
              if (_ctrl is ColorSlider cs)
              {
                // Converted to sRGB before comparing, matching how CreateCtrl filled the slider.
                var rgba = _input.asRgba().LinearToSrgb();
                if (cs.Value != rgba)
                  cs.Value = rgba;
                return true;
              }
              break;
            case bella.AttrType.Mat3:
            case bella.AttrType.Mat4:
              if (_ctrl is MatUI mat)
              {
                switch (_input.type())
                {
                  case bella.AttrType.Mat3:
                    if (mat.Mat3 != _input.asMat3())
                      mat.Mat3 = _input.asMat3();
                    return true;
                  case bella.AttrType.Mat4:
                    if (mat.Mat4 != _input.asMat4())
                      mat.Mat4 = _input.asMat4();
                    return true;
                  default:
                    break;
                };
              }
              break;

            case bella.AttrType.Node:

              // Node rows are always re-linked to the current node and report success.
              LinkTo(_input.asNode());

              return true;
            case bella.AttrType.String:

              // Render-content link strings have no text control to update.
              if (_isRcLink)
              {
                return false;
              }
              else if (_ctrl is TextControl tc)
              {
                // For input path components only the "ext" row shows text, namely the node's full
                // path. Other components return true without touching their control.
                if (Extensions.IsInputPathComponent(_input))
                {
                  if (_input.name() == "ext")
                  {
                    string path = _input.node().asPath();
                    if (tc.Text != path)
                      tc.Text = path;
                  }
                }
                else
                {
                  string str = _input.asString();
                  if (tc.Text != str)
                    tc.Text = str;
                }
                return true;
              }
              else if (_ctrl is DropDown combo)
              {
                string str = _input.asString();
                // The matching enum item's position is taken as the dropdown index. A value below
                // zero means no item matched, and the current selection is then left as it is.
                int index = matchingEnumIndex();
                if (index > -1)
                  if (combo.SelectedIndex != index)
                    combo.SelectedIndex = index;
                return true;
              }
              break;
            default:
              break;
          }

          return false;
        }
      }

      /// <summary>
      /// Finds, by linear search, the position of the first enum item whose value equals the
      /// attribute's current value. Example: items with integer values 0, 4, 8 and asInt() == 8
      /// return 2. It returns -1 when nothing matches or the type is not Int, UInt, Real or String.
      /// </summary>
      int matchingEnumIndex()
      {
        for (uint i = 0; i < _input.enumItemCount(); ++i)
        {
          var item = _input.enumItem(i);
          switch (_input.type())
          {
            case bella.AttrType.Int:
              if (item.intValue() == _input.asInt()) return (int)i;
              break;
            case bella.AttrType.UInt:
              // The unsigned value is compared as a long against the item's integer value.
              if (item.intValue() == (long)_input.asUInt()) return (int)i;
              break;
            case bella.AttrType.Real:
              // Real items match only on exact equality.
              if (item.realValue() == _input.asReal()) return (int)i;
              break;
            case bella.AttrType.String:
              if (item.strValue() == _input.asString()) return (int)i;
              break;
            default:
              break;
          }
        }
        return -1;
      }

      /// <summary>
      /// True only for node attributes whose node converts to true.
      /// </summary>
      bool hasPeer() => _input.isNode() && (bool)_input.asNode();
      /// <summary>
      /// Falls back to the placeholder text when there is no peer to name.
      /// </summary>
      string peerName() => hasPeer() ? _input.asNode().displayName() : "select output";

      /// <summary>
      /// Counts a disabled output as still present, so its name stays visible.
      /// </summary>
      bool hasOutput() => _input.connected() || _input.outputDisabled();
      /// <summary>
      /// Builds the text as "node display name : output label". It uses the disabled output when
      /// the output is disabled, else the connected one, else the placeholder.
      /// </summary>
      string outputName() => hasOutput() ? _input.outputDisabled() ? _input.disabledOutput().node().displayName() + " : " + _input.disabledOutput().label() :
                         _input.output().node().displayName() + " : " + _input.output().label() : "select output";

      /// <summary>
      /// Same test as hasOutput. UpdateOutputLink uses this one to decide whether to show the link.
      /// </summary>
      bool hasOutputLink() => _input.connected() || _input.outputDisabled();
      string outputLinkName() => hasOutputLink() ? _input.outputDisabled() ? _input.disabledOutput().node().displayName() + " : " + _input.disabledOutput().label() :
                         _input.output().node().displayName() + " : " + _input.output().label() : "select output";

      #endregion
    }
  }
}
