// Stand-in for the host's polygon mesh (Rhino.Geometry.Mesh) and its lists (Rhino.Geometry.Collections):
// vertices, quad/triangle faces, vertex normals, texture coordinates, welding and box/sphere constructors.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
  public struct MeshFace
  {
    public MeshFace(int a, int b, int c) { A = a; B = b; C = c; D = c; }
    public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
    public int A { get; set; }
    public int B { get; set; }
    public int C { get; set; }
    public int D { get; set; }
    public bool IsTriangle => C == D;
    public bool IsQuad => C != D;
    internal int[] Corners => IsQuad ? new[] { A, B, C, D } : new[] { A, B, C };
  }

  public class Mesh : GeometryBase
  {
    internal readonly List<Point3f> V = new List<Point3f>();
    internal readonly List<Vector3f> N = new List<Vector3f>();
    internal readonly List<Point2f> T = new List<Point2f>();
    internal readonly List<MeshFace> F = new List<MeshFace>();
    /// <summary>Texture coordinates computed by SetTextureCoordinates, per mapping id.</summary>
    internal readonly Dictionary<Guid, Point3d[]> CachedUvw = new Dictionary<Guid, Point3d[]>();

    public Mesh() { }

    public MeshVertexList Vertices => new MeshVertexList(this);
    public MeshFaceList Faces => new MeshFaceList(this);
    public MeshVertexNormalList Normals => new MeshVertexNormalList(this);
    public MeshTextureCoordinateList TextureCoordinates => new MeshTextureCoordinateList(this);

    /// <summary>
    /// Checks only that vertices and faces exist and that every face index is in range, while
    /// RhinoCommon's IsValid is stricter.
    /// </summary>
    public override bool IsValid => V.Count > 0 && F.Count > 0 && F.All(f => f.Corners.All(i => i >= 0 && i < V.Count));

    public static Mesh CreateFromBox(BoundingBox box, int xCount, int yCount, int zCount) =>
      CreateFromBox(new Box(Plane.WorldXY, box), xCount, yCount, zCount);

    /// <summary>A closed box, one quad per side (the counts are accepted, each side stays one quad).</summary>
    public static Mesh CreateFromBox(Box box, int xCount, int yCount, int zCount)
    {
      var c = box.GetCorners();
      var m = new Mesh();
      foreach (var p in c) m.Vertices.Add(p.X, p.Y, p.Z);
      m.Faces.AddFace(0, 3, 2, 1); // bottom
      m.Faces.AddFace(4, 5, 6, 7); // top
      m.Faces.AddFace(0, 1, 5, 4);
      m.Faces.AddFace(1, 2, 6, 5);
      m.Faces.AddFace(2, 3, 7, 6);
      m.Faces.AddFace(3, 0, 4, 7);
      m.Normals.ComputeNormals();
      return m;
    }

    /// <summary>A UV sphere with xCount segments around and yCount rings.</summary>
    public static Mesh CreateFromSphere(Sphere sphere, int xCount, int yCount)
    {
      xCount = Math.Max(3, xCount); yCount = Math.Max(2, yCount);
      var m = new Mesh();
      for (int j = 0; j <= yCount; j++)
      {
        double phi = Math.PI * j / yCount - Math.PI / 2;
        for (int i = 0; i <= xCount; i++)
        {
          double th = 2 * Math.PI * i / xCount;
          var n = new Vector3d(Math.Cos(phi) * Math.Cos(th), Math.Cos(phi) * Math.Sin(th), Math.Sin(phi));
          var p = sphere.Center + sphere.Radius * n;
          m.Vertices.Add(p.X, p.Y, p.Z);
          m.N.Add(new Vector3f((float)n.X, (float)n.Y, (float)n.Z));
          m.T.Add(new Point2f((float)i / xCount, (float)j / yCount));
        }
      }
      int row = xCount + 1;
      for (int j = 0; j < yCount; j++)
        for (int i = 0; i < xCount; i++)
        {
          int a = j * row + i, b = a + 1, c = b + row, d = a + row;
          if (j == 0) m.Faces.AddFace(a, c, d);
          else if (j == yCount - 1) m.Faces.AddFace(a, b, c);
          else m.Faces.AddFace(a, b, c, d);
        }
      return m;
    }

    /// <summary>A mesh of the brep's planar faces (one polygon fan per face).</summary>
    public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
    {
      // meshingParameters is ignored, and all faces go into a single mesh, whereas RhinoCommon
      // meshes to the parameters and returns one mesh per brep face.
      if (brep == null) return null;
      var m = new Mesh();
      foreach (var face in brep.Faces)
      {
        var pts2 = new List<Point3d>();
        foreach (var t in face.OuterLoop.Trims) pts2.Add(t.PointAtStart);
        int start = m.V.Count;
        foreach (var p in pts2) m.Vertices.Add(p.X, p.Y, p.Z);
        var n = face.NormalAt(0.5, 0.5);
        for (int i = 0; i < pts2.Count; i++) m.N.Add(new Vector3f((float)n.X, (float)n.Y, (float)n.Z));
        if (pts2.Count == 4) m.Faces.AddFace(start, start + 1, start + 2, start + 3);
        else for (int i = 1; i + 1 < pts2.Count; i++) m.Faces.AddFace(start, start + i, start + i + 1);
      }
      return new[] { m };
    }

    public override bool Transform(Transform xform)
    {
      for (int i = 0; i < V.Count; i++)
      {
        var p = xform * (Point3d)V[i];
        V[i] = new Point3f((float)p.X, (float)p.Y, (float)p.Z);
      }
      if (N.Count > 0)
      {
        // normals go through the inverse transpose
        var nx = xform.TryGetInverse(out var inv) ? inv.Transpose() : xform;
        for (int i = 0; i < N.Count; i++)
        {
          var n = nx * (Vector3d)N[i];
          n.Unitize();
          N[i] = new Vector3f((float)n.X, (float)n.Y, (float)n.Z);
        }
      }
      return true;
    }

    public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(V.Select(p => (Point3d)p));

    protected override GeometryBase DuplicateGeometry() => DuplicateMesh();

    public Mesh DuplicateMesh()
    {
      var m = new Mesh();
      m.V.AddRange(V); m.N.AddRange(N); m.T.AddRange(T); m.F.AddRange(F);
      foreach (var kv in CachedUvw) m.CachedUvw[kv.Key] = (Point3d[])kv.Value.Clone();
      return m;
    }

    internal Vector3d FaceNormal(MeshFace f)
    {
      var c = f.Corners;
      var n = Vector3d.Zero;
      for (int i = 0; i < c.Length; i++)
      {
        Point3d a = V[c[i]], b = V[c[(i + 1) % c.Length]];
        n += Vector3d.CrossProduct(new Vector3d(a), new Vector3d(b));
      }
      n.Unitize();
      return n;
    }

    /// <summary>
    /// Gives faces separate vertices where the angle between neighbouring faces is above the tolerance
    /// (0 = every face gets its own vertices).
    /// </summary>
    public void Unweld(double angleToleranceRadians, bool modifyNormals)
    {
      var nv = new List<Point3f>(); var nn = new List<Vector3f>(); var nt = new List<Point2f>(); var nf = new List<MeshFace>();
      var faceNormals = F.Select(FaceNormal).ToList();
      // corner key: (vertex, group of faces sharing that vertex within tolerance)
      var map = new Dictionary<(int, int), int>();
      var groups = new Dictionary<int, List<(int face, Vector3d n)>>();
      for (int fi = 0; fi < F.Count; fi++)
      {
        var c = F[fi].Corners;
        var idx = new int[c.Length];
        for (int k = 0; k < c.Length; k++)
        {
          int v = c[k];
          if (!groups.TryGetValue(v, out var g)) groups[v] = g = new List<(int, Vector3d)>();
          int gi = angleToleranceRadians > 0
            ? g.FindIndex(x => Angle(x.n, faceNormals[fi]) <= angleToleranceRadians)
            : -1;
          if (gi < 0) { g.Add((fi, faceNormals[fi])); gi = g.Count - 1; }
          if (!map.TryGetValue((v, gi), out int ni))
          {
            ni = nv.Count;
            nv.Add(V[v]);
            if (T.Count == V.Count) nt.Add(T[v]);
            var n = modifyNormals || N.Count != V.Count ? (Vector3f)ToF(faceNormals[fi]) : N[v];
            nn.Add(n);
            map[(v, gi)] = ni;
          }
          idx[k] = ni;
        }
        nf.Add(idx.Length == 4 ? new MeshFace(idx[0], idx[1], idx[2], idx[3]) : new MeshFace(idx[0], idx[1], idx[2]));
      }
      V.Clear(); V.AddRange(nv); N.Clear(); N.AddRange(nn); T.Clear(); T.AddRange(nt); F.Clear(); F.AddRange(nf);
      CachedUvw.Clear();
    }

    /// <summary>Merges vertices at the same location whose face normals differ by no more than the tolerance.</summary>
    public void Weld(double angleToleranceRadians)
    {
      var faceNormals = F.Select(FaceNormal).ToList();
      var vertexNormal = new Vector3d[V.Count];
      for (int fi = 0; fi < F.Count; fi++) foreach (var v in F[fi].Corners) vertexNormal[v] += faceNormals[fi];
      var remap = new int[V.Count];
      var byPos = new Dictionary<Point3f, List<int>>();
      var nv = new List<Point3f>(); var nt = new List<Point2f>(); var sum = new List<Vector3d>();
      for (int i = 0; i < V.Count; i++)
      {
        if (!byPos.TryGetValue(V[i], out var cands)) byPos[V[i]] = cands = new List<int>();
        int found = -1;
        foreach (var j in cands) if (Angle(sum[j], vertexNormal[i]) <= angleToleranceRadians + 1e-9) { found = j; break; }
        if (found >= 0)
        {
          remap[i] = found; sum[found] += vertexNormal[i];
        }
        else
        {
          remap[i] = nv.Count; cands.Add(nv.Count); nv.Add(V[i]); sum.Add(vertexNormal[i]);
          if (T.Count == V.Count) nt.Add(T[i]);
        }
      }
      for (int fi = 0; fi < F.Count; fi++)
      {
        var f = F[fi];
        F[fi] = new MeshFace(remap[f.A], remap[f.B], remap[f.C], remap[f.D]);
      }
      V.Clear(); V.AddRange(nv); T.Clear(); T.AddRange(nt);
      N.Clear();
      foreach (var s in sum) { var n = s; n.Unitize(); N.Add(ToF(n)); }
      CachedUvw.Clear();
    }

    /// <summary>
    /// A copy whose normals are averaged across edges sharper than angleThreshold, so those edges shade
    /// softly; the stand-in does not round the geometry itself (softeningRadius and the flags are kept
    /// by the caller only).
    /// </summary>
    public Mesh WithEdgeSoftening(double softeningRadius, bool chamfer, bool faceted, bool force, double angleThreshold)
    {
      if (softeningRadius <= 0 && !force) return null;
      var m = DuplicateMesh();
      var faceNormals = m.F.Select(m.FaceNormal).ToList();
      var byPos = new Dictionary<Point3f, Vector3d>();
      for (int fi = 0; fi < m.F.Count; fi++)
        foreach (var v in m.F[fi].Corners)
          byPos[m.V[v]] = (byPos.TryGetValue(m.V[v], out var s) ? s : Vector3d.Zero) + faceNormals[fi];
      m.N.Clear();
      foreach (var p in m.V) { var n = byPos.TryGetValue(p, out var s) ? s : Vector3d.ZAxis; n.Unitize(); m.N.Add(ToF(n)); }
      return m;
    }

    /// <summary>Computes texture coordinates from the mapping for each vertex (after xform) and keeps them as
    /// the mesh's texture coordinates and as the cached coordinates of that mapping.</summary>
    public bool SetTextureCoordinates(Render.TextureMapping tm, Transform xform, bool lazy)
    {
      // The lazy flag is ignored, and the coordinates are computed at once for every vertex, while
      // RhinoCommon can defer that work when lazy is true.
      if (tm == null) return false;
      if (N.Count != V.Count) Normals.ComputeNormals();
      var uvw = new Point3d[V.Count];
      T.Clear();
      for (int i = 0; i < V.Count; i++)
      {
        var p = xform * (Point3d)V[i];
        var n = xform * (Vector3d)N[i];
        tm.Evaluate(p, n, out uvw[i]);
        T.Add(new Point2f(uvw[i].X, uvw[i].Y));
      }
      CachedUvw[tm.Id] = uvw;
      return true;
    }

    /// <summary>The coordinates the last SetTextureCoordinates computed for that mapping, or null.</summary>
    public Render.CachedTextureCoordinates GetCachedTextureCoordinates(Guid textureMappingId) =>
      CachedUvw.TryGetValue(textureMappingId, out var uvw) ? new Render.CachedTextureCoordinates(textureMappingId, uvw) : null;

    static double Angle(Vector3d a, Vector3d b)
    {
      double l = a.Length * b.Length;
      if (l <= 0) return 0;
      return Math.Acos(Math.Max(-1, Math.Min(1, (a * b) / l)));
    }
    static Vector3f ToF(Vector3d v) => new Vector3f((float)v.X, (float)v.Y, (float)v.Z);
  }
}

namespace Rhino.Geometry.Collections
{
  public class MeshVertexList : IEnumerable<Point3f>
  {
    readonly Mesh _m;
    internal MeshVertexList(Mesh m) { _m = m; }
    public int Count => _m.V.Count;
    public Point3f this[int index] { get => _m.V[index]; set => _m.V[index] = value; }
    public int Add(double x, double y, double z) => Add((float)x, (float)y, (float)z);
    public int Add(float x, float y, float z) { _m.V.Add(new Point3f(x, y, z)); return _m.V.Count - 1; }
    public int Add(Point3d p) => Add(p.X, p.Y, p.Z);
    /// <summary>x, y, z of each vertex in turn.</summary>
    public float[] ToFloatArray() => _m.V.SelectMany(p => new[] { p.X, p.Y, p.Z }).ToArray();
    public Point3d[] ToPoint3dArray() => _m.V.Select(p => (Point3d)p).ToArray();
    public IEnumerator<Point3f> GetEnumerator() => _m.V.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public class MeshFaceList : IEnumerable<MeshFace>
  {
    readonly Mesh _m;
    internal MeshFaceList(Mesh m) { _m = m; }
    public int Count => _m.F.Count;
    public int QuadCount => _m.F.Count(f => f.IsQuad);
    public int TriangleCount => _m.F.Count(f => f.IsTriangle);
    public MeshFace this[int index] => _m.F[index];
    public int AddFace(int a, int b, int c) { _m.F.Add(new MeshFace(a, b, c)); return _m.F.Count - 1; }
    public int AddFace(int a, int b, int c, int d) { _m.F.Add(new MeshFace(a, b, c, d)); return _m.F.Count - 1; }
    public int AddFace(MeshFace face) { _m.F.Add(face); return _m.F.Count - 1; }

    /// <summary>
    /// Vertex indices of every face: with asTriangles each quad becomes two triangles (3 indices each),
    /// otherwise each face gives 4 indices (a triangle repeats its last index).
    /// </summary>
    public int[] ToIntArray(bool asTriangles)
    {
      var r = new List<int>();
      foreach (var f in _m.F)
      {
        if (asTriangles)
        {
          r.Add(f.A); r.Add(f.B); r.Add(f.C);
          if (f.IsQuad) { r.Add(f.A); r.Add(f.C); r.Add(f.D); }
        }
        else { r.Add(f.A); r.Add(f.B); r.Add(f.C); r.Add(f.D); }
      }
      return r.ToArray();
    }
    public IEnumerator<MeshFace> GetEnumerator() => _m.F.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public class MeshVertexNormalList : IEnumerable<Vector3f>
  {
    readonly Mesh _m;
    internal MeshVertexNormalList(Mesh m) { _m = m; }
    public int Count => _m.N.Count;
    public Vector3f this[int index] => _m.N[index];
    public int Add(double x, double y, double z) { _m.N.Add(new Vector3f((float)x, (float)y, (float)z)); return _m.N.Count - 1; }
    /// <summary>Each vertex normal = the unit sum of the normals of the faces that use it.</summary>
    public bool ComputeNormals()
    {
      var sum = new Vector3d[_m.V.Count];
      foreach (var f in _m.F) { var n = _m.FaceNormal(f); foreach (var v in f.Corners) sum[v] += n; }
      _m.N.Clear();
      foreach (var s in sum) { var n = s; n.Unitize(); _m.N.Add(new Vector3f((float)n.X, (float)n.Y, (float)n.Z)); }
      return true;
    }
    public float[] ToFloatArray() => _m.N.SelectMany(n => new[] { n.X, n.Y, n.Z }).ToArray();
    public IEnumerator<Vector3f> GetEnumerator() => _m.N.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public class MeshTextureCoordinateList : IEnumerable<Point2f>
  {
    readonly Mesh _m;
    internal MeshTextureCoordinateList(Mesh m) { _m = m; }
    public int Count => _m.T.Count;
    public Point2f this[int index] => _m.T[index];
    public int Add(double u, double v) { _m.T.Add(new Point2f(u, v)); return _m.T.Count - 1; }
    /// <summary>u, v of each vertex in turn.</summary>
    public float[] ToFloatArray() => _m.T.SelectMany(t => new[] { t.X, t.Y }).ToArray();
    public IEnumerator<Point2f> GetEnumerator() => _m.T.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }
}
