/*
 * Exports the current document to a Bella scene file. It creates a scene and runs an option loop
 * for directory, name, extension and GUI launch, then fills the scene from the document's objects,
 * render settings and passes. It checks referenced files, adds cameras for inactive viewports and
 * named views, and wraps every camera in its own local xform. Finally it writes the file and can
 * start the Bella GUI on it. The scene is disposed in the finally block on every return path.
 */
namespace bella_rhino.Commands
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Drawing.Printing;
  using bella;
  using Rhino;
  using Rhino.Commands;
  using Rhino.Geometry;
  using Rhino.Input;
  using Rhino.Input.Custom;
  using Rhino.UI;
  using System.Reflection;
  using System.Runtime.InteropServices;
  using fs = bella.fs;
  using os = bella.os;

  /// <summary>
  /// Export current Rhino scene to a Bella File.
  /// </summary>
  [Guid("4B6DA336-1205-4FE1-BE50-E3BA08CF6460")]
  [CommandStyle(Style.ScriptRunner)]
  public class BellaExport : BellaCommand
  {
    /// <summary>
    /// Set by the constructor, so Instance returns the most recently constructed command object.
    /// </summary>
    private static BellaExport _instance;

    public BellaExport()
    {
      _instance = this;
    }

    ///<summary>The only instance of the BellaExport command.</summary>
    public static BellaExport Instance => _instance;

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      var scene = util.CreateScene(doc);

      // Builds an xform, camera, sensor and thinLens node whose names join the prefix with a hash
      // of the view name. It parents them under viewsXform, lets ChangeQueue.ExportView fill them
      // from the view, then labels all four "Name (type)".
      void createExportView(Rhino.DocObjects.ViewInfo viewInfo, string prefix, string type, Node viewsXform)
      {
        var hash = bella.hashString(viewInfo.Name);
        var xform = scene.createNode("xform", prefix + "_" + hash);
        var camera = scene.createNode("camera", prefix + "_c_" + hash);
        xform.parentTo(viewsXform);
        camera.parentTo(xform);
        camera["sensor"] = scene.createNode("sensor", prefix + "_s_" + hash);
        camera["lens"] = scene.createNode("thinLens", prefix + "_l_" + hash);
        ChangeQueue.ExportView(viewInfo, doc, scene, camera, xform);
        var displayName = viewInfo.Name + " (" + type + ")";
        xform.setDisplayName(displayName);
        camera.setDisplayName(displayName);
        camera["sensor"].asNode().setDisplayName(displayName);
        camera["lens"].asNode().setDisplayName(displayName);
      }

      try
      {
        // The defaults come from the scene's stored location and output name, so the prompt starts
        // from where the scene was last saved.
        var path = scene.location();
        var fname = scene.outputName(false);
        var dir = fs.Path.dir(path, false); // default to last save location

        var go = new GetOption();
        go.SetCommandPrompt("Export Options");
        go.ClearCommandOptions();
        go.ClearDefault();
        // Accepting nothing lets Enter end the loop: Get then returns no option and the loop
        // breaks.
        go.AcceptNothing(true);

        var fileExts = new List<string> { ".bsx", ".bsa", ".bsz" };
        // Looks up ".bsx" in the list just built, so the starting index is 0.
        var extInd = fileExts.IndexOf(".bsx");
        var ext = fileExts[extInd];

        var startGUI = true;
        var startGUIOpt = new OptionToggle(startGUI, "No", "Yes");

        while (true)
        {
          // Options are re-added on every pass so the prompt shows the values from the latest
          // edit.
          go.ClearCommandOptions();
          var dirOpt = go.AddOption("dir", dir);
          var nameOpt = go.AddOption("name", fname);
          var extOpt = go.AddOptionList("ext", fileExts, extInd);
          var browseOpt = go.AddOption("browse");
          var startGUIIndex = go.AddOptionToggle("startGUI", ref startGUIOpt);

          go.Get();
          var cret = go.CommandResult();
          // A cancelled prompt returns its non-success result at once; the finally block still
          // disposes the scene.
          if (cret != Result.Success) return cret;
          var opt = go.Option();
          if (opt == null) break; // we're done, Exit Loop

          // These options only show their current value; the new one is asked for.
          string AskString(string current) { var gs = new GetString(); return gs.Get() == GetResult.String ? gs.StringResult() : current; }
          if (opt.Index == dirOpt) dir = AskString(dir);
          else if (opt.Index == nameOpt) fname = AskString(fname);
          else if (opt.Index == extOpt)
          {
            // The chosen list entry is read from the selected option and mapped back to the
            // extension string.
            extInd = go.Option().CurrentListOptionIndex;
            ext = fileExts[extInd];
          }
          else if (opt.Index == startGUIIndex) startGUI = startGUIOpt.CurrentValue;
          else if (opt.Index == browseOpt)
          {
            var xs = new List<string> { ".bsx", ".bsa", ".bsz" };
            var filters = new List<string>
            {
              "BSX Files (*.bsx)|*.bsx",
              "BSA Files (*.bsa)|*.bsa",
              "BSZ Files (*.bsz)|*.bsz"
            };
            // With the three extensions, extSummary is ".bsx,*.bsa,*.bsz" and extPattern is
            // ".bsx;*.bsa;*.bsz". The first filter is therefore "All
            // (*.bsx,*.bsa,*.bsz)|*.bsx;*.bsa;*.bsz", followed by one filter per type.
            var extSummary = string.Join(",*", xs.ToArray());
            var extPattern = string.Join(";*", xs.ToArray());
            var sfd = new SaveFileDialog();
            sfd.Filter = $"All (*{extSummary})|*{extPattern}|" + string.Join("|", filters.ToArray());
            sfd.FileName = fname + ext;
            if (sfd.ShowSaveDialog())
            {
              var fdir = fs.Path.dir(sfd.FileName, false) ?? "";
              var ffile = fs.Path.file(sfd.FileName, false, false) ?? "";

              // The extension is lowercased, and ".bsx" is used when none is returned. When no
              // known extension matches, FindIndex gives -1 and ext falls back to index 0.
              var fext = fs.Path.ext(sfd.FileName, true)?.ToLowerInvariant() ?? ".bsx";
              dir = fdir;
              fname = ffile;
              extInd = xs.FindIndex(x => fext.Contains(x.ToLowerInvariant()));
              ext = xs[extInd >= 0 ? extInd : 0];
            }
          }
        }

        // export Rhino doc notes
        if (!string.IsNullOrEmpty(doc.Notes))
        {
          // The notes go into a string node named "rh_notes", attached through a new element
          // appended to the world's children.
          var node = scene.createNode("string", "rh_notes");
          var root = scene.world();
          var rootChildren = root["children"];
          var nodeInput = rootChildren.appendElement();
          node["value"] = doc.Notes;
          nodeInput.set(node);
        }

        using (var view = new Rhino.Render.RenderSourceView(doc))
        {
          // Without view info there is no camera source, so the export stops after logging the
          // reason.
          var info = view.GetViewInfo();
          if (info == null)
          {
            bella.logError(Extensions.GetRenderSourceError(doc));
            return Result.Failure;
          }
          // export all objects in scene
          using (var queue = new ChangeQueue(null, scene, util.DocScale(doc), doc.RuntimeSerialNumber, info, null, false, false))
          {
            // ForExport is set before the world is built so the build runs with it in effect.
            queue.ForExport = true;
            queue.CreateWorldWithLights(true, true, false, 0);
            queue.ReportExportPerf();
          }

          // Render settings are applied after the objects and lights have been added to the scene.
          util.ApplyRenderSettingsToScene(doc, scene, true, false);

          // Passes/Channels need to be set in the scene
          BellaPassesSection.WriteScene(doc.RenderSettings, scene);
          BellaPassesSection.EnsureRenderChannels(doc.RenderSettings);

          // Once scene is connected, clear nodes to save memory
          scene.clearNodes(true);

          // Collects every "inputPath" dependency in the scene. Blank paths are skipped; any path
          // that is not an existing file is kept as missing.
          StringVector paths = new StringVector();
          paths.Add("inputPath");

          var missingPaths = new NodeVector();
          foreach (var matDep in scene.stateDependencies(paths, true))
          {
            var path2 = matDep.asPath();
            if (string.IsNullOrWhiteSpace(path2))
              continue;

            if (!fs.isFile(path2))
              missingPaths.Add(matDep);
          }

          if (missingPaths.Count > 0)
          {
            bella.logInfo("one or more referenced files could not be found:", missingPaths.Count);
            bella.logInfo("------------------------------------------------");
            missingPaths.ToList().ForEach(x => bella.logInfo(" @ {0} '{1}': {2}", x.label(), x.displayName(), x.asPath()));
            bella.logInfo("------------------------------------------------");

            // With strictExport on, any missing file aborts the export. Otherwise each missing
            // path is set to "" so the file is still written.
            if (scene.settings()["strictExport"].asBool())
            {
              bella.logInfo("to allow export, you can either fix these paths, or disable Strict Export in Render Settings.");
              return Result.Failure;
            }

            bella.logInfo("Strict Export is disabled, so these paths will be cleared in the exported file.");
            foreach (var node in missingPaths)
              node.setPath("");
          }

          scene.camera().setDisplayName(scene.camera().displayName() + " (viewport)"); // never a named view

          {
            // Export inactive viewports
            var views = doc.Views.ToArray();
            // Selects every view with an active viewport other than the document's active one. If
            // there is no active view, the ID comparison is against null and all such views
            // qualify.
            var inactiveViews =
              views
                .Where(x => x.ActiveViewport != null &&
                            x.ActiveViewportID != doc.Views?.ActiveView?.ActiveViewportID)
                .Select(x => new Rhino.DocObjects.ViewInfo(x.ActiveViewport));

            if (inactiveViews.Any())
            {
              // All inactive viewport cameras are grouped under one "rh_inactive_views" xform
              // beneath the world.
              var viewsXform = scene.rhCreateNode("xform", "rh_inactive_views");
              viewsXform.parentTo(scene.world());
              foreach (var inactiveInfo in inactiveViews)
                createExportView(inactiveInfo, "vp", "viewport", viewsXform);
            }
          }

          {
            // Export all named views, each one with a camera attached beneath a layout node
            if (doc.NamedViews.Count > 0)
            {
              // Named views get their own "rh_named_views" xform, parallel to the inactive
              // viewports group.
              var viewsXform = scene.rhCreateNode("xform", "rh_named_views");
              viewsXform.parentTo(scene.world());
              foreach (var namedInfo in doc.NamedViews)
                createExportView(namedInfo, "nv", "named", viewsXform);
            }
          }

          // Each camera is moved under a new xform named after its parent plus "_local", which is
          // then put under the old parent. For example, parent "vp_42" holding a camera becomes
          // vp_42 -> vp_42_local -> camera.
          foreach (Path p in scene.paths("camera"))
          {
            Node parent = p.parent();
            Node item = p.leaf();

            Node localXform = scene.createNode("xform", parent.name() + "_local", "local");
            item.unparentFrom(parent);
            item.parentTo(localXform);
            localXform.parentTo(parent);
          }

          // A failed mkDir is only logged; a resulting write failure is reported separately below.
          if (!fs.mkDir(dir))
            bella.logInfo("failed to create output dir: {0}", dir);

          // The final path is dir + name + ext with scene macros expanded, and it is stored as the
          // scene location before writing.
          path = fs.Path.join(dir, fname + ext);
          path = scene.applyMacros(path);
          scene.setLocation(path);

          var now = DateTime.Now;
          if (!scene.write(path))
          {
            bella.logError("failed to write: {0}", path);
            return Result.Failure;
          }

          // Elapsed time is measured from just before scene.write.
          bella.logInfo("wrote {0} in {1}.", path, (DateTime.Now - now).Format());
          if (!startGUI)
            return Result.Success;

          // NOTE: exe extension is NOT needed on Mac.
          var exe = Assembly.GetExecutingAssembly().Location;
          var asmLoc = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(exe), "bella");
          var guiExe = System.IO.Path.Combine(asmLoc, "bella_gui");
          if (Rhino.Runtime.HostUtils.RunningOnWindows) guiExe += ".exe";
          else if (Rhino.Runtime.HostUtils.RunningOnOSX) guiExe += ".app/Contents/MacOS/bella_gui";

          // The GUI gets the quoted scene path via -i:, plus -r when the beauty pass has
          // startRendering set.
          var guiArgs = new StringVector { "-i:" + fs.Path.quote(path) };
          if (scene.beautyPass()["startRendering"].asBool()) guiArgs.Add("-r");

          // Copies the current environment as KEY=VALUE entries for the child process; any
          // exception while reading it leaves the list empty.
          var guiEnv = new StringVector();
          try
          {
            foreach (object key in Environment.GetEnvironmentVariables().Keys)
            {
              if (key is string envKey &&
                  Environment.GetEnvironmentVariable(envKey) is string value)
              {
                guiEnv.Add(envKey + "=" + value);
              }
            }
          }
          catch
          {
            guiEnv = new StringVector();
          }

          // A nonzero return code from execV is treated as a failed launch.
          long guiRC = os.execV(guiExe, guiArgs, false, guiEnv);
          if (guiRC != 0)
          {
            bella.logError("failed to start Bella GUI: {0} {1}", guiExe, guiArgs.join(" "));
            return Result.Failure;
          }

          return Result.Success;
        }
      }
      finally
      {
        // Runs on every exit from the try, including cancelled prompts and failed writes.
        scene?.Dispose();
      }
    }
  }
}
