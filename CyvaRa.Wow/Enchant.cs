/*
 * Holds one enchant's data, including identity, slots, stats, scaling, class and profession limits
 * and materials, and turns it into short labels and a display quality. Clone gives the copy its
 * own collections. ToSummaryString drives both SummaryString and ToAddonDisplayText.
 * SummaryQuality combines SummaryString, IsRelevant, Classes and IsExpensive to pick a tier.
 */
using System.Collections.Generic;
using System.Linq;

namespace CyvaRa.Wow
{
    public class Enchant
    {
        public int Id { get; set; }
        public int ItemId { get; set; }
        public int SpellId { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Slots and Stats start as empty collections, which lets Clone and ToSummaryString read
        /// them without null checks.
        /// </summary>
        public HashSet<Slots> Slots { get; set; } = new HashSet<Slots>();
        public Dictionary<WowStats, int> Stats { get; set; } = new Dictionary<WowStats, int>();

        public string Icon { get; set; }
        public ItemSubclasses? Subclass { get; set; }
        public ProfessionTypes? Profession { get; set; }
        /// <summary>
        /// Classes has no default and may be null, so Clone and SummaryQuality both guard against
        /// null.
        /// </summary>
        public HashSet<Classes> Classes { get; set; }
        public int ProfessionLevel { get; set; }
        public string EnchantString { get; set; }
        public string Description { get; set; }

        public TooltipPreParser.PreParsedTooltip[] TooltipLines { get; set; }

        /// <summary>
        /// Example: If base value 20, +30% at ilevel 810 -> 20 * (30 / 100) = 6. That's the scale value.
        /// </summary>
        public Dictionary<WowStats, double> ScaleValues { get; set; }
        /// <summary>
        /// Scale value is increased by 10, every X item levels. If ilevel is 40 ilevels above minlevel, then 4 * 10 = 40 extra. Value is the X.
        /// </summary>
        public int ScaleType { get; set; }
        public int ScaleMinLevel { get; set; }
        public int ScaleMaxLevel { get; set; }

        //user info
        public bool IsRelevant { get; set; }
        public Dictionary<int, int> Materials { get; set; } //<itemId,quantity>
        public int? MaxItemLevel { get; set; }

        public Enchant Clone()
        {
            // MemberwiseClone copies references shallowly, so each following step swaps in a new
            // collection. The TooltipLines array is not replaced and stays shared between the copy
            // and the source.
            var enchant = (Enchant)MemberwiseClone();
            enchant.Slots = new HashSet<Slots>(Slots);
            if (Classes != null)
                enchant.Classes = new HashSet<Classes>(Classes);
            enchant.Stats = new Dictionary<WowStats, int>(Stats);
            if (ScaleValues != null)
                enchant.ScaleValues = new Dictionary<WowStats, double>(ScaleValues);
            if (Materials != null)
                enchant.Materials = new Dictionary<int, int>(Materials);
            return enchant;
        }

        public override string ToString()
        {
            return Id + " " + EnchantString;
        }

        public bool IsRunSpeed()
        {
            // EnchantString and Description are both null-checked; a null in either counts as not
            // run speed.
            return EnchantString != null && EnchantString.ToLower().Contains("speed") && Description != null && Description.ToLower().Contains("movement speed");
        }

        /// <summary>
        /// A null Materials counts as not expensive. Otherwise the enchant is expensive only when
        /// its materials include the VeiledCrystal item id, whatever the quantity.
        /// </summary>
        public bool IsExpensive()
        {
            if (Materials?.ContainsKey(GearConstants.ItemIds.VeiledCrystal) ?? false)
                return true;
            return false;
        }

        public string ToAddonDisplayText()
        {
            // A null or empty EnchantString gives an empty result, even when Id has a fixed short
            // label below.
            if (string.IsNullOrEmpty(EnchantString))
                return "";
            return ToSummaryString(true);
        }

        public string SummaryString => ToSummaryString(false);

        private string ToSummaryString(bool addon)
        {
            // Known ids return fixed labels first, so their stats, run speed and the addon flag
            // are never consulted.
            switch (Id)
            {
                case (int)EnchantIds.RuneOfRazorice: return "Razor";
                case (int)EnchantIds.RuneOfTheFallenCrusader: return "FC";
                case (int)EnchantIds.RuneOfTheStoneskinGargoyle: return "Stone";
                case (int)EnchantIds.DeadlyNavigation: return "Crit";
                case (int)EnchantIds.GaleForceStriking: return "Gale";
                case (int)EnchantIds.MasterfulNavigation: return "Mastery";
                case (int)EnchantIds.QuickNavigation: return "Haste";
                case (int)EnchantIds.Siphoning: return "Siphon";
                case (int)EnchantIds.StalwartNavigation: return "Armor";
                case (int)EnchantIds.CoastalSurge: return "Coast";
                case (int)EnchantIds.TorrentOfElements: return "Torrent";
                case (int)EnchantIds.VersatileNavigation: return "Vers";
                case (int)EnchantIds.CrowsNestScope: return "Crow";
                case (int)EnchantIds.MoneliteScopeOfAlacrity: return "Monelite";
                case (int)EnchantIds.FrostLacedAmmunition: return "Frost";
                case (int)EnchantIds.IncendiaryAmmunition: return "Incend";
                default:
                    if (addon)
                    {
                        // OrderBy on a bool puts stats whose IsSecondary is false before those
                        // where it is true. Each entry reads as value then token, and entries are
                        // joined with commas.
                        var str = string.Join(", ", Stats.OrderBy(a => a.Key.IsSecondary()).Select(a => a.Value + " " + a.Key.ToToken()));
                        if (IsRunSpeed())
                            str += ", Run Speed";
                        // With no stats and no run speed, the raw EnchantString is used as the
                        // addon text.
                        if (string.IsNullOrEmpty(str))
                            str = EnchantString;
                        return str;
                    }
                    // Outside the addon path only a single-stat enchant gets a label. Zero or
                    // several stats give an empty string.
                    if (Stats.Count == 1)
                        return Stats.Keys.First().ToShortDisplayText();
                    return "";
            }
        }

        public ItemQualities SummaryQuality
        {
            get
            {
                // Irrelevant enchants, and any without a summary label, are Common before class or
                // cost is looked at.
                if (!IsRelevant || SummaryString == "")
                    return ItemQualities.Common;
                // A DeathKnight class entry yields Epic before cost is checked.
                if (Classes?.Contains(CyvaRa.Wow.Classes.DeathKnight) ?? false)
                    return ItemQualities.Epic; //no more run speed
                // Every other relevant, labelled enchant is Rare unless IsExpensive holds, which
                // makes it Epic.
                if (IsExpensive() == false)
                    return ItemQualities.Rare;
                return ItemQualities.Epic;
            }
        }
    }
}
