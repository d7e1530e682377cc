/*
 * Edits Bella light settings on the selected Rhino lights from the command line. The first
 * selected light supplies the starting value of every setting, and the option loop repeats until
 * the user answers with something other than an option. Each option the user touches sets its own
 * change flag. After the loop, only the flagged settings are written to every selected light, each
 * paired with its default value, and each light's viewport is refreshed.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Linq;

namespace bella_rhino.Commands
{
	[System.Runtime.InteropServices.Guid("6F308C20-A348-419A-AC34-3B44D9634A07")]
	[CommandStyle(Style.ScriptRunner)]
	public class BellaLightProperties : BellaCommand
	{
		///<summary>Returns the one and only instance of this command.</summary>
		public static BellaLightProperties Instance { get; private set; }

		///<summary>Constructor.</summary>
		public BellaLightProperties()
		{
			// The constructor stores the last constructed command in the static Instance property.
			Instance = this;
		}

		protected override Result RunCommand(RhinoDoc doc, RunMode mode)
		{
			// if no lights were selected, return failure
			var lights = doc.Objects.GetSelectedObjects(true, false).Where(x => x?.ObjectType == ObjectType.Light).ToList();
			if (lights == null || lights.Count == 0)
				return Result.Failure;

			// Only the first light is read for starting values, but any changes are later applied
			// to every light in the list.
			var light = lights.FirstOrDefault();
			if (light == null)
				return Result.Failure;

			// These keys and defaults must match the ones passed to OnApplyChangeToModel below, so
			// that reading and writing refer to the same stored values.
			var multiplier = UI.GetValue<double>(light, "bella.light.multiplier", 1.0);
			    var shape      = UI.GetValue<string>(light, "bella.light.shape",      "rectangle");
			    var sides      = UI.GetValue<int>   (light, "bella.light.sides",      4);
			    var size       = UI.GetValue<double>(light, "bella.light.size",       1.0);
			    var radius     = UI.GetValue<double>(light, "bella.light.radius",     0.0);
			    var output     = UI.GetValue<string>(light, "bella.light.output",     "absolute");
			    var iesPath    = UI.GetValue<string>(light, "bella.light.iesPath",    "");

			// The multiplier option is bounded below by 0, the sides option below by 2, and the
			// size option to the range 0 to 120.
			var mOption        = new OptionDouble(multiplier, true, 0.0);
			var changeMultiplier = false;

			var shapes     = new List<string> { "rectangle", "disk", "polygon" };
			// The stored shape must be one of these three names so that its index selects the
			// current list entry; shapeStr is then re-read from the list by that index.
			var shapeIndex = shapes.IndexOf(shape);
			var shapeStr   = shapes[shapeIndex];
			var changeShape = false;

			var sidesOption    = new OptionInteger(sides, true, 2);
			var changeSides    = false;

			var sizeOption     = new OptionDouble(size, 0.0, 120.0);
			var changeSize     = false;

			var radiusOption   = new OptionDouble(radius, true, 0.0);
			var changeRadius   = false;

			var outputs        = new List<string> { "absolute", "scaleByArea" };
			var outputIndex    = outputs.IndexOf(output);
			var outputStr      = outputs[outputIndex];
			var changeOutput   = false;

			// iesPath is only displayed as the option's current value; newIesPath holds what the
			// user types and is the only value written back.
			var newIesPath     = "";
			var changeIesPath  = false;

			var go = new GetOption();
			go.SetCommandPrompt(EnglishName.ToTitleCase());
			go.ClearCommandOptions();
			go.ClearDefault();
			go.AcceptNothing(true);
			go.AcceptString(true);

			for (;;)
			{
				// Options are cleared and added again on each pass so the list options show the
				// latest chosen index.
				go.ClearCommandOptions();
				var mOpt         = go.AddOptionDouble("multiplier", ref mOption);
				var shapeOpt     = go.AddOptionList("shape", shapes, shapeIndex);
				var sidesOpt     = go.AddOptionInteger("sides", ref sidesOption);
				var sizeOpt      = go.AddOptionDouble("size", ref sizeOption);
				var radiusOpt    = go.AddOptionDouble("radius", ref radiusOption);
				var outputOpt    = go.AddOptionList("output", outputs, outputIndex);
				var iesPathOpt   = go.AddOption("iesPath", iesPath);

				var res = go.Get();

				// A non-success command result, such as a cancel, returns before any light is
				// changed, which discards every pending edit.
				var result = go.CommandResult();
				if (result != Result.Success)
					return result;

				// Any answer that is not an option, including Enter or typed text, leaves the loop
				// and moves on to applying the flagged changes.
				var opt = go.Option();
				if (opt == null)
					break;

				// The numeric options are bound by ref, so Rhino updates their CurrentValue itself
				// and only the flag needs to be set here.
				if (opt.Index == mOpt)
					changeMultiplier = true;
				else
				if (opt.Index == shapeOpt)
				{
					// For list options the chosen entry comes from CurrentListOptionIndex; for
					// example, picking "disk" gives index 1 and shapeStr "disk".
					shapeIndex = go.Option().CurrentListOptionIndex;
					shapeStr = shapes[shapeIndex];
					changeShape = true;
				}
				else
				if (opt.Index == sidesOpt)
					changeSides = true;
				else
				if (opt.Index == sizeOpt)
					changeSize = true;
				else
				if (opt.Index == radiusOpt)
					changeRadius = true;
				else
				if (opt.Index == outputOpt)
				{
					outputIndex = go.Option().CurrentListOptionIndex;
					outputStr = outputs[outputIndex];
					changeOutput = true;
				}
				else
				if (opt.Index == iesPathOpt)
				{
					// A second prompt collects the path, and only a string answer records it; any
					// other answer keeps the earlier value and flag.
					var getString = new GetString();
					var gsr = getString.Get();
					if (gsr == GetResult.String)
					{
						newIesPath = getString.StringResult();
						changeIesPath = true;
					}
				}
			}

			var changedSomething = changeMultiplier || changeShape || changeSides || changeSize || changeRadius || changeOutput || changeIesPath;
			if (changedSomething)
			{
				foreach (var light2 in lights)
				{
					// Each flagged setting is written together with its default value, the same
					// default used when reading it above.
					if (changeMultiplier) UI.OnApplyChangeToModel(light2, "bella.light.multiplier", mOption.CurrentValue, 1.0);
					if (changeShape)    UI.OnApplyChangeToModel(light2, "bella.light.shape",      shapeStr,          "rectangle");
					if (changeSides)    UI.OnApplyChangeToModel(light2, "bella.light.sides",      sidesOption.CurrentValue, 4);
					if (changeSize)     UI.OnApplyChangeToModel(light2, "bella.light.size",       sizeOption.CurrentValue, 1.0);
					if (changeRadius)   UI.OnApplyChangeToModel(light2, "bella.light.radius",     radiusOption.CurrentValue, 0.0);
					if (changeOutput)   UI.OnApplyChangeToModel(light2, "bella.light.output",     outputStr, "absolute");
					if (changeIesPath)  UI.OnApplyChangeToModel(light2, "bella.light.iesPath",    newIesPath, "");
					// The viewport is refreshed and the document marked modified once per light,
					// after all of that light's settings are written.
					util.UpdateViewport(light2);
					doc.Modified = true;
				}
			}

			return Result.Success;
		}
	}
}
