/*
 * Holds a saved sim setup (character profiles, single-run parameters, optional batch parameters)
 * and normalizes it in place. RequiresClient decides from the sequence type, the presence of batch
 * parameters and the error target whether a run needs the client. ValidateAsync validates the
 * parameters, then rewrites BatchParameters to suit the sequence type: it clears them, replaces
 * them with generated ones, or validates custom ones, and it forces output levels along the way.
 * OptimizeForRun acts only on custom sequences. It drops each combo dimension (talents, items,
 * azerite, enchants) whose choices only repeat what the active character already has, so those
 * combinations are not simulated. The static helpers build storage keys from the username and id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyvaRa.Wow.Simulator.Data;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Config
{
    /*Rows with the same PK but different SKs can target the same blob causing a conflict, so SK is set to the blob ID itself; that's why there's an Id property (also, because it got added after Name, when it was determined by user uploads, which it is no longer).*/
    public class SimSetup
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Username { get; set; }

        public DateTime LastUpdated { get; set; }

        public SpecProfileCollection ProfileCollection { get; set; }

        public WowSimulatorParameters Parameters { get; set; }

        public SimBatchParameters BatchParameters { get; set; }

        /// <summary>
        /// The partition key is the username and the row key is the setup id; the blob path joins
        /// them, e.g. user "u1" and id "x1" give "u1/x1".
        /// </summary>
        public static string Partition(string username) => username;

        public static string Row(string id) => id;

        public static string BlobId(string username, string id) => username + "/" + id;

        /// <summary>
        /// True for any sequence type other than None, for any batch parameters, or for an error
        /// target strictly between 0 and 0.25; e.g. 0.1 gives true, while 0.25 and 0 give false.
        /// </summary>
        public bool RequiresClient()
        {
            if (Parameters.SequenceType != SimSequenceTypes.None || BatchParameters != null)
            {
                return true;
            }
            if (Parameters.ErrorTarget > 0 && Parameters.ErrorTarget < 0.25)
            {
                return true;
            }

            return false;
        }

        //this can update params- it should be run client side to check
        /// <summary>
        /// Validate a SimSetup.
        /// </summary>
        public async Task ValidateAsync(bool forRun, IWowDataRepository wowRepo, ISimMetadataRepository metaRepo, IWowVersionService verSvc)
        {
            // Parameters must be non-null; they are validated before the batch settings are
            // rewritten below.
            Parameters.Validate();
            if (Parameters.SequenceType == SimSequenceTypes.None)
            {
                // With no sequence, any supplied batch parameters are discarded.
                BatchParameters = null;
            }
            else
            {
                // Sequence types not handled in the switch keep their batch parameters, but with
                // output forced to ResultOnly.
                if (Parameters.SequenceType != SimSequenceTypes.Custom)
                {
                    if (BatchParameters != null)
                    {
                        BatchParameters.BatchOutputLevel = SimOutputLevels.ResultOnly;
                    }
                }
                if (Parameters.SequenceType != SimSequenceTypes.None)
                {
                    Parameters.OutputLevel = SimOutputLevels.ResultOnly;
                }
                switch (Parameters.SequenceType)
                {
                    case SimSequenceTypes.TankParameters:
                        // Reads the existing BatchParameters, so this sequence type needs them to
                        // be present; only the two tank-centre settings carry over into the fresh
                        // batch.
                        var tpam = new SimBatchParameters
                        {
                            BatchOutputLevel = SimOutputLevels.ResultOnly,
                            TankParamCenter = BatchParameters.TankParamCenter,
                            TankParamCenterOnIlvl = BatchParameters.TankParamCenterOnIlvl
                        };
                        BatchParameters = tpam;
                        break;
                    case SimSequenceTypes.GearingStrategy:
                        var gpam = new SimBatchParameters
                        {
                            BatchOutputLevel = SimOutputLevels.ResultOnly
                        };
                        // Gearing strategies accept only the Auto error metric.
                        if (Parameters.ErrorMetric != GearingStrategyMetrics.Auto)
                        {
                            throw new ChillFormatException("Auto is the only suppored Error Metric for gearing strategies.");
                        }
                        BossJson bossToSim;
                        // Unlike run setup, a boss that can't be found is tolerated here:
                        // bossToSim stays null and the AoE flag defaults to false.
                        if (Parameters.Boss.StartsWith("share,"))
                        {
                            var p = await metaRepo.GetSharedBossAsync(null, Parameters.Boss.Split(',')[1]);
                            bossToSim = p?.Value;
                        }
                        else
                        {
                            bossToSim = await metaRepo.GetBossAsync(Parameters.Username, Parameters.Boss);
                        }

                        var subSpec = ProfileCollection.ActiveProfile().Character.SubSpec;
                        // Any previous strat parameters are passed in along with the sub-spec, the
                        // boss name and the AoE flag.
                        gpam.StratParameters = await SimStratParameters.CreateAsync(subSpec, Parameters.Boss, bossToSim?.IsAoe ?? false, BatchParameters?.StratParameters, metaRepo, verSvc);
                        if (gpam.StratParameters.ManualTankSettings)
                        {
                            // With manual settings both bounds must be positive and the max must
                            // be at most 1285; e.g. min 300 and max 1285 pass, max 1286 fails, and
                            // min is not checked against max.
                            if (gpam.StratParameters.StatIlvlMin <= 0 || gpam.StratParameters.StatIlvlMax <= 0 || gpam.StratParameters.StatIlvlMax > 1285)
                            {
                                throw new ChillFormatException($"If using manual tank/healer settings, you must specify the stat min/max ilvl, and it cannot exceed {1285}.");
                            }
                        }
                        BatchParameters = gpam;
                        break;
                    case SimSequenceTypes.Custom:
                        // Custom sequences need BatchParameters to be present; the single-run
                        // output level then takes the batch output level, overriding the
                        // ResultOnly set above.
                        BatchParameters.Validate();
                        Parameters.OutputLevel = BatchParameters.BatchOutputLevel; // this *will* be output by the sim, and leave some to suppress
                        break;
                }
            }
        }

        // used only by SimHost to optimize setups for the rotation that will actually be run -- i.e., if any item was set back to its current equipped ID, we assume that the user doesn't want us to sim with it, and we can save ourselves the work
        public void OptimizeForRun(IWowDataRepository wowRepo)
        {
            // Does nothing unless the sequence is Custom and the batch, combo modes, parameters
            // and active profile all exist.
            if (BatchParameters == null || BatchParameters.ComboModes == null || Parameters == null || Parameters.SequenceType != SimSequenceTypes.Custom || ProfileCollection == null || ProfileCollection.ActiveProfile() == null)
            {
                return;
            }

            var player = ProfileCollection.ActiveProfile().Character;

            if (BatchParameters.ComboModes.TryGetValue(SimBatchComboTypes.Talents, out SimBatchComboModes combo) && combo == SimBatchComboModes.All)
            {
                if (BatchParameters.TalentCombos == null)
                {
                    BatchParameters.ComboModes.Remove(SimBatchComboTypes.Talents);
                }
                else
                {
                    bool aff = false;
                    // Talent rows 0 to 6 are checked; the dimension stays only if some row offers
                    // a talent other than the character's current one, e.g. {0:{2}} with talent 2
                    // already in row 0 is dropped.
                    for (int lvl = 0; lvl < 7; lvl++)
                    {
                        if (BatchParameters.TalentCombos.TryGetValue(lvl, out HashSet<int> hs) && hs.Any(x => x != player.Talents[lvl]))
                        {
                            aff = true;
                            break;
                        }
                    }
                    if (!aff)
                    {
                        BatchParameters.ComboModes.Remove(SimBatchComboTypes.Talents);
                        BatchParameters.TalentCombos = null;
                    }
                }
            }

            if (BatchParameters.ComboModes.TryGetValue(SimBatchComboTypes.Items, out combo) &&
                (combo == SimBatchComboModes.All || combo == SimBatchComboModes.Isolate))
            {
                if (BatchParameters.Items == null)
                {
                    BatchParameters.ComboModes.Remove(SimBatchComboTypes.Items);
                }
                else
                {
                    var aff = false;
                    // Iterates over a snapshot because matching slots are removed from Items
                    // during the loop.
                    foreach (var kv in BatchParameters.Items.ToList())
                    {
                        var slot = kv.Key;
                        // An empty slot compares as "0", so a single choice of "0" for it counts
                        // as unchanged.
                        var setKey = player[slot]?.UniqueId ?? "0";
                        // More than one choice always keeps the dimension; a slot with an empty
                        // choice set is neither kept as a difference nor removed.
                        if (kv.Value.Count > 1)
                        {
                            aff = true;
                        }
                        else if (kv.Value.Count == 1)
                        {
                            string newItemKey = kv.Value.First();
                            // For azerite slots the chosen key is rewritten with its ilvl bonus id
                            // before it is compared with the equipped key.
                            if (newItemKey != setKey && GearConstants.AzeriteSlots.Contains(slot))
                            {
                                var tkey = newItemKey;
                                var tItem = wowRepo.Item(tkey, player.Level, player.SubSpec);
                                newItemKey = BonusIds.SetAzeriteIlvlBonusId(null, tkey, tItem); // when optimizing for run, we need to match the key to the args (with ilvl set)
                            }
                            if (newItemKey != setKey)
                            {
                                aff = true;
                            }
                            else
                            {
                                // A single choice equal to the equipped item is removed, so only
                                // the slots that differ remain.
                                BatchParameters.Items.Remove(slot);
                            }
                        }
                    }
                    if (!aff)
                    {
                        BatchParameters.ComboModes.Remove(SimBatchComboTypes.Items);
                        BatchParameters.Items = null;
                    }
                }
            }

            if (BatchParameters.ComboModes.TryGetValue(SimBatchComboTypes.Azerite, out combo) && combo == SimBatchComboModes.All)
            {
                if (BatchParameters.AzeriteCombos == null)
                {
                    BatchParameters.ComboModes.Remove(SimBatchComboTypes.Azerite);
                }
                else
                {
                    var allEquipped = new HashSet<string>();
                    bool aff = false;
                    // Each equipped azerite item is matched under both its raw key and its
                    // ilvl-bonus key, raw key first; both forms go into allEquipped.
                    foreach (var slot in GearConstants.AzeriteSlots)
                    {
                        var eqId = player[slot]?.UniqueId;
                        if (eqId == null)
                        {
                            continue;
                        }
                        allEquipped.Add(eqId);
                        var eqItem = wowRepo.Item(eqId, player.Level, player.SubSpec);
                        var altEqId = BonusIds.SetAzeriteIlvlBonusId(null, eqId, eqItem);
                        allEquipped.Add(altEqId);
                        if (!BatchParameters.AzeriteCombos.TryGetValue(eqId, out int[][] traitIdsSets))
                        {
                            BatchParameters.AzeriteCombos.TryGetValue(altEqId, out traitIdsSets);
                        }
                        if (traitIdsSets != null)
                        {
                            // Any trait position with more than one option means real
                            // combinations, so the dimension stays.
                            if (traitIdsSets.Any(x => x.Length > 1))
                            {
                                aff = true;
                            }
                            else
                            {
                                var selectedTraitIds = new HashSet<int>();
                                foreach (var arr in traitIdsSets)
                                {
                                    selectedTraitIds.AddRange(arr.Where(x => x > 0));
                                }
                                var equipped = player[slot]?.Azerite ?? new HashSet<int>();
                                // The selected positive trait ids must exactly match the equipped
                                // set; e.g. with {10,20} equipped, selecting {10} (fewer) or
                                // {10,30} (30 not equipped) keeps the dimension.
                                if (selectedTraitIds.Any(x => !equipped.Contains(x)) || selectedTraitIds.Count < equipped.Count)
                                {
                                    aff = true;
                                }
                                else if (BatchParameters.Items != null && BatchParameters.Items.ContainsKey(slot))
                                {
                                    aff = true;
                                }
                                else
                                {
                                    // Both key forms are removed so neither leaves a leftover
                                    // entry.
                                    BatchParameters.AzeriteCombos.Remove(eqId);
                                    BatchParameters.AzeriteCombos.Remove(altEqId);
                                }
                            }
                        }
                    }
                    // Combos left for items that aren't currently equipped keep the dimension,
                    // since they describe gear not being worn.
                    if (!aff && BatchParameters.AzeriteCombos.Any(x => !allEquipped.Contains(x.Key)))
                    {
                        aff = true;
                    }
                    if (!aff)
                    {
                        BatchParameters.ComboModes.Remove(SimBatchComboTypes.Azerite);
                        BatchParameters.AzeriteCombos = null;
                    }
                }
            }

            if (BatchParameters.ComboModes.TryGetValue(SimBatchComboTypes.Enchants, out combo) && combo == SimBatchComboModes.All)
            {
                if (BatchParameters.Enchants == null)
                {
                    BatchParameters.ComboModes.Remove(SimBatchComboTypes.Enchants);
                    // Returning here is the same as skipping, because enchants are the last
                    // dimension checked.
                    return;
                }

                bool aff = false;
                // Only weapon slots are compared; enchant choices for any other slot don't keep
                // the dimension.
                foreach (var slot in GearConstants.WeaponSlots)
                {
                    // A missing item or enchant counts as 0, so a lone choice of 0 for that slot
                    // counts as unchanged.
                    var eqEnchId = player[slot]?.EnchantId ?? 0;
                    if (BatchParameters.Enchants.TryGetValue(slot, out HashSet<int> possibles))
                    {
                        if (possibles.Count > 1)
                        {
                            aff = true;
                            break;
                        }
                        else if (possibles.Count == 1 && possibles.First() != eqEnchId)
                        {
                            aff = true;
                            break;
                        }
                    }
                }
                if (!aff)
                {
                    BatchParameters.ComboModes.Remove(SimBatchComboTypes.Enchants);
                    BatchParameters.Enchants = null;
                }
            }
        }
    }
}
