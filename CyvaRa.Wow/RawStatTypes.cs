namespace CyvaRa.Wow
{
    /// <summary>
    /// Values are the game's ITEM_MOD stat ids, since bonus id data carries them as numbers.
    /// </summary>
    public enum RawStatTypes
    {
        ITEM_MOD_AGILITY = 3,
        ITEM_MOD_STRENGTH = 4,
        ITEM_MOD_INTELLECT = 5,
        ITEM_MOD_SPIRIT = 6,
        ITEM_MOD_STAMINA = 7,
        ITEM_MOD_DODGE_RATING = 13,
        ITEM_MOD_PARRY_RATING = 14,
        ITEM_MOD_CRIT_RATING = 32,
        ITEM_MOD_RESILIENCE_RATING = 35,
        ITEM_MOD_HASTE_RATING = 36,
        ITEM_MOD_ATTACK_POWER = 38,
        ITEM_MOD_VERSATILITY = 40,
        ITEM_MOD_SPELL_POWER = 45,
        ITEM_MOD_MASTERY_RATING = 49,
        ITEM_MOD_EXTRA_ARMOR = 50,
        ITEM_MOD_PVP_POWER = 57,
        ITEM_MOD_SPEED = 61,
        ITEM_MOD_LEECH = 62,
        ITEM_MOD_AVOIDANCE = 63,
        ITEM_MOD_INDESTRUCTIBLE = 64,
        ITEM_MOD_STRENGTH_AGILITY_INTELLECT = 71,
        ITEM_MOD_STRENGTH_AGILITY = 72,
        ITEM_MOD_AGILITY_INTELLECT = 73,
        ITEM_MOD_STRENGTH_INTELLECT = 74,
        /// <summary>
        /// API name only, with no game id of its own; kept apart from EXTRA_ARMOR because both are
        /// keys of one map.
        /// </summary>
        ITEM_MOD_BONUS_ARMOR = 1050,
    }
}
