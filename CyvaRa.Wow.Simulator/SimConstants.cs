/*
 * Holds simulator constants and stat helpers. GetOriginalStats walks a character's equipped items,
 * swapping in payload items for overridden slots. It sums item stats, weapon damage, gems, socket
 * bonuses, enchants, static azerite properties and two-piece set bonuses into one dictionary, then
 * lets gearOverrides replace values outright. GetStandardAllocForBatch trims a standard stat
 * allocation down to a role-dependent subset. The static tables map raid buff types to spell names
 * and to the specs that provide them, and list racial active buffs.
 */
using System;
using System.Collections.Generic;
using CyvaRa.Wow.Simulator.Data;

namespace CyvaRa.Wow.Simulator
{
  public static class SimConstants
  {
    public const int GCD_MIN = 750;
    public const string SPELL_NAME_BLOODLUST = "Bloodlust";
    public const int SPELL_ID_BASE_MISS = -123;
    public const int SPELL_ID_BASE_BLOCK = 107;
    public const int SPELL_ID_BASE_DODGE = 81;
    public const int SPELL_ID_BASE_PARRY = 3127;

    public const string VERSION_BFA_DEV = "29fbe904662e419eb9a388aaf7c3d560";
    public const string GLONET_BATCH_USER = "!pririvel";

    public const double MythicPlusBaseMultiplier = 1.08;
    /// <summary>
    /// Rounded to two decimals: level 1 gives 0, level 2 gives 0.08, and level 10 gives 1.08^9 - 1
    /// ≈ 0.999, which rounds to 1.
    /// </summary>
    public static double MythicPlusDamageMultiplier(int mplus)
    {
      return Math.Round(Math.Pow(MythicPlusBaseMultiplier, mplus - 1) - 1, 2);
    }

    // for a given character, list all stats for all gear
    // take into account itemoverrides, gems, socket bonus, enchants, set bonuses
    // including all static azerite properties.
    // the stat that does any final overriding (for item optimizers and such) is gearOverrides
    public static Dictionary<WowStats, double> GetOriginalStats(
      CharacterComplete charComplete,
      Dictionary<WowStats, double> gearOverrides,
      Dictionary<Slots, string> itemOverrides,
      SimPayload payload,
      IRawDataRepository rawRepo

      )
    {
      var result = new Dictionary<WowStats, double>();
      // Counts equipped pieces per item set id; these counts drive the set bonuses applied after
      // the item loop.
      var itemSetCount = new Dictionary<int, int>();

      var profile = charComplete.Profile.Character;
      foreach (var kvp in profile.Items)
      {
        // For an overridden item, gems, socket bonus and enchant are skipped, because the payload
        // item already carries its synthesized stats.
        bool isItemOverridden = false;
        Item item = null;
        var azerite = kvp.Value.Azerite;

        // an itemoverride replaces the item if it exists
        if (itemOverrides != null && itemOverrides.ContainsKey(kvp.Key))
        {
          var baseItem = itemOverrides[kvp.Key];
          // An empty or "0" override empties the slot. It adds no stats and counts toward no set.
          if (string.IsNullOrEmpty(baseItem) || baseItem == "0")
          {
            continue;
          }

          // the synthesized stats will be in the payload
          var ci = new CharacterItem(baseItem);

          item = payload.Items[ci.UniqueId];
          isItemOverridden = true;
          // Azerite comes from the override string, not from the profile's item.
          azerite = ci.Azerite;
        }
        else
        {
          // if the item is not overridden and not in the profile, skip it
          if (!charComplete.Items.TryGetValue(kvp.Key, out item))
          {
            continue;
          }
        }

        foreach (var stat in item.Stats)
        {
          result.IncrementItem(stat.Key, stat.Value);
        }

        // Weapon damage is recorded only for items in the main-hand or off-hand slot.
        if (item.IsWeapon)
        {
          if (kvp.Key == Slots.MainHand)
          {
            result.IncrementItem(WowStats.MainHandDamage, item.Damage);
          }
          else if (kvp.Key == Slots.OffHand)
          {
            result.IncrementItem(WowStats.OffHandDamage, item.Damage);
          }
        }

        if (!isItemOverridden)
        {
          if (kvp.Value?.GemIds != null)
          {
            foreach (var gemid in kvp.Value.GemIds)
            {
              // Empty and "0" gem ids are skipped, and ids missing from the character's gems are
              // ignored.
              if (!string.IsNullOrEmpty(gemid) && gemid != "0")
              {
                charComplete.Gems.TryGetValue(gemid, out var gem);
                if (gem != null)
                {
                  foreach (var stat in gem.Stats)
                  {
                    result.IncrementItem(stat.Key, stat.Value);
                  }
                }
              }
            }
          }
        }

        if (!isItemOverridden)
        {
          if (charComplete.IsSocketBonusActive(kvp.Key))
          {
            foreach (var stat in item.SocketBonusStats)
            {
              result.IncrementItem(stat.Key, stat.Value);
            }
          }
        }

        Enchant enchant = null;
        if (!isItemOverridden)
        {
          if (kvp.Value?.EnchantId != null)
          {
            charComplete.Enchants.TryGetValue((int)kvp.Value.EnchantId, out enchant);
          }
        }
        if (enchant != null)
        {
          foreach (var stat in enchant.Stats)
          {
            result.IncrementItem(stat.Key, stat.Value);
          }
        }

        // azerite stats
        if (azerite != null)
        {
          // A non-negative property is scaled as a trinket amount at the item level. A negative
          // one is negated and scaled as a rating, so -50 becomes ScaleTrinketRating(itemLevel,
          // 50, Trinket1).
          foreach (var azeriteId in azerite)
          {
            if (GearConstants.AzeriteStaticStats.TryGetValue(azeriteId, out var properties))
            {
              foreach (var property in properties)
              {
                if (property.Value >= 0)
                {
                  result.IncrementItem(property.Key, rawRepo.ScaleTrinket(item.ItemLevel, property.Value));
                }
                else
                {
                  result.IncrementItem(property.Key, rawRepo.ScaleTrinketRating(item.ItemLevel, -property.Value, Slots.Trinket1));
                }
              }
            }
          }
        }

        if (item.SetId != null)
        {
          itemSetCount.IncrementItem((int)item.SetId, 1);
        }
      }

      // Overrides for slots that are not in the profile add stats, weapon damage and set counts,
      // but no gems, enchants or azerite.
      if (itemOverrides != null)
      {
        foreach (var kvp in itemOverrides)
        {
          if (!profile.Items.ContainsKey(kvp.Key))
          {
            var override_ = kvp.Value;
            if (!string.IsNullOrEmpty(override_) && override_ != "0")
            {
              var item = payload.Items[new CharacterItem(override_).UniqueId];

              foreach (var stat in item.Stats)
              {
                result.IncrementItem(stat.Key, stat.Value);
              }

              if (item.IsWeapon)
              {
                if (kvp.Key == Slots.MainHand)
                {
                  result.IncrementItem(WowStats.MainHandDamage, item.Damage);
                }
                else if (kvp.Key == Slots.OffHand)
                {
                  result.IncrementItem(WowStats.OffHandDamage, item.Damage);
                }
              }

              if (item.SetId != null)
              {
                itemSetCount.IncrementItem((int)item.SetId, 1);
              }
            }
          }
        }
      }

      // Only two set tiers grant a bonus, each once two or more pieces are counted, scaled by
      // character level. Other sets add nothing.
      foreach (var kvp in itemSetCount)
      {
        if (GearConstants.SetIdToTier.TryGetValue(kvp.Key, out var tier))
        {
          switch (tier)
          {
            case -207:
              if (kvp.Value >= 2)
              {
                result.IncrementItem(WowStats.BlockAmount, GearConstants.SetBrainTrustBlockAmount(profile.Level));
              }
              break;
            case -205:
              if (kvp.Value >= 2)
              {
                result.IncrementItem(WowStats.Intellect, GearConstants.SetSeaSistersIntellect(profile.Level));
              }
              break;
          }
        }
      }

      // Overrides replace totals rather than add to them: a computed 500 with an override of 800
      // ends at 800.
      if (gearOverrides?.Count > 0)
      {
        foreach (var kvp in gearOverrides)
        {
          result[kvp.Key] = kvp.Value;
        }
      }

      return result;
    }

    public static Dictionary<WowStats, double> GetStandardAllocForBatch(SubSpecs subspec, int ilvl, bool addPotentialProcs, bool noAzerite, IRawDataRepository rawRepo)
    {
      var result = StatConstants.GetStandardAlloc(subspec, ilvl, addPotentialProcs, rawRepo, noAzerite);

      // Only primary stat, stamina, armor, block amount, weapon damage for non-casters,
      // indestructible, and the secondary budget are copied into the result.
      var rr = new Dictionary<WowStats, double>();

      var primary = StatConstants.PrimaryStatBySpec[subspec];
      rr[primary] = result[primary];
      rr[WowStats.Stamina] = result[WowStats.Stamina];
      rr[WowStats.Armor] = result[WowStats.Armor];
      rr[WowStats.BlockAmount] = result[WowStats.BlockAmount];

      if (!subspec.IsCaster())
      {
        rr[WowStats.MainHandDamage] = result[WowStats.MainHandDamage];
        if (subspec.IsDualWielder())
        {
          rr[WowStats.OffHandDamage] = result[WowStats.MainHandDamage];
        }
      }

      rr[WowStats.Indestructible] = result[WowStats.Indestructible];

      // The secondary budget (carried under None) stays under None, and is copied into leech and
      // dodge for tanks or leech for healers. The secondary stats themselves are left out of this
      // result.
      var versatility = result[WowStats.None];
      rr[WowStats.None] = versatility;

      // Tanks get the budget in both leech and dodge, healers in leech only, and other roles in
      // neither.
      if (subspec.IsTank())
      {
        rr[WowStats.Leech] = versatility;
        rr[WowStats.Dodge] = versatility;
      }
      else if (subspec.IsHealer())
      {
        rr[WowStats.Leech] = versatility;
      }

      return rr;
    }

    /// <summary>
    /// Maps each raid buff or debuff type to the spell name that supplies it; None maps to an empty
    /// name.
    /// </summary>
    public static readonly Dictionary<RaidBuffTypes, string> RaidBuffTypeToSpell = new Dictionary<RaidBuffTypes, string>()
    {
      [RaidBuffTypes.AgilityStrength] = "BattleShout",
      [RaidBuffTypes.AgilityStrengthLow] = "WarScrollOfBattleShout",
      [RaidBuffTypes.Intellect] = "ArcaneIntellect",
      [RaidBuffTypes.IntellectLow] = "WarScrollOfIntellect",
      [RaidBuffTypes.MagicalDebuff] = "ChaosBrand",
      [RaidBuffTypes.None] = string.Empty,
      [RaidBuffTypes.PhysicalDebuff] = "MysticTouch",
      [RaidBuffTypes.Stamina] = "PowerWordFortitude",
      [RaidBuffTypes.StaminaLow] = "WarScrollOfFortitude",
    };

    public static readonly HashSet<string> RacialActiveBuffs = new HashSet<string>()
    {
      "AncestralCall",
      "Berserking",
      "BloodFury",
      "Fireblood",
    };

    /// <summary>
    /// Specs that provide each buff type. The low variants and None have empty sets, so no spec
    /// provides them.
    /// </summary>
    public static readonly Dictionary<RaidBuffTypes, HashSet<SubSpecs>> RaidBuffTypeToSpecs = new Dictionary<RaidBuffTypes, HashSet<SubSpecs>>()
    {
      [RaidBuffTypes.AgilityStrength] = new HashSet<SubSpecs>()
      {
        SubSpecs.WarriorArms,
        SubSpecs.WarriorFury,
        SubSpecs.WarriorProtection
      },
      [RaidBuffTypes.AgilityStrengthLow] = new HashSet<SubSpecs>()
      {
      },
      [RaidBuffTypes.Intellect] = new HashSet<SubSpecs>()
      {
        SubSpecs.MageArcane,
        SubSpecs.MageFire,
        SubSpecs.MageFrost
      },
      [RaidBuffTypes.IntellectLow] = new HashSet<SubSpecs>()
      {
      },
      [RaidBuffTypes.MagicalDebuff] = new HashSet<SubSpecs>()
      {
        SubSpecs.DemonHunterHavoc,
        SubSpecs.DemonHunterVengeance,
      },
      [RaidBuffTypes.None] = new HashSet<SubSpecs>()
      {
      },
      [RaidBuffTypes.PhysicalDebuff] = new HashSet<SubSpecs>()
      {
        SubSpecs.MonkBrewmaster,
        SubSpecs.MonkWindwalker,
      },
      [RaidBuffTypes.Stamina] = new HashSet<SubSpecs>()
      {
        SubSpecs.PriestDiscipline,
        SubSpecs.PriestHoly,
        SubSpecs.PriestShadow
      },
      [RaidBuffTypes.StaminaLow] = new HashSet<SubSpecs>()
      {
      }
    };
  }
}
