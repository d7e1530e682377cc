/*
 * Samples a prepared Bella scratch node's output to supply colours for Rhino's texture previews.
 * BellaTexture.CreateEvaluator builds it with the node, its dependencies and the chosen output;
 * GetColor then flips the V coordinate, samples the output, forces the result opaque and converts
 * it from linear to the display colour space.
 */
using bella;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Render;

#pragma warning disable IDE1006

namespace bella_rhino
{
    class BellaTextureEvaluator : TextureEvaluator
    {
        private readonly Output _output = null;
        private readonly Node _scratchNode = null;
        private readonly NodeVector _deps = new NodeVector();
        private readonly bool _isFileTex = false;
        private readonly string _displaySpace = "sRGB";
        private bool _disposed = false;

        public BellaTextureEvaluator(RenderTexture.TextureEvaluatorFlags evaluatorFlags, Node scratchNode, NodeVector deps, Output output) : base(evaluatorFlags)
        {
            _output = output;
            _scratchNode = scratchNode;
            foreach (var dep in deps)
                _deps.Add(dep);
            _isFileTex = output.node().isTypeOf("fileTexture");
            // The display space is read once at construction, so later changes to that setting do
            // not reach an existing evaluator.
            _displaySpace = util.GetDisplaySpace();
        }

        public override Color4f GetColor(Point3d uvw, Vector3d duvwdx, Vector3d duvwdy)
        {
            try
            {
                if (_disposed || !_output)
                {
                    // Opaque mid grey is the fallback for a disposed evaluator, an empty output,
                    // and any sampling exception below.
                    return Color4f.FromArgb(1, 0.5f, 0.5f, 0.5f);
                }
                var u = uvw.X;
                // Rhino's V runs the opposite way to Bella's, so uvw (0.2, 0.9) is sampled at
                // (0.2, 0.1).
                var v = 1.0 - uvw.Y;
                var smp = _output.sample(new Vec2(u, v));
                // Alpha is forced to 1, so previews never show transparency from the node's
                // output.
                smp.a = 1;

                smp = ColorConfig.linearToColorSpace(smp, _displaySpace);
                return smp.ToColor4f();
            }
            catch
            {
                return Color4f.FromArgb(1, 0.5f, 0.5f, 0.5f);
            }
        }
    }
}
