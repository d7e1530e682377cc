/*
 * Creates a block definition that stands for an external Bella reference file and places one
 * instance of it. The user types or browses for a path and sets detail and point-count limits,
 * then presses Enter. If no definition matches the resolved path, a new one holding an empty point
 * cloud is added. A reference node is built for it in a clone of the shared template scene, and
 * UpdatePointCloud fills the definition from that node. The instance is then placed at the origin
 * with a translucent blue display colour.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

using bella;
using bella_rhino;
using fs = bella.fs;

namespace bella_rhino.Commands
{
    [Guid("7E59EB5B-61E8-45D1-9229-1B0886ACE0E8")]
    [CommandStyle(Style.ScriptRunner)]
    public class BellaCreateReference : BellaCommand
    {
        /// <summary>
        /// Set by the constructor, so Instance returns the most recently constructed command.
        /// </summary>
        static BellaCreateReference _instance;
        public BellaCreateReference()
        {
            _instance = this;
        }

        public static BellaCreateReference Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Template scene shared by every run, set up once in the static constructor with events
        /// and undo off and definitions loaded. Each run works on a clone, so nodes are not added
        /// to the template.
        /// </summary>
        static bella.Scene _scene = null;
        static BellaCreateReference()
        {
            _scene = new bella.Scene();
            _scene.disableEvents();
            _scene.disableUndo();
            _scene.loadDefs();
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            string sReference  = "referencePath";   
            string sRefPath    = string.Empty;
            bool   bPathValid  = false;
            
            // Both options start at the property page defaults and are limited to its minimum and
            // maximum.
            var optDetail      = new OptionDouble (InstancePropsPage.DefDetail,    InstancePropsPage.MinDetail, InstancePropsPage.MaxDetail);
            var optMaxPoints   = new OptionInteger(InstancePropsPage.DefMaxPoints, InstancePropsPage.MinMaxPoints, InstancePropsPage.MaxMaxPoints);

            var go = new GetOption();
            go.AcceptNothing(true);
            // The option shows the current path as its value, and the path starts empty.
            var iReferencePath = go.AddOption(sReference, sRefPath);
            var iBrowse        = go.AddOption("Browse");
            var iDetail        = go.AddOptionDouble ("Detail",    ref optDetail);
            var iMaxPoints     = go.AddOptionInteger("MaxPoints", ref optMaxPoints);

            // inputs based on result. Result is interpreted as pressing enter.
            while (go.Get() == GetResult.Option)
            {
                // Get returns Option for each clicked option, and the loop ends on Enter or
                // cancel. The check after the loop returns a cancelled result.
                var r = go.CommandResult();
                if (r != Result.Success)
                    return r;

                int opt = go.OptionIndex();

                if (opt == iReferencePath)
                {
                    // Any string entered is accepted as the path. This command does not check that
                    // the file exists.
                    var opt_path = new GetString();
                    if (opt_path.Get() == GetResult.String)
                    {
                        sRefPath = opt_path.StringResult();
                        bPathValid = true;
                    }
                }
                else if (opt == iBrowse)
                {
                    if(util.BrowseForReference(out var path))
                    {
                        sRefPath = path;
                        bPathValid = true;
                    }
                }
                else if (opt == iDetail)
                    continue;
                else if (opt == iMaxPoints)
                    continue;
            }
            // A cancel or failure from the prompt is returned here, while Enter falls through with
            // Success.
            if (go.CommandResult() != Result.Success)
                return go.CommandResult();

            // Without a path, Enter ends the command having placed nothing.
            if (bPathValid)
            {
                var refPath = bella_rhino.util.ResolvePath(sRefPath, doc);
                // An existing definition for this resolved path is reused, so placing the same
                // reference twice only adds another instance.
                if (!bella_rhino.util.FindDefinitionByPath(doc, refPath, out var def))
                {
                    using (Log.ProgressEnabler enableProgressToo = new Log.ProgressEnabler ())
                    {
                        // Build and write nodes to scene for construction
                        using (bella.Scene scene = _scene.clone())
                        {
                            var name = fs.Path.file(refPath);
                            // The definition starts with a single empty point cloud, which
                            // UpdatePointCloud later fills from the reference node.
                            List<GeometryBase> points = new List<GeometryBase>() { new PointCloud() };


                            var index = doc.InstanceDefinitions.Add(name, $"{$"Bella Reference to {name}"}", Point3d.Origin, points);
                            def = doc.InstanceDefinitions[index];

                            // The node is named from the definition's Id, which ties it to this
                            // definition.
                            bella.Node ref_node = bella_rhino.util.FindOrCreateNode(scene, "reference", bella_rhino.util.NameFromID(def.Id), bella_rhino.util.DisplayName(def, ""));
                            ref_node.setPath(refPath);
                            ref_node.nodePrep();

                            bella_rhino.util.UpdatePointCloud(doc, ref_node, def, optDetail.CurrentValue, optMaxPoints.CurrentValue);
                        }
                    }
                }

                 // Paint a partially transparent blue in the viewport. this is not written to the scene.
                var att = new ObjectAttributes();
                att.ColorSource = ObjectColorSource.ColorFromObject;
                // An alpha of 0x3f (63 of 255) gives roughly a quarter opacity.
                var col = Color.FromArgb(0x3f, 0x00, 0x7e, 0xd8);
                att.ObjectColor = col;
                // Scales by the inverse of the document scale; for example, a DocScale of 1000
                // gives a factor of 0.001.
                var xform = Transform.Scale(Point3d.Origin, 1.0 / util.DocScale(doc));
                doc.Objects.AddInstanceObject(def.Index, xform, att);            
            }

            return Result.Success;
        }
    }
}
