/*
 * Rhino command that edits Bella render properties of the selected objects from the command line.
 * It reads each property from the first selected object through UI.GetValue with a fallback
 * default, then builds a GetOption prompt of list, number and toggle options and loops so the user
 * can change several options before pressing Enter. Each option the user clicks sets its own
 * changed flag. After the loop, only flagged properties are written to every selected object,
 * mostly through UI.OnApplyChangeToModel, and each object's viewport is refreshed and the document
 * marked modified.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

namespace bella_rhino.Commands
{
    /// <summary>
    /// ScriptRunner style lets Rhino run this command from scripts and lets it run other commands
    /// itself.
    /// </summary>
    [CommandStyle(Style.ScriptRunner)]
    [System.Runtime.InteropServices.Guid("029829B3-44C2-4592-8D07-D97134216ACC")]
    public class BellaObjectProperties : BellaCommand
    {
        /// <summary>
        /// Holds the most recently constructed instance; the constructor assigns it and Instance
        /// reads it.
        /// </summary>
        static BellaObjectProperties _instance;
        public BellaObjectProperties()
        {
            _instance = this;
        }

        ///<summary>The only instance of the BellaObjectProperties command.</summary>
        public static BellaObjectProperties Instance => _instance;

        /// <summary>
        /// Returns Nothing when no object is selected and the prompt's own result when Get does not
        /// succeed; in that case no change is written. Otherwise it returns Success once the loop
        /// ends.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The first argument includes lights in the selection and the second excludes grips.
            var objs = doc.Objects.GetSelectedObjects(true, false).ToList();
            if (objs?.Count == 0)
                return Result.Nothing;

            // The prompt shows values from the first selected object only. Other selected objects
            // may hold different values, but any option the user changes is written to all of
            // them.
            var obj = objs.FirstOrDefault();

            // Every default read here is repeated as the last argument of the matching
            // OnApplyChangeToModel call at the end, so a default changed in one place must be
            // changed in the other.
            var renderAs = UI.GetValue<string>(obj, "bella.mesh.renderAs", "mesh");
            var rounding = UI.GetValue<string>(obj, "bella.mesh.rounding", "relative");
            var radius = UI.GetValue<double>(obj, "bella.mesh.radius", 0.0);
            var terminator = UI.GetValue<string>(obj, "bella.mesh.terminator", "smooth");
            var normals = UI.GetValue<string>(obj, "bella.mesh.normals", "smooth");
            var smoothAngle = UI.GetValue<double>(obj, "bella.mesh.smoothAngle", 40.0);
            var flipNormals = UI.GetValue<bool>(obj, "bella.mesh.flipNormals", false);
            var grass = UI.GetValue<string>(obj, "bella.mesh.grass", "");
            var displacement = UI.GetValue<string>(obj, "bella.mesh.displacement", "");

            var visibleToCamera = UI.GetValue<bool>(obj, "bella.renderFlags.visibleToCamera", true);
            var visibleInReflection = UI.GetValue<bool>(obj, "bella.renderFlags.visibleInReflection", true);
            var visibleInRefraction = UI.GetValue<bool>(obj, "bella.renderFlags.visibleInRefraction", true);
            var visibleToIndirect = UI.GetValue<bool>(obj, "bella.renderFlags.visibleToIndirect", true);
            // Cast shadows is not stored under a Bella key; it comes from Rhino's own object
            // attribute and is written back there.
            var castShadows = obj.Attributes.CastsShadows;
            var captureShadows = UI.GetValue<bool>(obj, "bella.renderFlags.captureShadows", false);
            var boolean = UI.GetValue<string>(obj, "bella.renderFlags.boolean", "off");

            // -1 is also the lowest value the level option below accepts.
            var subdivisionLevel = UI.GetValue<int>(obj, "bella.mesh.subdivisionLevel", -1);
            var subdivisionIprLevel = UI.GetValue<int>(obj, "bella.mesh.subdivisionIprLevel", -1);
            var subdivisionScheme = UI.GetValue<string>(obj, "bella.mesh.subdivisionScheme", "catmark");
            var subdivisionVtxBoundaryInterp = UI.GetValue<string>(obj, "bella.mesh.subdivisionVtxBoundaryInterp", "edgesAndCorners");
            var subdivisionFvarLinearInterp = UI.GetValue<string>(obj, "bella.mesh.subdivisionFvarLinearInterp", "cornersPlus2");
            var subdivisionTriSubdiv = UI.GetValue<string>(obj, "bella.mesh.subdivisionTriSubdiv", "smooth");
            var subdivisionMaxMemory = UI.GetValue<int>(obj, "bella.mesh.subdivisionMaxMemory", 128);

            var topFace = UI.GetValue<string>(obj, "bella.box.topFace", "on");

            // Each list option keeps its name, the allowed strings, the index of the current
            // value, the chosen string and a changed flag. For example, a stored renderAs of "box"
            // gives rAIndex 1 and rAResult "box". The stored string has to be one of the entries:
            // IndexOf returns -1 for any other string, and indexing the list with -1 throws.
            var optRenderAs = "renderAs";
            var rAList = new List<string> { "mesh", "box", "sphere", "cylinder", "plane", "disk" };
            var rAIndex = rAList.IndexOf(renderAs);
            var rAResult = rAList[rAIndex];
            var rAChanged = false;
            var optRounding = "rounding";
            var rList = new List<string> { "relative", "absolute", "useEdgeSoftening" };
            var rIndex = rList.IndexOf(rounding);
            var rResult = rList[rIndex];
            var rChanged = false;

            var optRadius = "radius";
            // Radius gets a lower limit of 0 and no upper limit.
            var rRadius = new OptionDouble(radius, true, 0.0);
            var radiusChanged = false;

            var optTerminator = "terminator";
            var tList = new List<string> { "smooth", "geometric" };
            var tIndex = tList.IndexOf(terminator);
            var tResult = tList[tIndex];
            var tChanged = false;

            var optNormals = "normals";
            var nList = new List<string> { "smooth", "flat", "recompute" };
            var nIndex = nList.IndexOf(normals);
            var nResult = nList[nIndex];
            var nChanged = false;

            var optSmoothAngle = "smoothAngle";
            // Smooth angle is limited to 0 through 180.
            var rSmoothAngle = new OptionDouble(smoothAngle, 0, 180);
            var smoothAngleChanged = false;

            var optFlipNormals = "flipNormals";
            // The toggle shows "No" for false and "Yes" for true; every toggle below uses the same
            // labels.
            var rFlipNormals = new OptionToggle(flipNormals, "No", "Yes");
            var flipNormalsChanged = false;

            var optGrassPopulator = "grass";
            // Grass and displacement are free text rather than option values. sGrass and
            // sDisplacement take the edited text, while grass and displacement keep the values
            // read at the start.
            var sGrass = grass;
            var grassChanged = false;
            var optDisplacement = "displacement";
            var sDisplacement = displacement;
            var displacementChanged = false;

            var optVisibleToCamera = "visibleToCamera";
            var rVisibleToCamera = new OptionToggle(visibleToCamera, "No", "Yes");
            var visibleToCameraChanged = false;
            var optVisibleInReflection = "visibleInReflection";
            var rVisibleInReflection = new OptionToggle(visibleInReflection, "No", "Yes");
            var visibleInReflectionChanged = false;
            var optVisibleInRefraction = "visibleInRefraction";
            var rVisibleInRefraction = new OptionToggle(visibleInRefraction, "No", "Yes");
            var visibleInRefractionChanged = false;
            var optVisibleToIndirect = "visibleToIndirect";
            var rVisibleToIndirect = new OptionToggle(visibleToIndirect, "No", "Yes");
            var visibleToIndirectChanged = false;

            var optCastShadows = "castShadows";
            var rCastShadows = new OptionToggle(castShadows, "No", "Yes");
            var castShadowsChanged = false;
            var optCaptureShadows = "captureShadows";
            var rCaptureShadows = new OptionToggle(captureShadows, "No", "Yes");
            var captureShadowsChanged = false;

            // Boolean uses the same index-and-result pattern as the other lists; "off" is index 0.
            var boolList = new List<string> { "off", "cut", "subtract", "remove" };
            var optBoolean = "boolean";
            var bIndex = boolList.IndexOf(boolean);
            var booleanResult = boolList[bIndex];
            var booleanChanged = false;

            var optSubdivisionLevel = "subdivisionLevel";
            // Both subdivision levels accept -1 through 64.
            var rSubdivisionLevel = new OptionInteger(subdivisionLevel, -1, 64);
            var subdivisionLevelChanged = false;
            var optSubdivisionIprLevel = "subdivisionIprLevel";
            var rSubdivisionIprLevel = new OptionInteger(subdivisionIprLevel, -1, 64);
            var subdivisionIprLevelChanged = false;
            var optSubdivisionScheme = "subdivisionScheme";
            var sList = new List<string> { "catmark", "bilinear" };
            var sIndex = sList.IndexOf(subdivisionScheme);
            var sResult = sList[sIndex];
            var subdivisionSchemeChanged = false;
            var optSubdivisionVtxBoundaryInterp = "subdivisionVtxBoundaryInterp";
            var vbList = new List<string> { "none", "edgesOnly", "edgesAndCorners" };
            var vbIndex = vbList.IndexOf(subdivisionVtxBoundaryInterp);
            var vbResult = vbList[vbIndex];
            var subdivisionVtxBoundaryInterpChanged = false;
            var optSubdivisionFvarLinearInterp = "subdivisionFvarLinearInterp";
            // Six interpolation choices; the default "cornersPlus2" is index 3.
            var fList = new List<string> { "none", "cornersOnly", "cornersPlus1", "cornersPlus2", "boundaries", "all" };
            var fIndex = fList.IndexOf(subdivisionFvarLinearInterp);
            var fResult = fList[fIndex];
            var subdivisionFvarLinearInterpChanged = false;
            var optSubdivisionTriSubdiv = "subdivisionTriSubdiv";
            var tsList = new List<string> { "smooth", "catmark" };
            var tsIndex = tsList.IndexOf(subdivisionTriSubdiv);
            var tsResult = tsList[tsIndex];
            var subdivisionTriSubdivChanged = false;
            var optSubdivisionMaxMemory = "subdivisionMaxMemory";
            // Max memory accepts 0 through 1048576.
            var rSubdivisionMaxMemory = new OptionInteger(subdivisionMaxMemory, 0, 1048576);
            var subdivisionMaxMemoryChanged = false;

            var optTopFace = "topFace";
            // topFace is stored under the bella.box key rather than bella.mesh.
            var tfList = new List<string> { "on", "off", "roundingOnly" };
            var tfIndex = tfList.IndexOf(topFace);
            var tfResult = tfList[tfIndex];
            var topFaceChanged = false;

            // AcceptNothing lets the user press Enter with no input. That ends the prompt with no
            // option, which the loop treats as finished.
            var gOpt = new GetOption();
            gOpt.SetCommandPrompt($"{EnglishName.ToTitleCase()}");
            gOpt.ClearCommandOptions();
            gOpt.ClearDefault();
            gOpt.AcceptNothing(true);

            while (true)
            {
                // Options are cleared and added again on every pass so list options show the index
                // picked last time. Each Add call returns the index that Option().Index reports
                // when that option is clicked, and the returned values are compared below. Number
                // and toggle options are passed by ref, so the prompt updates their CurrentValue
                // itself; that is why their branches only set a flag.
                gOpt.ClearCommandOptions();
                var rAIndexBase = gOpt.AddOptionList(optRenderAs, rAList, rAIndex);
                var rIndexBase = gOpt.AddOptionList(optRounding, rList, rIndex);
                var radiusBase = gOpt.AddOptionDouble(optRadius, ref rRadius);
                var tIndexBase = gOpt.AddOptionList(optTerminator, tList, tIndex);
                var nIndexBase = gOpt.AddOptionList(optNormals, nList, nIndex);
                var smoothAngleBase = gOpt.AddOptionDouble(optSmoothAngle, ref rSmoothAngle);
                var flipNormalsBase = gOpt.AddOptionToggle(optFlipNormals, ref rFlipNormals);
                var grassBase = gOpt.AddOption(optGrassPopulator, grass);
                var displacementBase = gOpt.AddOption(optDisplacement, displacement);
                var visibleToCameraBase = gOpt.AddOptionToggle(optVisibleToCamera, ref rVisibleToCamera);
                var visibleInReflectionBase = gOpt.AddOptionToggle(optVisibleInReflection, ref rVisibleInReflection);
                var visibleInRefractionBase = gOpt.AddOptionToggle(optVisibleInRefraction, ref rVisibleInRefraction);
                var visibleToIndirectBase = gOpt.AddOptionToggle(optVisibleToIndirect, ref rVisibleToIndirect);
                var castShadowsBase = gOpt.AddOptionToggle(optCastShadows, ref rCastShadows);
                var captureShadowsBase = gOpt.AddOptionToggle(optCaptureShadows, ref rCaptureShadows);
                var booleanBase = gOpt.AddOptionList(optBoolean, boolList, bIndex);
                var subdivisionLevelBase = gOpt.AddOptionInteger(optSubdivisionLevel, ref rSubdivisionLevel);
                var subdivisionIprLevelBase = gOpt.AddOptionInteger(optSubdivisionIprLevel, ref rSubdivisionIprLevel);
                var subdivisionSchemeBase = gOpt.AddOptionList(optSubdivisionScheme, sList, sIndex);
                var subdivisionVtxBoundaryInterpBase = gOpt.AddOptionList(optSubdivisionVtxBoundaryInterp, vbList, vbIndex);
                var subdivisionFvarLinearInterpASBase = gOpt.AddOptionList(optSubdivisionFvarLinearInterp, fList, fIndex);
                var subdivisionTriSubdivBase = gOpt.AddOptionList(optSubdivisionTriSubdiv, tsList, tsIndex);
                var subdivisionMaxMemoryBase = gOpt.AddOptionInteger(optSubdivisionMaxMemory, ref rSubdivisionMaxMemory);
                var topFaceBase = gOpt.AddOptionList(optTopFace, tfList, tfIndex);

                // get values until the user presses enter
                gOpt.Get();

                // Cancel or any other failed result leaves the command at once with that result,
                // and no flagged change is written.
                if (gOpt.CommandResult() != Result.Success)
                    return gOpt.CommandResult();

                // A null option means the prompt returned without an option being clicked. That
                // ends the loop and moves on to writing the changes.
                var option = gOpt.Option();
                if (null == option)
                    break;

                // List branches read the picked entry from CurrentListOptionIndex. For example,
                // picking "sphere" gives index 2, so rAResult becomes "sphere" and the next pass
                // shows index 2 as current.
                if (option.Index == rAIndexBase)
                {
                    rAIndex = gOpt.Option().CurrentListOptionIndex;
                    rAResult = rAList[rAIndex];
                    rAChanged = true;
                }
                else if (option.Index == rIndexBase)
                {
                    rIndex = gOpt.Option().CurrentListOptionIndex;
                    rResult = rList[rIndex];
                    rChanged = true;
                }
                else if (option.Index == radiusBase)
                {
                    // The new radius is already in rRadius.CurrentValue through the ref binding,
                    // so only the flag is needed.
                    radiusChanged = true;
                }
                else if (option.Index == tIndexBase)
                {
                    tIndex = gOpt.Option().CurrentListOptionIndex;
                    tResult = tList[tIndex];
                    tChanged = true;
                }
                else if (option.Index == nIndexBase)
                {
                    nIndex = gOpt.Option().CurrentListOptionIndex;
                    nResult = nList[nIndex];
                    nChanged = true;
                }
                else if (option.Index == smoothAngleBase)
                {
                    smoothAngleChanged = true;
                }
                else if (option.Index == flipNormalsBase)
                {
                    flipNormalsChanged = true;
                }
                else if (option.Index == grassBase)
                {
                    // Opens a separate text prompt. Only a real string result stores the text and
                    // sets the flag, so leaving that prompt any other way keeps the grass value
                    // unchanged and returns to the options loop.
                    var getString = new GetString();
                    if (getString.Get() == GetResult.String)
                    {
                        sGrass = getString.StringResult();
                        grassChanged = true;
                    }
                }
                else if (option.Index == displacementBase)
                {
                    // Same text prompt as grass; only a string result changes the displacement.
                    var getString = new GetString();
                    if (getString.Get() == GetResult.String)
                    {
                        sDisplacement = getString.StringResult();
                        displacementChanged = true;
                    }
                }
                else if (option.Index == visibleToCameraBase)
                {
                    visibleToCameraChanged = true;
                }
                else if (option.Index == visibleInReflectionBase)
                {
                    visibleInReflectionChanged = true;
                }
                else if (option.Index == visibleInRefractionBase)
                {
                    visibleInRefractionChanged = true;
                }
                else if (option.Index == visibleToIndirectBase)
                {
                    visibleToIndirectChanged = true;
                }
                else if (option.Index == castShadowsBase)
                {
                    // The new value is in rCastShadows.CurrentValue and is applied to the Rhino
                    // attribute later.
                    castShadowsChanged = true;
                }
                else if (option.Index == booleanBase)
                {
                    // Boolean index and result are updated together so the next pass shows the new
                    // choice as current.
                    bIndex = gOpt.Option().CurrentListOptionIndex;
                    booleanResult = boolList[bIndex];
                    booleanChanged = true;
                }
                else if (option.Index == captureShadowsBase)
                {
                    captureShadowsChanged = true;
                }
                else if (option.Index == subdivisionLevelBase)
                {
                    subdivisionLevelChanged = true;
                }
                else if (option.Index == subdivisionIprLevelBase)
                {
                    subdivisionIprLevelChanged = true;
                }
                else if (option.Index == subdivisionSchemeBase)
                {
                    sIndex = gOpt.Option().CurrentListOptionIndex;
                    sResult = sList[sIndex];
                    subdivisionSchemeChanged = true;
                }
                else if (option.Index == subdivisionVtxBoundaryInterpBase)
                {
                    vbIndex = gOpt.Option().CurrentListOptionIndex;
                    vbResult = vbList[vbIndex];
                    subdivisionVtxBoundaryInterpChanged = true;
                }
                else if (option.Index == subdivisionFvarLinearInterpASBase)
                {
                    fIndex = gOpt.Option().CurrentListOptionIndex;
                    fResult = fList[fIndex];
                    subdivisionFvarLinearInterpChanged = true;
                }
                else if (option.Index == subdivisionTriSubdivBase)
                {
                    tsIndex = gOpt.Option().CurrentListOptionIndex;
                    tsResult = tsList[tsIndex];
                    subdivisionTriSubdivChanged = true;
                }
                else if (option.Index == subdivisionMaxMemoryBase)
                {
                    subdivisionMaxMemoryChanged = true;
                }
                else if (option.Index == topFaceBase)
                {
                    tfIndex = gOpt.Option().CurrentListOptionIndex;
                    tfResult = tfList[tfIndex];
                    topFaceChanged = true;
                }
            }

            // A flag is set whenever the user clicks an option, even if the picked value equals
            // the stored one, so picking the same value again still writes it.
            var anyChanged = rAChanged || rChanged || radiusChanged || tChanged || nChanged || smoothAngleChanged || flipNormalsChanged ||
                                grassChanged || displacementChanged || visibleToCameraChanged || visibleInReflectionChanged || visibleInRefractionChanged ||
                                visibleToIndirectChanged || castShadowsChanged || booleanChanged || captureShadowsChanged || subdivisionLevelChanged ||
                                subdivisionIprLevelChanged || subdivisionSchemeChanged || subdivisionVtxBoundaryInterpChanged || subdivisionFvarLinearInterpChanged ||
                                subdivisionTriSubdivChanged || subdivisionMaxMemoryChanged || topFaceChanged;
            if (anyChanged)
            {
                // Each flagged property is written to every selected object, not only the first
                // one whose values were shown. Unflagged properties keep each object's own value.
                foreach (var rhinoObject in objs)
                {
                    if (rAChanged)
                        UI.OnApplyChangeToModel(rhinoObject, "bella.mesh.renderAs", rAResult, "mesh");
                    if (rChanged)
                        UI.OnApplyChangeToModel(rhinoObject, "bella.mesh.rounding", rResult, "relative");
                    // Number and toggle values come from CurrentValue, which the prompt updated
                    // through the ref binding.
                    if (radiusChanged)
                        UI.OnApplyChangeToModel(rhinoObject, "bella.mesh.radius", rRadius.CurrentValue, 0.0);
                    if (tChanged)
                        UI.OnApplyChangeToModel(rhinoObject, "bella.mesh.terminator", tResult, "smooth");
                    if (nChanged)
                        UI.OnApplyChangeToModel(rhinoObject, "bella.mesh.normals", nResult, "smooth");
                    if (smoothAngleChanged)
                        UI.OnApplyChangeToModel(rhinoObject, "bella.mesh.smoothAngle", rSmoothAngle.CurrentValue, 40.0);
                    if (flipNormalsChanged)
                        UI.OnApplyChangeToModel(rhinoObject, "bella.mesh.flipNormals", rFlipNormals.CurrentValue, false);
                    if (grassChanged)
                        UI.OnApplyChangeToModel(rhinoObject, "bella.mesh.grass", sGrass, "");
                    if (displacementChanged)
                        UI.OnApplyChangeToModel(rhinoObject, "bella.mesh.displacement", sDisplacement, "");

                    if (visibleToCameraChanged)
                        UI.OnApplyChangeToModel(rhinoObject, "bella.renderFlags.visibleToCamera", rVisibleToCamera.CurrentValue, true);
                    if (visibleInReflectionChanged)
                        UI.OnApplyChangeToModel(rhinoObject, "bella.renderFlags.visibleInReflection", rVisibleInReflection.CurrentValue, true);
                    if (visibleInRefractionChanged)
                        UI.OnApplyChangeToModel(rhinoObject, "bella.renderFlags.visibleInRefraction", rVisibleInRefraction.CurrentValue, true);
                    if (visibleToIndirectChanged)
                        UI.OnApplyChangeToModel(rhinoObject, "bella.renderFlags.visibleToIndirect", rVisibleToIndirect.CurrentValue, true);
                    // Cast shadows is assigned directly on the object's Rhino attributes instead
                    // of going through OnApplyChangeToModel.
                    if (castShadowsChanged)
                        rhinoObject.Attributes.CastsShadows = rCastShadows.CurrentValue;
                    if (captureShadowsChanged)
                        UI.OnApplyChangeToModel(rhinoObject, "bella.renderFlags.captureShadows", rCaptureShadows.CurrentValue, false);

                    if (booleanChanged)
                        UI.OnApplyChangeToModel(rhinoObject, "bella.renderFlags.boolean", booleanResult, "off");
                    if (subdivisionLevelChanged)
                        UI.OnApplyChangeToModel(rhinoObject, "bella.mesh.subdivisionLevel", rSubdivisionLevel.CurrentValue, -1);
                    if (subdivisionIprLevelChanged)
                        UI.OnApplyChangeToModel(rhinoObject, "bella.mesh.subdivisionIprLevel", rSubdivisionIprLevel.CurrentValue, -1);
                    if (subdivisionSchemeChanged)
                        UI.OnApplyChangeToModel(rhinoObject, "bella.mesh.subdivisionScheme", sResult, "catmark");
                    if (subdivisionVtxBoundaryInterpChanged)
                        UI.OnApplyChangeToModel(rhinoObject, "bella.mesh.subdivisionVtxBoundaryInterp", vbResult, "edgesAndCorners");
                    if (subdivisionFvarLinearInterpChanged)
                        UI.OnApplyChangeToModel(rhinoObject, "bella.mesh.subdivisionFvarLinearInterp", fResult, "cornersPlus2");
                    if (subdivisionTriSubdivChanged)
                        UI.OnApplyChangeToModel(rhinoObject, "bella.mesh.subdivisionTriSubdiv", tsResult, "smooth");
                    if (subdivisionMaxMemoryChanged)
                        UI.OnApplyChangeToModel(rhinoObject, "bella.mesh.subdivisionMaxMemory", rSubdivisionMaxMemory.CurrentValue, 128);

                    if (topFaceChanged)
                        UI.OnApplyChangeToModel(rhinoObject, "bella.box.topFace", tfResult, "on");

                    // Called once per object, after all of that object's flagged writes.
                    util.UpdateViewport(rhinoObject);

                    // Runs only when at least one option changed, so a run with no changes leaves
                    // the document's modified state alone.
                    doc.Modified = true;
                }
            }

            // Success is returned both when changes were written and when the user ended the
            // prompt without touching any option.
            return Result.Success;
        }
    }
}
