// Stand-in for the render part of the host's document (Rhino.RhinoDoc): its render-content tables, current
// environments and render settings.
using Rhino.Render;

namespace Rhino
{
    public partial class RhinoDoc
    {
        void InitRenderTables()
        {
            RenderMaterials = new RenderMaterialTable(this);
            RenderTextures = new RenderTextureTable(this);
            RenderEnvironments = new RenderEnvironmentTable(this);
        }

        public RenderMaterialTable RenderMaterials { get; private set; }
        public RenderTextureTable RenderTextures { get; private set; }
        public RenderEnvironmentTable RenderEnvironments { get; private set; }
        public ICurrentEnvironment CurrentEnvironment { get; } = new CurrentEnvironment();
        public RenderSettings RenderSettings { get; set; } = new RenderSettings();
        public GroundPlane GroundPlane { get; } = new GroundPlane();
    }
}
