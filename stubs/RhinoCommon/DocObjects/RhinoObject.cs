// Stand-in for the host's document objects (Rhino.DocObjects.RhinoObject and its kinds: MeshObject,
// BrepObject, LightObject, PointCloudObject, InstanceObject, ClippingPlaneObject; ObjRef; Rhino.DocObjects.Custom.CustomMeshObject).
// An object holds its geometry and attributes, knows its document, selection state and render meshes.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
  public class RhinoObject : ModelComponent
  {
    static uint _nextSerial = 1;
    internal GeometryBase GeometryField;
    ObjectAttributes _attributes = new ObjectAttributes();
    internal int SelectionState; // 0 none, 1 selected, 2 selected persistently
    readonly Dictionary<(Guid, string), object> _customMeshParameters = new Dictionary<(Guid, string), object>();

    protected RhinoObject() { RuntimeSerialNumber = _nextSerial++; }
    internal RhinoObject(GeometryBase geometry) : this() { GeometryField = geometry; }

    public RhinoDoc Document { get; internal set; }
    public uint RuntimeSerialNumber { get; }
    /// <summary>
    /// The getter hands out the live attributes object, so edits to it take effect at once. In
    /// Rhino, changes to an object's Attributes only reach the document through CommitChanges or
    /// ModifyAttributes.
    /// </summary>
    public ObjectAttributes Attributes { get => _attributes; set => _attributes = value ?? new ObjectAttributes(); }
    public override Guid Id { get => _attributes.ObjectId; set => _attributes.ObjectId = value; }
    public override string Name { get => _attributes.Name; set => _attributes.Name = value; }
    public virtual GeometryBase Geometry => GeometryField;
    public bool IsDeleted { get; internal set; }

    public virtual ObjectType ObjectType
    {
      get
      {
        switch (Geometry)
        {
          case Mesh _: return ObjectType.Mesh;
          case Brep _: return ObjectType.Brep;
          case Light _: return ObjectType.Light;
          case PointCloud _: return ObjectType.PointSet;
          case Curve _: return ObjectType.Curve;
          case Surface _: return ObjectType.Surface;
        }
        return ObjectType.None;
      }
    }

    public bool IsHidden => _attributes.Mode == ObjectMode.Hidden || !_attributes.Visible;
    public bool IsLocked => _attributes.Mode == ObjectMode.Locked;
    public bool Visible
    {
      get
      {
        if (IsHidden || IsDeleted) return false;
        var layer = Document?.Layers.FindIndex(_attributes.LayerIndex);
        return layer == null || layer.IsVisible;
      }
    }

    /// <summary>0 = not selected, 1 = selected, 2 = selected persistently.</summary>
    public int IsSelected(bool checkSubObjects) => SelectionState;
    public int Select(bool on) => Select(on, true);
    public int Select(bool on, bool syncHighlight)
    {
      if (Document != null) return Document.Objects.Select(Id, on) ? 1 : 0;
      SetSelection(on);
      return 1;
    }
    internal void SetSelection(bool on)
    {
      // Every selection is stored as 2, persistent, so IsSelected never reports 1 in this stub.
      // Rhino reports 1 for a non-persistent selection.
      int s = on ? 2 : 0;
      if (s == SelectionState) return;
      SelectionState = s;
      OnSelectionChanged();
    }

    /// <summary>The object's material by its material source (object, layer or parent = layer); the default material otherwise.</summary>
    public Material GetMaterial(bool frontMaterial)
    {
      var doc = Document;
      if (doc == null) return Material.DefaultMaterial;
      int index = -1;
      if (_attributes.MaterialSource == ObjectMaterialSource.MaterialFromObject) index = _attributes.MaterialIndex;
      else index = doc.Layers.FindIndex(_attributes.LayerIndex)?.RenderMaterialIndex ?? -1;
      return index >= 0 && index < doc.Materials.Count ? doc.Materials[index] : Material.DefaultMaterial;
    }

    public Render.RenderMaterial RenderMaterial
    {
      get
      {
        var doc = Document;
        if (doc == null) return null;
        int index = _attributes.MaterialSource == ObjectMaterialSource.MaterialFromObject
          ? _attributes.MaterialIndex
          : doc.Layers.FindIndex(_attributes.LayerIndex)?.RenderMaterialIndex ?? -1;
        return index >= 0 && index < doc.Materials.Count ? doc.Materials[index].RenderMaterial : null;
      }
    }

    /// <summary>Commits attribute changes made in place: raises ModifyObjectAttributes.</summary>
    public bool CommitChanges()
    {
      if (Document == null) return false;
      // The attributes were already changed in place, so the old and new attributes passed here
      // hold the same values. In Rhino, the event's old attributes are those from before the
      // commit.
      Document.OnModifyAttributes(this, _attributes.Duplicate(), _attributes);
      return true;
    }

    public object GetCustomRenderMeshParameter(Guid providerId, string parameterName) =>
      _customMeshParameters.TryGetValue((providerId, parameterName), out var v) ? v : null;
    public void SetCustomRenderMeshParameter(Guid providerId, string parameterName, object value) =>
      _customMeshParameters[(providerId, parameterName)] = value;

    // ---- meshes ----
    public virtual bool IsMeshable(MeshType meshType) => Geometry is Mesh || Geometry is Brep;
    public virtual int CreateMeshes(MeshType meshType, MeshingParameters parameters, bool ignoreCustomParameters) => GetMeshes(meshType).Length;
    public virtual int MeshCount(MeshType meshType, MeshingParameters parameters) => GetMeshes(meshType).Length;
    /// <summary>
    /// The mesh type is ignored, and brep meshes are made afresh with default parameters on each
    /// call. Rhino returns the render or analysis meshes already stored on the object.
    /// </summary>
    public virtual Mesh[] GetMeshes(MeshType meshType)
    {
      switch (Geometry)
      {
        case Mesh m: return new[] { m };
        case Brep b: return Mesh.CreateFromBrep(b, MeshingParameters.Default);
      }
      return new Mesh[0];
    }
    /// <summary>
    /// okToCreate and returnAllObjects are ignored: each object gives whatever GetMeshes makes for
    /// it.
    /// </summary>
    public static Mesh[] GetRenderMeshes(IEnumerable<RhinoObject> rhinoObjects, bool okToCreate, bool returnAllObjects) =>
      rhinoObjects.SelectMany(o => o.GetMeshes(MeshType.Render)).ToArray();

    public virtual string ShortDescription(bool plural) => plural ? ObjectType + " objects" : ObjectType + " object";
    public GeometryBase DuplicateGeometry() => Geometry?.Duplicate();

    // ---- notifications to subclasses ----
    protected virtual IEnumerable<ObjRef> OnPick(Input.Custom.PickContext context) => new[] { new ObjRef(this) };
    protected virtual void OnDraw(Display.DrawEventArgs e) { }
    protected virtual void OnDuplicate(RhinoObject source) { }
    protected virtual void OnSelectionChanged() { }
    protected virtual void OnTransform(Transform transform) { }
    protected virtual void OnDeleteFromDocument(RhinoDoc doc) { }
    protected virtual void OnAddToDocument(RhinoDoc doc) { }

    internal IEnumerable<ObjRef> Pick(Input.Custom.PickContext context) => OnPick(context);
    internal void Draw(Display.DrawEventArgs e) => OnDraw(e);
    internal void NotifyTransform(Transform xform) => OnTransform(xform);
    internal void NotifyDuplicate(RhinoObject source) => OnDuplicate(source);
    internal void NotifyAdd(RhinoDoc doc) => OnAddToDocument(doc);
    internal void NotifyDelete(RhinoDoc doc) => OnDeleteFromDocument(doc);
  }

  public class MeshObject : RhinoObject
  {
    protected MeshObject() { }
    internal MeshObject(Mesh mesh) : base(mesh) { }
    public Mesh MeshGeometry => Geometry as Mesh;
    public override ObjectType ObjectType => ObjectType.Mesh;
  }

  public class BrepObject : RhinoObject
  {
    internal BrepObject(Brep brep) : base(brep) { }
    public Brep BrepGeometry => Geometry as Brep;
    public override ObjectType ObjectType => ObjectType.Brep;
  }

  public class LightObject : RhinoObject
  {
    internal LightObject(Light light) : base(light) { }
    public Light LightGeometry => Geometry as Light;
    public override ObjectType ObjectType => ObjectType.Light;
    public override bool IsMeshable(MeshType meshType) => false;
  }

  public class PointCloudObject : RhinoObject
  {
    internal PointCloudObject(PointCloud cloud) : base(cloud) { }
    public PointCloud PointCloudGeometry => Geometry as PointCloud;
    public override ObjectType ObjectType => ObjectType.PointSet;
    public override bool IsMeshable(MeshType meshType) => false;
  }

  public class ClippingPlaneObject : RhinoObject
  {
    internal ClippingPlaneObject(ClippingPlaneSurface surface) : base(surface) { }
    public ClippingPlaneSurface ClippingPlaneGeometry => Geometry as ClippingPlaneSurface;
    public override ObjectType ObjectType => ObjectType.ClipPlane;
  }

  /// <summary>The geometry of a block instance: the definition's id and the placement.</summary>
  public class InstanceReferenceGeometry : GeometryBase
  {
    public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform) { ParentIdefId = instanceDefinitionId; Xform = transform; }
    public Guid ParentIdefId { get; }
    public Transform Xform { get; private set; }
    public override bool Transform(Transform xform) { Xform = xform * Xform; return true; }
    /// <summary>
    /// The box is always empty here. Rhino gives the box of the definition geometry as placed by
    /// the instance.
    /// </summary>
    public override BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Empty;
    protected override GeometryBase DuplicateGeometry() => new InstanceReferenceGeometry(ParentIdefId, Xform);
  }

  public class InstanceObject : RhinoObject
  {
    internal InstanceObject(InstanceReferenceGeometry g) : base(g) { }
    InstanceReferenceGeometry Ref => (InstanceReferenceGeometry)Geometry;
    public Transform InstanceXform => Ref.Xform;
    public InstanceDefinition InstanceDefinition => Document?.InstanceDefinitions.FindId(Ref.ParentIdefId);
    public override ObjectType ObjectType => ObjectType.InstanceReference;
    public override bool IsMeshable(MeshType meshType) => false;
    /// <summary>The definition's objects' meshes placed by the instance transform.</summary>
    public override Mesh[] GetMeshes(MeshType meshType)
    {
      var def = InstanceDefinition;
      if (def == null) return new Mesh[0];
      return def.GetObjects().SelectMany(o => o.GetMeshes(meshType)).Select(m =>
      {
        var c = m.DuplicateMesh();
        c.Transform(InstanceXform);
        return c;
      }).ToArray();
    }
  }

  public class ObjRef : IDisposable
  {
    readonly RhinoObject _object;
    public ObjRef(RhinoObject rhinoObject) { _object = rhinoObject; ObjectId = rhinoObject?.Id ?? Guid.Empty; }
    /// <summary>A reference by id, resolved in the active document.</summary>
    public ObjRef(Guid id) { ObjectId = id; }
    public ObjRef(RhinoDoc doc, Guid id) { ObjectId = id; _object = doc?.Objects.FindId(id); }
    public Guid ObjectId { get; }
    public ComponentIndex GeometryComponentIndex { get; } = ComponentIndex.Unset;
    public RhinoObject Object() => _object ?? RhinoDoc.ActiveDoc?.Objects.FindId(ObjectId);
    public GeometryBase Geometry() => Object()?.Geometry;
    public Mesh Mesh() => Geometry() as Mesh;
    public Brep Brep() => Geometry() as Brep;
    public Light Light() => Geometry() as Light;
    /// <summary>
    /// Nothing is released here. Rhino's ObjRef frees the native reference it holds.
    /// </summary>
    public void Dispose() { }
  }
}

namespace Rhino.DocObjects.Custom
{
  /// <summary>Base of plug-in defined mesh objects: the subclass supplies Geometry and its meshes.</summary>
  public abstract class CustomMeshObject : MeshObject
  {
    protected CustomMeshObject() { }
  }
}
