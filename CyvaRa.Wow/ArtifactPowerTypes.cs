/*
 * Names artifact power categories with fixed, gapped integer values; PointDump alone is negative.
 */
using Newtonsoft.Json;

namespace CyvaRa.Wow
{
    public enum ArtifactPowerTypes
    {
        Major = 0,

        Gold = 1,

        ExtraStart = 2,

        ExtraUnlock = 4,

        Final = 5,

        RankPassive = 8,

        Start = 18,

        Minor = 32,

        PointDump = -100,
    }
}
