/*
 * Builds one shared, static bella Scene that holds a camera wired to a sensor, lenses and
 * tonemapper nodes, and uses its inputs as the schema for a Rhino view-properties page.
 * RemakeSection lays out one control per input under named headers, and EnableControls enables or
 * hides those controls from values stored in the viewport's UserDictionary. UpdatePage keeps the
 * current viewport, pushes its stored values into every control, then calls EnableControls.
 * ApplyChangeToModel writes an edit back to that dictionary, re-runs EnableControls for string and
 * bool inputs, and queues a viewport update unless UpdatePage is in progress.
 */
using System;
using System.Collections.Generic;
using static bella_rhino.UI;
using bella;
using Rhino;
using Rhino.DocObjects;
using Rhino.Runtime;
using Rhino.UI;
using Eto.Drawing;

namespace bella_rhino
{
  /// <summary>
  /// Only views get this page (see ShouldDisplay). The nodes below are static, so every instance of
  /// the page binds its controls to the same scene graph.
  /// </summary>
  class CameraPropsPage : ObjectPropertiesPage, IObjPropsPage, IDisposable
  {
    // Do not ever destroy the scene!
    static Scene _scene;
    /// <summary>
    /// Created once in the static constructor and exposed read-only through the public getters
    /// further down.
    /// </summary>
    static Node _camera;
    static Node _sensor;
    static Node _thinLens;
    /// <summary>
    /// An input of the thin lens node, not a node of its own, so the Aperture controls always
    /// address the thin lens's aperture.
    /// </summary>
    static Input _aperture;
    static Node _reinhard;
    static Node _aces;
    static Node _cameraResponse;
    static Node _falseColor;
    static Node _filmicHable;
    static Node _thickLens;
    public override string EnglishPageTitle => "Bella Camera";
    public override string LocalPageTitle => "Bella Camera";
    public override System.Drawing.Icon PageIcon(System.Drawing.Size sizeInPixels)
    {
      // Once disposed, no icon is returned.
      if (_disposed)
        return null;
      return Images.BellaPageIcon(sizeInPixels);
    }
    public override object PageControl => _section;
    public override bool SupportsSubObjects => false;
    public override bool AllObjectsMustBeSupported => true;
    public override PropertyPageType PageType => PropertyPageType.View;
    /// <summary>
    /// The page appears only when the event carries a view.
    /// </summary>
    public override bool ShouldDisplay(ObjectPropertiesPageEventArgs e)
    {
      if (e.View != null)
        return true;
      return false;
    }
    /// <summary>
    /// Replaced by each RemakeSection call and set to null in Dispose; EnableControls returns early
    /// while it is null.
    /// </summary>
    CameraPropsSection _section = null;
    bool _disposed = false;
    /// <summary>
    /// Set by UpdatePage; while this or _viewInfo is null, EnableControls and ApplyChangeToModel do
    /// nothing.
    /// </summary>
    Rhino.Display.RhinoViewport _viewPort = null;
    ViewInfo _viewInfo = null;
    /// <summary>
    /// True only while UpdatePage pushes stored values into controls, so any ApplyChangeToModel
    /// call made meanwhile skips queueing a viewport update.
    /// </summary>
    bool _updating = false;

    public static Scene Scene => _scene;
    public static Node Camera => _camera;
    public static Node Sensor => _sensor;
    public static Node ThinLens => _thinLens;
    public static Input Aperture => _aperture;
    public static Node Reinhard => _reinhard;
    public static Node Aces => _aces;
    public static Node CameraResponse => _cameraResponse;
    public static Node FalseColor => _falseColor;
    public static Node FilmicHable => _filmicHable;
    public static Node ThickLens => _thickLens;

    /// <summary>
    /// Attribute names that AddNodeUI leaves out of every tonemapper section; exposureBias is shown
    /// once, as a sensor input, instead.
    /// </summary>
    static readonly List<string> _ignoredTonemappingAttrs = new List<string>()
      { "name", "exposureBias" };

    /// <summary>
    /// Runs once, before the first use of the class, and builds the whole graph that all pages
    /// share.
    /// </summary>
    static CameraPropsPage()
    {
      _scene = new Scene();
      // We don't need any change monitoring or undo on this scene at all. As a matter of fact it'll crash if we do any kind of load or save.
      _scene.disableEvents();
      _scene.disableUndo();
      // Loads the definitions before any node below is created.
      _scene.loadDefs();

      Node nGlobal = _scene.global(true);
      Node nState = _scene.rhCreateNode("state");
      Node nSettings = _scene.rhCreateNode("settings");
      _camera = _scene.rhCreateNode("camera");
      _sensor = _scene.rhCreateNode("sensor");
      _thinLens = _scene.rhCreateNode("thinLens");
      _aperture = _thinLens["aperture"];
      _reinhard = _scene.rhCreateNode("reinhard");
      _aces = _scene.rhCreateNode("aces");
      _cameraResponse = _scene.rhCreateNode("cameraResponse");
      _falseColor = _scene.rhCreateNode("falseColor");
      _filmicHable = _scene.rhCreateNode("filmicHable");
      _thickLens = _scene.rhCreateNode("thickLens");
      // Appends an element only when the states array is empty, so index 0 always exists before
      // nState is stored there.
      if (nGlobal["states"].inputCount() == 0)
        nGlobal["states"].appendElement();
      nGlobal["states"][0] = nState;
      nGlobal["currentState"] = 0;
      nState["settings"] = nSettings;
      // The thin lens is the starting lens; EnableControls swaps in the thick lens when the view
      // asks for it.
      _camera["lens"] = _thinLens;
      _camera["sensor"] = _sensor;
      _scene.settings()["camera"] = _camera;

      // Fix-up sensor
      _sensor.removeInput("tonemapping");
      // Recreated as a string enum whose keys are the type names of the five tonemapper nodes, so
      // EnableControls can compare its value with each node's type() to pick the section to show.
      Input tonemapping = _sensor.createInput("tonemapping", AttrType.String);
      tonemapping.set("reinhard");
      tonemapping.setDefaultVal("reinhard");
      tonemapping.addEnumItem("reinhard", "Reinhard");
      tonemapping.addEnumItem("aces", "ACES");
      tonemapping.addEnumItem("cameraResponse", "Camera Response");
      tonemapping.addEnumItem("falseColor", "False Color");
      tonemapping.addEnumItem("filmicHable", "Filmic Hable");

      // The hard range allows 0 to 1000, while the slider's soft range covers only 0.25 to 2.
      Input exposureBias = _sensor.createInput("exposureBias", AttrType.Real);
      exposureBias.set(1.0);
      exposureBias.setDefaultVal(1.0);
      exposureBias.setHardMin(0.0);
      exposureBias.setSoftMin(0.25);
      exposureBias.setHardMax(1000.0);
      exposureBias.setSoftMax(2.0);
      exposureBias.setStep(0.01);
      exposureBias.setPrecision(2);
      exposureBias.setRealtime(true);

      // Focus
      Input focusMode = _camera.createInput("focusMode", AttrType.String);
      focusMode.setLabel("Mode");
      focusMode.set(CameraDefaults.FocusMode);
      focusMode.setDefaultVal(CameraDefaults.FocusMode);
      // EnableControls treats any value other than manual or objects, a missing one included, as
      // pinhole.
      focusMode.addEnumItem("pinhole", "Pinhole");
      focusMode.addEnumItem("manual", "Manual");
      focusMode.addEnumItem("objects", "Objects");
      focusMode.setHelp("Pinhole mode disables DOF by activating the pinhole lens, " +
        "Manual mode allows setting focus distance directly, and Objects mode accepts a selection of object IDs, which will " +
        "be used to determine the near/far focus distances.\n\nIn Objects mode, the Distance value is used as a percentage to shift focus between the near & far distances.");

      // The same value is a distance in Manual mode and a percentage in Objects mode, so 25 places
      // focus a quarter of the way from the near to the far distance.
      Input focusDist = _camera.createInput("focusDist", AttrType.Real);
      focusDist.setLabel("Distance");
      focusDist.setDefaultVal(0.0);
      focusDist.set(0.0);
      focusDist.setHardMin(0.0);
      focusDist.setHardMax(1e11);
      focusDist.setSoftMin(0.0);
      focusDist.setSoftMax(100.0);
      focusDist.setStep(0.01);
      focusDist.setPrecision(3);
      focusDist.setHelp("In Manual mode, sets the focus distance directly. In Objects mode, sets the percentage between near & far distances.");

      // Filled by the _selectFocusObjects command bound to this input's button in RemakeSection.
      Input focusObject = _camera.createInput("focusObjects", AttrType.String);
      focusObject.setLabel("Objects");
      focusObject.setHelp("A comma-separated list of object IDs used to define the near/far focus distances.");

      // Lens
      Input cameraLensType = _camera.createInput("lensType", AttrType.String);
      cameraLensType.setLabel("Type");
      cameraLensType.set("thin");
      cameraLensType.setDefaultVal("thin");
      // Items are added without labels; EnableControls compares the stored value with "thick",
      // trimmed and ignoring case.
      cameraLensType.addEnumItem("thin");
      cameraLensType.addEnumItem("thick");

      // Region
      Input enableRegion = _camera.createInput("regionEnabled", AttrType.Bool);
      enableRegion.setLabel("Enabled");
      enableRegion.set(false);
      enableRegion.setDefaultVal(false);
      // The four region inputs share one setup: percentages from 0 to 100.
      foreach (Input input in new InputVector
        {
          _camera.createInput("regionLeft", AttrType.Real),
          _camera.createInput("regionTop", AttrType.Real),
          _camera.createInput("regionWidth", AttrType.Real),
          _camera.createInput("regionHeight", AttrType.Real),
        })
      {
        // Drops the prefix from the label, so "regionLeft" is shown as "Left".
        input.setLabel(input.name().Replace("region", ""));
        input.setUnits("%");
        input.setHardMin(0.0);
        input.setSoftMin(0.0);
        input.setHardMax(100.0);
        input.setSoftMax(100.0);
        input.setPrecision(2);
        input.setStep(1.0);
      }
    }
    /// <summary>
    /// EnableControls, called at the end of RemakeSection, returns at once here because no viewport
    /// has been set yet.
    /// </summary>
    public CameraPropsPage()
    {
      // Do not ever destroy _section here! It must be stored in the ObjectPropertiesPage
      RemakeSection(false);
    }
    /// <summary>
    /// The finalizer only marks the page as disposed, because Dispose(false) touches no managed
    /// state.
    /// </summary>
    ~CameraPropsPage()
    {
      Dispose(false);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// _disposed is set first, so a second call does nothing. PageDisposing tells the section that
    /// its page is going away before the reference is dropped.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!_disposed)
      {
        _disposed = true;
        if (disposing)
        {
          // dispose of managed resources
          _section.PageDisposing = true;
          _section = null; // _section destroyed by custom framework after this class is destroyed
          _viewPort = null;
        }
        // dispose of unmanaged resources
        // no unmanaged resources at this time
      }
    }

    /// <summary>
    /// Creates a fresh section whose builder callback adds every control in order. Header titles
    /// added here are the keys that EnableControls later passes to ShowHeader, so renaming one
    /// breaks showing and hiding its group.
    /// </summary>
    public void RemakeSection(bool sectionBeingDisposed)
    {
      _section = new CameraPropsSection(this, (CameraPropsSection ui) => {
        ui.AddHeader("Focus", false);
        ui.AddInputUI(_camera["focusMode"]);
        // The extra button runs a -_BellaCameraProperties subcommand script without echo, letting
        // the user pick the value in the viewport.
        ui.AddInputUI(_camera["focusDist"], true, (AttrUI i) => RhinoApp.RunScript("!_NoEcho -_BellaCameraProperties _selectFocusDist ", "Select focus point", false), "Select focus point");
        ui.AddInputUI(_camera["focusObjects"], true, (AttrUI i) => RhinoApp.RunScript("!_NoEcho -_BellaCameraProperties _selectFocusObjects ", "Select objects to focus", false), "Select objects to focus");

        ui.AddHeader("Exposure", false);
        ui.AddInputUI(_camera["exposureMode"]);
        ui.AddInputUI(_camera["ev"]);
        ui.AddInputUI(_camera["shutter"]);

        ui.AddHeader("Lens", false);
        ui.AddInputUI(_camera["lensType"]);

        // The Thin Lens and Thick Lens groups are both built; EnableControls shows only the one
        // matching the chosen lens type.
        ui.AddHeader("Thin Lens", true);
        ui.AddInputUI(_thinLens["steps"][0]["fStop"]);
        ui.AddInputUI(_thinLens["shift"]);

        ui.AddHeader("Thick Lens", true);
        ui.AddInputUI(_thickLens["steps"][0]["fStop"]);
        ui.AddInputUI(_thickLens["shift"]);
        ui.AddSeparator();
        ui.AddInputUI(_thickLens["radius"]);
        ui.AddInputUI(_thickLens["thickness"]);
        ui.AddInputUI(_thickLens["dispersion"]);
        ui.AddInputUI(_thickLens["abbe"]);

        ui.AddHeader("Sensor", false);
        ui.AddInputUI(_sensor["iso"]);
        ui.AddInputUI(_sensor["sharpness"]);
        ui.AddInputUI(_sensor["pixelAspect"]);

        ui.AddSeparator();
        ui.AddInputUI(_sensor["tonemapping"]);
        ui.AddInputUI(_sensor["exposureBias"]);
        // Each tonemapper gets a section headed by its node label, which EnableControls matches
        // against the selected tonemapping value.
        AddNodeUI(_aces);
        AddNodeUI(_reinhard);
        AddNodeUI(_cameraResponse);
        AddNodeUI(_falseColor);
        AddNodeUI(_filmicHable);

        ui.AddHeader("Aperture", false);
        ui.AddInputUI(_aperture["shape"]);
        ui.AddInputUI(_aperture["blades"]);
        ui.AddInputUI(_aperture["rotation"]);

        ui.AddHeader("Vignetting", false);
        ui.AddInputUI(_thinLens["vignetting"]["natural"]);
        ui.AddInputUI(_thinLens["vignetting"]["optical"]);

        ui.AddHeader("Region", false);
        ui.AddInputUI(_camera["regionEnabled"], true, (AttrUI i) => RhinoApp.RunScript("!_NoEcho -_BellaCameraProperties _pickRegion ", "Pick region", false), "Pick region");
        ui.AddInputUI(_camera["regionLeft"]);
        ui.AddInputUI(_camera["regionTop"]);
        ui.AddInputUI(_camera["regionWidth"]);
        ui.AddInputUI(_camera["regionHeight"]);

        // Every call here omits createHeaders, so a node section gets only its label header and no
        // headers for nested blocks, columns or objects.
        void AddNodeUI(Node node, bool createHeaders = false)
        {
          // first iteration to check if all parameters are ignored. If they are, skip creating header.
          var anyValidAttrs = false;
          // First pass: the header is added only if at least one top-level layout entry is not an
          // ignored name.
          for (ulong i = 0; i < node.layout().layoutCount(); ++i)
          {
            if (_ignoredTonemappingAttrs.Contains(node.layout().layout(i).name()))
              continue;

            anyValidAttrs = true;
            break;
          }

          if (anyValidAttrs)
          {
            ui.AddHeader(node.label(), false);
            for (ulong i = 0; i < node.layout().layoutCount(); ++i)
            {
              Layout childLayout = node.layout().layout(i);
              if (childLayout.isSeparator())
                continue;
              // Headers get Input.Empty, which tells AddLayoutUI to look their children up on the
              // node itself.
              Input childAttr = childLayout.isHeader() ? Input.Empty : node.input(childLayout.name());
              AddLayoutUI(childAttr, childLayout);
            }
          }

          // Walks a layout tree recursively. A null input means the layout sits at node level, so
          // child inputs are found by name on the node; otherwise they are found under the given
          // input.
          void AddLayoutUI(Input input, Layout layout)
          {
            if (bella.bella.isNull(layout))
              return;
            if (_ignoredTonemappingAttrs.Contains(layout.name()))
              return;
            // Invalid layouts add nothing.
            switch (layout.type())
            {
              case LayoutType.invalid:
                break;
              case LayoutType.block:
                if (createHeaders)
                  ui.AddHeader(layout.label(), false);
                for (ulong i = 0; i < layout.layoutCount(); ++i)
                {
                  Layout childLayout = layout.layout(i);
                  if (childLayout.isSeparator())
                  {
                    ui.AddSeparator();
                    continue;
                  }
                  Input childAttr = Input.Empty;
                  if (bella.bella.isNull(input))
                    childAttr = childLayout.isHeader() ? Input.Empty : node.input(childLayout.name());
                  else
                    childAttr = input.input(childLayout.name());
                  AddLayoutUI(childAttr, childLayout);
                }
                break;
              // Arrays recurse into every element with the same layout and then add a control for
              // the array itself; objects recurse into their members without adding one; any other
              // type becomes a single control.
              case LayoutType.attributedBlock:
                {
                  switch (input.type())
                  {
                    case AttrType.Array:
                    {
                      if (createHeaders)
                        if (input.arrayType() != AttrType.Node)
                          ui.AddHeader(input.label(), false);
                      for (ulong i = 0; i < input.inputCount(); ++i)
                        AddLayoutUI(input.input(i), layout);
                      ui.AddInputUI(input);
                      break;
                    }
                    case AttrType.Object:
                    {
                      if (createHeaders)
                        ui.AddHeader(input.parent().label() + " " + input.label(), false);
                      for (ulong i = 0; i < input.inputCount(); ++i)
                        AddLayoutUI(input.input(i), layout);
                      break;
                    }
                    default:
                    {
                      ui.AddInputUI(input);
                      break;
                    }
                  }
                  break;
                }
              // Columns are handled like a block, so their children are simply added in order.
              case LayoutType.columns:
                {
                  if (createHeaders)
                    ui.AddHeader(layout.label(), false);
                  for (ulong i = 0; i < layout.layoutCount(); ++i)
                  {
                    Layout childLayout = layout.layout(i);
                    if (childLayout.isSeparator())
                    {
                      ui.AddSeparator();
                      continue;
                    }
                    // As in a block, children at node level are looked up on the node.
                    Input childAttr = bella.bella.isNull(input) ? (childLayout.isHeader() ? Input.Empty : node.input(childLayout.name())) : input.input(childLayout.name());
                    AddLayoutUI(childAttr, childLayout);
                  }
                  break;
                }
              case LayoutType.separator:
                ui.AddSeparator();
                break;
            }
          }
        }
      });
      // Syncs enabled states and visible groups after a rebuild; this does nothing while no
      // viewport is set.
      EnableControls();
    }

    /// <summary>
    /// All decisions read values from the current viewport's UserDictionary, not from the shared
    /// nodes, so each view keeps its own settings.
    /// </summary>
    void EnableControls()
    {
      if (_disposed || _viewPort == null || _section == null)
        return;

      ViewInfo viewInfo = new ViewInfo(_viewPort);

      // Focus
      AttrUI focusMode = _section.FindUI(_camera["focusMode"]);
      AttrUI focalDist = _section.FindUI(_camera["focusDist"]);
      AttrUI focusObjs = _section.FindUI(_camera["focusObjects"]);
      bool pinhole = false;
      string mode = UI.GetValue(viewInfo.Viewport.UserDictionary, focusMode) as string;
      // Focus settings apply only to perspective and two-point perspective views; any other
      // projection is treated as pinhole.
      if (_viewPort.IsPerspectiveProjection || _viewPort.IsTwoPointPerspectiveProjection)
      {
        focusMode.Enable();
        if (mode == "manual")
        {
          focalDist.Enable();
          focusObjs.Disable();
        }
        else if (mode == "objects")
        {
          focalDist.Enable();
          focusObjs.Enable();
        }
        else
        {
          // Pinhole, or any unrecognised or missing mode, disables distance and objects.
          focalDist.Disable();
          focusObjs.Disable();
          pinhole = true;
        }
      }
      else
      {
        focusMode.Disable();
        focalDist.Disable();
        focusObjs.Disable();
        pinhole = true;
      }

      // Exposure
      AttrUI exposureMode = _section.FindUI(_camera["exposureMode"]);
      AttrUI ev = _section.FindUI(_camera["ev"]);
      AttrUI shutter = _section.FindUI(_camera["shutter"]);
      AttrUI fStopUI = _section.FindUI(_thinLens["steps"][0]["fStop"]);
      AttrUI isoUI = _section.FindUI(_sensor["iso"]);
      string exposure = UI.GetValue(viewInfo.Viewport.UserDictionary, exposureMode) as string;
      // Each exposure mode disables one derived control: aperture disables shutter, shutter
      // disables fStop, manual disables ev, and anything else, including no value, disables iso.
      if (exposure == "aperture")
      {
        ev?.Enable();
        shutter?.Disable();
        fStopUI?.Enable();
        isoUI?.Enable();
      }
      else if (exposure == "shutter")
      {
        ev?.Enable();
        shutter?.Enable();
        fStopUI?.Disable();
        isoUI?.Enable();
      }
      else if (exposure == "manual")
      {
        ev?.Disable();
        shutter?.Enable();
        fStopUI?.Enable();
        isoUI?.Enable();
      }
      else // ev
      {
        ev?.Enable();
        shutter?.Enable();
        fStopUI?.Enable();
        isoUI?.Disable();
      }

      // Runs after the exposure block and overrides its fStop state. Only a plain perspective view
      // can enable fStop here, so two-point perspective views take the else branch.
      if (_viewPort.IsPerspectiveProjection)
      {
        if (pinhole)
        {
          fStopUI?.Disable();
          fStopUI?.SetTooltip("fStop has no effect when using a pinhole lens.");
        }
        else
        {
          fStopUI?.Enable();
          fStopUI?.SetTooltip("");
        }
      }
      else
      {
        fStopUI?.Disable();
        fStopUI?.SetTooltip("fStop has no effect for non-perspective viewports.");
      }

      // Lens
      AttrUI lensType = _section.FindUI(_camera["lensType"]);
      AttrUI radiusUI = _section.FindUI(_thickLens["radius"]);
      AttrUI thicknessUI = _section.FindUI(_thickLens["thickness"]);
      AttrUI dispersionUI = _section.FindUI(_thickLens["dispersion"]);
      AttrUI abbeUI = _section.FindUI(_thickLens["abbe"]);

      lensType?.EnableOrDisable(mode != "pinhole");
      if (_viewPort.IsPerspectiveProjection)
      {
        // The comparison trims the value and ignores case, so " Thick " selects the thick lens.
        string type = UI.GetValue(viewInfo.Viewport.UserDictionary, lensType) as string ?? "";
        bool thickLens = string.Compare(type.Trim(), "thick", true) == 0;

        lensType?.Enable();
        _section.ShowHeader("Thin Lens", !thickLens);
        _section.ShowHeader("Thick Lens", thickLens);
        // Changes the shared camera node itself, not just the UI, so the lens wired to the scene
        // follows the last view that was refreshed.
        _camera["lens"] = thickLens ? _thickLens : _thinLens;
      }
      else
      {
        lensType?.Disable();
        _section.ShowHeader("Thin Lens", true);
        _section.ShowHeader("Thick Lens", false);
        _camera["lens"] = _thinLens;
      }

      // Sensor
      AttrUI toneMapping = _section.FindUI(_sensor["tonemapping"]);
      string tm = UI.GetValue(viewInfo.Viewport.UserDictionary, toneMapping) as string ?? string.Empty;

      // Reinhard's section is also shown when no tonemapping is stored, matching that input's
      // default.
      _section.ShowHeader(_reinhard.label(), tm == _reinhard.type() || string.IsNullOrEmpty(tm));
      _section.ShowHeader(_aces.label(), tm == _aces.type());
      _section.ShowHeader(_cameraResponse.label(), tm == _cameraResponse.type());
      _section.ShowHeader(_falseColor.label(), tm == _falseColor.type());
      _section.ShowHeader(_filmicHable.label(), tm == _filmicHable.type());

      // Aperture
      AttrUI apertureShape = _section.FindUI(_aperture["shape"]);
      AttrUI bladesUI = _section.FindUI(_aperture["blades"]);
      AttrUI rotationUI = _section.FindUI(_aperture["rotation"]);
      var s = UI.GetValue(viewInfo.Viewport.UserDictionary, apertureShape);
      // A missing, blank or "circular" shape disables blades and rotation.
      if(string.IsNullOrWhiteSpace(s as string) || (string)s == "circular") {
          bladesUI?.Disable();
          rotationUI.Disable();
      } else {
          bladesUI?.Enable();
          rotationUI?.Enable();
      }

      // Region
      AttrUI regionEnabled = _section.FindUI(_camera["regionEnabled"]);
      AttrUI regionLeft = _section.FindUI(_camera["regionLeft"]);
      AttrUI regionTop = _section.FindUI(_camera["regionTop"]);
      AttrUI regionWidth = _section.FindUI(_camera["regionWidth"]);
      AttrUI regionHeight = _section.FindUI(_camera["regionHeight"]);
      // A missing value counts as disabled.
      bool enabled = (bool)(UI.GetValue(viewInfo.Viewport.UserDictionary, regionEnabled) ?? false);
      regionLeft?.EnableOrDisable(enabled);
      regionTop.EnableOrDisable(enabled);
      regionWidth.EnableOrDisable(enabled);
      regionHeight.EnableOrDisable(enabled);
    }

    /// <summary>
    /// Stores the viewport first, because both EnableControls and ApplyChangeToModel depend on it.
    /// </summary>
    public override void UpdatePage(ObjectPropertiesPageEventArgs e)
    {
      if (_disposed)
        return;
      using (new DocModifiedScope(e.Document))
      {
        _viewPort = e.Viewport;
        _viewInfo = e.Viewport == null ? null : new ViewInfo(_viewPort);
        _updating = true;
        if (_viewInfo != null)
        {
          // Refreshes every control from the viewport's stored values before enabled states are
          // recomputed.
          foreach (var kvp in _section.Ctrls)
            UI.OnDataChanged(_viewInfo.Viewport?.UserDictionary, kvp.Value);
        }
        EnableControls();
        _updating = false;
        base.UpdatePage(e);
      }
    }

    /// <summary>
    /// Writes the edit to the viewport's dictionary. Only string and bool inputs (modes, lens type,
    /// tonemapping, aperture shape, region toggle) change which controls are enabled, so
    /// real-valued edits skip EnableControls.
    /// </summary>
    public void ApplyChangeToModel(Input input, object value, bool commit = true)
    {
      if (_disposed || _viewPort == null || _viewInfo == null)
        return;

      UI.OnApplyChangeToModel(CommandHelpers.UserDictionary(_viewInfo), input, value);

      if (input.isString() || input.isBool())
        EnableControls();

      // Guid.Empty is passed when no viewport id is available.
      if (!_updating)
        ChangeQueue.UpdateViewports(_viewInfo?.Viewport?.Id ?? Guid.Empty);
    }

  }
}
