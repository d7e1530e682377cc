// Stand-in for the host's geometry base classes (Rhino.Geometry): GeometryBase with user strings, PointCloud,
// Curve (a polyline), Surface (a plane patch), ClippingPlaneSurface (a plane patch that clips some viewports), AreaMassProperties, ComponentIndex, MeshingParameters, MeshType.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Rhino.Geometry
{
  public abstract class GeometryBase : Runtime.CommonObject
  {
    readonly Dictionary<string, string> _userStrings = new Dictionary<string, string>();

    public virtual bool HasBrepForm => false;
    public abstract bool Transform(Transform xform);
    public abstract BoundingBox GetBoundingBox(bool accurate);
    public virtual BoundingBox GetBoundingBox(Transform xform)
    {
      // The untransformed box is itself transformed, so a rotated object can get a looser box than
      // the tight one RhinoCommon computes for the transformed geometry.
      var bb = GetBoundingBox(true);
      bb.Transform(xform);
      return bb;
    }
    public bool Translate(Vector3d motion) => Transform(Geometry.Transform.Translation(motion));

    public bool SetUserString(string key, string value)
    {
      if (value == null) _userStrings.Remove(key);
      else _userStrings[key] = value;
      return true;
    }
    public string GetUserString(string key) => _userStrings.TryGetValue(key, out var v) ? v : null;
    public NameValueCollection GetUserStrings()
    {
      var c = new NameValueCollection();
      foreach (var kv in _userStrings) c.Add(kv.Key, kv.Value);
      return c;
    }
    public int UserStringCount => _userStrings.Count;

    /// <summary>A deep copy (the subclass copies its own data, user strings and dictionary come along).</summary>
    public GeometryBase Duplicate()
    {
      var g = DuplicateGeometry();
      foreach (var kv in _userStrings) g._userStrings[kv.Key] = kv.Value;
      g.CopyUserDictionaryFrom(this);
      return g;
    }
    protected abstract GeometryBase DuplicateGeometry();
  }

  public class PointCloud : GeometryBase
  {
    readonly List<Point3d> _points = new List<Point3d>();
    public PointCloud() { }
    public PointCloud(IEnumerable<Point3d> points) { _points.AddRange(points); }
    public int Count => _points.Count;
    public void Add(Point3d point) => _points.Add(point);
    public Point3d this[int index] => _points[index];
    public Point3d[] GetPoints() => _points.ToArray();
    public override bool Transform(Transform xform)
    {
      for (int i = 0; i < _points.Count; i++) _points[i] = xform * _points[i];
      return true;
    }
    public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(_points);
    protected override GeometryBase DuplicateGeometry() => new PointCloud(_points);
  }

  /// <summary>A curve through its control points (straight spans); enough for edges and closed outlines.</summary>
  public class Curve : GeometryBase
  {
    protected readonly List<Point3d> Points = new List<Point3d>();
    public Curve(IEnumerable<Point3d> points) { Points.AddRange(points); }
    public int SpanCount => Math.Max(0, Points.Count - 1);
    public Point3d PointAtStart => Points.Count > 0 ? Points[0] : Point3d.Unset;
    public Point3d PointAtEnd => Points.Count > 0 ? Points[Points.Count - 1] : Point3d.Unset;
    public bool IsClosed => Points.Count > 2 && Points[0] == Points[Points.Count - 1];
    internal IReadOnlyList<Point3d> ControlPoints => Points;
    public override bool Transform(Transform xform)
    {
      for (int i = 0; i < Points.Count; i++) Points[i] = xform * Points[i];
      return true;
    }
    public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Points);
    protected override GeometryBase DuplicateGeometry() => new Curve(Points);
  }

  public class LineCurve : Curve
  {
    public LineCurve(Point3d from, Point3d to) : base(new[] { from, to }) { }
  }

  public class PolylineCurve : Curve
  {
    public PolylineCurve(IEnumerable<Point3d> points) : base(points) { }
  }

  /// <summary>A planar surface patch: its plane and its u/v extents.</summary>
  public class Surface : GeometryBase
  {
    public Surface(Plane plane, Interval u, Interval v) { SurfacePlane = plane; Domain0 = u; Domain1 = v; }
    internal Plane SurfacePlane;
    internal Interval Domain0, Domain1;
    /// <summary>
    /// Always true here, because every surface in this stub is a plane patch, while RhinoCommon
    /// tests the actual surface.
    /// </summary>
    public bool IsPlanar() => true;
    public bool TryGetPlane(out Plane plane) { plane = SurfacePlane; return true; }
    public Vector3d NormalAt(double u, double v) => SurfacePlane.ZAxis;
    public Point3d PointAt(double u, double v) => SurfacePlane.PointAt(u, v);
    public override bool Transform(Transform xform)
    {
      var o = xform * SurfacePlane.Origin;
      var x = xform * SurfacePlane.XAxis;
      var y = xform * SurfacePlane.YAxis;
      // keep the extents: scale the axes' lengths into the domains
      double lx = x.Length, ly = y.Length;
      SurfacePlane = new Plane(o, x, y);
      Domain0 = new Interval(Domain0.T0 * lx, Domain0.T1 * lx);
      Domain1 = new Interval(Domain1.T0 * ly, Domain1.T1 * ly);
      return true;
    }
    public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(new[]
    {
      PointAt(Domain0.T0, Domain1.T0), PointAt(Domain0.T1, Domain1.T0), PointAt(Domain0.T1, Domain1.T1), PointAt(Domain0.T0, Domain1.T1)
    });
    protected override GeometryBase DuplicateGeometry() => new Surface(SurfacePlane, Domain0, Domain1);
  }

  /// <summary>The geometry of a clipping plane: its plane (moved by Transform) and the viewports it clips.</summary>
  public class ClippingPlaneSurface : Surface
  {
    readonly List<Guid> _viewportIds;
    public ClippingPlaneSurface(Plane plane, double du, double dv, IEnumerable<Guid> viewportIds)
      : base(plane, new Interval(-du, du), new Interval(-dv, dv)) { _viewportIds = new List<Guid>(viewportIds ?? new Guid[0]); }
    public Plane Plane => SurfacePlane;
    public Guid[] ViewportIds() => _viewportIds.ToArray();
    protected override GeometryBase DuplicateGeometry() => new ClippingPlaneSurface(SurfacePlane, Domain0.T1, Domain1.T1, _viewportIds);
  }

  public class AreaMassProperties
  {
    public double Area { get; private set; }
    public Point3d Centroid { get; private set; }

    /// <summary>Area enclosed by a closed planar curve (Newell's method over its points); null if open.</summary>
    public static AreaMassProperties Compute(Curve closedPlanarCurve)
    {
      if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed) return null;
      var p = closedPlanarCurve.ControlPoints;
      var n = Vector3d.Zero; var c = Vector3d.Zero;
      for (int i = 0; i < p.Count - 1; i++)
      {
        n += Vector3d.CrossProduct(new Vector3d(p[i]), new Vector3d(p[i + 1]));
        c += new Vector3d(p[i]);
      }
      // The centroid is the mean of the outline's distinct points, not the area centroid that
      // RhinoCommon returns. The two agree only for some shapes, such as a rectangle, whose four
      // corners average to its centre.
      return new AreaMassProperties { Area = 0.5 * n.Length, Centroid = new Point3d(c / (p.Count - 1)) };
    }
  }

  public struct ComponentIndex
  {
    public ComponentIndex(ComponentIndexType type, int index) { ComponentIndexType = type; Index = index; }
    public ComponentIndexType ComponentIndexType { get; }
    public int Index { get; }
    public static ComponentIndex Unset => new ComponentIndex(ComponentIndexType.InvalidType, -1);
  }

  /// <summary>
  /// Only four members are defined in this stub, while RhinoCommon's enum has many more component
  /// types.
  /// </summary>
  public enum ComponentIndexType { InvalidType = 0, MeshVertex = 11, MeshFace = 14, BrepFace = 3 }

  public class MeshingParameters
  {
    public static MeshingParameters Default => new MeshingParameters();
    public int GridMinCount { get; set; } = 16;
  }

  public enum MeshType { Default = 0, Render = 1, Analysis = 2, Preview = 3, Any = 4 }
}
