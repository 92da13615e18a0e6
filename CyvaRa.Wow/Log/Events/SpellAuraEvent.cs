/*
 * Spell event for type code 5, serialized from position 6 as AuraEventType, Stacks, IsDebuff and
 * Amount.
 */
using Newtonsoft.Json;

namespace CyvaRa.Wow.Log.Events
{
    [JsonConverter(typeof(BaseEventJsonConverter))]
    public class SpellAuraEvent : SpellEvent
    {
        public SpellAuraEventType AuraEventType;
        public bool IsDebuff;
        public int Amount;
        public int Stacks;

        public SpellAuraEvent()
        {
            IsAura = true;
        }
    }
}
