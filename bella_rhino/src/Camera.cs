/*
 * Holds camera depth-of-field maths for Bella cameras. Film size and focal length are in
 * millimetres; the hyperfocal and focus distances and the near and far limits are in metres. Each
 * DOF helper recomputes the hyperfocal distance from the circle of confusion, and computeFstop
 * works the other way, from a near and far range back to an f-stop.
 */
using System;
using bella;

namespace bella_rhino
{
    static class Camera
    {
        public static double computeCircleOfConfusion(double filmWidth, double filmHeight)
        {
            // The film diagonal divided by 1730; for example, a 36x24 mm frame gives sqrt(1872) /
            // 1730 ≈ 0.025 mm.
            return Math.Sqrt(Math.Pow(filmWidth, 2) + Math.Pow(filmHeight, 2)) / 1730; // a math equation derived from a pool of cameras
        }

        public static double computeHyperfocalDist(double filmWidth, double filmHeight, double focalLength, double fStop)
        {
            double circleOfConfusion = computeCircleOfConfusion(filmWidth, filmHeight);
            // focal² / (fStop × coc), converted from mm to metres; for example, 50 mm at f/8 on
            // 36x24 gives 2500 / (8 × 0.025) / 1000 ≈ 12.5 m.
            return ((Math.Pow(focalLength, 2) / (fStop * circleOfConfusion)) * 1 / 1000); 
        }

        public static double computeDofNearDist(double filmWidth, double filmHeight, double focalLength, double fStop, double focusDistance)
        {
            double hyperfocalDist = computeHyperfocalDist(filmWidth, filmHeight, focalLength, fStop);
            // Focal length is converted to metres to match the distances; for example, H = 12.5
            // and focus = 5 give (12.45 × 5) / (12.5 + 5 − 0.1) ≈ 3.58 m.
            return ((hyperfocalDist - focalLength * 0.001) * focusDistance) / (hyperfocalDist + focusDistance - 2 * (focalLength * 0.001));  
        }

        public static double computeDofFarDist(double filmWidth, double filmHeight, double focalLength, double fStop, double focusDistance)
        {
            double hyperfocalDist = computeHyperfocalDist(filmWidth, filmHeight, focalLength, fStop);
            // The denominator is zero when focus sits at the hyperfocal distance and negative
            // beyond it, so the far limit is then unbounded.
            if (focusDistance >= hyperfocalDist)
                return double.PositiveInfinity;
            // With the same inputs, (12.45 × 5) / (12.5 − 5) = 8.3 m.
            return ((hyperfocalDist - focalLength * 0.001) * focusDistance) / (hyperfocalDist - focusDistance);
        }

        public static double computeDof(double filmWidth, double filmHeight, double focalLength, double fStop, double focusDistance)
        {
            // The result is infinite whenever the far limit is; for example, 8.3 − 3.58 ≈ 4.72 m.
            return computeDofFarDist(filmWidth, filmHeight, focalLength, fStop, focusDistance) - computeDofNearDist(filmWidth, filmHeight, focalLength, fStop, focusDistance);
        }

        public static double computeFstop(Vec2 sensorSize, double focalLength, double near, double far)
        {
            // convert to mm
            near *= 1000;
            far *= 1000;

            // Solves for a hyperfocal-like distance in mm from the limits; for example, 50 mm with
            // near 3000 and far 8000 gives −1.9771 / −0.0002083 ≈ 9490.
            double dof = (focalLength / near + focalLength / far - 2.0f) / ((1.0f / far) - (1.0f / near));
            // The value is floored at half the focal length (25 mm for a 50 mm lens), which keeps
            // the division positive and bounded.
            if(dof < focalLength * 0.5f)
                dof = (focalLength * 0.5f);

            double c = computeCircleOfConfusion(sensorSize.x, sensorSize.y);
            // The f-stop is clamped to 1 to 1000.
            return ((Math.Pow(focalLength, 2)) / (dof * c)).Clamp(1, 1000); // 1000 is a cap fstop we never hit anyway
        }
    }
}
