/*
 * Builds a WowSimulatorWrapper that holds one WowSimulator per worker thread for a character and a
 * set of simulation parameters. Create first applies the talent, item, set bonus and enchant
 * overrides to the character in place, then builds a string key from the result and either reuses
 * a cached wrapper or loads mechanics from the payload and compiles new simulators. Settings that
 * are not part of the key are copied onto the wrapper on every call. Rotation parameters backed by
 * data lookups are then filled in, and learners are cleared on every simulator. The instance keeps
 * a small wrapper cache and one parser context that is reused while the requested version stays
 * the same.
 */
using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.Linq;
using CyvaRa.OpenSource;
using CyvaRa.Wow.Simulator.Data;
using CyvaRa.Wow.Simulator.Config;
using Newtonsoft.Json;
using CyvaRa.Wow.Simulator.Input;
using CyvaRa.Wow.Simulator.Parser;

namespace CyvaRa.Wow.Simulator.Services
{
	internal class SimulatorFactory
	{
		/// <summary>
		/// Keyed by ToSimulatorKey strings, so only parameters that appear in that key tell cached
		/// wrappers apart.
		/// </summary>
		private readonly LruCache<WowSimulatorWrapper> _simCache = new LruCache<WowSimulatorWrapper>(5);

		/// <summary>
		/// Replaced together with _parserContextVersion in CreateSimulators; the two must always
		/// change as a pair.
		/// </summary>
		private ParserContext _parserContext;
		private string _parserContextVersion;

		public SimulatorFactory()
		{
		}

		public WowSimulatorWrapper Create(CharacterComplete charComplete, WowSimulatorParameters parameters, SimPayload payload, ISimDataProvider dataProvider, bool allowIlvlChanges = false)
		{
			// Must run before ToSimulatorKey and LoadMechanics, because both read the talents,
			// items, set bonuses and enchants that this call overrides.
			InitializePlayer(charComplete, parameters, payload);
			string cacheKey = ToSimulatorKey(charComplete, parameters);

			// The cache is only read and filled when item level changes are allowed; otherwise a
			// fresh wrapper is built every time, so the cache holds at most five wrappers keyed by
			// the simulator key, all built with item level changes.
			if (!allowIlvlChanges || !_simCache.TryGet(cacheKey, out WowSimulatorWrapper ret))
			{
				PlayerMetadata mechanics = LoadMechanics(charComplete, parameters, payload);
				ret = CreateSimulators(charComplete, mechanics, parameters, dataProvider, allowIlvlChanges);
				if (allowIlvlChanges)
					_simCache.Add(cacheKey, ret);
			}

			// These values are not part of the cache key, so they are written on every call,
			// including for a cached wrapper. TimeoutMs and FailOnTimeout overwrite the copies set
			// in CreateSimulators.
			ret.TimeoutMs = parameters.TimeoutMs;
			ret.FailOnTimeout = parameters.FailOnTimeout;
			ret.ErrorTarget = parameters.ErrorTarget;
			ret.ErrorMetric = parameters.ErrorMetric;
			// Both override maps are copied, so later lookup results are added to the wrapper's
			// own dictionary and never to the caller's parameters.
			ret.GearStatOverrides = parameters.GearStatOverrides == null ? null : new Dictionary<WowStats, double>(parameters.GearStatOverrides);
			ret.ItemLevelOverride = parameters.ItemLevel;
			ret.WeightedItemLevelOverride = parameters.WeightedItemLevel;
			ret.RotationParameterOverrides = parameters.RotationParameterOverrides == null ? null : new Dictionary<string, double>(parameters.RotationParameterOverrides);

			// Runs after the RotationParameterOverrides copy, because it reads that dictionary and
			// adds to it.
			SetDataLookupParameters(ret, charComplete, parameters, payload);

			// Runs for every returned wrapper, whether it came from the cache or was just built.
			foreach (WowSimulator item in ret.Simulators)
			{
				item.ClearLearners();
			}

			return ret;
		}

		/// <summary>
		/// For each rotation parameter that names both a report id and a view id, and has no
		/// nonzero override, this finds payload.DataLookups["&lt;report&gt;_&lt;view&gt;"] and
		/// stores lookup.GetValue for a data point under the parameter's name. For report 12 and
		/// view 3, the key is "12_3". Parameters without a matching lookup are left as they are.
		/// </summary>
		private void SetDataLookupParameters(WowSimulatorWrapper ret, CharacterComplete charComplete, WowSimulatorParameters parameters, Data.SimPayload payload)
		{
			// Built lazily on the first matching lookup and then shared by every later lookup in
			// the loop, so gear is summed at most once per call.
			SimResult simResult = null;

			RotationJson rotationObj = payload.Rotations[parameters.Rotation];
			foreach (RotationParameterJson ability in rotationObj.Parameters.If())
			{
				if (ability.DataLookupReportId != null && ability.DataLookupViewId != null)
				{
					double overrideValue;
					// An override of 0 counts as unset, so the lookup value replaces it. Any
					// nonzero override is kept.
					if (ret.RotationParameterOverrides == null || !ret.RotationParameterOverrides.TryGetValue(ability.Name, out overrideValue) || overrideValue == 0)
					{
						if (payload.DataLookups != null && payload.DataLookups.TryGetValue(ability.DataLookupReportId + "_" + ability.DataLookupViewId, out SimDataLookup lookup))
						{
							if (simResult == null)
							{
								simResult = new SimResult();
								if (parameters.BloodlustMode == BloodlustModes.Rotation)
								{
									// Early is on unless only Late is set. Early=false with
									// Late=true gives early false and late true, while both false
									// gives early true. In any other bloodlust mode both flags
									// stay false.
									simResult.BloodlustEarly = rotationObj.BloodlustEarly || !rotationObj.BloodlustLate;
									simResult.BloodlustLate = rotationObj.BloodlustLate;
								}
								else if (parameters.BloodlustMode == BloodlustModes.BossScript)
								{
									BossJson boss = payload.Bosses[parameters.Boss];
									simResult.BloodlustEarly = boss.BloodlustEarly || !boss.BloodlustLate;
									simResult.BloodlustLate = boss.BloodlustLate;
								}

								// Totals stats across equipped slots: base item stats, weapon
								// damage by hand, gem stats, the socket bonus when it is active,
								// and enchant stats. Slots with no entry in charComplete.Items are
								// skipped, and GearStatOverrides are not applied here.
								simResult.GearStats = new Dictionary<WowStats, double>();
								foreach (var charItem in charComplete.Profile.Character.Items)
								{
									Item item;
									if (charComplete.Items.TryGetValue(charItem.Key, out item))
									{
										foreach (var stat in item.Stats)
										{
											simResult.GearStats.IncrementItem(stat.Key, stat.Value);
										}
										if (item.IsWeapon)
										{
											// Weapon damage counts only in the main hand and the
											// off hand; a weapon in any other slot adds stats but
											// no damage.
											if (charItem.Key == Slots.MainHand)
											{
												simResult.GearStats.IncrementItem(WowStats.MainHandDamage, item.Damage);
											}
											else if (charItem.Key == Slots.OffHand)
											{
												simResult.GearStats.IncrementItem(WowStats.OffHandDamage, item.Damage);
											}
										}

										if (charItem.Value.GemIds != null)
										{
											foreach (var gemId in charItem.Value.GemIds)
											{
												// Empty ids and "0" are skipped; gem ids not found
												// in charComplete.Gems add nothing.
												if (!string.IsNullOrEmpty(gemId) && gemId != "0")
												{
													charComplete.Gems.TryGetValue(gemId, out Item gem);
													if (gem != null)
													{
														foreach (var kvp in gem.Stats)
														{
															simResult.GearStats.IncrementItem(kvp.Key, kvp.Value);
														}
													}
												}
											}
										}

										if (charComplete.IsSocketBonusActive(charItem.Key))
										{
											foreach (var kvp in item.SocketBonusStats)
											{
												simResult.GearStats.IncrementItem(kvp.Key, kvp.Value);
											}
										}

										Enchant enchant = null;
										if (charItem.Value.EnchantId.HasValue)
										{
											charComplete.Enchants.TryGetValue(charItem.Value.EnchantId.Value, out enchant);
										}

										if (enchant != null)
										{
											foreach (var kvp in enchant.Stats)
											{
												simResult.GearStats.IncrementItem(kvp.Key, kvp.Value);
											}
										}
									}
								}
							}

							SimDataPoint point = new SimDataPoint(charComplete, parameters, simResult, null);
							// The dictionary is created only when neither the caller nor an
							// earlier lookup supplied one.
							if (ret.RotationParameterOverrides == null)
							{
								ret.RotationParameterOverrides = new Dictionary<string, double>();
							}
							ret.RotationParameterOverrides[ability.Name] = lookup.GetValue(point);
						}
					}
				}
			}
		}

		/// <summary>
		/// Clamps the thread count to between 1 and ProcessorCount. A request of 0 gives 1, and 32
		/// on an 8-core machine gives 8. It then sets the fight duration window and builds one
		/// simulator per thread, sharing the mechanics and the parser context among them.
		/// </summary>
		private WowSimulatorWrapper CreateSimulators(CharacterComplete charComplete, PlayerMetadata mechanics, WowSimulatorParameters parameters, ISimDataProvider dataProvider, bool allowIlvlChanges)
		{
			Stopwatch watch = Stopwatch.StartNew();
			int threads = Math.Max(parameters.Threads, 1);
			threads = Math.Min(threads, Environment.ProcessorCount);
			if (parameters.ErrorTarget == -1 || (parameters.ErrorTarget == 100 && Debugger.IsAttached)) //For error calc or profiling, use single thread
			{
				threads = 1;
			}

			WowSimulatorWrapper ret = new WowSimulatorWrapper();

			// An explicit length must lie inside the boss's min/max range or the call throws; zero
			// or a negative value falls back to the boss's default length.
			if (parameters.FightLengthSec > 0)
			{
				if (parameters.FightLengthSec < mechanics.Boss.MinLengthSec || parameters.FightLengthSec > mechanics.Boss.MaxLengthSec)
				{
					throw new ChillFormatException($"The chosen boss script requires a fight length between {mechanics.Boss.MinLengthSec} and {mechanics.Boss.MaxLengthSec} seconds.");
				}

				ret.BaseDurationMs = parameters.FightLengthSec * 1000;
			}
			else
			{
				ret.BaseDurationMs = mechanics.Boss.LengthSec * 1000;
			}				

			ret.VaryPercent = parameters.FightVaryPercent > 0 ? parameters.FightVaryPercent : mechanics.Boss.LengthVaryPercent;
			// VaryPercent is used as a fraction here. If the window would leave the boss range, it
			// is re-centred inside the range. Take base 300000 ms, vary 0.2 and a range of 250–400
			// s: the window is 240000–360000, the edges become 250000–360000, the base becomes
			// 305000 and vary becomes floor(55000/305000*100)/100 = 0.18. Flooring keeps the new
			// window inside the edges.
			int minLength = (int)Math.Round(ret.BaseDurationMs - ret.BaseDurationMs * ret.VaryPercent);
			int maxLength = (int)Math.Round(ret.BaseDurationMs + ret.BaseDurationMs * ret.VaryPercent);
			if (minLength < mechanics.Boss.MinLengthSec * 1000 || maxLength > mechanics.Boss.MaxLengthSec * 1000)
			{
				int minLengthEdge = Math.Max(mechanics.Boss.MinLengthSec * 1000, minLength);
				int maxLengthEdge = Math.Min(mechanics.Boss.MaxLengthSec * 1000, maxLength);
				ret.BaseDurationMs = (maxLengthEdge + minLengthEdge) / 2;
				ret.VaryPercent = Math.Floor((double)(ret.BaseDurationMs - minLengthEdge) / ret.BaseDurationMs * 100d) / 100;
			}		
			// Relies on SimOutputLevels being ordered, so Log also turns on reporting whenever Log
			// ranks above Report.
			ret.EnableReporting = parameters.OutputLevel >= SimOutputLevels.Report;
			ret.EnableLogging = parameters.OutputLevel >= SimOutputLevels.Log;
			ret.TimeoutMs = parameters.TimeoutMs;
			ret.FailOnTimeout = parameters.FailOnTimeout;
			ret.MaxIterations = parameters.MaxIterations;

			// Every simulator starts from clones of this one generator. Simulator 0 gets a plain
			// clone, and simulator i gets a clone with Jump called i times, so each thread starts
			// at a different point of the same sequence.
			RandomXorShift128Plus rng = new RandomXorShift128Plus();

			// The parser context is built from the mechanics of the first simulator of a version
			// and kept for every later one of that version; another version builds its own.
			if (_parserContext == null || _parserContextVersion != parameters.Version)
			{
				_parserContextVersion = parameters.Version;
				_parserContext = new ParserContext();
				_parserContext.Initialize();
				_parserContext.HasCache = true;

				FormulaParser.ParseArrays(_parserContext, mechanics.Arrays);
				FormulaParser.ParseLookups(_parserContext, mechanics.Lookups, mechanics.Arrays);
				FormulaParser.ParseFunctions(_parserContext, mechanics.Functions, mechanics.StatCalculations);
			}

			ret.Simulators = new WowSimulator[threads];
			// Index 0 is built on the calling thread. Parallel.For(1, threads) builds the rest,
			// and its body never runs when threads is 1. Each iteration writes only its own array
			// slot.
			ret.Simulators[0] = new WowSimulator(mechanics, charComplete, charComplete.Profile.Options, parameters, dataProvider, rng.Clone(), allowIlvlChanges, _parserContext);

			System.Threading.Tasks.Parallel.For(1, threads, i =>
			{
				RandomXorShift128Plus childRng = rng.Clone();
				for (int j = 0; j < i; j++)
				{
					childRng.Jump();
				}
				ret.Simulators[i] = new WowSimulator(mechanics, charComplete, charComplete.Profile.Options, parameters, dataProvider, childRng, allowIlvlChanges, _parserContext);
			});

			watch.Stop();
			// Covers only this method, including the parser context build when one happens.
			ret.CompileTimeMs = watch.ElapsedMilliseconds;

			return ret;
		}

		/// <summary>
		/// Assembles PlayerMetadata from the payload's mechanics for the requested version. It adds
		/// every rotation, the boss (or throws when the boss is missing), arrays, lookups,
		/// functions, stat formulas and every valid ordinary spell. It then adds chosen consumables
		/// and role-gated raid buffs, per-weapon enchant scripts, item scripts and azerite trait
		/// spells.
		/// </summary>
		private PlayerMetadata LoadMechanics(CharacterComplete charComplete, WowSimulatorParameters parameters, SimPayload payload)
		{
			CharacterProfile player = charComplete.Profile.Character;

			PlayerMetadata ret = new PlayerMetadata(player.SubSpec);

			MechanicsCollection mechanics = payload.Mechanics[parameters.Version];
			ret.Rotations.AddRange(payload.Rotations.Values.ToList());
			ret.RotationId = parameters.Rotation;
			if (!payload.Bosses.TryGetValue(parameters.Boss, out ret.Boss))
			{
				throw new ChillFormatException($"The referenced boss '{parameters.Boss}' could not be found.");
			}
			ret.Class = mechanics.Class;
			ret.TalentTree = mechanics.TalentTree;
			ret.Arrays.AddRange(mechanics.Arrays);
			ret.Lookups.AddRange(mechanics.Lookups);
			ret.Functions.AddRange(mechanics.Functions);
			ret.StatCalculations.AddRange(mechanics.Stats);

			// Consumables, pet area spells and enchant spells are excluded here. Consumables are
			// added selectively below, and weapon enchants come from mechanics.Enchants instead.
			ret.Spells.AddRange(mechanics.Spells.Where(x => x.Category != SpellCategories.Consumable && x.Category != SpellCategories.PetArea && x.Category != SpellCategories.Enchant && x.IsValid(charComplete, mechanics.TalentTree)));


			SpecProfileSettings profileOptions = charComplete.Profile.Options;

			SpellJson script = null;
			// These three potions are added whenever the mechanics define them, whatever the
			// Potion option is.
			script = mechanics.Spells.FirstOrDefault(x => x.Name == "PotionHealing");
			if (script != null) { ret.Spells.Add(script); }
			script = mechanics.Spells.FirstOrDefault(x => x.Name == "PotionMana");
			if (script != null) { ret.Spells.Add(script); }
			script = mechanics.Spells.FirstOrDefault(x => x.Name == "PotionRejuvenation");
			if (script != null) { ret.Spells.Add(script); }

			if (profileOptions.Potion == PotionTypes.Best)
			{
				// Best adds every consumable whose name contains "Potion", skipping entries
				// already in the list, so the three above are not added twice.
				ret.Spells.AddRange(mechanics.Spells.Where(x => x.Category == SpellCategories.Consumable && x.Name.Contains("Potion") && !ret.Spells.Contains(x)));
			}
			else if (profileOptions.Potion != PotionTypes.None)
			{
				string name = "";
				switch (profileOptions.Potion)
				{
					case PotionTypes.PrimaryStat:
						// The spec's primary stat picks the battle potion: Agility, Intellect or
						// Strength.
						WowStats stat = StatConstants.PrimaryStatBySpec[player.SubSpec];
						switch (stat)
						{
							case WowStats.Agility:
								name = "BattlePotionOfAgility";
								break;
							case WowStats.Intellect:
								name = "BattlePotionOfIntellect";
								break;
							case WowStats.Strength:
								name = "BattlePotionOfStrength";
								break;
						}
						break;
					case PotionTypes.Stamina:
						name = "BattlePotionOfStamina";
						break;
					case PotionTypes.Replenishment:
						name = "PotionOfReplenishment";
						break;
					case PotionTypes.BurstingBlood:
						name = "PotionOfBurstingBlood";
						break;
					case PotionTypes.RisingDeath:
						name = "PotionOfRisingDeath";
						break;
				}

				script = mechanics.Spells.FirstOrDefault(x => x.Name == name);
				if (script != null)
				{
					ret.Spells.Add(script);
				}
			}

			if (profileOptions.AugmentRune)
			{
				script = mechanics.Spells.FirstOrDefault(x => x.Name == "AugmentRune");
				if (script != null)
				{
					ret.Spells.Add(script);
				}
			}

			if (profileOptions.Flask != FlaskTypes.None)
			{
				if (profileOptions.Flask == FlaskTypes.Stamina)
				{
					script = mechanics.Spells.FirstOrDefault(x => x.Name == "FlaskStamina");
				}
				else if (profileOptions.Flask == FlaskTypes.PrimaryStat)
				{
					// The name comes from the stat's enum name; Intellect gives "FlaskIntellect".
					script = mechanics.Spells.FirstOrDefault(x => x.Name == $"Flask{StatConstants.PrimaryStatBySpec[player.SubSpec]}");
				}

				if (script != null)
				{
					ret.Spells.Add(script);
				}
			}

			if (profileOptions.Food != FoodTypes.None)
			{
				script = null;
				string foodName = "Food";
				switch (profileOptions.Food)
				{
					case FoodTypes.HighestStat:
						// Each of the four secondary stats is scored by its GearStatOverrides
						// value when one exists, and otherwise by its sum over the items in
						// charComplete.Items; the scores go to Best. Critical strike maps to
						// "FoodCrit" and the others to their enum names, such as "FoodHaste".
						WowStats best = new[] { WowStats.CriticalStrike, WowStats.Haste, WowStats.Mastery, WowStats.Versatility }.Best(x => parameters.GearStatOverrides?.ContainsKey(x) ?? false ? parameters.GearStatOverrides[x] : charComplete.Items.Values.SumOrZero(y => y.Stats?.GetOrDefault(x, 0) ?? 0));
						foodName += (best == WowStats.CriticalStrike ? "Crit" : best.ToString());
						break;
					case FoodTypes.CriticalStrike:
						foodName += "Crit";
						break;
					case FoodTypes.PrimaryStat:
						foodName += StatConstants.PrimaryStatBySpec[player.SubSpec].ToString();
						break;
					default:
						foodName += profileOptions.Food.ToString();
						break;
				}
				script = mechanics.Spells.FirstOrDefault(x => x.Name == foodName);
				if (script != null)
				{
					ret.Spells.Add(script);
				}
			}

			// The intellect buff is applied only to healers and the agility/strength buff only to
			// melee dps and tanks. Stamina and the two debuffs apply to any spec, and each is
			// mapped to a spell name through RaidBuffTypeToSpell.
			if (parameters.RaidBuffIntellect != RaidBuffTypes.None && player.SubSpec.IsRole(ClassRoles.Healer))
			{
				script = mechanics.Spells.FirstOrDefault(x => x.Name == SimConstants.RaidBuffTypeToSpell[parameters.RaidBuffIntellect]);
				if (script != null)
				{
					ret.Spells.Add(script);
				}
			}
			if (parameters.RaidBuffAgilityStrength != RaidBuffTypes.None && (player.SubSpec.IsRole(ClassRoles.MeleeDps) || player.SubSpec.IsRole(ClassRoles.Tank)))
			{
				script = mechanics.Spells.FirstOrDefault(x => x.Name == SimConstants.RaidBuffTypeToSpell[parameters.RaidBuffAgilityStrength]);
				if (script != null)
				{
					ret.Spells.Add(script);
				}
			}
			if (parameters.RaidBuffStamina != RaidBuffTypes.None)
			{
				script = mechanics.Spells.FirstOrDefault(x => x.Name == SimConstants.RaidBuffTypeToSpell[parameters.RaidBuffStamina]);
				if (script != null)
				{
					ret.Spells.Add(script);
				}
			}
			if (parameters.RaidBuffPhysicalDebuff)
			{
				script = mechanics.Spells.FirstOrDefault(x => x.Name == SimConstants.RaidBuffTypeToSpell[RaidBuffTypes.PhysicalDebuff]);
				if (script != null)
				{
					ret.Spells.Add(script);
				}
			}
			if (parameters.RaidBuffMagicalDebuff)
			{
				script = mechanics.Spells.FirstOrDefault(x => x.Name == SimConstants.RaidBuffTypeToSpell[RaidBuffTypes.MagicalDebuff]);
				if (script != null)
				{
					ret.Spells.Add(script);
				}
			}

			// Each weapon enchant is cloned with its Slot set. When both hands carry the same
			// enchant id, the second copy gets "2" added to its Name and " 2" to its Title, so "X"
			// and "X2" stay distinct.
			foreach (Slots mainEnchanted in new[] { Slots.MainHand, Slots.OffHand })
			{
				var item = player[mainEnchanted];
				if (item?.EnchantId != null)
				{
					SpellJson tmpScript = mechanics.Enchants.FirstOrDefault(x => x.Id == item.EnchantId.Value);
					if (tmpScript != null)
					{
						SpellJson enchant = tmpScript.Clone();
						enchant.Slot = mainEnchanted;
						if (ret.Enchants.Any(x => x.Id == item.EnchantId))
						{
							enchant.Name += "2";
							enchant.Title += " 2";
						}
						ret.Enchants.Add(enchant);
					}
				}
			}

			// Item scripts are matched by item id. A SameAsItem entry borrows the named item's
			// script but keeps its own id and name, and is dropped when the named item is absent.
			// Slot is set on the clone rather than on the mechanics entry.
			foreach (var entry in player.Items)
			{
				var jsonObj = mechanics.Items.FirstOrDefault(x => x.Id == entry.Value.Id);
				if (jsonObj != null)
				{
					if (jsonObj.SameAsItem != null)
					{
						var item = mechanics.Items.FirstOrDefault(x => x.Name == jsonObj.SameAsItem);
						if (item != null)
						{
							item = item.Clone();
							item.Id = jsonObj.Id;
							item.Name = jsonObj.Name;
							jsonObj = item;
						}
						else
						{
							jsonObj = null;
						}
					}
					else
					{
						jsonObj = jsonObj.Clone();
					}

					if (jsonObj != null)
					{
						jsonObj.Slot = entry.Key;
						ret.Spells.Add(jsonObj);
					}
				}

				foreach (int spellId in entry.Value.Azerite.If())
				{
					// Azerite trait spells are matched by id and added as they are, once for each
					// slot that lists them.
					jsonObj = mechanics.Spells.FirstOrDefault(x => x.Id == spellId);
					if (jsonObj != null)
					{
						ret.Spells.Add(jsonObj);
					}
				}
			}

			return ret;
		}

		/// <summary>
		/// Joins with commas every parameter and character trait that shapes a built wrapper. NPC
		/// damage and the affixes count only when gear survival matters, and ally item level counts
		/// only for healers. Then come per-slot azerite traits, azerite slot item levels, special
		/// item ids and the enchant ids from InterestingEnchantIds. Anything left out, such as
		/// timeouts or overrides, must be applied in Create after the cache lookup.
		/// </summary>
		public static string ToSimulatorKey(CharacterComplete charComplete, WowSimulatorParameters parameters)
		{
			SpecProfileSettings profileSettings = charComplete.Profile.Options;
			CharacterProfile player = charComplete.Profile.Character;
			// Gear matters for the Nps metric, or for Auto when the spec is a tank.
			bool useGear = parameters.ErrorMetric == GearingStrategyMetrics.Nps || (parameters.ErrorMetric == GearingStrategyMetrics.Auto && player.SubSpec.IsTank());
			int allyIlvl = 0;
			if (player.SubSpec.IsHealer())
			{
				allyIlvl = parameters.AllyItemLevel;

				// An ally item level of 0 means the character's own average item level is used.
				if (allyIlvl == 0)
				{
					allyIlvl = charComplete.AverageItemLevel();
				}
			}

			List<string> key = new List<string>()
			{
				parameters.Version,
				parameters.Rotation,
				parameters.RotationLevel.ToString(),
				parameters.Boss,
				parameters.Threads.ToString(),
				parameters.FightLengthSec.ToString(),
				parameters.FightVaryPercent.ToString(),
				parameters.BloodlustMode.ToString(),
				(useGear || player.SubSpec.IsHealer() ? parameters.NpcDamageMultiplier.ToString(System.Globalization.CultureInfo.InvariantCulture) : ""),
				(useGear ? parameters.MythicPlusAffixOne.ToString() : ""),
				(useGear ? parameters.MythicPlusAffixTwo.ToString() : ""),
				(useGear ? parameters.MythicPlusAffixThree.ToString() : ""),
				allyIlvl.ToString(),
				parameters.AnticipateMinMs.ToString(),
				parameters.AnticipateMaxMs.ToString(),
				parameters.HumanDelayMinMs.ToString(),
				parameters.HumanDelayMaxMs.ToString(),
				parameters.KeyPressDelayMinMs.ToString(),
				parameters.KeyPressDelayMaxMs.ToString(),
				parameters.LagMinMs.ToString(),
				parameters.LagMaxMs.ToString(),
				parameters.SpellQueueMs.ToString(),
				parameters.LowVariance.ToString(),
				parameters.HealerPosition.ToString(),
				parameters.ReoriginationArrayLevel.ToString(),
				parameters.GiftOfTheLoa.ToString(),
				profileSettings.Flask.ToString(),
				profileSettings.Food.ToString(),
				profileSettings.Potion.ToString(),
				profileSettings.AugmentRune.ToString(),
				player.SubSpec.ToString(),
				player.Level.ToString(),
				player.Race.ToString(),
				player.Talents.ToString(),
				charComplete.SetCountKey().ToString()
			};

			List<string> tmp = new List<string>();
			foreach (Slots slot in GearConstants.AzeriteSlots)
			{
				// A slot with traits 1, 2 and 3 gives "Slot=1.2.3", and an empty slot gives
				// "Slot=" with nothing after it.
				tmp.Add($"{slot}={string.Join(".", player[slot]?.Azerite.If() ?? Enumerable.Empty<int>())}");
			}
			key.Add(string.Join("_", tmp));

			tmp = new List<string>();
			foreach (Slots slot in GearConstants.AzeriteSlots)
			{
				if (charComplete.Items.TryGetValue(slot, out Item item))
				{
					// Only azerite slots that hold an item add an entry.
					tmp.Add($"{slot}={item.ItemLevel}");
				}
			}
			key.Add(string.Join("_", tmp));

			tmp = new List<string>();
			foreach (KeyValuePair<Slots, Item> kvp in charComplete.Items)
			{
				if (kvp.Value.IsSpecial())
				{
					tmp.Add($"{kvp.Key}={kvp.Value.Id}");
				}
			}
			key.Add(string.Join("_", tmp));

			key.Add(string.Join("_", charComplete.InterestingEnchantIds()));

			return string.Join(",", key);
		}

		/// <summary>
		/// Changes charComplete in place in a fixed order: talents first, then items, set bonuses
		/// and enchants. Set bonuses must follow items so that tier counts see the replacement
		/// pieces, and enchants must follow items so they land on the new CharacterItem objects.
		/// </summary>
		public static void InitializePlayer(CharacterComplete charComplete, WowSimulatorParameters parameters, SimPayload payload)
		{
			CharacterProfile player = charComplete.Profile.Character;

			if (!string.IsNullOrEmpty(parameters.TalentOverrides))
			{
				player.Talents.FromString(parameters.TalentOverrides);
			}

			ChangeItems(charComplete, parameters, payload);
			ChangeSetBonuses(charComplete, parameters, payload);
			ChangeEnchants(charComplete, parameters, payload);
		}

		/// <summary>
		/// A null, empty or "0" value empties the slot. Any other value is parsed as a
		/// CharacterItem and resolved by UniqueId in payload.Items; unknown items throw. The item's
		/// set is registered so that later set lookups by SetId succeed.
		/// </summary>
		public static void ChangeItems(CharacterComplete charComplete, WowSimulatorParameters parameters, SimPayload payload)
		{
			if (parameters.ItemOverrides == null)
			{
				return;
			}

			CharacterProfile player = charComplete.Profile.Character;
			foreach (var kvp in parameters.ItemOverrides)
			{
				if (string.IsNullOrEmpty(kvp.Value) || kvp.Value == "0")
				{
					player[kvp.Key] = null;
					charComplete.Items.Remove(kvp.Key);
				}
				else
				{
					var newItem = new CharacterItem(kvp.Value);
					if (payload.Items.TryGetValue(newItem.UniqueId, out Item tmpItem))
					{
						player[kvp.Key] = newItem;
						charComplete.Items[kvp.Key] = tmpItem;

						if (tmpItem.SetId.HasValue && payload.ItemSets.TryGetValue(tmpItem.SetId.Value, out ItemSet itemSet))
						{
							charComplete.ItemSets[itemSet.Id] = itemSet;
						}
					}
					else
					{
						throw new ChillFormatException("The specified item " + kvp.Value + " could not be found.");
					}
				}
			}
		}

		/// <summary>
		/// Counts the worn pieces per tier and keeps the current gear when the request is already
		/// met. Otherwise it walks the slots, giving each one the lowest-numbered requested tier
		/// that still has pieces left, and strips set membership once every requested count is used
		/// up.
		/// </summary>
		public static void ChangeSetBonuses(CharacterComplete charComplete, WowSimulatorParameters parameters, SimPayload payload)
		{
			if (parameters.SetBonusOverrides == null)
			{
				return;
			}

			Dictionary<int, int> tierCounts = parameters.SetBonusOverrides;
			CharacterProfile player = charComplete.Profile.Character;

			Dictionary<int, int> currentTierCounts = new Dictionary<int, int>();
			foreach (var item in charComplete.Items.Values.Where(x => x.SetId.HasValue))
			{
				// Requires every worn item's SetId to be registered in charComplete.ItemSets,
				// which ChangeItems does for the items it replaces.
				int? tier = charComplete.ItemSets[item.SetId.Value].Tier;
				if (tier.HasValue)
				{
					currentTierCounts.IncrementItem(tier.Value, 1);
				}
			}

			foreach (int tier in tierCounts.Keys)
			{
				// Adding 0 makes every requested tier a key, so equal counts mean no tier is worn
				// that was not requested. With a request of {21:4}, wearing 4 or 5 pieces is
				// accepted and 6 is not.
				currentTierCounts.IncrementItem(tier, 0);
			}

			//If the current item tiers and the target item tiers are only off by one, then that's fine, we can just use the current items
			if (currentTierCounts.Count == tierCounts.Count && currentTierCounts.All(x => x.Value >= tierCounts[x.Key] && x.Value < tierCounts[x.Key] + 2))
			{
				return;
			}

			Dictionary<int, int> allocatedTierCounts = new Dictionary<int, int>(tierCounts);

			foreach (Slots slot in player.Items.Keys.ToList())
			{
				charComplete.Items.TryGetValue(slot, out Item item);

				// 0 stands for no pieces left to allocate. The lowest-numbered tier with remaining
				// count is served first: a request of {20:2, 21:2} gives the first two slots tier
				// 20, the next two tier 21, and clears the rest.
				int nextTier = allocatedTierCounts.SumOrZero(x => x.Value) != 0 ?
					allocatedTierCounts.OrderBy(x => x.Key).First(x => x.Value > 0).Key :
					0;

				if (nextTier == 0)
				{
					if (item != null && item.SetId.HasValue)
					{
						item = item.Clone();
						item.SetId = null;
						charComplete.Items[slot] = item;
					}
					continue;
				}

				ItemSet itemSet = payload.ItemSetByTier(player.SubSpec, nextTier);
				if (itemSet == null)
				{
					throw new ChillFormatException($"The specified item set {nextTier} could not be found for spec {player.SubSpec}");
				}

				if (item.SetId != itemSet.Id)
				{
					// The clone carrying the new set replaces the dictionary entry, so this method
					// never modifies the previous Item object.
					item = item.Clone();
					item.SetId = itemSet.Id;
					item.Tier = itemSet.Tier;
					charComplete.Items[slot] = item;

					charComplete.ItemSets[itemSet.Id] = itemSet;
				}

				// Decremented even when the slot already had the set, so pieces already worn count
				// toward the target.
				allocatedTierCounts[nextTier]--;
			}
		}

		/// <summary>
		/// For each slot that holds an item with a different enchant, 0 removes the enchant and any
		/// other id sets it. An id unknown to the character is fetched from payload.Enchants or
		/// makes the call throw. Empty slots are ignored.
		/// </summary>
		public static void ChangeEnchants(CharacterComplete charComplete, WowSimulatorParameters parameters, SimPayload payload)
		{
			if (parameters.EnchantOverrides == null)
			{
				return;
			}

			CharacterProfile player = charComplete.Profile.Character;
			foreach (var kvp in parameters.EnchantOverrides)
			{
				if (player[kvp.Key] != null && player[kvp.Key].EnchantId != kvp.Value)
				{
					if (kvp.Value == 0)
					{
						player[kvp.Key].EnchantId = null;
					}
					else
					{
						player[kvp.Key].EnchantId = kvp.Value;
						if (!charComplete.Enchants.ContainsKey(kvp.Value))
						{
							if (!payload.Enchants.TryGetValue(kvp.Value, out Enchant enchant))
							{
								throw new ChillFormatException($"Could not find enchant {kvp.Value}");
							}
							charComplete.Enchants[kvp.Value] = enchant;
						}
					}
				}
			}
		}
	}
}
