/*
 * Runs the next iterator in the chain once for every pairing of fight length and fight length
 * variation, writing each pair into Setup before awaiting it and restoring the original values
 * after each run. Each list is built from a StatRange, starting at Min and adding Increment while
 * below Max. An absent or all-zero range yields a single entry holding the current Setup value.
 * Lengths form the outer loop and variations the inner one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Data;

namespace CyvaRa.Wow.Simulator.Batch
{
    /// <summary>
    /// A batch iterator that runs a batch of simulations based on different fight lengths and fight length variations.
    /// </summary>
    internal class FightLengthIterator : SimBatchIterator
    {
        public FightLengthIterator(SimPayload payload, CharacterComplete charComplete, SimBatchParameters parameters, SimBatchIterator next)
            : base(payload, charComplete, parameters, next)
        {
        }

        internal override async Task IterateAsync()
        {
            // The originals are captured first because Setup is overwritten for every combination
            // and must be put back afterwards.
            int originalFightLength = Setup.FightLengthSec;
            double originalFightVary = Setup.FightVaryPercent;

            List<int> fightLengths = new List<int>();
            List<double> fightVaries = new List<double>();

            StatRange fightLengthRange = _parameters.FightLength;
            if (fightLengthRange != null && (fightLengthRange.Min > 0 || fightLengthRange.Max > 0))
            {
                fightLengths.Add(Convert.ToInt32(fightLengthRange.Min));
                // Min and Increment are rounded to whole seconds.
                int increment = Convert.ToInt32(fightLengthRange.Increment);
                // This check also keeps the loop below finite, since a zero or negative step would
                // never reach Max. Otherwise only Min is run.
                if (increment > 0 && fightLengthRange.Max > fightLengthRange.Min)
                {
                    int current = fightLengths[0];
                    // For example, Min 60, Max 120 and Increment 30 give 60, 90 and 120.
                    while (current < fightLengthRange.Max)
                    {
                        current += increment;
                        fightLengths.Add(current);
                    }
                }
            }
            else
            {
                fightLengths.Add(Setup.FightLengthSec);
            }

            StatRange fightVaryRange = _parameters.FightVaryPercent;
            if (fightVaryRange != null && (fightVaryRange.Min > 0 || fightVaryRange.Max > 0))
            {
                fightVaries.Add(fightVaryRange.Min);
                double increment = fightVaryRange.Increment;
                // The same guard as for lengths applies, with fractional steps kept.
                if (increment > 0 && fightVaryRange.Max > fightVaryRange.Min)
                {
                    double current = fightVaries[0];
                    while (current < fightVaryRange.Max)
                    {
                        current += increment;
                        fightVaries.Add(current);
                    }
                }
            }
            else
            {
                fightVaries.Add(Setup.FightVaryPercent);
            }

            foreach (int fightLength in fightLengths)
            {
                foreach (double fightVary in fightVaries)
                {
                    Setup.FightLengthSec = fightLength;
                    Setup.FightVaryPercent = fightVary;
                    // Runs complete in sequence, so one shared Setup can be reused safely between
                    // combinations.
                    await _next.IterateAsync();

                    Setup.FightLengthSec = originalFightLength;
                    Setup.FightVaryPercent = originalFightVary;
                }
            }

            Setup.FightLengthSec = originalFightLength;
        }
    }
}
