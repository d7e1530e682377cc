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
        internal interface IStringStorage
        {
            bool HasUserString(string key);
            string GetUserString(string key);
            bool SetUserString(string key, string value);
        }

        internal interface IUpdateSettings
        {
            void UpdateSettings();
        }

        /// <summary>
        /// Base for the adapters that let settings code read and write user strings on different
        /// host types through one interface.
        /// </summary>
        internal abstract class StringStorage<T> : IStringStorage
        {
            /// <summary>
            /// The wrapped host value may be null; every override maps null to false or null
            /// instead of throwing.
            /// </summary>
            public T t;

            public abstract bool HasUserString(string key);
            public abstract string GetUserString(string key);
            public abstract bool SetUserString(string key, string value);

            protected StringStorage(T t) { this.t = t; }
        }

        internal class RhinoObjectStringStorage : StringStorage<RhinoObject>
        {
            public RhinoObjectStringStorage(RhinoObject obj) : base(obj)
            {

            }

            public override bool HasUserString(string key)
            {
                // Object and light storage keep every key under a leading "." so the host treats
                // it as a hidden user string; "foo" is stored as ".foo". Keys passed in must not
                // already carry the dot.
                return t?.Attributes?.GetUserStrings()?.AllKeys?.Contains("." + key) ?? false;
            }

            public override string GetUserString(string key)
            {
                // Yields null both when the object is null and when the key is absent.
                return t?.Attributes?.GetUserString("." + key) ?? null;
            }

            public override bool SetUserString(string key, string value)
            {
                // Returns false when there is no object or attributes to write to.
                return t?.Attributes?.SetUserString("." + key, value) ?? false;
            }
        }

        internal class RhinoLightStringStorage : StringStorage<Rhino.Geometry.Light>
        {
            public RhinoLightStringStorage(Rhino.Geometry.Light obj) : base(obj)
            {

            }

            public override bool HasUserString(string key)
            {
                // Same hidden-key rule as for objects: the stored key is "." plus the given key.
                return t?.GetUserStrings()?.AllKeys?.Contains("." + key) ?? false;
            }

            public override string GetUserString(string key)
            {
                return t?.GetUserString("." + key) ?? null;
            }

            public override bool SetUserString(string key, string value)
            {
                return t?.SetUserString("." + key, value) ?? false;
            }
        }

        internal class ObjectAttributesStringStorage: StringStorage<ObjectAttributes>
        {
            public ObjectAttributesStringStorage(ObjectAttributes attrs) : base(attrs)
            {

            }

            public override bool HasUserString(string key)
            {
                // Unlike the object and light adapters, attribute keys are used as given with no
                // "." prefix, so the same logical key lands under a different stored name here.
                return t?.GetUserStrings()?.AllKeys?.Contains(key) ?? false;
            }

            public override string GetUserString(string key)
            {
                return t?.GetUserString(key) ?? null;
            }

            public override bool SetUserString(string key, string value)
            {
                return t?.SetUserString(key, value) ?? false;
            }
        }

        internal partial class AttrUI: IDisposable
        {
            internal sealed partial class jk
            {
                /// <summary>
                /// Pushes the edited value in three steps: the bella input, then the render model,
                /// then the change callback. The callback fires only on commit, so live dragging
                /// updates values without signalling listeners.
                /// </summary>
                internal void Apply(bool commit)
                {
                    // Only vector, point and quaternion types are handled; any other input type
                    // leaves everything unchanged.
                    switch (awd._input.type())
                    {
                        case AttrType.Vec2:
                            awd._input.setVec2(c.Vec2);
                            awd.ApplyChangeToModel(c.Vec2.ToVector2d(), commit);
                            if (commit) awd._onChange?.Invoke(awd);
                            break;
                        case AttrType.Pos2:
                            awd._input.setPos2(c.Pos2);
                            awd.ApplyChangeToModel(c.Pos2.ToPoint2d(), commit);
                            if (commit) awd._onChange?.Invoke(awd);
                            break;
                        case AttrType.Vec3:
                            awd._input.setVec3(c.Vec3);
                            awd.ApplyChangeToModel(c.Vec3.ToVector3d(), commit);
                            if (commit) awd._onChange?.Invoke(awd);
                            break;
                        case AttrType.Pos3:
                            awd._input.setPos3(c.Pos3);
                            awd.ApplyChangeToModel(c.Pos3.ToPoint3d(), commit);
                            if (commit) awd._onChange?.Invoke(awd);
                            break;
                        // Both four-component vectors and quaternions reach the model as Point4d.
                        case AttrType.Vec4:
                            awd._input.setVec4(c.Vec4);
                            awd.ApplyChangeToModel(c.Vec4.ToPoint4d(), commit);
                            if (commit) awd._onChange?.Invoke(awd);
                            break;
                        case AttrType.Quat:
                            awd._input.setQuat(c.Quat);
                            awd.ApplyChangeToModel(c.Quat.ToPoint4d(), commit);
                            if (commit) awd._onChange?.Invoke(awd);
                            break;
                    }
                }

                /// <summary>
                /// Fired while a control is still being edited; applies without committing.
                /// </summary>
                internal void OnChanging(object s, EventArgs e)
                {
                    Apply(false);
                }

                internal void OnCommit(object s, EventArgs e)
                {
                    Apply(true);
                }
            }

            internal sealed class ColorSliderChange
            {
                public UI.ColorSlider slider;
                public UI.AttrUI attr;
                public ColorSliderChange()
                {
                }

                internal void Apply(bool commit)
                {
                    // The model gets the slider colour as it is, while the bella input gets it
                    // converted from sRGB to linear. The two sides therefore hold different
                    // numbers for the same colour.
                    Color4f float4 = slider.Value.ToColor4f();
                    Rgba rgba = slider.Value.SrgbToLinear();
                    attr._input.setRgba(rgba);
                    attr.ApplyChangeToModel(float4, commit);
                    if (commit)
                        attr._onChange?.Invoke(attr);
                }

                internal void OnChanging(object s, EventArgs e)
                {
                    Apply(false);
                }

                internal void OnCommit(object s, EventArgs e)
                {
                    Apply(true);
                }
            }

            internal sealed class MatChange
            {
                public UI.MatUI matUI;
                public UI.AttrUI attr;
                public MatChange()
                {
                }

                internal void Apply(bool commit)
                {
                    // Only 3x3 and 4x4 matrices are handled; other input types are ignored.
                    switch (attr._input.type())
                    {
                        case AttrType.Mat3:
                            attr._input.setMat3(matUI.Mat3);
                            attr.ApplyChangeToModel(matUI.Mat3, commit);
                            if (commit) attr._onChange?.Invoke(attr);
                            break;
                        case AttrType.Mat4:
                            attr._input.setMat4(matUI.Mat4);
                            attr.ApplyChangeToModel(matUI.Mat4, commit);
                            if (commit) attr._onChange?.Invoke(attr);
                            break;
                    }
                }

                internal void OnChanging(object s, EventArgs e)
                {
                    Apply(false);
                }

                internal void OnCommit(object s, EventArgs e)
                {
                    Apply(true);
                }
            }
        }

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
