/*
 * A single creature class, WarriorCreature, which is also the zero default.
 */
namespace CyvaRa.Wow
{
	public enum CreatureClasses
	{
		WarriorCreature = 0
	}
}
