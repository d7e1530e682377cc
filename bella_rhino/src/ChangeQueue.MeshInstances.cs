using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.Render.RenderNodes;

namespace bella_rhino
{
  internal partial class ChangeQueue : Rhino.Render.ChangeQueue.ChangeQueue
  {
    void AddMeshes(List<Rhino.Render.ChangeQueue.Mesh> added)
    {
      // Returns early only for an empty list; a null list is not caught by this check.
      if (added?.Count == 0) return;

      // First remove replaced meshes from the dictionaries.
      foreach (var mesh in added)
      {
        if (mesh == null) continue;
        if (IgnoreCqMesh(mesh)) continue;
        var meshid = mesh.Id();
        var objectid = mesh.Object?.Id ?? Guid.Empty;
        // Meshes with no owning object are keyed by their own mesh id, so they act as a
        // single-mesh object.
        if (objectid == Guid.Empty) objectid = mesh.Id();
        if (multiMeshesByObjID.ContainsKey(objectid)) multiMeshesByObjID.Remove(objectid);
        if (objIDsByMeshID.ContainsKey(meshid)) objIDsByMeshID.Remove(meshid);
        if (meshIDsByObjID.ContainsKey(objectid)) meshIDsByObjID.Remove(objectid);
      }

      foreach (var mesh in added)
      {
        if (mesh == null) continue;
        if (IgnoreCqMesh(mesh)) continue;
        // New way to add/instance/replace meshes. Each object (ObjectID, most likely a BrepObject) can have
        // more than one mesh sent for it, each with their own MeshID and bounds. Instances are per mesh, not
        // per object.

        var meshid = mesh.Id();
        var objectid = mesh.Object?.Id ?? Guid.Empty;
        if (objectid == Guid.Empty) objectid = mesh.Id();

        // Add throws on a duplicate mesh id within one batch; the first pass only removes ids that
        // existed before this batch.
        objIDsByMeshID.Add(meshid, objectid);  // map mesh ids to object ids
        if (!meshIDsByObjID.ContainsKey(objectid)) meshIDsByObjID.Add(objectid, new List<Guid>());
        meshIDsByObjID[objectid].Add(meshid);  // track a list of mesh ids per object
        if (!multiMeshesByObjID.TryGetValue(objectid, out MultiMesh entry))
          multiMeshesByObjID.Add(objectid, entry = new MultiMesh() { ObjectID = objectid }); // new object found
        var mi = new MeshInfo()
        {
          Mesh = mesh,
          MeshID = meshid,
          MeshesCount = entry.Meshes.Count, // subtract this to reset the mesh index to 0
          PolyCounts = mesh.GetMeshes().Select(x => x.Faces.Count).ToList() // The polygon counts of the submeshes
        };
        entry.Meshes.Add(mi);
      }
      // The tab/newline join puts one object id per line in the debug output.
      DebugOut($"      ad1:\t{string.Join("\n\t\t\t", multiMeshesByObjID.Keys)}");
    }

    protected override void ApplyMeshChanges(Guid[] deleted, List<Rhino.Render.ChangeQueue.Mesh> added)
    {
      if (_disposed) return;

      // Mesh registration happens only inside an event group. Out-of-group calls are logged and
      // dropped.
      if (!_scene.inEventGroup()) { bella.bella.logError("ApplyMeshChanges called outside of an event group."); return; }

      AddMeshes(added);
    }

    protected override void ApplyMeshInstanceChanges(List<uint> deleted, List<Rhino.Render.ChangeQueue.MeshInstance> addedOrChanged)
    {
      if (_disposed) return;
      lock (sceneLock)
      {
        if (!_scene.inEventGroup()) { bella.bella.logError("ApplyMeshInstanceChanges called outside of an event group."); return; }
      }

      DebugOut("----------------------------------------------------------------");
      DebugOut($"ApplyMeshInstanceChanges: deleted {deleted.Count}, addedOrChanged {addedOrChanged.Count}");

      // Filter out any deleted meshes that do not have a replacement in addedOrChanged.
      deleted = deleted.Where(x => !addedOrChanged.Any(y => y.InstanceId == x)).ToList();
      DebugOut($"  deleted: {string.Join(",", deleted.Select(x=>x.ToString()))}");
      DebugOut($"  added:   {string.Join<uint>(",", addedOrChanged.Select(x => x.InstanceId))}");

      // Handle geometry instanced deleted.
      var deleted_names = new bella.StringVector();
      foreach (var id in deleted) deleted_names.Add(util.NameFromHash(id));
      if (deleted_names.Count > 0)
      {
        lock (sceneLock)
        {
          foreach (var name in deleted_names)
          {
            // Deleted instances are hidden rather than removed, so their xform nodes stay in the
            // scene.
            var node = _scene.findNode(name);
            if (node.hasInput("visibility"))
              node["visibility"].set("hidden");
          }
        }
      }

      var w = _scene.world();
      var wchildren = w["children"];

      // Collect all instances of the same geometry here.
      var multiMeshInstances = new Dictionary<Guid, Dictionary<ulong, List<Rhino.Render.ChangeQueue.MeshInstance>>>();
      foreach (var instance in addedOrChanged)
      {
        // Only meshes registered by AddMeshes are instanced here.
        if (!objIDsByMeshID.TryGetValue(instance.MeshId, out var objID))
        {
          // Bounding rendering meshes are not registered in objIDsByMeshID so we skip them here.
          continue;
        }
        if (!meshIDsByObjID.TryGetValue(objID, out var meshIDs))
        {
          continue;
        }
        if (!multiMeshInstances.TryGetValue(objID, out var meshesByGrp))
          multiMeshInstances.Add(objID, meshesByGrp = new Dictionary<ulong, List<Rhino.Render.ChangeQueue.MeshInstance>>());
        var grp_id = instance.GroupId;
        // On Rhino 8 and later, group ids are rebuilt so that instances which must share an xform
        // land in one group.
        if (Rhino.RhinoApp.Version.Major > 7)
        {
          // uint.MaxValue marks an instance with no group. A hash of root, parent, instance id and
          // transform is built instead, giving each such instance its own group. The additions
          // wrap silently in the default unchecked context.
          if (grp_id == uint.MaxValue)
          {
            grp_id = this.GetRootHash(instance);
            grp_id += GetParentHash(instance);
            grp_id += instance.InstanceId;
            grp_id += (ulong)instance.Transform.GetHashCode();
          }
          // For multi-mesh objects, the instance id is replaced by the object id hash. All
          // submeshes of one object under the same parent and transform then collapse into one
          // group, and so into one xform.
          if (meshIDs.Count > 1)
          {
            grp_id = this.GetRootHash(instance);
            grp_id += GetParentHash(instance);
            grp_id += Convert.ToUInt32(Math.Abs(objID.GetHashCode()));
            grp_id += (ulong)instance.Transform.GetHashCode();
          }
        }
        if (!meshesByGrp.TryGetValue(grp_id, out var enumerable))
          meshesByGrp.Add(grp_id, enumerable = new List<Rhino.Render.ChangeQueue.MeshInstance>());
        enumerable.Add(instance);
      }

      // Translate and register all rhino instances, creating mesh nodes for the geometry and xform nodes
      // for the instances. Handle any plugin data and per instance data appropriately.
      // For Rhino, we always have a 1:1 ratio for meshIDs and Geometry.
      var domes = new bella.NodeVector();
      foreach (var meshesByGrp in multiMeshInstances)
      {
        var instanceId = meshesByGrp.Key;
        // A missing entry here ends the whole method, not just this object.
        if (!multiMeshesByObjID.TryGetValue(instanceId, out var multiMesh)) return; // should not happen

        // NOTE: As of 6.0: Handles cached mesh groups for each object instance.
        //       Each group has a unique hash based on the Group ID, Parent Root ID, etc.

        foreach (var meshesByMaterial in meshesByGrp.Value)
        {
          var instances = meshesByMaterial.Value;
          var materialByContentHash = new Dictionary<uint, Rhino.Render.RenderMaterial>();
          var polyIdxsByMaterial = new Dictionary<uint, List<int>>(); // Rhino supports per polygon materials
          if (Rhino.RhinoApp.Version.Major > 7)
          {
            // Rhino 8: instances are to be expected in a mesh of each object
            // and they are guaranteed to be in the correct order. Materials differences are
            // already broken up into multiple groups. So we must ONLY have unique meshes of
            // identical materials for a given group. This code picks the first mesh instance
            // for each object which is guaranteed to be in the order of bottom to top for
            // submeshes. It selects the corresponding Rhino.Render.ChangeQueue.Mesh to get an
            // accurate polyCount/instanceID value and the render material and poly idxes.
            instances = multiMesh.Meshes.Select(x => instances.FirstOrDefault(y => y.MeshId == x.MeshID)).ToList();
            if (instances.Count() < 1 || instances[0] == null)
            {
              continue;
            }
            // We should have unique meshes for each instance so render material per mesh is the norm (at the moment).
            var idx = 0; // running index
            // The running idx numbers polygons across all submeshes in order. For submeshes with
            // PolyCounts [3] and [2] using materials A and B, A gets indices 0,1,2 and B gets 3,4.
            foreach (var meshInfo in multiMesh.Meshes)
            {
              if (instances.Count <= meshInfo.MeshesCount || instances[meshInfo.MeshesCount] == null) continue;
              var rm = instances[meshInfo.MeshesCount].RenderMaterial;
              // A null render material is collected under hash 0.
              var rm_hash = rm?.RenderHash ?? 0;
              materialByContentHash[rm_hash] = rm;
              // The indexes of this mesh here are not dependent on existing meshes so we ignore their key.
              if (!polyIdxsByMaterial.TryGetValue(rm_hash, out var polyCounts)) polyIdxsByMaterial[rm_hash] = polyCounts = new List<int>();
              foreach (var cnt in meshInfo.PolyCounts)
                for (var i = 0; i < cnt; i++)
                  polyCounts.Add(idx++);
            }
          }
          else
          {
            // Should not happen.
            if (multiMesh.Meshes.Count != 1) continue;

            // Stable sort of meshes, grouped by things worth instancing over.
            instances.Sort((a, b) => a.MeshIndex == b.MeshIndex ? 0 : (a.MeshIndex > b.MeshIndex) ? 1 : -1);
            var idx = 0; // running index
            var meshInfo = multiMesh.Meshes[0];
            // Instance i is paired with submesh i after the sort. Submeshes without an instance
            // are skipped, but their polygons are also left out of idx.
            for (int i = 0; i < meshInfo.PolyCounts.Count; i++)
            {
              if (instances.Count <= i || instances[i] == null) continue;
              var rm = instances[i].RenderMaterial;
              var rm_hash = rm?.RenderHash ?? 0;
              materialByContentHash[rm_hash] = rm;
              if (!polyIdxsByMaterial.TryGetValue(rm_hash, out var polyCounts)) polyIdxsByMaterial[rm_hash] = polyCounts = new List<int>();
              for (var idx2 = 0; idx2 < meshInfo.PolyCounts[i]; idx2++)
                polyCounts.Add(idx++);
            }
          }

          // Find the most often occurring render material.
          var largest_count = 0;
          var largest_hash = 0u;
          foreach (var ukvp in polyIdxsByMaterial)
          {
            if (largest_count < ukvp.Value.Count)
            {
              largest_count = ukvp.Value.Count;
              largest_hash = ukvp.Key;
            }
          }
          materialByContentHash.TryGetValue(largest_hash, out var material);
          // The most often occurring render material is applied to the whole instance, so drop it from the per polygon list.
          if (material != null && polyIdxsByMaterial.ContainsKey(largest_hash))
          {
            polyIdxsByMaterial.Remove(largest_hash);
          }

          var bellaMeshName = "mesh";
          var instanceMeshName = string.Empty;
          var rhinoObject = multiMesh.GetObject(this._doc);
          var attribs = rhinoObject?.Attributes;
          if (attribs != null) bellaMeshName = attribs.Name;

          Layer exportLayer = null;
          bella.Node node_layer = null;
          // On export, xforms are parented under a node for the object's layer, falling back to
          // the current layer.
          if (this.ForExport)
          {
            var layer = this._layersTable?.FindIndex(attribs?.LayerIndex ?? -1);
            if (layer == null) layer = this._layersTable?.CurrentLayer;
            exportLayer = layer; // At this point, the exportLayer is the parent layer of the rhino object.
            node_layer = this.ExportLayer(exportLayer);
          }

          bool has_non_default_xform = false;
          bella.Mat4 xform = bella.Mat4.Identity;

          // Cache meshes once per instance/object since they accumulate over multiple viewport updates.
          if (!multiMesh.Written)
          {
            // Route to appropriate bella object creation function.

            // Get some common values once.
            var renderAs = UI.GetValue(rhinoObject, "bella.mesh.renderAs", "mesh");
            var mroundValue = UI.GetValue(rhinoObject, "bella.mesh.rounding", "relative");
            var radiusValue = UI.GetValue(rhinoObject, "bella.mesh.radius", 0.0);
            var useEdgeRadius = false;
            double edgeRadius = 0;
            var originalGuid = string.Empty;

            var isBoxlike = String.Compare(renderAs, "box", true) == 0;
            var isIC = String.Compare(renderAs, "infinityCove", true) == 0;
            // A box or infinity cove is only written as a box node if the geometry really is
            // box-like; otherwise it falls through to the mesh path.
            var simpleBox = (isBoxlike || isIC) && IsBoxlike(rhinoObject, out useEdgeRadius, out edgeRadius, out originalGuid);
            if (simpleBox)
            {
              // Bring radius out of edge
              if (mroundValue == "useEdgeSoftening")
              {
                mroundValue = "absolute";
              }
              else
              {
                useEdgeRadius = true;
                edgeRadius = radiusValue;
              }
              lock (sceneLock)
              {
                WriteBox(rhinoObject, instanceId, mroundValue, useEdgeRadius, edgeRadius, isIC);
              }
              multiMesh.Deref();
            }
            else // default write a mesh
            {
              if (rhinoObject is BellaBox boxObj)
              {
                bella.Node boxNode = null;
                lock (sceneLock)
                {
                  // Before the first full geometry pass, nodes are created directly. Afterwards,
                  // existing nodes are looked up and reused.
                  boxNode = _initialGeoDone ? this.FindOrCreateNode("box", util.NameFromID(instanceId), "") : _scene.createNode("box", util.NameFromID(instanceId));
                }
                var dimensions = boxObj.GetXformScale();
                if (mroundValue == "useEdgeSoftening")
                {
                  mroundValue = "absolute";
                  if (GetSoftening(rhinoObject, out useEdgeRadius, out edgeRadius)) radiusValue = useEdgeRadius ? edgeRadius : 0;
                }
                boxNode["rounding"].set(mroundValue);
                boxNode["radius"].set(radiusValue);
                boxNode["sizeX"].set(dimensions.x);
                boxNode["sizeY"].set(dimensions.y);
                boxNode["sizeZ"].set(dimensions.z);
                // Box sizes go on the box node, so its xform carries only the unit placement.
                // has_non_default_xform also skips the mesh-only settings below.
                has_non_default_xform = true;
                xform = boxObj.GetUnitXformScaled(1.0);
                if (UI.GetValue(rhinoObject, "bella.box.topFace", out string topFace, "on")) boxNode["topFace"].set(topFace);
                else boxNode["topFace"].set("on");
              }
              else
              {
                lock (sceneLock)
                {
                  WriteMesh(multiMesh.Meshes.Select(x => x.Mesh).ToList(), instanceId, material, renderAs, domes);
                }
              }
              multiMesh.Deref();
            }
          }

          var geo_name = util.NameFromID(instanceId);
          bella.Node bellaMesh = null;
          lock (sceneLock)
          {
            bellaMesh = _scene.findNode(geo_name);
          }
          if (bellaMesh == (bella.Node)null)
          {
            lock (sceneLock)
            {
              // Falls back to restoring a node by name when the geometry was not written in this
              // call.
              bellaMesh = _scene.restoreNode(geo_name);
            }
          }
          // Instances whose geometry node cannot be found or restored are skipped.
          if (!bellaMesh) continue;

          // Create separate Xforms nodes for each Rhino Instance (containing a common geometry node).
          var firstInstance = instances[0];
          var meshID = firstInstance.InstanceId;
          
          if (has_non_default_xform)
          {
            lock (sceneLock)
            {
              instancesToNonMeshes[meshID] = instanceId;
            }
          }
          // Handle overriden materials.
          var samp = 0u;
          var sobj = this._doc?.Objects?.FindId(instanceId);

          if (sobj != null) { samp = sobj.RuntimeSerialNumber; }

          // The object id is tagged with the runtime serial number, which is 0 when the object is
          // not in the document.
          var mh = $"{instanceId}_{samp}";

          var mchild_name = util.NameFromHash(meshID);
          var mchild_prev = _scene.findNode(mchild_name);
          var mchild_existed = mchild_prev != null && (bool)mchild_prev;
          var mchild = _initialGeoDone ? this.FindOrCreateNode("xform", mchild_name, "") : _scene.createNode("xform", mchild_name);
          mchild.createInput("_objectID", bella.AttrType.String).set(mh);
          mchild["visibility"].set("inherit");
          // The box's unit transform is applied before the instance transform;
          // ApplyDynamicObjectTransforms repeats this order.
          mchild["steps"][0uL]["xform"].set(xform * firstInstance.Transform.ToMat4());
          if (!mchild_existed) mchild["children"].appendElement().set(bellaMesh);
          if (this.ForExport)
          {
            mchild.setDisplayName(bellaMeshName);
            bellaMesh.setDisplayName(bellaMeshName);
          }
          // Temp store so we can look them up to lookup materials later.
          lock (sceneLock)
          {
            instancesToXformNames[meshID] = mchild_name;
          }
          if (!mchild_existed)
          {
            if (node_layer) node_layer["children"].appendElement().set(mchild);
            else wchildren.appendElement().set(mchild);
          }
          // Existing channels are cleared so a reused xform does not keep stale entries.
          if (mchild.hasInput("channels")) mchild["channels"].clearInputs();
          if (material != null)
          {
            lock (sceneLock)
            {
              ApplyMaterial(material, mchild);
            }
          }

          // Handle flags.
          {
            var has_flags = false;
            has_flags |= UI.GetValue(rhinoObject, "bella.renderFlags.visibleToCamera", out bool visibleToCamera, true);
            has_flags |= UI.GetValue(rhinoObject, "bella.renderFlags.visibleInReflection", out bool visibleInReflection, true);
            has_flags |= UI.GetValue(rhinoObject, "bella.renderFlags.visibleInRefraction", out bool visibleInRefraction, true);
            has_flags |= UI.GetValue(rhinoObject, "bella.renderFlags.visibleToIndirect", out bool visibleToIndirect, true);
            has_flags |= UI.GetValue(rhinoObject, "bella.renderFlags.captureShadows", out bool captureShadows, false);
            has_flags |= UI.GetValue(rhinoObject, "bella.renderFlags.boolean", out string booleanValue, "off");
            var castsShadows = attribs?.CastsShadows ?? true;
            var bellaRF = bella.Node.Empty;
            // A flags node is only made when some flag is set or shadows are off. Otherwise
            // renderFlags is set to an empty node, clearing any earlier one.
            if (has_flags || !castsShadows)
            {
              bellaRF = null;
              lock (sceneLock)
              {
                bellaRF = _initialGeoDone ? this.FindOrCreateNode("renderFlags", mchild.name() + "_rf", "Render Flags") : _scene.createNode("renderFlags", mchild.name() + "_rf", "Render Flags");
              }
              bellaRF["visibleToCamera"].set(visibleToCamera);
              bellaRF["visibleInReflection"].set(visibleInReflection);
              bellaRF["visibleInRefraction"].set(visibleInRefraction);
              bellaRF["visibleToIndirect"].set(visibleToIndirect);
              bellaRF["castShadows"].set(castsShadows);
              bellaRF["captureShadows"].set(captureShadows);
              bellaRF["boolean"].set(booleanValue);
            }
            mchild["renderFlags"].set(bellaRF);
          }

          // Mesh settings apply only to mesh geometry, not to box nodes.
          if (!has_non_default_xform)
          {
            // Parse out the needed mesh prereqs.
            UI.GetValue(rhinoObject, "bella.mesh.terminator", out string terminatorValue, "smooth");
            UI.GetValue(rhinoObject, "bella.mesh.normals", out string normalsValue, "smooth");
            UI.GetValue(rhinoObject, "bella.mesh.smoothAngle", out double smoothAngleValue, 40.0);
            UI.GetValue(rhinoObject, "bella.mesh.flipNormals", out bool flipNormals, false);
            bellaMesh["terminator"].set(terminatorValue);
            bellaMesh["normals"].set(normalsValue);
            bellaMesh["smoothAngle"].set(smoothAngleValue);
            bellaMesh["flipNormals"].set(flipNormals);

            // Grass params.
            UI.GetValue(rhinoObject, "bella.mesh.grass", out string grassID, "");
            RenderMaterial mesh_grass;
            mesh_grass = string.IsNullOrWhiteSpace(grassID) ? null : _doc?.RenderMaterials?.FirstOrDefault(x => x.Id.ToString() == grassID);
            lock (sceneLock)
            {
              // The grass and displacement ids are first looked up as existing scene node names,
              // and only translated from the document if no node is found.
              var mat = _scene.findNode(grassID);

              if (mat != null && (bool)mat) bellaMesh["grass"].set(mat);
              else
              {
                var grass = TranslateGrassMat(mesh_grass, mchild);
                if (grass != null && (bool)grass) bellaMesh["grass"].set(grass);
                else bellaMesh["grass"].set(bella.Node.Empty);
              }
            }
            // Displacement params.
            UI.GetValue(rhinoObject, "bella.mesh.displacement", out string displacementID, "");
            RenderTexture mesh_displacement;
            mesh_displacement = string.IsNullOrWhiteSpace(displacementID) ? null : _doc?.RenderTextures?.FirstOrDefault(x => x.Id.ToString() == displacementID);
            lock (sceneLock)
            {
              var tex = _scene.findNode(displacementID);
              if (tex != null && (bool)tex) bellaMesh["displacement"].orInput(tex.output("outDisplacement"));
              else
              {
                var displacement = TranslateDisplacementTex(mesh_displacement, mchild);
                if (displacement != null && (bool)displacement) bellaMesh["displacement"].orInput(displacement.output("outDisplacement"));
                else bellaMesh["displacement"].disconnect();
              }
            }
            var sdGroup = bellaMesh["subdivision"];
            UI.GetValue(rhinoObject, "bella.mesh.subdivisionLevel", out int subdivisionLevelValue, -1);
            UI.GetValue(rhinoObject, "bella.mesh.subdivisionIprLevel", out int subdivisionIPRLevelValue, -1);
            UI.GetValue(rhinoObject, "bella.mesh.subdivisionScheme", out string subdivisionSchemeValue, "catmark");
            UI.GetValue(rhinoObject, "bella.mesh.subdivisionVtxBoundaryInterp", out string subdivisionBoundaryValue, "edgesAndCorners");
            UI.GetValue(rhinoObject, "bella.mesh.subdivisionFvarLinearInterp", out string subdivisionFvarLinearValue, "cornersPlus2");
            UI.GetValue(rhinoObject, "bella.mesh.subdivisionTriSubdiv", out string subdivisionTriSubdivValue, "smooth");
            UI.GetValue(rhinoObject, "bella.mesh.subdivisionMaxMemory", out int subdivisionMaxMemoryValue, 128);
            sdGroup["level"].set(subdivisionLevelValue);
            sdGroup["iprLevel"].set(subdivisionIPRLevelValue);
            sdGroup["scheme"].set(subdivisionSchemeValue);
            sdGroup["vtxBoundaryInterp"].set(subdivisionBoundaryValue);
            sdGroup["fvarLinearInterp"].set(subdivisionFvarLinearValue);
            sdGroup["triSubdiv"].set(subdivisionTriSubdivValue);
            // maxMemory is stored unsigned, so a negative value would wrap.
            sdGroup["maxMemory"].set((ulong)subdivisionMaxMemoryValue);
          }

          // Add a material per polyCount type to array.
          mchild["materials"].clearInputs();
          foreach (var entry in polyIdxsByMaterial)
          {
            if (!materialByContentHash.TryGetValue(entry.Key, out var material2)) continue;
            var pind = entry.Value.ToArray();
            // The first slot is reused while it holds no material; later materials are appended.
            var minput = bella.bella.isNull(mchild["materials"][0uL]["material"].asNode()) ? mchild["materials"][0uL] : mchild["materials"].appendElement();
            minput["material"].set(this.TranslateMaterial(material2, mchild));
            // The index array is pinned so the native pointer stays valid while set is called.
            using (var pin = bella.Util.Pin(pind))
            {
              minput["indices"].set(new bella.BufRef((IntPtr)pin, bella.DataType.uint32, (ulong)pind.Length, 4));
            }
          }
        }
      }

      // Reject bad meshes.
      var bad_nodes = new List<Tuple<bella.Node, string>>();
      var bad_node_names = new List<Guid>();
      var good_nodes = new bella.NodeVector();
      // checkMesh returns an empty string for a good mesh.
      for (var i = 0; i < domes.Count; i++)
      {
        var node = domes[i];
        var error = node.checkMesh();
        if (!string.IsNullOrWhiteSpace(error))
        {
          bad_nodes.Add(new Tuple<bella.Node, string>(node, error));
        }
        else
        {
          good_nodes.Add(node);
        }
      }
      foreach (var node in bad_nodes)
      {
        var n = node.Item1;
        var error = node.Item2;

        // Geometry node names of the form id_ followed by a GUID with underscores for dashes are
        // turned back into object ids, so the bad objects can be selected.
        if (n.name().StartsWith("id_"))
        {
          var has_rhobj_guid = Guid.TryParse(n.name().Replace("id_", "").Replace("_", "-"), out var robj_guid);
          if (has_rhobj_guid)
          {
            bad_node_names.Add(robj_guid);
            bella.bella.logError($"{error} [ID: {robj_guid}]");
            error = string.Empty;
          }
        }
        if (!string.IsNullOrWhiteSpace(error)) bella.bella.logError(error);
        // Bad meshes are removed from the scene after their error is logged.
        _scene.removeNode(n);
      }

      if (bad_node_names.Count > 0)
      {
        // The current selection is replaced by the bad objects only.
        _doc?.Objects?.UnselectAll();
        _doc?.Objects?.Select(bad_node_names);
      }
      if (bad_nodes.Count > 0)
      {
        bella.bella.logInfo($"One or more bad meshes reported above have been selected.");
      }

      // Only meshes that passed checkMesh are optimized.
      bella.Engine.optimizeMeshes(good_nodes);
      // From here on, later updates find and reuse existing nodes instead of creating them.
      _initialGeoDone = true;
    }

    protected override void ApplyDynamicObjectTransforms(List<Rhino.Render.ChangeQueue.DynamicObjectTransform> dynamicObjectTransforms)
    {
      if (_disposed) return;

      // Early out.
      if (!PlugIn.DynamicObjectTransforms) return;

      // NOTE: We need to Apply changes even if the scene is not in a changes group.
      //       ChangeQueue will send xform updates as they happen instead of
      //       during 'end changes', etc.
      foreach (var dynamicTransform in dynamicObjectTransforms)
      {
        var xform_name = util.NameFromHash(dynamicTransform.MeshInstanceId);
        var xform = _scene.findNode(xform_name);
        // Transforms for instances without an xform node are ignored.
        if (xform)
        {
          var mat = Extensions.ToMat4(dynamicTransform.Transform);
          if (this.instancesToNonMeshes.TryGetValue(dynamicTransform.MeshInstanceId, out var objId))
          {
            if (this._doc?.Objects?.FindId(objId) is BellaBox bellaBox)
              mat = bellaBox.GetUnitXformScaled(1.0) * mat;
          }
          xform["steps"][0uL]["xform"].set(mat);
        }
      }
    }

    protected override bool ProvideOriginalObject()
    {
      // Needed for instancing to work (ie: blocks, etc)
      return true;
    }

    public static bool IsEmissive(RenderMaterial rm)
    {
      // A null material counts as emissive.
      return rm == null 
        || Types.IsBellaNodeType(rm, "emitter") 
        || rm?.TypeId == RhinoEmissionGuid 
        || rm?.TypeId == CyclesEmissiveGuid;
    }

    public bool NeedsBoxMapping(RenderMaterial rm)
    {
      // Return 'true' to have Box mapping for faces without mapping defined.
      return false;
    }

    protected override BakingFunctions BakeFor()
    {
      // Ask for mapping functions.
      var res = BakingFunctions.ProceduralTextures;
      // Procedural textures are always baked; the other bake functions follow plug-in settings.
      if (PlugIn.SupportDecals) res |= BakingFunctions.Decals;
      if (PlugIn.SupportCustomObjectMappings) res |= BakingFunctions.CustomObjectMappings;
      if (PlugIn.SupportNoRepeatTextures)  res |= BakingFunctions.NoRepeatTextures;
      return res;
    }

    bool IsCustomMaterial(RenderMaterial rm)
    {
      // A null material is treated as custom, so IsSemanticMaterial returns false for it.
      if (rm is null) return true;
      if (rm.TypeId == CustomMaterialGuid) return true;
      return false;
    }

    bool IsSemanticMaterial(RenderMaterial rm)
    {
      return !IsCustomMaterial(rm);
    }
    bool IsPictureMaterial(RenderMaterial rm)
    {
      return rm?.TypeId == ContentUuids.PictureMaterialType;
    }
  }
}
