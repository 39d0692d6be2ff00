/*
 * Holds the rules behind leashed and tamed creatures: trait inheritance, taming and lasso odds,
 * leash rope geometry and strain, cart load, and food lists and tiers. It also parses OBJ meshes,
 * collider JSON and comma-separated config strings. Every member is static and no state is kept
 * between calls, so callers pass randomness in as pre-drawn uniform numbers (the r arrays and u
 * arguments) and the same inputs give the same results. The config parsers (ParseSpecies,
 * ParsePairs, ParseTiers, ParseRecipe) skip malformed entries instead of throwing, while ParseObj
 * and ParseBoxes throw on badly formed numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
#nullable enable

namespace Leash;

internal static class LeashMath
{
	/// <summary>
	/// Per-creature values produced by Inherit and Wild. Size, Power and Speed are factors around
	/// 1.0. Shade is clamped to -1..1 by Inherit. Coat 0 means no rare coat and 1..4 are the rare
	/// ones. Temper is 0..2. Traits is a struct, so methods that take one change a copy and the
	/// caller must keep the returned value.
	/// </summary>
	internal struct Traits
	{
		public double Size;

		public double Power;

		public double Speed;

		public double Shade;

		public int Coat;

		public int Temper;

		/// <summary>
		/// Baseline parent used by Wild, with every factor at 1 and no shade, coat or temper.
		/// </summary>
		public static Traits Plain => new Traits
		{
			Size = 1.0,
			Power = 1.0,
			Speed = 1.0,
			Shade = 0.0,
			Coat = 0,
			Temper = 0
		};
	}

	/// <summary>
	/// One g or o group of an OBJ mesh, flattened per triangle corner. Pos, Normal, U and V hold
	/// one entry per corner, so each has three times as many entries as Material, which holds one
	/// material name per triangle.
	/// </summary>
	internal sealed class ObjPart
	{
		public string Name = "";

		public int Triangles => Material.Count;

		public List<V3> Pos = new List<V3>();

		public List<V3> Normal = new List<V3>();

		public List<double> U = new List<double>();

		public List<double> V = new List<double>();

		public List<string> Material = new List<string>();
	}

	/// <summary>
	/// One collider read by ParseBoxes. Euler is zero when the JSON gave none for that box.
	/// </summary>
	internal sealed class Box
	{
		public V3 Center;

		public V3 Size;

		public V3 Euler;
	}

	/// <summary>
	/// One entry read by ParseSpecies. ParseTiers reuses this class, and there Prefab holds the
	/// tier number as text. Seconds is 1800 unless the entry gives a positive value.
	/// </summary>
	internal sealed class Species
	{
		public string Prefab = "";

		public double Seconds;

		public List<string> Foods = new List<string>();
	}

	/// <summary>
	/// One record written by SavePets and read back by LoadPets. The coordinates keep at most two
	/// decimals once saved.
	/// </summary>
	internal sealed class Pet
	{
		public string Id = "";

		public string? Name;

		public double X;

		public double Y;

		public double Z;
	}

	/// <summary>
	/// Cycle wraps commands with it.
	/// </summary>
	internal const int Commands = 5;

	internal const int Coats = 5;

	/// <summary>
	/// Inherit maps a roll into 0..Tempers-1 when it rerolls a temper.
	/// </summary>
	internal const int Tempers = 3;

	/// <summary>
	/// Inherit and Starved clamp to these bounds. Limited applies its own symmetric range instead.
	/// </summary>
	internal const double MinSize = 0.8;

	internal const double MaxSize = 1.25;

	internal const double MinPower = 0.8;

	internal const double MaxPower = 1.35;

	internal const double MinSpeed = 0.85;

	internal const double MaxSpeed = 1.2;

	/// <summary>
	/// Inherit reads r[0] through r[14], which is fifteen rolls, so a shorter r array throws.
	/// </summary>
	internal const int Rolls = 15;

	/// <summary>
	/// Entries have the form Prefab:food|food|...:seconds and are separated by commas, which is the
	/// format ParseSpecies reads.
	/// </summary>
	internal const string Species114 = "Deer:Raspberry|Blueberries|Dandelion|Carrot:1500,Hare:Carrot|Turnip|Dandelion|Raspberry:1200,Neck:Fish1|Fish2|Mushroom:1200,Bjorn:Honey|Raspberry|Blueberries|Cloudberry|Mushroom|MushroomYellow|RawMeat|DeerMeat|NeckTail|HareMeat|ChickenMeat|WolfMeat|Fish1|Fish2|Fish3|Fish5:2400,Unbjorn:Cloudberry|Honey|Blueberries|Raspberry|MushroomYellow|LoxMeat|RawMeat|DeerMeat|WolfMeat|HareMeat|ChickenMeat|BugMeat|NeckTail|Fish1|Fish2|Fish6:3000";

	internal const string DefaultSpecies = "Deer:Raspberry|Blueberries|Dandelion|Carrot:1500,Hare:Carrot|Turnip|Dandelion|Raspberry:1200,Neck:Fish1|Fish2|Mushroom:1200,Bjorn:Honey|Raspberry|Blueberries|Cloudberry|Mushroom|MushroomYellow|RawMeat|DeerMeat|NeckTail|HareMeat|ChickenMeat|WolfMeat|Fish1|Fish2|Fish3|Fish5:2400,Unbjorn:Cloudberry|Honey|Blueberries|Raspberry|MushroomYellow|LoxMeat|RawMeat|DeerMeat|WolfMeat|HareMeat|ChickenMeat|BugMeat|NeckTail|Fish1|Fish2|Fish6:3000,Seal:Fish1|Fish2|Fish3|Fish4_cave|Fish5|Fish6|Fish7|Fish8|Fish9|Fish10|Fish11|Fish12|FishRaw|SerpentMeat:1800";

	/// <summary>
	/// Entries have the form Prefab:food|food with no seconds field.
	/// </summary>
	internal const string HandFoods120 = "Boar:Carrot|Turnip|Onion|Raspberry|Blueberries|Mushroom|Bread|CarrotSoup|TurnipStew,Wolf:CookedMeat|CookedDeerMeat|CookedWolfMeat|CookedChickenMeat|CookedHareMeat|Sausages|BoarJerky,Lox:Cloudberry|Barley|Flax|Carrot|Turnip|Onion|Bread,Hen:Barley|Flax|Carrot|Turnip|Onion|Raspberry|Blueberries|Bread,Asksvin:Vineberry|Fiddleheadfern|MushroomBlue|CookedAsksvinMeat,Deer:Carrot|Turnip|Onion|Barley|Raspberry|Blueberries|Bread,Hare:Carrot|Turnip|Onion|Barley|Raspberry|Bread,Neck:FishCooked|NeckTailGrilled|Mushroom,Bjorn:CookedMeat|CookedDeerMeat|FishCooked|Honey|QueensJam|Sausages|Raspberry|Blueberries|Bread,Unbjorn:CookedMeat|CookedLoxMeat|FishCooked|Honey|QueensJam|Sausages|Cloudberry|Bread,Moose:Barley|Flax|Cloudberry|Carrot|Turnip|Bread,Seal:FishCooked";

	internal const string DefaultHandFoods = "Boar:Carrot|Turnip|Onion|Raspberry|Blueberries|Mushroom|Bread|CarrotSoup|TurnipStew,Wolf:CookedMeat|CookedDeerMeat|CookedWolfMeat|CookedChickenMeat|CookedHareMeat|Sausages|BoarJerky,Lox:Cloudberry|Barley|Flax|Carrot|Turnip|Onion|Bread,Hen:Barley|Flax|Carrot|Turnip|Onion|Raspberry|Blueberries|Bread,Asksvin:Vineberry|Fiddleheadfern|MushroomBlue|CookedAsksvinMeat,Deer:Carrot|Turnip|Onion|Barley|Raspberry|Blueberries|Bread,Hare:Carrot|Turnip|Onion|Barley|Raspberry|Bread,Neck:FishCooked|NeckTailGrilled|Mushroom,Bjorn:CookedMeat|CookedDeerMeat|FishCooked|Honey|QueensJam|Sausages|Raspberry|Blueberries|Bread,Unbjorn:CookedMeat|CookedLoxMeat|FishCooked|Honey|QueensJam|Sausages|Cloudberry|Bread,Moose:Barley|Flax|Cloudberry|Carrot|Turnip|Bread,Seal:FishCooked,Wolf:BjornMeat|CookedBjornMeat";

	/// <summary>
	/// Entries are adult:young pairs for ParsePairs. A young value of young is later turned into a
	/// generated name by YoungName.
	/// </summary>
	internal const string HerdPairs115 = "Boar:Boar_piggy,Wolf:Wolf_cub,Lox:Lox_Calf,Asksvin:Asksvin_hatchling,Hen:Chicken,Deer:young,Hare:young,Neck:young,Bjorn:young,Unbjorn:young";

	internal const string DefaultHerdPairs = "Boar:Boar_piggy,Wolf:Wolf_cub,Lox:Lox_Calf,Asksvin:Asksvin_hatchling,Hen:Chicken,Deer:young,Hare:young,Neck:young,Bjorn:young,Unbjorn:young,Moose:Moose_calf,Seal:Seal_Pup";

	/// <summary>
	/// A plain comma list, in the form Catchable matches against.
	/// </summary>
	internal const string LassoCreatures115 = "Boar,Boar_piggy,Deer,Hen,Chicken,Neck,Wolf_cub,Lox_Calf,Hare,Asksvin_hatchling";

	internal const string DefaultLassoCreatures = "Boar,Boar_piggy,Deer,Hen,Chicken,Neck,Wolf_cub,Lox_Calf,Hare,Asksvin_hatchling,Moose_calf,Seal_Pup,Seal";

	internal static readonly string[] OldSpecies = new[] { "Deer:Raspberry|Blueberries|Dandelion|Carrot:1500,Hare:Carrot|Turnip|Dandelion|Raspberry:1200,Neck:Fish1|Fish2|Mushroom:1200,Bjorn:Honey|Raspberry|Blueberries|RawMeat:2400,Unbjorn:Cloudberry|Honey|LoxMeat|RawMeat:3000", "Deer:Raspberry|Blueberries|Dandelion|Carrot:1500,Hare:Carrot|Turnip|Dandelion|Raspberry:1200,Neck:Fish1|Fish2|Mushroom:1200,Bjorn:Honey|Raspberry|Blueberries|Cloudberry|Mushroom|MushroomYellow|RawMeat|DeerMeat|NeckTail|HareMeat|ChickenMeat|WolfMeat|Fish1|Fish2|Fish3|Fish5:2400,Unbjorn:Cloudberry|Honey|Blueberries|Raspberry|MushroomYellow|LoxMeat|RawMeat|DeerMeat|WolfMeat|HareMeat|ChickenMeat|BugMeat|NeckTail|Fish1|Fish2|Fish6:3000" };

	internal static readonly string[] OldHerdPairs = new[] { "Boar:Boar_piggy,Wolf:Wolf_cub,Lox:Lox_Calf,Asksvin:Asksvin_hatchling,Hen:Chicken,Deer:young,Hare:young,Neck:young,Bjorn:young,Unbjorn:young" };

	/// <summary>
	/// Entries have the form tier:food|food. ParseTiers takes the leading number as the tier of
	/// each listed food.
	/// </summary>
	internal const string DefaultFoodTiers = "1:RawMeat|DeerMeat|NeckTail|Raspberry|Mushroom|Dandelion|Honey|Fish1|CookedMeat|CookedDeerMeat|NeckTailGrilled|FishCooked|BoarJerky,2:Blueberries|Carrot|MushroomYellow|Fish2|BjornMeat|CookedBjornMeat|CarrotSoup|QueensJam|Thistle,3:Turnip|Fish5|Entrails|Sausages|TurnipStew|SerpentMeat|Fish3,4:WolfMeat|CookedWolfMeat|Onion|Fish4_cave|FreezeGland,5:LoxMeat|CookedLoxMeat|Barley|Flax|Cloudberry|Bread|ChickenMeat|CookedChickenMeat|Fish6|Fish7|Fish8,6:BugMeat|CookedBugMeat|HareMeat|CookedHareMeat|MushroomMagecap|MushroomJotunPuffs|Fish9|Fish12,7:AsksvinMeat|CookedAsksvinMeat|VoltureMeat|CookedVoltureMeat|Vineberry|Fiddleheadfern|BoneMawSerpentMeat|Fish11|MushroomSmokePuff,8:Fish10";

	internal static double HusbandrySpeed(double level)
	{
		// Uses the default bonuses of 10 and 25 percent.
		return HusbandrySpeed(level, 10.0, 25.0);
	}

	/// <summary>
	/// Returns a stepped multiplier. Below 50 it is 1.0, from 50 it adds bonus50 percent, and from
	/// 75 it adds bonus75 percent. For example, level 60 with the defaults gives 1.1. The negated
	/// comparisons send NaN to 1.0.
	/// </summary>
	internal static double HusbandrySpeed(double level, double bonus50, double bonus75)
	{
		if (!(level >= 75.0))
		{
			if (!(level >= 50.0))
			{
				return 1.0;
			}
			return 1.0 + bonus50 / 100.0;
		}
		return 1.0 + bonus75 / 100.0;
	}

	/// <summary>
	/// Returns how many of the foods unlock. Below 25 none do. From 25 half do, rounded up and at
	/// least 1 even when foods is 0. From 50 all do. For example, 5 foods at level 30 gives (5+1)/2
	/// = 3.
	/// </summary>
	internal static int HusbandryFoods(double level, int foods)
	{
		if (!(level >= 50.0))
		{
			if (!(level >= 25.0))
			{
				return 0;
			}
			return Math.Max(1, (foods + 1) / 2);
		}
		return foods;
	}

	/// <summary>
	/// Gives the length of rope to draw. When tied it is full. Otherwise it is the straight chord
	/// plus a sway of 15 percent (at least 0.35), capped at full but never below chord. For
	/// example, chord 4 and full 10 give 4 + 0.6 = 4.6.
	/// </summary>
	internal static double Shown(double chord, double full, bool tied)
	{
		if (tied)
		{
			return full;
		}
		double sway = Math.Max(0.35, chord * 0.15);
		return Math.Max(chord, Math.Min(full, chord + sway));
	}

	/// <summary>
	/// Box-Muller transform: turns two uniform rolls into a standard normal value. u1 is floored at
	/// 1e-9 so the logarithm stays finite when u1 is 0.
	/// </summary>
	internal static double Gauss(double u1, double u2)
	{
		return Math.Sqrt(-2.0 * Math.Log(Math.Max(u1, 1E-09))) * Math.Cos(Math.PI * 2.0 * u2);
	}

	/// <summary>
	/// A negative g is flipped positive unless u falls below weak. With weak 1, the Inherit
	/// default, every negative draw is kept, since u is below 1. With weak 0 every shift comes out
	/// non-negative.
	/// </summary>
	internal static double Step(double g, double u, double weak)
	{
		if (!(g >= 0.0) && !(u < weak))
		{
			return -g;
		}
		return g;
	}

	internal static double WeakChance(double baseChance, double hungryHours, double perHour, double cap)
	{
		// Adds perHour for each hungry hour, counting negative hours as 0, and clamps the result
		// to 0..cap. For example, base 0.1, 4 hours at 0.05 and cap 0.5 give 0.3.
		return Math.Max(0.0, Math.Min(cap, baseChance + Math.Max(0.0, hungryHours) * perHour));
	}

	/// <summary>
	/// Builds a child from two parents using fixed roll slots: r[0], r[1], r[7] for Size; r[2],
	/// r[3], r[8] for Power; r[9], r[13], r[10] for Speed; r[4], r[14] for Shade; r[11], r[12],
	/// r[6] for Temper; r[5], r[6] for Coat. Size and Power take the parents' mean, scale it by 1 +
	/// spread times a Step-adjusted normal draw plus boost, then clamp it. Speed uses 0.6 of the
	/// spread and treats non-positive parent speeds as 1. Shade adds its draw instead of scaling,
	/// and the draw does not pass through Step.
	/// </summary>
	internal static Traits Inherit(Traits a, Traits b, double[] r, double spread, double rareChance, double inheritChance, double weak = 1.0, double temperChange = 0.0, double boost = 0.0)
	{
		Traits result = default(Traits);
		// Example: parents 1.0 and 1.2, spread 0.1, a draw of 0.5 and no boost give 1.1 × 1.05 =
		// 1.155, which lies inside 0.8..1.25.
		result.Size = Clamp((a.Size + b.Size) / 2.0 * (1.0 + spread * Step(Gauss(r[0], r[1]) + boost, r[7], weak)), MinSize, MaxSize);
		result.Power = Clamp((a.Power + b.Power) / 2.0 * (1.0 + spread * Step(Gauss(r[2], r[3]) + boost, r[8], weak)), MinPower, MaxPower);
		result.Speed = Clamp((Or1(a.Speed) + Or1(b.Speed)) / 2.0 * (1.0 + spread * 0.6 * Step(Gauss(r[9], r[13]) + boost, r[10], weak)), MinSpeed, MaxSpeed);
		result.Shade = Clamp((a.Shade + b.Shade) / 2.0 + spread * 2.0 * Gauss(r[4], r[14]), -1.0, 1.0);
		result.Coat = 0;
		// When r[11] < temperChange, the temper is rerolled from r[6]. Otherwise r[12] below 0.5
		// takes parent a's temper and 0.5 or more takes parent b's. r[6] is also used by the coat
		// choice below.
		result.Temper = ((r[11] < temperChange) ? ((int)(r[6] * Tempers) % Tempers) : ((!(r[12] < 0.5)) ? b.Temper : a.Temper));
		// got is parent a's coat if it has one, else parent b's. When both parents carry the same
		// rare coat, the inheritance chance rises by 0.35, capped at 1.
		int got = (a.Coat != 0) ? a.Coat : b.Coat;
		double chance = (a.Coat != 0 && a.Coat == b.Coat) ? Math.Min(1.0, inheritChance + 0.35) : inheritChance;
		// A coat is inherited when r[5] < chance, and when the parents carry different rare coats
		// r[6] picks between them. Failing that, an r[5] within rareChance of 1 rolls a fresh
		// coat. For example, rareChance 0.05 needs r[5] >= 0.95.
		if (got != 0 && r[5] < chance)
		{
			result.Coat = ((a.Coat != 0 && b.Coat != 0 && a.Coat != b.Coat) ? ((!(r[6] < 0.5)) ? b.Coat : a.Coat) : got);
		}
		else if (r[5] >= 1.0 - rareChance)
		{
			// (int)(r[6] × 4) is 0..3 for r[6] in [0,1), so the coat is 1..4. The % 4 also maps
			// r[6] = 1 to coat 1.
			result.Coat = 1 + (int)(r[6] * 4.0) % 4;
		}
		return result;
	}

	/// <summary>
	/// Rolls a wild creature as the child of two Plain parents with rare and inherit chances of 0,
	/// so Inherit gives no coat for r[5] below 1 and the coat is decided here instead. With the
	/// default limit of 1 the range 0..2 is wider than Inherit's bounds, so Limited changes
	/// nothing.
	/// </summary>
	internal static Traits Wild(double[] r, double spread, double rareChance, double limit = 1.0)
	{
		Traits traits = Limited(Inherit(Traits.Plain, Traits.Plain, r, spread, 0.0, 0.0), limit);
		// Temper comes from r[11]: below 0.5 gives 0, below 0.75 gives 1, and anything else gives
		// 2.
		traits.Temper = ((r[11] < 0.5) ? 0 : ((r[11] < 0.75) ? 1 : 2));
		// Wild coats need a low r[5], the opposite end of r[5] from Inherit's rare test.
		if (r[5] < rareChance)
		{
			traits.Coat = 1 + (int)(r[6] * 4.0) % 4;
		}
		return traits;
	}

	/// <summary>
	/// The first hungry hour costs nothing. Each later hour, up to three, removes spread from the
	/// power factor, and speed loses 0.6 of that cut. For example, spread 0.05 at 3 hungry hours
	/// gives factor 0.9, so power 1.2 becomes 1.08 and speed 1.0 becomes 0.94.
	/// </summary>
	internal static Traits Starved(Traits t, double hungryHours, double spread)
	{
		double factor = 1.0 - spread * Math.Min(3.0, Math.Max(0.0, hungryHours - 1.0));
		t.Power = Clamp(t.Power * factor, MinPower, MaxPower);
		t.Speed = Clamp(Or1(t.Speed) * (1.0 - (1.0 - factor) * 0.6), MinSpeed, MaxSpeed);
		return t;
	}

	internal static double TemperCalm(int temper)
	{
		// Temper 0 gives 1.3, temper 1 gives 0.7, and any other value gives 0.85.
		return temper switch
		{
			1 => 0.7, 
			0 => 1.3, 
			_ => 0.85, 
		};
	}

	internal static double TemperDamage(int temper)
	{
		// Only temper 2 raises damage, by 10 percent.
		if (temper != 2)
		{
			return 1.0;
		}
		return 1.1;
	}

	/// <summary>
	/// Treats zero or negative speed as 1, so the Speed of default(Traits) acts as the baseline.
	/// NaN passes through unchanged.
	/// </summary>
	private static double Or1(double v)
	{
		if (!(v <= 0.0))
		{
			return v;
		}
		return 1.0;
	}

	/// <summary>
	/// min is applied last, so it wins when min &gt; max.
	/// </summary>
	private static double Clamp(double v, double min, double max)
	{
		return Math.Max(min, Math.Min(max, v));
	}

	/// <summary>
	/// Reads Wavefront OBJ text into parts. Each g or o line starts a new part, and usemtl sets the
	/// material for the faces that follow. v, vt and vn values collect into file-wide lists shared
	/// by all parts. Positions and normals have X negated, which mirrors the mesh, so each
	/// triangle's winding is reversed to keep its facing. Other keywords are ignored, and a
	/// malformed number throws.
	/// </summary>
	internal static List<ObjPart> ParseObj(string text)
	{
		List<ObjPart> parts = new List<ObjPart>();
		List<V3> pos = new List<V3>();
		List<double[]> tex = new List<double[]>();
		List<V3> nor = new List<V3>();
		ObjPart? cur = null;
		string material = "";
		foreach (string raw in text.Split('\n'))
		{
			// Trim also removes the carriage return of CRLF line endings.
			string line = raw.Trim();
			if (line.Length == 0 || line[0] == '#')
			{
				continue;
			}
			string[] tok = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			// Parses the i-th token with the invariant culture, so a decimal point reads the same
			// under any locale.
			double D(int i)
			{
				return double.Parse(tok[i], NumberStyles.Float, CultureInfo.InvariantCulture);
			}
			string keyword = tok[0];
			if (keyword != "g" && keyword != "o")
			{
				if (keyword != "usemtl")
				{
					if (keyword != "v")
					{
						if (keyword != "vt")
						{
							if (keyword != "vn")
							{
								if (keyword == "f")
								{
									// Faces that come before any g or o line go into an implicit
									// part named part.
									if (cur == null)
									{
										cur = new ObjPart
										{
											Name = "part"
										};
										parts.Add(cur);
									}
									List<int[]> corners = new List<int[]>();
									for (int j = 1; j < tok.Length; j++)
									{
										string[] idx = tok[j].Split('/');
										corners.Add(new[] { Index(0, pos.Count), Index(1, tex.Count), Index(2, nor.Count) });
										// OBJ indices are 1-based, and negative ones count back
										// from the end of the list read so far. With 10 positions,
										// -1 gives 9 and 3 gives 2. An empty slot, as in 1//3,
										// gives -1.
										int Index(int v, int count)
										{
											if (v >= idx.Length || idx[v].Length == 0)
											{
												return -1;
											}
											int x = int.Parse(idx[v], CultureInfo.InvariantCulture);
											return x < 0 ? count + x : x - 1;
										}
									}
									// Fan triangulation: a quad a b c d yields (a,c,b) and
									// (a,d,c). Fewer than three corners yields no triangle.
									for (int k = 1; k + 1 < corners.Count; k++)
									{
										int[][] triangle = new[] { corners[0], corners[k + 1], corners[k] };
										foreach (int[] corner in triangle)
										{
											cur.Pos.Add(pos[corner[0]]);
											// A missing texture coordinate becomes (0,0), and a
											// missing normal becomes a V3 of (0,1,0).
											cur.U.Add(corner[1] >= 0 ? tex[corner[1]][0] : 0.0);
											cur.V.Add(corner[1] >= 0 ? tex[corner[1]][1] : 0.0);
											cur.Normal.Add(corner[2] >= 0 ? nor[corner[2]] : new V3(0.0, 1.0, 0.0));
										}
										cur.Material.Add(material);
									}
								}
							}
							else
							{
								// Normals get the same X flip as positions.
								nor.Add(new V3(-D(1), D(2), D(3)));
							}
						}
						else
						{
							tex.Add(new[] { D(1), D(2) });
						}
					}
					else
					{
						pos.Add(new V3(-D(1), D(2), D(3)));
					}
				}
				else
				{
					material = tok.Length > 1 ? tok[1] : "";
				}
			}
			else
			{
				// A g or o line without a name still starts a new part, named part.
				cur = new ObjPart
				{
					Name = ((tok.Length > 1) ? tok[1] : "part")
				};
				parts.Add(cur);
			}
		}
		return parts;
	}

	/// <summary>
	/// Scans JSON text for three-number arrays after the colliders key, without a full parser. Each
	/// box is the next center followed by the next size. from moves past each array read, so boxes
	/// come out in document order. The scan stops at the first center or size that is missing or
	/// unreadable. With no colliders key the result is empty.
	/// </summary>
	internal static List<Box> ParseBoxes(string json)
	{
		List<Box> boxes = new List<Box>();
		int from = json.IndexOf("\"colliders\"", StringComparison.Ordinal);
		if (from < 0)
		{
			return boxes;
		}
		while (true)
		{
			V3? center = Vector("center");
			if (!center.HasValue)
			{
				break;
			}
			V3? size = Vector("size");
			// An euler after the next center belongs to the next box, not to this one.
			int next = json.IndexOf("\"center\"", from, StringComparison.Ordinal);
			V3? euler = (next < 0 || json.IndexOf("\"euler\"", from, StringComparison.Ordinal) < next) ? Vector("euler") : null;
			if (!size.HasValue)
			{
				break;
			}
			Box box = new Box
			{
				Center = center.Value,
				Size = size.Value
			};
			box.Euler = euler ?? new V3(0.0, 0.0, 0.0);
			boxes.Add(box);
		}
		return boxes;
		// Finds the next quoted key at or after from and splits the text between the following [
		// and ]. Only a successful read moves from to that ], so after a null the next key is
		// searched from the same spot.
		V3? Vector(string key)
		{
			int k = json.IndexOf("\"" + key + "\"", from, StringComparison.Ordinal);
			if (k < 0)
			{
				return null;
			}
			int o = json.IndexOf('[', k);
			int e = json.IndexOf(']', o);
			if (o < 0 || e < 0)
			{
				return null;
			}
			string[] n = json.Substring(o + 1, e - o - 1).Split(',');
			// Arrays of any other length give null. A missing euler becomes zero, but a missing
			// center or size ends the scan.
			if (n.Length != 3)
			{
				return null;
			}
			from = e;
			return new V3(Number(n[0]), Number(n[1]), Number(n[2]));
		}
		static double Number(string s)
		{
			return double.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
		}
	}

	/// <summary>
	/// Sorts fullness into thirds. Up to one third gives 1, up to two thirds gives 2, and anything
	/// above gives 3, including more used than slots. Nothing used or no slots gives 0. For
	/// example, 5 of 12 is 0.417, which gives 2.
	/// </summary>
	internal static int FillLevel(int used, int slots)
	{
		if (used <= 0 || slots <= 0)
		{
			return 0;
		}
		double f = (double)used / slots;
		if (!(f <= 1.0 / 3.0))
		{
			if (!(f <= 2.0 / 3.0))
			{
				return 3;
			}
			return 2;
		}
		return 1;
	}

	/// <summary>
	/// Area of a polygon whose vertices lie at reach[i] along equally spaced directions around a
	/// center. Each adjacent pair spans a triangle of area ½·r_i·r_(i+1)·sin(2π/n). For example,
	/// four reaches of 1 give 4 × 0.5 = 2, the square with diagonal 2.
	/// </summary>
	internal static double StarArea(IList<double> reach)
	{
		int count = reach.Count;
		if (count < 3)
		{
			return 0.0;
		}
		double turn = Math.Sin(Math.PI * 2.0 / count);
		double a = 0.0;
		for (int i = 0; i < count; i++)
		{
			a += 0.5 * reach[i] * reach[(i + 1) % count] * turn;
		}
		return a;
	}

	internal static double NeededArea(double radius, double minArea, double perSize)
	{
		// 4r² is the area of a square of side 2r. For example, radius 2 and perSize 1.5 give 24,
		// unless minArea is larger.
		return Math.Max(minArea, 4.0 * radius * radius * perSize);
	}

	/// <summary>
	/// True when at least three quarters of the samples reach depth, so 8 samples need 6. A
	/// non-positive depth or no samples gives false.
	/// </summary>
	internal static bool Pit(IList<double> above, double depth)
	{
		if (depth <= 0.0 || above.Count == 0)
		{
			return false;
		}
		int n = 0;
		foreach (double d in above)
		{
			if (d >= depth)
			{
				n++;
			}
		}
		return n >= Math.Ceiling(above.Count * 0.75);
	}

	/// <summary>
	/// The order of checks sets priority. Trapped overrides everything and returns -scare. Young
	/// always progresses at youngFaster times step. A non-hard adult progresses at step. A hard
	/// adult loses slip unless calm, and when calm progresses at step divided by adultSlower,
	/// floored at 0.01 so there is no division by zero.
	/// </summary>
	internal static double TameStep(double step, bool young, bool calm, bool trapped, bool hard, double adultSlower, double youngFaster, double slip, double scare)
	{
		if (trapped)
		{
			return -scare;
		}
		if (young)
		{
			return step * youngFaster;
		}
		if (!hard)
		{
			return step;
		}
		if (!calm)
		{
			return -slip;
		}
		return step / Math.Max(adultSlower, 0.01);
	}

	internal static double LassoLevel(int quality)
	{
		// Quality 2 gives 2, 3 gives 3.5, and 4 or above gives 5. Anything else, including 1, 0 or
		// negative values, gives 1.
		if (quality < 4)
		{
			if (quality != 3)
			{
				return (quality == 2) ? 2.0 : 1.0;
			}
			return 3.5;
		}
		return 5.0;
	}

	/// <summary>
	/// Adds add to whichever of now and until is later, but never past now + cap. For example, now
	/// 100, until 110, add 30 and cap 35 give min(140, 135) = 135.
	/// </summary>
	internal static double CalmUntil(double now, double until, double add, double cap)
	{
		return Math.Min(Math.Max(now, until) + add, now + cap);
	}

	/// <summary>
	/// Buckets a factor by its distance from 1, measured in steps of at least 0.01. Within one step
	/// gives 0, one to three steps gives ±1, and three or more gives ±2. Non-positive values count
	/// as 1. For example, with step 0.05, 1.12 gives 1, 0.84 gives -2 and 1.04 gives 0.
	/// </summary>
	internal static int Class(double value, double step)
	{
		step = Math.Max(0.01, step);
		double delta = ((!(value <= 0.0)) ? value : 1.0) - 1.0;
		if (!(Math.Abs(delta) < step))
		{
			if (!(delta > 0.0))
			{
				if (!(delta <= -3.0 * step))
				{
					return -1;
				}
				return -2;
			}
			if (!(delta >= 3.0 * step))
			{
				return 1;
			}
			return 2;
		}
		return 0;
	}

	internal static string BreedKey(string kind, int coat, double power, double size, double speed, double step)
	{
		// Creatures whose factors fall in the same classes share a key, for example Boar:2:1:0:-1.
		return kind + ":" + coat + ":" + Class(power, step) + ":" + Class(size, step) + ":" + Class(speed, step);
	}

	/// <summary>
	/// Clamps Size, Power and Speed symmetrically to 1±limit. Shade, Coat and Temper pass through
	/// unchanged.
	/// </summary>
	internal static Traits Limited(Traits t, double limit)
	{
		t.Size = Clamp(t.Size, 1.0 - limit, 1.0 + limit);
		t.Power = Clamp(t.Power, 1.0 - limit, 1.0 + limit);
		t.Speed = Clamp(Or1(t.Speed), 1.0 - limit, 1.0 + limit);
		return t;
	}

	/// <summary>
	/// Cubes the size, so size 1.2 gives 1.728. Non-positive sizes count as 1.
	/// </summary>
	internal static double LootFactor(double size)
	{
		return Math.Pow((size <= 0.0) ? 1.0 : size, 3.0);
	}

	/// <summary>
	/// Stochastic rounding: the fractional part is the chance of one extra. For example, 2.3 gives
	/// 3 when u &lt; 0.3 and 2 otherwise. Negative results become 0.
	/// </summary>
	internal static int Amount(double amount, double u)
	{
		return Math.Max(0, (int)Math.Floor(amount) + ((u < amount - Math.Floor(amount)) ? 1 : 0));
	}

	/// <summary>
	/// Full share up to power 1.05, then a linear fall to 0.34 at power 1.35 and beyond. For
	/// example, power 1.2 gives 1 - 0.5 × 0.66 = 0.67.
	/// </summary>
	internal static double DietShare(double power)
	{
		if (!(power <= 1.05))
		{
			return Math.Max(0.34, 1.0 - (power - 1.05) / 0.30000000000000004 * 0.66);
		}
		return 1.0;
	}

	/// <summary>
	/// Keeps ceil(count × share) names, at least 1, ordered by a seeded hash with ordinal name as
	/// the tie-break. The same seed and names therefore keep the same subset whatever the input
	/// order. For example, 5 names at share 0.5 keep 3. A share of 1 or more, or fewer than two
	/// names, returns every name in its given order.
	/// </summary>
	internal static List<string> Picky(IList<string> names, int seed, double share)
	{
		if (share >= 1.0 || names.Count < 2)
		{
			return names.ToList();
		}
		int keep = Math.Max(1, (int)Math.Ceiling(names.Count * share));
		return names.OrderBy((string n) => Fnv(n) ^ seed).ThenBy((string n) => n, StringComparer.Ordinal)
			.Take(keep).ToList();
	}

	/// <summary>
	/// 32-bit FNV-1a over UTF-16 code units, which gives the same value on every run. Null hashes
	/// the same as an empty string.
	/// </summary>
	internal static int Fnv(string text)
	{
		uint hash = 2166136261u;
		string s = text ?? "";
		for (int i = 0; i < s.Length; i++)
		{
			char c = s[i];
			hash ^= c;
			hash *= 16777619;
		}
		return (int)hash;
	}

	/// <summary>
	/// Reuses ParseSpecies on tier:food lists, so the number in the name slot becomes the tier.
	/// Entries whose prefix is not an integer are skipped. Tiers clamp to 1..8, a food listed twice
	/// keeps the later tier, and lookups ignore case.
	/// </summary>
	internal static Dictionary<string, int> ParseTiers(string text)
	{
		Dictionary<string, int> tiers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		foreach (Species entry in ParseSpecies(text))
		{
			if (!int.TryParse(entry.Prefab, out var tier))
			{
				continue;
			}
			foreach (string food in entry.Foods)
			{
				tiers[food] = Math.Max(1, Math.Min(8, tier));
			}
		}
		return tiers;
	}

	/// <summary>
	/// One tier per 12 health, rounded up and clamped to 1..8, so 30 health gives tier 3.
	/// </summary>
	internal static int TierByFood(double playerHealth)
	{
		if (!(playerHealth <= 0.0))
		{
			return Math.Max(1, Math.Min(8, (int)Math.Ceiling(playerHealth / 12.0)));
		}
		return 1;
	}

	/// <summary>
	/// Works like Picky but sorts the highest tier first, with the seeded hash only breaking ties
	/// inside a tier, so a low share keeps the best foods. For example, tiers 5, 3, 3, 1 at share
	/// 0.5 keep the tier-5 food and one seed-chosen tier-3 food.
	/// </summary>
	internal static List<string> PickyByTier(IList<KeyValuePair<string, int>> foods, int seed, double share)
	{
		if (share >= 1.0 || foods.Count < 2)
		{
			return (from f in foods
				select f.Key).ToList();
		}
		int keep = Math.Max(1, (int)Math.Ceiling(foods.Count * share));
		return foods.OrderByDescending((KeyValuePair<string, int> f) => f.Value).ThenBy((KeyValuePair<string, int> f) => Fnv(f.Key) ^ seed).ThenBy((KeyValuePair<string, int> f) => f.Key, StringComparer.Ordinal)
			.Take(keep)
			.Select((KeyValuePair<string, int> f) => f.Key).ToList();
	}

	/// <summary>
	/// Running average that weights the new meal at 30 percent, so before 4 and tier 6 give 4.6. A
	/// non-positive before starts fresh at tier.
	/// </summary>
	internal static double MealTier(double before, int tier)
	{
		if (!(before <= 0.0))
		{
			return before * 0.7 + tier * 0.3;
		}
		return tier;
	}

	/// <summary>
	/// Places mealTier between lowest and highest as a value in 0..1. For example, 4.6 between 1
	/// and 8 gives about 0.514. It is 0 before any meal or when the range is empty.
	/// </summary>
	internal static double FoodBoost(double mealTier, int lowest, int highest)
	{
		if (!(mealTier <= 0.0) && highest > lowest)
		{
			return Math.Max(0.0, Math.Min(1.0, (mealTier - lowest) / (highest - lowest)));
		}
		return 0.0;
	}

	/// <summary>
	/// Adult foods come first, then young foods. Nulls and later duplicates are dropped, matching
	/// case-sensitively, and either list may be null.
	/// </summary>
	internal static List<string> PairFoods(IEnumerable<string> young, IEnumerable<string> adult)
	{
		List<string> list = new List<string>();
		foreach (string food in (adult ?? Enumerable.Empty<string>()).Concat(young ?? Enumerable.Empty<string>()))
		{
			if (food != null && !list.Contains(food))
			{
				list.Add(food);
			}
		}
		return list;
	}

	/// <summary>
	/// Returns every bait key whose items include any of the given foods, matched exactly, in the
	/// dictionary's enumeration order.
	/// </summary>
	internal static List<string> BaitsFor(IEnumerable<string> foods, IDictionary<string, string[]> baits)
	{
		HashSet<string> set = new HashSet<string>(foods ?? Enumerable.Empty<string>());
		return baits.Where((KeyValuePair<string, string[]> b) => b.Value.Any(set.Contains)).Select((KeyValuePair<string, string[]> b) => b.Key).ToList();
	}

	/// <summary>
	/// Seconds are rounded up, and the minutes shown are rounded up too. For example, 3601 s is 61
	/// minutes, shown as 1 h 01 min, and 61 s shows as 2 min. ru selects Russian unit words.
	/// </summary>
	internal static string TimeText(double seconds, bool ru)
	{
		long total = (long)Math.Ceiling(Math.Max(0.0, seconds));
		if (total >= 3600)
		{
			long minutes = (total + 59) / 60;
			if (!ru)
			{
				return $"{minutes / 60} h {minutes % 60:00} min";
			}
			return $"{minutes / 60} ч {minutes % 60:00} мин";
		}
		if (total >= 60)
		{
			long minutes = (total + 59) / 60;
			if (!ru)
			{
				return $"{minutes} min";
			}
			return $"{minutes} мин";
		}
		if (!ru)
		{
			return $"{total} s";
		}
		return $"{total} с";
	}

	/// <summary>
	/// Only a literal young, in any letter case, is replaced by a name built from the adult. Any
	/// other value is returned as is.
	/// </summary>
	internal static string YoungName(string adult, string young)
	{
		if (!string.Equals(young, "young", StringComparison.OrdinalIgnoreCase))
		{
			return young;
		}
		return adult + "_welvotra_young";
	}

	/// <summary>
	/// Tries the creature's own list first and falls back to its adult's list. A null name gives
	/// null without calling either function.
	/// </summary>
	internal static T? FoodsFor<T>(string? name, Func<string, string?> adultOf, Func<string, T?> own) where T : class
	{
		T? foods = (name != null) ? own(name) : null;
		if (foods != null)
		{
			return foods;
		}
		string? adult = (name == null) ? null : adultOf(name);
		if (adult == null)
		{
			return null;
		}
		return own(adult);
	}

	/// <summary>
	/// Entries are split on commas or semicolons and fields on colons: name, pipe-separated foods,
	/// then optional seconds. Entries with fewer than two fields, a blank name or no foods are
	/// dropped. A missing, unparsable or non-positive seconds keeps 1800, and fields after the
	/// third are ignored.
	/// </summary>
	internal static List<Species> ParseSpecies(string text)
	{
		List<Species> list = new List<Species>();
		foreach (string part in (text ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
		{
			string[] s = part.Trim().Split(':');
			if (s.Length < 2 || s[0].Trim().Length == 0)
			{
				continue;
			}
			Species species = new Species
			{
				Prefab = s[0].Trim(),
				Seconds = 1800.0
			};
			foreach (string f in s[1].Split('|'))
			{
				if (f.Trim().Length > 0)
				{
					species.Foods.Add(f.Trim());
				}
			}
			if (s.Length >= 3 && double.TryParse(s[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) && seconds > 0.0)
			{
				species.Seconds = seconds;
			}
			if (species.Foods.Count > 0)
			{
				list.Add(species);
			}
		}
		return list;
	}

	internal static List<KeyValuePair<string, string>> ParsePairs(string text)
	{
		List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
		foreach (string part in (text ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
		{
			string[] s = part.Trim().Split(':');
			// Keeps only entries with exactly two non-blank colon fields. Duplicates stay, in
			// order.
			if (s.Length == 2 && s[0].Trim().Length != 0 && s[1].Trim().Length != 0)
			{
				list.Add(new KeyValuePair<string, string>(s[0].Trim(), s[1].Trim()));
			}
		}
		return list;
	}

	/// <summary>
	/// One roll decides both whether and how many. A roll below chance succeeds, and where it falls
	/// within that band scales the count from 1 to max. For example, chance 0.4, max 3 and roll 0.3
	/// give 1 + floor(0.75 × 3) = 3. The count is then cut to the room left under limit, never
	/// below 0.
	/// </summary>
	internal static int HerdYoung(double roll, double chance, int max, int already, int limit)
	{
		if (roll >= chance || max <= 0)
		{
			return 0;
		}
		int n = 1 + (int)Math.Floor(roll / Math.Max(chance, 1E-09) * max);
		return Math.Max(0, Math.Min(Math.Min(n, max), limit - already));
	}

	internal static bool GoesWild(double hungrySeconds, double fedDuration, double grace)
	{
		// A non-positive grace means this never returns true.
		if (grace > 0.0)
		{
			return hungrySeconds > fedDuration + grace;
		}
		return false;
	}

	/// <summary>
	/// Steps a point under constant gravity along -up, using the exact update v·dt + ½g·dt² per
	/// step. It returns steps + 1 points, with the start at index 0.
	/// </summary>
	internal static V3[] Ballistic(V3 from, V3 velocity, V3 up, double gravity, double dt, int steps)
	{
		up = up.Normalized;
		V3[] arc = new V3[steps + 1];
		arc[0] = from;
		V3 p = from;
		V3 v = velocity;
		V3 g = up * -gravity;
		for (int i = 1; i <= steps; i++)
		{
			p = p + v * dt + g * (0.5 * dt * dt);
			v += g * dt;
			arc[i] = p;
		}
		return arc;
	}

	/// <summary>
	/// Distances under 25 give 1, under 60 give 2, and beyond that 4. Any distance past max gives
	/// 0, even when max is below 25.
	/// </summary>
	internal static int UpdateEvery(double distance, double max)
	{
		if (!(distance > max))
		{
			if (!(distance < 25.0))
			{
				if (!(distance < 60.0))
				{
					return 4;
				}
				return 2;
			}
			return 1;
		}
		return 0;
	}

	internal static int Points(int quality)
	{
		// Quality 0 or below gives 8, 1 gives 12, and 2 or above gives 16.
		return quality switch
		{
			1 => 12, 
			<= 0 => 8, 
			_ => 16, 
		};
	}

	internal static int Sides(int quality)
	{
		// Quality 0 or below gives 4, 1 gives 6, and 2 or above gives 8.
		return quality switch
		{
			1 => 6, 
			<= 0 => 4, 
			_ => 8, 
		};
	}

	internal static int Cycle(int command, int delta)
	{
		// The double modulo keeps negative deltas in 0..4. For example, 0 with -1 gives 4.
		return ((command + delta) % Commands + Commands) % Commands;
	}

	internal static double Reach(Command command, double length)
	{
		// Stay uses a fixed 0.5 whatever the length. Every other command uses the full length.
		if (command != Command.Stay)
		{
			return length;
		}
		return 0.5;
	}

	/// <summary>
	/// Within its rating a rope wears at only 2 percent of the load ratio per unit of dt. Over the
	/// rating it wears at the full ratio, and a jerk triples either rate. For example, pull 50 on
	/// rating 100 over dt 1 gives 0.01, and pull 150 gives 1.5.
	/// </summary>
	internal static double Wear(double pull, double rating, double dt, bool jerk)
	{
		if (rating <= 0.0)
		{
			return 0.0;
		}
		double r = pull / rating;
		return ((r <= 1.0) ? (0.02 * r) : r) * dt * (jerk ? 3 : 1);
	}

	/// <summary>
	/// A slack rope recovers 0.4 per unit of dt, down to 0. A taut rope adds dt × pull/rating,
	/// weighted 0.35, or 2.5 on a jerk. A non-positive rating counts as an overload of 10.
	/// </summary>
	internal static double Strain(double strain, double pull, double rating, double dt, bool taut, bool jerk)
	{
		if (!taut)
		{
			return Math.Max(0.0, strain - 0.4 * dt);
		}
		double overload = (rating > 0.0) ? (pull / rating) : 10.0;
		return strain + dt * overload * (jerk ? 2.5 : 0.35);
	}

	internal static double LassoChance(double distance, double range, bool running, double best)
	{
		// The chance falls linearly from best at distance 0 to half of best at range and beyond,
		// minus 0.15 when running, and a range below 1 counts as 1. For example, best 0.9 at half
		// range while running gives 0.9 × 0.75 - 0.15 = 0.525.
		double chance = best * (1.0 - 0.5 * Math.Min(distance / Math.Max(range, 1.0), 1.0)) - (running ? 0.15 : 0.0);
		return Math.Max(0.05, Math.Min(0.95, chance));
	}

	/// <summary>
	/// Only creatures at or below maxHealth qualify. The list is split on commas or semicolons and
	/// matched case-insensitively, and * matches any prefab.
	/// </summary>
	internal static bool Catchable(string prefab, string list, double health, double maxHealth)
	{
		if (health > maxHealth || string.IsNullOrEmpty(prefab))
		{
			return false;
		}
		foreach (string part in (list ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
		{
			string name = part.Trim();
			if (name == "*" || string.Equals(name, prefab, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
		}
		return false;
	}

	internal static double Capacity(double pull, double perHealth)
	{
		return 20.0 + pull * perHealth;
	}

	/// <summary>
	/// Full speed up to capacity, then a linear fall toward 0.15 at three times capacity, and 0 at
	/// or beyond that. For example, load 2 gives 0.575. A non-positive capacity gives 0.
	/// </summary>
	internal static double CartSpeed(double cartMass, double capacity)
	{
		if (capacity <= 0.0)
		{
			return 0.0;
		}
		double load = cartMass / capacity;
		if (load <= 1.0)
		{
			return 1.0;
		}
		if (load >= 3.0)
		{
			return 0.0;
		}
		return 1.0 - 0.85 * (load - 1.0) / 2.0;
	}

	/// <summary>
	/// Writes one line per pet with five pipe-separated fields. Pipes in names become / and
	/// newlines become spaces, so LoadPets can split the text back. Coordinates are written in the
	/// invariant culture.
	/// </summary>
	internal static string SavePets(IEnumerable<Pet> pets)
	{
		List<string> list = new List<string>();
		foreach (Pet pet in pets)
		{
			list.Add(string.Join("|", pet.Id, (pet.Name ?? "").Replace("|", "/").Replace("\n", " "), pet.X.ToString("0.##", CultureInfo.InvariantCulture), pet.Y.ToString("0.##", CultureInfo.InvariantCulture), pet.Z.ToString("0.##", CultureInfo.InvariantCulture)));
		}
		return string.Join("\n", list);
	}

	/// <summary>
	/// Lines with other than five fields, an empty id or an unparsable coordinate are skipped
	/// silently. A name saved from null loads as an empty string.
	/// </summary>
	internal static List<Pet> LoadPets(string text)
	{
		List<Pet> list = new List<Pet>();
		if (string.IsNullOrEmpty(text))
		{
			return list;
		}
		foreach (string line in text.Split('\n'))
		{
			string[] f = line.Split('|');
			if (f.Length == 5 && f[0].Length != 0 && double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) && double.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) && double.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
			{
				list.Add(new Pet
				{
					Id = f[0],
					Name = f[1],
					X = x,
					Y = y,
					Z = z
				});
			}
		}
		return list;
	}

	/// <summary>
	/// Returns an octant 0..7, each 45 degrees wide, with 0 along +dz and the index growing toward
	/// +dx. For example, dx 1 and dz 1 is 45 degrees, octant 1. The % 8 folds angles near 360 back
	/// to 0.
	/// </summary>
	internal static int Compass(double dx, double dz)
	{
		double deg = Math.Atan2(dx, dz) * 180.0 / Math.PI;
		if (deg < 0.0)
		{
			deg += 360.0;
		}
		return (int)Math.Round(deg / 45.0) % 8;
	}

	internal static double PlayerShare(double pull, double hold)
	{
		// Computes (pull - hold)/(pull + hold) capped at 0.7, so 30 against 10 gives 0.5. It is 0
		// when pull does not beat hold or hold is negative.
		if (pull <= hold || hold < 0.0)
		{
			return 0.0;
		}
		return Math.Min(0.7, (pull - hold) / (pull + hold));
	}

	/// <summary>
	/// Finds the sag at which a parabola over the chord has the given arc length, by 40 bisection
	/// halvings of 0..length/2. A taut or over-stretched rope gives 0. A near-zero chord gives half
	/// the length, as the rope hangs down and back up.
	/// </summary>
	internal static double Sag(double length, double chord)
	{
		if (length <= 0.0 || chord >= length)
		{
			return 0.0;
		}
		if (chord < 1E-06)
		{
			return length / 2.0;
		}
		double lo = 0.0;
		double hi = length / 2.0;
		for (int i = 0; i < 40; i++)
		{
			double m = (lo + hi) / 2.0;
			if (ParabolaArc(chord, m) < length)
			{
				lo = m;
			}
			else
			{
				hi = m;
			}
		}
		return (lo + hi) / 2.0;
	}

	/// <summary>
	/// Arc length of a parabola with span c and sag s: q/2 + c²/(8s)·ln((4s + q)/c), where q = √(c²
	/// + 16s²). A sag near 0 returns the straight chord.
	/// </summary>
	internal static double ParabolaArc(double c, double s)
	{
		if (s < 1E-09)
		{
			return c;
		}
		double q = Math.Sqrt(c * c + 16.0 * s * s);
		return q / 2.0 + c * c / (8.0 * s) * Math.Log((4.0 * s + q) / c);
	}

	/// <summary>
	/// Builds a quadratic Bezier from a to b. The control point sits 2 × sag below the midpoint
	/// along up, because the curve's middle point lies halfway to its control point, so the curve
	/// dips exactly sag. A segments value below 1 becomes 1.
	/// </summary>
	internal static V3[] Curve(V3 a, V3 b, V3 up, double length, int segments)
	{
		segments = Math.Max(segments, 1);
		V3[] pts = new V3[segments + 1];
		double sag = Sag(length, (b - a).Length);
		V3 v = (a + b) * 0.5 - up.Normalized * (2.0 * sag);
		for (int i = 0; i <= segments; i++)
		{
			double t = (double)i / segments;
			double u = 1.0 - t;
			pts[i] = a * (u * u) + v * (2.0 * u * t) + b * (t * t);
		}
		return pts;
	}

	/// <summary>
	/// Keeps the vertical offset along up and limits the horizontal distance to what the rope
	/// allows at that height, plus slack. Only when the creature is outside does this return true
	/// with a moved point. tooHigh flags a vertical offset over length + 2. For example, length 5,
	/// vertical 3 and slack 0.5 give a reach of 4.5.
	/// </summary>
	internal static bool Clamp(V3 creature, V3 anchor, V3 up, double length, double slack, out V3 corrected, out bool tooHigh)
	{
		up = up.Normalized;
		V3 along = creature - anchor;
		double vertical = V3.Dot(along, up);
		V3 horizontal = along - up * vertical;
		tooHigh = Math.Abs(vertical) > length + 2.0;
		double reach = Math.Sqrt(Math.Max(length * length - vertical * vertical, 0.0)) + slack;
		double hLen = horizontal.Length;
		if (hLen <= reach)
		{
			corrected = creature;
			return false;
		}
		corrected = anchor + up * vertical + horizontal * (reach / hLen);
		return true;
	}

	internal static double Slack(double length)
	{
		// Returns 15 percent of the length, at least 0.5.
		return Math.Max(0.5, length * 0.15);
	}

	internal static bool InReach(V3 enemy, V3 anchor, double length, double strike)
	{
		return (enemy - anchor).Length <= length + strike;
	}

	internal static int Step(int length, int delta, int min, int max)
	{
		return Math.Max(min, Math.Min(max, length + delta));
	}

	internal static bool TooFar(double distance, double length)
	{
		// The limit is 2.5 times length, but at least 15 beyond it. Length 10 gives 25, and length
		// 5 gives 20.
		return distance > Math.Max(length * 2.5, length + 15.0);
	}

	/// <summary>
	/// forward is flattened against up, and side is the cross product of ahead and up. The follow
	/// distance is length/2 held to 1..2, and the point is lifted 0.5 along up. Successive indices
	/// alternate sides in steps of 1.5: index 0 stays centered, 1 gives -1.5, 2 gives +1.5, and 3
	/// gives -3.
	/// </summary>
	internal static V3 Behind(V3 holder, V3 forward, V3 up, double length, int index)
	{
		up = up.Normalized;
		V3 ahead = (forward - up * V3.Dot(forward, up)).Normalized;
		V3 side = new V3(ahead.Y * up.Z - ahead.Z * up.Y, ahead.Z * up.X - ahead.X * up.Z, ahead.X * up.Y - ahead.Y * up.X).Normalized;
		double follow = Math.Min(2.0, Math.Max(length * 0.5, 1.0));
		double lateral = ((index % 2 == 0) ? 1 : (-1)) * ((index + 1) / 2) * 1.5;
		return holder - ahead * follow + side * lateral + up * 0.5;
	}

	/// <summary>
	/// Entries are name or name:amount, with the amount defaulting to 1. Entries with a non-integer
	/// or below-1 amount, or an empty name, are added to errors when it is non-null and then
	/// skipped. Duplicate names stay as separate entries.
	/// </summary>
	internal static List<KeyValuePair<string, int>> ParseRecipe(string text, List<string> errors)
	{
		List<KeyValuePair<string, int>> list = new List<KeyValuePair<string, int>>();
		if (string.IsNullOrWhiteSpace(text))
		{
			return list;
		}
		foreach (string part in text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
		{
			string piece = part.Trim();
			if (piece.Length == 0)
			{
				continue;
			}
			int colon = piece.IndexOf(':');
			string key = ((colon < 0) ? piece : piece.Substring(0, colon)).Trim();
			int amount = 1;
			if (colon >= 0 && !int.TryParse(piece.Substring(colon + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out amount))
			{
				errors?.Add(piece);
				continue;
			}
			if (key.Length == 0 || amount < 1)
			{
				errors?.Add(piece);
			}
			else
			{
				list.Add(new KeyValuePair<string, int>(key, amount));
			}
		}
		return list;
	}

	/// <summary>
	/// True when the largest absolute extent is at least 1 and at least 2.5 times the middle one.
	/// For example, 3, 1, 0.5 is elongated, but 3, 1.5, 1 is not.
	/// </summary>
	internal static bool Elongated(double a, double b, double c)
	{
		double[] d = new[]
		{
			Math.Abs(a),
			Math.Abs(b),
			Math.Abs(c)
		};
		Array.Sort(d);
		if (d[2] >= 1.0)
		{
			return d[2] >= 2.5 * d[1];
		}
		return false;
	}

	/// <summary>
	/// Returns the indices of the farthest entries beyond the number of leashes, farthest first.
	/// For example, distances 5, 9, 2 with 1 leash give indices 1 and 0. List.Sort is unstable, so
	/// equal distances may come out in either order.
	/// </summary>
	internal static List<int> Excess(IList<double> distances, int leashes)
	{
		List<int> list = new List<int>();
		for (int i = 0; i < distances.Count; i++)
		{
			list.Add(i);
		}
		list.Sort((int x, int y) => distances[y].CompareTo(distances[x]));
		int count = Math.Max(0, distances.Count - Math.Max(leashes, 0));
		return list.GetRange(0, count);
	}
}
