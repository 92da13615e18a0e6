/*
 * Runs the next iterator for every combination of version, boss, rotation and rotation level,
 * writing each value into the shared Setup before the call. A dimension whose batch list is null
 * or empty uses the setup's current value alone, so it adds no extra runs. Each field is reset to
 * its original value after its loop body, and all four again at the end, leaving Setup as it was
 * found.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Data;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Batch
{
    internal class GeneralSimBatchIterator : SimBatchIterator
    {
        public GeneralSimBatchIterator(SimPayload payload, CharacterComplete charComplete, SimBatchParameters parameters, SimBatchIterator next)
            : base(payload, charComplete, parameters, next)
        {
        }

        internal override async Task IterateAsync()
        {
            var origVersion = Setup.Version;
            var origBoss = Setup.Boss;
            var origRotation = Setup.Rotation;
            var origLevel = Setup.RotationLevel;

            var versions = new List<string>() { Setup.Version };
            // For example, two versions, three bosses and no rotation or level lists give 2 × 3 ×
            // 1 × 1 = 6 calls to the next iterator.
            if (_parameters.Versions?.Count > 0)
                versions = _parameters.Versions.InOrder().ToList();
            var bosses = new List<string> { Setup.Boss };
            if (_parameters.Bosses?.Count > 0)
                bosses = _parameters.Bosses.InOrder().ToList();
            var rotations = new List<string> { Setup.Rotation };
            if (_parameters.Rotations?.Count > 0)
                rotations = _parameters.Rotations.InOrder().ToList();
            var levels = new List<RotationLevels> { Setup.RotationLevel };
            if (_parameters.RotationLevels?.Count > 0)
                levels = _parameters.RotationLevels.InOrder().ToList();

            foreach (var v in versions)
            {
                Setup.Version = v;
                foreach (var b in bosses)
                {
                    Setup.Boss = b;
                    foreach (var r in rotations)
                    {
                        Setup.Rotation = r;
                        foreach (var lvl in levels)
                        {
                            Setup.RotationLevel = lvl;
                            await _next.IterateAsync();
                            // Each inner pass sets its own value before calling, so these resets
                            // only restore the original once a loop finishes.
                            Setup.RotationLevel = origLevel;
                        }
                        Setup.Rotation = origRotation;
                    }
                    Setup.Boss = origBoss;
                }
                Setup.Version = origVersion;
            }
            Setup.Version = origVersion;
            Setup.Boss = origBoss;
            Setup.Rotation = origRotation;
            Setup.RotationLevel = origLevel;
        }
    }
}
