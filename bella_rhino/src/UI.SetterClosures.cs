// OUT OF THE BUILD. Second copy of code that is built elsewhere, kept here verbatim.
// 1) UI.StorageAndChangeHandlers.cs, once UI.7.cs (former lines 256-470): decompiled closure classes
//    of the field setters in UI.OnApplyChangeToModel (UI.cs) and of the texture-name lookup in
//    UI.ObjectValues.cs; the lambdas in UI.cs and UI.ObjectValues.cs are the built form (UI.cs now
//    also makes the BellaMaterial.SetPbrPath call of PathSetter.Set).
// 2) UI.AttrUI.Controls.cs, once UIAttrUI.cs (former lines 117-118, 129-130, 140-141): the TupleUI,
//    ColorSlider and MatUI handlers of AttrUI.CreateCtrl; the built form is AttrUI.TupleChange,
//    ColorSliderChange and MatChange in UI.StorageAndChangeHandlers.cs, which those lines now use.
using Eto.Drawing;
using Eto.Forms;
using Rhino.DocObjects;
using System;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Render;
using bella;

namespace bella_rhino
{
    static partial class UI
    {
        private sealed class TextureByName
        {
            public TextControl text;
            public TextureByName()
            {
            }

            /// <summary>
            /// Matching is by exact, case-sensitive display name, so two textures with the same
            /// name both match.
            /// </summary>
            internal bool Matches(RenderTexture x)
            {
                return x.Name == text.Text;
            }
        }

        /// <summary>
        /// Holds one pending field edit. Setters read key, value and input from it, and only
        /// SetChild sets changed.
        /// </summary>
        private sealed class FieldChange
        {
            public string key;
            public bool changed;
            public object value;
            public Input input;
            public FieldChange()
            {
            }
        }

        private sealed class ContentFieldSetter
        {
            public RenderContent rc;
            public UI.FieldChange change;
            public ContentFieldSetter()
            {
            }

            /// <summary>
            /// Each setter unboxes value to its own type, so calling one whose type differs from
            /// the boxed value throws InvalidCastException.
            /// </summary>
            internal void SetBool()
            {
                rc.Fields.SafeSet(change.key, (bool)change.value);
            }

            internal void SetInt()
            {
                rc.Fields.SafeSet(change.key, (int)change.value);
            }

            /// <summary>
            /// Does the same as SetInt.
            /// </summary>
            internal void SetInt2()
            {
                rc.Fields.SafeSet(change.key, (int)change.value);
            }

            internal void SetDouble()
            {
                rc.Fields.SafeSet(change.key, (double)change.value);
            }

            internal void SetVector2d()
            {
                rc.Fields.SafeSet(change.key, (Vector2d)change.value);
            }

            internal void SetPoint2d()
            {
                rc.Fields.SafeSet(change.key, (Point2d)change.value);
            }

            internal void SetVector3d()
            {
                rc.Fields.SafeSet(change.key, (Vector3d)change.value);
            }

            internal void SetPoint3d()
            {
                rc.Fields.SafeSet(change.key, (Point3d)change.value);
            }

            internal void SetPoint4d()
            {
                rc.Fields.SafeSet(change.key, (Point4d)change.value);
            }
        }

        private sealed class ChildSetter
        {
            public RenderContent child;
            public UI.ContentFieldSetter content;
            public ChildSetter()
            {
            }

            /// <summary>
            /// On failure the error is logged and changed stays false, so callers can tell that the
            /// child was not attached.
            /// </summary>
            internal void SetChild()
            {
                if (!content.rc.SetChild(child, content.change.key))
                {
                    bella.bella.logError(string.Format("RDK RenderContent.SetChild failed for {0} ({1}) at {2} in {3} ({4}).",
                                         child.Name, child.Id, content.change.key, content.rc.Name, content.rc.Id));
                }
                else
                    content.change.changed = true;
            }
        }

        private sealed class ColorSetter
        {
            public Color4f v;
            public UI.ChildSetter childSetter;
            public ColorSetter()
            {
            }

            internal void Set()
            {
                childSetter.content.rc.Fields.SafeSet(childSetter.content.change.key, v);
            }
        }

        private sealed class TransformSetter
        {
            public Transform m;
            public UI.ChildSetter childSetter;
            public TransformSetter()
            {
            }

            /// <summary>
            /// TransformSetter and TransformSetter2 write the same field the same way.
            /// </summary>
            internal void Set()
            {
                childSetter.content.rc.Fields.SafeSet(childSetter.content.change.key, m);
            }
        }

        private sealed class TransformSetter2
        {
            public Transform m;
            public UI.ChildSetter childSetter;
            public TransformSetter2()
            {
            }

            internal void Set()
            {
                childSetter.content.rc.Fields.SafeSet(childSetter.content.change.key, m);
            }
        }

        private sealed class StringSetter
        {
            public string str;
            public UI.ChildSetter childSetter;
            public StringSetter()
            {
            }

            internal void Set()
            {
                childSetter.content.rc.Fields.SafeSet(childSetter.content.change.key, str);
            }

            /// <summary>
            /// Does the same as Set.
            /// </summary>
            internal void Set2()
            {
                childSetter.content.rc.Fields.SafeSet(childSetter.content.change.key, str);
            }
        }

        private sealed class PathSetter
        {
            public bool set0;
            public string dirKey;
            public string dir;
            public bool set1;
            public string fileKey;
            public string file;
            public bool set2;
            public string extKey;
            public string ext;
            public UI.StringSetter stringSetter;
            public PathSetter()
            {
            }

            /// <summary>
            /// Directory, file and extension are written only when their flags are set, so
            /// unchanged parts keep their old field values.
            /// </summary>
            internal void Set()
            {
                if (set0) stringSetter.childSetter.content.rc.Fields.SafeSet(dirKey, dir);
                if (set1) stringSetter.childSetter.content.rc.Fields.SafeSet(fileKey, file);
                if (set2) stringSetter.childSetter.content.rc.Fields.SafeSet(extKey, ext);
                // PBR nodes on a bella material also get the whole path string passed on
                // separately, after the split fields are written.
                if (stringSetter.childSetter.content.change.input.node().isTypeOf("pbr") && stringSetter.childSetter.content.rc is BellaMaterial mat)
                    mat.SetPbrPath(stringSetter.str);
            }
        }
    }
}

#if UIATTRUI_LAMBDAS // UI.AttrUI.Controls.cs (once UIAttrUI.cs), inside AttrUI.CreateCtrl
              ((TupleUI)_ctrl).ValueChanging += (s, e) => { ApplyChangeToModel(((TupleUI)_ctrl).Value, commit: false); _onChange?.Invoke(this); };
              ((TupleUI)_ctrl).ValueChanged  += (s, e) => { ApplyChangeToModel(((TupleUI)_ctrl).Value, commit: true ); _onChange?.Invoke(this); };
            ((ColorSlider)_ctrl).ValueChanging += (s, e) => { _input.setRgba(((ColorSlider)_ctrl).Value.SrgbToLinear()); ApplyChangeToModel(true, commit: false); _onChange?.Invoke(this); };
            ((ColorSlider)_ctrl).ValueChanged  += (s, e) => { _input.setRgba(((ColorSlider)_ctrl).Value.SrgbToLinear()); ApplyChangeToModel(true, commit: true ); _onChange?.Invoke(this); };
            ((MatUI)_ctrl).ValueChanging += (s, e) => { ApplyChangeToModel(((MatUI)_ctrl).Value, commit: false); _onChange?.Invoke(this); };
            ((MatUI)_ctrl).ValueChanged  += (s, e) => { ApplyChangeToModel(((MatUI)_ctrl).Value, commit: true ); _onChange?.Invoke(this); };
#endif
