/*
 * Declares the lookup source for items, enchants, item sets, talent metadata, realm names and
 * gearing strategies. InitializeAsync and the two strategy methods are async, while every item,
 * enchant, set and metadata lookup returns its result directly. Item is overloaded to look up
 * either by a ClassicCharacterItem or by a uniqueId string.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CyvaRa.Wow.Classic.Data
{
    public interface IClassicWowDataRepository
    {
        Task InitializeAsync();

        string EnglishRealm(WowRegions region, string realm);

        ClassicItemVariationData ItemVariations(ClassicItem item);

        /// <summary>
        /// Default arguments such as ClassicWowConstants.PlayerLevel are compiled into each call
        /// site, so callers only pick up a changed value when rebuilt.
        /// </summary>
        List<ClassicItem> ItemList(SubSpecs subspec, ClassicSlots slot, int playerLevel = ClassicWowConstants.PlayerLevel);

        List<ClassicEnchant> EnchantList(SubSpecs subspec, ClassicSlots slot, int playerLevel = ClassicWowConstants.PlayerLevel);

        Task<IEnumerable<ClassicGearingStrategyIndex>> StrategiesAsync(SubSpecs subspec, string username);

        Task<IClassicStrategy> AdaptiveStrategyAsync(SubSpecs subspec, bool aoe, Difficulties diff);

        ClassicItem Item(ClassicCharacterItem desc, int playerLevel = ClassicWowConstants.PlayerLevel, SubSpecs subspec = SubSpecs.None);

        ClassicItem Item(string uniqueId, int playerLevel = ClassicWowConstants.PlayerLevel, SubSpecs subspec = SubSpecs.None);

        ClassicItemMetadata ItemMetadata(int id);

        ClassicItemSet ItemSet(int id);

        ClassicEnchant Enchant(int id, int playerLevel = ClassicWowConstants.PlayerLevel);

        ClassicTalentMetadata[] TalentMetadata(Classes cls);
    }
}
