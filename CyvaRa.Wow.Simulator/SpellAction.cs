/*
 * Builds a castable spell from its JSON definition by turning cast, channel, GCD, cooldown, cost
 * and use-condition formulas into parser formula ids and building its effects. Initialize must run
 * once after construction and before any other call: it registers a shared identifier, links
 * shared cooldowns and lockouts with spells already in SpellActions, and compiles wrappers that
 * look this spell up by name in SpellActions at run time. CanExecute checks cooldown, power,
 * condition and movement, optionally under a pet source. Execute pays costs, starts cooldowns and
 * lockouts, then runs or delays effects and fires procs in a set order. Per-unit additive and
 * multiplicative modifiers kept here feed the compiled cast, channel, cost and GCD values, and
 * Reset clears them and the per-caster cooldowns between runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using CyvaRa.Wow.Log;
using CyvaRa.Wow.Simulator.Effects;
using CyvaRa.Wow.Simulator.Input;
using CyvaRa.Wow.Log.Events;

namespace CyvaRa.Wow.Simulator
{
    class SpellAction : WowSimulatorActionBase
    {
        /// <summary>
        /// Shared by every SpellAction whose JSON gives the same item, enchant or spell key, so
        /// reporting and logs count them under one id.
        /// </summary>
        public SpellIdentifier Identifier;
        public string Name { get; private set; }
        public SpellJson Json { get; private set; }
        /// <summary>
        /// Fields named _func... or ...Func hold formula ids returned by the parser; -1 means the
        /// spell has no such formula, and every reader checks for -1 before executing one.
        /// </summary>
        private int _funcGcdSec;
        /// <summary>
        /// Parsed even when CooldownSec is null; it is only executed through cooldown tasks, which
        /// exist only when CooldownSec is set.
        /// </summary>
        public int CooldownMsFunc { get; private set; }
        private int _funcCastMs;
        private int _funcChannelMs;
        /// <summary>
        /// Set to true in Initialize when a channel formula exists; it is never set back to false.
        /// </summary>
        public bool ChannelOnTarget { get; private set; }

        /// <summary>
        /// Travel distance and time are parsed together, and only when TravelDistanceYd is given;
        /// otherwise both stay -1.
        /// </summary>
        public int TravelDistanceYdFunc { get; private set; } = -1;
        public int TravelTimeMsFunc { get; private set; } = -1;
        /// <summary>
        /// Parsed only for spells that also have a cooldown, since lockouts act on the cooldown
        /// tasks of the spells they reach.
        /// </summary>
        public int LockoutMsFunc { get; private set; } = -1;

        public bool IsPassive { get; private set; }
        public bool IsPersistent { get; private set; }

        public SpellEffectBase[] Effects { get { return _effects; } }
        public SpellEffectBase[] ExecuteEffects { get { return _executeEffects; } }

        /// <summary>
        /// All effects built from the JSON; _executeEffects is the subset with no TriggersFrom
        /// entries, and only that subset runs on a cast.
        /// </summary>
        private SpellEffectBase[] _effects;
        private SpellEffectBase[] _executeEffects;
        /// <summary>
        /// DoT and timer subsets of the execute effects, cached so Cancel can find and stop them
        /// without filtering each time.
        /// </summary>
        private DotEffect[] _executeDots;
        private Timer2Effect[] _executeTimers;

        /// <summary>
        /// Each proc list stays null until AddProc first adds to it; TryProcs treats null as empty.
        /// </summary>
        private Proc[] _castStartProcs;
        private Proc[] _onCastProcs;
        private Proc[] _castProcs;
        private Proc[] _channelEndProcs;
        private Proc[] _consumePowerProcs;
        private Proc[] _consumeAltPowerProcs;
        private Proc[] _cdChargeProcs;

        /// <summary>
        /// Cost formulas with the PowerCostMod or AlternatePowerCostMod modifiers wrapped in; these
        /// are what casts pay and check.
        /// </summary>
        private int _funcPowerCost = -1;
        private int _funcAltPowerCost = -1;
        private int _funcPetPowerCost = -1;

        /// <summary>
        /// Raw cost formulas without modifiers; their presence alone decides HasPowerCost and
        /// HasAlternatePowerCost.
        /// </summary>
        private int _funcBasePowerCost = -1;
        private int _funcBaseAltPowerCost = -1;

        /// <summary>
        /// Guards the one-time proc sort in Reset.
        /// </summary>
        private bool _init;

        /// <summary>
        /// One cooldown task per caster id (pet or player); null when the spell has no CooldownSec,
        /// which HasCooldown and every cooldown query rely on.
        /// </summary>
        private Dictionary<int, CooldownTask> _cdTasks;

        /// <summary>
        /// Floor for GlobalCooldownMs, in ms: the spell's own MinGcdSec when positive, otherwise
        /// the player's minimum.
        /// </summary>
        private int _gcdMin;

        /// <summary>
        /// Both tasks are created on first use and then reused for every later cancel or delayed
        /// effect of this spell.
        /// </summary>
        private CancelSpellTask _cancelTask;
        private DelayEffectsTask _delayTask;

        /// <summary>
        /// Kept symmetric: when a spell links to another, each is added to the other's list, so a
        /// cast of either starts both.
        /// </summary>
        private List<SpellAction> _sharedCooldowns;
        /// <summary>
        /// Spells whose cooldowns this spell's lockout can extend; filled in Initialize from every
        /// spell in SpellActions.
        /// </summary>
        private List<SpellAction> _sharedLockouts;
        /// <summary>
        /// Handed to each cooldown task created by GetCooldownTask.
        /// </summary>
        public List<WowSimulator.LearnedValue> CooldownLearners;

        /// <summary>
        /// Set when any execute effect is a direct or periodic heal.
        /// </summary>
        public bool IsAllyCast;

        /// <summary>
        /// True only for spells that trigger no GCD and have neither cast nor channel time;
        /// _isDuringCast is further limited to those marked CanUseWhileCasting.
        /// </summary>
        private bool _isOffGcd;
        private bool _isDuringCast;
        private bool _isWhileMoving;
        /// <summary>
        /// Availability flags written by UpdateCooldownState and Reset, and only for spells with
        /// the matching off-GCD or during-cast trait.
        /// </summary>
        public bool IsOffGcdAvailable;
        public bool IsDuringCastAvailable;

        /// <summary>
        /// Boolean use-condition formula; -1 means the spell is always allowed by condition.
        /// </summary>
        private int _funcUseCondition = -1;

        /// <summary>
        /// Modifier tables keyed first by unit id (player, source, NPC or ally, with self allies
        /// negated) and then by stat; StatExtra sums _additional and StatMultiplier multiplies
        /// _multipliers.
        /// </summary>
        private Dictionary<int, Dictionary<WowStats, double>> _additional = new Dictionary<int, Dictionary<WowStats, double>>();
        private Dictionary<int, Dictionary<WowStats, double>> _multipliers = new Dictionary<int, Dictionary<WowStats, double>>();

        public RepeatTask AttachedRepeater;

        /// <summary>
        /// Cleared on every Reset.
        /// </summary>
        public ActionListTask LinkedPetRotation;
        /// <summary>
        /// True when any formula CanExecute relies on is in the simulator's ally-dependent set;
        /// computed once in Reset.
        /// </summary>
        public bool IsCanExecuteAllyDependent;
        private bool _cacheInit;

        public bool IsAutoAttack;

        /// <summary>
        /// Only stores the JSON; Initialize must be called before the spell can be queried or cast.
        /// </summary>
        public SpellAction(WowSimulator sim, SpellJson spell) : base(sim)
        {
            Json = spell;
        }

        /// <summary>
        /// Compiles all formulas, resolves sharing with other spells and builds effects, in an
        /// order where the off-GCD test needs the cast and channel ids first.
        /// </summary>
        public void Initialize()
        {
            Name = Json.Name;

            IsPassive = Json.IsPassive;
            IsPersistent = Json.IsPersistent;

            // Prefixing the id with i, e or s keeps an item, an enchant and a spell with the same
            // numeric id from sharing one identifier.
            string uniqueId = (Json.IsItem ? "i" : (Json.IsEnchant ? "e" : "s")) + Json.Id;

            // A spell key seen before reuses its identifier, so duplicated definitions report
            // under one id.
            if (!_sim.UniqueSpells.TryGetValue(uniqueId, out Identifier))
            {
                Identifier = new SpellIdentifier
                {
                    Id = _sim.GetNextSpellId(),
                    TheoryUrl = Json.ToTheoryUrlFragment(),
                    Name = Json.Title,
                    IsItem = Json.IsItem,
                    IsEnchant = Json.IsEnchant,
                    SpellId = Json.Id,
                    CustomGroupSpellId = Json.GroupUnderId,
                    Icon = Json.Icon,
                    School = (int)Json.GetSchool(),
                    IsPlayerSpell = true, // always log player spells
                };

                // Registers the new identifier both by its numeric sim id and by its unique key.
                _sim.Spells[Identifier.Id] = _sim.UniqueSpells[uniqueId] = Identifier;
            }

            // Cast and channel ids must exist before the off-GCD test below, which treats a spell
            // with either as on-GCD.
            _funcCastMs = CreateCastFunction();
            _funcChannelMs = CreateChannelFunction();

            if (_funcChannelMs != -1)
            {
                ChannelOnTarget = true;
            }

            _isWhileMoving = Json.CanUseWhileMoving;

            CooldownMsFunc = _sim.Parser.ParseSecFormulaAsMs(Name, "CooldownSec", Json.CooldownSec, null, this);

            if (Json.CooldownSec != null)
            {
                _cdTasks = new Dictionary<int, CooldownTask>();

                // Names not found in SpellActions, or naming a spell without a cooldown, are
                // skipped silently; Contains keeps both lists free of duplicates when two spells
                // name each other.
                foreach (var shareName in (Json.SharesCooldown ?? Enumerable.Empty<string>()))
                {
                    SpellAction shareSpell;

                    if (_sim.SpellActions.TryGetValue(shareName, out shareSpell) && shareSpell.Json.CooldownSec != null)
                    {
                        if (_sharedCooldowns == null) _sharedCooldowns = new List<SpellAction>();

                        if (!_sharedCooldowns.Contains(shareSpell))
                            _sharedCooldowns.Add(shareSpell);

                        if (shareSpell._sharedCooldowns == null) shareSpell._sharedCooldowns = new List<SpellAction>();

                        if (!shareSpell._sharedCooldowns.Contains(this))
                            shareSpell._sharedCooldowns.Add(this);
                    }
                }

                if (Json.UseLockoutSec != null)
                {
                    LockoutMsFunc = _sim.Parser.ParseSecFormulaAsMs(Name, "UseLockoutSec", Json.UseLockoutSec);

                    _sharedLockouts = new List<SpellAction>();

                    // Every spell in SpellActions gets this spell added to its lockout list, while
                    // this spell's own list keeps only spells that have a lockout formula.
                    foreach (SpellAction otherSpell in _sim.SpellActions.Values)
                    {
                        if (otherSpell.LockoutMsFunc != -1 && !_sharedLockouts.Contains(otherSpell))
                        {
                            _sharedLockouts.Add(otherSpell);
                        }

                        if (otherSpell._sharedLockouts == null) otherSpell._sharedLockouts = new List<SpellAction>();

                        if (!otherSpell._sharedLockouts.Contains(this))
                            otherSpell._sharedLockouts.Add(this);
                    }
                }
            }

            // GCD source in priority order: the spell's own SpellGcdSec (adjusted for spell
            // speed), else the player's GCD function when TriggersGcd is set, else none (-1),
            // which GlobalCooldownMs turns into 0.
            if (Json.SpellGcdSec != null)
            {
                FormulaJson modified = ModifyFormulaBySpellSpeed("SpellGcdSec", Json.SpellGcdSec);
                _funcGcdSec = _sim.Parser.ParseDoubleFormula(Name, "SpellGcdSec", modified);
            }
            else if (Json.TriggersGcd)
            {
                _funcGcdSec = _sim.Player.GlobalCooldownFunc;
            }
            else
            {
                _funcGcdSec = -1;
            }

            // MinGcdSec is in seconds: 0.75 becomes 750 ms.
            if (Json.MinGcdSec > 0) _gcdMin = Convert.ToInt32(Json.MinGcdSec * 1000);
            else _gcdMin = _sim.Player.GcdMinMs;

            if (!Json.TriggersGcd && _funcCastMs == -1 && _funcChannelMs == -1)
            {
                _isOffGcd = true;

                if (Json.CanUseWhileCasting)
                    _isDuringCast = true;
            }

            // The modifier-wrapped cost ids come first; the plain base-cost ids below are parsed
            // from the same JSON without modifiers.
            _funcPowerCost = CreatePowerCostFunction();
            _funcAltPowerCost = CreateAlternatePowerCostFunction();

            if (Json.PowerCost != null)
            {
                _funcBasePowerCost = _sim.Parser.ParseDoubleFormula(Name, "PowerCost", Json.PowerCost);
            }

            if (Json.AlternatePowerCost != null)
            {
                _funcBaseAltPowerCost = _sim.Parser.ParseDoubleFormula(Name, "AlternatePowerCost", Json.AlternatePowerCost);
            }

            if (Json.PetPowerCost != null)
            {
                _funcPetPowerCost = _sim.Parser.ParseDoubleFormula(Name, "PetPowerCost", Json.PetPowerCost);
            }

            if (Json.TravelDistanceYd != null)
            {
                TravelDistanceYdFunc = _sim.Parser.ParseDoubleFormula(Name, "TravelDistanceYd", Json.TravelDistanceYd);
                TravelTimeMsFunc = _sim.Parser.ParseSecFormulaAsMs(Name, "TravelTimeSec", Json.TravelTimeSec);
            }

            if (Json.UseCondition != null)
            {
                _funcUseCondition = _sim.Parser.ParseBooleanFormula(Name, "UseCondition", Json.UseCondition);
            }

            // Resource effects are kept only when they target a pet unit or give one of the
            // player's two power types; all other effect types are always kept.
            _effects = Json.Effects.If()
                .Where(x => x.Type != EffectTypes.Resource || 
                            x.Type == EffectTypes.Resource && (x.Unit.IsPetUnit() || x.Resource == _sim.Player.PowerType || x.Resource == _sim.Player.AlternatePowerType))
                .Select(x => _sim.CreateEffect(x, this))
                .ToArray();

            // Effects that list TriggersFrom entries are left out of the execute set, so a cast
            // does not run them directly.
            _executeEffects = _effects.Where(x => (x.Json.TriggersFrom?.Count ?? 0) == 0).ToArray();

            _executeDots = _executeEffects.OfType<DotEffect>().ToArray();
            _executeTimers = _executeEffects.OfType<Timer2Effect>().ToArray();

            if (_executeEffects.Any(x => x.Json.Type == EffectTypes.Heal || x.Json.Type == EffectTypes.PeriodicHeal))
            {
                IsAllyCast = true;
            }

            IsAutoAttack = _executeEffects.Any(x => x.Json.IsAutoAttack);
        }

        /// <summary>
        /// Routes a proc to the list for its trigger type; any other trigger type throws
        /// ChillFormatException.
        /// </summary>
        public void AddProc(Proc proc, ProcTriggerTypes type)
        {
            switch (type)
            {
                case ProcTriggerTypes.SpellCastStart:
                    AddProc(proc, ref _castStartProcs);
                    break;

                case ProcTriggerTypes.SpellOnCast:
                    AddProc(proc, ref _onCastProcs);
                    break;

                case ProcTriggerTypes.SpellCast:
                    AddProc(proc, ref _castProcs);
                    break;

                case ProcTriggerTypes.SpellChannelEnd:
                    AddProc(proc, ref _channelEndProcs);
                    break;

                case ProcTriggerTypes.PowerConsumed:
                    AddProc(proc, ref _consumePowerProcs);
                    break;

                case ProcTriggerTypes.AlternatePowerConsumed:
                    AddProc(proc, ref _consumeAltPowerProcs);
                    break;

                case ProcTriggerTypes.SpellChargeReady:
                    AddProc(proc, ref _cdChargeProcs);
                    break;

                default:
                    throw new ChillFormatException("The specified proc trigger type is not implemented for spell actions: " + type);
            }
        }

        /// <summary>
        /// Rebuilds the array with the proc appended, so arrays only grow and keep insertion order
        /// until Reset sorts them.
        /// </summary>
        private void AddProc(Proc proc, ref Proc[] array)
        {
            if (array == null)
            {
                array = new[]{proc};
                return;
            }

            var list = array.ToList();
            list.Add(proc);
            array = list.ToArray();
        }

        /// <summary>
        /// Runs each proc with TriggerPowerValue and TriggerSpellValue set for this spell, putting
        /// back the previous values after every proc so nested triggers don't leak into the next
        /// one.
        /// </summary>
        private void TryProcs(Proc[] procs, double power)
        {
            if (procs == null) return;

            var oldPower = _sim.TriggerPowerValue;
            var oldSpell = _sim.TriggerSpellValue;

            for (int i = 0; i < procs.Length; i++)
            {
                _sim.TriggerPowerValue = power;
                _sim.TriggerSpellValue = this;

                procs[i].TryEffects(this, null, Identifier.Name);

                _sim.TriggerPowerValue = oldPower;
                _sim.TriggerSpellValue = oldSpell;
            }
        }

        /// <summary>
        /// Checks cooldown, pet power, player power, alternate power, use condition and movement in
        /// that order, stopping at the first failure; a pet argument switches the source for the
        /// cooldown and pet-power checks only.
        /// </summary>
        public override bool CanExecute(PetInstanceTask pet = null)
        {
            bool canCast = true;

            var oldSrc = _sim.CurrentSourceTask;
            var oldTgt = _sim.CurrentNpcTask;

            // The source is switched only when the pet differs from the current one, so a call for
            // the already-current pet changes nothing.
            if (pet != null && pet != oldSrc)
            {
                _sim.SetSource(pet, true);
            }

            // Fetched after any switch, so a pet cast checks the pet's own cooldown task.
            var cdTask = GetCooldownTask();

            if (cdTask != null)
            {
                if (_sim.UseSnapshots && _sim.SpellQueueMs > 0)
                {
                    var cdMs = cdTask.GetTimeRemainingMs();

                    // With snapshots, the cooldown must end by SnapshotCastMs + SpellQueueMs.
                    // Example: now 1000, 300 ms left, snapshot 1100, queue 250: 1300 is not past
                    // 1350, so the cast is allowed.
                    canCast = cdMs == 0 || !(_sim.CurrentTimeMs + cdMs > _sim.SnapshotCastMs + _sim.SpellQueueMs);
                }
                else
                {
                    // Without snapshots, a cooldown ending within the spell-queue window counts as
                    // ready, so the cast can be queued.
                    canCast = cdTask.GetTimeRemainingMs() <= _sim.SpellQueueMs;
                }
            }

            // Pet power is checked while the pet is the current source, so formulas resolve
            // against the pet; player costs below run after the source is restored.
            if (canCast && _funcPetPowerCost != -1)
            {
                canCast = _sim.CurrentSourceTask != null && _sim.CurrentSourceTask.Power() >= _sim.ExecuteDoubleFormula(_funcPetPowerCost);
            }

            // Restores source and target only when they were switched above, so player-side checks
            // read the caller's context.
            if (pet != oldSrc)
            {
                _sim.SetSource(oldSrc, false);
                _sim.SetTarget(oldTgt);
            }

            // Player costs are checked against the player's pools even when the cast is for a pet.
            if (canCast && _funcPowerCost != -1)
            {
                canCast = _sim.Player.Power() >= _sim.ExecuteDoubleFormula(_funcPowerCost);
            }

            if (canCast && _funcAltPowerCost != -1)
            {
                canCast = _sim.Player.AlternatePower() >= _sim.ExecuteDoubleFormula(_funcAltPowerCost);
            }

            if (canCast && _funcUseCondition != -1)
            {
                canCast = _sim.ExecuteBoolFormula(_funcUseCondition);
            }

            // Movement limits apply only to player casts that can't be done while moving and
            // aren't blocked by CannotCast. A cast that would end exactly at the next move counts
            // as too long.
            if (canCast && pet == null && !_isWhileMoving && _sim.Player.StatExtra(WowStats.MoveCasting) <= 0 && StatExtra(WowStats.MoveCasting) <= 0)
            {
                // SecondsUntilMove is converted to ms and truncated: 1.9996 s becomes 1999.
                var secMove = (int)(_sim.SecondsUntilMove() * 1000);
                var ctc = CastTimeMs();
                
                // Example: a 2000 ms cast with 2000 ms until the next move is refused; with 2001
                // ms it is allowed.
                if (ctc > 0 && ctc >= secMove)
                {
                    return false;
                }
                else if (ChannelTimeMs() > 0 && secMove == 0)
                {
                    return false;
                }
            }

            return canCast;
        }

        public bool CanNeverUse()
        {
            // True only when the condition is false now and its formula is constant, so it can
            // never become true.
            return _funcUseCondition != -1 && !_sim.ExecuteBoolFormula(_funcUseCondition) && _sim.IsConstantFormula(_funcUseCondition);
        }

        /// <summary>
        /// Order of a cast: on-cast procs, power, alternate and pet costs with their consume procs,
        /// own and shared cooldowns, lockouts, effects (now or delayed), report counts, then cast
        /// procs; effectDelayMs only defers the effects.
        /// </summary>
        public void Execute(int effectDelayMs)
        {
            // The counter is raised for the whole cast and lowered at the end, so procs and
            // effects that cast again are counted by CheckRecursion.
            _sim.RecursionCounter++;
            _sim.CheckRecursion(Name);

            // Procs and effects run during this cast see it as a direct cast; ExecuteFromTrigger
            // clears this for the runs it makes.
            _sim.TriggerSpellIsDirectCast = true;

            // On-cast procs run before any cost is paid, so they see the power pools as they were
            // before the cast.
            TryProcs(_onCastProcs, 0);

            if (_funcPowerCost != -1)
            {
                // The cost is negated so that AddPower subtracts it. A zero or negative cost (a
                // refund) is skipped, so there is no spend, log entry or consume proc.
                var power = -_sim.ExecuteDoubleFormula(_funcPowerCost);

                if (power < 0)
                {
                    _sim.Player.AddPower(power);

                    // Set before procs run so they can read the amount spent; it is cleared at the
                    // end of Execute.
                    _sim.PowerSpentValue = -power;

                    if (_sim.IsLoggingEnabled)
                    {
                        LogPowerEvent(_sim.Player.PowerType, power);
                    }

                    TryProcs(_consumePowerProcs, -power);
                }
            }

            if (_funcAltPowerCost != -1)
            {
                // Same spend, log and proc sequence as the main power, against the player's
                // alternate pool.
                var power = -_sim.ExecuteDoubleFormula(_funcAltPowerCost);

                if (power < 0)
                {
                    _sim.Player.AddAltPower(power);

                    _sim.AlternatePowerSpentValue = -power;

                    if (_sim.IsLoggingEnabled)
                    {
                        LogPowerEvent(_sim.Player.AlternatePowerType, power);
                    }

                    TryProcs(_consumeAltPowerProcs, -power);
                }
            }

            // Pet cost is charged to the current source, and it shares PowerSpentValue and the
            // consume-power procs with the player cost.
            if (_funcPetPowerCost != -1 && _sim.CurrentSourceTask != null)
            {
                var power = -_sim.ExecuteDoubleFormula(_funcPetPowerCost);

                if (power < 0)
                {
                    _sim.CurrentSourceTask.AddPower(power);

                    _sim.PowerSpentValue = -power;

                    if (_sim.IsLoggingEnabled)
                    {
                        LogPowerEvent(_sim.CurrentSourceTask.PowerType, power);
                    }

                    TryProcs(_consumePowerProcs, -power);
                }
            }
            
            // The cooldown starts after costs are paid and before effects run, so effects that
            // change cooldowns see it already running.
            StartCooldown();

            if (_sharedCooldowns != null)
            {
                foreach (var spell in _sharedCooldowns)
                {
                    // GetCooldownTask on the shared spell uses the current source, so the shared
                    // cooldown started is the one for the same caster.
                    var cd = spell.GetCooldownTask();

                    // Shared spells start their own cooldown only while they still have a charge,
                    // so one already fully recharging isn't restarted.
                    if (cd?.Charges > 0)
                        spell.StartCooldown();
                }
            }

            if (LockoutMsFunc != -1)
            {
                // The lockout length is computed once and applied to every spell in the list.
                var lockoutMs = _sim.ExecuteIntFormula(LockoutMsFunc);

                foreach (var spell in _sharedLockouts)
                {
                    // Lockout applies only where it extends the remaining cooldown, so a longer
                    // cooldown is never shortened. This list also holds this spell itself.
                    if (spell.CooldownRemainingMs() < lockoutMs)
                    {
                        spell.StartLockout(lockoutMs);
                    }
                }
            }

            // A positive delay defers every execute effect to a single reused task; rescheduling
            // before it fires reuses that same instance.
            if (effectDelayMs > 0)
            {
                if (_delayTask == null) _delayTask = new DelayEffectsTask(_sim, this);
                
                _sim.ScheduleTask(_delayTask, _sim.CurrentTimeMs + effectDelayMs);

                // Source, target and ally are captured at cast time, so the delayed effects run
                // against the units current now, not when the task fires.
                _delayTask.Source = _sim.CurrentSourceTask;
                _delayTask.Target = _sim.CurrentNpcTask;
                _delayTask.AllyTarget = _sim.CurrentAllyTask;
            }
            else
            {
                // Without a delay, execute effects run in array order under the current source and
                // targets.
                for (int i = 0; i < _executeEffects.Length; i++)
                {
                    _executeEffects[i].Execute();
                }
            }

            if (_sim.IsReportEnabled)
            {
                // Key 0 holds totals across all targets; the NPC count goes under the first unit
                // id mapped for that NPC, and the ally count under the ally's id.
                _sim.SpellUseCounts.GetOrAdd(0).IncrementItem(Identifier.Id, 1);

                if (_sim.CurrentNpcTask != null)
                    _sim.SpellUseCounts.GetOrAdd(_sim.NpcToFirstUnitId[_sim.CurrentNpcTask.NpcId]).IncrementItem(Identifier.Id, 1);

                if (_sim.CurrentAllyTask != null)
                    _sim.SpellUseCounts.GetOrAdd(_sim.CurrentAllyTask.Id).IncrementItem(Identifier.Id, 1);
            }

            // Cast procs run after effects and reporting, so they see the results of this cast.
            TryProcs(_castProcs, 0);

            // The spent values are per cast and are cleared so later triggered effects don't read
            // stale amounts.
            _sim.PowerSpentValue = 0;
            _sim.AlternatePowerSpentValue = 0;

            _sim.RecursionCounter--;

            // Cleared only after cast procs, so every proc of this cast sees the direct-cast flag.
            _sim.TriggerSpellIsDirectCast = false;
        }

        /// <summary>
        /// Casts with effects applied immediately.
        /// </summary>
        public override void Execute()
        {
            Execute(0);
        }

        /// <summary>
        /// Lockouts start the task as not predictable with the fixed lockout length, and do nothing
        /// for a spell without cooldown.
        /// </summary>
        private void StartLockout(int ms)
        {
            var task = GetCooldownTask();

            if (task == null) return;

            task.Start(false, ms);

            if (_sim.IsLoggingEnabled)
            {
                // Integer division truncates: 1500 ms logs as 1 sec.
                _sim.LogInfoEvent("Lockout", $"{Name} locked out for {ms/1000} sec");
            }
        }

        /// <summary>
        /// The duration is recomputed from the formula at each start, so modifiers in force at cast
        /// time decide it.
        /// </summary>
        private void StartCooldown()
        {
            var task = GetCooldownTask();

            if (task == null) return;

            var ms = _sim.ExecuteIntFormula(CooldownMsFunc);

            task.Start(IsCooldownPredictable(ms), ms);
        }

        /// <summary>
        /// Predictable means the cooldown is at most 7 GCDs and within 250 ms of a whole multiple
        /// of the GCD, counting the multiple just above. Example: GCD 1500, cd 4400: half = 4500 -
        /// 1500 = 3000; 3000 + 1500 - 4400 = 100 &lt;= 250, so true.
        /// </summary>
        private bool IsCooldownPredictable(int cd)
        {
            // A spell with no GCD formula gives 0 here, which makes every cooldown unpredictable.
            var gcd = GlobalCooldownMs();
            // Integer division rounds down to a whole multiple of the GCD: 4400 / 1500 * 1500 =
            // 3000.
            var half = gcd == 0 ? 0 : (cd / gcd * gcd);

            // Example for the first test: GCD 1500, cd 3000: half = 3000 and the difference is 0,
            // so true; cd 12000 exceeds 7 * 1500 = 10500, so false whatever the multiple.
            return 
                gcd != 0 && 
                cd <= (gcd*7) && 
                (
                    Math.Abs(half - cd) <= 250 || // it's a full multiple of GCD so just accept it
                    !(Math.Abs(half + gcd - cd) > 250)
                );
        }

        /// <summary>
        /// Only off-GCD or during-cast spells track these flags; for other spells they are left
        /// unchanged.
        /// </summary>
        public void UpdateCooldownState(bool ready)
        {
            if (_isOffGcd)
                IsOffGcdAvailable = ready;

            if (_isDuringCast)
                IsDuringCastAvailable = ready;
        }

        /// <summary>
        /// Fires the charge-ready procs, with no power value, for this spell.
        /// </summary>
        public void OnCooldownChargeReady()
        {
            TryProcs(_cdChargeProcs, 0);
        }

        /// <summary>
        /// Runs the execute effects for a triggered use: no costs, cooldowns, lockouts, delay or
        /// report counts, and cast procs only for spells marked active.
        /// </summary>
        public void ExecuteFromTrigger(string label)
        {
            _sim.RecursionCounter++;
            _sim.CheckRecursion(Name);

            // Trigger context and the direct-cast flag are saved so this run can be nested inside
            // another spell's cast or trigger.
            var prevSpellAction = _sim.TriggerSpellAction;
            var prevEffect = _sim.TriggerEffect;
            var directCast = _sim.TriggerSpellIsDirectCast;

            // Triggered runs aren't direct casts; the caller's flag is put back at the end.
            _sim.TriggerSpellIsDirectCast = false;

            // Cast procs fire on triggered runs only for spells marked active, so passive triggers
            // don't count as casts.
            if (Json.IsActive)
            {
                TryProcs(_onCastProcs, 0);
            }
            
            for (int i = 0; i < _executeEffects.Length; i++)
            {
                // Labels are pushed per effect only when logging, and are popped after it so the
                // stack stays balanced.
                if (_sim.IsLoggingEnabled && label != null)
                {
                    _sim.TriggerLabelStack.Push(label);
                }

                // Trigger context is set per effect and restored after each, since nested effects
                // may overwrite it.
                _sim.TriggerSpellAction = this;
                _sim.TriggerEffect = null;
                _sim.TriggerStackCount++;
                // TriggerStackCount is raised around each effect so nested effects can tell they
                // run from a trigger.
                _executeEffects[i].Execute();
                _sim.TriggerSpellAction = prevSpellAction;
                _sim.TriggerEffect = prevEffect;
                _sim.TriggerStackCount--;

                if (_sim.IsLoggingEnabled && label != null)
                {
                    _sim.TriggerLabelStack.Pop();
                }
            }

            if (Json.IsActive)
            {
                TryProcs(_castProcs, 0);
            }

            // Restores the flag that was in force before this run, whether or not the caller was a
            // direct cast.
            _sim.TriggerSpellIsDirectCast = directCast;
            
            _sim.RecursionCounter--;
        }

        /// <summary>
        /// These wrappers fire one proc list each with no spent power, for callers outside Execute.
        /// </summary>
        public void TryOnCastProcs()
        {
            TryProcs(_onCastProcs, 0);
        }

        public void TryCastProcs()
        {
            TryProcs(_castProcs, 0);
        }

        /// <summary>
        /// Execute time is also credited to effect identifiers that differ from the spell's, while
        /// the spell's own id is counted only once.
        /// </summary>
        public void RecordExecuteTime(int executeMs)
        {
            _sim.SpellExecuteTime.IncrementItem(Identifier.Id, executeMs);

            foreach (var spell in _executeEffects)
            {
                // Effects with the spell's own id are skipped; two effects that share some other
                // id each add executeMs to it.
                if (spell.Identifier.Id != Identifier.Id)
                {
                    _sim.SpellExecuteTime.IncrementItem(spell.Identifier.Id, executeMs);
                }
            }
        }

        public void TryCastStartProcs()
        {
            TryProcs(_castStartProcs, 0);
        }

        public void TryChannelEndProcs()
        {
            TryProcs(_channelEndProcs, 0);
        }

        /// <summary>
        /// timeMs is an absolute simulation time, as with the CurrentTimeMs-based times Execute
        /// schedules; the cancel runs under whatever source and target are current when the task
        /// fires.
        /// </summary>
        public void Cancel(int timeMs)
        {
            if (_cancelTask == null) _cancelTask = new CancelSpellTask(_sim, this);

            _sim.ScheduleTask(_cancelTask, timeMs);
        }

        public void Cancel()
        {
            // Nothing is cancelled without a current NPC target. DoTs are found by the caster's
            // id, which is the pet or else the player.
            if (_sim.CurrentNpcTask == null) return;

            var srcId = _sim.CurrentSourceTask?.Id ?? _sim.Player.Id;

            for (int i = 0; i < _executeDots.Length; i++)
            {
                var active = _sim.CurrentNpcTask.GetDot(srcId, _executeDots[i].Name);

                // A DoT not active on the target gives null and is skipped.
                active?.Remove(false);
            }

            for (int i = 0; i < _executeTimers.Length; i++)
            {
                // Each timer gets the caster id and the current source, target and ally.
                _executeTimers[i].MasterCancel(srcId, _sim.CurrentSourceTask, _sim.CurrentNpcTask, _sim.CurrentAllyTask);
            }
        }

        public override void Reset()
        {
            // Proc arrays are sorted only once, after all AddProc calls made before the first
            // reset; procs added later stay unsorted.
            if (!_init)
            {
                _init = true;
                
                Proc.SortProcs(_castProcs);
                Proc.SortProcs(_castStartProcs);
                Proc.SortProcs(_cdChargeProcs);
                Proc.SortProcs(_channelEndProcs);
                Proc.SortProcs(_consumeAltPowerProcs);
                Proc.SortProcs(_consumePowerProcs);
                Proc.SortProcs(_onCastProcs);
            }

            // Any pet rotation link from the previous run is dropped.
            LinkedPetRotation = null;

            // Stat modifiers do not carry across runs; whatever adds them must add them again.
            _additional.Clear();
            _multipliers.Clear();

            if (_cdTasks != null)
            {
                foreach (var cdTask in _cdTasks.Values)
                {
                    cdTask.Reset();
                }
            }

            // All effects are reset, including those outside the execute set.
            for (int i = 0; i < _effects.Length; i++)
            {
                _effects[i].Reset();
            }

            // all spells are offGCD on reset
            if (_isOffGcd)
                IsOffGcdAvailable = true;

            if (_isDuringCast)
                IsDuringCastAvailable = true;

            // The ally-dependence check runs once; it assumes the formula ids set at
            // initialization don't change.
            if (!_cacheInit)
            {
                // Covers every formula CanExecute or its cast and channel checks read; a formula
                // id of -1 is only matched if the set happens to contain -1.
                IsCanExecuteAllyDependent = (
                    _sim.AllyDependentFuncs.Contains(CooldownMsFunc) ||
                    _sim.AllyDependentFuncs.Contains(_funcPetPowerCost) ||
                    _sim.AllyDependentFuncs.Contains(_funcPowerCost) ||
                    _sim.AllyDependentFuncs.Contains(_funcAltPowerCost) ||
                    _sim.AllyDependentFuncs.Contains(_funcUseCondition) ||
                    _sim.AllyDependentFuncs.Contains(_funcCastMs) ||
                    _sim.AllyDependentFuncs.Contains(_funcChannelMs)
                );

                _cacheInit = true;
            }
        }

        /// <summary>
        /// Cost including modifiers, as paid by Execute; 0 when the spell has no power cost.
        /// </summary>
        public double PowerCost()
        {
            if (_funcPowerCost != -1)
            {
                return _sim.ExecuteDoubleFormula(_funcPowerCost);
            }

            return 0;
        }

        /// <summary>
        /// Cost from the raw formula without PowerCostMod modifiers; 0 when none.
        /// </summary>
        public double BasePowerCost()
        {
            if (_funcBasePowerCost != -1)
            {
                return _sim.ExecuteDoubleFormula(_funcBasePowerCost);
            }

            return 0;
        }

        /// <summary>
        /// Both cost ids are set from the same PowerCost field, so this matches whether the spell
        /// costs power at all.
        /// </summary>
        public bool HasPowerCost()
        {
            return _funcBasePowerCost != -1;
        }

        /// <summary>
        /// Alternate cost including modifiers; 0 when none.
        /// </summary>
        public double AlternatePowerCost()
        {
            if (_funcAltPowerCost != -1)
            {
                return _sim.ExecuteDoubleFormula(_funcAltPowerCost);
            }

            return 0;
        }

        /// <summary>
        /// Raw alternate cost without modifiers; 0 when none.
        /// </summary>
        public double BaseAlternatePowerCost()
        {
            if (_funcBaseAltPowerCost != -1)
            {
                return _sim.ExecuteDoubleFormula(_funcBaseAltPowerCost);
            }

            return 0;
        }

        public bool HasAlternatePowerCost()
        {
            return _funcBaseAltPowerCost != -1;
        }

        public int GlobalCooldownMs()
        {
            // Without a GCD formula the spell has no GCD (0). Otherwise: (base + extra) *
            // multiplier in seconds, rounded up to ms, and never below _gcdMin. Example: (1.5 + 0)
            // * 0.8 = 1.2 s gives 1200 ms.
            if (_funcGcdSec == -1) return 0;
            
            // Ceiling rounds any fraction of a ms up: 1.2004 s gives 1201 ms.
            return
                Math.Max(
                    (int)Math.Ceiling(
                        (_sim.ExecuteDoubleFormula(_funcGcdSec) + StatExtra(WowStats.GcdModifier)
                        ) * StatMultiplier(WowStats.GcdModifier) 
                        
                        * 1000),
                    _gcdMin
                );
        }

        public int CastTimeMs()
        {
            // Negative cast times from modifiers are clamped to 0.
            if (_funcCastMs != -1)
                return Math.Max(0, _sim.ExecuteIntFormula(_funcCastMs));

            return 0;
        }

        /// <summary>
        /// Reports whether a channel formula exists, regardless of the time it gives.
        /// </summary>
        public bool HasChannelTime()
        {
            return _funcChannelMs != -1;
        }

        /// <summary>
        /// Unlike CastTimeMs, the channel time is returned unclamped.
        /// </summary>
        public int ChannelTimeMs()
        {
            if (_funcChannelMs != -1)
                return _sim.ExecuteIntFormula(_funcChannelMs);

            return 0;
        }

        /// <summary>
        /// Adds a final step that divides the named result by TotalSpellSpeed when the formula uses
        /// TotalHaste but not TotalSpellSpeed. The formula is cloned first, so the shared JSON is
        /// never mutated.
        /// </summary>
        public static FormulaJson ModifyFormulaBySpellSpeed(string name, FormulaJson formula)
        {
            if (formula == null) return null;

            // The check is a text search on the formula, so any occurrence of either name counts,
            // in any step.
            var str = formula.ToString("name", false);

            if (str.Contains("TotalHaste") && !str.Contains("TotalSpellSpeed"))
            {
                // Cloning keeps the parsed JSON intact, so other readers of the same formula see
                // it unchanged.
                formula = JsonUtility.Clone(formula);

                // A single-expression formula is moved into the first step so that the added step
                // runs after it.
                if (formula.Steps == null || formula.Steps.Count == 0)
                {
                    formula.Steps = new List<FormulaJson>
                        {new FormulaJson {Var = formula.Var, Formula = formula.Formula, Condition = formula.Condition}};

                    formula.Var = null;
                    formula.Formula = null;
                    formula.Condition = null;
                }

                // Text of the appended step, for CastTimeSec: "CastTimeSec / TotalSpellSpeed";
                // with TotalSpellSpeed 1.25 a value of 2 becomes 1.6.
                formula.Steps.Add(new FormulaJson { Formula = name + " / TotalSpellSpeed" });
            }

            return formula;
        }

        /// <summary>
        /// A null CastTimeSec passes through the speed step as null and yields -1, meaning no cast
        /// time.
        /// </summary>
        private int CreateCastFunction()
        {
            FormulaJson modified = ModifyFormulaBySpellSpeed("CastTimeSec", Json.CastTimeSec);

            return CreateModifiableSecAsMsFunction("CastTimeSec", modified, WowStats.CastModifier);
        }

        /// <summary>
        /// Same as the cast function, with ChannelModifier in place of CastModifier.
        /// </summary>
        private int CreateChannelFunction()
        {
            FormulaJson modified = ModifyFormulaBySpellSpeed("ChannelTimeSec", Json.ChannelTimeSec);

            return CreateModifiableSecAsMsFunction("ChannelTimeSec", modified, WowStats.ChannelModifier);
        }

        /// <summary>
        /// Wraps the parsed formula so its result becomes (result + StatExtra(modifier)) *
        /// StatMultiplier(modifier). The spell is looked up by name from SpellActions at run time,
        /// so that name must be registered.
        /// </summary>
        private int CreateModifiableSecAsMsFunction(string name, FormulaJson formula, WowStats modifier)
        {
            if (formula == null)
                return -1;

            // Example: a result of 2.0 with extra -0.5 and multiplier 0.8 becomes (2.0 - 0.5) *
            // 0.8 = 1.2.
            return _sim.Parser.ParseSecFormulaAsMs(Json.Name, name, formula, (ret, locals, calls) =>
            {
                var exprs = new List<Expression>();
                Expression call;
                var statExtraMethod = typeof(SpellAction).GetMethod("StatExtra");
                var args = new List<Expression>{Expression.Constant(modifier)};
                // Builds SpellActions[Json.Name] through the indexer property Item, so the spell
                // instance is found when the formula runs, not captured now.
                var spell = Expression.Property(Expression.PropertyOrField(locals["__sim"], "SpellActions"), "Item", Expression.Constant(Json.Name));
                call = Expression.Call(spell, statExtraMethod, args);
                // Each generated call and its argument list is also recorded in calls, alongside
                // the expression tree.
                calls.Add(new KeyValuePair<string, List<Expression>>("StatExtra", args));
                call = Expression.Add(ret, call);

                var statMult = typeof(SpellAction).GetMethod("StatMultiplier");
                args = new List<Expression> { Expression.Constant(modifier) };
                var call2 = Expression.Call(spell, statMult, args);
                calls.Add(new KeyValuePair<string, List<Expression>>("StatMultiplier", args));

                call = Expression.Multiply(call, call2);

                // The modified value is written back into ret, so it replaces the formula's own
                // result.
                call = Expression.Assign(ret, call);
                exprs.Add(call);

                // The identifier includes the modifier and the spell name, so cast and channel
                // wrappers for each spell get distinct ids.
                return exprs;
            }, identifier: $"SpellAction_{modifier}_{nameof(CreateModifiableSecAsMsFunction)}_{Json.Name}");
        }

        /// <summary>
        /// The cost becomes (formula + StatExtra) * StatMultiplier on SpellPowerCost. The base cost
        /// function skips these modifiers.
        /// </summary>
        private int CreatePowerCostFunction()
        {
            if (Json.PowerCost == null)
                return -1;

            // Example: cost 50 with extra -10 and multiplier 0.9 becomes (50 - 10) * 0.9 = 36.
            return _sim.Parser.ParseDoubleFormula(Json.Name, "PowerCost", Json.PowerCost, null, false, false, (ret, locals, calls) =>
            {
                var exprs = new List<Expression>();
                Expression call;
                var statExtraMethod = typeof(SpellAction).GetMethod("StatExtra");
                var args = new List<Expression> { Expression.Constant(WowStats.PowerCostMod) };
                var spell = Expression.Property(Expression.PropertyOrField(locals["__sim"], "SpellActions"), "Item", Expression.Constant(Json.Name));
                call = Expression.Call(spell, statExtraMethod, args);
                calls.Add(new KeyValuePair<string, List<Expression>>("StatExtra", args));
                call = Expression.Add(ret, call);

                var statMult = typeof(SpellAction).GetMethod("StatMultiplier");
                args = new List<Expression> { Expression.Constant(WowStats.PowerCostMod) };
                var call2 = Expression.Call(spell, statMult, args);
                calls.Add(new KeyValuePair<string, List<Expression>>("StatMultiplier", args));

                call = Expression.Multiply(call, call2);

                call = Expression.Assign(ret, call);
                exprs.Add(call);

                return exprs;
            }, identifier: $"SpellAction_CreatePowerCostFunction_{Json.Name}");
        }

        /// <summary>
        /// Same wrapping as the power cost, with AlternatePowerCostMod; null alternate cost gives
        /// -1.
        /// </summary>
        private int CreateAlternatePowerCostFunction()
        {
            if (Json.AlternatePowerCost == null)
                return -1;

            return _sim.Parser.ParseDoubleFormula(Json.Name, "AlternatePowerCost", Json.AlternatePowerCost, null, false, false, (ret, locals, calls) =>
            {
                var exprs = new List<Expression>();
                var spell = Expression.Property(Expression.PropertyOrField(locals["__sim"], "SpellActions"), "Item", Expression.Constant(Json.Name));
                Expression call;
                var statExtraMethod = typeof(SpellAction).GetMethod("StatExtra");
                var args = new List<Expression> { Expression.Constant(WowStats.AlternatePowerCostMod) };
                call = Expression.Call(spell, statExtraMethod, args);
                calls.Add(new KeyValuePair<string, List<Expression>>("StatExtra", args));
                call = Expression.Add(ret, call);

                var statMult = typeof(SpellAction).GetMethod("StatMultiplier");
                args = new List<Expression> { Expression.Constant(WowStats.AlternatePowerCostMod) };
                var call2 = Expression.Call(spell, statMult, args);
                calls.Add(new KeyValuePair<string, List<Expression>>("StatMultiplier", args));

                call = Expression.Multiply(call, call2);

                call = Expression.Assign(ret, call);
                exprs.Add(call);

                return exprs;
            }, identifier: "SpellAction_CreateAlternatePowerCostFunction_" + Json.Name);
        }

        /// <summary>
        /// Additions sum across player, source, NPC and ally entries. Self allies are keyed by
        /// negated id to keep them apart from the player's own key.
        /// </summary>
        public double StatExtra(WowStats stat)
        {
            // Sums entries for the player, then the current source, NPC and ally where present;
            // example: player +0.2 and NPC +0.1 give 0.3, while units with no entry add nothing.
            var val = 0d;
            Dictionary<WowStats, double> dict;
            double temp;

            if (_additional.TryGetValue(_sim.Player.Id, out dict) && dict.TryGetValue(stat, out temp))
            {
                val += temp;
            }

            if (_sim.CurrentSourceTask != null && _additional.TryGetValue(_sim.CurrentSourceTask.Id, out dict) && dict.TryGetValue(stat, out temp))
            {
                val += temp;
            }

            if (_sim.CurrentNpcTask != null && _additional.TryGetValue(_sim.CurrentNpcTask.Id, out dict) && dict.TryGetValue(stat, out temp))
            {
                val += temp;
            }

            if (_sim.CurrentAllyTask != null)
            {
                // Self-type allies use the negated id so their modifiers don't collide with the
                // entry keyed by the positive id.
                var activePlayerAllyId = _sim.CurrentAllyTask.Type == AllyTypes.Self ? -_sim.CurrentAllyTask.Id : _sim.CurrentAllyTask.Id;
                if (_additional.TryGetValue(activePlayerAllyId, out dict) && dict.TryGetValue(stat, out temp))
                {
                    val += temp;
                }
            }
            
            return val;
        }

        /// <summary>
        /// Multipliers combine across units by product; a missing entry counts as 1.
        /// </summary>
        public double StatMultiplier(WowStats stat)
        {
            // Starts at 1 so absent entries leave the product unchanged; example: player 1.2 and
            // source 0.9 give 1.08.
            var val = 1d;
            Dictionary<WowStats, double> dict;
            double temp;

            if (_multipliers.TryGetValue(_sim.Player.Id, out dict) && dict.TryGetValue(stat, out temp))
            {
                val *= temp;
            }

            if (_sim.CurrentSourceTask != null && _multipliers.TryGetValue(_sim.CurrentSourceTask.Id, out dict) &&
                dict.TryGetValue(stat, out temp))
            {
                val *= temp;
            }

            if (_sim.CurrentNpcTask != null && _multipliers.TryGetValue(_sim.CurrentNpcTask.Id, out dict) && dict.TryGetValue(stat, out temp))
            {
                val *= temp;
            }

            if (_sim.CurrentAllyTask != null)
            {
                // Same negated-id rule as StatExtra, so self-ally multipliers stay apart from the
                // player's own entry.
                var activePlayerAllyId = _sim.CurrentAllyTask.Type == AllyTypes.Self ? -_sim.CurrentAllyTask.Id : _sim.CurrentAllyTask.Id;
                if (_multipliers.TryGetValue(activePlayerAllyId, out dict) && dict.TryGetValue(stat, out temp))
                {
                    val *= temp;
                }
            }

            return val;
        }

        /// <summary>
        /// Accumulates val per unit and stat through IncrementItem, creating the unit's table on
        /// first use.
        /// </summary>
        public void IncrementExtra(WowStats stat, double val, int unitId)
        {
            _additional.GetOrAdd(unitId).IncrementItem(stat, val);
        }

        /// <summary>
        /// Modifiers stack multiplicatively: adding 0.2 twice gives 1.2 * 1.2 = 1.44. RemoveMult
        /// divides by the same factor, so a remove must use the same val as its add.
        /// </summary>
        public void AddMult(WowStats stat, double val, int unitId)
        {
            var dict = _multipliers.GetOrAdd(unitId);
            double existing;

            if (!dict.TryGetValue(stat, out existing)) existing = 1;

            dict[stat] = existing * (1 + val);
        }

        /// <summary>
        /// Example: after two adds of 0.2 the value is 1.44; one remove gives 1.44 / 1.2 = 1.2. A
        /// remove with no prior add leaves 1 / (1 + val).
        /// </summary>
        public void RemoveMult(WowStats stat, double val, int unitId)
        {
            var dict = _multipliers.GetOrAdd(unitId);
            double existing;

            if (!dict.TryGetValue(stat, out existing)) existing = 1;

            dict[stat] = existing / (1 + val);
        }

        /// <summary>
        /// Keeps one cooldown per caster, keyed by source id or else the player id, created lazily
        /// and reset on first use.
        /// </summary>
        private CooldownTask GetCooldownTask()
        {
            if (_cdTasks == null) return null;

            // The parameterless lookups key by the current source, so the same call gives a pet's
            // cooldown while that pet is the source.
            var id = _sim.CurrentSourceTask?.Id ?? _sim.Player.Id;
            CooldownTask task;
            
            if (!_cdTasks.TryGetValue(id, out task))
            {
                // New tasks take this spell's cooldown formula, MaxCharges and SnapshotCooldown,
                // and are reset before first use.
                task = _cdTasks[id]
                    = new CooldownTask(_sim, _sim.CurrentSourceTask, CooldownMsFunc, Json.MaxCharges, Json.SnapshotCooldown, Name)
                    {
                        Learners = CooldownLearners,
                        Spell = this,
                    };

                task.Reset();
            }

            return task;
        }

        /// <summary>
        /// Looks up by pet name instead of current source; a null name means the player even when a
        /// pet is the current source.
        /// </summary>
        private CooldownTask GetCooldownTask(string pet)
        {
            if (_cdTasks == null) return null;

            PetInstanceTask petTask = null;
            int id = 0;

            if (pet == null)
            {
                id = _sim.Player.Id;
            }
            else
            {
                HashSet<PetInstanceTask> set;
                if (_sim.PetsByName.TryGetValue(pet, out set) && set.Count > 0)
                {
                    // With several instances of the named pet, the one used is the first in the
                    // set's enumeration order.
                    petTask = set.First();
                    id = petTask.Id;
                }
            }

            // An unknown pet name, or one with no instances, gives no task, so callers report
            // defaults: 0 ms remaining and 1 charge.
            if (id == 0) return null;

            CooldownTask task;
            
            if (!_cdTasks.TryGetValue(id, out task))
            {
                task = _cdTasks[id]
                    = new CooldownTask(_sim, petTask, CooldownMsFunc, Json.MaxCharges, Json.SnapshotCooldown, Name)
                    {
                        Learners = CooldownLearners,
                        Spell = this,
                    };

                task.Reset();
            }

            return task;
        }

        public int CooldownRemainingMs()
        {
            var task = GetCooldownTask();

            // 0 when the spell has no cooldown.
            return task?.GetTimeRemainingMs() ?? 0;
        }

        public int ChargeTimeRemainingMs()
        {
            var task = GetCooldownTask();

            return task?.GetChargeTimeRemainingMs() ?? 0;
        }

        public int CooldownRemainingMs(string pet)
        {
            var task = GetCooldownTask(pet);

            return task?.GetTimeRemainingMs() ?? 0;
        }

        public int ChargeTimeRemainingMs(string pet)
        {
            var task = GetCooldownTask(pet);

            return task?.GetChargeTimeRemainingMs() ?? 0;
        }

        /// <summary>
        /// With no cooldown or no matching pet, reports 1 charge, as if always ready.
        /// </summary>
        public int ChargesRemaining(string pet = null)
        {
            var task = GetCooldownTask(pet);

            return task?.GetCharges() ?? 1;
        }

        /// <summary>
        /// Reports 1 when there is no cooldown task for the player or the named pet.
        /// </summary>
        public int MaxCharges(string pet)
        {
            var task = GetCooldownTask(pet);

            return task?.MaxCharges ?? 1;
        }

        public bool HasCooldown()
        {
            return _cdTasks != null;
        }

        /// <summary>
        /// Positive ms extends, negative ms reduces by its size, zero changes nothing; returns
        /// false only when the spell has no cooldown for the current caster.
        /// </summary>
        public bool ModifyCooldown(int ms, bool modifyDuration)
        {
            var task = GetCooldownTask();

            if (task == null) return false;

            if (ms > 0) task.Extend(ms, modifyDuration);
            else if (ms < 0) task.Reduce(-ms, modifyDuration);

            return true;
        }

        /// <summary>
        /// Returns false when there is no cooldown task; otherwise the charge change is left to the
        /// task.
        /// </summary>
        public bool ModifyCooldownCharges(int charges)
        {
            var task = GetCooldownTask();

            if (task == null) return false;

            task.ModifyCharges(charges);

            return true;
        }

        /// <summary>
        /// Recomputes each non-snapshotted cooldown under its own source, then restores the
        /// previous source and target.
        /// </summary>
        public void UpdateCooldown()
        {
            if (_cdTasks == null) return;

            var oldSrc = _sim.CurrentSourceTask;
            var oldTgt = _sim.CurrentNpcTask;

            foreach (var kv in _cdTasks)
            {
                var cd = kv.Value;

                // Snapshotted cooldowns keep the duration fixed when they started and are skipped.
                if (cd.SnapshotDuration) continue;

                // The formula runs with the task's own source, so each caster's modifiers decide
                // its cooldown.
                _sim.SetSource(cd.Source, false);

                var ms = _sim.ExecuteIntFormula(CooldownMsFunc);

                cd.Recalculate(ms);
            }

            _sim.SetSource(oldSrc, false);
            _sim.SetTarget(oldTgt);
        }

        /// <summary>
        /// Returns the JSON name, the same key used for SpellActions lookups.
        /// </summary>
        public override string ToString()
        {
            return Json.Name;
        }

        /// <summary>
        /// Runs the spell's execute effects later under its stored source, target and ally, then
        /// restores the previous context. A null Source is applied as is, while null targets keep
        /// the current ones.
        /// </summary>
        private class DelayEffectsTask : WowSimulatorTask
        {
            private SpellAction _spell;
            public PetInstanceTask Source;
            public NpcTask Target;
            public AllyTask AllyTarget;

            public DelayEffectsTask(WowSimulator sim, SpellAction spell) : base(sim)
            {
                _spell = spell;
            }

            /// <summary>
            /// Clearing the stored units on reset keeps one run's units from reaching the next.
            /// </summary>
            public override void Reset()
            {
                Source = null;
                Target = null;
                AllyTarget = null;
            }

            public override void OnExecute()
            {
                // store existing targets
                var oldSrc = _sim.CurrentSourceTask;
                var oldTgt = _sim.CurrentNpcTask;
                var oldAlly = _sim.CurrentAllyTask;

                // set custom targets
                _sim.SetSource(Source, false);

                if (Target != null) _sim.SetTarget(Target);
                if (AllyTarget != null) _sim.SetAlly(AllyTarget);

                for (int i = 0; i < _spell._executeEffects.Length; i++)
                {
                    _spell._executeEffects[i].Execute();
                }

                // put back old targets
                _sim.SetSource(oldSrc, false);
                _sim.SetTarget(oldTgt);
                // The ally is restored even when it was null before the task ran.
                _sim.SetAlly(oldAlly);
            }
        }

        /// <summary>
        /// Scheduled by Cancel(int); it stores no units, so Cancel runs against the source and NPC
        /// current at fire time.
        /// </summary>
        private class CancelSpellTask : WowSimulatorTask
        {
            private SpellAction _spell;

            public CancelSpellTask(WowSimulator sim, SpellAction spell) : base(sim)
            {
                _spell = spell;
            }

            public override void OnExecute()
            {
                _spell.Cancel();
            }

            public override void Reset()
            {
            }
        }

        /// <summary>
        /// Logs a spend as an energize event with a negative amount, then attaches the pool's
        /// remaining value as info text.
        /// </summary>
        private void LogPowerEvent(PowerTypes type, double power)
        {
            // Amount is stored in tenths: a spend of 12.5 gives -125. Spell id 6603 is logged as a
            // swing, all others as spells.
            var evt = new SpellEnergizeEvent
            {
                TimeOffsetMs = _sim.CurrentTimeMs,
                SourceId = _sim.CurrentSourceTask?.Identifier.Id ?? _sim.Player.Id,
                SpellId = Identifier.Id,
                Type = Identifier.SpellId == 6603 ? SpellTypes.Swing : SpellTypes.Spell,
                PowerType = type,
                Amount = Convert.ToInt32(power * 10)
            };

            _sim.Log.Add(evt);

            double finalPower;

            // When a pet is the source, the final value shows the pet's power whatever the type.
            if (_sim.CurrentSourceTask != null)
            {
                finalPower = _sim.CurrentSourceTask.Power();
            }
            else if(type == _sim.Player.AlternatePowerType)
            {
                finalPower = _sim.Player.AlternatePower();
            }
            else
            {
                finalPower = _sim.Player.Power();
            }

            // Written at the index of the event just added, so info and events stay aligned; the
            // text is the remaining power with one decimal, then the type.
            _sim.LogInfo[_sim.Log.Count - 1] =
                $"{finalPower.ToString("F1")} {type}";
        }
    }
}
