/*
 * Recomputes item, gem and enchant stats after a bonus-id, level or player-level change, and
 * scores how far apart two equipped items are. ModifyItem is the main entry: it folds each bonus
 * id's entries into an item level, quality, title, sockets, required level and extra stat
 * allocations, then calls ScaleItem. ScaleItem rescales every stat, armor value and weapon damage
 * to the new level through ScaleItemOnly and ScaleStat, and then reparses the tooltip. Gems and
 * enchants follow a shorter path: their player level is clamped, their stats are rebuilt from
 * scaling values, and then their tooltip is parsed.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Raw;

namespace CyvaRa.Wow
{
	public static class ItemUtility
	{
		public const int RELIC_CURVE = 1718;

		/// <summary>
		/// The level is clamped to the gem's own min and max (a bound of 0 means no bound), then to
		/// 1..120. For example, a player level of 120 with GemScaleMaxLevel 110 scales at 110. Keys
		/// are copied to a list first so that values can be overwritten during the loop. The
		/// clamped level is also passed to the tooltip parser.
		/// </summary>
		public static void ModifyGem(Item item, IRawDataRepository rawRepo, int playerLevel = 120)
		{
			if (item == null)
				return;
			if (item.GemScaleValues != null)
			{
				if (item.GemScaleMinLevel != 0 && playerLevel < item.GemScaleMinLevel)
					playerLevel = item.GemScaleMinLevel;
				if (item.GemScaleMaxLevel != 0 && playerLevel > item.GemScaleMaxLevel)
					playerLevel = item.GemScaleMaxLevel;
				if (playerLevel < 1)
					playerLevel = 1;
				if (playerLevel > 120)
					playerLevel = 120;

				foreach (var stat in item.Stats.Keys.ToList())
					item.Stats[stat] = Convert.ToInt32(item.GemScaleValues[stat] * WowConstants.SpellScaling(item.GemScaleType, playerLevel));
			}

			TooltipPostParser.ParseGem(item, playerLevel, rawRepo);
		}

		/// <summary>
		/// Works like ModifyGem but reads the enchant's scale fields. Without ScaleValues the stats
		/// stay as stored, and only the tooltip is parsed.
		/// </summary>
		public static void ModifyEnchant(Enchant enchant, IRawDataRepository rawRepo, int playerLevel = 120)
		{
			if (enchant == null)
				return;
			if (enchant.ScaleValues != null)
			{
				if (enchant.ScaleMinLevel != 0 && playerLevel < enchant.ScaleMinLevel)
					playerLevel = enchant.ScaleMinLevel;
				if (enchant.ScaleMaxLevel != 0 && playerLevel > enchant.ScaleMaxLevel)
					playerLevel = enchant.ScaleMaxLevel;
				if (playerLevel < 1)
					playerLevel = 1;
				if (playerLevel > 120)
					playerLevel = 120;

				foreach (var stat in enchant.Stats.Keys.ToList())
					enchant.Stats[stat] = Convert.ToInt32(enchant.ScaleValues[stat] * WowConstants.SpellScaling(enchant.ScaleType, playerLevel));
			}

			TooltipPostParser.ParseEnchant(enchant, playerLevel, rawRepo);
		}

		/// <summary>
		/// RequiredLevel is capped at Level before and after the bonus ids run, so it never ends
		/// above the given level. A null meta stops the method after that step. The item level and
		/// quality are worked on in local copies, and ScaleItem applies them in one pass. Stats
		/// added by bonus ids are applied after that scaling, so they are priced at the final item
		/// level.
		/// </summary>
		public static void ModifyItem(Item ret, ItemMetadata meta, int[] bonusIds, int? upgrade, int? level, int playerLevel, SubSpecs subspec, IWowDataRepository wowRepo)
		{
			if (ret == null)
				return;
			ret.Level = level;
			if (ret.RequiredLevel == null || (ret.Level != null && ret.RequiredLevel > ret.Level))
				ret.RequiredLevel = ret.Level;
			if (meta == null)
				return;

			var ilvl = ret.ItemLevel;
			var quality = ret.Quality;
			var addStats = new Dictionary<WowStats, int>();

			if (bonusIds != null)
			{
				ret.BonusIds = bonusIds;
				bonusIds = ret.BonusIds;
				var titles = new HashSet<string>();
				RawBonusId? scale = null;
				bool isVariation = false;

				foreach (var bonusId in bonusIds)
				{
					var rList = wowRepo.RawBonusId(bonusId);
					if (rList == null)
						continue;
					// In each of these id pairs, the first id is ignored when its partner is also
					// present.
					if (bonusId == 3621 && bonusIds.Contains(3622))
						continue;
					if (bonusId == 5130 && bonusIds.Contains(5131))
						continue;
					// isVariation is set only by a title entry processed earlier, so the result
					// depends on the order of bonusIds.
					if (isVariation && rList.Any(x => x.Type == BonusIdTypes.Title && x.Value1 == 13256))
						continue;

					var bDiff = BonusIds.ToDifficulty(bonusId);
					if (bDiff != null)
						ret.Difficulty = bDiff;
					// Inside this switch, continue skips to the next entry of rList and does not
					// leave the bonus id.
					foreach (var r in rList)
					{
						switch (r.Type)
						{
							case BonusIdTypes.Level:
								ilvl += r.Value1;
								break;
							case BonusIdTypes.Stat:
								if (r.Value2 <= 0)
									break;
								StatConstants.ApplyRawStat(addStats, (RawStatTypes)r.Value1, r.Value2);
								break;
							case BonusIdTypes.Quality:
								// Quality only ever rises. A lower value from a later bonus id is
								// ignored.
								if (r.Value1 <= (int)quality)
									break;
								quality = (ItemQualities)r.Value1;
								break;
							case BonusIdTypes.Title:
								if (BonusIds.TitleTextMap.ContainsKey(r.Value1))
									titles.Add(BonusIds.TitleTextMap[r.Value1]);
								if (r.Value1 == 13256)
									isVariation = true;
								break;
							case BonusIdTypes.Name:
								if (ret.IsPvpItem() || !BonusIds.TitleTextMap.ContainsKey(r.Value1))
									continue;
								ret.Name += " " + BonusIds.TitleTextMap[r.Value1];
								break;
							case BonusIdTypes.Socket:
								var sockets = new List<GemColors>();
								if (ret.Sockets != null)
									sockets.AddRange(ret.Sockets);
								for (int i = 0; i < r.Value1; i++)
									sockets.Add(((GameGemColors)r.Value2).ToReal());
								// Existing sockets keep their place, and any beyond three are
								// dropped.
								ret.Sockets = sockets.Take(3).ToArray();
								break;
							case BonusIdTypes.RequiredLevel:
								if (ret.RequiredLevel == null)
									continue;
								ret.RequiredLevel += r.Value1;
								break;
							case BonusIdTypes.RequiredLevel2:
								ret.RequiredLevel = r.Value1;
								break;
							case BonusIdTypes.Scaling:
							case BonusIdTypes.Scaling2:
								// Scaling2 entries are skipped when no explicit level is given,
								// except for the two listed ids. Entries with Value1 of 0 are
								// always skipped. Among the rest, an entry with a smaller or equal
								// Value2 replaces the one already kept.
								if ((level == null && bonusId != 3589 && bonusId != 5130 && r.Type == BonusIdTypes.Scaling2) ||
									r.Value1 == 0 ||
									(scale != null && r.Value2 > scale.Value.Value2))
									continue;
								scale = r;
								break;
						}
					}
				}

				if (titles.Count > 0)
					ret.Title = string.Join(" ", titles.InOrder());

				if (scale != null)
				{
					// A nonzero scaled level replaces the level built from the Level entries. A
					// result of 0 means no curve was found, and the summed level is kept.
					var newIlvl = GetPlayerScaledItemLevel(scale.Value.Value1, level, playerLevel, wowRepo);
					if (newIlvl != 0)
						ilvl = newIlvl;
				}
			}

			if (ret.RequiredLevel > ret.Level)
				ret.RequiredLevel = ret.Level;

			if (upgrade != null && upgrade != 0)
			{
				ret.Upgrade = upgrade;
				// The upgrade number is used directly as an index into meta.UpgradeIds, and
				// indexes outside the array leave UpgradeId unset.
				if (meta.UpgradeIds != null && (upgrade.Value < meta.UpgradeIds.Length))
					ret.UpgradeId = meta.UpgradeIds[upgrade.Value];
			}

			ScaleItem(ret, meta, ilvl, quality, playerLevel, subspec, wowRepo);
			if (addStats.Count > 0)
			{
				var budget = wowRepo.Budget(ilvl, ret.GameSlotType());
				var socketCost = SocketCost(ilvl);
				foreach (var stat in addStats)
				{
					// The gem multiplier stays 0 when the metadata has no entry, so no socket cost
					// is taken off.
					double gemStatMult = 0;
					if (meta.GemStatMult != null)
						meta.GemStatMult.TryGetValue(stat.Key, out gemStatMult);

					double modifier = 1;
					if (stat.Key == WowStats.Stamina)
						modifier = WowConstants.GetStaminaMultiplierByIlvl(ilvl);
					else if (stat.Key.IsRating())
						modifier = WowConstants.GetRatingMultiplierByIlvl(ret.Slot, ilvl);

					ret.Stats.IncrementItem(stat.Key, AllocToStat(stat.Value, budget, gemStatMult, socketCost, modifier));
				}
			}
		}

		/// <summary>
		/// The distribution holds a min level, a max level and a curve id. The level (or
		/// playerLevel when level is null) is clamped to the min, and also to the max when the max
		/// is nonzero. It is then mapped through the curve. The method returns 0 when the
		/// distribution or curve is missing.
		/// </summary>
		private static int GetPlayerScaledItemLevel(int distId, int? level, int playerLevel, IWowDataRepository wowRepo)
		{
			var distribution = wowRepo.RawDistribution(distId);
			if (distribution != null)
			{
				var rCurve = wowRepo.RawCurve(distribution[2]);
				if (rCurve != null)
				{
					var newLevel = (double)(level ?? playerLevel);
					if (newLevel < distribution[0])
						newLevel = distribution[0];
					else if (distribution[1] != 0 && newLevel > distribution[1])
						newLevel = distribution[1];
					return (int)Math.Round(GetCurveValue(rCurve, newLevel));
				}
			}
			return 0;
		}

		/// <summary>
		/// The curve is a flat array of x,y pairs with x ascending. Input is clamped to the first
		/// and last x. An exact x match returns its y rounded to a whole number. Otherwise the
		/// result is interpolated linearly between the points on either side: with curve {1,10,
		/// 5,50} and input 3, relIn = 2/4 = 0.5, giving 10 + 0.5*40 = 30.
		/// </summary>
		public static double GetCurveValue(double[] curve, double input)
		{
			if (curve == null)
				return 0;
			if (input < curve[0])
				input = curve[0];
			else if (input > curve[curve.Length - 2])
				input = curve[curve.Length - 2];

			var prevPoint = new double[2];
			for (int i = 0; i < curve.Length; i += 2)
			{
				var nextX = curve[i];
				var nextY = curve[i + 1];
				if (nextX == input)
					return (int)Math.Round(nextY);
				else if (nextX > input)
				{
					var relIn = (input - prevPoint[0]) / (nextX - prevPoint[0]);
					return prevPoint[1] + relIn * (nextY - prevPoint[1]);
				}
				prevPoint[0] = nextX;
				prevPoint[1] = nextY;
			}

			return 0;
		}

		/// <summary>
		/// With a positive budget, the stat is rebuilt from its allocation. A primary stat that has
		/// none borrows the Strength, then Agility, then Intellect allocation. One specific item id
		/// gets fixed fallback allocations. Any other stat without an allocation returns early and
		/// keeps its old value, which also skips the spell power step. With a budget of 0 or less,
		/// the old value is scaled by the level coefficient.
		/// </summary>
		public static void ScaleStat(Item item, ItemMetadata metadata, WowStats stat, int oldIlvl, int newIlvl, double budget)
		{
			if (budget > 0)
			{
				metadata.StatAlloc.TryGetValue(stat, out int alloc);
				if (alloc <= 0)
				{
					if (stat == WowStats.Strength || stat == WowStats.Agility || stat == WowStats.Intellect)
					{
						metadata.StatAlloc.TryGetValue(WowStats.Strength, out alloc);
						if (alloc <= 0)
							metadata.StatAlloc.TryGetValue(WowStats.Agility, out alloc);
						if (alloc <= 0)
							metadata.StatAlloc.TryGetValue(WowStats.Intellect, out alloc);
					}
					if (alloc <= 0)
					{
						if (item.Id == 151974)
						{
							if (stat == WowStats.Stamina)
								alloc = 9999;
							else if (stat.IsPrimary() || stat == WowStats.Versatility)
								alloc = 6666;
							else if (stat == WowStats.Armor || stat == WowStats.BonusArmor)
								alloc = 5106;
							else
								return;
						}
						else
							return;
					}
				}

				double gemStatMult = 0;
				int gemCost = 0;
				if (metadata.GemStatMult != null)
				{
					metadata.GemStatMult.TryGetValue(stat, out gemStatMult);
					if (gemStatMult > 0)
						gemCost = SocketCost(newIlvl);
				}

				double modifier = 1;
				if (stat == WowStats.Stamina)
					modifier = WowConstants.GetStaminaMultiplierByIlvl(newIlvl);
				else if (stat.IsRating())
					modifier = WowConstants.GetRatingMultiplierByIlvl(item.Slot, newIlvl);

				item.Stats[stat] = AllocToStat(alloc, budget, gemStatMult, gemCost, modifier);
			}
			else
				item.Stats[stat] = (int)Math.Round(item.Stats[stat] * GearConstants.ScaleCoefficient(oldIlvl, newIlvl));

			// Add missing Spell Power to Intellect
			if (stat == WowStats.Intellect &&
				!item.Stats.ContainsKey(WowStats.SpellPower) &&
				metadata.StatAlloc.ContainsKey(WowStats.SpellPower))
			{
				double gemStatMult = 0;
				int gemCost = 0;
				if (metadata.GemStatMult != null)
				{
					metadata.GemStatMult.TryGetValue(WowStats.SpellPower, out gemStatMult);
					if (gemStatMult > 0)
						gemCost = SocketCost(newIlvl);
				}
				item.Stats.IncrementItem(WowStats.Intellect, AllocToStat(metadata.StatAlloc[WowStats.SpellPower], budget, gemStatMult, gemCost, 1));
			}
		}

		/// <summary>
		/// The method returns early only when both level and quality are unchanged. ItemLevel and
		/// Quality are set before the stats are scaled, so the armor multiplier reads the new
		/// quality.
		/// </summary>
		public static void ScaleItemOnly(Item item, ItemMetadata metadata, int newIlvl, ItemQualities newQuality, IRawDataRepository rawRepo)
		{
			if (item.ItemLevel == newIlvl && item.Quality == newQuality)
				return;

			var oldIlvl = item.ItemLevel;
			item.ItemLevel = newIlvl;
			item.Quality = newQuality;

			var budget = rawRepo.Budget(newIlvl, item.GameSlotType());
			foreach (var s in item.Stats.Keys.ToList())
			{
				if (s == WowStats.Armor)
				{
					if (item.Subclass == ItemSubclasses.Shield)
					{
						item.Stats[s] = (int)Math.Round(rawRepo.ShieldArmor(newIlvl));
					}
					else
					{
						// Non-shield armor is the base armor for the level and armor type,
						// multiplied by the quality and slot multipliers.
						var ilvGameArmorType = GearConstants.ArmorTypeToGameArmorType[item.ArmorType];
						var ilvItemTypeMult = GearConstants.ArmorQualityMult[item.Quality];
						var ilvArmorSlotMult = GearConstants.ArmorSlotMult[(int)item.Slot.ToGameArmorSlot().Value];
						item.Stats[s] = (int)Math.Round(rawRepo.Armor(newIlvl, ilvGameArmorType) * ilvItemTypeMult * ilvArmorSlotMult);
					}
				}
				else if (s == WowStats.BlockAmount && item.Subclass == ItemSubclasses.Shield)
				{
					item.Stats[s] = (int)Math.Round(rawRepo.ShieldBlockAmount(newIlvl));
				}
				else
					ScaleStat(item, metadata, s, oldIlvl, newIlvl, budget);
			}

			if (item.IsWeapon)
			{
				// The item counts as a caster weapon when it has Intellect. Damage min and max
				// come from the new DPS and the unchanged weapon speed.
				item.Dps = WeaponDps(newIlvl, newQuality, item.Subclass, item.Stats.ContainsKey(WowStats.Intellect), rawRepo);
				item.DamageMin = StatConstants.WeaponMinDamage(item.WeaponType, item.Dps, item.WeaponSpeed);
				item.DamageMax = StatConstants.WeaponMaxDamage(item.WeaponType, item.Dps, item.WeaponSpeed);
			}
		}

		private static double WeaponDps(int ilvl, ItemQualities quality, ItemSubclasses subclass, bool isCaster, IRawDataRepository rawRepo)
		{
			var iLvlSpec = rawRepo.WeaponDps(ilvl, subclass, isCaster);
			var iLvlQualityMod = GearConstants.WeaponQualityMult[quality];
			return iLvlSpec * iLvlQualityMod;
		}

		/// <summary>
		/// The stats are scaled first so that the tooltip parser sees the new values. The tooltip
		/// is parsed even when ScaleItemOnly made no change.
		/// </summary>
		public static void ScaleItem(Item item, ItemMetadata metadata, int newIlvl, ItemQualities newQuality, int playerLevel, SubSpecs subspec, IRawDataRepository rawRepo)
		{
			ScaleItemOnly(item, metadata, newIlvl, newQuality, rawRepo);
			ScaleTooltip(item, metadata, playerLevel, subspec, rawRepo);
		}

		public static void ScaleTooltip(Item item, ItemMetadata meta, int playerLevel, SubSpecs subspec, IRawDataRepository rawRepo)
		{
			TooltipPostParser.ParseItem(item, meta, subspec, playerLevel, rawRepo);
		}

		/// <summary>
		/// The allocation is in units of 1/10000 of the budget. The rounded gem deduction is
		/// subtracted, the result is rounded away from zero, multiplied by the modifier, and
		/// truncated. For example, alloc 5000, budget 200, gemMult 0.5, socketCost 6 and modifier
		/// 1.1 give 100 - 3 = 97, then 106.7, which becomes 106.
		/// </summary>
		public static int AllocToStat(int alloc, double budget, double gemMult, int socketCost, double modifier)
		{
			return (int)(Math.Round(alloc / 10000.0 * budget - Math.Round(gemMult * socketCost), MidpointRounding.AwayFromZero) * modifier);
		}

		/// <summary>
		/// A step function of item level. For example, ilvl 100 falls in the &gt;= 99 band and
		/// returns 6, and anything below 18 returns 0.
		/// </summary>
		private static int SocketCost(int ilvl)
		{
			if (ilvl >= 177)
				return 8;
			if (ilvl >= 99)
				return 6;
			if (ilvl >= 88)
				return 5;
			if (ilvl >= 54)
				return 4;
			if (ilvl >= 42)
				return 3;
			if (ilvl >= 30)
				return 2;
			if (ilvl >= 18)
				return 1;
			return 0;
		}

		/// <summary>
		/// The result is a weighted distance. A null on one side or different ids gives 10000. A
		/// mismatched bonus-id level gives 1000, and a different upgrade gives 100; each of these
		/// returns at once. Otherwise the score adds 10 per trait when only one side has Azerite,
		/// or 1 per trait found on only one side. It also adds 1 per gem slot of item1 that differs
		/// or is missing in item2, and 1 for a different enchant, with null treated as 0.
		/// </summary>
		public static int CountItemDifferences(CharacterItem item1, CharacterItem item2, Item rawItem1, Item rawItem2, bool ignoreBonusIds = false)
		{
			if (item1 == null && item2 == null)
				return 0;
			if (item1 == null || item2 == null || item1.Id != item2.Id)
				return 10000;
			if (!ignoreBonusIds)
			{
				var b1 = item1.UniqueId;
				var b2 = item2.UniqueId;
				var a1 = BonusIds.SetAzeriteIlvlBonusId(false, b1, rawItem1);
				var a2 = BonusIds.SetAzeriteIlvlBonusId(false, b2, rawItem2);
				if (a1 != a2)
					return 1000;
			}
			if ((item1.UpgradeId ?? 0) != (item2.UpgradeId ?? 0))
				return 100;
			var ret = 0;
			bool i1 = item1.Azerite?.Count > 0;
			bool i2 = item2.Azerite?.Count > 0;
			if (i1 || i2)
			{
				if (i1 && !i2)
					ret += item1.Azerite.Count * 10;
				else if (i2 && !i1)
					ret += item2.Azerite.Count * 10;
				else
				{
					ret += item1.Azerite.Count(x => !item2.Azerite.Contains(x));
					ret += item2.Azerite.Count(x => !item1.Azerite.Contains(x));
				}
			}
			if (item1.GemIds != null)
			{
				for (var i = 0; i < item1.GemIds.Length; i++)
				{
					if (item2.GemIds == null || item2.GemIds.Length <= i)
						ret++;
					else if (item2.GemIds[i] != item1.GemIds[i])
						ret++;
				}
			}
			ret += (item1.EnchantId ?? 0) == (item2.EnchantId ?? 0) ? 0 : 1;
			return ret;
		}
	}

	public class ItemVariationData
	{
		public int Id { get; set; }
		public string PartialId { get; set; }
		public ItemLevelVariation[] ItemLevels { get; set; }

		public int? MaxUpgrade { get; set; }
		public int[] UpgradeItemLevels { get; set; }

		public int? SocketBonusId { get; set; }

		public bool HasMinorStats { get; set; }
		public Dictionary<string, RandomVariantData[]> RandomVariants { get; set; }

		public ItemVariationData()
		{
		}

		/// <summary>
		/// Returns true only when there are no item level variations, no positive max upgrade, no
		/// positive socket bonus, no minor stats and no random variants.
		/// </summary>
		public bool IsEmpty()
		{
			return (ItemLevels?.Length ?? 0) == 0 &&
				!(MaxUpgrade > 0) &&
				!(SocketBonusId > 0) &&
				!HasMinorStats &&
				(RandomVariants?.Count ?? 0) == 0;
		}

		public class ItemLevelVariation
		{
			public int[] BonusIds { get; set; }
			public int ItemLevel { get; set; }
			public ItemQualities? Quality { get; set; }
			public string Title { get; set; }

			public ItemLevelVariation()
			{
			}
		}

		public class RandomVariantData
		{
			public int BonusId { get; set; }

			public Dictionary<WowStats, int> Stats { get; set; }

			public RandomVariantData()
			{
			}
		}
	}

	public class MlListItem
	{
		public double C;
		public int[] B, S;

		/// <summary>
		/// The arrays are copied, so changing the clone's arrays leaves the original unchanged.
		/// </summary>
		public MlListItem Clone()
		{
			return new MlListItem()
			{
				C = C,
				B = B?.ToArray(),
				S = S?.ToArray(),
			};
		}

		/// <summary>
		/// Joins the elements of B followed by S with commas, after passing them through If and
		/// InOrder.
		/// </summary>
		public string ToStatKey()
		{
			return string.Join(",", B.If().Concat(S.If()).InOrder());
		}
	}
}
