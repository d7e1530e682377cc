/*
 * Gives one key/value interface over the user strings of Rhino objects, lights and object
 * attributes, and supplies handlers that push edits from tuple, color-slider and matrix editors
 * into an AttrUI's bella input and then into the model. The RhinoObject and Light storages prefix
 * every key with ".", while the ObjectAttributes storage passes keys through unchanged, so one key
 * name reaches different entries depending on the storage used. In each handler, OnChanging
 * applies an edit with commit false and OnCommit applies it with commit true. Only a committed
 * edit invokes the attribute's _onChange callback.
 */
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
        /// <summary>
        /// Common contract over the three storages, so callers can read and write settings without
        /// knowing which Rhino object holds them.
        /// </summary>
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
        /// Holds the wrapped target in the public field t; each subclass decides how keys map onto
        /// that target's user strings.
        /// </summary>
        internal abstract class StringStorage<T> : IStringStorage
        {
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
                // Every null step (object, attributes, user-string collection or key array) falls
                // through to false instead of throwing; the "." prefix must match the one used by
                // GetUserString and SetUserString.
                return t?.Attributes?.GetUserStrings()?.AllKeys?.Contains("." + key) ?? false;
            }

            public override string GetUserString(string key)
            {
                // Returns null both when the key is absent and when the object or its attributes
                // are null.
                return t?.Attributes?.GetUserString("." + key) ?? null;
            }

            public override bool SetUserString(string key, string value)
            {
                // Returns false when there is no object or attributes to write to; otherwise
                // returns Rhino's own result.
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
                // Same "." prefix and same null-to-false rule as the RhinoObject storage, but it
                // reads the light's own user strings.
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
                // No prefix here: key "x" is looked up as "x", whereas the other two storages look
                // up ".x".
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
            internal sealed partial class TupleChange
            {
                /// <summary>
                /// attr and tupleUI are public fields and must both be assigned before the editor
                /// raises events, or Apply dereferences null.
                /// </summary>
                public UI.AttrUI attr;
                public UI.TupleUI tupleUI;

                /// <summary>
                /// Chooses the tuple accessor from the input's declared type; any type not listed
                /// here leaves both the input and the model unchanged. Each case writes the bella
                /// input first, then the model, then fires the callback only on commit.
                /// </summary>
                internal void Apply(bool commit)
                {
                    switch (attr._input.type())
                    {
                        case AttrType.Vec2:
                            attr._input.setVec2(tupleUI.Vec2);
                            attr.ApplyChangeToModel(tupleUI.Vec2.ToVector2d(), commit);
                            if (commit) attr._onChange?.Invoke(attr);
                            break;
                        case AttrType.Pos2:
                            attr._input.setPos2(tupleUI.Pos2);
                            attr.ApplyChangeToModel(tupleUI.Pos2.ToPoint2d(), commit);
                            if (commit) attr._onChange?.Invoke(attr);
                            break;
                        case AttrType.Vec3:
                            attr._input.setVec3(tupleUI.Vec3);
                            attr.ApplyChangeToModel(tupleUI.Vec3.ToVector3d(), commit);
                            if (commit) attr._onChange?.Invoke(attr);
                            break;
                        case AttrType.Pos3:
                            attr._input.setPos3(tupleUI.Pos3);
                            attr.ApplyChangeToModel(tupleUI.Pos3.ToPoint3d(), commit);
                            if (commit) attr._onChange?.Invoke(attr);
                            break;
                        case AttrType.Vec4:
                            attr._input.setVec4(tupleUI.Vec4);
                            // Both Vec4 and Quat reach the model as Point4d values.
                            attr.ApplyChangeToModel(tupleUI.Vec4.ToPoint4d(), commit);
                            if (commit) attr._onChange?.Invoke(attr);
                            break;
                        case AttrType.Quat:
                            attr._input.setQuat(tupleUI.Quat);
                            attr.ApplyChangeToModel(tupleUI.Quat.ToPoint4d(), commit);
                            if (commit) attr._onChange?.Invoke(attr);
                            break;
                    }
                }

                internal void OnChanging(object s, EventArgs e)
                {
                    // Called while the user is still dragging or typing, so it updates the input
                    // and model without firing _onChange.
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
                    // The model receives the slider color unchanged as Color4f, while the bella
                    // input receives it converted from sRGB to linear Rgba, so the two sides hold
                    // different channel values for the same color.
                    Color4f float4 = slider.Value.ToColor4f();
                    Rgba rgba = slider.Value.SrgbToLinear();
                    attr._input.setRgba(rgba);
                    attr.ApplyChangeToModel(float4, commit);
                    // Listeners run only after the input and model already hold the committed
                    // value.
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
                    // Only Mat3 and Mat4 inputs are handled; for other types the change is
                    // dropped.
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
    }
}
