/*
 * Static stat tables and helpers for a per-spec stat model. They cover each spec's primary stat
 * and stat groupings, turning raw item stat types into real stats added into dictionaries, weapon
 * damage bounds, a cached list of stats to weight per spec, racial and tank stamina buff tables,
 * an estimated stat allocation across all gear slots at one item level, and a budget-weighted
 * average item level. Methods taking an IRawDataRepository get per-level budgets, armor and weapon
 * dps from it. The weight-list cache is a ConcurrentDictionary shared by all callers, and the
 * first list stored for a spec is the one every later call returns.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace CyvaRa.Wow
{
    public static class StatConstants
    {
        /// <summary>
        /// WeightStatsBySpec and GetStandardAlloc index this map directly, so a spec without an
        /// entry makes them throw KeyNotFoundException; SubSpecs.None maps to WowStats.None.
        /// </summary>
        public static readonly Dictionary<SubSpecs, WowStats> PrimaryStatBySpec =
            new Dictionary<SubSpecs, WowStats>()
            {
                { SubSpecs.None, WowStats.None },
                { SubSpecs.DeathKnightBlood, WowStats.Strength },
                { SubSpecs.DeathKnightFrost, WowStats.Strength },
                { SubSpecs.DeathKnightUnholy, WowStats.Strength },
                { SubSpecs.DemonHunterHavoc, WowStats.Agility },
                { SubSpecs.DemonHunterVengeance, WowStats.Agility },
                { SubSpecs.DruidBalance, WowStats.Intellect },
                { SubSpecs.DruidFeral, WowStats.Agility},
                { SubSpecs.DruidGuardian, WowStats.Agility },
                { SubSpecs.DruidRestoration, WowStats.Intellect },
                { SubSpecs.HunterBeastMastery, WowStats.Agility },
                { SubSpecs.HunterMarksmanship, WowStats.Agility },
                { SubSpecs.HunterSurvival, WowStats.Agility },
                { SubSpecs.MageArcane, WowStats.Intellect },
                { SubSpecs.MageFire, WowStats.Intellect },
                { SubSpecs.MageFrost, WowStats.Intellect },
                { SubSpecs.MonkBrewmaster, WowStats.Agility },
                { SubSpecs.MonkMistweaver, WowStats.Intellect },
                { SubSpecs.MonkWindwalker, WowStats.Agility },
                { SubSpecs.PaladinHoly, WowStats.Intellect },
                { SubSpecs.PaladinProtection, WowStats.Strength },
                { SubSpecs.PaladinRetribution, WowStats.Strength },
                { SubSpecs.PriestDiscipline, WowStats.Intellect },
                { SubSpecs.PriestHoly, WowStats.Intellect },
                { SubSpecs.PriestShadow, WowStats.Intellect },
                { SubSpecs.RogueAssassination, WowStats.Agility },
                { SubSpecs.RogueOutlaw, WowStats.Agility },
                { SubSpecs.RogueSubtlety, WowStats.Agility },
                { SubSpecs.ShamanElemental, WowStats.Intellect },
                { SubSpecs.ShamanEnhancement, WowStats.Agility },
                { SubSpecs.ShamanRestoration, WowStats.Intellect },
                { SubSpecs.WarlockAffliction, WowStats.Intellect },
                { SubSpecs.WarlockDemonology, WowStats.Intellect },
                { SubSpecs.WarlockDestruction, WowStats.Intellect },
                { SubSpecs.WarriorArms, WowStats.Strength },
                { SubSpecs.WarriorFury, WowStats.Strength },
                { SubSpecs.WarriorProtection, WowStats.Strength }
            };

        /// <summary>
        /// Stamina counts as primary here even though no spec maps to it in PrimaryStatBySpec.
        /// </summary>
        public static readonly HashSet<WowStats> PrimaryStats =
            new HashSet<WowStats>()
            {
                WowStats.Strength, WowStats.Agility, WowStats.Intellect, WowStats.Stamina
            };

        public static readonly HashSet<WowStats> SecondaryStats =
            new HashSet<WowStats>()
            {
                WowStats.CriticalStrike, WowStats.Haste, WowStats.Mastery, WowStats.Versatility
            };

        public static readonly HashSet<WowStats> MinorStats =
            new HashSet<WowStats>()
            {
                WowStats.MovementSpeed, WowStats.Leech, WowStats.Avoidance, WowStats.Indestructible
            };

        /// <summary>
        /// RatingStats contains all of SecondaryStats plus three minor stats and BonusArmor, but
        /// not Indestructible, so the sets overlap and are not a partition.
        /// </summary>
        public static readonly HashSet<WowStats> RatingStats =
            new HashSet<WowStats>()
            {
                WowStats.CriticalStrike, WowStats.Haste, WowStats.Mastery, WowStats.Versatility,
                WowStats.MovementSpeed, WowStats.Leech, WowStats.Avoidance, WowStats.BonusArmor
            };

        /// <summary>
        /// Filled lazily by WeightStatsBySpec; callers receive the stored List instance itself, so
        /// changing a returned list changes it for every later caller.
        /// </summary>
        private static readonly ConcurrentDictionary<SubSpecs, List<WowStats>> _statsBySpec = new ConcurrentDictionary<SubSpecs, List<WowStats>>();
        public const double GEAR_SPEC_MULTIPLIER = 0.05;

        /// <summary>
        /// Expands the combined raw types into each real stat they grant, in order; any other type
        /// yields the single result of ToReal, which may be WowStats.None and is filtered out by
        /// ApplyRawStat.
        /// </summary>
        private static IEnumerable<WowStats> RawToRealStats(RawStatTypes stat)
        {
            switch (stat)
            {
                case RawStatTypes.ITEM_MOD_STRENGTH_AGILITY_INTELLECT:
                    yield return WowStats.Strength;
                    yield return WowStats.Agility;
                    yield return WowStats.Intellect;
                    break;
                case RawStatTypes.ITEM_MOD_STRENGTH_AGILITY:
                    yield return WowStats.Strength;
                    yield return WowStats.Agility;
                    break;
                case RawStatTypes.ITEM_MOD_STRENGTH_INTELLECT:
                    yield return WowStats.Strength;
                    yield return WowStats.Intellect;
                    break;
                case RawStatTypes.ITEM_MOD_AGILITY_INTELLECT:
                    yield return WowStats.Agility;
                    yield return WowStats.Intellect;
                    break;
                default:
                    yield return stat.ToReal();
                    break;
            }   
        }

        /// <summary>
        /// The full amount goes to every mapped stat rather than being split:
        /// ITEM_MOD_STRENGTH_AGILITY with amt 50 adds 50 to Strength and 50 to Agility through
        /// IncrementItem.
        /// </summary>
        public static void ApplyRawStat(Dictionary<WowStats, int> stats, RawStatTypes stat, int amt)
        {
            foreach (var v in RawToRealStats(stat))
            {
                if (v != WowStats.None)
                {
                    stats.IncrementItem(v, amt);
                }
            }
        }

        /// <summary>
        /// Same expansion and None filtering as the int overload, for fractional amounts.
        /// </summary>
        public static void ApplyRawStat(Dictionary<WowStats, double> stats, RawStatTypes stat, double amt)
        {
            foreach (var v in RawToRealStats(stat))
            {
                if (v != WowStats.None)
                {
                    stats.IncrementItem(v, amt);
                }
            }
        }

        /// <summary>
        /// Per-swing low end is dps times speed shrunk by the weapon type's damage range and
        /// floored: dps 100, speed 3.6 and range 0.2 give floor(360 * 0.8) = 288.
        /// </summary>
        public static double WeaponMinDamage(WeaponTypes type, double dps, double speed)
        {
            return Math.Floor(dps * speed * (1 - GearConstants.WeaponTypeToDamageRange[type]));
        }

        /// <summary>
        /// High end uses Math.Round rather than Floor: the same inputs give round(360 * 1.2) = 432.
        /// </summary>
        public static double WeaponMaxDamage(WeaponTypes type, double dps, double speed)
        {
            return Math.Round(dps * speed * (1 + GearConstants.WeaponTypeToDamageRange[type]));
        }

        /// <summary>
        /// Builds the ordered stat list once per spec. It holds the primary stat, then main-hand
        /// damage for physical dps and tanks, plus off-hand damage for non-druid dual wielders. The
        /// four secondaries follow, then tank-only Stamina, Armor, BonusArmor and BlockAmount, and
        /// finally Avoidance, Leech and MovementSpeed.
        /// </summary>
        public static List<WowStats> WeightStatsBySpec(SubSpecs subspec)
        {
            if (!_statsBySpec.TryGetValue(subspec, out var r))
            {
                r = new List<WowStats>() { PrimaryStatBySpec[subspec] };
                if (subspec.IsPhysicalDps() || subspec.IsTank())
                {
                    r.Add(WowStats.MainHandDamage);
                    if (subspec.IsDualWielder() && subspec.ToClass() != Classes.Druid)
                    {
                        r.Add(WowStats.OffHandDamage);
                    }
                }
                r.Add(WowStats.CriticalStrike);
                r.Add(WowStats.Haste);
                r.Add(WowStats.Mastery);
                r.Add(WowStats.Versatility);

                if (subspec.IsTank())
                {
                    r.Add(WowStats.Stamina);
                    r.Add(WowStats.Armor);
                    r.Add(WowStats.BonusArmor);
                    r.Add(WowStats.BlockAmount);
                }

                r.Add(WowStats.Avoidance);
                r.Add(WowStats.Leech);
                r.Add(WowStats.MovementSpeed);

                // TryAdd fails when another thread stored a list first; re-reading then returns
                // that stored list so every caller shares one instance.
                if (!_statsBySpec.TryAdd(subspec, r))
                {
                    _statsBySpec.TryGetValue(subspec, out r);
                }
            }
            return r;
        }

        /**
         * These buffs are based on the starting stats
         * 
         * They are buffs that you can't actually get later in the game 
         * (no stat lets you gain spell haste and all of that)
         */
        public static Dictionary<Races, Dictionary<WowStatCombineTypes, Dictionary<WowStats, double[]>>> RaceBuffs(double[] spellScaling1)
        {
            // The result is nested as race, then combine type, then stat, then a value array;
            // single-element arrays hold one flat value, while Rating arrays are indexed by level.
            // Each race and combine type pair is created on first use, so Gnome collects two
            // Multiply stats, Human four, and NightElf two Add stats.
            var r = new Dictionary<Races, Dictionary<WowStatCombineTypes, Dictionary<WowStats, double[]>>>();
            
            r.GetOrAdd(Races.BloodElf).GetOrAdd(WowStatCombineTypes.Add)[WowStats.CriticalStrike] = new[] { 0.01 };
            r.GetOrAdd(Races.Tauren).GetOrAdd(WowStatCombineTypes.Multiply)[WowStats.CritDamageMultiplier] = new[] { 0.02 };
            r.GetOrAdd(Races.Gnome).GetOrAdd(WowStatCombineTypes.Multiply)[WowStats.MaxPowerMod] = new[] { GEAR_SPEC_MULTIPLIER };
            r.GetOrAdd(Races.Dwarf).GetOrAdd(WowStatCombineTypes.Multiply)[WowStats.CritDamageMultiplier] = new[] { 0.02 };
            r.GetOrAdd(Races.Gnome).GetOrAdd(WowStatCombineTypes.Multiply)[WowStats.Haste] = new[] { 0.01 };
            r.GetOrAdd(Races.NightElf).GetOrAdd(WowStatCombineTypes.Add)[WowStats.Dodge] = new[] { 0.02 };
            r.GetOrAdd(Races.Human).GetOrAdd(WowStatCombineTypes.Multiply)[WowStats.CritRatingMultiplier] = new[] { 0.02 };
            r.GetOrAdd(Races.Human).GetOrAdd(WowStatCombineTypes.Multiply)[WowStats.HasteRatingMultiplier] = new[] { 0.02 };
            r.GetOrAdd(Races.Human).GetOrAdd(WowStatCombineTypes.Multiply)[WowStats.MasteryRatingMultiplier] = new[] { 0.02 };
            r.GetOrAdd(Races.Human).GetOrAdd(WowStatCombineTypes.Multiply)[WowStats.VersatilityRatingMultiplier] = new[] { 0.02 };

            r.GetOrAdd(Races.Goblin).GetOrAdd(WowStatCombineTypes.Multiply)[WowStats.Haste] = new[] { 0.01 };

            r.GetOrAdd(Races.NightElf).GetOrAdd(WowStatCombineTypes.Add)[WowStats.CriticalStrike] = new[] { 0.01 };
            r.GetOrAdd(Races.Worgen).GetOrAdd(WowStatCombineTypes.Add)[WowStats.CriticalStrike] = new[] { 0.01 };
            r.GetOrAdd(Races.HighmountainTauren).GetOrAdd(WowStatCombineTypes.Add)[WowStats.Versatility] = new[] { 0.01 };

            // DARK IRON
            r.GetOrAdd(Races.DarkIronDwarf).GetOrAdd(WowStatCombineTypes.Multiply)[WowStats.MovementSpeed] = new[] { 0.04 };

            // KUL'TIRAN
            r.GetOrAdd(Races.KulTiranHuman).GetOrAdd(WowStatCombineTypes.Add)[WowStats.Versatility] = new[] { 0.01 };

            /**
             * Some of those racials are measured in rating instead of raw values, so we need to
             * apply that here
             * */
            var tauren = new double[121];
            // The arrays have 121 slots so the index equals the level from 1 to 120, leaving index
            // 0 at zero; spellScaling1 must have at least 121 entries or the loop throws
            // IndexOutOfRangeException.
            var draenei = new double[121];
            for (int i = 1; i <= 120; i++)
            {
                // With spellScaling1[i] = 1000 this gives tauren 755 and draenei 250.
                tauren[i] = Math.Round(0.755 * spellScaling1[i]);
                draenei[i] = Math.Round(0.25 * spellScaling1[i]);
            }

            r.GetOrAdd(Races.Tauren).GetOrAdd(WowStatCombineTypes.Rating)[WowStats.Stamina] = tauren;

            // One draenei array instance backs all three primary stats, so writing to one of them
            // changes the others.
            r.GetOrAdd(Races.Draenei).GetOrAdd(WowStatCombineTypes.Rating)[WowStats.Strength] = draenei;
            r.GetOrAdd(Races.Draenei).GetOrAdd(WowStatCombineTypes.Rating)[WowStats.Agility] = draenei;
            r.GetOrAdd(Races.Draenei).GetOrAdd(WowStatCombineTypes.Rating)[WowStats.Intellect] = draenei;

            return r;
        }

        /**
         * These buffs are based on the starting stats
         * 
         * They are buffs that you can't actually get later in the game 
         * (no stat lets you gain spell haste and all of that)
         */
        public static Dictionary<SubSpecs, Dictionary<WowStats, double[]>> BaseHealthBuffs()
        {
            // Only the six tank specs get an entry, each a single Stamina factor; any other spec
            // is absent from the result rather than mapped to zero.
            var r = new Dictionary<SubSpecs, Dictionary<WowStats, double[]>>();

            r.GetOrAdd(SubSpecs.DeathKnightBlood)[WowStats.Stamina] = new[] { 0.5 };
            r.GetOrAdd(SubSpecs.DemonHunterVengeance)[WowStats.Stamina] = new[] { 0.55 };
            r.GetOrAdd(SubSpecs.DruidGuardian)[WowStats.Stamina] = new[] { 0.55 };
            r.GetOrAdd(SubSpecs.MonkBrewmaster)[WowStats.Stamina] = new[] { 0.5 };
            r.GetOrAdd(SubSpecs.PaladinProtection)[WowStats.Stamina] = new[] { 0.3 };
            r.GetOrAdd(SubSpecs.WarriorProtection)[WowStats.Stamina] = new[] { 0.3 };

            return r;
        }

        /// <summary>
        /// Walks SlotsOrdered and, for each slot, reads the item budget for its game slot type at
        /// ilvl, then totals primary stat, stamina, armor, block, weapon damage or weapon
        /// intellect, and two rating totals. The versPerSec totals come back under WowStats.None
        /// and the halved hastePerSec totals under WowStats.Indestructible. noAzerite stops any
        /// slot counting as an azerite slot.
        /// </summary>
        public static Dictionary<WowStats, double> GetStandardAlloc(SubSpecs subspec, int ilvl, bool addPotentialProcs, IRawDataRepository rawRepo, bool noAzerite = false)
        {
            double stamina = 0;
            double armor = 0;
            double totalBonus = 0, mainhand = 0, offhand = 0, leech = 0, indestruct = 0;
            double intWeapon = 0, blockAmount = 0;

            // Casters and Fury count as two-handed here, so their weapon budget and dps use the
            // TwoHand subclass.
            bool twoHand = subspec.IsTwoHander() || subspec.IsCaster() || subspec == SubSpecs.WarriorFury;

            foreach (var slot in GearConstants.SlotsOrdered)
            {
                var mainHand = (slot == Slots.MainHand);
                var azeriteSlot = !noAzerite && GearConstants.AzeriteSlots.Contains(slot);

                // A dual wielder's off-hand is handled like a main-hand weapon; a two-handed
                // non-dual-wielder skips the slot entirely. Any other spec keeps it as a
                // non-weapon off-hand that adds no weapon stats.
                if (slot == Slots.OffHand)
                {
                    if (subspec.IsDualWielder())
                    {
                        mainHand = true;
                    }
                    else if (twoHand)
                    {
                        continue;
                    }
                }

                var gst = Item.GameSlotType(slot, twoHand ? ItemSubclasses.TwoHand : ItemSubclasses.OneHand, mainHand);
                var ilevel = ilvl;
                var budget = rawRepo.Budget(ilevel, gst);
                // Azerite slots put the whole budget into the primary stat, other slots 52.59% of
                // it: a budget of 400 gives round(210.36) = 210.
                var bonusStatBudget = Math.Round((azeriteSlot ? 1 : 0.5259) * budget);
                var staminaSecBudget = WowConstants.ApplyStaminaMultiplier(azeriteSlot ? 1.93 : 0.7889, budget, ilevel);

                // Default fractions for the two rating totals, later turned into rating by
                // ApplyRatingMultiplier; azerite slots start at zero.
                var versPerSec = azeriteSlot ? 0 : 0.7;
                var hastePerSec = azeriteSlot ? 0 : 0.3;

                // Only armor-bearing slots add armor. Back uses game armor type 0 instead of the
                // class's type, and every piece is priced at epic quality times the slot
                // multiplier.
                if (!GearConstants.WeaponSlots.Contains(slot) && !GearConstants.AccessorySlots.Contains(slot))
                {
                    var at2 = slot == Slots.Back ? 0 : GearConstants.ArmorTypeToGameArmorType[GearConstants.ClassToArmorType[subspec.ToClass()]];
                    var mod = GearConstants.ArmorQualityMult[ItemQualities.Epic];
                    var slotMod = GearConstants.ArmorSlotMult[(int)(slot.ToGameArmorSlot()).Value];

                    armor += (int)Math.Round(rawRepo.Armor(ilevel, at2) * mod * slotMod); 
                }

                // Reached only when the off-hand was not skipped above, so shield armor and block
                // apply to shield specs that are not treated as two-handed non-dual-wielders.
                if ((slot == Slots.OffHand) && WowConstants.ShieldSpecs.Contains(subspec))
                {
                    armor += (int)Math.Round(rawRepo.ShieldArmor(ilevel));
                    blockAmount += (int)Math.Round(rawRepo.ShieldBlockAmount(ilevel));
                }

                switch (slot)
                {
                    case Slots.Neck:
                        // Counting azerite gives 3 and zeroes the haste fraction; without it the
                        // neck takes 1.75 and keeps its default haste fraction.
                        versPerSec = noAzerite ? 1.75 : 3;
                        if (!noAzerite)
                        {
                            hastePerSec = 0;
                        }
                        break;
                    case Slots.Finger1:
                    case Slots.Finger2:
                        bonusStatBudget = 0; // don't assume people get ex stats on ring
                        versPerSec = 1.75;
                        break;
                    case Slots.Trinket1:
                        bonusStatBudget = 0; // don't assume people get ex stats on trinket
                        staminaSecBudget = 0;
                        // A trinket adds no primary or stamina, only two thirds of a rating share,
                        // which doubles to 1.3332 when procs are counted.
                        versPerSec = 0.6666; // expect 2/3 stat trinket 
                        if (addPotentialProcs)
                        {
                            versPerSec += 0.6666;
                        }
                        break;
                    case Slots.Trinket2:
                        versPerSec = 0;
                        // Tanks take stamina from the second trinket and other specs take primary
                        // stat; a budget of 300 gives 200 primary, or 400 with procs.
                        if (subspec.IsTank())
                        {
                            bonusStatBudget = 0;
                            staminaSecBudget = WowConstants.ApplyStaminaMultiplier(0.9999, budget, ilevel);
                        }
                        else
                        {
                            bonusStatBudget = Math.Round(0.6666 * budget);
                            staminaSecBudget = 0;
                        }
                        if (addPotentialProcs)
                        {
                            bonusStatBudget += Math.Round(0.6666 * budget);
                        }
                        break;
                    case Slots.MainHand:
                    case Slots.OffHand:
                        // A non-main-hand off-hand, such as a shield, contributes no weapon stats.
                        if (!mainHand)
                        {
                            break;
                        }
                        if (StatConstants.PrimaryStatBySpec[subspec] == WowStats.Intellect)
                        {
                            // Intellect specs turn the weapon into flat intellect; it is added to
                            // the result only when IsCaster is true.
                            intWeapon += Math.Round(1.8121 * budget);
                        }
                        else
                        {
                            var dps = rawRepo.WeaponDps(ilevel, twoHand ? ItemSubclasses.TwoHand : ItemSubclasses.OneHand, false);

                            // The repository dps is scaled per weapon style before being stored as
                            // weapon damage: a two-hander with repository dps 100 stores 360.
                            if (subspec == SubSpecs.HunterBeastMastery || subspec == SubSpecs.HunterMarksmanship)
                            {
                                dps *= 3.0;
                            }
                            else if (twoHand)
                            {
                                dps *= 3.6;
                            }
                            else if (GearConstants.IsDaggerSpec(subspec))
                            {
                                dps *= 1.8;
                            }
                            else
                            {
                                dps *= 2.6;
                            }

                            // The off-hand damage is set only for a dual-wielded off-hand, since
                            // that is the only off-hand that reaches here with mainHand true.
                            if (slot == Slots.MainHand)
                            {
                                mainhand = dps;
                            }
                            else
                            {
                                offhand = dps;
                            }
                        }
                        break;
                    case Slots.Back:
                        break;
                }

                // The fraction becomes rating using the slot's budget and level.
                versPerSec = WowConstants.ApplyRatingMultiplier(versPerSec, budget, slot, ilevel);

                if ((slot == Slots.OffHand) && (mainHand))
                {
                    // Added after scaling, so the flat 200 for a dual-wielded off-hand with procs
                    // is not multiplied by the rating conversion.
                    if (addPotentialProcs && (slot == Slots.OffHand))
                    {
                        versPerSec += 200.0;
                    }
                }

                hastePerSec = WowConstants.ApplyRatingMultiplier(hastePerSec, budget, slot, ilevel);

                totalBonus += bonusStatBudget;
                stamina += staminaSecBudget;
                indestruct += versPerSec;
                leech += hastePerSec;
            }

            // Only the haste-side total is halved; the versatility-side total is kept whole.
            leech /= 2.0;
            var ret = new Dictionary<WowStats, double>
            {
                [StatConstants.PrimaryStatBySpec[subspec]] = totalBonus,
                [WowStats.Stamina] = stamina,
                [WowStats.Armor] = armor,
                [WowStats.BlockAmount] = blockAmount
            };
            if (subspec.IsCaster())
            {
                // The += needs the Intellect key to exist already, so it relies on a caster's
                // primary stat being Intellect; otherwise the indexer throws KeyNotFoundException.
                ret[WowStats.Intellect] += intWeapon;
            }
            else
            {
                ret[WowStats.MainHandDamage] = mainhand;
                if (subspec.IsDualWielder())
                {
                    ret[WowStats.OffHandDamage] = offhand;
                }
            }
            // The None entry gets the versatility-side total plus a fixed 120 + 74, and the
            // Indestructible entry gets the halved haste-side total.
            ret[WowStats.None] = indestruct + 120 + 74;
            ret[WowStats.Indestructible] = leech;
            return ret;
        }

        /// <summary>
        /// Sums, over the ordered slots, avgIlvl times the slot's budget relative to game slot type
        /// 0, then divides by a fixed 16 whatever the slot count. With every ratio at 1 and 16
        /// slots this returns avgIlvl, and an average of 0 short-circuits to 0.
        /// </summary>
        public static double GetWeightedItemLevel(SubSpecs subspec, int avgIlvl, IRawDataRepository rawRepo)
        {
            if (avgIlvl == 0)
            {
                return 0;
            }

            double r = 0;
            foreach (var v in GearConstants.SlotsOrdered)
            {
                r += avgIlvl * rawRepo.Budget(avgIlvl, GetGameSlotType(subspec, v)) / rawRepo.Budget(avgIlvl, 0);
            }
            return r / 16;
        }

        /// <summary>
        /// Weapon slots use the two-hand type for two-hander specs, Fury, spell dps and hunters,
        /// and the one-hand type for other specs. A non-dual-wielded off-hand uses the OffHand
        /// type, or keeps the default 1 for two-handed and spell-dps specs. Every other slot uses
        /// Any.
        /// </summary>
        private static int GetGameSlotType(SubSpecs subspec, Slots slot)
        {
            int gst = 1;
            if ((slot == Slots.MainHand || (subspec.IsDualWielder() && slot == Slots.OffHand)))
            {
                // check two hand versus one hand
                if (subspec.IsTwoHander() || subspec == SubSpecs.WarriorFury || subspec.IsSpellDps() || subspec.ToClass() == Classes.Hunter)
                {
                    gst = Item.GameSlotType(Slots.MainHand, ItemSubclasses.TwoHand, true);
                }
                else
                {
                    gst = Item.GameSlotType(Slots.MainHand, ItemSubclasses.OneHand, true);
                }
            }
            else if (slot == Slots.OffHand)
            {
                if (!(subspec.IsTwoHander() || subspec == SubSpecs.WarriorFury || subspec.IsSpellDps()))
                {
                    gst = Item.GameSlotType(Slots.OffHand, ItemSubclasses.OffHand, false);
                }
            }
            else
            {
                gst = Item.GameSlotType(slot, ItemSubclasses.Any, false);
            }

            return gst;
        }

        public static double GetWeightedItemLevel(SubSpecs subspec, Dictionary<Slots, Item> items, IRawDataRepository rawRepo)
        {
            // The average is taken over the non-null items only and truncated to int when cast.
            var itemLevels = items.Values.Where(x => x != null);
            if (!itemLevels.Any())
            {
                return 0;
            }

            var avgIlvl = (int)itemLevels.Average(x => x.ItemLevel);
            double totalWeights = 0, totalLevels = 0;
            foreach (var slot in GearConstants.SlotsOrdered)
            {
                // An empty or null slot is filled with the average level, except that a missing
                // weapon copies the other hand's item level when that item is present; offhandItem
                // holds whichever hand was found.
                if (!items.TryGetValue(slot, out var item) || item == null)
                {
                    var gst = GetGameSlotType(subspec, slot);
                    var itemLevel = avgIlvl;

                    if ((slot == Slots.MainHand && items.TryGetValue(Slots.OffHand, out var offhandItem) ||
                        slot == Slots.OffHand && items.TryGetValue(Slots.MainHand, out offhandItem)) && offhandItem != null)
                    {
                        itemLevel = offhandItem.ItemLevel;
                    }

                    var weight = rawRepo.Budget(itemLevel, gst) / rawRepo.Budget(itemLevel, 0);
                    totalLevels += itemLevel * weight;
                    totalWeights += weight;
                }
                else
                {
                    // Filled slots are weighted by their own game slot type. Levels 400 and 420
                    // with weights 1 and 0.5 give (400 + 210) / 1.5 = 406.67.
                    var weight = rawRepo.Budget(item.ItemLevel, item.GameSlotType()) / rawRepo.Budget(item.ItemLevel, 0);
                    totalLevels += item.ItemLevel * weight;
                    totalWeights += weight;
                }
            }

            return totalLevels / totalWeights;
        }
    }
}
