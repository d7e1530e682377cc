// Stand-in for the host's boundary representation (Rhino.Geometry.Brep and Rhino.Geometry.Collections lists):
// polyhedral breps with planar faces, built from a Box; vertices, edges, faces, loops and trims are counted
// and linked as a closed solid needs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
  public class Brep : GeometryBase
  {
    readonly List<Point3d> _pts = new List<Point3d>();
    readonly List<int[]> _faceLoops = new List<int[]>();
    internal List<BrepFace> FaceItems = new List<BrepFace>();
    internal List<BrepEdge> EdgeItems = new List<BrepEdge>();
    internal List<BrepTrim> TrimItems = new List<BrepTrim>();
    internal List<BrepLoop> LoopItems = new List<BrepLoop>();

    public Brep() { }
    internal IReadOnlyList<Point3d> CornerPoints => _pts;
    internal IReadOnlyList<int[]> FaceLoopIndices => _faceLoops;

    /// <summary>A brep from corner points and one outer vertex loop per planar face (counter-clockwise from outside).</summary>
    internal Brep(IEnumerable<Point3d> points, IEnumerable<int[]> faceLoops)
    {
      _pts.AddRange(points);
      _faceLoops.AddRange(faceLoops);
      Build();
    }

    public static Brep FromBox(Box box) => new Brep(box.GetCorners(), new[]
    {
      new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 },
      new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 },
    });
    public static Brep CreateFromBox(BoundingBox box) => FromBox(new Box(Plane.WorldXY, box));

    /// <summary>
    /// Only geometry that already is a Brep comes back, and any other type gives null, whereas
    /// RhinoCommon also converts surfaces, extrusions and other brep-convertible geometry.
    /// </summary>
    public static Brep TryConvertBrep(GeometryBase geometry) => geometry as Brep;

    void Build()
    {
      FaceItems = new List<BrepFace>(); EdgeItems = new List<BrepEdge>(); TrimItems = new List<BrepTrim>(); LoopItems = new List<BrepLoop>();
      var edgeIndex = new Dictionary<(int, int), int>();
      foreach (var loop in _faceLoops)
      {
        var trims = new List<BrepTrim>();
        for (int k = 0; k < loop.Length; k++)
        {
          int a = loop[k], b = loop[(k + 1) % loop.Length];
          var key = a < b ? (a, b) : (b, a);
          if (!edgeIndex.TryGetValue(key, out int ei))
          {
            ei = EdgeItems.Count;
            edgeIndex[key] = ei;
            EdgeItems.Add(new BrepEdge(_pts[key.Item1], _pts[key.Item2]));
          }
          var edge = EdgeItems[ei];
          edge.TrimCount++;
          var trim = new BrepTrim(edge, a > b);
          trims.Add(trim);
          TrimItems.Add(trim);
        }
        var bl = new BrepLoop(trims);
        LoopItems.Add(bl);
        Point3d o = _pts[loop[0]];
        var x = _pts[loop[1]] - o;
        var y = _pts[loop[loop.Length - 1]] - o;
        FaceItems.Add(new BrepFace(new Plane(o, x, y), new Interval(0, x.Length), new Interval(0, y.Length), bl));
      }
    }

    public bool IsSolid => EdgeItems.Count > 0 && EdgeItems.All(e => e.TrimCount == 2);
    public bool IsManifold => EdgeItems.All(e => e.TrimCount <= 2);
    /// <summary>
    /// Any brep with at least one face passes here, while RhinoCommon's IsValid checks the whole
    /// topology and geometry.
    /// </summary>
    public override bool IsValid => FaceItems.Count > 0;
    public override bool HasBrepForm => true;

    public BrepFaceList Faces => new BrepFaceList(FaceItems);
    public BrepEdgeList Edges => new BrepEdgeList(EdgeItems);
    public BrepTrimList Trims => new BrepTrimList(TrimItems);
    public BrepLoopList Loops => new BrepLoopList(LoopItems);
    /// <summary>
    /// This list and the three below give only a count, with no indexer or items, unlike
    /// RhinoCommon's lists.
    /// </summary>
    public BrepVertexList Vertices => new BrepVertexList(_pts.Count);
    public BrepSurfaceList Surfaces => new BrepSurfaceList(FaceItems.Count);
    /// <summary>One parameter-space curve per trim.</summary>
    public BrepCurveList Curves2D => new BrepCurveList(TrimItems.Count);
    /// <summary>One 3-D curve per edge.</summary>
    public BrepCurveList Curves3D => new BrepCurveList(EdgeItems.Count);

    public override bool Transform(Transform xform)
    {
      for (int i = 0; i < _pts.Count; i++) _pts[i] = xform * _pts[i];
      Build();
      return true;
    }
    public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(_pts);
    protected override GeometryBase DuplicateGeometry() => new Brep(_pts, _faceLoops.Select(l => (int[])l.Clone()));
  }

  public class BrepEdge : Curve
  {
    internal BrepEdge(Point3d from, Point3d to) : base(new[] { from, to }) { }
    internal int TrimCount;
  }

  public class BrepTrim : Curve
  {
    internal BrepTrim(BrepEdge edge, bool reversed) : base(reversed ? new[] { edge.PointAtEnd, edge.PointAtStart } : new[] { edge.PointAtStart, edge.PointAtEnd })
    {
      Edge = edge; Reversed = reversed;
    }
    public BrepEdge Edge { get; }
    internal readonly bool Reversed;
    public bool IsReversed() => Reversed;
  }

  public class BrepLoop
  {
    internal BrepLoop(List<BrepTrim> trims) { TrimItems = trims; }
    internal readonly List<BrepTrim> TrimItems;
    public BrepTrimList Trims => new BrepTrimList(TrimItems);
  }

  public class BrepFace : Surface
  {
    readonly List<BrepLoop> _loops;
    /// <summary>
    /// A face in this stub has exactly one loop, its outer one, while RhinoCommon faces can also
    /// have inner loops for holes.
    /// </summary>
    internal BrepFace(Plane plane, Interval u, Interval v, BrepLoop outer) : base(plane, u, v)
    {
      _loops = new List<BrepLoop> { outer };
    }
    public BrepLoopList Loops => new BrepLoopList(_loops);
    public BrepLoop OuterLoop => _loops[0];
  }
}

namespace Rhino.Geometry.Collections
{
  public class BrepFaceList : IEnumerable<BrepFace>
  {
    readonly List<BrepFace> _items;
    internal BrepFaceList(List<BrepFace> items) { _items = items; }
    public int Count => _items.Count;
    public BrepFace this[int index] => _items[index];
    public IEnumerator<BrepFace> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public class BrepEdgeList : IEnumerable<BrepEdge>
  {
    readonly List<BrepEdge> _items;
    internal BrepEdgeList(List<BrepEdge> items) { _items = items; }
    public int Count => _items.Count;
    public BrepEdge this[int index] => _items[index];
    public IEnumerator<BrepEdge> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public class BrepTrimList : IEnumerable<BrepTrim>
  {
    readonly List<BrepTrim> _items;
    internal BrepTrimList(List<BrepTrim> items) { _items = items; }
    public int Count => _items.Count;
    public BrepTrim this[int index] => _items[index];
    public IEnumerator<BrepTrim> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public class BrepLoopList : IEnumerable<BrepLoop>
  {
    readonly List<BrepLoop> _items;
    internal BrepLoopList(List<BrepLoop> items) { _items = items; }
    public int Count => _items.Count;
    public BrepLoop this[int index] => _items[index];
    public IEnumerator<BrepLoop> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public class BrepVertexList
  {
    internal BrepVertexList(int count) { Count = count; }
    public int Count { get; }
  }

  public class BrepSurfaceList
  {
    internal BrepSurfaceList(int count) { Count = count; }
    public int Count { get; }
  }

  public class BrepCurveList
  {
    internal BrepCurveList(int count) { Count = count; }
    public int Count { get; }
  }
}
