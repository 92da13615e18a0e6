/*
 * Holds one character's stored state and offers two ways to bring its gear in line with what its
 * spec can use. Validate wraps the profile in a CharacterComplete, asks the repository to resolve
 * every slot, and marks hand items the spec cannot use as Invalid. It then uses ValidateItem to
 * drop unresolved slots and to repair enchants and gems, and it strips secondary professions.
 * ValidateWeapons is a separate, stricter pass that removes unusable weapons from their slots
 * instead of flagging them. All slot changes go through the indexer, so assigning null is how a
 * slot gets emptied.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaRa.Wow
{
    /// <summary>
    /// A stored character with its equipped gear, professions, reputations and talents.
    /// </summary>
    public class CharacterProfile
    {
        public WowRegions Region { get; set; }
        public string Realm { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Defaults to a fixed instant with DateTimeKind.Utc, so a new profile starts with a
        /// definite, comparable timestamp rather than DateTime.MinValue.
        /// </summary>
        public DateTime LastUpdated { get; set; } = new DateTime(2000, 01, 01, 00, 00, 00, DateTimeKind.Utc);
        public string Guild { get; set; }
        public string GuildRealm { get; set; }
        public int Level { get; set; }
        /// <summary>
        /// Missing keys mean the profession is absent; ProfessionLevel reads that as level 0.
        /// </summary>
        public Dictionary<ProfessionTypes, int> Professions { get; set; } = new Dictionary<ProfessionTypes, int>();
        public Dictionary<int, ReputationLevels> Reputations { get; set; } = new Dictionary<int, ReputationLevels>();
        public string Thumbnail { get; set; }
        public Factions Faction { get; set; }
        public Classes Class { get; set; }
        public SubSpecs SubSpec { get; set; }
        public Races Race { get; set; }

        /// <summary>
        /// Keyed by slot. CloneGear and ToCacheKey read every entry, and Validate removes entries
        /// whose item the repository cannot resolve.
        /// </summary>
        public Dictionary<Slots, CharacterItem> Items { get; set; } = new Dictionary<Slots, CharacterItem>();
        public int HeartOfAzerothLevel { get; set; }
        public TalentProfile Talents { get; set; } = new TalentProfile();

        /// <summary>
        /// TryGetValue leaves level at its default of 0 when the profession is absent, so a missing
        /// profession and level 0 look the same to callers such as ValidateItem.
        /// </summary>
        public int ProfessionLevel(ProfessionTypes prof)
        {
            Professions.TryGetValue(prof, out var level);
            return level;
        }

        /// <summary>
        /// Reading a missing slot gives null. Assigning null removes the slot, so Items never gains
        /// null entries through this indexer.
        /// </summary>
        public CharacterItem this[Slots slot]
        {
            get
            {
                // On a miss, TryGetValue sets item to null, which is what the getter returns.
                Items.TryGetValue(slot, out var item);
                return item;
            }
            set
            {
                if (value == null)
                {
                    Items.Remove(slot);
                }
                else
                {
                    Items[slot] = value;
                }
            }
        }

        public bool IsGeneric()
        {
            // Exact, case-sensitive comparison against a single fixed realm name.
            return Realm == "Special Happy Land";
        }

        /// <summary>
        /// Only the slots listed in GearConstants.AzeriteSlots are checked. An empty slot or a null
        /// Azerite collection yields null, which fails the == true test and moves on to the next
        /// slot.
        /// </summary>
        public bool HasAzeritePower(int azeriteId)
        {
            foreach (var slot in GearConstants.AzeriteSlots)
            {
                if (this[slot]?.Azerite?.Contains(azeriteId) == true)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each value is cloned with CharacterItem.Clone, so editing the result does not touch this
        /// profile's Items. A null value would throw here, which is one reason Validate removes
        /// null entries.
        /// </summary>
        public Dictionary<Slots, CharacterItem> CloneGear()
        {
            var clone = new Dictionary<Slots, CharacterItem>();
            foreach (var item in Items)
            {
                clone[item.Key] = item.Value.Clone();
            }
            return clone;
        }

        /// <summary>
        /// Entries are sorted by key, so equal profiles give the same key whatever order the
        /// dictionaries were filled in.
        /// </summary>
        public string ToCacheKey()
        {
            // Fields are joined with "|" in a fixed order. Name, Realm, Guild, Class, Reputations
            // and LastUpdated are not included, so profiles that differ only in those share a key.
            // A profession entry with key K and value 150 renders as "K=150". A null Talents
            // becomes an empty segment, because string.Join treats null elements as empty.
            return string.Join("|", new[] {
                Level.ToString(),
                Faction.ToString(),
                SubSpec.ToString(),
                Race.ToString(),
                string.Join(",", Professions.If().OrderBy(x => x.Key).Select(x => $"{x.Key}={x.Value}")),
                string.Join(",", Items.If().OrderBy(x => x.Key).Select(x => x.Value.ToKey())),
                Talents?.ToString(),
                HeartOfAzerothLevel.ToString(),
            });
        }

        /// <summary>
        /// Normalises the profile in place. Missing collections are replaced with empty ones and
        /// null items are removed. Weapons the spec cannot use are flagged Invalid, not removed.
        /// Items the data repository cannot resolve are removed. Enchants and gems that do not
        /// resolve are cleared, and secondary professions are dropped.
        /// </summary>
        public void Validate(IWowDataRepository dataRepo)
        {
            if (Items == null)
            {
                Items = new Dictionary<Slots, CharacterItem>();
            }
            // Nulls are removed before CharacterComplete is built, so its initialisation and the
            // loop below never meet a null item.
            Items.RemoveWhere(x => x.Value == null);
            if (Professions == null)
            {
                Professions = new Dictionary<ProfessionTypes, int>();
            }

            // Default settings are enough here, because only the resolved Items, Enchants and Gems
            // of charComplete are read afterwards.
            var charComplete = new CharacterComplete(new SpecProfile
            {
                Character = this,
                Options = new SpecProfileSettings(),
            });
            charComplete.Initialize(dataRepo);

            // Only the raw item from charComplete is inspected. Flags are set on the matching
            // CharacterItem in this profile.
            if (SubSpec.CanUseOffHand())
            {
                charComplete.Items.TryGetValue(Slots.OffHand, out var offhand);
                if (SubSpec == SubSpecs.RogueAssassination || SubSpec == SubSpecs.RogueSubtlety)
                {
                    if (offhand != null && offhand.WeaponType != WeaponTypes.Dagger)
                    {
                        // Reached only when offhand is non-null, so this[Slots.OffHand] exists as
                        // well.
                        this[Slots.OffHand].Invalid = true;
                    }
                    // The main hand is resolved again through dataRepo using the character's level
                    // and spec, rather than taken from charComplete.Items.
                    var mainHand = this[Slots.MainHand];
                    if (mainHand != null)
                    {
                        var mainHandItem = dataRepo.Item(mainHand.UniqueId, Level, SubSpec);
                        if (mainHandItem != null && mainHandItem.WeaponType != WeaponTypes.Dagger)
                        {
                            this[Slots.MainHand].Invalid = true;
                        }
                    }
                }
                else if (SubSpec.IsDualWielder())
                {
                    // Feral and Guardian are the only dual wielders here that may use a two-handed
                    // main hand, as long as the off-hand is empty.
                    if (SubSpec == SubSpecs.DruidFeral || SubSpec == SubSpecs.DruidGuardian)
                    {
                        charComplete.Items.TryGetValue(Slots.MainHand, out var mainHand);
                        // For these specs, an off-hand is invalid when paired with a two-handed
                        // main hand, or when it is two-handed itself.
                        if (mainHand?.Subclass == ItemSubclasses.TwoHand && offhand != null)
                        {
                            this[Slots.OffHand].Invalid = true;
                        }
                        if (offhand?.Subclass == ItemSubclasses.TwoHand)
                        {
                            this[Slots.OffHand].Invalid = true;
                        }
                    }
                    else if (SubSpec != SubSpecs.WarriorFury)
                    {
                        charComplete.Items.TryGetValue(Slots.MainHand, out var mainHand);
                        if (mainHand != null && mainHand.Subclass == ItemSubclasses.TwoHand)
                        {
                            this[Slots.MainHand].Invalid = true;
                        }
                        if (offhand != null && offhand.Subclass == ItemSubclasses.TwoHand)
                        {
                            this[Slots.OffHand].Invalid = true;
                        }
                    }

                    // A dual-wielding spec's off-hand must be a weapon, and for non-dual-wielders
                    // it must not be one.
                    if (offhand != null && !offhand.IsWeapon)
                    {
                        this[Slots.OffHand].Invalid = true;
                    }
                }
                else
                {
                    // Specs that can hold an off-hand but do not dual wield may keep a non-weapon
                    // item there; only a weapon is flagged.
                    if (offhand != null && offhand.IsWeapon)
                    {
                        this[Slots.OffHand].Invalid = true;
                    }
                }
            }
            else
            {
                // Specs that cannot use an off-hand get whatever is there flagged Invalid,
                // whatever its type.
                if (this[Slots.OffHand] != null)
                {
                    this[Slots.OffHand].Invalid = true;
                }
            }

            // Iterates over a copy, because clearing a slot removes it from Items.
            foreach (var kvp in Items.ToList())
            {
                var item = kvp.Value;
                // Fills in Slot from the dictionary key, so the item agrees with where it is
                // stored.
                item.Slot = kvp.Key;
                // A slot that charComplete could not resolve is treated as an unknown item and
                // removed through the indexer.
                if (!charComplete.Items.TryGetValue(kvp.Key, out var rawItem))
                {
                    this[kvp.Key] = null;
                    continue;
                }

                // Only items that are still present and resolved reach ValidateItem, so it always
                // receives a non-null raw item from this path.
                ValidateItem(item, rawItem, charComplete, dataRepo);
            }

            if (Professions == null)
            {
                Professions = new Dictionary<ProfessionTypes, int>();
            }
            // Secondary professions are dropped only after the enchant checks in ValidateItem, so
            // during those checks a secondary profession still counts.
            Professions.RemoveWhere(x => x.Key.IsSecondary());
        }

        private void ValidateItem(CharacterItem item, Item rawItem, CharacterComplete charComplete, IWowDataRepository dataRepo)
        {
            if (item == null || rawItem == null)
            {
                return;
            }

            // An enchant missing from charComplete.Enchants is cleared. One that is present but
            // mapped to null is kept unchanged.
            if (item.EnchantId.HasValue)
            {
                if (!charComplete.Enchants.TryGetValue(item.EnchantId.Value, out var ench))
                {
                    item.EnchantId = null;
                }
                else if (ench != null)
                {
                    // An enchant that needs a profession the character lacks, at level 0 or below,
                    // is removed.
                    if (ench.Profession.HasValue && ProfessionLevel(ench.Profession.Value) <= 0)
                    {
                        item.EnchantId = null;
                    }
                }
            }

            if (item.GemIds != null)
            {
                for (var i = 0; i < item.GemIds.Length; i++)
                {
                    var gemId = item.GemIds[i];
                    // Empty strings and "0" already mean an empty socket and are left as they are;
                    // only non-empty ids that are not in charComplete.Gems are replaced.
                    if (!string.IsNullOrEmpty(gemId) && gemId != "0" && !charComplete.Gems.TryGetValue(gemId, out var ench))
                    {
                        // Unknown gems become "0", an empty socket, so the other sockets keep
                        // their positions.
                        item.GemIds[i] = "0";
                    }
                }
            }

            // A raw item without sockets can hold no gems, so any gem list is discarded
            // completely.
            if (rawItem.Sockets == null && item.GemIds != null)
            {
                item.GemIds = null;
            }
            else if (rawItem.Sockets != null)
            {
                // Resizes GemIds to the raw item's socket count, keeping the existing gems in
                // order. Extra gems are dropped and new slots are left null.
                if (item.GemIds == null || item.GemIds.Length != rawItem.Sockets.Length)
                {
                    // Example: gems [a, b, c] on a raw item with 2 sockets become [a, b]. Gems [a]
                    // on an item with 3 sockets become [a, null, null]. The null entries count as
                    // empty sockets, as in the checks above.
                    var gemIds = item.GemIds ?? new string[0];
                    item.GemIds = new string[rawItem.Sockets.Length];
                    for (var i = 0; i < item.GemIds.Length; i++)
                    {
                        if (i < gemIds.Length)
                        {
                            item.GemIds[i] = gemIds[i];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears weapon slots whose type the spec cannot equip. Items are looked up at level 120.
        /// A missing raw item counts as the wrong type, so in most cases the slot is cleared.
        /// </summary>
        public void ValidateWeapons(IWowDataRepository wowRepo)
        {
            // Both raw items are looked up once, before anything is cleared, so removing the main
            // hand below does not change the off-hand check.
            var rawMainHand = this[Slots.MainHand] == null ? null : wowRepo.Item(this[Slots.MainHand], playerLevel: 120);
            var rawOffHand = this[Slots.OffHand] == null ? null : wowRepo.Item(this[Slots.OffHand], playerLevel: 120);
            switch (SubSpec)
            {
                case SubSpecs.DeathKnightBlood:
                case SubSpecs.DeathKnightUnholy:
                    if (rawMainHand?.Subclass != ItemSubclasses.TwoHand)
                    {
                        this[Slots.MainHand] = null;
                    }
                    this[Slots.OffHand] = null;
                    break;
                // Frost only rejects a known two-hander. A main hand that does not resolve stays,
                // and the off-hand is left alone.
                case SubSpecs.DeathKnightFrost:
                    if (rawMainHand?.Subclass == ItemSubclasses.TwoHand)
                    {
                        this[Slots.MainHand] = null;
                    }
                    break;
                // Caster and healer specs lose only an off-hand that is a weapon. Other held items
                // and the main hand are left alone.
                case SubSpecs.DruidBalance:
                case SubSpecs.DruidRestoration:
                case SubSpecs.MageArcane:
                case SubSpecs.MageFire:
                case SubSpecs.MageFrost:
                case SubSpecs.MonkMistweaver:
                case SubSpecs.PaladinHoly:
                case SubSpecs.PriestDiscipline:
                case SubSpecs.PriestHoly:
                case SubSpecs.PriestShadow:
                case SubSpecs.ShamanElemental:
                case SubSpecs.ShamanRestoration:
                case SubSpecs.WarlockAffliction:
                case SubSpecs.WarlockDemonology:
                case SubSpecs.WarlockDestruction:
                    if (rawOffHand?.IsWeapon == true)
                    {
                        this[Slots.OffHand] = null;
                    }
                    break;
                case SubSpecs.DruidFeral:
                case SubSpecs.DruidGuardian:
                    // Artifact weapons keep both slots as they are for these specs.
                    if (rawMainHand?.Quality != ItemQualities.Artifact)
                    {
                        if (rawMainHand?.Subclass != ItemSubclasses.TwoHand)
                        {
                            this[Slots.MainHand] = null;
                        }
                        this[Slots.OffHand] = null;
                    }
                    break;
                // The main hand must be ranged, and the off-hand is always cleared.
                case SubSpecs.HunterBeastMastery:
                case SubSpecs.HunterMarksmanship:
                    if (rawMainHand?.Subclass != ItemSubclasses.Ranged)
                    {
                        this[Slots.MainHand] = null;
                    }
                    this[Slots.OffHand] = null;
                    break;
                case SubSpecs.HunterSurvival:
                    if (rawMainHand?.Subclass != ItemSubclasses.TwoHand)
                    {
                        this[Slots.MainHand] = null;
                    }
                    this[Slots.OffHand] = null;
                    break;
                // A two-handed main hand is removed. The off-hand must resolve to a weapon;
                // otherwise it is cleared, including when it does not resolve.
                case SubSpecs.MonkWindwalker:
                case SubSpecs.ShamanEnhancement:
                    if (rawMainHand?.Subclass == ItemSubclasses.TwoHand)
                    {
                        this[Slots.MainHand] = null;
                    }
                    if (rawOffHand?.IsWeapon != true)
                    {
                        this[Slots.OffHand] = null;
                    }
                    break;
                case SubSpecs.MonkBrewmaster:
                    if (rawMainHand?.Subclass != ItemSubclasses.TwoHand)
                    {
                        this[Slots.MainHand] = null;
                    }
                    this[Slots.OffHand] = null;
                    break;
                // The off-hand must be a shield, and a two-handed main hand is removed.
                case SubSpecs.PaladinProtection:
                case SubSpecs.WarriorProtection:
                    if (rawMainHand?.Subclass == ItemSubclasses.TwoHand)
                    {
                        this[Slots.MainHand] = null;
                    }
                    if (rawOffHand?.Subclass != ItemSubclasses.Shield)
                    {
                        this[Slots.OffHand] = null;
                    }
                    break;
                case SubSpecs.PaladinRetribution:
                    if (rawMainHand?.Subclass != ItemSubclasses.TwoHand)
                    {
                        this[Slots.MainHand] = null;
                    }
                    this[Slots.OffHand] = null;
                    break;
                // Both hands must be daggers; either one that does not resolve is also cleared.
                case SubSpecs.RogueAssassination:
                    if (rawMainHand?.WeaponType != WeaponTypes.Dagger)
                    {
                        this[Slots.MainHand] = null;
                    }
                    if (rawOffHand?.WeaponType != WeaponTypes.Dagger)
                    {
                        this[Slots.OffHand] = null;
                    }
                    break;
                // Outlaw only rejects a dagger main hand. A main hand that does not resolve is
                // kept, and the off-hand is never touched.
                case SubSpecs.RogueOutlaw:
                    if (rawMainHand?.WeaponType == WeaponTypes.Dagger)
                    {
                        this[Slots.MainHand] = null;
                    }
                    break;
                // Only the main hand is checked for Subtlety, and the off-hand is left as it is.
                case SubSpecs.RogueSubtlety:
                    if (rawMainHand?.WeaponType != WeaponTypes.Dagger)
                    {
                        this[Slots.MainHand] = null;
                    }
                    break;
                case SubSpecs.WarriorArms:
                    if (rawMainHand?.Subclass != ItemSubclasses.TwoHand)
                    {
                        this[Slots.MainHand] = null;
                    }
                    this[Slots.OffHand] = null;
                    break;
                // Fury keeps each hand only if it resolves to a two-handed item, so one-handers
                // are cleared from both slots.
                case SubSpecs.WarriorFury:
                    if (rawMainHand?.Subclass != ItemSubclasses.TwoHand)
                    {
                        this[Slots.MainHand] = null;
                    }
                    if (rawOffHand?.Subclass != ItemSubclasses.TwoHand)
                    {
                        this[Slots.OffHand] = null;
                    }
                    break;
                // Demon Hunter specs, and any spec not listed, leave both slots untouched.
                case SubSpecs.DemonHunterHavoc:
                case SubSpecs.DemonHunterVengeance:
                    break;
                default:
                    break;
            }
        }
    }
}
