using System.Collections.Generic;
using System.Linq;
using CyvaRa.OpenSource.Numerical.Comparison;
using CyvaRa.Wow.Character;
using CyvaRa.Wow.Enemy;
using CyvaRa.Wow.Log;

namespace CyvaRa.Wow.Simulator
{
    internal partial class WowSimulator : SimulatorBase
    {
        /// <summary>
        /// Yields one fear task per value from the mob manager, computed lazily on enumeration, so
        /// changes to the lists before iteration show up in the result.
        /// </summary>
        private IEnumerable<NpcTask> GetFears(List<string> buffs, List<string> dots, double radiusYd)
        {
            // Only dots not also present in buffs are passed on.
            foreach (var squish in _mobMgr.EachFears(dots.Except(buffs), radiusYd))
            {
                // Both amounts double when their list is non-empty.
                var buff = squish / _model.Custom["fear_di_reduction_per_yd"] * KiloByte * (buffs.Count > 0 ? 2 : 1);
                var debuff = ((_model.Custom["fear_max_bonus"] - squish) / _model.Custom["fear_di_reduction_per_yd"]
                        + 1) * KiloByte * (dots.Count > 0 ? 2 : 1);
                yield return new NpcTask(buff, debuff, Cooldowns.N_Fear);
            }
        }

        private enum CacheEntryTypes
        {
            Cached,
            Dynamic,
            Constant
        }
    }
}
