namespace CyvaRa.Wow
{
    /// <summary>
    /// Highest crafted item level allowed, rising with the value. None (the default) allows no
    /// crafted items.
    /// </summary>
    public enum CraftedThresholds
    {
        None = 0,
        LowLevel = 1,
        UldirNormal = 2,
        UldirHeroic = 3,
        DazarNormal = 4,
        DazarHeroic = 5,
    }
}
