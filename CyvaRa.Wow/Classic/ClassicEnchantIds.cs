/*
 * Gives eight named enchants fixed integer values, so each name casts to its id.
 */
namespace CyvaRa.Wow.Classic
{
    public enum ClassicEnchantIds
    {
        IronSpike = 4317,
        MithrilSpike = 46317,
        ThoriumSpike = 170417,
        FieryWeapon = 80316,
        IcyWeapon = 189416,
        UnholyWeapon = 189916,
        Crusader = 190016,
        Lifestealing = 189816,
    }
}
