/*
 * Adds to the partial simulator class a private enum with three members, usable only inside that
 * class.
 */
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Log;

namespace CyvaRa.Wow.Simulator
{
    internal partial class WowSimulator : SimulatorBase
    {
        private enum CacheEntryTypes
        {
            Cached,
            Dynamic,
            Constant
        }
    }
}
