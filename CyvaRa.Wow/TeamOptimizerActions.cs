/*
 * Holds team optimizer actions; RankLoot, its only member, implicitly equals zero.
 */
using Newtonsoft.Json;

namespace CyvaRa.Wow
{
    public enum TeamOptimizerActions
    {
        RankLoot,
    }
}
