/*
 * Declares the asynchronous store for simulator metadata. Game data such as arrays, classes,
 * talents, character sheets, enchants, functions, items, lookups, spells and stats sits under a
 * version string, with get, update and delete members keyed the same way. Bosses and rotations are
 * keyed by username and can also be shared by share id. Generic mechanic members take a type
 * parameter and an optional prefix, and strategy parameters are stored per subspec and boss.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Threading.Tasks;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Data
{
    public interface ISimMetadataRepository
    {
        #region Versions
        /// <summary>
        /// Versions are fetched by their version string but listed per username.
        /// </summary>
        Task<SimVersion> GetVersionAsync(string version);
        Task<IEnumerable<SimVersionIndexEntry>> GetVersionsAsync(string username);
        Task CreateVersionAsync(SimVersion version);
        Task UpdateVersionAsync(SimVersion version);
        /// <summary>
        /// hard defaults to false, so callers must pass true explicitly to get the hard deletion.
        /// </summary>
        Task DeleteVersionAsync(string username, string version, bool hard = false);
        #endregion Versions

        #region References
        /// <summary>
        /// Both mechanics reads need the subspec, the version and a separate versionTimestamp
        /// string, supplied together.
        /// </summary>
        Task<MechanicsCollection> GetMechanicsAsync(SubSpecs subspec, string version, string versionTimestamp);
        Task<EntityReferenceCollection> GetMechanicsReferencesAsync(SubSpecs subspec, string version, string versionTimestamp);
        /// <summary>
        /// source is optional and defaults to null, so a call may name only the two version
        /// strings.
        /// </summary>
        Task CloneMechanicsAsync(string sourceVersion, string destVersion, IWowSimMetadataDatabase source = null);
        Task RequestReferenceUpdateAsync(string version);
        #endregion References


        #region Bosses
        /// <summary>
        /// Bosses are listed per username and versionTimestamp, not by version.
        /// </summary>
        Task<IEnumerable<SimBossDescriptor>> GetBossesAsync(string username, string versionTimestamp);
        #endregion Bosses


        #region Rotations
        Task<IEnumerable<SimRotationDescriptor>> GetRotationsAsync(SubSpecs subspec, string username, string versionTimestamp);
        /// <summary>
        /// The result is a nullable KeyValuePair, so callers must check HasValue before reading the
        /// descriptor and its RotationJson.
        /// </summary>
        Task<KeyValuePair<SimRotationDescriptor, RotationJson>?> GetSharedRotationAsync(string username, string shareId);
        Task<SimRotationDescriptor> GetSharedRotationDescriptorAsync(string shareId);
        /// <summary>
        /// Returns a string, while the lookup and removal members take a shareId string; the
        /// descriptor lookup needs no username.
        /// </summary>
        Task<string> ShareRotationAsync(string username, RotationJson rotation);
        Task AddSharedRotationAsync(string username, string title, string desc, RotationJson rotation);
        Task RemoveSharedRotationAsync(string username, string shareId);
        #endregion Rotations

        #region Shared Bosses
        /// <summary>
        /// Mirrors the shared rotation members for BossJson: a nullable pair result, a string
        /// returned on share, and a descriptor lookup without a username.
        /// </summary>
        Task<KeyValuePair<SimBossDescriptor, BossJson>?> GetSharedBossAsync(string username, string shareId);
        Task<SimBossDescriptor> GetSharedBossDescriptorAsync(string shareId);
        Task<string> ShareBossAsync(string username, BossJson boss);
        Task AddSharedBossAsync(string username, string title, string desc, BossJson boss);
        Task RemoveSharedBossAsync(string username, string shareId);
        #endregion Bosses

        #region Arrays
        Task<ArrayJson> GetArrayAsync(string version, string name);
        /// <summary>
        /// Each Update member in the versioned sections defaults failIfExists to false, so the
        /// stricter behaviour applies only when a caller passes true.
        /// </summary>
        Task UpdateArrayAsync(string version, ArrayJson array, bool failIfExists = false);
        Task DeleteArrayAsync(string version, string name);
        #endregion Arrays

        #region Classes
        Task<ClassJson> GetClassAsync(string version, Classes cls, SubSpecs subspec);
        /// <summary>
        /// The get and delete members take Classes and SubSpecs, but the update takes only the
        /// ClassJson, so its key comes from the object.
        /// </summary>
        Task UpdateClassAsync(string version, ClassJson cls, bool failIfExists = false);
        Task DeleteClassAsync(string version, Classes cls, SubSpecs subspec);
        #endregion Classes

        #region Talents
        /// <summary>
        /// Talent trees and talent tree info are separate entities, each keyed by version and
        /// subspec.
        /// </summary>
        Task<TalentTreeJson> GetTalentTreeAsync(string version, SubSpecs subspec);
        Task UpdateTalentTreeAsync(string version, TalentTreeJson tree, bool failIfExists = false);
        Task DeleteTalentTreeAsync(string version, SubSpecs subspec);
        Task<TalentTreeInfoJson> GetTalentTreeInfoAsync(string version, SubSpecs subspec);
        Task UpdateTalentTreeInfoAsync(string version, TalentTreeInfoJson tree, bool failIfExists = false);
        Task DeleteTalentTreeInfoAsync(string version, SubSpecs subspec);
        #endregion Talents

        #region Character Sheet
        Task<CharacterSheetJson> GetCharacterSheetAsync(string version, SubSpecs subspec);
        Task UpdateCharacterSheetAsync(string version, CharacterSheetJson sheet, bool failIfExists = false);
        Task DeleteCharacterSheetAsync(string version, SubSpecs subspec);
        #endregion Character Sheet

        #region Enchants
        /// <summary>
        /// Enchants, items and spells all use SpellJson; enchants and items are keyed by an int id,
        /// spells by name.
        /// </summary>
        Task<SpellJson> GetEnchantAsync(string version, int id);
        Task UpdateEnchantAsync(string version, SpellJson ench, bool failIfExists = false);
        Task DeleteEnchantAsync(string version, int id);
        #endregion Enchants

        #region Functions
        Task<FuncJson> GetFunctionAsync(string version, string name);
        Task UpdateFunctionAsync(string version, FuncJson func, bool failIfExists = false);
        Task DeleteFunctionAsync(string version, string name);
        #endregion Functions

        #region Items
        Task<SpellJson> GetItemAsync(string version, int id);
        Task UpdateItemAsync(string version, SpellJson item, bool failIfExists = false);
        Task DeleteItemAsync(string version, int id);
        #endregion Items

        #region Lookups
        Task<LookupJson> GetLookupAsync(string version, string name);
        Task UpdateLookupAsync(string version, LookupJson lookup, bool failIfExists = false);
        Task DeleteLookupAsync(string version, string name);
        #endregion Lookups

        #region Spells
        Task<SpellJson> GetSpellAsync(string version, string name);
        Task UpdateSpellAsync(string version, SpellJson spell, bool failIfExists = false);
        Task DeleteSpellAsync(string version, string name);
        #endregion Spells

        #region Stats
        Task<StatJson> GetStatAsync(string version, WowStats stat);
        Task UpdateStatAsync(string version, StatJson stat, bool failIfExists = false);
        Task DeleteStatAsync(string version, WowStats stat);
        #endregion Stats

        #region Boss
        /// <summary>
        /// Boss and rotation entities are keyed by username and name instead of a version string.
        /// </summary>
        Task<BossJson> GetBossAsync(string username, string name);
        Task UpdateBossAsync(string username, BossJson boss, bool failIfExists = false);
        Task DeleteBossAsync(string username, string name);
        #endregion Boss

        #region Rotations
        Task<RotationJson> GetRotationAsync(string username, string name);
        Task UpdateRotationAsync(string username, RotationJson rotation, bool failIfExists = false);
        Task DeleteRotationAsync(string username, string name);
        #endregion Rotations

        #region Other
        /// <summary>
        /// Generic access by version and name with T chosen by the caller; prefix is optional and
        /// defaults to null.
        /// </summary>
        Task<T> GetMechanicAsync<T>(string version, string name, string prefix = null);
        Task UpdateMechanicAsync<T>(string version, string name, T entity, string prefix = null, bool failIfExists = false);
        Task DeleteMechanicAsync<T>(string version, string name, string prefix = null);
        #endregion Other

        #region Parameter Management
        /// <summary>
        /// Reads need a versionTimestamp, but the update takes only subspec, boss and the
        /// parameters.
        /// </summary>
        Task<SimStratParameters> GetFullStrategyParametersAsync(SubSpecs subspec, string boss, string versionTimestamp);
        Task UpdateFullStrategyParametersAsync(SubSpecs subspec, string boss, SimStratParameters stratParams);
        #endregion Parameter Management
    }
}
