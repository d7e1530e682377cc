/*
 * Translates the scene's render settings, environments and lights into Bella nodes for the render
 * change queue, and provides static helpers that flatten mesh lists into arrays and count UV
 * channels. UpdateEnvironment rebuilds the background, illumination, reflection and refraction
 * domes together, and ApplyEnvironmentChanges hands every environment change to it. For light
 * changes, ApplyLightChanges removes deleted lights or converts camera-relative ones, then calls
 * ApplyLightChange, which writes a light node parented to an id-named xform node under the world.
 * The methods share _scene, _doc, _scale and _disposed, and look up nodes through FindOrCreateNode
 * with fixed or id-derived names.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rhino.Runtime.InProcess;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Render;
using Rhino.Render.ChangeQueue;
using Rhino.Geometry;
using bella;
using System.Linq;
using Rhino.UI;

namespace bella_rhino
{
  internal partial class ChangeQueue : Rhino.Render.ChangeQueue.ChangeQueue
  {
    /// <summary>
    /// Returns without touching the scene when disposed or when the queue has no render settings,
    /// otherwise reassigns every environment channel on each call.
    /// </summary>
    void UpdateEnvironment() {
      if (_disposed) return;
      Rhino.Render.RenderSettings qrenderSettings = GetQueueRenderSettings();
      if (qrenderSettings == null) return;
      Rhino.DocObjects.ViewInfo qview = GetQueueView();
      EnvInfo bkgrd = null;
      EnvInfo illum = null;
      EnvInfo refle = null;
      // When _currentEnv is set it supplies all three environments; otherwise each comes from the
      // environment id assigned to that usage, with the skylighting usage feeding illum.
      if (_currentEnv != null) {
        bkgrd = new EnvInfo(_currentEnv.ForBackground);
        illum = new EnvInfo(_currentEnv.ForLighting);
        refle = new EnvInfo(_currentEnv.ForReflectionAndRefraction);
      } else {
        bkgrd = new EnvInfo(EnvironmentForid(EnvironmentIdForUsage(RenderEnvironment.Usage.Background)));
        illum = new EnvInfo(EnvironmentForid(EnvironmentIdForUsage(RenderEnvironment.Usage.Skylighting)));
        refle = new EnvInfo(EnvironmentForid(EnvironmentIdForUsage(RenderEnvironment.Usage.ReflectionAndRefraction)));
      }

      // bdome is the composite environment: its overrides inputs let background, illumination,
      // reflection and refraction each point at a different dome, and it becomes the scene
      // environment only when those four differ (see the end of the method).
      Node bdome = this.FindOrCreateNode("imageDome", "environmentImageDome", "environment");
      bdome["interpolation"] = "bilinear";
      Input overrides = bdome["overrides"];
      Input overridesBackground    = overrides["background"];
      Input overridesIllumination  = overrides["illumination"];
      Input overridesReflection    = overrides["reflection"];
      Input overridesRefraction    = overrides["refraction"];

      // A separate color dome and sky dome per channel lets each channel switch kind without
      // sharing a node with another channel; sunShadows is turned off on all three sky domes.
      Node bgColorDome = this.FindOrCreateNode("colorDome", "backgroundColorDome", "background");
      Node reColorDome = this.FindOrCreateNode("colorDome", "reflectionColorDome", "reflection");
      Node ilColorDome = this.FindOrCreateNode("colorDome", "illuminationColorDome", "illumination");
      Node bgSkyDome = this.FindOrCreateNode("skyDome", "backgroundSkyDome", "background");
      Node reSkyDome = this.FindOrCreateNode("skyDome", "reflectionSkyDome", "reflection");
      Node ilSkyDome = this.FindOrCreateNode("skyDome", "illuminationSkyDome", "illumination");
      bgSkyDome["sunShadows"] = false;
      reSkyDome["sunShadows"] = false;
      ilSkyDome["sunShadows"] = false;
      Node bgImageDome = this.FindOrCreateNode("imageDome", "background", "");
      Node bgWallpaperDome = this.FindOrCreateNode("imageDome", "wallpaper", "");

      // Outside Gradient style both zenith and horizon take the top color, giving a uniform dome;
      // e.g. SolidColor with a red top color writes the same linearised red to both inputs.
      switch (qrenderSettings.BackgroundStyle) {
        case BackgroundStyle.Gradient:
          bgColorDome["zenith"] = qrenderSettings.BackgroundColorTop.ToRgba().SrgbToLinear();
          bgColorDome["horizon"] = qrenderSettings.BackgroundColorBottom.ToRgba().SrgbToLinear();
          break;
        default:
          bgColorDome["zenith"] = qrenderSettings.BackgroundColorTop.ToRgba().SrgbToLinear();
          bgColorDome["horizon"] = qrenderSettings.BackgroundColorTop.ToRgba().SrgbToLinear();
          break;
      }

      switch (qrenderSettings.BackgroundStyle) {
        case BackgroundStyle.SolidColor:
          overridesBackground.@set(bgColorDome);
          break;
        case BackgroundStyle.Gradient:
          overridesBackground.@set(bgColorDome);
          break;
        case BackgroundStyle.Environment:
          // A default environment clears the override with Node.Empty, a sky dome uses bgSkyDome,
          // an environment with no HDRI path becomes a flat color dome from its color and
          // multiplier, and anything else is written into the background image dome.
          if (bkgrd.isDefault) {
            overridesBackground.@set(Node.Empty);
          } else if (bkgrd.isSkyDome) {
            overridesBackground.@set(bgSkyDome);
          } else if (String.IsNullOrEmpty(bkgrd.hdriPath)) {
            bgColorDome["zenith"] = bkgrd.color.ToRgba().SrgbToLinear();
            bgColorDome["horizon"] = bkgrd.color.ToRgba().SrgbToLinear();
            bgColorDome["multiplier"] = bkgrd.multiplier;
            overridesBackground.@set(bgColorDome);
          } else {
            bkgrd.applyTo(bgImageDome);
            overridesBackground.@set(bgImageDome);
          }
          break;
        case BackgroundStyle.WallpaperImage: {
            // The wallpaper file is resolved against the document; if that gives an empty path the
            // image dome's path is cleared and the color dome, already set from the top color
            // above, is used instead.
            String wallpaper = util.ResolvePath(qview.WallpaperFilename, _doc);
            if (!String.IsNullOrEmpty(wallpaper)) {
              bgWallpaperDome.setPath(wallpaper);
              // ScaleBackgroundToFit true selects screen projection and false selects screenFit;
              // the fixed scale, offset and xform below are rewritten on every call, replacing any
              // other values on this node.
              bgWallpaperDome["projection"] = qrenderSettings.ScaleBackgroundToFit ? "screen" : "screenFit";
              bgWallpaperDome["scale"] = new Vec2(100, -100);
              bgWallpaperDome["offset"] = new Vec2(0, 0);
              bgWallpaperDome["xform"] = new Mat3(0, -1, 0, 0, 0, 1, 1, 0, 0);
              overridesBackground.@set(bgWallpaperDome);
            } else {
              bgWallpaperDome.setPath("");
              overridesBackground.@set(bgColorDome);
            }
          }
          break;
      }

      // With no reflection environment, reflection and refraction are set to the background Input
      // itself rather than to a node; the remaining branches mirror the background cases but use
      // the reflection-specific domes.
      if (refle.isNull()) {
        overridesReflection.@set(overridesBackground);
        overridesRefraction.@set(overridesBackground);
      }
      else if (refle.isDefault) {
        overridesReflection.@set(Node.Empty);
        overridesRefraction.@set(Node.Empty);
      }
      else if (refle.isSkyDome) {
        overridesReflection.@set(reSkyDome);
        overridesRefraction.@set(reSkyDome);
      }
      else if (String.IsNullOrEmpty(refle.hdriPath)) {
        reColorDome["zenith"] = refle.color.ToRgba().SrgbToLinear();
        reColorDome["horizon"] = refle.color.ToRgba().SrgbToLinear();
        reColorDome["multiplier"] = refle.multiplier;
        overridesReflection.@set(reColorDome);
        overridesRefraction.@set(reColorDome);
      } else {
        // The reflection image dome is only fetched when the environment carries an HDRI path.
        Node reImageDome = this.FindOrCreateNode("imageDome", "reflections", "");
        refle.applyTo(reImageDome);
        overridesReflection.@set(reImageDome);
        overridesRefraction.@set(reImageDome);
      }

      // GetSkyLight is tried first with the Rhino.Render.Skylight overload and then with the
      // change-queue Skylight; if neither returns true, active stays false and illumination is
      // cleared below.
      bool active = false;
      if (GetSkyLight(out Rhino.Render.Skylight light)) {
        active = light.Enabled;
      } else if (GetSkyLight(out Rhino.Render.ChangeQueue.Skylight cQlight)) {
        active = cQlight.Enabled;
      }
      if (active) {
        // Same cascade as for reflection: null follows the background input, default clears, then
        // sky dome, flat color dome and finally image dome.
        if (illum.isNull()) {
          overridesIllumination.@set(overridesBackground);
        } else if (illum.isDefault)
          overridesIllumination.@set(Node.Empty);
        else if (illum.isSkyDome)
          overridesIllumination.@set(ilSkyDome);
        else if (String.IsNullOrEmpty(illum.hdriPath)) {
          ilColorDome["zenith"] = illum.color.ToRgba().SrgbToLinear();
          ilColorDome["horizon"] = illum.color.ToRgba().SrgbToLinear();
          ilColorDome["multiplier"] = illum.multiplier;
          overridesIllumination.@set(ilColorDome);
        } else {
          Node ilImageDome = this.FindOrCreateNode("imageDome", "illumination", "");
          illum.applyTo(ilImageDome);
          overridesIllumination.@set(ilImageDome);
        }
      } else {
        overridesIllumination.@set(Node.Empty);
      }

      // When all four overrides resolve to one node, the scene environment points at that node
      // directly and bdome is bypassed. With the skylight off, illumination is Node.Empty, so this
      // direct path then needs the other three to be empty as well.
      if (overridesBackground.asNode() == overridesIllumination.asNode() &&
          overridesBackground.asNode() == overridesReflection.asNode() &&
          overridesBackground.asNode() == overridesRefraction.asNode()) {
        _scene.settings()["environment"] = overridesBackground.asNode();
      } else {
        _scene.settings()["environment"] = bdome;
      }

      // post settings in case node was created for one of these
      if (bkgrd.isSkyDome) (bkgrd.env as BellaSkyDome).WriteNode(bgSkyDome);
      if (refle.isSkyDome) (refle.env as BellaSkyDome).WriteNode(reSkyDome);
      if (illum.isSkyDome) (illum.env as BellaSkyDome).WriteNode(ilSkyDome);

      // When the document has a sun light, its settings are pushed through ApplySunChanges after
      // the environment has been rebuilt.
      if (GetSunLight(out Rhino.Geometry.Light light2))
        ApplySunChanges(light2);
    }

    /// <summary>
    /// Every environment change, whatever its usage, goes through the full rebuild in
    /// UpdateEnvironment.
    /// </summary>
    protected override void ApplyEnvironmentChanges(RenderEnvironment.Usage usage) {
      if (_disposed) return;
      UpdateEnvironment();
    }

    /// <summary>
    /// Builds the same light and xform node pair as ApplyLightChange, but with different brightness
    /// constants, a scene factor applied to point, area and spot lights, falloff-dependent spot
    /// factors, no beauty-pass multipliers, and render flags that also read visibleToIndirect and
    /// the object's shadow casting.
    /// </summary>
    void ApplyLightChangeOld(Rhino.Geometry.Light light) {
      if (_disposed) return;
      // The light is looked up in the document by id; an index outside the table leaves lightObj
      // null, which skips the per-object settings at the end.
      int rhlightindex = _doc?.Lights?.Find(light?.Id ?? Guid.Empty, true) ?? -1;
      LightObject lightObj = (rhlightindex >= 0 && rhlightindex < _doc.Lights.Count) ? _doc.Lights[rhlightindex] : null;
      string name = util.NameFromID(light?.Id ?? Guid.Empty);
      string xformName = $"{name}_xf";
      Node node = _scene.findNode(name);
      Node xform = _scene.findNode(xformName);
      string iesPath;
      // iesPath is resolved against the document only when the lookup returns true; isies then
      // chooses between iesLight and spotLight for the spot styles.
      if (UI.GetValue(lightObj, "bella.light.iesPath", out iesPath, "")) iesPath = util.ResolvePath(iesPath, _doc);
      bool isies = fs.isFile(iesPath);

      String type = "";
      // Light styles other than directional, point, rectangular and spot return here without
      // writing any node.
      switch (light.LightStyle) {
        case LightStyle.CameraDirectional:
        case LightStyle.WorldDirectional:
          type = "directionalLight";
          break;
        case LightStyle.CameraPoint:
        case LightStyle.WorldPoint:
          type = "pointLight";
          break;
        case LightStyle.WorldRectangular:
          type = "areaLight";
          break;
        case LightStyle.CameraSpot:
        case LightStyle.WorldSpot:
          if (isies)
            type = "iesLight";
          else
            type = "spotLight";
          break;
        default:
          return;
      }

      Vector3d direction = light?.Direction ?? Vector3d.ZAxis;
      Vector3d perp = light?.PerpendicularDirection ?? Vector3d.XAxis;
      Point3d location = light?.Location ?? Point3d.Origin;
      // udir and vdir are unit copies of the perpendicular and aim directions, and wdir = vdir ×
      // udir completes the frame that is written into the xform at the end.
      Vector3d udir = perp;
      udir.Unitize();
      Vector3d vdir = direction;
      vdir.Unitize();
      Vector3d wdir = Vector3d.CrossProduct(vdir, udir);
      String nodeName = !String.IsNullOrEmpty(light?.Name) ? light?.Name : type;

      // Spot and IES variants get suffixed node names, and the opposite variant is removed, so
      // switching a spot light to IES or back replaces the node instead of leaving both in the
      // scene.
      String xtraName = util.NameFromID(light?.Id ?? Guid.Empty);
      String iesLightName = $"{xtraName}_ies";
      String spotLightName = $"{xtraName}_spot";
      if (type == "iesLight") {
        xtraName = iesLightName;
        _scene?.removeNode(spotLightName);
      }
      if (type == "spotLight") {
        xtraName = spotLightName;
        _scene?.removeNode(iesLightName);
      }

      node = this.FindOrCreateNode(type, xtraName, nodeName);
      xform = FindOrCreateNode("xform", xformName, nodeName);

      node.parentTo(xform);
      xform.parentTo(_scene.world());

      double aimZ = Math.Abs(light?.Direction.Z ?? Vector3d.ZAxis.Z);
      double intensity = light?.Intensity ?? 1;
      var falloffType = light.Falloff();
      double f = 1;
      double directKatsandelas = 2.5;
      double fallTimesDayGlow = 5000;
      double fallTimesRectLight = 75000;
      double fallTimesSpotLight = 25000;

      // sceneMult shrinks the point, area and spot factors as _scale grows: _scale 0.0254 gives
      // 1/(1 + 1 × 0.25) = 0.8, while _scale 1 gives about 1/(1 + 39.37 × 0.25) ≈ 0.092.
      double sceneMult = 1.0 / (1.0 + (_scale / 0.0254 * 0.25));
      fallTimesDayGlow *= sceneMult;
      fallTimesRectLight *= sceneMult;
      fallTimesSpotLight *= sceneMult;

      // f adjusts intensity for falloff: unchanged for constant, times _scale for linear, times
      // _scale² for inverse square, while the spot factor is scaled by 0.75, 5 or 25 respectively.
      // The falloff input is only written on node types that have it.
      if (falloffType == Extensions.FalloffType.Constant) {
        if (node.hasInput("falloff")) node["falloff"] = "constant";
        fallTimesSpotLight *= 0.75;
      } else if (falloffType == Extensions.FalloffType.Linear) {
        if (node.hasInput("falloff")) node["falloff"] = "linear";
        f *= _scale;
        fallTimesSpotLight *= 5;
      } else if (falloffType == Extensions.FalloffType.InvSquare) {
        if (node.hasInput("falloff")) node["falloff"] = "quadratic";
        f *= _scale * _scale;
        fallTimesSpotLight *= 25;
      }

      // Directional lights additionally get their falloff forced to quadratic here, overriding the
      // value chosen above.
      switch (light.LightStyle) {
        case LightStyle.CameraDirectional:
        case LightStyle.WorldDirectional:
          node["intensity"] = intensity * f * directKatsandelas;
          node["multiplier"] = 1;
          node["falloff"] = "quadratic";
          break;
        case LightStyle.CameraPoint:
        case LightStyle.WorldPoint:
          node["intensity"] = intensity * f * fallTimesDayGlow;
          node["multiplier"] = 1;
          break;
        case LightStyle.WorldRectangular:
          // HACK
          location += 0.5 * light.Width;
          location += 0.5 * light.Length;

          node["intensity"] = intensity * f * fallTimesRectLight;
          node["multiplier"] = 1;
          node["output"] = "absolute";
          node["sizeX"] = light.Width.Length;
          node["sizeY"] = light.Length.Length;
          break;
        case LightStyle.CameraSpot:
        case LightStyle.WorldSpot:
          if (isies) {
            node.setPath(iesPath);
            node["multiplier"] = 1;
          } else {
            // aperture is twice R2D of SpotAngleRadians, and penumbra is negative, growing with
            // the soft part (1 − HotSpot): aperture 60 and HotSpot 0.5 give −(60 × 0.5 × 0.25) =
            // −7.5.
            double aperture = Extensions.R2D(light.SpotAngleRadians) * 2;
            double hotspot = (1 - light.HotSpot);
            node["intensity"] = intensity * f * fallTimesSpotLight;
            node["multiplier"] = 1;
            node["output"] = "absolute";
            node["aperture"] = aperture;
            node["penumbra"] = -((aperture * hotspot) * 0.25); // reused HACK...
          }
          break;
      }

      // Rows hold the local x axis (wdir), the y axis (udir), the z axis (vdir) and then the
      // translation, so the light's local z axis follows its direction and the location sits in
      // the last row.
      xform["steps"][0UL]["xform"] = new Mat4(wdir.X, wdir.Y, wdir.Z, 0,
                                              udir.X, udir.Y, udir.Z, 0,
                                              vdir.X, vdir.Y, vdir.Z, 0,
                                              location.X, location.Y, location.Z, 1);
      // Disabled lights stay in the scene but are hidden through their transform.
      xform["visibility"] = light.IsEnabled ? "inherit" : "hidden";

      node["color"] = light.Diffuse.ToRgba().SrgbToLinear();

      ApplyMaterial(lightObj?.RenderMaterial, xform);

      // Per-object settings exist only when the light was found in the document. Each is written
      // only if the node type has that input, and the lookup's default (1.0, rectangle, 4, 1.0,
      // 0.0, absolute) is written when the lookup returns false, overwriting values set above such
      // as output and multiplier.
      if (lightObj != null) {
        bool vis, visref, visrefr, visindirect;
        Node rFlags = Node.Empty;
        bool rFlagsChanged = false;

        if (node.hasInput("multiplier")) {
          double multiplier;
          if (UI.GetValue(lightObj, "bella.light.multiplier", out multiplier, 1.0)) node["multiplier"] = multiplier;
          else node["multiplier"] = 1.0;
        }
        if (node.hasInput("shape")) {
          string shapestr;
          if (UI.GetValue(lightObj, "bella.light.shape", out shapestr, "rectangle")) node["shape"] = shapestr;
          else node["shape"] = "rectangle";
        }
        if (node.hasInput("sides")) {
          int sidesint;
          if (UI.GetValue(lightObj, "bella.light.sides", out sidesint, 4)) node["sides"] = (UInt64)sidesint;
          else node["sides"] = (UInt64)4;
        }
        if (node.hasInput("size")) {
          double sizedouble;
          if (UI.GetValue(lightObj, "bella.light.size", out sizedouble, 1.0)) node["size"] = sizedouble;
          else node["size"] = 1.0;
        }
        if (node.hasInput("radius")) {
          double radiusdouble;
          if (UI.GetValue(lightObj, "bella.light.radius", out radiusdouble, 0.0)) node["radius"] = radiusdouble;
          else node["radius"] = 0.0;
        }
        if (node.hasInput("output")) {
          string outputstr;
          if (UI.GetValue(lightObj, "bella.light.output", out outputstr, "absolute")) node["output"] = outputstr;
          else node["output"] = "absolute";
        }

        // rFlagsChanged records whether any of the four lookups returned true; a flags node named
        // after the transform is created then, or when the object does not cast shadows. Otherwise
        // rFlags stays Node.Empty and is still assigned, which replaces any earlier flags on the
        // transform.
        vis = visref = visrefr = visindirect = true;
        bool doshadows = lightObj.Attributes?.CastsShadows ?? true;
        rFlagsChanged |= UI.GetValue(lightObj, "bella.renderFlags.visibleToCamera", out vis, true);
        rFlagsChanged |= UI.GetValue(lightObj, "bella.renderFlags.visibleInReflection", out visref, true);
        rFlagsChanged |= UI.GetValue(lightObj, "bella.renderFlags.visibleInRefraction", out visrefr, true);
        rFlagsChanged |= UI.GetValue(lightObj, "bella.renderFlags.visibleToIndirect", out visindirect, true);

        if (rFlagsChanged || !doshadows) {
          rFlags = this.FindOrCreateNode("renderFlags", $"{xform.name()}_rf", "renderFlags");
          rFlags["visibleToCamera"] = vis;
          rFlags["visibleInReflection"] = visref;
          rFlags["visibleInRefraction"] = visrefr;
          rFlags["visibleToIndirect"] = visindirect;
          rFlags["castShadows"] = doshadows;
        }
        xform["renderFlags"] = rFlags;
      }
    }

    /// <summary>
    /// Maps one light onto a Bella light node parented to an xform node under the world. It returns
    /// early when disposed, when light or _doc is null, or for unsupported light styles.
    /// </summary>
    void ApplyLightChange(Rhino.Geometry.Light light) {
      if (_disposed) return;
      if (light == null) return;
      if (_doc == null) return;

      // Don't trust the light that comes from the change queue.
      // Get the latest light properties from the doc.
      int rhlightindex = _doc.Lights?.Find(light?.Id ?? Guid.Empty, true) ?? -1;
      // An id that is not found leaves lightObj null: transform, color and brightness still come
      // from the light argument, but the per-object settings and render flags are skipped.
      LightObject lightObj = (rhlightindex >= 0 && rhlightindex < _doc.Lights.Count) ? _doc.Lights[rhlightindex] : null;

      string iesPath;
      if (UI.GetValue(lightObj, "bella.light.iesPath", out iesPath, "")) iesPath = util.ResolvePath(iesPath, _doc);
      bool isies = fs.isFile(iesPath);

      // Setup light node type
      string type = "";
      switch (light.LightStyle) {
        case LightStyle.CameraDirectional:
        case LightStyle.WorldDirectional:
          type = "directionalLight";
          break;
        case LightStyle.CameraPoint:
        case LightStyle.WorldPoint:
          type = "pointLight";
          break;
        case LightStyle.WorldRectangular:
          type = "areaLight";
          break;
        case LightStyle.CameraSpot:
        case LightStyle.WorldSpot:
          type = isies ? "iesLight" : "spotLight";
          break;
        default:
          return;
      }

      // Setup light transform
      Vector3d direction = light?.Direction ?? Vector3d.ZAxis;
      Vector3d perp = light?.PerpendicularDirection ?? Vector3d.XAxis;
      Point3d location = light?.Location ?? Point3d.Origin;
      Vector3d udir = perp;
      udir.Unitize();
      Vector3d vdir = direction;
      vdir.Unitize();
      Vector3d wdir = Vector3d.CrossProduct(vdir, udir);
      string name = util.NameFromID(light?.Id ?? Guid.Empty);
      string xformName = $"{name}_xf";
      string nodeName = !String.IsNullOrEmpty(light?.Name) ? light?.Name : type;

      // Some light node types need to be renamed before they are created
      String xtraName = name;
      String iesLightName = $"{name}_ies";
      String spotLightName = $"{name}_spot";
      if (type == "iesLight") {
        xtraName = iesLightName;
        _scene?.removeNode(spotLightName);
      }
      if (type == "spotLight") {
        xtraName = spotLightName;
        _scene?.removeNode(iesLightName);
      }

      // Create or find the node
      Node node = FindOrCreateNode(type, xtraName, nodeName);
      Node xform = FindOrCreateNode("xform", xformName, nodeName);

      // The parenting is repeated on every call, so a newly created pair is attached and an
      // existing pair keeps the same parents.
      node.parentTo(xform);
      xform.parentTo(_scene.world());

      // Setup variables from light for calculating brightness
      double aimZ = Math.Abs(light?.Direction.Z ?? Vector3d.ZAxis.Z);
      double intensity = light?.Intensity ?? 0.0;
      var falloffType = light.Falloff();
      double f = 1.0;
      double directKatsandelas = 2.5;
      double fallTimesDayGlow = 25000.0;
      double fallTimesRectLight = 37500.0;
      double fallTimesSpotLight = 2500.0;
      // Only the spot factor is scaled by the scene, using the inverse fourth root of _scale:
      // _scale 16 gives 0.5 (spot factor 1250), and _scale 0.0001 gives 10 (spot factor 25000).
      double sceneMult = 1.0 / (Math.Sqrt(Math.Sqrt(_scale)));
      fallTimesSpotLight *= sceneMult;
      // f follows the falloff: 1 for constant, _scale for linear and _scale² for inverse square.
      // For example, a point light of intensity 1 with inverse-square falloff and _scale 0.001
      // gets 1 × 1e-6 × 25000 = 0.025 before the beauty-pass multipliers.
      if (falloffType == Extensions.FalloffType.Constant) {
        if (node.hasInput("falloff")) node["falloff"] = "constant";
      } else if (falloffType == Extensions.FalloffType.Linear) {
        if (node.hasInput("falloff")) node["falloff"] = "linear";
        f *= _scale;
      } else if (falloffType == Extensions.FalloffType.InvSquare) {
        if (node.hasInput("falloff")) node["falloff"] = "quadratic";
        f *= _scale * _scale;
      }

      // Now setup the light node properties
      Node beautyPass = _scene.beautyPass();
      double allMultiplier  = beautyPass.hasInput("allMultiplier")          ? beautyPass["allMultiplier"].asReal()          : 1.0;
      double areaMultiplier = beautyPass.hasInput("areaMultiplier")         ? beautyPass["areaMultiplier"].asReal()         : 1.0;
      double spotMultiplier = beautyPass.hasInput("spotMultiplier")         ? beautyPass["spotMultiplier"].asReal()         : 1.0;
      double pointMultiplier = beautyPass.hasInput("pointMultiplier")       ? beautyPass["pointMultiplier"].asReal()        : 1.0;
      double dirMultiplier = beautyPass.hasInput("directionalMultiplier")   ? beautyPass["directionalMultiplier"].asReal()  : 1.0;
      // Switching on type rather than LightStyle sends an IES-backed spot to the iesLight branch,
      // which sets only the file path and multiplier, not intensity or aperture.
      switch (type) {
        case "directionalLight":
          node["intensity"] = intensity * f * directKatsandelas * dirMultiplier * allMultiplier;
          node["multiplier"] = 1.0;
          break;
        case "pointLight":
          node["intensity"] = intensity * f * fallTimesDayGlow * pointMultiplier * allMultiplier;
          node["multiplier"] = 1.0;
          break;
        case "areaLight":
          // As in ApplyLightChangeOld, the location is moved by half of each edge vector to the
          // rectangle's centre before it enters the transform.
          location += 0.5 * light.Width;
          location += 0.5 * light.Length;
          node["intensity"] = intensity * f * fallTimesRectLight * areaMultiplier * allMultiplier;
          node["multiplier"] = 1.0;
          node["output"] = "absolute";
          node["sizeX"] = light.Width.Length;
          node["sizeY"] = light.Length.Length;
          // shape and sides are starting values that the per-object settings below replace
          // whenever the light object was found.
          node["shape"] = "rectangle";
          node["sides"] = 4;
          break;
        case "spotLight":
          double aperture = Extensions.R2D(light.SpotAngleRadians) * 2;
          double hotspot = (1 - light.HotSpot);
          node["intensity"] = intensity * f * fallTimesSpotLight * spotMultiplier * allMultiplier;
          node["multiplier"] = 1.0;
          node["output"] = "absolute";
          node["aperture"] = aperture;
          node["penumbra"] = -(aperture * hotspot * 0.25); // reused HACK...
          break;
        case "iesLight":
          node.setPath(iesPath);
          node["multiplier"] = 1.0;
          break;
      }

      // Same frame layout as in ApplyLightChangeOld: vdir, the unit aim direction, fills the third
      // row, and the adjusted location fills the last row.
      xform["steps"][0UL]["xform"] = new Mat4(wdir.X, wdir.Y, wdir.Z, 0,
                                              udir.X, udir.Y, udir.Z, 0,
                                              vdir.X, vdir.Y, vdir.Z, 0,
                                              location.X, location.Y, location.Z, 1);
      xform["visibility"] = light.IsEnabled ? "inherit" : "hidden";

      node["color"] = light.Diffuse.ToRgba().SrgbToLinear();

      ApplyMaterial(lightObj?.RenderMaterial, xform);

      // Per-object overrides follow the same pattern as in ApplyLightChangeOld: the input is
      // written only if present, and the lookup default is written when the lookup returns false.
      if (lightObj != null) {
        bool vis, visref, visrefr, visindirect;
        Node rFlags = Node.Empty;
        bool rFlagsChanged = false;

        if (node.hasInput("multiplier")) {
          double multiplier;
          if (UI.GetValue(lightObj, "bella.light.multiplier", out multiplier, 1.0)) node["multiplier"] = multiplier;
          else node["multiplier"] = 1.0;
        }
        if (node.hasInput("shape")) {
          string shapestr;
          if (UI.GetValue(lightObj, "bella.light.shape", out shapestr, "rectangle")) node["shape"] = shapestr;
          else node["shape"] = "rectangle";
        }
        if (node.hasInput("sides")) {
          int sidesint;
          if (UI.GetValue(lightObj, "bella.light.sides", out sidesint, 4)) node["sides"] = (UInt64)sidesint;
          else node["sides"] = (UInt64)4;
        }
        if (node.hasInput("size")) {
          double sizedouble;
          if (UI.GetValue(lightObj, "bella.light.size", out sizedouble, 1.0)) node["size"] = sizedouble;
          else node["size"] = 1.0;
        }
        if (node.hasInput("radius")) {
          double radiusdouble;
          if (UI.GetValue(lightObj, "bella.light.radius", out radiusdouble, 0.0)) node["radius"] = radiusdouble;
          else node["radius"] = 0.0;
        }
        if (node.hasInput("output")) {
          string outputstr;
          if (UI.GetValue(lightObj, "bella.light.output", out outputstr, "absolute")) node["output"] = outputstr;
          else node["output"] = "absolute";
        }

        // Only camera, reflection and refraction visibility are read here; whenever the flags node
        // exists, visibleToIndirect and castShadows are written as true. If no lookup returns
        // true, rFlags stays Node.Empty and is still assigned to the transform.
        vis = visref = visrefr = visindirect = true;
        rFlagsChanged |= UI.GetValue(lightObj, "bella.renderFlags.visibleToCamera", out vis, true);
        rFlagsChanged |= UI.GetValue(lightObj, "bella.renderFlags.visibleInReflection", out visref, true);
        rFlagsChanged |= UI.GetValue(lightObj, "bella.renderFlags.visibleInRefraction", out visrefr, true);

        if (rFlagsChanged) {
          rFlags = this.FindOrCreateNode("renderFlags", $"{xform.name()}_rf", "renderFlags");
          rFlags["visibleToCamera"] = vis;
          rFlags["visibleInReflection"] = visref;
          rFlags["visibleInRefraction"] = visrefr;
          rFlags["visibleToIndirect"] = true;
          rFlags["castShadows"] = true;
        }
        xform["renderFlags"] = rFlags;
      }
    }

    /// <summary>
    /// Processes changes in list order: deletions remove the light node and its transform by their
    /// id-based names, and every other change is rebuilt from the document through
    /// ApplyLightChange.
    /// </summary>
    protected override void ApplyLightChanges(List<Rhino.Render.ChangeQueue.Light> lightChanges) {
      if (_disposed) return;
      foreach (var lightChange in lightChanges) {
        var name = util.NameFromID(lightChange.Data.Id);
        var xformName = $"{name}_xf";
        if (lightChange.ChangeType == Rhino.Render.ChangeQueue.Light.Event.Deleted) {
          _scene?.removeNode(name);
          _scene?.removeNode(xformName);
        } else {
          // Camera-relative styles are passed through ConvertCameraBasedLightToWorld with the
          // queue's view before ApplyLightChange reads lightChange.Data.
          if (lightChange.Data.LightStyle == LightStyle.CameraDirectional ||
              lightChange.Data.LightStyle == LightStyle.CameraPoint ||
              lightChange.Data.LightStyle == LightStyle.CameraSpot)
            ConvertCameraBasedLightToWorld(this, lightChange, base.GetQueueView());
          ApplyLightChange(lightChange.Data);
        }
      }
    }

    /// <summary>
    /// Returns how many meshes fail IsValidWithLog and collects each failing mesh's log in
    /// statuses; statuses is always allocated and stays empty for a null or empty list.
    /// </summary>
    public static int CheckMeshes(List<Rhino.Geometry.Mesh> meshes, out List<String> statuses) {
      statuses = new List<String>();
      if (meshes == null || meshes.Count == 0) return 0;
      foreach (Rhino.Geometry.Mesh mesh in meshes)
      {
        string err;
        if (!mesh.IsValidWithLog(out err))
          statuses.Add(err);
      }
      return statuses.Count;
    }

    /// <summary>
    /// Concatenates the face indices of all meshes into one array and returns the number of index
    /// entries, not the number of faces; a null or empty list gives an empty array and 0.
    /// </summary>
    public static int GetPolys(List<Rhino.Geometry.Mesh> meshes, out int[] polys) {
      polys = new int[0];
      float[] points = new float[0];
      if (meshes == null || meshes.Count == 0) return 0;
      foreach (Rhino.Geometry.Mesh mesh in meshes) {
        // Each mesh's indices are shifted by the vertex count already gathered (points.Length / 3,
        // three floats per vertex), so after a first mesh with 4 vertices, index 0 of the second
        // mesh becomes 4. points is accumulated only to track that offset.
        int[] faceVerts = mesh.Faces.ToIntArray(false);
        float[] meshPoints = mesh.Vertices.ToFloatArray();
        for (int i = 0; i < faceVerts.Length; i++)
          faceVerts[i] += points.Length / 3;
        Array.Resize(ref polys, polys.Length + faceVerts.Length);
        Array.Resize(ref points, points.Length + meshPoints.Length);
        faceVerts.CopyTo(polys, polys.Length - faceVerts.Length);
        meshPoints.CopyTo(points, points.Length - meshPoints.Length);
      }
      return polys.Length;
    }

    /// <summary>
    /// Concatenates vertex coordinates as x, y, z float triples in list order and returns the float
    /// count; given the same list, the index offsets from GetPolys refer into this array.
    /// </summary>
    public static int GetPoints(List<Rhino.Geometry.Mesh> meshes, out float[] points) {
      points = new float[0];
      if (meshes == null || meshes.Count == 0) return 0;
      foreach (Rhino.Geometry.Mesh mesh in meshes)
      {
        float[] meshPoints = mesh.Vertices.ToFloatArray();
        Array.Resize(ref points, points.Length + meshPoints.Length);
        meshPoints.CopyTo(points, points.Length - meshPoints.Length);
      }
      return points.Length;
    }

    /// <summary>
    /// Concatenates vertex normals as float triples in list order and returns the float count, or 0
    /// with an empty array for a null or empty list.
    /// </summary>
    public static int GetNorms(List<Rhino.Geometry.Mesh> meshes, out float[] norms) {
      norms = new float[0];
      if (meshes == null || meshes.Count == 0) return 0;
      foreach (Rhino.Geometry.Mesh mesh in meshes)
      {
        float[] meshNorms = mesh.Normals.ToFloatArray();
        Array.Resize(ref norms, norms.Length + meshNorms.Length);
        meshNorms.CopyTo(norms, norms.Length - meshNorms.Length);
      }
      return norms.Length;
    }

    /// <summary>
    /// Returns the largest UV channel count over the change-queue mesh's render meshes, and reports
    /// through usesMeshUVs whether the meshes' own texture coordinates were chosen. A null mesh or
    /// one with no render meshes gives 0.
    /// </summary>
    public static int GetNumUVChannels(Rhino.Render.ChangeQueue.Mesh cqMesh, MapType mapType, out bool usesMeshUVs) {
      int numUVChannels = 0;
      usesMeshUVs = false;
      if (cqMesh == null) return 0;
      bool hasMapping = !(cqMesh.Mapping == null || cqMesh.Mapping.Count == 0);

      Rhino.Geometry.Mesh[] renderMeshes = cqMesh.GetMeshes();
      if (renderMeshes == null || renderMeshes.Length == 0) return 0;

      foreach (Rhino.Geometry.Mesh renderMesh in renderMeshes) {
        int nV = renderMesh.Vertices.Count;

        // Mapping Channel UVs
        List<CachedTextureCoordinates> mcUVs = new List<CachedTextureCoordinates>();
        // Mapping channels whose cached coordinates do not match the mesh's vertex count are
        // logged and skipped, and channels with no cached coordinates are skipped silently.
        if (hasMapping) foreach (MappingChannel mc in cqMesh.Mapping.Channels) {
          CachedTextureCoordinates uv = renderMesh.GetCachedTextureCoordinates(mc.Mapping.Id);
          if (uv != null) {
            if (uv.Count != nV) {
              bella.bella.logError("invalid UV count (expected {0}) for mapping channel {1}.", new object[] {
                nV, mc.Mapping.Name
              });
            } else {
              mcUVs.Add(uv);
            }
          }
        }

        // Mesh UVs
        if (mcUVs.Count == 0 || mapType != default(MapType)) {
          float[] meshUVs = renderMesh.TextureCoordinates.ToFloatArray();
          // The numUVChannels < 1 check keeps mesh UVs from lowering a count raised by an earlier
          // mesh: a first mesh with 2 valid channels gives 2, and a second mesh using its own UVs
          // leaves the result at 2 with usesMeshUVs still false.
          if (meshUVs != null && meshUVs.Length > 0 && numUVChannels < 1) {
            numUVChannels = 1;
            usesMeshUVs = true;
          }
        } else {
          // The count only rises, so the result is the maximum number of valid mapping channels
          // found on any render mesh.
          if (numUVChannels < mcUVs.Count)
            numUVChannels = mcUVs.Count;
        }
      }
      return numUVChannels;
    }
  }
}
