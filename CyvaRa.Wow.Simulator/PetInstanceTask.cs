/*
 * Models one summoned pet as a scheduled task whose own run time is its expiry: executing it
 * dismisses the pet, which cancels its action list and notifies the summoning effect. The
 * constructor draws a pet id and, only when the pet has power, builds a power tracker; Initialize
 * then binds the pet's action list, and Start schedules it, so Initialize must come before Start.
 * The pet keeps its own stat additions and multipliers, a table of buffs, and a packed buff key
 * with a snapshot copy. GetTarget picks the enemy the pet acts on according to the summoning
 * effect's targeting mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa;
using CyvaRa.Wow;
using CyvaRa.Wow.Log;
using CyvaRa.Wow.Simulator.Effects;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator
{
    internal class PetInstanceTask : WowSimulatorTask
    {
        public int Id;
        public int Generation;
        public string Name;
        public UnitIdentifier Identifier;
        /// <summary>
        /// Pets built without power report None here, and Power and AddPower return 0 for them.
        /// </summary>
        public PowerTypes PowerType => _powerTracker?.PowerType ?? PowerTypes.None;

        readonly Dictionary<WowStats, double> _additional = new Dictionary<WowStats, double>();
        readonly Dictionary<WowStats, double> _multipliers = new Dictionary<WowStats, double>();
        private SummonPetEffect _effect;
        private ActionListTask _actionListTask;
        public ActionListTask ActionList => _actionListTask;
        public ulong BuffKey;
        private ulong _snapshotBuffKey;
        /// <summary>
        /// Records which snapshot cutoff _snapshotBuffKey was taken for; int.MinValue means no
        /// snapshot has been taken yet.
        /// </summary>
        private int _snapshotMs = int.MinValue;
        private readonly Dictionary<ulong, BuffEffect> _buffs = new Dictionary<ulong, BuffEffect>();
        public readonly HashSet<Timer2Effect> ActiveTimers = new HashSet<Timer2Effect>();
        private PowerTracker _powerTracker;
        public int SummonMs;
        public List<RepeatTask> Repeaters = new List<RepeatTask>();
        public string CurrentCastingSpellName;
        public NpcTask CurrentCastingTarget;
        public AllyTask CurrentCastingAlly;
        public string CurrentChannelingSpellName;
        public NpcTask CurrentChannelingTarget;
        public AllyTask CurrentChannelingAlly;
        public Dictionary<int, int> ExtendCounts = new Dictionary<int, int>();

        private NpcTask _target;
        private bool _isFixated;

        public PetInstanceTask(WowSimulator sim, UnitIdentifier identifier, SummonPetEffect effect) : base(sim)
        {
            Id = this._sim.GetNextPetId();
            Identifier = identifier;
            Name = effect.PetName;
            _effect = effect;
            if (effect.Json.PetHasPower)
            {
                // The tracker is reset right away so its power starts from the start formula
                // before the pet acts.
                _powerTracker = new PowerTracker(sim, Name, false, null, effect.Json.PetPowerType, effect.FuncPowerMin, effect.FuncPowerStart, effect.FuncPowerMax, effect.FuncPowerRegen);
                _powerTracker.Reset();
            }
        }

        public void Initialize(int gen)
        {
            Generation = gen;
            SummonMs = _sim.CurrentTimeMs;
            // The shared action list for this pet name is reset and pointed at this pet, so its
            // actions run as this instance.
            _actionListTask = _sim.GetPetActionListTask(_effect.PetName);
            _actionListTask.Reset();
            _actionListTask.PetTask = this;
        }

        /// <summary>
        /// The pet task is scheduled for its expiry time, so reaching it ends the summon.
        /// </summary>
        public override void OnExecute()
        {
            this.Dismiss();
        }

        /// <summary>
        /// Clears per-summon state but keeps Id, Name, Identifier, Generation and the effect; buffs
        /// are reset in place, not removed from the table. The action list is set to null, so
        /// Initialize must run again before Start or Dismiss.
        /// </summary>
        public override void Reset()
        {
            _additional.Clear();
            _multipliers.Clear();
            foreach (var b in _buffs.Values)
            {
                b.Reset();
            }

            BuffKey = 0;
            _snapshotBuffKey = 0;
            _snapshotMs = int.MinValue;
            ActiveTimers.Clear();
            if (_powerTracker != null)
            {
                _powerTracker.Reset();
            }

            _actionListTask = null;
            SummonMs = 0;
            CurrentCastingSpellName = null;
            CurrentCastingTarget = null;
            CurrentCastingAlly = null;
            CurrentChannelingSpellName = null;
            CurrentChannelingTarget = null;
            CurrentChannelingAlly = null;
            Repeaters.Clear();
            _target = null;
            _isFixated = false;
            ExtendCounts.Clear();
        }

        public void Start()
        {
            // A negative current time is before combat begins, so the action list starts at time 0
            // instead.
            if (_sim.CurrentTimeMs < 0)
            {
                _sim.ScheduleTask(_actionListTask, 0);
            }
            else
            {
                _sim.ScheduleTask(_actionListTask, _sim.CurrentTimeMs);
            }
        }

        public void Dismiss()
        {
            // The action list is cancelled first so no queued pet action runs after the pet is
            // gone.
            _actionListTask.Cancel();
            _sim.CancelTask(this);
            _effect.Dismiss(this);
        }

        /// <summary>
        /// Shifts the expiry by ms, which may be negative. The count for effectId grows even when
        /// the shift fails. Example: expiry at 10000, now 8000, ms -3000 gives 7000, which is
        /// before now, so the task is left as it is and false is returned.
        /// </summary>
        public bool Extend(int ms, int effectId)
        {
            if (this.ScheduledTimeMs == NOT_SCHEDULED)
            {
                return false;
            }
            ExtendCounts.IncrementItem(effectId, 1);
            if (this.ScheduledTimeMs + ms >= _sim.CurrentTimeMs)
            {
                _sim.RescheduleTask(this, this.ScheduledTimeMs + ms);
                return true;
            }
            return false;
        }

        public double StatExtra(WowStats stat)
        {
            // A stat with no entry yields the default 0.
            _additional.TryGetValue(stat, out double result);
            return result;
        }

        public double StatMultiplier(WowStats stat)
        {
            _multipliers.TryGetValue(stat, out double result);
            // A missing entry reads as 1, so an untouched stat is left unchanged by the
            // multiplier.
            return result == 0 ? 1 : result;
        }

        public void IncrementExtra(WowStats stat, double val)
        {
            _additional.IncrementItem(stat, val);
        }

        public void AddMult(WowStats stat, double val)
        {
            // Multipliers compound: adding 0.1 twice gives 1.1 * 1.1 = 1.21, and RemoveMult with
            // 0.1 then divides back to 1.1.
            _multipliers[stat] = StatMultiplier(stat) * (1 + val);
        }

        public void RemoveMult(WowStats stat, double val)
        {
            _multipliers[stat] = StatMultiplier(stat) / (1 + val);
        }

        public void AddBuff(BuffEffect effect)
        {
            // Packs the unique id into the low bits and the source id from bit 30 upward, so the
            // same buff from different sources gets separate entries; GetBuff builds the same key.
            var key = (uint)effect.UniqueId | ((ulong)(uint)effect.SourceId << 30);
            _buffs[key] = effect;
        }

        /// <summary>
        /// Only buffs with a cache bit take part in the buff key; each such buff owns the bits
        /// under its CacheBitMask, where its stack count is stored.
        /// </summary>
        public void UpdateBuff(BuffEffect effect)
        {
            if (effect.CacheBit != -1)
            {
                if (_sim.SnapshotCutoffMs > 0)
                {
                    // On the first update after a new cutoff, the snapshot starts from the live
                    // key as it stood before this change.
                    if (_snapshotMs != _sim.SnapshotCutoffMs)
                    {
                        _snapshotBuffKey = BuffKey;
                        _snapshotMs = _sim.SnapshotCutoffMs;
                    }
                    var oldState = _sim.UseSnapshots;
                    // The snapshot bits are computed with UseSnapshots forced on, and the previous
                    // value is restored afterwards.
                    _sim.UseSnapshots = true;
                    // The buff's old bits are cleared before its stacks are OR'ed in, so a stack
                    // count that falls, for example from 3 to 1, does not leave stale bits behind.
                    _snapshotBuffKey &= ~effect.CacheBitMask;
                    if (effect.GetIsActive())
                    {
                        _snapshotBuffKey |= (ulong)effect.GetStacks() << effect.CacheBit;
                    }
                    _sim.UseSnapshots = oldState;
                }

                BuffKey &= ~effect.CacheBitMask;
                if (effect.IsActive)
                {
                    // Example: with CacheBit 4 and 3 stacks, 3 << 4 = 48 is set in the key.
                    BuffKey |= ((ulong)effect.Stack << effect.CacheBit);
                }
                // With no cutoff the snapshot simply mirrors the live key.
                if (_sim.SnapshotCutoffMs <= 0)
                {
                    _snapshotBuffKey = BuffKey;
                }
            }
        }

        public ulong GetSnapshotBuffKey()
        {
            // The live key is returned unless a snapshot has been taken for the current cutoff.
            return (_sim.SnapshotCutoffMs <= 0 || _snapshotMs != _sim.SnapshotCutoffMs)
                ? BuffKey : _snapshotBuffKey;
        }

        public BuffEffect GetBuff(int sourceId, int uniqueId)
        {
            var key = (uint)uniqueId | ((ulong)(uint)sourceId << 30);
            _buffs.TryGetValue(key, out var result);
            return result;
        }

        public IEnumerable<BuffEffect> GetBuffs()
        {
            return _buffs.Values;
        }

        public double Power()
        {
            return _powerTracker?.Power() ?? 0;
        }

        public double AddPower(double amt)
        {
            return _powerTracker?.AddPower(amt) ?? 0;
        }

        public void Fixate(NpcTask target)
        {
            _isFixated = true;
            _target = target;
        }

        /// <summary>
        /// A fixated target is kept while it is present; once it is gone the fixation is dropped
        /// and the effect's targeting mode decides. FollowMaster always takes the player's target,
        /// and StickToCurrent keeps the current target until it is gone.
        /// </summary>
        public NpcTask GetTarget()
        {
            if (_isFixated && _target != null && _target.IsPresent)
            {
                return _target;
            }
            _isFixated = false;
            switch (_effect.TargetingMode)
            {
                case PetTargetingModes.FollowMaster:
                    {
                        _target = _sim.Player.Target;
                        return _target;
                    }
                case PetTargetingModes.StickToCurrent:
                    {
                        if (_target == null || !_target.IsPresent)
                        {
                            _target = _sim.Player.Target;
                        }
                        return _target;
                    }
                case PetTargetingModes.Exclusive:
                    {
                        // Exclusive mode keeps a present target only when no priority list is set;
                        // with a priority list the choice is made again on each call.
                        if (_target != null && _target.IsPresent && _effect.TargetPriority == null)
                        {
                            return _target;
                        }
                        var excluded = new HashSet<NpcTask>();
                        if (_effect.TargetingExcludePlayer && _sim.Player.Target != null)
                        {
                            excluded.Add(_sim.Player.Target);
                        }
                        if (_effect.TargetingExcludePets != null)
                        {
                            foreach (var name in _effect.TargetingExcludePets)
                            {
                                if (_sim.PetsByName.TryGetValue(name, out var excludePetList))
                                {
                                    foreach (var excludePet in excludePetList)
                                    {
                                        // A FollowMaster pet's target is taken to be the player's
                                        // target, since that is what its own GetTarget would
                                        // return.
                                        NpcTask excludeTarget = excludePet._effect.TargetingMode == PetTargetingModes.FollowMaster
                                        ? _sim.Player.Target : excludePet._target;
                                        if (excludeTarget != null)
                                        {
                                            excluded.Add(excludeTarget);
                                        }
                                    }
                                }
                            }
                        }
                        if (_effect.TargetPriority != null)
                        {
                            // When the priority choice returns null, the player's target is used,
                            // so this mode may share the player's target after all.
                            _target = ActionListTask.ChooseTarget(_sim, _effect.TargetPriority, false, excluded, false);
                            if (_target == null)
                            {
                                _target = _sim.Player.Target;
                            }
                        }
                        else
                        {
                            // Takes the first present, non-excluded npc in the simulator's npc
                            // order; if there is none, the player's target is kept.
                            _target = _sim.Player.Target;
                            // can't use AI function here, as it can return null, but we must return something, so use ordering
                            for (var npc = _sim.FirstNpc; npc != null; npc = npc.NextNpc)
                            {
                                if (npc.IsPresent && !excluded.Contains(npc))
                                {
                                    _target = npc;
                                    break;
                                }
                            }
                        }
                        return _target;
                    }
                default:
                    // Any targeting mode not handled above throws.
                    throw new NotImplementedException();
            }
        }
    }
}
