/*
 * Shows a render-settings panel section with one boolean toggle per named output pass, backed by a
 * private scene that holds a single "passes" node. Edits made through the toggles are written to
 * the document's render settings, and EnsureRenderChannels then mirrors the enabled passes into
 * the render channels' custom list by reflection. When settings change elsewhere, OnDataChanged
 * refreshes the toggles, and InternalChange stops the handler from re-entering itself. WriteScene
 * reads the same stored flags into a temporary scene and adds a pass node to the target scene for
 * each enabled flag.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;

using Rhino;
using Rhino.Runtime;
using Rhino.Render;
using Rhino.Collections;
using Rhino.Render.DataSources;
using Rhino.UI.Controls.DataSource;

using Eto.Forms;
using Eto.Drawing;


using util = bella_rhino.util;
using ut = Rhino.Render.Utilities;

namespace bella_rhino
{
  internal class BellaPassesSection : CustomSection, IRenderSettingsUI
  {
    /// <summary>
    /// Shared by every instance of the section; events and undo are turned off on this scene.
    /// </summary>
    static bella.Scene _scene;
    static bella.Node _passes;
    static List<bella.Input> _inputs;

    /// <summary>
    /// PassNames has a field initializer, so it is filled before this body runs and CreateDefs can
    /// read it.
    /// </summary>
    static BellaPassesSection()
    {
      _scene = new bella.Scene();
      _scene.disableEvents();
      _scene.disableUndo();
      CreateDefs(_scene);
      _passes = _scene?.rhCreateNode("passes");
      // Looked up by name, so _inputs keeps the same order and count as PassNames.
      _inputs = PassNames.Select(x => _passes[x]).ToList( );
    }

    /// <summary>
    /// Returns null when no view model is attached yet; callers check for this before reading.
    /// </summary>
    public RhinoSettings RhinoSettings(bool forWrite)
    {
      if (ViewModel == null) return null;
      return ViewModel.GetData(Rhino.UI.Controls.DataSource.ProviderIds.RhinoSettings, forWrite) as RhinoSettings;
    }

    public override Rhino.UI.LocalizeStringPair Caption => new Rhino.UI.LocalizeStringPair("Passes", "Passes");

    List<UI.AttrUI> _ctrls;
    Panel _panel;
    UI.TableLayout _layout;

    public static readonly List<string> PassNames = new List<string>( )
    {
      "albedo"
      , "alpha"
      , "material"
      , "normal"
      , "object"
      , "shadow"
      , "tangent"
      , "uv"
      , "z"
    };

    /// <summary>
    /// Every instance binds its controls to the same static inputs.
    /// </summary>
    public BellaPassesSection()
    {
      _disposed = false;
      _changingInternal = false;
      _ctrls = new List<UI.AttrUI>();

      foreach (bella.Input i in _inputs)
        _ctrls.Add(new UI.AttrUI(i, null, null, this));

      _panel = new Panel( ) { Padding = new Padding(0, 0, 4, 0) };
      _panel.Content = _layout = new UI.TableLayout(){Spacing = UI.TableSpacing};
      // A 6-high spacer at the top, matched by an empty trailing row after the controls.
      _layout.Rows.Add(new Label( ) { Height = 6});
      Content = _panel;

      foreach (UI.AttrUI ctrl in _ctrls)
        _layout.Rows.Add(ctrl.Row);
      _layout.Rows.Add(new Label());

      DataChanged += OnDataChanged;
    }

    ~BellaPassesSection( )
    {
      Dispose(false);
    }

    bool _disposed;
    bool _changingInternal;

    /// <summary>
    /// Base disposal still runs on every call, and its exceptions are logged rather than thrown,
    /// because this can run from the finalizer.
    /// </summary>
    override protected void Dispose(bool disposing)
    {
      if (!_disposed)
      {
        _disposed = true;
        if (disposing)
        {
          DataChanged -= OnDataChanged;
          _ctrls.Clear( );
          _panel = null;
          _layout = null;
        }
      }

      try
      {
        base.Dispose(disposing);
      }
      catch (Exception e)
      {
        Log.ReportRhinoSdkError($"Unhandled exception in EtoCollapsibleSection.Dispose(bool): {e}");
      }
    }

    /// <summary>
    /// Detaches the handler and raises the flag while a runs, so changes it makes do not trigger
    /// another refresh. A nested call is dropped, not queued. The finally block restores both even
    /// if a throws.
    /// </summary>
    void InternalChange(Action a)
    {
      if (_disposed) return;
      if (_changingInternal) return;
      try
      {
        _changingInternal = true;
        DataChanged -= OnDataChanged;
        a();
      }
      finally
      {
        DataChanged += OnDataChanged;
        _changingInternal = false;
      }
    }

    void OnDataChanged(object sender, Rhino.UI.Controls.DataSource.EventArgs e)
    {
      // Also skipped while the main settings section is updating.
      if (_disposed || _changingInternal || BellaRenderSettingsSection.Updating)
        return;

      using (new DocModifiedScope(null))
      using (new RenderSettingsScope())
      {
        RhinoSettings rs = RhinoSettings(false);
        if (rs == null) return;

        InternalChange(() =>
        {
          foreach (UI.AttrUI c in _ctrls)
          {
            UI.OnDataChanged(rs, c);
          }
        });
      }
    }

    protected override void OnLoadComplete(System.EventArgs e)
    {
      if (_disposed) return;

      base.OnLoadComplete(e);

      UpdateHeight( );
      // Null arguments force one full refresh of the toggles once the layout exists.
      OnDataChanged(this, null);
    }

    /// <summary>
    /// Syncs the channel list with the stored flags. If albedo's flag is true and its channel is
    /// absent, the channel is added; if the flag is false or missing, the channel is removed. Any
    /// failure is logged, not thrown.
    /// </summary>
    public static void EnsureRenderChannels(RenderSettings renderSettings = null)
    {
      try
    {
      RhinoDoc doc = RhinoDoc.ActiveDoc;
      BindingFlags propflags = BindingFlags.Public | BindingFlags.Instance;

      if (null == renderSettings) renderSettings = doc?.RenderSettings;
      if (null == renderSettings) return;
      ArchivableDictionary udata = renderSettings.UserDictionary;
      if (udata == null) return;

      PropertyInfo pi = renderSettings?.GetType( )?.GetProperty("RenderChannels", propflags);
      object ugetter = pi?.GetValue(renderSettings, null);
      if (ugetter == null) return;

      PropertyInfo pi1 = ugetter.GetType().GetProperty("Mode", propflags);
      if (pi1 != null)
      {
        // A mode other than "Custom" is overwritten with the value 1.
        if (pi1.GetValue(ugetter)?.ToString() != "Custom")
          pi1.SetValue(ugetter, 1);
      }

      PropertyInfo pi2 = ugetter.GetType().GetProperty("CustomList", propflags);
      // Null when the property is missing or is not a Guid array, which ends the method.
      List<Guid> clist = (pi2?.GetValue(ugetter) as Guid[])?.ToList();
      if (clist == null) return;

      foreach (string name in PassNames)
      {
        Guid channel = Guid.Empty;
        try
        {
          switch (name)
          {
            case "albedo":
              channel = RenderWindow.ChannelId(RenderWindow.StandardChannels.AlbedoRGB);
              break;
            case "alpha":
              channel = RenderWindow.ChannelId(RenderWindow.StandardChannels.Alpha);
              break;
            case "material":
              channel = RenderWindow.ChannelId(RenderWindow.StandardChannels.MaterialIds);
              break;
            case "normal":
              // The normal pass asks for the standard channel that holds all three normal
              // components.
              channel = RenderWindow.ChannelId(RenderWindow.StandardChannels.NormalXYZ);
              break;
            case "object":
              channel = RenderWindow.ChannelId(RenderWindow.StandardChannels.ObjectIds);
              break;
            // shadow, tangent and uv map to no channel, so they keep Guid.Empty and are skipped
            // below.
            case "shadow":
              break;
            case "tangent":
              break;
            case "uv":
              break;
            case "z":
              channel = RenderWindow.ChannelId(RenderWindow.StandardChannels.DistanceFromCamera);
              break;
          }
        }
        catch {}

        if (channel != Guid.Empty)
        {
          string key = $"bella.passes.{name}";
          bool val;
          if (udata.TryGetBool(key, out val) && val)
          {
            if (!clist.Contains(channel))
              clist.Add(channel);
          }
          else
          {
            if (clist.Contains(channel))
              clist.Remove(channel);
          }
        }
      }

      // The edited list is written back as a new array.
      pi2.SetValue(ugetter, clist.ToArray( ));
      }
      catch (Exception e)
      {
        bella.bella.logError("error while attempting to update render channels: {0}", e);
      }
    }

    /// <summary>
    /// Uses the given settings or fetches a writable copy. It commits before calling
    /// EnsureRenderChannels, which reads the active document's render settings rather than rs.
    /// </summary>
    public void ApplyChangeToModel(bella.Input input, object value, RhinoSettings rs = null, bool commit = true)
    {
      if (_disposed || _changingInternal || BellaRenderSettingsSection.Updating)
        return;

      using (new RenderSettingsScope())
      InternalChange(() =>
      {
        rs = rs == null ? RhinoSettings(true) : rs;
        UI.OnApplyChangeToModel(rs, input, value);
        ViewModel?.Commit(Rhino.UI.Controls.DataSource.ProviderIds.RhinoSettings);
        EnsureRenderChannels();
      });
    }

    override public void UpdateHeight( )
    {
      if (_disposed) return;
      // On Rhino 8 or later, or on macOS, the current height is used as is.
      if (RhinoApp.Version.Major > 7 || util.OnMacOS( ))
      {
        _totalHeight = Height;
        return;
      }

      float scale = Parent is Form form
        ? form.Screen.LogicalPixelSize
        : Screen.PrimaryScreen?.LogicalPixelSize ?? 1;

      int count = _ctrls.Count;
      // With 9 controls, a spacing height of 4 and no padding, this is 198 + 54 = 252. On this
      // path the version is at most 7, so 6 is added, giving 258. At scale 1.5 that is 387.
      float height = count * 22
        + count * _layout.Spacing.Height * 1.5f
        + _layout.Padding.Vertical;
      if (RhinoApp.Version.Major < 8)
        height += 6;
      _totalHeight = (int)(height * scale);
    }

    /// <summary>
    /// Declares the "passes" node type with one bool input per pass name. Both the static
    /// constructor and WriteScene use it.
    /// </summary>
    static void CreateDefs(bella.Scene scene)
    {
      bella.Node node = scene?.defineNode("passes");
      foreach (string attr in PassNames)
        node.createInput(attr, bella.AttrType.Bool);
    }

    public static void WriteScene(RenderSettings rs, bella.Scene scene)
    {
      if (rs == null) return;
      ArchivableDictionary u = rs.UserDictionary;
      if (u == null) return;

      bella.Node beauty = scene.beautyPass();
      string ext = beauty["outputExt"].asString();
      ulong depth = beauty["outputDepth"].asUInt();
      bella.Input extra = scene.settings()["extraPasses"];
      // Cleared first so repeated writes do not pile up pass entries.
      extra.clearInputs();

      // A throwaway scene is used to read the stored flags through typed inputs; it is disposed
      // once the loop ends.
      using (bella.Scene ts = new bella.Scene())
      {
        CreateDefs(ts);
        bella.Node node = ts.rhCreateNode("passes");
        foreach (string attr in PassNames)
        {
          // Fills the input from the user dictionary before its value is tested.
          u.SetInput(node[attr]);
          if (node[attr].asBool( ))
          {
            // If only "z" is enabled, one "zPass" node is made with the beauty pass's extension
            // and depth and appended to extraPasses.
            bella.Node n = scene.rhCreateNode(attr + "Pass");
            n["outputExt"] = ext;
            n["outputDepth"] = depth;
            extra.appendElement().set(n);
          }
        }
      }
    }
  }
}
