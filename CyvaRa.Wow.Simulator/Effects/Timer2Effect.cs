/*
 * Runs timer effects as pooled clones of one master effect, each bound to an NPC target, an ally,
 * or a pet (the player when no pet is given). The master stores clones in a dictionary keyed by a
 * 64-bit value that packs the effect's unique id, the acting source id and the bound unit id.
 * InitializeInstance finds or creates the clone for a key, and GetInstances and GetMostRelevant
 * read the clones back. With AllowMultiple, finished clones return to the master's pool; without
 * it, one clone per key stays in the dictionary and is reused.
 */
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Effects
{
    class Timer2Effect : PeriodicEffect
    {
        public Timer2Effect(WowSimulator sim, EffectJson json, SpellAction spell) : base(sim, json, spell)
        {
        }

        /// <summary>
        /// MemberwiseClone copies field references, so the clone points at the same _instances and
        /// _pool; _master lets OnFinished reach the master's collections directly. The master's
        /// counter numbers clones 1, 2, 3 and so on in creation order.
        /// </summary>
        Timer2Effect Clone()
        {
            Timer2Effect t = (Timer2Effect)MemberwiseClone();
            ClonePeriodicBase(t);

            t._instanceId = _instanceCounter++;
            t._master = this;
            t.Reset();

            return t;
        }

        #region Proc handling

        /// <summary>
        /// Only expiry and tick triggers are accepted; any other type throws.
        /// </summary>
        public void AddProc(Proc proc, ProcTriggerTypes type)
        {
            switch (type)
            {
                case ProcTriggerTypes.TimerExpired:
                    AddProc(proc, ref _expireProcs);
                    break;
                case ProcTriggerTypes.TimerTicked:
                    AddProc(proc, ref _tickProcs);
                    break;
                default:
                    throw new ChillFormatException($"The specified proc trigger type is not implemented for timer effects: {type}");
            }
        }

        #endregion

        #region Initialization

        protected override void OnInitialize()
        {
            base.OnInitialize();

            _allowMultiple = Json.AllowMultiple;
            AttachToTarget = Json.AttachToTarget;
            AttachToAlly = Json.AttachToAlly;
        }

        #endregion

        #region Instance management

        protected override void OnReset()
        {
            base.OnReset();

            // Only the master walks the instances. With AllowMultiple, every clone goes back to
            // the pool and the key sets are emptied; otherwise each reset clone stays under its
            // key for InitializeInstance to reuse.
            if (_isMaster)
            {
                foreach (var unitDict in _instances)
                {
                    foreach (var instance in unitDict.Value)
                    {
                        instance.Reset();

                        if (_allowMultiple)
                        {
                            _pool.Push(instance);
                        }
                    }

                    if (_allowMultiple)
                    {
                        unitDict.Value.Clear();
                    }
                }
            }
        }

        protected override void OnApply()
        {
            base.OnApply();

            // Timers bound to a pet are listed in its ActiveTimers, so dismissing the pet can
            // remove them.
            if (!AttachToTarget && !AttachToAlly && Pet != null)
            {
                Pet.ActiveTimers.Add(this);
            }
        }

        /// <summary>
        /// Empty override: a tick does no work here, and the base OnTick is not called.
        /// </summary>
        protected override void OnTick(bool isImmediate)
        {
        }

        protected override void OnFinished()
        {
            base.OnFinished();

            if (!AttachToTarget && !AttachToAlly && Pet != null)
            {
                Pet.ActiveTimers.Remove(this);
            }

            // Without AllowMultiple, the finished clone stays in the dictionary under its key and
            // is picked up again on the next application.
            if (_allowMultiple)
            {
                _task.Reset();
                _snapshot = null;
                _master._instances[_instanceKey].Remove(this);
                _master._pool.Push(this);
            }
        }

        protected override PeriodicEffect InitializeInstance(PetInstanceTask unit, NpcTask target, AllyTask ally)
        {
            int sourceId = CurrentActorUniqueId();
            ulong key = ToKey(sourceId, unit, target, ally);

            Timer2Effect instance = null;

            // GetOrAdd also creates an empty set for a new key; with AllowMultiple, every
            // application gets a fresh or pooled clone instead of an existing one.
            if (!_allowMultiple)
            {
                instance = _instances.GetOrAdd(key).FirstOrDefault();
            }

            if (instance == null)
            {
                instance = _pool.Count == 0 ? Clone() : _pool.Pop();

                // This method sets Source only when it creates or pops a clone; a reused
                // single-mode clone keeps its earlier Source here.
                instance.Source = _sim.CurrentSourceTask;

                if (AttachToTarget)
                {
                    instance.Target = target;
                }
                else if (AttachToAlly)
                {
                    instance.AllyTarget = ally;
                }
                else
                {
                    instance.Pet = unit;
                }

                instance._instanceKey = key;

                _instances.GetOrAdd(key).Add(instance);
            }

            return instance;
        }

        #endregion

        #region Csharp Object Management

        protected override IEnumerable<PeriodicEffect> GetInstances(int sourceId, PetInstanceTask unit, NpcTask target, AllyTask ally)
        {
            HashSet<Timer2Effect> instances;

            if (_instances.TryGetValue(ToKey(sourceId, unit, target, ally), out instances))
            {
                // Ordering by _instanceId makes iteration follow creation order instead of HashSet
                // order.
                foreach (Timer2Effect i in instances.OrderBy(x => x._instanceId)) yield return i;
            }
        }

        /// <summary>
        /// Prefers an instance bound to the current NPC, ally or source pet, depending on the
        /// attach mode, and otherwise returns the first instance it encounters; it returns null
        /// when no instance exists.
        /// </summary>
        protected override PeriodicEffect GetMostRelevant()
        {
            Timer2Effect mostRelevant = null;

            int sourceId = CurrentActorUniqueId();

            if (AttachToTarget)
            {
                foreach (var instances in _instances.Values)
                {
                    bool exactMatch = false;

                    foreach (var instance in instances)
                    {
                        exactMatch = instance.Target == _sim.CurrentNpcTask;

                        if (mostRelevant == null || exactMatch)
                        {
                            mostRelevant = instance;
                        }
                    }

                    if (exactMatch) break;
                }
            }
            else if (AttachToAlly)
            {
                foreach (var instances in _instances.Values)
                {
                    bool exactMatch = false;

                    foreach (var instance in instances)
                    {
                        exactMatch = instance.AllyTarget == _sim.CurrentAllyTask;

                        if (mostRelevant == null || exactMatch)
                        {
                            mostRelevant = instance;
                            break;
                        }
                    }

                    if (exactMatch) break;
                }
            }
            else
            {
                foreach (var instances in _instances.Values)
                {
                    bool exactMatch = false;

                    foreach (var instance in instances)
                    {
                        exactMatch = instance.Pet == _sim.CurrentSourceTask;

                        if (mostRelevant == null || exactMatch)
                        {
                            mostRelevant = instance;
                            break;
                        }
                    }

                    if (exactMatch) break;
                }
            }

            return mostRelevant;
        }

        /// <summary>
        /// Packs UniqueId into bits 0-19, the source id into bits 20-39 and the bound unit id from
        /// bit 40 up; keys stay distinct only while the first two fit in 20 bits. For example,
        /// UniqueId 5, source 3 and target 7 give 5 + 3145728 + 7696581394432 = 7696584540165.
        /// </summary>
        ulong ToKey(int sourceId, PetInstanceTask unit, NpcTask target, AllyTask ally)
        {
            ulong key;

            if (AttachToTarget)
            {
                key = (uint)UniqueId | ((ulong)(uint)sourceId << 20) | ((ulong)(uint)target.Id << 40);
            }
            else if (AttachToAlly)
            {
                key = (uint)UniqueId | ((ulong)(uint)sourceId << 20) | ((ulong)(uint)ally.Id << 40);
            }
            else
            {
                // In pet-bound mode with no pet, the timer is keyed to the player.
                int id = unit == null ? _sim.Player.Id : unit.Id;
                key = (uint)UniqueId | ((ulong)(uint)sourceId << 20) | ((ulong)(uint)id << 40);
            }

            return key;
        }

        #endregion

        #region Events

        protected override void LogAccelerate(double factor)
        {
            throw new System.NotImplementedException();
        }

        protected override void LogAddStack()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Applied and refreshed timers log the same +Timer event.
        /// </summary>
        protected override void LogApplied()
        {
            LogInfoEvent("+Timer");
        }

        protected override void LogExtend(int count, int ms)
        {
            throw new System.NotImplementedException();
        }

        protected override void LogRefreshed()
        {
            LogInfoEvent("+Timer");
        }

        protected override void LogRemoved()
        {
            LogInfoEvent("-Timer");
        }

        protected override void LogRemoveStack()
        {
            throw new System.NotImplementedException();
        }

        #endregion

        /// <summary>
        /// The effect this clone came from; OnFinished returns clones to its collections.
        /// </summary>
        Timer2Effect _master;
        bool _allowMultiple;

        /// <summary>
        ///     Makes timers identifiable in debug scenarios.
        /// </summary>
        int _instanceId;
        /// <summary>
        /// Key under which this clone is stored, used by OnFinished to remove it from its set.
        /// </summary>
        ulong _instanceKey;

        /// <summary>
        /// Only the master's counter advances, because Clone reads and increments the counter on
        /// the effect being cloned.
        /// </summary>
        int _instanceCounter =1;

        /// <summary>
        /// Clones grouped by ToKey value; when AllowMultiple is off, each set holds at most one
        /// clone.
        /// </summary>
        Dictionary<ulong, HashSet<Timer2Effect>> _instances = new Dictionary<ulong, HashSet<Timer2Effect>>();
        Stack<Timer2Effect> _pool = new Stack<Timer2Effect>();
    }
}
