// Stand-in for the host's view records (Rhino.DocObjects.ViewInfo, ViewportInfo): a copy of a viewport's
// camera and screen port with the camera math the plug-in asks for. A ViewportInfo made from a
// RhinoViewport shares that viewport's user dictionary, so data stored through it stays with the viewport.
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using Rhino.Collections;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
  public class ViewInfo
  {
    public ViewInfo(RhinoViewport viewport)
    {
      Viewport = new ViewportInfo(viewport);
      Name = viewport?.Name ?? string.Empty;
    }
    internal ViewInfo(string name, ViewportInfo viewport) { Name = name; Viewport = viewport; }

    public string Name { get; set; }
    public ViewportInfo Viewport { get; }
    public string WallpaperFilename { get; set; } = string.Empty;
  }

  public class ViewportInfo : Runtime.CommonObject
  {
    static readonly ConditionalWeakTable<RhinoViewport, ArchivableDictionary> _viewportData =
      new ConditionalWeakTable<RhinoViewport, ArchivableDictionary>();

    public ViewportInfo() { }

    public ViewportInfo(RhinoViewport rhinoViewport)
    {
      if (rhinoViewport == null) return;
      Id = rhinoViewport.Id;
      IsPerspectiveProjection = rhinoViewport.IsPerspectiveProjection;
      IsTwoPointPerspectiveProjection = rhinoViewport.IsTwoPointPerspectiveProjection;
      CameraLocation = rhinoViewport.CameraLocation;
      TargetPoint = rhinoViewport.CameraTarget;
      CameraUp = rhinoViewport.CameraUp;
      Camera35mmLensLength = rhinoViewport.Camera35mmLensLength;
      ScreenPort = new Rectangle(0, 0, rhinoViewport.Size.Width, rhinoViewport.Size.Height);
      ShareUserDictionary(_viewportData.GetValue(rhinoViewport, _ => new ArchivableDictionary()));
    }

    /// <summary>A copy (user dictionary copied, not shared).</summary>
    public ViewportInfo(ViewportInfo other)
    {
      Id = other.Id;
      IsPerspectiveProjection = other.IsPerspectiveProjection;
      IsTwoPointPerspectiveProjection = other.IsTwoPointPerspectiveProjection;
      CameraLocation = other.CameraLocation;
      TargetPoint = other.TargetPoint;
      CameraUp = other.CameraUp;
      Camera35mmLensLength = other.Camera35mmLensLength;
      ScreenPort = other.ScreenPort;
      ShareUserDictionary(other.UserDictionary.Clone());
    }

    public Guid Id { get; set; }
    public bool IsPerspectiveProjection { get; set; } = true;
    public bool IsTwoPointPerspectiveProjection { get; set; }
    public bool IsParallelProjection => !IsPerspectiveProjection && !IsTwoPointPerspectiveProjection;
    public Point3d CameraLocation { get; set; } = new Point3d(0, -10, 0);
    public Point3d TargetPoint { get; set; } = Point3d.Origin;
    public Vector3d CameraDirection { get { var d = TargetPoint - CameraLocation; d.Unitize(); return d; } }
    public Vector3d CameraUp { get; set; } = Vector3d.ZAxis;
    public double Camera35mmLensLength { get; set; } = 50.0;
    public Rectangle ScreenPort { get; set; } = new Rectangle(0, 0, 800, 600);
    public SizeF ViewScale => new SizeF(1f, 1f);
    public double ScreenPortAspect => ScreenPort.Height == 0 ? 0 : (double)ScreenPort.Width / ScreenPort.Height;
    /// <summary>Far clipping depth: the distance to the target times 10 (the stand-in has no scene extents).</summary>
    public double FrustumFarDepth => Math.Max(1.0, (TargetPoint - CameraLocation).Length * 10.0);
    public double FrustumNearDepth => FrustumFarDepth / 10000.0;

    public Rectangle GetScreenPort(out int portNear, out int portFar)
    {
      portNear = 0; portFar = 1;
      return ScreenPort;
    }

    public bool GetScreenPortLocation(out int left, out int top, out int right, out int bottom)
    {
      left = ScreenPort.Left; top = ScreenPort.Top; right = ScreenPort.Right; bottom = ScreenPort.Bottom;
      return true;
    }

    /// <summary>
    /// Half angles of the view cone; the lens length is for a 36x24 mm frame, whose 24 mm side lies
    /// along the shorter side of the screen port.
    /// </summary>
    public bool GetCameraAngles(out double halfDiagonalAngle, out double halfVerticalAngle, out double halfHorizontalAngle)
    {
      double aspect = ScreenPortAspect > 0 ? ScreenPortAspect : 1.0;
      double d = 12.0 / Math.Max(1e-6, Camera35mmLensLength);
      double tanV = aspect >= 1 ? d : d / aspect;
      double tanH = aspect >= 1 ? d * aspect : d;
      halfVerticalAngle = Math.Atan(tanV);
      halfHorizontalAngle = Math.Atan(tanH);
      halfDiagonalAngle = Math.Atan(Math.Sqrt(tanH * tanH + tanV * tanV));
      return true;
    }

    /// <summary>Nearest and farthest depth of the box corners along the camera direction; false when all lie behind.</summary>
    public bool GetBoundingBoxDepth(BoundingBox bbox, out double nearDistance, out double farDistance)
    {
      nearDistance = double.MaxValue; farDistance = double.MinValue;
      if (!bbox.IsValid) return false;
      var dir = CameraDirection;
      foreach (var c in bbox.GetCorners())
      {
        double depth = (c - CameraLocation) * dir;
        nearDistance = Math.Min(nearDistance, depth);
        farDistance = Math.Max(farDistance, depth);
      }
      if (farDistance <= 0) return false;
      if (nearDistance < 0) nearDistance = 0;
      return true;
    }

    /// <summary>
    /// World ↔ camera ↔ screen. Screen maps the view frustum's cross-section at the target distance
    /// (the parallel-projection window) to the screen port, y down.
    /// </summary>
    public Transform GetXform(CoordinateSystem sourceSystem, CoordinateSystem destinationSystem)
    {
      var toWorld = new[] { Transform.Identity, CameraToWorld(), CameraToWorld() * ClipToCamera(), CameraToWorld() * ClipToCamera() * ScreenToClip() };
      var from = toWorld[(int)sourceSystem];
      toWorld[(int)destinationSystem].TryGetInverse(out var inv);
      return inv * from;
    }

    Transform CameraToWorld()
    {
      var z = -CameraDirection;
      var x = Vector3d.CrossProduct(CameraUp, z); x.Unitize();
      var y = Vector3d.CrossProduct(z, x);
      var t = Transform.Identity;
      t.M00 = x.X; t.M01 = y.X; t.M02 = z.X; t.M03 = CameraLocation.X;
      t.M10 = x.Y; t.M11 = y.Y; t.M12 = z.Y; t.M13 = CameraLocation.Y;
      t.M20 = x.Z; t.M21 = y.Z; t.M22 = z.Z; t.M23 = CameraLocation.Z;
      return t;
    }

    Transform ClipToCamera()
    {
      GetCameraAngles(out _, out double v, out double h);
      double dist = Math.Max(1e-9, (TargetPoint - CameraLocation).Length);
      var t = Transform.Identity;
      t.M00 = dist * Math.Tan(h); t.M11 = dist * Math.Tan(v); t.M23 = -dist;
      return t;
    }

    Transform ScreenToClip()
    {
      double w = Math.Max(1, ScreenPort.Width), h = Math.Max(1, ScreenPort.Height);
      var t = Transform.Identity;
      t.M00 = 2.0 / w; t.M03 = -1.0 - 2.0 * ScreenPort.Left / w;
      t.M11 = -2.0 / h; t.M13 = 1.0 + 2.0 * ScreenPort.Top / h;
      return t;
    }
  }
}
