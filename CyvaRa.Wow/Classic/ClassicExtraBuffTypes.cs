/*
 * Extra buff choices; None holds value 0, so an unset field reads as None.
 */
namespace CyvaRa.Wow.Classic
{
    public enum ClassicExtraBuffTypes
    {
        None,
        RallyingCryOfTheDragonSlayer,
        SpiritOfZandalar,
        FengusFerocity,
        MoldarsMoxie,
        SongflowerSerenade,
        SlipkiksSavvy,
        WarchiefsBlessing,
    }
}
