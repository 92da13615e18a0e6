/*
 * Raid buff choices numbered by position, from None at 0 up to ImprovedShadowBolt at 21. Inserting
 * a member anywhere but the end changes the integer behind every later name, so TrueshotAura, now
 * 11, would move.
 */
namespace CyvaRa.Wow.Classic
{
    public enum ClassicRaidBuffTypes
    {
        None,
        ArcaneBrilliance,
        BattleShout,
        GiftOfTheWild,
        GreaterBlessingOfKings,
        GreaterBlessingOfMight,
        GreaterBlessingOfWisdom,
        LeaderOfThePack,
        MoonkinAura,
        PrayerOfFortitude,
        PrayerOfSpirit,
        TrueshotAura,
        WindfuryTotem,
        CurseOfElements,
        CurseOfRecklessness,
        CurseOfShadow,
        ShadowWeaving,
        FaerieFire,
        SunderArmor,
        WintersChill,
        ImprovedScorch,
        ImprovedShadowBolt,
    }
}
