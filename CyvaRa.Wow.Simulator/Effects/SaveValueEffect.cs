/*
 * Stores formula-computed values, each with the time it was added, in queues keyed by owner. The
 * key is the current actor, the current NPC target, the current ally, or the shared key 0,
 * depending on the attach flags. Each execution first drops entries older than the optional age
 * formula, then appends the new value or inserts it in sorted order, then trims from the front
 * down to the length limit. Total, Peek, Dequeue and Length apply the same age trim before
 * reading. Reset empties every queue and registers the effect by name in the simulator's
 * SavedValueEffects map.
 */
using System.Collections.Generic;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Effects
{
    class SaveValueEffect : SpellEffectBase
    {
        private int _funcValue;
        private int _length;
        /// <summary>
        /// _sort is true for either direction; _sortDesc selects descending.
        /// </summary>
        private bool _sort, _sortDesc;
        private bool _attachToUnit, _attachToTarget, _attachToAlly;

        /// <summary>
        /// The value -1 means no age limit, and TrimQueue then does nothing.
        /// </summary>
        private int _funcAge = -1;

        /// <summary>
        /// Owner id mapped to a queue of (time added in ms, value) pairs.
        /// </summary>
        private readonly Dictionary<int, Queue<KeyValuePair<int, double>>> _queue
            = new Dictionary<int, Queue<KeyValuePair<int, double>>>();

        public SaveValueEffect(WowSimulator sim, EffectJson json, SpellAction spell)
            : base(sim, json, spell)
        {
            Initialize();
        }

        protected override void OnInitialize()
        {
            _funcValue = _sim.Parser
                .ParseDoubleFormula(Spell?.Json.Name, "Value", Json.Value, null, false, false);

            if (Json.QueueAge != null)
            {
                _funcAge = _sim.Parser.ParseSecFormulaAsMs(Spell?.Json.Name, "QueueAge", Json.QueueAge, null, null, null);
            }
            _length = Json.QueueLength;
            _sort = Json.QueueSorted || Json.QueueSortedDesc;
            _sortDesc = Json.QueueSortedDesc;
            // Age trimming pops from the front while the front entry is too old. That works only
            // when entries are in time order, so an age and sorting are rejected together.
            if (_funcAge != -1 && _sort)
            {
                throw new ChillFormatException(Json.Name + " cannot both have a queue age and be sorted.");
            }
            _attachToUnit = Json.AttachToUnit;
            _attachToTarget = Json.AttachToTarget;
            _attachToAlly = Json.AttachToAlly;
        }

        protected override void OnReset()
        {
            foreach (var pair in _queue)
            {
                pair.Value.Clear();
            }

            // Re-registered on each reset, so the map points at this instance by name.
            _sim.SavedValueEffects[Name] = this;
        }

        protected override void OnExecute()
        {
            var val = _sim.ExecuteDoubleFormula(_funcValue);
            var queue = GetQueue();
            if (queue == null) return;

            TrimQueue(queue);

            if (_sort)
            {
                // The queue is drained into a list, and the new value goes in before the first
                // entry it beats. Example, ascending with 1,3,5 and val 4: 4 goes before 5, giving
                // 1,3,4,5. Comparisons are strict, so a value equal to an existing one goes after
                // it.
                var list = new List<KeyValuePair<int, double>>();
                bool added = false;

                while (queue.Count > 0)
                {
                    var pair = queue.Dequeue();
                    if (!added && ((_sortDesc && val > pair.Value) || (!_sortDesc && val < pair.Value)))
                    {
                        list.Add(new KeyValuePair<int, double>(_sim.CurrentTimeMs, val));
                        added = true;
                    }
                    list.Add(pair);
                }

                // A value that beats nothing goes last.
                if (!added)
                {
                    list.Add(new KeyValuePair<int, double>(_sim.CurrentTimeMs, val));
                }

                foreach (var pair in list)
                {
                    queue.Enqueue(pair);
                }
            }
            else
            {
                queue.Enqueue(new KeyValuePair<int, double>(_sim.CurrentTimeMs, val));
            }

            // A length of zero or less means unbounded. Otherwise entries are removed from the
            // front: the oldest when unsorted, or the smallest (ascending) or largest (descending)
            // when sorted. Example, ascending 1,3,4,5 with length 3: the result is 3,4,5.
            if (_length > 0)
            {
                while (queue.Count > _length)
                {
                    queue.Dequeue();
                }
            }

            if (_sim.IsLoggingEnabled)
            {
                LogInfoEvent(val.ToString("F2"), $"queued value ({queue.Count})", -1, 0);
            }
        }

        /// <summary>
        /// The age formula is evaluated on each call, and an entry stays while now minus its time
        /// is at most the age. Example: with age 5000 at time 12000, an entry from 6000 is dropped
        /// and one from 7000 stops the loop.
        /// </summary>
        private void TrimQueue(Queue<KeyValuePair<int, double>> q)
        {
            if (q == null || q.Count == 0 || _funcAge == -1) return;

            var age = _sim.ExecuteIntFormula(_funcAge);
            while (q.Count > 0)
            {
                var peek = q.Peek();
                if (_sim.CurrentTimeMs - peek.Key <= age) break;

                q.Dequeue();
            }
        }

        /// <summary>
        /// Sums the values left after age trimming.
        /// </summary>
        public double Total()
        {
            var queue = GetQueue();
            TrimQueue(queue);

            double total = 0;
            foreach (var i in queue)
            {
                total += i.Value;
            }
            return total;
        }

        /// <summary>
        /// Returns 0 for an empty queue, without removing anything.
        /// </summary>
        public double Peek()
        {
            var queue = GetQueue();
            TrimQueue(queue);

            if (queue == null || queue.Count == 0)
            {
                return 0;
            }
            return queue.Peek().Value;
        }

        /// <summary>
        /// Removes and returns the front value, or 0 when the queue is empty.
        /// </summary>
        public double Dequeue()
        {
            var queue = GetQueue();
            TrimQueue(queue);

            if (queue == null || queue.Count == 0)
            {
                return 0;
            }
            return queue.Dequeue().Value;
        }

        public int Length()
        {
            var queue = GetQueue();
            TrimQueue(queue);
            return queue?.Count ?? 0;
        }

        /// <summary>
        /// The flags are checked in the order unit, target, ally. A missing NPC target or ally maps
        /// to key 0 and so shares the queue used when nothing is attached.
        /// </summary>
        private Queue<KeyValuePair<int, double>> GetQueue()
        {
            if (_attachToUnit)
            {
                return _queue.GetOrAdd(CurrentActorUniqueId());
            }
            if (_attachToTarget)
            {
                return _queue.GetOrAdd(_sim.CurrentNpcTask?.Id ?? 0);
            }
            if (_attachToAlly)
            {
                return _queue.GetOrAdd(_sim.CurrentAllyTask?.Id ?? 0);
            }
            return _queue.GetOrAdd(0);
        }
    }
}
