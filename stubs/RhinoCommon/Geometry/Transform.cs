// Stand-in for the host's 4x4 transformation (Rhino.Geometry.Transform): row-major matrix with real arithmetic.
using System;

namespace Rhino.Geometry
{
  public struct Transform : IEquatable<Transform>
  {
    public double M00 { get; set; } public double M01 { get; set; } public double M02 { get; set; } public double M03 { get; set; }
    public double M10 { get; set; } public double M11 { get; set; } public double M12 { get; set; } public double M13 { get; set; }
    public double M20 { get; set; } public double M21 { get; set; } public double M22 { get; set; } public double M23 { get; set; }
    public double M30 { get; set; } public double M31 { get; set; } public double M32 { get; set; } public double M33 { get; set; }

    /// <summary>Diagonal matrix: M00 = M11 = M22 = diagonal, M33 = 1.</summary>
    public Transform(double diagonal) : this()
    {
      M00 = M11 = M22 = diagonal;
      M33 = 1;
    }

    public static Transform Identity => new Transform(1.0);
    public static Transform ZeroTransformation => new Transform();

    public double this[int row, int column]
    {
      get
      {
        // Row and column are folded into row * 4 + column before the switch, so (0, 5) reads M11
        // and (1, -1) reads M03 instead of throwing. Only a folded value outside 0..15 throws
        // here, and the setter works the same way. RhinoCommon checks row and column each against
        // 0..3 and throws IndexOutOfRangeException.
        switch (row * 4 + column)
        {
          case 0: return M00; case 1: return M01; case 2: return M02; case 3: return M03;
          case 4: return M10; case 5: return M11; case 6: return M12; case 7: return M13;
          case 8: return M20; case 9: return M21; case 10: return M22; case 11: return M23;
          case 12: return M30; case 13: return M31; case 14: return M32; case 15: return M33;
        }
        throw new IndexOutOfRangeException();
      }
      set
      {
        switch (row * 4 + column)
        {
          case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break;
          case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break;
          case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break;
          case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; case 15: M33 = value; break;
          default: throw new IndexOutOfRangeException();
        }
      }
    }

    public bool IsIdentity => this == Identity;

    public static Transform Translation(Vector3d motion)
    {
      var t = Identity;
      t.M03 = motion.X; t.M13 = motion.Y; t.M23 = motion.Z;
      return t;
    }
    public static Transform Translation(double dx, double dy, double dz) => Translation(new Vector3d(dx, dy, dz));

    public static Transform Scale(Point3d anchor, double scaleFactor) =>
      Translation(new Vector3d(anchor)) * new Transform(scaleFactor) * Translation(-new Vector3d(anchor));

    /// <summary>Rotation by angleRadians about rotationAxis through rotationCenter (right-hand rule).</summary>
    public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
    {
      var a = rotationAxis;
      if (!a.Unitize()) return Identity;
      double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), t = 1 - c;
      var r = Identity;
      r.M00 = t * a.X * a.X + c; r.M01 = t * a.X * a.Y - s * a.Z; r.M02 = t * a.X * a.Z + s * a.Y;
      r.M10 = t * a.X * a.Y + s * a.Z; r.M11 = t * a.Y * a.Y + c; r.M12 = t * a.Y * a.Z - s * a.X;
      r.M20 = t * a.X * a.Z - s * a.Y; r.M21 = t * a.Y * a.Z + s * a.X; r.M22 = t * a.Z * a.Z + c;
      var center = new Vector3d(rotationCenter);
      return Translation(center) * r * Translation(-center);
    }

    public static Transform operator *(Transform a, Transform b)
    {
      var r = new Transform();
      for (int i = 0; i < 4; i++)
        for (int j = 0; j < 4; j++)
        {
          double v = 0;
          for (int k = 0; k < 4; k++) v += a[i, k] * b[k, j];
          r[i, j] = v;
        }
      return r;
    }

    /// <summary>Gauss-Jordan inverse with partial pivoting; false when singular.</summary>
    public bool TryGetInverse(out Transform inverse)
    {
      var m = new double[4, 8];
      for (int i = 0; i < 4; i++)
      {
        for (int j = 0; j < 4; j++) m[i, j] = this[i, j];
        m[i, 4 + i] = 1;
      }
      for (int col = 0; col < 4; col++)
      {
        int piv = col;
        for (int r = col + 1; r < 4; r++) if (Math.Abs(m[r, col]) > Math.Abs(m[piv, col])) piv = r;
        if (Math.Abs(m[piv, col]) < 1e-300) { inverse = ZeroTransformation; return false; }
        if (piv != col) for (int j = 0; j < 8; j++) { var tmp = m[col, j]; m[col, j] = m[piv, j]; m[piv, j] = tmp; }
        double d = m[col, col];
        for (int j = 0; j < 8; j++) m[col, j] /= d;
        for (int r = 0; r < 4; r++)
        {
          if (r == col) continue;
          double f = m[r, col];
          if (f != 0) for (int j = 0; j < 8; j++) m[r, j] -= f * m[col, j];
        }
      }
      inverse = new Transform();
      for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) inverse[i, j] = m[i, 4 + j];
      return true;
    }

    public Transform Transpose()
    {
      var r = new Transform();
      for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) r[i, j] = this[j, i];
      return r;
    }

    public static bool operator ==(Transform a, Transform b)
    {
      for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) if (a[i, j] != b[i, j]) return false;
      return true;
    }
    public static bool operator !=(Transform a, Transform b) => !(a == b);
    public bool Equals(Transform other) => this == other;
    public override bool Equals(object obj) => obj is Transform t && this == t;
    public override int GetHashCode()
    {
      int h = 17;
      for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) h = h * 31 + this[i, j].GetHashCode();
      return h;
    }
    public override string ToString() =>
      $"R0=({M00},{M01},{M02},{M03}), R1=({M10},{M11},{M12},{M13}), R2=({M20},{M21},{M22},{M23}), R3=({M30},{M31},{M32},{M33})";
  }
}
