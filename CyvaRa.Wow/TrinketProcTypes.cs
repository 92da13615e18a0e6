/*
 * Trinket proc kinds numbered 0 to 3, with Static as the default.
 */
using System;
namespace CyvaRa.Wow
{
    public enum TrinketProcTypes
    {
        Static = 0,
        Random = 1,
        Use = 2,
        RandomRampUp = 3,
    }
}
