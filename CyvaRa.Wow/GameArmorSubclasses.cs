namespace CyvaRa.Wow
{
    /// <summary>
    /// Values are the game's armor item subclass ids.
    /// </summary>
    public enum GameArmorSubclasses
    {
        Cloth = 1,
        Leather = 2,
        Mail = 3,
        Plate = 4,
    }
}
