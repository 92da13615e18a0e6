/*
 * Explicit bind type codes; no member is zero, so the default value is unnamed.
 */
namespace CyvaRa.Wow
{
	public enum GameBindTypes
	{
		BindOnPickup = 1,
		BindOnEquip = 2,
		BindOnUse = 3,
		BindOnAccount = 10
	}
}
