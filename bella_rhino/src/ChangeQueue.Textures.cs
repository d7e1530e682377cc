/*
 * Turns the texture slots of Rhino render materials into bella scene nodes. TexInfo lookups and
 * GetMapType read each slot's on/off state, projection and alpha setting, and GetMaterialType
 * sorts a material into a MaterialType. The Apply* and Uber* builders then wire file, bump or
 * normal-map nodes into a material input, adding a texform for UV placement and, where needed, a
 * desaturating rgbXform or a colorBlend. Each chain's node names come from the material node's
 * name plus a fixed suffix, so a later call with a missing file can remove those same nodes by
 * name. The builders share _scene, _doc and _scale, and UV channel links are kept in _uvLinking
 * under the _uvLinkingSync lock.
 */
using System;
using System.Linq;

using Rhino;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.Render.ChangeQueue;
using Rhino.Render.Fields;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

namespace bella_rhino
{
    internal partial class ChangeQueue : Rhino.Render.ChangeQueue.ChangeQueue   //Rhino's
    {
        /// <summary>
        /// The material is first resolved through BellaMaterial.FindRenderMaterial with true, and a
        /// null result makes the method return null instead of an empty TexInfo.
        /// </summary>
        TexInfo GetTexInfo(RenderMaterial rm, RenderMaterial.StandardChildSlots textureType)
        {
            rm = BellaMaterial.FindRenderMaterial(rm, true, _doc);
            if (rm == null)
                return null;

            TexInfo ret = new TexInfo();

            // With a native pointer, the usage-based getters are used. Otherwise the child slot is
            // looked up by a fixed name: Diffuse maps to "bitmap-texture" and every other usage,
            // Bump included, maps to "bump-texture".
            if (rm.CppPointer != IntPtr.Zero)
            {
                ret.on = rm.GetTextureOnFromUsage(textureType);
                ret.rtex = rm.GetTextureFromUsage(textureType);
            }
            else
            {
                string childSlotName = (textureType == RenderMaterial.StandardChildSlots.Diffuse) ? "bitmap-texture" : "bump-texture";
                ret.rtex = rm.FindChild(childSlotName) as RenderTexture;
                ret.on = rm.ChildSlotOn(childSlotName);
            }

            // mapType stays None when there is no texture. Wcs maps to Plane, WcsBox maps to Box,
            // and any other projection maps to None. useAlpha comes from the "use-alpha-channel"
            // field and defaults to false.
            ret.mapType = MapType.MapType_None;
            if (ret.rtex != null)
            {
                switch (ret.rtex.GetProjectionMode())
                {
                    case TextureProjectionMode.Wcs: ret.mapType = MapType.MapType_Plane; break;
                    case TextureProjectionMode.WcsBox: ret.mapType = MapType.MapType_Box; break;
                    default: ret.mapType = MapType.MapType_None; break;
                }
                ret.useAlpha = ret.rtex.Fields.Get("use-alpha-channel", false);
            }
            return ret;
        }
        TexInfo GetDiffTexInfo(RenderMaterial rm) { return GetTexInfo(rm, RenderMaterial.StandardChildSlots.Diffuse); }
        TexInfo GetBumpTexInfo(RenderMaterial rm) { return GetTexInfo(rm, RenderMaterial.StandardChildSlots.Bump); }

        /// <summary>
        /// The diffuse slot takes precedence over bump. Its map type is returned only when the slot
        /// is on and not None, and bump is tried next. For example, a diffuse slot that is off with
        /// Wcs and a bump slot that is on with WcsBox gives Box.
        /// </summary>
        MapType GetMapType(RenderMaterial rm)
        {
            rm = BellaMaterial.FindRenderMaterial(rm, false, _doc);
            if (rm == null)
                return MapType.MapType_None;
            TexInfo tex = GetDiffTexInfo(rm);
            if (tex != null && tex.on && tex.mapType != MapType.MapType_None)
                return tex.mapType;
            tex = GetBumpTexInfo(rm);
            if (tex != null && tex.on && tex.mapType != MapType.MapType_None)
                return tex.mapType;
            return MapType.MapType_None;
        }

        /// <summary>
        /// An exact TypeId entry in materialTypes wins. After that the "smells like" tests run in a
        /// fixed order: metal, gem, glass, plastic, paint, plaster. The first match decides, so a
        /// material reporting both metal and glass becomes RhinoMetal. Anything unmatched is
        /// RhinoCustom.
        /// </summary>
        static MaterialType GetMaterialType(RenderMaterial rm)
        {
            if (materialTypes.ContainsKey(rm.TypeId))
                return materialTypes[rm.TypeId];
            if (rm.SmellsLikeMetal || rm.SmellsLikeTexturedMetal)
                return MaterialType.RhinoMetal;
            if (rm.SmellsLikeGem || rm.SmellsLikeTexturedGem)
                return MaterialType.RhinoGem;
            if (rm.SmellsLikeGlass || rm.SmellsLikeTexturedGlass)
                return MaterialType.RhinoGlass;
            if (rm.SmellsLikePlastic || rm.SmellsLikeTexturedPlastic)
                return MaterialType.RhinoPlastic;
            if (rm.SmellsLikePaint || rm.SmellsLikeTexturedPaint)
                return MaterialType.RhinoPaint;
            if (rm.SmellsLikePlaster || rm.SmellsLikeTexturedPlaster)
                return MaterialType.RhinoPlaster;
            return MaterialType.RhinoCustom;
        }

        /// <summary>
        /// Only a BellaTexture produces a node. Its settings are copied with the given xform, and
        /// its outColor drives the input. For null, non-bella textures or a null node, the input is
        /// disconnected and false is returned so the caller can fall back to a file texture.
        /// </summary>
        bool ApplyBellaTexture(bella.Scene scene, bella.Node xform, RenderTexture tex, bella.Input input)
        {
            BellaTexture bTex = tex as BellaTexture;
            if (bTex != null)
            {
                bella.Node texNode = Builder.CreateNode(scene, bTex.NodeType, bTex);
                if (!bella.bella.isNull(texNode))
                {
                    bTex.CopyToNode(texNode, xform, _doc);
                    input.connect(texNode.output("outColor"));
                    return true;
                }
            }
            input.disconnect();
            return false;
        }

        /// <summary>
        /// A null texture resets the node to surface projection in uniform space with no UV input.
        /// Otherwise the projection is "planar" for Wcs, "cubic" for WcsBox, and "surface" for
        /// anything else.
        /// </summary>
        public static void TranslateTexture(bella.Node texOrPbr, bella.Node texform, RenderTexture rtex, double scale)
        {
            if (rtex == null)
            {
                texOrPbr["uvCoord"].disconnect();
                texOrPbr["projection"] = "surface";
                texOrPbr["space"] = "uniform";
            }
            else
            {
                string projection = "surface";
                if (rtex.GetProjectionMode() == TextureProjectionMode.Wcs)
                    projection = "planar";
                if (rtex.GetProjectionMode() == TextureProjectionMode.WcsBox)
                    projection = "cubic";

                // Obtain simulated texture information.
                var sim = rtex.SimulatedTexture(Rhino.Render.RenderTexture.TextureGeneration.Allow);
                // These simulated-texture values are only starting points; the "rdk-texture-*"
                // fields below override them when present.
                Vector2d repeat = sim.Repeat;
                Vector2d offset = sim.Offset;
                double rotation = sim.Rotation;

                bella.Mat4 tm = bella.Mat4.Identity;
                Vector3d texSize = Vector3d.Zero, texRepeat = Vector3d.Zero, texOffset = Vector3d.Zero, texRot = Vector3d.Zero;
                // For planar or cubic projection, texture size goes onto the diagonal of the
                // transform tm. Repeat is then forced to 1 so tiling is not applied a second time
                // through the texform. The size field takes precedence over the repeat field, and
                // the Z diagonal reuses the Y value. Example: size (2,3) with scale 10 gives a
                // diagonal of 20, 30, 30. Repeat (4,4) with scale 1 gives 0.25 on each axis.
                if (projection != "surface")
                {
                    if (rtex.Fields?.TryGetValue("rdk-texture-size", out texSize) ?? false)
                    {
                        tm.v0.x = texSize.X * scale;
                        tm.v1.y = texSize.Y * scale;
                        tm.v2.z = texSize.Y * scale;
                        repeat.X = 1.0;
                        repeat.Y = 1.0;
                    }
                    else if (rtex.Fields?.TryGetValue("rdk-texture-repeat", out texRepeat) ?? false)
                    {
                        tm.v0.x = (1.0 / texRepeat.X) * scale;
                        tm.v1.y = (1.0 / texRepeat.Y) * scale;
                        tm.v2.z = (1.0 / texRepeat.Y) * scale;
                        repeat.X = 1.0;
                        repeat.Y = 1.0;
                    }
                    // The world offset is expressed in texture-size units by dividing by the
                    // diagonal. If neither size nor repeat was found, tm is still identity and the
                    // divisor is 1. Example: offset X 5, scale 10 and diagonal 20 give 2.5.
                    if (rtex.Fields?.TryGetValue("rdk-texture-offset", out texOffset) ?? false)
                    {
                        offset.X = texOffset.X * scale / tm.v0.x;
                        offset.Y = texOffset.Y * scale / tm.v1.y;
                    }
                }
                else
                {
                    // Surface projection uses no matrix; repeat and offset are taken straight from
                    // the fields.
                    if (rtex.Fields?.TryGetValue("rdk-texture-repeat", out texRepeat) ?? false)
                        repeat = new Vector2d() { X = texRepeat.X, Y = texRepeat.Y };
                    if (rtex.Fields?.TryGetValue("rdk-texture-offset", out texOffset) ?? false)
                        offset = new Vector2d() { X = texOffset.X, Y = texOffset.Y };
                }
                // When the rotation field exists, only its Z component is used as the rotation
                // angle.
                if (rtex.Fields?.TryGetValue("rdk-texture-rotation", out texRot) ?? false)
                    rotation = texRot.Z;

                // For planar or cubic projection, the offset is shifted by half a tile and Y is
                // negated before both are scaled by repeat. Example: offset (0.25, 0.1) with
                // repeat (1, 1) gives (0.75, -0.6). The surface branch only negates Y: offset
                // (0.1, 0.2) with repeat (2, 3) gives (0.2, -0.6).
                if (projection != "surface")
                {
                    texform["repeat"] = new bella.Vec2() { x = repeat.X, y = repeat.Y };
                    texform["offset"] = new bella.Vec2() { x = (offset.X + 0.5) * repeat.X, y = (-offset.Y + -0.5) * repeat.Y };
                    texform["rotate"] = rotation;
                    texform["center"] = new bella.Vec2() { x = 0.0, y = 1.0 };
                    texform["mode"] = "decal";
                }
                else
                {
                    texform["repeat"] = new bella.Vec2() { x = repeat.X, y = repeat.Y };
                    texform["offset"] = new bella.Vec2() { x = (offset.X) * repeat.X, y = -(offset.Y) * repeat.Y };
                    texform["rotate"] = rotation;
                    texform["center"] = new bella.Vec2() { x = 0.0, y = 1.0 };
                    texform["mode"] = "decal";
                }
                // The texform's outUV drives the node's UVs, in world space, with tm as the
                // transform. For surface projection tm stays identity.
                texOrPbr["uvCoord"].connect(texform.output("outUV"));
                texOrPbr["projection"] = projection;
                texOrPbr["space"] = "world";
                texOrPbr["xform"] = tm;
            }
        }

        /// <summary>
        /// When no texform name is given, the node's own name plus "_texform" is used. A null
        /// texture gets the same reset as the null branch of TranslateTexture, and no texform is
        /// touched.
        /// </summary>
        void ApplyRhinoTex(bella.Node texOrPbr, RenderTexture tex, string texformName = "")
        {
            if (tex != null)
            {
                if (string.IsNullOrWhiteSpace(texformName))
                    texformName = texOrPbr.name() + "_texform";
                bella.Node texform = FindOrCreateNode("texform", texformName);
                TranslateTexture(texOrPbr, texform, tex, _scale);
            }
            else
            {
                texOrPbr["uvCoord"].disconnect();
                texOrPbr["projection"] = "surface";
                texOrPbr["space"] = "uniform";
            }
        }

        /// <summary>
        /// Builds the diffuse chain: a fileTexture node, an optional desaturating rgbXform, and an
        /// optional colorBlend when the amount is below 1. Names are the input node's name plus
        /// "_df", "_dt", "_dx" and "_cb". The texform itself is created under the "_dt" name
        /// through ApplyRhinoTex.
        /// </summary>
        void ApplySimDiffTexture(bool doOpacity, RenderTexture realTex, RenderTexture tex, string path, double amt, bella.Input input, bella.Node xform)
        {
            string matName = input.node().name();
            string fileTexName = matName + "_df";
            string texformName = matName + "_dp";
            string rgbxformName = matName + "_dt";
            string satXformName = matName + "_dx";
            string colorBlendName = matName + "_cb";

            // A null input or a file that does not exist (an empty path included) tears down every
            // node under these names and disconnects the input, so no stale chain keeps feeding
            // the material.
            if (bella.bella.isNull(input) || !System.IO.File.Exists(path))
            {
                _scene?.removeNode(fileTexName);
                _scene?.removeNode(texformName);
                _scene?.removeNode(rgbxformName);
                _scene?.removeNode(satXformName);
                _scene?.removeNode(colorBlendName);
                if(!bella.bella.isNull(input))
                    input.disconnect();
                return;
            }

            bool greyScale = false;

            // These settings come from the real texture's top-level parent. Opacity survives only
            // if the caller asked for it, "alpha-transparency" is true, and the bitmap loads with
            // the HasAlpha flag set. A load failure turns opacity off.
            var topLevel = realTex?.TopLevelParent;
            if (topLevel != null)
            {
                if (doOpacity) doOpacity = topLevel.Fields.Get("alpha-transparency", false);
                if (doOpacity)
                {
                    try
                    {
                        using (Bitmap btest = new Bitmap(path))
                        {
                            doOpacity = ((btest.Flags & (int)ImageFlags.HasAlpha) == (int)ImageFlags.HasAlpha);
                        };
                    }
                    catch (Exception) { doOpacity = false; };
                }

                greyScale = topLevel.Fields.Get("rdk-texture-adjust-grayscale", false);
            }

            bella.Node texNode = FindOrCreateNode("fileTexture", fileTexName);

            // Colour space is "linear" when the texture (the real one if present) reports linear.
            // Otherwise it is "sRGB" for paths containing "rdk" and ending in ".tiff", and "auto"
            // for everything else.
            bool hasRdk = (path.ToLowerInvariant().Contains("rdk") && path.ToLowerInvariant().EndsWith(".tiff"));

            texNode.setPath(path);
            texNode["orientation"] = "useExif";
            texNode["colorSpace"] = (realTex ?? tex)?.IsLinear() == true ? "linear" : hasRdk ? "sRGB" : "auto";
            // rgbxformName is passed as the texform name, so the texform is named with the "_dt"
            // suffix.
            ApplyRhinoTex(texNode, tex, rgbxformName);

            // colorNode tracks which node supplies the final colour: the file texture, or the
            // desaturate node when greyscale is on.
            bella.Node colorNode = texNode;
            if (greyScale)
            {
                bella.Node rgbXformNode = FindOrCreateNode("rgbXform", satXformName);
                rgbXformNode["saturation"] = -1.0;
                rgbXformNode.input("map").connect(texNode.output("outColor"));
                // The greyscale path sends colour through a desaturate node, which also feeds the
                // blend or plain connection below.
                input.connect(rgbXformNode.output("outColor"));
                // With greyscale on, saturation -1 removes all colour; the blend or final
                // connection below reads from this node.
                colorNode = rgbXformNode;
            }
            else
                input.connect(texNode.output("outColor"));

            // Opacity is wired from the file texture's alpha, not from the desaturated or blended
            // colour.
            if (doOpacity)
                input.node()["opacity"].connect(texNode.output("outAlpha"));

            // Below full strength, layer 0 is the texture colour at opacity amt and layer 1 is the
            // input's constant colour at full opacity. For example, amt 0.3 puts the texture over
            // the base colour at 30%. One element is appended when the list has fewer than two.
            if (amt < 1.0)
            {
                bella.Node cBlendNode = FindOrCreateNode("colorBlend", colorBlendName);
                if (cBlendNode["colors"].inputCount() < 2)
                    cBlendNode["colors"].appendElement();
                cBlendNode["colors"][0U]["blendMode"] = "normal";
                cBlendNode["colors"][0U]["opacity"] = amt;
                cBlendNode["colors"][0U]["color"].connect(colorNode.output("outColor"));
                cBlendNode["colors"][1U]["blendMode"] = "normal";
                cBlendNode["colors"][1U]["opacity"] = 1.0;
                cBlendNode["colors"][1U]["color"] = input.asRgba();
                input.connect(cBlendNode.output("outColor"));
                // texNode now points at the blend node, so the UV channel entry below references
                // the blend rather than the file texture.
                texNode = cBlendNode;
            }
			else
            {
                input.connect(colorNode.output("outColor"));
            }

            // Only mapping channels above 1 are recorded on xform, and only if it has "channels".
            // The first element is reused while its texture is empty; otherwise one is appended.
            // The channel is clamped to 0–16, so channel 2 gives "uv2" and channel 20 gives
            // "uv16".
            int channel = (tex != null) ? tex.GetMappingChannel() : 1;
            if (channel > 1 && xform.hasInput("channels"))
            {
                var ch = bella.bella.isNull(xform["channels"][0U]["texture"].asNode()) ? xform["channels"][0U] : xform["channels"].appendElement();
                ch["channel"] = string.Format("uv{0}", Extensions.Clamp(channel, 0, 16));
                ch["texture"] = texNode;
            }
        }

        /// <summary>
        /// Mirrors the diffuse chain under "_of"/"_ot"/"_ob" names, but sets strictAlpha false and
        /// feeds the input from the alpha output. It never checks for an alpha flag, never
        /// desaturates, and sets no colour space.
        /// </summary>
        void ApplySimOpacityTexture(bool doOpacity, RenderTexture realTex, RenderTexture tex, string path, double amt, bella.Input input, bella.Node xform)
        {
            string matName = input.node().name();
            string fileTexName = matName + "_of";
            string texformName = matName + "_op";
            string rgbxformName = matName + "_ot";
            string satXformName = matName + "_ox";
            string colorBlendName = matName + "_ob";

            if (bella.bella.isNull(input) || !System.IO.File.Exists(path))
            {
                _scene?.removeNode(fileTexName);
                _scene?.removeNode(texformName);
                _scene?.removeNode(rgbxformName);
                _scene?.removeNode(satXformName);
                _scene?.removeNode(colorBlendName);
                if (!bella.bella.isNull(input))
                    input.disconnect();
                return;
            }

            bella.Node texNode = FindOrCreateNode("fileTexture", fileTexName);

            bool hasRdk = (path.ToLowerInvariant().Contains("rdk") && path.ToLowerInvariant().EndsWith(".tiff"));

            texNode.setPath(path);
            texNode["orientation"] = "useExif";
            texNode["strictAlpha"] = false;
            ApplyRhinoTex(texNode, tex, rgbxformName);

            if (amt < 1.0)
            {
                bella.Node cBlendNode = FindOrCreateNode("colorBlend", colorBlendName);
                if (cBlendNode["colors"].inputCount() < 2)
                    cBlendNode["colors"].appendElement();
                cBlendNode["colors"][0U]["blendMode"] = "normal";
                cBlendNode["colors"][0U]["opacity"] = amt;
                cBlendNode["colors"][0U]["color"].connect(texNode.output("outColor"));
                cBlendNode["colors"][1U]["blendMode"] = "normal";
                cBlendNode["colors"][1U]["opacity"] = 1.0;
                cBlendNode["colors"][1U]["color"] = input.asRgba();
                // In the blend case the input reads the blend node's outAlpha rather than its
                // colour.
                input.connect(cBlendNode.output("outAlpha"));
                texNode = cBlendNode;
            }
			else
            {
                input.connect(texNode.output("outAlpha"));
            }

            int channel = (tex != null) ? tex.GetMappingChannel() : 1;
            if (channel > 1 && xform.hasInput("channels"))
            {
                var ch = bella.bella.isNull(xform["channels"][0U]["texture"].asNode()) ? xform["channels"][0U] : xform["channels"].appendElement();
                ch["channel"] = string.Format("uv{0}", Extensions.Clamp(channel, 0, 16));
                ch["texture"] = texNode;
            }
        }

        /// <summary>
        /// A texture counts as a normal map when its path contains "normal" or the texture reports
        /// IsNormalMap. That choice picks the node type and its name ("_n" for normal maps, "_b"
        /// for bump maps). The teardown removes both names.
        /// </summary>
        void ApplySimBumpTexture(RenderTexture realTex, RenderTexture tex, string path, double bumpAmt, bella.Input input, bella.Node xform)
        {
            bool isNormalMap = path?.ToLowerInvariant().Contains("normal") ?? false;
            if (tex?.IsNormalMap() ?? false)
                isNormalMap = true;

            string matName = input.node().name();
            string fileTexName = matName + "_b";
            string normalmapNodename = matName + "_n";
            string texformName = matName + "_np";
            string rgbxformName = matName + "_nt";

            if (bella.bella.isNull(input) || !System.IO.File.Exists(path))
            {
                _scene?.removeNode(fileTexName);
                _scene?.removeNode(normalmapNodename);
                _scene?.removeNode(texformName);
                _scene?.removeNode(rgbxformName);
                if (!bella.bella.isNull(input))
                    input.disconnect();
                return;
            }

            bella.Node texNode = FindOrCreateNode(isNormalMap ? "normalMap" : "bumpMap", isNormalMap ? normalmapNodename : fileTexName);

            texNode.setPath(path);
            // Both kinds are read as linear data. Normal maps use no interpolation, while bump
            // maps use bicubic.
            texNode["colorSpace"] = "linear";
            texNode["interpolation"] = isNormalMap ? "none" : "bicubic";
            texNode["orientation"] = "useExif";
            // Normal maps keep strength 1. Bump strength is bumpAmt / 400, so an amount of 100
            // gives 0.25.
            texNode["strength"] = isNormalMap ? 1.0 : bumpAmt / 400.0;
            ApplyRhinoTex(texNode, tex, rgbxformName);

            input.connect(texNode.findOutput("outNormal"));

            int channel = (tex != null) ? tex.GetMappingChannel() : 1;
            if (channel > 1 && xform.hasInput("channels"))
            {
                var ch = bella.bella.isNull(xform["channels"][0U]["texture"].asNode()) ? xform["channels"][0U] : xform["channels"].appendElement();
                ch["channel"] = string.Format("uv{0}", Extensions.Clamp(channel, 0, 16));
                ch["texture"] = texNode;
            }
        }

        /// <summary>
        /// The cached node is used only when the stored hash for rm.Id equals the current
        /// RenderHash and the node still exists in the scene. The bool cast tests whether the node
        /// is valid.
        /// </summary>
        bella.Node GetExistingMaterial(RenderMaterial rm, bool searchByName)
        {
            if (rm == null)
                return null;

            if (_materialHashes.ContainsKey(rm.Id) && _materialHashes[rm.Id] == rm.RenderHash)
            {
                bella.Node found = _scene.findNode(_materialNodes[rm.Id]);
                if ((bool)found)
                {
                    DebugOut("return existing {0}", found.name());
                    return found;
                }
            }

            // With searchByName, the content-derived name is tried before the material's display
            // name; null is returned if neither is found.
            if (searchByName)
            {
                bella.Node found = _scene.findNode(util.NameFromContent(rm));
                if (!(bool)found)
                    found = _scene.findNode(rm.Name);

                if ((bool)found)
                {
                    DebugOut("return existing {0}", found.name());
                    return found;
                }
            }
            return null;
        }

            /// <summary>
            /// The material's own diffuse texture is checked before the resolved one, so a bella
            /// texture on either counts. rm itself must not be null here.
            /// </summary>
            public bool UsesBellaDiffTex(RenderMaterial rm)
        {
            RenderTexture tex = rm.GetTextureFromUsage(RenderMaterial.StandardChildSlots.Diffuse);
            if (tex is BellaTexture)
                return true;

            rm = BellaMaterial.FindRenderMaterial(rm, true, _doc);
            tex = rm?.GetTextureFromUsage(RenderMaterial.StandardChildSlots.Diffuse);
            return tex is BellaTexture;
        }

        /// <summary>
        /// Same two-step check as the diffuse variant, using the bump slot.
        /// </summary>
        public bool UsesBellaBumpTex(RenderMaterial rm)
        {
            RenderTexture tex = rm.GetTextureFromUsage(RenderMaterial.StandardChildSlots.Bump);
            if (tex is BellaTexture)
                return true;

            rm = BellaMaterial.FindRenderMaterial(rm, true, _doc);
            tex = rm?.GetTextureFromUsage(RenderMaterial.StandardChildSlots.Bump);
            return tex is BellaTexture;
        }

        /// <summary>
        /// Entries are keyed by RenderHash, so materials with the same hash share one entry and the
        /// last recorded xform wins. A null material or empty xform records nothing.
        /// </summary>
        void RecordUvLinkingInfo(RenderMaterial rm, bella.Node xform)
        {
            if (rm == null || bella.bella.isNull(xform))
                return;

            lock (_uvLinkingSync)
            {
                if (!_uvLinking.ContainsKey(rm.RenderHash))
                    _uvLinking.Add(rm.RenderHash, bella.Node.Empty);
                _uvLinking[rm.RenderHash] = xform;
            }
        }
        /// <summary>
        /// Copies the recorded xform's channel list onto this xform. The target list is cleared,
        /// index 0 is reused, and the rest are appended; three recorded entries give element 0 plus
        /// two appended. Nothing happens unless both xforms have "channels" and a record exists.
        /// </summary>
        void ApplyUvLinkingInfo(RenderMaterial rm, bella.Node xform)
        {
            if (rm == null || !xform.hasInput("channels"))
                return;

            lock (_uvLinkingSync)
            {
                if (!_uvLinking.ContainsKey(rm.RenderHash))
                    return;
                if (!_uvLinking[rm.RenderHash].hasInput("channels"))
                    return;
                var from = _uvLinking[rm.RenderHash]["channels"];
                var to = xform["channels"];
                to.clearInputs();
                for (ulong j = 0; j < from.inputCount(); ++j)
                {
                    var ch = j == 0 ? to[0U] : to.appendElement();
                    ch["channel"].set(from[j]["channel"]);
                    ch["texture"].set(from[j]["texture"]);
                }
            }
        }

        /// <summary>
        /// Returns the typed field value when TryGetValue finds it, and def otherwise.
        /// </summary>
        static T GetFieldValue<T>(FieldDictionary fields, string key, T def)
        {
            T val;
            if (fields.TryGetValue<T>(key, out val))
                return val;
            return def;
        }

        /// <summary>
        /// Like ApplyBellaTexture, but it connects the requested output. A request for "outAverage"
        /// is switched to "outValue" when the node has a Vec3 "outValue".
        /// </summary>
        bool UberBellaTexture(bella.Scene scene, bella.Node xform, string uberChannel, RenderTexture tex, bella.Input input, string output, bool invert)
        {
            BellaTexture bTex = tex as BellaTexture;
            if (bTex != null)
            {
                bella.Node texNode = Builder.CreateNode(scene, bTex.NodeType, bTex);
                if ((bool)texNode)
                {
                    bTex.CopyToNode(texNode, xform, _doc);
                    if (output == "outAverage" && texNode.hasOutput("outValue", bella.AttrType.Vec3))
                        output = "outValue";
                    input.connect(texNode.output(output));
                    return true;
                }
            }
            input.disconnect();
            return false;
        }

        /// <summary>
        /// Names include the uber channel, so each channel of one material gets its own chain;
        /// material "m" with channel "base" gives "m_base_df". Unlike the diffuse builder, there is
        /// no blend step, and an invert flag is supported.
        /// </summary>
        void UberRhinoTexture(bool doOpacity, bella.Node xform, string uberChannel, RenderTexture realTex, RenderTexture tex, string path, bella.Input input, string output, bool invert)
        {
            string matName = input.node().name();
            string fileTexName = matName + "_" + uberChannel + "_df";
            string texformName = matName + "_" + uberChannel + "_dp";
            string rgbxformName = matName + "_" + uberChannel + "_dt";
            string satXformName = matName + "_" + uberChannel + "_dx";

            // The same teardown as the other builders applies, limited to this channel's names.
            if (bella.bella.isNull(input) || !System.IO.File.Exists(path))
            {
                _scene?.removeNode(fileTexName);
                _scene?.removeNode(texformName);
                _scene?.removeNode(rgbxformName);
                _scene?.removeNode(satXformName);
                if (!bella.bella.isNull(input))
                    input.disconnect();
                return;
            }

            bool greyScale = false;

            var topLevel = realTex?.TopLevelParent;
            if (topLevel != null)
            {
                if (doOpacity)
                    doOpacity = topLevel.Fields.Get("alpha-transparency", false);
                if (doOpacity)
                {
                    try
                    {
                        using (Bitmap btest = new Bitmap(path))
                        {
                            doOpacity = ((btest.Flags & (int)ImageFlags.HasAlpha) == (int)ImageFlags.HasAlpha);
                        };
                    }
                    catch (Exception)
                    {
                        doOpacity = false;
                    }
                };

                greyScale = topLevel.Fields.Get("rdk-texture-adjust-grayscale", false);
            }

            bella.Node texNode = FindOrCreateNode("fileTexture", fileTexName);

            bool hasRdk = (path.ToLowerInvariant().Contains("rdk") && path.ToLowerInvariant().EndsWith(".tiff"));

            texNode.setPath(path);
            texNode["orientation"] = "useExif";
            texNode["colorSpace"] = (realTex ?? tex)?.IsLinear() == true ? "linear" : hasRdk ? "sRGB" : "auto";
            if (invert)
                texNode["invert"] = true;
            // Bicubic interpolation is set only when the reported outRes x is at most 1024; larger
            // images keep the node's default.
            if (texNode.output("outRes").asVec2().x <= 1024.0)
                texNode["interpolation"] = "bicubic";
            ApplyRhinoTex(texNode, tex, rgbxformName);

            // The output name is resolved against whichever node ends the chain, so the
            // "outAverage" to "outValue" swap checks the desaturate node when greyscale is on.
            if (greyScale)
            {
                bella.Node rgbXformNode = FindOrCreateNode("rgbXform", satXformName);
                rgbXformNode["saturation"] = -1.0;
                rgbXformNode.input("map").connect(texNode.findOutput("outColor"));
                if (output == "outAverage" && rgbXformNode.hasOutput("outValue", bella.AttrType.Vec3))
                    output = "outValue";
                input.connect(rgbXformNode.findOutput(output));
            }
            else
            {
                if (output == "outAverage" && texNode.hasOutput("outValue", bella.AttrType.Vec3))
                    output = "outValue";
                input.connect(texNode.findOutput(output));
            }

            // Opacity again comes from the file texture's alpha output.
            if (doOpacity)
                input.node()["opacity"].connect(texNode.findOutput("outAlpha"));

            int channel = (tex != null) ? tex.GetMappingChannel() : 1;
            if (channel > 1 && xform.hasInput("channels"))
            {
                var ch = bella.bella.isNull(xform["channels"][0U]["texture"].asNode()) ? xform["channels"][0U] : xform["channels"].appendElement();
                ch["channel"] = string.Format("uv{0}", Extensions.Clamp(channel, 0, 16));
                ch["texture"] = texNode;
            }
        }

        /// <summary>
        /// flipGreen can come from the caller or from texture notes containing "flipgreen" or
        /// "flipy". A set flipGreen also forces normal-map treatment, even when the path lacks
        /// "normal".
        /// </summary>
        void UberRhinoBumpTexture(bella.Node xform, string uberChannel, RenderTexture realTex, RenderTexture tex, string path, bella.Input input, double bumpAmt, bool invert, bool flipGreen)
        {
            if (!flipGreen)
            {
                string notes = (realTex?.Notes ?? tex?.Notes)?.ToLowerInvariant();
                flipGreen = notes?.Contains("flipgreen") == true || (notes?.Contains("flipy") ?? false);
            }

            bool isNormalMap = flipGreen || (path?.ToLowerInvariant().Contains("normal") ?? false);

            string matName = input.node().name();
            string fileTexName = matName + "_" + uberChannel + "_b";
            string normalmapNodename = matName + "_" + uberChannel + "_n";
            string texformName = matName + "_" + uberChannel + "_np";
            string rgbxformName = matName + "_" + uberChannel + "_nt";

            if (bella.bella.isNull(input) || !System.IO.File.Exists(path))
            {
                _scene?.removeNode(fileTexName);
                _scene?.removeNode(normalmapNodename);
                _scene?.removeNode(texformName);
                _scene?.removeNode(rgbxformName);
                if (!bella.bella.isNull(input))
                    input.disconnect();
                return;
            }

            bella.Node texNode = FindOrCreateNode(isNormalMap ? "normalMap" : "bumpMap", isNormalMap ? normalmapNodename : fileTexName);

            texNode.setPath(path);
            texNode["colorSpace"] = "linear";
            texNode["interpolation"] = isNormalMap ? "none" : "bicubic";
            texNode["orientation"] = "useExif";
            // Bump strength here is bumpAmt * 0.02, so an amount of 50 gives 1.0. The flipGreen
            // attribute is written only on normal maps.
            texNode["strength"] = isNormalMap ? 1.0 : bumpAmt * 0.02;
            if (isNormalMap && flipGreen)
                texNode["flipGreen"] = true;
            ApplyRhinoTex(texNode, tex, rgbxformName);

            input.connect(texNode.findOutput("outNormal"));

            int channel = (tex != null) ? tex.GetMappingChannel() : 1;
            if (channel > 1 && xform.hasInput("channels"))
            {
                var ch = bella.bella.isNull(xform["channels"][0U]["texture"].asNode()) ? xform["channels"][0U] : xform["channels"].appendElement();
                ch["channel"] = string.Format("uv{0}", Extensions.Clamp(channel, 0, 16));
                ch["texture"] = texNode;
            }
        }

        /// <summary>
        /// True only when the resolved material has a texture in the slot and that slot is on.
        /// </summary>
        bool HaveTexture(RenderMaterial rm, string slotName)
        {
            var realRm = BellaMaterial.FindRenderMaterial(rm, true, _doc);
            var tex = realRm?.FindChild(slotName) as RenderTexture;
            var on = realRm?.ChildSlotOn(slotName) ?? false;
            return tex != null && on;
        }
        /// <summary>
        /// Requires the "use-alpha-channel" field to exist and be true; the default passed to Get
        /// only matters if the field disappears between the two calls.
        /// </summary>
        static bool UseAlphaChannel(RenderTexture tex)
        {
            return tex?.Fields?.ContainsField("use-alpha-channel") == true && tex?.Fields?.Get("use-alpha-channel", true) == true;
        }
        /// <summary>
        /// GetPath resolves the raw "filename" field. GetSimPath returns the simulated texture's
        /// file, or an empty string when there is none.
        /// </summary>
        static string GetPath(RenderTexture tex) { return util.ResolvePath(tex?.Fields?.Get("filename", string.Empty) ?? "", null); }
        static string GetSimPath(RenderTexture tex) { return tex?.SimulatedTexture(RenderTexture.TextureGeneration.Allow)?.Filename ?? String.Empty; }

        /// <summary>
        /// Entry point for one uber channel. Both the base (false) and real (true) resolutions must
        /// succeed. A slot that is off disconnects the input, a bella texture is tried next, and
        /// file-based builders are the fallback.
        /// </summary>
        void UberTexture(RenderMaterial rm, string slotName, bella.Node xform, string uberChannel, bella.Input input, string output, bool invert = false)
        {
            var baseRm = BellaMaterial.FindRenderMaterial(rm, false, _doc);
            var realRm = BellaMaterial.FindRenderMaterial(rm, true, _doc);
            if (baseRm == null || realRm == null)
                return;

            var tex = realRm.FindChild(slotName) as RenderTexture;
            bool on = realRm.ChildSlotOn(slotName);

            if (!on)
            {
                input.disconnect();
                return;
            }

            bool applied = UberBellaTexture(_scene, xform, uberChannel, tex, input, output, invert);
            if (!applied)
            {
                RenderTexture realTex = null;
                string canonPath = string.Empty; bool realOn = false; double amount = 0.0;

                // With a native pointer, the texture comes from baseRm while on/off and amount
                // come from rm; otherwise all three come from rm.
                if (rm.CppPointer != IntPtr.Zero)
                {
                    realTex = baseRm.FindChild(slotName) as RenderTexture;
                    realOn = rm.ChildSlotOn(slotName);
                    amount = rm.ChildSlotAmount(slotName);
                }
                else
                {
                    realTex = rm.FindChild(slotName) as RenderTexture;
                    realOn = rm.ChildSlotOn(slotName);
                    amount = rm.ChildSlotAmount(slotName);
                }

                // The simulated texture's file is used by default, but HDR sources keep their
                // resolved original path. If the slot is off or empty, canonPath stays empty and
                // the builder tears its chain down.
                if (realOn && realTex != null)
                {
                    canonPath = GetSimPath(realTex);

                    string resolvedPath = GetPath(realTex);
                    if(IsHdr(resolvedPath))
                        canonPath = resolvedPath;
                }

                // Bump and displacement slots go to the bump builder, with notes taken from realRm
                // first. The slot texture from realRm fills the realTex parameter, and the texture
                // found above fills the tex parameter.
                if (slotName == pbr_bump || slotName == pbr_displacement)
                {
                    string notes = realRm?.Notes?.ToLowerInvariant() ?? baseRm?.Notes?.ToLowerInvariant();
                    bool flipGreen = notes?.Contains("flipgreen") == true || (notes?.Contains("flipy") ?? false);
                    UberRhinoBumpTexture(xform, uberChannel, tex, realTex, canonPath, input, amount, invert, flipGreen);
                }
                else
                {
                    // doOpacity is false here, so this path never wires the material's opacity.
                    bool doOpacity = false;
                    UberRhinoTexture(doOpacity, xform, uberChannel, tex, realTex, canonPath, input, output, invert);
                }
            }
        }
    }
}
