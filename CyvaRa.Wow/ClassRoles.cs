/*
 * Role and armor groupings with implicit values from None as zero; reordering members changes
 * every later numeric value.
 */
namespace CyvaRa.Wow
{
	public enum ClassRoles
	{
		None,
		AgilityClass,
		AgilityDps,
		AgilityTank,
		AgilityMelee,
		StrengthClass,
		StrengthDps,
		StrengthTank,
		IntellectClass,
		IntellectDps,
		Healer,
		Dps,
		Tank,
		Melee,
		Physical,
		PhysicalDps,
		MeleeDps,
		Caster,
		RangedDps,
		Plate,
		Mail,
		Leather,
		Cloth,
		NotDps,
		NotHealer
	}
}
