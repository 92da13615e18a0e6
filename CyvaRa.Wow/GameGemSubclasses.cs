/*
 * Gem subclasses with implicit values, from Intellect as zero through Mixed.
 */
namespace CyvaRa.Wow
{
	public enum GameGemSubclasses
	{
		Intellect,
		Agility,
		Strength,
		Stamina,
		Unknown,
		CriticalStrike,
		Mastery,
		Haste,
		Versatility,
		Other,
		Mixed
	}
}
