/*
 * Effect kinds, with None as the zero value. Dots and hots get parallel sets of periodic, consume,
 * extend, accelerate and spread members, alongside pet, timer, npc, cast and self-damage effects.
 */
namespace CyvaRa.Wow.Simulator.Input
{
    public enum EffectTypes
    {
        None,
        Damage,
        Heal,
        Buff,
        Shield,
        ConsumeBuff,
        ExtendBuff,
        StackBuff,
        PeriodicDamage,
        ConsumeDot,
        ExtendDot,
        AccelerateDot,
        SpreadDot,
        PeriodicHeal,
        ConsumeHot,
        ExtendHot,
        AccelerateHot,
        SpreadHot,
        ModifyCooldown,
        Resource,
        SummonPet,
        DismissPet,
        ExtendPet,
        Timer,
        StopTimer,
        IgnoreDamage,
        SaveValue,
        SpawnNpc,
        DespawnNpc,
        Suicide,
        Duplicate,
        SetPetTarget,
        StartCast,
        SelfDamage
    }
}
