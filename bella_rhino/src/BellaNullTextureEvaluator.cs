/*
 * Supplies a texture evaluator that returns the same opaque color for every lookup, whatever the
 * flags.
 */
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using Bnd = Rhino.Geometry.BoundingBox;

namespace bella_rhino
{
    class BellaNullTextureEvaluator : TextureEvaluator
    {
        public BellaNullTextureEvaluator(RenderTexture.TextureEvaluatorFlags evaluatorFlags) : base(evaluatorFlags)
        {

        }
        public override Rhino.Display.Color4f GetColor(Point3d uvw, Vector3d duvwdx, Vector3d duvwdy)
        {
            // The uvw point and its derivatives are ignored, so the texture shows as one flat
            // color.
            return new Rhino.Display.Color4f(0f, 0.5f, 0.5f, 1f);
        }
    }
}
