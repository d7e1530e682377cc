// Stand-in for the host's document tables (Rhino.DocObjects.Tables): objects, layers, materials, lights,
// instance definitions, named views, views and document strings, each raising the document events when
// it changes, and the table event arguments.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Display;
using Rhino.DocObjects.Custom;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
  public enum MaterialTableEventType { Added = 0, Deleted = 1, Undeleted = 2, Modified = 3, Sorted = 4, Current = 5 }
  public enum LayerTableEventType { Added = 0, Deleted = 1, Undeleted = 2, Modified = 3, Sorted = 4, Current = 5 }
  public enum LightTableEventType { Added = 0, Deleted = 1, Undeleted = 2, Modified = 3, Sorted = 4 }

  public class MaterialTableEventArgs : EventArgs
  {
    internal MaterialTableEventArgs(RhinoDoc doc, int index, MaterialTableEventType type) { Document = doc; Index = index; EventType = type; }
    public RhinoDoc Document { get; }
    public int Index { get; }
    public MaterialTableEventType EventType { get; }
  }

  public class LayerTableEventArgs : EventArgs
  {
    internal LayerTableEventArgs(RhinoDoc doc, int index, LayerTableEventType type) { Document = doc; LayerIndex = index; EventType = type; }
    public RhinoDoc Document { get; }
    public int LayerIndex { get; }
    public LayerTableEventType EventType { get; }
  }

  public class LightTableEventArgs : EventArgs
  {
    internal LightTableEventArgs(RhinoDoc doc, int index, LightTableEventType type) { Document = doc; LightIndex = index; EventType = type; }
    public RhinoDoc Document { get; }
    public int LightIndex { get; }
    public LightTableEventType EventType { get; }
  }

  public class ObjectTable : IEnumerable<RhinoObject>
  {
    readonly RhinoDoc _doc;
    internal readonly List<RhinoObject> All = new List<RhinoObject>();
    internal ObjectTable(RhinoDoc doc) { _doc = doc; }

    IEnumerable<RhinoObject> Live => All.Where(o => !o.IsDeleted);
    public int Count => Live.Count();
    public RhinoDoc Document => _doc;
    public IEnumerator<RhinoObject> GetEnumerator() => Live.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public RhinoObject FindId(Guid id) => id == Guid.Empty ? null : All.FirstOrDefault(o => !o.IsDeleted && o.Id == id);
    public RhinoObject Find(uint runtimeSerialNumber) => All.FirstOrDefault(o => o.RuntimeSerialNumber == runtimeSerialNumber);

    /// <summary>Adds a prepared object: gives it an id, the current layer when it has none, and raises AddRhinoObject.</summary>
    internal Guid AddObject(RhinoObject obj, ObjectAttributes attributes)
    {
      if (attributes != null) obj.Attributes = attributes.Duplicate();
      if (obj.Id == Guid.Empty || FindId(obj.Id) != null) obj.Id = Guid.NewGuid();
      if (_doc.Layers.FindIndex(obj.Attributes.LayerIndex) == null) obj.Attributes.LayerIndex = _doc.Layers.CurrentLayerIndex;
      obj.Document = _doc;
      obj.IsDeleted = false;
      All.Add(obj);
      obj.NotifyAdd(_doc);
      _doc.OnAddObject(obj);
      if (obj is LightObject) _doc.OnLightTable(_doc.Lights.IndexOf(obj), LightTableEventType.Added);
      return obj.Id;
    }

    // ---- host-side adds (the example host builds its document with these) ----
    public Guid AddMesh(Mesh mesh) => AddMesh(mesh, null);
    public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) => mesh == null ? Guid.Empty : AddObject(new MeshObject(mesh.DuplicateMesh()), attributes);
    public Guid AddBrep(Brep brep) => AddBrep(brep, null);
    public Guid AddBrep(Brep brep, ObjectAttributes attributes) => brep == null ? Guid.Empty : AddObject(new BrepObject((Brep)brep.Duplicate()), attributes);
    public Guid AddPointCloud(PointCloud cloud, ObjectAttributes attributes) => cloud == null ? Guid.Empty : AddObject(new PointCloudObject((PointCloud)cloud.Duplicate()), attributes);
    /// <summary>A clipping plane of half-sizes du, dv that clips the given viewports.</summary>
    public Guid AddClippingPlane(Plane plane, double du, double dv, IEnumerable<Guid> viewportIds) =>
      AddObject(new ClippingPlaneObject(new ClippingPlaneSurface(plane, du, dv, viewportIds)), null);
    public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
    {
      switch (geometry)
      {
        case Mesh m: return AddMesh(m, attributes);
        case Brep b: return AddBrep(b, attributes);
        case PointCloud p: return AddPointCloud(p, attributes);
        case Light l: return _doc.Lights.Add(l, attributes) >= 0 ? _doc.Lights.LastAdded.Id : Guid.Empty;
      }
      // Only meshes, breps, point clouds and lights are added. Any other geometry, such as a
      // curve, gives Guid.Empty in this stub, while Rhino adds it.
      return Guid.Empty;
    }

    /// <summary>Adds a plug-in's custom mesh object with its mesh.</summary>
    public bool AddRhinoObject(CustomMeshObject meshObject, Mesh mesh)
    {
      if (meshObject == null || All.Contains(meshObject)) return false;
      meshObject.GeometryField = mesh;
      AddObject(meshObject, null);
      return true;
    }
    public bool AddRhinoObject(MeshObject meshObject, Mesh mesh)
    {
      if (meshObject == null || All.Contains(meshObject)) return false;
      meshObject.GeometryField = mesh;
      AddObject(meshObject, null);
      return true;
    }

    public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform) => AddInstanceObject(instanceDefinitionIndex, instanceXform, null);
    public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes)
    {
      var def = _doc.InstanceDefinitions.FindIndex(instanceDefinitionIndex);
      if (def == null || def.IsDeleted) return Guid.Empty;
      return AddObject(new InstanceObject(new InstanceReferenceGeometry(def.Id, instanceXform)), attributes);
    }

    public bool Delete(RhinoObject obj) => Delete(obj, true);
    public bool Delete(RhinoObject obj, bool quiet)
    {
      if (obj == null || obj.IsDeleted || obj.Document != _doc) return false;
      if (obj.IsLocked) return false;
      if (obj.SelectionState != 0) obj.SetSelection(false);
      int lightIndex = obj is LightObject ? _doc.Lights.IndexOf(obj) : -1;
      obj.IsDeleted = true;
      obj.NotifyDelete(_doc);
      _doc.OnDeleteObject(obj);
      if (lightIndex >= 0) _doc.OnLightTable(lightIndex, LightTableEventType.Deleted);
      return true;
    }
    public bool Delete(Guid objectId, bool quiet) => Delete(FindId(objectId), quiet);
    public bool Delete(ObjRef objref, bool quiet) => Delete(objref?.Object(), quiet);

    public bool Undelete(uint runtimeSerialNumber)
    {
      var obj = All.FirstOrDefault(o => o.IsDeleted && o.RuntimeSerialNumber == runtimeSerialNumber);
      if (obj == null) return false;
      obj.IsDeleted = false;
      _doc.OnUndeleteObject(obj);
      return true;
    }

    /// <summary>Replaces the object's attributes with a copy of the given ones (its id is kept); raises ModifyObjectAttributes.</summary>
    public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet) => ModifyAttributes(FindId(objectId), newAttributes, quiet);
    public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
    {
      if (obj == null || newAttributes == null) return false;
      var old = obj.Attributes;
      var id = obj.Id;
      var attr = newAttributes.Duplicate();
      attr.ObjectId = id;
      if (_doc.Layers.FindIndex(attr.LayerIndex) == null) attr.LayerIndex = _doc.Layers.CurrentLayerIndex;
      obj.Attributes = attr;
      _doc.OnModifyAttributes(obj, old, attr);
      return true;
    }
    public bool ModifyAttributes(ObjRef objref, ObjectAttributes newAttributes, bool quiet) => ModifyAttributes(objref?.Object(), newAttributes, quiet);

    bool SetMode(RhinoObject obj, ObjectMode mode)
    {
      if (obj == null) return false;
      var a = obj.Attributes.Duplicate();
      a.Mode = mode;
      return ModifyAttributes(obj, a, true);
    }
    /// <summary>
    /// ignoreLayerMode is ignored by Lock, Unlock, Hide and Show: the object's mode is changed
    /// whatever the state of its layer.
    /// </summary>
    public bool Lock(Guid objectId, bool ignoreLayerMode) => SetMode(FindId(objectId), ObjectMode.Locked);
    public bool Unlock(Guid objectId, bool ignoreLayerMode) { var o = FindId(objectId); return o != null && (!o.IsLocked || SetMode(o, ObjectMode.Normal)); }
    public bool Hide(Guid objectId, bool ignoreLayerMode) => SetMode(FindId(objectId), ObjectMode.Hidden);
    public bool Show(Guid objectId, bool ignoreLayerMode) => SetMode(FindId(objectId), ObjectMode.Normal);

    /// <summary>Transforms the object in place (custom objects are told through OnTransform); raises ReplaceRhinoObject.</summary>
    public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal)
    {
      // deleteOriginal is ignored: the object is always changed in place and keeps its id. When it
      // is false, Rhino instead adds a transformed copy with a new id and leaves the original.
      var obj = FindId(objectId);
      if (obj == null) return Guid.Empty;
      if (obj is CustomMeshObject || obj.GeometryField == null) obj.NotifyTransform(xform);
      else obj.GeometryField.Transform(xform);
      // Both sides of the replace event are the same, already changed object. In Rhino,
      // OldRhinoObject is the object from before the change.
      _doc.OnReplaceObject(obj, obj);
      return obj.Id;
    }

    /// <summary>Gives the object new geometry (same id); raises ReplaceRhinoObject.</summary>
    public bool Replace(Guid objectId, GeometryBase geometry)
    {
      var obj = FindId(objectId);
      if (obj == null || geometry == null || obj is CustomMeshObject) return false;
      obj.GeometryField = geometry.Duplicate();
      _doc.OnReplaceObject(obj, obj);
      return true;
    }

    // ---- selection ----
    public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
      Live.Where(o => o.SelectionState != 0 && (includeLights || !(o is LightObject))).ToList();

    public bool Select(Guid objectId) => Select(objectId, true);
    public bool Select(Guid objectId, bool select)
    {
      var obj = FindId(objectId);
      if (obj == null || (select && !obj.Visible)) return false;
      bool was = obj.SelectionState != 0;
      obj.SetSelection(select);
      if (was != select) _doc.OnSelect(new[] { obj }, select);
      return true;
    }
    public bool Select(ObjRef objref, bool select) => objref != null && Select(objref.ObjectId, select);
    public int Select(IEnumerable<Guid> objectIds) => Select(objectIds, true);
    public int Select(IEnumerable<Guid> objectIds, bool select) => Select(objectIds.Select(FindId), select);
    public int Select(IEnumerable<ObjRef> objRefs, bool select) => Select(objRefs.Select(r => r?.Object()), select);
    int Select(IEnumerable<RhinoObject> objs, bool select)
    {
      var changed = new List<RhinoObject>();
      int n = 0;
      foreach (var obj in objs)
      {
        if (obj == null || obj.IsDeleted || (select && !obj.Visible)) continue;
        n++;
        if ((obj.SelectionState != 0) != select) { obj.SetSelection(select); changed.Add(obj); }
      }
      if (changed.Count > 0) _doc.OnSelect(changed.ToArray(), select);
      return n;
    }

    public int UnselectAll() => UnselectAll(false);
    public int UnselectAll(bool ignorePersistentSelections)
    {
      // ignorePersistentSelections is ignored, so every selection is cleared. Rhino, given true,
      // keeps persistent selections.
      var sel = Live.Where(o => o.SelectionState != 0).ToList();
      foreach (var o in sel) o.SetSelection(false);
      if (sel.Count > 0) _doc.OnDeselectAll(sel.Count);
      return sel.Count;
    }
  }

  public class LayerTable : CommonComponentTable<Layer>
  {
    readonly RhinoDoc _doc;
    internal LayerTable(RhinoDoc doc) { _doc = doc; }
    public Layer this[int index] => Items[index];
    public int CurrentLayerIndex { get; set; }
    public Layer CurrentLayer => FindIndex(CurrentLayerIndex);
    public int Add(Layer layer)
    {
      if (layer == null) return -1;
      layer.Document = _doc;
      int i = AddItem(layer);
      _doc.OnLayerTable(i, LayerTableEventType.Added);
      return i;
    }
    public int Add(string layerName, Color layerColor) => Add(new Layer { Name = layerName, Color = layerColor });
    public Layer FindName(string layerName) => Items.FirstOrDefault(l => string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));
    /// <summary>Copies the settings of newSettings onto the layer at layerIndex; raises LayerTableEvent.</summary>
    public bool Modify(Layer newSettings, int layerIndex, bool quiet)
    {
      var l = FindIndex(layerIndex);
      if (l == null || newSettings == null) return false;
      // Only name, colour, visibility, lock, parent and render material are copied. Rhino's Modify
      // takes over all of the layer's settings.
      l.Name = newSettings.Name; l.Color = newSettings.Color; l.IsVisible = newSettings.IsVisible; l.IsLocked = newSettings.IsLocked;
      l.ParentLayerId = newSettings.ParentLayerId; l.RenderMaterialIndex = newSettings.RenderMaterialIndex;
      _doc.OnLayerTable(layerIndex, LayerTableEventType.Modified);
      return true;
    }
  }

  public class MaterialTable : CommonComponentTable<Material>
  {
    readonly RhinoDoc _doc;
    internal MaterialTable(RhinoDoc doc) { _doc = doc; }
    public Material this[int index] => Items[index];
    public int Add() => Add(new Material());
    public int Add(Material material)
    {
      if (material == null) return -1;
      material.Document = _doc;
      int i = AddItem(material);
      _doc.OnMaterialTable(i, MaterialTableEventType.Added);
      return i;
    }
    public int Find(string materialName, bool ignoreDeletedMaterials) =>
      Items.FindIndex(m => string.Equals(m.Name, materialName, StringComparison.OrdinalIgnoreCase));
    /// <summary>Copies the settings of newSettings onto the material at materialIndex; raises MaterialTableEvent.</summary>
    public bool Modify(Material newSettings, int materialIndex, bool quiet)
    {
      var m = FindIndex(materialIndex);
      if (m == null || newSettings == null) return false;
      m.CopyFrom(newSettings);
      _doc.OnMaterialTable(materialIndex, MaterialTableEventType.Modified);
      return true;
    }
  }

  public class LightTable : IEnumerable<LightObject>
  {
    readonly RhinoDoc _doc;
    internal LightTable(RhinoDoc doc) { _doc = doc; }
    /// <summary>The document's sun and skylight (kept with the lights).</summary>
    public Render.Sun Sun { get; } = new Render.Sun();
    public Render.Skylight Skylight { get; } = new Render.Skylight();
    List<LightObject> Lights => _doc.Objects.All.OfType<LightObject>().ToList();
    internal int IndexOf(RhinoObject light) => Lights.IndexOf(light as LightObject);
    internal LightObject LastAdded { get; private set; }
    public int Count => Lights.Count;
    public LightObject this[int index] => Lights[index];
    public int Add(Light light) => Add(light, null);
    public int Add(Light light, ObjectAttributes attributes)
    {
      if (light == null) return -1;
      var obj = new LightObject((Light)light.Duplicate());
      if (attributes == null) { attributes = new ObjectAttributes { Name = light.Name }; }
      if (light.Id != Guid.Empty && _doc.Objects.FindId(light.Id) == null) { attributes = attributes.Duplicate(); attributes.ObjectId = light.Id; }
      _doc.Objects.AddObject(obj, attributes);
      obj.LightGeometry.Id = obj.Id;
      LastAdded = obj;
      return IndexOf(obj);
    }
    /// <summary>Index of the light with that id (deleted lights count only when ignoreDeleted is false), or -1.</summary>
    public int Find(Guid id, bool ignoreDeleted) => Lights.FindIndex(l => l.Id == id && !(ignoreDeleted && l.IsDeleted));
    public IEnumerator<LightObject> GetEnumerator() => Lights.Where(l => !l.IsDeleted).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public class InstanceDefinitionTable : CommonComponentTable<InstanceDefinition>
  {
    readonly RhinoDoc _doc;
    internal InstanceDefinitionTable(RhinoDoc doc) { _doc = doc; }
    public InstanceDefinition this[int index] => Items[index];
    public InstanceDefinition Find(string instanceDefinitionName) =>
      Items.FirstOrDefault(d => !d.IsDeleted && string.Equals(d.Name, instanceDefinitionName, StringComparison.OrdinalIgnoreCase));
    public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry) =>
      Add(name, description, basePoint, geometry, null);
    /// <summary>A new definition of copies of the geometry, moved so that basePoint is the origin; returns its index or -1.</summary>
    public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
    {
      if (string.IsNullOrEmpty(name) || Find(name) != null || geometry == null) return -1;
      var def = new InstanceDefinition(_doc) { Name = name, Description = description ?? string.Empty };
      SetGeometry(def, basePoint, geometry, attributes);
      return AddItem(def);
    }
    public bool ModifyGeometry(int idefIndex, IEnumerable<GeometryBase> newGeometry, IEnumerable<ObjectAttributes> newAttributes)
    {
      var def = FindIndex(idefIndex);
      if (def == null || newGeometry == null) return false;
      SetGeometry(def, Point3d.Origin, newGeometry, newAttributes);
      _doc.Modified = true;
      return true;
    }
    public bool Delete(int idefIndex, bool deleteReferences, bool quiet)
    {
      var def = FindIndex(idefIndex);
      if (def == null) return false;
      def.IsDeleted = true;
      if (deleteReferences) foreach (var r in def.GetReferences(0)) _doc.Objects.Delete(r, quiet);
      return true;
    }
    public override IEnumerator<InstanceDefinition> GetEnumerator() => Items.Where(d => !d.IsDeleted).ToList().GetEnumerator();

    void SetGeometry(InstanceDefinition def, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
    {
      var attrs = attributes?.ToList() ?? new List<ObjectAttributes>();
      var move = Geometry.Transform.Translation(Point3d.Origin - basePoint);
      def.Objects.Clear();
      int i = 0;
      foreach (var g in geometry)
      {
        var copy = g.Duplicate();
        copy.Transform(move);
        RhinoObject obj;
        switch (copy)
        {
          case Mesh m: obj = new MeshObject(m); break;
          case Brep b: obj = new BrepObject(b); break;
          case Light l: obj = new LightObject(l); break;
          case PointCloud p: obj = new PointCloudObject(p); break;
          case InstanceReferenceGeometry r: obj = new InstanceObject(r); break;
          default: obj = new RhinoObject(copy); break;
        }
        obj.Attributes = i < attrs.Count && attrs[i] != null ? attrs[i].Duplicate() : new ObjectAttributes();
        obj.Attributes.ObjectId = Guid.NewGuid();
        obj.Attributes.Mode = ObjectMode.InstanceDefinitionObject;
        obj.Document = _doc;
        def.Objects.Add(obj);
        i++;
      }
    }
  }

  public class NamedViewTable : IEnumerable<ViewInfo>
  {
    readonly RhinoDoc _doc;
    readonly List<ViewInfo> _views = new List<ViewInfo>();
    internal NamedViewTable(RhinoDoc doc) { _doc = doc; }
    public int Count => _views.Count;
    public ViewInfo this[int index] => _views[index];
    /// <summary>Saves the camera of the view whose viewport has that id under a name; returns its index or -1.</summary>
    public int Add(string name, Guid viewportId)
    {
      var view = _doc.Views.FirstOrDefault(v => v.ActiveViewportID == viewportId);
      if (view == null || string.IsNullOrEmpty(name)) return -1;
      return Add(new ViewInfo(name, new ViewportInfo(new ViewportInfo(view.ActiveViewport))));
    }
    public int Add(ViewInfo view)
    {
      if (view == null) return -1;
      int i = FindByName(view.Name);
      if (i >= 0) _views[i] = view; else { _views.Add(view); i = _views.Count - 1; }
      _doc.Modified = true;
      return i;
    }
    public int FindByName(string name) => _views.FindIndex(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
    public bool Delete(int index) { if (index < 0 || index >= _views.Count) return false; _views.RemoveAt(index); return true; }
    public IEnumerator<ViewInfo> GetEnumerator() => _views.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public class ViewTable : IEnumerable<RhinoView>
  {
    readonly RhinoDoc _doc;
    readonly List<RhinoView> _views = new List<RhinoView>();
    RhinoView _active;
    internal ViewTable(RhinoDoc doc) { _doc = doc; }
    public RhinoDoc Document => _doc;
    public int Count => _views.Count;
    /// <summary>Number of Redraw calls so far.</summary>
    public int RedrawCount { get; private set; }

    /// <summary>Host-side: opens a view (with one perspective viewport) in the document; the first one becomes active.</summary>
    public RhinoView Add(string title, Size size)
    {
      var v = new RhinoView(title, size);
      _views.Add(v);
      if (_active == null) _active = v;
      return v;
    }

    public RhinoView ActiveView
    {
      get => _active;
      set { if (value == null || _views.Contains(value)) _active = value; }
    }
    public RhinoView Find(Guid mainViewportId) => _views.FirstOrDefault(v => v.ActiveViewportID == mainViewportId);
    /// <summary>
    /// compareCaptions is ignored: only the active viewport's name is matched.
    /// </summary>
    public RhinoView Find(string mainViewportName, bool compareCaptions) =>
      _views.FirstOrDefault(v => string.Equals(v.ActiveViewport.Name, mainViewportName, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Both flags are ignored and every view is returned. Rhino filters standard and page views by
    /// them.
    /// </summary>
    public RhinoView[] GetViewList(bool includeStandardViews, bool includePageViews) => _views.ToArray();
    /// <summary>
    /// Redraw only counts the call and draws nothing, unlike Rhino, which redraws the views.
    /// </summary>
    public void Redraw() => RedrawCount++;
    public bool Close(RhinoView view)
    {
      if (!_views.Remove(view)) return false;
      if (_active == view) _active = _views.FirstOrDefault();
      return true;
    }
    public IEnumerator<RhinoView> GetEnumerator() => _views.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public class StringTable
  {
    readonly RhinoDoc _doc;
    readonly Dictionary<string, string> _strings = new Dictionary<string, string>();
    internal StringTable(RhinoDoc doc) { _doc = doc; }
    public int Count => _strings.Count;
    public string GetValue(string key) => key != null && _strings.TryGetValue(key, out var v) ? v : null;
    public string GetKey(int i) => _strings.Keys.ElementAt(i);
    public string GetValue(int i) => _strings.Values.ElementAt(i);
    /// <summary>Sets (or with null removes) a document string; raises UserStringChanged.</summary>
    public string SetString(string key, string value)
    {
      var old = GetValue(key);
      if (value == null) _strings.Remove(key); else _strings[key] = value;
      _doc.OnUserStringChanged(key);
      return old;
    }
    public void Delete(string key) => SetString(key, null);
  }
}
