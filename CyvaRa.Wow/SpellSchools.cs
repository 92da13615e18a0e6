/*
 * Spell schools as bit flags: the seven base schools are single bits from 1 to 64, and every other
 * named member is an OR of some of them.
 */
using System;
namespace CyvaRa.Wow
{
    [Flags]
    public enum SpellSchools
    {
        None = 0,
        Physical = 1,
        Holy = 2,
        Fire = 4,
        Nature = 8,
        Frost = 16,
        Shadow = 32,
        Arcane = 64,
        /// <summary>
        /// Composites are sums of base bits: Frostfire 20 is Frost 16 plus Fire 4, Magic 126 is all
        /// base bits but Physical, and Chaos 127 is all seven.
        /// </summary>
        Frostfire = 20,
        Shadowflame = 36,
        Shadowfrost = 48,
        Chaos = 127,
        Holystrike = 3,
        Flamestrike = 5,
        Holyfire = 6,
        Stormstrike = 9,
        Holystorm = 10,
        Firestorm = 12,
        Froststrike = 17,
        Holyfrost = 18,
        Froststorm = 24,
        Shadowstrike = 33,
        Shadowlight = 34,
        Shadowstorm = 40,
        Spellstrike = 65,
        Divine = 66,
        Spellfire = 68,
        Spellstorm = 72,
        Spellfrost = 80,
        Spellshadow = 96,
        Elemental = 28,
        Chromatic = 124,
        Magic = 126,
    }
}
