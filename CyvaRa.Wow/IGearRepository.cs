/*
 * Lookups for items, metadata, sets, enchants and spells; the item, enchant and Azerite spell
 * lookups default to player level 120 and, where present, SubSpecs.None.
 */
namespace CyvaRa.Wow
{
	public interface IGearRepository
	{
		Item Item(CharacterItem desc, int playerLevel = 120, SubSpecs subspec = SubSpecs.None);
		Item Item(string uniqueId, int playerLevel = 120, SubSpecs subspec = SubSpecs.None);
		ItemMetadata ItemMetadata(int id);
		ItemSet ItemSet(int id);
		ItemSet ItemSetByTier(SubSpecs subspec, int tier);
		Enchant Enchant(int id, int playerLevel = 120);
		Spell Spell(int id);
		Spell AzeriteSpell(int id, Item item, int playerLevel = 120, SubSpecs subspec = SubSpecs.None);
	}
}
