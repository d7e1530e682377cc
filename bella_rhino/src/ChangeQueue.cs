/*
 * Keeps the Bella scenes of every live Rhino viewport render in step with the Rhino document. The
 * static members find the realtime display modes in the active document's views, take each mode's
 * change queue that is not disposed, and run an action on each one under a shared lock through
 * ExecuteOnActiveQueues. Settings, sky dome, sun, live lights, materials and block instances all
 * reach the scenes this way. The instance methods do the per-scene work, mostly inside a
 * bella.Scene.EventScope, and several of them catch and discard any exception, so a failed update
 * raises no error to the caller.
 */
using System.Linq;

namespace bella_rhino
{
    internal partial class ChangeQueue : Rhino.Render.ChangeQueue.ChangeQueue
    {
        /// <summary>
        /// Owner handed in from outside; nothing in this code reads it.
        /// </summary>
        private IChangeQueueOwner _owner;
        /// <summary>
        /// Bella scene that every instance method here writes to; the static helpers reach it on
        /// each active queue.
        /// </summary>
        private bella.Scene _scene;
        /// <summary>
        /// Rhino document read when the live-lights proxy, the default and override material names,
        /// and material copies need the document.
        /// </summary>
        private Rhino.RhinoDoc _doc;
        private Rhino.Display.DisplayPipelineAttributes _pipelineAttributes;

        #region pbr-vars

        /// <summary>
        /// Each PBR key string is its field name with the underscores turned into hyphens.
        /// </summary>
        private const string pbr_alpha = "pbr-alpha";
        private const string pbr_alpha_amount = "pbr-alpha-amount";
        private const string pbr_alpha_double_amount = "pbr-alpha-double-amount";
        private const string pbr_base_color = "pbr-base-color";
        private const string pbr_base_color_amount = "pbr-base-color-amount";
        private const string pbr_base_color_double_amount = "pbr-base-color-double-amount";
        private const string pbr_metallic = "pbr-metallic";
        private const string pbr_metallic_amount = "pbr-metallic-amount";
        private const string pbr_metallic_double_amount = "pbr-metallic-double-amount";
        private const string pbr_roughness = "pbr-roughness";
        private const string pbr_roughness_amount = "pbr-roughness-amount";
        private const string pbr_roughness_double_amount = "pbr-roughness-double-amount";
        private const string pbr_specular = "pbr-specular";
        private const string pbr_opacity = "pbr-opacity";
        private const string pbr_opacity_amount = "pbr-opacity-amount";
        private const string pbr_opacity_double_amount = "pbr-opacity-double-amount";
        private const string pbr_opacity_ior = "pbr-opacity-ior";
        private const string pbr_opacity_roughness = "pbr-opacity-roughness";
        private const string pbr_anisotropic = "pbr-anisotropic";
        private const string pbr_anisotropic_rotation = "pbr-anisotropic-rotation";
        private const string pbr_clearcoat = "pbr-clearcoat";
        private const string pbr_clearcoat_roughness = "pbr-clearcoat-roughness";
        private const string pbr_subsurface = "pbr-subsurface";
        private const string pbr_subsurface_scattering_color = "pbr-subsurface-scattering-color";
        private const string pbr_subsurface_scattering_radius = "pbr-subsurface-scattering-radius";
        private const string pbr_bump = "pbr-bump";
        private const string pbr_bump_amount = "pbr-bump-amount";
        private const string pbr_bump_double_amount = "pbr-bump-double-amount";
        private const string pbr_displacement = "pbr-displacement";
        private const string pbr_displacement_amount = "pbr-displacement-amount";
        private const string pbr_displacement_double_amount = "pbr-displacement-double-amount";
        private const string pbr_ambient_occlusion = "pbr-ambient-occlusion";
        private const string pbr_ambient_occlusion_amount = "pbr-ambient-occlusion-amount";
        private const string pbr_ambient_occlusion_double_amount = "pbr-ambient-occlusion-double-amount";
        #endregion

        /// <summary>
        /// View this queue last recorded; UpdateViewports skips any queue where it is still null.
        /// </summary>
        public Rhino.DocObjects.ViewInfo ViewInfo { get => _viewInfo; }
        /// <summary>
        /// Gives Guid.Empty when there is no view info or the view has no viewport, so it never
        /// matches a real viewport id.
        /// </summary>
        public System.Guid ViewportID => _viewInfo?.Viewport?.Id ?? System.Guid.Empty;

        /// <summary>
        /// Builds a new list on every read from the views of Rhino.RhinoDoc.ActiveDoc. It keeps
        /// only the views whose realtime display mode is this plugin's RealtimeDisplayMode, and it
        /// is empty when there is no active document.
        /// </summary>
        internal static System.Collections.Generic.List<RealtimeDisplayMode> ActiveDisplayModes
        {
            get
            {
                var ret = new System.Collections.Generic.List<RealtimeDisplayMode>();
                var doc = Rhino.RhinoDoc.ActiveDoc;
                if (doc != null)
                {
                    foreach (var rv in doc.Views)
                    {
                        var mode = rv?.RealtimeDisplayMode as RealtimeDisplayMode;
                        if (mode != null)
                            ret.Add(mode);
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// A mode whose Queue is null gives null == false, which is false, so null queues are
        /// dropped along with disposed ones.
        /// </summary>
        public static System.Collections.Generic.List<ChangeQueue> ActiveChangeQueues
        {
            get
            {
                var ret = new System.Collections.Generic.List<ChangeQueue>();
                foreach (var v in ActiveDisplayModes)
                {
                    if (v.Queue?._disposed == false)
                        ret.Add(v.Queue);
                }
                return ret;
            }
        }
        /// <summary>
        /// Both properties rebuild the full list on each read instead of caching a count.
        /// </summary>
        public static int ActiveQueuesCount => ActiveChangeQueues.Count;
        public static bool RenderingInViewport => ActiveChangeQueues.Count > 0;
        /// <summary>
        /// Every queue action runs under the shared lock and skips disposed queues. Callers should
        /// keep action short and must not call back into ExecuteOnActiveQueues from inside it.
        /// </summary>
        public static void ExecuteOnActiveQueues(System.Action<ChangeQueue> action)
        {
            // The queue list is built inside the lock, so the set of queues and the actions run on
            // them come from one locked pass.
            lock (_lock)
            {
                foreach (var cq in ActiveChangeQueues)
                {
                    if (!cq._disposed) action(cq);
                }
            }
        }

        /// <summary>
        /// Re-exports the queue's own stored ViewInfo for each queue whose viewport id equals the
        /// one given; the other overload exports the ViewInfo passed in.
        /// </summary>
        public static void UpdateViewports(System.Guid viewportID)
        {
            ExecuteOnActiveQueues(delegate (ChangeQueue cq)
            {
                if (cq.ViewInfo != null && cq.ViewportID == viewportID) cq.ExportView(cq.ViewInfo);
            });
        }
        public static void UpdateViewports(Rhino.DocObjects.ViewInfo info)
        {
            ExecuteOnActiveQueues(delegate (ChangeQueue cq)
            {
                // If info has no viewport, the right side is null and no queue matches.
                if (cq.ViewInfo != null && cq.ViewportID == info.Viewport?.Id) cq.ExportView(info);
            });
        }


        /// <summary>
        /// Writes block references into the one scene passed in, rather than into the active queues
        /// as ProcessReferences does. Only visible instance objects are used, and only for
        /// definitions that carry a "bella.reference.path" user string that resolves to a non-blank
        /// path.
        /// </summary>
        public void ExportReferences(Rhino.RhinoDoc doc, bella.Scene scene)
        {
            if (doc == null) return;

            //get references
            var irefs = util.ObjectList(doc)
                .Where(x => x?.Visible == true && x is Rhino.DocObjects.InstanceObject)
                .Cast<Rhino.DocObjects.InstanceObject>()
                .ToList();

            ////write references
            if (irefs?.Count > 0)
            {
                // Groups instances by their definition so each definition becomes one reference
                // node shared by its instances.
                var idefs = irefs.Select(x => x.InstanceDefinition).Distinct().ToList();
                foreach (var idef in idefs)
                {
                    var instances = irefs.Where(x => x.InstanceDefinition?.Id == idef.Id).ToList();
                    if (instances?.Count < 1) continue;

                    var udict = idef?.UserDictionary;
                    var path = string.Empty;
                    // When the definition has no user dictionary the comparison is null == false,
                    // which is false, so the loop carries on; path stays empty and the next check
                    // skips it.
                    if (udict?.TryGetString("bella.reference.path", out path) == false) continue;
                    if (string.IsNullOrWhiteSpace(path)) continue;
                    var resolvedPath = util.ResolvePath(path, doc);
                    if (string.IsNullOrWhiteSpace(resolvedPath)) continue;

                    using (var scope = new bella.Scene.EventScope(scene))
                    {
                        var defName = util.NameFromID(idef.Id);
                        // The reference node is named from the definition id, so exporting again
                        // finds the same node instead of adding a new one.
                        var defNode = FindOrCreateNode(scene, "reference", defName, util.DisplayName(idef, ""));
                        defNode.setPath(resolvedPath);

                        // All instance xforms hang under one "references" xform parented to the
                        // scene's world node.
                        var root = FindOrCreateNode(scene, "xform", "references", "");
                        root.parentTo(scene.world());

                        for (int i = 0; i < instances.Count; i++)
                        {
                            var iref = instances[i];
                            var instName = util.NameFromID(iref.Id);

                            // The instance xform is named from the instance id. Its display name
                            // falls back to the definition's display name plus the index, for
                            // example "Chair (2)" for the third instance of a definition shown as
                            // "Chair".
                            var iNode = FindOrCreateNode(scene, "xform", instName, util.DisplayName(iref, $"{defNode.displayName()} ({i})"));
                            iNode.parentTo(root);
                            // The same reference node is parented under each instance xform in
                            // turn, so every placement reuses one reference.
                            defNode.parentTo(iNode);
                            // The instance transform goes into the first step of the xform's steps
                            // input.
                            iNode["steps"][0]["xform"].set(iref.InstanceXform.ToMat4());

                            Rhino.Render.RenderMaterial rm = null;
                            // Layer and parent sources both take the material from the instance's
                            // own layer. Object source takes doc.Materials at the stored index,
                            // checked against the count. Any other source leaves rm null, and null
                            // is what ApplyMaterial receives.
                            switch (iref.Attributes.MaterialSource)
                            {
                                case Rhino.DocObjects.ObjectMaterialSource.MaterialFromLayer:
                                case Rhino.DocObjects.ObjectMaterialSource.MaterialFromParent:
                                    var li = iref.Attributes?.LayerIndex ?? -1;
                                    if (li > -1)
                                        rm = doc.Layers?.FindIndex(li)?.RenderMaterial;
                                    break;
                                case Rhino.DocObjects.ObjectMaterialSource.MaterialFromObject:
                                    var mi = iref.Attributes?.MaterialIndex ?? -1;
                                    if (mi > -1 && doc.Materials.Count > mi)
                                        rm = doc.Materials[mi]?.RenderMaterial;
                                    break;
                            }

                            ApplyMaterial(rm, iNode);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Brings block instances in every active queue up to date. With no lists given, every
        /// instance object in the document counts as an update and every hidden one as a delete.
        /// The lists are then made consistent: an id in both lists is kept only as an update,
        /// hidden updates move to the delete list, and each list is deduplicated.
        /// </summary>
        public static void ProcessReferences(Rhino.RhinoDoc doc, System.Collections.Generic.List<Rhino.DocObjects.InstanceObject> instancesToUpdate = null, System.Collections.Generic.List<System.Guid> instancesToDelete = null)
        {
            if (doc == null) return;
            var allObjects = util.ObjectList(doc);

            instancesToUpdate = instancesToUpdate?.Count > 0 ? instancesToUpdate : allObjects
                    .Where(x => x is Rhino.DocObjects.InstanceObject)
                    .Cast<Rhino.DocObjects.InstanceObject>()
                    .ToList();

            instancesToDelete = instancesToDelete?.Count > 0 ? instancesToDelete : allObjects
                    .Where(x => x is Rhino.DocObjects.InstanceObject && x?.Visible == false)
                    .Select(x => x.Id)
                    .ToList();
            // Example: updates {A visible, B hidden} and deletes {B, C}. This step leaves deletes
            // {C}, the next line makes them {C, B}, and RemoveAll leaves updates {A}.
            instancesToDelete = instancesToDelete
                .Where(x => !instancesToUpdate.Any(y => x == y.Id))
                .ToList();
            instancesToDelete.AddRange(instancesToUpdate.Where(x => !x.Visible).Select(x => x.Id));
            instancesToUpdate.RemoveAll(x => !x.Visible);
            instancesToUpdate = instancesToUpdate.Distinct().ToList();
            instancesToDelete = instancesToDelete.Distinct().ToList();

            //delete stuff
            if (instancesToDelete.Count > 0)
            {
                // Deletion only sets visibility to "hidden" on the instance node, so the node
                // stays in the scene and a later update can show it again.
                ExecuteOnActiveQueues(delegate (ChangeQueue cq)
                {
                    using (new bella.Scene.EventScope(cq._scene))
                    {
                        foreach (var iid in instancesToDelete)
                        {
                            // Only nodes that have a visibility input are changed.
                            var iNode = cq.FindNode(util.NameFromID(iid));
                            if (iNode.hasInput("visibility"))
                                iNode["visibility"].set("hidden");
                        }
                    }
                });
            }

            //write stuff
            if (instancesToUpdate.Count > 0)
            {
                // Null definitions are skipped below, so instances without a definition are never
                // written.
                var idefs = instancesToUpdate.Select(x => x.InstanceDefinition).Distinct().ToList();
                foreach (var idef in idefs)
                {
                    if (idef == null) continue;

                    var irefs = instancesToUpdate.Where(x => x.InstanceDefinition?.Id == idef.Id).ToList();
                    if (irefs?.Count < 1) continue;
                    var defName = util.NameFromID(idef.Id);

                    var udict = idef?.UserDictionary;
                    var path = string.Empty;
                    var resolvedPath = string.Empty;
                    // The path is resolved once per definition, outside the lock, and the same
                    // resolved path is used for every queue.
                    var haveVisibleRefs = irefs.Any(x => x.Visible);
                    if (haveVisibleRefs)
                        if (udict?.TryGetString("bella.reference.path", out path) ?? false)
                            if (!string.IsNullOrWhiteSpace(path))
                                resolvedPath = util.ResolvePath(path, doc);

                    ExecuteOnActiveQueues(delegate (ChangeQueue cq)
                    {
                        using (new bella.Scene.EventScope(cq._scene))
                        {
                            // write reference proto:
                            bella.Node defNode = bella.Node.Empty;
                            bella.Node root = bella.Node.Empty;
                            if (haveVisibleRefs)
                            {
                                defNode = cq.FindOrCreateNode("reference", defName, util.DisplayName(idef));
                                defNode.setPath(resolvedPath);

                                root = cq.FindOrCreateNode("xform", "references");
                                root.parentTo(cq._scene.world());
                            }

                            for (int i = 0; i < irefs.Count; i++)
                            {
                                var iref = irefs[i];
                                if (!iref.Visible)
                                {
                                    var inst = cq.FindNode(util.NameFromID(iref.Id));
                                    if (inst.hasInput("visibility"))
                                        inst["visibility"].set("hidden");
                                    continue;
                                }
                                var instName = util.NameFromID(iref.Id);

                                var iNode = cq.FindOrCreateNode("xform", instName, util.DisplayName(iref, $"{defNode.displayName()} ({i})"));
                                iNode.parentTo(root);
                                defNode.parentTo(iNode);
                                iNode["steps"][0]["xform"].set(iref.InstanceXform.ToMat4());
                                // Sets visibility back to "inherit", undoing a "hidden" set by an
                                // earlier delete pass.
                                iNode["visibility"].set("inherit");

                                Rhino.Render.RenderMaterial rm = null;
                                switch (iref.Attributes.MaterialSource)
                                {
                                    case Rhino.DocObjects.ObjectMaterialSource.MaterialFromLayer:
                                    case Rhino.DocObjects.ObjectMaterialSource.MaterialFromParent:
                                        var li = iref.Attributes?.LayerIndex ?? -1;
                                        if (li > -1)
                                            rm = doc.Layers?.FindIndex(li)?.RenderMaterial;
                                        break;
                                    case Rhino.DocObjects.ObjectMaterialSource.MaterialFromObject:
                                        var mi = iref.Attributes?.MaterialIndex ?? -1;
                                        if (mi > -1 && doc.Materials.Count > mi)
                                            rm = doc.Materials[mi]?.RenderMaterial;
                                        break;
                                }

                                // Material lookup is the same as in ExportReferences, but it is
                                // applied through each queue's own ApplyMaterial.
                                cq.ApplyMaterial(rm, iNode);
                            }
                        }
                    });
                }
            }
        }
        /// <summary>
        /// With several active queues, each one overwrites ret, so the scene of the last queue in
        /// the list is returned; with none it returns null.
        /// </summary>
        public static bella.Scene GetChangeQueueScene()
        {
            bella.Scene ret = null;
            ExecuteOnActiveQueues(delegate (ChangeQueue cq) { ret = cq._scene; });
            return ret;
        }
        public static void UseGpu(bool useGpu)
        {
            ExecuteOnActiveQueues(cq => cq._scene.settings()["useGpu"].set(useGpu));
        }
        public static void SetMaxSubdivLevel(int maxSubdivLevel)
        {
            // Negative levels are clamped to zero before the cast to ulong: -3 becomes 0 and 4
            // stays 4.
            ExecuteOnActiveQueues(cq => cq._scene.settings()["maxSubdivLevel"].set((ulong)(maxSubdivLevel >= 0 ? maxSubdivLevel : 0)));
        }
        public static void SetDisplacement(string displacement)
        {
            ExecuteOnActiveQueues(cq => cq._scene.settings()["displacement"].set(displacement));
        }
        public static void UpdateAllLiveLights(bella.Node proxyLiveLights = null)
        {
            ExecuteOnActiveQueues(cq => cq.UpdateLiveLights(proxyLiveLights));
        }
        public static void UpdateRenderSettings(Rhino.Render.RenderSettings rs)
        {
            if (rs == null) return;
            // Writes the render settings into each scene first, then re-resolves the default and
            // override materials, which depend on those settings.
            ExecuteOnActiveQueues(delegate (ChangeQueue cq)
            {
                BellaRenderSettingsSection.WriteScene(rs, cq._scene);
                cq.UpdateDefaultAndOverrideMaterials();
            });
        }

        public static void UpdateSkyDome(BellaSkyDome sd)
        {
            if (sd == null) return;
            ExecuteOnActiveQueues(delegate (ChangeQueue cq)
            {
                // Returns early for a queue whose scene evaluates false.
                if (!cq._scene) return;
                using (new bella.Scene.EventScope(cq._scene))
                {
                    var n = cq._scene.environment();
                    // A skyDome environment is written directly. An imageDome gets the sky dome
                    // written into each of its four override nodes. Any other environment type is
                    // left as it is.
                    if (n.isTypeOf("skyDome"))
                    {
                        sd.WriteNode(n);
                    }
                    else if (n.isTypeOf("imageDome"))
                    {
                        sd.WriteNode(n["overrides"]["background"].asNode());
                        sd.WriteNode(n["overrides"]["illumination"].asNode());
                        sd.WriteNode(n["overrides"]["reflection"].asNode());
                        sd.WriteNode(n["overrides"]["refraction"].asNode());
                    }
                }
            });
        }

        /// <summary>
        /// Rebuilds the scene's "rh_liveLights" node from a proxy node. When no proxy is passed,
        /// the document's live-lights node is used. If the proxy is disabled, liveLights in the
        /// settings is cleared and nothing else changes.
        /// </summary>
        public void UpdateLiveLights(bella.Node proxyLiveLights = null)
        {
            try
            {
                if (_disposed) return;
                var pll = proxyLiveLights;
                if (!pll) pll = BellaLiveLightsSection.GetLiveLights(_doc);
                if (!pll["enabled"].asBool())
                {
                    _scene.settings()["liveLights"].set(bella.Node.Empty);
                    return;
                }

                using (new bella.Scene.EventScope(_scene))
                {
                    var lemit = _scene.nodes(new bella.StringVector() { "emitter", "xform" });
                    var llName = "rh_liveLights";
                    var ll = _scene.findNode(llName);
                    // Looks for an existing node, then tries restoreNode, and only then creates a
                    // new one, so the same name is reused across rebuilds.
                    if (!ll) ll = _scene.restoreNode(llName);
                    if (!ll) ll = _scene.createNode("liveLights", llName);

                    // make the scene node go away so we can repopulate it...
                    _scene.settings()["liveLights"].set(bella.Node.Empty);

                    // Groups are cleared and appended one per proxy group, so group i of the scene
                    // node matches group i of the proxy.
                    ll["groups"].clearInputs();
                    for (ulong i = 0; i < pll["groups"].inputCount(); i++)
                    {
                        if (!(ll["groups"].inputCount() > i))
                            ll["groups"].appendElement();

                        var pg = pll["groups"][i];
                        var pm = ll["groups"][i];

                        // Copies the group multiplier, then rebuilds the group's element list from
                        // the proxy's names.
                        pm["multiplier"].set(pg["multiplier"]);
                        pm["elements"].clearInputs();
                        for (ulong j = 0; j < pg["elements"].inputCount(); j++)
                        {
                            var pgCam = pg["elements"][j];
                            var pmCam = pm["elements"];
                            var which = pgCam.asString();
                            // "Environment" adds the environment node and every override node that
                            // is set. "Sun" adds the scene sun if there is one. Any other name
                            // adds each emitter or xform whose name or display name equals it, so
                            // one name can add several nodes.
                            if (which == "Environment")
                            {
                                var env = _scene.environment();
                                if (env) // added check as we hit this assert if null environment
                                {
                                    pmCam.appendElement().set(env);
                                    if (env.hasInput("overrides"))
                                    {
                                        var overs = new System.Collections.Generic.List<string>() { "background", "illumination", "reflection", "refraction" };
                                        foreach (var over in overs)
                                            if (env["overrides"][over].asNode())
                                                pmCam.appendElement().set(env["overrides"][over].asNode());
                                    }
                                }
                            }
                            else if (which == "Sun")
                            {
                                if (_scene.sun())
                                    pmCam.appendElement().set(_scene.sun());
                            }
                            else
                            {
                                foreach (var llight in lemit)
                                    if (llight.name() == which || llight.displayName() == which)
                                        pmCam.appendElement().set(llight);
                            }
                        }
                    }
                    // Trims groups left over beyond the proxy's count before the rebuilt node is
                    // set back into the settings.
                    while (ll["groups"].inputCount() > pll["groups"].inputCount())
                        ll["groups"].removeLastInput();

                    _scene.settings()["liveLights"].set(ll);
                }
            }
            catch (System.Exception) { }
        }

        public static void UpdateAllLiveLightsMultipliers(bella.Input proxyInput)
        {
            ExecuteOnActiveQueues(cq => cq.UpdateLiveLightsMultiplier(proxyInput));
        }
        /// <summary>
        /// Changes one multiplier in place instead of rebuilding all live lights. It passes false
        /// to settings so that no settings node is created, and it does nothing when the scene has
        /// no liveLights node.
        /// </summary>
        public void UpdateLiveLightsMultiplier(bella.Input proxyInput)
        {
            try
            {
                if (_disposed) return;
                if (!proxyInput) return; // nothing to do...

                var ll = _scene.settings(false)["liveLights"].asNode(); // dont create livelights
                if (!ll) return; // nothing to do...

                // Removes the proxy node's name and the following dot from the input path, so that
                // the same relative path is found on the scene's liveLights node. A proxy named P
                // with path "P.x" looks up "x".
                var mult = ll.findInput(proxyInput.path().Replace(proxyInput.node().name() + ".", ""));
                if (!mult) return; // nothing to do...

                mult.setReal(proxyInput.asReal());
            }
            catch (System.Exception) { }
        }


        public static void UpdateSunInAllQueues()
        {
            ExecuteOnActiveQueues(cq => cq.UpdateSun());
        }
        public void UpdateSun()
        {
            try { SunPropsSection.WriteScene(_scene); }
            catch (System.Exception) { }
        }

        public static void UpdateDefaultAndOverrideMaterialsInAllQueues()
        {
            ExecuteOnActiveQueues(cq => cq.UpdateDefaultAndOverrideMaterials());
        }
        /// <summary>
        /// Resolves the default and override materials from strings stored in the document's
        /// render-settings user dictionary, under keys made from each settings input. A name is
        /// tried first as render content, which is then translated, and then as a scene node name.
        /// A missing or blank name sets an empty node, which clears that setting.
        /// </summary>
        public void UpdateDefaultAndOverrideMaterials()
        {
            try
            {
                var settings = _scene.settings();
                var kvs = _doc?.RenderSettings?.UserDictionary;

                var defMatNode = bella.Node.Empty;
                var defMatName = string.Empty;
                Rhino.Render.RenderMaterial defMatRM = null;
                if (kvs?.TryGetString(Types.UserStringKey(settings["defaultMaterial"]), out defMatName) ?? false)
                    if (!string.IsNullOrWhiteSpace(defMatName))
                    {
                        var defMat = UI.AttrUI.FindRenderContent(defMatName) as Rhino.Render.RenderMaterial;
                        if (defMat != null)
                            defMatRM = defMat;
                        else
                        {
                            var defM = _scene.findNode(defMatName);
                            if (defM != null && defM)
                                defMatNode = defM;
                        }
                    }
                // The translation runs only when the name found render content and no scene node
                // was picked.
                if (!defMatNode && defMatRM != null) defMatNode = TranslateMaterial(defMatRM);
                settings["defaultMaterial"].setNode(defMatNode);

                var ovrMatNode = bella.Node.Empty;
                var ovrMatName = string.Empty;
                Rhino.Render.RenderMaterial ovrMatRM = null;
                if (kvs?.TryGetString(Types.UserStringKey(settings["overrideMaterial"]), out ovrMatName) ?? false)
                    if (!string.IsNullOrWhiteSpace(ovrMatName))
                    {
                        var ovrMat = UI.AttrUI.FindRenderContent(ovrMatName) as Rhino.Render.RenderMaterial;
                        if (ovrMat != null)
                            ovrMatRM = ovrMat;
                        else
                        {
                            var ovrM = _scene.findNode(ovrMatName);
                            if (ovrM != null && ovrM)
                                ovrMatNode = ovrM;
                        }
                    }
                if (!ovrMatNode && ovrMatRM != null) ovrMatNode = TranslateMaterial(ovrMatRM);
                settings["overrideMaterial"].setNode(ovrMatNode);
            }
            catch (System.Exception) { }
        }
        public static void SetArrayCountInAllQueues(Rhino.Render.RenderContent rc, string key, int count)
        {
            ExecuteOnActiveQueues(cq => cq.SetArrayCount(rc, key, count));
        }
        /// <summary>
        /// Finds nodes whose name comes from the content's id or whose display name equals the
        /// content's name, then grows or shrinks the named array input to count. A key such as
        /// "layers.count" becomes "layers".
        /// </summary>
        public void SetArrayCount(Rhino.Render.RenderContent rc, string key, int count)
        {
            using (new bella.Scene.EventScope(_scene))
            {
                var nodes = _scene.nodes().Where(x => x.name() == util.NameFromContent(rc) || x.displayName() == rc.Name);
                if (!nodes.Any()) return;

                foreach (var mat in nodes)
                {
                    key = key.Replace(".count", string.Empty);
                    // Nodes without an array input of that name are skipped.
                    if (mat.hasInput(key, bella.AttrType.Array))
                    {
                        while (mat[key].inputCount() > (ulong)count) mat[key].removeLastInput();
                        while (mat[key].inputCount() < (ulong)count) mat[key].appendElement();
                    }
                }
            }
        }


        public static void UpdateMaterialInAllQueues(Rhino.Render.RenderMaterial rm)
        {
            ExecuteOnActiveQueues(cq => cq.UpdateMaterial(rm));
        }
        /// <summary>
        /// Only Bella materials are handled. Each matching material node is copied once for each
        /// xform that uses it, and the id-to-hash and id-to-node-name maps are updated. A material
        /// node that no xform uses is never touched.
        /// </summary>
        public void UpdateMaterial(Rhino.Render.RenderMaterial rm)
        {
            try
            {
                if (_disposed || rm == null) return;
                var bm = rm as BellaMaterial;
                if (bm == null) return;

                using (new bella.Scene.EventScope(_scene))
                {
                    var mats = _scene.nodes("material").Where(x => x.name() == util.NameFromContent(rm) || x.displayName() == rm.Name).ToList();
                    if (!mats.Any()) return;

                    foreach (var mat in mats)
                    {
                        var xforms = _scene.nodes("xform").Where(x => x["material"].asNode() == mat);
                        foreach (var xform in xforms)
                        {
                            _materialHashes[rm.Id] = rm.RenderHash;
                            _materialNodes[rm.Id] = mat.name();
                            bm.CopyToNode(mat, xform, _doc);
                            RecordUvLinkingInfo(rm, xform);
                            // The display name is set again so a renamed material is still found
                            // by name on later updates.
                            mat.setDisplayName(rm.Name);
                        }
                    }
                }
            }
            catch (System.Exception) { }
        }


        /// <summary>
        /// Hands the content list, source input and value to each active queue's UpdateInput.
        /// </summary>
        public static void UpdateInputInAllQueues(System.Collections.Generic.List<Rhino.Render.RenderContent> rcs, bella.Input src, object value)
        {
            ExecuteOnActiveQueues(cq => cq.UpdateInput(rcs, src, value));
        }


    }
}
