/*
 * Turns a Rhino RenderMaterial into a Bella material node, reusing the cached node when
 * GetExistingMaterial returns one and otherwise building it by one of three paths. The first is a
 * node-reference material, the second a Bella material that copies itself onto the node, and the
 * third a simulated-material translation that picks a node type from the material type and fills
 * its inputs from colours, fields and texture slots. Each building path stores the render hash and
 * node name in _materialHashes and _materialNodes under the material Id, and records UV linking
 * info; the cached path only applies that info again. Only the third path reads fields between
 * BeginChange and EndChange. Any exception ends an open change, is logged, and yields Node.Empty.
 */
using System;
using System.Diagnostics;
using System.Linq;
using bella;
using Eto.Forms;
using Material = Rhino.DocObjects.Material;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Render;
using Rhino.Render.ChangeQueue;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using Extensions = bella_rhino.Extensions;


namespace bella_rhino
{
  partial class ChangeQueue : Rhino.Render.ChangeQueue.ChangeQueue
  {
    /// <summary>
    /// Returns the Bella node for rm, or Node.Empty for a null material or on any exception; xform
    /// is the transform node that texture and UV linking calls attach to, and may be null.
    /// </summary>
    Node TranslateMaterial(Rhino.Render.RenderMaterial rm, Node xform = null)
    {
      // Tells the catch block whether rm is still inside BeginChange, so EndChange runs exactly
      // once whether or not an exception is thrown; the reference and Bella material paths never
      // set it.
      bool changing = false; // between BeginChange and EndChange
      try
      {
      
      // Gets the Bella material for this RenderMaterial.
      // If material doesn't exist insert it into an internal
      // map (that maps RhinoIDs->Bella materials) and in the scene.

      // RhinoIDs are needed because the address of the RenderMaterial
      // may change over time.

      // Bella materials are needed because some materials don't fit
      // the classic composite Uber model of:
      // diffuse + reflective/plastic + emission + transparent

      // If the RenderMaterial's hash changes, translate it again and
      // return the new node.
      if (rm == null)
        return Node.Empty;

      // Replacing null with Node.Empty lets the later calls on xform (hasInput, UV linking,
      // texture helpers) run without null checks.
      if (xform == null)
        xform = Node.Empty;

      // The second argument tells the lookup whether rm is a Bella or reference material. When a
      // node comes back, only the UV linking and the display name are refreshed and none of its
      // inputs are rewritten.
      Node node = GetExistingMaterial(rm, rm.IsBellaMaterialOrRefMaterial());
      if (node)
      {
        // The cached path applies the UV linking info that was stored by RecordUvLinkingInfo when
        // the node was built.
        ApplyUvLinkingInfo(rm, xform);
        node.setDisplayName(rm.Name); // Set name just in case it's been changed since last preview.
        return node;
      }

      // Before a rebuild, the inputs of the transform's channels are cleared so that links from an
      // earlier translation do not pile up; this is skipped when the transform has no channels
      // input.
      if (xform.hasInput("channels"))
        xform["channels"].clearInputs();

      // Looking the node up by name lets a node left from an earlier translation be reused; every
      // path below then writes its inputs again instead of creating a duplicate.
      var name = util.NameFromContent(rm);
      var materialType = GetMaterialType(rm);

      node = FindNode(name);

      //Build a Bella NodeReferenceMaterial
      var refmat = rm.AsRefMaterial();
      // Reference path: the node is created, pointed at the referenced scene node and given its
      // path only when it does not exist yet, so an existing node keeps its earlier target. The
      // hash and name are stored without opening a change on rm.
      if (refmat != null)
      {
        if (!node) // If the node doesn't exist create it. This is a bella node reference material. 
        {
          node = Builder.CreateNode(_scene, refmat.NodeType, name, "");
          node["node"] = _scene.findNode(refmat.GetNodeID());
          node.setPath(refmat.GetRefPath());
        }

        _materialHashes[rm.Id] = rm.RenderHash;
        _materialNodes[rm.Id] = node.name();
        RecordUvLinkingInfo(rm, xform);
        node.setDisplayName(rm.Name);

        return node;
      }
      
      //Build a BellaMaterial
      var bm = BellaMaterial.FindBellaMaterial(rm, _doc);
      // Bella material path: unlike the reference path, CopyToNode runs on every rebuild, so an
      // existing node found by name is refreshed from the Bella material.
      if (bm != null)
      {
        if (!node)
          node = Builder.CreateNode(_scene, bm.NodeType, name, "");

        _materialHashes[rm.Id] = rm.RenderHash;
        _materialNodes[rm.Id] = node.name();
        bm.CopyToNode(node, xform: xform, doc: _doc);
        RecordUvLinkingInfo(rm, xform);
        node.setDisplayName(rm.Name);

        return node;
      }




      // Lock this render material while we access its fields and to prevent it from being edited while Bella is exporting it.
      // Note that rm:RenderMaterial inherits from IDisposable. We can implement "using (rm)" to lock its changes so the user
      // won't change it while we're using it, but then it will be impossible to cancel the render session, since you cannot
      // do any processing on a Rhino Document when a RenderContent is locked. Simply calling .BeginChange() and .EndChange()
      // holds the lock only as long as necessary.           
      bool isCustom = IsCustomMaterial(rm); // Some material types are read-only
      // The hash is read before BeginChange and stored only after the whole translation has
      // succeeded, so a failed run leaves the old hash in place.
      var newHash = rm.RenderHash;

      // Cannot do anything while the rm is locked.
      rm.BeginChange(RenderContent.ChangeContexts.Ignore);
      // Set right after BeginChange, so the catch block pairs every BeginChange that was actually
      // reached.
      changing = true;

      // The simulated Material supplies every colour, shine, transparency and IOR value read
      // below, whatever the real material type is.
      var mat = rm.SimulateMaterial(true); // RenderMaterial.SimulateMaterial returns a Rhino.DocObjects.Material

      // NB: Because colors are allowed to be greater than 1, we cannot use
      // byte colors or else we might get an overflow and things clamp out.

      // All colors have been linearized now

      bella.Rgba diffc = mat.DiffuseColor.ToRgba().SrgbToLinear();
      // The transparency, reflection and specular colours are linearised but not clamped, unlike
      // the diffuse colour above.
      bella.Rgba transpc = mat.TransparentColor.ToRgba().SrgbToLinear();
      bella.Rgba refc = mat.ReflectionColor.ToRgba().SrgbToLinear();
      bella.Rgba specc = mat.SpecularColor.ToRgba().SrgbToLinear();

      // If the diffuse color is pure white, make it 95%.
      // Too many light sources that light diffuse materials means
      // that you will not be able to see specular highlights.
      // Otherwise, just clamp everything between 0 and 95%
      // because pure black materials will break various
      // shaders.
      diffc = new bella.Rgba(diffc.r.Clamp(0, 0.95), diffc.g.Clamp(0, 0.95), diffc.b.Clamp(0, 0.95), diffc.a);

      // The IOR is used unchanged for gems, glass and the default glass case, and it also decides
      // hasGlass.
      var ior = mat.IndexOfRefraction;
      var reflectivity = mat.Reflectivity;

      // Example: a Shine of half Material.MaxShine gives a gloss of 0.5; gloss only enters the
      // specularity formula below.
      var gloss = mat.Shine /
                  Material.MaxShine; // Normalize the 0-255 gloss value from Rhino to a more sane 0-1  

      // Opacity is a percentage of transparency, for example Transparency 0.25 gives 25, and
      // inputs are later written as 100 - opacity = 75.
      var opacity = 100 * mat.Transparency;

      bool haveTexture;
      bool rp = false;

      // hasIllumination only says that the field exists; a Picture material becomes an emitter
      // only when the field exists and is also true.
      bool hasIllumination = rm.Fields.TryGetValue("self-illuminated", out bool is_self_illuminated);

      // Only custom materials can count as glass here, and only with some transparency and an IOR
      // above 1. The flag picks the refraction glossiness, the glass branch of the default case
      // and the opacity override after the switch.
      bool hasGlass = isCustom && mat.Transparency > 0 && ior > 1;

      RenderTexture baseColorTexture = null; // for pbr
      // Computed only for Rhino PBR materials; baseColorTexture is filled as an out parameter and
      // applied to a pbr node later.
      var pbrTextureSet = materialType == MaterialType.RhinoPbr ? GetPbrTextureSet(rm, out baseColorTexture) : null;

      //original uber gloss formulas that we have known about for a while
      var diffuseGloss = reflectivity;
      // Since diffuseGloss equals reflectivity, reflectivity 0.5 with ReflectionGlossiness 0.8
      // gives 100 - 100 * 0.5 * 0.2 = 90; refractionGlossiness uses RefractionGlossiness the same
      // way.
      var reflectivityPercent = 100d - 100d * diffuseGloss * (1.0 - mat.ReflectionGlossiness);
      var refractionGlossiness = 100d - 100d * diffuseGloss * (1.0 - mat.RefractionGlossiness);
      // Example: reflectivity 0.5 and gloss 0.5 give 0.5 * (0.4 + 0.1) = 0.25.
      var specularity = diffuseGloss * (0.8 * reflectivity + 0.2 * gloss);
      // Glass materials use the refraction value and all others the reflection value; the result
      // is written to roughness inputs below.
      var glossiness = hasGlass ? refractionGlossiness : reflectivityPercent;

      var actualIor = ior;
      // The type is changed after GetMaterialType, so a custom gem takes the glass branches in
      // both switches and never gets gem inputs.
      if (isCustom && materialType == MaterialType.RhinoGem)
        materialType = MaterialType.RhinoGlass;
      
      // The check is case-insensitive, and null Notes compares as not true. Dropping the texture
      // set makes a new PBR node "uber" and sends the PBR case to its field-driven branch.
      if (rm.Notes?.ToLower()?.Contains("forceuber") == true) //if the material notes contain "forceuber", skip the pbr texture set and let uber do all the work
        pbrTextureSet = null;

      // A node type is chosen only for a new node. A node found by name keeps its type even if the
      // material type has changed, and the inputs below are written onto that type.
      if (!node)
      {
        // This default also covers any material type that is not listed in the switch.
        string type = "quickMaterial"; // Switch profiles as needed.
        switch (materialType)
        {
          case MaterialType.RhinoPlaster:
          case MaterialType.CyclesDiffuse:
            type = "orenNayar";
            break;

          case MaterialType.RhinoGem:
            type = "quickMaterial";
            break;

          case MaterialType.RhinoGlass:
          case MaterialType.CyclesGlass:
            type = "quickMaterial";
            break;

          case MaterialType.RhinoPlastic:
          case MaterialType.CyclesSimplePlastic:
            type = "quickMaterial";
            break;

          case MaterialType.RhinoMetal:
          case MaterialType.CyclesSimpleMetal:
            type = "quickMaterial";
            break;

          case MaterialType.RhinoPaint:
            type = "quickMaterial";
            break;

          // For example, a Picture material with "self-illuminated" set to true becomes an
          // emitter, and one with the field missing or false becomes a quickMaterial.
          case MaterialType.RhinoPicture:
            if (hasIllumination && is_self_illuminated)
              type = "emitter";
            else
              type = "quickMaterial";
            break;

          case MaterialType.RhinoEmission:
          case MaterialType.CyclesEmissive:
            type = "emitter";
            break;

          case MaterialType.CyclesTranslucent:
            type = "quickMaterial";
            break;

          case MaterialType.RhinoPbr:
          {
            // A pbr node is used only when a texture set exists and has a colour map; otherwise an
            // uber node is built from the material's fields.
            if (pbrTextureSet?.hasColor() ?? false)
              type = "pbr";
            else
              type = "uber";
            break;
          }
        }

        // The node is created under the content-derived name, so later translations of the same
        // material find it through FindNode.
        node = Builder.CreateNode(_scene, type, name, "");

      }

      //Here are primary input cases for the Uber Material. "empty"
      // means that multiple inputs can be handled the same way with
      // minor deviations in parameters.
      Input co = Input.Empty;
      // nm is the target for the bump texture near the end of the method. co stays Input.Empty for
      // the cases that never assign it (gem, glass, emissive, translucent, PBR) and is the target
      // for the diffuse texture.
      Input nm = node["normal"];

      switch (materialType)
      {
        case MaterialType.RhinoPlaster:
        case MaterialType.CyclesDiffuse:
        {
          // rp is passed to the simulated diffuse and opacity texture helpers below.
          rp = true;
          node["reflectance"] = diffc;
          co = node["reflectance"];
        }
          break;

        case MaterialType.RhinoGem:
        {
          rp = true;

          // The gem type defaults to "custom", which uses gemIor; the material's "type" field
          // replaces it only when that string is a valid enum item of the gemType input.
          node["type"] = "gem";
          node["gemType"] ="custom";
          node["color"] = transpc;

          node["gemIor"] = ior;

          if (rm.Fields.TryGetValue("type", out string gem))
              if (node["gemType"].findEnumItem(gem))
                  node["gemType"] = gem;
        }
          break;

        case MaterialType.RhinoGlass:
        case MaterialType.CyclesGlass:
        {
          rp = true;

          // The glass settings leave co empty, so a diffuse texture is not linked to the glass
          // colour.
          node["type"] = "glass"; //only used when quick material selected
          node["color"] = transpc;
          node["roughness"] = glossiness;
          node["glassIor"] = actualIor;
          node["glassDepth"] = 0.0;
          break;
        }
        case MaterialType.RhinoPlastic:
        case MaterialType.CyclesSimplePlastic:
          rp = true;

          node["type"] = "plastic";
          node["translucence"] = 0.0;

          node["color"] = diffc;
          node["roughness"] = glossiness;
          node["specularity"] = specularity;
          // Inverts the transparency percentage, for example Transparency 0.25 gives an opacity of
          // 75.
          node["opacity"] = 100 - opacity;
          co = node["color"];
          break;

        case MaterialType.RhinoMetal:
        case MaterialType.CyclesSimpleMetal:
        {
          rp = true;

          node["type"] = "metal";
          node["color"] = refc;
          node["roughness"] = glossiness;
          co = node["color"];

          // This overwrites the glossiness written above with the "metal-polish" field, which
          // defaults to 30.0 when missing.
          if (materialType == MaterialType.CyclesSimpleMetal)
            node["roughness"] = rm.Fields.Get("metal-polish", 30.0); // Cycles Simple Metal has polish, not gloss
        }
          break;

        case MaterialType.RhinoPaint:
          rp = true;

          node["type"] = "plastic";
          node["color"] = diffc;
          node["roughness"] = glossiness;
          node["specularity"] = specularity;
          co = node["color"];
          break;

        case MaterialType.RhinoPicture:
        {
          // The branch follows the node's real type rather than the illumination flag, so a node
          // reused by name as an emitter keeps its emitter inputs.
          if (node.isTypeOf("emitter"))
          {
            rp = true;

            node["color"] = diffc;
            node["unit"] = "source";
            node["energy"] = 1.0;
            node["illumination"] = false;
            co = node["color"];
          }
          else
          {
            node["type"] = "plastic";
            node["translucence"] = 0.0;
            rp = true;

            node["color"] = diffc;
            node["roughness"] = 100.0;
            node["specularity"] = 0.0;
            co = node["color"];
          }
        }

          break;

        case MaterialType.CyclesEmissive:
          rp = true;

          // The emission colour defaults to an empty Color4f when the field is missing.
          node["color"] = rm.Fields.Get("emission_color", new Color4f()).ToRgba().SrgbToLinear();

          node["unit"] = "lux";
          // Example: a strength of 2 gives an energy of 20000 lux.
          node["energy"] = rm.Fields.Get("strength", 0.0f) * 10000.0;
          break;

        case MaterialType.RhinoEmission:
          rp = true;

          node["color"] = rm.Fields.Get("color", new Color4f()).ToRgba().SrgbToLinear();

            // Inside this case materialType is RhinoEmission, so the unit is lux and the energy is
            // intensity times 500000, for example 0.1 gives 50000.
            node["unit"] = materialType == MaterialType.RhinoEmission ? "lux" : "source";
            node["energy"] = materialType == MaterialType.RhinoEmission ? rm.Fields.Get("intensity", 0.0f) * 500000.0 : 0;
            break;

        case MaterialType.CyclesTranslucent:
          rp = true;

          node["type"] = "plastic";
          // The translucent colour comes from the "diffuse_color" field rather than from the
          // simulated diffuse colour, with a fixed translucence of 0.5.
          node["color"] = rm.Fields.Get("diffuse_color", new Color4f()).ToRgba().SrgbToLinear();
          node["translucence"] = 0.5;
          break;

        case MaterialType.RhinoPbr:
        {
          // applyTo runs only on a pbr node. When it succeeds, the base colour texture is applied
          // and interpolation is set to bicubic; otherwise the uber inputs are filled from the
          // fields.
          if (node.isTypeOf("pbr") && pbrTextureSet?.applyTo(node) is true)
          {
            ApplyRhinoTex(node, baseColorTexture, "");
            node["interpolation"] = "bicubic";
          }
          else
          {
            // These are the layered sub-inputs of the uber node that the field values and textures
            // below are written into.
            var basecolor	= node["base"];
            var specul		= node["specular"];
            var trans		= node["transmission"];

            var subsurf		= node["subsurface"];
            var thinmed		= node["thinMedium"];

            //starting values for variables for input to bella
            Color4f white   = Rhino.Display.Color4f.White;
            Color4f black   = Rhino.Display.Color4f.Black;
            Color4f grey50 = Color4f.FromArgb(1, 0.5f, 0.5f, 0.5f);

            // Each value comes from the material field, or from the default given here when the
            // field is missing.
            var basealpha= GetFieldValue(rm.Fields, pbr_alpha, 1.0);
            var basew    = 1.0f;
            var basecol  = GetFieldValue(rm.Fields, pbr_base_color, grey50).ToRgba().SrgbToLinear();
            var basemet  = GetFieldValue(rm.Fields, pbr_metallic, 1.0);
            var baserog  = GetFieldValue(rm.Fields, pbr_roughness, 0.75);

            var specw	 = GetFieldValue(rm.Fields, pbr_specular, 1.0);
            var specr	 = 1.5f;
            // This reads the same roughness field as baserog, so the two differ only when the
            // field is missing (0.75 against 0.1).
            var specrog	 = GetFieldValue(rm.Fields, pbr_roughness, 0.1);

            var transmw	 = GetFieldValue(rm.Fields, pbr_opacity, 0.0);
            var transmi	 = GetFieldValue(rm.Fields, pbr_opacity_ior, 1.5);  
            // The transmission colour reads the base colour field but defaults to white instead of
            // grey.
            var transmc	 = GetFieldValue(rm.Fields, pbr_base_color, white).ToRgba().SrgbToLinear();
            var transmrog = GetFieldValue(rm.Fields, pbr_opacity_roughness, 1.0);
            var transmd	 = 0.0;

            var aniso = GetFieldValue(rm.Fields, pbr_anisotropic, 0.0);
            var aniso_rot	 = GetFieldValue(rm.Fields, pbr_anisotropic_rotation, 0.0);

            var clearcoat	 = GetFieldValue(rm.Fields, pbr_clearcoat, 0.0);
            var clearcoat_rog= GetFieldValue(rm.Fields, pbr_clearcoat_roughness, 0.0);

            var subsurfw	 = GetFieldValue(rm.Fields, pbr_subsurface, 0.0);
            var subsurfc	 = GetFieldValue(rm.Fields, pbr_subsurface_scattering_color, white).ToRgba().SrgbToLinear();
            var subsurfr	 = GetFieldValue(rm.Fields, pbr_subsurface_scattering_radius, 0.1);

            var amt_alpha= GetFieldValue(rm.Fields, pbr_alpha_double_amount, 1.0);
            var amt_ao	 = GetFieldValue(rm.Fields, pbr_ambient_occlusion_double_amount, 1.0);
            var amt_base = GetFieldValue(rm.Fields, pbr_base_color_double_amount, 1.0);
            var amt_met	 = GetFieldValue(rm.Fields, pbr_metallic_double_amount, 1.0);
            var amt_rog	 = GetFieldValue(rm.Fields, pbr_roughness_double_amount, 1.0);
            var amt_opac = GetFieldValue(rm.Fields, pbr_opacity_double_amount, 1.0);
            var amt_bump = GetFieldValue(rm.Fields, pbr_bump_double_amount, 1.0);

            var amt_disp = GetFieldValue(rm.Fields, pbr_displacement_double_amount, 1.0);


            //some versions don't save the amount parameters correctly..
            
            if (!rm.Fields.ContainsField(pbr_alpha_double_amount))
              TryReadXmlValue(rm.Xml, pbr_alpha_double_amount, pbr_alpha_amount, ref amt_alpha);

            if (!rm.Fields.ContainsField(pbr_ambient_occlusion_double_amount))
              TryReadXmlValue(rm.Xml, pbr_ambient_occlusion_double_amount, pbr_ambient_occlusion_amount, ref amt_ao);

            if (!rm.Fields.ContainsField(pbr_base_color_double_amount))
              TryReadXmlValue(rm.Xml, pbr_base_color_double_amount, pbr_base_color_amount, ref amt_base);

            if (!rm.Fields.ContainsField(pbr_metallic_double_amount))
              TryReadXmlValue(rm.Xml, pbr_metallic_double_amount, pbr_metallic_amount, ref amt_met);

            if (!rm.Fields.ContainsField(pbr_roughness_double_amount))
              TryReadXmlValue(rm.Xml, pbr_roughness_double_amount, pbr_roughness_amount, ref amt_rog);

            if (!rm.Fields.ContainsField(pbr_opacity_double_amount))
              TryReadXmlValue(rm.Xml, pbr_opacity_double_amount, pbr_opacity_amount, ref amt_opac);

            if (!rm.Fields.ContainsField(pbr_bump_double_amount))
              TryReadXmlValue(rm.Xml, pbr_bump_double_amount, pbr_bump_amount, ref amt_bump);

            if (!rm.Fields.ContainsField(pbr_displacement_double_amount))
              TryReadXmlValue(rm.Xml, pbr_displacement_double_amount, pbr_displacement_amount, ref amt_disp);


            // The field holds opacity, so transmission is its inverse: opacity 0.3 gives transmw
            // 0.7, and then a specw of 1 becomes 1 * (1 - 0.7) = 0.3.
            transmw = 1-transmw;
            if (!math.zerolike(transmw))
            {
              //lower reflective gloss if we have transparency
              specw *= 1 - transmw;
            }

            // Example: specw 1 and clearcoat 0.5 give 1 * 0.125 + 0.125 = 0.25; specrog becomes
            // specrog * 0.5 * clearcoat_rog, which is 0 when the clearcoat roughness is 0.
            if (!math.zerolike(clearcoat))
            {
              specw = specw * (0.25 - clearcoat * 0.25) + clearcoat * 0.25;
              specrog = specrog * clearcoat * clearcoat_rog;
            }

            // Alpha is written on a 0 to 100 scale, like the other opacity paths; the metallic and
            // specular roughness are also scaled by 100 but the transmission roughness is not.
            node["opacity"]					= basealpha * 100;

            basecolor["weight"]                 = basew;
            basecolor["color"]                  = basecol;
            basecolor["metallic"]               = basemet;
            basecolor["metallicRoughness"]      = baserog * 100;

            specul["weight"]                    = specw;
            specul["ior"]                       = specr;
            specul["roughness"]					= specrog * 100;


            trans["weight"]						= transmw;
            trans["ior"]						= transmi;
            trans["color"]                      = transmc;
            trans["roughness"]					= transmrog;
            trans["depth"]						= transmd;

            subsurf["weight"]					= subsurfw;
            subsurf["color"]					= subsurfc;
            subsurf["scale"]					= subsurfr;
            // Anisotropy is scaled to a percentage, and rotation maps 0 to 1 onto 90 to 450
            // degrees, for example 0.25 gives 180.
            basecolor["anisotropy"]				= aniso * 100;
            specul["anisotropy"]				= aniso * 100; 
            trans["anisotropy"]					= aniso * 100; 

            basecolor["rotation"]				= aniso_rot * 360 + 90;

            //same 
            specul["rotation"]					= aniso_rot * 360 + 90;
            trans["rotation"]					= aniso_rot * 360 + 90;

              //check if textures are loaded..
              var have_base_color		= HaveTexture(rm, pbr_base_color);
              // Each flag below decides whether an input is linked to a texture or disconnected,
              // so that it falls back to the constant set above.
              var have_metallic			= HaveTexture(rm, pbr_metallic);
              var have_roughness		= HaveTexture(rm, pbr_roughness);
              var have_subsurf_scat		= HaveTexture(rm, pbr_subsurface_scattering_color);
              var have_subsurf_scat_rad	= HaveTexture(rm, pbr_subsurface_scattering_radius);
              var have_specular			= HaveTexture(rm, pbr_specular);

              var have_aniso				= HaveTexture(rm, pbr_anisotropic);
              var have_aniso_rot			= HaveTexture(rm, pbr_anisotropic_rotation);

              var have_transmission		= HaveTexture(rm, pbr_opacity);
              var have_transmission_ior	= HaveTexture(rm, pbr_opacity_ior);
              var have_transmission_roughness	= HaveTexture(rm, pbr_opacity_roughness);

              var have_alpha				= HaveTexture(rm, pbr_alpha);

              var have_bump				= HaveTexture(rm, pbr_bump);
              var have_disp				= HaveTexture(rm, pbr_displacement);
              var have_ao				= HaveTexture(rm, pbr_ambient_occlusion);

              // A bump texture takes precedence over displacement; with neither, the normal input
              // is disconnected so no old link remains.
              if (have_bump)
              {
                UberTexture(rm, pbr_bump, xform, "nm", node["normal"], "outNormal");

                // The strength is set only when UberTexture connected a normalMap or bumpMap node;
                // for any other node type it is left unchanged.
                var tn = node["normal"].output().node();
                if (tn.isTypeOf("normalMap"))
                {
                  tn["strength"]  = amt_bump;
                }
                else if (tn.isTypeOf("bumpMap"))
                {
                  tn["strength"] = amt_bump;
                }
              }
              else if (have_disp)
              {
                UberTexture(rm, pbr_displacement, xform, "dp", node["normal"], "outNormal");

                var tn = node["normal"].output().node();

                if (tn.isTypeOf("normalMap"))
                {
                  // Displacement strength is scaled by 100 (an amount of 0.5 gives 50), while bump
                  // strength uses its amount directly.
                  tn["strength"]  = amt_disp * 100;
                }
                else if (tn.isTypeOf("bumpMap"))
                {
                  tn["strength"] = amt_disp * 100;
                }
              }
              else
                node["normal"].disconnect();


              // A scalarOp named after the texture node multiplies the amount by the texture's
              // outValue (or outAverage); FindOrCreateNode reuses it on later translations, and
              // strictAlpha is turned off when present.
              if (have_alpha && amt_alpha >= 0.01) //try to only load textures that have enough opacity to be worth the cost
              {
                UberTexture(rm, pbr_alpha, xform, "al", node["opacity"], "outAlpha");

                var ti = node["opacity"].output().node();
                if (ti.hasInput("strictAlpha"))
                  ti["strictAlpha"] = false;

                var so = FindOrCreateNode("scalarOp", ti.name() + "_so", "scalarOp");

                so["operation"]  = "multiply";
                so["valueA"]     = amt_alpha;
                so["valueB"]     |= ti.output(ti.hasOutput("outValue") ? "outValue" : "outAverage");

                //finally, hook node scalarOp to the uber material
                node["opacity"] |= so.output("outValue");
              }
              else
                node["opacity"].disconnect();

              // The texture is blended with the constant base colour by amt_base, and the
              // transmission colour is linked to the same output so both follow the texture.
              if (have_base_color && amt_base >= 0.01) //try to only load textures that have enough reflectance to be worth the cost
              {
                //Try to only load textures that have a decent reflection amount
                UberTexture(rm, pbr_base_color, xform, "bc", basecolor["color"], "outColor");

                //ATTENUATE COLOR node using basecolor["color"].input() as a source
                BlendTexture(basecolor["color"], basecol, amt_base, scalar: false);

                trans["color"] |= basecolor["color"].output();
              }
              else
                basecolor["color"].disconnect();

            // This multiplies the base colour texture's alpha into the opacity. If opacity is
            // already linked (for example to the alpha scalarOp above), that link, the base alpha
            // and basealpha are multiplied: 0.8 * 0.5 * 1 = 0.4.
            bool alpha_transparency = rm.Fields.Get("alpha-transparency", false);
            if (alpha_transparency)
            {
              // Only a linked base colour node is used; with no base colour texture nothing
              // changes.
              var baseColorNode = basecolor["color"].output().node();
              if (baseColorNode)
              {
                var alphaIn = node["opacity"].output().node();
                if (alphaIn)
                {
                  // strictAlpha is turned off only when the node has that input, the same as in
                  // the alpha texture case above.
                  if (alphaIn.hasInput("strictAlpha"))
                    alphaIn["strictAlpha"] = false;

                  // Its name comes from the node already feeding opacity, so each chain of
                  // multiplies gets distinct, reusable scalarOp names.
                  var scalarOp = FindOrCreateNode("scalarOp", alphaIn.name() + "_so", "scalarOp");
                  scalarOp["operation"] = "multiply";
                  scalarOp["valueA"]    |= alphaIn.output(alphaIn.hasOutput("outValue") ? "outValue" : "outAlpha");
                  scalarOp["valueB"]    |= baseColorNode.output(baseColorNode.hasOutput("outValue") ? "outValue" : "outAlpha");

                  var scalarOp2 = FindOrCreateNode("scalarOp", alphaIn.name() + "_so2", "scalarOp");
                  scalarOp2["operation"] = "multiply";
                  scalarOp2["valueA"]    = basealpha;
                  scalarOp2["valueB"]    |= scalarOp.output("outValue");
                  node["opacity"]        |= scalarOp2.output("outValue");
                }
                else
                {
                  // With no opacity link the name comes from the material node, one per material.
                  var scalarOp = FindOrCreateNode("scalarOp", node.name() + "_so", "scalarOp");
                  scalarOp["operation"] = "multiply";
                  scalarOp["valueA"]    = basealpha;
                  scalarOp["valueB"]    |= baseColorNode.output(baseColorNode.hasOutput("outValue") ? "outValue" : "outAlpha");
                  node["opacity"]   |= scalarOp.output("outValue");

                }
              }
            }

              // Unlike the other amounts, this test is strict (> 0.01); the AO texture drives the
              // base weight and is blended toward black by amt_ao.
              if (have_ao && amt_ao > 0.01)
              {
                //Uber just has basecol.w for AO so this is as close as it gets. 
                UberTexture(rm, pbr_ambient_occlusion, xform, "ao", basecolor["weight"],  "outAverage"); 
                BlendTexture(basecolor["weight"], Rgba.Black, amt_ao, scalar: true);
              }
              else
                basecolor["weight"].disconnect();

              //some logic for split material. if have metallic separate
              if (have_metallic && amt_met >= 0.01)
              {
                //Metallic for Base
                UberTexture(rm, pbr_metallic, xform, "bm", basecolor["metallic"], "outAverage");
                // The metallic texture is mixed with the constant metallic value by amt_met.
                BlendTextureScalar(basecolor["metallic"], basemet, amt_met);
              }
              else
                basecolor["metallic"].disconnect();

              if (have_roughness && amt_rog >= 0.01)
              {
                UberTexture(rm, pbr_roughness, xform, "mr", basecolor["metallicRoughness"],  "outAverage");
                // This works like the metallic case above, using the roughness texture blended
                // with baserog.
                BlendTextureScalar(basecolor["metallicRoughness"], baserog, amt_rog);
              }
              else
                basecolor["metallicRoughness"].disconnect();

            // The metallic texture also drives the specular weight, with the extra argument set to
            // true, and is blended with basemet rather than specw.
            if (have_metallic && amt_met >= 0.01)
            {
              //Metallic for Specular
              UberTexture(rm, pbr_metallic, xform, "sw", specul["weight"],  "outAverage", true);
              BlendTextureScalar(specul["weight"], basemet, amt_met);
            }
            else
              specul["weight"].disconnect();



            // The same roughness texture is loaded a second time for the specular layer and
            // blended with specrog.
            if (have_roughness && amt_rog >= 0.01)
              {
                UberTexture(rm, pbr_roughness, xform, "sr", specul["roughness"],  "outAverage");
                BlendTextureScalar(specul["roughness"], specrog, amt_rog);
              }
              else
                specul["roughness"].disconnect();


              // Only without a metallic map can the specular texture drive the specular weight,
              // using the same "sw" tag; with neither map, the weight stays disconnected.
              if (!have_metallic) //Use provided spec only for "non metal" as metal goes in base
              {
              if (have_specular)
              {
                UberTexture(rm, pbr_specular, xform, "sw", specul["weight"],  "outAverage");
              }
              else
                specul["weight"].disconnect();
            }


            // The texture is read through outAverageInv, which matches transmw = 1 - opacity
            // above, and is blended with transmw by amt_opac.
            if (have_transmission && amt_opac >= 0.01)
              {
              UberTexture(rm, pbr_opacity, xform, "tm", trans["weight"], "outAverageInv");
              BlendTextureScalar(trans["weight"], transmw, amt_opac);
            }
              else
                trans["weight"].disconnect();


            // The depth is written again as 0.0, the same value as above.
            trans["depth"] = 0.0;

            // A single anisotropy texture feeds the base layer, and the specular and transmission
            // inputs are linked to its output, so the constants scaled above apply only without a
            // texture.
            if (have_aniso)
            {
              UberTexture(rm, pbr_anisotropic, xform, "an", basecolor["anisotropy"],  "outAverage");
              specul["anisotropy"].connect(basecolor["anisotropy"].output());
              trans["anisotropy"].connect(basecolor["anisotropy"].output());
            }
            else
            {
              basecolor["anisotropy"].disconnect();
              specul["anisotropy"].disconnect();
              trans["anisotropy"].disconnect();
            }

            // The rotation works the same way: one texture feeds all three layers, or all three
            // are disconnected and keep the constant rotation.
            if (have_aniso_rot)
            {
              UberTexture(rm, pbr_anisotropic_rotation, xform, "ar", basecolor["rotation"],  "outAverage");
              specul["rotation"].connect(basecolor["rotation"].output());
              trans["rotation"].connect(basecolor["rotation"].output());
            }
            else
            {
              basecolor["rotation"].disconnect();
              specul["rotation"].disconnect();
              trans["rotation"].disconnect();
            }



          }
        }
          break;

        // This case catches every material type that has no case of its own, and the choice
        // between glass and plastic comes from hasGlass.
        default:
        {
          if (hasGlass)
          {
            rp = true;

            node["type"] = "glass"; //only used when quick material selected
            node["color"] = transpc;
            node["roughness"] = glossiness;

            node["glassIor"] = actualIor;
            node["glassDepth"] = 0.0;
            co = node["color"];
            // Disconnecting clears a link from an earlier translation before any diffuse texture
            // is applied to co below.
            co.disconnect();
          }
          else
          {
            rp = true;

            node["type"] = "plastic";
            node["translucence"] = 0.0;

            node["color"] = diffc;
            node["roughness"] = glossiness;
            node["specularity"] = specularity;
            node["opacity"] = 100 - opacity;
            co = node["color"];
            co.disconnect();
          }
        }
          break;
      }

      // For custom materials that are not glass, the constant opacity is set again from the
      // simulated transparency after the switch, whatever the case wrote before.
      if (isCustom && !hasGlass)
        node["opacity"] = 100 - opacity;

      // PBR materials handle their textures above; the other types read the classic diffuse,
      // transparency and bump slots below.
      if (materialType != MaterialType.RhinoPbr)
      {
          // The lookup without name search supplies the core-material slot textures, and the
          // lookup by name supplies the textures passed as the simulated texture to each Apply
          // call.
          RenderMaterial realmat_simulatematerial = BellaMaterial.FindRenderMaterial(rm, searchByName: false, doc: _doc);
          RenderMaterial realmat = BellaMaterial.FindRenderMaterial(rm, searchByName: true, doc: _doc);

          RenderTexture diffTexture = null;
          string filename = string.Empty;
          bool diffuse_on = false;
          double diffuse_amount = 0.0;

          // Core materials read on/amount through the standard slot API; the amount percentage is
          // scaled to 0 to 1, so 75 gives 0.75, and 100 is used when there is no value.
          if (rm.CppPointer != IntPtr.Zero) //core material
          {
            diffTexture = realmat_simulatematerial?.GetTextureFromUsage(RenderMaterial.StandardChildSlots.Diffuse); // bitmap-texture
            diffuse_on = rm?.GetTextureOnFromUsage(RenderMaterial.StandardChildSlots.Diffuse) ?? false;
            diffuse_amount = (rm?.GetTextureAmountFromUsage(RenderMaterial.StandardChildSlots.Diffuse) ?? 100) * 0.01;
          }
          else //cloneable material
          {
            // Cloneable materials read the same on/amount data from the named child slot.
            string slot = "bitmap-texture";
            diffTexture = rm?.FindChild(slot) as RenderTexture; // bitmap-texture
            diffuse_on = rm?.ChildSlotOn(slot) ?? false;
            diffuse_amount = (rm?.ChildSlotAmount(slot) ?? 100) * 0.01;
          }

          // A texture is used only when it exists, its amount is above zero and the slot is on.
          haveTexture = diffTexture != null && (diffuse_amount > 0) && diffuse_on;

          if (diffTexture != null && diffuse_amount > 0 && haveTexture)
          {
            RenderTexture diffuseTextureSim = realmat.GetTextureFromUsage(RenderMaterial.StandardChildSlots.Diffuse);

            // ApplyBellaTexture is tried first; when it cannot build a Bella texture expression,
            // the bitmap filename is taken from the simulated texture and replaced by the resolved
            // "filename" field when that file is HDR.
            bool haveTextureExpr = ApplyBellaTexture(_scene, xform, diffuseTextureSim, co);
            if (haveTextureExpr == false)
            {
              if (diffTexture != null)
              {
                SimulatedTexture stexture = diffTexture.SimulatedTexture(RenderTexture.TextureGeneration.Disallow);
                if (stexture != null)
                  filename = stexture.Filename;

                var file = util.ResolvePath(diffTexture.Fields.Get("filename", (string)null));
                if (IsHdr(file))
                  filename = file;
              }

              // co may be Input.Empty for types that left it unset, such as glass.
              ApplySimDiffTexture(rp, diffuseTextureSim, diffTexture, filename, diffuse_amount, co, xform);
            }
          }

          RenderTexture opacityTexture = null;
          string filename2 = string.Empty;
          bool opacity_on = false;
          double opacity_amount = 0.0;

          if (rm.CppPointer != IntPtr.Zero) //core material
          {
            opacityTexture = realmat_simulatematerial?.GetTextureFromUsage(RenderMaterial.StandardChildSlots.Transparency); // bitmap-texture
            opacity_on = rm?.GetTextureOnFromUsage(RenderMaterial.StandardChildSlots.Transparency) ?? false;
            opacity_amount = (rm?.GetTextureAmountFromUsage(RenderMaterial.StandardChildSlots.Transparency) ?? 100) * 0.01;
          }
          else //cloneable material
          {
            string slot2 = "transparency-texture";
            opacityTexture = rm?.FindChild(slot2) as RenderTexture; //transparency-texture
            opacity_on = rm?.ChildSlotOn(slot2) ?? false;
            opacity_amount = (rm?.ChildSlotAmount(slot2) ?? 100) * 0.01;
          }

          // haveTexture is reused here for the transparency slot, with the same three conditions.
          haveTexture = opacityTexture != null && (opacity_amount > 0) && opacity_on;



          if (haveTexture)
          {
            RenderTexture opacityTextureSim = realmat.GetTextureFromUsage(RenderMaterial.StandardChildSlots.Transparency);

            // The opacity texture is applied to the node's opacity input, on top of the constant
            // set above.
            Input oi = node["opacity"];

            bool haveTextureExpr = ApplyBellaTexture(_scene, xform, opacityTextureSim, oi);
            if (haveTextureExpr == false)
            {
              if (opacityTexture != null)
              {
                SimulatedTexture stexture = opacityTexture.SimulatedTexture(RenderTexture.TextureGeneration.Disallow);
                if (stexture != null)
                  filename2 = stexture.Filename;

                var file = util.ResolvePath(opacityTexture.Fields.Get("filename", (string)null));
                if (IsHdr(file))
                  filename2 = file;
              }

              // This falls back to the simulated texture in the same way as the diffuse slot.
              ApplySimOpacityTexture(rp, opacityTextureSim, opacityTexture, filename2, opacity_amount, oi, xform);
            }
          }

          // Bump
          RenderTexture bumpTexture = null;
          string filename3 = string.Empty;
          bool bump_on = false;
          double bump_amount = 0.0;

          if (rm.CppPointer != IntPtr.Zero) //core material
          {
            bumpTexture = realmat_simulatematerial?.GetTextureFromUsage(RenderMaterial.StandardChildSlots.Bump);
            bump_on = rm?.GetTextureOnFromUsage(RenderMaterial.StandardChildSlots.Bump) ?? false;
            // Unlike the diffuse and opacity amounts, the bump amount keeps its raw percentage and
            // defaults to 0, so a missing value disables bump.
            bump_amount = rm?.GetTextureAmountFromUsage(RenderMaterial.StandardChildSlots.Bump) ?? 0.0;
          }
          else //cloneable material
          {
            string slot3 = "bump-texture";
            bumpTexture = rm?.FindChild(slot3) as RenderTexture;
            bump_on = rm?.ChildSlotOn(slot3) ?? false;
            bump_amount = rm?.ChildSlotAmount(slot3) ?? 0.0;
          }

          // The bump texture needs the same three conditions as the diffuse and opacity textures.
          haveTexture = bumpTexture != null && (bump_amount > 0) && bump_on;

          if (haveTexture)
          {
            RenderTexture bumpTextureSim = realmat.GetTextureFromUsage(RenderMaterial.StandardChildSlots.Bump);

            // nm is the normal input captured before the material switch.
            bool haveTextureExpr = ApplyBellaTexture(_scene, xform, bumpTextureSim, nm);
            if (haveTextureExpr == false)
            {
              if (bumpTexture != null)
              {
                SimulatedTexture stexture = bumpTexture.SimulatedTexture(RenderTexture.TextureGeneration.Disallow);
                if (stexture != null)
                  filename3 = stexture.Filename;

                var file = util.ResolvePath(bumpTexture.Fields.Get("filename", (string)null));
                if (IsHdr(file))
                  filename3 = file;
              }

              // For non-custom materials the slot amount is replaced by a fixed value chosen by
              // the texture's TypeId, 100 when no id matches; custom materials double their amount
              // instead, so 30 becomes 60.
              if (isCustom == false)
              {
                // These fixed ids are compared with bumpTexture.TypeId below; each match sets its
                // own bump amount.
                Guid REDSHIFT_NORMALBUMPMAPTYPE = new Guid("{b4e3a0dd-6b65-4612-84b3-cc64ddda496e}"); //normal map
                Guid REDSHIFT_BUMPMAPTYPE = new Guid("{6e9c1863-9015-44a4-af6c-c427210ea8de}"); //bump map

                Guid CORONA_BUMPMAPTYPE = new Guid("{fee0999d-26f1-4aea-81fe-8570286ae964}");// normal

                Guid VRAY_BUMPMAPTYPE = new Guid("{5dfb43e6-2f03-432f-becf-9f9ab30c8941}"); //bump map
                Guid VRAY_NORMALBUMPMAPTYPE = new Guid("{1b762bb6-8b95-4c1b-b338-4593c33ffb65}"); //normal map

                Guid BFN_NORMALBUMPMAPTYPE = new Guid("{f1bf487d-e84d-4693-affc-3f39f239c26c}"); //normal map


                bump_amount = 100;

                if (bumpTexture.TypeId == REDSHIFT_NORMALBUMPMAPTYPE)
                  bump_amount = 85.0;
                else if (bumpTexture.TypeId == REDSHIFT_BUMPMAPTYPE)
                  bump_amount = 85.0;
                else if (bumpTexture.TypeId == CORONA_BUMPMAPTYPE)
                  bump_amount = 100.0;
                else if (bumpTexture.TypeId == VRAY_NORMALBUMPMAPTYPE)
                  bump_amount = 100.0;
                else if (bumpTexture.TypeId == VRAY_BUMPMAPTYPE)
                  bump_amount = 125.0;
                else if (bumpTexture.TypeId == BFN_NORMALBUMPMAPTYPE)
                  bump_amount = 125.0;



              }
              else
                bump_amount *= 2;

              // This receives the amount chosen above, not the one read from the slot.
              ApplySimBumpTexture(bumpTextureSim, bumpTexture, filename3, bump_amount, nm, xform);
            }
          }
      }

      // EndChange must pair with the BeginChange above. An exception skips it and goes to the
      // catch, which ends the change instead; the hash is then not stored, so the next call
      // translates again.
      rm.EndChange();
      // This is cleared before the maps are written, so that an exception from the lines after it
      // cannot make the catch end the change a second time.
      changing = false;

      // The hash stored is the one read before BeginChange, and it is paired with the node name
      // used for later lookups.
      _materialHashes[rm.Id] = newHash;
      _materialNodes[rm.Id] = node.name();
      RecordUvLinkingInfo(rm, xform);

      // The display name is set on every path, so renaming a material in Rhino shows up on the
      // next translation.
      node.setDisplayName(rm.Name);
      return node;
      }
      catch (Exception e)
      {
        // EndChange runs only when BeginChange was reached and not yet matched; the full exception
        // text is logged, and Node.Empty is returned just as for a null material.
        if (changing)
          rm.EndChange();
        bella.bella.logError($"An unexpected error occurred: {e}");
        return Node.Empty;
      }
    }
  
  }
}
