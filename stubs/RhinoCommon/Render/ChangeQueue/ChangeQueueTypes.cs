// Stand-in for the records the host's change queue hands to a render plug-in (Rhino.Render.ChangeQueue.Mesh,
// MeshInstance, Material, Light, Skylight, GroundPlane, ClippingPlane, DynamicObjectTransform, MappingChannel,
// MappingChannelCollection).
using System;
using System.Collections.Generic;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Render.ChangeQueue
{
    public class MappingChannel
    {
        public MappingChannel(TextureMapping mapping, Transform local) { Mapping = mapping; Local = local; }
        public TextureMapping Mapping { get; }
        public Transform Local { get; }
    }

    public class MappingChannelCollection
    {
        readonly List<MappingChannel> _channels = new List<MappingChannel>();
        public MappingChannelCollection(IEnumerable<MappingChannel> channels = null) { if (channels != null) _channels.AddRange(channels); }
        public int Count => _channels.Count;
        public IEnumerable<MappingChannel> Channels => _channels;
    }

    /// <summary>The render meshes of one object.</summary>
    public class Mesh
    {
        readonly Guid _id;
        readonly Rhino.Geometry.Mesh[] _meshes;
        internal Mesh(Guid id, RhinoObject obj, Rhino.Geometry.Mesh[] meshes)
        {
            // This stub never reads texture mappings from the object: Mapping is always an empty
            // collection, whereas in Rhino it holds the mapping channels of the object's render
            // meshes.
            _id = id; Object = obj; _meshes = meshes ?? new Rhino.Geometry.Mesh[0];
            Mapping = new MappingChannelCollection();
        }
        public Guid Id() => _id;
        public RhinoObject Object { get; }
        public Rhino.Geometry.Mesh[] GetMeshes() => _meshes;
        public MappingChannelCollection Mapping { get; }
    }

    /// <summary>One placement of one render mesh of an object.</summary>
    public class MeshInstance
    {
        internal MeshInstance(uint instanceId, Guid meshId, int meshIndex, Transform xform, RenderMaterial material, ulong groupId)
        {
            InstanceId = instanceId; MeshId = meshId; MeshIndex = meshIndex; Transform = xform; RenderMaterial = material; GroupId = groupId;
        }
        public uint InstanceId { get; }
        public Guid MeshId { get; }
        public int MeshIndex { get; }
        public Transform Transform { get; }
        public RenderMaterial RenderMaterial { get; }
        /// <summary>The instance group; uint.MaxValue when the instance is in none.</summary>
        public ulong GroupId { get; }
    }

    /// <summary>The material of a mesh instance: Id is the material's id in the queue (see ChangeQueue.MaterialFromId).</summary>
    public class Material
    {
        internal Material(uint id, uint meshInstanceId) { Id = id; MeshInstanceId = meshInstanceId; }
        public uint Id { get; }
        public uint MeshInstanceId { get; }
    }

    public class Light
    {
        public enum Event { Added, Deleted, Undeleted, Modified, Sorted }
        internal Light(Rhino.Geometry.Light data, Event changeType) { Data = data; ChangeType = changeType; }
        public Rhino.Geometry.Light Data { get; }
        public Event ChangeType { get; }
    }

    public class Skylight
    {
        internal Skylight(bool enabled) { Enabled = enabled; }
        public bool Enabled { get; }
    }

    public class GroundPlane
    {
        internal GroundPlane(Rhino.Render.GroundPlane gp, uint materialId)
        {
            Enabled = gp.Enabled; IsShadowOnly = gp.ShadowOnly; Altitude = gp.Altitude;
            TextureOffset = gp.TextureOffset; TextureScale = gp.TextureScale; TextureRotation = gp.TextureRotation; MaterialId = materialId;
        }
        public bool Enabled { get; }
        public bool IsShadowOnly { get; }
        public double Altitude { get; }
        public Vector2d TextureOffset { get; }
        public Vector2d TextureScale { get; }
        public double TextureRotation { get; }
        public uint MaterialId { get; }
    }

    public class ClippingPlane
    {
        internal ClippingPlane(Guid id, Plane plane, ObjectAttributes attributes, IEnumerable<Guid> viewIds)
        {
            Id = id; Plane = plane; Attributes = attributes; ViewIds = new List<Guid>(viewIds ?? new Guid[0]);
        }
        public Guid Id { get; }
        public Plane Plane { get; }
        public ObjectAttributes Attributes { get; }
        public List<Guid> ViewIds { get; }
    }

    public class DynamicObjectTransform
    {
        internal DynamicObjectTransform(uint meshInstanceId, Transform xform) { MeshInstanceId = meshInstanceId; Transform = xform; }
        public uint MeshInstanceId { get; }
        public Transform Transform { get; }
    }
}

namespace Rhino.Render
{
    /// <summary>The document's ground plane.</summary>
    public class GroundPlane
    {
        public bool Enabled { get; set; }
        public bool ShadowOnly { get; set; }
        public double Altitude { get; set; }
        public Vector2d TextureOffset { get; set; } = new Vector2d(0, 0);
        public Vector2d TextureScale { get; set; } = new Vector2d(1, 1);
        public double TextureRotation { get; set; }
        public RenderMaterial Material { get; set; }
    }
}
