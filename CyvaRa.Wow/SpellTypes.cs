/*
 * Spell delivery kinds numbered 0 to 4, with None as the default.
 */
using System;
namespace CyvaRa.Wow
{
    public enum SpellTypes
    {
        None = 0,
        Spell = 1,
        Swing = 2,
        Range = 3,
        Periodic = 4,
    }
}
