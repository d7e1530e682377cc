// Stand-in for the host's document component basics (Rhino.DocObjects): ModelComponent (id, name, index)
// and the small enums and argument classes of document objects.
using System;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
  public abstract class ModelComponent : Runtime.CommonObject
  {
    Guid _id;
    public virtual Guid Id { get => _id; set => _id = value; }
    public virtual string Name { get; set; } = string.Empty;
    public bool HasName => !string.IsNullOrEmpty(Name);
    public virtual int Index { get; internal set; } = -1;
  }

  [Flags]
  public enum ObjectType : uint
  {
    None = 0, Point = 1, PointSet = 2, Curve = 4, Surface = 8, Brep = 0x10, Mesh = 0x20, Light = 0x100,
    Annotation = 0x200, InstanceDefinition = 0x800, InstanceReference = 0x1000, TextDot = 0x2000,
    Grip = 0x4000, Detail = 0x8000, Hatch = 0x10000, MorphControl = 0x20000, SubD = 0x40000,
    BrepLoop = 0x80000, PolysrfFilter = 0x200000, EdgeFilter = 0x400000, PolyedgeFilter = 0x800000,
    MeshVertex = 0x01000000, MeshEdge = 0x02000000, MeshFace = 0x04000000, Cage = 0x08000000,
    Phantom = 0x10000000, ClipPlane = 0x20000000, Extrusion = 0x40000000, AnyObject = 0xFFFFFFFF,
  }

  public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }
  public enum ObjectMaterialSource { MaterialFromLayer = 0, MaterialFromObject = 1, MaterialFromParent = 3 }
  public enum ObjectMode { Normal = 0, Hidden = 1, Locked = 2, InstanceDefinitionObject = 3 }
  public enum CoordinateSystem { World = 0, Camera = 1, Clip = 2, Screen = 3 }

  /// <summary>A bitmap texture reference of a material (file name only).</summary>
  public class Texture : Runtime.CommonObject
  {
    public Texture() { }
    public string FileName { get; set; }
    public bool Enabled { get; set; } = true;
    public Guid Id { get; } = Guid.NewGuid();
  }

  public class RhinoObjectEventArgs : EventArgs
  {
    internal RhinoObjectEventArgs(RhinoObject obj) { TheObject = obj; ObjectId = obj?.Id ?? Guid.Empty; }
    public Guid ObjectId { get; }
    public RhinoObject TheObject { get; }
  }

  public class RhinoReplaceObjectEventArgs : EventArgs
  {
    internal RhinoReplaceObjectEventArgs(RhinoDoc doc, RhinoObject oldObj, RhinoObject newObj)
    { Document = doc; OldRhinoObject = oldObj; NewRhinoObject = newObj; ObjectId = newObj?.Id ?? oldObj?.Id ?? Guid.Empty; }
    public Guid ObjectId { get; }
    public RhinoObject OldRhinoObject { get; }
    public RhinoObject NewRhinoObject { get; }
    public RhinoDoc Document { get; }
  }

  public class RhinoModifyObjectAttributesEventArgs : EventArgs
  {
    internal RhinoModifyObjectAttributesEventArgs(RhinoDoc doc, RhinoObject obj, ObjectAttributes oldAttr, ObjectAttributes newAttr)
    { Document = doc; RhinoObject = obj; OldAttributes = oldAttr; NewAttributes = newAttr; }
    public RhinoDoc Document { get; }
    public RhinoObject RhinoObject { get; }
    public ObjectAttributes OldAttributes { get; }
    public ObjectAttributes NewAttributes { get; }
  }

  public class RhinoObjectSelectionEventArgs : EventArgs
  {
    internal RhinoObjectSelectionEventArgs(RhinoDoc doc, RhinoObject[] objs, bool selected)
    { Document = doc; RhinoObjects = objs; Selected = selected; }
    public RhinoDoc Document { get; }
    public RhinoObject[] RhinoObjects { get; }
    public bool Selected { get; }
  }

  public class RhinoDeselectAllObjectsEventArgs : EventArgs
  {
    internal RhinoDeselectAllObjectsEventArgs(RhinoDoc doc, int count) { Document = doc; ObjectCount = count; }
    public RhinoDoc Document { get; }
    public int ObjectCount { get; }
  }
}
