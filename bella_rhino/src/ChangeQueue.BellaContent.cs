/*
 * Translates Rhino render contents into bella scene nodes and finds a PBR texture set behind a
 * material's base colour. Each translator derives a node name from the content and reuses the node
 * of that name from FindNode, or creates one in _scene. It then has the matching BellaMaterial or
 * BellaTexture copy its values in with the given transform and sets the display name to the Rhino
 * name.
 */
using Eto.Drawing;
using Rhino;
using rd = Rhino.DocObjects;
using System;
using Rhino.DocObjects;
using bella;
using Rhino.Display;
using Rhino.Render.DataSources;
using Rhino.Runtime;
using System.Linq;
using Rhino.Render;
using Rhino.Geometry;
using Rhino.UI;
using System.IO;

namespace bella_rhino
{
    partial class ChangeQueue : Rhino.Render.ChangeQueue.ChangeQueue
    {
        /// <summary>
        /// Returns null unless rc is a grass material. A node returned by GetExistingMaterial is
        /// handed back unchanged, so CopyToNode runs only for nodes found by name or newly created.
        /// </summary>
        bella.Node TranslateGrassMat(RenderMaterial rc, Node xform)
        {
            if (rc == null) return null;
            if (rc.TypeId != Types.TypeIDFor("grass")) return null;

            var nGrassMat = GetExistingMaterial(rc, true);
            if (nGrassMat) return nGrassMat;

            var name = util.NameFromContent(rc);
            var nd = FindNode(name);
            var bMat = BellaMaterial.FindBellaMaterial(rc, _doc);

            if (bMat != null)
            {
                if (!nd)
                {
                    // A found node is reused whatever its type, but a new one is created only when
                    // the bella prototype is grass; otherwise null is returned.
                    if (bMat.Prototype.isTypeOf("grass"))
                    {
                        nd = Builder.CreateNode(_scene, "grass", name);
                    }
                    else return null;
                }
                bMat.CopyToNode(nd, xform, _doc);
                nd.setDisplayName(rc.Name);
                return nd;
            }
            return null;
        }

        /// <summary>
        /// Any texture with a BellaTexture counterpart is accepted, and a new node takes its type
        /// from that prototype.
        /// </summary>
        private bella.Node TranslateTexture(RenderTexture rc, Node xform = null)
        {
            if (rc == null) return null;
            // A null transform becomes Node.Empty before it reaches CopyToNode.
            if (xform == null) xform = Node.Empty;
            var name = util.NameFromContent(rc);
            var nd = FindNode(name);
            var bTex = BellaTexture.FindBellaTexture(rc, _doc);

            if (bTex != null)
            {
                if (!nd) nd = Builder.CreateNode(_scene, bTex.Prototype.type(), name);
                bTex.CopyToNode(nd, xform, _doc);
                nd.setDisplayName(rc.Name);
                return nd;
            }
            return null;
        }

        /// <summary>
        /// Follows TranslateGrassMat for displacementMap textures, without the GetExistingMaterial
        /// shortcut.
        /// </summary>
        private bella.Node TranslateDisplacementTex(RenderTexture rc, Node xform)
        {
            if (rc == null) return null;
            if (rc.TypeId != Types.TypeIDFor("displacementMap")) return null;

            var name = util.NameFromContent(rc);
            var nd = FindNode(name);
            var bTex = BellaTexture.FindBellaTexture(rc, _doc);

            if (bTex != null)
            {
                if (!nd)
                {
                    if (bTex.Prototype.isTypeOf("displacementMap"))
                    {
                        nd = Builder.CreateNode(_scene, "displacementMap", name);
                    }
                    else return null;
                }
                bTex.CopyToNode(nd, xform, _doc);
                nd.setDisplayName(rc.Name);
                return nd;
            }
            return null;
        }

        /// <summary>
        /// Every failing path returns an empty PbrTextureSet with tex left null; tex is set only
        /// alongside a set resolved from an existing file.
        /// </summary>
        private bella.PbrTextureSet GetPbrTextureSet(RenderMaterial rm, out RenderTexture tex)
        {
            tex = null;
            // A child material is replaced by its top-level parent, so the slot is read from the
            // whole material.
            rm = (rm?.TopLevelParent as RenderMaterial) ?? rm;
            if (rm == null) return new bella.PbrTextureSet();

            // A named material is swapped for the first document material with the same name;
            // blank names skip this lookup.
            var rendMat = string.IsNullOrWhiteSpace(rm.Name) ? null : _doc?.RenderMaterials?.FirstOrDefault(x => x.Name == rm.Name);
            if (rendMat != null) rm = rendMat;

            var mat = BellaMaterial.FindRenderMaterial(rm, false, _doc);
            var pbrmat = BellaMaterial.FindRenderMaterial(rm, true, _doc);

            if (mat == null || pbrmat == null) return new bella.PbrTextureSet();

            var pbrTexChild = pbrmat.FindChild(pbr_base_color) as RenderTexture;

            var pbrTexActive = pbrmat.ChildSlotOn(pbr_base_color);
            var pbrTexAmt = pbrmat.ChildSlotAmount(pbr_base_color);

            // The parent's slot is read only when the PBR version's base colour slot is on.
            if (pbrTexActive)
            {
                RenderTexture prntTexChild = null;
                bool prntTexActive = false;
                double prntTexAmt = 0;

                // With a native pointer, the texture child comes from the non-PBR lookup, while
                // the on state and amount still come from rm.
                if (rm.CppPointer != IntPtr.Zero)
                {
                    prntTexChild = mat.FindChild(pbr_base_color) as RenderTexture;
                    prntTexActive = rm.ChildSlotOn(pbr_base_color);
                    prntTexAmt = rm.ChildSlotAmount(pbr_base_color);
                }
                else
                {
                    prntTexChild = rm.FindChild(pbr_base_color) as RenderTexture;
                    prntTexActive = rm.ChildSlotOn(pbr_base_color);
                    prntTexAmt = rm.ChildSlotAmount(pbr_base_color);
                }

                if (prntTexActive && prntTexChild != null)
                {
                    var path = util.ResolvePath(prntTexChild.Fields.Get("filename", (string)null), null);
                    if (fs.Path.exists(path))
                    {
                        var pbrTex = new PbrTextureSet();
                        ulong texSetID = pbrTex.resolve(path);
                        // Only a set whose resolved id is above 1 and that has a colour map is
                        // returned, with its source texture in tex.
                        if (texSetID > 1 && pbrTex.hasColor())
                        {
                            tex = prntTexChild;
                            return pbrTex;
                        }
                    }
                }
            }
            return new PbrTextureSet();
        }
    }
}
