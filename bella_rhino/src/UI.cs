/*
 * Moves attribute values between panel controls and two kinds of storage: the fields and child
 * slots of Rhino render contents, and Rhino archivable dictionaries. For render contents,
 * OnApplyChangeToModel writes a control's value into the selected contents through SetField and
 * CallWithUndo, which wrap each write in an optional undo record, and the node form of
 * OnDataChanged walks a node's inputs. For dictionaries, GetValue and OnDataChanged read a stored
 * value, or the input's default, and convert it to the bella type a control shows. The dictionary
 * form of OnApplyChangeToModel converts a control value back into a type the dictionary can store.
 * UpgradeViewportData copies text-valued viewport settings into a view's user dictionary, parsing
 * each one by its registered camera attribute type.
 */
using System;
using System.Collections.Generic;
using Eto.Forms;
using bella;

namespace bella_rhino
{
    // handle events fired from UserControl GUI widgets
    internal static partial class UI
    {
        /// <summary>
        /// Refreshes every input of a node for the given selection by calling the per-input
        /// overload once for each input index, in order from 0, with the same selection and ui.
        /// </summary>
        internal static void OnDataChanged(List<Rhino.Render.RenderContent> selection, Node node, IContentUI ui)
        {
            // With nothing selected there is nothing to show, so the node's inputs are not visited
            // at all.
            if (selection == null || selection.Count == 0)
                return;

            // The index is unsigned to match inputCount(); a node with no inputs makes no calls.
            for (uint ii = 0; ii < node.inputCount(); ii++)
                OnDataChanged(selection, node.input(ii), ui);
        }

        /// <summary>
        /// Runs func, which does the actual change, and when doUndo is true brackets it with an
        /// undo record titled from the content name and the title-cased key, plus a begin and end
        /// UI change on rc. When doUndo is false, func still runs, but with no undo record and no
        /// UI-change bracketing.
        /// </summary>
        public static void CallWithUndo(Rhino.Render.RenderContent rc, string key, bool doUndo, Action func)
        {
            using (util.OptionalUndoHelper undoHelper = new util.OptionalUndoHelper())
            {
                // The undo record is opened before the UI change so that the change made by func
                // falls inside it.
                if (doUndo)
                {
                    undoHelper.BeginUndo("Set " + rc.Name + " : " + key.ToTitleCase());
                    undoHelper.BeginUIChange(rc);
                }
                // func runs exactly once whatever doUndo is, so callers can rely on the write
                // happening even when no undo is wanted.
                func(); // change settings
                // Only a change begun above is ended here, keeping BeginUIChange and EndUIChange
                // paired.
                if (doUndo)
                {
                    undoHelper.EndUIChange(rc);
                }
            }
        }

        /// <summary>
        /// Writes a value-type field through func, but only when rc already has a field under key
        /// that reads back as T. It returns true after running func through CallWithUndo, and
        /// returns false without running func when the field is missing or holds another type. The
        /// constraint lets bool, int, double and the 2D and 3D vector and point types share this
        /// one body.
        /// </summary>
        private static bool SetField<T>(Rhino.Render.RenderContent rc, string key, T value, bool doUndo, Action func) where T : struct, IComparable<T>
        {
            T val;
            // The read value is discarded: TryGetValue serves only as a test that the field exists
            // with a matching type.
            if (rc.Fields.TryGetValue(key, out val))
            {
                CallWithUndo(rc, key, doUndo, func);
                return true;
            }
            return false;
        }

        /// <summary>
        /// String variant of the field write: func runs, with undo when doUndo is true, only if key
        /// already names a string field.
        /// </summary>
        private static bool SetField(Rhino.Render.RenderContent rc, string key, string value, bool doUndo, Action func)
        {
            string val;
            if (rc.Fields.TryGetValue(key, out val))
            {
                CallWithUndo(rc, key, doUndo, func);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Point4d variant, used for both four-component vectors and quaternions, which are stored
        /// the same way.
        /// </summary>
        private static bool SetField(Rhino.Render.RenderContent rc, string key, Rhino.Geometry.Point4d value, bool doUndo, Action func)
        {
            Rhino.Geometry.Point4d val;
            if (rc.Fields.TryGetValue(key, out val))
            {
                CallWithUndo(rc, key, doUndo, func);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Colour variant: the field must already hold a Color4f for func to run.
        /// </summary>
        private static bool SetField(Rhino.Render.RenderContent rc, string key, Rhino.Display.Color4f value, bool doUndo, Action func)
        {
            Rhino.Display.Color4f val;
            if (rc.Fields.TryGetValue(key, out val))
            {
                CallWithUndo(rc, key, doUndo, func);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Matrix variant: 3x3 and 4x4 matrices are both stored as a Rhino Transform field.
        /// </summary>
        private static bool SetField(Rhino.Render.RenderContent rc, string key, Rhino.Geometry.Transform value, bool doUndo, Action func)
        {
            Rhino.Geometry.Transform val;
            if (rc.Fields.TryGetValue(key, out val))
            {
                CallWithUndo(rc, key, doUndo, func);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Applies one control value to every selected render content and returns true if any field
        /// or child changed. A RenderContent value is set as a child, a null value deletes an
        /// existing child, and any other value is cast by the input's type and written through
        /// SetField. commit decides whether plain field writes get an undo record. An empty or null
        /// selection returns false at once.
        /// </summary>
        public static bool OnApplyChangeToModel(List<Rhino.Render.RenderContent> selection, Input input, object value, bool commit)
        {
            if (selection == null || selection.Count == 0)
                return false;

            bool changed = false;
            // The same field key is used for every content in the selection, so all of them must
            // declare the field under the same name.
            string key = input.ContentKey();
            foreach (Rhino.Render.RenderContent rc in selection)
            {
                // Node inputs are stored as child slots, not fields, so only non-node inputs need
                // the field to exist; a content without it is logged and skipped while the others
                // are still updated.
                if (!input.isNode() && !rc.Fields.ContainsField(key))
                {
                    // user probably imported a 3dm file created with a different (older/newer?) version
                    bella.bella.logError("RenderContent Field not found: {0}", key);
                    continue;
                }

                // A content value means a link was chosen: it replaces the child slot, always with
                // undo, and the field switch below is not reached for this content.
                Rhino.Render.RenderContent child = value as Rhino.Render.RenderContent;
                if (child != null)
                {
                    CallWithUndo(rc, key, true, () => rc.SetChild(child, key));
                    continue;
                }

                // A null value clears a linked child if there is one; only a successful delete
                // marks the result as changed.
                if (value == null && rc.FindChild(key) != null)
                    if (rc.DeleteChild(key, Rhino.Render.RenderContent.ChangeContexts.UI))
                        changed = true;

                // After a possible child delete, a null value has nothing left to write as a
                // field.
                if (value == null) continue;
                switch (input.type())
                {
                    case AttrType.Unknown:
                        break;
                    case AttrType.Bool:
                        // Each case casts value to the type the field stores, so a value of any
                        // other runtime type throws InvalidCastException here.
                        changed |= SetField(rc, key, (bool)value, commit, () => rc.Fields.SetValue(key, (bool)value));
                        break;
                    case AttrType.Int:
                        changed |= SetField(rc, key, (int)value, commit, () => rc.Fields.SetValue(key, (int)value));
                        break;
                    case AttrType.UInt:
                        // Unsigned inputs are kept in int fields; Convert.ToInt32 throws
                        // OverflowException for a value above int.MaxValue, for example a uint of
                        // 3000000000.
                        changed |= SetField(rc, key, Convert.ToInt32(value), commit, () => rc.Fields.SetValue(key, Convert.ToInt32(value)));
                        break;
                    case AttrType.Real:
                        changed |= SetField(rc, key, (double)value, commit, () => rc.Fields.SetValue(key, (double)value));
                        break;
                    case AttrType.Vec2:
                        // The explicit type argument picks the generic SetField, since Vector2d
                        // has no overload of its own.
                        changed |= SetField<Rhino.Geometry.Vector2d>(rc, key, (Rhino.Geometry.Vector2d)value, commit, () => rc.Fields.SetValue(key, (Rhino.Geometry.Vector2d)value));
                        break;
                    case AttrType.Pos2:
                        changed |= SetField(rc, key, (Rhino.Geometry.Point2d)value, commit, () => rc.Fields.SetValue(key, (Rhino.Geometry.Point2d)value));
                        break;
                    case AttrType.Vec3:
                        changed |= SetField<Rhino.Geometry.Vector3d>(rc, key, (Rhino.Geometry.Vector3d)value, commit, () => rc.Fields.SetValue(key, (Rhino.Geometry.Vector3d)value));
                        break;
                    case AttrType.Pos3:
                        changed |= SetField<Rhino.Geometry.Point3d>(rc, key, (Rhino.Geometry.Point3d)value, commit, () => rc.Fields.SetValue(key, (Rhino.Geometry.Point3d)value));
                        break;
                    case AttrType.Vec4:
                    // Quaternions share the four-component storage of Vec4, so both go through the
                    // Point4d overload.
                    case AttrType.Quat:
                        changed |= SetField(rc, key, (Rhino.Geometry.Point4d)value, commit, () => rc.Fields.SetValue(key, (Rhino.Geometry.Point4d)value));
                        break;
                    case AttrType.Rgba:
                        // The colour is unboxed once into a local so the lambda captures a Color4f
                        // rather than re-casting the boxed value.
                        Rhino.Display.Color4f v = (Rhino.Display.Color4f)value;
                        changed |= SetField(rc, key, v, commit,
                            () => rc.Fields.SetValue(key, v));
                        break;
                    case AttrType.Mat3:
                        // The incoming bella matrix is converted to a Transform once, outside the
                        // lambda, and the same Transform is used for the check and the write.
                        Rhino.Geometry.Transform m2 = ((Mat3)value).ToTransform();
                        changed |= SetField(rc, key, m2, commit, () => rc.Fields.SetValue(key, m2));
                        break;
                    case AttrType.Mat4:
                        Rhino.Geometry.Transform m3 = ((Mat4)value).ToTransform();
                        changed |= SetField(rc, key, m3, commit, () => rc.Fields.SetValue(key, m3));
                        break;
                    case AttrType.String:
                        string str = (string)value;
                        // File-path nodes keep their path split across dir, file and ext fields,
                        // so they need handling apart from ordinary strings.
                        if (input.node().isTypeOf(new StringVector { "inputPath" }))
                        {
                            // The ext input carries the whole path: it is split here and up to
                            // three fields are updated from it in one undo step.
                            if (input.name() == "ext")
                            {
                                string dir = bella.fs.Path.dir(str, false), file = bella.fs.Path.file(str, false, false), ext = bella.fs.Path.ext(str, true);
                                // An extension that comes back as a lone "." is stored as empty,
                                // so a path ending in a dot does not leave a stray dot field.
                                if (ext == ".") ext = "";
                                // With neither a folder nor a file name there is no real path, so
                                // the extension is cleared too and all three parts end up empty.
                                if (string.IsNullOrEmpty(dir) && string.IsNullOrEmpty(file))
                                    ext = "";

                                string dirKey = Types.ContentKey("dir"), fileKey = Types.ContentKey("file"), extKey = Types.ContentKey("ext");
                                // Each flag is true only when the field exists and differs from
                                // the new part, so unchanged parts are never rewritten.
                                bool set0 = rc.Fields.TryGetValue(dirKey, out string val0) && dir != val0;
                                bool set1 = rc.Fields.TryGetValue(fileKey, out string val1) && file != val1;
                                bool set2 = rc.Fields.TryGetValue(extKey, out string val2) && ext != val2;
                                changed |= set0 || set1 || set2;
                                // Undo is used when any part differed, here or for an earlier
                                // content in the selection, because changed accumulates across the
                                // loop; the lambda still runs when nothing differed.
                                CallWithUndo(rc, key, changed,
                                    () =>
                                    {
                                        if (set0)
                                            rc.Fields.SetValue(dirKey, dir);
                                        if (set1)
                                            rc.Fields.SetValue(fileKey, file);
                                        if (set2)
                                            rc.Fields.SetValue(extKey, ext);
                                        // For a pbr path node on a Bella material, the full path
                                        // is also handed to the material, whether or not any of
                                        // the three fields changed.
                                        if (input.node().isTypeOf("pbr") && rc is BellaMaterial mat)
                                            mat.SetPbrPath(str);
                                    }
                                );
                            }
                            else if (input.name() == "dir" || input.name() == "file")
                            {
                                // ignore
                            }
                            else
                            {
                                // Other inputs of a path node are plain strings and follow the
                                // usual field write.
                                changed |= SetField(rc, key, str, commit, () => rc.Fields.SetValue(key, str));
                            }
                        }
                        else
                        {
                            // Strings on any other node type are written directly, with undo
                            // decided by commit.
                            changed |= SetField(rc, key, str, commit, () => rc.Fields.SetValue(key, str));
                        }
                        break;
                    case AttrType.Object:
                        break;
                    case AttrType.Array:
                        break;
                }
            }
            return changed;
        }

        // convert arch dict value into proper type because the dict stores basic types (doesn't know Win.Color4f Mat3 etc)
        public static object GetValue(Rhino.Collections.ArchivableDictionary dict, string key, AttrType type)
        {
            // Returns null for a null dictionary, a missing key, an unsupported type, or a stored
            // value the typed getter cannot read. Geometric entries are read as the Rhino type
            // they are stored as and then converted, so a stored object of another type throws
            // InvalidCastException. Colours are stored as System.Drawing colours and come back as
            // Eto colours.
            if (dict == null) return null;
            if (!dict.ContainsKey(key)) return null;
            switch (type)
            {
                case AttrType.Unknown:
                    return null;
                case AttrType.Bool:
                    if (dict.TryGetBool(key, out bool b)) return b;
                    break;
                case AttrType.Int:
                    if (dict.TryGetInteger(key, out int i)) return i;
                    break;
                case AttrType.UInt:
                    if (dict.TryGetInteger(key, out int e)) return e;
                    break;
                case AttrType.Real:
                    if (dict.TryGetDouble(key, out double d)) return d;
                    break;
                case AttrType.Vec2:
                    if (dict.TryGetValue(key, out object v2)) return ((Rhino.Geometry.Vector2d)v2).ToVec2();
                    break;
                case AttrType.Pos2:
                    if (dict.TryGetValue(key, out object p2)) return ((Rhino.Geometry.Point2d)p2).ToPos2();
                    break;
                case AttrType.Vec3:
                    if (dict.TryGetValue(key, out object v3)) return ((Rhino.Geometry.Vector3d)v3).ToVec3();
                    break;
                case AttrType.Pos3:
                    if (dict.TryGetValue(key, out object p3)) return ((Rhino.Geometry.Point3d)p3).ToPos3();
                    break;
                case AttrType.Vec4:
                    if (dict.TryGetValue(key, out object v4)) return ((Rhino.Geometry.Point4d)v4).ToVec4();
                    break;
                case AttrType.Quat:
                    if (dict.TryGetValue(key, out object q4)) return ((Rhino.Geometry.Point4d)q4).ToQuat();
                    break;
                case AttrType.Rgba:
                    if (dict.TryGetValue(key, out object rgba)) return ((System.Drawing.Color)rgba).ToEto();
                    break;
                case AttrType.Mat3:
                    if (dict.TryGetValue(key, out object m3)) return ((Rhino.Geometry.Transform)m3).ToMat3();
                    break;
                case AttrType.Mat4:
                    if (dict.TryGetValue(key, out object m4)) return ((Rhino.Geometry.Transform)m4).ToMat4();
                    break;
                case AttrType.String:
                    if (dict.TryGetString(key, out string s)) return s;
                    break;
                case AttrType.Object:
                    return null;
                case AttrType.Array:
                    return null;
            }
            return null;
        }

        /// <summary>
        /// Looks up the input's value under its user-string key, converted according to the input's
        /// attribute type.
        /// </summary>
        internal static object GetValue(Rhino.Collections.ArchivableDictionary dict, Input input)
        {
            if (dict == null) return null;
            return GetValue(dict, Types.UserStringKey(input), input.type());
        }

        /// <summary>
        /// Control-based form: a null dictionary or ui gives null before the input is read.
        /// </summary>
        internal static object GetValue(Rhino.Collections.ArchivableDictionary dict, AttrUI ui)
        {
            if (dict == null || ui == null) return null;
            return GetValue(dict, ui.Input);
        }

        // convert value to proper type and set UI control appropriately
        internal static void OnDataChanged(Rhino.Collections.ArchivableDictionary dict, AttrUI ui)
        {
            // Pushes the stored value for one control into that control, falling back to the
            // input's default when the key is absent. Each case first checks that the control has
            // the kind expected for the attribute type, logging an error and leaving it alone if
            // not. A control is only assigned when its current value differs from the new one.
            if (dict == null) return;
            var input = ui.Input;
            var ctrl = ui.Ctrl;
            // Dictionary entries are keyed by the input's user-string key, the same key used by
            // GetValue and the dictionary form of OnApplyChangeToModel.
            string key = Types.UserStringKey(input);
            switch (input.type())
            {
                case AttrType.Unknown:
                    break;
                case AttrType.Bool:
                    if (ctrl is CheckBox chk)
                    {
                        if (!dict.TryGetBool(key, out bool boolVal))
                            boolVal = input.defaultVal(false);
                        if (chk.Checked != boolVal)
                            chk.Checked = boolVal;
                    }
                    else bella.bella.logError("expected {0} to be a CheckBox.", key);
                    break;
                case AttrType.Int:
                case AttrType.UInt:
                    // Enumerated integers are shown in a drop-down, whose index comes from the
                    // matching enum item rather than from the stored number itself.
                    if (input.isEnum())
                    {
                        if (ctrl is DropDown dd)
                        {
                            if (!dict.TryGetInteger(key, out int intVal))
                                intVal = (int)input.defaultVal(0L);
                            // The stored or default number is widened to long to find its enum
                            // item, and that item's index becomes the drop-down selection.
                            int itemIndex = (int)input.findEnumItem((long)intVal).index();
                            if (dd.SelectedIndex != itemIndex)
                                dd.SelectedIndex = itemIndex;
                        }
                        else bella.bella.logError("expected {0} to be a DropDown.", key);
                    }
                    else
                    {
                        if (ctrl is NumericSlider slider)
                        {
                            // Non-enum integers go to a numeric slider; the default is read as a
                            // long and narrowed to int.
                            if (!dict.TryGetInteger(key, out int intVal))
                                intVal = (int)input.defaultVal(0L);
                            if (slider.Value != intVal)
                                slider.Value = intVal;
                        }
                        else bella.bella.logError("expected {0} to be a NumericSlider.", key);
                    }
                    break;
                case AttrType.Real:
                    if (input.isEnum())
                    {
                        if (ctrl is DropDown dd)
                        {
                            // Enumerated reals are matched to an enum item by their double value,
                            // and that item's index is selected.
                            if (!dict.TryGetDouble(key, out double val))
                                val = input.defaultVal(0d);
                            int itemIndex = (int)input.findEnumItem(val).index();
                            if (dd.SelectedIndex != itemIndex)
                                dd.SelectedIndex = itemIndex;
                        }
                        else bella.bella.logError("expected {0} to be a DropDown.", key);
                    }
                    else
                    {
                        if (ctrl is NumericSlider slider)
                        {
                            if (!dict.TryGetDouble(key, out double dbl))
                                dbl = input.defaultVal(0d);
                            if (slider.Value != dbl)
                                slider.Value = dbl;
                        }
                        else bella.bella.logError("expected {0} to be a NumericSlider.", key);
                    }
                    break;
                case AttrType.Vec2:
                case AttrType.Vec3:
                case AttrType.Vec4:
                case AttrType.Pos2:
                case AttrType.Pos3:
                case AttrType.Quat:
                    // All vector, point and quaternion types share a TupleUI; the inner switch
                    // picks which of its typed properties to compare and set.
                    if (!(ctrl is TupleUI tup))
                    {
                        bella.bella.logError("expected {0} to be a TupleUI.", key);
                        break;
                    }
                    switch (input.type())
                    {
                        case AttrType.Vec2:
                            // A missing entry falls back to the input default converted to the
                            // Rhino type, so stored and default values go through the same cast
                            // and conversion below.
                            if (!dict.TryGetValue(key, out object vec2))
                                vec2 = input.defaultVal(bella.Vec2.Zero).ToVector2d();
                            bella.Vec2 v2 = ((Rhino.Geometry.Vector2d)vec2).ToVec2();
                            if (tup.Vec2 != v2)
                                tup.Vec2 = v2;
                            break;
                        case AttrType.Pos2:
                            if (!dict.TryGetValue(key, out object pos2))
                                pos2 = input.defaultVal(bella.Pos2.Zero).ToPoint2d();
                            bella.Pos2 p2 = ((Rhino.Geometry.Point2d)pos2).ToPos2();
                            if (tup.Pos2 != p2)
                                tup.Pos2 = p2;
                            break;
                        case AttrType.Vec3:
                            if (!dict.TryGetValue(key, out object vec3))
                                vec3 = input.defaultVal(bella.Vec3.Zero).ToVector3d();
                            bella.Vec3 v3 = ((Rhino.Geometry.Vector3d)vec3).ToVec3();
                            if (tup.Vec3 != v3)
                                tup.Vec3 = v3;
                            break;
                        case AttrType.Pos3:
                            if (!dict.TryGetValue(key, out object pos3))
                                pos3 = input.defaultVal(bella.Pos3.Zero).ToPoint3d();
                            bella.Pos3 p3 = ((Rhino.Geometry.Point3d)pos3).ToPos3();
                            if (tup.Pos3 != p3)
                                tup.Pos3 = p3;
                            break;
                        case AttrType.Vec4:
                            if (!dict.TryGetValue(key, out object vec4))
                                vec4 = input.defaultVal(bella.Vec4.Zero).ToPoint4d();
                            bella.Vec4 v4 = ((Rhino.Geometry.Point4d)vec4).ToVec4();
                            if (tup.Vec4 != v4)
                                tup.Vec4 = v4;
                            break;
                        case AttrType.Quat:
                            if (!dict.TryGetValue(key, out object quat))
                                quat = input.defaultVal(bella.Quat.Zero).ToPoint4d();
                            bella.Quat q = ((Rhino.Geometry.Point4d)quat).ToQuat();
                            if (tup.Quat != q)
                                tup.Quat = q;
                            break;
                    }
                    break;
                case AttrType.Rgba:
                    if (ctrl is ColorSlider csl)
                    {
                        // The default is turned into a Color4f, while a stored entry is a
                        // System.Drawing colour, so both forms must be handled when converting to
                        // Rgba.
                        if (!dict.TryGetValue(key, out object rgba))
                            rgba = input.defaultVal(Rgba.Black).ToColor4f();
                        // A stored colour is a System.Drawing colour (see the writer below).
                        Rgba v = rgba is System.Drawing.Color sc ? sc.ToRgba() : ((Rhino.Display.Color4f)rgba).ToRgba();
                        if (csl.Value != v)
                            csl.Value = v;
                    }
                    else bella.bella.logError("expected {0} to be a ColorSlider.", key);
                    break;
                case AttrType.Mat3:
                    if (ctrl is MatUI m3)
                    {
                        if (!dict.TryGetValue(key, out object mat3))
                            mat3 = input.defaultVal(Mat3.Identity).ToTransform();
                        bella.Mat3 v = ((Rhino.Geometry.Transform)mat3).ToMat3();
                        if (m3.Mat3 != v)
                            m3.Mat3 = v;
                    }
                    else bella.bella.logError("expected {0} to be a MatUI.", key);
                    break;
                case AttrType.Mat4:
                    if (ctrl is MatUI m4)
                    {
                        if (!dict.TryGetValue(key, out object mat4))
                            mat4 = input.defaultVal(Mat4.Identity).ToTransform();
                        bella.Mat4 v = ((Rhino.Geometry.Transform)mat4).ToMat4();
                        if (m4.Mat4 != v)
                            m4.Mat4 = v;
                    }
                    else bella.bella.logError("expected {0} to be a MatUI.", key);
                    break;
                case AttrType.String:
                    // Enumerated strings select the drop-down item whose name matches the stored
                    // text; the default is the input's default text, or empty.
                    if (input.isEnum())
                    {
                        if (ctrl is DropDown dd)
                        {
                            // With no stored entry and no default, the empty string is looked up
                            // as the item name.
                            if (!dict.TryGetString(key, out string itemName))
                                itemName = input.defaultVal("");
                            int itemIndex = (int)input.findEnumItem(itemName).index();
                            if (dd.SelectedIndex != itemIndex)
                                dd.SelectedIndex = itemIndex;
                        }
                        else bella.bella.logError("expected {0} to be a TextBox or DropDown.", key);
                    }
                    else
                    {
                        // A link control shows what the stored text refers to: first a render
                        // content, then a scene node, otherwise an empty "select node" state.
                        if (ctrl is LinkUI link)
                        {
                            if (!dict.TryGetString(key, out string str))
                                str = input.defaultVal("");
                            // The stored text is tried as a render content reference first; if one
                            // is found, its name is shown and its id is kept in the link's Tag.
                            Rhino.Render.RenderContent rc = AttrUI.FindRenderContent(str);
                            if (rc != null)
                            {
                                link.Text = rc.Name;
                                link.Tag = rc.Id.ToString();
                                ui.Clear.Visible = true;
                                ui.ShowLink();
                            }
                            else
                            {
                                // Otherwise the text is looked up as a node in the current scene;
                                // a found node shows its display name and keeps its id in the Tag.
                                var scene = PlugIn.GetScene(null);
                                var node = scene.findNode(str);
                                if (node)
                                {
                                    link.Text = node.displayName();
                                    link.Tag = node.id();
                                    ui.Clear.Visible = true;
                                    ui.ShowLink();
                                }
                                else
                                {
                                    // Nothing matched, so the link is reset, the clear button is
                                    // hidden and the editing control is shown in place of the
                                    // link.
                                    link.Text = "select node";
                                    link.Tag = null;
                                    ui.Clear.Visible = false;
                                    ui.ShowCtrl();
                                }
                            }
                        }
                        else if (ctrl is TextControl tb)
                        {
                            // Plain text controls just mirror the stored or default string.
                            if (!dict.TryGetString(key, out string str))
                                str = input.defaultVal("");
                            if (tb.Text != str)
                                tb.Text = str;
                        }
                        else
                        {
                            bella.bella.logError("expected {0} to be a LinkUI or TextControl.", key);
                        }
                    }
                    break;
                case AttrType.Object:
                    break;
                case AttrType.Array:
                    break;
            }
        }

        // convert ui control info into proper type for arch dict
        public static bool OnApplyChangeToModel(Rhino.Collections.ArchivableDictionary dict, string key, AttrType type, object value)
        {
            // Converts a control value into a type the dictionary stores and writes it under key,
            // returning what Set or Remove reports. Types that are not handled, and values of
            // unexpected runtime types in the Bool and integer cases, leave the dictionary
            // untouched and return false.
            if (dict == null)
                return false;

            bool changed = false;
            switch (type)
            {
                case AttrType.Unknown:
                    break;
                case AttrType.Bool:
                    // Booleans accept any integer form, treating nonzero as true, so for example
                    // an int 2 is stored as true and 0 as false.
                    if (value is bool)
                        changed = dict.Set(key, (bool)value);
                    else if (value is int)
                        changed = dict.Set(key, (int)value != 0);
                    else if (value is uint)
                        changed = dict.Set(key, (uint)value != 0);
                    else if (value is long)
                        changed = dict.Set(key, (long)value != 0);
                    else if (value is ulong)
                        changed = dict.Set(key, (ulong)value != 0);
                    break;
                case AttrType.Int:
                case AttrType.UInt:
                    // Each integer width is stored in its own form, except ulong, which is
                    // narrowed to Int64 and throws OverflowException above long.MaxValue.
                    if (value is int)
                        changed = dict.Set(key, Convert.ToInt32(value));
                    else if (value is long)
                        changed = dict.Set(key, Convert.ToInt64(value));
                    else if (value is uint)
                        changed = dict.Set(key, Convert.ToUInt32(value));
                    else if (value is ulong)
                        changed = dict.Set(key, Convert.ToInt64(value));
                    break;
                case AttrType.Real:
                    changed = dict.Set(key, Convert.ToDouble(value));
                    break;
                case AttrType.Vec2:
                    changed = dict.Set(key, (Rhino.Geometry.Vector2d)value);
                    break;
                case AttrType.Pos2:
                    changed = dict.Set(key, (Rhino.Geometry.Point2d)value);
                    break;
                case AttrType.Vec3:
                    changed = dict.Set(key, (Rhino.Geometry.Vector3d)value);
                    break;
                case AttrType.Pos3:
                    changed = dict.Set(key, (Rhino.Geometry.Point3d)value);
                    break;
                case AttrType.Vec4:
                case AttrType.Quat:
                    // Vec4 and Quat are both stored as Point4d, matching how GetValue reads them
                    // back.
                    changed = dict.Set(key, (Rhino.Geometry.Point4d)value);
                    break;
                case AttrType.Rgba:
                    // Colours are stored as System.Drawing colours, the form GetValue and
                    // OnDataChanged expect on reading.
                    changed = dict.Set(key, ((Rhino.Display.Color4f)value).ToSys());
                    break;
                // Matrices are not written to the dictionary, so this returns false for Mat3 and
                // Mat4.
                case AttrType.Mat3:
                    break;
                case AttrType.Mat4:
                    break;
                case AttrType.Node: // the id of the content linked to it, read back as text
                case AttrType.String:
                    // A null, empty or whitespace-only string, or a value that is not a string at
                    // all, removes the entry instead of storing blank text.
                    if (string.IsNullOrWhiteSpace(value as string))
                        changed = dict.Remove(key);
                    else
                        changed = dict.Set(key, value as string);
                    break;
                case AttrType.Object:
                    break;
                case AttrType.Array:
                    break;
            }
            return changed;
        }

        // convert ui control info into proper type for arch dict
        public static bool OnApplyChangeToModel(Rhino.Collections.ArchivableDictionary dict, Input input, object value)
        {
            // Input-based form: derives the key and type from the input and delegates to the
            // overload above.
            if (dict == null)
                return false;

            // The same user-string key as the readers, so a value written here is found by
            // GetValue and OnDataChanged.
            string key = Types.UserStringKey(input);
            return OnApplyChangeToModel(dict, key, input.type(), value);
        }

        // UpgradeViewportData
        public static int UpgradeViewportData(Dictionary<string, object> vpData, Rhino.DocObjects.ViewInfo to, bool updateIPR)
        {
            // Counts the entries for which a write was attempted on the view's user dictionary;
            // the count is returned even if an exception stops the loop partway.
            int changed = 0;
            try
            {
                // All writes happen inside this scope, which is disposed before the count is
                // returned.
                using (new DocModifiedScope())
                {
                    // An empty dictionary returns 0 here; a null one is not caught by this test,
                    // since the comparison is false, so the loop throws and the empty catch
                    // returns 0.
                    if (vpData?.Keys?.Count == 0) return 0;

                    // Each value is handled as text: a null value becomes an empty string, and
                    // each case parses that text into its attribute type.
                    foreach (var pair in vpData)
                    {
                        string key = pair.Key;
                        string val = pair.Value?.ToString() ?? string.Empty;
                        // Keys listed as unused camera attributes are skipped before any type
                        // lookup.
                        if (UnusedCameraAttrKeys.Contains(key))
                            continue;

                        // Only keys that have a registered camera attribute type can be converted;
                        // any others are skipped.
                        if (!CameraAttrs.ContainsKey(key))
                        {
                            continue;
                        }

                        // success stays null for types with no case here, and when the view has no
                        // user dictionary, so such keys are not counted.
                        bool? success = null;
                        switch (CameraAttrs[key])
                        {
                            case AttrType.Unknown:
                                break;
                            case AttrType.Bool:
                                // Set is reached through ?., so a missing user dictionary leaves
                                // success null instead of throwing.
                                success = CommandHelpers.UserDictionary(to)?.Set(key, val.ToBool());
                                break;
                            case AttrType.Int:
                                success = CommandHelpers.UserDictionary(to)?.Set(key, val.ToInt());
                                break;
                            case AttrType.Real:
                                success = CommandHelpers.UserDictionary(to)?.Set(key, val.ToDouble());
                                break;
                            case AttrType.Vec2:
                                success = CommandHelpers.UserDictionary(to)?.Set(key, val.ToVector2d());
                                break;
                            case AttrType.Pos2:
                                success = CommandHelpers.UserDictionary(to)?.Set(key, val.ToPoint2d());
                                break;
                            case AttrType.Vec3:
                                success = CommandHelpers.UserDictionary(to)?.Set(key, val.ToVector3d());
                                break;
                            case AttrType.Pos3:
                                success = CommandHelpers.UserDictionary(to)?.Set(key, val.ToPoint3d());
                                break;
                            case AttrType.Vec4:
                                success = CommandHelpers.UserDictionary(to)?.Set(key, val.ToPoint4d());
                                break;
                            case AttrType.Quat:
                                success = CommandHelpers.UserDictionary(to)?.Set(key, val.ToPoint4d());
                                break;
                            case AttrType.Rgba:
                                // Colours are parsed to Color4f and stored as System.Drawing
                                // colours, the same form the dictionary writer above uses.
                                success = CommandHelpers.UserDictionary(to)?.Set(key, val.ToColor4f().ToSys());
                                break;
                            case AttrType.Mat3:
                                break;
                            case AttrType.Mat4:
                                break;
                            case AttrType.String:
                                success = CommandHelpers.UserDictionary(to)?.Set(key, val);
                                break;
                            case AttrType.Object:
                                break;
                            case AttrType.Array:
                                break;
                        }
                        // A key counts as changed whenever Set was called, whatever Set returned.
                        if (success.HasValue)
                        {
                            changed++;
                        }
                    }
                }
            } catch { }
            // A parse failure or other exception inside the loop is swallowed, and the number of
            // keys handled before it is returned.
            return changed;
        }
    }
}
