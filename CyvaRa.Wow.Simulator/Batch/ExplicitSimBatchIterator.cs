/*
 * Runs the next iterator once per explicit setup, installing each as the current setup with the
 * base parameters' thread count, timeout and iteration limit. Each setup's own values for those
 * three fields, and the original current setup, are put back after its run and again at the end,
 * so an empty list leaves the setup unchanged.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Data;
using CyvaRa.Wow.Simulator.Services;

namespace CyvaRa.Wow.Simulator.Batch
{
    internal class ExplicitSimBatchIterator : SimBatchIterator
    {
        private readonly WowSimulatorParameters _baseParams;

        public ExplicitSimBatchIterator(WowSimulatorParameters baseParams, SimPayload payload, CharacterComplete charComplete,
                                        SimBatchParameters parameters, SimBatchIterator next)
            : base(payload, charComplete, parameters, next)
        {
            _baseParams = baseParams;
        }

        internal override async Task IterateAsync()
        {
            // Retrieve initial setup
            var original = Setup;
            foreach (var setup in _parameters.ExplicitSetups)
            {
                var origThreads = setup.Threads;
                var origTimeout = setup.TimeoutMs;
                var origIterations = setup.MaxIterations;
                // Explicit setups only choose what to simulate; these run limits always follow the
                // base parameters.
                setup.Threads = _baseParams.Threads;
                setup.TimeoutMs = _baseParams.TimeoutMs;
                setup.MaxIterations = _baseParams.MaxIterations;
                ReplaceSetup(setup);
                await _next.IterateAsync();
                ReplaceSetup(original);
                setup.Threads = origThreads;
                setup.TimeoutMs = origTimeout;
                setup.MaxIterations = origIterations;
            }
            ReplaceSetup(original);
        }
    }
}
