/*
 * Lists account, WoW tool and site feature areas that settings can switch off one by one; None is
 * the zero default.
 */
namespace CyvaRa
{
    public enum GarmetraFeatures
    {
        None,
        AccountDetails,
        AccountBilling,
        AccountGift,
        AccountPremium,
        AccountPurchase,
        AccountRegister,
        AccountGuild,
        WowAddon,
        WowOptimize,
        WowSimulator,
        WowTheory,
        WowGuides,
        SiteSupport,
        SiteContact,
    }
}
