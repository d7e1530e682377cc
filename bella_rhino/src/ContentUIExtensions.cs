/*
 * Adds the shared UV Channel slider to content editors and keeps it in sync with the selection.
 * AddChannelUI creates the slider, and its change handler writes the new channel to every selected
 * content inside a single undo record, then rebuilds the viewport world when a changed grass or
 * displacement texture is attached to a render-meshable object. UpdateChannelUI shows the common
 * channel of the selection and sets the static _updating flag, so that programmatic change is not
 * treated as a user edit.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Eto.Drawing;
using Eto.Forms;
using bella;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.Render.Fields;
using Rhino.Render.UI;
using Rhino.UI.Controls;
using Color = System.Drawing.Color;

#pragma warning disable IDE1006

namespace bella_rhino
{
    internal static class ContentUIExtensions
    {
        // set while the slider is updated from the selection so the change handler ignores it
        private static bool _updating = false; 

        public static string ChannelKey => "uvChannel";
        public static string ChannelLabel => "UV Channel";
        public static void AddChannelUI(this IContentUI ui, Node prototype) 
        {
            // A new slider and handler are created for every call, and the handler captures this
            // editor's ui for reading the selection.
            var channelUI = new UI.NumericSlider(1, 1, 16, 1, 8, 1, 0);
            channelUI.ValueChanged += (s, e) =>
            { 
                if (_updating) return;

                // The handler writes nothing unless at least one selected content has a channel
                // field whose value differs from the slider, so re-selecting the same value
                // records no undo.
                var selection = ui.Selection(true);
                bool change = false;
                foreach (var rc in selection)
                {
                    if (rc.Fields.TryGetValue(ChannelKey, out int v))
                        if (v != (int)channelUI.Value)
                            change = true;
                }
                if (!change) return;
               
                List<string> texturesNeedingRecreate = new List<string>();
                using (var undo = new util.UndoHelper("Set Channel"))
                {
                    foreach (var rc in selection)
                    {
                        undo.BeginUIChange(rc);
                        // Each write is wrapped in BeginUIChange and EndUIChange, so every
                        // selected content's change lands in the one "Set Channel" undo record.
                        rc.Fields.SafeSet(ChannelKey, (int)channelUI.Value);
                        undo.EndUIChange(rc);

                        // Grass and displacement are detected on the top-level parent, because
                        // that parent's id is what the mesh settings below refer to.
                        var parent = rc.TopLevelParent ?? rc;     
                        
                        // grasses and displacements should be recreated
                        if (parent.TypeId == Types.TypeIDFor("grass") || parent.TypeId == Types.TypeIDFor("displacementMap"))
                            texturesNeedingRecreate.Add(parent.Id.ToString());
                    }
                }
                        
                // Slightly hacky; although we have IDs for textures, it is still somewhat expensive to iterate over all materials in the doc 
                // (and track down where the texture is attached or how many material use the texture)
                if (texturesNeedingRecreate.Count > 0 && ChangeQueue.RenderingInViewport)
                {
                    ObjectTable objs = Rhino.RhinoDoc.ActiveDoc?.Objects;
                    if(objs != null && objs.Count > 0)
                    {
                        foreach (var obj in objs)
                        {
                            if (!obj.IsMeshable(MeshType.Render)) continue;

                            // Each object's displacement and grass values are compared against the
                            // recorded parent ids.
                            string displacement = UI.GetValue(obj, "bella.mesh.displacement", ""); // empty string if no value by this name is found
                            string grass = UI.GetValue(obj, "bella.mesh.grass", "");

                            if (string.IsNullOrWhiteSpace(displacement) && string.IsNullOrWhiteSpace(grass))
                                continue;

                            if (!texturesNeedingRecreate.Contains(displacement) && !texturesNeedingRecreate.Contains(grass))
                                continue;

                            // One match is enough, because RecreateWorlds rebuilds everything, so
                            // the loop stops at the first affected object.
                            ChangeQueue.RecreateWorlds();
                            break;
                        }
                    }
                }
            };

            // The handler is attached in every case, but the slider is shown only for prototypes
            // of type texture or pbr.
            if(prototype.isTypeOf(new StringVector() { "texture", "pbr"})) 
                ui.AppendCustomUI(ChannelLabel, channelUI);
        }
        /// <summary>
        /// Called in UpdateCustomUI of every texture; updates the UV Channel slider widget.
        /// </summary>
        public static void UpdateChannelUI(this IContentUI ui) 
        {
            var channelUI = ui.GetCustomUI(ChannelLabel) as UI.NumericSlider;
            if (channelUI != null)
            {
                // v stays −1 when no selected content has a channel or the channels disagree; for
                // example, channels {2, 2} give 2, while {2, 3} give −1 and leave the slider
                // unchanged.
                int v = -1;
                var selection = ui.Selection(false);
                bool first = false;
                foreach (var rc in selection)
                {
                    if (!rc.Fields.TryGetValue(ChannelKey, out int v2))
                        continue;

                    if (!first)
                    {
                        v = v2;
                        first = true;
                    }
                    else
                    {
                        if (v != v2)
                        {
                            v = -1;
                            break;
                        }
                    }    
                }

                // Only a positive common value is applied, and only when it differs from the
                // slider, so an unchanged value does not fire ValueChanged.
                if (v > 0)
                {
                    if (channelUI.Value != v) {
                        // The flag is set around the assignment so the ValueChanged handler
                        // returns at once instead of writing the value back to the selection.
                        _updating = true;
                        channelUI.Value = v;
                        _updating = false;
                    }
                }
            }
        }
    }
}
