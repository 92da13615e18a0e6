/*
 * Simulates computer-controlled healers that heal the player and allies during a simulated fight.
 * Each HealerTask turns the boss's healer rules, or built-in tank defaults, into an ordered array
 * of HealerRule objects. It then runs as a self-rescheduling simulator task that alternates two
 * phases. In the choose phase it picks the first rule that has a valid ally target. In the settle
 * phase, run a short anticipation delay later, it lands any finished cast and starts the chosen
 * one. HealerRule holds a rule's cooldown and its heal-event windows, and creates HealState
 * objects per ally to track HoT ticks, damage-reduction buffs and absorb shields. Reset must run
 * before Start in each fight, because it sets the healing multiplier and the timers that Start and
 * OnExecute rely on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa;
using CyvaRa.OpenSource;
using CyvaRa.Wow.Log;
using CyvaRa.Wow.Log.Events;
using CyvaRa.Wow.Simulator;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Data;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator
{

    partial class HealerTask : WowSimulatorTask
    {
        /// <summary>
        /// Fallback for the boss's base item level when BossJson.BaseItemLevel is zero or negative;
        /// it also becomes the tank healer's item level when no ally item level is given.
        /// </summary>
        public const int DEFAULT_BASE_ILVL = 357;

        /// <summary>
        /// Built-in rules used only for tank healers, and only when the boss defines no rules for
        /// any tank healer. List order is priority order, because OnExecute takes the first rule
        /// whose Try finds an ally. The use thresholds rise down the list (0.3, 0.5, 0.57, 0.72),
        /// so the bigger heals are checked first and win when health is low.
        /// </summary>
        private static readonly List<BossHealerRuleJson> _defaultTankRules = new List<BossHealerRuleJson>
        {
            new BossHealerRuleJson
            {
                // An existing "Ai" prefix on a name is kept as it is; Initialize adds the prefix
                // only to names that lack it.
                Name = "AiBuddyBigSave",
                Title = "Buddy Big Save!",
                Type = AllyHealTypes.Direct,
                IsDirect = true,
                Healing =  new FormulaJson
                {
                    Formula = "Random(65000, 80000)"
                },
                CritChance = new FormulaJson
                {
                    Formula = "0"
                },
                CooldownSec = new FormulaJson
                {
                    Formula = "85"
                },
                CastTimeSec = new FormulaJson
                {
                    Formula = "0"
                },
                UseCondition = new FormulaJson
                {
                    Formula = "AllyHealthPercent <= 0.3 + RandomFloat * 0.06"
                },
                Healers = new HashSet<AllyHealers>
                {
                    AllyHealers.TankHealer1, AllyHealers.TankHealer2, AllyHealers.TankHealer3
                }
            },
            new BossHealerRuleJson
            {
                Name = "AiBuddyBig",
                Title = "Buddy Big!",
                Type = AllyHealTypes.Direct,
                IsDirect = true,
                Healing = new FormulaJson
                {
                    Formula = "Random(40000, 50000)"
                },
                CritChance = new FormulaJson
                {
                    Formula = "0.15"
                },
                CooldownSec = new FormulaJson
                {
                    Formula = "30"
                },
                CastTimeSec = new FormulaJson
                {
                    Formula = "0"
                },
                UseCondition = new FormulaJson
                {
                    Formula = "AllyHealthPercent <= 0.5 + RandomFloat * 0.06"
                },
                Healers = new HashSet<AllyHealers>
                {
                    AllyHealers.TankHealer1, AllyHealers.TankHealer2, AllyHealers.TankHealer3
                }
            },
            new BossHealerRuleJson
            {
                Name = "AiBuddyHeal",
                Title = "Buddy Heal",
                Type = AllyHealTypes.Direct,
                IsDirect = true,
                Healing = new FormulaJson
                {
                    Formula = "Random(14500, 18500)"
                },
                CritChance = new FormulaJson
                {
                    Formula = "0.15"
                },
                CastTimeSec = new FormulaJson
                {
                    Formula = "1.1 + RandomFloat * 0.3"
                },
                UseCondition = new FormulaJson
                {
                    Formula = "AllyHealthPercent <= 0.57 + RandomFloat * 0.06"
                },
                Healers = new HashSet<AllyHealers>
                {
                    AllyHealers.TankHealer1, AllyHealers.TankHealer2
                }
            },
            new BossHealerRuleJson
            {
                Name = "AiBuddyHotter",
                Title = "Buddy HoTter",
                Type = AllyHealTypes.Hot,
                IsBackground = true,
                Healing = new FormulaJson
                {
                    Formula = "2000"
                },
                CritChance = new FormulaJson
                {
                    Formula = "0.15"
                },
                DurationSec = new FormulaJson
                {
                    Formula = "18"
                },
                IntervalSec = new FormulaJson
                {
                    Formula = "2"
                },
                UseCondition = new FormulaJson
                {
                    Formula = "AllyHealthPercent <= 0.72 + RandomFloat * 0.06"
                },
                Healers = new HashSet<AllyHealers>
                {
                    AllyHealers.TankHealer1
                }
            },
            new BossHealerRuleJson
            {
                Name = "AiBuddyHot",
                Title = "Buddy HoT",
                Type = AllyHealTypes.Hot,
                IsBackground = true,
                Healing = new FormulaJson
                {
                    Formula = "3000"
                },
                CritChance = new FormulaJson
                {
                    Formula = "0.15"
                },
                DurationSec = new FormulaJson
                {
                    Formula = "16"
                },
                IntervalSec = new FormulaJson
                {
                    Formula = "2"
                },
                AllyInjuredFilter = AllyInjuredFilters.All,
                Healers = new HashSet<AllyHealers>
                {
                    AllyHealers.TankHealer1, AllyHealers.TankHealer2, AllyHealers.TankHealer3,
                    AllyHealers.TankHealer4
                }
            }
        };

        /// <summary>
        /// Empty, so a non-tank healer that falls back to defaults ends up with no rules and Start
        /// never schedules it.
        /// </summary>
        private static readonly List<BossHealerRuleJson> _defaultHealRules = new List<BossHealerRuleJson>
        {
        };

        public AllyHealers Healer;             //< The healer instance.
        public UnitIdentifier Identifier;      //< The identifier info, as a player.

        private bool _isTank;                  //< Whether this is a tank healer that taunts the boss.
        private HealerRule[] _rules;           //< The array of healing rules, sorted by priority.
        private int _ilvl;                     //< The item level for this healer.
        private int _scriptIlvl;               //< The item level for this healer that was parsed from a script.
        private int _baseIlvl;                 //< The boss's healing item level.
        private double _healMult;              //< The healing multiplier.
        /// <summary>
        /// The sign of this value picks the next OnExecute phase. Any value other than -1 means the
        /// next run chooses a heal. -1 means the next run settles the cast that was chosen.
        /// </summary>
        private int _anticipateMs;             //< The amount of ms through the cast to take the heal. -1 for needing a check.
        private HealerRule _chosenHeal;        //< The heal that was chosen to cast first.
        private AllyTask _chosenAlly;          //< The ally that was chosen to heal first.
        private HealerRule _scheduledHeal;     //< The heal that finished casting after anticipation and will heal its target now.
        private AllyTask _scheduledAlly;       //< The ally that finished casting after anticipation and will be healed now.
        private Proc[] _receivedProcs;         //< The collection of HealReceived procs associated with this healer.
        private Proc[] _allyReceivedProcs;     //< The collection of AllyHealReceived procs associated with this healer.
        private bool _init;                    //< Whether the proc arrays have been sorted.

        /// <summary>
        /// Public constructor.
        /// </summary>
        public HealerTask(AllyHealers healer, WowSimulator sim, BossJson boss, WowSimulatorParameters parameters)
            : base(sim)
        {
            // Initialize registers a unit and spell identifiers with the simulator, so each
            // HealerTask adds entries to _sim.Units and possibly _sim.Spells.
            Initialize(healer, boss, parameters);
        }

        /// <summary>
        /// Initializes this object.
        /// </summary>
        private void Initialize(AllyHealers healer, BossJson boss, WowSimulatorParameters parameters)
        {
            Healer = healer;
            // Tank healers heal through the player's own health and read only the current ally,
            // while other healers search the ally list; this flag selects those paths throughout
            // the class.
            _isTank = healer.IsTankHealer();
            Identifier = CreateAllyIdentifier(healer);
            _baseIlvl = boss.BaseItemLevel;
            if (_baseIlvl <= 0)
            {
                _baseIlvl = DEFAULT_BASE_ILVL;
            }

            // Sets _scriptIlvl from the parameters. Tank healers fall back to the boss base level,
            // while non-tank healers throw if no ally item level is given.
            if (_isTank)
            {
                // tank healers default to the boss's base item level when no ally item level is given
                _scriptIlvl = parameters.AllyItemLevel <= 0 ? _baseIlvl : parameters.AllyItemLevel;
            }
            else
            {
                if (parameters.AllyItemLevel <= 0)
                {
                    throw new ChillFormatException("No ally item level was specified.");
                }
                _scriptIlvl = parameters.AllyItemLevel;
            }

            // If() is applied to both the rule list and each rule's Healers set before querying,
            // so rules without a Healers set simply match no healer.
            var rules = (boss.HealerRules.If().Where(x => x.Healers.If().Contains(healer))).ToList();
            // Defaults apply only when three things hold: nothing matched this healer, the boss
            // has no rule for any healer of the same tank or non-tank kind, and the healer is not
            // Healer5 or Healer6. So a boss that configures even one tank-healer rule turns off
            // every tank default.
            if (rules.Count == 0 && !(boss.HealerRules.If().Any(x => x.Healers.If().Any(y => y.IsTankHealer() == healer.IsTankHealer()))) && healer != AllyHealers.Healer5 &&
                healer != AllyHealers.Healer6)
            {
                // Filters the defaults by membership. For example, TankHealer3 gets
                // AiBuddyBigSave, AiBuddyBig and AiBuddyHot, TankHealer4 gets only AiBuddyHot, and
                // TankHealer1 gets all five.
                rules = healer.IsTankHealer() ? _defaultTankRules : _defaultHealRules;
                rules = rules.Where(x => x.Healers.If().Contains(healer)).ToList();
            }

            var list = new List<HealerRule>();
            foreach (var rule in rules)
            {
                // One HealerRule per JSON rule, added in source order, which becomes the priority
                // order used in OnExecute.
                var healRule = new HealerRule(_sim, this);
                list.Add(healRule);

                var codeName = rule.Name;
                // Ensures every code name carries the "Ai" prefix, e.g. "Heal" becomes "AiHeal",
                // while "AiBuddyHot" stays as is.
                if (!codeName.StartsWith("Ai"))
                {
                    codeName = "Ai" + codeName;
                }
                healRule.CodeName = codeName;
                // Spell identifiers are cached by code name in _sim.UniqueSpells, so rules with
                // the same name across healers share one SpellIdentifier.
                healRule.Spell = CreateIdentifier(codeName, _sim.GetNextAllyHealSpellId(), rule.Title, "spell_arcane_arcane01");
                healRule.HealType = rule.Type;
                healRule.IsDirect = rule.IsDirect;
                healRule.IsBackground = rule.IsBackground;
                healRule.IsBigCooldown = rule.IsBigCooldown;
                // AllyTargetList keeps the configured order for the type-ordered searches,
                // AllyTargetListRandom is a separate copy handed to the Random order, and
                // AllyTargets is a set form of the same list.
                if (rule.AllyTargets != null)
                {
                    healRule.AllyTargetList = rule.AllyTargets;
                    healRule.AllyTargetListRandom = healRule.AllyTargetList.ToList();
                    healRule.AllyTargets = new HashSet<AllyTypes>(healRule.AllyTargetList);
                }
                healRule.AllyInjuredFilter = rule.AllyInjuredFilter;
                healRule.AllySearchOrder = rule.AllySearchOrder;
                healRule.AoeMode = rule.AoeMode;
                // Each optional formula is compiled into an integer handle. Handles left at -1
                // mean "not set", and the execution code checks for that before running them; the
                // Sec parsers yield milliseconds.
                if (rule.CastTimeSec != null)
                {
                    healRule.CastFunc = _sim.Parser.ParseSecFormulaAsMs(null, "CastTimeSec", rule.CastTimeSec);
                }
                if (rule.CooldownSec != null)
                {
                    healRule.CooldownFunc = _sim.Parser.ParseSecFormulaAsMs(null, "CooldownSec", rule.CooldownSec);
                }
                if (rule.CritChance != null)
                {
                    healRule.CritFunc = _sim.Parser.ParseDoubleFormula(null, "CritChance", rule.CritChance);
                }
                if (rule.DurationSec != null)
                {
                    healRule.DurationFunc = _sim.Parser.ParseSecFormulaAsMs(null, "DurationSec", rule.DurationSec);
                }
                // Healing is parsed unconditionally, so every rule must supply a Healing formula.
                healRule.HealingFunc = _sim.Parser.ParseDoubleFormula(null, "Healing", rule.Healing);
                if (rule.IntervalSec != null)
                {
                    healRule.IntervalFunc = _sim.Parser.ParseSecFormulaAsMs(null, "IntervalSec", rule.IntervalSec);
                }
                healRule.IntervalTypes = rule.IntervalTypes;
                // A big-cooldown rule ignores its configured IntervalTypes and is limited to Aoe
                // heal-event windows, which Try then further delays by 3 seconds.
                if (healRule.IsBigCooldown)
                {
                    healRule.IntervalTypes = new HashSet<SimHealEventTypes> { SimHealEventTypes.Aoe };
                }
                // Radius is parsed only together with MaxTargets, because DoHeal reads RadiusFunc
                // only on its multi-target path.
                if (rule.MaxTargets != null)
                {
                    healRule.MaxTargetsFunc = _sim.Parser.ParseDoubleFormula(null, "MaxTargets", rule.MaxTargets);
                    healRule.RadiusFunc = _sim.Parser.ParseDoubleFormula(null, "RadiusYd", rule.RadiusYd);
                }
                if (rule.UseCondition != null)
                {
                    healRule.UseCondition = _sim.Parser.ParseBooleanFormula(null, "UseCondition", rule.UseCondition);
                }
            }

            // An empty array is valid and makes Start return without scheduling anything.
            _rules = list.ToArray();
        }

        /// <summary>
        /// Creates a unit identifier for this healer.
        /// </summary>
        private UnitIdentifier CreateAllyIdentifier(AllyHealers healer)
        {
            // Registers this healer as its own player unit, with a fresh id, a "Player-{id}" GUID
            // and the simulated character's region and realm, so combat-log events can name it as
            // a source.
            var id = _sim.GetNextUnitId();
            var Identifier = new UnitIdentifier
            {
                Id = id,
                Guid = new WowGuid
                {
                    Type = WowGuidTypes.Player,
                    UniqueId = $"Player-{id}"
                },
                Region = _sim.Character.Region,
                Realm = _sim.Character.Realm,
                PlayerName = $"{healer}",
                SubSpec = SubSpecs.PaladinProtection,
                Identifier = $"{healer}-{_sim.Character.Realm.Replace(" ", "")}"
            };
            // Stored in _sim.Units under its id so log events that use SourceId = Identifier.Id
            // resolve to this unit.
            _sim.Units[Identifier.Id] = Identifier;
            return Identifier;
        }

        /// <summary>
        /// Creates a spell identifier to log healer spells as different from player spells.
        /// </summary>
        private SpellIdentifier CreateIdentifier(string key, int spellId, string name, string icon)
        {
            // Reuses an existing identifier for the same key; only a new key takes a new simulator
            // spell id and is added to both _sim.Spells and _sim.UniqueSpells.
            if (!_sim.UniqueSpells.TryGetValue(key, out SpellIdentifier identifier))
            {
                identifier = new SpellIdentifier
                {
                    Id = _sim.GetNextSpellId(),
                    Name = name,
                    SpellId = spellId,
                    School = 8, // healing
                    Icon = icon
                };
                _sim.Spells[identifier.Id] = _sim.UniqueSpells[key] = identifier;
            }

            return identifier;
        }

        /// <summary>
        /// Resets this object at the beginning of each fight.
        /// </summary>
        public override void Reset()
        {
            // healers already scale with item level since they do work, so no need to do more to them
            _ilvl = _scriptIlvl > 0 ? _scriptIlvl : _sim.Player.AverageItemLevel();
            // Every heal amount in DoHealInternal is multiplied by this value, which scales it
            // from the boss's base item level to this healer's item level.
            _healMult = GearConstants.ScaleCoefficient(_baseIlvl, _ilvl);
            // Starting at -1 means that, if the task were run before Start, it would go straight
            // to the settle phase; Start replaces it with a real anticipation value.
            _anticipateMs = -1;
            _chosenHeal = null;
            _chosenAlly = null;
            _scheduledHeal = null;
            _scheduledAlly = null;
            foreach (var rule in _rules)
            {
                rule.Reset();
            }
            // Proc arrays are sorted once, on the first Reset after all AddProc calls, and not
            // again in later fights.
            if (!_init)
            {
                _init = true;
                Proc.SortProcs(_allyReceivedProcs);
                Proc.SortProcs(_receivedProcs);
            }
        }

        /// <summary>
        /// Starts up this healer.
        /// </summary>
        public void Start()
        {
            // A healer with no rules is never scheduled, so OnExecute never runs for it.
            if (_rules.Length == 0)
            {
                return;
            }
            // The first run is a choose phase placed one anticipation delay before a random start
            // between 1000 and 2501 ms. Unlike the later calls, no CurrentTimeMs is added to this
            // time.
            _anticipateMs = GetAnticipateMs();
            _sim.ScheduleTask(this, _sim.Rng.Next(1000, 2501) - _anticipateMs);
        }

        /// <summary>
        /// Executes this healer.
        /// </summary>
        public override void OnExecute()
        {
            // source and target references in the log are saved during healing execute, since a heal might be cast with a delay
            var prevSource = _sim.CurrentSourceTask;
            var prevAlly = _sim.CurrentAllyTask;
            var prevTarget = _sim.CurrentNpcTask;

            // While the boss is dead, tank healers drop any pending choice or cast, so nothing
            // lands across a pull boundary.
            if (_isTank && _sim.CurrentTimeMs <= _sim.BossTask.DeadUntilMs)
            {
                // do not cast anything when the boss is dead, as a long-cast heal might finish at the start of the next pull before the boss takes aggro
                _chosenAlly = null;
                _chosenHeal = null;
                _scheduledAlly = null;
                _scheduledHeal = null;
                _anticipateMs = 0;
                // Zero anticipation makes the next run a choose phase that schedules its settle
                // phase for the same time, so the healer resumes 180–220 ms after the boss comes
                // back.
                _sim.ScheduleTask(this, _sim.BossTask.DeadUntilMs + _sim.Rng.Next(180, 220));
            }
            else if (_anticipateMs != -1)
            {
                // find a heal to cast if no heal was chosen yet
                _chosenAlly = null;
                _chosenHeal = null;

                // Rules are tried in array order and the first one returning an ally wins. Try
                // also advances every tried rule's window state, even for rules after a hit… no:
                // only rules up to the winning rule are tried, so later rules update their windows
                // on a later call.
                for (var i = 0; i < _rules.Length; i++)
                {
                    var rule = _rules[i];
                    _chosenAlly = rule.Try();
                    if (_chosenAlly != null)
                    {
                        _chosenHeal = rule;
                        break;
                    }
                }

                // The settle phase runs anticipation ms later. For example, choosing at 10000 with
                // anticipation 300 settles at 10300, and at that point the chosen ally is healed
                // or the cast starts.
                _sim.ScheduleTask(this, _sim.CurrentTimeMs + _anticipateMs);
                // Marks the next run as the settle phase.
                _anticipateMs = -1;
            }
            else
            {
                // settle casts and schedule the next heal
                var cast = 0;

                // A heal whose cast was started in the previous settle phase lands here, one cast
                // time after it began, before a new cast is started.
                if (_scheduledHeal != null)
                {
                    _scheduledHeal.Heal(_scheduledAlly);
                    _scheduledAlly = null;
                    _scheduledHeal = null;
                }

                // With nothing to cast, the healer waits a random idle time between 1300 and 2501
                // ms before choosing again.
                if (_chosenHeal == null)
                {
                    cast = _sim.Rng.Next(1300, 2501);
                    if (_isTank)
                    {
                        _sim.TankHealerCasts++;
                    }
                }
                else
                {
                    // Execute returns the cast time in ms. A positive value means the heal lands
                    // at the next settle phase. Zero means the heal was applied now, and the
                    // healer waits a GCD instead.
                    cast = _chosenHeal.Execute(_chosenAlly);
                    if (cast > 0)
                    {
                        _scheduledAlly = _chosenAlly;
                        _scheduledHeal = _chosenHeal;
                    }
                    else
                    {
                        cast = GetGcdMs();
                    }
                }

                _chosenAlly = null;
                _chosenHeal = null;

                // The next choose phase is placed one anticipation delay before the cast ends. For
                // example, at 5000 with a 1200 ms cast and anticipation 300, it chooses at 5900
                // and settles and lands the heal at 6200.
                _anticipateMs = GetAnticipateMs();
                _sim.ScheduleTask(this, _sim.CurrentTimeMs + cast - _anticipateMs);
            }

            // Rule checks and heals change the simulator's current ally through SetAlly, so the
            // saved source, ally and target are put back for whatever runs next.
            _sim.SetSource(prevSource, false);
            _sim.SetAlly(prevAlly);
            _sim.SetTarget(prevTarget);
        }

        /// <summary>
        /// Gets the time in ms to simulate maintaining vision of the healing target.
        /// </summary>
        private int GetAnticipateMs()
        {
            // Random delay between 285 and 326 ms by which the choice of heal precedes the moment
            // the previous cast or wait ends.
            return _sim.Rng.Next(285, 326);
        }

        /// <summary>
        /// Gets the GCD time in ms.
        /// </summary>
        private int GetGcdMs()
        {
            // Random global cooldown between 1100 and 1401 ms, used after an instant heal.
            return _sim.Rng.Next(1100, 1401);
        }

        /// <summary>
        /// Adds an associated proc.
        /// </summary>
        public void AddProc(Proc proc, ProcTriggerTypes type)
        {
            // Only the two heal-received trigger types are kept; any other trigger type throws
            // ChillFormatException.
            switch (type)
            {
                case ProcTriggerTypes.HealReceived:
                    AddProc(proc, ref _receivedProcs);
                    break;
                case ProcTriggerTypes.AllyHealReceived:
                    AddProc(proc, ref _allyReceivedProcs);
                    break;
                default:
                    throw new ChillFormatException(
                        "The specified proc trigger type is not implemented for AI healers: " + type);
            }
        }

        /// <summary>
        /// Adds an associated proc.
        /// </summary>
        protected void AddProc(Proc proc, ref Proc[] array)
        {
            // Grows the array by copying it into a new one, so a null array becomes a one-element
            // array and existing procs keep their order.
            if (array == null)
            {
                array = new Proc[] { proc };
            }
            else
            {
                var list = array.ToList();
                list.Add(proc);
                array = list.ToArray();
            }
        }

        /// <summary>
        /// Tries to proc procs associated with this healer.
        /// </summary>
        private void TryProcs(Proc[] procs, double heal, double effective, string label)
        {
            if (procs == null)
            {
                return;
            }
            // The trigger values are set before each proc and put back after it, so each proc sees
            // this heal's amounts and the values seen outside this call are unchanged.
            var prevHeal = _sim.TriggerHealValue;
            var prevEffHeal = _sim.TriggerEffHealValue;
            for (var i = 0; i < procs.Length; i++)
            {
                _sim.TriggerHealValue = heal;
                _sim.TriggerEffHealValue = effective;
                procs[i].TryEffects(null, null, label);
                _sim.TriggerHealValue = prevHeal;
                _sim.TriggerEffHealValue = prevEffHeal;
            }
        }

        /// <summary>
        /// Represents a healing rule.
        /// </summary>
        private partial class HealerRule
        {
            private HealerTask _healer;
            private WowSimulator _sim;
            /// <summary>
            /// Simulation time in ms before which this rule cannot be used again; Execute sets it
            /// from the cooldown.
            /// </summary>
            private int _nextAvailableMs;
            /// <summary>
            /// Flat array of merged window boundaries, start and end alternating, e.g. [1000, 8000,
            /// 10000, 12000]; null when the rule has no IntervalTypes.
            /// </summary>
            private int[] _intervals;
            /// <summary>
            /// Index of the next boundary in _intervals not yet passed; each boundary passed flips
            /// _off.
            /// </summary>
            private int _intervalPos;
            /// <summary>
            /// True while the rule is outside an active window. It starts true when windows exist,
            /// so the rule is usable only between a start and its end boundary.
            /// </summary>
            private bool _off;
            /// <summary>
            /// Per-ally HoT, shield or buff state, keyed by ally id and created on first use.
            /// </summary>
            private Dictionary<int, HealState> _state = new Dictionary<int, HealState>();

            public string CodeName;
            public SpellIdentifier Spell;
            /// <summary>
            /// Formula handle from the parser, -1 when the rule has no such formula; the same
            /// convention holds for the other *Func fields.
            /// </summary>
            public int UseCondition = -1;
            public int CooldownFunc = -1;
            public int CastFunc = -1;
            public AllyHealTypes HealType;
            public int HealingFunc = -1;
            public int CritFunc = -1;
            public int DurationFunc = -1;
            public int IntervalFunc = -1;
            public int MaxTargetsFunc = -1;
            public int RadiusFunc = -1;
            public bool IsDirect;
            public bool IsBackground;
            public bool IsBigCooldown;
            public HashSet<SimHealEventTypes> IntervalTypes;
            public HashSet<AllyTypes> AllyTargets;
            public List<AllyTypes> AllyTargetList;
            public List<AllyTypes> AllyTargetListRandom;
            public AllySearchOrders AllySearchOrder;
            public AllyInjuredFilters AllyInjuredFilter;
            public AoeModes AoeMode;

            /// <summary>
            /// Public constructor
            /// </summary>
            public HealerRule(WowSimulator sim, HealerTask healer)
            {
                _sim = sim;
                _healer = healer;
            }

            /// <summary>
            /// Prepares this healer for a new fight.
            /// </summary>
            public void Reset()
            {
                // Cooldown is cleared for the new fight; window state is rebuilt below from the
                // current NPCs.
                _nextAvailableMs = 0;

                _off = false;
                _intervalPos = 0;
                // With no interval types, the rule is never windowed; the null-conditional also
                // treats a null set as having no types.
                if (IntervalTypes?.Count > 0)
                {
                    var timers = new List<int[]>();
                    foreach (var npc in _sim.AllNpcs)
                    {
                        if (npc.OnDemand)
                        {
                            continue;
                        }
                        foreach (var type in IntervalTypes)
                        {
                            // Each NPC returns its windows as a flat array of start and end pairs;
                            // NPCs marked OnDemand are left out of the windows.
                            var npcTimers = npc.GetIntervalsOfHealEventType(type);
                            if (npcTimers.Length != 0)
                            {
                                for (var i = 0; i < npcTimers.Length; i += 2)
                                {
                                    timers.Add(new[] { npcTimers[i], npcTimers[i + 1] });
                                }
                            }
                        }
                    }

                    // Sorting by start lets a single pass merge the windows. For example, [4000,
                    // 8000], [1000, 5000], [10000, 12000] sorts to [1000, 5000], [4000, 8000],
                    // [10000, 12000] and merges to [1000, 8000, 10000, 12000].
                    timers.Sort((int[] a, int[] b) => a[0].CompareTo(b[0]));
                    var list = new List<int>();
                    foreach (var plot in timers)
                    {
                        if (list.Count == 0)
                        {
                            list.AddRange(plot);
                        }
                        else if (plot[0] <= list[list.Count - 1])
                        {
                            // An overlapping or touching window (start at or before the last end)
                            // extends the last end instead of adding a pair; Math.Max keeps a
                            // contained window from shortening it.
                            list[list.Count - 1] = Math.Max(list[list.Count - 1], plot[1]);
                        }
                        else
                        {
                            list.AddRange(plot);
                        }
                    }
                    _intervals = list.ToArray();
                    // Starts off, so the first boundary passed (a window start) turns the rule on.
                    // If no NPC supplied any window, _intervals is empty and the rule stays off
                    // for the whole fight.
                    _off = true;
                }
                else
                {
                    _intervals = null;
                }

                // State objects are kept across fights and only reset, so the cached tasks,
                // shields and buffs are reused.
                foreach (var kvp in _state)
                {
                    kvp.Value.Reset();
                }
            }

            /// <summary>
            /// Tries to use this heal, returning the ally that would be healed by it.
            /// </summary>
            public AllyTask Try()
            {
                // Every boundary that has passed is consumed here, also while the rule is on
                // cooldown, so the window state always matches the current time.
                while (_intervals != null && _intervalPos < _intervals.Length && _sim.CurrentTimeMs >= _intervals[_intervalPos])
                {
                    _intervalPos++;
                    _off = !_off;
                }
                // A rule that is outside its window or still on cooldown offers no ally.
                if (_off || _nextAvailableMs > _sim.CurrentTimeMs)
                {
                    return null;
                }

                // _intervalPos - 1 is the last boundary passed, which while the rule is on is the
                // window's start. For example, a window opening at 20000 allows the heal only
                // after 23000, and only if no big heal cooldown is already in use in the
                // simulator.
                if (IsBigCooldown)
                {
                    // if it's a big cooldown heal, wait 3 seconds after the trigger to heal (which is also the first possible window)
                    if (_intervalPos == 0 || _sim.BigHealCooldownUsed() || _sim.CurrentTimeMs <= _intervals[_intervalPos - 1] + 3000)
                    {
                        return null;
                    }
                }

                // Tank healers consider only the simulator's current ally.
                var oldAlly = _sim.CurrentAllyTask;
                if (_healer._isTank)
                {
                    // TryOnAlly calls SetAlly with the ally it checks; here that is the current
                    // ally itself, so nothing needs restoring.
                    if (TryOnAlly(oldAlly))
                    {
                        return oldAlly;
                    }
                }
                else
                {
                    // Non-tank healers walk allies in the rule's search order and stop at the
                    // first ally that passes TryOnAlly.
                    AllyTask ret = null;
                    ForEachAlly(ally =>
                    {
                        if (TryOnAlly(ally))
                        {
                            ret = ally;
                            return false; // break
                        }
                        return true;
                    });
                    // TryOnAlly set each checked ally as current so the UseCondition formula can
                    // read it; the previous ally is restored afterwards.
                    _sim.SetAlly(oldAlly);
                    return ret;
                }

                return null;
            }

            /// <summary>
            /// Performs an action per ally in list. Break out by returning false.
            /// </summary>
            private bool ForEachAlly(Func<AllyTask, bool> action)
            {
                // Every order hands the callback to a simulator iterator, which stops when the
                // callback returns false. TypeThenRandom passes AllyTargetList with true, while
                // Random passes the separate random copy with false.
                switch (AllySearchOrder)
                {
                    case AllySearchOrders.MostInjured: return _sim.AllyForEachInjured(AllyTargets, AllyTypes.None, action);
                    case AllySearchOrders.Closest: return _sim.AllyForEachClosest(AllyTargets, AllyTypes.None, action);
                    case AllySearchOrders.Random: return _sim.AllyForEachRandom(AllyTargets, AllyTargetListRandom, false, action);
                    case AllySearchOrders.TypeThenInjured: return _sim.AllyForEachTypeThenInjured(AllyTargetList, action);
                    case AllySearchOrders.TypeThenClosest: return _sim.AllyForEachTypeThenClosest(AllyTargetList, action);
                    case AllySearchOrders.TypeThenRandom: return _sim.AllyForEachRandom(AllyTargets, AllyTargetList, true, action);
                    default: throw new NotImplementedException($"Ally search order {AllySearchOrder} not yet implemented.");
                }
            }

            /// <summary>
            /// Tries to use this heal on the specified ally, returning the ally if it's possible to cast it.
            /// </summary>
            private bool TryOnAlly(AllyTask ally)
            {
                // Dead allies are never chosen.
                if (ally.IsDead)
                {
                    return false;
                }
                // The filter uses the simulator's per-ally injured flags. All accepts every ally,
                // Injured needs the flag set, and Uninjured needs it clear.
                if (AllyInjuredFilter == AllyInjuredFilters.Injured && !_sim.InjuredAllies[ally.Id] ||
                    AllyInjuredFilter == AllyInjuredFilters.Uninjured && _sim.InjuredAllies[ally.Id])
                {
                    return false;
                }
                // A HoT still running on this ally blocks recasting until its refresh time. For
                // example, a 16000 ms HoT ending at 16000 can be refreshed from 11200, in the last
                // 30% of its duration.
                if (HealType == AllyHealTypes.Hot && _state.TryGetValue(ally.Id, out HealState state))
                {
                    if (state.FinishMs != -1 && _sim.CurrentTimeMs < state.RefreshMs)
                    {
                        return false;
                    }
                }
                // The condition formula reads the current ally, so the ally must be set before it
                // runs; without a condition, the ally passes.
                if (UseCondition != -1)
                {
                    _sim.SetAlly(ally);
                    return _sim.ExecuteBoolFormula(UseCondition);
                }
                return true;
            }

            /// <summary>
            /// Executes this heal on an ally.
            /// </summary>
            public int Execute(AllyTask ally)
            {
                // Rules without a cast-time formula are instant (cast 0).
                var cast = 0;
                if (CastFunc != -1)
                {
                    cast = _sim.ExecuteIntFormula(CastFunc);
                }
                if (CooldownFunc != -1)
                {
                    var cd = _sim.ExecuteIntFormula(CooldownFunc);
                    // For example, at 5000 with a 1200 ms cast and a 30000 ms cooldown, the rule
                    // is usable again from 36200.
                    _nextAvailableMs = _sim.CurrentTimeMs + cd + cast; // if it's a long cast, the cooldown starts after it's done
                }

                // A cast only logs its start here. OnExecute stores the rule and ally and calls
                // Heal when the cast completes.
                if (cast > 0)
                {
                    if (_sim.IsLoggingEnabled)
                    {
                        LogCastStart(ally);
                    }
                    return cast;
                }

                // Instant heals apply now, and the 0 return tells OnExecute to wait a GCD.
                Heal(ally);
                return 0;
            }

            /// <summary>
            /// Performs this heal on an ally.
            /// </summary>
            public void Heal(AllyTask ally)
            {
                if (_sim.IsLoggingEnabled)
                {
                    LogCastSuccess(ally);
                }

                // Marks the simulator's big heal cooldown as used, which Try checks before any
                // other big-cooldown rule can fire.
                if (IsBigCooldown)
                {
                    _sim.UseBigHealCooldown();
                }

                int duration, interval, extension, tickms;
                switch (HealType)
                {
                    case AllyHealTypes.Direct:
                    case AllyHealTypes.Shield:
                        DoHeal(ally);
                        break;
                    case AllyHealTypes.DamageReduction:
                        // A damage-reduction rule applies its Healing value as a
                        // DamageTakenMultiplier buff for DurationFunc ms; a reapplication replaces
                        // the previous buff on that ally.
                        if (!_state.TryGetValue(ally.Id, out HealState reductionState))
                        {
                            reductionState = _state[ally.Id] = new HealState(ally, this);
                        }
                        reductionState.ApplyBuff(WowStats.DamageTakenMultiplier, _sim.ExecuteDoubleFormula(HealingFunc), true, _sim.ExecuteIntFormula(DurationFunc));
                        break;
                    case AllyHealTypes.Hot:
                        if (!_state.TryGetValue(ally.Id, out HealState state))
                        {
                            state = _state[ally.Id] = new HealState(ally, this);
                        }
                        // Duration and interval are rolled on every cast; a zero from either
                        // throws, since ticking could not progress.
                        duration = _sim.ExecuteIntFormula(DurationFunc);
                        interval = _sim.ExecuteIntFormula(IntervalFunc);
                        if ((duration == 0 || interval == 0))
                        {
                            throw new ChillFormatException($"The duration or interval for AI healer rule {Spell.Name} returned zero.");
                        }
                        // FinishMs is -1 when no HoT is running on this ally; otherwise the
                        // running HoT is extended.
                        if (state.FinishMs != -1)
                        {
                            // Extension adds the full duration to the remaining time but is capped
                            // at 1.3 durations from now. For example, at 12000 with FinishMs 18000
                            // and duration 18000, the result is min(36000, 35400) = 35400.
                            extension = state.FinishMs + duration;
                            state.FinishMs = Math.Min(extension, Convert.ToInt32(_sim.CurrentTimeMs + 1.3 * duration));
                            // Keeps the already scheduled next tick, so refreshing does not shift
                            // the tick rhythm; if no tick is pending, it continues from the last
                            // tick time.
                            tickms = (state.TickTask.ScheduledTimeMs == SimulatorTask.NOT_SCHEDULED) ? state.LastTickMs + interval : state.TickTask.ScheduledTimeMs;
                        }
                        else
                        {
                            // A fresh HoT ends one duration from now and first ticks one interval
                            // from now. For example, 16000 ms with 2000 ms ticks, cast at 0, ticks
                            // at 2000 through 16000, eight ticks.
                            state.FinishMs = _sim.CurrentTimeMs + duration;
                            tickms = _sim.CurrentTimeMs + interval;
                        }
                        // The refresh point sits 30% of a duration before the end, which TryOnAlly
                        // uses to block early recasts; in the extension example above, it is 35400
                        // - 5400 = 30000.
                        state.RefreshMs = state.FinishMs - Convert.ToInt32(duration * 0.3);
                        _sim.ScheduleTask(state.TickTask, tickms);
                        break;
                    default:
                        throw new NotImplementedException();
                }

                // Tank statistics count each completed cast here, including HoT and buff casts,
                // not each tick.
                if (_healer._isTank)
                {
                    _sim.TankHealerCasts++;
                    if (IsDirect)
                    {
                        _sim.TankDirectHeals++;
                    }
                }
                // Report totals are per healer, keyed by this healer's unit id in AiHealerTotals.
                if (_sim.IsReportEnabled)
                {
                    var aiMetric = _sim.Data.AiHealerTotals[_healer.Identifier.Id];
                    aiMetric.Casts++;
                    if (IsDirect)
                    {
                        aiMetric.DirectCasts++;
                    }
                    else
                    {
                        aiMetric.BackgroundCasts++;
                    }
                }
            }

            /// <summary>
            /// Performs the heal.
            /// </summary>
            private void DoHeal(AllyTask mainAlly)
            {
                // The main ally is made current so MaxTargets and Radius formulas, and the
                // MostInjured and closest searches, center on it.
                var oldAlly = _sim.CurrentAllyTask;
                _sim.SetAlly(mainAlly);
                int targetsHit = 0;
                // A MaxTargets formula result of -1 means no limit; without a MaxTargets formula,
                // only the main ally is healed.
                var maxTargets = MaxTargetsFunc == -1 ? 1 : (int)_sim.ExecuteDoubleFormula(MaxTargetsFunc);
                if (maxTargets == -1)
                {
                    maxTargets = int.MaxValue;
                }

                if (MaxTargetsFunc != -1)
                {
                    var radius = RadiusFunc == -1 ? 0 : _sim.ExecuteDoubleFormula(RadiusFunc);
                    // The second argument selects whether the radius is measured around the
                    // player's own unit (CenterOnSelf) instead of the current ally.
                    var allies = _sim.GetAlliesInRadius(radius, AoeMode == AoeModes.CenterOnSelf);
                    // Each AoE mode only decides the order in which allies are visited. Every
                    // visit goes through DoHealInternal, which stops the walk once maxTargets
                    // allies have been healed; RandomInjured also skips allies not flagged
                    // injured.
                    if (AoeMode == AoeModes.Random)
                    {
                        _sim.Rng.ShuffleForEach(allies, (AllyTask ally) =>
                        {
                            return DoHealInternal(ally, ref targetsHit, maxTargets);
                        });
                    }
                    else if (AoeMode == AoeModes.RandomInjured)
                    {
                        _sim.Rng.ShuffleForEach(allies, (AllyTask ally) =>
                        {
                            if (!_sim.InjuredAllies[ally.Id])
                            {
                                return true;
                            }
                            return DoHealInternal(ally, ref targetsHit, maxTargets);
                        });
                    }
                    else if (AoeMode == AoeModes.Smart)
                    {
                        _sim.SmartHealForEach(allies, true, (AllyTask ally) =>
                        {
                            return DoHealInternal(ally, ref targetsHit, maxTargets);
                        });
                    }
                    else if (AoeMode == AoeModes.MostInjured)
                    {
                        _sim.MostInjuredHealForEach(radius, AoeMode == AoeModes.CenterOnSelf ? _sim.ClosestAlly[AllyTypes.Self] : _sim.CurrentAllyTask, (AllyTask ally) =>
                        {
                            return DoHealInternal(ally, ref targetsHit, maxTargets);
                        });
                    }
                    else
                    {
                        _sim.ClosestHealForEach(allies, AoeMode == AoeModes.CenterOnSelf ? _sim.ClosestAlly[AllyTypes.Self] : _sim.CurrentAllyTask, (AllyTask ally) =>
                        {
                            return DoHealInternal(ally, ref targetsHit, maxTargets);
                        });
                    }
                }
                else
                {
                    // The single-target path ignores the return value, as only one ally is
                    // involved.
                    DoHealInternal(mainAlly, ref targetsHit, maxTargets);
                }

                // Restores the ally that was current before, because DoHealInternal sets each
                // healed ally as current.
                _sim.SetAlly(oldAlly);
            }

            /// <summary>
            /// The internal handling of healing an ally.
            /// </summary>
            private bool DoHealInternal(AllyTask ally, ref int targetsHit, int maxTargets)
            {
                // Returning true skips a dead ally without counting it, so the AoE walk moves on
                // to the next ally.
                if (ally.IsDead)
                {
                    // in a mass resurrect or a reincarnation situation, AiHealing won't heal
                    return true;
                }
                _sim.SetAlly(ally);
                // The Healing formula runs per ally, with that ally current, so a random or
                // health-based formula can differ between targets; the result is scaled by the
                // item-level multiplier.
                var aiHealing = _sim.ExecuteDoubleFormula(HealingFunc) * _healer._healMult;
                // Crit is rolled only when a crit formula exists, and doubles the amount. For
                // example, 16000 × 1.1 becomes 35200 on a crit.
                var crit = CritFunc != -1 && _sim.Rng.NextDouble() <= _sim.ExecuteDoubleFormula(CritFunc);
                if (crit)
                {
                    aiHealing *= 2;
                }
                // A shield rule stores the amount as an absorb on the ally instead of healing; its
                // healing and overheal are counted later, as it absorbs damage or is removed.
                if (HealType == AllyHealTypes.Shield)
                {
                    if (!_state.TryGetValue(ally.Id, out HealState shieldHealState))
                    {
                        shieldHealState = _state[ally.Id] = new HealState(ally, this);
                    }
                    shieldHealState.Shield.Apply(aiHealing, crit);
                }
                else
                {
                    double healed = 0, overheal = 0;
                    // Tank heals go into the player's own health, and the ally then syncs with the
                    // player. Healed and overheal come from the real health change: for 90000 of
                    // 100000 health and a 15000 heal, healed is 10000 and overheal is 5000.
                    if (_healer._isTank)
                    {
                        var prevHealth = _sim.Player.Health();
                        _sim.Player.AddHealth(aiHealing);
                        ally.SyncWithPlayer();
                        var newHealth = _sim.Player.Health();
                        healed = newHealth - prevHealth;
                        overheal = prevHealth + aiHealing - newHealth;
                    }
                    else
                    {
                        // Non-tank heals go through the ally, whose Heal returns the overheal
                        // part, so healed is the remainder.
                        overheal = ally.Heal(aiHealing);
                        healed = aiHealing - overheal;
                    }

                    if (_sim.IsLoggingEnabled)
                    {
                        LogHeal(ally, (int)healed, (int)overheal, crit, ally.Health(), ally.MaxHealth());
                    }
                    if (_healer._isTank)
                    {
                        _sim.TankHealingReceived += healed;
                        if (IsDirect)
                        {
                            _sim.TankDirectHealingReceived += healed;
                            _sim.TankDirectOverhealReceived += overheal;
                        }
                    }
                    // HealReceived procs fire only when the healed ally is the player (Self),
                    // while AllyHealReceived procs fire for every heal, including the player's.
                    if (ally.Type == AllyTypes.Self)
                    {
                        _healer.TryProcs(_healer._receivedProcs, aiHealing, healed, Spell.Name);
                    }
                    _healer.TryProcs(_healer._allyReceivedProcs, aiHealing, healed, Spell.Name);
                    if (_sim.IsReportEnabled)
                    {
                        var aiMetric = _sim.Data.AiHealerTotals[_healer.Identifier.Id];
                        aiMetric.Total += healed;
                        aiMetric.Overheal += overheal;
                        if (IsDirect)
                        {
                            aiMetric.DirectTotal += healed;
                            aiMetric.DirectOverheal += overheal;

                        }
                        else
                        {
                            aiMetric.BackgroundTotal += healed;
                            aiMetric.BackgroundOverheal += overheal;
                        }
                    }
                }
                // Counts this ally and returns false once the limit is reached, which ends the AoE
                // walk. With maxTargets 3, the third heal returns false.
                return ++targetsHit < maxTargets;
            }

            #region Logging

            private void LogCastStart(AllyTask ally)
            {
                _sim.Log.Add(new SpellCastStartEvent
                {
                    TimeOffsetMs = _sim.CurrentTimeMs,
                    SourceId = _healer.Identifier.Id,
                    TargetId = ally.Id,
                    SpellId = Spell.Id,
                    Type = SpellTypes.Spell
                });
            }

            private void LogCastSuccess(AllyTask ally)
            {
                _sim.Log.Add(new SpellCastSuccessEvent
                {
                    TimeOffsetMs = _sim.CurrentTimeMs,
                    SourceId = _healer.Identifier.Id,
                    TargetId = ally.Id,
                    SpellId = Spell.Id,
                    Type = SpellTypes.Spell
                });
            }

            /// <summary>
            /// Logs the heal and attaches a readable health line to the event it just added,
            /// indexed by the log's last position.
            /// </summary>
            private void LogHeal(AllyTask ally, int healed, int overheal, bool crit, double health, double maxHealth)
            {
                _sim.Log.Add(new SpellHealEvent
                {
                    TimeOffsetMs = _sim.CurrentTimeMs,
                    SourceId = _healer.Identifier.Id,
                    TargetId = ally.Id,
                    SpellId = Spell.Id,
                    Type = SpellTypes.Spell,
                    Amount = healed,
                    Overheal = overheal,
                    Critical = crit
                });
                // Assumes the heal event just added is the last log entry; health is shown as a
                // whole number and as a percentage of max health.
                _sim.LogInfo[_sim.Log.Count - 1] = $"Health: {health:F0}, {health / maxHealth:P2}, over: {overheal}";
            }

            #endregion

            /// <summary>
            /// Represents the state of a healing execution.
            /// </summary>
            private partial class HealState
            {
                private AllyTask _ally;
                private HealerRule _rule;
                private WowSimulator _sim;
                /// <summary>
                /// Created only for HoT rules; the constructor creates only the helper object that
                /// matches the rule's HealType, and the others stay null.
                /// </summary>
                public ScheduleActionTask TickTask;
                /// <summary>
                /// -1 means nothing is active; for a HoT it is the end time, and for a buff it is
                /// the expiry time.
                /// </summary>
                public int FinishMs = -1;
                /// <summary>
                /// Time from which TryOnAlly allows recasting a running HoT; -1 when none is
                /// running.
                /// </summary>
                public int RefreshMs = -1;
                public int LastTickMs = -1;
                public Shield Shield;
                public ScheduleActionTask RemoveBuffTask;
                public WowStats BuffStat;
                public double BuffAmount;
                public bool BuffIsMultiplier;

                /// <summary>
                /// Built lazily the first time a rule affects an ally, so each rule keeps at most
                /// one state per ally id.
                /// </summary>
                public HealState(AllyTask ally, HealerRule rule)
                {
                    _ally = ally;
                    _rule = rule;
                    _sim = _rule._sim;
                    if (_rule.HealType == AllyHealTypes.Hot)
                    {
                        TickTask = new ScheduleActionTask(Tick, _rule._sim);
                    }
                    else if (_rule.HealType == AllyHealTypes.Shield)
                    {
                        Shield = new Shield(_rule) { Ally = ally };
                    }
                    else if (_rule.HealType == AllyHealTypes.DamageReduction)
                    {
                        RemoveBuffTask = new ScheduleActionTask(RemoveBuff, _rule._sim);
                    }
                }

                /// <summary>
                /// Resets this state.
                /// </summary>
                public void Reset()
                {
                    // Clears timing and buff fields and the helper objects, but keeps them, so the
                    // same state is reused in the next fight.
                    RefreshMs = -1;
                    FinishMs = -1;
                    LastTickMs = -1;
                    TickTask?.Reset();
                    Shield?.Reset();
                    BuffStat = WowStats.None;
                    BuffAmount = 0;
                    BuffIsMultiplier = false;
                    RemoveBuffTask?.Reset();
                }

                /// <summary>
                /// Performs a tick for a ticking heal.
                /// </summary>
                public void Tick()
                {
                    // Each tick is a full DoHeal, with item-level scaling, a crit roll, MaxTargets
                    // and procs, centered on the HoT's ally.
                    _rule.DoHeal(_ally);

                    var ms = _sim.ExecuteIntFormula(_rule.IntervalFunc);
                    // The next tick is scheduled only if it falls on or before FinishMs; the
                    // interval is rolled again for each tick.
                    if (_sim.CurrentTimeMs + ms <= FinishMs)
                    {
                        LastTickMs = _sim.CurrentTimeMs;
                        _sim.ScheduleTask(TickTask, _sim.CurrentTimeMs + ms);
                    }
                    else
                    {
                        // Clearing the times marks the HoT as ended, so TryOnAlly allows a new
                        // cast and Heal starts a fresh HoT instead of extending.
                        FinishMs = -1;
                        RefreshMs = -1;
                        LastTickMs = -1;
                    }
                }

                /// <summary>
                /// Puts the rule's stat buff on the ally for durationMs, replacing one still on. A
                /// multiplier is also listed with the ally as this healer's reduction for the report.
                /// </summary>
                public void ApplyBuff(WowStats stat, double amount, bool isMultiplier, int durationMs)
                {
                    // Removing first keeps buffs from stacking; a recast replaces the amount and
                    // restarts the expiry.
                    RemoveBuff();
                    BuffStat = stat;
                    BuffAmount = amount;
                    BuffIsMultiplier = isMultiplier;
                    // Multipliers go through AddMult and are also listed per spell and healer id
                    // for the report; other stats are added as flat extras.
                    if (isMultiplier)
                    {
                        _ally.AddMult(stat, amount);
                        _ally.AddHealerTaskDrMult(_rule.Spell.Id, _rule._healer.Identifier.Id, amount);
                    }
                    else
                    {
                        _ally.IncrementExtra(stat, amount);
                    }
                    // The expiry task calls RemoveBuff at FinishMs, which undoes the stat change.
                    FinishMs = _sim.CurrentTimeMs + durationMs;
                    _sim.ScheduleTask(RemoveBuffTask, FinishMs);
                }

                /// <summary>
                /// Takes the buff off the ally again; does nothing when none is on.
                /// </summary>
                public void RemoveBuff()
                {
                    // BuffStat of None marks "no buff on", which makes extra RemoveBuff calls
                    // harmless.
                    if (BuffStat == WowStats.None) return;
                    if (BuffIsMultiplier)
                    {
                        _ally.RemoveMult(BuffStat, BuffAmount);
                        _ally.RemoveHealerTaskDrMult(_rule.Spell.Id, _rule._healer.Identifier.Id);
                    }
                    else
                    {
                        _ally.IncrementExtra(BuffStat, -BuffAmount);
                    }
                    BuffStat = WowStats.None;
                    BuffAmount = 0;
                    BuffIsMultiplier = false;
                    FinishMs = -1;
                    // Cancels the expiry so an earlier removal does not leave a pending task that
                    // would run RemoveBuff again later.
                    _sim.CancelTask(RemoveBuffTask);
                }
            }

            /// <summary>
            /// Represents a healing shield.
            /// </summary>
            private class Shield : IShield
            {
                private WowSimulator _sim;
                private HealerRule _rule;
                private ScheduleActionTask _removeTask;
                private bool _crit;

                /// <summary>
                /// Absorb left; AbsorbDamage reduces it and Remove counts what is left as overheal.
                /// </summary>
                public double AmountRemaining { get; set; }
                public AllyTask Ally;
                /// <summary>
                /// Fixed answers to the shield interface: the shield absorbs every damage type and
                /// is none of the special shield kinds.
                /// </summary>
                public ShieldTypes ShieldType => ShieldTypes.All;
                public bool IsSingleUse => false;
                public bool IsGuard => false;
                public bool IsStagger => false;
                public string CodeName => _rule.CodeName;

                /// <summary>
                /// Public constructor.
                /// </summary>
                public Shield(HealerRule rule)
                {
                    _sim = rule._sim;
                    _rule = rule;
                    _removeTask = new ScheduleActionTask(Remove, rule._sim);
                }

                /// <summary>
                /// Resets this object before a new fight.
                /// </summary>
                public void Reset()
                {
                    _crit = false;
                    AmountRemaining = 0;
                    _removeTask.Reset();
                }

                /// <summary>
                /// Applies a shield.
                /// </summary>
                public void Apply(double amount, bool crit)
                {
                    // A new application first removes the old shield, counting its leftover as
                    // overheal, so shields replace each other and do not add up.
                    Remove(); // refreshes
                    var duration = _sim.ExecuteIntFormula(_rule.DurationFunc);
                    if (duration == 0)
                    {
                        throw new ChillFormatException($"The duration for AI healer rule {_rule.Spell.Name} returned zero.");
                    }
                    // The shield holds the already scaled and crit-doubled heal amount from
                    // DoHealInternal.
                    AmountRemaining = amount;
                    _crit = crit;
                    // The ally's damage handling calls AbsorbDamage while the shield is attached;
                    // the remove task detaches it after the duration.
                    Ally.AddShield(this);
                    _sim.ScheduleTask(_removeTask, _sim.CurrentTimeMs + duration);
                    if (_sim.IsLoggingEnabled)
                    {
                        var health = Ally.Health();
                        var maxHealth = Ally.MaxHealth();
                        LogInfoEvent("+Shield", $"{amount:F0} remaining, Health: {health:F0}, {(health / maxHealth):P2}");
                    }
                }

                /// <summary>
                /// Removes any remaining shield.
                /// </summary>
                public void Remove()
                {
                    // Whatever is left unabsorbed counts as overheal, whether the shield expired,
                    // was replaced or ran out; when it ran out, the remaining amount is zero.
                    var remaining = AmountRemaining;
                    if (_rule._healer._isTank && _rule.IsDirect)
                    {
                        _sim.TankDirectOverhealReceived += remaining;
                    }

                    // Report overheal is rounded to a whole number and split into direct and
                    // background totals.
                    if (remaining > 0 && _sim.IsReportEnabled)
                    {
                        var overheal = Convert.ToInt32(remaining);
                        var aiMetric = _sim.Data.AiHealerTotals[_rule._healer.Identifier.Id];
                        aiMetric.Overheal += overheal;
                        if (_rule.IsDirect)
                        {
                            aiMetric.DirectOverheal += overheal;
                        }
                        else
                        {
                            aiMetric.BackgroundOverheal += overheal;
                        }
                    }
                    if (_sim.IsLoggingEnabled)
                    {
                        // Logs "-Shield" only while the expiry task is still scheduled, which is
                        // checked before the task is cancelled below.
                        if (_removeTask.ScheduledTimeMs != SimulatorTask.NOT_SCHEDULED)
                        {
                            LogInfoEvent("-Shield", $"{remaining:F0} remaining");
                        }
                    }
                    _crit = false;
                    AmountRemaining = 0;
                    _sim.CancelTask(_removeTask);
                    Ally.RemoveShield(this);
                }

                /// <summary>
                /// Absorbs up to the remaining amount, counts the absorbed part as healing in the
                /// tank and report totals, and returns it so the caller knows how much damage was
                /// stopped.
                /// </summary>
                public double AbsorbDamage(double dmg)
                {
                    // For example, 8000 damage against a 5000 shield absorbs 5000 and leaves 0,
                    // while 3000 damage leaves 2000.
                    var taken = Math.Min(dmg, AmountRemaining);
                    AmountRemaining -= taken;

                    if (_sim.IsLoggingEnabled)
                    {
                        // Each absorption is logged as a heal event with no overheal, carrying the
                        // crit flag from when the shield was applied.
                        _rule.LogHeal(Ally, Convert.ToInt32(taken), 0, _crit, Ally.Health(), Ally.MaxHealth());
                    }
                    if (_rule._healer._isTank)
                    {
                        _sim.TankHealingReceived += taken;
                        if (_rule.IsDirect)
                        {
                            _sim.TankDirectHealingReceived += taken;
                        }
                    }
                    if (_sim.IsReportEnabled)
                    {
                        var aiMetric = _sim.Data.AiHealerTotals[_rule._healer.Identifier.Id];
                        aiMetric.Total += taken;
                        if (_rule.IsDirect)
                        {
                            aiMetric.DirectTotal += taken;
                        }
                        else
                        {
                            aiMetric.BackgroundTotal += taken;
                        }
                    }
                    // A used-up shield removes itself, which detaches it and cancels its expiry;
                    // its zero remainder adds no report overheal.
                    if (AmountRemaining == 0)
                    {
                        Remove();
                    }
                    return taken;
                }

                /// <summary>
                /// Logs an info event.
                /// </summary>
                private void LogInfoEvent(string result, string info)
                {
                    _sim.Log.Add(new SpellEvent
                    {
                        TimeOffsetMs = _sim.CurrentTimeMs,
                        SourceId = _rule._healer.Identifier.Id,
                        TargetId = Ally.Id,
                        SpellId = _rule.Spell.Id,
                        Type = SpellTypes.Spell
                    });
                    // Info text is linked to the event just added, as in LogHeal, with "__"
                    // between the result tag and its details.
                    _sim.LogInfo[_sim.Log.Count - 1] = result + "__" + info;
                }
            }
        }

    }
}
