/*
 * Edits the Bella reference settings of the selected block instances: path, detail and maximum
 * point count. Values are read from the user dictionary of the first distinct definition among
 * those instances and offered as command-line options. Detail and point-count changes are written
 * back to that definition. When anything changed, a reference node is rebuilt in a clone of the
 * shared template scene to regenerate the definition's point cloud. ChangeQueue.ProcessReferences
 * is then given the selected instances.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;

using bella;
using bella_rhino;
using fs = bella.fs;

namespace bella_rhino.Commands
{
    [Guid("A7C4BEA7-CBE4-4084-9365-E713E9CF9E65")]
    [CommandStyle(Style.ScriptRunner)]
    public class BellaInstanceProperties : BellaCommand
    {
        /// <summary>
        /// Set by the constructor, so Instance returns the most recently constructed command.
        /// </summary>
        static BellaInstanceProperties _instance;
        public BellaInstanceProperties()
        {
            _instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static BellaInstanceProperties Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Template scene set up once with events and undo off; each run clones it rather than
        /// changing it.
        /// </summary>
        static bella.Scene _scene = null;
        static BellaInstanceProperties()
        {
            _scene = new bella.Scene();
            _scene.disableEvents();
            _scene.disableUndo();
            _scene.loadDefs();
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Only instance references are kept, and selected objects of other types are ignored.
            List<InstanceObject> objs = doc.Objects.GetSelectedObjects(true, false).ToList().Where(x => x != null && x.ObjectType == ObjectType.InstanceReference).Cast<InstanceObject>().ToList();
            if (objs?.Count < 1)
                return Result.Nothing;

            // Distinct definitions are gathered, but only the first is read and updated below. For
            // example, selecting instances of two different blocks edits only one of them.
            var defs = objs.Select(x => x.InstanceDefinition).Distinct().ToList();

            // variables
            var iDef = defs.FirstOrDefault();
            if (iDef == null)
                return Result.Nothing;

            string sReference = "referencePath";
            // Missing keys fall back to an empty path and to the property page defaults.
            string sRefPath = UI.GetValue<string>(iDef.UserDictionary, "bella.reference.path", "");
            bool refChanged = false;

            var optDetail      = new OptionDouble (UI.GetValue<double>(iDef.UserDictionary, "bella.reference.detail", InstancePropsPage.DefDetail),    InstancePropsPage.MinDetail, InstancePropsPage.MaxDetail);
            var optMaxPoints   = new OptionInteger(UI.GetValue<int>   (iDef.UserDictionary, "bella.reference.maxPoints", InstancePropsPage.DefMaxPoints), InstancePropsPage.MinMaxPoints, InstancePropsPage.MaxMaxPoints);

            // Numeric changes are tracked apart from the path so they can be stored in the
            // dictionary before the rebuild.
            bool bDetailChanged = false;
            bool bMaxPointsChanged = false;

            // inputs
            GetOption go = new GetOption();
            go.AcceptNothing(true);
            var iReferencePath = go.AddOption(sReference, sRefPath);
            var iBrowse        = go.AddOption("Browse");
            var iDetail        = go.AddOptionDouble ("Detail",    ref optDetail);
            var iMaxPoints     = go.AddOptionInteger("MaxPoints", ref optMaxPoints);

            // inputs based on result. Result implies pressing enter.
            while (go.Get() == GetResult.Option)
            {
                var r = go.CommandResult();
                if (r != Result.Success)
                    return r;

                int opt = go.OptionIndex();

                if (opt == iReferencePath)
                {
                    var opt_path = new GetString();
                    if (opt_path.Get() == GetResult.String)
                    {
                        sRefPath = opt_path.StringResult();
                        refChanged = true;
                    }
                }
                else if (opt == iBrowse)
                {
                    if(util.BrowseForReference(out var path))
                    {
                        sRefPath = path;
                        refChanged = true;
                    }
                }
                else if (opt == iDetail)
                {
                    // Clicking the option has already stored the entered number in optDetail; this
                    // only marks it for saving.
                    bDetailChanged = true;
                }
                else if (opt == iMaxPoints)
                {
                    bMaxPointsChanged = true;
                }
            }

            if (bDetailChanged)
            {
                // The value is stored on the definition, and the change also forces the point
                // cloud rebuild below.
                UI.OnApplyChangeToModel(iDef.UserDictionary, "bella.reference.detail", optDetail.CurrentValue, InstancePropsPage.DefDetail);
                refChanged = true;
            }

            if (bMaxPointsChanged)
            {
                UI.OnApplyChangeToModel(iDef.UserDictionary, "bella.reference.maxPoints", optMaxPoints.CurrentValue, InstancePropsPage.DefMaxPoints);
                refChanged = true;
            }
            
            // A rebuild happens if a path was entered or browsed, even if it equals the old one,
            // or if either numeric option was clicked.
            if (refChanged == true)
            {
                using (Log.ProgressEnabler enableProgressToo = new Log.ProgressEnabler ())
                {
                    // Build and write nodes to scene for construction
                    using (bella.Scene scene = _scene.clone())
                    {
                        // The path is resolved on every rebuild, so the node always receives the
                        // resolved form, even when the path itself was not edited.
                        var refPath = bella_rhino.util.ResolvePath(sRefPath, doc);
                        bella.Node ref_node = bella_rhino.util.FindOrCreateNode(scene, "reference", util.NameFromID(iDef.Id), util.DisplayName(iDef, ""));
                        ref_node.setPath(refPath);
                        ref_node.nodePrep();

                        bella_rhino.util.UpdatePointCloud(doc, ref_node, iDef, optDetail.CurrentValue, optMaxPoints.CurrentValue);
                    }
                }

                // Runs after the point cloud update, so the selected instances are processed
                // against the rebuilt definition.
                ChangeQueue.ProcessReferences(doc, objs);
            }

            return Result.Success;
        }
    }
}
