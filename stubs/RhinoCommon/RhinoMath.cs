// Stand-in for the host's numeric helpers (Rhino.RhinoMath): the unset marker used by unset points.
namespace Rhino
{
  public static class RhinoMath
  {
    public const double UnsetValue = -1.23432101234321e+308;
    public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsInfinity(x) && !double.IsNaN(x);
  }
}
