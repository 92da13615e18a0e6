/*
 * Orders consumable quality, High as zero through Low as two.
 */
using Newtonsoft.Json;

namespace CyvaRa.Wow
{
    public enum ConsumableQualities
    {
        High = 0,

        Medium = 1,

        Low = 2,
    }
}
