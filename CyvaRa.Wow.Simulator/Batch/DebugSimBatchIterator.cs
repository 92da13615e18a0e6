/*
 * Acts as the last iterator in a chain, since its next is null. Each call clones the current
 * Setup, builds a simulator through SimulatorFactory, and hands a data point carrying the setup's
 * gear stat overrides to the DebugAggregator. State is snapshotted before this and restored after.
 * ExecuteReferenceAsync feeds reference setups built from the base parameters through the same
 * path. Set bonus counts captured at construction are used to lock set bonuses on reference runs.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Data;
using CyvaRa.Wow.Simulator.Services;

namespace CyvaRa.Wow.Simulator.Batch
{
    /// <summary>
    /// Script debug simulator that doesn't actually sim, only: generates lines of debug data and aggregates them in single threaded manner. 
    /// </summary>
    class DebugSimBatchIterator : SimBatchIterator
    {
        private readonly WowSimulatorParameters _baseParams;
        private readonly DebugAggregator _agg;
        private readonly ISimDataProvider _provider;
        private readonly SimulatorFactory _factory;
        private bool _hasReference;
        /// <summary>
        /// Copied from the base parameters' set bonus overrides when present, otherwise taken from
        /// the character's set counts.
        /// </summary>
        private Dictionary<int, int> _originalBonuses;

        public DebugSimBatchIterator(WowSimulatorParameters baseParams, ISimDataProvider provider, SimPayload payload,
            CharacterComplete charComplete, SimBatchParameters parameters, DebugAggregator aggregator) : base(payload, charComplete, parameters, null)
        {
            _baseParams = baseParams;
            _provider = provider;
            _agg = aggregator;
            _factory = new SimulatorFactory();
            if(baseParams.SetBonusOverrides != null)
            {
                _originalBonuses = new Dictionary<int, int>(baseParams.SetBonusOverrides);
            }
            else
            {
                _originalBonuses = charComplete.SetCounts(true);
            }
        }

        internal override Task IterateAsync()
        {
            // Works on a clone so that changes made to the setup during the run stay off the
            // shared Setup held by the chain.
            var setup = Setup.Clone();
            return DoRunAsync(setup);
        }

        private Task DoRunAsync(WowSimulatorParameters setup)
        {
            SnapshotOriginalState();
            _factory.Create(_charComplete, setup, _payload, _provider, true);

            var simResult = new SimResult
            {
                GearStatOverrides = setup.GearStatOverrides,
                GearStats = setup.GearStatOverrides
            };

            var dp = new SimDataPoint(_charComplete, setup, simResult);

            _agg.AddResult(dp);
            RestoreOriginalState();
            return Task.FromResult(0);
        }

        public async Task ExecuteReferenceAsync()
        {
            if(_hasReference)
            {
                return;
            }
            // A ReferenceCount of zero still gives one reference run.
            var refCount = _parameters.ReferenceCount;
            if(refCount == 0)
            {
                refCount = 1;
            }

            for(var x = 0; x < refCount; x++)
            {
                var setup = _baseParams.Clone();
                setup.IsReference = true;
                // An unset item level is filled from the character's average, and the weighted
                // item level is derived from it for the character's sub-spec.
                if(setup.ItemLevel == 0)
                {
                    setup.ItemLevel = _charComplete.AverageItemLevel();
                    setup.WeightedItemLevel = StatConstants.GetWeightedItemLevel(_charComplete.Profile.Character.SubSpec, setup.ItemLevel, _provider);
                }

                if(_parameters.LockSetBonuses)
                {
                    // A fresh copy per run, so one run cannot alter the captured bonuses used by
                    // the next.
                    setup.SetBonusOverrides = new Dictionary<int, int>(_originalBonuses);
                }

                await DoRunAsync(setup);
            }
        }
    }
}
