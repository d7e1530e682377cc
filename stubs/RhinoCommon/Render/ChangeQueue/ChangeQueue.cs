// Stand-in for the host's change queue (Rhino.Render.ChangeQueue.ChangeQueue): it walks a document (or a preview scene)
// — view, render settings and linear workflow, environments, meshes and their instances (blocks included), materials,
// lights, sun, skylight, ground plane, clipping planes, display attributes — and hands what is new or changed since the last Flush to
// the plug-in's Apply… overrides, between NotifyBeginUpdates and NotifyEndUpdates. A queue made with notifyChanges
// flushes by itself on the next RhinoApp idle after its document changed.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Render.ChangeQueue
{
    public class ChangeQueue : IDisposable
    {
        [Flags]
        public enum BakingFunctions
        {
            None = 0, Decals = 1, ProceduralTextures = 2, CustomObjectMappings = 4, WcsBasedMappings = 8,
            MultipleMappingChannels = 16, NoRepeatTextures = 32, All = 0xFFFF,
        }

        readonly Guid _pluginId;
        readonly uint _docSerial;
        readonly DisplayPipelineAttributes _attributes;
        readonly CreatePreviewEventArgs _preview;
        readonly RenderSettings _previewSettings;
        ViewInfo _view;
        bool _flushing, _disposed, _attributesSent;

        // what was last handed to the plug-in
        readonly Dictionary<Guid, int> _meshHashes = new Dictionary<Guid, int>();
        readonly Dictionary<uint, int> _instanceHashes = new Dictionary<uint, int>();
        readonly Dictionary<Guid, Tuple<int, Rhino.Geometry.Light>> _lights = new Dictionary<Guid, Tuple<int, Rhino.Geometry.Light>>();
        readonly Dictionary<RenderEnvironment.Usage, int> _envHashes = new Dictionary<RenderEnvironment.Usage, int>();
        readonly Dictionary<Guid, int> _clipHashes = new Dictionary<Guid, int>();
        int? _viewHash, _settingsHash, _sunHash, _skyHash, _groundHash;
        Dictionary<uint, MeshInstance> _currentInstances = new Dictionary<uint, MeshInstance>();

        // ids the queue gives to materials and environments
        readonly Dictionary<uint, RenderMaterial> _materials = new Dictionary<uint, RenderMaterial>();
        readonly Dictionary<uint, RenderEnvironment> _environments = new Dictionary<uint, RenderEnvironment>();

        protected ChangeQueue(Guid pluginId, uint docRuntimeSerialNumber, ViewInfo viewinfo, DisplayPipelineAttributes attributes,
            bool respectDisplayPipelineAttributes, bool notifyChanges)
        {
            _pluginId = pluginId;
            _docSerial = docRuntimeSerialNumber;
            _view = viewinfo;
            _attributes = attributes;
            if (notifyChanges) Watch(true);
        }

        // ---- a queue made with notifyChanges follows its document: after a change, the next idle flushes it ----
        bool _dirty, _watching;
        readonly HashSet<Guid> _attributesChanged = new HashSet<Guid>();   // objects whose attributes changed: their instances are handed again
        void OnDocChanged(object sender, EventArgs e)
        {
            if (!(sender is RhinoDoc d) || d.RuntimeSerialNumber != _docSerial) return;
            _dirty = true;
            if (e is RhinoModifyObjectAttributesEventArgs a && a.RhinoObject != null) _attributesChanged.Add(a.RhinoObject.Id);
        }
        void OnIdle(object sender, EventArgs e) { if (_dirty && !_disposed) { _dirty = false; Flush(); } }
        void Watch(bool on)
        {
            if (on == _watching) return;
            _watching = on;
            if (on)
            {
                RhinoDoc.AddRhinoObject += OnDocChanged; RhinoDoc.DeleteRhinoObject += OnDocChanged; RhinoDoc.UndeleteRhinoObject += OnDocChanged;
                RhinoDoc.ReplaceRhinoObject += OnDocChanged; RhinoDoc.ModifyObjectAttributes += OnDocChanged;
                RhinoDoc.MaterialTableEvent += OnDocChanged; RhinoDoc.LayerTableEvent += OnDocChanged; RhinoDoc.LightTableEvent += OnDocChanged;
                RhinoApp.Idle += OnIdle;
            }
            else
            {
                RhinoDoc.AddRhinoObject -= OnDocChanged; RhinoDoc.DeleteRhinoObject -= OnDocChanged; RhinoDoc.UndeleteRhinoObject -= OnDocChanged;
                RhinoDoc.ReplaceRhinoObject -= OnDocChanged; RhinoDoc.ModifyObjectAttributes -= OnDocChanged;
                RhinoDoc.MaterialTableEvent -= OnDocChanged; RhinoDoc.LayerTableEvent -= OnDocChanged; RhinoDoc.LightTableEvent -= OnDocChanged;
                RhinoApp.Idle -= OnIdle;
            }
        }

        /// <summary>
        /// Unlike Rhino's preview queue, which builds its world from the scene the host set up for
        /// the preview, this stub ignores that scene's camera and always looks from (0, -6, 3) at
        /// the origin, in a view as large as the requested preview image (100 by 100 when the
        /// arguments are null).
        /// </summary>
        protected ChangeQueue(Guid pluginId, CreatePreviewEventArgs createPreviewEventArgs)
        {
            _pluginId = pluginId;
            _preview = createPreviewEventArgs;
            _previewSettings = new RenderSettings();
            var size = createPreviewEventArgs?.PreviewImageSize ?? new System.Drawing.Size(100, 100);
            var view = new RhinoView("Preview", size);
            view.ActiveViewport.CameraLocation = new Point3d(0, -6, 3);
            view.ActiveViewport.CameraTarget = new Point3d(0, 0, 0);
            _view = new ViewInfo(view.ActiveViewport);
        }

        RhinoDoc Doc => _preview != null ? null : RhinoDoc.FromRuntimeSerialNumber(_docSerial);

        // ---- world creation and flushing ----
        public void CreateWorld() => CreateWorld(true);

        /// <summary>Forgets what was handed over, so the next Flush hands the whole world to the plug-in.</summary>
        public void CreateWorld(bool flushWhenReady)
        {
            _meshHashes.Clear(); _instanceHashes.Clear(); _lights.Clear(); _envHashes.Clear(); _clipHashes.Clear();
            _viewHash = _settingsHash = _sunHash = _skyHash = _groundHash = null;
            _attributesSent = false;
            if (flushWhenReady) Flush();
        }

        /// <summary>Hands what changed since the last flush to the plug-in's Apply… overrides.</summary>
        public void Flush()
        {
            if (_flushing || _disposed) return;
            _flushing = true;
            try
            {
                NotifyBeginUpdates();
                ApplyPending();
                NotifyEndUpdates();
            }
            finally { _flushing = false; }
        }

        void ApplyPending()
        {
            var doc = Doc;

            // view
            if (doc != null && _view != null)
            {
                var live = doc.Views.Find(_view.Viewport.Id)?.ActiveViewport;
                if (live != null) { var now = new ViewInfo(live); if (ViewHash(now) != ViewHash(_view)) _view = now; }
            }
            if (_view != null && Changed(ref _viewHash, ViewHash(_view))) Host(() => ApplyViewChange(_view));

            // render settings
            var rs = GetQueueRenderSettings();
            if (rs != null && Changed(ref _settingsHash, SettingsHash(rs)))
            {
                Host(() => ApplyLinearWorkflowChanges(rs.LinearWorkflow));
                Host(() => ApplyRenderSettingsChanges(rs));
            }

            // environments
            foreach (var usage in new[] { RenderEnvironment.Usage.Background, RenderEnvironment.Usage.ReflectionAndRefraction, RenderEnvironment.Usage.Skylighting })
            {
                var env = EnvironmentForid(EnvironmentIdForUsage(usage));
                int h = env == null ? 0 : (int)env.RenderHash ^ env.Id.GetHashCode();
                if (!_envHashes.TryGetValue(usage, out var old) || old != h) { _envHashes[usage] = h; Host(() => ApplyEnvironmentChanges(usage)); }
            }

            // meshes and instances
            var meshes = new Dictionary<Guid, Mesh>();
            var instances = new Dictionary<uint, MeshInstance>();
            CollectGeometry(doc, meshes, instances);

            var deletedMeshes = _meshHashes.Keys.Where(k => !meshes.ContainsKey(k)).ToArray();
            var addedMeshes = new List<Mesh>();
            foreach (var kv in meshes)
            {
                int h = MeshHash(kv.Value);
                if (!_meshHashes.TryGetValue(kv.Key, out var old) || old != h) { _meshHashes[kv.Key] = h; addedMeshes.Add(kv.Value); }
            }
            foreach (var id in deletedMeshes) _meshHashes.Remove(id);
            if (deletedMeshes.Length > 0 || addedMeshes.Count > 0) Host(() => ApplyMeshChanges(deletedMeshes, addedMeshes));

            var deletedInstances = _instanceHashes.Keys.Where(k => !instances.ContainsKey(k)).ToList();
            var changedInstances = new List<MeshInstance>();
            var changedMaterials = new List<Material>();
            foreach (var kv in instances)
            {
                var mi = kv.Value;
                int h = mi.MeshId.GetHashCode() ^ (mi.Transform.GetHashCode() * 31) ^ (int)(mi.RenderMaterial?.RenderHash ?? 0);
                // an instance of a replaced mesh (a moved object) or of an object with changed attributes is handed again
                bool replaced = addedMeshes.Any(m => m.Id() == mi.MeshId) || _attributesChanged.Contains(mi.MeshId);
                if (_instanceHashes.TryGetValue(kv.Key, out var old) && old == h && !replaced) continue;
                bool geometryOrPlace = replaced || !_instanceHashes.ContainsKey(kv.Key) || !_currentInstances.TryGetValue(kv.Key, out var prev)
                                       || prev.MeshId != mi.MeshId || prev.Transform != mi.Transform;
                _instanceHashes[kv.Key] = h;
                if (geometryOrPlace) changedInstances.Add(mi);
                changedMaterials.Add(new Material(MaterialId(mi.RenderMaterial), mi.InstanceId));
            }
            foreach (var id in deletedInstances) _instanceHashes.Remove(id);
            _currentInstances = instances;
            _attributesChanged.Clear();
            if (deletedInstances.Count > 0 || changedInstances.Count > 0) Host(() => ApplyMeshInstanceChanges(deletedInstances, changedInstances));
            if (changedMaterials.Count > 0) Host(() => ApplyMaterialChanges(changedMaterials));

            // lights
            var lightChanges = new List<Light>();
            var lights = _preview != null ? (_preview.Lights ?? new List<Rhino.Geometry.Light>())
                : doc?.Lights.Where(l => !l.IsDeleted && l.Visible).Select(l => l.LightGeometry).Where(l => l != null).ToList() ?? new List<Rhino.Geometry.Light>();
            var seen = new HashSet<Guid>();
            foreach (var l in lights)
            {
                seen.Add(l.Id);
                int h = LightHash(l);
                if (!_lights.TryGetValue(l.Id, out var old)) lightChanges.Add(new Light(l, Light.Event.Added));
                else if (old.Item1 != h) lightChanges.Add(new Light(l, Light.Event.Modified));
                else continue;
                _lights[l.Id] = Tuple.Create(h, l);
            }
            foreach (var id in _lights.Keys.Where(k => !seen.Contains(k)).ToList())
            {
                lightChanges.Add(new Light(_lights[id].Item2, Light.Event.Deleted));
                _lights.Remove(id);
            }
            if (lightChanges.Count > 0) Host(() => ApplyLightChanges(lightChanges));

            // sun, skylight, ground plane
            var sun = doc?.Lights.Sun;
            if (sun != null && Changed(ref _sunHash, SunHash(sun))) Host(() => ApplySunChanges(sun.Light));
            var sky = GetQueueSkylight();
            if (sky != null && Changed(ref _skyHash, sky.Enabled ? 1 : 0)) Host(() => ApplySkylightChanges(sky));
            var gp = doc?.GroundPlane;
            if (gp != null && Changed(ref _groundHash, GroundHash(gp))) Host(() => ApplyGroundPlaneChanges(new GroundPlane(gp, MaterialId(gp.Material))));

            // clipping planes
            var clips = doc?.Objects.OfType<ClippingPlaneObject>().Where(c => !c.IsHidden).ToList() ?? new List<ClippingPlaneObject>();
            var changedClips = new List<ClippingPlane>();
            foreach (var c in clips)
            {
                var g = c.ClippingPlaneGeometry;
                int h = Mix(Mix(Mix(Mix(g.Plane.Origin.GetHashCode(), g.Plane.XAxis.GetHashCode()), g.Plane.YAxis.GetHashCode()), string.Join(",", g.ViewportIds()).GetHashCode()),
                    string.Join(";", c.Attributes.GetUserStrings().AllKeys.Select(k => k + "=" + c.Attributes.GetUserString(k))).GetHashCode());
                if (_clipHashes.TryGetValue(c.Id, out var old) && old == h) continue;
                _clipHashes[c.Id] = h;
                changedClips.Add(new ClippingPlane(c.Id, g.Plane, c.Attributes, g.ViewportIds()));
            }
            var deletedClips = _clipHashes.Keys.Where(k => !clips.Any(c => c.Id == k)).ToArray();
            foreach (var id in deletedClips) _clipHashes.Remove(id);
            if (deletedClips.Length > 0 || changedClips.Count > 0) Host(() => ApplyClippingPlaneChanges(deletedClips, changedClips));

            if (_attributes != null && !_attributesSent) { _attributesSent = true; Host(() => ApplyDisplayPipelineAttributesChanges(_attributes)); }
        }

        /// <summary>The host calls each override on its own: an exception thrown by one is reported on the console and
        /// the flush goes on.</summary>
        static void Host(Action call)
        {
            try { call(); }
            catch (Exception e) { RhinoApp.WriteLine("change queue: " + e.GetType().Name + ": " + e.Message); }
        }

        static bool Changed(ref int? last, int now)
        {
            if (last.HasValue && last.Value == now) return false;
            last = now;
            return true;
        }

        // ---- walking the document ----
        void CollectGeometry(RhinoDoc doc, Dictionary<Guid, Mesh> meshes, Dictionary<uint, MeshInstance> instances)
        {
            // A preview world in this stub is always one cube from -1 to 1 on each axis, with the
            // previewed content as its material when that content is a material. Rhino instead
            // hands over the objects of the preview scene.
            if (_preview != null)
            {
                var box = PreviewMesh();
                var id = new Guid("2C1E0D4B-8F1A-4A73-9E36-5B0D6C7A0001");
                meshes[id] = new Mesh(id, null, new[] { box });
                instances[1] = new MeshInstance(1, id, 0, Transform.Identity, _preview.Content as RenderMaterial, uint.MaxValue);
                return;
            }
            if (doc == null) return;
            foreach (var obj in doc.Objects)
            {
                if (obj == null || !obj.Visible) continue;   // deleted, hidden, or on a layer switched off
                AddObject(obj, Transform.Identity, obj.Id, meshes, instances, 0);
            }
        }

        void AddObject(RhinoObject obj, Transform xform, Guid path, Dictionary<Guid, Mesh> meshes, Dictionary<uint, MeshInstance> instances, int depth)
        {
            if (depth > 16) return;
            if (obj is InstanceObject io)
            {
                var def = io.InstanceDefinition;
                if (def == null) return;
                foreach (var child in def.GetObjects())
                    AddObject(child, xform * io.InstanceXform, Combine(path, child.Id), meshes, instances, depth + 1);
                return;
            }
            if (obj.ObjectType == ObjectType.Light || !obj.IsMeshable(MeshType.Render)) return;
            var ms = obj.GetMeshes(MeshType.Render);
            if (ms == null || ms.Length == 0) return;
            if (!meshes.ContainsKey(obj.Id)) meshes[obj.Id] = new Mesh(obj.Id, obj, ms);
            for (int i = 0; i < ms.Length; i++)
            {
                uint iid = (uint)(Combine(path, new Guid(i, 0, 0, new byte[8])).GetHashCode() & 0x7FFFFFFF);
                instances[iid] = new MeshInstance(iid, obj.Id, i, xform, obj.RenderMaterial, uint.MaxValue);
            }
        }

        static Guid Combine(Guid a, Guid b)
        {
            var x = a.ToByteArray(); var y = b.ToByteArray();
            for (int i = 0; i < 16; i++) x[i] = (byte)(x[i] * 31 + y[i] + i);
            return new Guid(x);
        }

        static Rhino.Geometry.Mesh PreviewMesh()
        {
            var m = new Rhino.Geometry.Mesh();
            for (int i = 0; i < 8; i++) m.Vertices.Add((i & 1) == 0 ? -1.0 : 1.0, (i & 2) == 0 ? -1.0 : 1.0, (i & 4) == 0 ? -1.0 : 1.0);
            m.Faces.AddFace(0, 2, 3, 1); m.Faces.AddFace(4, 5, 7, 6); m.Faces.AddFace(0, 1, 5, 4);
            m.Faces.AddFace(2, 6, 7, 3); m.Faces.AddFace(0, 4, 6, 2); m.Faces.AddFace(1, 3, 7, 5);
            return m;
        }

        // ---- hashes ----
        static int Mix(int h, int v) { unchecked { return (h ^ v) * 16777619; } }
        static int MeshHash(Mesh m)
        {
            int h = unchecked((int)2166136261);
            foreach (var g in m.GetMeshes())
            {
                foreach (var f in g.Vertices.ToFloatArray()) h = Mix(h, f.GetHashCode());
                foreach (var i in g.Faces.ToIntArray(false)) h = Mix(h, i);
            }
            return h;
        }
        static int ViewHash(ViewInfo v)
        {
            var p = v?.Viewport;
            if (p == null) return 0;
            return Mix(Mix(Mix(Mix(p.CameraLocation.GetHashCode(), p.TargetPoint.GetHashCode()), p.CameraUp.GetHashCode()), p.Camera35mmLensLength.GetHashCode()), p.IsPerspectiveProjection ? 1 : 2);
        }
        static int SettingsHash(RenderSettings rs) =>
            Mix(Mix(Mix(Mix(Mix(Mix((int)rs.BackgroundStyle, rs.BackgroundColorTop.ToArgb()), rs.BackgroundColorBottom.ToArgb()), rs.ImageSize.GetHashCode()),
                rs.LinearWorkflow?.PostProcessGamma.GetHashCode() ?? 0), rs.LinearWorkflow?.PostProcessGammaOn == true ? 1 : 0), rs.UserDictionary.Count);
        static int LightHash(Rhino.Geometry.Light l) =>
            Mix(Mix(Mix(Mix(Mix(Mix((int)l.LightStyle, l.Location.GetHashCode()), l.Direction.GetHashCode()), l.Intensity.GetHashCode()), l.Diffuse.ToArgb()), l.IsEnabled ? 1 : 0), (l.Name ?? "").GetHashCode());
        static int SunHash(Sun s) =>
            Mix(Mix(Mix(Mix(Mix(s.Enabled ? 1 : 0, s.Latitude.GetHashCode()), s.Longitude.GetHashCode()), s.North.GetHashCode()), s.GetDateTime(DateTimeKind.Utc).GetHashCode()), s.Intensity.GetHashCode());
        static int GroundHash(Rhino.Render.GroundPlane g) =>
            Mix(Mix(Mix(Mix(Mix(g.Enabled ? 1 : 0, g.ShadowOnly ? 1 : 0), g.Altitude.GetHashCode()), g.TextureOffset.GetHashCode()), g.TextureScale.GetHashCode()), (int)(g.Material?.RenderHash ?? 0));

        // ---- what the plug-in reads from the queue ----
        uint MaterialId(RenderMaterial m)
        {
            if (m == null) return 0;
            foreach (var kv in _materials) if (ReferenceEquals(kv.Value, m)) return kv.Key;
            uint id = (uint)_materials.Count + 1;
            _materials[id] = m;
            return id;
        }

        public RenderMaterial MaterialFromId(uint id) => _materials.TryGetValue(id, out var m) ? m : null;

        public uint EnvironmentIdForUsage(RenderEnvironment.Usage usage)
        {
            RenderEnvironment env = _preview != null ? _preview.Environment
                : (Doc?.CurrentEnvironment as CurrentEnvironment)?.Get(usage)
                  ?? (usage == RenderEnvironment.Usage.Background ? Doc?.CurrentEnvironment?.ForBackground
                    : usage == RenderEnvironment.Usage.Skylighting ? Doc?.CurrentEnvironment?.ForLighting
                    : Doc?.CurrentEnvironment?.ForReflectionAndRefraction);
            if (env == null) return 0;
            foreach (var kv in _environments) if (ReferenceEquals(kv.Value, env)) return kv.Key;
            uint id = (uint)_environments.Count + 1;
            _environments[id] = env;
            return id;
        }

        public RenderEnvironment EnvironmentForid(uint id) => _environments.TryGetValue(id, out var e) ? e : null;

        public ViewInfo GetQueueView() => _view;
        public RenderSettings GetQueueRenderSettings() => _preview != null ? _previewSettings : Doc?.RenderSettings;
        public Rhino.Geometry.Light GetQueueSun() => Doc?.Lights.Sun?.Light;
        public Skylight GetQueueSkylight() => _preview != null ? new Skylight(false) : Doc == null ? null : new Skylight(Doc.Lights.Skylight.Enabled);

        public static bool AreViewsEqual(ViewInfo aView, ViewInfo bView) =>
            aView != null && bView != null && aView.Viewport?.Id == bView.Viewport?.Id && ViewHash(aView) == ViewHash(bView);

        /// <summary>Turns a camera-based light into a world light: its location and direction are read in the camera's
        /// frame (x right, y up, z towards the viewer).</summary>
        public static void ConvertCameraBasedLightToWorld(ChangeQueue changeQueue, Light light, ViewInfo vp)
        {
            var l = light?.Data; var v = vp?.Viewport;
            if (l == null || v == null) return;
            var back = -v.CameraDirection; back.Unitize();
            var up = v.CameraUp; up.Unitize();
            var right = Vector3d.CrossProduct(up, back); right.Unitize();
            up = Vector3d.CrossProduct(back, right);
            Vector3d ToWorld(Vector3d c) => c.X * right + c.Y * up + c.Z * back;
            var loc = l.Location;
            l.Location = v.CameraLocation + ToWorld(new Vector3d(loc.X, loc.Y, loc.Z));
            l.Direction = ToWorld(l.Direction);
            switch (l.LightStyle)
            {
                case LightStyle.CameraDirectional: l.LightStyle = LightStyle.WorldDirectional; break;
                case LightStyle.CameraPoint: l.LightStyle = LightStyle.WorldPoint; break;
                case LightStyle.CameraSpot: l.LightStyle = LightStyle.WorldSpot; break;
            }
        }

        /// <summary>Host side: an object is being dragged; its instances get this extra transform.</summary>
        public void PostDynamicTransform(Guid objectId, Transform xform)
        {
            var list = _currentInstances.Values.Where(i => i.MeshId == objectId)
                .Select(i => new DynamicObjectTransform(i.InstanceId, xform * i.Transform)).ToList();
            if (list.Count > 0) ApplyDynamicObjectTransforms(list);
        }

        // ---- what the plug-in overrides ----
        protected virtual void NotifyBeginUpdates() { }
        protected virtual void NotifyEndUpdates() { }
        protected virtual void ApplyViewChange(ViewInfo viewInfo) { }
        protected virtual void ApplyLinearWorkflowChanges(LinearWorkflow lw) { }
        protected virtual void ApplyRenderSettingsChanges(RenderSettings rs) { }
        protected virtual void ApplyEnvironmentChanges(RenderEnvironment.Usage usage) { }
        protected virtual void ApplyMeshChanges(Guid[] deleted, List<Mesh> added) { }
        protected virtual void ApplyMeshInstanceChanges(List<uint> deleted, List<MeshInstance> addedOrChanged) { }
        protected virtual void ApplyMaterialChanges(List<Material> mats) { }
        protected virtual void ApplyLightChanges(List<Light> lightChanges) { }
        /// <summary>
        /// This stub never calls it. Rhino calls it while lights are changed interactively, so a
        /// plug-in tested against this stub never sees these calls.
        /// </summary>
        protected virtual void ApplyDynamicLightChanges(List<Rhino.Geometry.Light> dynamicLightChanges) { }
        protected virtual void ApplySunChanges(Rhino.Geometry.Light sun) { }
        protected virtual void ApplySkylightChanges(Skylight skylight) { }
        protected virtual void ApplyGroundPlaneChanges(GroundPlane gp) { }
        protected virtual void ApplyClippingPlaneChanges(Guid[] deleted, List<ClippingPlane> addedOrModified) { }
        /// <summary>
        /// This stub never calls it. Rhino uses it for clipping planes changed interactively, so
        /// here clipping-plane changes only arrive through ApplyClippingPlaneChanges on a flush.
        /// </summary>
        protected virtual void ApplyDynamicClippingPlaneChanges(List<ClippingPlane> changed) { }
        protected virtual void ApplyDisplayPipelineAttributesChanges(DisplayPipelineAttributes displayPipelineAttributes) { }
        protected virtual void ApplyDynamicObjectTransforms(List<DynamicObjectTransform> dynamicObjectTransforms) { }
        protected virtual bool ProvideOriginalObject() => false;
        /// <summary>
        /// This stub never reads it, so nothing is baked whatever the plug-in returns. Rhino asks
        /// for it to decide which texturing features it bakes for the plug-in.
        /// </summary>
        protected virtual BakingFunctions BakeFor() => BakingFunctions.None;

        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool isDisposing) { _disposed = true; Watch(false); }
    }
}
