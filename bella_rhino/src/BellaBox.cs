/*
 * Represents a box as a Rhino custom mesh object: a unit cube centred on the origin, placed by a
 * transform and optionally given rounded edges and a full, open or rim-only top. The parameters
 * and transform feed CheckState, which reports whether anything changed since the last check.
 * CheckMesh rebuilds the cached world-space mesh only when CheckState reports a change. The
 * geometry, meshing, duplication, transform and drawing overrides all reach the mesh through
 * GetMesh or CheckMesh. Drawing pushes depth and cull-face state, draws the mesh shaded with a
 * material chosen from the active display mode, and then pops that state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace bella_rhino
{
  /// <summary>
  /// Gives the class a fixed Type.GUID, so its type id is the same in every session.
  /// </summary>
  [System.Runtime.InteropServices.Guid("EFDE6106-213E-49F6-B0AF-005E6D19553B")]
  public class BellaBox : CustomMeshObject
  {
    internal Transform Xform => _xform;

    internal bool Selected => _selected;

    internal string Rounding => _rounding;

    internal double Radius => _radius;

    // Must implement no arg ctor
    public BellaBox()
    {
      // Builds the first mesh from the field defaults: identity transform, relative rounding,
      // radius 0 and top face on.
      CheckMesh();
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
    internal BellaBox(Transform xform, string rounding = "relative", double radius = 0, string topFace = "on")
    {
      _xform = xform;
      _rounding = rounding;
      _radius = radius;
      _topFace = topFace;
      // Runs after the fields are set because CheckState passes them to UI.GetValue as the default
      // values.
      CheckMesh();
    }

    ~BellaBox()
    {
      Dispose(false);
    }

    protected override void Dispose (bool disposing)
    {
      if (!Disposed)
      {
        if (disposing)
        {
        }
        base.Dispose(disposing);
      }
    }

    internal bella.Vec3 GetXformScale()
    {
      // A disposed object reports a unit scale and does not read the transform.
      return Disposed ? bella.Vec3.One : _xform.ToMat4().scale();
    }

    /// <summary>
    /// Normalizes the first three basis vectors, which removes scale but keeps rotation, and
    /// multiplies the translation by scalePos. For example, v0 = (2,0,0) becomes (1,0,0), and with
    /// scalePos 0.01 a translation of (100,0,0) becomes (1,0,0).
    /// </summary>
    internal bella.Mat4 GetUnitXformScaled(double scalePos = 1)
    {
      if (Disposed)
        return bella.Mat4.Identity;

      var mat = _xform.ToMat4();
      var s0 = ((bella.Vec3)mat.v0).unit();
      var s1 = ((bella.Vec3)mat.v1).unit();
      var s2 = ((bella.Vec3)mat.v2).unit();
      mat.v0.x = s0.x;
      mat.v0.y = s0.y;
      mat.v0.z = s0.z;
      mat.v1.x = s1.x;
      mat.v1.y = s1.y;
      mat.v1.z = s1.z;
      mat.v2.x = s2.x;
      mat.v2.y = s2.y;
      mat.v2.z = s2.z;
      mat.v3.x *= scalePos;
      mat.v3.y *= scalePos;
      mat.v3.z *= scalePos;
      return mat;
    }

    internal Mesh GetMesh()
    {
      if (Disposed)
        return new Mesh();

      CheckMesh();
      return _mesh ?? new Mesh();
    }

    /// <summary>
    /// Linear blend of begin and end, for example Lerp(0, 1.5, 0.4) = 0.6; a t outside 0..1
    /// extrapolates.
    /// </summary>
    static internal double Lerp(double begin, double end, double t)
    {
      return begin * (1 - t) + end * t;
    }


    #region Private Properties

    private Transform _xform = Transform.Identity;
    /// <summary>
    /// Holds the transform seen by the last CheckState, so a transform changed by OnTransform makes
    /// the next check report a change.
    /// </summary>
    private Transform _prevXform = Transform.Identity;
    /// <summary>
    /// Cached mesh in world coordinates; null forces CheckState to report a change.
    /// </summary>
    Mesh _mesh = null;
    bool _selected = false;
    string _topFace = "on";
    double _radius = 0;
    string _rounding = "relative";

    /// <summary>
    /// Per-axis scale of the transform, which CheckMesh treats as the box's dimensions.
    /// </summary>
    private bella.Vec3 Size => _xform.ToMat4().scale();
    private bool DoRounding => _radius > 0;
    /// <summary>
    /// All these mode tests ignore case; a _topFace that is neither "on" nor "roundingOnly" leaves
    /// the top open.
    /// </summary>
    private bool TopFaceOn => string.Compare(_topFace, "on", true) == 0;
    private bool RoundingOnly => string.Compare(_topFace, "roundingOnly", true) == 0;
    private bool UseEdgeSofteningRounding => string.Compare(_rounding, "useEdgeSoftening", true) == 0;
    private bool UseRelativeRounding => string.Compare(_rounding, "relative", true) == 0;
    private bool UseAbsoluteRounding => string.Compare(_rounding, "absolute", true) == 0;
    #endregion

    #region Private functions

    /// <summary>
    /// Reads the current top-face, rounding and radius values, stores them in the fields and
    /// returns true if any of them, the transform or the missing mesh calls for a rebuild. It
    /// returns false when disposed.
    /// </summary>
    private bool CheckState()
    {
      if (Disposed)
        return false;

      // Rounding parameters.
      bool change = false;
      // A failed read counts as a change, just as a value that differs from the stored one does.
      if (!UI.GetValue(this, "bella.box.topFace", out string topFace, this._topFace) || topFace != this._topFace) change = true;
      if (!UI.GetValue(this, "bella.mesh.rounding", out string rounding, this._rounding) || rounding != this._rounding) change = true;
      if (!UI.GetValue(this, "bella.mesh.radius", out double radius, this._radius) || radius != this._radius) change = true;

      // Edge-softening mode is stored as absolute rounding; its radius comes from
      // ChangeQueue.GetSoftening when that reports rounding on, otherwise the read radius is kept.
      if (rounding == "useEdgeSoftening")
      {
        // No dedicated widget for rounding mode so we store it in rhino.
        rounding = "absolute";
        if (rounding != this._rounding) change = true;
        if (ChangeQueue.GetSoftening(this, out bool doRounding, out double desiredRadius))
        {
          radius = doRounding ? desiredRadius : radius;
        }
        if (radius != this._radius) change = true;
      }

      // Box transform.
      if (_xform != _prevXform) change = true;

      // Check meshes.
      if (_mesh == null) change = true;

      // Null readings fall back to the defaults "on" and "relative".
      _topFace = topFace ?? "on";
      _rounding = rounding ?? "relative";
      _radius = radius;

      // Recording the transform here means an unchanged transform reports no change on the next
      // call.
      _prevXform = _xform;
      return change;
    }

    /// <summary>
    /// Rebuilds _mesh only when CheckState reports a change. It builds a unit cube in local space,
    /// adds texture coordinates, transforms the mesh to world space and then softens its edges if
    /// the radius is positive.
    /// </summary>
    void CheckMesh()
    {
      if (Disposed)
        return;

      if (!CheckState())
        return;

      _mesh = new Mesh();

      var minSize = Size.min();

      // A negative radius is treated as 0.
      double radius = Math.Max(_radius, 0);
      // In relative mode the radius is a fraction of half the smallest side. For sizes (2,4,6) and
      // radius 0.5, Lerp(0, 1, 0.5) gives 0.5; a radius of 3 is first clamped to 1, which gives 1.
      if (UseRelativeRounding)
      {
        radius = Math.Min(radius, 1);
        radius = Lerp(0, minSize * 0.5, radius);
      }
      else
      {
        // In absolute mode the radius is a length capped at half the smallest side. For sizes
        // (2,4,6), a radius of 3 becomes 1.
        radius = Math.Min(radius, minSize * 0.5);
      }

      const double left = -0.5, right = 0.5;
      // For an open top the top ring is lowered by the radius, expressed in unit-cube units along
      // z. With radius 1 and Size.z 4, top = 0.5 − 0.25 = 0.25.
      double top = TopFaceOn || RoundingOnly ? right : right - radius / Size.z;
      _mesh.Vertices.Add(left, left, top);   // 0
      _mesh.Vertices.Add(right, left, top);  // 1
      _mesh.Vertices.Add(right, right, top); // 2
      _mesh.Vertices.Add(left, right, top);  // 3

      _mesh.Vertices.Add(left, left, left);   // 4
      _mesh.Vertices.Add(right, left, left);  // 5
      _mesh.Vertices.Add(right, right, left); // 6
      _mesh.Vertices.Add(left, right, left);  // 7

      // The inner ring is inset by the radius on each axis, converted to unit-cube units. With
      // radius 1 and Size.x 4, offsetX is 0.25, so vertex 8 sits at x = −0.25.
      if (RoundingOnly)
      {
        double offsetX = radius / Size.x;
        double offsetY = radius / Size.y;

        _mesh.Vertices.Add(left + offsetX, left + offsetY, top);   // 8
        _mesh.Vertices.Add(right - offsetX, left + offsetY, top);  // 9
        _mesh.Vertices.Add(right - offsetX, right - offsetY, top); // 10
        _mesh.Vertices.Add(left + offsetX, right - offsetY, top); // 11
      }

      // Four side faces and the bottom; vertices 0–3 form the top ring and 4–7 the bottom ring.
      _mesh.Faces.AddFace(7, 4, 0, 3);
      _mesh.Faces.AddFace(4, 5, 1, 0);
      _mesh.Faces.AddFace(5, 6, 2, 1);
      _mesh.Faces.AddFace(6, 7, 3, 2);
      _mesh.Faces.AddFace(5, 4, 7, 6);

      if (TopFaceOn)
      {
        _mesh.Faces.AddFace(0, 1, 2, 3);
      }
      else if (RoundingOnly)
      {
        // Four quads joining the outer ring to the inset ring form a rim around an open hole.
        _mesh.Faces.AddFace(0, 1, 9, 8);
        _mesh.Faces.AddFace(1, 2, 10, 9);
        _mesh.Faces.AddFace(2, 3, 11, 10);
        _mesh.Faces.AddFace(3, 0, 8, 11);
      }
      // An angle of 0 unwelds every edge, so each face has its own vertices and normals and the
      // box keeps hard edges.
      _mesh.Unweld(0, true);

      // Set automatic texture coordinates for the mesh.
      try
      {
        // The box mapping is applied before the transform, so the texture coordinates follow the
        // unit cube and not the world size. Any failure leaves the mesh without these coordinates.
        var mapping = Rhino.Render.TextureMapping.CreateBoxMapping(
          new Plane(new Point3d(left, left, left), new Vector3d(right - left, 0.0, 0.0), new Vector3d(0.0, right - left, 0.0)),
          new Interval(0.0, 1.0),
          new Interval(0.0, 1.0),
          new Interval(0.0, 1.0),
          true
        );
        _mesh.SetTextureCoordinates(mapping, Transform.Identity, false);
      }
      catch { }

      // Moves the unit cube into world space; the radius computed above is already a world length
      // for the softening step.
      _mesh.Transform(_xform);

      if (DoRounding)
      {
        try
        {
          // If softening returns null or throws, the unsoftened mesh is kept. The result is welded
          // at 5 degrees so the rounded faces share vertices.
          var mesh = _mesh.WithEdgeSoftening(radius, false, false, true, bella.math.d2r(5));
          if (mesh != null)
            _mesh = mesh;

          _mesh.Weld(bella.math.d2r(5));
        }
        catch { }
      }
      else
      {
        // No rounding: every edge is unwelded again after the transform.
        _mesh.Unweld(0, true);
      }
    }

    #endregion

    #region Overriden methods
    /// <summary>
    /// Copies the source box's parameters, transform and selection flag and rebuilds, so a copy
    /// starts with the same mesh.
    /// </summary>
    protected override void OnDuplicate (RhinoObject source)
    {
      if (Disposed)
        return;

      if (source is BellaBox sourceBellaBox)
      {
        _xform = sourceBellaBox._xform;
        _radius = sourceBellaBox._radius;
        _rounding = sourceBellaBox._rounding;
        _topFace = sourceBellaBox._topFace;
        _selected = sourceBellaBox._selected;
        CheckMesh();
      }
    }

    public override Rhino.Geometry.GeometryBase Geometry => GetMesh();

    public override bool IsMeshable (MeshType meshType) => true;

    public override int CreateMeshes(MeshType meshType, MeshingParameters parameters, bool ignoreCustomParameters)
    {
      // Always reports a single mesh, matching MeshCount and GetMeshes.
      CheckMesh();
      return 1;
    }

    public override int MeshCount(MeshType meshType, MeshingParameters parameters) => 1;

    public override Mesh[] GetMeshes(MeshType meshType) => new Mesh[] { GetMesh() };

    protected override IEnumerable<ObjRef> OnPick(PickContext context)
    {
      if (Disposed)
        return null;

      var results = base.OnPick(context);
      // Accepts a pick only when the base pick returns exactly one hit on the whole object
      // (component index −1), returning a fresh reference to this object. Hits on sub-objects
      // yield an empty list.
      return results != null && results.Count() == 1 && results.ElementAt(0).GeometryComponentIndex.Index == -1 ?
        new List<ObjRef>() { new ObjRef(Id) } :
        new List<ObjRef>();
    }

    protected override void OnSelectionChanged()
    {
      if (Disposed)
        return;
      // IsSelected(false) returns a selection state; any value above 0 counts as selected.
      _selected = IsSelected(false) > 0;
    }

    public override string ShortDescription(bool plural)
    {
      if (Disposed)
        return string.Empty;
      return plural ? "Bella Boxes" : "Bella Box";
    }

    protected override void OnTransform(Transform transform)
    {
      if (Disposed)
        return;

      // The new transform is applied after the existing one. CheckMesh then sees that _xform
      // differs from _prevXform and rebuilds.
      _xform = transform * _xform;
      CheckMesh();
    }

    /// <summary>
    /// Wraps the draw arguments so the push and pop helpers can take them by reference.
    /// </summary>
    struct bm
    {
      public DrawEventArgs e;
    }

    protected override void OnDraw(DrawEventArgs e)
    {
      bm bm;
      bm.e = e;

      if (Disposed)
        return;

      // Outside the surface pass the base drawing is used, and nothing is shaded here.
      if (!bm.e.Display.DrawingSurfaces)
      {
        // Not in drawing surface context, so we shouldn't use internal display list
        base.OnDraw(bm.e);
        return;
      }

      var mesh = GetMesh();

      // Get active display mode.
      var viewportId = bm.e.Viewport?.Id ?? Guid.Empty;
      // A per-viewport display mode override on the object's attributes replaces the viewport's
      // mode when it resolves to a known mode.
      DisplayModeDescription dMode = bm.e.Viewport?.DisplayMode;
      if (this.Attributes?.HasDisplayModeOverride(viewportId) ?? false)
      {
        var overrideMode = this.Attributes.GetDisplayModeOverride(viewportId);
        if (overrideMode != Guid.Empty)
        {
          var objDisplayMode = DisplayModeDescription.GetDisplayMode(overrideMode);
          if (objDisplayMode != null)
          {
            dMode = objDisplayMode;
          }
        }
      }

      // Draw only if shading enabled.
      if (dMode?.DisplayAttributes?.ShadingEnabled == true)
      {
        // Depth testing and writing are switched on and both faces are drawn, so the open top
        // shows its inside; PopRenderingState restores the previous state afterwards.
        PushRenderingState(ref bm);

        DisplayMaterial mainMaterial = null;
        // Material choice depends on the display mode. An assigned object material uses the
        // object's material. A custom object colour leaves no material. The other modes use the
        // draw colour unless it is pure black. Any case left without a material falls back to the
        // default material.
        if (dMode?.DisplayAttributes?.UseAssignedObjectMaterial == true)
        {
          var material = GetMaterial(true);
          if (material != null)
          {
            mainMaterial = new DisplayMaterial(material);
          }
        }
        else if (dMode?.DisplayAttributes?.UseCustomObjectColor == true)
        {
          // Fall through.
        }
        else if (dMode?.DisplayAttributes?.UseCustomObjectMaterial == true)
        {
          var color = Attributes?.DrawColor(bm.e.RhinoDoc, viewportId) ?? System.Drawing.Color.Black;
          if (color.R == 0 && color.G == 0 && color.B == 0)
          {
            // Fall through.
          }
          else
          {
            mainMaterial = new DisplayMaterial(color);
          }
        }
        else
        {
          var color = Attributes?.DrawColor(bm.e.RhinoDoc, viewportId) ?? System.Drawing.Color.Black;
          if (color.R == 0 && color.G == 0 && color.B == 0)
          {
            // Fall through.
          }
          else
          {
            mainMaterial = new DisplayMaterial(color);
          }
        }

        if (mainMaterial == null)
        {
          mainMaterial = new DisplayMaterial(Rhino.DocObjects.Material.DefaultMaterial);
        }

        bm.e.Display?.DrawMeshShaded(mesh, mainMaterial);

        PopRenderingState(ref bm);
      }
    }

    /// <summary>
    /// The pushes here are undone in reverse order by PopRenderingState, so each pop matches the
    /// push made last.
    /// </summary>
    static private void PushRenderingState(ref bm bm)
    {
      bm.e.Display?.PushDepthTesting(true);
      bm.e.Display?.PushDepthWriting(true);
      bm.e.Display?.PushCullFaceMode(CullFaceMode.DrawFrontAndBack);
    }

    static private void PopRenderingState(ref bm bm)
    {
      bm.e.Display?.PopCullFaceMode();
      bm.e.Display?.PopDepthWriting();
      bm.e.Display?.PopDepthTesting();
    }
    #endregion;

  }
}
