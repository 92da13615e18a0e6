/*
 * Describes one enchant: its ids, the slots and classes it applies to, its stat bonuses, its
 * materials and its text, and derives display strings and a quality tier from these. The addon
 * text is built from Stats, adds "Run Speed" when IsRunSpeed holds and falls back to
 * EnchantString. SummaryString instead trims Name. SummaryQuality combines IsRelevant,
 * SummaryString and IsExpensive to pick Common, Uncommon or Rare.
 */
using System.Collections.Generic;
using System.Linq;

namespace CyvaRa.Wow.Classic
{
    public class ClassicEnchant
    {
        public int Id { get; set; }
        public int ItemId { get; set; }
        public int SpellId { get; set; }
        public string Name { get; set; }
        public string Icon { get; set; }

        public ItemSubclasses? Subclass { get; set; }

        public ProfessionTypes? Profession { get; set; }

        public HashSet<Classes> Classes { get; set; }

        public int ProfessionLevel { get; set; }

        public string EnchantString { get; set; }

        public string Description { get; set; }

        public bool? IsRelevant { get; set; }

        /// <summary>
        /// Slots and Stats start as empty collections, which lets Clone copy them without a null
        /// check; Classes and Materials have no initializer and may be null.
        /// </summary>
        public HashSet<ClassicSlots> Slots { get; set; } = new HashSet<ClassicSlots>();

        public Dictionary<ClassicWowStats, int> Stats { get; set; } = new Dictionary<ClassicWowStats, int>();

        public Dictionary<int, int> Materials { get; set; }

        public int? MaxItemLevel { get; set; }

        public ClassicReleasePhases ReleasePhase { get; set; }

        public ClassicEnchant Clone()
        {
            // The four collections get new instances so a clone can be edited without changing the
            // original; Classes and Materials are copied only when present and otherwise stay
            // null.
            var enchant = (ClassicEnchant)MemberwiseClone();
            enchant.Slots = new HashSet<ClassicSlots>(Slots);
            if (Classes != null)
            {
                enchant.Classes = new HashSet<Classes>(Classes);
            }
            enchant.Stats = new Dictionary<ClassicWowStats, int>(Stats);
            if (Materials != null)
            {
                enchant.Materials = new Dictionary<int, int>(Materials);
            }
            return enchant;
        }

        public override string ToString()
        {
            return Id + " " + EnchantString;
        }

        public bool IsRunSpeed()
        {
            // Needs both the enchant string and the description to mention speed and movement; a
            // null in either counts as not run speed.
            return EnchantString != null && EnchantString.ToLower().Contains("speed") && Description != null && Description.ToLower().Contains("move");
        }

        public bool IsExpensive()
        {
            // True only when Materials has the key 20725; a null Materials dictionary gives false.
            return Materials?.ContainsKey(20725) ?? false;
        }

        public string ToAddonDisplayText()
        {
            // A null or empty EnchantString gives "" here even when Stats has entries.
            if (string.IsNullOrEmpty(EnchantString))
            {
                return "";
            }
            return ToSummaryString(true);
        }

        public string SummaryString => ToSummaryString();

        private string ToSummaryString(bool addon = false)
        {
            if (addon)
            {
                // Entries are sorted by enum value and each becomes the amount followed by the
                // stat token, e.g. Agility 7 gives "7 _Agility_".
                var summaryString = string.Join(", ", Stats.OrderBy(x => x.Key).Select(a => a.Value + " " + a.Key.ToToken()));

                if (IsRunSpeed())
                {
                    summaryString += ", Run Speed";
                }
                // The raw EnchantString is used only when there are no stats and the run-speed
                // check failed.
                if (string.IsNullOrEmpty(summaryString))
                {
                    summaryString = EnchantString;
                }
                return summaryString;
            }
            else
            {
                // Keeps the text after the first '-', e.g. "Enchant Boots - Minor Speed" gives
                // "Minor Speed"; with no '-', IndexOf returns -1, so the whole Name is kept,
                // trimmed.
                return Name.Substring(Name.IndexOf('-') + 1).Trim();
            }
        }

        public ItemQualities SummaryQuality
        {
            get
            {
                // This reads the Name-based SummaryString, not the addon text; only an explicit
                // false counts here, and a null IsRelevant falls through to the material check.
                if (IsRelevant == false || SummaryString == "")
                {
                    return ItemQualities.Common;
                }
                if (!IsExpensive())
                {
                    return ItemQualities.Uncommon;
                }
                return ItemQualities.Rare;
            }
        }
    }
}
