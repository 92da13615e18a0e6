/*
 * Declares one repository contract that combines gear, raw data and realm lookups with item, gem
 * and enchant lists per SubSpecs, raw scale, bonus, distribution and curve arrays, and
 * asynchronous storage and lookup of optimizer strategies keyed by id, spec and username.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CyvaRa.Wow
{
  public interface IWowDataRepository : IGearRepository, IRawDataRepository, IRealmRepository
  {
    Task InitializeAsync();
    ItemVariationData ItemVariations(Item item);

    /// <summary>
    /// The playerLevel default of 120 is compiled into each calling assembly, so changing it here
    /// reaches callers only after they are rebuilt.
    /// </summary>
    List<Item> ItemList(SubSpecs subspec, Slots slot, int playerLevel = 120);
    List<Item> GemList(SubSpecs subspec, int playerLevel = 120);
    List<Enchant> EnchantList(SubSpecs subspec, Slots slot, int playerLevel = 120);

    int AzeriteIdToSpellId(int azeriteId);

    double[][] AllRawScaleData();
    Raw.RawBonusId[] RawBonusId(int bonusId);
    int[] RawDistribution(int id);
    double[] RawCurve(int id);


    Task<IOptimizerStrategy> StrategyAsync(string id);
    Task<IEnumerable<GearingStrategyIndex>> StrategiesAsync(SubSpecs subspec, string username);
    Task DeleteStrategyAsync(string id, SubSpecs subspec, string username);
    Task UpdateStrategyAsync<T>(T strategy, bool index = true) where T : IOptimizerStrategy;
    Task<GearingStrategyDisplay> StrategyDisplayAsync(string id, string tals);

    Task<IOptimizerStrategy> SimpleStrategyAsync(string id, SubSpecs subspec, bool aoe);
    Task<IOptimizerStrategy> AdaptiveStrategyAsync(SubSpecs subspec, bool aoe, Difficulties diff, string subtype, string tals);

    TalentInfo TalentInfo(SubSpecs subspec);
  }
}
