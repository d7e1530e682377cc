// Stand-in for the host's light geometry (Rhino.Geometry.Light, LightStyle): position, direction, size,
// colour and intensity that a light object in the document carries.
using System;
using System.Drawing;

namespace Rhino.Geometry
{
  public enum LightStyle
  {
    None = 0,
    CameraDirectional = 4, CameraPoint = 5, CameraSpot = 6,
    WorldDirectional = 7, WorldPoint = 8, WorldSpot = 9,
    Ambient = 10, WorldLinear = 11, WorldRectangular = 12,
  }

  public class Light : GeometryBase
  {
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public bool IsEnabled { get; set; } = true;
    public LightStyle LightStyle { get; set; } = LightStyle.WorldPoint;
    public Point3d Location { get; set; }
    public Vector3d Direction { get; set; } = -Vector3d.ZAxis;
    /// <summary>Set explicitly, or else a unit vector perpendicular to Direction.</summary>
    public Vector3d PerpendicularDirection
    {
      get
      {
        if (_perp.HasValue) return _perp.Value;
        var d = Direction;
        var helper = Math.Abs(d.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.XAxis;
        var p = Vector3d.CrossProduct(helper, d);
        p.Unitize();
        return p;
      }
      set => _perp = value;
    }
    Vector3d? _perp;
    /// <summary>Rectangular lights: the side vectors.</summary>
    public Vector3d Width { get; set; }
    public Vector3d Length { get; set; }
    public double Intensity { get; set; } = 1.0;
    public double SpotAngleRadians { get; set; } = Math.PI / 4;
    public double HotSpot { get; set; } = 0.5;
    public Color Diffuse { get; set; } = Color.White;
    public Vector3d AttenuationVector { get; set; } = new Vector3d(1, 0, 0);

    public bool IsPointLight => LightStyle == LightStyle.WorldPoint || LightStyle == LightStyle.CameraPoint;
    public bool IsSpotLight => LightStyle == LightStyle.WorldSpot || LightStyle == LightStyle.CameraSpot;
    public bool IsDirectionalLight => LightStyle == LightStyle.WorldDirectional || LightStyle == LightStyle.CameraDirectional;
    public bool IsRectangularLight => LightStyle == LightStyle.WorldRectangular;
    public bool IsLinearLight => LightStyle == LightStyle.WorldLinear;

    public override bool Transform(Transform xform)
    {
      Location = xform * Location;
      Direction = xform * Direction;
      Width = xform * Width;
      Length = xform * Length;
      if (_perp.HasValue) _perp = xform * _perp.Value;
      return true;
    }
    public override BoundingBox GetBoundingBox(bool accurate)
    {
      var bb = new BoundingBox(Location, Location);
      if (IsRectangularLight) { bb.Union(Location + Width); bb.Union(Location + Length); bb.Union(Location + Width + Length); }
      return bb;
    }
    protected override GeometryBase DuplicateGeometry() => new Light
    {
      Id = Id, Name = Name, IsEnabled = IsEnabled, LightStyle = LightStyle, Location = Location, Direction = Direction,
      _perp = _perp, Width = Width, Length = Length, Intensity = Intensity, SpotAngleRadians = SpotAngleRadians,
      HotSpot = HotSpot, Diffuse = Diffuse, AttenuationVector = AttenuationVector,
    };
  }
}
