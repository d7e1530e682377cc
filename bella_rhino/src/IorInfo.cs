/*
 * Holds a fixed catalog of named material presets, each with a display color and an opacity, split
 * across six static dictionaries whose keys equal the entry's name. FindType resolves a name by
 * checking the tables in the order metals, glasses, liquids, plastics, crystals, misc, and returns
 * the first match or null. The Is* properties classify an instance by looking up its name in those
 * same tables, so a name found in no table reports false for every category. Lookups are
 * case-sensitive because the dictionaries use the default string comparer.
 */
using bella;
using Rhino;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Input;
using System.Collections.Generic;
using System.Drawing;

namespace bella_rhino
{
	class IorInfo
	{
		public string name;
		public Color color;
		/// <summary>
		/// Set per table in the entries below: 1.0 for metals and misc, 0.2 for glasses, 0.1 for
		/// liquids, 0.8 for plastics and 0.7 for crystals.
		/// </summary>
		public double opacity;

		public IorInfo(string name, Color color, double opacity)
		{
			this.name = name;
			this.color = color;
			this.opacity = opacity;
		}
		/// <summary>
		/// Membership is checked by name, not by reference, so a separately constructed instance
		/// named "gold" also reports true.
		/// </summary>
		public bool IsMetal
		{
			get
			{
				return IorMetals.ContainsKey(name);
			}
		}
		public bool IsGlass
		{
			get
			{
				return IorGlasses.ContainsKey(name);
			}
		}
		public bool IsLiquid
		{
			get
			{
				return IorLiquids.ContainsKey(name);
			}
		}
		public bool IsPlastic
		{
			get
			{
				return IorPlastics.ContainsKey(name);
			}
		}
		public bool IsCrystal
		{
			get
			{
				return IorCrystals.ContainsKey(name);
			}
		}
		public bool IsMisc
		{
			get
			{
				return IorMisc.ContainsKey(name);
			}
		}
		/// <summary>
		/// Plastics are left out even though their opacity is below 1.0, so "pmma" at 0.8 reports
		/// false here while "water" reports true.
		/// </summary>
		public bool IsTransparent
		{
			get
			{
				return IsGlass || IsLiquid || IsCrystal;
			}
		}

		/// <summary>
		/// Null or empty input returns null before any lookup, so ContainsKey never receives a null
		/// key. The shared catalog instance is returned, not a copy, so changing its public fields
		/// changes the entry for every later caller.
		/// </summary>
		public static IorInfo FindType(string type)
		{
			if (string.IsNullOrEmpty(type))
			{
				return null;
			}
			else if (IorMetals.ContainsKey(type))
				return IorMetals[type];
			else if (IorGlasses.ContainsKey(type))
				return IorGlasses[type];
			else if (IorLiquids.ContainsKey(type))
				return IorLiquids[type];
			else if (IorPlastics.ContainsKey(type))
				return IorPlastics[type];
			else if (IorCrystals.ContainsKey(type))
				return IorCrystals[type];
			else if (IorMisc.ContainsKey(type))
				return IorMisc[type];
			else
				return null;
		}

		/// <summary>
		/// These are public mutable static fields, so entries added at runtime become visible to
		/// FindType and the Is* properties.
		/// </summary>
		public static Dictionary<string, IorInfo> IorMetals = new Dictionary<string, IorInfo>() {
			{ "aluminum", new IorInfo("aluminum", Color.FromArgb(247, 249, 252), 1.0) },
			{ "brass", new IorInfo("brass", Color.FromArgb(251, 229, 151), 1.0) },
			{ "copper", new IorInfo("copper", Color.FromArgb(254, 211, 173), 1.0) },
			{ "gold", new IorInfo("gold", Color.FromArgb(253, 207, 131), 1.0) },
			{ "iron", new IorInfo("iron", Color.FromArgb(189, 184, 181), 1.0) },
			{ "lead", new IorInfo("lead", Color.FromArgb(205, 206, 207), 1.0) },
			{ "mercury", new IorInfo("mercury", Color.FromArgb(229, 228, 227), 1.0) },
			{ "platinum", new IorInfo("platinum", Color.FromArgb(219, 210, 199), 1.0) },
			{ "silver", new IorInfo("silver", Color.FromArgb(246, 246, 245), 1.0) },
			{ "titanium", new IorInfo("titanium", Color.FromArgb(212, 205, 195), 1.0) },
			{ "bronze", new IorInfo("bronze", Color.FromArgb(202, 137, 110), 1.0) },
			{ "chrome", new IorInfo("chrome", Color.FromArgb(242, 241, 241), 1.0) },
			{ "gold(yellow)", new IorInfo("gold(yellow)", Color.FromArgb(249, 232, 172), 1.0) },
			{ "stainless", new IorInfo("stainless", Color.FromArgb(210, 210, 212), 1.0) },
			{ "steel", new IorInfo("steel", Color.FromArgb(179, 181, 185), 1.0) },
		};
		public static Dictionary<string, IorInfo> IorGlasses = new Dictionary<string, IorInfo>() {
			{ "bk7", new IorInfo("bk7", Color.FromArgb(230, 230, 230), 0.2) },
			{ "baf10", new IorInfo("baf10", Color.FromArgb(230, 230, 230), 0.2) },
			{ "soda_lime_green", new IorInfo("soda_lime_green", Color.FromArgb(180, 220, 200), 0.2) },
			{ "soda_lime_clear", new IorInfo("soda_lime_clear", Color.FromArgb(230, 230, 230), 0.2) },
			{ "soda_lime_grey", new IorInfo("soda_lime_grey", Color.FromArgb(200, 200, 200), 0.2) },
			{ "soda_lime_bronze", new IorInfo("soda_lime_bronze", Color.FromArgb(202, 137, 110), 0.2) },
		};
		public static Dictionary<string, IorInfo> IorLiquids = new Dictionary<string, IorInfo>() {
			{ "water", new IorInfo("water", Color.FromArgb(230, 230, 230), 0.1) },
			{ "acetone", new IorInfo("acetone", Color.FromArgb(230, 230, 230), 0.1) },
			{ "benzene", new IorInfo("benzene", Color.FromArgb(230, 230, 230), 0.1) },
		};
		public static Dictionary<string, IorInfo> IorPlastics = new Dictionary<string, IorInfo>() {
			{ "cellulose", new IorInfo("cellulose", Color.FromArgb(220, 220, 220), 0.8) },
			{ "nas21", new IorInfo("nas21", Color.FromArgb(220, 220, 220), 0.8) },
			{ "optorez1330", new IorInfo("optorez1330", Color.FromArgb(220, 220, 220), 0.8) },
			{ "pmma", new IorInfo("pmma", Color.FromArgb(220, 220, 220), 0.8) },
			{ "polycarbonate", new IorInfo("polycarbonate", Color.FromArgb(220, 220, 220), 0.8) },
			{ "polystyrene", new IorInfo("polystyrene", Color.FromArgb(220, 220, 220), 0.8) },
			{ "pvp", new IorInfo("pvp", Color.FromArgb(220, 220, 220), 0.8) },
			{ "zeonexE48R", new IorInfo("zeonexE48R", Color.FromArgb(220, 220, 220), 0.8) },
		};
		public static Dictionary<string, IorInfo> IorCrystals = new Dictionary<string, IorInfo>() {
			{ "diamond", new IorInfo("diamond", Color.FromArgb(230, 230, 230), 0.7) },
			{ "germanium", new IorInfo("germanium", Color.FromArgb(230, 230, 230), 0.7) },
			{ "ice", new IorInfo("ice", Color.FromArgb(230, 230, 230), 0.7) },
			{ "quartz", new IorInfo("quartz", Color.FromArgb(230, 230, 230), 0.7) },
			{ "salt", new IorInfo("salt", Color.FromArgb(230, 230, 230), 0.7) },
			{ "sapphire", new IorInfo("sapphire", Color.FromArgb(230, 230, 230), 0.7) },
			{ "silicon", new IorInfo("silicon", Color.FromArgb(230, 230, 230), 0.7) },
		};
		/// <summary>
		/// Misc entries are fully opaque at 1.0 and are not counted by IsTransparent.
		/// </summary>
		public static Dictionary<string, IorInfo> IorMisc = new Dictionary<string, IorInfo>() {
			{ "acetylene", new IorInfo("acetylene", Color.FromArgb(20, 20, 20), 1.0) },
			{ "diesel", new IorInfo("diesel", Color.FromArgb(20, 20, 20), 1.0) },
			{ "propane", new IorInfo("propane", Color.FromArgb(20, 20, 20), 1.0) },
		};
	}

}
