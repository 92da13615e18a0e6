/*
 * Holds the state of one simulated fight for a single player: constants, id counters, lookup
 * tables for units, spells and effects, trigger context fields, fight totals and checkpoint lists.
 * The constructor builds everything in a fixed order. It registers the player as the first unit it
 * requests, creates the player and the formula parser, loads spell data and the boss, and reads
 * the NPC armor constant. It then flattens the rotations and sets up spells, NPCs, allies, tank
 * data, healers, procs, ranges, action lists and learned values, ending with the expression cache.
 * A static constructor builds two tables shared by all instances: ally-dependent formula function
 * names, and a map from effect types to effect classes found by reflection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CyvaRa.OpenSource;
using CyvaRa.Wow.Simulator.Effects;
using CyvaRa.Wow.Simulator.Input;
using CyvaRa.Wow.Simulator.Parser;
using CyvaRa.Wow.Log;
using MathNet.Numerics.LinearAlgebra;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Data;
using CyvaRa.Wow.Log.Events;
#pragma warning disable 162

namespace CyvaRa.Wow.Simulator
{
    partial class WowSimulator : SimulatorBase
    {

        #region Constants

        /// <summary>
        /// Time resolution in milliseconds; the 6000 ms averaging window below is a whole multiple
        /// of it, 6000 / 500 = 12 slots of this size.
        /// </summary>
        public const int TMI_BIN_SIZE_MS = 500;
        public const int TMI_AVG_MS = 6000;
        /// <summary>
        /// Derived at compile time from TMI_AVG_MS by integer division, 6000 / 1000 = 6; changing
        /// TMI_AVG_MS to a value that is not a multiple of 1000 would truncate this, e.g. 6500
        /// gives 6.
        /// </summary>
        public const int TMI_AVG_SEC = TMI_AVG_MS / 1000;
        public const double TMI_STANDARD_LENGTH_SEC = 450;
        public const int SPIKE_AVG_MS = 6000;
        public const string ExecuteDebuffName = "__ExecuteRange";

        #endregion

        #region Properties

        public int SpellQueueMs;
        public bool IsLowVariance;
        public bool FixedLength;
        /// <summary>
        /// Stored as an int by casting parameters.ReoriginationArrayLevel in the constructor.
        /// </summary>
        private int _reoriginationMult;
        private bool _giftOfTheLoaEnabled;

        #region Action Lists

        private bool _usePrePotion;
        private ScheduleSpellTask _prePotionTask;
        public ActionListTask MainActionListTask;
        private List<ActionListTask> _actionListTasks;
        public HashSet<ActionListTask> WaitingActionListTasks;
        private RotationJson _mainRotation;
        private RotationActionListJson _mainActionList;
        private Dictionary<string, ActionListTask> _petActionListTaskTemplates;
        private Dictionary<string, List<ActionListTask>> _petActionListTaskPools;

        #endregion

        #region Fight Participants

        private BossJson _boss;
        private double _npcArmorConstant;
        private BossTask _bossTask;
        private HealerTask[] _healerTasks;
        private KillaTask[] _killaTasks;
        private NpcTask[] _npcTasks;
        private AllyTask[] _allyTasks;

        #endregion

        #region Log Pertinent

        /// <summary>
        /// Keyed by unit id; the constructor inserts the player's identifier under the id returned
        /// by GetNextUnitId.
        /// </summary>
        public readonly Dictionary<int, UnitIdentifier> Units = new Dictionary<int, UnitIdentifier>();
        public readonly Dictionary<int, SpellIdentifier> Spells = new Dictionary<int, SpellIdentifier>();
        public readonly Dictionary<string, SpellIdentifier> UniqueSpells = new Dictionary<string, SpellIdentifier>();
        private readonly Dictionary<int, int> _spellToUseSpellId = new Dictionary<int, int>();
        public readonly Dictionary<int, int> NpcToFirstUnitId = new Dictionary<int, int>();
        public readonly Dictionary<string, int> PetToFirstUnitId = new Dictionary<string, int>();
        /// <summary>
        /// Unit and spell ids count upward from 1, while pet ids and ally heal spell ids (below)
        /// count downward from negative starting points, so the ranges stay apart as long as the
        /// counters are only moved by the ID Management methods.
        /// </summary>
        private int _unitIdCounter = 1;
        private int _spellIdCounter = 1;
        private int _petIdCounter = -2;    // 01/19/23 - We use negatives for summoned pets to differentiate them from Npcs.
        private int _allySpellIdCounter = -333333333;   // 06/19/23 - We use negatives for ally heals to differentiate them.
        private readonly Dictionary<string, int> _petGenerationCounters = new Dictionary<string, int>();
        public HashSet<PetInstanceTask> PetTasks { get; private set; } = new();
        public Dictionary<string, HashSet<PetInstanceTask>> PetsByName { get; private set; } = new();
        public int ActionIdCounter = 1;
        public int TargetPriorityIdCounter = 1;
        public int BuffRecalcCounter = 1;
        private HashSet<RepeatTask> _suspendedRepeaters = new();
        private HashSet<PetInstanceTask> _suspendedPets = new();
        public List<RepeatTask> Repeaters = new();
        public Dictionary<int, UnitInfo> UnitTracker = new Dictionary<int, UnitInfo>();
        public Dictionary<int, Dictionary<int, int>> SpellUseCounts = new Dictionary<int, Dictionary<int, int>>();
        public Dictionary<int, int> SpellExecuteTime = new Dictionary<int, int>();
        #endregion

        public bool IsInCast;
        public bool IsInChannel;
        public bool IsOutOfCombat;
        public string CurrentCastingSpellName;
        public NpcTask CurrentCastingTarget;
        public AllyTask CurrentCastingAlly;
        public string CurrentChannelingSpellName;
        public NpcTask CurrentChannelingTarget;
        public AllyTask CurrentChannelingAlly;
        public int RangeCheckKey;
        public int AllyRangeCheckKey;
        private int _effectIdCounter;

        #region Caching

        private Stack<List<double>> _allyIterateHpPool = new();
        private Stack<List<AllyTask>> _allyIteratePool = new();

        #region Spells
        public Dictionary<string, SpellAction> SpellActions = new Dictionary<string, SpellAction>();
        public Dictionary<string, string> SpellAliases = new Dictionary<string, string>();
        #endregion

        #region Pending Expression Cache
        private int _expCacheIdCounter = -1;
        /// <summary>
        /// A ConcurrentQueue, so entries can be enqueued and dequeued from several threads without
        /// external locking.
        /// </summary>
        private ConcurrentQueue<PendingCacheEntry> _expressionsToCache = new();
        #endregion

        #region PreFight events applied during spell creation.
        /// <summary>
        /// A set of spell names, so adding the same name twice keeps a single entry.
        /// </summary>
        public readonly HashSet<string> SpellsAppliedPreFight = new();
        #endregion

        #endregion
        private readonly List<Proc> _procs = new();
        public Dictionary<string, SaveValueEffect> SavedValueEffects = new Dictionary<string, SaveValueEffect>();
        public Dictionary<string, IgnoreDamageEffect> IgnoreDamageEffects = new Dictionary<string, IgnoreDamageEffect>();
        public Dictionary<string, Timer2Effect> TimerEffects = new Dictionary<string, Timer2Effect>();
        public Dictionary<string, int> MissilesInFlight = new Dictionary<string, int>();
        private Dictionary<string, SpellEffectBase> _allEffects = new Dictionary<string, SpellEffectBase>();
        private Dictionary<string, List<BuffEffect>> _buffEffects = new Dictionary<string, List<BuffEffect>>();
        private HashSet<string> _trinketBuffEffects = new HashSet<string>();
        private Dictionary<string, DotEffect> _dotEffects = new Dictionary<string, DotEffect>();
        private Dictionary<string, HotEffect> _hotEffects = new Dictionary<string, HotEffect>();
        public Dictionary<string, DamageEffect> DamageEffects = new Dictionary<string, DamageEffect>();
        public Dictionary<string, HealEffect> HealEffects = new Dictionary<string, HealEffect>();
        public Dictionary<string, ShieldEffect> ShieldEffects = new Dictionary<string, ShieldEffect>();
        public Dictionary<WowStats, List<BuffEffect>> StatDependentBuffs = new Dictionary<WowStats, List<BuffEffect>>();

        /// <summary>
        /// Default string comparer, so switch names are matched case-sensitively.
        /// </summary>
        public readonly HashSet<string> Switches = new HashSet<string>();
        public readonly Stack<string> TriggerLabelStack = new Stack<string>();

        #region General Rotation State

        private Dictionary<string, LearnedValue> _learnedValues = new Dictionary<string, LearnedValue>();
        public readonly Dictionary<string, List<LearnedValue>> SwitchLearners = new Dictionary<string, List<LearnedValue>>();

        #endregion

        #region Logging

        public bool IsLoggingEnabled;
        public List<BaseEvent> Log;
        public Dictionary<int, string> LogInfo;


        #endregion

        public double Damage;
        public double Healing;
        public double Nps;
        public double Deaths;
        public double TankRawHit;
        public double TankRawHitCount;
        public double Tmi;
        private double[] _tmiBins;
        public double TankHealingReceived;
        public double TankHealerCasts { get; set; }
        public double TankDirectHeals { get; set; }
        public double TankDirectHealingReceived { get; set; }
        public double TankDirectOverhealReceived { get; set; }
        public double AllyDeaths;
        public bool BloodlustEarly;
        public bool BloodlustLate;
        private Dictionary<string, int> _rotationParameters = new Dictionary<string, int>();

        #region Trigger Stuff

        internal BuffableEffectBase FormulaEffect;
        public double TriggerDamageValue;
        public double TriggerBaseDamageValue;
        public bool TriggerIsAvoidableValue;
        public bool TriggerIsPhysicalValue;
        public bool TriggerIsMeleeValue;
        public double TriggerHealValue;
        public double TriggerEffHealValue;
        public double TriggerPowerValue;
        public SpellAction TriggerSpellValue;
        public SpellAction CurrentSpellValue;
        public double PowerSpentValue;
        public double AlternatePowerSpentValue;
        public Slots SpellSlotValue;
        public int TriggerStackCount;
        public bool InDuplicate;
        public SpellEffectBase TriggerEffect;
        public SpellAction TriggerSpellAction;
        public bool TriggerSpellIsDirectCast;
        public ProcTriggerTypes TriggerTypeValue;
        public int ChainCountValue;
        public bool InUnpredictableEvent;
        #endregion

        #region Bosses And Npcs
        public Dictionary<string, List<NpcTask>> NpcTasks { get; private set; }
        private SpellAction[] _hastedCooldowns;
        private SpellAction[] _persistentSpells;
        internal List<AoeCheckpoint> AoeCheckpoints = new List<AoeCheckpoint>();
        internal List<AoeCheckpoint> MovementCheckpoints = new List<AoeCheckpoint>();
        internal List<AoeCheckpoint> NoTargetCheckpoints = new List<AoeCheckpoint>();
        internal List<AoeCheckpoint> PhaseCheckpoints = new List<AoeCheckpoint>();
        /// <summary>
        /// Each checkpoint list here has a matching position field: HealEventCheckpoints pairs with
        /// _healEventCheckpointPos per event type, and the four AoeCheckpoint lists pair with the
        /// int positions declared further down.
        /// </summary>
        internal Dictionary<SimHealEventTypes, List<AoeCheckpoint>> HealEventCheckpoints = new();
        Dictionary<SimHealEventTypes, int> _healEventCheckpointPos = new();
        #endregion

        #region Allies

        internal Dictionary<AllyTypes, AllyTask> ClosestAlly = new Dictionary<AllyTypes, AllyTask>();
        public Dictionary<string, DebugAction> DebugActions;
        public bool[] InjuredAllies;

        #endregion

        #region Player Properties

        public string LastGcdSpellName;
        public string LastLastGcdSpellName;
        public string ThirdLastGcdSpellName;
        public GcdTask Gcd;

        #endregion

        #region Caching Properties

        public string LastSpellName;
        public string LastLastSpellName;
        public string ThirdLastSpellName;

        private ulong _buffKey;
        private ulong _snapshotBuffKey;
        private string _gearOverrideKey;
        private string _gearItemLevelKey;

        private CacheEntry<bool>[] _boolFuncs;
        private CacheEntry<double>[] _doubleFuncs;
        private CacheEntry<int>[] _intFuncs;

        public HashSet<int> AllyDependentFuncs;

        #endregion

        public double AttackRangeYd;

        private int _funcMovementSpeed;

        private MoveTask _moveTask;

        #endregion

        /// <summary>
        /// Read-only view of _bossTask for callers outside the class.
        /// </summary>
        public BossTask BossTask { get { return _bossTask; } }

        #region Items and Gems

        public Dictionary<WowStats, double> GearStatOverrides;
        public bool AllowItemLevelChanges;
        public int ItemLevelOverride;
        public double WeightedItemLevelOverride;
        public int SnapshotCutoffMs;
        public int SnapshotCastMs;
        public int SnapshotRealMs;
        public bool UseSnapshots;

        #endregion

        #region Events
        private Proc[] _changeTargetProcs;
        private Proc[] _moveStartProcs;
        private Proc[] _moveStopProcs;
        private Proc[] _allyDamageTakenProcs;
        private Proc[] _allyBeforeDamageTakenProcs;
        private Proc[] _allyBeforeDeathProcs;

        /// <summary>
        /// Exposes the _npcTasks array as IEnumerable, so callers can iterate it without the array
        /// type; AllAllies does the same for _allyTasks.
        /// </summary>
        public IEnumerable<NpcTask> AllNpcs => _npcTasks;

        public NpcTask CurrentNpcTask { get; private set; }
        public NpcTask BossNpcTask { get; private set; }
        public NpcTask PreFightNpcTask { get; private set; }
        public Dictionary<string, List<AllyTask>> AllyTasks { get; private set; }
        public Dictionary<AllyTypes, List<AllyTask>> AlliesByTypeRandom { get; private set; }
        public List<AllyTask> AlliesRandom { get; private set; }
        public AllyTask CurrentAllyTask { get; private set; }
        public PetInstanceTask CurrentSourceTask { get; private set; }

        private bool _init;
        public BuffEffect ExecuteDebuff;

        #endregion

        #region Export
        public CharacterProfile Character { get; private set; }
        public CharacterComplete CharComplete { get; private set; }
        public SpecProfileSettings OptSettings { get; private set; }
        public ISimDataProvider DataProvider { get; private set; }
        public WowSimulatorPlayer Player { get; private set; }
        public IEnumerable<AllyTask> AllAllies => _allyTasks;
        public FormulaParser Parser { get; private set; }
        public SimulationData Data { get; private set; }

        public double Dps
        {
            // Damage divided by FightDurationSec(); for example 90000 damage over a 300 second
            // fight gives 300. Because this is double division, a zero duration yields infinity,
            // or NaN when Damage is also zero, rather than an exception; the same holds for Hps,
            // Hrps and Dhrps.
            get { return this.Damage / this.FightDurationSec(); }
        }

        public double Hps
        {
            get { return this.Healing / this.FightDurationSec(); }
        }

        public double Hrps
        {
            get { return this.TankHealingReceived / this.FightDurationSec(); }
        }

        public double Dhrps
        {
            get { return this.TankDirectHealingReceived / this.FightDurationSec(); }
        }

        #endregion

        #region Task stuff
        internal int TaskCount;

        /// <summary>
        /// Constant limit of 50000 declared next to the TaskCount counter.
        /// </summary>
        internal const int MAX_TASKS_PER_SIM = 50000;
        #endregion

        #region General Procedure

        #region ID Management

        /// <summary>
        /// Post-increment returns the counter's current value and then advances it; starting from
        /// 1, successive calls return 1, 2, 3.
        /// </summary>
        public int GetNextUnitId()
        {
            return _unitIdCounter++;
        }

        /// <summary>
        /// Reserves a contiguous block and returns its first id. For example, with the counter at 5
        /// and count 3 this returns 5 and moves the counter to 8, so ids 5, 6 and 7 belong to the
        /// caller; a count of 0 returns the current value without reserving anything.
        /// </summary>
        public int GetNextUnitIdRange(int count)
        {
            var start = _unitIdCounter;
            _unitIdCounter += count;
            return start;
        }

        /// <summary>
        /// Post-decrement starting at -2, so calls return -2, -3, -4 and never meet the positive
        /// unit ids from GetNextUnitId.
        /// </summary>
        public int GetNextPetId()
        {
            return _petIdCounter--;
        }

        public int GetNextSpellId()
        {
            return _spellIdCounter++;
        }

        /// <summary>
        /// Counts downward from the negative starting value of _allySpellIdCounter, one id per
        /// call, separate from the upward spell ids of GetNextSpellId.
        /// </summary>
        public int GetNextAllyHealSpellId()
        {
            return _allySpellIdCounter--;
        }

        /// <summary>
        /// Advances the counter for this pet name through IncrementItem and then reads it back, so
        /// each name has its own independent generation sequence, e.g. two calls for one name and
        /// one for another give that name its second value and the other name its first.
        /// </summary>
        public int GetNextPetGeneration(string name)
        {
            _petGenerationCounters.IncrementItem(name);
            return _petGenerationCounters[name];
        }
        #endregion

        private static readonly Dictionary<EffectTypes, Type> _effectTypeToClass;
        public static readonly HashSet<string> _allyDependentFunctions;

        /// <summary>
        /// Runs once before the first use of the type, so both tables are shared by every simulator
        /// instance and are built only once.
        /// </summary>
        static WowSimulator()
        {
            // Names of formula functions treated as depending on the current ally; lookups are
            // exact and case-sensitive because the set uses the default string comparer.
            _allyDependentFunctions = new HashSet<string>()
            {
                "AllyType",
                "IsAllyOfType",
                "CurrentAlly",
                "AlliesInRadius",
                "AlliesInExplicitRadius",
                "InjuredAlliesInRadius",
                "InjuredAlliesInExplicitRadius",
                "DistanceToAlly",
                "AllyHealthPercent",
                "AllyMaxHealth",
                "MostInjuredAllyHealthPercent",
                "AllyHasDebuff",
                "BuffRemainingSec",
                "HotRemainingSec",
                "CanRefreshHot",
                "HotCount",
                "HotTickHealing",
                "HotIntervalSec",
                "HotNextTickSec",
                "TimerSecRemaining",
                "ShieldAmountRemaining",
                "DequeueSavedValue",
                "PeekSavedValue",
                "SavedValueLength",
                "SavedValueTotal",
                "HasBuff",
                "BuffStack",
                "BuffStat",
                "HasHot",
                "HotStack"
            };

            _effectTypeToClass = new Dictionary<EffectTypes, Type>();

            // Covers every EffectTypes value except None, so None never gets a class mapping.
            foreach (var effectType in TrEnum.GetValues<EffectTypes>().Where(x => x != EffectTypes.None))
            {
                string name = effectType.ToString();

                // These three enum values use class names that differ from the value name:
                // PeriodicDamage maps to Dot, PeriodicHeal to Hot and Timer to Timer2, matching
                // the DotEffect, HotEffect and Timer2Effect types used by the effect dictionaries
                // above.
                if (effectType == EffectTypes.PeriodicDamage)
                {
                    name = "Dot";
                }
                else if (effectType == EffectTypes.PeriodicHeal)
                {
                    name = "Hot";
                }
                else if (effectType == EffectTypes.Timer)
                {
                    name = "Timer2";
                }

                // Builds the full type name from the namespace of SpellEffectBase, e.g.
                // PeriodicHeal becomes that namespace plus ".HotEffect". Type.GetType with a name
                // that is not assembly-qualified searches only the calling assembly and the core
                // library, and returns null when nothing matches, in which case null is stored for
                // that effect type.
                _effectTypeToClass[effectType] = Type.GetType(typeof(SpellEffectBase).Namespace + "." + name + "Effect");
            }
        }

        public WowSimulator(PlayerMetadata metadata, CharacterComplete character, SpecProfileSettings settings, WowSimulatorParameters parameters, ISimDataProvider dataProvider, IRandom rng, bool allowIlvlChanges = false, ParserContext sharedContext = null)
            : base(rng)
        {
            CharComplete = character;
            Character = character.Profile.Character;
            OptSettings = settings;
            DataProvider = dataProvider;

            AllowItemLevelChanges = allowIlvlChanges;

            // Set from the character's sub-spec before any of the initialization calls below run.
            _hasAllies = Character.SubSpec.IsHealer();

            SpellQueueMs = parameters.SpellQueueMs;
            IsLowVariance = parameters.LowVariance;
            FixedLength = parameters.FixedLength;
            _reoriginationMult = (int)parameters.ReoriginationArrayLevel;
            _giftOfTheLoaEnabled = parameters.GiftOfTheLoa;

            Gcd = new GcdTask(this);

            // The first id this constructor requests; it is used both as the unit id and inside
            // the player's UniqueId, e.g. id 1 gives "Player-1".
            var unitId = GetNextUnitId();
            // Identifier joins the character name and the realm with spaces removed, e.g. name
            // "Foo" on realm "Some Realm" becomes "Foo-SomeRealm".
            var playerIdentifier = new UnitIdentifier()
            {
                Id = unitId,
                Guid = new WowGuid()
                {
                    Type = WowGuidTypes.Player,
                    UniqueId = $"Player-{unitId}"
                },
                Region = Character.Region,
                Realm = Character.Realm,
                PlayerName = Character.Name,
                SubSpec = Character.SubSpec,
                Identifier = Character.Name + "-" + Character.Realm.Replace(" ", "")
            };
            Units[playerIdentifier.Id] = playerIdentifier;

            // Created with the id just registered in Units, so the player's unit and its Units
            // entry share one id.
            Player = new WowSimulatorPlayer(this, playerIdentifier.Id, this.CharComplete, metadata.TalentTree, metadata.Spells);

            //——————————————————————————————————————————————————————————————
            // Parser
            //——————————————————————————————————————————————————————————————

            if (sharedContext != null)
                Parser = new FormulaParser(this, sharedContext);
            else
                Parser = new FormulaParser(this, metadata);


            //——————————————————————————————————————————————————————————————
            // Spells
            //——————————————————————————————————————————————————————————————

            var customPetSpells = metadata.Spells.ToList();
            // customPetSpells is a new list made by ToList, so adding to or removing from it here
            // and in FindSpells leaves the metadata.Spells collection itself unchanged, though the
            // spell objects are shared.
            InitializeBuiltInSpellJson(customPetSpells);
            _boss = metadata.Boss;

            // The array is looked up by exact name; if it is absent the constructor stops with a
            // ChillFormatException instead of continuing with no armor constant.
            var npcArmorConstant = metadata.Arrays.FirstOrDefault(x => x.Name == "ArmorConstantNpc");
            if (npcArmorConstant == null)
            {
                throw new ChillFormatException("The ArmorConstantNpc array could not be found.");
            }
            // Only the element at index 120 is kept, so the array must have at least 121 entries
            // or the indexer throws.
            _npcArmorConstant = npcArmorConstant.Data[120];

            (var rotationJson, var actionListJson) = FlattenRotations(metadata.RotationId, metadata.Rotations);

            // The flattened rotation and action list returned by FlattenRotations are stored for
            // use by the later action list setup.
            _mainRotation = rotationJson;
            _mainActionList = actionListJson;

            //@off
            FindSpells(customPetSpells, metadata.Enchants);
            
            // Runs after FindSpells has processed the spell list and enchants, and before
            // InitializeSpells.
            Player.Initialize(metadata.Class);

            // The count returned here is held until the last step and passed to
            // InitializeExpressionCache.
            int castlessCount = InitializeSpells();
            
            InitializeExecuteDebuff(metadata.Class, metadata.Boss);

            // Keeps only entries whose alias maps to their own key, dropping alias entries, and
            // only spells valid for this character and talent tree, then sorts by key so the list
            // order does not depend on dictionary order. Every key in SpellActions needs an entry
            // in SpellAliases, otherwise the indexer throws.
            var persistentSpells = SpellActions
                .Where(x => SpellAliases[x.Key] == x.Key && x.Value.Json.IsValid(this.CharComplete, metadata.TalentTree)).OrderBy(x => x.Key).Select(x => x.Value).ToList();

           //@on
            
            _persistentSpells = persistentSpells.Where(x => x.IsPersistent).ToArray();

            //——————————————————————————————————————————————————————————————
            // NPCs and Allies
            //——————————————————————————————————————————————————————————————

            InitializeNpcs(_boss, metadata.Class, persistentSpells, parameters);
            // Allies, tank data, AI healers and the last group run in this order after
            // InitializeNpcs, each receiving the boss JSON and the parameters.
            InitializeAllies(_boss, parameters);
            InitializeTankStuff(_boss, parameters);
            InitializeAiHealers(_boss, parameters);
            InitializeKillas(_boss, parameters);

            //——————————————————————————————————————————————————————————————
            // Procs and Debug
            //——————————————————————————————————————————————————————————————

            InitializeProcs(persistentSpells);
            InitializeDebug();

            //——————————————————————————————————————————————————————————————
            // Ranges and Movement
            //——————————————————————————————————————————————————————————————

            AttackRangeYd = Parser.ParseIntFormulaNoCache(null, "AttackRangeYd", metadata.Class.AttackRangeYd)(this);

            // ParseDoubleFormula returns an int handle, not a speed, so _funcMovementSpeed stores
            // that handle; the formula itself scales 7 by one plus TotalMovementSpeed, e.g. 0.1
            // gives 7 * 1.1 = 7.7.
            _funcMovementSpeed = Parser.ParseDoubleFormula(null, "speed", new FormulaJson() { Formula = "7 * (1 + TotalMovementSpeed)" });

            // Created after the movement formula handle above has been stored.
            _moveTask = new MoveTask(this);

            //——————————————————————————————————————————————————————————————
            // Action Lists
            //——————————————————————————————————————————————————————————————

            InitializeActionLists(parameters, persistentSpells);

            //——————————————————————————————————————————————————————————————
            // Learned Values
            //——————————————————————————————————————————————————————————————

            InitializeLearnedValues();

            //——————————————————————————————————————————————————————————————
            // Cache
            //——————————————————————————————————————————————————————————————

            InitializeExpressionCache(castlessCount);
        }

        private List<LearnedValue> _toTheDeathLearnedValues;
        public Dictionary<string, double> RotationParameterOverrides;
        public int VersFunc;
        public SpellIdentifier VersSpell;

        /// <summary>
        /// Assigned in the constructor from whether the character's sub-spec is a healer.
        /// </summary>
        private bool _hasAllies;

        private SimHealerPositions _healerPosition;

        #endregion

        #region Private Tools

        #region Private Event Management Methods
        private ScheduleActionTask _topOffTask;
        #endregion

        #region Private Checkpoint Management Methods
        /// <summary>
        /// Each of these key and list pairs sits next to a cache of targets: targets in range,
        /// available targets and targets per radius, with _allyRadiusCheckKey and _alliesInRadius
        /// doing the same for allies.
        /// </summary>
        private int _rangeCheckKey;
        private int _radiusCheckKey;
        private int _availableCheckKey;
        private List<NpcTask> _targetsInRange;
        private List<NpcTask> _availableTargets;
        private Dictionary<int, List<NpcTask>> _targetsInRadius;

        private int _allyRadiusCheckKey;
        private Dictionary<int, List<AllyTask>> _alliesInRadius;


        /// <summary>
        /// Position fields matching AoeCheckpoints, MovementCheckpoints, NoTargetCheckpoints and
        /// PhaseCheckpoints, alongside the movement task handle and the move phase flag.
        /// </summary>
        private int _aoeCheckpointPos;
        private int _moveCheckpointPos;
        private ScheduleActionTask _moveProcTask;
        private bool _inMovePhase;
        private int _noTargetCheckpointPos;
        private int _phaseCheckpointPos;
        #endregion
        #endregion

        private NpcTask _previousNpcTask;
        private bool _healCdUsed = false;

        /// <summary>
        /// First and last NPC and ally references; FirstAllyHp and LastAllyHp are a second, public
        /// pair of ally references kept apart from _firstAlly and _lastAlly.
        /// </summary>
        private NpcTask _firstNpc;
        private NpcTask _lastNpc;
        private AllyTask _firstAlly;
        private AllyTask _lastAlly;
        public AllyTask FirstAllyHp;
        public AllyTask LastAllyHp;
    }
}
