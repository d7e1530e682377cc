/*
 * Edits the Bella camera settings that are kept in the active viewport's user dictionary, using
 * Rhino command-line options. Each pass of the loop rebuilds every option from the current
 * dictionary, so the values shown match whatever was last written. A chosen option does one of
 * four things: it opens a picker for focus distance, focus objects or a screen region; it opens a
 * sub-menu through CommandHelpers.CommandSubOptions; it prints the keys; or it is read into its
 * IOption wrapper. Wrappers that changed are written back, the viewport is queued for update and
 * the document is marked modified. In scripted mode the command returns after one pass.
 */
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Linq;
using Color = System.Drawing.Color;

namespace bella_rhino.Commands
{
	[System.Runtime.InteropServices.Guid("514E1AB3-910F-4635-89A6-447E6E4403FF")]
	[CommandStyle(Style.ScriptRunner)]
	public class BellaCameraProperties : BellaCommand
	{
		protected override Result RunCommand(RhinoDoc doc, RunMode mode)
		{
			// The null-conditional chain sends a missing document, view list or active view down
			// the same failure path.
			var viewport = doc?.Views?.ActiveView?.ActiveViewport;
			if (viewport == null)
			{
				bella.bella.logError("There is no active view.");
				return Result.Failure;
			}

			var info = new ViewInfo(viewport);
			// The dictionary is checked once here, while the loop below fetches it again on every
			// pass without checking it.
			if (CommandHelpers.UserDictionary(info) == null)
			{
				bella.bella.logError("ViewInfo.Viewport or ViewInfo.Viewport.UserDictionary is null.");
				return Result.Failure;
			}

			GetOption go = new GetOption();
			go.SetCommandPrompt(EnglishName.ToTitleCase());
			go.AcceptNothing(true);
			go.AcceptPoint(true);
			go.AcceptNumber(true, true);
			go.AcceptString(true);

			for (;;)
			{
				// Options are cleared and recreated on each pass because their shown values come
				// from the dictionary and lensType decides which fStop key gets bound.
				go.ClearCommandOptions();

				var dict = CommandHelpers.UserDictionary(info);

				var focusMode    = go.CreateOptionList(dict, CameraPropsPage.Camera["focusMode"]);
				var focusDist    = go.CreateOptionReal(dict, CameraPropsPage.Camera["focusDist"]);
				var selectFocusDist = go.AddOption("selectFocusDist");
				var focusObjects = go.CreateOptionString(dict, CameraPropsPage.Camera["focusObjects"]);
				var selectFocusObjects = go.AddOption("selectFocusObjects");
				var exposureMode = go.CreateOptionList(dict, CameraPropsPage.Camera["exposureMode"]);
				var ev           = go.CreateOptionReal(dict, CameraPropsPage.Camera["ev"]);
				var shutter      = go.CreateOptionReal(dict, CameraPropsPage.Camera["shutter"]);
				var lensType     = go.CreateOptionList(dict, CameraPropsPage.Camera["lensType"]);
				// The lens type read here picks the fStop key for this pass, so a lens type change
				// affects the fStop option only on the next pass.
				var isThinLens   = lensType.Value == "thin";
				var fStop        = go.CreateOptionReal(dict, (isThinLens ? CameraPropsPage.ThinLens : CameraPropsPage.ThickLens)["steps"][0]["fStop"]);
				// Radius, thickness, dispersion and abbe are always bound to thick-lens keys,
				// whatever lens type is set.
				var lensRadius   = go.CreateOptionReal(dict, CameraPropsPage.ThickLens["radius"]);
				var lensThick    = go.CreateOptionReal(dict, CameraPropsPage.ThickLens["thickness"]);
				var lensDisp     = go.CreateOptionBool(dict, CameraPropsPage.ThickLens["dispersion"]);
				var lensAbbe     = go.CreateOptionReal(dict, CameraPropsPage.ThickLens["abbe"]);
				var iso          = go.CreateOptionReal(dict, CameraPropsPage.Sensor["iso"]);
				var sharpness    = go.CreateOptionReal(dict, CameraPropsPage.Sensor["sharpness"]);
				var pixelAspect  = go.CreateOptionReal(dict, CameraPropsPage.Sensor["pixelAspect"]);
				var tonemapping  = go.CreateOptionList(dict, CameraPropsPage.Sensor["tonemapping"]);
				var exposureBias = go.CreateOptionReal(dict, CameraPropsPage.Sensor["exposureBias"]);
				var regionEnabled = go.CreateOptionBool(dict, CameraPropsPage.Camera["regionEnabled"]);
				var regionLeft   = go.CreateOptionReal(dict, CameraPropsPage.Camera["regionLeft"]);
				var regionTop    = go.CreateOptionReal(dict, CameraPropsPage.Camera["regionTop"]);
				var regionWidth  = go.CreateOptionReal(dict, CameraPropsPage.Camera["regionWidth"]);
				var regionHeight = go.CreateOptionReal(dict, CameraPropsPage.Camera["regionHeight"]);
				var pickRegion   = go.AddOption("pickRegion");
				var clearRegion  = go.AddOption("clearRegion");
				var subAperture  = go.AddOption("aperture");
				var subReinhard  = go.AddOption("reinhard");
				var subCamResp   = go.AddOption("cameraResponse");
				var subFalseColor = go.AddOption("falseColor");
				var subFilmicHab = go.AddOption("filmicHable");
				var subVignetting = go.AddOption("vignetting");
				var listKeys     = go.AddOption("listKeys");

				// Only wrappers in this list are read and written back in the generic way; the
				// plain AddOption entries are handled by the branches below.
				var options = new List<CommandHelpers.IOption>
				{
					focusMode,
					focusDist,
					focusObjects,
					exposureMode,
					ev,
					shutter,
					lensType,
					fStop,
					lensRadius,
					lensThick,
					lensDisp,
					lensAbbe,
					iso,
					sharpness,
					pixelAspect,
					tonemapping,
					exposureBias,
					regionEnabled,
					regionLeft,
					regionTop,
					regionWidth,
					regionHeight,
				};

				// Any non-success result ends the command, and values already written on earlier
				// passes stay in the dictionary.
				var rc = CommandHelpers.GetCommandLineOption(go, out var opt);
				if (rc != Result.Success)
					return rc;

				if (opt.Index == selectFocusDist)
				{
					// Clicking a point sets the focus distance to its distance from the camera;
					// typing a number sets it directly; any other answer leaves it unchanged.
					var gp = new GetPoint();
					gp.SetCommandPrompt("Select a point to focus");
					gp.AcceptNothing(true);
					gp.AcceptPoint(true);
					gp.AcceptNumber(true, true);
					var res = gp.Get();
					switch (res)
					{
						case GetResult.Point:
							// For example, with the camera at (0,0,10) and the clicked point at
							// (0,0,0), focusDist becomes 10.
							focusDist.Value = (gp.Point() - viewport.CameraLocation).Length;
							break;

						case GetResult.Number:
							focusDist.Value = gp.Number();
							break;
					}
				}
				else if (opt.Index == selectFocusObjects)
				{
					var go2 = new GetObject();
					go2.SetCommandPrompt("Select 0-2 objects to focus");
					go2.AcceptNothing(true);
					go2.AcceptString(true);
					// Between zero and two objects may be picked, or a string typed, and a typed
					// string is stored as the focus-object value unchanged.
					var res = go2.GetMultiple(0, 2);
					switch (res)
					{
						case GetResult.String:
							focusObjects.Value = go2.StringResult();
							break;

						case GetResult.Object:
							// The picked object IDs are joined with commas, so picking two objects
							// gives "id1,id2", while picking none clears the value to an empty
							// string.
							focusObjects.Value = go2.ObjectCount == 0
								? string.Empty
								: string.Join(",", go2.Objects().ToList().Select(x => x.ObjectId.ToString()).ToList());
							break;
					}
				}
				else if (opt.Index == pickRegion)
				{
					// Get2dRectangle returns a pixel rectangle in the view where it was drawn,
					// along with that view.
					var res = RhinoGet.Get2dRectangle(allowClick: true, out var rect, out var consoleSource);
					if (res == Result.Success)
					{
						// The rectangle is meaningful only against this viewport's bounds, so a
						// rectangle drawn in any other viewport is rejected with an error.
						if (consoleSource?.ActiveViewportID == viewport?.Id)
						{
							regionEnabled.Value = true;
							// The region is stored as percentages of the viewport size; with an
							// 800×600 viewport and a rectangle at left 200, top 150, 400 wide and
							// 300 high, this gives 25, 25, 50 and 50.
							regionLeft.Value = ((double)rect.Left / viewport.Bounds.Width) * 100.0;
							regionTop.Value = ((double)rect.Top / viewport.Bounds.Height) * 100.0;
							regionWidth.Value = ((double)rect.Width / viewport.Bounds.Width) * 100.0;
							regionHeight.Value = ((double)rect.Height / viewport.Bounds.Height) * 100.0;
						}
						else
						{
							bella.bella.logError("The rectangle was picked in the wrong viewport.");
						}
					}
				}
				else if (opt.Index == clearRegion)
				{
					// Clearing the region disables it and sets all four bounds to zero.
					regionEnabled.Value = false;
					regionLeft.Value = 0;
					regionTop.Value = 0;
					regionWidth.Value = 0;
					regionHeight.Value = 0;
				}
				else if (opt.Index == subAperture)
				{
					// Open aperture sub-menu.
					CommandHelpers.CommandSubOptions("Aperture", mode,
					go2 => new List<CommandHelpers.IOption>
					{
						go2.CreateOptionList(dict, CameraPropsPage.Aperture["shape"]),
						go2.CreateOptionInt(dict, CameraPropsPage.Aperture["blades"]),
						go2.CreateOptionReal(dict, CameraPropsPage.Aperture["rotation"]),
					},
					() => CommandHelpers.UserDictionary(info),
					() => {
						// The sub-menu's options are not in the options list, so this callback
						// queues the viewport update and marks the document modified for them.
						ChangeQueue.UpdateViewports(viewport.Id);
						doc.Modified = true;
					});
				}
				else if (opt.Index == subReinhard)
				{
					CommandHelpers.CommandSubOptions("Reinhard Tonemapping", mode,
					go2 => new List<CommandHelpers.IOption>
					{
						go2.CreateOptionReal(dict, CameraPropsPage.Reinhard["burn"]),
					},
					() => CommandHelpers.UserDictionary(info),
					() => {
						ChangeQueue.UpdateViewports(viewport.Id);
						doc.Modified = true;
					});
				}
				else if (opt.Index == subCamResp)
				{
					CommandHelpers.CommandSubOptions("Camera Response Tonemapping", mode,
					go2 => new List<CommandHelpers.IOption>
					{
						go2.CreateOptionList(dict, CameraPropsPage.CameraResponse["model"]),
						go2.CreateOptionReal(dict, CameraPropsPage.CameraResponse["burn"]),
					},
					() => CommandHelpers.UserDictionary(info),
					() => {
						ChangeQueue.UpdateViewports(viewport.Id);
						doc.Modified = true;
					});
				}
				else if (opt.Index == subFalseColor)
				{
					CommandHelpers.CommandSubOptions("False Color Tonemapping", mode,
					go2 => new List<CommandHelpers.IOption>
					{
						go2.CreateOptionReal(dict, CameraPropsPage.FalseColor["gamma"]),
					},
					() => CommandHelpers.UserDictionary(info),
					() => {
						ChangeQueue.UpdateViewports(viewport.Id);
						doc.Modified = true;
					});
				}
				else if (opt.Index == subFilmicHab)
				{
					// The three "strength" inputs are renamed strengthA, strengthB and strengthD
					// so that each one gets its own option name at the prompt.
					CommandHelpers.CommandSubOptions("Filmic Hable Tonemapping", mode,
					go2 => new List<CommandHelpers.IOption>
					{
						go2.CreateOptionList(dict, CameraPropsPage.FilmicHable["type"]),
						go2.CreateOptionReal(dict, CameraPropsPage.FilmicHable["whitePoint"]),
						go2.CreateOptionReal(dict, CameraPropsPage.FilmicHable["shoulder"]["strength"], "strengthA"),
						go2.CreateOptionReal(dict, CameraPropsPage.FilmicHable["linear"]["strength"],   "strengthB"),
						go2.CreateOptionReal(dict, CameraPropsPage.FilmicHable["linear"]["angle"]),
						go2.CreateOptionReal(dict, CameraPropsPage.FilmicHable["toe"]["strength"],      "strengthD"),
						go2.CreateOptionReal(dict, CameraPropsPage.FilmicHable["toe"]["numerator"]),
						go2.CreateOptionReal(dict, CameraPropsPage.FilmicHable["toe"]["denominator"]),
					},
					() => CommandHelpers.UserDictionary(info),
					() => {
						ChangeQueue.UpdateViewports(viewport.Id);
						doc.Modified = true;
					});
				}
				else if (opt.Index == subVignetting)
				{
					CommandHelpers.CommandSubOptions("Vignetting", mode,
					go2 => new List<CommandHelpers.IOption>
					{
						go2.CreateOptionReal(dict, CameraPropsPage.ThinLens["vignetting"]["natural"]),
						go2.CreateOptionReal(dict, CameraPropsPage.ThinLens["vignetting"]["optical"]),
					},
					() => CommandHelpers.UserDictionary(info),
					() => {
						ChangeQueue.UpdateViewports(viewport.Id);
						doc.Modified = true;
					});
				}
				else if (opt.Index == listKeys)
				{
					// The printed keys cover the main options plus every sub-menu input, and the
					// fStop entry follows the current lens type.
					var keys = new List<bella.Input>
					{
						CameraPropsPage.Camera["focusMode"],
						CameraPropsPage.Camera["focusDist"],
						CameraPropsPage.Camera["focusObjects"],
						CameraPropsPage.Camera["exposureMode"],
						CameraPropsPage.Camera["ev"],
						CameraPropsPage.Camera["shutter"],
						CameraPropsPage.Camera["lensType"],
						(isThinLens
							? CameraPropsPage.ThinLens
							: CameraPropsPage.ThickLens)["steps"][0]["fStop"],
						CameraPropsPage.ThickLens["radius"],
						CameraPropsPage.ThickLens["thickness"],
						CameraPropsPage.ThickLens["dispersion"],
						CameraPropsPage.ThickLens["abbe"],
						CameraPropsPage.Sensor["iso"],
						CameraPropsPage.Sensor["sharpness"],
						CameraPropsPage.Sensor["pixelAspect"],
						CameraPropsPage.Sensor["tonemapping"],
						CameraPropsPage.Sensor["exposureBias"],
						CameraPropsPage.Aperture["shape"],
						CameraPropsPage.Aperture["blades"],
						CameraPropsPage.Aperture["rotation"],
						CameraPropsPage.Reinhard["burn"],
						CameraPropsPage.CameraResponse["model"],
						CameraPropsPage.CameraResponse["burn"],
						CameraPropsPage.FalseColor["gamma"],
						CameraPropsPage.FilmicHable["type"],
						CameraPropsPage.FilmicHable["whitePoint"],
						CameraPropsPage.FilmicHable["shoulder"]["strength"],
						CameraPropsPage.FilmicHable["linear"]["strength"],
						CameraPropsPage.FilmicHable["linear"]["angle"],
						CameraPropsPage.FilmicHable["toe"]["strength"],
						CameraPropsPage.FilmicHable["toe"]["numerator"],
						CameraPropsPage.FilmicHable["toe"]["denominator"],
						CameraPropsPage.ThinLens["vignetting"]["natural"],
						CameraPropsPage.ThinLens["vignetting"]["optical"],
						CameraPropsPage.Camera["regionEnabled"],
						CameraPropsPage.Camera["regionLeft"],
						CameraPropsPage.Camera["regionTop"],
						CameraPropsPage.Camera["regionWidth"],
						CameraPropsPage.Camera["regionHeight"]
					};
					// Each input's user-string key is printed on its own line in the command
					// window.
					foreach (var input in keys)
						RhinoApp.WriteLine(input.UserStringKey());
				}
				else
				{
					// Any other index is matched against the wrappers' CmdIdx, and when nothing
					// matches, nothing is read.
					options.FirstOrDefault(x => opt.Index == x.CmdIdx)?.Read();
				}

				if (options.Any(x => x.Changed))
				{
					// The dictionary is fetched again before writing, and every wrapper's Apply is
					// given the same fresh dictionary.
					dict = CommandHelpers.UserDictionary(info);
					foreach (var item in options)
						item.Apply(dict);
					// The viewport update is queued and the document marked modified only when at
					// least one main option changed on this pass.
					ChangeQueue.UpdateViewports(viewport.Id);
					doc.Modified = true;
				}

				// A scripted run has no further interactive prompt, so it ends after the first
				// pass.
				if (mode == Rhino.Commands.RunMode.Scripted)
					return Result.Success;
			}
		}
	}
}
