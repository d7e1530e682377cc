// Stand-in for the host application and its document (Rhino.RhinoApp, Rhino.RhinoDoc, document event
// arguments, Rhino.UnitSystem). The document keeps its tables in memory and raises the document events
// when they change. Host-side entry points (used by the example host, not by the plug-in):
//   RhinoDoc.Create(null)          new empty document, made the active one
//   RhinoDoc.Open(path, out bool)  read a document file written by Write3dmFile (plug-ins' ReadDocument run)
//   doc.Write3dmFile(path, opts)   write the document file (plug-ins' WriteDocument run)
//   doc.Import(path)               merge a document file into this document (plug-ins' ReadDocument run)
//   doc.Dispose()                  close the document (CloseDocument raised)
//   RhinoApp.RaiseIdle()           raise RhinoApp.Idle once
//   RhinoApp.Exit()                raise RhinoApp.Closing
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;

namespace Rhino
{
  public enum UnitSystem
  {
    None = 0, Angstroms = 12, Nanometers = 13, Microns = 1, Millimeters = 2, Centimeters = 3, Decimeters = 14,
    Meters = 4, Dekameters = 15, Hectometers = 16, Kilometers = 5, Megameters = 17, Gigameters = 18,
    Microinches = 6, Mils = 7, Inches = 8, Feet = 9, Yards = 19, Miles = 10, PrinterPoints = 20, PrinterPicas = 21,
    NauticalMiles = 22, AstronomicalUnits = 23, LightYears = 24, Parsecs = 25, CustomUnits = 11, Unset = 255,
  }

  public static class RhinoApp
  {
    /// <summary>The host version the stand-in reports.</summary>
    public static Version Version { get; } = new Version(8, 0, 0, 0);
    public static string SchemeName { get; } = "Default";
    public static bool IsClosing { get; private set; }
    /// <summary>The toolbar files the application has open.</summary>
    public static UI.ToolbarFileCollection ToolbarFiles { get; } = new UI.ToolbarFileCollection();

    public static event EventHandler Idle;
    public static event EventHandler Closing;
    public static event EventHandler AppSettingsChanged;

    static readonly object _writeLock = new object();
    public static void Write(string message) { lock (_writeLock) Console.Out.Write(message); }
    public static void Write(string format, params object[] args) => Write(string.Format(format, args));
    public static void WriteLine() => WriteLine(string.Empty);
    public static void WriteLine(string message) { lock (_writeLock) { Console.Out.WriteLine(message); Console.Out.Flush(); } }
    public static void WriteLine(string format, params object[] args) => WriteLine(string.Format(format, args));

    /// <summary>The console host has no UI thread of its own: the delegates are queued and run one at a time, in order, by
    /// whichever calling thread holds the UI lock (a delegate queued meanwhile is run by that thread, and the caller returns);
    /// called from a delegate being run, the delegate runs at once.</summary>
    public static void InvokeOnUiThread(Delegate method, params object[] args)
    {
      if (Monitor.IsEntered(_uiLock)) { method.DynamicInvoke(args); return; }
      _uiQueue.Enqueue(() => method.DynamicInvoke(args));
      while (!_uiQueue.IsEmpty && Monitor.TryEnter(_uiLock))
        try { while (_uiQueue.TryDequeue(out var a)) a(); } finally { Monitor.Exit(_uiLock); }
    }
    static readonly object _uiLock = new object();
    static readonly System.Collections.Concurrent.ConcurrentQueue<Action> _uiQueue = new System.Collections.Concurrent.ConcurrentQueue<Action>();

    /// <summary>Lets other threads run for a moment (the console host has no message queue).</summary>
    public static void Wait() => Thread.Sleep(1);

    /// <summary>Runs a macro (see Rhino.Commands.Command.RunMacro).</summary>
    public static bool RunScript(string script, bool echo) => Commands.Command.RunMacro(script, echo);
    public static bool RunScript(string script, string mruDisplayString, bool echo) => Commands.Command.RunMacro(script, echo);

    /// <summary>Host-side: raises Idle once.</summary>
    public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

    /// <summary>Host-side: the application closes; raises Closing.</summary>
    public static void Exit()
    {
      IsClosing = true;
      Closing?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Host-side: raises AppSettingsChanged.</summary>
    internal static void RaiseAppSettingsChanged() => AppSettingsChanged?.Invoke(null, EventArgs.Empty);
  }

  public class DocumentEventArgs : EventArgs
  {
    internal DocumentEventArgs(RhinoDoc doc) { Document = doc; DocumentSerialNumber = doc?.RuntimeSerialNumber ?? 0; }
    public RhinoDoc Document { get; }
    public uint DocumentSerialNumber { get; }
  }

  public class DocumentOpenEventArgs : DocumentEventArgs
  {
    internal DocumentOpenEventArgs(RhinoDoc doc, string fileName, bool merge, bool reference) : base(doc)
    { FileName = fileName; Merge = merge; Reference = reference; }
    public string FileName { get; }
    public bool Merge { get; }
    public bool Reference { get; }
  }

  public class DocumentSaveEventArgs : DocumentEventArgs
  {
    internal DocumentSaveEventArgs(RhinoDoc doc, string fileName, bool exportSelected) : base(doc)
    { FileName = fileName; ExportSelected = exportSelected; }
    public string FileName { get; }
    public bool ExportSelected { get; }
  }

  public partial class RhinoDoc : IDisposable
  {
    static readonly List<RhinoDoc> _openDocs = new List<RhinoDoc>();
    static RhinoDoc _activeDoc;
    static uint _nextSerial = 1;

    RhinoDoc()
    {
      RuntimeSerialNumber = _nextSerial++;
      Objects = new ObjectTable(this);
      Layers = new LayerTable(this);
      Materials = new MaterialTable(this);
      Lights = new LightTable(this);
      InstanceDefinitions = new InstanceDefinitionTable(this);
      NamedViews = new NamedViewTable(this);
      Views = new ViewTable(this);
      Strings = new StringTable(this);
      Layers.Add(new Layer { Name = "Default" });
      Layers.CurrentLayerIndex = 0;
      InitRenderTables();
    }

    public static RhinoDoc ActiveDoc
    {
      get => _activeDoc;
      set
      {
        if (_activeDoc == value) return;
        _activeDoc = value;
        ActiveDocumentChanged?.Invoke(null, new DocumentEventArgs(value));
      }
    }

    public static RhinoDoc FromRuntimeSerialNumber(uint serialNumber) =>
      _openDocs.FirstOrDefault(d => d.RuntimeSerialNumber == serialNumber);
    public static RhinoDoc[] OpenDocuments() => _openDocs.ToArray();

    /// <summary>Host-side: a new empty document (a template is not read), made the active document.</summary>
    public static RhinoDoc Create(string modelTemplateFileName)
    {
      var doc = new RhinoDoc();
      _openDocs.Add(doc);
      ActiveDoc = doc;
      return doc;
    }

    /// <summary>
    /// Host-side: reads a document file written by Write3dmFile into a new document, which becomes the
    /// active one; raises BeginOpenDocument and EndOpenDocument, and each plug-in's ReadDocument reads its
    /// own chunk. Returns null when the file cannot be read.
    /// </summary>
    public static RhinoDoc Open(string filePath, out bool wasAlreadyOpen)
    {
      var full = System.IO.Path.GetFullPath(filePath);
      var existing = _openDocs.FirstOrDefault(d => string.Equals(d.Path, full, StringComparison.OrdinalIgnoreCase));
      wasAlreadyOpen = existing != null;
      if (existing != null) { ActiveDoc = existing; return existing; }
      if (!File.Exists(full)) return null;
      var doc = new RhinoDoc();
      _openDocs.Add(doc);
      ActiveDoc = doc;
      BeginOpenDocument?.Invoke(null, new DocumentOpenEventArgs(doc, full, false, false));
      bool ok;
      try { ok = DocumentFile.Read(doc, full); }
      catch (Exception ex) { RhinoApp.WriteLine("Cannot read " + full + ": " + ex.Message); ok = false; }
      doc.Path = full;
      doc.Modified = false;
      EndOpenDocument?.Invoke(null, new DocumentOpenEventArgs(doc, full, false, false));
      return ok ? doc : null;
    }

    /// <summary>
    /// Host-side: merges a document file written by Write3dmFile into this document; raises BeginOpenDocument
    /// and EndOpenDocument (Merge set), and each plug-in's ReadDocument reads its own chunk in import mode.
    /// </summary>
    public bool Import(string filePath)
    {
      var full = System.IO.Path.GetFullPath(filePath);
      if (!File.Exists(full)) return false;
      BeginOpenDocument?.Invoke(null, new DocumentOpenEventArgs(this, full, true, false));
      bool ok;
      try { ok = DocumentFile.Read(this, full, true); }
      catch (Exception ex) { RhinoApp.WriteLine("Cannot read " + full + ": " + ex.Message); ok = false; }
      EndOpenDocument?.Invoke(null, new DocumentOpenEventArgs(this, full, true, false));
      return ok;
    }

    /// <summary>
    /// Host-side: writes the document (objects, layers, materials, notes, strings, views, plug-in data)
    /// to a file; raises BeginSaveDocument and EndSaveDocument, and each loaded plug-in whose
    /// ShouldCallWriteDocument says so writes its chunk through WriteDocument.
    /// </summary>
    public bool Write3dmFile(string path, FileWriteOptions options)
    {
      options = options ?? new FileWriteOptions();
      var full = System.IO.Path.GetFullPath(path);
      BeginSaveDocument?.Invoke(null, new DocumentSaveEventArgs(this, full, options.WriteSelectedObjectsOnly));
      bool ok;
      try { ok = DocumentFile.Write(this, full, options); }
      catch (Exception ex) { RhinoApp.WriteLine("Cannot write " + full + ": " + ex.Message); ok = false; }
      if (ok && !options.WriteSelectedObjectsOnly) { Path = full; Modified = false; }
      EndSaveDocument?.Invoke(null, new DocumentSaveEventArgs(this, full, options.WriteSelectedObjectsOnly));
      return ok;
    }

    /// <summary>Host-side: closes the document; raises CloseDocument.</summary>
    public void Dispose()
    {
      if (!_openDocs.Contains(this)) return;
      CloseDocument?.Invoke(null, new DocumentEventArgs(this));
      _openDocs.Remove(this);
      if (_activeDoc == this) ActiveDoc = _openDocs.LastOrDefault();
    }

    public uint RuntimeSerialNumber { get; }
    public string Path { get; internal set; }
    public string Name => Path == null ? null : System.IO.Path.GetFileName(Path);
    public bool Modified { get; set; }
    public string Notes { get; set; } = string.Empty;
    public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
    public double ModelAbsoluteTolerance { get; set; } = 0.001;

    public ObjectTable Objects { get; }
    public LayerTable Layers { get; }
    public MaterialTable Materials { get; }
    public LightTable Lights { get; }
    public InstanceDefinitionTable InstanceDefinitions { get; }
    public NamedViewTable NamedViews { get; }
    public ViewTable Views { get; }
    public StringTable Strings { get; }

    /// <summary>Looks for a file as given, then next to the document, then in the current folder.</summary>
    public string FindFile(string filename)
    {
      if (string.IsNullOrEmpty(filename)) return null;
      if (File.Exists(filename)) return System.IO.Path.GetFullPath(filename);
      var name = System.IO.Path.GetFileName(filename);
      if (Path != null)
      {
        var p = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path), name);
        if (File.Exists(p)) return p;
      }
      var c = System.IO.Path.Combine(Environment.CurrentDirectory, name);
      return File.Exists(c) ? c : null;
    }

    // undo records: kept as a count of open records (the stand-in has no undo)
    uint _nextUndo = 1;
    readonly HashSet<uint> _openUndo = new HashSet<uint>();
    public uint BeginUndoRecord(string description) { var s = _nextUndo++; _openUndo.Add(s); return s; }
    public bool EndUndoRecord(uint undoRecordSerialNumber) => _openUndo.Remove(undoRecordSerialNumber);

    // ---- document events ----
    public static event EventHandler<DocumentEventArgs> CloseDocument;
    public static event EventHandler<DocumentEventArgs> ActiveDocumentChanged;
    public static event EventHandler<DocumentOpenEventArgs> BeginOpenDocument;
    public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;
    public static event EventHandler<DocumentSaveEventArgs> BeginSaveDocument;
    public static event EventHandler<DocumentSaveEventArgs> EndSaveDocument;
    public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
    public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
    public static event EventHandler<RhinoObjectEventArgs> UndeleteRhinoObject;
    public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
    public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
    public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects;
    public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;
    public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;
    public static event EventHandler<MaterialTableEventArgs> MaterialTableEvent;
    public static event EventHandler<LayerTableEventArgs> LayerTableEvent;
    public static event EventHandler<LightTableEventArgs> LightTableEvent;
    public static event EventHandler<UserStringChangedArgs> UserStringChanged;

    public class UserStringChangedArgs : DocumentEventArgs
    {
      internal UserStringChangedArgs(RhinoDoc doc, string key) : base(doc) { Key = key; }
      public string Key { get; }
    }

    internal void OnAddObject(RhinoObject o) { Modified = true; AddRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o)); }
    internal void OnDeleteObject(RhinoObject o) { Modified = true; DeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o)); }
    internal void OnUndeleteObject(RhinoObject o) { Modified = true; UndeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o)); }
    internal void OnReplaceObject(RhinoObject oldObj, RhinoObject newObj)
    { Modified = true; ReplaceRhinoObject?.Invoke(this, new RhinoReplaceObjectEventArgs(this, oldObj, newObj)); }
    internal void OnModifyAttributes(RhinoObject o, ObjectAttributes oldAttr, ObjectAttributes newAttr)
    { Modified = true; ModifyObjectAttributes?.Invoke(this, new RhinoModifyObjectAttributesEventArgs(this, o, oldAttr, newAttr)); }
    internal void OnSelect(RhinoObject[] objs, bool selected)
    {
      var e = new RhinoObjectSelectionEventArgs(this, objs, selected);
      if (selected) SelectObjects?.Invoke(this, e); else DeselectObjects?.Invoke(this, e);
    }
    internal void OnDeselectAll(int count) => DeselectAllObjects?.Invoke(this, new RhinoDeselectAllObjectsEventArgs(this, count));
    internal void OnMaterialTable(int index, MaterialTableEventType type)
    { Modified = true; MaterialTableEvent?.Invoke(this, new MaterialTableEventArgs(this, index, type)); }
    internal void OnLayerTable(int index, LayerTableEventType type)
    { Modified = true; LayerTableEvent?.Invoke(this, new LayerTableEventArgs(this, index, type)); }
    internal void OnLightTable(int index, LightTableEventType type)
    { Modified = true; LightTableEvent?.Invoke(this, new LightTableEventArgs(this, index, type)); }
    internal void OnUserStringChanged(string key) { Modified = true; UserStringChanged?.Invoke(this, new UserStringChangedArgs(this, key)); }
  }
}
