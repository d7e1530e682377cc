// Stand-in for the host's plug-in base (Rhino.PlugIns.PlugIn, LoadReturnCode, PlugInLoadTime) and
// Rhino.PersistentSettings. Host-side entry point: PlugIn.LoadPlugInAssembly(path) loads an assembly,
// creates its PlugIn subclass, registers its Command subclasses (Rhino.Commands.Command.Register), calls
// OnLoad, registers a render plug-in's render contents and makes it the current renderer; its object
// properties pages are asked for when first shown (PropertiesPages). The document file
// (RhinoDoc.Write3dmFile / RhinoDoc.Open) gives every loaded plug-in its own chunk through WriteDocument /
// ReadDocument.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Rhino.Commands;
using Rhino.FileIO;

namespace Rhino.PlugIns
{
  public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0, ErrorNoDialog = -1 }
  public enum PlugInLoadTime { Disabled = 0, AtStartup = 1, WhenNeeded = 2, WhenNeededIgnoreDockingBars = 6, WhenNeededOrOptionsDialog = 10, WhenNeededOrTabbedDockBar = 18 }

  public abstract class PlugIn
  {
    static readonly List<PlugIn> _loaded = new List<PlugIn>();
    PersistentSettings _settings;

    protected PlugIn() { }

    /// <summary>The assembly's Guid attribute, else the plug-in class's GUID.</summary>
    public Guid Id
    {
      get
      {
        var g = Assembly.GetCustomAttributes(typeof(GuidAttribute), false).FirstOrDefault() as GuidAttribute;
        return g != null && Guid.TryParse(g.Value, out var id) ? id : GetType().GUID;
      }
    }
    public string Name => Assembly.GetName().Name;
    public string Version => Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
    public Assembly Assembly => GetType().Assembly;
    public PersistentSettings Settings => _settings ?? (_settings = new PersistentSettings());
    public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

    /// <summary>The pages the plug-in gives in ObjectPropertiesPages, asked for when the host first shows them.</summary>
    public IReadOnlyList<UI.ObjectPropertiesPage> PropertiesPages
    {
      get
      {
        if (_pages == null) { var pages = new List<UI.ObjectPropertiesPage>(); ObjectPropertiesPages(pages); _pages = pages.ToArray(); }
        return _pages;
      }
    }
    UI.ObjectPropertiesPage[] _pages;

    protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
    protected virtual void OnShutdown() { }
    protected virtual void ObjectPropertiesPages(List<UI.ObjectPropertiesPage> pages) { }
    protected virtual bool ShouldCallWriteDocument(FileWriteOptions options) => false;
    protected virtual void WriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options) { }
    protected virtual void ReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options) { }

    // ---- host side ----

    /// <summary>The loaded plug-ins, in load order.</summary>
    public static IReadOnlyList<PlugIn> LoadedPlugIns => _loaded.ToArray();
    public static PlugIn Find(Guid plugInId) => _loaded.FirstOrDefault(p => p.Id == plugInId);

    /// <summary>
    /// Host-side: loads the plug-in assembly at path (once), creates its PlugIn subclass, registers its
    /// Command subclasses, runs OnLoad (a failure is written to the console and gives null) and registers
    /// a render plug-in's contents.
    /// </summary>
    public static PlugIn LoadPlugInAssembly(string path)
    {
      var asm = Assembly.LoadFrom(Path.GetFullPath(path));
      var existing = _loaded.FirstOrDefault(p => p.Assembly == asm);
      if (existing != null) return existing;
      Type[] types;
      try { types = asm.GetTypes(); }
      catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
      var plugInType = types.FirstOrDefault(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract);
      if (plugInType == null) throw new InvalidOperationException("No PlugIn class in " + path);
      var plugIn = (PlugIn)Activator.CreateInstance(plugInType, true);
      _loaded.Add(plugIn);
      foreach (var t in types.Where(t => typeof(Command).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
        Command.Register((Command)Activator.CreateInstance(t));
      string message = string.Empty;
      var rc = plugIn.OnLoad(ref message);
      if (rc != LoadReturnCode.Success)
      {
        RhinoApp.WriteLine($"Plug-in {plugIn.Name} failed to load: {message}");
        _loaded.Remove(plugIn);
        return null;
      }
      if (plugIn is RenderPlugIn renderPlugIn)
      {
        Render.RenderContent.RegisterContent(asm, plugIn.Id);
        renderPlugIn.MakeCurrent();
      }
      return plugIn;
    }

    /// <summary>Host-side: the host keeps a plug-in's settings between sessions: writes them to a file, and reads them back in place of the values in memory.</summary>
    public void SaveSettings(string path) => Settings.Write(path);
    public void LoadSettings(string path) => Settings.Read(path);

    /// <summary>Host-side: runs OnShutdown of every loaded plug-in.</summary>
    public static void ShutdownAll()
    {
      foreach (var p in _loaded.ToArray()) p.OnShutdown();
    }

    internal bool CallShouldWrite(FileWriteOptions options) => ShouldCallWriteDocument(options);
    internal void CallWrite(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options) => WriteDocument(doc, archive, options);
    internal void CallRead(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options) => ReadDocument(doc, archive, options);
  }
}

namespace Rhino
{
  /// <summary>Settings of a plug-in: values set, and defaults used when no value is set; the host writes and reads them (PlugIn.SaveSettings/LoadSettings).</summary>
  public class PersistentSettings
  {
    readonly Dictionary<string, object> _values = new Dictionary<string, object>();
    readonly Dictionary<string, object> _defaults = new Dictionary<string, object>();

    public ICollection<string> Keys => _values.Keys.ToList();
    public bool ContainsKey(string key) => _values.ContainsKey(key);
    public bool DeleteItem(string key) => _values.Remove(key);

    public void SetInteger(string key, int value) => _values[key] = value;
    public void SetUnsignedInteger(string key, uint value) => _values[key] = value;
    public void SetDouble(string key, double value) => _values[key] = value;
    public void SetBool(string key, bool value) => _values[key] = value;
    public void SetString(string key, string value) => _values[key] = value;
    public void SetColor(string key, System.Drawing.Color value) => _values[key] = value;

    public void SetDefault(string key, int value) => _defaults[key] = value;
    public void SetDefault(string key, uint value) => _defaults[key] = value;
    public void SetDefault(string key, double value) => _defaults[key] = value;
    public void SetDefault(string key, bool value) => _defaults[key] = value;
    public void SetDefault(string key, string value) => _defaults[key] = value;
    public void SetDefault(string key, System.Drawing.Color value) => _defaults[key] = value;

    bool TryGet<T>(string key, out T value)
    {
      if ((_values.TryGetValue(key, out var v) || _defaults.TryGetValue(key, out v)) && v is T t) { value = t; return true; }
      value = default;
      return false;
    }
    public bool TryGetInteger(string key, out int value) => TryGet(key, out value);
    public bool TryGetUnsignedInteger(string key, out uint value) => TryGet(key, out value);
    public bool TryGetDouble(string key, out double value) => TryGet(key, out value);
    public bool TryGetBool(string key, out bool value) => TryGet(key, out value);
    public bool TryGetString(string key, out string value) => TryGet(key, out value);
    public bool TryGetColor(string key, out System.Drawing.Color value) => TryGet(key, out value);

    /// <summary>One value a line: key, type, value (escaped); defaults are the plug-in's own and are not written.</summary>
    internal void Write(string path) =>
      File.WriteAllLines(path, _values.Select(kv => kv.Key + "\t" + kv.Value.GetType().Name + "\t" + Uri.EscapeDataString(
        kv.Value is System.Drawing.Color c ? c.ToArgb().ToString() : kv.Value is double d ? d.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(kv.Value, CultureInfo.InvariantCulture))));
    internal void Read(string path)
    {
      _values.Clear();
      foreach (var p in File.ReadAllLines(path).Select(l => l.Split('\t')).Where(p => p.Length == 3))
      {
        var v = Uri.UnescapeDataString(p[2]);
        _values[p[0]] = p[1] == "Color" ? System.Drawing.Color.FromArgb(int.Parse(v)) : Convert.ChangeType(v, Type.GetType("System." + p[1]), CultureInfo.InvariantCulture);
      }
    }

    public int GetInteger(string key, int defaultValue) => TryGetInteger(key, out var v) ? v : defaultValue;
    public double GetDouble(string key, double defaultValue) => TryGetDouble(key, out var v) ? v : defaultValue;
    public bool GetBool(string key, bool defaultValue) => TryGetBool(key, out var v) ? v : defaultValue;
    public string GetString(string key, string defaultValue) => TryGetString(key, out var v) ? v : defaultValue;
  }
}
