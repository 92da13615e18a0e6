/*
 * Glyph holds one glyph's data, and its two static helpers turn a display name into keys.
 * GlyphToIdentifier gives a lower-case identifier joined by underscores, and GlyphToCodeName
 * builds a PascalCase name from that identifier, so any change to the identifier rules also
 * changes code names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CyvaRa.Wow
{
    public class Glyph
    {
        public const int SPIRIT_OF_REDEMPTION_DUPLICATE = 42409;
        public string Id { get; set; }
        public int SpellId { get; set; }
        public int ItemId { get; set; }
        public string Name { get; set; }
        public string Icon { get; set; }
        public string ItemIcon { get; set; }

        public Classes Class { get; set; }
        public int ItemLevel { get; set; }
        public string Description { get; set; }
        public bool IsMinor { get; set; }

        public string Identifier { get; set; }
        public string CodeName { get; set; }
        public int ExclusiveGroup { get; set; }

        public HashSet<Specs> Specs { get; set; }

        public override string ToString()
        {
            return Id + " " + Name;
        }

        public static string GlyphToIdentifier(string name, int itemId)
        {
            string identifier = name.ToLower();
            // The longer prefix is tested first because "glyph of the ..." also starts with "glyph
            // of". Example: "Glyph of the Long Word!" lowers to "glyph of the long word!", loses
            // 12 characters, trims to "long word!", drops "!" and becomes "long_word". A null name
            // throws on ToLower.
            if (identifier.StartsWith("glyph of the"))
            {
                identifier = identifier.Substring(12);
            }
            else if (identifier.StartsWith("glyph of"))
            {
                identifier = identifier.Substring(8);
            }
            else if (identifier.StartsWith("glyph"))
            {
                identifier = identifier.Substring(5);
            }
            identifier = identifier.Trim();
            // Punctuation is removed before runs of whitespace collapse to one underscore, so "x -
            // y" ends as "x_y".
            identifier = _simcReg.Replace(identifier, "");
            identifier = _simcRegSpace.Replace(identifier, "_");

            // This item id replaces whatever identifier the name produced.
            if (itemId == 42970)
            {
                identifier = "hemorrhaging_veins";
            }

            return identifier;
        }

        static readonly Regex _simcReg = new Regex(@"[^a-zA-Z0-9\s]", RegexOptions.IgnoreCase);
        static readonly Regex _simcRegSpace = new Regex(@"\s+", RegexOptions.IgnoreCase);

        public static string GlyphToCodeName(string name, int itemId)
        {
            if (itemId == SPIRIT_OF_REDEMPTION_DUPLICATE)
            {
                return "SpiritOfRedemption2";
            }

            var identifier = GlyphToIdentifier(name, itemId);

            // The first character of each section is upper-cased, so "long_word" becomes
            // "LongWord"; an empty section, as from an empty identifier, makes x[0] throw.
            var sections = identifier.Split('_');
            return string.Join("", sections.Select((x) => char.ToUpper(x[0]) + x.Substring(1)));
        }
    }
}
