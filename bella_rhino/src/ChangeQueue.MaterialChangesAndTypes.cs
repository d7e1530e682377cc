/*
 * Part of a Rhino render change queue that turns Rhino material, environment and mesh data into
 * nodes of a bella scene. ApplyMaterialChanges takes each changed material and looks up its mesh
 * instance in instancesToXformNames to find the xform node. It translates the material and writes
 * the result into that node's "material" input; this is only allowed inside an open scene event
 * group. EnvInfo captures a Rhino environment's HDRI path, mapping, orientation and strength in
 * one pass, and applies them to an imageDome node. Two EnvInfo snapshots can be compared by value.
 * The rest supplies material type lookup by content GUID, XML tag reading, texture-to-colour
 * blending and bookkeeping for written meshes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;

using Rhino;
using Rhino.Render;
using Rhino.DocObjects;
using Rhino.Render.ChangeQueue;
using Rhino.Render.Fields;
using Rhino.Geometry;

using bella;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.IO;

namespace bella_rhino
{
    internal partial class ChangeQueue : Rhino.Render.ChangeQueue.ChangeQueue
    {
        static bool IsHdr(string path)
        {
            // Null or empty paths are not HDR; otherwise only the extension is checked,
            // case-insensitively, so "Sky.EXR" counts.
            if (string.IsNullOrEmpty(path)) return false;
            return path.EndsWith(".exr", StringComparison.InvariantCultureIgnoreCase) || path.EndsWith(".hdr", StringComparison.InvariantCultureIgnoreCase);
        }
        /// <summary>
        /// Translates rm with xform as context, then links the result only when xform has a
        /// node-typed "material" input; the translated node is returned either way.
        /// </summary>
        private Node ApplyMaterial(RenderMaterial rm, Node xform)
        {
            Node mat = TranslateMaterial(rm, xform);
            if (xform.hasInput("material", AttrType.Node))
            {
                DebugOut("a) apply " + mat.name() + " to " + xform.name());
                xform["material"] = mat;
            }
            return mat;
        }

        protected override void ApplyMaterialChanges(List<Rhino.Render.ChangeQueue.Material> mats)
        {
            // Once disposed, a material batch is ignored without touching the scene.
            if (this._disposed)
                return;

            // The skip decision is read before the event-group check, so it is taken even for a
            // batch that is then rejected.
            bool skip = ShouldSkipNextMaterialUpdate();
            if (skip)
            {
                DebugOut($"ApplyMaterialChanges: skipping update for {mats?.Count ?? 0} mats");
            }
            
            // Writing node inputs requires an open event group; outside one the whole batch is
            // logged as an error and dropped.
            if (!_scene.inEventGroup())
            {
                bella.bella.logError("ApplyMaterialChanges called outside of an event group.");
                return;
            }
            DebugOut("----------------------------------------------------------------");
            DebugOut($"ApplyMaterialChanges: mats {mats.Count}");

            foreach (var mat in mats)
            {

                var rm = MaterialFromId(mat.Id);
                if (rm == null) continue;
                DebugOut($"  mat.ID={mat.Id} rm.Id={rm.Id}");

                // Materials whose mesh instance has no known xform, or whose xform node is gone,
                // are still translated so the material node exists, but nothing is linked.
                if (!instancesToXformNames.ContainsKey(mat.MeshInstanceId))
                {
                    TranslateMaterial(rm, null);
                    continue;
                }
                Node n = _scene.findNode(instancesToXformNames[mat.MeshInstanceId]);
                if (!n)
                {
                    TranslateMaterial(rm, null);
                    continue;
                }

                // On a skipped update, an already translated material is only reassigned when the
                // xform points at a different node. Otherwise the material is translated again
                // with the xform as context.
                Node existingMaterial = skip ? GetExistingMaterial(rm, rm.IsBellaMaterialOrRefMaterial()) : null;

                if (existingMaterial)
                {
                    if (n["material"].asNode() != existingMaterial)
                    {
                        DebugOut($"assigning {rm.Name}");
                        n["material"] = TranslateMaterial(rm, null);
                    }
                }
                else
                {
                    DebugOut($"translating {rm.Name}");
                    n["material"] = TranslateMaterial(rm, n);
                }
            }
        }

        static object _lock = new object();
        static int s_instances = 0;
        internal static bool MeshHashesUnchanged(ref MeshInputs a)
        {
            // Each input's stored "_hash" metadata is read, and a missing or non-UInt entry counts
            // as 0.
            ulong polygonsHash = 0;
            if (a.polygonsInput.meta().hasInput("_hash", AttrType.UInt))
                polygonsHash = a.polygonsInput.meta()["_hash"].asUInt();
            ulong pointsHash = 0;
            if (a.pointsInput.meta().hasInput("_hash", AttrType.UInt))
                pointsHash = a.pointsInput.meta()["_hash"].asUInt();
            ulong normalsHash = 0;
            if (a.normalsInput.meta().hasInput("_hash", AttrType.UInt))
                normalsHash = a.normalsInput.meta()["_hash"].asUInt();
            ulong uvsHash = 0;
            if (a.uvsInput.meta().hasInput("_hash", AttrType.UInt))
                uvsHash = a.uvsInput.meta()["_hash"].asUInt();
            // True only if all four stored hashes are nonzero and match. For example, a.pointsHash
            // of 0 returns false even when the metadata also reads 0, so an unhashed mesh always
            // counts as changed.
            return a.polygonsHash > 0 && polygonsHash == a.polygonsHash &&
                    a.pointsHash > 0 && pointsHash == a.pointsHash &&
                    a.normalsHash > 0 && normalsHash == a.normalsHash &&
                    a.uvsHash > 0 && uvsHash == a.uvsHash;
        }

        #region translate materials & textures
        public struct RectEdge
        {
            public Point3d p0;
            public Point3d p1;
            /// <summary>
            /// Edge vector from p0 to p1.
            /// </summary>
            public Vector3d e => p1 - p0;
        }
        public struct RectFace
        {
            public RectEdge e0;
            public RectEdge e1;
            public RectEdge e2;
            public RectEdge e3;
            /// <summary>
            /// With edges chained head to tail, d0 and d1 are the two diagonals. For e0
            /// (0,0)-&gt;(1,0), e1 (1,0)-&gt;(1,1) and e2 (1,1)-&gt;(0,1), d0 is (1,1) and d1 is
            /// (-1,1).
            /// </summary>
            public Vector3d d0 => e1.p1 - e0.p0;
            public Vector3d d1 => e2.p1 - e0.p1;
        }

        /// <summary>
        /// Snapshot of everything needed to drive an imageDome from a Rhino environment. Fields
        /// keep their defaults (white, unit scale, identity xform, multiplier 1) when there is no
        /// environment or no simulation.
        /// </summary>
        private class EnvInfo
        {
            public readonly Guid id = Guid.Empty;
            public readonly string typeName = string.Empty;
            public readonly bool isDefault = false;
            public readonly bool isSkyDome = false;
            public readonly RenderEnvironment env = null;
            public readonly SimulatedEnvironment simEnv = null;
            public readonly RenderTexture tex = null;
            public readonly SimulatedTexture simTex = null;

            public readonly string hdriPath = string.Empty;
            public readonly Vec2 scale = Vec2.One;
            public readonly Vec2 offset = Vec2.Zero;
            public readonly Mat3 xform = Mat3.Identity;
            public readonly double multiplier = 1.0;
            public readonly System.Drawing.Color color = System.Drawing.Color.White;

            public EnvInfo(RenderEnvironment renderEnv)
            {
                // A child environment is replaced by its top-level parent, so the snapshot always
                // describes the outermost environment.
                if (renderEnv?.TopLevelParent is RenderEnvironment renderEnv2) renderEnv = renderEnv2;
                this.env = renderEnv;
                if (env == null) return;

                id = env.Id;
                typeName = env.TypeName;
                isDefault = env.IsDefaultInstance;
                isSkyDome = env.TypeId == typeof(BellaSkyDome).GUID;

                tex = env.FindChild("texture") as RenderTexture;
                if (tex != null)
                {
                    // A dir/file/ext triple takes precedence over a single "filename" field.
                    if (tex.Fields.TryGetValue("dir", out string dir) &&
                        tex.Fields.TryGetValue("file", out string file) &&
                        tex.Fields.TryGetValue("ext", out string ext))
                    {
                        hdriPath = util.ResolvePath(dir, file, ext);
                    }
                    else if (tex.Fields.TryGetValue("filename", out string filename))
                    {
                        hdriPath = util.ResolvePath(filename);
                    }
                }

                // Rhino is told whether a usable HDRI file was found before it simulates the
                // environment.
                simEnv = env.SimulateEnvironment(File.Exists(hdriPath));

                if (simEnv == null) return;

                color = simEnv.BackgroundColor;
                simTex = simEnv.BackgroundImage;

                // Fallback chain: the texture's raw "filename", then the simulated texture's
                // Filename, then its OriginalFilename. The last non-null candidate is kept even if
                // no file exists there; only null becomes empty.
                if(!File.Exists(hdriPath))
                {
                    hdriPath = tex == null ? null : Extensions.Get<string>(tex.Fields, "filename", null);
                    if(!File.Exists(hdriPath)) hdriPath = simTex?.Filename;
                    if(!File.Exists(hdriPath)) hdriPath = simTex?.OriginalFilename;
                    if (hdriPath == null) hdriPath = string.Empty;
                }

                // NOTE: apparently, simulated texture values are apt to be way off for some reason, so we ignore what rhino gives us for these
                double s_u = PreferNonZero(simTex?.Repeat.X, tex?.GetRepeat().X);
                // PreferNonZero takes the simulated value unless it is near zero, falling back to
                // the texture's own repeat, offset or rotation.
                double s_v = PreferNonZero(simTex?.Repeat.Y, tex?.GetRepeat().Y);
                double o_u = PreferNonZero(simTex?.Offset.X, tex?.GetOffset().X);
                double o_v = PreferNonZero(simTex?.Offset.Y, tex?.GetOffset().Y);
                double ro = PreferNonZero(simTex?.Rotation, tex?.GetRotation().Z);

                // With a texture present, scale and offset come from its local mapping transform
                // instead, so only the rotation still comes from PreferNonZero.
                if (tex != null)
                {
                    var ls = tex.LocalMappingTransform.ToMat4();
                    var sc = ls.scale();
                    var tv = ls.translation();
                    s_u = sc.x;
                    s_v = sc.y;
                    o_u = tv.x;
                    o_v = tv.y;
                }

                // Scale is in percent and offset is measured from the scaled extent. For s_u=2 and
                // o_u=0, scale.x=200 and offset.x=-100. For s_u=1 and o_u=0.25, offset.x=-25,
                // while o_v=0.25 gives offset.y=+25 because v keeps its sign.
                scale = new Vec2(s_u * 100, s_v * 100);
                offset = new Vec2(scale.x * -o_u - (scale.x - 100), scale.y * o_v - (scale.y - 100));

                // initial pre-flipped orientation:
                //      short side (up on a horizontal image) should be Vertical (Z)
                //      long side (across on a horizontal image) should be Horizontal (X)
                // fundamentally we need to orient this axially such that Vertical is Y axis, and Horizontal is the X axis.
                xform = new Mat3(0, 1, 0,       // X is the Y axis
                                -1, 0, 0,       // Y is the -X axis
                                0, 0, 1);       // Z is up

                // honestly i don't know why this is here, but we apply rotation first, followed by azimuth, then altitude
                xform *= Mat3.makeRotationX(Extensions.D2R(ro));   // honestly i don't know why this is here, but we apply rotation first.

                // Azimuth goes to makeRotationZ unconverted, and offset.x is shifted by one full
                // scale width.
                object azimuthObj = tex?.GetParameter("azimuth");
                if (azimuthObj != null)
                {
                    var azimuth = Convert.ToDouble(azimuthObj);
                    offset.x += scale.x;
                    xform *= Mat3.makeRotationZ(azimuth);    // rotate by azimuth, around the Z axis
                }

                // apply the "altitude" by moving it by a non-linear distance based on the height of the image & its v mapping.
                // i haven't found a way to make this seem linear to the user yet.
                object altitudeObj = tex?.GetParameter("altitude");
                if (altitudeObj != null)
                {
                    var altitude = Convert.ToDouble(altitudeObj);
                    // Altitude is converted to degrees before scaling. An altitude of pi/4 with
                    // s_v=1 gives 45/360*200, adding 25 to offset.y.
                    offset.y += s_v * (Extensions.R2D(altitude) / 360) * 200;
                }

                // An explicit "multiplier" parameter wins over the texture adjustment multiplier;
                // with neither, it stays 1.0.
                object multiplierObj = tex?.GetParameter("multiplier");
                if (multiplierObj != null)
                {
                    multiplier = Convert.ToDouble(multiplierObj);
                }
                else
                {
                    object adjustmentMultObj = tex?.GetParameter("rdk-texture-adjust-multiplier");
                    if(adjustmentMultObj != null) multiplier = Convert.ToDouble(adjustmentMultObj);
                }
            }

            public bool isNull() { return env == null; }
            /// <summary>
            /// Checks the disk each call, so the result can change after construction.
            /// </summary>
            public bool hasHdriPath() { return File.Exists(hdriPath); }
            public void applyTo(Node imageDome)
            {
                // Nodes of any other type are left untouched.
                if (!imageDome.isTypeOf("imageDome")) return;
                imageDome.setPath(hdriPath);
                imageDome["scale"] = scale;
                imageDome["offset"] = offset;
                imageDome["xform"] = xform;
                imageDome["multiplier"] = multiplier;
                imageDome["interpolation"] = "bilinear";
            }
            /// <summary>
            /// Returns a unless |a| &lt; 1e-6, then b, with null read as 0. PreferNonZero(0.5, 2)
            /// is 0.5, PreferNonZero(0, 2) is 2 and PreferNonZero(null, null) is 0.
            /// </summary>
            internal static double PreferNonZero(double? a, double? b) { return (Math.Abs(a ?? 0) < 1e-6 ? b ?? 0 : a ?? 0); }

            public static bool operator ==(EnvInfo l, EnvInfo r) { return l.Equals(r); }
            public static bool operator !=(EnvInfo l, EnvInfo r) { return !(l == r); }
            public override bool Equals(object obj)
            {
                // Equality ignores id, isDefault and isSkyDome, so two different environments with
                // identical settings compare equal.
                return Impl.Equals(this, obj, (EnvInfo l, EnvInfo r) =>
                   l.typeName.Equals(r.typeName) &&
                   l.hdriPath.Equals(r.hdriPath) &&
                   l.scale.Equals(r.scale) &&
                   l.offset.Equals(r.offset) &&
                   l.xform.Equals(r.xform) &&
                   l.multiplier.Equals(r.multiplier) &&
                   l.color.Equals(r.color)
                   );
            }
            public override int GetHashCode()
            {
                // Color is left out of the hash; equal snapshots still hash equally because every
                // hashed field is also compared.
                return Impl.Hash(typeName, hdriPath, scale, offset, xform, multiplier);
            }
        }


        /// <summary>
        /// Lookups in materialTypes by this id find nothing, because RhinoCustom has no entry in
        /// the map.
        /// </summary>
        static readonly Guid CustomMaterialGuid = ContentUuids.BasicMaterialType;
        static readonly Guid RhinoPbrGuid = new Guid("5A8D7B9B-CDC9-49DE-8C16-2EF64FB097AB");
        static readonly Guid RhinoEmissionGuid = new Guid("94BB5698-B0CD-4D6E-84D7-D26F79817D6E");
        static readonly Guid CyclesBrickWithCheckeredMortarGuid = new Guid("67c5f9ec-7929-4ff8-9bf6-2fb8df49af78");
        static readonly Guid CyclesVertexColorGuid = new Guid("8cbed696-cae0-4c62-8714-f11286134cff");
        static readonly Guid CyclesSimpleMetalGuid = new Guid("0507f137-d483-4098-891a-dd58741c2c8d");
        static readonly Guid CyclesGlassGuid = new Guid("3cec0e39-8a13-4e73-8d0c-f1f1df730c35");
        static readonly Guid CyclesEmissiveGuid = new Guid("a6b37849-f705-403a-ac3e-58e083bf3cd6");
        static readonly Guid CyclesSimplePlasticGuid = new Guid("2d2f02b1-ff94-4434-a0bd-e73b71761ba3");
        static readonly Guid CyclesDiffuseGuid = new Guid("f4c85ec1-c1cb-4633-a712-1ba2f020b954");
        static readonly Guid CyclesXmlGuid = new Guid("8b544b3e-d86f-4bcd-8494-fb660cf15e1c");
        static readonly Guid CyclesFlakedCarPaintGuid = new Guid("5c717ba9-c033-48d1-a03a-cc2e8a49e540");
        static readonly Guid CyclesTranslucentGuid = new Guid("e64050e9-521f-44f3-bfda-efeafa73625e");
        static readonly Guid CyclesSimpleBrickGuid = new Guid("4d4e8bf5-e4dd-4ac4-a1f3-4801a923fe32");

        enum MaterialType
        {
            RhinoPlaster,
            RhinoPicture,
            RhinoPaint,
            RhinoGlass,
            RhinoGem,
            RhinoPlastic,
            RhinoMetal,
            RhinoCustom,
            RhinoPbr,
            RhinoEmission,

            /// <summary>
            /// Cycles types start at 40, leaving room after the Rhino values 0 to 9.
            /// </summary>
            CyclesBrickWithCheckeredMortar = 40,
            CyclesVertexColor,
            CyclesSimpleMetal,
            CyclesGlass,
            CyclesEmissive,
            CyclesSimplePlastic,
            CyclesDiffuse,
            CyclesXml,
            CyclesFlakedCarPaint,
            CyclesTranslucent,
            CyclesSimpleBrick,
        };

        /// <summary>
        /// Maps a material's content type id to the enum; ids not listed here are not classified.
        /// </summary>
        static readonly Dictionary<Guid, MaterialType> materialTypes = new Dictionary<Guid, MaterialType>() {
            { ContentUuids.GemMaterialType, MaterialType.RhinoGem},
            { ContentUuids.MetalMaterialType, MaterialType.RhinoMetal},
            { ContentUuids.PlasticMaterialType, MaterialType.RhinoPlastic},
            { ContentUuids.PaintMaterialType, MaterialType.RhinoPaint},
            { ContentUuids.PlasterMaterialType, MaterialType.RhinoPlaster},
            { ContentUuids.PictureMaterialType, MaterialType.RhinoPicture},
            { ContentUuids.GlassMaterialType, MaterialType.RhinoGlass},
            { RhinoPbrGuid, MaterialType.RhinoPbr},
            { RhinoEmissionGuid, MaterialType.RhinoEmission},
            { CyclesBrickWithCheckeredMortarGuid, MaterialType.CyclesBrickWithCheckeredMortar },
            { CyclesVertexColorGuid, MaterialType.CyclesVertexColor },
            { CyclesSimpleMetalGuid, MaterialType.CyclesSimpleMetal },
            { CyclesGlassGuid, MaterialType.CyclesGlass },
            { CyclesEmissiveGuid, MaterialType.CyclesEmissive },
            { CyclesSimplePlasticGuid, MaterialType.CyclesSimplePlastic },
            { CyclesDiffuseGuid, MaterialType.CyclesDiffuse },
            { CyclesXmlGuid, MaterialType.CyclesXml },
            { CyclesFlakedCarPaintGuid, MaterialType.CyclesFlakedCarPaint },
            { CyclesTranslucentGuid, MaterialType.CyclesTranslucent },
            { CyclesSimpleBrickGuid, MaterialType.CyclesSimpleBrick },
        };
        public enum MapType
        {
            MapType_None,
            MapType_Box,
            MapType_Plane
        };

        private class TexInfo
        {
            /// <summary>
            /// Defaults describe an unused texture: off, no mapping, alpha used.
            /// </summary>
            public bool on = false;
            public RenderTexture rtex = null;
            public MapType mapType = MapType.MapType_None;
            public bool useAlpha = true;
        }

        internal static bool TryReadXmlValue(string xml, string doubleTag, string floatTag, ref double val)
        {
            // The double tag is tried first and read as-is. The float tag is read as a percentage,
            // so 50 under floatTag gives 0.5.
            return TryReadTag(doubleTag, 1.0, ref val, xml) || TryReadTag(floatTag, 1.0 / 100.0, ref val, xml);
        }

        private static bool TryReadTag(string tag, double factor, ref double result, string xml)
        {
            try
            {
                // Takes the first occurrence of tag and the text between the next '>' and the
                // following '<'. With tag "gloss" in "<gloss>0.4</gloss>", that text is "0.4".
                int tagStartIndex = xml.IndexOf(tag);
                if (tagStartIndex == -1) return false;
                int valueStartIndex = xml.IndexOf('>', tagStartIndex);
                if (valueStartIndex == -1) return false;
                int valueEndIndex = xml.IndexOf('<', valueStartIndex);
                if (valueEndIndex == -1) return false;
                string valueString = xml.Substring(valueStartIndex + 1, (valueEndIndex - valueStartIndex - 1));
                // Parsing uses the invariant culture, so a decimal comma such as "0,4" does not
                // parse.
                if (double.TryParse(valueString, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                {
                    result = value * factor;
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        void BlendTexture(Input input, Rgba rgba, double texAmount, bool scalar)
        {
            // The pattern is the node currently feeding input; input must already be connected.
            Node pattern = input.output().node();

            if (pattern.hasInput("borderColor"))
            {
                string sourcePath = pattern.asPath();
                if (!string.IsNullOrWhiteSpace(sourcePath))
                {
                    // 8-bit bitmap formats get the border colour in sRGB, other file types such as
                    // .exr get the linear colour, and a pattern with no path gets sRGB.
                    string tempPath = bella.fs.Path.ext(sourcePath, true)?.ToLowerInvariant();
                    var bitmaps = new List<string> { ".png", ".jpg", ".jpeg", ".bmp", ".tga" };
                    if (bitmaps.Contains(tempPath)) pattern["borderColor"] = Extensions.LinearToSrgb(rgba);
                    else pattern["borderColor"] = rgba;
                }
                else
                {
                    pattern["borderColor"] = Extensions.LinearToSrgb(rgba);
                }
            }

            // Above 0.99 the texture stays wired straight to input. Otherwise a colorBlend named
            // after the pattern with "_cb" is found or created and reused on later calls.
            if (texAmount <= 0.99)
            {
                Node cb = FindOrCreateNode("colorBlend", pattern.name() + "_cb", "colorBlend");
                while (cb["colors"].inputCount() < 2) cb["colors"].appendElement();
                cb["colors"][0]["blendMode"] = "normal";
                // Layer 0 carries the texture at opacity texAmount, so 0.5 mixes it half and half
                // with the solid rgba in layer 1.
                cb["colors"][0]["opacity"] = texAmount;
                cb["colors"][0]["color"] |= pattern.output("outColor");
                cb["colors"][1]["blendMode"] = "normal";
                cb["colors"][1]["color"] = rgba;
                // Scalar inputs take the blend's average, colour inputs its full colour.
                input |= cb.output(scalar ? "outAverage" : "outColor");
            }
        }
        void BlendTextureScalar(Input input, double value, double texAmount)
        {
            // The scalar becomes an opaque grey, so 0.3 is blended as (0.3, 0.3, 0.3, 1).
            BlendTexture(input, new Rgba(value, value, value, 1.0), texAmount, true);
        }
        #endregion

        #region internal structures
        internal class MeshInfo
        {
            public Rhino.Render.ChangeQueue.Mesh Mesh = null;
            public Guid MeshID = Guid.Empty;
            /// <summary>
            /// -1 marks count and added index as not yet set.
            /// </summary>
            public int MeshesCount = -1;
            public List<int> PolyCounts = new List<int>();
            public int IdxAdded = -1;
            public bool Written = false;
            /// <summary>
            /// Releases the mesh reference and marks it written; after this Mesh is null.
            /// </summary>
            public void Deref()
            {
                Mesh = null;
                Written = true;
            }
            public override string ToString() => MeshID.ToString();
        }
        internal class MultiMesh
        {
            public Guid ObjectID = Guid.Empty;
            public List<MeshInfo> Meshes = new List<MeshInfo>();
            public bool Written = false;
            /// <summary>
            /// Null when doc, its object table, or the object is missing.
            /// </summary>
            public RhinoObject GetObject(RhinoDoc doc) => doc?.Objects?.FindId(ObjectID);
            public void Deref()
            {
                // Every contained MeshInfo is dereferenced over a copy of the list, then the group
                // itself is marked written.
                Meshes.ToList().ForEach(x => x.Deref());
                Written = true;
            }
            public override string ToString() => ObjectID.ToString();
        }
        /// <summary>
        /// Pairs each mesh input with the hash last recorded for it, for MeshHashesUnchanged to
        /// compare.
        /// </summary>
        internal struct MeshInputs
        {
            public bella.Input polygonsInput;
            public bella.Input pointsInput;
            public bella.Input normalsInput;
            public bella.Input uvsInput;
            public ulong polygonsHash;
            public ulong pointsHash;
            public ulong normalsHash;
            public ulong uvsHash;
        }
        #endregion

    }

    /// <summary>
    /// Defined nowhere in the tree; written from its callers (EnvInfo.Equals and GetHashCode).
    /// Equals is false for a null or differently typed obj; Hash combines the values' hash codes.
    /// </summary>
    internal static class Impl
    {
        public static bool Equals<T>(T self, object obj, Func<T, T, bool> equal) where T : class
        {
            return obj is T other && equal(self, other);
        }
        public static int Hash(params object[] values)
        {
            int hash = 17;
            // Each value folds in as hash*31 plus its hash code, with null adding 0. Hash(null,
            // null) is 17*31*31 = 16337, and overflow wraps under C#'s default unchecked
            // arithmetic.
            foreach (var v in values) hash = hash * 31 + (v?.GetHashCode() ?? 0);
            return hash;
        }
    }
}
