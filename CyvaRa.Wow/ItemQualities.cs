namespace CyvaRa.Wow
{
    /// <summary>
    /// Values are the game's quality ids; bonus ids carry them as numbers and compare them.
    /// </summary>
    public enum ItemQualities
    {
        Poor = 0,
        Common = 1,
        Uncommon = 2,
        Rare = 3,
        Epic = 4,
        Legendary = 5,
        Artifact = 6,
        Heirloom = 7,
    }
}
