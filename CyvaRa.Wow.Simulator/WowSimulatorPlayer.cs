/*
 * Models one simulated character. It turns the character's equipped items, gems, enchants, set
 * pieces, talents and azerite traits into stat totals, then tracks resources, buffs and stat
 * modifiers during a run. Construction parses the gear into fixed totals. Initialize must follow
 * to parse the class formulas and build the power, alternate power and health trackers, and Reset
 * must run before each iteration to clear buff-driven state and rebuild the budgets. Formulas
 * built in CreateStatModifiedDoubleFunction read StatExtra and StatMultiplier, which callers
 * change through IncrementExtra, IncrementExtraRating, AddMult and RemoveMult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using CyvaRa.Wow.Log;
using CyvaRa.Wow.Simulator.Effects;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator
{
    internal class WowSimulatorPlayer
    {
        public int Id;

        private WowSimulator _sim;
        private readonly CharacterProfile _player;
        private readonly CharacterComplete _playerComplete;
        /// <summary>
        /// Summed gear stats from items, gems, socket bonuses, enchants, azerite static stats and
        /// set bonuses. Filled once at construction; afterwards only OverrideGearStats and Reset
        /// replace values.
        /// </summary>
        private Dictionary<WowStats, double> _gear;
        /// <summary>
        /// Snapshot of _gear taken on the first OverrideGearStats call. It stays null until then,
        /// which tells Reset there is nothing to restore.
        /// </summary>
        private Dictionary<WowStats, double> _gearOriginal;
        private int _ilvl;
        private int _weightedIlvl;
        /// <summary>
        /// Zero means no override has happened yet; OverrideGearStats and Reset both test for that
        /// value.
        /// </summary>
        private int _ilvlOriginal;
        private int _weightedIlvlOriginal;

        /// <summary>
        /// Flat stat bonuses added during a run, read by StatExtra and cleared on every Reset.
        /// </summary>
        private Dictionary<WowStats, double> _additional;
        /// <summary>
        /// Extra rating added during a run, which StatRating sums with gear rating; cleared on
        /// every Reset.
        /// </summary>
        private Dictionary<WowStats, double> _rating;

        /// <summary>
        /// Running product of (1 + value) per stat built by AddMult. A missing or zero entry reads
        /// as 1 in StatMultiplier.
        /// </summary>
        private Dictionary<WowStats, double> _multipliers;

        /// <summary>
        /// Per-buff-id breakdown of flat bonuses for the TankStats. It exists only for tanks and
        /// healers and is refilled with empty maps on each Reset.
        /// </summary>
        private Dictionary<WowStats, Dictionary<int, double>> _tankAdditional;

        private Dictionary<WowStats, Dictionary<int, double>> _tankMultipliers;
        private Dictionary<WowStats, Dictionary<int, double>> _tankRating;

        /// <summary>
        /// Movement speed bonuses kept sorted ascending. Only the largest one counts, because
        /// StatMultiplier returns the last element.
        /// </summary>
        private List<double> _moveMultipliers;
        /// <summary>
        /// Sum of movement bonuses from certain enchants and set bonuses. Computed once at
        /// construction and re-added as flat movement speed on every Reset.
        /// </summary>
        private double _gearMovementMultiplier;
        private bool _isGearSpecActive;

        private PowerTracker _powerTracker;
        private PowerTracker _altPowerTracker;
        /// <summary>
        /// Health uses the same tracker type as power, so Health and MaxHealth map to its Power and
        /// MaxPower.
        /// </summary>
        private PowerTracker _healthTracker;

        /// <summary>
        /// Keyed by the packed source and unique id built in AddBuff and GetBuff.
        /// </summary>
        private readonly Dictionary<ulong, BuffEffect> _buffs = new Dictionary<ulong, BuffEffect>();

        /// <summary>
        /// Id of the parsed global cooldown formula, which GlobalCooldownSec runs.
        /// </summary>
        public int GlobalCooldownFunc;
        public int GcdMinMs;

        /// <summary>
        /// Holds each selected talent twice, once by name and once with a Talent prefix, so
        /// HasTalent matches either form.
        /// </summary>
        private HashSet<string> _talents;
        /// <summary>
        /// Maps a set tier to the piece counts whose bonus thresholds are met.
        /// </summary>
        private Dictionary<int, HashSet<int>> _setBonuses;
        private HashSet<string> _items;
        private Dictionary<Slots,string> _slotToItemCodeName;
        private Dictionary<Slots, double> _itemBudgets = new Dictionary<Slots, double>();
        private Dictionary<Slots, double> _effectBudgets = new Dictionary<Slots, double>();
        private Dictionary<Slots, double> _ratingMultipliers = new Dictionary<Slots, double>();
        /// <summary>
        /// Count of each azerite trait name across all items; this count is the plain rank.
        /// </summary>
        private Dictionary<string, int> _azeriteTraits;
        /// <summary>
        /// Slots carrying each trait, with one entry per occurrence, so a trait listed twice on one
        /// item lists that slot twice.
        /// </summary>
        private Dictionary<string, List<Slots>> _azeriteSlots;
        /// <summary>
        /// Trait names in NonLinearAzerites. The budget methods score these with the highest slot
        /// in full and the other slots at half.
        /// </summary>
        private HashSet<string> _weirdAzerites;
        /// <summary>
        /// Budget at the average item level, used as the divisor in EffectiveAzeriteTraitRank. Set
        /// by Reset and by OverrideGearStats.
        /// </summary>
        private double _avgAzeriteBudget;

        public ClassJson Json;
        public TalentTreeJson TalentJson;

        public NpcTask Target;

        private readonly bool _isTank;
        private readonly bool _isHealer;

        /// <summary>
        /// Stats that get per-buff breakdowns. Reset creates an entry for each of them, and the
        /// buffId overloads index those entries directly.
        /// </summary>
        public readonly HashSet<WowStats> TankStats = new HashSet<WowStats>
        {
            WowStats.Armor,
            WowStats.Block,
            WowStats.PhysicalDamageTakenMultiplier,
            WowStats.BonusArmor,
            WowStats.MagicDamageTakenMultiplier,
            WowStats.Dodge,
            WowStats.AutoDamageTakenMultiplier,
            WowStats.Parry,
            WowStats.Stamina,
            WowStats.DamageTakenMultiplier
        };

        public WowSimulatorPlayer(WowSimulator sim, int id, CharacterComplete rawCharacter, TalentTreeJson talentJson, List<SpellJson> spells)
        {
            TalentJson = talentJson;

            Id = id;
            _sim = sim;
            _playerComplete = rawCharacter;
            _player = rawCharacter.Profile.Character;

            _additional = new Dictionary<WowStats, double>();
            _rating = new Dictionary<WowStats, double>();

            _multipliers = new Dictionary<WowStats, double>();
            _moveMultipliers = new List<double>();

            _gear = new Dictionary<WowStats, double>();

            _isTank = _player.SubSpec.IsTank();
            _isHealer = _player.SubSpec.IsHealer();
            // The tank breakdown maps are created only for tank and healer specs. On other specs
            // they stay null, so callers must pass buffId 0 there.
            if (_isTank || _isHealer)
            {
                _tankAdditional = new Dictionary<WowStats, Dictionary<int, double>>();
                _tankMultipliers = new Dictionary<WowStats, Dictionary<int, double>>();
                _tankRating = new Dictionary<WowStats, Dictionary<int, double>>();
            }

            // Gear parsing needs only the raw character and the spell list, so it runs at
            // construction. The class formulas wait for Initialize.
            InitializeInternal(spells);
        }

        private void InitializeInternal(List<SpellJson> spells)
        {
            _talents = new HashSet<string>();
            // Seven talent tiers. A column of 0 means no talent was picked on that tier, and First
            // throws if a picked column has no matching talent.
            for (int tier = 0; tier < 7; tier++)
            {
                int col = _player.Talents[tier];
                if (col > 0)
                {
                    TalentJson talent = TalentJson.Talents.First(x => x.Tier == tier && x.Column == col);
                    _talents.Add(talent.Name);
                    _talents.Add($"Talent{talent.Name}");
                }
            }

            var setCounts = new Dictionary<int, int>();
            _setBonuses = new Dictionary<int, HashSet<int>>();
            _items = new HashSet<string>();
            _slotToItemCodeName = new Dictionary<Slots, string>();
            _ilvl = _playerComplete.AverageItemLevel();
            _azeriteTraits = new Dictionary<string, int>();
            _azeriteSlots = new Dictionary<string, List<Slots>>();
            _weirdAzerites = new HashSet<string>();
            foreach (KeyValuePair<Slots, CharacterItem> kvp in _player.Items)
            {
                // Slots without a resolved item are skipped entirely, so they add no stats, code
                // name, budget or set count.
                if (_playerComplete.Items.TryGetValue(kvp.Key, out Item item))
                {
                    string codeName = Item.ToCodeName(item.Name);
                    _items.Add(codeName);
                    _slotToItemCodeName[kvp.Key] = codeName;

                    // Each trait id is matched to a spell by id, and ids with no spell are
                    // ignored. Repeats of a name raise its rank by one each.
                    foreach (int azeriteId in kvp.Value.Azerite.If())
                    {
                        SpellJson spell = spells.FirstOrDefault(x => x.Id == azeriteId);
                        if (spell != null)
                        {
                            _azeriteTraits.IncrementItem(spell.Name);
                            _azeriteSlots.GetOrAdd(spell.Name).Add(kvp.Key);
                            if (GearConstants.SpellIds.NonLinearAzerites.Contains(spell.Id))
                            {
                                _weirdAzerites.Add(spell.Name);
                            }
                            if (GearConstants.AzeriteStaticStats.TryGetValue(azeriteId, out var stats))
                            {
                                foreach (var stat in stats)
                                {
                                    // A non-negative static value is scaled as a trinket stat. A
                                    // negative one marks a rating: its magnitude is scaled as
                                    // Trinket1 rating at this item's level.
                                    if (stat.Value >= 0)
                                    {
                                        IncrementGear(stat.Key, _sim.DataProvider.ScaleTrinket(item.ItemLevel, stat.Value));
                                    }
                                    else
                                    {
                                        IncrementGear(stat.Key, _sim.DataProvider.ScaleTrinketRating(item.ItemLevel, -stat.Value, Slots.Trinket1));
                                    }
                                }
                            }
                        }
                    }

                    foreach (KeyValuePair<WowStats, int> stat in item.Stats)
                    {
                        IncrementGear(stat.Key, stat.Value);
                    }

                    // Weapon damage goes to a hand-specific stat. A weapon in any other slot adds
                    // no damage.
                    if (item.IsWeapon)
                    {
                        if (kvp.Key == Slots.MainHand)
                        {
                            IncrementGear(WowStats.MainHandDamage, item.Damage);
                        }
                        else if (kvp.Key == Slots.SecondaryHand)
                        {
                            IncrementGear(WowStats.OffHandDamage, item.Damage);
                        }
                    }

                    if (kvp.Value.GemIds != null)
                    {
                        foreach (string gemId in kvp.Value.GemIds)
                        {
                            // Empty or "0" gem ids mark empty sockets and are skipped. Ids with no
                            // gem record are skipped too.
                            if (string.IsNullOrEmpty(gemId) || gemId == "0")
                            {
                                continue;
                            }

                            _playerComplete.Gems.TryGetValue(gemId, out Item gem);
                            if (gem == null)
                            {
                                continue;
                            }

                            foreach (KeyValuePair<WowStats, int> stat in gem.Stats)
                            {
                                IncrementGear(stat.Key, stat.Value);
                            }
                        }
                    }

                    // The character data decides per slot whether the socket bonus is active; the
                    // gems counted above do not decide it.
                    if (_playerComplete.IsSocketBonusActive(kvp.Key))
                    {
                        foreach (KeyValuePair<WowStats, int> stat in item.SocketBonusStats)
                        {
                            IncrementGear(stat.Key, stat.Value);
                        }
                    }

                    Enchant enchant = null;
                    if (kvp.Value.EnchantId != null)
                    {
                        _playerComplete.Enchants.TryGetValue(kvp.Value.EnchantId.Value, out enchant);
                    }
                    if (enchant != null)
                    {
                        foreach (KeyValuePair<WowStats, int> stat in enchant.Stats)
                        {
                            IncrementGear(stat.Key, stat.Value);
                        }

                        // Enchants with these ids add to _gearMovementMultiplier: 0.02 for the
                        // first group and 0.08 for the second. Several such enchants stack by
                        // addition.
                        switch (enchant.Id)
                        {
                            case 5310:
                            case 5311:
                            case 5312:
                            case 5313:
                            case 5314:
                            case 5315:
                                _gearMovementMultiplier += 0.02;
                                break;
                            case 911:
                            case 2939:
                            case 2940:
                            case 3232:
                            case 4062:
                            case 4105:
                            case 4428:
                            case 4429:
                                _gearMovementMultiplier += 0.08;
                                break;
                        }
                    }

                    if (item.SetId != null)
                    {
                        // Pieces are counted per set id here, and bonuses are evaluated only after
                        // all slots are read.
                        setCounts.IncrementItem(item.SetId.Value);
                    }
                }
            }

            // Sets without a tier are ignored. Every threshold met is recorded: five pieces of a
            // set with 2- and 4-piece bonuses records both 2 and 4.
            foreach (KeyValuePair<int, int> kvp in setCounts)
            {
                _playerComplete.ItemSets.TryGetValue(kvp.Key, out ItemSet setJson);
                if (setJson == null || !setJson.Tier.HasValue)
                {
                    continue;
                }

                foreach (int pieces in setJson.Bonuses.Keys)
                {
                    if (kvp.Value >= pieces)
                    {
                        _setBonuses.GetOrAdd(setJson.Tier.Value).Add(pieces);
                        // These cases run once per threshold reached, so a set with two met
                        // thresholds applies its extra effect twice.
                        switch (setJson.Tier.Value)
                        {
                            case -204:
                                _gearMovementMultiplier += 0.05;
                                break;
                            case -205:
                                IncrementGear(WowStats.Intellect, GearConstants.SetSeaSistersIntellect(_player.Level));
                                break;
                            case -207:
                                IncrementGear(WowStats.BlockAmount, GearConstants.SetBrainTrustBlockAmount(_player.Level));
                                break;
                        }
                    }
                }
            }
        }

        public CharacterProfile RawPlayer => _player;
        public CharacterComplete RawPlayerComplete => _playerComplete;

        public PowerTypes PowerType => _powerTracker?.PowerType ?? PowerTypes.None;

        public PowerTypes AlternatePowerType => _altPowerTracker?.PowerType ?? PowerTypes.None;

        /// <summary>
        /// Parses the class formulas into ids and builds the trackers. It must run once before
        /// Reset, which executes _funcBaseHealth.
        /// </summary>
        public void Initialize(ClassJson json)
        {
            Json = json;
            _funcBaseHealth = _sim.Parser.ParseDoubleFormula(null, "basestam", new FormulaJson
            {
                Formula = "BasePrimaryStat(Stamina) * HealthPerStamina(PlayerLevel)",
            });
            _funcExpectedMaxHealth = _sim.Parser.ParseDoubleFormula(null, "ExpectedMaxHealthCalc", Json.ExpectedMaxHealthCalc);
            // When item level changes are allowed, none of these four minimum and start formulas
            // may use the item level variable. If any does, Initialize throws.
            if (_sim.AllowItemLevelChanges)
            {
                var forbiddenProps = new List<FormulaJson>();
                if (json.PowerMin != null)
                {
                    forbiddenProps.Add(json.PowerMin);
                }
                if (json.PowerStart != null)
                {
                    forbiddenProps.Add(json.PowerStart);
                }
                if (json.AlternatePowerMin != null)
                {
                    forbiddenProps.Add(json.AlternatePowerMin);
                }
                if (json.AlternatePowerStart != null)
                {
                    forbiddenProps.Add(json.AlternatePowerStart);
                }

                foreach (FormulaJson forbidden in forbiddenProps)
                {
                    if (forbidden.ContainsItemLevelVariable())
                    {
                        throw new ChillFormatException("Dynamic ilvl is on, but the class definition has a non-dynamic property dependent on ItemScaleCoefficient.");
                    }
                }
            }

            if (json.PowerType != PowerTypes.None)
            {
                SpellIdentifier talent = null;
                // A regen source is created only when the class has a regen formula. The fixed key
                // makes every player share one identifier, registered in both Spells and
                // UniqueSpells.
                if (json.PowerRegenPerSec != null)
                {
                    string key = $"s{-111111111}";
                    if (!_sim.UniqueSpells.TryGetValue(key, out talent))
                    {
                        talent = new SpellIdentifier
                        {
                            Id = _sim.GetNextSpellId(),
                            Name = "Base Power Regen",
                            SpellId = -111111111,
                            Icon = "spell_arcane_arcane01",
                            IsPlayerSpell = true,
                            PowerType = json.PowerType,
                        };
                        _sim.Spells[talent.Id] = _sim.UniqueSpells[key] = talent;
                    }
                }

                // Max and regen go through CreateStatModifiedDoubleFunction, so stat mods apply to
                // them. Min and start are plain formulas.
                _powerTracker = new PowerTracker(
                    _sim,
                    "Player",
                    true,
                    talent,
                    json.PowerType,
                    _sim.Parser.ParseDoubleFormula(null, "PowerMin", json.PowerMin),
                    _sim.Parser.ParseDoubleFormula(null, "PowerStart", json.PowerStart),
                    CreateStatModifiedDoubleFunction(json.PowerMax, "PowerMax", WowStats.MaxPowerMod),
                    CreateStatModifiedDoubleFunction(json.PowerRegenPerSec, "PowerRegenPerSec", WowStats.PowerRegenMod));
            }

            if (json.AlternatePowerType != PowerTypes.None)
            {
                SpellIdentifier talent = null;
                // Mirrors the primary power setup, with its own fixed key, so alternate regen gets
                // a separate shared identifier.
                if (json.AlternatePowerRegenPerSec != null)
                {
                    string key = $"s{-111111112}";
                    if (!_sim.UniqueSpells.TryGetValue(key, out talent))
                    {
                        talent = new SpellIdentifier
                        {
                            Id = _sim.GetNextSpellId(),
                            Name = "Base Alternate Power Regen",
                            SpellId = -111111112,
                            Icon = "spell_arcane_arcane01",
                            IsPlayerSpell = true,
                            PowerType = json.AlternatePowerType,
                        };
                        _sim.Spells[talent.Id] = _sim.UniqueSpells[key] = talent;
                    }
                }

                _altPowerTracker = new PowerTracker(
                    _sim,
                    "Player",
                    true,
                    talent,
                    json.AlternatePowerType,
                    _sim.Parser.ParseDoubleFormula(null, "AlternatePowerMin", json.AlternatePowerMin),
                    _sim.Parser.ParseDoubleFormula(null, "AlternatePowerStart", json.AlternatePowerStart),
                    CreateStatModifiedDoubleFunction(json.AlternatePowerMax, "AlternatePowerMax", WowStats.MaxAlternatePowerMod),
                    CreateStatModifiedDoubleFunction(json.AlternatePowerRegenPerSec, "AlternatePowerRegenPerSec", WowStats.AlternatePowerRegenMod));
            }

            // The health tracker has no regen source and no min formula. Its start and max are
            // both the rounded TotalMaxHealth, and its regen is -1, the same id
            // CreateStatModifiedDoubleFunction returns for a missing formula.
            _healthTracker = new PowerTracker(
                _sim,
                "Player",
                false,
                null,
                PowerTypes.Health,
                _sim.Parser.ParseDoubleFormula(null, "HealthMin", null),
                _sim.Parser.ParseDoubleFormula(null, "HealthMax", new FormulaJson { Formula = "Round(TotalMaxHealth, 0)" }),
                _sim.Parser.ParseDoubleFormula(null, "HealthMax", new FormulaJson { Formula = "Round(TotalMaxHealth, 0)" }),
                -1);

            // The GCD formula is scaled by spell speed before parsing. A class minimum of 0.75 s
            // becomes a GcdMinMs of 750; without one, the SimConstants default applies.
            FormulaJson formula = SpellAction.ModifyFormulaBySpellSpeed("GcdSec", json.GcdSec);
            GlobalCooldownFunc = _sim.Parser.ParseDoubleFormula(null, "GcdSec", formula);
            if (Json.MinGcdSec > 0)
            {
                GcdMinMs = Convert.ToInt32(Json.MinGcdSec * 1000);
            }
            else
            {
                GcdMinMs = SimConstants.GCD_MIN;
            }
        }

        /// <summary>
        /// Returns the player to its start-of-run state. This undoes OverrideGearStats, so
        /// overrides must be applied after Reset to affect a run.
        /// </summary>
        public void Reset()
        {
            Target = null;
            if (_gearOriginal != null)
            {
                _gear = new Dictionary<WowStats, double>(_gearOriginal);
            }
            if (_ilvlOriginal != 0)
            {
                _ilvl = _ilvlOriginal;
                _weightedIlvl = _weightedIlvlOriginal;
            }
            // Budget at the current item level, after any restore above.
            _avgAzeriteBudget = _sim.DataProvider.Budget(_ilvl, 0);

            _additional.Clear();
            _rating.Clear();
            _multipliers.Clear();
            _moveMultipliers.Clear();
            _isGearSpecActive = false;

            // Base health is recomputed each run because tanks multiply it below.
            _baseHealth = _sim.ExecuteDoubleFormula(_funcBaseHealth);
            if (_isTank || _isHealer)
            {
                _tankAdditional.Clear();
                _tankMultipliers.Clear();
                _tankRating.Clear();
                foreach (WowStats stat in TankStats)
                {
                    _tankAdditional[stat] = new Dictionary<int, double>();
                    _tankMultipliers[stat] = new Dictionary<int, double>();
                    _tankRating[stat] = new Dictionary<int, double>();
                }

                if (_isTank)
                {
                    // Each spec buff value compounds: 0.10 and 0.05 turn 1000 into 1000 × 1.10 ×
                    // 1.05 = 1155.
                    foreach (KeyValuePair<WowStats, double[]> item in StatConstants.BaseHealthBuffs()[_player.SubSpec])
                    {
                        foreach (double value in item.Value)
                        {
                            _baseHealth *= (1.0 + value);
                        }
                    }
                    // The tank weighted item level comes from the equipped items here, replacing
                    // the value restored above.
                    _weightedIlvl = (int)StatConstants.GetWeightedItemLevel(_player.SubSpec, _playerComplete.Items, _sim.DataProvider);
                    _expectedStaminaBudget = _sim.DataProvider.Budget(_weightedIlvl, 0);
                }
            }

            foreach (BuffEffect buff in _buffs.Values)
            {
                buff.Reset();
            }

            _isGearSpecActive = _playerComplete.IsGearSpecializationActive();
            if (_isGearSpecActive)
            {
                // Gear specialization adds a 5% multiplier to the spec's listed stat through
                // AddMult, so it compounds with later multipliers.
                AddMult(GearConstants.GearSpecStat[_player.SubSpec], .05);
            }

            // Gear movement speed is re-added here because _additional was cleared above.
            if (_gearMovementMultiplier > 0)
            {
                IncrementExtra(WowStats.MovementSpeed, _gearMovementMultiplier);
            }

            // Per-slot budgets are rebuilt from each item's own level, not from an overridden
            // average. They feed the azerite budget methods.
            _itemBudgets.Clear();
            _effectBudgets.Clear();
            _ratingMultipliers.Clear();
            foreach (KeyValuePair<Slots,CharacterItem> kvp in _player.Items)
            {
                if (_playerComplete.Items.TryGetValue(kvp.Key, out Item item))
                {
                    _itemBudgets[kvp.Key] = _sim.DataProvider.Budget(item.ItemLevel, 0);
                    _effectBudgets[kvp.Key] = _sim.DataProvider.EffectBudget(item.ItemLevel);
                    _ratingMultipliers[kvp.Key] = WowConstants.GetRatingMultiplierByIlvl(kvp.Key, item.ItemLevel);
                }
            }

            _powerTracker?.Reset();
            _altPowerTracker?.Reset();
            // The health tracker exists for every player; the power trackers exist only when the
            // class defines those power types.
            _healthTracker.Reset();
        }

        /// <summary>
        /// Replaces, rather than adds to, gear stat values. The first call snapshots the originals
        /// for Reset, and an ilvl of 0 or less leaves item level untouched.
        /// </summary>
        public void OverrideGearStats(Dictionary<WowStats, double> overrides, int ilvl, double weightedIlvl)
        {
            if (_gearOriginal == null)
            {
                _gearOriginal = new Dictionary<WowStats, double>(_gear);
            }
            if (_ilvlOriginal == 0)
            {
                _ilvlOriginal = _ilvl;
                _weightedIlvlOriginal = _weightedIlvl;
            }

            foreach(KeyValuePair<WowStats, double> kvp in overrides)
            {
                _gear[kvp.Key] = kvp.Value;
            }
            if (ilvl > 0)
            {
                _ilvl = ilvl;
                _avgAzeriteBudget = _sim.DataProvider.Budget(_ilvl, 0);
                if (_isTank)
                {
                    _weightedIlvl = (int)weightedIlvl;
                    // For tanks, a weighted level of 0 is derived from the plain item level
                    // instead.
                    if (_weightedIlvl == 0)
                    {
                        _weightedIlvl = (int)StatConstants.GetWeightedItemLevel(_player.SubSpec, _ilvl, _sim.DataProvider);
                    }
                    _expectedStaminaBudget = _sim.DataProvider.Budget(_weightedIlvl, 0);
                }
            }
        }

        /// <summary>
        /// Shared empty item that Gear returns for empty slots.
        /// </summary>
        public static readonly Item NullItem = new Item();

        public int AverageItemLevel() => _ilvl;

        public double ExpectedMaxHealth()
        {
            return _sim.ExecuteDoubleFormula(_funcExpectedMaxHealth);
        }

        public double ExpectedStaminaBudget() => _expectedStaminaBudget;

        public double WeightedAverageItemLevel() => _weightedIlvl;

        /// <summary>
        /// The power methods return 0 when the class has no primary power.
        /// </summary>
        public double Power() => _powerTracker?.Power() ?? 0;

        internal double DebugPower() => _powerTracker?.DebugPower() ?? 0;

        public double MaxPower() => _powerTracker?.MaxPower() ?? 0;

        public double PowerRegen() => _powerTracker?.PowerRegen() ?? 0;

        public double PowerToMax() => _powerTracker == null ? 0 : _powerTracker.MaxPower() - _powerTracker.Power();

        /// <summary>
        /// With no regen, the full fight duration stands in for never reaching max. Example: max
        /// 100, power 40 and regen 10 give 6 s. Rune trackers compute their own time in
        /// milliseconds.
        /// </summary>
        public double PowerSecToMax()
        {
            if (_powerTracker == null)
            {
                return 0;
            }
            double regen = _powerTracker.PowerRegen();
            if (regen <= 0)
            {
                return _sim.FightDurationSec();
            }
            if (_powerTracker.PowerType == PowerTypes.Runes)
            {
                return _powerTracker.TimeToRunesMs(_powerTracker.MaxPower(), regen) / 1000d;
            }
            return (_powerTracker.MaxPower() - _powerTracker.Power()) / regen;
        }

        /// <summary>
        /// Example: threshold 50, power 30 and regen 4 give (50 − 30) / 4 = 5 s.
        /// </summary>
        public double PowerSecToThreshold(double threshold)
        {
            if (_powerTracker == null)
            {
                return 0;
            }
            double power = _powerTracker.Power();
            // Returns 0 when power is at or above the threshold.
            if (power >= threshold)
            {
                return 0;
            }
            double regen = _powerTracker.PowerRegen();
            if (regen <= 0)
            {
                return _sim.FightDurationSec();
            }
            if (_powerTracker.PowerType == PowerTypes.Runes)
            {
                // The rune tracker works in milliseconds, converted here to seconds like the other
                // branches.
                return _powerTracker.TimeToRunesMs(threshold, regen) / 1000d;
            }
            // Power is below the threshold here, so the result is positive.
            return ((threshold - power) / regen);
        }

        /// <summary>
        /// Requires a primary power tracker. For non-rune power it returns the whole simulation
        /// duration.
        /// </summary>
        public int TimeToRunesMs(double threshold, double regen = 0)
        {
            if (_powerTracker.PowerType != PowerTypes.Runes)
            {
                return _sim.DurationMs;
            }
            return _powerTracker.TimeToRunesMs(threshold, regen);
        }

        public double AlternatePower() => _altPowerTracker?.Power() ?? 0;

        public double MaxAlternatePower() => _altPowerTracker?.MaxPower() ?? 0;

        public double AlternatePowerRegen() => _altPowerTracker?.PowerRegen() ?? 0;

        public double AlternatePowerToMax() => _altPowerTracker == null ? 0 : _altPowerTracker.MaxPower() - _altPowerTracker.Power();

        /// <summary>
        /// The health methods rely on Initialize having created the health tracker.
        /// </summary>
        public double Health() => _healthTracker.Power();

        public double BaseHealth() => _baseHealth;

        public double MaxHealth() => _healthTracker.MaxPower();

        public double HealthToMax() => _healthTracker.MaxPower() - _healthTracker.Power();

        public double HealthPercent() => _healthTracker.Power() / _healthTracker.MaxPower();

        public double StatGear(WowStats stat)
        {
            return GetGear(stat);
        }

        /// <summary>
        /// Returns 0 for stats with no extra bonus.
        /// </summary>
        public double StatExtra(WowStats stat) => _additional.TryGetValue(stat, out double value) ? value : 0;

        /// <summary>
        /// Adds gear and extra rating, then applies the stat's multiplier stat with rounding, but
        /// only when that multiplier is above 1. Example: 1000 + 200 with 1.05 gives 1260; a
        /// multiplier of 1 or less leaves 1200 unrounded.
        /// </summary>
        public double StatRating(WowStats stat)
        {
            double gear = GetGear(stat);
            double extra = GetExtraRating(stat);
            double rating = gear + extra;
            double mult = StatMultiplier(stat.ToMultiplierStat());
            if (mult > 1)
            {
                rating = Math.Round(rating * mult);
            }
            return rating;
        }

        /// <summary>
        /// Movement speed returns the largest bonus, or 0 when there is none; every other stat
        /// defaults to 1.
        /// </summary>
        public double StatMultiplier(WowStats stat)
        {
            if (stat == WowStats.MovementSpeed)
            {
                if (_moveMultipliers.Count == 0)
                {
                    return 0;
                }
                return _moveMultipliers[_moveMultipliers.Count - 1];
            }
            _multipliers.TryGetValue(stat, out double mult);
            if (mult != 0)
            {
                return mult;
            }
            return 1;
        }

        /// <summary>
        /// Never returns null; empty slots give NullItem.
        /// </summary>
        public Item Gear(Slots slot)
        {
            if (!_playerComplete.Items.TryGetValue(slot, out Item i))
            {
                return NullItem;
            }
            return i;
        }

        public bool HasItem(string codeName)
        {
            return _items.Contains(codeName);
        }

        /// <summary>
        /// Returns null for a slot with no item.
        /// </summary>
        public string ItemCodeName(Slots slot)
        {
            _slotToItemCodeName.TryGetValue(slot, out string name);
            return name;
        }
        
        /// <summary>
        /// Returns 0 for a slot with no item, or before Reset fills the budgets. The same holds for
        /// the two methods below.
        /// </summary>
        public double ItemBudget(Slots slot)
        {
            _itemBudgets.TryGetValue(slot, out double val);
            return val;
        }
        public double ItemEffectBudget(Slots slot)
        {
            _effectBudgets.TryGetValue(slot, out double val);
            return val;
        }
        public double ItemRatingMultiplier(Slots slot)
        {
            _ratingMultipliers.TryGetValue(slot, out double val);
            return val;
        }

        public Classes Class() => _player.Class;

        public SubSpecs SubSpec() => _player.SubSpec;

        public bool IsStrengthSpec() => StatConstants.PrimaryStatBySpec[_player.SubSpec] == WowStats.Strength;

        public bool IsAgilitySpec() => StatConstants.PrimaryStatBySpec[_player.SubSpec] == WowStats.Agility;

        public bool IsIntellectSpec() => StatConstants.PrimaryStatBySpec[_player.SubSpec] == WowStats.Intellect;

        public bool IsTank() => _isTank;

        public bool IsHealer() => _player.SubSpec.IsHealer();

        public bool IsDps() => _player.SubSpec.IsDps();

        public bool IsMelee() => _player.SubSpec.IsMelee();

        /// <summary>
        /// A Warlock never counts as dual-wielding, whatever the spec says.
        /// </summary>
        public bool IsDualWielding() => _player.Class != Classes.Warlock && _player.SubSpec.IsDualWielder();

        public double PlayerLevel() => _player.Level;

        public Races Race() => _player.Race;

        public Factions Faction() => _player.Faction;

        /// <summary>
        /// Re-evaluated on every call, so changes in the values the formula reads take effect at
        /// once.
        /// </summary>
        public double GlobalCooldownSec()
        {
            return _sim.ExecuteDoubleFormula(GlobalCooldownFunc);
        }

        public bool HasTalent(string name) => _talents.Contains(name);

        public double AzeriteTraitRank(string name) => _azeriteTraits.TryGetValue(name, out int count) ? count : 0;

        /// <summary>
        /// Weighs each copy by its item budget relative to the average budget. Example: budgets 300
        /// and 330 with an average of 310 give 630 / 310 ≈ 2.03, which rounds to 2. Needs Reset to
        /// have filled _itemBudgets and _avgAzeriteBudget.
        /// </summary>
        public double EffectiveAzeriteTraitRank(string name)
        {
            double effectiveCount = 0;

            if (_azeriteSlots.TryGetValue(name, out List<Slots> slotList))
            {
                foreach (Slots slot in slotList)
                {
                    effectiveCount += _itemBudgets[slot];
                }
            }

            return Math.Round(effectiveCount / _avgAzeriteBudget);
        }

        /// <summary>
        /// For non-linear traits, the largest rounded slot value counts in full and each other slot
        /// counts at half, rounded. Example: coefficient 0.5 with budgets 300, 280 and 260 gives
        /// 150 + 70 + 65 = 285, where linear gives 420. If no slot is positive, baseSlot keeps the
        /// invalid marker and every slot is halved.
        /// </summary>
        public double AzeriteItemBudget(string name, double coefficient)
        {
            double rank = 0;

            if (_azeriteSlots.TryGetValue(name, out List<Slots> slotList))
            {
                if (_weirdAzerites.Contains(name))
                {
                    Slots baseSlot = (Slots)100; // invalid slot
                    foreach (Slots slot in slotList)
                    {
                        double newRank = Math.Round(coefficient * _itemBudgets[slot]);
                        if (newRank > rank)
                        {
                            rank = newRank;
                            baseSlot = slot;
                        }
                    }
                    foreach (Slots slot in slotList)
                    {
                        if (slot != baseSlot)
                        {
                            rank += Math.Round(coefficient * _itemBudgets[slot] / 2);
                        }
                    }
                }
                else
                {
                    foreach (Slots slot in slotList)
                    {
                        rank += Math.Round(coefficient * _itemBudgets[slot]);
                    }
                }
            }

            return rank;
        }

        /// <summary>
        /// Same scoring as AzeriteItemBudget, but over the effect budgets that Reset fills.
        /// </summary>
        public double AzeriteItemEffectBudget(string name, double coefficient)
        {
            double rank = 0;

            if (_azeriteSlots.TryGetValue(name, out List<Slots> slotList))
            {
                if (_weirdAzerites.Contains(name))
                {
                    Slots baseSlot = (Slots)100; // invalid slot
                    foreach (Slots slot in slotList)
                    {
                        double newRank = Math.Round(coefficient * _effectBudgets[slot]);
                        if (newRank > rank)
                        {
                            rank = newRank;
                            baseSlot = slot;
                        }
                    }
                    foreach (Slots slot in slotList)
                    {
                        if (slot != baseSlot)
                        {
                            rank += Math.Round(coefficient * _effectBudgets[slot] / 2);
                        }
                    }
                }
                else
                {
                    foreach (Slots slot in slotList)
                    {
                        rank += Math.Round(coefficient * _effectBudgets[slot]);
                    }
                }
            }

            return rank;
        }

        /// <summary>
        /// Same pattern, with values from ApplyRatingMultiplier using each slot's budget and rating
        /// multiplier. Only the halved values are rounded here.
        /// </summary>
        public double AzeriteItemRatingBudget(string name, double coefficient)
        {
            double rank = 0;

            if (_azeriteSlots.TryGetValue(name, out List<Slots> slotList))
            {
                if (_weirdAzerites.Contains(name))
                {
                    Slots baseSlot = (Slots)100; // invalid slot
                    foreach (Slots slot in slotList)
                    {
                        double newRank = WowConstants.ApplyRatingMultiplier(coefficient, _itemBudgets[slot], _ratingMultipliers[slot]);
                        if (newRank > rank)
                        {
                            rank = newRank;
                            baseSlot = slot;
                        }
                    }
                    foreach (Slots slot in slotList)
                    {
                        if (slot != baseSlot)
                        {
                            rank += Math.Round(WowConstants.ApplyRatingMultiplier(coefficient, _itemBudgets[slot], _ratingMultipliers[slot]) / 2);
                        }
                    }
                }
                else
                {
                    foreach (Slots slot in slotList)
                    {
                        rank += WowConstants.ApplyRatingMultiplier(coefficient, _itemBudgets[slot], _ratingMultipliers[slot]);
                    }
                }
            }

            return rank;
        }

        /// <summary>
        /// The bonus argument is the piece count recorded in InitializeInternal.
        /// </summary>
        public bool HasSetBonus(int tier, int bonus) => _setBonuses.TryGetValue(tier, out HashSet<int> set) && set.Contains(bonus);

        /// <summary>
        /// Returns the tracker's result, or 0 when the class has no primary power.
        /// </summary>
        public double AddPower(double amt) => _powerTracker?.AddPower(amt) ?? 0;

        public void UpdatePowerRegen() => _powerTracker?.UpdatePowerRegen();

        public void AddAltPower(double amt) => _altPowerTracker?.AddPower(amt);

        public void UpdateAltPowerRegen() => _altPowerTracker?.UpdatePowerRegen();

        /// <summary>
        /// Reaching 0 health or less ends the simulation through Terminate, after a log entry when
        /// logging is on.
        /// </summary>
        public void AddHealth(double amt)
        {
            _healthTracker.AddPower(amt);
            if (_healthTracker.Power() <= 0)
            {
                if (_sim.IsLoggingEnabled)
                {
                    _sim.LogInfoEvent("+Dead", "Ran out of health.");
                }
                _sim.Terminate();
            }
        }

        /// <summary>
        /// The return values are discarded; only the reads matter.
        /// </summary>
        public void FinalizeResourceTracking()
        {
            Power();
            AlternatePower();
        }

        public void AddBuff(BuffEffect effect)
        {
            // Packs the source id above bit 30 and the unique id below it. Example: source 2 and
            // unique 5 give 2 × 2^30 + 5 = 2147483653. Pairs stay distinct while the unique id
            // fits in 30 bits, and re-adding a pair replaces the stored buff.
            ulong uniqueKey = (uint)effect.UniqueId | ((ulong)(uint)effect.SourceId << 30);
            _buffs[uniqueKey] = effect;
        }

        public BuffEffect GetBuff(int sourceId, int uniqueId)
        {
            // Uses the same packing as AddBuff; returns null when the pair is absent.
            ulong uniqueKey = (uint)uniqueId | ((ulong)(uint)sourceId << 30);
            _buffs.TryGetValue(uniqueKey, out BuffEffect effect);
            return effect;
        }

        /// <summary>
        /// Returns a live view of the dictionary. Adding a buff while enumerating it throws
        /// InvalidOperationException.
        /// </summary>
        public IEnumerable<BuffEffect> GetBuffs()
        {
            return _buffs.Values;
        }

        /// <summary>
        /// true flags depletion and false flags capping. The proc is silently dropped when the
        /// matching tracker is missing, and any other trigger type throws.
        /// </summary>
        public void AddProc(Proc proc, ProcTriggerTypes type)
        {
            switch(type)
            {
                case ProcTriggerTypes.PowerDepeleted:
                    _powerTracker?.AddProc(proc, true);
                    break;
                case ProcTriggerTypes.PowerCapped:
                    _powerTracker?.AddProc(proc, false);
                    break;
                case ProcTriggerTypes.AlternatePowerDepleted:
                    _altPowerTracker?.AddProc(proc, true);
                    break;
                case ProcTriggerTypes.AlternatePowerCapped:
                    _altPowerTracker?.AddProc(proc, false);
                    break;
                default:
                    throw new ChillFormatException($"The specified proc trigger type is not implemented for players: {type}");
            }
        }

        /// <summary>
        /// Always updates the flat total. With a buffId it also records the per-buff value, and a
        /// negative val removes that buff's entry instead. This needs a stat from TankStats on a
        /// tank or healer.
        /// </summary>
        public void IncrementExtra(WowStats stat, double val, int buffId = 0)
        {
            _additional.IncrementItem(stat, val);

            if (buffId != 0)
            {
                if (val < 0)
                {
                    _tankAdditional[stat].Remove(buffId);
                }
                else
                {
                    _tankAdditional[stat][buffId] = val;
                }
            }
        }

        private double GetExtraRating(WowStats stat)
        {
            _rating.TryGetValue(stat, out double val);
            return val;
        }

        /// <summary>
        /// Same bookkeeping as IncrementExtra, applied to the rating totals and the per-buff rating
        /// map.
        /// </summary>
        public void IncrementExtraRating(WowStats stat, double val, int buffId = 0)
        {
            _rating.IncrementItem(stat, val);

            if (buffId != 0)
            {
                if (val < 0)
                {
                    _tankRating[stat].Remove(buffId);
                }
                else
                {
                    _tankRating[stat][buffId] = val;
                }
            }
        }

        /// <summary>
        /// Movement bonuses are appended and re-sorted. Other stats compound: 0.05 then 0.10 gives
        /// 1.05 × 1.10 = 1.155. The per-buff value is recorded only when buffId is nonzero.
        /// </summary>
        public void AddMult(WowStats stat, double val, int buffId = 0)
        {
            if (stat == WowStats.MovementSpeed)
            {
                _moveMultipliers.Add(val);
                _moveMultipliers.Sort();
            }
            else
            {
                _multipliers[stat] = StatMultiplier(stat) * (1 + val);
                if (buffId != 0)
                {
                    _tankMultipliers[stat][buffId] = val;
                }
            }
        }

        /// <summary>
        /// Divides out (1 + val), exactly reversing a matching AddMult: 1.155 / 1.10 = 1.05. For
        /// movement, only the first equal value is removed.
        /// </summary>
        public void RemoveMult(WowStats stat, double val, int buffId = 0)
        {
            if (stat == WowStats.MovementSpeed)
            {
                for (int i = 0; i < _moveMultipliers.Count; i++)
                {
                    if (_moveMultipliers[i] == val)
                    {
                        _moveMultipliers.RemoveAt(i);
                        break;
                    }
                }
            }
            else
            {
                _multipliers[stat] = StatMultiplier(stat) / (1 + val);
                if (buffId != 0)
                {
                    _tankMultipliers[stat].Remove(buffId);
                }
            }
        }

        /// <summary>
        /// These throw for stats outside TankStats, and on specs without tank maps the fields are
        /// null.
        /// </summary>
        public Dictionary<int,double> GetTankExtraRatingBuff(WowStats stat) => _tankRating[stat];
        public Dictionary<int, double> GetTankExtraBuff(WowStats stat) => _tankAdditional[stat];

        public Dictionary<int, double> GetTankMultBuff(WowStats stat) => _tankMultipliers[stat];

        /// <summary>
        /// Returns 0 for stats no gear provides.
        /// </summary>
        public double GetGear(WowStats stat)
        {
            _gear.TryGetValue(stat, out double val);
            return val;
        }

        private void IncrementGear(WowStats stat, double val)
        {
            _gear.IncrementItem(stat, val);
        }

        /// <summary>
        /// The formula id is parsed in Initialize, and the value is recomputed on every Reset.
        /// </summary>
        private int _funcBaseHealth;
        private double _baseHealth;

        private int _funcExpectedMaxHealth;
        /// <summary>
        /// Set only for tanks, in Reset and OverrideGearStats; it stays 0 for other specs.
        /// </summary>
        private double _expectedStaminaBudget;

        /// <summary>
        /// Returns -1 for a missing formula. Otherwise it appends ret = (ret + StatExtra(stat)) *
        /// StatMultiplier(stat) to the parsed formula. Example: a base of 100, extra 20 and
        /// multiplier 1.1 give 132. The two flags tell the parser whether this is primary or
        /// alternate regen.
        /// </summary>
        private int CreateStatModifiedDoubleFunction(FormulaJson formula, string name, WowStats stat)
        {
            if (formula == null)
            {
                return -1;
            }
            Type thisType = GetType();
            return _sim.Parser.ParseDoubleFormula(null, name, formula, null,
                stat == WowStats.PowerRegenMod,
                stat == WowStats.AlternatePowerRegenMod,
                (ret, locals, calls) =>
                {
                    var list = new List<Expression>();

                    // The call target comes from the "__sim" local's Player member when the
                    // formula runs, not from this instance.
                    MemberExpression playerExpr = Expression.PropertyOrField(locals["__sim"], "Player");
                    Expression propExpr;

                    MethodInfo get_stat_extra = thisType.GetMethod("StatExtra");
                    List<Expression> args = new List<Expression>
                    {
                        Expression.Constant(stat),
                    };
                    propExpr = Expression.Call(playerExpr, get_stat_extra, args);
                    // Each call is recorded in calls by name with its argument list.
                    calls.Add(new KeyValuePair<string, List<Expression>>("StatExtra", args));
                    propExpr = Expression.Add(ret, propExpr);
                    MethodInfo get_stat_mult = thisType.GetMethod("StatMultiplier");
                    args = new List<Expression>
                    {
                        Expression.Constant(stat),
                    };
                    MethodCallExpression multProp = Expression.Call(playerExpr, get_stat_mult, args);
                    calls.Add(new KeyValuePair<string, List<Expression>>("StatMultiplier", args));
                    propExpr = Expression.Multiply(propExpr, multProp);
                    propExpr = Expression.Assign(ret, propExpr);
                    list.Add(propExpr);

                    return list;
                },
                string.Format("{0}_{1}_{2}", nameof(WowSimulatorPlayer), stat, nameof(CreateStatModifiedDoubleFunction)));
        }
    }
}
