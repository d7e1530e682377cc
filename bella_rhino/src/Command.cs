/*
 * Defines the Bella commands: a base that names each command after its class, an export command,
 * and two option editors for camera focus and light settings. Export asks for a file extension,
 * builds a Bella scene from the document through util and ChangeQueue, writes it, and then
 * launches the bundled Bella GUI on the written file. The camera and light commands read stored
 * bella.* values with defaults through UI.GetValue. They let the user change one option per run
 * and write back only the changed keys through UI.OnApplyChangeToModel before marking the document
 * modified.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace bella_rhino
{
    /// <summary>
    /// Both names come from the concrete class name, so renaming a subclass also renames the
    /// command that users type.
    /// </summary>
    public abstract class BellaCommand : Command
    {
        public override string EnglishName
        {
            get { return GetType().Name; }
        }

        public override string LocalName
        {
            get { return GetType().Name; }
        }
    }

    [System.Runtime.InteropServices.Guid("4B6DA336-1205-4FE1-BE50-E3BA08CF6460")]
    public class BellaExport : BellaCommand
    {
        /// <summary>
        /// Each constructor call overwrites this field, so Instance returns the latest command
        /// object.
        /// </summary>
        static BellaExport _instance;
        public BellaExport()
        {
            _instance = this;
        }

        ///<summary>The only instance of the BellaExport command.</summary>
        public static BellaExport Instance
        {
            get { return _instance; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Offers the Bella scene extensions as a list option that defaults to .bsx, which is
            // entry 0 in the list.
            var gxExt = new GetOption();
            gxExt.SetCommandPrompt("Export Options");
            gxExt.ClearCommandOptions();
            gxExt.ClearDefault();
            gxExt.AcceptNothing(true);
            var extName = "Ext";
            var extsBella = new List<string>() { ".bsx", ".bsa", ".bsz" };
            var extBellaIndex = extsBella.IndexOf(".bsx");
            var extBella = extsBella[extBellaIndex];
            var extOptionIndex = gxExt.AddOptionList(extName, extsBella, extBellaIndex);
            // Loops so the user can switch the extension any number of times. Pressing Enter
            // yields no option, which ends the loop and starts the export. A cancel returns its
            // non-success result at once.
            while (true)
            {
                gxExt.Get();
                if (gxExt.CommandResult() != Result.Success)
                    return gxExt.CommandResult();
                var option = gxExt.Option();
                if (null == option) break;
                if (option.Index == extOptionIndex)
                {
                    // CurrentListOptionIndex is the entry picked this round, so extBella always
                    // matches the latest choice.
                    extBellaIndex = gxExt.Option().CurrentListOptionIndex;
                    extBella = extsBella[extBellaIndex];
                }
            }

            var scene = util.CreateScene(doc);
            // Empty or null notes add nothing. Otherwise the notes become a string node named
            // notes, appended to the world's children.
            if (!string.IsNullOrEmpty(doc.Notes))
            {
                var notesNode = scene.createNode("string", "notes");
                var notesSink = scene.world()["children"].appendElement();
                notesNode["value"] = doc.Notes;
                notesSink.set(notesNode);
            }
            
            // The queue gets the document's unit scale, its serial number and a view built from
            // the active viewport. CreateWorldWithLights runs before ApplyRenderSettingsToScene,
            // so the render settings are applied to the world the queue built.
            var queue = new ChangeQueue(scene, util.DocScale(doc), doc.RuntimeSerialNumber, new ViewInfo(doc.Views.ActiveView.ActiveViewport), null, false, false);
            queue.CreateWorldWithLights(true, true, false);
            queue.ReportExportPerf();
            util.ApplyRenderSettingsToScene(doc, scene);
            
            // Example: location C:/out/scene.bsa with output name car becomes C:/out/car.bsa, and
            // the extension step below then turns it into C:/out/car.bsx when .bsx was chosen.
            var filename = scene.location();
            var outname = scene.outputName();
            // With the output name untitled, the file name from the scene location is kept
            // unchanged.
            if (outname != "untitled")
            {
                var dir = bella.fs.Path.dir(filename);
                var name = bella.fs.Path.file(filename);
                var ext = bella.fs.Path.ext(filename, true);
                filename = bella.fs.Path.join(dir, outname + ext);
            }
            // The chosen extension always replaces whatever extension the path had.
            filename = Path.ChangeExtension(filename, extBella);
            
            var t0 = DateTime.Now;
            // A failed write logs the path and returns Failure before the GUI is launched. The
            // elapsed time is logged only on success.
            if (!scene.write(filename))
            {
                bella.bella.logError("failed to write: {0}", filename);
                return Result.Failure;
            }
            bella.bella.logInfo("wrote {0} in {1}.", filename, Extensions.Format(DateTime.Now - t0));
            
            // The GUI executable is looked up in a bella folder next to this plugin's assembly.
            var exe = Assembly.GetExecutingAssembly().Location;
            var dir2 = Path.Combine(Path.GetDirectoryName(exe), "bella");
            var exe2 = Path.Combine(dir2, "bella_gui");
            // On Windows .exe is appended. On macOS the path points inside the app bundle's MacOS
            // folder. On any other system the bare name is used.
            if (HostUtils.RunningOnWindows) exe2 += ".exe";
            else if (HostUtils.RunningOnOSX) exe2 += ".app/Contents/MacOS/bella_gui";
            var args = new bella.StringVector();
            args.Add("-i:" + bella.fs.Path.quote(filename));
            // The quoted file is always passed with -i:, and -r is added only when the beauty pass
            // has startRendering set.
            var render = scene.beautyPass()["startRendering"].asBool();
            if (render) args.Add("-r");
            
            // A non-zero code from execV is reported with the full command line and turns into
            // Failure.
            var code = bella.os.execV(exe2, args, false);
            if (code != 0)
            {
                bella.bella.logError("failed to start Bella GUI: {0} {1}", exe2, args.join(" "));
                return Result.Failure;
            }

            return Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("514E1AB3-910F-4635-89A6-447E6E4403FF")]
    [CommandStyle(Style.ScriptRunner)]
    public class BellaCameraProperties : BellaCommand
    {
        /// <summary>
        /// The same last-constructed-instance pattern as the other commands.
        /// </summary>
        static BellaCameraProperties _instance;
        public BellaCameraProperties()
        {
            _instance = this;
        }

        ///<summary>The only instance of the BellaCameraProperties command.</summary>
        public static BellaCameraProperties Instance
        {
            get { return _instance; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The null-conditional chain makes a missing document, view list or active view all
            // end up here and return Nothing.
            var view = doc?.Views?.ActiveView;
            if (null == view)
            {
                bella.bella.logError("There is no active view.");
                return Result.Nothing;
            }

            var vport = view?.ActiveViewport;
            if (null == vport)
            {
                bella.bella.logError("There is no active viewport.");
                return Result.Nothing;
            }

            // Get is called once, so each run of this command changes at most one setting.
            var go = new GetOption();
            go.SetCommandPrompt(EnglishName.ToTitleCase());
            go.AcceptNothing(true);
            go.AcceptPoint(true);
            go.AcceptNumber(true, true);
            go.AcceptString(true);
            go.ClearCommandOptions();

            // These defaults match the ones passed when writing back, so an unset key reads as
            // manual, 0 and an empty object list.
            var fmode0 = UI.GetValue(vport, "bella.camera.focusMode", "manual");
            var fdist0 = UI.GetValue(vport, "bella.camera.focusDist", 0.0);
            var fobjs0 = UI.GetValue(vport, "bella.camera.focusObjects", string.Empty);

            var viewNamesFocusMode = "focusMode";
            var viewModesFocusMode = new List<string>() { "pinhole", "manual", "objects" };
            var focusModeIndex = viewModesFocusMode.IndexOf(fmode0);
            var focusModeOptionIndex = go.AddOptionList(viewNamesFocusMode, viewModesFocusMode, focusModeIndex);
            bool focusModeChanged = false;

            var viewNamesFocusDist = "focusDist";
            // The lower limit of 0 keeps the prompt from accepting negative focus distances.
            var viewValueFocusDist = new OptionDouble(fdist0, true, 0);
            // The option is passed by ref, so after Get its CurrentValue holds the number the user
            // typed, which is read below.
            var focusDistOptionIndex = go.AddOptionDouble(viewNamesFocusDist, ref viewValueFocusDist);
            bool focusDistChanged = false;

            var viewNamesFocusObjs = "focusObjects";
            var focusObjsOptionIndex = go.AddOption(viewNamesFocusObjs, fobjs0);
            bool focusObjsChanged = false;

            // These two are actions rather than stored values; each opens a follow-up prompt.
            var optSelectFocus = go.AddOption("selectFocus");
            var optSelectObjs = go.AddOption("selectObjects");

            go.Get();
            if (go.CommandResult() != Result.Success)
                return go.CommandResult();

            var option = go.Option();
            // Pressing Enter without choosing an option returns Cancel, and nothing is written.
            if (null == option)
                return Result.Cancel;

            if (option.Index == focusModeOptionIndex)
            {
                focusModeIndex = go.Option().CurrentListOptionIndex;
                fmode0 = viewModesFocusMode[focusModeIndex];
                focusModeChanged = true;
            }
            else if (option.Index == focusDistOptionIndex)
            {
                fdist0 = viewValueFocusDist.CurrentValue;
                focusDistChanged = true;
            }
            else if (option.Index == focusObjsOptionIndex)
            {
                fobjs0 = go.Option().StringOptionValue;
                focusObjsChanged = true;
            }
            else if (option.Index == optSelectFocus)
            {
                var gp = new GetPoint();
                gp.SetCommandPrompt("Select a point to focus");
                gp.AcceptNothing(true);
                gp.AcceptPoint(true);
                gp.AcceptNumber(true, true);
                var point = gp.Get();
                // A picked point gives the straight-line distance from the camera. Example: camera
                // at (0,0,10) and point at (0,0,0) give 10. A typed number is used as is, and
                // Enter resets the distance to 0.
                if (GetResult.Point == point) fdist0 = (gp.Point() - vport.CameraLocation).Length;
                else if (GetResult.Number == point) fdist0 = gp.Number();
                else if (GetResult.Nothing == point) fdist0 = 0;
                else return Result.Cancel;
                focusDistChanged = true;
            }
            else if (option.Index == optSelectObjs)
            {
                var g = new GetObject();
                g.SetCommandPrompt("Select 0-2 objects to focus");
                g.AcceptNothing(true);
                g.AcceptString(true);
                // Accepts between 0 and 2 objects. A typed string is also accepted instead of a
                // selection.
                var objs = g.GetMultiple(0, 2);
                if (GetResult.Nothing == objs) fobjs0 = string.Empty;
                else if (GetResult.String == objs) fobjs0 = g.StringResult();
                else if (GetResult.Object == objs) fobjs0 = g.ObjectCount == 0 ? string.Empty : string.Join(",", g.Objects().Select(x => x.ObjectId.ToString()).ToList());
                else return Result.Cancel;
                focusObjsChanged = true;
            }

            // Only keys whose flag is set are written, so the other stored values stay as they
            // were.
            var changed = focusModeChanged || focusDistChanged || focusObjsChanged;
            if (changed)
            {
                if (focusModeChanged) UI.OnApplyChangeToModel(vport, "bella.camera.focusMode", fmode0, "manual");
                if (focusDistChanged) UI.OnApplyChangeToModel(vport, "bella.camera.focusDist", fdist0, 0.0);
                if (focusObjsChanged) UI.OnApplyChangeToModel(vport, "bella.camera.focusObjects", fobjs0, string.Empty);
                // The viewport refresh is requested only after all keys are written, and only when
                // something changed.
                ChangeQueue.UpdateViewports(vport.Id);
                doc.Modified = true;
            }
            return Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("6F308C20-A348-419A-AC34-3B44D9634A07")]
    [CommandStyle(Style.ScriptRunner)]
    public class BellaLightProperties : BellaCommand
    {
        static BellaLightProperties _instance;
        public BellaLightProperties()
        {
            _instance = this;
        }

        ///<summary>The only instance of the BellaLightProperties command.</summary>
        public static BellaLightProperties Instance
        {
            get { return _instance; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetOption();
            // Passing true as the first argument includes lights in the selection query. Without
            // it, the light filter would find nothing.
            var lightObjRefs = doc.Objects.GetSelectedObjects(true, false).Where(x => x.ObjectType == ObjectType.Light).ToList();
            if (null == lightObjRefs || 0 == lightObjRefs.Count)
                return Result.Nothing;
            var lightObj = lightObjRefs.FirstOrDefault();
            if (null == lightObj)
                return Result.Nothing;
            
            go.SetCommandPrompt(EnglishName.ToTitleCase());
            go.ClearCommandOptions();
            go.ClearDefault();
            go.AcceptNothing(true);
            go.AcceptString(true);
            // Values are read from the first selected light only and shown as the option defaults.
            // Any change is then written to every selected light.
            var multiplier0 = UI.GetValue(lightObj, "bella.light.multiplier", 1.0);
            var size0 = UI.GetValue(lightObj, "bella.light.size", 1.0);
            var radius0 = UI.GetValue(lightObj, "bella.light.radius", 0.0);
            var output0 = UI.GetValue(lightObj, "bella.light.output", "absolute");
            var iesPath0 = UI.GetValue(lightObj, "bella.light.iesPath", "");
            
            var optNameMultiplier = "multiplier";
            // Multiplier and radius have a lower limit of 0. Size uses this constructor to get
            // both a lower and an upper limit, 0 to 120.
            var optValueMultiplier = new OptionDouble(multiplier0, true, 0);
            var optMultiplierIndex = go.AddOptionDouble(optNameMultiplier, ref optValueMultiplier);
            bool optMultiplierChanged = false;
            
            var optNameSize = "size";
            var optValueSize = new OptionDouble(size0, 0, 120);
            var optSizeIndex = go.AddOptionDouble(optNameSize, ref optValueSize);
            bool optSizeChanged = false;
            
            var optNameRadius = "radius";
            var optValueRadius = new OptionDouble(radius0, true, 0);
            var optRadiusIndex = go.AddOptionDouble(optNameRadius, ref optValueRadius);
            bool optRadiusChanged = false;
            
            var optNameOutput = "output";
            var optValueOutput = new List<string>() { "absolute", "scaleByArea" };
            var outputIndex = optValueOutput.IndexOf(output0);
            var outputVal = optValueOutput[outputIndex];
            var outputOptionIndex = go.AddOptionList(optNameOutput, optValueOutput, outputIndex);
            bool outputChanged = false;
            
            var optNameIesPath = "iesPath";
            var optValueIesPath = "";
            var optIesPathIndex = go.AddOption(optNameIesPath, iesPath0);
            bool optIesPathChanged = false;
            
            // Only one option is handled per run, as in the camera command.
            go.Get();
            if (go.CommandResult() != Result.Success)
                return go.CommandResult();
            
            var option = go.Option();
            if (null == option)
                return Result.Cancel;
            
            // The double options update their values through the ref passed to AddOptionDouble, so
            // only a flag is set here. CurrentValue is read when applying.
            if (option.Index == optMultiplierIndex)
            {
                optMultiplierChanged = true;
            }
            else if (option.Index == optSizeIndex)
            {
                optSizeChanged = true;
            }
            else if (option.Index == optRadiusIndex)
            {
                optRadiusChanged = true;
            }
            else if (option.Index == outputOptionIndex)
            {
                outputIndex = go.Option().CurrentListOptionIndex;
                outputVal = optValueOutput[outputIndex];
                outputChanged = true;
            }
            else if (option.Index == optIesPathIndex)
            {
                // The path is asked for in a separate string prompt. Any result other than a
                // string leaves the flag unset, so nothing is written.
                var gs = new GetString();
                var getres = gs.Get();
                if (GetResult.String == getres)
                {
                    optValueIesPath = gs.StringResult();
                    optIesPathChanged = true;
                }
            }

            var changed = optMultiplierChanged || optSizeChanged || optRadiusChanged || outputChanged || optIesPathChanged;
            if (changed)
            {
                // Each selected light gets the same changed keys. Unchanged keys are left alone,
                // so lights that differed before keep their own values.
                foreach (var objRef in lightObjRefs)
                {
                    if (optMultiplierChanged) UI.OnApplyChangeToModel(objRef, "bella.light.multiplier", optValueMultiplier.CurrentValue, 1.0);
                    if (optSizeChanged) UI.OnApplyChangeToModel(objRef, "bella.light.size", optValueSize.CurrentValue, 1.0);
                    if (optRadiusChanged) UI.OnApplyChangeToModel(objRef, "bella.light.radius", optValueRadius.CurrentValue, 0.0);
                    if (outputChanged) UI.OnApplyChangeToModel(objRef, "bella.light.output", outputVal, "absolute");
                    if (optIesPathChanged) UI.OnApplyChangeToModel(objRef, "bella.light.iesPath", optValueIesPath, "");
                    // While rendering in the viewport, ReceivesShadows is flipped and committed,
                    // then restored and committed again. The light sees two attribute commits, but
                    // its final shadow setting is unchanged. The finally block restores the flag
                    // even if the first commit throws.
                    if (ChangeQueue.RenderingInViewport)
                    {
                        var ReceiveShadows = objRef.Attributes.ReceivesShadows;
                        try
                        {
                            objRef.Attributes.ReceivesShadows = !ReceiveShadows;
                            objRef.CommitChanges();
                        }
                        finally
                        {
                            objRef.Attributes.ReceivesShadows = ReceiveShadows;
                            objRef.CommitChanges();
                        }
                    }
                    // The document is flagged as modified once a change has been applied to at
                    // least one light.
                    doc.Modified = true;
                }
            }
            return Result.Success;
        }
    }
}
