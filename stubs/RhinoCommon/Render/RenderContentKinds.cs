// Stand-in for the host's content kinds (Rhino.Render.RenderMaterial, RenderTexture, RenderEnvironment), their
// simulations (SimulatedTexture, SimulatedEnvironment), texture evaluators, texture mappings and cached texture
// coordinates, as the plug-in derives from and calls them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.Render
{
    public enum TextureProjectionMode { MappingChannel = 0, View = 1, Wcs = 2, Emap = 3, WcsBox = 4, Screen = 5 }
    public enum TextureWrapType { Clamped = 0, Repeating = 1 }

    public abstract class RenderMaterial : RenderContent
    {
        public enum StandardChildSlots { None = 0, Diffuse = 1, Transparency = 2, Bump = 3, Environment = 4 }

        /// <summary>The slot name that stands for a standard usage.</summary>
        public static string StandardChildSlotName(StandardChildSlots slot)
        {
            switch (slot)
            {
                case StandardChildSlots.Diffuse: return "diffuse-texture";
                case StandardChildSlots.Transparency: return "transparency-texture";
                case StandardChildSlots.Bump: return "bump-texture";
                case StandardChildSlots.Environment: return "environment-texture";
            }
            return string.Empty;
        }

        public RenderTexture GetTextureFromUsage(StandardChildSlots slot) => FindChild(StandardChildSlotName(slot)) as RenderTexture;
        public bool GetTextureOnFromUsage(StandardChildSlots slot) => ChildSlotOn(StandardChildSlotName(slot));
        public double GetTextureAmountFromUsage(StandardChildSlots slot) => ChildSlotAmount(StandardChildSlotName(slot));

        /// <summary>Fills a plain material from this content: name, and the "diffuse"/"color" field as its diffuse colour.</summary>
        public virtual void SimulateMaterial(ref Rhino.DocObjects.Material simulatedMaterial, bool forDataOnly)
        {
            if (simulatedMaterial == null) return;
            simulatedMaterial.Name = Name;
            if (Fields.TryGetValue("diffuse", out Color4f c) || Fields.TryGetValue("color", out c))
                simulatedMaterial.DiffuseColor = c.AsSystemColor();
        }

        public Rhino.DocObjects.Material SimulateMaterial(bool isForDataOnly)
        {
            var m = new Rhino.DocObjects.Material();
            SimulateMaterial(ref m, isForDataOnly);
            return m;
        }

        bool Smells(Guid type) => TypeId == type;
        bool Textured => GetTextureFromUsage(StandardChildSlots.Diffuse) != null;
        public bool SmellsLikeMetal => Smells(ContentUuids.MetalMaterialType) && !Textured;
        public bool SmellsLikeTexturedMetal => Smells(ContentUuids.MetalMaterialType) && Textured;
        public bool SmellsLikeGem => Smells(ContentUuids.GemMaterialType) && !Textured;
        public bool SmellsLikeTexturedGem => Smells(ContentUuids.GemMaterialType) && Textured;
        public bool SmellsLikeGlass => Smells(ContentUuids.GlassMaterialType) && !Textured;
        public bool SmellsLikeTexturedGlass => Smells(ContentUuids.GlassMaterialType) && Textured;
        public bool SmellsLikePlastic => Smells(ContentUuids.PlasticMaterialType) && !Textured;
        public bool SmellsLikeTexturedPlastic => Smells(ContentUuids.PlasticMaterialType) && Textured;
        public bool SmellsLikePaint => Smells(ContentUuids.PaintMaterialType) && !Textured;
        public bool SmellsLikeTexturedPaint => Smells(ContentUuids.PaintMaterialType) && Textured;
        public bool SmellsLikePlaster => Smells(ContentUuids.PlasterMaterialType) && !Textured;
        public bool SmellsLikeTexturedPlaster => Smells(ContentUuids.PlasterMaterialType) && Textured;
    }

    public abstract class RenderTexture : RenderContent
    {
        public enum TextureGeneration { Allow = 0, Disallow = 1, Skip = 2 }

        [Flags]
        public enum TextureEvaluatorFlags { Normal = 0, DisableFiltering = 1, DisableLocalMapping = 2, DisableAdjustment = 4 }

        int _channel = 1;
        Vector3d _offset = new Vector3d(0, 0, 0), _repeat = new Vector3d(1, 1, 1), _rotation = new Vector3d(0, 0, 0);
        bool _offsetLocked, _repeatLocked = true, _previewIn3D = true;
        TextureProjectionMode _projection = TextureProjectionMode.MappingChannel;
        TextureWrapType _wrap = TextureWrapType.Repeating;

        public virtual int GetMappingChannel() => _channel;
        public virtual void SetMappingChannel(int value, ChangeContexts changeContext) => _channel = value;
        public virtual Vector3d GetOffset() => _offset;
        public virtual void SetOffset(Vector3d value, ChangeContexts changeContext) => _offset = value;
        public virtual bool GetOffsetLocked() => _offsetLocked;
        public virtual void SetOffsetLocked(bool value, ChangeContexts changeContext) => _offsetLocked = value;
        public virtual bool GetPreviewIn3D() => _previewIn3D;
        public virtual void SetPreviewIn3D(bool value, ChangeContexts changeContext) => _previewIn3D = value;
        public virtual TextureProjectionMode GetProjectionMode() => _projection;
        public virtual void SetProjectionMode(TextureProjectionMode value, ChangeContexts changeContext) => _projection = value;
        public virtual Vector3d GetRepeat() => _repeat;
        public virtual void SetRepeat(Vector3d value, ChangeContexts changeContext) => _repeat = value;
        public virtual bool GetRepeatLocked() => _repeatLocked;
        public virtual void SetRepeatLocked(bool value, ChangeContexts changeContext) => _repeatLocked = value;
        public virtual Vector3d GetRotation() => _rotation;
        public virtual void SetRotation(Vector3d value, ChangeContexts changeContext) => _rotation = value;
        public virtual TextureWrapType GetWrapType() => _wrap;
        public virtual void SetWrapType(TextureWrapType value, ChangeContexts changeContext) => _wrap = value;

        public virtual TextureEvaluator CreateEvaluator(TextureEvaluatorFlags evaluatorFlags) => null;

        /// <summary>Linear / normal-map according to the type's CustomRenderContent attribute.</summary>
        public bool IsLinear() => ContentAttribute?.IsLinear ?? false;
        public bool IsNormalMap() => ContentAttribute?.IsNormalMap ?? false;

        public uint RenderHashWithoutLocalMapping => ComputeHash(false);

        /// <summary>The local mapping (repeat, rotation about w in degrees, offset) as a transform.</summary>
        public Transform LocalMappingTransform
        {
            get
            {
                var r = GetRepeat(); var o = GetOffset(); double a = GetRotation().Z * Math.PI / 180.0;
                double c = Math.Cos(a), s = Math.Sin(a);
                var t = Transform.Identity;
                t.M00 = r.X * c; t.M01 = -r.Y * s; t.M03 = o.X;
                t.M10 = r.X * s; t.M11 = r.Y * c; t.M13 = o.Y;
                t.M22 = r.Z; t.M23 = o.Z;
                return t;
            }
        }

        /// <summary>
        /// The generation mode, size and object are ignored in this stub. The file name comes only
        /// from the "filename" field or from the "dir", "file" and "ext" fields, so a procedural
        /// texture without them gets an empty name. RhinoCommon can bake such a texture to a bitmap
        /// file when generation is allowed.
        /// </summary>
        public SimulatedTexture SimulatedTexture(TextureGeneration tg, int size = -1, Rhino.DocObjects.RhinoObject obj = null)
        {
            var st = new SimulatedTexture();
            string file = null;
            if (!Fields.TryGetValue("filename", out file) || string.IsNullOrEmpty(file))
                if (Fields.TryGetValue("dir", out string dir) && Fields.TryGetValue("file", out string f) && Fields.TryGetValue("ext", out string ext))
                    file = System.IO.Path.Combine(dir ?? string.Empty, (f ?? string.Empty) + (ext ?? string.Empty));
            st.Filename = file ?? string.Empty;
            st.OriginalFilename = st.Filename;
            var rep = GetRepeat(); var off = GetOffset();
            st.Repeat = new Vector2d(rep.X, rep.Y);
            st.Offset = new Vector2d(off.X, off.Y);
            st.Rotation = GetRotation().Z;
            st.MappingChannel = GetMappingChannel();
            st.Repeating = GetWrapType() == TextureWrapType.Repeating;
            return st;
        }
    }

    public abstract class RenderEnvironment : RenderContent
    {
        public enum Usage { None = 0, Background = 1, ReflectionAndRefraction = 2, Skylighting = 4, AnyUsage = 7 }

        /// <summary>The background colour from the "background-color"/"color" field, the image from the "texture" child.</summary>
        public SimulatedEnvironment SimulateEnvironment(bool isForDataOnly)
        {
            var se = new SimulatedEnvironment();
            if (Fields.TryGetValue("background-color", out Color4f c) || Fields.TryGetValue("color", out c))
                se.BackgroundColor = c.AsSystemColor();
            if (FindChild("texture") is RenderTexture t)
                se.BackgroundImage = t.SimulatedTexture(RenderTexture.TextureGeneration.Allow);
            return se;
        }
    }

    public class SimulatedEnvironment
    {
        public System.Drawing.Color BackgroundColor { get; set; } = System.Drawing.Color.Black;
        public SimulatedTexture BackgroundImage { get; set; }
    }

    public class SimulatedTexture
    {
        public enum ProjectionModes { Planar = 0, Spherical = 1, Emap = 2, Box = 3, Automatic = 4, LightProbe = 5, Cubemap = 6, VerticalCrossCubemap = 7, HorizontalCrossCubemap = 8, Hemispherical = 9, WcsBox = 10, Wcs = 11, Screen = 12 }
        public enum EnvironmentMappingModes { Automatic = 0, Spherical = 1, Emap = 2, Box = 3, LightProbe = 4, Cubemap = 5, VerticalCrossCubemap = 6, HorizontalCrossCubemap = 7, Hemispherical = 8 }

        public string Filename { get; set; } = string.Empty;
        public string OriginalFilename { get; set; } = string.Empty;
        public Vector2d Repeat { get; set; } = new Vector2d(1, 1);
        public Vector2d Offset { get; set; } = new Vector2d(0, 0);
        public double Rotation { get; set; }
        public bool Repeating { get; set; } = true;
        public int MappingChannel { get; set; } = 1;
        public ProjectionModes ProjectionMode { get; set; } = ProjectionModes.Planar;
        public EnvironmentMappingModes EnvironmentMappingMode { get; set; }

        public void SetMappingChannelAndProjectionMode(ProjectionModes pm, int mappingChannel, EnvironmentMappingModes emm)
        {
            ProjectionMode = pm; MappingChannel = mappingChannel; EnvironmentMappingMode = emm;
        }

        /// <summary>A plain bitmap texture of this file.</summary>
        public Rhino.DocObjects.Texture Texture() => new Rhino.DocObjects.Texture { FileName = Filename };
    }

    public abstract class TextureEvaluator : IDisposable
    {
        protected TextureEvaluator(RenderTexture.TextureEvaluatorFlags evaluatorFlags) { Flags = evaluatorFlags; }
        public RenderTexture.TextureEvaluatorFlags Flags { get; }
        public virtual Color4f GetColor(Point3d uvw, Vector3d duvwdx, Vector3d duvwdy) => Color4f.Black;
        /// <summary>
        /// Disposing does nothing in this stub. RhinoCommon's evaluator releases the host evaluator
        /// it wraps.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>Planar or box texture mapping from a plane and three intervals.</summary>
    public class TextureMapping
    {
        enum Kind { Plane, Box }
        readonly Kind _kind;
        readonly Plane _plane;
        readonly Interval _u, _v, _w;
        readonly bool _capped;

        TextureMapping(Kind kind, Plane plane, Interval dx, Interval dy, Interval dz, bool capped)
        { _kind = kind; _plane = plane; _u = dx; _v = dy; _w = dz; _capped = capped; }

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;

        public static TextureMapping CreatePlaneMapping(Plane plane, Interval dx, Interval dy, Interval dz) =>
            new TextureMapping(Kind.Plane, plane, dx, dy, dz, false) { Name = "Planar" };

        public static TextureMapping CreateBoxMapping(Plane plane, Interval dx, Interval dy, Interval dz, bool capped) =>
            new TextureMapping(Kind.Box, plane, dx, dy, dz, capped) { Name = "Box" };

        static double Norm(double t, Interval i) => i.Length == 0 ? t : (t - i.T0) / i.Length;

        /// <summary>Texture coordinates of a point with a normal.</summary>
        public int Evaluate(Point3d p, Vector3d n, out Point3d t)
        {
            var d = p - _plane.Origin;
            double Lx = _plane.XAxis.Length, Ly = _plane.YAxis.Length, Lz = _plane.ZAxis.Length;
            double x = Lx == 0 ? 0 : (d * _plane.XAxis) / (Lx * Lx);
            double y = Ly == 0 ? 0 : (d * _plane.YAxis) / (Ly * Ly);
            double z = Lz == 0 ? 0 : (d * _plane.ZAxis) / (Lz * Lz);
            double u = Norm(x, _u), v = Norm(y, _v), w = Norm(z, _w);
            if (_kind == Kind.Plane) { t = new Point3d(u, v, w); return 1; }
            double nx = Math.Abs(n * _plane.XAxis), ny = Math.Abs(n * _plane.YAxis), nz = Math.Abs(n * _plane.ZAxis);
            if (nz >= nx && nz >= ny && _capped) t = new Point3d(u, v, 0);
            else if (nx >= ny) t = new Point3d(v, w, 0);
            else t = new Point3d(u, w, 0);
            return 1;
        }
    }

    public class CachedTextureCoordinates
    {
        readonly Point3d[] _uvw;
        public CachedTextureCoordinates(Guid mappingId, IEnumerable<Point3d> uvw) { MappingId = mappingId; _uvw = uvw?.ToArray() ?? new Point3d[0]; }
        public Guid MappingId { get; }
        public int Count => _uvw.Length;
        public Point3d this[int index] => _uvw[index];
    }

    public static class ConvertibleExtensions
    {
        public static Color4f ToColor4f(this int argb) => new Color4f(System.Drawing.Color.FromArgb(argb));
    }

    /// <summary>Ids of the host's custom render-mesh providers, as objects name them in their render-mesh parameters.</summary>
    public static class CustomRenderMeshProvider
    {
        public static Guid DisplacementId { get; } = new Guid("F6A4A6B0-4DB1-4E55-8D39-6A8D1B1A0001");
        public static Guid EdgeSofteningId { get; } = new Guid("F6A4A6B0-4DB1-4E55-8D39-6A8D1B1A0002");
    }
}
