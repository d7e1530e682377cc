using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Math = System.Math;

namespace bella_rhino;

internal partial class ChangeQueue : Rhino.Render.ChangeQueue.ChangeQueue
{
    /// <summary>
    /// Translates a viewport into the uninitialized camera member nodes
    /// </summary>
    /// <param name="viewInfo">the Rhino.DocObjects.ViewInfo containing the view information: camera, lens, post-processing, etc</param>
    /// <param name="scene">bella.Scene object being modified</param>
    /// <param name="camera">bella camera Node that is the member of the node grpah to export the RhinoViewport or RhinoView into</param>
    /// <param name="cameraXform">bella transform node that is the member of the scene graph to store camera xform, or "steps" member of</param>
    public static void ExportView(Rhino.DocObjects.ViewInfo viewInfo, Rhino.RhinoDoc doc, bella.Scene scene, bella.Node camera, bella.Node cameraXform)
    {
        if (viewInfo == null)
            return;
        if (!scene)
            return;
        if (!camera)
            return;
        if (!cameraXform)
            return;

        var scale = util.DocScale(doc);

        using (new bella.Scene.EventScope(scene))
        {
            Rhino.DocObjects.ViewportInfo viewport = viewInfo.Viewport;

            bool isPerspective = viewport.IsTwoPointPerspectiveProjection || viewport.IsPerspectiveProjection;

            int w, h;
            var portRect = viewport.GetScreenPort(out w, out h);
            int width = portRect.Width;
            int height = portRect.Height;
            // Aspect here comes from the unclamped port, so a zero-height port yields an infinite
            // or NaN aspect before the clamp below applies.
            double aspect = (double)width/(double)height;

            double angleStart, angleEnd, angleHalf;
            viewport.GetCameraAngles(out angleStart, out angleEnd, out angleHalf);
            
            if (isPerspective) {
                // Turns the half angle into a vertical half angle by dividing its tangent by the
                // aspect; e.g. tan 30° / 1.5 gives about 21°.
                angleEnd = Math.Atan( Math.Tan(angleHalf) / aspect );
            }

            // minimum 32 pixels since interactive mode can go very below that in stage renders
            if (width < 32) width = 32;
            // The clamp changes width and height only; portRect and aspect keep the raw size.
            if (height < 32) height = 32;

            //I. Camera (rhino camera i.e. projection & resolution)
            double vpAspect = (double)width/(double)height;
            SizeF vs = viewport.ViewScale;

            // World holds non-transform members of the node graph e.g. Sun, Environment, etc, used by renderer.
            // Should already be initialized with nodes.
            bella.Node world = scene.settings(true);

            // the bella Node representing the viewports "sensor", or film plate, by default is a 35mm modern film.
            var filmNode = camera["sensor"].asNode();

            if (!string.IsNullOrEmpty(viewInfo.Name))
                camera.setDisplayName(viewInfo.Name);            

            ///those values should still exist in the nodegraph in user data so will be restored automatically after append. clear here so that
            ///group scope rollbacks behave correctly.
            string focusMode = CameraDefaults.FocusMode;
            double focusDist = 0;
            string focusObjects = string.Empty;
            List<Rhino.DocObjects.RhinoObject> focusObjectsList = new List<Rhino.DocObjects.RhinoObject>();

            if (util.GetViewport(viewInfo, out var vp, doc))
                UI.UpgradeViewportData(vp, viewInfo, false);
            var userData = viewInfo.Viewport.UserDictionary;

            //get the lens from userData
            bella.Node lens = bella.Node.Empty;
            string lensType = UI.GetValue<string>(userData, "bella.camera.lensType", "thin");
            if (string.Compare(lensType, "thick", true) == 0)
            {
                lens = FindOrCreateNode(scene, "thickLens", camera.name() + "_thickLens", camera.displayName());
                lens["steps"][0]["fStop"] = (UI.GetValue<double>(userData, "bella.thickLens.fStop", 5.6));
                lens["shift"] = (UI.GetValue<bella.Vec2>(userData, "bella.thickLens.shift", bella.Vec2.Zero));
                lens["radius"] = (UI.GetValue <double> (userData, "bella.thickLens.radius", 4.0));
                lens["thickness"] = (UI.GetValue<double>(userData, "bella.thickLens.thickness", 0.1));
                lens["dispersion"] = (UI.GetValue<bool>(userData, "bella.thickLens.dispersion", true));
                lens["abbe"] = (UI.GetValue<double>(userData, "bella.thickLens.abbe", 30.0));
            }
            else
            {
                // fall back thinlens
                lens = FindOrCreateNode(scene, "thinLens", camera.name() + "_lens", camera.displayName());
                lens["steps"][0]["fStop"] = (UI.GetValue<double>(userData, "bella.thinLens.fStop", 5.6));
                lens["shift"] = (UI.GetValue<bella.Vec2>(userData, "bella.thinLens.shift", bella.Vec2.Zero));
            }

            if (camera["lens"].asNode() != lens)
                camera["lens"] = lens;

            // set all camera and iris inputs from camera viewportInfo user dict ("inputs are used to manually affect exposure, the 'iris' shaping, shutter speed, etc")
            var aperture = lens["aperture"];
            var step0 = lens["steps"][0];
            var fStop = step0["fStop"];
            var focusDistInput = step0["focusDist"];
            var focalLen = step0["focalLen"];
            
            Extensions.SetInput(userData, camera["exposureMode"]);
            Extensions.SetInput(userData, camera["ev"]);
            Extensions.SetInput(userData, camera["shutter"]);

            // set filmplane inputs from camera viewportInfo user dict
            Extensions.SetInput(userData, filmNode["iso"]);
            // "sharpness" member of *Sensor
            Extensions.SetInput(userData, filmNode["sharpness"]);
            Extensions.SetInput(userData, filmNode["pixelAspect"]);

            // set lens inputs from camera viewportInfo user dict
            Extensions.SetInput(userData, lens["steps"][0]["fStop"]);            
            Extensions.SetInput(userData, lens["shift"]);
            Extensions.SetInput(userData, aperture["shape"]);
            Extensions.SetInput(userData, aperture["blades"]);
            Extensions.SetInput(userData, aperture["rotation"]);
            Extensions.SetInput(userData, lens["vignetting"]["natural"]);
            Extensions.SetInput(userData, lens["vignetting"]["optical"]);

            //II. Focus Mode
            // Read additional camera parameters from the camera viewport info user dict
            focusMode = UI.GetValue<string>(userData, "bella.camera.focusMode", CameraDefaults.FocusMode);

            // method used to select user choice of focus mode instead of derivation based on non-interactive vs interactive render or not.
            focusDist = UI.GetValue<double>(userData, "bella.camera.focusDist", 0);
            focusObjects = UI.GetValue<string>(userData, "bella.camera.focusObjects", string.Empty);

            // III. Tone Mapping
            string displayConversion = UI.GetValue<string>(userData, "bella.sensor.tonemapping", "reinhard"); // display conversion is the bella SDK name for tone mapping
            double exposureBias = UI.GetValue<double>(userData, "bella.sensor.exposureBias", 1.0); // exposure bias

            // recieved data then tonemap kind defined from value then set it in tonemapping

            //this will be the top level node we set as 'tonemapping' settings later on
            bella.Node tonemap = bella.Node.Empty;
            if (string.Compare(displayConversion, "aces", true) == 0)
            {
                tonemap = FindOrCreateNode(scene, "aces", camera.name() + "_aces", camera.displayName());
            }
            else if (string.Compare(displayConversion, "cameraResponse", true) == 0)
            {
                // camera response
                tonemap = FindOrCreateNode(scene, "cameraResponse", camera.name() + "_cameraResponse", camera.displayName());
                tonemap["model"] = (UI.GetValue<string>(userData, "bella.cameraResponse.model", "KODACHROME_64CD")); // model of the camera response, default KODACHROME_64CD
                tonemap["burn"] = (UI.GetValue<double>(userData, "bella.cameraResponse.burn", 75.0));
            }
            else if (string.Compare(displayConversion, "falseColor", true) == 0)
            {
                tonemap = FindOrCreateNode(scene, "falseColor", camera.name() + "_falseColor", camera.displayName());
                tonemap["gamma"] = (UI.GetValue<double>(userData, "bella.falseColor.gamma", 1.0));
            }
            else if (string.Compare(displayConversion, "filmicHable", true) == 0)
            {
                // filmic hable
                tonemap = FindOrCreateNode(scene, "filmicHable", camera.name() + "_filmicHable", camera.displayName());
                tonemap["type"] = (UI.GetValue<string>(userData, "bella.filmicHable.type", "custom"));
                tonemap["whitePoint"] = (UI.GetValue<double>(userData, "bella.filmicHable.whitePoint", 11.2));

                // shoulder strength
                tonemap["shoulder"]["strength"] = (UI.GetValue<double>(userData, "bella.filmicHable.shoulder.strength", 0.15));
                // linear strength
                tonemap["linear"]["strength"] = (UI.GetValue<double>(userData, "bella.filmicHable.linear.strength", 0.5));
                // linear angle
                tonemap["linear"]["angle"] = (UI.GetValue<double>(userData, "bella.filmicHable.linear.angle", 0.1));
                // toe strength
                tonemap["toe"]["strength"] = (UI.GetValue<double>(userData, "bella.filmicHable.toe.strength", 0.2));
                // toe numerator
                tonemap["toe"]["numerator"] = (UI.GetValue<double>(userData, "bella.filmicHable.toe.numerator", 0.02));
                // toe denominator
                tonemap["toe"]["denominator"] = (UI.GetValue<double>(userData, "bella.filmicHable.toe.denominator", 0.3));
            }
            else
                // reinhard can have exposure bias or burn values
            {
                double burn = (UI.GetValue<double>(userData, "bella.reinhard.burn", 75.0));
                // exposure bias and/or burn
                if (!bella.math.equal(exposureBias, 1.0) || !bella.math.equal(burn, 75.0))
                {
                    tonemap = FindOrCreateNode(scene, "reinhard", camera.name() + "_reinhard", camera.displayName());
                    tonemap["burn"] = (burn); // burn
                }
            }

            // Every chosen tone map, whatever its type, receives the shared exposure bias.
            if ((bool)tonemap)
            {
                tonemap["exposureBias"] = (exposureBias);
                filmNode["tonemapping"] = (tonemap);
            }
            else
                filmNode["tonemapping"] = (bella.Node.Empty);

            // IV. Region Render.
            bool regionRenderEnabled = UI.GetValue<bool>(userData, "bella.camera.regionEnabled", false);
            double regionLeft = UI.GetValue<double>(userData, "bella.camera.regionLeft", 0);
            double regionTop = UI.GetValue<double>(userData, "bella.camera.regionTop", 0);
            double regionWidth = UI.GetValue<double>(userData, "bella.camera.regionWidth", 0);
            double regionHeight = UI.GetValue<double>(userData, "bella.camera.regionHeight", 0);

            // A region with zero or negative size is treated as disabled and the camera region is
            // cleared.
            if (regionRenderEnabled && regionWidth > 0 && regionHeight > 0)
            {
                // from this node you need to apply an offset and size
                bella.Node regionNode = FindOrCreateNode(scene, "region", camera.name() + "_region", camera.displayName());
                // Region values are percentages of the clamped size; e.g. regionLeft 25 on a
                // 800-pixel width gives offset 200, kept within 0..width-1 so it stays on the
                // image.
                var offsetX = Extensions.Clamp(regionLeft * 0.01 * width, 0, width - 1);
                var offsetY = Extensions.Clamp(regionTop * 0.01 * height, 0, height - 1);
                // Size may reach the full width or height, unlike the offsets which stop one pixel
                // short.
                var regionW = Extensions.Clamp(regionWidth * 0.01 * width, 0, width);
                var regionH = Extensions.Clamp(regionHeight * 0.01 * height, 0, height);
                regionNode["offset"] = (new bella.Vec2 { x = offsetX, y = offsetY });
                regionNode["size"] = (new bella.Vec2 { x = regionW, y = regionH });
                camera["region"] = (regionNode);
            }
            else
                // empty region node
                camera["region"] = (bella.Node.Empty);

            ///focusobjects is parsed as a comma delimited list of uuid strings convert to array and for each element try parse to RhinoObject
            if (!string.IsNullOrWhiteSpace(focusObjects))
            {
                var splitguids = focusObjects.Split(',');
                foreach (var guid in splitguids)
                {
                    if (string.IsNullOrWhiteSpace(guid)) //empty entry
                        continue;
                    Guid parsedUuid;
                    if (!Guid.TryParse(guid, out parsedUuid)) //not a guid so can't be a uuid in current doc context
                        continue;
                    // Ids that no longer resolve in the document are skipped rather than failing
                    // the export.
                    var rhinoObj = doc?.Objects?.FindId(parsedUuid) ?? null;
                    if (rhinoObj == null) continue;
                    focusObjectsList.Add(rhinoObj);
                }
            }

            viewport.GetCameraAngles(out angleStart, out angleEnd, out angleHalf);
            // Recomputed after the 32-pixel clamp so the two-point angle uses the clamped aspect;
            // the earlier angleEnd computed above does not survive this call.
            if (viewport.IsTwoPointPerspectiveProjection) angleEnd = Math.Atan( Math.Tan(angleHalf) ) / vpAspect;
            var resolution = new bella.Vec2(width, height);
            // Film height or width is held at 24 and the other side follows the clamped aspect,
            // e.g. 1920x1080 gives vpAspect 1.777.. and a film of about 42.67 x 24; a square port
            // gives 24 x 24.
            var filmSize = width > height ? new bella.Vec2(vpAspect * 24, 24) : (width < height ? new bella.Vec2(24, 24 / vpAspect) : new bella.Vec2(24, 24));

            camera["resolution"] = (resolution);
            filmNode["size"] = (filmSize);

            // Camera fields are already in Rhino doc coordinates
            var cameraLocation = viewport.CameraLocation;
            var cameraZ = viewport.CameraDirection;
            var cameraUp = viewport.CameraUp;

            // viewport.FrustumFarDepth should be the same as viewport.CameraDirection.Length
            // (units of viewport.CameraDirection are Rhino doc coordinates) 
            // But viewport.CameraDirection can be reasonable when viewport.FrustumFarDepth is not
            // when the camera is incide an object. So I think viewport.CameraDirection is a better
            // way to get the distance to the object the camera is looking at.
            double distance = cameraLocation.DistanceTo(cameraLocation + cameraZ * scale);
            if (viewport.TargetPoint != Rhino.Geometry.Point3d.Unset)
            {
                // use the target distance for focus distance if its valid
                distance = cameraLocation.DistanceTo(viewport.TargetPoint) * scale;
            }

            // cameraLook is a non-unit vector indicating distance from camera
            // that the camera is looking at. Useful on View change or undo.
            var cameraLook = cameraLocation + cameraZ;
            // The camera basis maps the view direction to the third row and the negated up vector
            // to the second; the first row is their cross product, so the matrix stays orthonormal
            // when direction and up are perpendicular.
            var cx = cameraZ; cx.Unitize();
            var cy = -cameraUp; cy.Unitize();
            var cz = Rhino.Geometry.Vector3d.CrossProduct(cx, cy);
            var camPos = cameraLocation;
            cameraXform["steps"][0]["xform"] = (new bella.Mat4(
                cz.X, cz.Y, cz.Z, 0,
                cy.X, cy.Y, cy.Z, 0,
                cx.X, cx.Y, cx.Z, 0,
                camPos.X, camPos.Y, camPos.Z, 1));

            // if parallel projection
            if (viewport.IsParallelProjection)
            {
                // parallel projection does not use focal length or fov
                // focus distance needs to be set to avoid scaling by 0 distance
                focusDistInput.set(distance);

                // for parallel projection, need to set film size outside of normal projection.
                filmNode["size"] = (GetParallelViewportFilmSize(viewport, doc));

                camera["pinhole"] = (true);
                camera["projection"] = "parallel"; // set parallel and return
            }
            else
            {
                // perspective projection
                camera["zoom"] = 1.0;
                camera["projection"] = "perspective";

                // focus picking
                bool pinhole   = (string.Compare(focusMode, "pinhole", true) == 0);
                bool manual    = (string.Compare(focusMode, "manual", true) == 0);
                bool objects = (string.Compare(focusMode, "objects", true) == 0);
                // if objects focus mode is set but no objects set, then default to manual
                if (objects && focusObjectsList.Count == 0)
                    manual = true;

                // define focus behavior in SDK
                if (pinhole)
                {
                    focusDistInput.set(distance);
                    focalLen.set(Math.Round(viewport.Camera35mmLensLength, 10));
                    camera["pinhole"] = (true);
                }
                // set focus based on mode
                else if (manual || focusObjectsList.Count == 0)
                {
                    // A zero manual distance means unset and falls back to the view distance.
                    if (manual && !bella.math.zerolike(focusDist))
                        focusDistInput.set(focusDist * scale);
                    else
                        focusDistInput.set(distance);
                    focalLen.set(Math.Round(viewport.Camera35mmLensLength, 10));

                    camera["pinhole"] = (false);
                }
                // set default focus based on objects
                else if (objects)
                {
                    // calculate min and max focus depth based for when no objects -> default focus depth
                    var currentMinimumDistance = distance * 0.9;
                    var currentMaximumDistance = distance * 1.1;

                    bool objectSourceMin = false;
                    bool objectSourceMax = false;
                    if (focusObjectsList.Count > 0)
                    {
                        foreach (var rhinoObj in focusObjectsList)
                        {
                            bool success = viewport.GetBoundingBoxDepth(rhinoObj.Geometry.GetBoundingBox(true), out var minDepth, out var maxDepth);
                            if (!success)
                                continue;

                            // convert to scene scale doc.ModelUnitSystem
                            minDepth *= scale;
                            maxDepth *= scale;

                            // Only positive depths count; the first valid depth replaces the
                            // default, later ones only widen the range.
                            if (minDepth > 0 && (!objectSourceMin || currentMinimumDistance > minDepth))
                            {
                                objectSourceMin = true;
                                currentMinimumDistance = minDepth;
                            }
                            if (maxDepth > 0 && (!objectSourceMax || currentMaximumDistance < maxDepth))
                            {
                                objectSourceMax = true;
                                currentMaximumDistance = maxDepth;
                            }
                        }

                        // When only one end comes from the objects, the other is set 10% away from
                        // it so the range is never empty.
                        if (!objectSourceMin && objectSourceMax)
                        {
                            // only the maximum comes from the objects
                            currentMinimumDistance = currentMaximumDistance * 0.9;
                        }
                        else if (!objectSourceMax && objectSourceMin)
                        {
                            // only the minimum comes from the objects
                            currentMaximumDistance = currentMinimumDistance * 1.1;
                        }
                    }

                    // derive focus distance based on range
                    focusDist = currentMinimumDistance + (currentMaximumDistance - currentMinimumDistance) * (focusDist / 100.0);
                    focusDistInput.set(focusDist);
                    focalLen.set(Math.Round(viewport.Camera35mmLensLength, 10));

                    camera["pinhole"] = (false);
                }
            }
            // A thick lens cannot be pinhole, so pinhole is turned off for it whatever mode chose
            // it.
            if (camera["pinhole"].asBool() && lens.isTypeOf("thickLens"))
                camera["pinhole"] = (false);
        }
    }

    /**
     * @brief Provides parallel projection film size info.
     * Maps the corners of the viewport's screen port into world space and returns the scaled
     * width and height.
     * @param vpinfo : the viewport
     * @param doc : the document used for the unit scale
     * @return bella.Vec2
     */
    public static bella.Vec2 GetParallelViewportFilmSize(Rhino.DocObjects.ViewportInfo vpinfo, Rhino.RhinoDoc doc = null)
    {
        var scale = util.DocScale(doc);
        //using vpInfo
        //screenport
        // in pixels
        int numl, numt, numr, numb;
        vpinfo.GetScreenPortLocation(out numl, out numt, out numr, out numb);

        //xform
        var w2v = vpinfo.GetXform(Rhino.DocObjects.CoordinateSystem.Screen, Rhino.DocObjects.CoordinateSystem.World);

        //define vectors
        var vleft = w2v * new Rhino.Geometry.Vector3d(numl, numt, 0);
        var vright = w2v * new Rhino.Geometry.Vector3d(numr, numt, 0);
        var vtop = w2v * new Rhino.Geometry.Vector3d(numl, numb, 0);

        //define sizes
        var width = (vright - vleft).Length * scale;
        var height = (vtop - vleft).Length * scale;
        // World size is returned times 1000 for the film size, e.g. a 0.5 scaled width gives 500.
        return new bella.Vec2(width * 1000, height * 1000);
    }

    #region change_queue_implementation

    /**
     * @brief Exports the plugin-context scene's camera node and camera xform nodes collectively
     * representing a Rhino viewport to the plugin-context bella scene.
     * @override virtual slot of ChangeQueue
     * @param viewInfo the rhino viewport/view
     * @return void. 
     */
    protected override void ApplyViewChange(Rhino.DocObjects.ViewInfo viewInfo)
    {
        if (_disposed)
            return;

        // check for calls occuring outside of open event group, and report a warning
        if (! _scene.inEventGroup()){
            bella.bella.logError("ApplyViewChange called outside of an event group.");
        }
        else
            ExportView(viewInfo);
    }

    /**
     * @brief Removes deleted clipping planes and creates or updates the added or modified ones.
     * @override virtual slot of ChangeQueue
     * @param deleted ids of the removed clipping planes
     * @param addedOrModified the added or changed clipping planes
     * @return void. 
     */
    protected override void ApplyClippingPlaneChanges(Guid[] deleted, List<Rhino.Render.ChangeQueue.ClippingPlane> addedOrModified)
    {
        if (_disposed)
            return;
        using (new bella.Scene.EventScope(_scene))
        {
            // Deleted planes remove both the plane node and its paired "_xform" node, which share
            // the id-derived name.
            foreach (var guid in deleted)
            {
                var name = util.NameFromID(guid);
                bella.Node plane = _scene.findNode(name);
                if ((bool)plane)
                    _scene.removeNode(plane);
                bella.Node xform = _scene.findNode(name + "_xform");
                if ((bool)xform)
                    _scene.removeNode(xform);
            }
            foreach (var clipPlaneData in addedOrModified)
            {
                // ignore ids that don't match our viewport
                if (!clipPlaneData.ViewIds.Contains(_viewInfo.Viewport.Id))
                    continue;
                var name = util.NameFromID(clipPlaneData.Id);
                bella.Node clipNode = FindOrCreateNode("clipPlane", name, clipPlaneData.Attributes.Name ?? "clipPlane" );
                bella.Node xformNode = FindOrCreateNode("xform", name + "_xform", clipNode.displayName());

                var P = clipPlaneData.Plane.Origin;
                var X = clipPlaneData.Plane.XAxis;
                var Y = clipPlaneData.Plane.YAxis;
                var Z = clipPlaneData.Plane.ZAxis;
                xformNode["steps"][0]["xform"] = (new bella.Mat4 { m00 = X.X, m01 = X.Y, m02 = X.Z, m03 = 0
                                    , m10 = Y.X, m11 = Y.Y, m12 = Y.Z, m13 = 0
                                    , m20 = Z.X, m21 = Z.Y, m22 = Z.Z, m23 = 0
                                    , m30 = P.X, m31 = P.Y, m32 = P.Z, m33 = 1});
                
                bool opaque = false;
                var rhinoObject = _doc.Objects.FindId(clipPlaneData.Id);
                if ( rhinoObject != null)
                    if ( !UI.GetValue<bool>(rhinoObject, "bella.clipPlane.opaque", out opaque, false) )
                        opaque = false;
                clipNode["opaque"] = (opaque);
                // Parenting plane to xform and xform to world puts the plane under its transform
                // each time it is added or changed.
                clipNode.parentTo(xformNode);
                xformNode.parentTo(_scene.world());
            }
        }
    }

    protected override void ApplyDisplayPipelineAttributesChanges(Rhino.Display.DisplayPipelineAttributes displayPipelineAttributes)
    {
        if (_disposed)
            return;
    }

    /**
     * includes (pickable dynamic viewport gumball clipping plane transform updates)
    */
    protected override void ApplyDynamicClippingPlaneChanges(List<Rhino.Render.ChangeQueue.ClippingPlane> changed)
    {
        if (_disposed)
            return;
        using (new bella.Scene.EventScope(_scene))
        {
            foreach (var clip in changed)
            {
                var name = util.NameFromID(clip.Id);
                // Dynamic changes only move existing transforms; a plane not yet created is logged
                // and left alone.
                bella.Node xform = _scene.findNode(name + "_xform");
                if (xform)
                {
                    //update the transform
                    var P = clip.Plane.Origin;
                    var X = clip.Plane.XAxis;
                    var Y = clip.Plane.YAxis;
                    var Z = clip.Plane.ZAxis;
                    xform["steps"][0]["xform"] = (new bella.Mat4 { m00 = X.X, m01 = X.Y, m02 = X.Z, m03 = 0
                                        , m10 = Y.X, m11 = Y.Y, m12 = Y.Z, m13 = 0
                                        , m20 = Z.X, m21 = Z.Y, m22 = Z.Z, m23 = 0
                                        , m30 = P.X, m31 = P.Y, m32 = P.Z, m33 = 1 });
                } else
                    bella.bella.logWarning("failed to find clip plane xform for: ", name);
            }
        }
    }

    /**
     * @brief Sets bella settings node member 'groundPlane' without querying the current render context changequeue
     * but directly from an API object getter method
     * @override virtual slot of ChangeQueue
     * @param gp the ground grid plane data structure that has information about textures, normals, colors, etcq
     * @return void. 
     */
    protected override void ApplyGroundPlaneChanges(Rhino.Render.ChangeQueue.GroundPlane gp)
    {
        if (_disposed)
            return;
        
        bool groundPlaneEnabled = gp?.Enabled ?? false;
        // Rhino 7 supports ground plane shadows only, don't show the ground plane itself
        if (groundPlaneEnabled && Rhino.RhinoApp.Version.Major > 7) {
            groundPlaneEnabled = !(gp?.IsShadowOnly ?? false);
        }
        if (groundPlaneEnabled)
        {
            var altitude = gp.Altitude;
            var uvOffset = gp.TextureOffset.ToVec2();
            var uvScale = gp.TextureScale.ToVec2();
            var uvRotation = gp.TextureRotation;
            // some wierd conversion going on.. Scaling it 100th is sufficient
            // but to ensure the aspect could match RDK commands, just scaling
            // by area conversion
            uvScale.x *= _scale;
            uvScale.y *= _scale;
            // Scale is inverted into a repeat count; a zero scale is left at zero instead of
            // dividing by it.
            if (!bella.math.zerolike(uvScale.x))
                uvScale.x = 1 / uvScale.x;
            if (!bella.math.zerolike(uvScale.y))
                uvScale.y = 1 / uvScale.y;
            // The offset is scaled by the inverted repeat so it follows the texture size.
            uvOffset.x *= uvScale.x * _scale;
            uvOffset.y *= uvScale.y * _scale;
            bella.Node groundPlane = FindOrCreateNode("groundPlane", "", "");
            _scene.settings()["groundPlane"] = (groundPlane);
            groundPlane["elevation"] = (altitude);
            groundPlane["uvTransform"]["repeat"] = (uvScale);
            groundPlane["uvTransform"]["offset"] = uvOffset;
            groundPlane["uvTransform"]["rotation"] = (uvRotation);
            
            // material override
            ApplyMaterial(MaterialFromId(gp.MaterialId), groundPlane);
        }
        else
            _scene.settings()["groundPlane"] = (bella.Node.Empty);
    }

    /**
     * @brief Handles updating the affected application context lights' namespace scene object nodes' values and indirection to the
     * plugin context's current bella scene object.
     * @override virtual slot of ChangeQueue
     * @param dynamicLightChanges List of potentially changed Rhino lights.
     * @return void. 
     */
    protected override void ApplyDynamicLightChanges(List<Rhino.Geometry.Light> dynamicLightChanges)
    {
        if (_disposed)
            return;

        // Base handling runs first, then each light is exported.
        base.ApplyDynamicLightChanges(dynamicLightChanges);

        foreach (var light in dynamicLightChanges)
            ApplyLightChange(light);
    }    

    protected override void ApplySkylightChanges(Rhino.Render.ChangeQueue.Skylight skylight)
    {
        if (_disposed)
            return;

        UpdateEnvironment();
    }

    public event EventHandler<float> LinearWorkflowChanged;

    protected override void ApplyLinearWorkflowChanges(Rhino.Render.LinearWorkflow lw)
    {
        try {
            // The gamma-on property is read by reflection, so RhinoCommon versions without it fall
            // back to no gamma.
            if (GetPostProcessGammaOn(lw)) {
                // Rhino docs say lw.PostProcessGamma This is a display gamma, not a file gamma.  It should be something like 2.2, not 0.45 
                gamma = lw.PostProcessGamma;
            } else
                gamma = 1; //disable gamma correction
            // Listeners get 1 when gamma is off; any exception in this handler is swallowed.
            LinearWorkflowChanged?.Invoke(this, gamma);
        } catch {
        }
    }

    public static bool GetPostProcessGammaOn(Rhino.Render.LinearWorkflow lw)
    {
        // Missing property or a null workflow both count as gamma off.
        PropertyInfo gammaOnProp = lw?.GetType()?.GetProperty("PostProcessGammaOn");
        if (gammaOnProp == null)
            return false;
        return (bool) gammaOnProp.GetValue(lw);
    }

    protected override void ApplyRenderSettingsChanges(Rhino.Render.RenderSettings rs)
    {
        if (_disposed)
            return;
        // A skipped render settings update leaves the environment as it was.
        if (ShouldSkipNextRenderSettingsUpdate())
            return;
        UpdateEnvironment();
    }

    /**
     * @brief Rhino sun to BELLA sun direction transform
     * @param sun DocObjects.Light reference.
     * @return bella.Mat4; 
     */
    private bella.Mat4 SunXform(Rhino.Geometry.Light sun)
    {
        // Recreate the sun xform from scratch. This is also how Rhino does it.
        var dirX = sun.Direction;
        var dirY = sun.PerpendicularDirection;

        var dirY2 = dirY;
        dirY2.Unitize();

        var dirX2 = dirX;
        dirX2.Unitize();

        // The third axis is the cross product of direction and perpendicular, so the matrix rows
        // match the camera layout: cross, perpendicular, direction.
        var dirZ2 = Rhino.Geometry.Vector3d.CrossProduct(dirX2, dirY2);

        // Rhino.Geometry.Vector3d.Unitize returns a bool indicating success/failure; if unitizing failed it just doesn't change the vector
        // so these should be unit vectors at this point.

        const double zero = 0.0;
        const double one = 1.0;

        return new bella.Mat4(
            dirZ2.X, dirZ2.Y, dirZ2.Z, zero,
            dirY2.X, dirY2.Y, dirY2.Z, zero,
            dirX2.X, dirX2.Y, dirX2.Z, zero,
            zero,    zero,    zero,    one);
    }

    
    private bool GetSun(out Rhino.Render.Sun sun)
    {
        sun = null;
        if (_doc != null)
        {
            sun = _doc.Lights?.Sun;
            //a context sunlight object may not be created when a call to
            //Sun.light is invoked if the context sun object is not initialized
            return (sun != null);
        }
        return false;
    }


    private bool GetSunLight(out Rhino.Geometry.Light sunLight)
    {
        sunLight = null;
        if (GetSun(out Rhino.Render.Sun sun))
        {
            sunLight = sun.Light;
            if (sunLight != null) //may not be lazy loaded..
                return true;
        }
        // Falls back to the queue's sun when the document sun or its light is not available.
        sunLight = GetQueueSun();
        return (sunLight != null);
    }

    private bool GetSkyLight(out Rhino.Render.Skylight skyLight)
    {
        skyLight = null;
        if (_doc != null) {
            skyLight = _doc.Lights.Skylight;
            //skyLight object is present by default from doc object, may be
            //available
            if (skyLight != null)
                return true;
        }
        return (skyLight != null);
    }


    private bool GetSkyLight(out Rhino.Render.ChangeQueue.Skylight skyLight)
    {
        //request queue for skylight.
        //unconditionally return result as found (including no result)
        skyLight = GetQueueSkylight();
        return (skyLight != null);
    }

    protected override void ApplySunChanges(Rhino.Geometry.Light sunLight)
    {
        if (_disposed)
            return;

        // A null sun light leaves the sun settings and direction as they were.
        if (sunLight == null)  //unhandled nullptr check; since its being de-referenced
            return;

        // sky light? or environment? it does not really use a transform node
        var sky = FindOrCreateNode("sun", "", "");
        sky["multiplier"] = (sunLight.Intensity);
        // A disabled sun detaches the sun node from the settings instead of deleting it.
        _scene.settings()["sun"] = (sunLight.IsEnabled ? sky : bella.Node.Empty);

        var xform = FindOrCreateNode("xform", "sunDir", "");
        xform.parentTo(_scene.world());
        xform["steps"][0]["xform"] = (SunXform(sunLight));
        SunPropsSection.WriteScene(_scene);

        var ctx = _scene.solarContext();
        ctx["direction"] = (xform);

        if (GetSun(out var sun))
        {
            ctx["latitude"] = (sun.Latitude);
            ctx["longitude"] = (sun.Longitude);

            DateTime localTime = sun.GetDateTime(DateTimeKind.Local);
            string[] months = {
                    "january", "february", "march", "april", "may", "june", "july", "august", "september", "october",
                    "november", "december"
                };
            ctx["day"] = (localTime.Day);
            // Month is stored as a lowercase English name; Month is 1 to 12, so index 0 to 11.
            ctx["month"] = (months[localTime.Month - 1]);
            ctx["year"] = (localTime.Year);
            ctx["hour"] = (localTime.Hour);
            ctx["minute"] = (localTime.Minute);
            ctx["second"] = (localTime.Second);
            ctx["useDst"] = (sun.DaylightSaving);
            // North is shifted by 90 degrees for the renderer's rotation, e.g. north 90 gives
            // rotation 0.
            ctx["rotation"] = (sun.North - 90); // Rhino's sun.Zenith is not used by bella

            // When the document sun has a light, its direction and enabled state replace those set
            // from the argument.
            if (sun.Light != null)
            {
                // this is just -> sunLight.Direction
                xform["steps"][0]["xform"] = (SunXform(sun.Light));
                _scene.settings()["sun"] = (sun.Light.IsEnabled ? sky : bella.Node.Empty);
            }
        }
    }
    #endregion //change_queue_implementation
}
