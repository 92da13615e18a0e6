/*
 * Distinguishes normal, PvP and challenge play, numbered zero to two.
 */
using Newtonsoft.Json;

namespace CyvaRa.Wow
{
    public enum GameModes
    {
        Normal = 0,

        Pvp = 1,

        Challenge = 2,
    }
}
