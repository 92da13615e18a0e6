/*
 * Proc trigger categories as flags; Damage is 0, so it is the value when no other bit is set.
 */
using System;
namespace CyvaRa.Wow
{
    [Flags]
    public enum TrinketProcEventCategories
    {
        Damage = 0,
        CastDamage = 1,
        Heal = 2,
        CastHeal = 4,
        TakeDamage = 8,
        TakeHit = 16,
    }
}
