/*
 * Item binding kinds with explicit values; None is zero and so the default.
 */
namespace CyvaRa.Wow
{
    public enum ItemBindTypes
    {
        None = 0,
        BindOnPickup = 1,
        BindOnEquip = 2,
        BindOnUse = 3,
        BindOnAccount = 4,
    }
}
