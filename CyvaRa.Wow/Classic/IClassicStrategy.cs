/*
 * Describes one weighting strategy for a SubSpecs and ClassRoles. It covers per-stat weights and
 * caps, an Intercept, and special weights for sets, enchants, trinkets and trinket combos, listed
 * by ClassicSpecialWeightTypes. The Parse…Key methods turn an object key back into ids;
 * ParseEnchantKey, for example, yields the (mhEnchantId, ohEnchantId) pair that GetEnchantWeight
 * takes. StrategyVersion is the only settable property.
 */
using System.Collections.Generic;

namespace CyvaRa.Wow.Classic
{
    public interface IClassicStrategy
    {
        SubSpecs SubSpec { get; }
        ClassRoles Role { get; }
        int StrategyVersion { get; set; }
        string Username { get; }
        string Id { get; }

        int GetWeight(ClassicWowStats stat);
        int GetWeightCapped(ClassicWowStats stat);
        int GetCap(ClassicWowStats stat);
        int Intercept { get; }

        ClassicSpecialWeightValue GetSimpleSetWeight(int tier, int threshold);
        ClassicSpecialWeightValue GetEnchantWeight(int mhEnchantId, int ohEnchantId);
        ClassicSpecialWeightValue GetTrinketWeight(int itemId, int ilvl);
        ClassicSpecialWeightValue GetTrinketComboWeight(IEnumerable<int> itemIds);
        /// <summary>
        /// Because types is params, ListWeights(ilvl) with no types passes an empty array, not
        /// null.
        /// </summary>
        IEnumerable<ClassicSpecialWeightValue> ListWeights(int ilvl, params ClassicSpecialWeightTypes[] types);
        bool HasWeightOfType(ClassicSpecialWeightTypes type);

        (int setId, int threshold) ParseSimpleSetKey(object key);
        (int mhEnchantId, int ohEnchantId) ParseEnchantKey(object key);
        int ParseTrinketKey(object key);
        List<int> ParseTrinketComboKey(object key);

        // optimizer and rankings
        Dictionary<string, ClassicFlatWeightModes> FlatWeights { get; }
        Dictionary<string, int> UseTrinketDurations { get; }
        Dictionary<string, int> UseTrinketCooldowns { get; }
    }
}
