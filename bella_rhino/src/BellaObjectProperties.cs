/*
 * Edits the Bella render settings stored on the selected Rhino objects from the command line.
 * RunCommand reads each setting from the first selected object through GetValue and shows it as
 * the current value. It registers one command-line option per setting: list options for fixed
 * string choices, bounded number options, yes/no toggles and two free-text options. It then makes
 * a single Get call, so at most one option is acted on per run. The value picked is written to
 * every selected object through OnApplyChangeToModel, and the document is marked modified.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Linq;
using bella_gui.UI;

namespace bella_rhino
{
    /// <summary>
    /// The Guid attribute gives the command a fixed identity in Rhino, and the ScriptRunner style
    /// lets it run scripts through RhinoApp.RunScript while it executes.
    /// </summary>
    [System.Runtime.InteropServices.Guid("029829B3-44C2-4592-8D07-D97134216ACC")]
    [CommandStyle(Style.ScriptRunner)]
    public class BellaObjectProperties : BellaCommand
    {
        /// <summary>
        /// Holds the most recently constructed instance for Instance to return; it stays null until
        /// the constructor has run once.
        /// </summary>
        static BellaObjectProperties _instance;
        public BellaObjectProperties()
        {
            _instance = this;
        }
        public static BellaObjectProperties Instance => _instance;

        /// <summary>
        /// Applies one edited setting to all selected objects. It returns Nothing when the
        /// selection is empty and the Get result when the prompt does not succeed. It returns
        /// Cancel when no option was picked, and Success otherwise, even when a text prompt was
        /// abandoned and nothing was written.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The arguments include lights and exclude grips, so selected lights receive these
            // settings as well.
            var selected = doc.Objects.GetSelectedObjects(true, false).ToList();
            // ToList never yields null, so this returns Nothing exactly when the selection is
            // empty; the code below relies on at least one object being present.
            if (selected?.Count == 0)
                return Result.Nothing;

            var go = new GetOption();
            go.SetCommandPrompt(EnglishName.ToTitleCase());
            go.ClearCommandOptions();
            go.ClearDefault();
            // Lets the user end the prompt with Enter instead of picking an option, in which case
            // nothing is changed.
            go.AcceptNothing(true);

            // Read values from first selected object as defaults
            var first = selected.FirstOrDefault();

            // Mesh
            var renderAs            = GetValue<string>(first, "bella.mesh.renderAs",                   "mesh");
            // Each key and default read here is repeated in the matching OnApplyChangeToModel call
            // below, so a change to one must be made to the other as well.
            var rounding            = GetValue<string>(first, "bella.mesh.rounding",                   "useEdgeSoftening");
            var radius              = GetValue<double>(first, "bella.mesh.radius",                     0.0);
            var normals             = GetValue<string>(first, "bella.mesh.normals",                    "smooth");
            var terminator          = GetValue<string>(first, "bella.mesh.terminator",                 "smooth");
            // Grass and displacement are free text with an empty-string default; they are shown as
            // option values rather than chosen from a list.
            var grass               = GetValue<string>(first, "bella.mesh.grass",                      "");
            var displacement        = GetValue<string>(first, "bella.mesh.displacement",               "");

            // Render flags
            var visibleToCamera     = GetValue<bool>  (first, "bella.renderFlags.visibleToCamera",     true);
            // The third argument is the default passed to GetValue: all visibility flags default
            // to true, captureShadows to false and boolean to "off".
            var visibleInReflection = GetValue<bool>  (first, "bella.renderFlags.visibleInReflection", true);
            var visibleInRefraction = GetValue<bool>  (first, "bella.renderFlags.visibleInRefraction", true);
            var visibleToIndirect   = GetValue<bool>  (first, "bella.renderFlags.visibleToIndirect",   true);
            var captureShadows      = GetValue<bool>  (first, "bella.renderFlags.captureShadows",      false);
            var boolean             = GetValue<string>(first, "bella.renderFlags.boolean",             "off");

            // Subd
            var subdivisionLevel                    = GetValue<int>   (first, "bella.mesh.subdivisionLevel",              0);
            var subdivisionScheme                   = GetValue<string>(first, "bella.mesh.subdivisionScheme",             "catmark");
            var subdivisionVtxBoundaryInterpolation = GetValue<string>(first, "bella.mesh.subdivisionVtxBoundaryInterp",  "edgesAndCorners");
            var subdivisionFvarLinearInterpolation  = GetValue<string>(first, "bella.mesh.subdivisionFvarLinearInterp",   "cornersPlus2");
            var subdivisionTriangleSubdivision      = GetValue<string>(first, "bella.mesh.subdivisionTriSubdiv",          "smooth");
            // Subdivision level and max memory are read as ints because they feed the bounded
            // integer options below.
            var subdivisionTriangleMaxMemory        = GetValue<int>   (first, "bella.mesh.subdivisionMaxMemory",          128);


            // Mesh
            var sRenderAs               = "renderAs";
            // Each list option follows the same pattern: an item list, the stored value's position
            // in it, that item as the current value, the index returned by AddOptionList, and a
            // flag set only when this option is picked. The stored string must be one of the
            // items, because IndexOf returns -1 otherwise and indexing the list with -1 throws
            // ArgumentOutOfRangeException.
            var sRenderAsItems          = new List<string> { "mesh", "box", "sphere", "cylinder", "plane", "disk" };
            int iRenderAs               = sRenderAsItems.IndexOf(renderAs);
            var sRenderAsValue          = sRenderAsItems[iRenderAs];
            // AddOptionList returns the index that Option().Index reports when this option is
            // clicked, and the comparisons after Get rely on it.
            int oRenderAs               = go.AddOptionList(sRenderAs, sRenderAsItems, iRenderAs);
            bool bRenderAs              = false;

            var sRounding               = "rounding";
            var sRoundingItems          = new List<string> { "useEdgeSoftening", "relative", "absolute" };
            int iRounding               = sRoundingItems.IndexOf(rounding);
            var sRoundingValue          = sRoundingItems[iRounding];
            int oRounding               = go.AddOptionList(sRounding, sRoundingItems, iRounding);
            bool bRounding              = false;

            var sRadius                 = "radius";
            // The radius option has a lower limit of 0.0. Rhino writes the entered number into
            // oRadius, which is why it is passed by ref and later read through CurrentValue.
            var oRadius                 = new OptionDouble(radius, true, 0.0);
            int oRadiusIndex            = go.AddOptionDouble(sRadius, ref oRadius);
            bool bRadius                = false;

            var sNormals                = "normals";
            var sNormalsItems           = new List<string> { "smooth", "flat" };
            int iNormals                = sNormalsItems.IndexOf(normals);
            var sNormalsValue           = sNormalsItems[iNormals];
            int oNormals                = go.AddOptionList(sNormals, sNormalsItems, iNormals);
            bool bNormals               = false;

            var sTerminator             = "terminator";
            var sTerminatorItems        = new List<string> { "smooth", "geometric" };
            int iTerminator             = sTerminatorItems.IndexOf(terminator);
            var sTerminatorValue        = sTerminatorItems[iTerminator];
            int oTerminator             = go.AddOptionList(sTerminator, sTerminatorItems, iTerminator);
            bool bTerminator            = false;

            var sGrass                  = "grass";
            // Stays empty unless the text prompt returns a string, and it is only used when bGrass
            // is true.
            var sGrassValue             = "";
            // AddOption shows the stored text as the option's value but does not edit it; picking
            // the option leads to a separate GetString prompt after Get returns.
            int oGrass                  = go.AddOption(sGrass, grass);
            bool bGrass                 = false;

            var sDisplacement           = "displacement";
            var sDisplacementValue      = "";
            int oDisplacement           = go.AddOption(sDisplacement, displacement);
            bool bDisplacement          = false;


            // Render flags
            var sVisibleToCamera        = "visibleToCamera";
            // A toggle with "No" as the off label and "Yes" as the on label. Clicking it flips the
            // state, and the new state is read from CurrentValue when applying.
            var oVisibleToCamera        = new OptionToggle(visibleToCamera, "No", "Yes");
            int oVisibleToCameraIndex   = go.AddOptionToggle(sVisibleToCamera, ref oVisibleToCamera);
            bool bVisibleToCamera       = false;

            var sVisibleInReflection    = "visibleInReflection";
            var oVisibleInReflection    = new OptionToggle(visibleInReflection, "No", "Yes");
            int oVisibleInReflectionIdx = go.AddOptionToggle(sVisibleInReflection, ref oVisibleInReflection);
            bool bVisibleInReflection   = false;

            var sVisibleInRefraction    = "visibleInRefraction";
            var oVisibleInRefraction    = new OptionToggle(visibleInRefraction, "No", "Yes");
            int oVisibleInRefractionIdx = go.AddOptionToggle(sVisibleInRefraction, ref oVisibleInRefraction);
            bool bVisibleInRefraction   = false;

            var sVisibleToIndirect      = "visibleToIndirect";
            var oVisibleToIndirect      = new OptionToggle(visibleToIndirect, "No", "Yes");
            int oVisibleToIndirectIdx   = go.AddOptionToggle(sVisibleToIndirect, ref oVisibleToIndirect);
            bool bVisibleToIndirect     = false;

            var sCaptureShadows         = "captureShadows";
            var oCaptureShadows         = new OptionToggle(captureShadows, "No", "Yes");
            int oCaptureShadowsIdx      = go.AddOptionToggle(sCaptureShadows, ref oCaptureShadows);
            bool bCaptureShadows        = false;

            var sBoolean                = "boolean";
            var sBooleanItems           = new List<string> { "off", "remove", "subtract", "subtractKeepUVs" };
            int iBoolean                = sBooleanItems.IndexOf(boolean);
            var sBooleanValue           = sBooleanItems[iBoolean];
            int oBoolean                = go.AddOptionList(sBoolean, sBooleanItems, iBoolean);
            bool bBoolean               = false;


            // Subdiv
            var sSubdivisionLevel       = "subdivisionLevel";
            // Subdivision level is limited to 0 through 16 by the option's lower and upper bounds.
            var oSubdivisionLevel       = new OptionInteger(subdivisionLevel, 0, 16);
            int osubdivisionLevelIndex  = go.AddOptionInteger(sSubdivisionLevel, ref oSubdivisionLevel);
            bool bSubdivisionLevel      = false;

            var sSubdivisionScheme      = "subdivisionScheme";
            var sSubdivisionSchemeItems = new List<string> { "catmark", "bilinear" };
            int iSubdivisionScheme      = sSubdivisionSchemeItems.IndexOf(subdivisionScheme);
            var sSubdivisionSchemeValue = sSubdivisionSchemeItems[iSubdivisionScheme];
            int oSubdivisionScheme      = go.AddOptionList(sSubdivisionScheme, sSubdivisionSchemeItems, iSubdivisionScheme);
            bool bSubdivisionScheme     = false;

            var sSubdivisionVtxBoundaryInterpolation      = "subdivisionVtxBoundaryInterp";
            var sSubdivisionVtxBoundaryInterpolationItems = new List<string> { "none", "edgesOnly", "edgesAndCorners" };
            int iSubdivisionVtxBoundaryInterpolation      = sSubdivisionVtxBoundaryInterpolationItems.IndexOf(subdivisionVtxBoundaryInterpolation);
            var sSubdivisionVtxBoundaryInterpolationValue = sSubdivisionVtxBoundaryInterpolationItems[iSubdivisionVtxBoundaryInterpolation];
            int oSubdivisionVtxBoundaryInterpolation      = go.AddOptionList(sSubdivisionVtxBoundaryInterpolation, sSubdivisionVtxBoundaryInterpolationItems, iSubdivisionVtxBoundaryInterpolation);
            bool bSubdivisionVtxBoundaryInterpolation     = false;

            var sSubdivisionFvarLinearInterpolation      = "subdivisionFvarLinearInterp";
            // Example: the default "cornersPlus2" sits at position 3, so this list option starts
            // on its fourth item.
            var sSubdivisionFvarLinearInterpolationItems = new List<string> { "none", "cornersOnly", "cornersPlus1", "cornersPlus2", "boundaries", "all" };
            int iSubdivisionFvarLinearInterpolation      = sSubdivisionFvarLinearInterpolationItems.IndexOf(subdivisionFvarLinearInterpolation);
            var sSubdivisionFvarLinearInterpolationValue = sSubdivisionFvarLinearInterpolationItems[iSubdivisionFvarLinearInterpolation];
            int oSubdivisionFvarLinearInterpolation      = go.AddOptionList(sSubdivisionFvarLinearInterpolation, sSubdivisionFvarLinearInterpolationItems, iSubdivisionFvarLinearInterpolation);
            bool bSubdivisionFvarLinearInterpolation     = false;

            var sSubdivisionTriangleSubdivision      = "subdivisionTriSubdiv";
            var sSubdivisionTriangleSubdivisionItems = new List<string> { "smooth", "catmark" };
            int iSubdivisionTriangleSubdivision      = sSubdivisionTriangleSubdivisionItems.IndexOf(subdivisionTriangleSubdivision);
            var sSubdivisionTriangleSubdivisionValue = sSubdivisionTriangleSubdivisionItems[iSubdivisionTriangleSubdivision];
            int oSubdivisionTriangleSubdivision      = go.AddOptionList(sSubdivisionTriangleSubdivision, sSubdivisionTriangleSubdivisionItems, iSubdivisionTriangleSubdivision);
            bool bSubdivisionTriangleSubdivision     = false;

            var sSubdivisionTriangleMaxMemory      = "subdivisionMaxMemory";
            // Max memory is limited to 0 through 4096 and defaults to 128.
            var oSubdivisionTriangleMaxMemory      = new OptionInteger(subdivisionTriangleMaxMemory, 0, 4096);
            int oSubdivisionTriangleMaxMemoryIndex = go.AddOptionInteger(sSubdivisionTriangleMaxMemory, ref oSubdivisionTriangleMaxMemory);
            bool bSubdivisionTriangleMaxMemory     = false;


            // Only one Get call is made, so a single option pick ends the prompt and at most one
            // setting changes per run.
            var result = go.Get();

            // Any result other than success, such as pressing Escape, returns here before anything
            // is written.
            if (go.CommandResult() != Result.Success)
                return go.CommandResult();

            var optionRet = go.Option();
            // No option was picked, so nothing is applied and the command reports Cancel.
            if (optionRet == null) return Result.Cancel;

            if (optionRet.Index == oRenderAs)
            {
                // CurrentListOptionIndex is the item the user chose. It indexes the same list that
                // was passed to AddOptionList, so the two lists must stay identical.
                var iOp   = go.Option().CurrentListOptionIndex;
                sRenderAsValue = sRenderAsItems[iOp];
                bRenderAs = true;
            }
            if (optionRet.Index == oRounding)
            {
                var iOp   = go.Option().CurrentListOptionIndex;
                sRoundingValue = sRoundingItems[iOp];
                bRounding = true;
            }
            // Number and toggle options only need their flag set here, because Rhino has already
            // stored the new value in the option object passed by ref.
            if (optionRet.Index == oRadiusIndex)
            {
                bRadius = true;
            }
            if (optionRet.Index == oNormals)
            {
                int iOp = go.Option().CurrentListOptionIndex;
                sNormalsValue = sNormalsItems[iOp];
                bNormals = true;
            }
            if (optionRet.Index == oTerminator)
            {
                int iOp = go.Option().CurrentListOptionIndex;
                sTerminatorValue = sTerminatorItems[iOp];
                bTerminator = true;
            }
            if (optionRet.Index == oGrass)
            {
                // A second prompt asks for the grass text. If it is cancelled or returns anything
                // other than a string, bGrass stays false and nothing is written, yet the command
                // still ends with Success.
                GetString gs = new GetString();
                if (gs.Get() == Rhino.Input.GetResult.String)
                {
                    sGrassValue = gs.StringResult();
                    bGrass = true;
                }
            }
            if (optionRet.Index == oDisplacement)
            {
                // Works the same way as the grass prompt: only a returned string sets
                // bDisplacement.
                GetString gs = new GetString();
                if (gs.Get() == Rhino.Input.GetResult.String)
                {
                    sDisplacementValue = gs.StringResult();
                    bDisplacement = true;
                }
            }
            if (optionRet.Index == oVisibleToCameraIndex)
            {
                bVisibleToCamera = true;
            }
            if (optionRet.Index == oVisibleInReflectionIdx)
            {
                bVisibleInReflection = true;
            }
            if (optionRet.Index == oVisibleInRefractionIdx)
            {
                bVisibleInRefraction = true;
            }
            if (optionRet.Index == oVisibleToIndirectIdx)
            {
                bVisibleToIndirect = true;
            }
            if (optionRet.Index == oCaptureShadowsIdx)
            {
                bCaptureShadows = true;
            }
            if (optionRet.Index == oBoolean)
            {
                var iOp = go.Option().CurrentListOptionIndex;
                sBooleanValue = sBooleanItems[iOp];
                bBoolean = true;
            }
            if (optionRet.Index == osubdivisionLevelIndex)
            {
                bSubdivisionLevel = true;
            }
            if (optionRet.Index == oSubdivisionScheme)
            {
                int iOp = go.Option().CurrentListOptionIndex;
                sSubdivisionSchemeValue = sSubdivisionSchemeItems[iOp];
                bSubdivisionScheme = true;
            }
            if (optionRet.Index == oSubdivisionVtxBoundaryInterpolation)
            {
                int iOp = go.Option().CurrentListOptionIndex;
                sSubdivisionVtxBoundaryInterpolationValue = sSubdivisionVtxBoundaryInterpolationItems[iOp];
                bSubdivisionVtxBoundaryInterpolation = true;
            }
            if (optionRet.Index == oSubdivisionFvarLinearInterpolation)
            {
                int iOp = go.Option().CurrentListOptionIndex;
                sSubdivisionFvarLinearInterpolationValue = sSubdivisionFvarLinearInterpolationItems[iOp];
                bSubdivisionFvarLinearInterpolation = true;
            }
            if (optionRet.Index == oSubdivisionTriangleSubdivision)
            {
                int iOp = go.Option().CurrentListOptionIndex;
                sSubdivisionTriangleSubdivisionValue = sSubdivisionTriangleSubdivisionItems[iOp];
                bSubdivisionTriangleSubdivision = true;
            }
            if (optionRet.Index == oSubdivisionTriangleMaxMemoryIndex)
            {
                bSubdivisionTriangleMaxMemory = true;
            }

            // A non-short-circuit OR over every flag; because only one option is acted on per Get,
            // at most one of them can be true.
            bool optionsChanged = bRenderAs | bRounding | bRadius | bNormals | bTerminator | bGrass | bDisplacement
                                | bVisibleToCamera | bVisibleInReflection | bVisibleInRefraction | bVisibleToIndirect | bCaptureShadows | bBoolean
                                | bSubdivisionLevel | bSubdivisionScheme | bSubdivisionVtxBoundaryInterpolation | bSubdivisionFvarLinearInterpolation
                                | bSubdivisionTriangleSubdivision | bSubdivisionTriangleMaxMemory;

            if(optionsChanged)
            {
                // The single chosen value is written to every selected object, not only to the
                // first object whose values were shown.
                foreach (var obj in selected)
                {
                    // Mesh
                    if (bRenderAs)             OnApplyChangeToModel(obj, "bella.mesh.renderAs",                    sRenderAsValue,                                "mesh");
                    if (bRounding)             OnApplyChangeToModel(obj, "bella.mesh.rounding",                    sRoundingValue,                                "useEdgeSoftening");
                    // Radius, the toggles and the integer options pass the option object's
                    // CurrentValue, which already holds what the user entered.
                    if (bRadius)               OnApplyChangeToModel(obj, "bella.mesh.radius",                      oRadius.CurrentValue,                          0.0);
                    if (bNormals)              OnApplyChangeToModel(obj, "bella.mesh.normals",                     sNormalsValue,                                 "smooth");
                    if (bTerminator)           OnApplyChangeToModel(obj, "bella.mesh.terminator",                  sTerminatorValue,                              "smooth");
                    if (bGrass)                OnApplyChangeToModel(obj, "bella.mesh.grass",                       sGrassValue,                                   "");
                    if (bDisplacement)         OnApplyChangeToModel(obj, "bella.mesh.displacement",                sDisplacementValue,                            "");
                    // RenderFlags
                    if (bVisibleToCamera)      OnApplyChangeToModel(obj, "bella.renderFlags.visibleToCamera",      oVisibleToCamera.CurrentValue,                 true);
                    if (bVisibleInReflection)  OnApplyChangeToModel(obj, "bella.renderFlags.visibleInReflection",  oVisibleInReflection.CurrentValue,             true);
                    if (bVisibleInRefraction)  OnApplyChangeToModel(obj, "bella.renderFlags.visibleInRefraction",  oVisibleInRefraction.CurrentValue,             true);
                    if (bVisibleToIndirect)    OnApplyChangeToModel(obj, "bella.renderFlags.visibleToIndirect",    oVisibleToIndirect.CurrentValue,               true);
                    if (bCaptureShadows)       OnApplyChangeToModel(obj, "bella.renderFlags.captureShadows",       oCaptureShadows.CurrentValue,                  false);
                    if (bBoolean)              OnApplyChangeToModel(obj, "bella.renderFlags.boolean",              sBooleanValue,                                 "off");
                    // Subd
                    if (bSubdivisionLevel)                    OnApplyChangeToModel(obj, "bella.mesh.subdivisionLevel",              oSubdivisionLevel.CurrentValue,              0);
                    if (bSubdivisionScheme)                   OnApplyChangeToModel(obj, "bella.mesh.subdivisionScheme",             sSubdivisionSchemeValue,                     "catmark");
                    if (bSubdivisionVtxBoundaryInterpolation) OnApplyChangeToModel(obj, "bella.mesh.subdivisionVtxBoundaryInterp",  sSubdivisionVtxBoundaryInterpolationValue,   "edgesAndCorners");
                    if (bSubdivisionFvarLinearInterpolation)  OnApplyChangeToModel(obj, "bella.mesh.subdivisionFvarLinearInterp",   sSubdivisionFvarLinearInterpolationValue,    "cornersPlus2");
                    if (bSubdivisionTriangleSubdivision)      OnApplyChangeToModel(obj, "bella.mesh.subdivisionTriSubdiv",          sSubdivisionTriangleSubdivisionValue,        "smooth");
                    if (bSubdivisionTriangleMaxMemory)        OnApplyChangeToModel(obj, "bella.mesh.subdivisionMaxMemory",          oSubdivisionTriangleMaxMemory.CurrentValue,  128);

                    // oh hack attack hack hack hack hack hack. hack hack...
                    if (ChangeQueue.RenderingInViewport)
                    {
                        // While viewport rendering is on, each object is renamed to "---" and then
                        // back, with a commit after each rename. This puts every object through
                        // CommitChanges twice on the UI thread, in addition to writing the setting
                        // above.
                        RhinoApp.InvokeOnUiThread(new Action(() =>
                        {
                            // The name is read inside the lambda just before it is overwritten,
                            // and each foreach iteration gives the lambda its own obj.
                            var name = obj.Attributes.Name;
                            try
                            {
                                obj.Attributes.Name = "---";
                                obj.CommitChanges();

                            }
                            finally
                            {
                                // Because this runs in finally, the original name is restored and
                                // committed even if the first commit throws.
                                obj.Attributes.Name = name; // or back to original value...
                                obj.CommitChanges();
                            }
                        }));
                    }
                    // Set inside the loop for every object, whether or not viewport rendering is
                    // active, so the document is marked as having unsaved changes.
                    doc.Modified = true;
                }
            }

            return Result.Success;
        }
    }
}
