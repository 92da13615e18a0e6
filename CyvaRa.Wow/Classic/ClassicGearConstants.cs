/*
 * Decides which equipment slots, enchantable slots and stats matter for a given class or spec in
 * the Classic ruleset. GetStatRelevantSpecs maps each stat to the specs that value it, and
 * GetSpecToRelevantStats inverts that over every ClassicWowStats value into a spec-to-stats
 * dictionary. Callers build that dictionary first and pass it into GetItemRelevantSlots.
 * GetItemRelevantSlots combines it with the weapon, armour-type and generic-stat tables to yield
 * the slots an item can fill for a spec. CanUseInSlot wraps that enumeration to answer a single
 * slot question, and the remaining tables and set identifiers are static lookup data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa;

namespace CyvaRa.Wow.Classic
{
	public static class ClassicGearConstants
	{
		public const int ENCHANT_BOOT_SPEED = 91108;
		public const int ENCHANT_HAND_MOUNT = 93010;
		public const int ENCHANT_HAND_THREAT = 261310;

		/// <summary>
		/// Builds a fresh set on every call, so the caller may add or remove slots without
		/// affecting later calls. Every class gets the nine listed slots. A Hunter also gets
		/// Ranged, making ten. Paladin, Rogue, Shaman and Warrior also get OffHand. Any other
		/// class, including Classes.None, keeps only the nine, because the switch has no default.
		/// </summary>
		public static HashSet<ClassicSlots> EnchantSlots(Classes cls)
		{
			var slots = new HashSet<ClassicSlots>()
			{
				ClassicSlots.Back,
				ClassicSlots.Chest,
				ClassicSlots.Feet,
				ClassicSlots.Hands,
				ClassicSlots.Head,
				ClassicSlots.Legs,
				ClassicSlots.MainHand,
				ClassicSlots.Shoulder,
				ClassicSlots.Wrist
			};
			switch (cls)
			{
				case Classes.Hunter:
					slots.Add(ClassicSlots.Ranged);
					break;
				case Classes.Paladin:
				case Classes.Rogue:
				case Classes.Shaman:
				case Classes.Warrior:
					slots.Add(ClassicSlots.OffHand);
					break;
			}
			return slots;
		}

		/// <summary>
		/// Lazy iterator: nothing is computed until enumerated, and a stat missing from every case
		/// yields no specs at all. When a case concatenates two spec lists that share a spec, that
		/// spec is yielded twice. GetSpecToRelevantStats absorbs such repeats because it adds into
		/// a HashSet.
		/// </summary>
		public static IEnumerable<SubSpecs> GetStatRelevantSpecs(ClassicWowStats stat)
		{
			switch (stat)
			{
				case ClassicWowStats.Strength:
				case ClassicWowStats.Agility:
				case ClassicWowStats.CriticalStrike:
				case ClassicWowStats.AttackPower:
				case ClassicWowStats.AttackPowerBeast:
				case ClassicWowStats.AttackSpeed:
				case ClassicWowStats.MainHandDamage:
				case ClassicWowStats.MainHandSpeed:
				case ClassicWowStats.Hit:
					// Melee stats count for tank specs as well as physical DPS specs, so a tank is
					// never filtered away from strength or hit gear.
					foreach (SubSpecs spec in ClassicWowConstants.PhysicalDpsSpecs)
					{
						yield return spec;
					}
					foreach (SubSpecs spec in ClassicWowConstants.TankSpecs)
					{
						yield return spec;
					}
					break;
				case ClassicWowStats.Intellect:
				case ClassicWowStats.CriticalStrikeSpell:
				case ClassicWowStats.HitSpell:
				case ClassicWowStats.SpellPower:
				case ClassicWowStats.SpellPowerArcane:
				case ClassicWowStats.SpellPowerFire:
				case ClassicWowStats.SpellPowerFrost:
				case ClassicWowStats.SpellPowerHoly:
				case ClassicWowStats.SpellPowerNature:
				case ClassicWowStats.SpellPowerShadow:
				case ClassicWowStats.SpellPenetration:
				case ClassicWowStats.ManaRegen:
				case ClassicWowStats.CriticalStrikeArcane:
				case ClassicWowStats.CriticalStrikeFire:
				case ClassicWowStats.CriticalStrikeFrost:
				case ClassicWowStats.CriticalStrikeHoly:
				case ClassicWowStats.CriticalStrikeNature:
				case ClassicWowStats.CriticalStrikeShadow:
					// Spell stats serve both caster DPS and healers. Spirit and healing power
					// further down go to healers alone.
					foreach (SubSpecs spec in ClassicWowConstants.SpellDpsSpecs)
					{
						yield return spec;
					}
					foreach (SubSpecs spec in ClassicWowConstants.HealerSpecs)
					{
						yield return spec;
					}
					break;
				// Pure mitigation stats go to tank specs only.
				case ClassicWowStats.Armor:
				case ClassicWowStats.BonusArmor:
				case ClassicWowStats.Defense:
				case ClassicWowStats.Dodge:
					foreach (SubSpecs spec in ClassicWowConstants.TankSpecs)
					{
						yield return spec;
					}
					break;
				// Off-hand weapon damage and speed matter only to specs in DualWieldSpecs.
				case ClassicWowStats.OffHandDamage:
				case ClassicWowStats.OffHandSpeed:
					foreach (SubSpecs spec in ClassicWowConstants.DualWieldSpecs)
					{
						yield return spec;
					}
					break;
				// Ranged combat stats are tied to every Hunter subspec via ToSubSpecs, regardless
				// of which other classes may carry a ranged weapon.
				case ClassicWowStats.CriticalStrikeRanged:
				case ClassicWowStats.AttackPowerRanged:
				case ClassicWowStats.AttackSpeedRanged:
				case ClassicWowStats.RangedDamage:
				case ClassicWowStats.RangedSpeed:
					foreach (SubSpecs spec in Classes.Hunter.ToSubSpecs())
					{
						yield return spec;
					}
					break;
				// Parry and block stats name exactly two specs here, rather than drawing on the
				// TankSpecs list.
				case ClassicWowStats.Parry:
				case ClassicWowStats.Block:
				case ClassicWowStats.BlockAmount:
					yield return SubSpecs.PaladinProtection;
					yield return SubSpecs.WarriorProtection;
					break;
				case ClassicWowStats.Spirit:
				case ClassicWowStats.SpellPowerHeal:
					foreach (SubSpecs spec in ClassicWowConstants.HealerSpecs)
					{
						yield return spec;
					}
					break;
				// Survival, resistance and weapon-skill stats count for every spec. As a result,
				// any item carrying, say, Stamina passes the relevance test in
				// GetItemRelevantSlots for every spec in AllSpecs.
				case ClassicWowStats.Stamina:
				case ClassicWowStats.HealthRegen:
				case ClassicWowStats.ArcaneResistance:
				case ClassicWowStats.FireResistance:
				case ClassicWowStats.FrostResistance:
				case ClassicWowStats.HolyResistance:
				case ClassicWowStats.NatureResistance:
				case ClassicWowStats.ShadowResistance:
				case ClassicWowStats.Axe:
				case ClassicWowStats.Axe2h:
				case ClassicWowStats.Bow:
				case ClassicWowStats.Crossbow:
				case ClassicWowStats.Dagger:
				case ClassicWowStats.Gun:
				case ClassicWowStats.Mace:
				case ClassicWowStats.Mace2h:
				case ClassicWowStats.Sword:
				case ClassicWowStats.Sword2h:
				case ClassicWowStats.Staff:
				case ClassicWowStats.Fist:
				case ClassicWowStats.Polearm:
				case ClassicWowStats.Health:
					foreach (SubSpecs spec in ClassicWowConstants.AllSpecs)
					{
						yield return spec;
					}
					break;
				// Filters AllSpecs by class: a Hunter spec is yielded, while any Rogue or Warrior
				// spec is skipped.
				case ClassicWowStats.Mana:
					foreach (SubSpecs spec in ClassicWowConstants.AllSpecs)
					{
						Classes cls = spec.ToClass();
						if (cls != Classes.Rogue && cls != Classes.Warrior)
						{
							yield return spec;
						}
					}
					break;
			}
		}

		/// <summary>
		/// Walks every enum value and files each stat under every spec it is relevant to, producing
		/// a new dictionary per call. For example, Mana lands in the set of every spec except Rogue
		/// and Warrior ones. A spec that no stat ever yields gets no key at all, and
		/// GetItemRelevantSlots indexes this dictionary directly by spec.
		/// </summary>
		public static Dictionary<SubSpecs, HashSet<ClassicWowStats>> GetSpecToRelevantStats()
		{
			var dictionary = new Dictionary<SubSpecs, HashSet<ClassicWowStats>>();
			foreach (ClassicWowStats stat in TrEnum.GetValues<ClassicWowStats>())
			{
				foreach (SubSpecs spec in GetStatRelevantSpecs(stat))
				{
					// GetOrAdd returns the spec's stat set, which Add then extends; a stat reached
					// twice for one spec is stored once.
					dictionary.GetOrAdd(spec).Add(stat);
				}
			}
			return dictionary;
		}

		/// <summary>Get the slots that this item could potentially ever be worn or equipped in.</summary>
		public static IEnumerable<ClassicSlots> GetItemRelevantSlots(ClassicItem item, SubSpecs subspec, Dictionary<SubSpecs, HashSet<ClassicWowStats>> specToRelevantStats)
		{
			// A null or empty class list means no class restriction. Otherwise the spec's class
			// must appear in the list, or no slot is yielded.
			if (item.Classes != null && item.Classes.Count > 0 && !item.Classes.Contains(subspec.ToClass()))
			{
				yield break;
			}
			Classes cls = subspec.ToClass();
			// Weapons are judged by subclass and weapon type alone; the armour and stat checks
			// below apply only to non-weapon items.
			if (item.IsWeapon)
			{
				switch (item.Subclass)
				{
					// A one-hander yields MainHand for any class allowed that weapon type. It also
					// yields OffHand when the spec dual-wields, so it can produce two slots.
					case ItemSubclasses.OneHand:
						if (WeaponTypeToClass1h[item.WeaponType].Contains(cls))
						{
							yield return ClassicSlots.MainHand;
						}
						else
						{
							yield break;
						}
						if (subspec.IsClassicDualWielder())
						{
							yield return ClassicSlots.OffHand;
						}
						break;

					// Two-handers use their own table, which has different keys, and only ever
					// occupy MainHand.
					case ItemSubclasses.TwoHand:
						if (WeaponTypeToClass2h[item.WeaponType].Contains(cls))
						{
							yield return ClassicSlots.MainHand;
						}
						else
						{
							yield break;
						}
						break;

					// Main-hand-only weapons share the one-hand table but never yield OffHand.
					case ItemSubclasses.MainHand:
						if (WeaponTypeToClass1h[item.WeaponType].Contains(cls))
						{
							yield return ClassicSlots.MainHand;
						}
						else
						{
							yield break;
						}
						break;
					// An off-hand-only weapon yields OffHand only for a dual-wielding spec. An
					// allowed class that does not dual-wield gets nothing, and so does a
					// disallowed class.
					case ItemSubclasses.OffHand:
						if (WeaponTypeToClass1h[item.WeaponType].Contains(cls))
						{
							if (subspec.IsClassicDualWielder())
							{
								yield return ClassicSlots.OffHand;
							}
						}
						else
						{
							yield break;
						}
						break;
					// Ranged weapons and wands share one table; wands are keyed by
					// WeaponTypes.Wand there.
					case ItemSubclasses.Ranged:
					case ItemSubclasses.Wand:
						if (WeaponTypeToClassRange[item.WeaponType].Contains(cls))
						{
							yield return ClassicSlots.Ranged;
						}
						else
						{
							yield break;
						}
						break;

					// Any other weapon subclass cannot be placed in a slot.
					default:
						yield break;
				}
			}
			else if (item.WeaponType == WeaponTypes.OffHand)
			{
				// Held-in-off-hand items that are not weapons are looked up under the OffHand key
				// of the one-hand table.
				if (WeaponTypeToClass1h[WeaponTypes.OffHand].Contains(cls))
				{
					yield return ClassicSlots.OffHand;
				}
				else
				{
					yield break;
				}
			}
			else if (item.WeaponType == WeaponTypes.Shield)
			{
				// Shields go through the one-hand table too, under the Shield key, and only fill
				// OffHand.
				if (WeaponTypeToClass1h[WeaponTypes.Shield].Contains(cls))
				{
					yield return ClassicSlots.OffHand;
				}
				else
				{
					yield break;
				}
			}
			else
			{
				/// Generic item
				/// Check armor type
				if (ArmorSlots.Contains(item.Slot) && item.ArmorType != ArmorTypes.None)
				{
					// Relies on ArmorTypes being ordered from heaviest to lightest: a class may
					// wear its own type and anything lighter. For example a Hunter (Mail) rejects
					// Plate but accepts Leather and Cloth. Classes.None maps to ArmorTypes.None,
					// below every type, so it passes all armour.
					if (ClassToArmorType[cls] > item.ArmorType)
					{
						// The armour-type test is reached only for the eight ArmorSlots. Neck,
						// back, ring and trinket items, and items with ArmorTypes.None, skip it
						// whatever the class.
						yield break;
					}
				}
				/// Check special effects
				if (item.SpecialEffectDescriptions?.Length > 0)
				{
					//  ignore stat check for items with effect descriptions
				}
				else
				{
					/// Check relevant stats
					if (item.Stats.Keys.Any(x => !_genericStats.Contains(x)) && !specToRelevantStats[subspec].Any(x => item.Stats.ContainsKey(x)))
					{
						// An item is dropped only when it has at least one stat outside
						// _genericStats and none of its stats is relevant to the spec. An item
						// with only Stamina and Armor always passes, as does an item with no
						// stats, because Any over empty keys is false. An Intellect-and-Spirit
						// item is dropped for a spec whose set holds neither.
						yield break;
					}
				}
				// Generic items report only their own Slot. For that reason CanUseInSlot folds the
				// second ring and trinket slot before comparing.
				yield return item.Slot;
			}
		}

		/// <summary>
		/// Finger2 and Trinket2 are passed through OtherSlot before the comparison. This lets an
		/// item whose own Slot names the first of a pair also match the second.
		/// </summary>
		public static bool CanUseInSlot(ClassicItem item, ClassicSlots slot, SubSpecs subspec, Dictionary<SubSpecs, HashSet<ClassicWowStats>> specToRelevantStats)
		{
			if (slot == ClassicSlots.Finger2 || slot == ClassicSlots.Trinket2)
			{
				slot = slot.OtherSlot();
			}
			// Returns on the first match. Because the source is a lazy iterator, the remaining
			// slot checks are never run.
			foreach (ClassicSlots relevant in GetItemRelevantSlots(item, subspec, specToRelevantStats))
			{
				if (relevant == slot)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Fixed display and iteration order of the seventeen slots: weapons first, then body slots
		/// from head to feet, then the paired ring and trinket slots.
		/// </summary>
		public static readonly List<ClassicSlots> SlotsOrdered = new List<ClassicSlots>()
		{
			ClassicSlots.MainHand,
			ClassicSlots.OffHand,
			ClassicSlots.Ranged,
			ClassicSlots.Head,
			ClassicSlots.Neck,
			ClassicSlots.Shoulder,
			ClassicSlots.Back,
			ClassicSlots.Chest,
			ClassicSlots.Wrist,
			ClassicSlots.Hands,
			ClassicSlots.Waist,
			ClassicSlots.Legs,
			ClassicSlots.Feet,
			ClassicSlots.Finger1,
			ClassicSlots.Finger2,
			ClassicSlots.Trinket1,
			ClassicSlots.Trinket2
		};

		/// <summary>
		/// Lookups in GetItemRelevantSlots index this table directly, so every weapon type they
		/// pass must be a key. Besides true one-hand weapons, it also holds the OffHand and Shield
		/// entries used for non-weapon off-hand items.
		/// </summary>
		public static readonly Dictionary<WeaponTypes, HashSet<Classes>> WeaponTypeToClass1h = new Dictionary<WeaponTypes, HashSet<Classes>>()
		{
			[WeaponTypes.Axe] = new HashSet<Classes>()
			{
				Classes.Hunter,
				Classes.Paladin,
				Classes.Shaman,
				Classes.Warrior
			},
			[WeaponTypes.Dagger] = new HashSet<Classes>()
			{
				Classes.Druid,
				Classes.Hunter,
				Classes.Mage,
				Classes.Priest,
				Classes.Rogue,
				Classes.Warlock,
				Classes.Warrior,
			},
			[WeaponTypes.Fist] = new HashSet<Classes>()
			{
				Classes.Druid,
				Classes.Hunter,
				Classes.Rogue,
				Classes.Warrior
			},
			[WeaponTypes.Mace] = new HashSet<Classes>()
			{
				Classes.Druid,
				Classes.Paladin,
				Classes.Priest,
				Classes.Rogue,
				Classes.Shaman,
				Classes.Warrior
			},
			[WeaponTypes.Sword] = new HashSet<Classes>()
			{
				Classes.Hunter,
				Classes.Mage,
				Classes.Paladin,
				Classes.Rogue,
				Classes.Warlock,
				Classes.Warrior
			},
			[WeaponTypes.OffHand] = new HashSet<Classes>()
			{
				Classes.Druid,
				Classes.Mage,
				Classes.Paladin,
				Classes.Priest,
				Classes.Shaman,
				Classes.Warlock
			},
			[WeaponTypes.Shield] = new HashSet<Classes>()
			{
				Classes.Paladin,
				Classes.Shaman,
				Classes.Warrior
			}
		};

		/// <summary>
		/// Holds only the weapon types that come in two-handed form; Dagger and Fist have no entry
		/// here.
		/// </summary>
		public static readonly Dictionary<WeaponTypes, HashSet<Classes>> WeaponTypeToClass2h = new Dictionary<WeaponTypes, HashSet<Classes>>()
		{
			[WeaponTypes.Axe] = new HashSet<Classes>()
			{
				Classes.Hunter,
				Classes.Paladin,
				Classes.Shaman,
				Classes.Warrior
			},
			[WeaponTypes.Mace] = new HashSet<Classes>()
			{
				Classes.Druid,
				Classes.Paladin,
				Classes.Shaman,
				Classes.Warrior
			},
			[WeaponTypes.Polearm] = new HashSet<Classes>()
			{
				Classes.Hunter,
				Classes.Warrior
			},
			[WeaponTypes.Staff] = new HashSet<Classes>()
			{
				Classes.Druid,
				Classes.Hunter,
				Classes.Mage,
				Classes.Priest,
				Classes.Shaman,
				Classes.Warlock,
				Classes.Warrior
			},
			[WeaponTypes.Sword] = new HashSet<Classes>()
			{
				Classes.Hunter,
				Classes.Paladin,
				Classes.Warrior
			}
		};

		/// <summary>
		/// Bows, crossbows and guns share one class list; wands have a separate caster list.
		/// </summary>
		public static readonly Dictionary<WeaponTypes, HashSet<Classes>> WeaponTypeToClassRange = new Dictionary<WeaponTypes, HashSet<Classes>>()
		{
			[WeaponTypes.Bow] = new HashSet<Classes>()
			{
				Classes.Hunter,
				Classes.Rogue,
				Classes.Warrior
			},
			[WeaponTypes.Crossbow] = new HashSet<Classes>()
			{
				Classes.Hunter,
				Classes.Rogue,
				Classes.Warrior
			},
			[WeaponTypes.Gun] = new HashSet<Classes>()
			{
				Classes.Hunter,
				Classes.Rogue,
				Classes.Warrior
			},
			[WeaponTypes.Wand] = new HashSet<Classes>()
			{
				Classes.Mage,
				Classes.Priest,
				Classes.Warlock
			}
		};

		/// <summary>
		/// Gives each class the heaviest armour type it may wear. GetItemRelevantSlots compares
		/// with greater-than, so this depends on the ArmorTypes ordering described there.
		/// </summary>
		public static readonly Dictionary<Classes, ArmorTypes> ClassToArmorType = new Dictionary<Classes, ArmorTypes>()
		{
			{ Classes.None, ArmorTypes.None },
			{ Classes.Druid, ArmorTypes.Leather },
			{ Classes.Hunter, ArmorTypes.Mail },
			{ Classes.Mage, ArmorTypes.Cloth },
			{ Classes.Paladin, ArmorTypes.Plate },
			{ Classes.Priest, ArmorTypes.Cloth },
			{ Classes.Rogue, ArmorTypes.Leather },
			{ Classes.Shaman, ArmorTypes.Mail },
			{ Classes.Warlock, ArmorTypes.Cloth },
			{ Classes.Warrior, ArmorTypes.Plate }
		};

		/// <summary>
		/// Only these slots get the armour-type check. Back is absent, so cloaks pass for every
		/// class.
		/// </summary>
		public static readonly HashSet<ClassicSlots> ArmorSlots = new HashSet<ClassicSlots>()
		{
			ClassicSlots.Head,
			ClassicSlots.Shoulder,
			ClassicSlots.Chest,
			ClassicSlots.Wrist,
			ClassicSlots.Hands,
			ClassicSlots.Waist,
			ClassicSlots.Legs,
			ClassicSlots.Feet
		};

		/// <summary>
		/// Together with ArmorSlots and WeaponSlots, these sets split the seventeen entries of
		/// SlotsOrdered into eight, six and three with no overlap.
		/// </summary>
		public static readonly HashSet<ClassicSlots> AccessorySlots = new HashSet<ClassicSlots>()
		{
			ClassicSlots.Neck,
			ClassicSlots.Back,
			ClassicSlots.Finger1,
			ClassicSlots.Finger2,
			ClassicSlots.Trinket1,
			ClassicSlots.Trinket2
		};

		public static readonly HashSet<ClassicSlots> WeaponSlots = new HashSet<ClassicSlots>()
		{
			ClassicSlots.MainHand,
			ClassicSlots.OffHand,
			ClassicSlots.Ranged
		};

		/// <summary>
		/// Stats every spec can use. An item carrying only these skips the relevance test in
		/// GetItemRelevantSlots.
		/// </summary>
		private static readonly HashSet<ClassicWowStats> _genericStats = new HashSet<ClassicWowStats>()
		{
			ClassicWowStats.Stamina,
			ClassicWowStats.HealthRegen,
			ClassicWowStats.Health,
			ClassicWowStats.Armor
		};

		/// <summary>
		/// Named item-set identifiers; the numbering has gaps, so the constants cannot be treated
		/// as a contiguous range.
		/// </summary>
		public static class Sets
		{
			public const int TheGladiator = 1;
			public const int DalRendsArms = 41;
			public const int SpidersKiss = 65;
			public const int ThePostmaster = 81;
			public const int CadaverousGarb = 121;
			public const int NecropileRaiment = 122;
			public const int BloodmailRegalia = 123;
			public const int DeathboneGuardian = 124;
			public const int VolcanicArmor = 141;
			public const int StormshroudArmor = 142;
			public const int DevilsaurArmor = 143;
			public const int IronfeatherArmor = 144;
			public const int DefiasLeather = 161;
			public const int EmbraceOfTheViper = 162;
			public const int ChainOfTheScarletCrusade = 163;
			public const int MagistersRegalia = 181;
			public const int VestmentsOfTheDevout = 182;
			public const int DreadmistRaiment = 183;
			public const int ShadowcraftArmor = 184;
			public const int WildheartRaiment = 185;
			public const int BeaststalkerArmor = 186;
			public const int TheElements = 187;
			public const int LightforgeArmor = 188;
			public const int BattlegearOfValor = 189;
			public const int ArcanistRegalia = 201;
			public const int VestmentsOfProphecy = 202;
			public const int FelheartRaiment = 203;
			public const int NightslayerArmor = 204;
			public const int CenarionRaiment = 205;
			public const int GiantstalkerArmor = 206;
			public const int TheEarthfury = 207;
			public const int LawbringerArmor = 208;
			public const int BattlegearOfMight = 209;
			public const int NetherwindRegalia = 210;
			public const int VestmentsOfTranscendence = 211;
			public const int NemesisRaiment = 212;
			public const int BloodfangArmor = 213;
			public const int StormrageRaiment = 214;
			public const int DragonstalkerArmor = 215;
			public const int TheTenStorms = 216;
			public const int JudgementArmor = 217;
			public const int BattlegearOfWrath = 218;
			public const int ShardOfTheGods = 241;
			public const int SpiritOfEskhandar = 261;
			public const int ChampionsBattlegear = 281;
			public const int LieutenantCommandersBattlegear = 282;
			public const int ChampionsEarthshaker = 301;
			public const int ImperialPlate = 321;
			public const int ChampionsRegalia = 341;
			public const int ChampionsRaiment = 342;
			public const int LieutenantCommandersRegalia = 343;
			public const int LieutenantCommandersRaiment = 344;
			public const int ChampionsThreads = 345;
			public const int LieutenantCommandersThreads = 346;
			public const int ChampionsVestments = 347;
			public const int LieutenantCommandersVestments = 348;
			public const int ChampionsPursuit = 361;
			public const int LieutenantCommandersPursuit = 362;
			public const int LieutenantCommandersSanctuary = 381;
			public const int ChampionsSanctuary = 382;
			public const int WarlordsBattlegear = 383;
			public const int FieldMarshalsBattlegear = 384;
			public const int WarlordsEarthshaker = 386;
			public const int WarlordsRegalia = 387;
			public const int FieldMarshalsRegalia = 388;
			public const int FieldMarshalsRaiment = 389;
			public const int WarlordsRaiment = 390;
			public const int WarlordsThreads = 391;
			public const int FieldMarshalsThreads = 392;
			public const int WarlordsVestments = 393;
			public const int FieldMarshalsVestments = 394;
			public const int FieldMarshalsPursuit = 395;
			public const int WarlordsPursuit = 396;
			public const int FieldMarshalsSanctuary = 397;
			public const int WarlordsSanctuary = 398;
			public const int LieutenantCommandersAegis = 401;
			public const int FieldMarshalsAegis = 402;
			public const int BloodvineGarb = 421;
			public const int PrimalBatskin = 441;
			public const int BloodTigerHarness = 442;
			public const int BloodsoulEmbrace = 443;
			public const int TheDarksoul = 444;
			public const int TheTwinBladesOfHakkari = 461;
			public const int ZanzilsConcentration = 462;
			public const int PrimalBlessing = 463;
			public const int OverlordsResolution = 464;
			public const int PrayerOfThePrimal = 465;
			public const int MajorMojoInfusion = 466;
			public const int TheHighlandersResolution = 467;
			public const int TheHighlandersResolve = 468;
			public const int TheHighlandersDetermination = 469;
			public const int TheHighlandersFortitude = 470;
			public const int TheHighlandersPurpose = 471;
			public const int TheHighlandersWill = 472;
			public const int TheHighlandersIntent = 473;
			public const int VindicatorsBattlegear = 474;
			public const int FreethinkersArmor = 475;
			public const int AugursRegalia = 476;
			public const int PredatorsArmor = 477;
			public const int MadcapsOutfit = 478;
			public const int HaruspexsGarb = 479;
			public const int ConfessorsRaiment = 480;
			public const int DemoniacsThreads = 481;
			public const int IllusionistsAttire = 482;
			public const int TheDefilersDetermination = 483;
			public const int TheDefilersFortitude = 484;
			public const int TheDefilersIntent = 485;
			public const int TheDefilersPurpose = 486;
			public const int TheDefilersResolution = 487;
			public const int TheDefilersWill = 488;
			public const int BlackDragonMail = 489;
			public const int GreenDragonMail = 490;
			public const int BlueDragonMail = 491;
			public const int TwilightTrappings = 492;
			public const int GenesisRaiment = 493;
			public const int SymbolsOfUnendingLife = 494;
			public const int BattlegearOfUnyieldingStrength = 495;
			public const int ConquerorsBattlegear = 496;
			public const int DeathdealersEmbrace = 497;
			public const int EmblemsOfVeiledShadows = 498;
			public const int DoomcallersAttire = 499;
			public const int ImplementsOfUnspokenNames = 500;
			public const int StormcallersGarb = 501;
			public const int GiftOfTheGatheringStorm = 502;
			public const int EnigmaVestments = 503;
			public const int TrappingsOfVaultedSecrets = 504;
			public const int AvengersBattlegear = 505;
			public const int BattlegearOfEternalJustice = 506;
			public const int GarmentsOfTheOracle = 507;
			public const int FineryOfInfiniteWisdom = 508;
			public const int StrikersGarb = 509;
			public const int TrappingsOfTheUnseenPath = 510;
			public const int BattlegearOfHeroism = 511;
			public const int DarkmantleArmor = 512;
			public const int FeralheartRaiment = 513;
			public const int VestmentsOfTheVirtuous = 514;
			public const int BeastmasterArmor = 515;
			public const int SoulforgeArmor = 516;
			public const int SorcerersRegalia = 517;
			public const int DeathmistRaiment = 518;
			public const int TheFiveThunders = 519;
			public const int IronweaveBattlesuit = 520;
			public const int DreamwalkerRaiment = 521;
			public const int ChampionsGuard = 522;
			public const int DreadnaughtsBattlegear = 523;
			public const int BonescytheArmor = 524;
			public const int VestmentsOfFaith = 525;
			public const int FrostfireRegalia = 526;
			public const int TheEarthshatterer = 527;
			public const int RedemptionArmor = 528;
			public const int PlagueheartRaiment = 529;
			public const int CryptstalkerArmor = 530;
			public const int BattlegearOfUndeadSlaying = 533;
			public const int UndeadSlayersArmor = 534;
			public const int GarbOfTheUndeadSlayer = 535;
			public const int RegaliaOfUndeadCleansing = 536;
			public const int ChampionsBattlearmor = 537;
			public const int ChampionsStormcaller = 538;
			public const int ChampionsRefuge = 539;
			public const int ChampionsInvestiture = 540;
			public const int ChampionsDreadgear = 541;
			public const int ChampionsArcanum = 542;
			public const int ChampionsPursuance = 543;
			public const int LieutenantCommandersRedoubt = 544;
			public const int LieutenantCommandersBattlearmor = 545;
			public const int LieutenantCommandersArcanum = 546;
			public const int LieutenantCommandersDreadgear = 547;
			public const int LieutenantCommandersGuard = 548;
			public const int LieutenantCommandersInvestiture = 549;
			public const int LieutenantCommandersPursuance = 550;
			public const int LieutenantCommandersRefuge = 551;
		}
	}
}
