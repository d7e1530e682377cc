/*
 * Defines a custom Rhino mesh object that shows a box with optionally rounded edges and an open or
 * ringed top. The shape is a unit cube from -0.5 to 0.5, scaled, rotated and moved by a stored
 * transform. Transforming the object multiplies that transform instead of editing vertices.
 * CheckState compares the object's stored Bella values and the transform with the last build, and
 * CheckMesh rebuilds only when something changed. Geometry, meshing and drawing all go through
 * GetMesh, so each access picks up new settings.
 */
using bella;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Runtime;
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;

namespace bella_rhino.types.objects {
  [Guid("EFDE6106-213E-49F6-B0AF-005E6D19553B")]
  public class BellaBox : Rhino.DocObjects.Custom.CustomMeshObject {
    /// <summary>
    /// World-space mesh; it stays null until the first build, and while it is null CheckState
    /// reports a change.
    /// </summary>
    Mesh _mesh;

    public Transform Xform => _xform;
    public bool Selected => _selected;
    public string Rounding => _rounding;
    public double Radius => _radius;

    Transform _xform = Transform.Identity;
    /// <summary>
    /// The transform used for the last build; any difference from _xform triggers a rebuild.
    /// </summary>
    Transform _prevXform = Transform.Identity;
    bool _selected = false;
    string _topFace = "on";
    double _radius = 0.0;
    string _rounding = "relative";


    public BellaBox() {
      CheckMesh();
    }

    public BellaBox(Transform xform, string rounding = "relative", double radius = 0.0, string topFace = "on") {
      _xform = xform;
      _rounding = rounding;
      _radius = radius;
      _topFace = topFace;
      CheckMesh();
    }

    ~BellaBox() {
      Dispose(false);
    }

    protected override void Dispose(bool disposing) {
      if (!Disposed) {
        if (disposing != false) {
        }
        base.Dispose(disposing);
        return;
      }
    }

    public Vec3 GetXformScale() {
      if (Disposed) return Vec3.One;
      return _xform.ToMat4().scale();
    }

    /// <summary>
    /// Normalises the three axis columns to length 1, which keeps orientation but drops size, and
    /// scales the translation by scalePos. For example, a translation of (1000, 0, 0) with scalePos
    /// 0.001 becomes (1, 0, 0).
    /// </summary>
    public Mat4 GetUnitXformScaled(double scalePos = 1.0) {
      if (Disposed) return Mat4.Identity;
      var m = _xform.ToMat4();
      var v0 = ((Vec3)m.v0).unit();
      var v1 = ((Vec3)m.v1).unit();
      var v2 = ((Vec3)m.v2).unit();
      m.v0.x = v0.x; m.v0.y = v0.y; m.v0.z = v0.z;
      m.v1.x = v1.x; m.v1.y = v1.y; m.v1.z = v1.z;
      m.v2.x = v2.x; m.v2.y = v2.y; m.v2.z = v2.z;
      m.v3.x *= scalePos; m.v3.y *= scalePos; m.v3.z *= scalePos;
      return m;
    }

    public Mesh GetMesh() {
      if (Disposed) return new Mesh();
      CheckMesh();
      return _mesh ?? new Mesh();
    }

    Vec3 Size => _xform.ToMat4().scale();
    bool DoRounding => _radius > 0.0;
    bool TopFaceOn => string.Compare(_topFace, "on", true) == 0;
    bool RoundingOnly => string.Compare(_topFace, "roundingOnly", true) == 0;
    bool UseEdgeSofteningRounding => string.Compare(_rounding, "useEdgeSoftening", true) == 0;
    bool UseRelativeRounding => string.Compare(_rounding, "relative", true) == 0;
    bool UseAbsoluteRounding => string.Compare(_rounding, "absolute", true) == 0;

    /// <summary>
    /// Loads the stored values into the fields and reports whether a rebuild is needed. A value
    /// counts as changed when its lookup fails or differs from the field.
    /// </summary>
    bool CheckState() {
      if (Disposed) return false;
      bool changed = false;
      string topFace;
      if (!UI.GetValue(this, "bella.box.topFace", out topFace, _topFace) || topFace != _topFace)
        changed = true;
      string rounding;
      if (!UI.GetValue(this, "bella.mesh.rounding", out rounding, _rounding) || rounding != _rounding)
        changed = true;
      double radius;
      if (!UI.GetValue(this, "bella.mesh.radius", out radius, _radius) || radius != _radius)
        changed = true;

      // Edge-softening mode is kept as absolute rounding. Its radius is the softening amount when
      // softening is enabled, and the stored radius otherwise.
      if (rounding == "useEdgeSoftening") {
        rounding = "absolute";
        if(rounding != _rounding)
          changed = true;

        bool enabled;
        double softening;
        if (ChangeQueue.GetSoftening(this, out enabled, out softening))
          radius = enabled ? softening : radius;

        if (radius != _radius)
          changed = true;
      }

      if (_xform != _prevXform)
        changed = true;

      if (_mesh == null)
        changed = true;

      // Missing values fall back to "on" and "relative", and the current transform becomes the
      // baseline for the next check.
      _topFace = topFace ?? "on";
      _rounding = rounding ?? "relative";
      _radius = radius;
      _prevXform = _xform;
      return changed;
    }

    /// <summary>
    /// Builds the bottom, the sides and the chosen top in unit space, then adds texture mapping,
    /// applies the transform and rounds in world units.
    /// </summary>
    void CheckMesh() {
      if (Disposed) return;
      if (!CheckState()) return;
      _mesh = new Mesh();

      var minSz = Size.min();

      // Negative radii become 0. Relative rounding treats the radius as a fraction from 0 to 1 of
      // half the smallest side, so sides (2, 4, 6) with radius 0.5 give 0.5. Absolute rounding is
      // capped at half the smallest side, so a radius of 3 becomes 1.
      double trounding = Math.Max(_radius, 0.0);
      if (UseRelativeRounding) {
        trounding = Math.Min(trounding, 1.0);
        trounding = lerp(0.0, minSz * 0.5, trounding);
      }
      else {
        trounding = Math.Min(trounding, minSz * 0.5);
      }

      double minv = -0.5;
      double maxv = 0.5;

      // With any other top mode, the open top drops by the rounding distance divided by the
      // height. Rounding 0.5 on a height of 6 puts it at about 0.417.
      double ztop = (TopFaceOn || RoundingOnly) ? maxv : (maxv - trounding / Size.z);

      // Indices 0 to 3 are the top corners and 4 to 7 the bottom corners.
      _mesh.Vertices.Add(minv, minv, ztop);
      _mesh.Vertices.Add(maxv, minv, ztop);
      _mesh.Vertices.Add(maxv, maxv, ztop);
      _mesh.Vertices.Add(minv, maxv, ztop);

      _mesh.Vertices.Add(minv, minv, minv);
      _mesh.Vertices.Add(maxv, minv, minv);
      _mesh.Vertices.Add(maxv, maxv, minv);
      _mesh.Vertices.Add(minv, maxv, minv);

      // Indices 8 to 11 form an inner ring inset by the rounding distance, so the top becomes a
      // frame around an open centre.
      if (RoundingOnly) {
        double dx = trounding / Size.x;
        double dy = trounding / Size.y;

        _mesh.Vertices.Add(minv + dx, minv + dy, ztop);
        _mesh.Vertices.Add(maxv - dx, minv + dy, ztop);
        _mesh.Vertices.Add(maxv - dx, maxv - dy, ztop);
        _mesh.Vertices.Add(minv + dx, maxv - dy, ztop);
      }

      // These are the four sides and the bottom; the top is added only in the cases below.
      _mesh.Faces.AddFace(7, 4, 0, 3);
      _mesh.Faces.AddFace(4, 5, 1, 0);
      _mesh.Faces.AddFace(5, 6, 2, 1);
      _mesh.Faces.AddFace(6, 7, 3, 2);
      _mesh.Faces.AddFace(5, 4, 7, 6);

      if (TopFaceOn) {
        _mesh.Faces.AddFace(0, 1, 2, 3);
      }
      else if (RoundingOnly) {
        _mesh.Faces.AddFace(0, 1, 9, 8);
        _mesh.Faces.AddFace(1, 2, 10, 9);
        _mesh.Faces.AddFace(2, 3, 11, 10);
        _mesh.Faces.AddFace(3, 0, 8, 11);
      }

      _mesh.Unweld(0.0, true);

      // Mapping in unit space makes the texture coordinates span the cube whatever its size. A
      // failure leaves the mesh without them.
      try {
        var mapping = Rhino.Render.TextureMapping.CreateBoxMapping(
          new Plane(new Point3d(minv, minv, minv), new Vector3d(1, 0, 0), new Vector3d(0, 1, 0)),
          new Interval(0, 1), new Interval(0, 1), new Interval(0, 1), true);
        _mesh.SetTextureCoordinates(mapping, Transform.Identity, false);
      }
      catch { }

      _mesh.Transform(_xform);

      // Softening runs after the transform, so the distance is in world units. If it returns null
      // or throws, the sharp mesh is kept. Welding at 5 degrees smooths the rounded regions.
      if (DoRounding) {
        try {
          var rounded = _mesh.WithEdgeSoftening(trounding, false, false, true, math.d2r(5.0));
          if (rounded != null) _mesh = rounded;
          _mesh.Weld(math.d2r(5.0));
        }
        catch { }
      }
      else {
        _mesh.Unweld(0.0, true);
      }
    }

    protected override void OnDuplicate(RhinoObject source) {
      if (Disposed) return;
      if (source is BellaBox bs) {
        _xform = bs._xform;
        _radius = bs._radius;
        _rounding = bs._rounding;
        _topFace = bs._topFace;
        _selected = bs._selected;
        CheckMesh();
      }
    }

    public override GeometryBase Geometry => GetMesh();

    public override bool IsMeshable(Rhino.Geometry.MeshType meshType) => true;

    public override int CreateMeshes(Rhino.Geometry.MeshType meshType, Rhino.Geometry.MeshingParameters parameters, bool ignoreCustomParameters) {
      CheckMesh();
      return 1;
    }

    public override int MeshCount(Rhino.Geometry.MeshType meshType, Rhino.Geometry.MeshingParameters parameters) => 1;

    public override Rhino.Geometry.Mesh[] GetMeshes(Rhino.Geometry.MeshType meshType) {
      return new Mesh[] { GetMesh() };
    }

    /// <summary>
    /// Reports a pick only when the base finds exactly one hit on the whole object (component index
    /// -1), so mesh parts can't be picked alone.
    /// </summary>
    protected override System.Collections.Generic.IEnumerable<ObjRef> OnPick(Rhino.Input.Custom.PickContext context) {
      if (Disposed) return null;
      var picks = base.OnPick(context);
      if (picks != null && picks.Count() == 1 && picks.ElementAt(0).GeometryComponentIndex.Index == -1)
        return new System.Collections.Generic.List<ObjRef> { new ObjRef(Id) };
      return new System.Collections.Generic.List<ObjRef>();
    }

    protected override void OnSelectionChanged() {
      if (Disposed) return;
      _selected = IsSelected(false) > 0;
    }

    public override string ShortDescription(bool plural) {
      if (Disposed) return string.Empty;
      return plural ? "Bella Boxes" : "Bella Box";
    }

    /// <summary>
    /// The incoming transform is folded into the stored one, and the mesh is rebuilt from the unit
    /// cube.
    /// </summary>
    protected override void OnTransform(Transform transform) {
      if (Disposed) return;
      _xform = transform * _xform;
      CheckMesh();
    }

    protected override void OnDraw(Rhino.Display.DrawEventArgs e) {
      if (Disposed) return;

      // Passes that don't draw surfaces, such as wireframe, use the base drawing.
      if (!e.Display.DrawingSurfaces) {
        base.OnDraw(e);
        return;
      }

      var mesh = GetMesh();

      var v = e.Viewport?.Id ?? Guid.Empty;
      var dm = e.Viewport?.DisplayMode;
      // A per-object display-mode override for this viewport replaces the viewport's mode.
      if (Attributes?.HasDisplayModeOverride(v) == true) {
        var vm = Attributes.GetDisplayModeOverride(v);
        if (vm != Guid.Empty) {
          var dm2 = Rhino.Display.DisplayModeDescription.GetDisplayMode(vm);
          if (dm2 != null) dm = dm2;
        }
      }

      if (dm?.DisplayAttributes?.ShadingEnabled == true) {
        // set render attributes
        SetupRenderState(e);

        // set material
        Rhino.Display.DisplayMaterial mat = null;
        if (dm?.DisplayAttributes?.UseAssignedObjectMaterial == true) {
          var mdef = GetMaterial(true);
          if (mdef != null) mat = new Rhino.Display.DisplayMaterial(mdef);
        }
        else if (dm?.DisplayAttributes?.UseCustomObjectColor != true) {
          if (dm?.DisplayAttributes?.UseCustomObjectMaterial == true) {
            var c = Attributes?.DrawColor(e.RhinoDoc, v) ?? Color.Black;
            if (c.R == 0 && c.G == 0 && c.B == 0) { }
            else mat = new Rhino.Display.DisplayMaterial(c);
          }
          else {
            var c = Attributes?.DrawColor(e.RhinoDoc, v) ?? Color.Black;
            if (c.R == 0 && c.G == 0 && c.B == 0) { }
            else mat = new Rhino.Display.DisplayMaterial(c);
          }
        }

        if (mat == null) {
          // fallback to default material
          mat = new Rhino.Display.DisplayMaterial(Rhino.DocObjects.Material.DefaultMaterial);
        }

        e.Display?.DrawMeshShaded(mesh, mat);

        // restore render attributes
        RestoreRenderState(e);
      }
    }

    /// <summary>
    /// Depth test, depth write and no culling are pushed so back faces, like the inside of an open
    /// box, still draw. RestoreRenderState pops them in reverse order and must follow every call.
    /// </summary>
    static void SetupRenderState(Rhino.Display.DrawEventArgs e) {
      e.Display?.PushDepthTesting(true);
      e.Display?.PushDepthWriting(true);
      e.Display?.PushCullFaceMode(Rhino.Display.CullFaceMode.DrawFrontAndBack);
    }

    static void RestoreRenderState(Rhino.Display.DrawEventArgs e) {
      e.Display?.PopCullFaceMode();
      e.Display?.PopDepthWriting();
      e.Display?.PopDepthTesting();
    }

    /// <summary>
    /// Interpolates linearly: t = 0 gives begin, t = 1 gives end and t = 0.5 gives the midpoint.
    /// </summary>
    internal static double lerp(double begin, double end, double t) {
      return begin * (1.0 - t) + end * t;
    }

  }
}
