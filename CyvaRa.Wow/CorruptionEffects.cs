/*
 * Names the corruption effects as enum members; None comes first, so it is the default zero value
 * of the type.
 */
namespace CyvaRa.Wow
{
    public enum CorruptionEffects
    {
        None,
        Severe,
        Expedient,
        Masterful,
        Versatile,
        Strikethrough,
        Avoidant,
        Siphoner,
        DeadlyMomentum,
        RacingPulse,
        HonedMind,
        SurgingVitality,
        EchoingVoid,
        InfiniteStars,
        TwilightDevastation,
        TwistedAppendage,
        VoidRitual,
        GlimpseOfClarity,
        GushingWound,
        DevourVitality,
        FlashOfInsight,
        IneffableTruth,
        LashOfTheVoid,
        ObsidianSkin,
        SearingFlames,
        WhisperedTruths,
    }
}
