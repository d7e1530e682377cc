/*
 * Turns Rhino change-queue meshes and objects into bella "mesh" and "xform" scene nodes. WriteMesh
 * gathers geometry through GetMesh (which flattens every render mesh and collects polygon, point,
 * normal and UV arrays), hashes each array, and rewrites the node's buffers only when the hashes
 * differ; the new node is then queued for optimization. IsBoxlike checks whether a solid brep is a
 * rectangular box, and WriteBox writes such an object as an analytic box whose frame and size come
 * from an oriented bounding box of its points. ExportLayer builds the xform hierarchy that mirrors
 * Rhino layers, and DeleteMeshes drops association entries and empties and removes the nodes of
 * deleted meshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using bella;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.Render.ChangeQueue;
using MappingChannel = Rhino.Render.ChangeQueue.MappingChannel;
using Mesh = Rhino.Render.ChangeQueue.Mesh;
using MeshInstance = Rhino.Render.ChangeQueue.MeshInstance;
using Transform = Rhino.Geometry.Transform;

namespace bella_rhino
{
    internal partial class ChangeQueue : Rhino.Render.ChangeQueue.ChangeQueue
    {
        #region Trash

        /// <summary>
        /// Builds one flat UV array covering all meshes in order and returns its float count. For
        /// each mesh it chooses either the mesh's own texture coordinates or the interleaved
        /// coordinates cached for the given mapping channels, then appends them to uvs. nUVChannels
        /// ends as the largest channel count seen.
        /// </summary>
        public static int GetUVs(List<Rhino.Geometry.Mesh> meshes, List<MappingChannel> mappingChannels, 
            MapType mapType, out int nUVChannels, out bool usesMeshUVs, out float[] uvs)
        {

            nUVChannels = 0;
            usesMeshUVs = false;
            uvs = new float[] { };

            if (meshes == null || meshes.Count == 0)
                return 0;


            foreach (var m in meshes)
            {
                float[] cq_channel_uvs = null;

                var pts = m.Vertices.ToFloatArray();

                var cqMappings =
                    new List<CachedTextureCoordinates>();

                foreach (var cqMc in mappingChannels)
                {
                    // Only mappings that already have coordinates cached on this mesh take part.
                    // Channels without them are skipped, so cqMappings can be shorter than
                    // mappingChannels.
                    var cqMapping = m.GetCachedTextureCoordinates(cqMc.Mapping.Id);
                    if (cqMapping == null) continue;

                    // Each cached mapping must give exactly one coordinate per vertex; pts holds
                    // three floats per vertex, so 100 vertices give pts.Length 300 and need Count
                    // 100.
                    if (cqMapping.Count != pts.Length / 3)
                    {
                        bella.bella.logError("invalid UV count (expected {0}) for mapping channel {1}.", pts.Length, cqMc.Mapping.Name);
                        continue;
                    }

                    cqMappings.Add(cqMapping);
                }


                // The mesh's own texture coordinates are used when no cached mapping matched, or
                // when a box or planar map type is active. In that second case WriteMesh has
                // already written fresh coordinates onto these meshes through
                // SetTextureCoordinates.
                if (cqMappings.Count == 0 || mapType != MapType.MapType_None)
                {

                    cq_channel_uvs = m.TextureCoordinates.ToFloatArray();
                    

                    if (cq_channel_uvs != null && cq_channel_uvs.Length > 0)
                    {
                        // The mesh-UV path counts as at most one channel, and only when the mesh
                        // actually has coordinates.
                        if (nUVChannels < 1)
                        {
                            nUVChannels = 1;
                            usesMeshUVs = true;
                        }
                    }
                }
                else
                {
                    // The channel count is the maximum over all meshes, not the sum.
                    if (nUVChannels < cqMappings.Count)
                        nUVChannels = cqMappings.Count;

                    // UVs stored sequentially, variadic by 2:  

                    // u v u v u v ... u v

                    cq_channel_uvs = new float[cqMappings[0].Count * cqMappings.Count * 2];

                    for (var l = 0; l < cq_channel_uvs.Length; l++)
                        cq_channel_uvs[l] = 0.0f;

                    for (int k = 0; k < cqMappings.Count; k++)
                    {
                        var uvs_k = cqMappings[k];

                        for (int t = 0; t < uvs_k.Count; t++)
                        {
                            // Vertex t, channel k goes at t*2*C + k*2, where C is the channel
                            // count. With C = 2, vertex 1 channel 1 writes u at 1*4+2 = 6 and v at
                            // 7, so each vertex owns one block of 2*C floats.
                            cq_channel_uvs[t * 2 * cqMappings.Count + k * 2] = (float)uvs_k[t].X;
                            cq_channel_uvs[t * 2 * cqMappings.Count + k * 2 + 1] = (float)uvs_k[t].Y;
                        }
                    }


                }

                // Grows the result and copies this mesh's block onto its end, keeping the per-mesh
                // order used by the point and polygon arrays.
                Array.Resize(ref uvs, uvs.Length + cq_channel_uvs.Length);
                cq_channel_uvs.CopyTo(uvs, uvs.Length - cq_channel_uvs.Length);

            }

            return uvs.Length;
        }

        /// <summary>
        /// Flattens every change-queue mesh into one list of Rhino meshes and fills all output
        /// arrays from it. In the shown code it returns true on every path; problems are reported
        /// only through the statuses filled by CheckMeshes.
        /// </summary>
        public static bool GetMesh(List<Mesh> cqMeshes, MapType mapType, out int nUVChannels, out bool usesMeshUVs, 
            out int[] polys, out float[] points, out float[] norms, out float[] uvs, out List<string> statuses)
        {

            nUVChannels = 0;
            usesMeshUVs = false;
            polys = new int[0];
            points = new float[0];
            norms = new float[0];
            uvs = new float[0];
            statuses = new List<string>();


            var meshes = new List<Rhino.Geometry.Mesh>();
            var mappingChannels = new List<MappingChannel>();

            foreach (var cqm in cqMeshes)
            {
                // A change-queue mesh can hold several Rhino meshes; all are concatenated in
                // order, and the later Get* calls rely on that same order.
                foreach (var m in cqm.GetMeshes())
                    meshes.Add(m);

                foreach (var mc in cqm.Mapping.Channels)
                {
                    // Channels are de-duplicated by the pair (Local, Mapping.Id), so a mapping
                    // shared by several meshes is looked up only once per Rhino mesh in GetUVs.
                    if (!mappingChannels.Any(x => x.Local == mc.Local && x.Mapping.Id == mc.Mapping.Id))
                        mappingChannels.Add(mc);
                }
            }

            // The returned counts are not used here; the arrays themselves carry the lengths.
            var badMeshCount = CheckMeshes(meshes, out statuses);
            var polyCount = GetPolys(meshes, out polys);
            var pointCount = GetPoints(meshes, out points);
            var normCount = GetNorms(meshes, out norms);
            var uvCount = GetUVs(meshes, mappingChannels, mapType, out nUVChannels, out usesMeshUVs, out uvs);

            return true;
        }

        /// <summary>
        /// Writes or updates the bella "mesh" node named after meshId. It sets render attributes,
        /// applies box or planar mapping when the material needs it, and gathers and hashes the
        /// geometry. Buffers are rewritten only when the hashes changed, after which the node is
        /// added to meshesToOptimize. A node with no polygons or points is removed from the scene.
        /// </summary>
        private void WriteMesh(List<Mesh> cqMeshes, Guid meshId, RenderMaterial rm, string renderAs, NodeVector meshesToOptimize)
        {
            if (cqMeshes?.Count < 1)
                return;

            string node_name = util.NameFromID(meshId);

            // After the initial geometry pass an existing node may be reused; during it a node is
            // always created fresh.
            bella.Node node = _initialGeoDone ? FindOrCreateNode("mesh", node_name) : _scene.createNode("mesh", node_name);
            
            try
            {
                // set some attributes
                node["renderAs"]    = "mesh";
                // These reset any box attributes a previous WriteBox call may have left on the
                // same node, so a mesh that stops being box-like renders as plain geometry again.
                node["rounding"]    = "absolute";
                node["radius"]      = 0.0d;
                node["boxFrame"]    = Mat4.Identity;
                node["boxSize"]     = Vec3.Zero;

                // The "box" and "infinityCove" modes (compared case-insensitively) are kept as
                // "mesh" here, because those modes are written only by WriteBox; any other value
                // is passed straight through.
                if (string.Compare(renderAs, "box", true) != 0 && string.Compare(renderAs, "infinityCove", true) != 0)
                    node["renderAs"] = renderAs;

                // Box mapping setup
                MeshInputs cache;
                MapType mapType = MapType.MapType_None;
                // Picture materials always keep MapType_None, so they never get generated box or
                // planar coordinates.
                if (!IsPictureMaterial(rm))
                    mapType = GetMapType(rm);
                if (mapType != MapType.MapType_None && NeedsBoxMapping(rm))
                {
                    Interval uExtents = new Interval(0.0, 1.0), vExtents = new Interval(0.0, 1.0), wExtents = new Interval(0.0, 1.0);
                    Plane anchorPlane = Plane.WorldXY;
                    // Unit intervals on the world XY plane; box mapping is created capped, and any
                    // other non-None type falls back to planar mapping.
                    TextureMapping tm = mapType == MapType.MapType_Box ?
                        TextureMapping.CreateBoxMapping(anchorPlane, uExtents, vExtents, wExtents, true) :
                        TextureMapping.CreatePlaneMapping(anchorPlane, uExtents, vExtents, wExtents);
                    // An identity transform, so the mapping is evaluated on the mesh vertices as
                    // they are.
                    Transform meshXform = new Transform
                    {
                        M00 = 1.0,
                        M01 = 0.0,
                        M02 = 0.0,
                        M03 = 0.0,
                        M10 = 0.0,
                        M11 = 1.0,
                        M12 = 0.0,
                        M13 = 0.0,
                        M20 = 0.0,
                        M21 = 0.0,
                        M22 = 1.0,
                        M23 = 0.0,
                        M30 = 0.0,
                        M31 = 0.0,
                        M32 = 0.0,
                        M33 = 1.0
                    };
                    // Writes the new coordinates into each mesh; GetUVs then reads them back
                    // because mapType is no longer None.
                    foreach (Mesh b in cqMeshes)
                    {
                        foreach (Rhino.Geometry.Mesh m in b.GetMeshes())
                            m.SetTextureCoordinates(tm, meshXform, false);
                    }
                }


                // Logs progress on every 1000th export, or when the export time in seconds is an
                // exact multiple of ten.
                if (_reportingEnabled)
                    if ((++_numExported) % 1000 == 0 || ExportTime.TotalSeconds % 10 == 0)
                        bella.bella.logInfo("exported {0} object{1} in {2}.", _numExported, _numExported == 1 ? "" : "s", ExportTime.Format());

                // get mesh data
                bool pcOk = GetMesh(cqMeshes, mapType, out int uvChannels, out bool uvMeshUVs, out int[] polys, out float[] points, 
                    out float[] norms, out float[] uvs, out List<string> statuses);

                // calculate one hash for the polygons data and one for the vertex data. These should uniquely
                // identify the mesh geometry.
                cache.polygonsHash = 0;
                // Each array is hashed over its raw bytes while pinned; an empty array keeps hash
                // 0.
                if (polys.Length > 0)
                {
                    using (var p = bella.Util.Pin(polys))
                    {
                        cache.polygonsHash = bella.bella.hashData((IntPtr)p, sizeof(uint) * polys.Length);
                    }
                }
                cache.pointsHash = 0;
                if (points.Length > 0)
                {
                    using (var p = bella.Util.Pin(points))
                    {
                        cache.pointsHash = bella.bella.hashData((IntPtr)p, sizeof(uint) * points.Length);
                    }
                }
                cache.normalsHash = 0;
                if (norms.Length > 0)
                {
                    using (var p = bella.Util.Pin(norms))
                    {
                        cache.normalsHash = bella.bella.hashData((IntPtr)p, sizeof(uint) * norms.Length);
                    }
                }
                cache.uvsHash = 0;
                if (uvs.Length > 0)
                {
                    using (var p = bella.Util.Pin(uvs))
                    {
                        cache.uvsHash = bella.bella.hashData((IntPtr)p, sizeof(uint) * uvs.Length);
                    }
                }

                // The cache holds the node inputs together with the new hashes so the comparison
                // below and the hash update can use the same inputs.
                cache.polygonsInput = node["polygons"];
                cache.pointsInput = node["steps"][0]["points"];
                cache.normalsInput = node["steps"][0]["normals"];
                cache.uvsInput = node["steps"][0]["uvs"];


                // When MeshHashesUnchanged returns true, the function returns here and the
                // buffers, channels and optimize queue are left untouched.
                if (MeshHashesUnchanged(ref cache))
                    return;

                // update hashes
                {
                    // Each hash is stored as a "_hash" metadata input on the matching data input,
                    // for comparison on the next write.
                    cache.polygonsInput.meta().createInput("_hash", AttrType.UInt).set(cache.polygonsHash);
                    cache.pointsInput.meta().createInput("_hash", AttrType.UInt).set(cache.pointsHash);
                    cache.normalsInput.meta().createInput("_hash", AttrType.UInt).set(cache.normalsHash);
                    cache.uvsInput.meta().createInput("_hash", AttrType.UInt).set(cache.uvsHash);
                }

                // update uv channels
                {
                    // The channel list is rebuilt from scratch, naming channels "uv1", "uv2" and
                    // so on up to uvChannels.
                    node["channels"].clearInputs();
                    for (int i = 0; i < uvChannels; ++i)
                    {
                        Input ch = node["channels"].appendElement();
                        ch.set($"uv{i + 1}");
                    }
                }


                // update mesh data and queue for optimization
                {
                    // Buffers are set only when there are both polygons and points; the normal and
                    // UV arrays may still be empty.
                    if (polys.Length > 0 && points.Length > 0)
                    {
                        using (var pp = bella.Util.Pin(polys))
                        {
                            using (var pp2 = bella.Util.Pin(points))
                            {
                                using (var pp3 = bella.Util.Pin(norms))
                                {
                                    using (var pp4 = bella.Util.Pin(uvs))
                                    {
                                        // Polygons are read as four ints each, so 8 ints give 2
                                        // polygons with a 16-byte stride. Points and normals use 3
                                        // floats per element and UVs use 2, so a 2-channel UV
                                        // array of 12 floats gives 6 elements.
                                        node["polygons"] = new BufRef((IntPtr)pp, DataType.int4, (ulong)polys.Length / 4, 4 * sizeof(uint));
                                        node["steps"][0ul]["points"] = new BufRef((IntPtr)pp2, DataType.pos3f, (ulong)points.Length / 3, 3 * sizeof(float));
                                        node["steps"][0ul]["normals"] = new BufRef((IntPtr)pp3, DataType.float3, (ulong)norms.Length / 3, 3 * sizeof(float));
                                        node["steps"][0ul]["uvs"] = new BufRef((IntPtr)pp4, DataType.float2, (ulong)uvs.Length / 2, 2 * sizeof(float));
                                    }
                                }
                            }
                        }

                        try
                        {
                            // Marking the node as not optimized before queuing it lets the later
                            // optimization pass pick it up.
                            node["optimized"] = false;

                            meshesToOptimize.Add(node);
                        }
                        catch (Exception optimizeEx)
                        {
                            bella.bella.logInfo("ex: {0}", optimizeEx.ToString());
                        }
                    }
                    else
                    {
                        // Without polygons or points the node has no geometry, so it is dropped
                        // from the scene.
                        _scene?.removeNode(node);
                    }
                }
            }
            catch (Exception ex)
            {
                bella.bella.logError("An error occurred in WriteMesh: {0}", ex.ToString());

                // The node is removed only if it converts to true, which means it was actually
                // created.
                if(node)
                    _scene?.removeNode(node);
            }
        }

        

        /// <summary>
        /// Reads a "RootId" property by reflection on the instance's runtime type; if there is no
        /// such property, or the instance is null, the result is Guid.Empty.
        /// </summary>
        private Guid GetRootID(MeshInstance mi)
        {
            var piRootID = mi?.GetType()?.GetProperty("RootId");
            if (piRootID != null)
                return (Guid)piRootID.GetValue(mi);

            return Guid.Empty;
        }

        /// <summary>
        /// Retrieves the object id of the parent object the given instance belongs to
        /// </summary>
        private Guid GetParentID(MeshInstance mi)
        {
            // Same reflection lookup as GetRootID, but for "ParentId".
            var piParentID = mi?.GetType()?.GetProperty("ParentId");
            if (piParentID != null)
                return (Guid)piParentID.GetValue(mi);

            return Guid.Empty;
        }

        /// <summary>
        /// hash an instance root object id
        /// </summary>
        private uint GetRootHash(MeshInstance mi)
        {
            // Guid.GetHashCode returns an int; the cast keeps its bits as a uint, so negative
            // hashes become large unsigned values.
            return (uint)GetRootID(mi).GetHashCode();
        }

        /// <summary>
        /// hash an instance parent object id
        /// </summary>
        private uint GetParentHash(MeshInstance mi)
        {
            return (uint)GetParentID(mi).GetHashCode();
        }


        /// <summary>
        /// Returns the "xform" node for a Rhino layer, creating it when needed. A new node gets the
        /// layer's render material, a display name when exporting, and is attached under its parent
        /// layer's xform or else under the world. Parent layers are exported first through
        /// recursion, so the whole chain exists before the child is attached.
        /// </summary>
        private bella.Node ExportLayer(Layer layer)
        {
            if (_layersTable == null)
                return bella.Node.Empty;

            // xform node unto which to assign mesh, using layer id
            var layerName = util.NameFromID(layer.Id);

            // Found nodes are returned as they are, so a layer is never attached to a parent
            // twice.
            bella.Node bellaNode = _scene.findNode(layerName);

            if (bellaNode)
            {
                // node already exists - nothing to do
                return bellaNode;
            }

            // A node restored under the layer's name is reused only if it is an xform; otherwise a
            // new xform is created.
            bellaNode = _scene.restoreNode(layerName);
            if (bellaNode.isTypeOf("xform"))
                return bellaNode;

            // no xform node for this layer yet - create one and assign layer material
            bellaNode = _scene.createNode("xform", layerName);

            // A negative RenderMaterialIndex means the layer has no render material, so none is
            // assigned.
            if (layer.RenderMaterialIndex > -1)
            {
                var rmNode = TranslateMaterial(layer.RenderMaterial, bellaNode);
                if (rmNode.isTypeOf("material"))
                    bellaNode["material"] = rmNode;
            }

            // export some nice name to the external xform node, like layer name or 'Layer N' if the name is empty
            if (ForExport)
            {
                // Unnamed layers show as "Layer N", where N is the layer index, e.g. "Layer 3".
                if (layer.HasName)
                    bellaNode.setDisplayName(layer.Name);
                else
                    bellaNode.setDisplayName($"Layer {layer.Index}");
            }

            // add xform node to one of the scene parents
            bella.Node xformParentNode = null;
            if (_layersTable != null)
            {
                // The recursion stops at top-level layers, whose ParentLayerId is Guid.Empty.
                if (layer.ParentLayerId != Guid.Empty)
                    xformParentNode = ExportLayer(_layersTable.FindId(layer.ParentLayerId));
            }

            if (xformParentNode?.isTypeOf("xform") ?? false)
                xformParentNode["children"].appendElement().set(bellaNode);
            else
                _scene.world()["children"].appendElement().set(bellaNode);

            return bellaNode;
        }


        private static void Swap<T>(ref T a, ref T b) { T t = a; a = b; b = t; }

        /// <summary>
        /// Reads the object's displacement settings from its custom render-mesh parameters. It
        /// returns true only when a texture id parses to a non-empty Guid that matches a texture in
        /// the document. on reflects the stored flag whether or not a texture was found.
        /// </summary>
        public static bool GetDisplacement(RhinoObject o, RhinoDoc doc, out bool on, out RenderTexture tex)
        {
            on = false;
            tex = null;

            if (o == null)
                return false;
            
            if (doc == null)
                return false;

            var oDisplaceOn = o.GetCustomRenderMeshParameter(Rhino.Render.CustomRenderMeshProvider.DisplacementId, "on");
            var oTex = o.GetCustomRenderMeshParameter(Rhino.Render.CustomRenderMeshProvider.DisplacementId, "texture");

            var displaceOn = Convert.ToBoolean(oDisplaceOn ?? false);
            // A missing parameter becomes an empty string, which fails Guid.TryParse, so tex stays
            // null.
            var texGuidStr = Convert.ToString(oTex ?? string.Empty);

            Guid texGuid;
            if (Guid.TryParse(texGuidStr, out texGuid) &&
                texGuid != Guid.Empty)
                tex = doc.RenderTextures.FirstOrDefault(x => x.Id == texGuid);

            on = displaceOn;

            return tex != null;
        }

        /// <summary>
        /// Forwards to the RhinoObject overload. The object fetched from cqMesh is disposed by the
        /// using block once the call returns.
        /// </summary>
        public static bool GetDisplacement(Mesh cqMesh, Rhino.RhinoDoc doc, out bool on, out RenderTexture tex)
        {
            on = false;
            tex = null;

            if (cqMesh == null)
                return false;
            
            if (cqMesh.Object == null)
                return false;

            using (var o = cqMesh.Object)
            {
                return GetDisplacement(o, doc, out on, out tex);
            }
        }

        /// <summary>
        /// Reads the edge-softening flag and amount, defaulting to off and 0.0 when the parameters
        /// are missing. It returns true for any non-null object.
        /// </summary>
        public static bool GetSoftening(RhinoObject o, out bool soften, out double softening)
        {
            soften = false;
            softening = 0.0;

            if (o == null)
                return false;

            var oSoftenOn = o.GetCustomRenderMeshParameter(Rhino.Render.CustomRenderMeshProvider.EdgeSofteningId, "on");
            var oSoftening = o.GetCustomRenderMeshParameter(Rhino.Render.CustomRenderMeshProvider.EdgeSofteningId, "softening");

            soften = Convert.ToBoolean(oSoftenOn ?? false);
            softening = Convert.ToDouble(oSoftening ?? 0.0);

            return true;
        }

        /// <summary>
        /// Same null checks and disposal pattern as the mesh overload of GetDisplacement.
        /// </summary>
        public static bool GetSoftening(Mesh cqMesh, out bool soften, out double softening)
        {
            soften = false;
            softening = 0.0;

            if (cqMesh == null)
                return false;

            if (cqMesh.Object == null)
                return false;

            using (var o = cqMesh.Object)
            {
                return GetSoftening(o, out soften, out softening);
            }
        }

        /// <summary>
        /// Decides whether an object is a rectangular box. The checks run in order: brep
        /// conversion, validity and solidity, exact topology counts, then per-face planarity and
        /// loop checks, then one face per normal direction, then the vertex and diagonal tests. The
        /// first failing check sets status and returns false; on success the softening settings are
        /// read as well.
        /// </summary>
        public static bool IsBoxlike(RhinoObject o, out bool soften, out double softening, out string status)
        {
            soften = false;
            softening = 0.0;
            var faces = new List<BrepFace>();
            var facePlanes = new List<Plane>();

            status = string.Empty;

            if (o == null)
            {
                status = "the object is null.";
                return false;
            }

            if (o.Geometry == null)
            {
                status = "the object geometry is null.";
                return false;
            }

            if (o.Geometry.HasBrepForm == false)
            {
                status = "the object has no brep form.";
                return false;
            }

            var brep = Brep.TryConvertBrep(o.Geometry);
            if (brep == null)
            {
                status = "Brep.TryConvertBrep(object.Geometry) failed.";
                return false;
            }

            if (brep.IsValid == false || brep.IsSolid == false ||
                brep.IsManifold == false)
            {
                status = "the object brep is invalid, not solid, or not manifold.";
                return false;
            }


            // Expect all the basics - faces, loops, curves...
            if (brep.Curves2D.Count != 24 || brep.Curves3D.Count != 8 + 4 ||
                brep.Edges.Count != 12 || brep.Faces.Count != 6 ||
                brep.Loops.Count != 6 || brep.Surfaces.Count != 6 ||
                brep.Trims.Count != 24 || brep.Vertices.Count != 8)
            {
                status = "the object brep geometry does not look cube-like.";
                return false;
            }

            // All faces should be planar
            var nonPlanarFacesCount = brep.Faces.Where(x => x.IsPlanar() == false).Count();
            if (nonPlanarFacesCount > 0)
            {
                status = "at least one face is not planar.";
                return false;
            }

            // Each face should have a single loop
            var nonSingleLoopFaceCount = brep.Faces.Where(x => x.Loops.Count != 1).Count();
            if (nonSingleLoopFaceCount > 0)
            {
                status = "at least one face has multiple loops.";
                return false;
            }

            // Each face's outer loop should be at index 0
            var nonFirstOuterLoopFaceCount = brep.Faces.Where(x => x.OuterLoop != x.Loops[0]).Count();
            if (nonFirstOuterLoopFaceCount > 0)
            {
                status = "at least one face's outer loop is not its first loop.";
                return false;
            }

            // Each face's perimeter should be made up of 4 trims
            var nonSquareFacesCount = brep.Faces.Where(x => x.OuterLoop.Trims.Count != 4).Count();
            if (nonSquareFacesCount > 0)
            {
                status = "at least one face has other than 4 trims.";
                return false;
            }

            // Iterate all faces
            foreach (var f in brep.Faces)
            {
                // and all trims of each face
                var nonSingleSpanTrimCount = f.OuterLoop.Trims.Where(x => x.SpanCount != 1).Count();
                if (nonSingleSpanTrimCount > 0)
                    continue;

                // face must be planar
                if (!f.TryGetPlane(out var plane))
                    continue;

                // stash this face and plane
                var nonUniqueFacesCount =
                    facePlanes.Where(x => x.Normal.IsParallelTo(plane.Normal) != 0).Count();
                if (nonUniqueFacesCount == 0)
                {
                    faces.Add(f);
                    facePlanes.Add(plane);
                }
            }

            // A box has three distinct face directions; any other count rejects the object.
            if (faces.Count != 3)
            {
                status = $"the object brep has {faces.Count} ortho-normal face(s), not 3.";
                return false;
            }
            
            // Start validation of planes now
            foreach (var f in faces)
            {
                // Sort quad point by counter-clockwise order
                var pts = new HashSet<Point3d>
                {
                    f.OuterLoop.Trims[0].Edge.PointAtStart,
                    f.OuterLoop.Trims[0].Edge.PointAtEnd,
                    f.OuterLoop.Trims[1].Edge.PointAtStart,
                    f.OuterLoop.Trims[1].Edge.PointAtEnd,
                    f.OuterLoop.Trims[2].Edge.PointAtStart,
                    f.OuterLoop.Trims[2].Edge.PointAtEnd,
                    f.OuterLoop.Trims[3].Edge.PointAtStart,
                    f.OuterLoop.Trims[3].Edge.PointAtEnd
                }.ToArray();

                // The HashSet keeps distinct points only, using exact Point3d equality; the four
                // trims of a quad share their ends, so a proper quad gives exactly four points.
                if (pts.Length != 4)
                {
                    status = $"at least one face has an overlapped vertex.";
                    return false;
                }

                // The face normal at the domain midpoint and the centroid of the four corners are
                // the reference for the ordering below.
                var normal = f.NormalAt(0.5, 0.5);
                var center = (pts[0] + pts[1] + pts[2] + pts[3]) / 4.0;
                Array.Sort(pts, (a, b) =>
                    (normal * Vector3d.CrossProduct(a - center, b - center) > 0.0) ? 1 : 0);

                // Check if diagonal lengths equal
                if (Math.Abs((pts[2] - pts[0]).Length - (pts[3] - pts[1]).Length) > 1e-05)
                {
                    status = $"at least one face has diagonal length mismatch.";
                    return false;
                }
            }

            // The return value of GetSoftening is ignored; the box result is true regardless.
            GetSoftening(o, out soften, out softening);
            return true;
        }

        /// <summary>
        /// Same null checks and disposal pattern as the other change-queue overloads; faces and
        /// facePlanes are not used here.
        /// </summary>
        public static bool IsBoxlike(Mesh cqMesh, out bool soften, out double softening, out string status)
        {
            soften = false;
            softening = 0.0;
            var faces = new List<BrepFace>();
            var facePlanes = new List<Plane>();

            status = string.Empty;

            if (cqMesh == null)
            {
                status = "cqMesh is null";
                return false;
            }
            
            if (cqMesh.Object == null)
            {
                status = "cqMesh.Object is null";
                return false;
            }

            using (var o = cqMesh.Object)
            {
                return IsBoxlike(o, out soften, out softening, out status);
            }
        }

        /// <summary>
        /// Writes an object as an analytic box or infinity cove instead of a polygon mesh. The box
        /// frame and size come from an oriented bounding box of the points of the object's analysis
        /// meshes; if there are no points, they stay at identity and zero. All geometry buffers are
        /// set empty.
        /// </summary>
        private void WriteBox(RhinoObject o, Guid meshId, string rounding, bool soften, double softening, bool asInfinityCove)
        {
            if (o == null)
                return;

            string nodeName = util.NameFromID(meshId);
            var node = _initialGeoDone ? FindOrCreateNode("mesh", nodeName) : _scene.createNode("mesh", nodeName);

            node["boxFrame"] = Mat4.Identity;
            node["boxSize"] = Vec3.Zero;


            // calc boxSize and boxFrame by examining vertex data of all o's meshes
            var meshes = o.GetMeshes(Rhino.Geometry.MeshType.Analysis);
            var num_pts = GetPoints(meshes.ToList(), out float[] pts);
            if (num_pts > 0)
            {
                using (var pp = bella.Util.Pin(pts))
                {
                    // The points are passed as 3-float elements, so 24 floats give 8 points.
                    var obb = bella.bella.computeObb(new BufRef((IntPtr)pp, DataType.float3, (ulong)pts.Length / 3, 3 * sizeof(float)));

                    node["boxFrame"] = obb.frame;
                    node["boxSize"] = obb.size;
                }
            }


            node["renderAs"] = asInfinityCove ? "infinityCove" : "box";
            node["rounding"] = rounding;
            node["radius"] = soften ? softening : 0.0;
            // Zero-length buffers with a null pointer clear any triangle data left by an earlier
            // WriteMesh on this node.
            node["polygons"] = new BufRef(IntPtr.Zero, DataType.int4, 0, 0);
            node["steps"][0ul]["points"] = new BufRef(IntPtr.Zero, DataType.pos3f, 0, 0);
            node["steps"][0ul]["normals"] = new BufRef(IntPtr.Zero, DataType.float3, 0, 0);
            node["steps"][0ul]["uvs"] = new BufRef(IntPtr.Zero, DataType.float2, 0, 0);

            // clear mesh hashes
            node["polygons"].meta().removeInput("_hash");
            node["steps"][0ul]["points"].meta().removeInput("_hash");
            node["steps"][0ul]["normals"].meta().removeInput("_hash");
            node["steps"][0ul]["uvs"].meta().removeInput("_hash");
        }

          
        /// <summary>
        /// The body is empty, so calls to it have no effect.
        /// </summary>
        private void DebugOut(string fmt, params object[] args)
        {
        }

        /// <summary>
        /// Forgets deleted ids in the association maps and removes their bella nodes. An id can
        /// name a multi-mesh key directly or one of its member meshes; in both cases the owning key
        /// is the one deleted, and node names are derived from those keys.
        /// </summary>
        private void DeleteMeshes(IEnumerable<Guid> deleted)
        {
            if (deleted?.Count() == 0)
                return;

            DebugOut("  deleted:\t" + string.Join("\n\t\t\t", deleted));

            var deletedMeshes = new List<Guid>();

            foreach (var id in deleted)
            {
                // cleanup association lists
                foreach (var kvmiid in meshIDsByObjID.Where(x => x.Value?.Contains(id) ?? false).ToList())
                    meshIDsByObjID.Remove(kvmiid.Key);

                // Once multiMeshesByObjID is empty the loop stops, so the remaining ids skip the
                // cleanup above.
                if (multiMeshesByObjID.Count == 0)
                    break;


                if (multiMeshesByObjID.ContainsKey(id))
                {
                    multiMeshesByObjID.Remove(id);
                    deletedMeshes.Add(id);
                    continue;
                }

                var kv = multiMeshesByObjID.FirstOrDefault(x => x.Value.Meshes.Any(y => y.MeshID == id));
                // FirstOrDefault on a dictionary gives a default pair whose Key is Guid.Empty when
                // nothing matches, so that key means "no owner found".
                if(kv.Key != Guid.Empty)
                {
                    multiMeshesByObjID.Remove(kv.Key);
                    deletedMeshes.Add(kv.Key);
                    continue;
                }
            }

            if (deletedMeshes.Count == 0)
                return;


            var tds = deletedMeshes.Select(x => util.NameFromID(x));

            foreach (string td in tds)
            {
                var bn = _scene.findNode(td);
                // Mesh nodes have their buffers emptied before they are removed; nodes of other
                // types are only removed.
                if (bn.isTypeOf("mesh"))
                {
                    bn["polygons"] = new BufRef(IntPtr.Zero, DataType.int4, 0, 0);
                    bn["steps"][0ul]["points"] = new BufRef(IntPtr.Zero, DataType.pos3f, 0, 0);
                    bn["steps"][0ul]["normals"] = new BufRef(IntPtr.Zero, DataType.float3, 0, 0);
                    bn["steps"][0ul]["uvs"] = new BufRef(IntPtr.Zero, DataType.float2, 0, 0);
                }
            }

            // All nodes are removed in one batch by name.
            var removed = _scene?.removeNodes(bella.StringVector.From(tds.ToArray()));

            DebugOut("       td:\t" + string.Join("\n\t\t\t", tds));
            DebugOut("  removed:\t" + string.Join("\n\t\t\t", removed.ToList()));
        }

        private bool IgnoreCqMesh(Mesh mesh)
        {
            // Only the exact, case-sensitive user string "true" marks an object as ignored; a null
            // mesh, object or attributes gives false.
            return mesh?.Object?.Attributes?.GetUserString("bella.ignore") == "true";
        }

        #endregion
    }
}
