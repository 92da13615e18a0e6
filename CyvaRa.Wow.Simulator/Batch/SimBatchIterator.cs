using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Data;

namespace CyvaRa.Wow.Simulator.Batch
{
    /// <summary>
    /// One link of a batch chain. A link varies part of the shared Setup, calls the next link once
    /// per variation and puts Setup back; the last link runs, queues or records the setups. Chains
    /// are built from the last link up, and every link shares Setup, the last result and the extra
    /// stats with the link after it.
    /// </summary>
    internal abstract class SimBatchIterator
    {
        protected readonly SimPayload _payload;
        protected readonly CharacterComplete _charComplete;
        protected readonly SimBatchParameters _parameters;
        protected readonly SimBatchIterator _next;

        /// <summary>
        /// Slot zero holds the latest data point of the last link, for links that react to results.
        /// </summary>
        protected readonly SimDataPoint[] _lastResult;

        /// <summary>
        /// Stat changes made by one link (items) for a later link (stats) to apply.
        /// </summary>
        protected readonly Dictionary<WowStats, double> _extraStats;

        private int[] _originalTalents;
        private Dictionary<Slots, CharacterItem> _originalGear;
        private Dictionary<Slots, Item> _originalItems;
        private Dictionary<int, ItemSet> _originalItemSets;
        private Dictionary<int, Enchant> _originalEnchants;

        protected SimBatchIterator(SimPayload payload, CharacterComplete charComplete, SimBatchParameters parameters, SimBatchIterator next)
        {
            _payload = payload;
            _charComplete = charComplete;
            _parameters = parameters;
            _next = next;
            _lastResult = next?._lastResult ?? new SimDataPoint[1];
            _extraStats = next?._extraStats ?? new Dictionary<WowStats, double>();
        }

        /// <summary>
        /// The setup being built; the same object for this link and every link after it.
        /// </summary>
        public WowSimulatorParameters Setup { get; private set; }

        /// <summary>
        /// Runs the chain from this link once for the given setup: start, iterate, end. started
        /// runs between start and iterate, e.g. to add the reference setups to a queued batch.
        /// </summary>
        public async Task RunAsync(WowSimulatorParameters setup, Action started = null)
        {
            ReplaceSetup(setup);
            await OnStartAsync();
            started?.Invoke();
            await IterateAsync();
            await OnEndAsync();
        }

        internal abstract Task IterateAsync();

        protected virtual Task OnStartAsync()
        {
            return _next?.OnStartAsync() ?? Task.CompletedTask;
        }

        protected virtual Task OnEndAsync()
        {
            return _next?.OnEndAsync() ?? Task.CompletedTask;
        }

        /// <summary>
        /// Makes setup the current Setup of this link and of every link after it.
        /// </summary>
        protected void ReplaceSetup(WowSimulatorParameters setup)
        {
            Setup = setup;
            _next?.ReplaceSetup(setup);
        }

        /// <summary>
        /// A combo type with no mode set keeps the current value.
        /// </summary>
        protected SimBatchComboModes GetComboMode(SimBatchComboTypes type)
        {
            if (_parameters?.ComboModes != null && _parameters.ComboModes.TryGetValue(type, out var mode))
            {
                return mode;
            }
            return SimBatchComboModes.Current;
        }

        /// <summary>
        /// Saves what SimulatorFactory.InitializePlayer changes on the character: talents, equipped
        /// items (enchants are changed on them in place), resolved items, item sets and enchants.
        /// </summary>
        protected void SnapshotOriginalState()
        {
            var player = _charComplete.Profile.Character;
            _originalTalents = player.Talents.Talents.ToArray();
            _originalGear = player.CloneGear();
            _originalItems = new Dictionary<Slots, Item>(_charComplete.Items);
            _originalItemSets = new Dictionary<int, ItemSet>(_charComplete.ItemSets);
            _originalEnchants = new Dictionary<int, Enchant>(_charComplete.Enchants);
        }

        /// <summary>
        /// Puts back the state saved by the last SnapshotOriginalState, keeping the same collections.
        /// </summary>
        protected void RestoreOriginalState()
        {
            var player = _charComplete.Profile.Character;
            _originalTalents.CopyTo(player.Talents.Talents, 0);
            player.Items.Clear();
            foreach (var kvp in _originalGear)
            {
                // Cloned again so a later restore still has the unchanged items.
                player.Items[kvp.Key] = kvp.Value.Clone();
            }
            Refill(_charComplete.Items, _originalItems);
            Refill(_charComplete.ItemSets, _originalItemSets);
            Refill(_charComplete.Enchants, _originalEnchants);
        }

        private static void Refill<TKey, TValue>(Dictionary<TKey, TValue> target, Dictionary<TKey, TValue> source)
        {
            target.Clear();
            foreach (var kvp in source)
            {
                target[kvp.Key] = kvp.Value;
            }
        }
    }
}
