/*
 * Sits at the end of an iterator chain, with no next iterator, and gathers each setup it receives
 * into chunks that it hands to a QueueAggregator instead of running them. OnStartAsync must run
 * first, because it creates the chunk buffer and works out the chunk size from the spec, the
 * encounter and the error target. Each IterateAsync call adds a clone of Setup and pushes the
 * buffer once it reaches that size. ExecuteReference adds reference setups to the same buffer, and
 * OnEndAsync pushes whatever remains.
 */
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyvaRa.Wow.Simulator.Services;

namespace CyvaRa.Wow.Simulator.Batch
{
    class QueueSimBatchIterator : SimBatchIterator
    {
        private readonly ISimDataProvider _provider;
        private readonly WowSimulatorParameters _baseParams;
        private bool _isGloNet;
        private readonly QueueAggregator _agg;
        // reference sim
        private bool _hasReference = false;
        // chunk
        private List<WowSimulatorParameters> _chunk;
        private int _runsPerChunk;
        /// <summary>
        /// Holds the base parameters' set bonuses when they are given, otherwise the character's
        /// set counts; reference setups reuse these when set bonuses are locked.
        /// </summary>
        private Dictionary<int, int> _originalBonuses;

        public QueueSimBatchIterator(SimReport report, WowSimulatorParameters baseParams,
            ISimDataProvider provider, SimPayload payload, CharacterComplete charComplete,
            SimBatchParameters parameters, QueueAggregator aggregator)
            : base(payload, charComplete, parameters, null)
        {
            _provider = provider;
            _baseParams = baseParams;
            _isGloNet = report.IsGlobalNetwork;
            _agg = aggregator;
            if (baseParams.SetBonusOverrides != null)
            {
                _originalBonuses = new Dictionary<int, int>(baseParams.SetBonusOverrides);
            }
            else
            {
                _originalBonuses = charComplete.SetCounts(true);
            }
        }
        private void CalculateRunsPerChunk()
        {
            // Estimates the time per setup from a per-run cost and an iteration count, then fits
            // as many setups as the chunk time budget allows after a 20000 ms margin.
            var subSpec = _charComplete.Profile.Character.SubSpec;
            var encoName = _baseParams.Boss;
            if (_parameters.Bosses?.Count > 0)
            {
                // A Mythic+ entry anywhere in the boss list takes precedence over the first listed
                // boss.
                if (_parameters.Bosses.Contains("GarmetraMythicPlus") || _parameters.Bosses.Contains("MythicPlus"))
                {
                    encoName = "GarmetraMythicPlus";
                }
                else
                {
                    encoName = _parameters.Bosses.First();
                }
            }
            int msPerRun = 20;
            // A tank or healer doubles the cost to 40 ms, a balance druid doubles it again, and
            // Mythic+ multiplies it by 1.5, so a tank in Mythic+ costs 60 ms per run.
            if (subSpec.IsTank() || subSpec.IsHealer())
            {
                msPerRun *= 2;
            }
            if (subSpec == SubSpecs.DruidBalance)
            {
                msPerRun *= 2;
            }
            if (encoName == "GarmetraMythicPlus" || encoName == "MythicPlus")
            {
                msPerRun = (int) (msPerRun * 1.5);
            }
            // Lower error targets need more iterations; any target above 0.5 keeps 250.
            int baseIterations = 250;
            if (_baseParams.ErrorTarget <= 0.1)
            {
                baseIterations = subSpec.IsTank() ? 10000 : 5000;
            }
            else if (_baseParams.ErrorTarget <= 0.25)
            {
                baseIterations = subSpec.IsTank() ? 2500 : 1200;
            }
            else if (_baseParams.ErrorTarget <= 0.5)
            {
                baseIterations = 500;
            }
            // Example: a non-tank at error target 0.2 uses 1200 iterations, so 20 * 1200 / 10 =
            // 2400 ms per setup, or 4800 ms on the global network.
            int msPerSetup = Convert.ToInt32(msPerRun * baseIterations / 10.0);
            if (_isGloNet)
            {
                msPerSetup *= 2;
            }
            _runsPerChunk = (int) ((SimulationProcessor.MAX_CHUNK_TIME_MS - 20000) / msPerSetup);
            // Whatever the time estimate gives, the result is clamped to between 5 and 100 setups
            // per chunk.
            _runsPerChunk = Math.Min(100, _runsPerChunk);
            _runsPerChunk = Math.Max(5, _runsPerChunk);
        }

        internal override Task IterateAsync()
        {
            // A clone is buffered rather than Setup itself, because outer iterators keep changing
            // Setup between calls.
            WowSimulatorParameters iterationCopy = Setup.Clone();
            return DoRunAsync(iterationCopy);
        }
        public void ExecuteReference()
        {
            // Returns at once when the flag is set; otherwise each call adds the reference setups
            // again.
            if (_hasReference)
            {
                return;
            }
            int count = _parameters.ReferenceCount;
            // A ReferenceCount of zero still yields one reference setup.
            if (count == 0)
            {
                count = 1;
            }
            for (int i = 0; i < count; i++)
            {
                var existing = _baseParams.Clone();
                existing.IsReference = true;
                // An item level of zero is filled in from the character's average item level, and
                // the weighted level is derived from that value.
                if (existing.ItemLevel == 0)
                {
                    existing.ItemLevel = _charComplete.AverageItemLevel();
                    existing.WeightedItemLevel = StatConstants.GetWeightedItemLevel(_charComplete.Profile.Character.SubSpec, existing.ItemLevel, _provider);
                }
                if (_parameters.LockSetBonuses)
                {
                    existing.SetBonusOverrides = new Dictionary<int, int>(_originalBonuses);
                }
                // References are added without checking the chunk size, so a chunk can go over it;
                // the whole buffer is pushed on the next DoRunAsync call or at the end.
                _chunk.Add(existing);
            }
        }

        protected override async Task OnStartAsync()
        {
            await base.OnStartAsync();
            _chunk = new List<WowSimulatorParameters>();
            CalculateRunsPerChunk();
        }
        private Task DoRunAsync(WowSimulatorParameters setup)
        {
            _chunk.Add(setup);
            if (_chunk.Count >= _runsPerChunk)
            {
                PushChunk();
            }
            return Task.FromResult(0);
        }
        protected override async Task OnEndAsync()
        {
            await base.OnEndAsync();
            // Sends the final partial chunk; an empty buffer is not pushed.
            if (_chunk.Count > 0)
            {
                PushChunk();
            }
        }
        private void PushChunk()
        {
            _agg.PushChunk(_chunk);
            // A new list is needed because the aggregator keeps the pushed list as that chunk's
            // setups.
            _chunk = new List<WowSimulatorParameters>();
        }
    }
}
