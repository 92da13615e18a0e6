/*
 * Runeforge choices 0 to 8; pairings such as RazorFallen are their own values, not combined bits.
 */
namespace CyvaRa.Wow
{
    public enum Runeforges
    {
        None = 0,
        FallenCrusader = 1,
        Razorice = 2,
        Stoneskin = 3,
        FallenCrusader2 = 4,
        Razorice2 = 5,
        RazorFallen = 6,
        FallenRazor = 7,
        Other = 8,
    }
}
