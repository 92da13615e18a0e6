/*
 * Runs as many setups from a queued chunk as fit in the chunk's time budget, swapping each one
 * into the shared Setup, calling the next iterator in the chain, then restoring the original
 * setup. Each setup first takes Threads, TimeoutMs and MaxIterations from the base parameters.
 * Outside InMemory mode, each run's timeout is capped to the time left. Finished setups are
 * removed from the chunk, so what remains in it afterwards is the work not yet done.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Data;
using CyvaRa.Wow.Simulator.Services;

namespace CyvaRa.Wow.Simulator.Batch
{
    class ChunkSimBatchIterator : SimBatchIterator
    {
        private readonly SimBatchQueueMessage _chunk;
        private readonly WowSimulatorParameters _baseParams;
        public bool InMemory { get; set; }

        public ChunkSimBatchIterator(SimBatchQueueMessage chunk, WowSimulatorParameters baseParams, SimPayload payload,
            CharacterComplete charComplete, SimBatchParameters parameters, SimBatchIterator next) : base(payload,
            charComplete, parameters, next)
        {
            _chunk = chunk;
            _baseParams = baseParams;
        }

        internal override async Task IterateAsync()
        {
            var original = Setup;
            var sw = Stopwatch.StartNew();
            // Longest single-setup time seen so far, starting at 10000 ms. A new setup starts only
            // while the time left is at least this plus 10000 ms, so at first 20000 ms must
            // remain.
            var minMs = 10000L;
            // Loops over a copy because finished setups are removed from _chunk.Setups inside the
            // loop.
            foreach(var setup in _chunk.Setups.ToList())
            {
                setup.Threads = _baseParams.Threads;
                setup.TimeoutMs = _baseParams.TimeoutMs;
                setup.MaxIterations = _baseParams.MaxIterations;

                if(!InMemory)
                {
                    var msLeft = SimulationProcessor.MAX_CHUNK_TIME_MS - (int)sw.ElapsedMilliseconds;
                    if(msLeft < minMs + 10000)
                    {
                        break;
                    }

                    setup.TimeoutMs = msLeft;
                    setup.FailOnTimeout = true;
                }

                ReplaceSetup(setup);
                try
                {
                    var preMs = sw.ElapsedMilliseconds;
                    await _next.IterateAsync();
                    ReplaceSetup(original);
                    _chunk.Setups.Remove(setup);
                    var postMs = sw.ElapsedMilliseconds;
                    minMs = Math.Max(minMs, postMs - preMs);
                }
                catch(Exception ex) when(ex.IsCancellation() || ex.IsOfTypes(typeof(ChillTimeoutException)))
                {
                    ReplaceSetup(original);
                    break;
                }
            }

            ReplaceSetup(original);
            sw.Stop();
        }
    }
}
