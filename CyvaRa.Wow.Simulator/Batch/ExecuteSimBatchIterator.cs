/*
 * Runs one simulation per call as the innermost step of a batch, timing it and handing the
 * resulting data point to the shared ExecuteAggregator. IterateAsync simulates a clone of the
 * current Setup, while ExecuteReferenceAsync runs reference simulations from the base parameters;
 * both go through DoRunAsync. When the output level is Report or Log, DoRunAsync also saves a
 * completed report built from this iterator's copy of the run setup, whose Parameters and
 * BatchParameters it swaps in and then puts back.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Data;
using CyvaRa.Wow.Simulator.Services;

namespace CyvaRa.Wow.Simulator.Batch
{
    internal class ExecuteSimBatchIterator : SimBatchIterator
    {
        private SimRunSetup _runSetup;
        private readonly WowSimulatorParameters _baseParams;
        private readonly ISimDataProvider _provider;
        private readonly SimulatorFactory _factory;
        private readonly CancellationToken _canceller;
        private readonly ExecuteAggregator _agg;
        private bool _hasReference;
        private Dictionary<int, int> _originalBonuses;

        public ExecuteSimBatchIterator(SimReport report, WowSimulatorParameters baseParams, ISimDataProvider provider, SimPayload payload,
                                       CharacterComplete charComplete, SimBatchParameters parameters, SimBatchIterator next,
                                       CancellationToken canceller, ExecuteAggregator aggregator)
            : base(payload, charComplete, parameters, next)
        {
            // Later swaps of Parameters and BatchParameters act on the object returned by
            // JsonUtility.Clone, not on report.RunSetup.
            _runSetup = JsonUtility.Clone(report.RunSetup);
            _baseParams = baseParams;
            _provider = provider;
            _canceller = canceller;
            _agg = aggregator;
            _factory = new SimulatorFactory();
            // The locked bonus set comes from the explicit overrides when given, otherwise from
            // the character's own set counts.
            if (baseParams.SetBonusOverrides != null)
                _originalBonuses = new Dictionary<int, int>(baseParams.SetBonusOverrides);
            else
                _originalBonuses = charComplete.SetCounts(true);
        }

        internal override Task IterateAsync()
        {
            var setup = Setup.Clone();
            return DoRunAsync(setup);
        }

        public async Task ExecuteReferenceAsync()
        {
            if (_hasReference)
                return;

            var refCount = _parameters.ReferenceCount;
            // A ReferenceCount of 0 still runs one reference; a count of 3 runs three, each from a
            // fresh clone of the base parameters.
            if (refCount == 0) refCount = 1;

            for (int i = 0; i < refCount; i++)
            {
                var setup = _baseParams.Clone();
                setup.IsReference = true;
                // An item level of 0 means unset, so it is derived from the character's average
                // item level and the weighted value is recomputed from it.
                if (setup.ItemLevel == 0)
                {
                    setup.ItemLevel = _charComplete.AverageItemLevel();
                    setup.WeightedItemLevel = StatConstants.GetWeightedItemLevel(_charComplete.Profile.Character.SubSpec, setup.ItemLevel, _provider);
                }
                if (_parameters.LockSetBonuses)
                {
                    // A new dictionary per run, so no run's parameters share the stored bonus map.
                    setup.SetBonusOverrides = new Dictionary<int, int>(_originalBonuses);
                }
                await DoRunAsync(setup);
            }
        }

        private async Task DoRunAsync(WowSimulatorParameters setup)
        {
            string id = null;
            // Elapsed time covers creation, simulation and any report save, and is passed to the
            // aggregator with the iteration count.
            var timer = System.Diagnostics.Stopwatch.StartNew();
            SnapshotOriginalState();
            var wrapper = _factory.Create(_charComplete, setup, _payload, _provider, true);
            // check cancel
            _canceller.ThrowIfCancellationRequested();
            var result = wrapper.Simulate(_canceller);

            if (setup.OutputLevel == SimOutputLevels.Report || setup.OutputLevel == SimOutputLevels.Log)
            {
                // Just save it inline
                var origSeq = setup.SequenceType;
                var origParams = _runSetup.Setup.Parameters;
                var origBatch = _runSetup.Setup.BatchParameters;
                // The saved report must describe this single run, so sequencing and batch
                // parameters are cleared for it and restored right after the save.
                setup.SequenceType = SimSequenceTypes.None;
                _runSetup.Setup.Parameters = setup;
                _runSetup.Setup.BatchParameters = null;
                var report = new SimReport(_runSetup) { Status = SimRunStatuses.Completed, Result = result };
                await _provider.UpdateReportAsync(report);
                id = report.Id;
                setup.SequenceType = origSeq;
                _runSetup.Setup.Parameters = origParams;
                _runSetup.Setup.BatchParameters = origBatch;
            }
            timer.Stop();
            var dp = new SimDataPoint(_charComplete, setup, result, id);
            _lastResult[0] = dp;
            _agg.AddResult(dp, timer.ElapsedMilliseconds, result.Iterations);
            RestoreOriginalState();
        }
    }
}
