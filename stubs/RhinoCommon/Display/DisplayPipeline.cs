// Stand-in for the host's display pipeline (Rhino.Display.DisplayPipeline, DisplayPipelineAttributes,
// DisplayModeDescription, DisplayMaterial, DrawEventArgs, CullFaceMode, BackgroundStyle). Nothing is drawn: the
// pipeline records what it is asked to draw and keeps its depth/cull state stacks.
using System;
using System.Collections.Generic;

namespace Rhino.Display
{
    public enum CullFaceMode { DrawFrontAndBack, DrawFrontFaces, DrawBackFaces }

    public enum BackgroundStyle { SolidColor, WallpaperImage, Gradient, Environment }

    public class DisplayPipelineAttributes
    {
        public bool ShadingEnabled { get; set; } = true;
        public bool UseAssignedObjectMaterial { get; set; } = true;
        public bool UseCustomObjectColor { get; set; }
        public bool UseCustomObjectMaterial { get; set; }
    }

    public class DisplayModeDescription
    {
        static readonly List<DisplayModeDescription> s_modes = new List<DisplayModeDescription>();

        public DisplayModeDescription(Guid id, string englishName)
        {
            Id = id;
            EnglishName = englishName;
        }

        public Guid Id { get; }
        public string EnglishName { get; set; }
        public DisplayPipelineAttributes DisplayAttributes { get; } = new DisplayPipelineAttributes();

        public static readonly DisplayModeDescription Shaded = Add(new DisplayModeDescription(new Guid("8CC3B0D8-0C94-4F8E-8E73-1E7F4D6F2C01"), "Shaded"));
        public static readonly DisplayModeDescription Wireframe = Add(Wire());

        static DisplayModeDescription Wire()
        {
            var d = new DisplayModeDescription(new Guid("8CC3B0D8-0C94-4F8E-8E73-1E7F4D6F2C02"), "Wireframe");
            d.DisplayAttributes.ShadingEnabled = false;
            return d;
        }

        internal static DisplayModeDescription Add(DisplayModeDescription d) { lock (s_modes) s_modes.Add(d); return d; }

        public static DisplayModeDescription GetDisplayMode(Guid id)
        {
            lock (s_modes) return s_modes.Find(m => m.Id == id);
        }

        /// <summary>Reads a display mode file: "key=value" lines (id, name); adds or replaces the mode and returns its id.</summary>
        public static Guid ImportFromFile(string filename)
        {
            try
            {
                Guid id = Guid.Empty; string name = System.IO.Path.GetFileNameWithoutExtension(filename);
                foreach (var line in System.IO.File.ReadAllLines(filename))
                {
                    // Only "id=" and "name=" lines are used here, and every other line or setting
                    // in the file is skipped. The host instead imports the whole display mode's
                    // settings from the file.
                    var kv = line.Split(new[] { '=' }, 2);
                    if (kv.Length != 2) continue;
                    var k = kv[0].Trim().ToLowerInvariant();
                    if (k == "id") Guid.TryParse(kv[1].Trim(), out id);
                    else if (k == "name") name = kv[1].Trim();
                }
                if (id == Guid.Empty) return Guid.Empty;
                var mode = GetDisplayMode(id);
                if (mode == null) Add(new DisplayModeDescription(id, name));
                else mode.EnglishName = name;
                return id;
            }
            catch { return Guid.Empty; }
        }

        public static bool UpdateDisplayMode(DisplayModeDescription displayMode)
        {
            if (displayMode == null) return false;
            lock (s_modes)
            {
                int i = s_modes.FindIndex(m => m.Id == displayMode.Id);
                if (i < 0) return false;
                s_modes[i] = displayMode;
            }
            return true;
        }
    }

    public class DisplayMaterial
    {
        public DisplayMaterial(System.Drawing.Color diffuse) { Diffuse = diffuse; }
        /// <summary>
        /// Only the diffuse colour is taken from the material, or white when the material is null.
        /// The host's display material also takes the material's other shading properties.
        /// </summary>
        public DisplayMaterial(Rhino.DocObjects.Material material) { Diffuse = material?.DiffuseColor ?? System.Drawing.Color.White; }
        public System.Drawing.Color Diffuse { get; set; }
    }

    public class DisplayPipeline
    {
        readonly Stack<bool> _depthTesting = new Stack<bool>();
        readonly Stack<bool> _depthWriting = new Stack<bool>();
        readonly Stack<CullFaceMode> _cull = new Stack<CullFaceMode>();

        public bool DrawingSurfaces { get; set; } = true;
        /// <summary>What was drawn: one entry per DrawMeshShaded call.</summary>
        public List<Tuple<Rhino.Geometry.Mesh, DisplayMaterial>> DrawnMeshes { get; } = new List<Tuple<Rhino.Geometry.Mesh, DisplayMaterial>>();

        /// <summary>
        /// Only appends the mesh and material pair to DrawnMeshes and draws nothing, whereas the
        /// host's pipeline renders the mesh shaded in the viewport.
        /// </summary>
        public void DrawMeshShaded(Rhino.Geometry.Mesh mesh, DisplayMaterial material) => DrawnMeshes.Add(Tuple.Create(mesh, material));
        public void PushDepthTesting(bool enable) => _depthTesting.Push(enable);
        public void PushDepthWriting(bool enable) => _depthWriting.Push(enable);
        public void PushCullFaceMode(CullFaceMode mode) => _cull.Push(mode);
        public void PopDepthTesting() => _depthTesting.Pop();
        public void PopDepthWriting() => _depthWriting.Pop();
        public void PopCullFaceMode() => _cull.Pop();
    }

    public class DrawEventArgs : EventArgs
    {
        public DrawEventArgs(DisplayPipeline display, RhinoViewport viewport, RhinoDoc doc)
        {
            Display = display; Viewport = viewport; RhinoDoc = doc;
        }
        public DisplayPipeline Display { get; }
        public RhinoViewport Viewport { get; }
        public RhinoDoc RhinoDoc { get; }
    }
}
